using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using NorvoRo.Data;

namespace NorvoRo.Peripheral
{
    /// <summary>
    /// Holds one parsed B message: the receive time, the instrument's own timestamp, the battery
    /// reading, the float values and two extra bytes.
    /// </summary>
    public class SimpleBSection
    {
        #region Properties
        public DateTime WhenItHappenedOS = DateTime.MinValue;               // When the instrument received the data out of the airwaves
        public DateTime WhenItHappenedPICC = DateTime.MinValue;             // When the inner instrument thinks it happened

        public List<float> Values = new List<float>();                      // Voltage, A, B, C, Extra, etc...
        // Number of settings digits past the floating point. Lower the 3 by the given amount. (byte)(Message[b] & 0xFF)
        public int NumBDigits = 3;
        public Byte _BatteryBinary = 0x00;
        public Single _BatteryVolts = 0.0f;
        public Byte _ExtraBVal1 = 0x00;
        public Byte _ExtraBVal2 = 0x00;
        #endregion

        #region Constructors
        public SimpleBSection()
        { }
        /// <summary>
        /// ParseBMessage zeroes two bytes of the passed array, so the caller's buffer is changed by
        /// this constructor.
        /// </summary>
        public SimpleBSection(Byte[] Message)
        {
            ParseBMessage(Message);
        }
        public SimpleBSection(Byte[] Message, bool V3)
        {
            if (V3)
                ParseBMessage_V3(Message);
            else
                ParseBMessage(Message);
        }
        #endregion

        #region Integrations
        /// <summary>
        /// Parses a V3 message: UUID, length, timestamp, battery and the float values.
        /// </summary>
        /// <param name="MsgData">The raw message bytes</param>
        public void ParseBMessage_V3(Byte[] MsgData)
        {
            #region Pull a little preliminary information out to play with
            int tdatalen = MsgData.Length;

            const int oiStart = 0; const int oiEnd = 9;
            // The 9-byte UUID plus the 2-byte length field, so the seconds sit at 11, the fraction
            // at 15, battery binary at 19, battery volts at 20 and the first value at 24.
            const int oibsvlen = 9 + 2;
            const int oiTime = oibsvlen;                    // UNIXTimeStamp
            const int oiTimeFraction = oiTime + 4;          // UNIXTimeStampFraction
            const int oiBatteryBinary = oiTimeFraction + 4;
            const int oiBatteryVolts = oiBatteryBinary + 1;
            #endregion

            #region Read into the appropriate locations
            // At the very minimum the tdatalen has to be this at least: the header, the battery binary + battery volts
            // and one more value.
            String UUID = "";
            // 20 + 4 + 4 = 28 bytes covers the header, the battery volts and one value; a shorter
            // message leaves every field as it was.
            if (tdatalen >= (oiBatteryVolts + 4 + 4))
            {
                #region Parse data out
                WhenItHappenedOS = DateTime.Now;
                Values.Clear();

                #region Get the UUID
                UUID = RxXBeeDevice.GetString(MsgData, oiStart, oiEnd - oiStart);
                #endregion

                #region Get the Length of the Return
                UInt16 bMessageLength = BitConverter.ToUInt16(MsgData, oiEnd);
                UInt16 NetbMessageLength = (UInt16)IPAddress.HostToNetworkOrder((Int16)bMessageLength);
                UInt16 HostbMessageLength = (UInt16)IPAddress.NetworkToHostOrder((Int16)bMessageLength);

                // Reads the same two bytes high byte first: 0x01 0x02 gives 258.
                UInt16 bMessageLengthManual = (UInt16)((MsgData[oiEnd] << 8) + MsgData[oiEnd + 1]);
                #endregion

                #region Get the Time Value
                // BitConverter reads in the machine's byte order, unlike the manual read above.
                UInt32 tSeconds = BitConverter.ToUInt32(MsgData, oiTime);
                UInt32 tFraction = BitConverter.ToUInt32(MsgData, oiTimeFraction);                

                DateTime timestamp = new DateTime(1970, 1, 1);
                // tSeconds = 60 and tFraction = 500 give the Unix epoch plus 60.5 s; the fraction
                // counts whole milliseconds.
                timestamp = timestamp.AddSeconds(tSeconds);
                timestamp = timestamp.AddMilliseconds(tFraction);
                #endregion

                Byte bb = MsgData[oiBatteryBinary];
                float bv = BitConverter.ToSingle(MsgData, oiBatteryVolts);

                // Reads every full 4-byte float after the battery; a 30-byte message yields one
                // value at 24, and the 2 trailing bytes are dropped.
                for (int ic = oiBatteryVolts + 4; ic <= MsgData.Length - 4; ic += 4)
                {
                    float val = BitConverter.ToSingle(MsgData, ic);
                    Values.Add(val);
                }
                #endregion

                #region Move to Class Vars
                // Values and WhenItHappenedOS are already updated above; the timestamp and battery
                // follow only after the loop.
                WhenItHappenedPICC = timestamp;
                _BatteryVolts = bv;
                _BatteryBinary = bb;
                #endregion
            }
            #endregion


        }
        /// <summary>
        /// Parses an old (0xA5) or new (0xA6) style message.
        /// </summary>
        /// <param name="Message">The raw message bytes</param>
        public void ParseBMessage(Byte[] Message)
        {
            int msglen = Message.Length;
            // Byte 1 selects the format; when neither branch matches, no field changes.
            if (msglen >= 28 && (Message[1] & 0xFF) == 0xA5)
            {
                #region Old Parser
                WhenItHappenedOS = DateTime.Now;

                // Seconds at 13, then a 4-byte field at 17 whose two upper bytes (19 and 20) carry
                // the extra values.
                int ib = 13;
                UInt32 ul = BitConverter.ToUInt32(Message, ib);
                ib += 4;
                _ExtraBVal1 = Message[ib + 2];
                _ExtraBVal2 = Message[ib + 3];
                // Zeroed before the read at 17, so msl keeps only bytes 17 and 18 on a
                // little-endian machine.
                Message[ib + 2] = 0x00;
                Message[ib + 3] = 0x00;

                UInt32 msl = BitConverter.ToUInt32(Message, 17);
                ib += 4;
                // Really should be to or from txdatetime, but since we don't know the unit... Could find it out though. It would show up as a log line *for sure*
                WhenItHappenedPICC = RxXBeeDevice.GetDateTimeFromRxSeconds(ul, msl);
                _BatteryBinary = (Byte)(Message[ib] & 0xFF);
                ib++;
                // Digits after the point: 2 gives a divisor of 100, so a raw 1234 becomes 12.34.
                // ToString also uses it for its "N" format.
                NumBDigits = (Message[ib] & 0xFF);
                ib++;
                int scaleDivisor = (int)RxXBeeDevice.pow(10, NumBDigits);

                // Clear this out
                Values.Clear();

                int ii = 0;
                // Then it should go to: (Dynamic floating point digits)
                for (; ib <= msglen - 4; ii++)
                {
                    float curv = float.NaN;

                    int tv = RxXBeeDevice.BitConverterToInt32(Message, ib);
                    ib += 4;
                    // Indicator of overrange precision here
                    if (NumBDigits != 0xFF)
                        curv = (((float)tv) / ((float)scaleDivisor));

                    // Handle battery here
                    if (ii == 0)
                    {
                        _BatteryVolts = curv;
                        continue;
                    }

                    Values.Add(curv);
                } 
                #endregion
            }
            else if (msglen >= 22 && (Message[1] & 0xFF) == 0xA6)
            {
                #region New Parser
                WhenItHappenedOS = DateTime.Now;               

                // Same header as the old format up to the battery binary at 21, but there is no
                // digits byte, so values start at 22.
                int ib = 13;
                UInt32 ul = BitConverter.ToUInt32(Message, ib);
                ib += 4;
                _ExtraBVal1 = Message[ib + 2];
                _ExtraBVal2 = Message[ib + 3];
                Message[ib + 2] = 0x00;
                Message[ib + 3] = 0x00;

                UInt32 msl = BitConverter.ToUInt32(Message, 17);
                ib += 4;
                // Really should be to or from txdatetime, but since we don't know the unit... Could find it out though. It would show up as a log line *for sure*
                WhenItHappenedPICC = RxXBeeDevice.GetDateTimeFromRxSeconds(ul, msl);
                _BatteryBinary = (Byte)(Message[ib] & 0xFF);
                ib++;

                // Only affects formatting in ToString; the values are converted, not scaled.
                NumBDigits = 6;             // Now assumed 6

                // Clear this out
                Values.Clear();

                int ii = 0;
                // Then it should go to: (Dynamic floating point digits)
                for (; ib <= msglen - 4; ii++)
                {
                    float curv = RxXBeeDevice.ConvertFromPICCToIEEE(Message, ib);
                    ib += 4;

                    // Handle battery here
                    if (ii == 0)
                    {
                        _BatteryVolts = curv;
                        continue;
                    }

                    Values.Add(curv);
                } 
                #endregion
            }

        }
        #endregion


        #region String Function
        public override string ToString()
        {
            StringBuilder ToRet = new StringBuilder("");
            // The format uses the current culture's date separator, and "N" also adds group
            // separators.
            ToRet.AppendFormat("   b[{0}] ", WhenItHappenedPICC.ToString("MM/dd/yyyy HH:mm:ss.fff"));

            foreach (float f in Values)
                ToRet.Append(f.ToString("N" + NumBDigits) + " ");

            ToRet.Append(_ExtraBVal1 + " " + _ExtraBVal2);

            return ToRet.ToString();
        }
        #endregion
    }
}
