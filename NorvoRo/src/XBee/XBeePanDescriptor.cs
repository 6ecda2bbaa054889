/*
 * Decodes a 22-byte descriptor record into its fields, reading multi-byte values most significant
 * byte first, and records in Parsed whether the buffer was long enough. ToString prints the
 * address, PAN ID, channel with its frequency, RSSI and timestamp, but only for a parsed
 * descriptor.
 */
using System;

namespace NorvoRo.XBee
{
    public struct XBeePanDescriptor
    {
        bool Parsed;
        public UInt32 SH;
        public UInt32 SL;
        public UInt16 ID;
        public byte CordAddrMode;
        public byte CH;
        public object SecurityUse;
        public object ACLEntry;
        public object SecurityFailure;
        public UInt16 SuperFrameSpec;
        public byte GtsPermit;
        public byte RSSI;
        public UInt32 TimeStamp;

        public static XBeePanDescriptor Parse(byte[] data)
        {
            XBeePanDescriptor p = new XBeePanDescriptor();
            p.Parsed = false;
            // Shorter buffers leave every field at its default and Parsed false, so ToString
            // returns just "{}".
            if (data.Length >= 22)
            {
                p.SH =   (UInt32)((data[0] << 24) & 0xFF000000) + (UInt32)((data[1] << 16) & 0x00FF0000) + (UInt32)((data[2] << 8)  & 0x0000FF00) + (UInt32)(data[3] & 0xFF);
                p.SL =   (UInt32)((data[4] << 24) & 0xFF000000) + (UInt32)((data[5] << 16) & 0x00FF0000) + (UInt32)((data[6] << 8)  & 0x0000FF00) + (UInt32)(data[7] & 0xFF);
                p.ID =   (UInt16)(((data[8] << 8)  & 0x0000FF00) + (data[9] & 0xFF));
                p.CordAddrMode = data[10];
                p.CH = data[11];
                // These three bytes are stored boxed in object fields.
                p.SecurityUse = data[12];
                p.ACLEntry = data[13];
                p.SecurityFailure = data[14];
                p.SuperFrameSpec = (UInt16)(((data[15] << 8) & 0x0000FF00) + (data[16] & 0xFF));
                p.GtsPermit = data[17];
                p.RSSI = data[18];
                // The timestamp uses only bytes 19 to 21, so it never exceeds 0xFFFFFF
                // (16,777,215).
                p.TimeStamp = (((UInt32)data[19] << 16) & 0x00FF0000) + (((UInt32)data[20] << 8) & 0x0000FF00) + (UInt32)(data[21] & 0xFF);
                p.Parsed = true;
            }
            return p;
        }

        public override string ToString()
        {
            string strRetVal = "";
            strRetVal+="{";
            if(Parsed)
            {
                // Address mode 2 prints only SL, with at least four hex digits; any other mode
                // prints SH and SL as two 8-digit hex values.
                if(this.CordAddrMode == 2)
                {
                    strRetVal+= "0x"+this.SL.ToString("X4");
                }
                else
                {
                    strRetVal += "0x"+this.SH.ToString("X8")+"-"+this.SL.ToString("X8");                    
                }
                strRetVal+=", PanID: 0x"+this.ID.ToString("X4");
                // The frequency is 2405 MHz plus 5 MHz per channel above 11: CH 11 gives 2405, CH
                // 15 gives 2425, and CH 26 gives 2480.
                strRetVal+=", Channel: "+this.CH+" ("+ (2405 + ((CH-11) * 5))+"MHz)";
                strRetVal+=", RSSI: 0x"+this.RSSI.ToString("X2");
                strRetVal+=", TimeStamp: "+this.TimeStamp;
            }
            strRetVal+="}";
            return strRetVal;
        }
    }
}
