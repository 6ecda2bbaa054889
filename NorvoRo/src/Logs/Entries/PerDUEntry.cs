/*
 * Record of one timestamped integer reading (dust), read from and written to an 8-byte binary
 * layout or a tab-separated date/value line through the RxEntryType members. A log date of
 * UInt32.MaxValue or MaxValue-1 marks a log-interval record, and the interval is then stored in
 * dust instead of a reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class PerDUEntry : RxEntryType
    {
        public const int NumDecimals = 0;
        public const int NumASCIIPieces = 2;

        public uint LogDate = 0;
        public int dust = 0;

        public System.DateTime EntryDateTime
        {
            get { return Helpers.ConvertToNET(LogDate); }
            set { LogDate = NorvoRo.Helpers.Helpers.ConvertFromNET(value)[0]; }
        }
        public bool isLogInterval
        {
            get
            {
                return ((LogDate == 4294967294) || (LogDate == 4294967295));
            }
        }
        /// <summary>
        /// A 4-byte log date followed by a 4-byte signed value.
        /// </summary>
        public int MinimumSize { get { return 8; } }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int lenparsed = 0;
            // If fewer than 8 bytes remain from startingIDX, the method returns 0 and leaves the
            // fields unchanged. Otherwise it returns 8.
            if (data.Length >= startingIDX + MinimumSize)
            {
                int idxinc = startingIDX;
                LogDate = BitConverter.ToUInt32(data, idxinc); idxinc += 4;
                dust = BitConverter.ToInt32(data, idxinc); idxinc += 4; 
                
                lenparsed = idxinc - startingIDX;
            }
            return lenparsed;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int dataparsed = 0;
            if (data.Length >= startingIDX + LogHelpers.MinimumASCIILine)//this string would have to be at least this long
            {
                string dataset = data.Substring(startingIDX);
                string entry = dataset.Split('\n')[0];

                if (entry.StartsWith(",,LogInterval:"))
                {
                    LogDate = UInt32.MaxValue;
                    dust = LogHelpers.LogIntervalFromString(entry);
                    dataparsed = entry.Length + 1;
                }

                //format is  "time, value"

                string[] components = entry.Split("\t".ToCharArray());
                // Requires exactly two tab-separated pieces, the date and the value. Any other
                // line shape returns 0 unless the interval branch above has already set a count.
                if (components.Length == NumASCIIPieces)
                {
                    bool sucessParse = false;
                    //parse datetime
                    System.DateTime dt;
                    sucessParse = System.DateTime.TryParse(components[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dt);
                    if (sucessParse)
                        EntryDateTime = dt;
                    //parse value

                    float val;

                    // The value is read as a float and then truncated toward zero, so "12.9"
                    // becomes 12.
                    val = 0.0f; LogHelpers.GetFloatFromStringArray(components, 1, ref val);
                    dust = (int)val;

                    // The consumed length (line plus newline) is reported only when the date
                    // parsed.
                    if (sucessParse) dataparsed = entry.Length + 1;
                }
            }
            return dataparsed;
        }

        public byte[] ToBytes()
        {
            List<byte> wholeset  = new List<byte>();
            wholeset.AddRange(BitConverter.GetBytes(LogDate));
            wholeset.AddRange(BitConverter.GetBytes(dust));
            return wholeset.ToArray();
        }

        public string ToASCII()
        {
            string retstr = "";
            if (!isLogInterval)
            {
                retstr +=EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture)+"\t";
                // Values of -1, 0 and 1 print as 0. Any value with magnitude above 1 prints as a
                // whole number, because NumDecimals is 0.
                retstr += LogHelpers.StringFromFloat( (Math.Abs(dust)>1)? (float) dust:0.0f , NumDecimals);
            }
            else
            {
                retstr = LogHelpers.LogIntervalString(dust);
            }
            return retstr;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
