/*
 * Represents one record holding a timestamp and six magnitude/angle float pairs. It converts
 * between a 52-byte binary form and a 13-field tab-delimited line. The parsers return the count
 * consumed, or 0 when the input is too short or the date fails to parse. As in the other entries,
 * a LogDate of uint.MaxValue or uint.MaxValue-1 marks a log-interval record; here the interval is
 * kept in the first magnitude.
 */
using System;
using System.Collections.Generic;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;

    public class FundamentalVectorEntry : RxEntryType
    {
        public uint LogDate;
        private FundVectType[] fundvects = new FundVectType[6];

        public System.DateTime EntryDateTime { get { return Helpers.ConvertToNET(LogDate); } set { LogDate = Helpers.ConvertFromNET(value)[0]; } }
        /// <summary>
        /// 4 bytes of date plus 6 pairs × 8 bytes = 52.
        /// </summary>
        public int MinimumSize { get { return 4 + fundvects.Length * 8; } }
        public int ParseByteData(byte[] data, int startingIDX)
        {
            if (data.Length < startingIDX + MinimumSize)
                return 0;

            int idx = startingIDX;

            LogDate = BitConverter.ToUInt32(data, idx);
            idx += 4;

            for (int i = 0; i < fundvects.Length; i++)
            {
                // Each pair is stored magnitude first, then angle. ToBytes keeps the same order.
                fundvects[i].mag = BitConverter.ToSingle(data, idx);
                idx += 4;
                fundvects[i].angle = BitConverter.ToSingle(data, idx);
                idx += 4;
            }

            return idx - startingIDX;
        }

        public const int NumDecimals = 3;
        public const int NumASCIIPieces = 13;
        public int ParseASCIIData(string data, int startingIDX)
        {
            int ret = 0;
            if (data.Length < startingIDX + LogHelpers.MinimumASCIILine)
                return 0;

            // Only the first line after startingIDX is examined.
            string line = data.Substring(startingIDX).Split("\n".ToCharArray()[0])[0];

            // Is this a special case, Log Interval line?
            if (line.StartsWith(",,LogInterval:"))
            {
                // Log-interval marker; the interval value is stored as a float in
                // fundvects[0].mag.
                LogDate = uint.MaxValue;
                fundvects[0].mag = LogHelpers.LogIntervalFloatFromString(line);
                ret = line.Length + 1;
            }

            string[] pieces = line.Split("\t".ToCharArray());
            // Thirteen fields: the date, then twelve numbers.
            if (pieces.Length >= FundamentalVectorEntry.NumASCIIPieces)
            {
                DateTime dttm;
                bool success = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dttm);
                if (success)
                    this.EntryDateTime = dttm;

                if (pieces.Length >= FundamentalVectorEntry.NumASCIIPieces)
                {
                    for (int i = 0; i < fundvects.Length; i++)
                    {
                        // Pair i reads fields 1+2i and 2+2i. For example, i=0 uses fields 1 and 2,
                        // and i=5 uses fields 11 and 12.
                        int j = 1 + (i * 2);
                        int k = 1 + ((i * 2) + 1);
                        LogHelpers.GetFloatFromStringArray(pieces, j, ref fundvects[i].mag);
                        LogHelpers.GetFloatFromStringArray(pieces, k, ref fundvects[i].angle);
                    }
                }
                // The line counts as consumed only when the date parsed.
                if (success)
                    ret = line.Length + 1;
            }
            return ret;
        }

        public byte[] ToBytes()
        {
            List<byte> lb = new List<byte>();
            lb.AddRange(BitConverter.GetBytes(this.LogDate));
            for (int i = 0; i < fundvects.Length; i++)
            {
                lb.AddRange(BitConverter.GetBytes(fundvects[i].mag));
                lb.AddRange(BitConverter.GetBytes(fundvects[i].angle));
            }
            return lb.ToArray();
        }

        public string ToASCII()
        {
            string ret = "";
            // Either marker value prints the interval line instead of the data.
            if (this.LogDate == uint.MaxValue - 1 || this.LogDate == uint.MaxValue)
            {
                ret = LogHelpers.LogIntervalString(fundvects[0].mag);
            }
            else
            {
                ret += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t"; ;
                for (int i = 0; i < fundvects.Length; i++)
                {
                    // Each value uses fixed-point format with 3 decimals and a width argument of
                    // 8. The final trailing tab is removed below.
                    ret += LogHelpers.StringFromFloat(fundvects[i].mag, 'F', FundamentalVectorEntry.NumDecimals, 8) + "\t";
                    ret += LogHelpers.StringFromFloat(fundvects[i].angle, 'F', FundamentalVectorEntry.NumDecimals, 8) + "\t";
                }
                if (ret.EndsWith("\t"))
                    ret = ret.TrimEnd('\t');
            }

            return ret;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
