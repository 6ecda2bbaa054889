/*
 * Holds one free-form text line. Its binary and text forms are both newline-terminated ASCII, and
 * each parser returns the count consumed, including the newline.
 */
using System;
using System.Collections.Generic;

namespace NorvoRo.Logs.Entries
{
    public class MonSysLogEntry : RxEntryType
    {
        public string Line = "";

        public int MinimumSize { get { return 3; } }
        public int ParseByteData(byte[] data, int startingIDX)
        {
            if (data.Length < startingIDX + MinimumSize)
                return 0;
            // With no newline left, the rest of the buffer is taken as the line. Example: "abc" at
            // index 0 gives idx=2, decodes 3 bytes, and returns 3.
            int idx = Array.IndexOf(data, (byte)'\n', startingIDX);
            if (idx == -1) idx = data.Length - 1;
            Line = System.Text.Encoding.ASCII.GetString(data, startingIDX, idx - startingIDX + 1).Trim();

            return idx + 1 - startingIDX;
        }

        public const int NumASCIIPieces = 1;
        public const int MinimumASCIISize = 3;
        public int ParseASCIIData(string data, int startingIDX)
        {
            if (data.Length < startingIDX + MinimumASCIISize)
                return 0;

            string line = data.Substring(startingIDX).Split("\n".ToCharArray())[0];
            Line = line.Trim();

            // Counts the untrimmed line plus one for its newline, so whitespace trimmed out of
            // Line is still consumed.
            return line.Length + 1;
        }

        public byte[] ToBytes()
        {
            List<byte> lb = new List<byte>();
            // The appended '\n' is what ParseByteData looks for to find the end of the record.
            lb.AddRange(System.Text.ASCIIEncoding.ASCII.GetBytes(Line + "\n"));
            return lb.ToArray();
        }

        public string ToASCII()
        {
            return this.Line;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }

}
