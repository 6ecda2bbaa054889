/*
 * Holds one temperature and humidity log record and converts it to and from a 12-byte binary
 * layout and a tab-separated text line. Both parse methods fill the fields in place and return how
 * many bytes or characters they consumed, with 0 meaning nothing was taken, so a caller can step
 * through a buffer record by record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class PerTHEntry : RxEntryType
    {
        /// <summary>
        /// Decimal places used for temperature and humidity in the text form.
        /// </summary>
        public const int NumDecimals = 1;
        /// <summary>
        /// A data line must split on tabs into exactly this many fields: date, temperature and
        /// humidity.
        /// </summary>
        public const int NumASCIIPieces = 3;

        public UInt32 LogDate = 0;
        public DateTime EntryDateTime
        {
            get
            {
                return Helpers.ConvertToNET(LogDate);
            }
            set
            {
                LogDate = Helpers.ConvertFromNET(value)[0];
            }
        }
        /// <summary>
        /// The two largest UInt32 values are markers rather than dates; such a record carries the
        /// log interval in temp.
        /// </summary>
        public bool isLogInterval
        {
            get
            {
                return LogDate == uint.MaxValue - 1 || LogDate == uint.MaxValue;
            }
        }
        public float temp = 0;
        public float hum = 0;

        public int MinimumSize
        {
            get
            {
                // Binary layout is LogDate, temp and hum, four bytes each, in the order
                // ParseByteData reads and ToBytes writes them.
                return 3 * 4; //UInt32 + float + float;
            }
        }

        public PerTHEntry()
        {
        }

        public PerTHEntry(byte[] data, int StartingIDX)
        {
            ParseByteData(data, StartingIDX);
        }

        public PerTHEntry(UInt32 TheLogDate, float TheTemperature, float TheHumidity)
        {
            LogDate = TheLogDate;
            temp = TheTemperature;
            hum = TheHumidity;
        }

        public PerTHEntry(DateTime TheLogDate, float TheTemperature, float TheHumidity)
        {
            EntryDateTime = TheLogDate;
            temp = TheTemperature;
            hum = TheHumidity;
        }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int NumBytes = 0;
            // With too few bytes left the fields stay unchanged and 0 is returned; for example,
            // startingIDX 10 needs a length of at least 22.
            if (data.Length >= startingIDX + MinimumSize)
            {
                int idx = startingIDX;

                // BitConverter reads in the machine's byte order, the same order ToBytes writes
                // in.
                LogDate = BitConverter.ToUInt32(data, idx);
                idx += 4;


                temp = BitConverter.ToSingle(data, idx);
                idx += 4;


                hum = BitConverter.ToSingle(data, idx);
                idx += 4;

                NumBytes = idx - startingIDX;
            }
            return NumBytes;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int NumBytes = 0;
            if (data.Length >= startingIDX + LogHelpers.MinimumASCIILine)
            {

                string line = data.Substring(startingIDX);

                // Only the text up to the first newline is parsed; the rest belongs to later
                // records.
                string[] lines = line.Split("\n".ToCharArray());
                line = lines[0];
                // Interval lines set LogDate to UInt32.MaxValue so that isLogInterval is true and
                // ToASCII writes an interval line again.
                if (line.StartsWith(",,LogInterval:"))
                {
                    LogDate = UInt32.MaxValue;
                    temp = LogHelpers.LogIntervalFloatFromString(line);
                    // The +1 counts the newline as consumed, even when this line is the last and
                    // has no newline after it.
                    NumBytes = line.Length + 1;
                }
                else
                {
                    string[] pieces = line.Split("\t".ToCharArray());
                    if (pieces.Length == NumASCIIPieces)
                    {
                        DateTime dt;
                        // A date that fails to parse leaves EntryDateTime unchanged, but the two
                        // float fields below are still read.
                        bool parsesOk = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dt);
                        if (parsesOk)
                            EntryDateTime = dt;
                        LogHelpers.GetFloatFromStringArray(pieces, 1, ref temp);
                        LogHelpers.GetFloatFromStringArray(pieces, 2, ref hum);

                        // The count is only returned when the date parsed, so a line with a bad
                        // date reports 0 even though temp and hum may have changed.
                        if (parsesOk)
                            NumBytes = line.Length + 1;
                    }
                }
            }
            return NumBytes;
        }


        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(LogDate));
            bytes.AddRange(BitConverter.GetBytes(temp));
            bytes.AddRange(BitConverter.GetBytes(hum));
            return bytes.ToArray();
        }

        public string ToASCII()
        {
            string data = "";
            if (isLogInterval)
            {
                data = LogHelpers.LogIntervalString(temp);
            }
            else
            {
                data += EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
                // Values whose magnitude is 0.001 or less are passed as exactly 0.0f, so a reading
                // such as -0.0004 is formatted as zero.
                data += LogHelpers.StringFromFloat((Math.Abs(temp) > 0.001 ? temp : 0.0f), NumDecimals) + "\t";
                data += LogHelpers.StringFromFloat((Math.Abs(hum) > 0.001 ? hum : 0.0f), NumDecimals);
            }
            return data;
        }

        public override string ToString()
        {
            return this.ToASCII();
        }
    }
}
