/*
 * One RMS-C log record: a 32-bit log date and four floats (Min, Max, Avg, Peak). It converts
 * between a fixed 20-byte binary layout and one tab-separated text line. Both parse methods return
 * how many bytes or characters they consumed, or zero when nothing was read, so a caller can
 * advance through a buffer one record at a time. A LogDate of uint.MaxValue or 4294967294 marks a
 * LogInterval line instead of a measurement. In that case Min carries the interval value and the
 * other values are not written as text.
 */
using System;
using System.Collections.Generic;

namespace NorvoRo.Logs.Entries
{
    public class RMSCEntry : RxEntryType
    {
        // This class really can't change because the parsing functions are used
        //  for round-trip conversions between binary and ASCII.
        public const int NumDecimals = 3;
        /// <summary>
        /// A data line is a timestamp plus four values. A line with any other tab count is not
        /// read.
        /// </summary>
        public const int NumASCIIPieces = 5;
        
        /// <summary>Also available as LogDate (stored as 4bytes in binary)</summary>
        public DateTime EntryDateTime
        {
            // EntryDateTime is only a view over LogDate. Setting it replaces LogDate with the
            // first element returned by the conversion.
            get { return Helpers.Helpers.ConvertToNET(this.LogDate); }
            set { this.LogDate = Helpers.Helpers.ConvertFromNET(value)[0]; }
        }

        [Obsolete("This conflicts with LogInterval markers", true)]
        public bool isRealEntry
        {
            get
            {
                bool p1 = (this.LogDate == uint.MaxValue);
                bool p2 = (this.LogDate == 4294967294u);

                return (!p1) && (!p2);
            }
        }

        public uint LogDate = 0;
        /// <summary>
        /// An entry built with the empty constructor keeps these defaults: Min at float.MaxValue,
        /// Max at float.MinValue, and Avg and Peak as NaN.
        /// </summary>
        public float Min = float.MaxValue;
        public float Max = float.MinValue;
        public float Avg = float.NaN;
        public float Peak = float.NaN;

        public RMSCEntry() { }

        public RMSCEntry(DateTime EntryDateTime, float Min, float Max, float Avg, float Peak)
        {
            this.EntryDateTime = EntryDateTime;
            this.Min = Min;
            this.Max = Max;
            this.Avg = Avg;
            this.Peak = Peak;
        }

        public RMSCEntry(uint LogDate, float Min, float Max, float Avg, float Peak)
        {
            this.LogDate = LogDate;
            this.Min = Min;
            this.Max = Max;
            this.Avg = Avg;
            this.Peak = Peak;
        }

        // This could change in future implementations, this function should only
        // be called when modifying the output binary data format.
        public int MinimumSize { get { return 20; } }

        /// <summary>
        /// Reads LogDate and then the four floats in BitConverter's machine byte order, and returns
        /// 20. If fewer than 20 bytes remain from startingIDX, it returns 0 and leaves the fields
        /// untouched. For example, a 30-byte buffer with start 12 needs 32 bytes, so it returns 0.
        /// </summary>
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int rvalue = 0;

            if (data.Length >= startingIDX + this.MinimumSize)
            {
                int idx = startingIDX;

                this.LogDate = BitConverter.ToUInt32(data, idx);    idx += 4;
                this.Min = BitConverter.ToSingle(data, idx);        idx += 4;
                this.Max = BitConverter.ToSingle(data, idx);        idx += 4;
                this.Avg = BitConverter.ToSingle(data, idx);        idx += 4;
                this.Peak = BitConverter.ToSingle(data, idx);       idx += 4;

                rvalue = (idx - startingIDX);
            }

            return (rvalue);
        }


        /// <summary>
        /// Looks only at the text from startingIDX up to the first '\n'. It returns that line's
        /// length plus one for the newline. It returns zero when fewer than MinimumASCIILine
        /// characters remain, when the line has the wrong number of pieces, or when the date does
        /// not parse.
        /// </summary>
        public int ParseASCIIData(string data, int startingIDX)
        {
            int rvalue = 0;

            //make sure there's enough room for at least the first part. 
            if (data.Length >= (startingIDX + LogHelpers.MinimumASCIILine)) //a decent guess, lazy but effective.
            {
                string srep = data.Substring(startingIDX);
                // The split is on '\n' only, so a '\r' before it stays in the line and ends up in
                // the last piece.
                string firstLine = srep.Split('\n')[0];

                //Check for a LogInterval Maker
                //
                if( firstLine.StartsWith(",,LogInterval:") )  //this adds some restrictions on the min & max values for an RMS-C, perhaps we should add a bool flag
                {
                    // Any marker line is stored as uint.MaxValue, never as 4294967294. The
                    // interval value is kept in Min.
                    this.LogDate = uint.MaxValue;
                    this.Min = LogHelpers.LogIntervalFloatFromString(firstLine);

                    rvalue = firstLine.Length + 1;
                }
                else
                {
                    //Try to read the data
                    string[] pieces = firstLine.Split('\t');

                    if (pieces.Length == RMSCEntry.NumASCIIPieces)
                    {
                        DateTime d;
                        bool dparse = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out d);
                        // If the date fails to parse, the four floats are still read into the
                        // fields. The return stays zero, so the entry can change even though
                        // nothing counts as consumed.
                        if (dparse) { this.EntryDateTime = d; }

                        LogHelpers.GetFloatFromStringArray(pieces, 1, ref this.Min);
                        LogHelpers.GetFloatFromStringArray(pieces, 2, ref this.Max);
                        LogHelpers.GetFloatFromStringArray(pieces, 3, ref this.Avg);
                        LogHelpers.GetFloatFromStringArray(pieces, 4, ref this.Peak);

                        if (dparse) { rvalue = firstLine.Length + 1; }
                    }
                }
            }

            return (rvalue);
        }

        /// <summary>
        /// Writes the fields in the same order ParseByteData reads them. Five 4-byte values give 20
        /// bytes, which equals MinimumSize.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> rvalue = new List<byte>();

            rvalue.AddRange(BitConverter.GetBytes(this.LogDate));
            rvalue.AddRange(BitConverter.GetBytes(this.Min));
            rvalue.AddRange(BitConverter.GetBytes(this.Max));
            rvalue.AddRange(BitConverter.GetBytes(this.Avg));
            rvalue.AddRange(BitConverter.GetBytes(this.Peak));

            return (rvalue.ToArray());
        }

        public string ToASCII()
        {
            string rvalue = "";

            //Store the LogInterval as a marker, rather than an entry
            if (this.LogDate == 4294967294u || this.LogDate == uint.MaxValue)
            {
                // Both marker values produce the LogInterval text from Min. Since parsing reads
                // every marker back as uint.MaxValue, a LogDate of 4294967294 becomes
                // uint.MaxValue after a text round trip.
                rvalue = LogHelpers.LogIntervalString(this.Min);
            }
            else
            {
                // The date uses the "MMM dd, yy HH:mm:ss" pattern in RxCulture. ParseASCIIData
                // reads it back with the same culture. Each float is written through
                // StringFromFloat with NumDecimals (3) decimals.
                rvalue = string.Format("{0}\t{1}\t{2}\t{3}\t{4}",
                                            this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture),
                                            LogHelpers.StringFromFloat(this.Min, NumDecimals),
                                            LogHelpers.StringFromFloat(this.Max, NumDecimals),
                                            LogHelpers.StringFromFloat(this.Avg, NumDecimals),
                                            LogHelpers.StringFromFloat(this.Peak, NumDecimals)
                                            );
            }

            return (rvalue);
        }

        public override string ToString()
        {
            // ToString returns the same text as ToASCII, including the LogInterval form for marker
            // entries.
            return (this.ToASCII());
        }
    }
}
