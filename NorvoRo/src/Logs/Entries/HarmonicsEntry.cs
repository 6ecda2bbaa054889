/*
 * Record type for a timestamped set of 32 harmonic magnitudes, converted to and from a packed
 * binary layout or a tab-separated text line through the RxEntryType members. The binary form is a
 * 4-byte log date followed by 32 four-byte floats, 132 bytes in total. A log date of
 * UInt32.MaxValue or MaxValue-1 marks a log-interval record, which keeps its interval value in
 * harmval[0] instead of a harmonic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class HarmonicsEntry : Logs.RxEntryType
    {
        public const int NumDecimals = 2;
        public const int NumASCIIPieces = 32;

        public uint LogDate = 0;
        public float[] harmval = new float[32];

        public System.DateTime EntryDateTime
        {
            get { return Helpers.ConvertToNET(LogDate); }
            set { LogDate = NorvoRo.Helpers.Helpers.ConvertFromNET(value)[0]; }
        }
        /// <summary>
        /// 4 + 4*32 = 132 bytes, the fixed size of one binary record.
        /// </summary>
        public int MinimumSize { get { return 4 + (sizeof(float) * 32); } }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int lenparsed = 0;
            // If too few bytes remain, the method returns 0 and leaves the fields untouched.
            // Otherwise it returns 132 so the caller can advance its index.
            if (data.Length >= startingIDX + MinimumSize)
            {
                int idxinc = startingIDX;

                LogDate = BitConverter.ToUInt32(data, idxinc); idxinc += 4;
                //harmonic mag
                for (int i = 0; i < harmval.Length; i++)
                {
                    harmval[i] = BitConverter.ToSingle(data, idxinc); idxinc += 4;
                }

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
                // Only the first newline-terminated line after startingIDX is parsed. The returned
                // count includes that line's newline, so a 200-character line yields 201.
                string entry = dataset.Split('\n')[0];

                // An interval marker line sets the date to UInt32.MaxValue and stores the interval
                // in harmval[0]. The tab split below still runs on the same line.
                if (entry.StartsWith(",,LogInterval:"))
                {
                    LogDate = UInt32.MaxValue;
                    harmval[0] = LogHelpers.LogIntervalFloatFromString(entry);
                    dataparsed = entry.Length + 1;
                }

                //format is  "time, mag1, mag2, etc.

                string[] components = entry.Split("\t".ToCharArray());
                // Lines with fewer than 32 tab-separated pieces are not parsed as data.
                if (!(components.Length < NumASCIIPieces))
                {
                    bool sucessParse = false;
                    //parse datetime
                    System.DateTime dt;
                    sucessParse = System.DateTime.TryParse(components[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dt);
                    if (sucessParse)
                        EntryDateTime = dt;
                    //parse values
                    if (!(components.Length < NumASCIIPieces))
                    {
                        //parse the harmonic magnitues
                        for (int i = 0; i < harmval.Length; i++)
                        {
                            LogHelpers.GetFloatFromStringArray(components, 1 + i, ref harmval[i]);
                        }
                    }
                    // Values may be filled in even when the date fails to parse. In that case 0 is
                    // returned, so the caller treats the line as not consumed.
                    if (sucessParse) dataparsed = entry.Length + 1;
                }
            }
            return dataparsed;
        }

        public byte[] ToBytes()
        {
            List<byte> wholeset = new List<byte>();
            wholeset.AddRange(BitConverter.GetBytes(LogDate));

            //harmonics
            for (int i = 0; i < harmval.Length; i++)
            {
                wholeset.AddRange(BitConverter.GetBytes(harmval[i]));
            }
            return wholeset.ToArray();
        }

        public string ToASCII()
        {
            string retstr = "";
            // 4294967294 and 4294967295 are UInt32.MaxValue-1 and UInt32.MaxValue, the two
            // interval markers.
            if (LogDate == 4294967294 || LogDate == 4294967295)
            {
                retstr = LogHelpers.LogIntervalString(harmval[0]);
            }
            else
            {

                retstr += EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
                for (int harmcnt = 0; harmcnt < harmval.Length; harmcnt++)
                {
                    retstr += LogHelpers.StringFromFloat(harmval[harmcnt], NumDecimals) + "\t";
                }
                // Drops the tab left after the last value.
                if (retstr.EndsWith("\t")) retstr = retstr.TrimEnd('\t');
            }
            return retstr;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
