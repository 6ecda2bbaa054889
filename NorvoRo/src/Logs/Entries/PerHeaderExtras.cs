/*
 * Holds a peripheral header's extra block: a 4-byte version, a run of 32-byte note records and any
 * leftover bytes. ParseByteData splits a buffer into these three parts, and ToBytes joins them in
 * the same order. The Notes property converts between the raw NoteData and strings through the
 * Helpers methods.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using C1.C1Zip;
using System.Xml.Serialization;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class PerHeaderExtras : RxEntryType
    {
        #region Constructors
        public PerHeaderExtras() { }
        public PerHeaderExtras(int ThePeriphVersion, string[] TheNotes, byte[] ExtraBytes)
        {
            PeriphVersion = ThePeriphVersion;
            Notes = TheNotes;
            // ExtraBytes is appended to SpareBytes, which starts empty on a new instance.
            SpareBytes.AddRange(ExtraBytes);
        }
        public PerHeaderExtras(byte[] TheData, int TheStartingIDX)
        {
            ParseByteData(TheData, TheStartingIDX);
        }
        #endregion

        #region Member Variables
        public int PeriphVersion = 0;
        public string[] Notes
        {
            get
            {
                // NoteData is decoded into strings using Note_Length as the record size.
                return Helpers.ByteArrayToStrings(NoteData, 0, Note_Length);
            }
            set
            {
                string[] values = value;
                List<byte> mergedData = new List<byte>();
                foreach (string str in values)
                    mergedData.AddRange(Helpers.StringToFixedSizeByteArray(str, Note_Length, true));
                NoteData = mergedData.ToArray();
            }
        }
        private const int Note_Length = 32;
        public byte[] NoteData = new byte[0];
        public List<byte> SpareBytes = new List<byte>();

        public int MinimumSize
        {
            get
            {
                const int peri_idx = 0;
                const int peri_length = 4;
                return peri_idx + peri_length;    
            }
        }

        #endregion

        #region Members
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int idx = startingIDX;
            // The whole buffer must be longer than 4 bytes; otherwise nothing changes and
            // startingIDX is returned.
            if (data.Length > MinimumSize)
            {
                SpareBytes.Clear();
                // See if this one has version numbers
                PeriphVersion = BitConverter.ToInt32(data, idx);
                idx += 4;
                int dataleft = data.Length - idx;
                // Notes are read only when the version is positive. With 0 or less, everything
                // after the version goes to SpareBytes and NoteData keeps its previous content.
                if (PeriphVersion > 0)
                {
                    // Only whole 32-byte blocks count as notes. From 70 bytes at offset 0: 4 bytes
                    // are the version, 66 remain, 2 notes take 64, and the last 2 become spare
                    // bytes.
                    int numnotes = dataleft / Note_Length;
                    NoteData = new byte[numnotes * Note_Length];
                    Array.Copy(data, idx, NoteData, 0, NoteData.Length);
                    idx += NoteData.Length;
                    dataleft = data.Length - idx;
                }
                if (dataleft > 0)
                {
                    int length = Math.Min(dataleft, data.Length - idx);
                    byte[] tempdata = new byte[length];
                    Array.Copy(data, idx, tempdata, 0, tempdata.Length);
                    SpareBytes.AddRange(tempdata);
                }
            }

            // Returns the absolute index after the last byte read. That is the buffer end whenever
            // spare bytes exist.
            return idx;
        }

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(PeriphVersion));
            bytes.AddRange(NoteData);
            bytes.AddRange(SpareBytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// Obsolete with error set to true, so any call to either method fails to compile.
        /// </summary>
        [Obsolete("Do not use this function, not created", true)]
        public int ParseASCIIData(string data, int startingIDX) { return 0; }

        [Obsolete("Do not use this function, not created", true)]
        public string ToASCII() { return ""; }
        #endregion

    }
}
