/*
 * Protocol constants for peripheral boards: 16-bit command codes, debug-info and debug-message
 * selectors, and the restart causes a board reports. It also defines small structs that pair a
 * channel number with a float or unsigned reading.
 */
namespace NorvoRo.Peripheral
{
    /// <summary>
    /// Most commands are even codes, with Get/Set pairs two apart, e.g. XB_GETOFFSET 1204 and
    /// XB_SETOFFSET 1206. XB_FIRST and XB_LAST bound the range.
    /// </summary>
    public enum V3Command : ushort
    {
        XB_FIRST = 1000,
        XB_GETVERSION = 1000,
        XB_GETCURRENTVALUE = 1002,
        XB_GETMINMAXAVG = 1004,
        XB_RESETMINMAXAVG = 1006,
        XB_WHOISMYHOST = 1100,
        XB_GETFULLDATAPAYLOAD = 1102,
        XB_RESETWAKETIME = 1104,
        XB_GETFLAGS = 1110,
        XB_GETCHANNELCOUNT = 1200,
        XB_GETA2DVALUE = 1202,
        XB_GETOFFSET = 1204,
        XB_SETOFFSET = 1206,
        XB_GETGAIN = 1208,
        XB_SETGAIN = 1210,
        XB_GETMULTIPLIER = 1212,
        XB_SETMULTIPLIER = 1214,
        XB_GETRANGE = 1216,
        XB_SETRANGE = 1218,
        XB_GETTIME = 1400,
        XB_SETTIME = 1402,
        XB_SETTESTFIXTURESTATE = 1216,
        XB_SENSETESTFIXTURE = 1216,
        XB_GETDEBUGINFO = 3000,
        XB_LAST = 4000
    };

    public enum DebugInfoEnum : byte
    {
        STATUS_eFLAGS = 0,
        Total_Update_Time,
        Last_Time_Taken_To_Send,
        A2D_Not_Ready,
        Made_Zero_Bytes,
        Enter_Programming_Mode
    }
    public enum DebugType : byte
    {
        RESTART_CAUSE = 0,
        CONFIG_MEMORY = 1,
        ASCII_TEXT = 2
    }
    /// <summary>
    /// Each member is the one-byte code exactly as the board reports it.
    /// </summary>
    public enum PIC_RESTART_CAUSE : byte
    {
        RESET_INSTRUCTION = 0x00,
        WDT_FROM_SLEEP = 0x03,
        WDT_TIMEOUT = 0x07,
        MCLR_FROM_SLEEP = 0x0B,
        NORMAL_POWER_UP = 0x0C,
        BROWNOUT_RESTART = 0x0E,
        MCLR_FROM_RUN = 0x0F,
    }
    public struct ChannelFloatPair
    {
        public byte Channel;
        public float value;
    }
    public struct ChannelUint32Pair
    {
        public byte Channel;
        public uint value;
    }
}
