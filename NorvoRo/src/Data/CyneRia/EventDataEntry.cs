/*
 * Holds one record of an integer number, a time offset and three doubles. ParseLine reads it from
 * a tab-separated line and ToString writes it back. Both use the invariant culture, so the decimal
 * point does not depend on the machine locale.
 */
using System;
using System.Globalization;

namespace NorvoRo.Data.CyneRia
{
    public class EventDataEntry
    {
        public int Number = 0;
        public double TimeOffset = 0;
        public double A = 0;
        public double B = 0;
        public double C = 0;

        /// <summary>
        /// Returns true only when the line splits into exactly five tab pieces and every piece
        /// parses. With any other piece count no field changes. A failed TryParse still sets its
        /// field to zero, so a false result can leave some fields overwritten.
        /// </summary>
        public bool ParseLine(string line)
        {
            bool rvalue = false;

            string[] pieces = line.Split('\t');
            if (pieces.Length == 5)
            {
                bool success = true;
                success &= int.TryParse(pieces[0], NumberStyles.Any, CultureInfo.InvariantCulture, out this.Number);
                // NumberStyles.Any accepts the group separators that ToString writes with "N5", so
                // a written line parses back.
                success &= double.TryParse(pieces[1], NumberStyles.Any, CultureInfo.InvariantCulture, out this.TimeOffset);

                success &= double.TryParse(pieces[2], NumberStyles.Any, CultureInfo.InvariantCulture, out this.A);
                success &= double.TryParse(pieces[3], NumberStyles.Any, CultureInfo.InvariantCulture, out this.B);
                success &= double.TryParse(pieces[4], NumberStyles.Any, CultureInfo.InvariantCulture, out this.C);

                rvalue = success;
            }

            return rvalue;
        }

        public override string ToString()
        {
            // TimeOffset uses "N5": five decimals with invariant group commas, so 1234.5 becomes
            // "1,234.50000". The other values use default formatting.
            return string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}", 
                this.Number, 
                this.TimeOffset.ToString("N5", CultureInfo.InvariantCulture), 
                this.A, this.B, this.C);
        }
    }
}
