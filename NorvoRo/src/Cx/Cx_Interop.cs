using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using NorvoRo.Helpers;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Return code values
    /// </summary>
    public enum ReturnCodes
    {
        /// <summary>
        /// Zero is success; every failure is negative.
        /// </summary>
        OK = 0,
        CONNECT_FAILED = -1,
        READ_FAILED = -2,
        WRITE_FAILED = -3,
        FILE_OPEN_FAILED = -4,
        FILE_ACCESS_FAILED = -5,
        CANCELED = -6,
        FILE_NOT_FOUND = -7,
    }

    /// <summary>
    /// Over-write file dialog returnable states
    /// </summary>
    public enum OverwriteFileStates
    {
        /// <summary>
        /// YES, NO and CANCEL match DialogResult's Yes (6), No (7) and Cancel (2), and AskUser
        /// equals None (0). ALWAYS and NONE reuse the values of Retry (4) and Ignore (5).
        /// </summary>
        YES = 6,
        NO = 7,
        ALWAYS = 4,
        NONE = 5,
        CANCEL = 2,
        AskUser = 0,
    }

    /// <summary>
    /// Event handlers...
    /// </summary>
    public delegate bool SaveEventHandler(object sender, ref FileDialogEventArgs e);

    /// <summary>
    /// status for last overwrite response...
    /// </summary>
    public enum OverWriteStatus
    {
        Prompt = 0,
        /// <summary>
        /// Takes 1, following Prompt; NoToAll and BREAK are negative.
        /// </summary>
        YesToAll,
        NoToAll = -1,
        BREAK = -2,
    }

    public enum TemperatureUnits
    {
        Fahrenheit = 0,
        /// <summary>
        /// Celcius is 1.
        /// </summary>
        Celcius,
    }

    /// <summary>
    /// Satellite type enum...
    /// </summary>
    public enum SatelliteType : int
    {
        SATTYPE_WIRED = 0,	/* no satellite attached (shouldn't happen) */
        SATTYPE_GEN_1 = 1,	/* 3 pair wired satellite */
        SATTYPE_GEN_2 = 2,	/* 6 pair wired satellite */
    };

    /// <summary>
    /// Peripheral Type enum...
    /// </summary>
    public enum PeriphType : int
    {
        PTYPE_NONE = 0,
        PTYPE_HOST = 1,
        PTYPE_TEMPHUM = 2,
        PTYPE_DUST = 3,
        PTYPE_AIRPRESS = 4,
        PTYPE_DCVOLTS = 5,	/* original 2 Input */
        PTYPE_HIGHTEMP = 6,	/* high temperature */
        PTYPE_DCAMPS = 7,
        /// <summary>
        /// Shares 8 with PTYPE_DXVOLTS, so the two cannot be told apart at run time. ToString may
        /// return either name, and a switch cannot list both.
        /// </summary>
        PTYPE_DCVOLTS10 = 8,	/* new 10 Input  */
        PTYPE_DXVOLTS = 8,  /* new 11 input) */
        PTYPE_DCWATTS = 9,	/* actually Milli-Watts */
    }

    /// <summary>
    /// Power state enum...
    /// </summary>
    public enum PowerStateEnum : int
    {
        POWER_IDLE = 0,
        POWER_ON_BATT,
        POWER_SHUTDOWN,
    }

    /// <summary>
    /// RAID state enum...
    /// </summary>
    public enum RaidStateEnum : int
    {
        RAIDSTATE_NO_RAID = 0,
        RAIDSTATE_CLEAN,          // G6 disks/RAID optimal
        RAIDSTATE_DEGRADED,       // G6 disks/RAID degraded
        RAIDSTATE_RECOVERING,     // G6 disks/RAID recovering
        RAIDSTATE_RESYNCING,      // G6 disks/RAID resyncing
    }

    /// <summary>
    /// NTP state enum...
    /// </summary>
    public enum NTPStateEnum : int
    {
        /// <summary>
        /// Starts at 1, so default(NTPStateEnum), which is 0, is not a named state.
        /// </summary>
        NTP_NOT_SYNCED = 1,
        NTP_SYNCING,
        NTP_SYNCED,
    }

    /// <summary>
    /// USB state enum...
    /// </summary>
    public enum USBStateEnum : int
    {
        /// <summary>
        /// Values run 0–8 in declaration order, so inserting a member shifts every later value.
        /// </summary>
        USB_IDLE = 0,
        USB_SYNCING,
        USB_SYNC_COMPLETE,
        USB_SYNC_FAILED,
        USB_UPDATE,
        USB_UPDATE_COMPLETE,
        USB_UPDATE_FAILED,
        USB_NETRESET,
        USB_NETRESET_COMPLETE,
    }

    /// <summary>
    /// USB download file types enum...
    /// </summary>
    public enum USBDownload : int
    {
        USBDLOAD_ZIP = 0,
        USBDLOAD_COPY,
        USBDLOAD_TAR,
    }

    /// <summary>
    /// SnapShot Modes enum...
    /// </summary>
    public enum SnapshotMode : int
    {
        TakeSnapshotNoEvent = 0,
        TakeSnapshotWithEvent,
        NoSnapShotWithEvent,
        /// <summary>
        /// These alias the first three by value: Snapshot = TakeSnapshotNoEvent = 0,
        /// SnapshotAndEvent = 1, Event = 2. FromTimer is 3.
        /// </summary>
        Snapshot = 0,
        SnapshotAndEvent,
        Event,
        FromTimer,
    }

    // used for multimsgtype 7490
    public struct SwellStateType
    {
        /// <summary>
        /// Two ints, 8 bytes when marshaled.
        /// </summary>
        public int State;
        public int ElapsedTime;
    }

    public struct SwellStateResultType
    {
        /// <summary>
        /// Three uints, 12 bytes when marshaled.
        /// </summary>
        public uint Retstat;
        public uint EventID;
        public uint Time;
    }

    // used for multimsgtype 13004
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SetTimeMessType
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so byte offsets follow the declarations directly; tme alone
        /// takes 8 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] tme;
        public TIME_ZONE_INFORMATION tz;
        public int millis;
    }

    // used for multimsgtype 11000, 12000
    public struct PeriphDXType
    {
        /// <summary>
        /// Marshaled as 4 + 11 × 4 = 48 bytes.
        /// </summary>
        public int retval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        public float[] dcvals;
    }

    // used for multimsgtype 18002
    public struct PeriphDWType
    {
        /// <summary>
        /// Marshaled as 4 + 4 + 8 + 8 + 4 = 28 bytes.
        /// </summary>
        public int retval;
        public float Temperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public float[] DCVVals;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public float[] DCIVals;
        public float Watts;
    }

    public struct _GEN2PeriphNotes
    {
        public int retstat;
        /// <summary>
        /// SizeConst needs a compile-time constant, so GEN2_MAX_PERIPHS must stay const.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MonitorConnection.GEN2_MAX_PERIPHS)]
        public PeriphNoteType[] pnotes;
    }

    /// <summary>
    /// stuff to support cx messaging...
    /// </summary>
    public enum MsgCmds : ushort
    {
        /// <summary>
        /// Values fit in a ushort, and every id shown is even.
        /// </summary>
        INVALID_CMD = 0,            // the emulator's reply id to a command it does not know
        CMD_TEST_CONNECT = 1000,
        CMD_G3MON_COMM_TEST = 1002,
        CMD_GET_REVS = 1006,
        CMD_REBOOT = 1008,
        CMD_GET_TIME = 1010,
        CMD_SET_TIME = 1012,
        CMD_GET_TIME_ZONE = 1014,
        CMD_GET_SITELIST = 1100,
        CMD_GET_FILELIST = 1102,
        CMD_GET_LOGFILE = 1104,     // will also read from SD
        CMD_DELETE_SITE = 1106,
        CMD_SITE_EXISTS = 1108,
        CMD_SET_SITEID = 1110,
        CMD_GET_SITEID = 1112,
        CMD_GET_EXTSITELIST = 1114, // Extended site list (name, StartDate, upload, download) 
        CMD_GET_EXTLOGFILE = 1116,  // will also read from SD
        CMD_GET_CURRLOGDIR = 1118,
        CMD_SET_DLOAD_DEVICE = 1120,
        CMD_GET_OS_VERSION = 1122,
        CMD_GET_FILE_SIZE = 1124,
        CMD_SETUPFIXTURE_ENABLE = 1126,
        CMD_GET_LOGSFREE = 1128,
        CMD_WRITE_LOGFILE = 1130,
        CMD_GET_HEADERINFO = 1132,
        CMD_GET_NETCONFIG = 1134,
        CMD_SET_NETCONFIG = 1136,
        CMD_GET_WIFICONFIG = 1138,
        CMD_SET_WIFICONFIG = 1140,
        CMD_RESET_NETCONFIG = 1142,
        CMD_SEND_TESTEMAIL = 1144,
        CMD_GET_TESTEMAIL_STAT = 1146,
        CMD_GET_SD_STATUS = 1148,
        CMD_SET_LOGSDIR = 1150,
        CMD_GET_LOGSFREE2 = 1152,
        CMD_GET_SITEINFO = 1154,
        CMD_GET_SITEINFO2 = 1156,
        CMD_UPLOAD_FILE = 1158,     // uploads file to OSJ.PC: Files/SiteID/file
        CMD_DOWNLOAD_FILE = 1160,   // downloads file FROM OSJ.PC: Files/SiteID/file
        CMD_RESET_AUTOSTART = 1162, // Reset Monitor back to Auto Start
        CMD_START_CLOCKTEST = 1164, // start clock test
        CMD_GET_CLOCKTEST_STATE = 1166, // get clock test state
        CMD_NTP_SYNC_TEST = 1168,   // perform NTP Sync
        CMD_NTP_SYNC_CANCEL = 1170, // attempt to cancel NTP Sync
        CMD_GET_NTP_SYNC_STATE = 1172,
        CMD_GET_NTP_OFFSET = 1174,
        CMD_NTP_START = 1176,       // start NTP (stop and restart) used after reset to Auto Start
        CMD_UPLOAD_SNAPSHOT = 1178, // upload snapshots file
        CMD_WRITE_FIELD_NOTE = 1180,    // write field notes
        CMD_READ_FIELD_NOTE = 1182,     // read field notes
        CMD_DELETE_FIELD_NOTE = 1184,   // delete field notes
        CMD_GET_FIELD_NOTE_STATUS = 1186,   // get field notes status
        CMD_SHUTDOWN_NOW = 1188,    // immediate shutdown (can be set at any time)
        CMD_GET_NTPDAILYCORR = 1190,    // get NTP Daily Correction
        CMD_GET_FILE_SIZE2 = 1192,  // get file size 2 (from the current sd card dir)
        CMD_GET_EXTLOGFILE2 = 1194,     // get ext log file 2 (from sd card)
        CMD_GET_PTYPE = 1200,   // get peripheral type
        CMD_READ_TEMP_HUM = 1202,   // read temperature/humidity
        CMD_READ_DUST = 1204,   // read dust
        CMD_READ_AIRP = 1206,   // read air pressure
        CMD_READ_DCV = 1208,    // read DC voltages
        CMD_GET_PERIPHNOTES = 1210, // get Peripheral Notes
        CMD_SET_PERIPHNOTES = 1212, // set Peripheral Notes
        CMD_GET_PERIPHCONFIG = 1214,    // get Peripheral Config
        CMD_SET_PERIPHCONFIG = 1216, // set Peripheral Config
        CMD_GET_PTYPE_CACHE = 1218, // get cached Peripheral Type
        CMD_GET_TEMPHUM_CACHE = 1220,   // get cached Temperature/Humidity
        CMD_GET_DUST_CACHE = 1222,  // get cached Dust Values
        CMD_GET_AIRP_CACHE = 1224,  // get cached Air Pressure
        CMD_GET_DCV_CACHE = 1226,   // get cached DC Volts
        CMD_READ_HIGHTEMP = 1228,   // read high temp vals (doesn't cache) 
        CMD_GET_HIGHTEMP_CACHE = 1230,  // get high temp vals from cache 
        CMD_GET_SAT_TYPE = 1232,    // get satellite type (gen1, gen2 or wired)
        CMD_READ_DCAMPS = 1234,     // read DC Amps
        CMD_GET_DCAMPS_CACHE = 1236,    // get cached DC Amps Values
        CMD_GET_PERIPHNOTES2 = 1238, // get Peripheral Notes 
        CMD_SET_PERIPHNOTES2 = 1240, // set Peripheral Notes
        CMD_GET_PERIPHCONFIG2 = 1242, // get Peripheral Config
        CMD_SET_PERIPHCONFIG2 = 1244, // set Peripheral Config
        CMD_GET_DCVX_CACHE = 1246, // get cached G2 DCV Values 
        CMD_GET_DCW_CACHE = 1248, // get cached G2 DCW Values
        CMD_GET_DCV_CACHE2 = 1250, // get cached 11 input DC Volts
        CMD_GET_PER_IPADDR = 1252 ,// get peripheral IP Address
        CMD_GET_DCWSNAPSHOT = 1254,      // get PC error snapsot (0 - success, errno - fail)
        CMD_STORE_DCW_SNAPSHOT = 1256,  // store dcweb snapshot <- no longer used

        CMD_TEST = 1400,
        CMD_DSP_COMM_TEST = 2000,   // old comm test
        CMD_GET_DSP_REVS = 2002,
        CMD_WRITE_FPGA_PROG = 2020, // write FPGA program to G3M
        CMD_WRITE_DSP_PROG = 2022,  // write DSP program to G3M
        CMD_GET_LOG_DATA = 2024,    // get events log data from G3Mon
        CMD_WRITE_DSP_PROG_NEW = 2026,  // new write DSP program (calls MW app on MonSub)
        CMD_ERASE_DSP_PROG = 2028,  // erase DSP program (doesn't write new one)
        CMD_G6_INIT = 2030,         // init (format) iSCSI volume
        CMD_ALLOC_EVENTID = 2032,   // allocate new Event ID without log data
        CMD_PC_BOOT_COMPLETE = 2100,
        CMD_ENABLE_SAMPLE = 2102,   // old
        /// <summary>
        /// Same value as CMD_ENABLE_SAMPLE, so the two cannot be told apart.
        /// </summary>
        CMD_SET_SAMPLE_STATE = 2102,
        CMD_GET_SAMPLE_STATE = 2104,    // get add Sample status
        CMD_ADD_SYSLOG = 2106,      // add System Log Entry
        CMD_READ_ADS = 2200,
        CMD_READ_CAL = 2202,
        CMD_WRITE_CAL = 2204,
        CMD_READ_CONFIG = 2210,     // read config (pct buffer)
        CMD_WRITE_CONFIG = 2212,    // write config (pct buffer)
        CMD_READ_SYSLOG = 2214,
        CMD_RESET_SYSLOG = 2216,
        CMD_LOGS_PFULL = 2218,
        CMD_READ_SYSFLOG = 2220,
        CMD_RESET_SYSFLOG = 2222,
        CMD_GAINTEST = 2226,
        CMD_GET_GAINTEST = 2228,
        CMD_READ_CAL_ADS = 2230,
        CMD_RESET_EVENTID = 2232,
        CMD_GET_MONSYSLOG = 2234,
        /// <summary>
        /// 2234 is shared with CMD_GET_MONSYSLOG.
        /// </summary>
        CMD_GET_CESYSLOG = 2234,    // same as MonSysLog for IVCM
        CMD_RESET_MONSYSLOG = 2236,
        /// <summary>
        /// 2236 is shared with CMD_RESET_MONSYSLOG.
        /// </summary>
        CMD_RESET_CESYSLOG = 2236,  // IVCM: reset CE flag
        CMD_GET_DISP_VALS = 2242,
        CMD_DO_LINE_IMPED = 2244,
        CMD_GET_LINE_IMPED = 2246,
        CMD_READ_ALARMCFG = 2248,   // read DSP Alarm config
        CMD_WRITE_ALARMCFG = 2250,  // write DSP Alarm config
        CMD_GET_SYSTYPE = 2252,
        CMD_USB_DOWNLOAD = 2254,
        CMD_SYNC = 2256,
        CMD_TAKE_SNAPSHOT = 2260,
        CMD_GET_POWER_DISP_VALS = 2262,
        CMD_RESET_MINMAX = 2264,
        CMD_GET_INVERTCURR = 2266,
        CMD_SET_INVERTCURR = 2268,
        CMD_SET_RAWDATA_MODE = 2270,
        CMD_SET_UPDATE_MODE = 2272,
        CMD_GAINTEST_CURR = 2274,
        CMD_SET_ZBRICKCAL = 2276,
        CMD_GET_ZBRICKCAL = 2278,
        CMD_GET_POWER_DISP_VALS2 = 2280, // get power values (Z-Brick) version 2
        CMD_GET_PHASE_ROT = 2282,    // get configured signal phase rotation

        CMD_READ_HFVALS = 2300,
        CMD_SET_HF_TRIG = 2302,
        CMD_HFRESET = 2304,
        CMD_GET_SWELL_STATE = 2306, // get state for dip/swell
        CMD_SET_SWELL_STATE = 2308, // set state for dip/swell
        CMD_FLUSH_CACHE = 2310,
        CMD_READ_ADS_2 = 2312,
        CMD_READ_CAL_ADS_2 = 2314,
        CMD_SET_DDRIFT = 2316,
        CMD_LOG_DCW_SNAPSHOT = 2318, // no longer used, here for completeness

        /* MonDebug stuff */
        CMD_DEBUG_GET = 2400,
        CMD_DEBUG_SET = 2402,

        /* G6 Stuff (MonSub) */
        CMD_GET_G6DISPLAY = 2408,
        CMD_GET_G6RAIDSTATUS = 2410,
    }

    /// <summary>
    /// U.D.P messaging stuff...
    /// </summary>
    public enum UDPMsgCmds : int
    {
        /// <summary>
        /// Unlike MsgCmds this enum is int-based, and CMD_GET_PERSNAPSOT lies outside the 29xx
        /// range.
        /// </summary>
        CMD_HOST_REQUEST = 2900,
        CMD_HOST_HEARTBEAT = 2902,
        CMD_VALS_BROADCAST = 2904,
        CMD_SET_HOST = 2906,
        CMD_GET_PERSNAPSOT = 13014, // get periph snapshot
    }
}
