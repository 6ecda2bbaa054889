/*
 * Reads and writes one binary entry holding an event number, a channel number and a fixed-length
 * array of float samples. ParseByteData reads the layout version from the buffer before checking
 * the size and decoding. ToBytes writes the fields back in the same order and widths, so an entry
 * is serialized in the layout it was parsed with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    public class HFELEntry : RxEntryType
    {

        #region Member Variables
        public int EventID = 0;
        public ushort ChanNum = 0;
        /// <summary>
        /// The length comes from LogHelpers.NUM_HFT_LFV_SAMPLES, so parsing reads exactly that many
        /// floats.
        /// </summary>
        public float[] HFData = new float[LogHelpers.NUM_HFT_LFV_SAMPLES];
        private short m_ver = 1;
        #endregion

        #region Member Functions
        public int MinimumSize
        {
            get
            {
                // EventID takes 4 bytes for version 2 and 2 bytes otherwise, followed by 2 bytes
                // of channel and 4 bytes per sample.
                int evidsize = (m_ver == 2) ? 4 : 2; 
                return evidsize + 2 + HFData.Length * 4; 
            }
        }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int idx = 0;
            // The version is read from byte 60 of the whole buffer, not relative to startingIDX,
            // and it is kept even when the length check below fails.
            m_ver = BitConverter.ToInt16(data, 60);
            // See if there is enough data to process
            if (data.Length >= (startingIDX + MinimumSize))
            {
                int currIDX = startingIDX;
                if(m_ver == 1)
                {
                    EventID = BitConverter.ToInt16(data, currIDX);
                    currIDX += 2; 
                }
                else
                {
                    EventID = BitConverter.ToInt32(data, currIDX);
                    currIDX += 4;
                }
                
                ChanNum = BitConverter.ToUInt16(data, currIDX);
                currIDX += 2;

                for (int i = 0; i < HFData.Length; i++)
                {
                    HFData[i] = BitConverter.ToSingle(data, currIDX);
                    currIDX += 4;
                }
                // Returns the number of bytes consumed. It returns 0 when the buffer is too short,
                // and then EventID, ChanNum and HFData keep their old values.
                idx = currIDX - startingIDX;
            }

            return idx;
        }

        public int ParseASCIIData(string data, int startingIDX)
        {
            int idx = 0;
            if (data.Length >= (startingIDX + LogHelpers.MinimumASCIILine))
            {

            }

            return idx;
        }

        public byte[] ToBytes()
        {
            List<byte> data = new List<byte>();
            if(m_ver == 1)
                data.AddRange(BitConverter.GetBytes((ushort)EventID));
            else
                data.AddRange(BitConverter.GetBytes(EventID));
            data.AddRange(BitConverter.GetBytes(ChanNum));
            for (int i = 0; i < HFData.Length; i++ )
            {
                data.AddRange(BitConverter.GetBytes(HFData[i]));
            }

            return data.ToArray();
        }

        public string ToASCII()
        {
            return "[EventID: " + EventID + "]\t[Chan: " + ChanNum + "]";
        }

        public override string ToString()
        {
            return this.ToASCII();
        }
        #endregion
    }
}
