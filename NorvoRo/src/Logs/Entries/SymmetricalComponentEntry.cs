using NorvoRo;
using System.Collections.Generic;
using System;

namespace NorvoRo.Logs.Entries
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
    // Symmetrical Component Collector Log: 28 bytes
    public class SymmetricalComponentEntry : RxEntryType
    {
		public const int NumDecimals = 3;
        public const int NumASCIIPieces = 7;

        //Symmetrical Component Log Data
        public UInt32 LogDate = 0;
        /// <summary>
        /// Binary order is this declaration order: LogDate, then the three voltage and three
        /// current imbalance values.
        /// </summary>
        public Single vimbalance_min = 0;
        public Single vimbalance_max = 0;
        public Single vimbalance_avg = 0;
        public Single iimbalance_min = 0;
        public Single iimbalance_max = 0;
        public Single iimbalance_avg = 0;


        #region ISize
        //28 bytes
        public int MinimumSize 
        {
            // One UInt32 date and six Singles of 4 bytes each: 7 * 4 = 28.
            get { return 7 * 4; }
        }
        #endregion

        #region IBinaryParse
        /// <summary>
        /// Returns 28 on success, or 0 when fewer than 28 bytes remain, leaving every field
        /// unchanged.
        /// </summary>
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int Processed = 0;
            if (data.Length >= (startingIDX + MinimumSize))
            {
                int curByteIDX = startingIDX;

                //Parse Log Date
                LogDate = BitConverter.ToUInt32(data, curByteIDX);
                curByteIDX += 4;

                //Parse voltage imbalance min, max, avg
                vimbalance_min = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;
                vimbalance_max = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;
                vimbalance_avg = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;

                //Parse current imbalance min, max, avg
                iimbalance_min = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;
                iimbalance_max = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;
                iimbalance_avg = BitConverter.ToSingle(data, curByteIDX);
                curByteIDX += 4;

                Processed = curByteIDX - startingIDX;
            }

            return Processed;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int Processed = 0;
            // Fewer than MinimumASCIILine (15) characters after startingIDX returns 0.
            if (data.Length >= startingIDX + LogHelpers.MinimumASCIILine)  // 15 = Smallest Packet size found in a log...
            {
                string StringData = data.Substring(startingIDX);
                string line = StringData.Split("\n".ToCharArray())[0];
				// A log-interval line stores UInt32.MaxValue as the date and the interval's int
				// bits in vimbalance_min, so ToASCII can write it back as an interval line. The +
				// 1 counts the newline.
				if (line.StartsWith(",,LogInterval:"))
				{
					LogDate = UInt32.MaxValue;
					vimbalance_min = LogHelpers.LogIntervalFloatFromString(line);
					Processed = line.Length + 1;
				}

				// An interval line has no tabs, so it never yields 7 pieces, and Processed keeps
				// the value set above.
				string[] pieces = line.Split("\t".ToCharArray());

                if (pieces.Length == NumASCIIPieces)
                {
                    //Parse Log Date
                    DateTime dtTemp;
                    // A bad date keeps the previous date. The floats are still parsed, but
                    // Processed stays 0, so the caller treats the line as unparsed.
                    Boolean bParsedDate = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dtTemp);
                    if (bParsedDate) EntryDateTime = dtTemp;

                    //Parse voltage imbalance min, max
                    LogHelpers.GetFloatFromStringArray(pieces, 1, ref vimbalance_min);
                    LogHelpers.GetFloatFromStringArray(pieces, 2, ref vimbalance_max);

                    //Parse voltage imbalance avg, current imbalance min, max, avg
                    LogHelpers.GetFloatFromStringArray(pieces, 3, ref vimbalance_avg);
                    LogHelpers.GetFloatFromStringArray(pieces, 4, ref iimbalance_min);
                    LogHelpers.GetFloatFromStringArray(pieces, 5, ref iimbalance_max);
					LogHelpers.GetFloatFromStringArray(pieces, 6, ref iimbalance_avg);

					if (bParsedDate) Processed = line.Length + 1;
                }
            }

            return Processed;
        }
        #endregion

        #region IBinaryWrite
        /// <summary>
        /// Must keep the ParseByteData order; the output is always 28 bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            List<Byte> fullData = new List<Byte>();

            fullData.AddRange(BitConverter.GetBytes(LogDate));

            fullData.AddRange(BitConverter.GetBytes(vimbalance_min));
            fullData.AddRange(BitConverter.GetBytes(vimbalance_max));
            fullData.AddRange(BitConverter.GetBytes(vimbalance_avg));

            fullData.AddRange(BitConverter.GetBytes(iimbalance_min));
            fullData.AddRange(BitConverter.GetBytes(iimbalance_max));
            fullData.AddRange(BitConverter.GetBytes(iimbalance_avg));

            return fullData.ToArray();
        }

        public string ToASCII()
        {
            String output = "";

            //Log Date and Time
            if ((LogDate == 0xFFFFFFFE) || (LogDate == 0xFFFFFFFF))
            {
				output = LogHelpers.LogIntervalString(vimbalance_min); 
            }
            else
            {
				//Min,Max,Avg columns
                output += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
                // Three decimals, padded left to 8 characters: 1.5f gives "   1.500". NaN gives an
                // empty column.
                output += LogHelpers.StringFromFloat(vimbalance_min, 'F', NumDecimals, 8) + "\t";
                output += LogHelpers.StringFromFloat(vimbalance_max, 'F', NumDecimals, 8) + "\t";
                output += LogHelpers.StringFromFloat(vimbalance_avg, 'F', NumDecimals, 8) + "\t";

                output += LogHelpers.StringFromFloat(iimbalance_min, 'F', NumDecimals, 8) + "\t";
                output += LogHelpers.StringFromFloat(iimbalance_max, 'F', NumDecimals, 8) + "\t";
                output += LogHelpers.StringFromFloat(iimbalance_avg, 'F', NumDecimals, 8);
            }

            return output;
        }

        #endregion

        /// <summary>
        /// Gets a System.DateTime from a LogDate variable in this class...
        /// </summary>
        public DateTime EntryDateTime
        {
            get { return Helpers.ConvertToNET(LogDate); }
            // Only the first element of ConvertFromNET's array is kept in LogDate.
            set { LogDate = Helpers.ConvertFromNET(value)[0]; }
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
