/*
 * Holds one note record: an ID, a UTC timestamp, an event ID and ASCII text. It can read the
 * record from a byte buffer at a given offset and write it back out. ParseByteData expects a
 * leading four-byte word, then the ID, timestamp and event ID, then note text that runs to the end
 * of the buffer. ToBytes writes the ID, timestamp, event ID and text, with no word before the ID.
 * An ID of -1 marks the record as unused.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvoRo.Cx
{
    public class FieldNoteCommandType
    {
        public int FieldNoteID = -1;		// -1 indicates that the field is not used or ignored
        public UInt32 timestamp = 0; // timestamp is a UTC = GMT = Zulu timestamp, NOT a local timestamp
        /// <summary>
        /// Four 0xff bytes read as an Int32 give -1 in either byte order.
        /// </summary>
        public int EventID = BitConverter.ToInt32(new byte[] { 0xff, 0xff, 0xff, 0xff }, 0);
        public String Note = "";

        /// <summary>
        /// False only while FieldNoteID is -1.
        /// </summary>
        public bool Valid { get { return !(FieldNoteID == -1); } }
        public DateTime NoteDate {
            get { return Helpers.Helpers.ConvertToNET(timestamp); }
            // Stores the first element of the array returned by the converter.
            set { timestamp = Helpers.Helpers.ConvertFromNET(value)[0]; }
        }

        public FieldNoteCommandType()
        {

        }

        /// <summary>
        /// Resets to the unused state: both IDs become -1, the timestamp 0 and the text empty.
        /// </summary>
        private void ClearNote()
        {
            FieldNoteID = BitConverter.ToInt32(new byte[] { 0xff, 0xff, 0xff, 0xff }, 0);
            timestamp = 0;
            EventID = BitConverter.ToInt32(new byte[] { 0xff, 0xff, 0xff, 0xff }, 0);
            Note = "";
        }

        /// <summary>
        /// Returns the number of bytes it consumed. It returns 0 when fewer than 16 bytes remain
        /// after startingIDX or when the leading word is negative, and the record stays cleared in
        /// that case. Example: for a 30-byte buffer at offset 0, the check word is bytes 0-3, the
        /// ID 4-7, the timestamp 8-11 and EventID 12-15. The note is the remaining 14 bytes, and
        /// the method returns 30.
        /// </summary>
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int p = 0;
            ClearNote();

            if (data.Length >= startingIDX + 16)
            {
                int update_index = startingIDX;
                // This word is only tested for sign. The ID is read from the next four bytes.
                int id_check = BitConverter.ToInt32(data, update_index);
                update_index += 4;
                if (id_check >= 0)
                {
                    FieldNoteID = BitConverter.ToInt32(data, update_index);
                    update_index += 4;
                    timestamp = BitConverter.ToUInt32(data, update_index);
                    update_index += 4;
                    EventID = BitConverter.ToInt32(data, update_index);
                    update_index += 4;
					// The note takes every remaining byte, so a note must come last in the buffer.
					uint len = (uint)(data.Length - update_index);
					Note = System.Text.Encoding.ASCII.GetString(data, update_index, (int)len);
					update_index += (int)len;
                    p = update_index - startingIDX;
                }
            }
            return p;
        }

        /// <summary>
        /// Writes 12 bytes of numbers, then one ASCII byte for each character of the note, with no
        /// length prefix or terminator.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> l = new List<byte>();
            l.AddRange(BitConverter.GetBytes(FieldNoteID));
            l.AddRange(BitConverter.GetBytes(timestamp));
            l.AddRange(BitConverter.GetBytes(EventID));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(Note));
            return l.ToArray();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("");
            // Gives date=>event ID=>text, for example "…=>-1=>note".
            sb.AppendFormat("{0}=>{1}=>{2}", NoteDate, EventID, Note);
            return sb.ToString();
        }

        /// <summary>
        /// Helper method to create a field note instance object
        /// </summary>
        public static FieldNoteCommandType CreateNew(DateTime dt, int EventID, string Note)
        {
            // The ID starts at -1, so the new note reports Valid false until an ID is assigned.
            FieldNoteCommandType fnct = new FieldNoteCommandType();
            fnct.FieldNoteID = BitConverter.ToInt32(new byte[] { 0xff, 0xff, 0xff, 0xff }, 0);
            fnct.NoteDate = dt;
            fnct.EventID = EventID;
            fnct.Note = Note;
            return fnct;
        }
    }
}
