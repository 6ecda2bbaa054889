/*
 * Holds one channel's block of float samples tagged with an event ID, and converts it to and from
 * a host-order binary record. The layout depends on a version word: version 1 uses a 2-byte event
 * ID and other versions a 4-byte one, followed by a 2-byte channel number and 4 bytes per sample.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    public class HFECEntry : RxEntryType
    {
        public int EventID = 0;
        public ushort ChanNum = 0;
        public float[] HFData = new float[LogHelpers.NUM_HFT_LFC_SAMPLES];

        private short m_ver = 1;

        /// <summary>
        /// With 10 samples, for example, version 1 needs 2 + 2 + 40 = 44 bytes and version 2 needs
        /// 46.
        /// </summary>
        public int MinimumSize { get { return ((m_ver == 2 ? 4 : 2) + 2 + (HFData.Length * 4)); } }

        public HFECEntry() { }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int retValue = 0;
            // The version is the Int16 at absolute offset 60 of the buffer, independent of
            // startingIDX. It has to be read before the length check because MinimumSize depends
            // on it.
            m_ver = BitConverter.ToInt16(data, 60);

            if (data.Length >= (startingIDX + MinimumSize))
            {
                int idx = startingIDX;

                if (m_ver == 1)
                {
                    EventID = BitConverter.ToInt16(data, idx); idx += 2;
                }
                else
                {
                    EventID = BitConverter.ToInt32(data, idx); idx += 4;
                }
                ChanNum = BitConverter.ToUInt16(data, idx); idx += 2;

                for (int i = 0; i < HFData.Length; i++)
                {
                    HFData[i] = BitConverter.ToSingle(data, idx);
                    idx += 4;
                }

                retValue = idx - startingIDX;
            }

            return retValue;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int retValue = 0;
            if (data.Length >= (startingIDX + LogHelpers.MinimumASCIILine))
            {
            }
            return retValue;
        }

        public byte[] ToBytes()
        {
            List<byte> retValue = new List<byte>();

            if (m_ver == 1)
            {
                // Version 1 keeps only the low 16 bits of the ID, and parsing reads them back as
                // signed, so -1 round-trips while values from 32768 to 65535 come back negative.
                retValue.AddRange(BitConverter.GetBytes((UInt16)EventID));
            }
            else
            {
                retValue.AddRange(BitConverter.GetBytes(EventID));
            }
            retValue.AddRange(BitConverter.GetBytes(ChanNum));

            for (int i = 0; i < HFData.Length; i++)
            {
                retValue.AddRange(BitConverter.GetBytes(HFData[i]));
            }

            return retValue.ToArray();
        }

        public string ToASCII()
        {
            string retValue = "";

            retValue = "[EventID: " + EventID + "]\t[Chan: " + ChanNum + "]";

            return retValue;
        }

        public override string ToString() { return ToASCII(); }
    }
}
