/*
 * Holds one log record made of a LogDate stamp with min, max and average floats, and converts it
 * to and from a fixed 16-byte binary record and a tab-separated text line. ParseByteData and
 * ToBytes use the same field order, as do ParseASCIIData and ToASCII, so output from one can be
 * read back by the other, up to the rounding of the text form. Both parsers return how many bytes
 * or characters they consumed, or 0 if nothing was read, so a caller can step through a buffer of
 * consecutive entries. A LogDate of 0xFFFFFFFE or 0xFFFFFFFF marks a log-interval record, whose
 * length is kept in minval instead of a reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorvoRo.Cx;
using NorvoRo.Helpers;

namespace NorvoRo.Logs.Entries
{
    public class PerDCEntry : RxEntryType
    {
        /// <summary>
        /// Raw stamp as stored in the binary record; EntryDateTime converts this same value to and
        /// from DateTime through Helpers, so setting either one changes both.
        /// </summary>
        public uint LogDate = 0;                                            // uint.MaxValue if the entry was a 'log time' entry
        public DateTime EntryDateTime
        {
            get
            {
                return Helpers.Helpers.ConvertToNET(LogDate);
            }
            set
            {
                // ConvertFromNET returns an array, and only its first element is kept as the
                // stamp.
                LogDate = Helpers.Helpers.ConvertFromNET(value)[0];
            }
        }
        public float minval = 0;
        public float maxval = 0;
        public float avgval = 0;
        /// <summary>
        /// Both marker values count as an interval record here; ParseASCIIData itself only ever
        /// writes uint.MaxValue.
        /// </summary>
        public bool isLogInterval { get { return ((LogDate == 0xFFFFFFFE) || (LogDate == 0xFFFFFFFF)); } }

        public const int NumDecimals = 3;
        public const int NumASCIIPieces = 4;                // date, three floats seperated by three tabs
        /// <summary>
        /// Four 4-byte fields, the uint stamp and three floats: 4 + 3 × 4 = 16.
        /// </summary>
        public int MinimumSize { get { return 16; } }
        public PerDCEntry() { }
        public PerDCEntry(byte[] data, int StartingIDX)
        {
            ParseByteData(data, StartingIDX);
        }
        public PerDCEntry(uint TheLogDate, float TheMinVal, float TheMaxVal, float TheAvgVal)
        {
            LogDate = TheLogDate;
            minval = TheMinVal;
            maxval = TheMaxVal;
            avgval = TheAvgVal;
        }
        public PerDCEntry(DateTime TheLogDate, float TheMinVal, float TheMaxVal, float TheAvgVal)
        {
            EntryDateTime = TheLogDate;
            minval = TheMinVal;
            maxval = TheMaxVal;
            avgval = TheAvgVal;
        }
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int bytesParsed = 0;
            // A buffer too short for a whole record is left unread and 0 is returned, so a partly
            // filled log ends the walk without an exception and with every field unchanged.
            if (data.Length >= (startingIDX + MinimumSize))
            {
                int idx = startingIDX;
                LogDate = BitConverter.ToUInt32(data, idx);
                idx += 4;
                minval = BitConverter.ToSingle(data, idx);
                idx += 4;
                maxval = BitConverter.ToSingle(data, idx);
                idx += 4;
                avgval = BitConverter.ToSingle(data, idx);
                idx += 4;
                // Always 16 when reached; the caller adds this to its offset to reach the next
                // entry.
                bytesParsed = idx - startingIDX;
            }
            return bytesParsed;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int bytesParsed = 0;
            if (data.Length >= (startingIDX + LogHelpers.MinimumASCIILine))
            {
                string TheLine = data.Substring(startingIDX);
                // Only text up to the first newline is read; the returned count adds 1 for that
                // newline so the caller's next offset lands on the following line.
                string TheFirstLine = TheLine.Split('\n')[0];
                // An interval line stores the marker stamp and keeps the interval length in
                // minval. The tab split below still runs on this line, but it changes fields only
                // if the line has exactly four tab-separated pieces.
                if (TheFirstLine.StartsWith(",,LogInterval:"))
                {
                    LogDate = uint.MaxValue;
                    minval = LogHelpers.LogIntervalFloatFromString(TheFirstLine);
                    bytesParsed = TheFirstLine.Length + 1;
                }
                string[] items = TheFirstLine.Split("\t".ToCharArray());
                if (items.Length == NumASCIIPieces)
                {
                    DateTime tdt;
                    // If the date fails to parse, the three floats below are still overwritten,
                    // but this branch does not set the consumed count.
                    bool worked = DateTime.TryParse(items[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out tdt);
                    if (worked) EntryDateTime = tdt;
                    LogHelpers.GetFloatFromStringArray(items, 1, ref minval);
                    LogHelpers.GetFloatFromStringArray(items, 2, ref maxval);
                    LogHelpers.GetFloatFromStringArray(items, 3, ref avgval);
                    if (worked) bytesParsed = TheFirstLine.Length + 1;
                }
            }
            return bytesParsed;
        }

        public byte[] ToBytes()
        {
            // Fields go out in the same order and machine byte order that ParseByteData reads
            // them, giving a 16-byte array.
            List<byte> entry = new List<byte>();
            entry.AddRange(BitConverter.GetBytes(this.LogDate));
            entry.AddRange(BitConverter.GetBytes(this.minval));
            entry.AddRange(BitConverter.GetBytes(this.maxval));
            entry.AddRange(BitConverter.GetBytes(this.avgval));
            return entry.ToArray();
        }

        public string ToASCII()
        {
            string strRet = "";
            // An interval record is written through LogHelpers.LogIntervalString instead of as a
            // dated data line.
            if (isLogInterval)
            {
                strRet = LogHelpers.LogIntervalString(minval);        // Anything for index 1 through 3 is irrelevant, as this stores the log interval length
            }
            else
            {
                // Tab separators produce the four pieces that ParseASCIIData expects in
                // NumASCIIPieces.
                strRet += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
                // Values within 0.001 of zero print as zero; for example 0.0004 and -0.0008 both
                // become 0.0F, while 0.002 is kept and formatted to NumDecimals (3) places.
                strRet += LogHelpers.StringFromFloat(Math.Abs(minval) > 0.001 ? minval : 0.0F, PerDCEntry.NumDecimals) + "\t";
                strRet += LogHelpers.StringFromFloat(Math.Abs(maxval) > 0.001 ? maxval : 0.0F, PerDCEntry.NumDecimals) + "\t";
                strRet += LogHelpers.StringFromFloat(Math.Abs(avgval) > 0.001 ? avgval : 0.0F, PerDCEntry.NumDecimals);
            }
            return strRet;
        }

        public override string ToString() { return this.ToASCII(); }
    }

    /// <summary>
    /// Has the same binary layout and text format as PerDCEntry, because it inherits every field
    /// and method unchanged.
    /// </summary>
    public class PerAPEntry : PerDCEntry
    {
        public PerAPEntry() { }
    }
}
