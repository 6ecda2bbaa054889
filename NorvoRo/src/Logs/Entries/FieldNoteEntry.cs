/*
 * Represents one field note, made of a timestamp, an event ID and free text, in two forms. The
 * binary form is a packed record of a 4-byte time, a 4-byte ID, a 4-byte length and ASCII text;
 * the text form is a tab-separated line. ParseByteData and ToBytes handle the record, and
 * ParseASCIIData and ToASCII handle the line. Both parsers return how much input they consumed, or
 * 0 when they cannot use it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class FieldNoteEntry : RxEntryType
    {
        public UInt32 notedate = 0;
        public DateTime NoteDate { get { return Helpers.ConvertToNET(notedate); } set { notedate = Helpers.ConvertFromNET(value)[0]; } }
        /// <summary>
        /// Four 0xFF bytes read as -1, the same no-event value that ResetFieldNote sets and that
        /// ToASCII prints as an empty field.
        /// </summary>
        public Int32 EventID = BitConverter.ToInt32(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0);
        public string Note = "";
        /// <summary>
        /// Matches the length of ToBytes output; for example, the note "abc" gives 4 + 4 + 4 + 3 =
        /// 15.
        /// </summary>
        public int Size { get { return 4 + 4 + 4 + Note.Length; } }

        public const int NumASCIIPieces = 3;

        public FieldNoteEntry() { }
        public FieldNoteEntry(DateTime dt, int EventID, string Note) { NoteDate = dt; this.EventID = EventID; this.Note = Note; }
        public FieldNoteEntry(UInt32 SecondsFromEpoch, Int32 EventID, string Note) : this(Helpers.ConvertToNET(SecondsFromEpoch), EventID, Note) { }

        public int MinimumSize { get { return 12; } }

        private void ResetFieldNote()
        {
            NoteDate = new DateTime(1970, 1, 1);
            EventID = -1;
            Note = "";
        }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int retValue = 0;

            // Time and ID are assigned before the note length is checked, so a record whose text
            // runs past the buffer returns 0 but still leaves those two fields changed.
            if (data.Length >= (startingIDX + MinimumSize))
            {
                int idx = startingIDX;
                notedate = BitConverter.ToUInt32(data, idx); idx += 4;
                EventID = BitConverter.ToInt32(data, idx); idx += 4;
                UInt32 len = BitConverter.ToUInt32(data, idx); idx += 4;
                if (data.Length >= idx + len)
                {
                    Note = Encoding.ASCII.GetString(data, idx, (int)len); idx += (int)len;
                    // Returns 12 plus the text length, so the caller can step to the next record.
                    retValue = idx - startingIDX;
                }
            }

            return retValue;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int retValue = 0;

            // ensure data is at least this long
            if (data.Length >= (startingIDX + 21))
            {
                ResetFieldNote();

                // just the 1st line
                string line = data.Substring(startingIDX).Split('\n')[0];

                // The limit of 3 keeps any tabs inside the note as part of the third piece.
                string[] items = line.Split(("\t").ToCharArray(), 3);
                if (items.Length == NumASCIIPieces)
                {
                    DateTime dtTest;
                    bool isDate = DateTime.TryParse(items[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dtTest); if (isDate) NoteDate = dtTest;
                    if (!string.IsNullOrEmpty(items[1])) Int32.TryParse(items[1], out EventID);
                    // One leading and one trailing double quote are stripped, matching the quotes
                    // that ToASCII adds.
                    if (!string.IsNullOrEmpty(items[2])) Note = items[2].StartsWith("\"") ? items[2].Substring(1) : items[2];
                    if (Note.EndsWith("\"")) Note = Note.Substring(0, Note.Length - 1);
                    // Success depends only on a parsable date: the result is the line length plus
                    // 1 for its newline, so a 30-character line returns 31. Otherwise the result
                    // is 0, even though the fields were already reset or partly set.
                    if (isDate) retValue = line.Length + 1;
                }
            }

            return retValue;
        }

        public byte[] ToBytes()
        {
            List<byte> retValue = new List<byte>();
            retValue.AddRange(BitConverter.GetBytes(notedate));
            retValue.AddRange(BitConverter.GetBytes(EventID));
            retValue.AddRange(BitConverter.GetBytes((UInt32)Note.Length));
            retValue.AddRange(Encoding.ASCII.GetBytes(Note));
            return retValue.ToArray();
        }

        public string ToASCII()
        {
            string retValue = "";

            retValue = NoteDate.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t"
                + ((EventID == -1) ? "\t" : EventID + "\t")
                + "\"" + Note + "\"";

            return retValue;
        }

        public override string ToString() { return ToASCII(); }
    }
}
