/*
 * Represents one system fault record: a timestamp and a text field that is always 80 bytes in
 * binary (84 bytes total). In text form it is two tab-separated fields. The parsers return the
 * count consumed, or 0 on short or unparseable input.
 */
using System;
using System.Collections.Generic;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class SysFaultLogEntry : RxEntryType
    {
        public uint LogDate;
        private const int Txt_Length = 80;
        public string Txt = "";
        
        public System.DateTime EntryDateTime { get { return Helpers.ConvertToNET(LogDate); } set { LogDate = Helpers.ConvertFromNET(value)[0]; } }
        /// <summary>
        /// 4 bytes of date plus the 80-byte text field = 84.
        /// </summary>
        public int MinimumSize { get { return 4 + Txt_Length; } }
        public int ParseByteData(byte[] data, int startingIDX)
        {
            if (data.Length < startingIDX + MinimumSize)
                return 0;
            int idx = startingIDX;

            LogDate = BitConverter.ToUInt32(data, idx);
            idx += 4;

            byte[] txtBytes = new byte[SysFaultLogEntry.Txt_Length];
            // The full 80-byte field is copied out before Helpers converts it to a string. idx
            // then advances by the whole field, regardless of the text's length.
            Array.Copy(data, idx, txtBytes, 0, txtBytes.Length);
            Txt = Helpers.ByteArrayToChoppedString(txtBytes, 0, txtBytes.Length);
            idx += txtBytes.Length;

            return idx - startingIDX;
        }

        public const int NumASCIIPieces = 2;
        public int ParseASCIIData(string data, int startingIDX)
        {
            int ret = 0;
            if (data.Length < startingIDX + LogHelpers.MinimumASCIILine)
                return 0;

            // The count of 2 stops splitting after the first newline.
            string line = data.Substring(startingIDX).Split("\n".ToCharArray(), 2)[0];
            string[] pieces = line.Split("\t".ToCharArray());
            // Exactly two fields are required. A tab inside the text creates extra pieces, and the
            // line is rejected with 0.
            if (pieces.Length == NumASCIIPieces)
            {
                DateTime dttm;
                bool success = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dttm);
                if (success)
                    this.EntryDateTime = dttm;
                this.Txt = pieces[1].Trim();

                if (success)
                    ret = line.Length + 1;
            }
            return ret;
        }

        public byte[] ToBytes()
        {
            List<byte> lb = new List<byte>();
            lb.AddRange(BitConverter.GetBytes(this.LogDate));
            // Requests a Txt_Length-sized field so the output layout matches what ParseByteData
            // reads back.
            lb.AddRange(Helpers.StringToFixedSizeByteArray(this.Txt, Txt_Length, true));
            return lb.ToArray();
        }

        public string ToASCII()
        {
            string ret = "";
            // Unlike the other entries, there is no check for a log-interval marker; the date and
            // text are always written.
            ret += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
            ret += this.Txt;

            return ret;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
