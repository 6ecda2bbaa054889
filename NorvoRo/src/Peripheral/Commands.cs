/*
 * Talks to remote probes over an XBee radio link. RxXBeeDevice holds a probe's identity,
 * capability flags and readings, plus static helpers that decode probe bytes: big-endian integers,
 * PIC-C floats, NUL-terminated strings, device-epoch timestamps and per-register config masks.
 * Commands builds short request packets of command letters, a 0xA5 marker and an optional channel
 * byte. It sends each one through XBeeAPIDevice.Send16 to the 16-bit address equal to the probe's
 * serial number, and returns a text label of what was sent.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Collections.Generic;
using NorvoRo.XBee;

namespace NorvoRo.Peripheral
{
    public class RxXBeeDevice
    {
        // Disconnected epoch
        public static DateTime myEpoch = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Both timestamps start at myEpoch, which marks a probe not yet heard from.
        /// </summary>
        private DateTime _LastTimeAnything = myEpoch;
        private DateTime _LastTimePayload = myEpoch;

        private ushort _SerialNumber = 0;
        private byte _RSSI = 0;
        private string _DeviceType = "NA";
        private string _Version = "       ";
        /// <summary>
        /// Each capability is one bit: 0x8000 crystal, 0x4000 binary battery, 0x2000 float battery,
        /// 0x0002 config reset and 0x0001 time reset; GetFlagsString tests the same bits.
        /// </summary>
        private UInt16 _Flags = 0;      // avail commands
        public bool HasCrystal { get { return ((_Flags & 0x8000) == 0x8000); } }
        public bool HasBinaryBatteryLife { get { return ((_Flags & 0x4000) == 0x4000); } }
        public bool HasFloatBatteryLife { get { return ((_Flags & 0x2000) == 0x2000); } }
        public bool HasConfigReset { get { return ((_Flags & 0x0002) == 0x0002); } }
        public bool HasTimeReset { get { return ((_Flags & 0x0001) == 0x0001); } }

        private UInt32 _MinSampleTime = 10000;

        private byte _BatteryBinary = 0;                 // Self reported binary battery life
        private float _BatteryVolts = 0;

        public List<float> PayloadValues = new List<float>();
        public List<UInt32> OffsetValues = new List<UInt32>();
        public List<float> GainValues = new List<float>();
        public List<float> MultiplierValues = new List<float>();

        private System.DateTime _TimeFromB = myEpoch;            // Probe time from XB

        // Linux epoch
        public static DateTime LinuxEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        public RxXBeeDevice()
        {
        }

        /// <summary>
        /// The serial number doubles as the probe's 16-bit radio address; 0 blocks every Send
        /// method in Commands.
        /// </summary>
        public ushort SerialNumber { get { return _SerialNumber; } set { _SerialNumber = value; } }

        public static string GetString(byte[] value, int startIndex, int length)
        {
            // Text after the first NUL is dropped, so the bytes "AB\0C" yield "AB".
            return Encoding.ASCII.GetString(value, startIndex, length).Split('\0')[0];
        }

        public static DateTime GetDateTimeFromRxSeconds(UInt32 Seconds, UInt32 Milliseconds)
        {
            // Counts from myEpoch, not from LinuxEpoch.
            return myEpoch.AddSeconds(Seconds).AddMilliseconds(Milliseconds);
        }

        public static double pow(int b, int e)
        {
            return Math.Pow(b, e);
        }

        public static int BitConverterToInt32(byte[] value, int startIndex)
        {
            // Reads the four bytes as big-endian on either host byte order, so 00 00 01 02 gives
            // 258.
            return IPAddress.HostToNetworkOrder(BitConverter.ToInt32(value, startIndex));
        }

        // Microchip PIC-C float: exponent byte, then sign bit + 23-bit mantissa (high byte first)
        public static float ConvertFromPICCToIEEE(byte[] value, int startIndex)
        {
            // Bit 7 of the second byte becomes the sign in bit 31, and the first byte becomes the
            // exponent in bits 30-23. The remaining 23 bits form the mantissa, so 7F 00 00 00
            // gives 0x3F800000, which is 1.0, and 7F 80 00 00 gives -1.0.
            UInt32 ieee = ((UInt32)(value[startIndex + 1] & 0x80) << 24) | ((UInt32)value[startIndex] << 23)
                | ((UInt32)(value[startIndex + 1] & 0x7F) << 16) | ((UInt32)value[startIndex + 2] << 8) | value[startIndex + 3];
            // GetBytes and ToSingle both use host order, so the bit pattern is reinterpreted
            // unchanged.
            return BitConverter.ToSingle(BitConverter.GetBytes(ieee), 0);
        }

        public static string GetBatteryInfo(bool HasBinaryBatteryLife, bool HasFloatBatteryLife, int BatteryBinary, float BatteryVolts)
        {
            string retValue = "";

            if (HasBinaryBatteryLife)
            {
                // A zero byte reads as LOW and any other value as OK. With both flags set the
                // parts are joined, as in "Battery OK  3.3volts ", and the voltage uses the
                // current culture's number format.
                retValue += "Battery " + ((BatteryBinary == 0x00) ? "LOW" : "OK") + " ";
            }

            if (HasFloatBatteryLife)
            {
                retValue += " " + BatteryVolts + "volts ";
            }

            return retValue;
        }

        public static string GetFlagsString(UInt16 _Flags)
        {
            string retValue = "";

            // For example, 0x8001 gives " HasCrystal  TimeReset ".
            if ((_Flags & 0x8000) == 0x8000) retValue += " HasCrystal ";
            if ((_Flags & 0x4000) == 0x4000) retValue += " BinaryBatteryLife ";
            if ((_Flags & 0x2000) == 0x2000) retValue += " FloatBatteryLife ";
            if ((_Flags & 0x0002) == 0x0002) retValue += " ConfigReset ";
            if ((_Flags & 0x0001) == 0x0001) retValue += " TimeReset ";

            return retValue;
        }

        public static UInt16 ApplyConfigMask(UInt32 Address, UInt16 Value)
        {
            UInt16 retValue = Value;

            // Only these seven register addresses are masked, and any other address returns Value
            // unchanged; for example, 0x300002 with 0xFFFF gives 0x1F1F.
            if (Address == 0x300000)        // eMODE MASK      0xCF00
            {
                retValue = (UInt16)(Value & 0xCF00);
            }
            else if (Address == 0x300002)    // eFLAGS MASK     0x1F1F
            {
                retValue = (UInt16)(Value & 0x1F1F);
            }
            else if (Address == 0x300004)    // eDATASTATE MASK 0x8700
            {
                retValue = (UInt16)(Value & 0x8700);
            }
            else if (Address == 0x300006)    // eSTATUS MASK    0x00F5
            {
                retValue = (UInt16)(Value & 0x00F5);
            }
            else if (Address == 0x300008)    // ePAYLOAD MASK   0xC007
            {
                retValue = (UInt16)(Value & 0xC007);
            }
            else if (Address == 0x30000A)    // eCOUNT MASK     0xE007
            {
                retValue = (UInt16)(Value & 0xE007);
            }
            else if (Address == 0x30000C)    // eBATTERY MASK   0x4007
            {
                retValue = (UInt16)(Value & 0x4007);
            }

            return retValue;
        }
    }

    public static class Commands
    {
        public static UInt16 ToUInt16(byte[] value, int startIndex)
        {
            // Big-endian 16-bit read on either host order: bytes 12 34 give 0x1234. The cast keeps
            // the bit pattern, so FF FE gives 65534.
            return (UInt16)IPAddress.HostToNetworkOrder(BitConverter.ToInt16(value, startIndex));
        }

        private static string SendStringBinary(XBeeAPIDevice xbad, UInt16 addy16, string strToSend, int? WhichChannel)
        {
            string retValue = "";

            if (xbad != null)
            {
                // The label is built before sending and is returned whether or not Send16 reports
                // success; a null radio yields "".
                retValue = strToSend + " " + ((WhichChannel != null) ? WhichChannel.ToString() : "");

                List<byte> dataPacket = new List<byte>();
                dataPacket.AddRange(Encoding.ASCII.GetBytes(strToSend));
                // The packet is the ASCII command, the 0xA5 marker, then the channel cut to one
                // byte when one is given; for example, "XG" on channel 2 sends 58 47 A5 02.
                dataPacket.Add(0xA5);
                if (WhichChannel != null) dataPacket.Add((byte)WhichChannel);
                bool Sent = xbad.Send16(addy16, dataPacket.ToArray());
            }

            return retValue;
        }

        private static string SendCharacterBinary(XBeeAPIDevice xbad, UInt16 addy16, byte CharToSend, int? WhichChannel)
        {
            string retValue = "";

            if (xbad != null)
            {
                retValue = ((char)CharToSend).ToString() + " " + ((WhichChannel != null) ? WhichChannel.ToString() : "");

                List<byte> dataPacket = new List<byte>();
                dataPacket.Add(CharToSend);
                dataPacket.Add(0xA5);
                // Same layout with a single command byte: 'C' on channel 2 sends 43 A5 02 and
                // returns "C 2".
                if (WhichChannel != null) dataPacket.Add((byte)WhichChannel);
                bool Sent = xbad.Send16(addy16, dataPacket.ToArray());
            }

            return retValue;
        }

        [Obsolete("Please use the binary version of this function")]
        private static string ___SendCharacter(XBeeAPIDevice xbad, UInt16 addy16, byte CharToSend, int? WhichChannel)
        {
            string retValue = "";

            if (xbad != null)
            {
                // The label text itself goes out as ASCII, with no 0xA5 marker and no raw channel
                // byte.
                retValue = ((char)CharToSend).ToString() + " " + ((WhichChannel != null) ? WhichChannel.ToString() : "");

                List<byte> dataPacket = new List<byte>();
                dataPacket.AddRange(Encoding.ASCII.GetBytes(retValue));
                bool Sent = xbad.Send16(addy16, dataPacket.ToArray());
            }

            return retValue;
        }

        public static string SendGetVersion(XBeeAPIDevice xbad, RxXBeeDevice probe)
        {
            string retValue = "";

            // Every public Send method needs a probe with a nonzero serial and a radio; otherwise
            // it sends nothing and returns "".
            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'V', null);
            }

            return retValue;
        }

        public static string SendGetValue(XBeeAPIDevice xbad, RxXBeeDevice probe, int? WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'C', WhichChannel);
            }

            return retValue;
        }

        public static string SendGetMMA(XBeeAPIDevice xbad, RxXBeeDevice probe, int? WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'M', WhichChannel);
            }

            return retValue;
        }

        public static string SendGetCounts(XBeeAPIDevice xbad, RxXBeeDevice probe, int? WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'E', WhichChannel);
            }

            return retValue;
        }

        public static string SendGetPayload(XBeeAPIDevice xbad, RxXBeeDevice probe, int? WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'B', WhichChannel);
            }

            return retValue;
        }

        /// <summary>
        /// Offset, gain and multiplier requests take a non-null channel, so their packets always
        /// carry the channel byte.
        /// </summary>
        public static string SendGetOffset(XBeeAPIDevice xbad, RxXBeeDevice probe, int WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'O', WhichChannel);
            }

            return retValue;
        }

        public static string SendGetGain(XBeeAPIDevice xbad, RxXBeeDevice probe, int WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendCharacterBinary(xbad, probe.SerialNumber, (byte)'G', WhichChannel);
            }

            return retValue;
        }

        public static string SendGetRangeValue(XBeeAPIDevice xbad, RxXBeeDevice probe)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                // "XA" is sent with no channel byte.
                retValue = SendStringBinary(xbad, probe.SerialNumber, "XA", null);
            }

            return retValue;
        }

        public static string SendGetMultiplier(XBeeAPIDevice xbad, RxXBeeDevice probe, int WhichChannel)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                retValue = SendStringBinary(xbad, probe.SerialNumber, "XG", WhichChannel);
            }

            return retValue;
        }

        public static string SendDebugInfoStatus(XBeeAPIDevice xbad, RxXBeeDevice probe, UInt32 eFlagsFull)
        {
            string retValue = "";

            if (probe != null && probe.SerialNumber != 0 && xbad != null)
            {
                // The layout is 'X', 'I', 0xA5, channel 0, then eFlagsFull as 4 bytes in host
                // order, low byte first on little-endian hosts, for eight bytes in all. The
                // returned label is fixed and does not show the value.
                byte WhichChannel = 0x00;
                retValue = "XI STATUS_eFLAGS ?";

                List<byte> dataPacket = new List<byte>();
                dataPacket.Add((byte)'X');
                dataPacket.Add((byte)'I');
                dataPacket.Add(0xA5);
                dataPacket.Add(WhichChannel);
                // add the 4 byte value
                dataPacket.AddRange(BitConverter.GetBytes(eFlagsFull));
                bool Sent = xbad.Send16(probe.SerialNumber, dataPacket.ToArray());
            }

            return retValue;
        }
    }
}
