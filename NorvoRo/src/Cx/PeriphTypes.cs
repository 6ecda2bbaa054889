using System;
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    // one peripheral of the wireless network (pid, PeriphType), 8 bytes on the wire
    public struct PeriphConfigStruct
    {
        /// <summary>
        /// Uses the same order as the 8 byte pconfig entries of SysConfigType: pid first, then
        /// ptype.
        /// </summary>
        public uint pid;
        public uint ptype;
    }

    // a free form note of a peripheral, 4 + 32 bytes on the wire
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PeriphNoteType
    {
        /// <summary>
        /// Pack = 1 leaves no padding, and with CharSet.Ansi each note char marshals as one byte.
        /// note must hold exactly PERIPH_NOTE_LEN chars when marshalled.
        /// </summary>
        public uint pid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MonitorConnection.PERIPH_NOTE_LEN)]
        public char[] note;
    }

    // a note per channel; pid and note go on the wire, chan is counted by the reader
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PeriphNoteType2
    {
        public uint pid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MonitorConnection.PERIPH_NOTE_LEN)]
        public char[] note;
        public int chan;
    }

    public struct PeriphTempHumType
    {
        public int retval;
        public float tempval;
        public float humval;
    }

    public struct PeriphDustType
    {
        public int retval;
        public uint duval;
    }

    public struct PeriphAirPresType
    {
        public int retval;
        public float apval;
    }

    public struct PeriphDCType
    {
        public int retval;
        public float dcvval;
    }

    public struct PeriphDCType2
    {
        public int retval;
        public float dcvval;
        public float battery;
    }

    public struct PeriphHighTempType
    {
        public int retval;
        public float htval;
    }

    public struct PeriphDAType
    {
        public int retval;
        public float dcaval;
    }

    public class PeripheralIP
    {
        /// <summary>
        /// Stays -1 until a status is stored.
        /// </summary>
        public int StatusCode = -1;
        public uint _IPVal = 0;
    }
}
