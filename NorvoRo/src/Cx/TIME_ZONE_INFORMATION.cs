/*
 * Mirrors the Win32 time zone record byte for byte, so it can be marshalled to and from the
 * monitor's buffers. FromTransition turns a .NET daylight saving transition into the Win32
 * SYSTEMTIME form. ParseH and ToBytesH pass the whole record through the shared marshalling
 * helpers.
 */
using System;
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Win32 SYSTEMTIME, as it stands in the monitor's time zone record
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;

        /// <summary>A recurring change (year 0, the n-th weekday of the month, 5 = last)</summary>
        public static SYSTEMTIME FromTransition(TimeZoneInfo.TransitionTime t)
        {
            SYSTEMTIME retval = new SYSTEMTIME();
            retval.wMonth = (ushort)t.Month;
            retval.wDayOfWeek = (ushort)t.DayOfWeek;
            // A fixed date keeps its day of the month, and a floating rule stores its week number
            // instead. The second Sunday of March at 02:00 gives wMonth 3, wDayOfWeek 0, wDay 2
            // and wHour 2.
            retval.wDay = (ushort)(t.IsFixedDateRule ? t.Day : t.Week);
            retval.wHour = (ushort)t.TimeOfDay.Hour;
            retval.wMinute = (ushort)t.TimeOfDay.Minute;
            return retval;
        }
    }

    /// <summary>
    /// Win32 TIME_ZONE_INFORMATION (172 bytes), sent in SetTimeMessType and by CMD_GET_TIME_ZONE
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct TIME_ZONE_INFORMATION
    {
        public int Bias;
        /// <summary>
        /// Each name is 32 UTF-16 characters, or 64 bytes. With both names the record is 4 + 64 +
        /// 16 + 4 + 64 + 16 + 4 = 172 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;

        public static TIME_ZONE_INFORMATION ParseH(byte[] data)
        {
            // Bytes past 172 are ignored, and a shorter buffer leaves the trailing fields zero.
            return Helpers.Helpers.GetStructureFromBytes<TIME_ZONE_INFORMATION>(data);
        }
        public static byte[] ToBytesH(TIME_ZONE_INFORMATION tzi)
        {
            return Helpers.Helpers.GetBytesFromStructure(tzi);
        }
    }
}
