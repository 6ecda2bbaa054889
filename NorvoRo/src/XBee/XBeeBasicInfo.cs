/*
 * Decodes a reply buffer into MY, SH, SL, an RSSI byte and a zero-terminated text ID; multi-byte
 * fields are read most significant byte first.
 */
using System;

namespace NorvoRo.XBee
{
    public struct XBeeBasicInfo
    {
        public UInt16 MY;
        public UInt32 SH;
        public UInt32 SL;
        public byte RSSI;
        public string strID;
        public static XBeeBasicInfo Parse(byte[] data)
        {
            XBeeBasicInfo p = new XBeeBasicInfo();
            // Buffers shorter than 11 bytes return zero fields and a null strID.
            if (data.Length >= 11)
            {
                // Example: bytes 0x12, 0x34 give MY = 0x1234 = 4660.
                p.MY = (UInt16)((data[0] << 8) + (data[1] & 0xFF)); ;
                p.SH = (UInt32)((data[2] << 24) & 0xFF000000) + (UInt32)((data[3] << 16) & 0x00FF0000) + (UInt32)((data[4] << 8)  & 0x0000FF00) + (UInt32)(data[5] & 0x00FF);
                p.SL = (UInt32)((data[6] << 24) & 0xFF000000) + (UInt32)((data[7] << 16) & 0x00FF0000) + (UInt32)((data[8] << 8)  & 0x0000FF00) + (UInt32)(data[9] & 0x00FF);
                p.RSSI = data[10];
                // The ID text starts at byte 11 and stops at the first zero byte or at the buffer
                // end; each byte becomes one char.
                for (int i = 11; i < data.Length; i++)
                {
                    if (data[i] != 0)
                        p.strID += (char)data[i];
                    else
                    {
                        break;
                    }
                }
            }
            return p;
        }

        public override string ToString()
        {
            string strRetVal = "";
            strRetVal += "{";
            strRetVal += "MY:" +MY+ ", SH:0x" + SH.ToString("X8") + ", SL:0x" + SL.ToString("X8")+", RSSI:0x"+RSSI.ToString("X2") + " '"+strID+"'";
            strRetVal += "}";
            return strRetVal;
        }
    }
}
