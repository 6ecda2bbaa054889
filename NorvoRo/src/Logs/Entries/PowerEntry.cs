/*
 * Holds one log record made of a LogDate stamp followed by twelve floats in four min, max and
 * average groups named app, real, reac and pf. It converts that record to and from a fixed 52-byte
 * binary record and a tab-separated text line. ParseByteData and ToBytes use the same field order,
 * as do ParseASCIIData and ToASCII, so output from one can be read back by the other, up to the
 * rounding of the text form. Both parsers return how many bytes or characters they consumed, or 0
 * if nothing was read, so a caller can step through consecutive entries. A LogDate of 0xFFFFFFFE
 * or 0xFFFFFFFF marks a log-interval record, whose length is kept in appmin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorvoRo.Cx;
using NorvoRo.Helpers;

namespace NorvoRo.Logs.Entries
{
    public class PowerEntry : RxEntryType
    {
        #region Public Fields
        public uint LogDate = 0;                                            // uint.MaxValue if the entry was a 'log time' entry
        public float appmin = 0;
        public float appmax = 0;
        public float appavg = 0;
        public float realmin = 0;
        public float realmax = 0;
        public float realavg = 0;
        public float reacmin = 0;
        public float reacmax = 0;
        public float reacavg = 0;
        public float pfmin = 0;
        public float pfmax = 0;
        public float pfavg = 0;
        #endregion Public Fields

        #region Properties
        /// <summary>
        /// Reads and writes LogDate through Helpers, so the raw stamp and this DateTime always
        /// describe the same value.
        /// </summary>
        public DateTime EntryDateTime
        {
            get
            {
                return Helpers.Helpers.ConvertToNET(LogDate);
            }
            set
            {
                // Only the first element of the array returned by ConvertFromNET is stored.
                LogDate = Helpers.Helpers.ConvertFromNET(value)[0];
            }
        }
        #endregion Properties

        #region Constants
        public const int NumDecimals = 3;
        public const int NumASCIIPieces = 13;                // date, twelve floats seperated by tabs
        /// <summary>
        /// Thirteen 4-byte fields, the uint stamp plus twelve floats: 4 + 12 × 4 = 52.
        /// </summary>
        public int MinimumSize { get { return 52; } }
        #endregion Constants

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int bytesParsed = 0;
            if (data.Length >= (startingIDX + MinimumSize))       // avoid exceptions for partially filled log files
            {
                // Each field advances idx by 4 in the order the public fields are declared, which
                // is the order ToBytes writes them.
                int idx = startingIDX;
                LogDate = BitConverter.ToUInt32(data, idx);
                idx += 4;
                appmin = BitConverter.ToSingle(data, idx);
                idx += 4;
                appmax = BitConverter.ToSingle(data, idx);
                idx += 4;
                appavg = BitConverter.ToSingle(data, idx);
                idx += 4;
                realmin = BitConverter.ToSingle(data, idx);
                idx += 4;
                realmax = BitConverter.ToSingle(data, idx);
                idx += 4;
                realavg = BitConverter.ToSingle(data, idx);
                idx += 4;
                reacmin = BitConverter.ToSingle(data, idx);
                idx += 4;
                reacmax = BitConverter.ToSingle(data, idx);
                idx += 4;
                reacavg = BitConverter.ToSingle(data, idx);
                idx += 4;
                pfmin = BitConverter.ToSingle(data, idx);
                idx += 4;
                pfmax = BitConverter.ToSingle(data, idx);
                idx += 4;
                pfavg = BitConverter.ToSingle(data, idx);
                idx += 4;
                // Always 52 when reached; a buffer that is too short skips this block, so the
                // method returns 0 and every field keeps its previous value.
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
                // Only the first line is read, and the returned count adds 1 for the newline so
                // the next call starts on the following line.
                string TheFirstLine = TheLine.Split('\n')[0];
                // An interval line stores the marker stamp uint.MaxValue and keeps its length in
                // appmin; the else branch stops the same line from also being read as a data line.
                if (TheFirstLine.StartsWith(",,LogInterval:"))
                {
                    LogDate = uint.MaxValue;
                    appmin = LogHelpers.LogIntervalFloatFromString(TheFirstLine);
                    bytesParsed = TheFirstLine.Length + 1;
                }
                else
                {
                    string[] tab_delimeted_items = TheFirstLine.Split("\t".ToCharArray());
                    // A line without exactly 13 tab-separated pieces is skipped, so 0 is returned
                    // and no field changes.
                    if (tab_delimeted_items.Length == NumASCIIPieces)
                    {
                        DateTime tdt;
                        // A failed date still lets the twelve floats below be overwritten, but the
                        // count stays 0, so a caller can see changed values together with a 0
                        // result.
                        bool worked = DateTime.TryParse(tab_delimeted_items[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out tdt);
                        if (worked) EntryDateTime = tdt;
                        // Each piece goes to the field in the same position in declaration order,
                        // so piece 1 is appmin and piece 10 is pfmin.
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 1, ref appmin);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 2, ref appmax);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 3, ref appavg);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 4, ref realmin);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 5, ref realmax);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 6, ref realavg);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 7, ref reacmin);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 8, ref reacmax);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 9, ref reacavg);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 10, ref pfmin);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 11, ref pfmax);
                        LogHelpers.GetFloatFromStringArray(tab_delimeted_items, 12, ref pfavg);
                        if (worked) bytesParsed = TheFirstLine.Length + 1;
                    }
                }
            }
            return bytesParsed;
        }

        public byte[] ToBytes()
        {
            List<byte> entry = new List<byte>();
            // Uses the same order and machine byte order that ParseByteData reads, giving a
            // 52-byte array.
            entry.AddRange(BitConverter.GetBytes(this.LogDate));
            entry.AddRange(BitConverter.GetBytes(this.appmin));
            entry.AddRange(BitConverter.GetBytes(this.appmax));
            entry.AddRange(BitConverter.GetBytes(this.appavg));
            entry.AddRange(BitConverter.GetBytes(this.realmin));
            entry.AddRange(BitConverter.GetBytes(this.realmax));
            entry.AddRange(BitConverter.GetBytes(this.realavg));
            entry.AddRange(BitConverter.GetBytes(this.reacmin));
            entry.AddRange(BitConverter.GetBytes(this.reacmax));
            entry.AddRange(BitConverter.GetBytes(this.reacavg));
            entry.AddRange(BitConverter.GetBytes(this.pfmin));
            entry.AddRange(BitConverter.GetBytes(this.pfmax));
            entry.AddRange(BitConverter.GetBytes(this.pfavg));
            return entry.ToArray();
        }

        public string ToASCII()
        {
            string strRet = "";
            // Uses the same marker test as PerDCEntry.isLogInterval; an interval record is written
            // from appmin alone.
            if (this.LogDate == 0xFFFFFFFE || this.LogDate == 0xFFFFFFFF)
            {
                strRet = LogHelpers.LogIntervalString(appmin);
            }
            else
            {
                // Thirteen pieces joined by twelve tabs match NumASCIIPieces for ParseASCIIData.
                // StringFromFloat gets 0 for the nine app, real and reac values and 3 for the pf
                // values, and unlike PerDCEntry, small values are not forced to zero.
                strRet = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}",
                    this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture),
                    LogHelpers.StringFromFloat(appmin, 0), LogHelpers.StringFromFloat(appmax, 0), LogHelpers.StringFromFloat(appavg, 0),
                    LogHelpers.StringFromFloat(realmin, 0), LogHelpers.StringFromFloat(realmax, 0), LogHelpers.StringFromFloat(realavg, 0),
                    LogHelpers.StringFromFloat(reacmin, 0), LogHelpers.StringFromFloat(reacmax, 0), LogHelpers.StringFromFloat(reacavg, 0),
                    LogHelpers.StringFromFloat(pfmin, 3), LogHelpers.StringFromFloat(pfmax, 3), LogHelpers.StringFromFloat(pfavg, 3));
            }
            return strRet;
        }

        /// <summary>
        /// Gives the same text that ParseASCIIData reads, including the interval form.
        /// </summary>
        public override string ToString() { return this.ToASCII(); }
    }
}
