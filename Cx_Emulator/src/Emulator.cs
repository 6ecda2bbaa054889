/*
 * Emulates a monitoring device on a TCP port. A background thread listens, and each accepted
 * connection gets its own BackgroundWorker. handleSocket reads frames made of a 2-byte command, a
 * 2-byte payload length and the payload; SwitchCommand answers each with the command plus 1, a
 * length and the data. The configuration structs start from defaults in the constructor and, when
 * persistence is on, are loaded from and saved to ISOStorage files. Display values come from
 * snapshots loaded at Start from the site's log directory, or from fixed or random values, and
 * change only when TriggerValuesUpdate is called.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Security.AccessControl;
using NorvoRo.Cx;
using NorvoRo.Logs;
using NorvoRo.Mixed;
using NorvoRo.Helpers;

namespace NorvoRo.Cx_Emulator
{
    /// <summary>
    /// Holds all emulated device state in fields shared by the caller of TriggerValuesUpdate and
    /// every client worker. The lock objects are taken only by the Save methods, so command
    /// handlers read and replace the config fields without locking.
    /// </summary>
    public class Emulator
    {
        /// <summary>
        /// Reported in the revision and header strings through float.ToString, so under a culture
        /// with a dot as decimal separator it appears as "Emulator Ver1.1".
        /// </summary>
        private const float emVer = 1.1f;//minor ver
        /// <summary>
        /// Selects how TriggerValuesUpdate fills the display values. The field below starts at
        /// FromSnapshots, and an update falls back to Fixed for any call in which no snapshot is
        /// available.
        /// </summary>
        private enum ValueCreationType { Random = 1, Fixed = 2, FromSnapshots = 3, }
        #region Private Variables
        /// <summary>
        /// Raised by direct invocation from the server thread and the command handlers. The
        /// constructor subscribes Emulator_MonitorError and that private handler cannot be removed
        /// from outside, so the delegate is never null and the latest error is always recorded.
        /// </summary>
        public event EventHandler<MonitorErrorEventArgs> MonitorError;
        public const uint Default_Max_Snap_Load = 10;
        public const ulong Default_NAND_Size_Bytes = 1073741824;
        public const ulong Default_SD_Size_bytes = 0;
        public const bool Default_PersistentConfigs = false;
        public const int Default_SysConfigVersion = 47;
        public const float Default_AmbientTemperature = 72;
        public const float Default_AmbientHumidity = 35;
        /// <summary>
        /// DefaultTheConfig writes this constant into SysConfig.SiteID, whereas StartupSiteID below
        /// reads the current setting, so the two can hold different names.
        /// </summary>
        public const string Default_StartupSiteID = "EmulatorTest";
        /// <summary>
        /// Read from settings on each access, so a changed setting affects the next log command and
        /// the next Start without recreating the emulator.
        /// </summary>
        private string StartupSiteID {
            get {
                return SettingsHandler.Settings.StartupSiteID;
            }
        }
        /// <summary>
        /// The constructor replaces this initializer with the settings value before SetupThread
        /// runs, so SetupServerSocket binds to the configured port.
        /// </summary>
        private int ServerPortNumber = MonitorConnection.MON_SOFTWARE_PORT;
        /// <summary>
        /// When true, CurrentLogDirectory and the file list, log file, file size and
        /// current-directory commands use StartupSiteID instead of the site name they would
        /// otherwise use. CMD_WRITE_LOGFILE, CMD_SITE_EXISTS and the site info commands still use
        /// the name from the payload.
        /// </summary>
        private bool AlwaysUseStartupSiteID = true;
        public LogsFreeEnum CurrentStorageDevice {
            get { return WhichStorageDevice; }
        }
        /// <summary>
        /// Changed only by CMD_SET_LOGSDIR and reported by CMD_GET_SD_STATUS. It does not change
        /// which directory files are read from or written to.
        /// </summary>
        private LogsFreeEnum WhichStorageDevice = LogsFreeEnum.NAND;
        /// <summary>
        /// Path of the site whose snapshots Start loads. With AlwaysUseStartupSiteID false it
        /// follows SysConfig.SiteID, which CMD_WRITE_CONFIG can change, but snapshots are reloaded
        /// only on Start.
        /// </summary>
        private string CurrentLogDirectory {
            get {
                return Path.Combine(baseLOGSDIR, AlwaysUseStartupSiteID ? StartupSiteID : _SysConfig.SiteID);
            }
        }
        public int RunningPortNumber {
            get { return ServerPortNumber; }
        }
        /// <summary>
        /// Root for every log path; IsInLogsDirectory checks requested files against this same
        /// directory.
        /// </summary>
        public string baseLOGSDIR {
            get { return SettingsHandler.LogsDirectory; }
        }
        #region Thread Variables
        /// <summary>
        /// Created unstarted by SetupThread in the constructor and started by Start.
        /// </summary>
        private System.Threading.Thread serverThread = null;
        /// <summary>
        /// Listening socket, created and bound on the server thread by SetupServerSocket and closed
        /// when ThreadFunction's loop ends.
        /// </summary>
        private System.Net.Sockets.Socket _sock = null;
        /// <summary>
        /// ThreadFunction waits on this for 1 ms on each pass; Stop sets it so a pending wait
        /// returns at once.
        /// </summary>
        private AutoResetEvent wakeEvent = new AutoResetEvent(false);
        public bool ThreadRunning { get { return ThreadCanKeepGoing; } }
        /// <summary>
        /// Becomes true only after bind and listen succeed, so ThreadRunning stays false if the
        /// port could not be opened. Stop, a setup failure and the loop's Bad or Good socket states
        /// clear it.
        /// </summary>
        private bool ThreadCanKeepGoing = false;
        #endregion
        #region Display Variables
        /// <summary>
        /// Incremented only by SetDispValsToRandom. All three value generators refresh temperature
        /// and humidity when it is 0 or a multiple of 5. In random mode that happens on calls 1, 6,
        /// 11 and so on. Fixed and snapshot modes leave the count unchanged, so while it is 0 they
        /// refresh on every call.
        /// </summary>
        private int DispValRandomizeCount = 0;
        /// <summary>
        /// Guards against re-entry: a call that arrives while another update is running returns
        /// without doing anything. It is a plain field, not a lock.
        /// </summary>
        private bool isAlreadyUpdating = false;
        private ValueCreationType CreateValuesFrom = ValueCreationType.FromSnapshots;
        #endregion
        #region Emu Settings Variables
        private MonitorErrorEventArgs _LastMonitorError = null;
        #endregion
        #region Display And Config Variables
        /// <summary>
        /// Used only to turn a swell capture's cycle count into milliseconds; it is not updated
        /// from SysConfig.acfreq.
        /// </summary>
        private float Master_ACFreq = 60;
        /// <summary>
        /// Set by CMD_SET_SAMPLE_STATE. Halted makes the display-value replies carry stat -1, and a
        /// swell capture can be started only while Logging.
        /// </summary>
        private MonitorSampleState _SampleState = MonitorSampleState.Logging;
        private SysConfigType _SysConfig = new SysConfigType();
        private HFLFChanCalType _AnalogConfig;
        private AlarmConfigType _AlarmConfig = new AlarmConfigType();
        private NetConfigType _NetConfig = new NetConfigType();
        private WifiConfigType _WifiConfig = new WifiConfigType();
        /// <summary>
        /// Stays a default-initialised struct until Start fills it, so CMD_GET_TIME_ZONE before
        /// Start returns the bytes of that default struct.
        /// </summary>
        private TIME_ZONE_INFORMATION tzi = default(TIME_ZONE_INFORMATION);
        /// <summary>
        /// The initializer, DefaultThePeriphConfig and CMD_SET_PERIPHCONFIG2 give this
        /// GEN2_MAX_PERIPHS slots. LoadPeriphConfig instead replaces it with however many records
        /// the stored file holds.
        /// </summary>
        private PeriphConfigStruct[] _PeriphConfig = new PeriphConfigStruct[MonitorDefines.GEN2_MAX_PERIPHS];
        /// <summary>
        /// One note per slot, addressed by pid. Its length sets how many entries
        /// CMD_SET_PERIPHNOTES reads and CMD_GET_PERIPHNOTES sends.
        /// </summary>
        private PeriphNoteType[] PeriphNotes = new PeriphNoteType[MonitorDefines.GEN2_MAX_PERIPHS];
        /// <summary>
        /// Notes per pid and channel, of variable length. DefaultThePeriphConfig, LoadPeriphNotes
        /// and CMD_SET_PERIPHNOTES2 rebuild it.
        /// </summary>
        private PeriphNoteType2[] PeriphNotes2 = new PeriphNoteType2[0];

        private PowerDispValsType PowerDispVals = new PowerDispValsType();
        private DispValsType DispVals = new DispValsType();
        private PowerDispVals2Type PowerDispVals2 = new PowerDispVals2Type();
        private FundDispValsType FundDispVals = new FundDispValsType();
        /// <summary>
        /// Swell capture state. CMD_SET_SWELL_STATE sets the flag, start time and duration, and
        /// TriggerValuesUpdate clears the flag once the start time plus the duration has passed.
        /// The start time also feeds the elapsed seconds in CMD_GET_SWELL_STATE.
        /// </summary>
        private bool WaveFormCaptureState = false;
        private DateTime LastWaveFormCaptureTime = DateTime.Now;
        private uint MilliSecondsToRunTheWaveFormCapture = 0;
        /// <summary>
        /// One lock per persisted config, taken only around serialising and writing in the Save
        /// methods.
        /// </summary>
        private object Lock_SysConfig = new object();
        private object Lock_AnalogConfig = new object();
        private object Lock_AlarmConfig = new object();
        private object Lock_NetConfig = new object();
        private object Lock_WifiConfig = new object();
        private object Lock_PeriphConfig = new object();
        private object Lock_PeriphNotes = new object();
        /// <summary>
        /// Position in SnapMapping's enumeration order, advanced by ItterateSnapDataIndex and
        /// wrapped to 0 at the end.
        /// </summary>
        private int SnapDataIndex = 0;
        /// <summary>
        /// Maps event ID to snapshot. PrepForDataDirectoryUsage clears and refills it at Start, and
        /// because it uses Dictionary.Add a repeated event ID throws.
        /// </summary>
        private Dictionary<uint, SnapData> SnapMapping = new Dictionary<uint, SnapData>();
        #endregion
        #endregion
        #region Value Properties
        /// <summary>
        /// Computed on every read rather than cached, over the whole base logs directory and not
        /// just the current site. The free-space commands call it once per request.
        /// </summary>
        public ulong LogsSize {
            get { return Program.GetDirectorySize(baseLOGSDIR, true); }
        }
        public Exception LastError {
            get { return _LastMonitorError == null ? null : _LastMonitorError.TheException; }
        }
        public MonitorSampleState SampleState {
            get { return _SampleState; }
        }
        public SysConfigType SysConfig {
            get { return _SysConfig; }
        }
        public DispValsType DisplayValues {
            get { return DispVals; }
        }
        public PowerDispValsType PowerDisplayValues {
            get { return PowerDispVals; }
        }
        public PowerDispVals2Type PowerDisplayValues2 {
            get { return PowerDispVals2; }
        }
        /// <summary>
        /// Returns a new list built from the array. PeriphConfigStruct is a struct, so changing the
        /// list's items does not affect the emulator's configuration.
        /// </summary>
        public List<PeriphConfigStruct> PeripheralConfig {
            get { return new List<PeriphConfigStruct>(_PeriphConfig); }
        }
        #endregion
        /// <summary>
        /// Settings are read first so that the port and the site-ID rule are in place, and defaults
        /// then fill every config. When persistence is on, valid stored values replace the defaults
        /// and everything is written back, which creates any missing files on a first run. The
        /// thread is only created here; Start runs it.
        /// </summary>
        public Emulator()
        {
            AlwaysUseStartupSiteID = SettingsHandler.Settings.AlwaysUseEmulatorTest;
            ServerPortNumber = SettingsHandler.Settings.ServerPortNumber;
            MonitorError += Emulator_MonitorError;
            DefaultTheConfig(); DefaultAnalogConfig(); DefaultAlarmConfig(); DefaultNetConfig(); DefaultWifiConfig(); DefaultThePeriphConfig(); if (SettingsHandler.Settings.PersistentConfigs) { LoadConfigs(); SaveConfigs(); } SetupThread();
        }
        /// <summary>
        /// Sets ver before calling DefaultSysConfigForNewSite so the helper receives the configured
        /// version, then overrides individual fields with the emulator's defaults. isdst follows
        /// the local clock at the moment the emulator is built.
        /// </summary>
        private void DefaultTheConfig() { _SysConfig.ver = SettingsHandler.Settings.SysConfigVersion; _SysConfig = MonitorExtendedFunctions.DefaultSysConfigForNewSite(_SysConfig); _SysConfig.SystemID = "EPA00000"; _SysConfig.SiteID = Default_StartupSiteID; _SysConfig.LogsPath = "\\NAND_Flash"; _SysConfig.acfreq = 60; _SysConfig.autostart = 60; _SysConfig.csamprate = 128; _SysConfig.currmax = 2; _SysConfig.dcvsamprate = 1000; _SysConfig.dustsamprate = 100; _SysConfig.gaintestlimit = 4; _SysConfig.hfmaxevts = 5; _SysConfig.hfminevts = 2; _SysConfig.hftimelimit = 60; _SysConfig.isdst = DateTime.Now.IsDaylightSavingTime() ? (byte)1 : (byte)0; _SysConfig.pfailquiettime = 3000; _SysConfig.rmsclograte = 300; _SysConfig.rtcoffset = -4.4f; _SysConfig.sagsurgequiettime = 1000; _SysConfig.snapshottime = 36000; _SysConfig.thsamprate = 1; _SysConfig.vsamprate = 256; _SysConfig.weeklylogslimit = 26; _SysConfig.dspclockadj = -0.1f; _SysConfig.rtcoffset = 0.1f; }
        /// <summary>
        /// Builds the calibration arrays on a local copy and assigns it back. LoadAnalogConfig and
        /// CMD_WRITE_CAL replace the whole struct, so these arrays are what CMD_READ_CAL returns
        /// until one of them runs.
        /// </summary>
        private void DefaultAnalogConfig() { var config = _AnalogConfig; config.lfcal = new ChanCalType[MonitorDefines.NUM_LF_CHANNELS]; config.hfcal = new ChanCalType[MonitorDefines.NUM_HF_CHANNELS]; for (int x = 0; x < config.lfcal.Length; x++) { config.lfcal[x] = new ChanCalType() { gain = 0, offset = -32768, }; } for (int x = 0; x < config.hfcal.Length; x++) { config.hfcal[x] = new ChanCalType() { gain = 0, offset = -2048, }; } _AnalogConfig = config; }
        /// <summary>
        /// Takes the new-site alarm defaults and then forces ver to 1.
        /// </summary>
        private void DefaultAlarmConfig() { _AlarmConfig = MonitorExtendedFunctions.DefaultAlarmConfigForNewSite(_AlarmConfig); _AlarmConfig.ver = 1; }
        /// <summary>
        /// Builds a fresh config with autoip set and parses its byte form into the existing
        /// _NetConfig, so the field is updated from the serialised layout. CMD_RESET_NETCONFIG also
        /// calls this, and nothing here saves the result.
        /// </summary>
        private void DefaultNetConfig() { var New = new NetConfigType(); New.autoip = 1; _NetConfig.Parse(New.ToBytes()); }
        /// <summary>
        /// Same byte round trip as DefaultNetConfig, for the wireless settings; the default key is
        /// an empty string.
        /// </summary>
        private void DefaultWifiConfig() { var New = new WifiConfigType(); New.Gateway = "169.254.1.1"; New.IPAddress = "169.254.147.1"; New.Key = ""; New.mode = 1; New.retstat = 0; New.SSID = "EPAWireless"; New.SubnetMask = "255.255.0.0"; _WifiConfig.Parse(New.ToBytes()); }
        /// <summary>
        /// Walks PeriphType values from 1 while both x and x + 1 are defined, giving slot x - 1 the
        /// pid x and the type x + 1. For x = 1, slot 0 gets pid 1 and type 2. The walk stops at the
        /// first gap in the enum, and a run longer than GEN2_MAX_PERIPHS would index past the
        /// array.
        /// </summary>
        private void DefaultThePeriphConfig()
        {
            //set the default periph types
            var lst = new List<PeriphNoteType2>();
            for (int x = 1; Enum.IsDefined(typeof(PeriphType), x) && Enum.IsDefined(typeof(PeriphType), x + 1); x++) {
                var pid = (uint)x; var ptype = (PeriphType)(x + 1);
                // The DX voltage type gets pid 50000 instead of x. It then receives ten note
                // entries with channels 0 to 9, while every other type gets one entry with channel
                // 0.
                if (ptype == PeriphType.PTYPE_DXVOLTS) { pid = 50000; }
                _PeriphConfig[x - 1].pid = pid; _PeriphConfig[x - 1].ptype = (uint)ptype;
                if (ptype == PeriphType.PTYPE_DXVOLTS) {
                    for (int y = 0; y < 10; y++) { var p = new PeriphNoteType2() { pid = pid, chan = y, note = new string('\0', MonitorDefines.PERIPH_NOTE_LEN).ToCharArray(), }; lst.Add(p); }
                } else { var p = new PeriphNoteType2() { pid = pid, chan = 0, note = new string('\0', MonitorDefines.PERIPH_NOTE_LEN).ToCharArray(), }; lst.Add(p); }
            }
            // PeriphNotes keeps only the pid and note of the first GEN2_MAX_PERIPHS entries, so
            // each of the ten DX channel notes takes its own slot here; PeriphNotes2 keeps every
            // entry.
            for (int x = 0; x < lst.Count && x < MonitorDefines.GEN2_MAX_PERIPHS; x++) { PeriphNotes[x] = new PeriphNoteType() { pid = lst[x].pid, note = lst[x].note }; }
            PeriphNotes2 = lst.ToArray();
        }
        /// <summary>
        /// Stores the event args so LastError can return the exception later; only the most recent
        /// error is kept.
        /// </summary>
        private void Emulator_MonitorError(object sender, MonitorErrorEventArgs e)
        {
            _LastMonitorError = e;
        }
        #region Thread Functions
        /// <summary>
        /// Loads the current site's snapshots before the first TriggerValuesUpdate so snapshot mode
        /// has data, and resets min/max first so that first update sets them. A Thread object can
        /// be started only once, so a second Start on the same instance throws
        /// ThreadStateException.
        /// </summary>
        public void Start()
        {
            PrepForDataDirectoryUsage(CurrentLogDirectory); GC.Collect(); ResetMinMaxVals(); TriggerValuesUpdate();
            tzi = Helpers.Helpers.GetTimeZone();
            this.serverThread.Start(new object());
        }
        public void Stop()
        {
            // Clears the loop flag and sets wakeEvent so a pending 1 ms wait ends. Join is skipped
            // if the thread never started and otherwise waits at most 10 s, which bounds the wait
            // when the thread is blocked inside Accept. Abort is then called whatever Join
            // returned.
            ThreadCanKeepGoing = false; Thread.Sleep(10); wakeEvent.Set(); wakeEvent.Set(); if (this.serverThread.ThreadState != System.Threading.ThreadState.Unstarted) { this.serverThread.Join(10000); }
            serverThread.Abort();
        }

        #endregion
        /// <summary>
        /// Caller-driven update. It picks the value source, writes the display structs, advances
        /// the snapshot index on every call in every mode, and ends an expired swell capture.
        /// Within this class it is called only once, from Start.
        /// </summary>
        public void TriggerValuesUpdate()
        {
            if (!isAlreadyUpdating)
            {
                isAlreadyUpdating = true;
                ValueCreationType vct = CreateValuesFrom;
                if (vct == ValueCreationType.FromSnapshots)
                {
                    // Returns null when SnapMapping is empty, which drops this call to fixed
                    // values; an index beyond the count returns the last snapshot.
                    var snap = GetSnapFromSnapIndex(SnapDataIndex);
                    if (snap != null)
                    {
                        //adjust for medium voltage
                        var vvmult = 1.0f; var vcmult = 1.0f;
                        // Medium-voltage scaling applies only for config version 29 or later, with
                        // enablemv set and a positive multiplier. Otherwise both factors stay 1.0
                        // and AdjustForMediumVoltage scales by 1.
                        if (SysConfig.ver >= 29)
                        {
                            if (SysConfig.enablemv > 0)
                            {
                                if (SysConfig.mvvmult > 0) { vvmult = SysConfig.mvvmult; }
                                if (SysConfig.mvvmult > 0) { vcmult = SysConfig.mvcmult; }
                            }
                        }
                        snap = SnapData.AdjustForMediumVoltage(snap, vvmult, vcmult);

                        SetDispValsToSnapshot(snap);
                    }
                    else
                    {
                        vct = ValueCreationType.Fixed;
                    }
                }
                if (vct == ValueCreationType.Fixed) { SetDispValsToFixed(); } else if (vct == ValueCreationType.Random) { SetDispValsToRandom(); }
                // With three snapshots the index runs 0, 1, 2, 0 across calls; with none it is
                // reset to 0 each time.
                ItterateSnapDataIndex();
                if (WaveFormCaptureState)
                {
                    // For a capture started at time T with a 500 ms duration, the first update at
                    // or after T + 0.5 s clears the flag. If no update runs, the flag stays set.
                    var TimeSoFar = LastWaveFormCaptureTime.AddMilliseconds(this.MilliSecondsToRunTheWaveFormCapture);
                    if (TimeSoFar <= DateTime.Now)
                    {
                        this.WaveFormCaptureState = false;
                    }
                }
                isAlreadyUpdating = false;
            }
        }
        /// <summary>
        /// Seeds every minimum with float.MaxValue and every maximum with float.MinValue, the most
        /// negative float, so the next value written replaces each one. Fixed mode replaces these
        /// arrays with literals, so a reset lasts only until the next fixed update.
        /// </summary>
        public void ResetMinMaxVals()
        {
            for (int x = 0; x < DispVals.minvolts.Length; x++) { DispVals.minvolts[x] = float.MaxValue; }
            for (int x = 0; x < DispVals.maxvolts.Length; x++) { DispVals.maxvolts[x] = float.MinValue; }
            for (int x = 0; x < DispVals.mincurr.Length; x++) { DispVals.mincurr[x] = float.MaxValue; }
            for (int x = 0; x < DispVals.maxcurr.Length; x++) { DispVals.maxcurr[x] = float.MinValue; }
            for (int x = 0; x < DispVals.minacfreq.Length; x++) { DispVals.minacfreq[x] = float.MaxValue; }
            for (int x = 0; x < DispVals.maxacfreq.Length; x++) { DispVals.maxacfreq[x] = float.MinValue; }
            for (int x = 0; x < PowerDispVals.maxthd.Length; x++) { PowerDispVals.maxthd[x] = float.MinValue; }
            for (int x = 0; x < PowerDispVals2.maxthd.Length; x++) { PowerDispVals2.maxthd[x] = float.MinValue; }
        }
        /// <summary>
        /// Fills one candidate reading per peripheral kind, each starting with retval -1 and zero
        /// values, and returns the one matching pcs.ptype rather than the type configured for the
        /// pid. Pid 0 leaves all of them at -1. Pid 1 fills only temperature and humidity from the
        /// display values, and any pid found in _PeriphConfig fills all of them with random values.
        /// An unconfigured pid returns the chosen struct with retval -1.
        /// </summary>
        public object GetPeriphValue(PeriphConfigStruct pcs, bool useVersion2)
        {
            object ret = null;

            PeriphTempHumType pth = new PeriphTempHumType(); pth.retval = -1;
            pth.tempval = 0; pth.humval = 0;

            PeriphAirPresType pap = new PeriphAirPresType(); pap.retval = -1;
            pap.apval = 0;

            PeriphDustType pdt = new PeriphDustType(); pdt.retval = -1;
            pdt.duval = 0;

            PeriphDCType dc = new PeriphDCType(); dc.retval = -1;
            dc.dcvval = 0;

            PeriphHighTempType pht = new PeriphHighTempType(); pht.retval = -1;
            pht.htval = 0;

            PeriphDAType dct = new PeriphDAType(); dct.retval = -1;
            dct.dcaval = 0;

            PeriphDXType pdx = new PeriphDXType(); pdx.retval = -1;
            pdx.dcvals = new float[11];

            PeriphDWType pdw = new PeriphDWType(); pdw.retval = -1;
            pdw.Temperature = 0; pdw.DCVVals = new float[2]; pdw.DCIVals = new float[2]; pdw.Watts = 0;

            PeriphDCType2 dc2 = new PeriphDCType2(); dc2.retval = -1;
            dc2.dcvval = 0; dc2.battery = 0;

            Random r = new Random();
            if (pcs.pid == 0) //none
            {

            }
            else if (pcs.pid == 1)//emu id
            {
                pth.retval = 0; pth.tempval = this.DispVals.temp; pth.humval = this.DispVals.hum;
            }
            else
            {
                // Only the first slot with a matching pid is used, and the readings do not depend
                // on which slot it is or what type it has.
                for (int x = 0; x < _PeriphConfig.Length; x++)
                {
                    if (_PeriphConfig[x].pid == pcs.pid)
                    {
                        pth.retval = 0;
                        pth.tempval = Helpers.Helpers.RandomVal(r, 68, 73);
                        pth.humval = Helpers.Helpers.RandomVal(r, 28, 38);

                        pap.retval = 0;
                        pap.apval = Helpers.Helpers.RandomVal(r, 74.95, 75.05);

                        pdt.retval = 0;
                        // Dust is cast to uint, so the fractional part of the draw is dropped.
                        pdt.duval = (uint)Helpers.Helpers.RandomVal(r, 5000, 6000);

                        dc.retval = 0;
                        dc.dcvval = Helpers.Helpers.RandomVal(r, 299.9, 300.1);

                        pht.retval = 0;
                        pht.htval = Helpers.Helpers.RandomVal(r, 120, 122);

                        dct.retval = 0;
                        dct.dcaval = Helpers.Helpers.RandomVal(r, 499.9, 500.1);

                        pdx.retval = 0;
                        for (int y = 0; y < pdx.dcvals.Length; y++) { pdx.dcvals[y] = Helpers.Helpers.RandomVal(r, 1.2, 1.203); }
                        // After the loop, the last of the eleven DX values is overwritten with a
                        // constant 3.2, the same value the version 2 DC reading reports as
                        // battery.
                        pdx.dcvals[pdx.dcvals.Length - 1] = 3.2f;

                        pdw.retval = 0;
                        pdw.Temperature = pth.tempval;
                        pdw.DCVVals = new float[] { dc.dcvval, 0 };
                        pdw.DCIVals = new float[] { dct.dcaval, 0 };
                        // Watts is the product of the first voltage and current values, so 300 and
                        // 500 give 150000.
                        pdw.Watts = pdw.DCVVals[0] * pdw.DCIVals[0];

                        dc2.retval = 0;
                        dc2.dcvval = dc.dcvval;
                        dc2.battery = 3.2f;
                        break;
                    }
                }
            }
            // ret starts at the temperature/humidity struct, so a ptype not listed below returns
            // that struct. NONE and HOST return null, which the byte overload turns into a default
            // temperature/humidity record.
            ret = pth;
            if (pcs.ptype == (uint)PeriphType.PTYPE_NONE)//none
            {
                ret = null;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_HOST)//emu id
            {
                ret = null;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_TEMPHUM)//temp, hum
            {
                ret = pth;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_AIRPRESS)//airpressure
            {
                ret = pap;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_DCVOLTS)//DC_voltage
            {
                // useVersion2 selects the DC record that also carries a battery value. Within this
                // class only CMD_GET_DCV_CACHE2 passes true.
                ret = useVersion2 ? dc2 : (object)dc;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_DUST)//dust
            {
                ret = pdt;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_HIGHTEMP)//high temp
            {
                ret = pht;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_DCAMPS)//dca
            {
                ret = dct;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_DXVOLTS)//dxp
            {
                ret = pdx;
            }
            else if (pcs.ptype == (uint)PeriphType.PTYPE_DCWATTS)//DW
            {
                ret = pdw;
            }
            return ret;
        }
        /// <summary>
        /// Calls all seven Save methods, each under its own lock, and returns null; the individual
        /// write results are not collected.
        /// </summary>
        public object SaveConfigs()
        {
            object ret = null;
            SaveSysConfig(); SaveAnalogConfig(); SaveAlarmConfig(); SaveNetConfig(); SaveWifiConfig(); SavePeriphConfig(); SavePeriphNotes();
            return ret;
        }
        /// <summary>
        /// Each loader replaces its field only when the stored data passes its check, so a missing
        /// or bad file leaves the defaults in place. Returns null.
        /// </summary>
        public object LoadConfigs()
        {
            object ret = null;
            LoadSysConfig(_SysConfig); LoadAnalogConfig(); LoadAlarmConfig(); LoadNetConfig(); LoadWifiConfig(); LoadPeriphConfig(); LoadPeriphNotes();
            return ret;
        }
        /// <summary>
        /// Splits the stored bytes into consecutive records of the marshalled size and ignores a
        /// trailing remainder. With an 8-byte struct, 20 bytes give records at offsets 0 and 8, and
        /// the last 4 bytes are dropped. An empty array gives an empty list.
        /// </summary>
        private List<T> GetStructArray<T>(string ObjectFileName) where T : struct
        {
            var ret = new List<T>();
            var iso = ISOStorage.ReadISOFile(ObjectFileName);
            var t = new T(); var objSZ = Marshal.SizeOf<T>(t);
            if (objSZ > 0)
            {
                for (int x = 0; x <= iso.Length - objSZ; x += objSZ) { ret.Add(Helpers.Helpers.GetStructureFromBytes<T>(iso, x)); }
            }
            return ret;
        }
        private bool LoadSysConfig(SysConfigType OptionalStartingConfig)
        {
            bool validated = false;
            var iso = ISOStorage.ReadISOFile("SysConfig");
            // Starts from the bytes of the passed config, parses the stored bytes over them, then
            // forces ver to the configured version, so IsValid checks the configured version
            // rather than the stored one.
            var New = new SysConfigType(OptionalStartingConfig.ToBytes());
            New.Parse(iso);
            New.ver = SettingsHandler.Settings.SysConfigVersion;
            if (New.IsValid) { _SysConfig = New; validated = true; }
            return validated;
        }
        private bool LoadAnalogConfig()
        {
            bool validated = false;
            var iso = ISOStorage.ReadISOFile("AnalogConfig");
            // Replaces the calibration only if the stored data covers the marshalled size and
            // yields non-empty LF and HF arrays.
            if (iso.Length >= Marshal.SizeOf(_AnalogConfig))
            {
                var New = Helpers.Helpers.GetStructureFromBytes<HFLFChanCalType>(iso);
                if (New.lfcal.Length > 0 && New.hfcal.Length > 0)
                {
                    _AnalogConfig = New; validated = true;
                }
            }
            return validated;
        }
        private bool LoadAlarmConfig()
        {
            bool validated = false;
            var iso = ISOStorage.ReadISOFile("AlarmConfig");
            var New = new AlarmConfigType(iso);
            if (New.IsValid)
            {
                _AlarmConfig = New; validated = true;
            }
            return validated;
        }
        private bool LoadNetConfig()
        {
            bool validated = false;
            var iso = ISOStorage.ReadISOFile("NetConfig");
            var New = new NetConfigType(iso);
            if (New.IsValid) { _NetConfig = New; validated = true; }
            return validated;
        }
        private bool LoadWifiConfig()
        {
            bool validated = false;
            var iso = ISOStorage.ReadISOFile("WifiConfig");
            var New = new WifiConfigType(iso);
            if (New.IsValid) { _WifiConfig = New; validated = true; }
            return validated;
        }
        private bool LoadPeriphConfig()
        {
            bool validated = false;
            var lst = GetStructArray<PeriphConfigStruct>("PeriphConfig");
            if (lst.Count > 0) { _PeriphConfig = lst.ToArray(); validated = true; }
            return validated;
        }
        private bool LoadPeriphNotes()
        {
            bool validated = false;
            var lst = GetStructArray<PeriphNoteType>("PeriphNotes");
            var lst2 = GetStructArray<PeriphNoteType2>("PeriphNotes2");
            // PeriphNotes2 is replaced only together with PeriphNotes. It is replaced even when
            // its own file yielded no records, which empties it.
            if (lst.Count > 0) { PeriphNotes = lst.ToArray(); PeriphNotes2 = lst2.ToArray(); validated = true; }
            return validated;
        }
        /// <summary>
        /// Each Save method serialises its config under its lock and returns ISOStorage's write
        /// result.
        /// </summary>
        private bool SaveSysConfig() { bool validated = false; lock (Lock_SysConfig) { var tosave = _SysConfig.ToBytes(); validated = ISOStorage.WriteISOFile("SysConfig", tosave); } return validated; }
        private bool SaveAnalogConfig() { bool validated = false; lock (Lock_AnalogConfig) { var tosave = Helpers.Helpers.GetBytesFromStructure(_AnalogConfig); validated = ISOStorage.WriteISOFile("AnalogConfig", tosave); } return validated; }
        private bool SaveAlarmConfig() { bool validated = false; lock (Lock_AlarmConfig) { var tosave = _AlarmConfig.ToBytes(); validated = ISOStorage.WriteISOFile("AlarmConfig", tosave); } return validated; }
        private bool SaveNetConfig() { bool validated = false; lock (Lock_NetConfig) { var tosave = _NetConfig.ToBytes(); validated = ISOStorage.WriteISOFile("NetConfig", tosave); } return validated; }
        private bool SaveWifiConfig() { bool validated = false; lock (Lock_WifiConfig) { var tosave = _WifiConfig.ToBytes(); validated = ISOStorage.WriteISOFile("WifiConfig", tosave); } return validated; }
        private bool SavePeriphConfig()
        {
            bool validated = false;
            lock (Lock_PeriphConfig)
            {
                var lst = new List<byte>();
                // Concatenates each slot's marshalled bytes in array order, the layout
                // GetStructArray reads back.
                for (int x = 0; x < _PeriphConfig.Length; x++) { lst.AddRange(Helpers.Helpers.GetBytesFromStructure(_PeriphConfig[x])); }
                validated = ISOStorage.WriteISOFile("PeriphConfig", lst.ToArray());
            }
            return validated;
        }
        private bool SavePeriphNotes()
        {
            bool validated = false;
            lock (Lock_PeriphNotes)
            {
                var lst = new List<byte>();
                for (int x = 0; x < PeriphNotes.Length; x++) {
                    // A note that is null or shorter than PERIPH_NOTE_LEN is replaced outright
                    // with nulls, so a short note loses its text before marshalling; longer notes
                    // are left as they are.
                    if (PeriphNotes[x].note == null || PeriphNotes[x].note.Length < MonitorDefines.PERIPH_NOTE_LEN) { PeriphNotes[x].note = new string('\0', MonitorDefines.PERIPH_NOTE_LEN).ToCharArray(); }
                    lst.AddRange(Helpers.Helpers.GetBytesFromStructure(PeriphNotes[x]));
                }
                var retval1 = ISOStorage.WriteISOFile("PeriphNotes", lst.ToArray());
                lst = new List<byte>();
                for (int x = 0; x < PeriphNotes2.Length; x++) {
                    if (PeriphNotes2[x].note == null || PeriphNotes2[x].note.Length < MonitorDefines.PERIPH_NOTE_LEN) { PeriphNotes2[x].note = new string('\0', MonitorDefines.PERIPH_NOTE_LEN).ToCharArray(); }
                    lst.AddRange(Helpers.Helpers.GetBytesFromStructure(PeriphNotes2[x]));
                }
                var retval2 = ISOStorage.WriteISOFile("PeriphNotes2", lst.ToArray());
                // Both files are written even if the first write fails; the result is true only
                // when both succeed.
                validated = retval1 && retval2;
            }
            return validated;
        }
        #region Setup Socket and BW, ThreadFunction and handleSocket functions
        private void SetupThread()
        {
            // ThreadFunction ignores its data argument. IsBackground lets the process exit without
            // Stop being called.
            ParameterizedThreadStart pts = new ParameterizedThreadStart(ThreadFunction);
            serverThread = new System.Threading.Thread(pts);
            serverThread.IsBackground = true;
            serverThread.Name = "Emulator Server Thread";
        }
        private void SetupServerSocket()
        {
            // Binds to every local interface on ServerPortNumber; ThreadFunction calls Listen
            // after this returns.
            _sock = Helpers.Helpers.CreateSocket(100, false);
            _sock.ReceiveBufferSize = 65535;
            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Any, ServerPortNumber);

            _sock.Bind(serverEndPoint);
        }
        /// <summary>
        /// Each accepted connection gets its own worker, so several clients are served at once on
        /// thread-pool threads, all sharing this object's fields.
        /// </summary>
        private BackgroundWorker SetupBW()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(ClientWorker_DoWork);
            bw.WorkerSupportsCancellation = true;
            bw.WorkerReportsProgress = true;
            return bw;
        }
        void ClientWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // An argument that is not a Socket is ignored and the worker ends.
            Socket s = e.Argument as Socket;
            if (s != null) { handleSocket(s); }
        }
        /// <summary>
        /// Server loop: opens the listener, then accepts connections while ThreadCanKeepGoing holds
        /// and hands each one to a new worker. A port already in use shows a message box and ends
        /// the thread; other setup errors go to MonitorError.
        /// </summary>
        void ThreadFunction(object ThreadData)
        {
            var serverThreadId = serverThread.ManagedThreadId;
            var currentThreadId = Thread.CurrentThread.ManagedThreadId;
            Console.WriteLine("myt: [" + serverThreadId + "] ThreadFunction: [" + currentThreadId + "]");
            try {
                SetupServerSocket();
                _sock.Listen(10);
                ThreadCanKeepGoing = true;
            }
            catch (SocketException sol) {
                // An address-in-use error leaves the flag false, so the loop never runs, the
                // thread ends and ThreadRunning stays false.
                if (sol.ErrorCode == (int)SocketError.AddressAlreadyInUse) {
                    MessageBox.Show("Cannot listen on port: " + ServerPortNumber.ToString() + ". Emulator may already be running.", "Listener Error");
                    ThreadCanKeepGoing = false;
                } else { MonitorError(this, new MonitorErrorEventArgs(sol, "ThreadFunction")); ThreadCanKeepGoing = false; }
            }
            catch (Exception e) { MonitorError(this, new MonitorErrorEventArgs(e, "ThreadFunction")); ThreadCanKeepGoing = false; }
            while (ThreadCanKeepGoing)
            {
                try
                {
                    var state = Helpers.Helpers.ConnectedState(_sock);
                    Helpers.Helpers.isConnected(_sock);
                    // Listening leads to Accept, which blocks until a client connects; the Bad and
                    // Good states both end the loop.
                    if (state == Helpers.Helpers.SocketConnectedState.Listening)
                    {
                        Socket newsock = _sock.Accept();
                        newsock.ReceiveBufferSize = 65535;
                        BackgroundWorker bw = SetupBW();
                        bw.RunWorkerAsync(newsock);
                    }
                    else if (state == Helpers.Helpers.SocketConnectedState.Bad)
                    {
                        ThreadCanKeepGoing = false;
                    }
                    else if (state == Helpers.Helpers.SocketConnectedState.Good)
                    {
                        ThreadCanKeepGoing = false;
                    }
                    // Paces the loop at up to 1 ms per pass, unless Stop sets the event.
                    wakeEvent.WaitOne(1);
                }
                catch (Exception e) { MonitorError(this, new MonitorErrorEventArgs(e, "ThreadFunction")); }
            }
            // Reached after Stop, a Bad or Good state, or a setup failure. Closing the listener
            // does not close client sockets already handed to workers.
            _sock.Close(); ThreadCanKeepGoing = false;
        }
        /// <summary>
        /// Serves one client. It polls every 1 ms and, once at least 4 bytes are waiting, reads a
        /// header and then the payload, answers through SwitchCommand and sends the reply. The loop
        /// ends only when the socket reports Bad. An exception from the read or send helpers leaves
        /// the method before Disconnect is reached.
        /// </summary>
        void handleSocket(Socket s)
        {
            bool stayconnected = true;
            int TimeoutSeconds = 1;
            var sockState = Helpers.Helpers.ConnectedState(s);
            System.Threading.Thread.Sleep(1);
            while (stayconnected)
            {
                sockState = Helpers.Helpers.ConnectedState(s);
                if (sockState == Helpers.Helpers.SocketConnectedState.Bad) stayconnected = false;
                if (s.Available >= 4)
                {
                    var Message = Helpers.Helpers.ReadExact(s, 4, new TimeSpan(0, 0, 0, TimeoutSeconds, 0));
                    // BitConverter reads both header fields in host byte order. On a little-endian
                    // machine the bytes 05 00 0A 00 mean command 5 with a 10-byte payload.
                    ushort cmdidx = BitConverter.ToUInt16(Message, 0);
                    ushort paylen = BitConverter.ToUInt16(Message, 2);
                    byte[] payload = new byte[0];
                    // Reads wait up to 1 s and the reply send up to 2 s. A zero length skips the
                    // payload read and passes an empty array.
                    if (paylen > 0) payload = Helpers.Helpers.ReadExact(s, (int)paylen, new TimeSpan(0, 0, 0, TimeoutSeconds, 0));
                    var RetMsg = SwitchCommand((MsgCmds)cmdidx, payload);
                    Helpers.Helpers.SendExact(s, RetMsg, new TimeSpan(0, 0, 0, TimeoutSeconds + 1, 0));
                }
                System.Threading.Thread.Sleep(1);
            }
            s.Disconnect(false); s.Close();
        }
        #endregion
        #region ServerCalls
        /// <summary>
        /// Answers one command through a chain of comparisons; each branch sets Message and the
        /// tail frames it. Many branches return fixed stub values. Branches that read the payload
        /// with BitConverter without a length check throw on a short payload, and the exception
        /// propagates to handleSocket.
        /// </summary>
        private byte[] SwitchCommand(MsgCmds inCMD, byte[] inPayload)
        {
            List<byte> ReturnMessage = new List<byte>();
            byte[] Message = new byte[0];
            // When Program.isDebug is set, logs the command name and payload size, except for the
            // listed polling commands.
            if (Program.isDebug)
            {
                if (inCMD != MsgCmds.CMD_GET_TEMPHUM_CACHE && inCMD != MsgCmds.CMD_GET_SAMPLE_STATE && inCMD != MsgCmds.CMD_GET_DISP_VALS && inCMD != MsgCmds.CMD_GET_POWER_DISP_VALS && inCMD != MsgCmds.CMD_GET_POWER_DISP_VALS2 && inCMD != MsgCmds.CMD_GET_PHASE_ROT && inCMD != MsgCmds.CMD_GET_CURRLOGDIR && inCMD != MsgCmds.CMD_GET_SAT_TYPE && inCMD != MsgCmds.CMD_GET_DUST_CACHE && inCMD != MsgCmds.CMD_GET_AIRP_CACHE && inCMD != MsgCmds.CMD_GET_DCV_CACHE && inCMD != MsgCmds.CMD_GET_HIGHTEMP_CACHE && inCMD != MsgCmds.CMD_GET_DCAMPS_CACHE && inCMD != MsgCmds.CMD_GET_DCVX_CACHE && inCMD != MsgCmds.CMD_GET_DCW_CACHE && inCMD != MsgCmds.CMD_GET_DCV_CACHE2 && inCMD != MsgCmds.CMD_GET_PERIPHCONFIG2 && inCMD != MsgCmds.CMD_GET_PERIPHNOTES2 && inCMD != MsgCmds.CMD_GET_LOGSFREE && inCMD != MsgCmds.CMD_GET_SWELL_STATE)
                {
                    System.Console.WriteLine(inCMD.ToString() + ", " + inPayload.Length.ToString());
                }
            }
            if (inCMD == MsgCmds.INVALID_CMD) { Message = new byte[0]; }
            //-------------------- V1 ------------------------
            else if (inCMD == MsgCmds.CMD_TEST_CONNECT)
            {
                // Echoes the payload back unchanged.
                Message = inPayload;
            }
            else if (inCMD == MsgCmds.CMD_GET_REVS)
            {
                // Five 17-byte fixed fields: the emulator version, then four component names, each
                // followed by the linker timestamp's short date, whose format depends on the
                // current culture.
                List<byte> ret = new List<byte>();
                var dt = Program.LinkerTimeStamp;
                //record format: Name\0 then date\0
                ret.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("Emulator Ver" + emVer.ToString(), 17));
                ret.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("DSP " + dt.ToShortDateString(), 17));
                ret.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("FPGAA" + dt.ToShortDateString(), 17));
                ret.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("FPGAD" + dt.ToShortDateString(), 17));
                ret.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("PAL" + dt.ToShortDateString(), 17));
                Message = ret.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_REBOOT)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_TIME)
            {
                var dt = DateTime.Now;
                // Each of the first two returned values is written twice, giving x0, x0, x1, x1 as
                // four 4-byte values, 16 bytes in all.
                var x = Helpers.Helpers.ConvertFromNET(dt); List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(x[0])); lst.AddRange(BitConverter.GetBytes(x[0]));
                lst.AddRange(BitConverter.GetBytes(x[1])); lst.AddRange(BitConverter.GetBytes(x[1]));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_TIME)
            {
                // The clock is not changed; the command gets an empty reply.
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_TIME_ZONE)
            {
                // Returns the time zone captured at Start.
                Message = TIME_ZONE_INFORMATION.ToBytesH(tzi);
            }
            else if (inCMD == MsgCmds.CMD_GET_SITELIST)
            {
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                // The V1 site list uses 20-byte name fields; CMD_GET_EXTSITELIST gives the same
                // listing with 50-byte fields.
                int sitenamelength = 20;
                m.AddRange(Get_SiteList(sitenamelength));
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_FILELIST)
            {
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                // Payload: a 2-byte starting index, then a 50-byte site name. A shorter payload
                // gets an empty reply, without even a count.
                if (inPayload.Length >= 52)
                {
                    ushort beginidx = BitConverter.ToUInt16(inPayload, 0);
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 2, 50);
                    sitename = AlwaysUseStartupSiteID ? StartupSiteID : sitename;
                    string sitedirectory = Path.Combine(baseLOGSDIR, sitename);
                    ushort numFilesInChunk = 0;
                    List<string> logfilenames = new List<string>();
                    if (Directory.Exists(sitedirectory))
                    {
                        string[] fileentries = Directory.GetFiles(sitedirectory);
                        // Sends at most 500 names starting at beginidx, and the count field ends
                        // as beginidx plus the number of names sent. For example, 1200 files
                        // requested from index 1000 send 200 names and report 1200. A start at or
                        // past the end sends 0 and no names.
                        int maxcount = fileentries.Length - beginidx;
                        if (maxcount > 500) maxcount = 500;
                        if (maxcount > 0)
                        {
                            numFilesInChunk = (ushort)(numFilesInChunk + beginidx);
                            for (int x = beginidx; x < beginidx + maxcount; x++) { logfilenames.Add(Path.GetFileName(fileentries[x])); numFilesInChunk++; }
                        }
                    }
                    m.AddRange(BitConverter.GetBytes(numFilesInChunk));
                    // Each name occupies a 20-byte field.
                    foreach (string s in logfilenames) { m.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(s, 20)); }
                }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_LOGFILE)
            {
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>(); int headersize = 4;
                // Needs a 20-byte site name, a 20-byte file name and a 4-byte index at offset 40.
                // A shorter payload, or a path that resolves outside the logs directory, is
                // answered with -1.
                if (inPayload.Length >= (20 + 20 + headersize))
                {
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 20);
                    string logfilename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 20, 20);
                    int fileidx = BitConverter.ToInt32(inPayload, 40);
                    //----Filter Input from device
                    sitename = AlwaysUseStartupSiteID ? StartupSiteID : sitename;
                    string fname = Path.Combine(baseLOGSDIR, Path.Combine(sitename, logfilename));
                    m.AddRange(IsInLogsDirectory(fname) ? Get_LogFile(fname, fileidx) : BitConverter.GetBytes(-1));
                } else { m.AddRange(BitConverter.GetBytes(-1)); }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_DELETE_SITE)
            {
                // Always answers 1 without deleting anything.
                int n = 1;// "This version of monitor is not V1 compatible";
                Message = BitConverter.GetBytes(n);
            }
            else if (inCMD == MsgCmds.CMD_SITE_EXISTS)
            {
                string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, inPayload.Length);
                // Answers 1 only when the named folder both resolves inside the logs directory and
                // exists.
                uint n = IsInLogsDirectory(Path.Combine(baseLOGSDIR, sitename)) && Directory.Exists(Path.Combine(baseLOGSDIR, sitename)) ? 1u : 0u;// 1 = the site folder exists
                Message = BitConverter.GetBytes(n);
            }
            else if (inCMD == MsgCmds.CMD_SET_SITEID)
            {
                // The site ID is not changed; the reply is always 0.
                uint n = 0;
                Message = BitConverter.GetBytes(n);
            }
            //----------------end of V1 stuff
            else if (inCMD == MsgCmds.CMD_GET_SITEID)
            {
                // The field is sized to the site ID plus one byte.
                Message = Helpers.Helpers.StringToFixedSizeByteArray(_SysConfig.SiteID, _SysConfig.SiteID.Length + 1, true);
            }
            else if (inCMD == MsgCmds.CMD_GET_EXTSITELIST)
            {
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                int sitenamelength = 50;
                m.AddRange(Get_SiteList(sitenamelength));
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_EXTLOGFILE)
            {
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                // Needs 76 bytes: a 50-byte site name, a 20-byte file name, then the index at
                // offset 72, so bytes 70 and 71 are not read.
                if (inPayload.Length >= 76)
                {
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 50);
                    string logfilename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 50, 20);
                    int fileidx = BitConverter.ToInt32(inPayload, 72);
                    //----Filter Input from device
                    sitename = AlwaysUseStartupSiteID ? StartupSiteID : sitename;
                    string fname = Path.Combine(baseLOGSDIR, Path.Combine(sitename, logfilename));
                    m.AddRange(IsInLogsDirectory(fname) ? Get_LogFile(fname, fileidx) : BitConverter.GetBytes(-1));
                } else { m.AddRange(BitConverter.GetBytes(-1)); }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_CURRLOGDIR)
            {
                string path = AlwaysUseStartupSiteID ? StartupSiteID : _SysConfig.SiteID;
                // Returns only the site folder name, not a full path, in a 50-byte field.
                Message = Helpers.Helpers.StringToFixedSizeByteArray(path, 50, true);
            }
            else if (inCMD == MsgCmds.CMD_SET_DLOAD_DEVICE)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_OS_VERSION)
            {
                // Environment.Version cut to two parts; on a 4.x .NET Framework runtime the reply
                // is "C# .NET4.0", a space and a null byte.
                string v = Environment.Version.ToString(2);
                Message = Encoding.ASCII.GetBytes("C# .NET" + v + " \0");
            }
            else if (inCMD == MsgCmds.CMD_GET_FILE_SIZE)
            {
                int ret = -1;
                // Needs 70 bytes of site and file name. The reply is -1 when the payload is short,
                // the path leaves the logs directory or the file is missing; otherwise it is the
                // file length cast to int.
                if (inPayload.Length >= 70)
                {
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 50);
                    string logfilename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 50, 20);
                    //----Filter Input from device
                    sitename = AlwaysUseStartupSiteID ? StartupSiteID : sitename;
                    string fname = Path.Combine(baseLOGSDIR, Path.Combine(sitename, logfilename));
                    var fileInfo = new FileInfo(fname);
                    if (IsInLogsDirectory(fname) && fileInfo.Exists) ret = (int)fileInfo.Length;
                }
                Message = BitConverter.GetBytes(ret);
            }
            else if (inCMD == MsgCmds.CMD_SETUPFIXTURE_ENABLE)
            {
                Message = BitConverter.GetBytes((uint)0);
            }
            else if (inCMD == MsgCmds.CMD_GET_LOGSFREE)
            {
                // Free space is the configured NAND size minus everything under the logs
                // directory. Both are ulong, so in the default unchecked context logs larger than
                // the configured size wrap: 1000 total with 1200 used gives 2^64 - 200. The reply
                // is free then total, 16 bytes.
                ulong tot = SettingsHandler.Settings.NAND_Size_Bytes;
                ulong free = tot - this.LogsSize;
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                m.AddRange(BitConverter.GetBytes(free)); m.AddRange(BitConverter.GetBytes(tot)); Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_WRITE_LOGFILE)
            {
                // The first 70 bytes hold a 50-byte site name and a 20-byte file name, and the
                // rest becomes the entire new file. The site name is used as sent even when
                // AlwaysUseStartupSiteID is set.
                int headersize = 70;
                int ret = -1;
                if (inPayload.Length >= (headersize))
                {
                    try
                    {
                        string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 50);
                        string logfilename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 50, 20);
                        string fname = Path.Combine(baseLOGSDIR, Path.Combine(sitename, logfilename));
                        // A path that resolves outside the logs directory is reported through
                        // MonitorError and answered with -1.
                        if (!IsInLogsDirectory(fname)) throw new UnauthorizedAccessException("Outside the logs directory: " + fname);
                        if (!logfilename.StartsWith("ES"))//don't write snap files now, it interferes with the system
                        {
                            // FileMode.Create overwrites an existing file. A missing site folder
                            // makes the constructor throw, and the catch reports it and answers
                            // -1.
                            using (System.IO.FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.Write))
                            {
                                fs.Write(inPayload, headersize, inPayload.Length - headersize);
                            }
                        }
                        // Also reached for skipped ES names, so those still answer 0.
                        ret = 0;
                    }
                    catch (Exception e) { MonitorError(this, new MonitorErrorEventArgs(e, "CMD_WRITE_LOGFILE")); }
                }
                Message = BitConverter.GetBytes(ret);
            }
            else if (inCMD == MsgCmds.CMD_GET_HEADERINFO)
            {
                var him = GetHeaderInfo();
                Message = Helpers.Helpers.GetBytesFromStructure(him);
            }
            else if (inCMD == MsgCmds.CMD_GET_NETCONFIG)
            {
                Message = _NetConfig.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_SET_NETCONFIG)
            {
                // Replaced without an IsValid check, unlike LoadNetConfig; when persistence is on,
                // the new value is written. Always answers 0.
                _NetConfig = new NetConfigType(inPayload);
                if (SettingsHandler.Settings.PersistentConfigs) SaveNetConfig();
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_WIFICONFIG)
            {
                Message = _WifiConfig.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_SET_WIFICONFIG)
            {
                _WifiConfig = new WifiConfigType(inPayload);
                if (SettingsHandler.Settings.PersistentConfigs) SaveWifiConfig();
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_RESET_NETCONFIG)
            {
                // Both configs return to their defaults in memory only; the stored copies keep
                // their old values until another save.
                Message = BitConverter.GetBytes(0);
                DefaultNetConfig(); DefaultWifiConfig();
            }
            else if (inCMD == MsgCmds.CMD_SEND_TESTEMAIL)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_TESTEMAIL_STAT)
            {
                var lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(1));
                // Status 1 followed by a 128-byte message text.
                lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("Not currently available in Emulator", 128, true));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_SD_STATUS)
            {
                // The card counts as present when the configured SD size is non-zero. Without it
                // the device is reported as 0, whatever CMD_SET_LOGSDIR chose.
                uint sdPresent = (uint)(SettingsHandler.Settings.SD_Size_Bytes == 0 ? 0 : 1);
                uint storageDevice = (uint)this.WhichStorageDevice;
                if (sdPresent == 0) storageDevice = 0;
                var lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(sdPresent)); lst.AddRange(BitConverter.GetBytes(storageDevice));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_LOGSDIR)
            {
                // Reads a 2-byte value. Values other than the two known directories leave the
                // device unchanged, and the reply is empty.
                uint value = BitConverter.ToUInt16(inPayload, 0);
                if (value == (uint)LogsDirEnum.DEFAULT_LOGS_DIR) { this.WhichStorageDevice = LogsFreeEnum.NAND; } else if (value == (uint)LogsDirEnum.SD_LOGS_DIR) { this.WhichStorageDevice = LogsFreeEnum.SD; }
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_LOGSFREE2)
            {
                // Picks the total by the device number in the payload, which defaults to 0 when
                // the payload is under 4 bytes. Used space is always the whole logs directory, so
                // with an SD size of 0 and any logs present the subtraction wraps to a huge free
                // value.
                int whichstoragedevice = inPayload.Length >= 4 ? BitConverter.ToInt32(inPayload, 0) : 0;
                ulong tot = SettingsHandler.Settings.NAND_Size_Bytes; if (whichstoragedevice == (int)LogsFreeEnum.SD) { tot = SettingsHandler.Settings.SD_Size_Bytes; }
                ulong free = tot - this.LogsSize;
                System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
                m.AddRange(BitConverter.GetBytes(free)); m.AddRange(BitConverter.GetBytes(tot)); Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_SITEINFO)
            {
                DateTime now = DateTime.Now;
                // The defaults cover the last day with size 0. A payload of 50 bytes or more
                // replaces them with GetSiteInfo's result, even when the site folder is missing.
                var gs = new GetSiteInfoMessType(); gs.startdate = Helpers.Helpers.ConvertFromNET(now.AddDays(-1))[0]; gs.enddate = Helpers.Helpers.ConvertFromNET(now)[0]; gs.sitesize = 0;
                if (inPayload.Length >= 50)
                {
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 50);
                    gs = GetSiteInfo(sitename, false);
                }
                var lst = new System.Collections.Generic.List<byte>();
                lst.AddRange(BitConverter.GetBytes(gs.startdate));
                lst.AddRange(BitConverter.GetBytes(gs.enddate));
                lst.AddRange(BitConverter.GetBytes(gs.sitesize));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_SITEINFO2)
            {
                DateTime now = DateTime.Now;
                var gs = new GetSiteInfoMessType(); gs.startdate = Helpers.Helpers.ConvertFromNET(now.AddDays(-1))[0]; gs.enddate = Helpers.Helpers.ConvertFromNET(now)[0]; gs.sitesize = 0;
                if (inPayload.Length >= 50)
                {
                    string sitename = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 0, 50);
                    // Same as CMD_GET_SITEINFO, except that the size is the on-disk size.
                    gs = GetSiteInfo(sitename, true);
                }
                var lst = new System.Collections.Generic.List<byte>();
                lst.AddRange(BitConverter.GetBytes(gs.startdate));
                lst.AddRange(BitConverter.GetBytes(gs.enddate));
                lst.AddRange(BitConverter.GetBytes(gs.sitesize));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_UPLOAD_FILE)
            {
                int timing = BitConverter.ToInt32(inPayload, 0); string address = Helpers.Helpers.ByteArrayToChoppedString(inPayload, 4, 128);
                // The reply is 0 and no transfer takes place.
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_DOWNLOAD_FILE)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_RESET_AUTOSTART)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_START_CLOCKTEST)
            {
                // The clock test reports -1 when started and state 1 when queried.
                Message = BitConverter.GetBytes(-1);
            }
            else if (inCMD == MsgCmds.CMD_GET_CLOCKTEST_STATE)
            {
                Message = BitConverter.GetBytes(1);
            }
            else if (inCMD == MsgCmds.CMD_NTP_SYNC_TEST)
            {
                // The NTP commands answer zeros: offset 0.0 and status 0.
                float f = 0;
                Message = BitConverter.GetBytes(f);
            }
            else if (inCMD == MsgCmds.CMD_NTP_SYNC_CANCEL)
            {
                int n = 0;
                Message = BitConverter.GetBytes(n);
            }
            else if (inCMD == MsgCmds.CMD_GET_NTP_SYNC_STATE)
            {
                int num = 0;
                Message = BitConverter.GetBytes(num);
            }
            else if (inCMD == MsgCmds.CMD_GET_NTP_OFFSET)
            {
                int status = 0; float f = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(status)); lst.AddRange(BitConverter.GetBytes(f));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_NTP_START)
            {
                int ret = 0;
                Message = BitConverter.GetBytes(ret);
            }
            else if (inCMD == MsgCmds.CMD_GET_PTYPE || inCMD == MsgCmds.CMD_GET_PTYPE_CACHE)
            {
                // A payload under 4 bytes means pid 0. The reply is the type of the first slot
                // with that pid, or 0 when the pid is 0 or not configured.
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                int pidtype = 0;
                if (pid == 0) { }
                else { for (int x = 0; x < _PeriphConfig.Length; x++) { if (_PeriphConfig[x].pid == pid) { pidtype = (int)_PeriphConfig[x].ptype; break; } } }
                Message = BitConverter.GetBytes(pidtype);
            }
            else if (inCMD == MsgCmds.CMD_READ_TEMP_HUM || inCMD == MsgCmds.CMD_GET_TEMPHUM_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                // The live read and the cache read share one handler. The requested type, not the
                // configured one, picks the record, and the overload turns a null result into a
                // default temperature/humidity record.
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_TEMPHUM, false);
            }
            else if (inCMD == MsgCmds.CMD_READ_DUST || inCMD == MsgCmds.CMD_GET_DUST_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DUST, false);
            }
            else if (inCMD == MsgCmds.CMD_READ_AIRP || inCMD == MsgCmds.CMD_GET_AIRP_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_AIRPRESS, false);
            }
            else if (inCMD == MsgCmds.CMD_READ_DCV || inCMD == MsgCmds.CMD_GET_DCV_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DCVOLTS, false);
            }
            else if (inCMD == MsgCmds.CMD_GET_PERIPHNOTES)
            {
                // Reply: status 0, then for each slot a 4-byte pid and the note's ASCII bytes, so
                // each entry is 4 bytes plus the note length. Characters outside ASCII become '?',
                // and a null note is first replaced by PERIPH_NOTE_LEN zero characters.
                List<byte> m = new List<byte>();
                int status = 0;
                m.AddRange(BitConverter.GetBytes(status));
                for (int x = 0; x < PeriphNotes.Length; x++)
                {
                    if (PeriphNotes[x].note == null) PeriphNotes[x].note = new char[MonitorDefines.PERIPH_NOTE_LEN];
                    m.AddRange(BitConverter.GetBytes(PeriphNotes[x].pid));
                    m.AddRange(Encoding.ASCII.GetBytes(PeriphNotes[x].note));
                }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_PERIPHNOTES)
            {
                // Requires entries for the current number of slots. Reading starts after a 4-byte
                // prefix and overwrites each slot's pid and note in order. A short payload changes
                // nothing but is still answered with 0.
                int cmditemsize = (MonitorDefines.PERIPH_NOTE_LEN + 4/*char + int matrix*/) * PeriphNotes.Length;
                if (inPayload.Length >= cmditemsize)
                {
                    int payloadidx = 4;//start with 4, first 4 bytes is the byte packed 1
                    for (int x = 0; x < PeriphNotes.Length; x++)
                    {
                        PeriphNotes[x].pid = BitConverter.ToUInt32(inPayload, payloadidx); payloadidx += 4;
                        PeriphNotes[x].note = Encoding.ASCII.GetChars(inPayload, payloadidx, MonitorDefines.PERIPH_NOTE_LEN); payloadidx += MonitorDefines.PERIPH_NOTE_LEN;
                    }
                    if (SettingsHandler.Settings.PersistentConfigs) SavePeriphNotes();
                }
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_PERIPHCONFIG)
            {
                List<byte> m = new List<byte>();
                int status = 0;
                m.AddRange(BitConverter.GetBytes(status));
                for (int x = 0; x < _PeriphConfig.Length; x++)
                {
                    m.AddRange(BitConverter.GetBytes(_PeriphConfig[x].pid));
                    m.AddRange(BitConverter.GetBytes(_PeriphConfig[x].ptype));
                }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_PERIPHCONFIG)
            {
                // Same layout as CMD_SET_PERIPHNOTES, with a 4-byte pid and a 4-byte type per slot
                // after a 4-byte prefix; the slot count stays as it is.
                int cmditemsize = (4 + 4) * _PeriphConfig.Length;
                if (inPayload.Length >= cmditemsize)
                {
                    int payloadidx = 4;//start with 4, first 4 bytes is the byte packed 1
                    for (int x = 0; x < _PeriphConfig.Length; x++)
                    {
                        _PeriphConfig[x].pid = BitConverter.ToUInt32(inPayload, payloadidx); payloadidx += 4;
                        _PeriphConfig[x].ptype = BitConverter.ToUInt32(inPayload, payloadidx); payloadidx += 4;
                    }
                    if (SettingsHandler.Settings.PersistentConfigs) SavePeriphConfig();
                }
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_READ_HIGHTEMP || inCMD == MsgCmds.CMD_GET_HIGHTEMP_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_HIGHTEMP, false);
            }
            else if (inCMD == MsgCmds.CMD_GET_SAT_TYPE)
            {
                // Returns the bytes of SysConfig.enablewireless, so the reply size follows that
                // field's type.
                Message = BitConverter.GetBytes(_SysConfig.enablewireless);
            }
            else if (inCMD == MsgCmds.CMD_READ_DCAMPS || inCMD == MsgCmds.CMD_GET_DCAMPS_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DCAMPS, false);
            }
            else if (inCMD == MsgCmds.CMD_GET_PERIPHNOTES2)
            {
                // Entries follow PeriphNotes2 order, and channel numbers are not sent.
                List<byte> m = new List<byte>();
                int status = 0;
                m.AddRange(BitConverter.GetBytes(status));
                foreach (var note in PeriphNotes2)
                {
                    m.AddRange(BitConverter.GetBytes(note.pid));
                    m.AddRange(Encoding.ASCII.GetBytes(note.note));
                }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_PERIPHNOTES2)
            {
                var lst = new List<PeriphNoteType2>();
                if (inPayload.Length >= 4)
                {
                    // Records of a 4-byte pid and a note are read from offset 0, with no status
                    // prefix, while at least 36 bytes remain. A payload of 4 to 35 bytes therefore
                    // yields no records and empties the notes.
                    int payloadidx = 0; int itemsize = 36;
                    while (payloadidx <= inPayload.Length - itemsize)
                    {
                        var p = new PeriphNoteType2();
                        p.pid = BitConverter.ToUInt32(inPayload, payloadidx); payloadidx += 4;
                        p.note = Encoding.ASCII.GetChars(inPayload, payloadidx, MonitorDefines.PERIPH_NOTE_LEN); payloadidx += MonitorDefines.PERIPH_NOTE_LEN;
                        // A pid's first record gets channel -1. If the next record repeats the
                        // pid, the previous record becomes 1 and this one 2, and further repeats
                        // keep counting. Pids 9, 9, 9, 4 give channels 1, 2, 3, -1.
                        p.chan = -1;
                        if (lst.Count > 0)
                        {
                            var prev = lst[lst.Count - 1];
                            if (prev.pid == p.pid)
                            {
                                if (prev.chan == -1) { prev.chan = 1; lst[lst.Count - 1] = prev; p.chan = 2; }
                                else { p.chan = prev.chan + 1; }
                            }
                        }
                        lst.Add(p);
                    }
                    // The whole list is replaced only when the payload has at least 4 bytes;
                    // otherwise the notes stay as they are and the reply is still 0.
                    PeriphNotes2 = lst.ToArray();
                    if (SettingsHandler.Settings.PersistentConfigs) SavePeriphNotes();
                }
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_PERIPHCONFIG2)
            {
                List<byte> m = new List<byte>();
                int status = 0;
                m.AddRange(BitConverter.GetBytes(status));
                for (int x = 0; x < _PeriphConfig.Length; x++)
                {
                    // Unlike CMD_GET_PERIPHCONFIG, empty slots with pid 0 are left out.
                    if (_PeriphConfig[x].pid > 0)
                    {
                        m.AddRange(BitConverter.GetBytes(_PeriphConfig[x].pid));
                        m.AddRange(BitConverter.GetBytes(_PeriphConfig[x].ptype));
                    }
                }
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_PERIPHCONFIG2)
            {
                if (inPayload.Length >= 8)
                {
                    // A fresh array clears every slot. Pairs are then read from offset 4 until the
                    // array is full or fewer than 8 bytes remain, and leftover slots stay at pid
                    // 0, type 0.
                    _PeriphConfig = new PeriphConfigStruct[MonitorDefines.GEN2_MAX_PERIPHS];
                    for (int x = 4, y = 0; y < _PeriphConfig.Length && x <= inPayload.Length - 8; y++)
                    {
                        _PeriphConfig[y].pid = BitConverter.ToUInt32(inPayload, x); x += 4;
                        _PeriphConfig[y].ptype = BitConverter.ToUInt32(inPayload, x); x += 4;

                        // A pair sent with type 0 gets type pid + 1 when that value is defined,
                        // the same mapping DefaultThePeriphConfig uses: pid 3 becomes type 4. The
                        // exception is when pid + 1 is the DX voltage type, which keeps type 0.
                        if (_PeriphConfig[y].ptype == 0 && Enum.IsDefined(typeof(PeriphType), (int)_PeriphConfig[y].pid + 1))
                        {
                            if (_PeriphConfig[y].pid + 1 != (uint)PeriphType.PTYPE_DXVOLTS) _PeriphConfig[y].ptype = _PeriphConfig[y].pid + 1;
                        }
                    }
                    if (SettingsHandler.Settings.PersistentConfigs) SavePeriphConfig();
                }
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_DCVX_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DXVOLTS, false);
            }
            else if (inCMD == MsgCmds.CMD_GET_DCW_CACHE)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DCWATTS, false);
            }
            else if (inCMD == MsgCmds.CMD_GET_DCV_CACHE2)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                Message = this.GetPeriphValue(pid, PeriphType.PTYPE_DCVOLTS, true);
            }
            else if (inCMD == MsgCmds.CMD_GET_PER_IPADDR)
            {
                uint pid = inPayload.Length >= 4 ? BitConverter.ToUInt32(inPayload, 0) : 0;
                int retval = -1;
                uint retval2 = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(retval)); lst.AddRange(BitConverter.GetBytes(retval2));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_DCWSNAPSHOT)
            {
                // Reply: -1, 0, then 768 pairs of the constant rate and scale floats, 8 + 768 × 8
                // = 6152 bytes.
                int retval = -1;
                float rate = 100.0f; float scal = 1.50f;
                Byte[] baRate = BitConverter.GetBytes(rate); Byte[] baScal = BitConverter.GetBytes(scal);
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(retval)); lst.AddRange(BitConverter.GetBytes(0));
                for (int x = 0; x < 768; x++) { lst.AddRange(baRate); lst.AddRange(baScal); }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_DSP_COMM_TEST)
            {
                Message = inPayload;
            }
            else if (inCMD == MsgCmds.CMD_GET_DSP_REVS)
            {
                var lst = new List<byte>();
                // Four 17-byte names without dates, unlike CMD_GET_REVS.
                lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("DSP", 17));
                lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("FPGAA", 17));
                lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("FPGAD", 17));
                lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("PAL", 17));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_WRITE_FPGA_PROG)
            {
                uint sitenum = BitConverter.ToUInt32(inPayload, 0), chan = BitConverter.ToUInt32(inPayload, 4);
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_WRITE_DSP_PROG)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_LOG_DATA)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_WRITE_DSP_PROG_NEW)
            {
                uint chan = BitConverter.ToUInt32(inPayload, 0);
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_ERASE_DSP_PROG)
            {
                uint chan = BitConverter.ToUInt32(inPayload, 0);
                // Returns the next sector to erase: chan + 1 while chan is below DSP_SECTORS, so
                // the last sector answers DSP_SECTORS, and 0 for any chan at or beyond
                // DSP_SECTORS.
                int nextchan = chan < MonitorDefines.DSP_SECTORS ? (int)chan + 1 : 0;
                Message = BitConverter.GetBytes(nextchan);
            }
            else if (inCMD == MsgCmds.CMD_PC_BOOT_COMPLETE)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_SET_SAMPLE_STATE)
            {
                // Any 2-byte value is cast to the enum without checking that it is defined.
                _SampleState = (MonitorSampleState)BitConverter.ToUInt16(inPayload, 0);
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_SAMPLE_STATE)
            {
                Message = BitConverter.GetBytes((ushort)_SampleState);
            }
            else if (inCMD == MsgCmds.CMD_ADD_SYSLOG)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_READ_ADS)
            {
                // Reply: a 2-byte 0, NUM_LF_CHANNELS copies of FLEX_NORMAL_OFFSET, and an 8-byte
                // 0, 2 + 2n + 8 bytes in all.
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes((ushort)0));
                for (int x = 0; x < MonitorDefines.NUM_LF_CHANNELS; x++)
                {
                    lst.AddRange(BitConverter.GetBytes((ushort)MonitorDefines.FLEX_NORMAL_OFFSET));//64k in range, center value at 32k
                }
                lst.AddRange(BitConverter.GetBytes((ulong)0));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_READ_CAL)
            {
                Message = Helpers.Helpers.GetBytesFromStructure(_AnalogConfig);
            }
            else if (inCMD == MsgCmds.CMD_WRITE_CAL)
            {
                // Calibration is replaced only if the payload covers the marshalled size, but it
                // is saved whenever persistence is on. The reply is a 2-byte 0 either way.
                int ctsize = Marshal.SizeOf(_AnalogConfig);
                if (inPayload.Length >= ctsize)
                {
                    _AnalogConfig = Helpers.Helpers.GetStructureFromBytes<HFLFChanCalType>(inPayload, 0);
                }
                if (SettingsHandler.Settings.PersistentConfigs) SaveAnalogConfig();
                Message = BitConverter.GetBytes((short)0);
            }
            else if (inCMD == MsgCmds.CMD_READ_CONFIG)
            {
                Message = _SysConfig.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_WRITE_CONFIG)
            {
                // An invalid config is rejected with -1 and the current one kept; the save still
                // runs and rewrites the kept config.
                SysConfigType sct = new SysConfigType(inPayload);
                if (sct.IsValid) _SysConfig = sct;
                if (SettingsHandler.Settings.PersistentConfigs) SaveSysConfig();
                Message = BitConverter.GetBytes(sct.IsValid ? 0 : -1);
            }
            else if (inCMD == MsgCmds.CMD_READ_SYSLOG)
            {
                int result = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(result));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_RESET_SYSLOG)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_LOGS_PFULL)
            {
                float acOffset = 0, acPH1 = 0, acPH2 = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(acOffset));
                lst.AddRange(BitConverter.GetBytes(acPH1));
                lst.AddRange(BitConverter.GetBytes(acPH2));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_READ_SYSFLOG)
            {
                int result = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(result));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_RESET_SYSFLOG)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GAINTEST)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_GAINTEST)
            {
                // Reply: GAINTEST_SIZE as the end index, then one 0.0 float per remaining entry
                // from the offset on; an offset at or past the end is answered with just 0. With a
                // size of 100 and an offset of 40, it sends 100 and 60 floats, 244 bytes.
                int offset = BitConverter.ToInt32(inPayload, 0);
                List<byte> lst = new List<byte>();
                if (offset >= MonitorDefines.GAINTEST_SIZE)
                {
                    lst.AddRange(BitConverter.GetBytes(0));
                }
                else
                {
                    int remaining = MonitorDefines.GAINTEST_SIZE - offset;
                    lst.AddRange(BitConverter.GetBytes(offset + remaining));
                    for (int x = 0; x < remaining; x++) { lst.AddRange(BitConverter.GetBytes(0f)); }
                }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_READ_CAL_ADS)
            {
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes((ushort)0));//this is the start of chunk
                for (int x = 0; x < MonitorDefines.NUM_LF_CHANNELS; x++)
                {
                    lst.AddRange(BitConverter.GetBytes((ushort)MonitorDefines.FLEX_NORMAL_OFFSET));//64k in range, center value at 32k
                }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_RESET_EVENTID)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_GET_MONSYSLOG)
            {
                int flags = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(flags));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_RESET_MONSYSLOG)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_DISP_VALS)
            {
                // stat is -1 while Halted and 0 otherwise; the last computed values are sent
                // either way.
                DispVals.stat = this._SampleState == MonitorSampleState.Halted ? -1 : 0;
                Message = DispVals.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_DO_LINE_IMPED)
            {
                int status = 0;
                Message = BitConverter.GetBytes(status);
            }
            else if (inCMD == MsgCmds.CMD_GET_LINE_IMPED)
            {
                int return_code = 0;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(return_code));
                // Return code 0, followed by NUM_IMPED_CHANNELS default-constructed impedance
                // records.
                for (int x = 0; x < MonitorDefines.NUM_IMPED_CHANNELS; x++)
                    lst.AddRange(Helpers.Helpers.GetBytesFromStructure(new LineImpedValsType()));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_READ_ALARMCFG)
            {
                // The reply puts a 4-byte 0 before the config, while CMD_WRITE_ALARMCFG parses its
                // whole payload as the config.
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(0));
                lst.AddRange(_AlarmConfig.ToBytes());
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_WRITE_ALARMCFG)
            {
                var New = new AlarmConfigType(inPayload);
                // Same pattern as CMD_WRITE_CONFIG: invalid input keeps the current alarms and is
                // answered with -1, but the save still runs.
                if (New.IsValid) _AlarmConfig = New;
                if (SettingsHandler.Settings.PersistentConfigs) SaveAlarmConfig();
                Message = BitConverter.GetBytes(New.IsValid ? 0 : -1);
            }
            else if (inCMD == MsgCmds.CMD_GET_SYSTYPE)
            {// 0 = "Disabled", 1 = "Silent", 2 = "Active"
                Message = BitConverter.GetBytes((uint)1);
            }
            else if (inCMD == MsgCmds.CMD_USB_DOWNLOAD)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_SYNC)
            {
                Message = new byte[0];
            }
            else if (inCMD == MsgCmds.CMD_TAKE_SNAPSHOT)
            {
                List<byte> m = new List<byte>();
                // The initial 37 is overwritten below by the event ID at the current index, which
                // is 0 when no snapshots are loaded.
                uint status = 0; uint snapnum = 37; uint snaptime = 0;
                if (inPayload.Length >= 4)
                {
                    // A payload of 4 or more bytes is read as the mode and sets snaptime from the
                    // clock. A FromTimer request first moves to the next snapshot, so the reported
                    // event ID belongs to the new index. A shorter payload leaves snaptime at 0.
                    var mode = (SnapshotMode)BitConverter.ToInt32(inPayload, 0);
                    if (mode == SnapshotMode.FromTimer)
                    {
                        ItterateSnapDataIndex();
                    }
                    uint[] retsecs = Helpers.Helpers.ConvertFromNET(System.DateTime.Now);
                    snaptime = retsecs[0];
                }
                snapnum = this.GetEventIDFromSnapIndex(SnapDataIndex); //get id
                m.AddRange(BitConverter.GetBytes(status));
                m.AddRange(BitConverter.GetBytes(snapnum));
                m.AddRange(BitConverter.GetBytes(snaptime));
                Message = m.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_POWER_DISP_VALS)
            {
                PowerDispVals.stat = this._SampleState == MonitorSampleState.Halted ? -1 : 0;
                Message = PowerDispVals.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_RESET_MINMAX)
            {
                // Answers 1 after resetting, where most stubs here answer 0.
                ResetMinMaxVals();
                Message = BitConverter.GetBytes(1);
            }
            else if (inCMD == MsgCmds.CMD_GET_INVERTCURR)
            {
                List<byte> lst = new List<byte>();
                // One 4-byte float per entry. A value of -1.0 shifts the generated current phase
                // angles by 180 degrees.
                for (int x = 0; x < _SysConfig.invertcurr.Length; x++)
                {
                    lst.AddRange(BitConverter.GetBytes(_SysConfig.invertcurr[x]));
                }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_INVERTCURR)
            {
                int ctsz = _SysConfig.invertcurr.Length;
                // Entries change only when the payload covers all of them, but persistence saves
                // either way.
                if (inPayload.Length >= (ctsz * 4))
                {
                    for (int x = 0; x < _SysConfig.invertcurr.Length; x++)
                    {
                        _SysConfig.invertcurr[x] = BitConverter.ToSingle(inPayload, x * 4);
                    }
                }
                if (SettingsHandler.Settings.PersistentConfigs) { SaveSysConfig(); }
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_SET_RAWDATA_MODE)
            {
                int retval = 0;
                Message = BitConverter.GetBytes(retval);
            }
            else if (inCMD == MsgCmds.CMD_SET_UPDATE_MODE)
            {
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_SET_ZBRICKCAL)
            {
                float value = BitConverter.ToSingle(inPayload, 0);
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_ZBRICKCAL)
            {
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(0));
                for (int x = 0; x < 6; x++) { lst.AddRange(BitConverter.GetBytes(0f)); }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_GET_POWER_DISP_VALS2)
            {
                PowerDispVals2.stat = this._SampleState == MonitorSampleState.Halted ? -1 : 0;
                Message = PowerDispVals2.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_GET_PHASE_ROT)
            {
                FundDispVals.stat = this._SampleState == MonitorSampleState.Halted ? -1 : 0;
                Message = FundDispVals.ToBytes();
            }
            else if (inCMD == MsgCmds.CMD_READ_HFVALS)
            {
                // Reply: 1, then HF_BUFF_SIZE copies of FLEX_NORMAL_HF_OFFSET, the same data for
                // every group index.
                int grpidx = BitConverter.ToInt32(inPayload, 0);
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(1));
                for (int x = 0; x < MonitorDefines.HF_BUFF_SIZE; x++)
                    lst.AddRange(BitConverter.GetBytes((ushort)MonitorDefines.FLEX_NORMAL_HF_OFFSET));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_HF_TRIG)
            {
                ushort firmwareversion = BitConverter.ToUInt16(inPayload, 0);
                ushort blockssize = BitConverter.ToUInt16(inPayload, 2);
                ushort paramsize = BitConverter.ToUInt16(inPayload, 4);
                Message = BitConverter.GetBytes(1);
            }
            else if (inCMD == MsgCmds.CMD_HFRESET)
            {
                int data = BitConverter.ToInt32(inPayload, 0);
                Message = BitConverter.GetBytes(0);
            }
            else if (inCMD == MsgCmds.CMD_GET_SWELL_STATE)
            {
                // Sends the seconds since the last capture start, or since the emulator was built
                // if no capture has started, whether or not a capture is running.
                var elapsed = DateTime.Now - LastWaveFormCaptureTime;
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(WaveFormCaptureState ? 1 : 0));
                lst.AddRange(BitConverter.GetBytes((int)elapsed.TotalSeconds));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_SET_SWELL_STATE)
            {
                // Needs 8 bytes: a capture flag and a cycle count. Only while Logging does a 1
                // start a capture and any other value stop it; outside Logging nothing changes and
                // the status is -1.
                int capture = BitConverter.ToInt32(inPayload, 0);
                uint cycles = BitConverter.ToUInt32(inPayload, 4);
                int status = -1;
                uint reserved = 0;
                uint[] nowsecs = Helpers.Helpers.ConvertFromNET(DateTime.Now);
                if (SampleState == MonitorSampleState.Logging)
                {
                    WaveFormCaptureState = capture == 1;
                    if (capture == 1)
                    {
                        LastWaveFormCaptureTime = DateTime.Now;
                        // The duration is the given number of cycles at Master_ACFreq, rounded up:
                        // 30 cycles at 60 give about 500 ms, and float rounding can raise the
                        // ceiling by one millisecond.
                        MilliSecondsToRunTheWaveFormCapture = (uint)Math.Ceiling((double)(1f / Master_ACFreq * 1000f * (float)cycles));
                    }
                    status = 0;
                }
                List<byte> lst = new List<byte>();
                lst.AddRange(BitConverter.GetBytes(status));
                lst.AddRange(BitConverter.GetBytes(reserved));
                // The clock value is taken when the command is handled.
                lst.AddRange(BitConverter.GetBytes(nowsecs[0]));
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_FLUSH_CACHE)
            {
                int status = 0;
                Message = BitConverter.GetBytes(status);
            }
            else if (inCMD == MsgCmds.CMD_DEBUG_GET)
            {
                float[] outputs = new float[10];
                List<byte> lst = new List<byte>();
                for (int x = 0; x < outputs.Length; x++) { lst.AddRange(BitConverter.GetBytes(outputs[x])); }
                Message = lst.ToArray();
            }
            else if (inCMD == MsgCmds.CMD_DEBUG_SET)
            {
                float[] outputs = new float[10];
                // Needs 40 bytes for the ten floats, or BitConverter throws.
                for (int x = 0; x < outputs.Length; x++) { outputs[x] = BitConverter.ToSingle(inPayload, x * 4); }
                Message = new byte[0];
            }
            else
            {
                // An unknown command becomes INVALID_CMD, so its reply carries id 0 and an empty
                // body.
                inCMD = MsgCmds.INVALID_CMD;
            }

            // The reply id is the command plus 1, so command 40 is answered with 41. The length is
            // cast to ushort, so a body over 65535 bytes would have its length field wrap.
            ushort retid = inCMD == MsgCmds.INVALID_CMD ? (ushort)0 : (ushort)((ushort)inCMD + 1);
            ushort retlen = (ushort)Message.Length;
            ReturnMessage.AddRange(BitConverter.GetBytes(retid));
            ReturnMessage.AddRange(BitConverter.GetBytes(retlen));
            ReturnMessage.AddRange(Message);
            return ReturnMessage.ToArray();
        }
        #endregion
        /// <summary>
        /// Random mode: draws values around fixed levels, tracks min/max, builds the power and
        /// fundamental structs from the same draws, and copies the version 2 power arrays into the
        /// version 1 struct. Power ranges are written in thousands and THD in percent, and both are
        /// scaled near the end.
        /// </summary>
        private void SetDispValsToRandom()
        {
            var r = new Random();
            float vvmult = 1, vcmult = 1;
            if (SysConfig.ver >= 29)
            {
                if (SysConfig.enablemv > 0)
                {
                    if (SysConfig.mvvmult > 0) { vvmult = SysConfig.mvvmult; }
                    if (SysConfig.mvvmult > 0) { vcmult = SysConfig.mvcmult; }
                }
            }
            // On every fifth call, counting from the first, temperature and humidity move within
            // ±0.2 and ±0.4 of the configured ambient values.
            if (DispValRandomizeCount == 0 || DispValRandomizeCount % 5 == 0)
            {
                var aTemp = SettingsHandler.Settings.AmbientTemperature; var aHumd = SettingsHandler.Settings.AmbientHumidity;
                DispVals.temp = Helpers.Helpers.RandomVal(r, aTemp - .2, aTemp + .2);
                DispVals.hum = Helpers.Helpers.RandomVal(r, aHumd - .4, aHumd + .4);
            }
            // Voltages are scaled by the medium-voltage factor except the user input channel at
            // index 9; currents likewise, except index 4.
            DispVals.volts[0] = vvmult * Helpers.Helpers.RandomVal(r, 207, 209);           //V1
            DispVals.volts[1] = vvmult * Helpers.Helpers.RandomVal(r, 207, 209);           //V1.2
            DispVals.volts[2] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V2
            DispVals.volts[3] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V2.2
            DispVals.volts[4] = vvmult * Helpers.Helpers.RandomVal(r, 207, 209);           //V3
            DispVals.volts[5] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V3.2
            DispVals.volts[6] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V2.3
            DispVals.volts[7] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V4
            DispVals.volts[8] = vvmult * Helpers.Helpers.RandomVal(r, 119, 121);           //V4.2
            DispVals.volts[9] = Helpers.Helpers.RandomVal(r, 0, 1);//userin

            DispVals.curr[0] = vcmult * Helpers.Helpers.RandomVal(r, 2, 9);                //I1
            DispVals.curr[1] = vcmult * Helpers.Helpers.RandomVal(r, 11, 27);              //I2
            DispVals.curr[2] = vcmult * Helpers.Helpers.RandomVal(r, 6, 16);               //I3
            DispVals.curr[3] = vcmult * Helpers.Helpers.RandomVal(r, 0, 0.5);              //IN
            DispVals.curr[4] = Helpers.Helpers.RandomVal(r, 0, 0.2);//userin
            // Each phase angle is a small draw around 0, shifted by -180 when that phase's
            // invertcurr is -1.0: a draw of 0.3 becomes -179.7.
            DispVals.phaseangle[0] = Helpers.Helpers.RandomVal(r, -0.5, 0.5) - (_SysConfig.invertcurr[0] == -1.0f ? 180 : 0);//PA_ph1 //hack for actual monitor
            DispVals.phaseangle[1] = Helpers.Helpers.RandomVal(r, -0.5, 0.5) - (_SysConfig.invertcurr[1] == -1.0f ? 180 : 0);//PA_ph2 //hack for actual monitor
            DispVals.phaseangle[2] = Helpers.Helpers.RandomVal(r, -0.5, 0.5) - (_SysConfig.invertcurr[2] == -1.0f ? 180 : 0);//PA_ph3 //hack for actual monitor
            DispVals.phaseangle[3] = Helpers.Helpers.RandomVal(r, -0.5, 0.5) - (_SysConfig.invertcurr[3] == -1.0f ? 180 : 0);//PA_phn //hack for actual monitor
            DispVals.voltsangle[0] = Helpers.Helpers.RandomVal(r, 239.5, 240.5);                 //va1
            DispVals.voltsangle[1] = Helpers.Helpers.RandomVal(r, 119.5, 120.5);                 //va2
            DispVals.masteracfreq = (float)60;                                                          //masteracfreq
            for (int x = 0; x < DispVals.acfreqchans.Length; x++) { DispVals.acfreqchans[x] = Helpers.Helpers.RandomVal(r, 59.99f, 60.01f); }

            // Min/max tracking relies on ResetMinMaxVals having seeded the extremes, so the first
            // call after a reset sets both to the current value.
            for (int x = 0; x < DispVals.minvolts.Length; x++) { if (DispVals.volts[x] < DispVals.minvolts[x]) DispVals.minvolts[x] = DispVals.volts[x]; }
            for (int x = 0; x < DispVals.maxvolts.Length; x++) { if (DispVals.volts[x] > DispVals.maxvolts[x]) DispVals.maxvolts[x] = DispVals.volts[x]; }
            for (int x = 0; x < DispVals.mincurr.Length; x++) { if (DispVals.curr[x] < DispVals.mincurr[x]) DispVals.mincurr[x] = DispVals.curr[x]; }
            for (int x = 0; x < DispVals.maxcurr.Length; x++) { if (DispVals.curr[x] > DispVals.maxcurr[x]) DispVals.maxcurr[x] = DispVals.curr[x]; }
            for (int x = 0; x < DispVals.minacfreq.Length; x++) { if (DispVals.acfreqchans[x] < DispVals.minacfreq[x]) DispVals.minacfreq[x] = DispVals.acfreqchans[x]; }
            for (int x = 0; x < DispVals.maxacfreq.Length; x++) { if (DispVals.acfreqchans[x] > DispVals.maxacfreq[x]) DispVals.maxacfreq[x] = DispVals.acfreqchans[x]; }
            DispValRandomizeCount++;
            // Indices 3 and above reuse the first three phase angles. fundpf is the cosine of the
            // angle in degrees, with indices from 4 wrapping back by 4: 0.3 degrees gives about
            // 0.99999 and -179.7 about -0.99999.
            for (int x = 0; x < PowerDispVals2.phaseangle.Length; x++) { PowerDispVals2.phaseangle[x] = DispVals.phaseangle[x > 2 ? x - 3 : x]; }
            for (int x = 0; x < PowerDispVals2.fundpf.Length; x++) { PowerDispVals2.fundpf[x] = (float)Math.Cos(Math.PI * PowerDispVals2.phaseangle[x > 3 ? x - 4 : x] / 180); }
            for (int x = 0; x < PowerDispVals2.fundrealpower.Length; x++) { PowerDispVals2.fundrealpower[x] = (float)0; }
            for (int x = 0; x < PowerDispVals2.fundapppower.Length; x++) { PowerDispVals2.fundapppower[x] = (float)0; }
            PowerDispVals2.realpower[0] = Helpers.Helpers.RandomVal(r, .243f, .906f);
            PowerDispVals2.realpower[1] = Helpers.Helpers.RandomVal(r, 1.28f, 3.11f);
            PowerDispVals2.realpower[2] = Helpers.Helpers.RandomVal(r, .606f, 1.81f);
            PowerDispVals.realpower[3] = Helpers.Helpers.RandomVal(r, 0, 0);
            PowerDispVals2.realpower[4] = Helpers.Helpers.RandomVal(r, .243f, .906f);
            PowerDispVals2.realpower[5] = Helpers.Helpers.RandomVal(r, 1.28f, 3.11f);
            PowerDispVals2.realpower[6] = Helpers.Helpers.RandomVal(r, .606f, 1.81f);
            PowerDispVals2.apppower[0] = Helpers.Helpers.RandomVal(r, .284f, 1.12f);
            PowerDispVals2.apppower[1] = Helpers.Helpers.RandomVal(r, 1.36f, 3.21f);
            PowerDispVals2.apppower[2] = Helpers.Helpers.RandomVal(r, .701f, 1.97f);
            PowerDispVals.apppower[3] = Helpers.Helpers.RandomVal(r, 0, 0);
            PowerDispVals2.apppower[4] = Helpers.Helpers.RandomVal(r, .284f, 1.12f);
            PowerDispVals2.apppower[5] = Helpers.Helpers.RandomVal(r, 1.36f, 3.21f);
            PowerDispVals2.apppower[6] = Helpers.Helpers.RandomVal(r, .701f, 1.97f);
            // The power factor is taken before the ×1000 scaling below, which leaves the ratio
            // unchanged: 0.5 over 0.8 gives 0.625.
            for (int x = 0; x < PowerDispVals2.pf.Length; x++) { PowerDispVals2.pf[x] = PowerDispVals2.realpower[x] / PowerDispVals2.apppower[x]; }
            PowerDispVals2.reacpower[0] = Helpers.Helpers.RandomVal(r, .146f, .654f);
            PowerDispVals2.reacpower[1] = Helpers.Helpers.RandomVal(r, -.8f, -.466f);
            PowerDispVals2.reacpower[2] = Helpers.Helpers.RandomVal(r, -.352f, .78f);
            PowerDispVals2.reacpower[3] = Helpers.Helpers.RandomVal(r, -.352f, .78f);
            PowerDispVals2.reacpower[4] = Helpers.Helpers.RandomVal(r, .146f, .654f);
            PowerDispVals2.reacpower[5] = Helpers.Helpers.RandomVal(r, -.8f, -.466f);
            PowerDispVals2.reacpower[6] = Helpers.Helpers.RandomVal(r, -.352f, .78f);
            PowerDispVals2.thd[0] = Helpers.Helpers.RandomVal(r, 1.56f, 1.59f);
            PowerDispVals2.thd[1] = Helpers.Helpers.RandomVal(r, 1.72f, 1.76f);
            PowerDispVals2.thd[2] = Helpers.Helpers.RandomVal(r, 1.55f, 1.65f);
            PowerDispVals2.thd[3] = Helpers.Helpers.RandomVal(r, 0, 0);
            PowerDispVals2.thd[4] = Helpers.Helpers.RandomVal(r, 0, 0);
            PowerDispVals2.thd[5] = Helpers.Helpers.RandomVal(r, 0, 0);
            PowerDispVals2.thd[6] = Helpers.Helpers.RandomVal(r, 13.4f, 50.9f);
            PowerDispVals2.thd[7] = Helpers.Helpers.RandomVal(r, 15.1f, 31);
            PowerDispVals2.thd[8] = Helpers.Helpers.RandomVal(r, 18.7f, 51.7f);

            // Scaling after the draws turns a 0.243 to 0.906 range into 243 to 906, and a THD of
            // 1.56 into 0.0156.
            for (int x = 0; x < PowerDispVals2.realpower.Length; x++) { PowerDispVals2.realpower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.apppower.Length; x++) { PowerDispVals2.apppower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.reacpower.Length; x++) { PowerDispVals2.reacpower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.thd.Length; x++) { PowerDispVals2.thd[x] /= 100; }

            // maxthd keeps the largest scaled THD since the last reset.
            for (int x = 0; x < PowerDispVals2.maxthd.Length; x++) { if (PowerDispVals2.thd[x] > PowerDispVals2.maxthd[x]) PowerDispVals2.maxthd[x] = PowerDispVals2.thd[x]; }


            // For the fundamental angles, the voltages take 0 and the two voltage angles. The
            // current angles are those voltage angles offset by 10 times and by -5 times the phase
            // angle.
            FundDispVals.angle[0] = 0;
            FundDispVals.angle[1] = DispVals.voltsangle[0];
            FundDispVals.angle[2] = DispVals.voltsangle[1];
            FundDispVals.angle[3] = FundDispVals.angle[0] + (10 * DispVals.phaseangle[0]);
            FundDispVals.angle[4] = FundDispVals.angle[1] + (10 * DispVals.phaseangle[1]);
            FundDispVals.angle[5] = FundDispVals.angle[2] + (10 * DispVals.phaseangle[2]);
            FundDispVals.angle[6] = FundDispVals.angle[0] - (5 * DispVals.phaseangle[0]);
            FundDispVals.angle[7] = FundDispVals.angle[1] - (5 * DispVals.phaseangle[1]);
            FundDispVals.angle[8] = FundDispVals.angle[2] - (5 * DispVals.phaseangle[2]);

            // Magnitudes take voltages 3, 6 and 8, then voltages 0, 4 and 1, then currents 0 to 2.
            FundDispVals.mag[0] = DispVals.volts[3];
            FundDispVals.mag[1] = DispVals.volts[6];
            FundDispVals.mag[2] = DispVals.volts[8];
            FundDispVals.mag[3] = DispVals.volts[0];
            FundDispVals.mag[4] = DispVals.volts[4];
            FundDispVals.mag[5] = DispVals.volts[1];
            FundDispVals.mag[6] = DispVals.curr[0];
            FundDispVals.mag[7] = DispVals.curr[1];
            FundDispVals.mag[8] = DispVals.curr[2];

            // Copies each version 2 array into the version 1 array over the version 1 length, so
            // each version 2 array must be at least as long as its version 1 counterpart.
            for (int x = 0; x < PowerDisplayValues.realpower.Length; x++) { PowerDisplayValues.realpower[x] = PowerDisplayValues2.realpower[x]; }
            for (int x = 0; x < PowerDisplayValues.fundrealpower.Length; x++) { PowerDisplayValues.fundrealpower[x] = PowerDisplayValues2.fundrealpower[x]; }
            for (int x = 0; x < PowerDisplayValues.apppower.Length; x++) { PowerDisplayValues.apppower[x] = PowerDisplayValues2.apppower[x]; }
            for (int x = 0; x < PowerDisplayValues.fundapppower.Length; x++) { PowerDisplayValues.fundapppower[x] = PowerDisplayValues2.fundapppower[x]; }
            for (int x = 0; x < PowerDisplayValues.reacpower.Length; x++) { PowerDisplayValues.reacpower[x] = PowerDisplayValues2.reacpower[x]; }
            for (int x = 0; x < PowerDisplayValues.phaseangle.Length; x++) { PowerDisplayValues.phaseangle[x] = PowerDisplayValues2.phaseangle[x]; }
            for (int x = 0; x < PowerDisplayValues.pf.Length; x++) { PowerDisplayValues.pf[x] = PowerDisplayValues2.pf[x]; }
            for (int x = 0; x < PowerDisplayValues.fundpf.Length; x++) { PowerDisplayValues.fundpf[x] = PowerDisplayValues2.fundpf[x]; }
            for (int x = 0; x < PowerDisplayValues.thd.Length; x++) { PowerDisplayValues.thd[x] = PowerDisplayValues2.thd[x]; }
            for (int x = 0; x < PowerDisplayValues.maxthd.Length; x++) { PowerDisplayValues.maxthd[x] = PowerDisplayValues2.maxthd[x]; }
        }
        /// <summary>
        /// Fixed mode: fills every array with new literal arrays, a distinct run of numbers per
        /// field, such as volts 90 to 99 and maximum volts 40 to 49. The arrays are recreated on
        /// every call, so the ×1000 and ÷100 scaling below never compounds.
        /// </summary>
        private void SetDispValsToFixed()
        {
            var r = new Random();
            DispVals.masteracfreq = (float)60;                                                          //masteracfreq
            if (DispValRandomizeCount == 0 || DispValRandomizeCount % 5 == 0)
            {
                var aTemp = SettingsHandler.Settings.AmbientTemperature; var aHumd = SettingsHandler.Settings.AmbientHumidity;
                DispVals.temp = Helpers.Helpers.RandomVal(r, aTemp - .2, aTemp + .2);
                DispVals.hum = Helpers.Helpers.RandomVal(r, aHumd - .4, aHumd + .4);
            }
            // These literals set the array lengths, replacing whatever lengths the structs had
            // before.
            DispVals.acfreqchans = new float[] { 54, 55, 56 };
            DispVals.maxacfreq = new float[] { 57, 58, 59 };
            DispVals.minacfreq = new float[] { 50, 51, 52 };
            DispVals.volts = new float[] { 90, 91, 92, 93, 94, 95, 96, 97, 98, 99 };
            DispVals.maxvolts = new float[] { 40, 41, 42, 43, 44, 45, 46, 47, 48, 49 };
            DispVals.minvolts = new float[] { 70, 71, 72, 73, 74, 75, 76, 77, 78, 79 };
            DispVals.curr = new float[] { 10, 11, 12, 13, 14 };
            DispVals.maxcurr = new float[] { 30, 31, 32, 33, 34 };
            DispVals.mincurr = new float[] { 60, 61, 62, 63, 64 };
            DispVals.voltsangle = new float[] { 100, 101 };
            DispVals.phaseangle = new float[] { 80, 81, 82, 83 };
            PowerDispVals.apppower = new float[] { 0, 1, 2, 3 };
            PowerDispVals.fundapppower = new float[] { 10, 11, 12, 13 };
            PowerDispVals.fundpf = new float[] { 20, 21, 22, 23 };
            PowerDispVals.fundrealpower = new float[] { 30, 31, 32, 33 };
            PowerDispVals.maxthd = new float[] { 90, 91, 92, 93, 94, 95, 96 };
            PowerDispVals.pf = new float[] { 50, 51, 52, 53 };
            PowerDispVals.phaseangle = new float[] { 60, 61, 62, 63 };
            PowerDispVals.reacpower = new float[] { 70, 71, 72, 73 };
            PowerDispVals.realpower = new float[] { 80, 81, 82, 83 };
            PowerDispVals.thd = new float[] { 40, 41, 42, 43, 44, 45, 46 };

            for (int x = 0; x < PowerDispVals.realpower.Length; x++) { PowerDispVals.realpower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals.apppower.Length; x++) { PowerDispVals.apppower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals.reacpower.Length; x++) { PowerDispVals.reacpower[x] *= 1000; }
            // A THD of 40 becomes 0.4, below the maxthd literals, so the max check leaves maxthd
            // as written.
            for (int x = 0; x < PowerDispVals.thd.Length; x++) { PowerDispVals.thd[x] /= 100; }

            for (int x = 0; x < PowerDispVals.maxthd.Length; x++) { if (PowerDispVals.thd[x] > PowerDispVals.maxthd[x]) PowerDispVals.maxthd[x] = PowerDispVals.thd[x]; }

            // The version 2 struct gets its own literals and, unlike in the other modes, is not
            // copied into the version 1 struct.
            PowerDispVals2.apppower = new float[] { 200, 201, 202, 203, 204, 205, 206 };
            PowerDispVals2.fundapppower = new float[] { 210, 211, 212, 213, 214, 215, 216 };
            PowerDispVals2.fundpf = new float[] { 220, 221, 222, 223, 224, 225, 226 };
            PowerDispVals2.fundrealpower = new float[] { 230, 231, 232, 233, 234, 235, 236 };
            PowerDispVals2.maxthd = new float[] { 240, 241, 242, 243, 244, 245, 246, 247, 248 };
            PowerDispVals2.pf = new float[] { 250, 251, 252, 253, 254, 255, 256 };
            PowerDispVals2.phaseangle = new float[] { 260, 261, 262, 263, 264, 265 };
            PowerDispVals2.reacpower = new float[] { 270, 271, 272, 273, 274, 275, 276 };
            PowerDispVals2.realpower = new float[] { 280, 281, 282, 283, 284, 285, 286 };
            PowerDispVals2.thd = new float[] { 290, 291, 292, 293, 294, 295, 296, 297, 298 };

            for (int x = 0; x < PowerDispVals2.realpower.Length; x++) { PowerDispVals2.realpower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.apppower.Length; x++) { PowerDispVals2.apppower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.reacpower.Length; x++) { PowerDispVals2.reacpower[x] *= 1000; }
            for (int x = 0; x < PowerDispVals2.thd.Length; x++) { PowerDispVals2.thd[x] /= 100; }

            for (int x = 0; x < PowerDispVals2.maxthd.Length; x++) { if (PowerDispVals2.thd[x] > PowerDispVals2.maxthd[x]) PowerDispVals2.maxthd[x] = PowerDispVals2.thd[x]; }
            FundDispVals.mag = new float[] { 300, 301, 302, 303, 304, 305, 306, 307, 308 };
            FundDispVals.angle = new float[] { 310, 311, 312, 313, 314, 315, 316, 317, 318 };
        }
        /// <summary>
        /// Snapshot mode: derives every displayed value from one snapshot's channel data. Harmonic
        /// data per channel is computed first and feeds the fundamentals, angles, powers and THD.
        /// The version 2 power arrays are then copied into version 1, and the RMS values,
        /// frequencies and angles are assigned with min/max tracking. Always returns true.
        /// </summary>
        private bool SetDispValsToSnapshot(SnapData snap)
        {
            bool validated = true;
            var r = new Random();
            // Both factors stay 1 here; the caller has already applied medium-voltage scaling to
            // the snapshot.
            float ver29vvmult = 1, ver29vcmult = 1;
            // lst holds one HarmData per snapshot channel. It is computed at DispVals.masteracfreq
            // as the previous update left it, because masteracfreq is set from SysConfig only
            // further down.
            var lst = new System.Collections.Generic.List<HarmData>();
            //Compute the Harmonic data for the snapshot voltages and currents
            for (int x = 0; x < snap.Data.Count; x++) { lst.Add(PowerMath.ComputeHarmData(snap.Data, x, DispVals.masteracfreq)); }
            //Compute the Fund Magnitude Values and Fund Angle Values for the FundDispVals
            for (uint x = 0; x < 9/*9 FE BE Rotations*/; x++) { FundDispVals.mag[x] = PowerMath.ComputePhaseRotationMagnitude(lst, x) * (x < 6/*in Volts*/ ? ver29vvmult : ver29vcmult); FundDispVals.angle[x] = PowerMath.ComputePhaseRotationAngle(lst, x); }
            //Invert Angles
            for (int x = 0; x < 3; x++) { FundDispVals.angle[6 + x] = FundDispVals.angle[6 + x] - (_SysConfig.invertcurr[x] == -1.0f ? 180 : 0); }

            //Compute the Power Display Vals 2
            //Compute PowerDispValsTypePhaseAngle -- 6 of these
            for (uint x = 0; x < 6; x++) { PowerDispVals2.phaseangle[x] = PowerMath.ComputeDispValsPhaseAngle(lst, x); }
            //Do 7 ComputeApparentPower, ComputeRealPower, and ComputePowerFactor



            for (uint x = 0; x < 7; x++)
            {
                // Seven power entries map onto four channels: entries 4, 5 and 6 use channels 0, 1
                // and 2, so entry 5 reads channel 1. Real power comes from the raw snapshot, the
                // other values from the harmonic data, and the fundamental powers are 0.
                uint channel = x; if (x > 3) { channel -= 4; }
                var AppPower = PowerMath.ComputeApparentPower(lst, channel);
                var FundAppPower = 0.0f;
                var RealPower = PowerMath.ComputeRealPower(snap, channel);
                var FundRealPower = 0.0f;
                var PhaseAngle = this.PowerDispVals2.phaseangle[channel];
                var FundPowerFactor = (float)Math.Cos(Math.PI * PhaseAngle / 180);
                var PowerFactor = PowerMath.ComputePowerFactor(AppPower, RealPower, PhaseAngle);
                var ReactPower = PowerMath.ComputeReactivePower(AppPower, RealPower, PhaseAngle);
                PowerDispVals2.apppower[x] = AppPower; PowerDispVals2.fundapppower[x] = FundAppPower;
                PowerDispVals2.realpower[x] = RealPower; PowerDispVals2.fundrealpower[x] = FundRealPower;
                PowerDispVals2.fundpf[x] = FundPowerFactor; PowerDispVals2.pf[x] = PowerFactor;
                PowerDispVals2.reacpower[x] = ReactPower;
            }

            //Do 9 ComputePowerDispValsTHD
            for (uint x = 0; x < 9; x++)
            {
                // Nine THD values, each raising its maximum when it is larger.
                var thd = PowerMath.ComputePowerDispValsTHD(lst, x);
                this.PowerDispVals2.thd[x] = thd;
                if (thd > this.PowerDispVals2.maxthd[x]) { this.PowerDispVals2.maxthd[x] = thd; }
            }


            for (int x = 0; x < PowerDisplayValues.realpower.Length; x++) { PowerDisplayValues.realpower[x] = PowerDisplayValues2.realpower[x]; }
            for (int x = 0; x < PowerDisplayValues.fundrealpower.Length; x++) { PowerDisplayValues.fundrealpower[x] = PowerDisplayValues2.fundrealpower[x]; }
            for (int x = 0; x < PowerDisplayValues.apppower.Length; x++) { PowerDisplayValues.apppower[x] = PowerDisplayValues2.apppower[x]; }
            for (int x = 0; x < PowerDisplayValues.fundapppower.Length; x++) { PowerDisplayValues.fundapppower[x] = PowerDisplayValues2.fundapppower[x]; }
            for (int x = 0; x < PowerDisplayValues.reacpower.Length; x++) { PowerDisplayValues.reacpower[x] = PowerDisplayValues2.reacpower[x]; }
            for (int x = 0; x < PowerDisplayValues.phaseangle.Length; x++) { PowerDisplayValues.phaseangle[x] = PowerDisplayValues2.phaseangle[x]; }
            for (int x = 0; x < PowerDisplayValues.pf.Length; x++) { PowerDisplayValues.pf[x] = PowerDisplayValues2.pf[x]; }
            for (int x = 0; x < PowerDisplayValues.fundpf.Length; x++) { PowerDisplayValues.fundpf[x] = PowerDisplayValues2.fundpf[x]; }
            for (int x = 0; x < PowerDisplayValues.thd.Length; x++) { PowerDisplayValues.thd[x] = PowerDisplayValues2.thd[x]; }
            for (int x = 0; x < PowerDisplayValues.maxthd.Length; x++) { PowerDisplayValues.maxthd[x] = PowerDisplayValues2.maxthd[x]; }

            // masteracfreq follows SysConfig.acfreq from here on, and the next call's harmonic
            // computation uses it.
            DispVals.masteracfreq = SysConfig.acfreq;                                                          //masteracfreq
            if (DispValRandomizeCount == 0 || DispValRandomizeCount % 5 == 0)
            {
                var aTemp = SettingsHandler.Settings.AmbientTemperature; var aHumd = SettingsHandler.Settings.AmbientHumidity;
                DispVals.temp = Helpers.Helpers.RandomVal(r, aTemp - .2, aTemp + .2);
                DispVals.hum = Helpers.Helpers.RandomVal(r, aHumd - .4, aHumd + .4);
            }

            //Assign the basic RMS values to the DisplayValues, test them against range max and mins

            for (int x = 0; x < DispVals.volts.Length; x++)
            {
                // Voltages take the first volts.Length harmonic entries and currents the next
                // curr.Length, so with 10 voltages curr[0] reads entry 10. A snapshot with fewer
                // channels makes this indexing throw.
                DispVals.volts[x] = lst[x].fundval * ver29vvmult;
                if (DispVals.volts[x] < DispVals.minvolts[x]) { DispVals.minvolts[x] = DispVals.volts[x]; }
                if (DispVals.volts[x] > DispVals.maxvolts[x]) { DispVals.maxvolts[x] = DispVals.volts[x]; }
            }
            for (int x = 0; x < DispVals.curr.Length; x++)
            {
                DispVals.curr[x] = lst[x + DispVals.volts.Length].fundval * ver29vcmult;
                if (DispVals.curr[x] < DispVals.mincurr[x]) { DispVals.mincurr[x] = DispVals.curr[x]; }
                if (DispVals.curr[x] > DispVals.maxcurr[x]) { DispVals.maxcurr[x] = DispVals.curr[x]; }
            }
            for (uint x = 0; x < DispVals.acfreqchans.Length; x++)
            {
                DispVals.acfreqchans[x] = PowerMath.ComputeACFrequency(snap, x, DispVals.masteracfreq);
                if (DispVals.acfreqchans[x] < DispVals.minacfreq[x]) { DispVals.minacfreq[x] = DispVals.acfreqchans[x]; }
                if (DispVals.acfreqchans[x] > DispVals.maxacfreq[x]) { DispVals.maxacfreq[x] = DispVals.acfreqchans[x]; }
            }
            for (uint x = 0; x < DispVals.phaseangle.Length; x++)
            {
                // The invertcurr index wraps back by 3 from index 3, so the fourth phase angle
                // uses the first phase's inversion.
                DispVals.phaseangle[x] = PowerMath.ComputeDispValsPhaseAngle(lst, x) - (_SysConfig.invertcurr[x < 3 ? x : x - 3] == -1.0f ? 180 : 0);
            }
            for (uint x = 0; x < DispVals.voltsangle.Length; x++)
            {
                // Voltage angles are read from entries 1 and up, skipping the reference channel at
                // 0.
                DispVals.voltsangle[x] = PowerMath.ComputeDispValsVoltsAngle(lst, x + 1/*skip vref*/);
            }
            return validated;
        }
        /// <summary>
        /// Dictionary.Add throws on a repeated event ID. When loading ES files, names such as
        /// ES01.lgd and ES1.lgd both parse to 1.
        /// </summary>
        private void AddSnapShot(uint eventid, SnapData snap) { SnapMapping.Add(eventid, snap); }
        /// <summary>
        /// Advances and wraps: with 3 snapshots, index 2 goes to 0; with none, the index is always
        /// reset to 0.
        /// </summary>
        private int ItterateSnapDataIndex() { this.SnapDataIndex++; if (this.SnapDataIndex >= this.SnapMapping.Count) { this.SnapDataIndex = 0; } return this.SnapDataIndex; }
        private uint GetEventIDFromSnapIndex(int snapindex) { return (uint)GetSnapInfoFromSnapIndex(snapindex)[0]; }
        private SnapData GetSnapFromSnapIndex(int snapindex) { return (SnapData)GetSnapInfoFromSnapIndex(snapindex)[1]; }
        /// <summary>
        /// Walks the keys in the dictionary's enumeration order until the counter reaches
        /// snapindex, so the cost grows with the index. An empty map returns 0 and null, and an
        /// index past the end returns the last entry.
        /// </summary>
        private object[] GetSnapInfoFromSnapIndex(int snapindex)
        {
            object[] ret = new object[] { (uint)0, null };
            int counter = 0; foreach (uint key in SnapMapping.Keys) { ret[0] = key; ret[1] = SnapMapping[key]; if (counter == snapindex) { break; } counter++; }
            return ret;
        }
        /// <summary>
        /// Four 20-byte fields are laid end to end and marshalled into HeaderInfoMessType: system
        /// ID, site ID, version text and the text Emulator. The struct's field layout must follow
        /// that order.
        /// </summary>
        private HeaderInfoMessType GetHeaderInfo()
        {
            List<byte> lst = new List<byte>();
            lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(this._SysConfig.SystemID, 20, true));
            lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(this._SysConfig.SiteID, 20, true));
            lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("Emulator Ver" + emVer.ToString(), 20, true));
            lst.AddRange(Helpers.Helpers.StringToFixedSizeByteArray("Emulator", 20, true));
            return Helpers.Helpers.GetStructureFromBytes<HeaderInfoMessType>(lst.ToArray());
        }
        /// <summary>
        /// Resolves the path fully, so ".." segments are applied before the check. It compares
        /// against the logs root plus a trailing separator, so a sibling folder such as Logs2 does
        /// not pass for Logs. The comparison is ordinal and case-sensitive, so a path differing
        /// only in letter case is rejected.
        /// </summary>
        private bool IsInLogsDirectory(string FullFilename)
        {
            string logsdir = Path.GetFullPath(baseLOGSDIR).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(FullFilename).StartsWith(logsdir, StringComparison.Ordinal);
        }
        /// <summary>
        /// Serves one chunk of a log file as a 4-byte next index followed by the data. ESX.lgd is
        /// built from the current snapshot instead of being read from disk.
        /// </summary>
        private byte[] Get_LogFile(string FullFilename, int fidx)
        {
            int retidx = -1; byte[] fileChunk = new byte[0];
            string directory = Path.GetDirectoryName(FullFilename);
            string fNameOnly = Path.GetFileName(FullFilename);
            bool FileExists = File.Exists(FullFilename);
            //--ESX.lgd is special, we pass the encapsulated snap file
            if (fNameOnly.Equals("ESX.lgd", StringComparison.InvariantCultureIgnoreCase))
            {
                //adjust for medium voltage
                SnapData snap = GetSnapFromSnapIndex(SnapDataIndex);
                if (snap != null)//no snapshot loaded: an empty ESX.lgd
                {
                    float ver29vvmult = 1, ver29vcmult = 1;
                    if (SysConfig.ver >= 29)
                    {
                        if (SysConfig.enablemv > 0)
                        {
                            if (SysConfig.mvvmult > 0) { ver29vvmult = SysConfig.mvvmult; }
                            if (SysConfig.mvvmult > 0) { ver29vcmult = SysConfig.mvcmult; }
                        }
                    }
                    snap = SnapData.AdjustForMediumVoltage(snap, ver29vvmult, ver29vcmult);


                    // The built file is the header info, snapshot marker, snapshot version, the
                    // snapshot body and a trailing 4-byte 0. The whole content is returned on each
                    // call, whatever fidx is.
                    byte[] tempbytear = snap.ToBytesNoHeader();
                    List<byte> lst = new List<byte>();
                    var him = GetHeaderInfo();
                    byte[] hitba = Helpers.Helpers.GetBytesFromStructure(him);
                    lst.AddRange(hitba); lst.AddRange(BitConverter.GetBytes(MonitorDefines.SNAPSHOT_MARKER)); lst.AddRange(BitConverter.GetBytes(MonitorDefines.SNAPSHOT_VERSION));
                    lst.AddRange(tempbytear); lst.AddRange(BitConverter.GetBytes((uint)0)); fileChunk = lst.ToArray();
                }

                // Marks the built file as existing, so with no snapshot the reply is index 0 with
                // no data rather than -1.
                FileExists = true;
            }
            else
                fileChunk = GetFileChunk(FullFilename, fidx, MonitorDefines.MAX_BLOCK_SIZE);
            // An empty chunk gives 0 for an existing file and -1 for a missing one, a short chunk
            // gives 0 as the end, and a full block gives fidx plus its length. With a 4096-byte
            // block and a 10000-byte file, index 0 gives 4096 and 4096 gives 8192. Index 8192
            // returns 1808 bytes and 0.
            if (fileChunk.Length == 0)
            { retidx = FileExists ? 0 : -1; }
            else if (fileChunk.Length < MonitorDefines.MAX_BLOCK_SIZE)
            {
                retidx = 0;
            }
            else
            {
                retidx = fidx + fileChunk.Length;
            }
            List<byte> lstreturn = new List<byte>();
            lstreturn.AddRange(BitConverter.GetBytes(retidx));
            if (fileChunk.Length != 0)
            {
                lstreturn.AddRange(fileChunk);
            }
            return lstreturn.ToArray();
        }
        /// <summary>
        /// Combining with an empty string yields the logs root. Each subfolder name fills one fixed
        /// field and the fields are concatenated with no count, so the number of entries is the
        /// reply length divided by sitenamelength.
        /// </summary>
        private byte[] Get_SiteList(int sitenamelength)
        {
            System.Collections.Generic.List<byte> m = new System.Collections.Generic.List<byte>();
            string SitesPath = Path.Combine(baseLOGSDIR, "");
            if (Directory.Exists(SitesPath))
            {
                var Dirs = Directory.GetDirectories(SitesPath);
                foreach (var Dir in Dirs)
                {
                    var siteName = Path.GetFileName(Dir);
                    var newArray = Helpers.Helpers.StringToFixedSizeByteArray(siteName, sitenamelength, true);
                    m.AddRange(newArray);
                }
            }
            return m.ToArray();
        }
        /// <summary>
        /// Parses the site's event log to get its size and the date range of its events. When
        /// UseSizeOnDisk is set, the size is replaced by Program.GetDirectorySize for the folder. A
        /// missing folder returns the message as constructed, with none of its fields set here.
        /// </summary>
        private GetSiteInfoMessType GetSiteInfo(string SiteName, bool UseSizeOnDisk)
        {
            GetSiteInfoMessType retval = new GetSiteInfoMessType();

            //read directory
            string sitePath = Path.Combine(baseLOGSDIR, SiteName);
            DirectoryInfo di = new DirectoryInfo(sitePath);
            if (di.Exists)
            {
                RxSite site = new RxSite(di.FullName);
                site.ParseDirectory(ParsedRxSiteTypes.EventLog);
                retval.sitesize = site.DirectorySize;
                if (site.EventLog != null) { retval.startdate = Helpers.Helpers.ConvertFromNET(site.EventLog.MinDate)[0]; retval.enddate = Helpers.Helpers.ConvertFromNET(site.EventLog.MaxDate)[0]; }
                // ClearSite runs after the event log values have been copied out.
                site.ClearSite();
                if (UseSizeOnDisk)
                {//size on disk
                    retval.sitesize = Program.GetDirectorySize(di.FullName, false);
                }
            }
            return retval;
        }
        /// <summary>
        /// Wraps the object overload for the wire. The requested type, not the configured one,
        /// decides the record, and a null result becomes the bytes of a new PeriphTempHumType with
        /// no fields set here.
        /// </summary>
        private byte[] GetPeriphValue(uint pid, PeriphType ptype, bool useVersion2)
        {
            byte[] ret = new byte[0];
            PeriphTempHumType pth = new PeriphTempHumType();
            var pcs = new PeriphConfigStruct(); pcs.pid = pid; pcs.ptype = (uint)ptype;
            var periphValue = GetPeriphValue(pcs, useVersion2);
            if (periphValue != null)
                ret = Helpers.Helpers.GetBytesFromStructure(periphValue);
            else
                ret = Helpers.Helpers.GetBytesFromStructure(pth);
            return ret;
        }

        #region Cache Management functions
        /// <summary>
        /// Loads snapshots for a site, from Snapshots.lgd when it exists and otherwise from
        /// individual ES*.lgd files, up to Max_Snap_Load entries either way. Parsing exceptions are
        /// not caught here and leave through Start.
        /// </summary>
        private void PrepForDataDirectoryUsage(string SiteDirectory)
        {
            SnapMapping.Clear();
            string SnapShotsPath = Path.Combine(SiteDirectory, "Snapshots.lgd");
            FileInfo fi = new FileInfo(SnapShotsPath);
            if (fi.Exists)
            {
                System.Collections.Generic.Dictionary<uint, SnapData> snaplist = PopulateSnapshotListFromSnapshotsFile(SiteDirectory, SettingsHandler.Settings.Max_Snap_Load);
                foreach (uint key in snaplist.Keys)
                {
                    if (SnapMapping.Count < SettingsHandler.Settings.Max_Snap_Load)
                    {
                        AddSnapShot(key, snaplist[key]);
                    }
                }
            }
            else
            {
                if (Directory.Exists(SiteDirectory))
                {
                    // Only files under 50555 bytes are tried. The number after the first two
                    // characters of the name is the event ID, so ES123.lgd gives 123 and a
                    // non-numeric remainder is skipped.
                    string[] files = Directory.GetFiles(SiteDirectory, "ES*.lgd");
                    uint fnum = 0;
                    foreach (string f in files)
                    {
                        FileInfo fi2 = new FileInfo(f);
                        var len = fi2.Length;
                        if (len < 50555)
                        {
                            string cutFName = Path.GetFileNameWithoutExtension(f); if (cutFName.Length > 2) cutFName = cutFName.Substring(2);
                            bool worked = uint.TryParse(cutFName, out fnum);
                            if (SnapMapping.Count < SettingsHandler.Settings.Max_Snap_Load && worked)
                            {
                                SnapData sd = SnapData.FromFile(f);//this will throw an exception and not get added if it is malformed
                                AddSnapShot(fnum, sd);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads up to maximumchunk bytes from startingIDX in one Read call. An index equal to the
        /// file length returns an empty array; an index past it makes the array size negative,
        /// which throws OverflowException.
        /// </summary>
        private static byte[] GetFileChunk(string FullFilename, int startingIDX, int maximumchunk)
        {
            byte[] ret = new byte[0]; int amounttocopy = 0;
            FileInfo fi = new FileInfo(FullFilename);
            if (fi.Exists)
            {
                var totalfilelength = (int)fi.Length;
                amounttocopy = totalfilelength - startingIDX; if (amounttocopy > maximumchunk) amounttocopy = maximumchunk;
                var fs = fi.OpenRead();
                fs.Seek(startingIDX, SeekOrigin.Begin);
                ret = new byte[(amounttocopy)];
                fs.Read(ret, 0, ret.Length);
                fs.Close(); fs.Dispose();
            }
            return ret;
        }

        /// <summary>
        /// Walks the record layout of Snapshots.lgd: header info and a 4-byte value, then records
        /// made of a 4-byte event ID, a 4-byte length, a 2-byte marker, a 2-byte version and length
        /// - 4 bytes of body. The length therefore counts the marker and version too. The walk
        /// stops at a wrong marker, a position that disagrees with the running count, or the end of
        /// the stream.
        /// </summary>
        private static bool VerifyMasterSnapshotFile(string SiteDirectory)
        {
            bool retval = false;
            string SnapShotsPath = Path.Combine(SiteDirectory, "Snapshots.lgd");
            FileInfo fi = new FileInfo(SnapShotsPath);
            int numEntriesRead = 0;
            if (fi.Exists)
            {
                FileStream fs = fi.OpenRead();
                var headerBytes = new byte[Marshal.SizeOf(typeof(HeaderInfoMessType))];
                fs.Read(headerBytes, 0, headerBytes.Length);
                HeaderInfoMessType hitest = Helpers.Helpers.GetStructureFromBytes<HeaderInfoMessType>(headerBytes);
                System.IO.BinaryReader b = new System.IO.BinaryReader(fs);
                int numbytes = b.ReadInt32();
                while (true)
                {
                    uint fstIdx = (uint)b.BaseStream.Position;
                    uint snapEventID = 0;
                    uint length = 0;
                    ushort id_value = 0;
                    uint movingIDX = fstIdx;
                    snapEventID = b.ReadUInt32();
                    movingIDX += 4;
                    uint snapEventIdOffset = movingIDX - 4;
                    length = b.ReadUInt32();
                    movingIDX += 4;
                    id_value = b.ReadUInt16();
                    movingIDX += 2;
                    if (id_value != MonitorDefines.SNAPSHOT_MARKER)
                    {
                        retval = false;
                        break;
                    }
                    short version = b.ReadInt16();
                    uint calculated_size = length / 60;
                    Console.WriteLine("Found ver[" + version.ToString() + "] Snap EventID: [" + snapEventID.ToString() + "] @ pos=" + snapEventIdOffset.ToString() + " with NumVals=" + calculated_size.ToString());
                    b.BaseStream.Seek(length - 4, SeekOrigin.Current);
                    movingIDX += length - 2;
                    if (movingIDX != (uint)b.BaseStream.Position) { retval = false; break; }
                    numEntriesRead++;
                    if (!(b.BaseStream.Position < b.BaseStream.Length)) break;
                }
                b.Close();
                fs.Dispose();
            }
            return retval;
        }

        /// <summary>
        /// Reads the same record layout as VerifyMasterSnapshotFile, but reads the 4 bytes after
        /// the header as two 2-byte values. Records whose length is positive and below the file
        /// length have their length - 4 body bytes parsed into SnapData. Reading continues to the
        /// end of the file or until MaxNumberOfEntries records, and a null limit reads them all.
        /// </summary>
        private static Dictionary<uint, SnapData> PopulateSnapshotListFromSnapshotsFile(string SiteDirectory, uint? MaxNumberOfEntries)
        {
            System.Collections.Generic.Dictionary<uint, SnapData> retval = new System.Collections.Generic.Dictionary<uint, SnapData>();
            string SnapShotsPath = Path.Combine(SiteDirectory, "Snapshots.lgd");
            FileInfo fi = new FileInfo(SnapShotsPath);
            if (fi.Exists)
            {
                FileStream fs = fi.OpenRead();
                var headerBytes = new byte[Marshal.SizeOf(typeof(HeaderInfoMessType))];
                fs.Read(headerBytes, 0, headerBytes.Length);
                HeaderInfoMessType hitest = Helpers.Helpers.GetStructureFromBytes<HeaderInfoMessType>(headerBytes);
                System.IO.BinaryReader b = new System.IO.BinaryReader(fs);
                ushort sizeentry1 = b.ReadUInt16();
                ushort sizeentry2 = b.ReadUInt16();
                while (fs.Position < fs.Length)
                {
                    uint fstIdx = (uint)b.BaseStream.Position;
                    uint snapEventID = 0;
                    uint length = 0;
                    short id_value = 0;
                    short version = 0;
                    snapEventID = b.ReadUInt32();
                    length = b.ReadUInt32();
                    id_value = b.ReadInt16();
                    version = b.ReadInt16();
                    uint calculated_size = length / 60;
                    Console.WriteLine("Found ver[" + version.ToString() + "] Snap EventID: [" + snapEventID.ToString() + "] @ pos=" + fstIdx.ToString() + " with NumVals=" + calculated_size.ToString());
                    if (length > 0 && length < fi.Length)
                    {
                        byte[] snapData = new byte[(int)length - 4];
                        int readcount = b.Read(snapData, 0, snapData.Length);
                        SnapData sd = new SnapData();
                        sd.ParseBytesNoHeader(snapData, 0);
                        byte[] sdbytes = sd.ToBytesNoHeader();
                        int temp = 0;
                        for (int x = 0; x < sdbytes.Length; x++)
                        {
                            if (snapData[x] != sdbytes[x]) { temp++; }
                        }
                        bool shouldadd = true;
                        // Reaching the limit breaks out of the loop before adding, so at most
                        // MaxNumberOfEntries records are kept; a repeated event ID makes Add
                        // throw.
                        if (MaxNumberOfEntries != null && retval.Count >= MaxNumberOfEntries.Value) { shouldadd = false; break; }
                        if (shouldadd)
                        {
                            retval.Add(snapEventID, sd);
                        }
                    }
                }
                b.Close();
                fs.Dispose();
            }
            return retval;
        }
        /// <summary>
        /// Builds Event.log text: six header lines, with header fields cut at their first null
        /// character, then one tab-separated Snapshot line per ID in ascending order. With
        /// FillInTheBlanks, IDs missing between snapshots get RMS Nominal filler lines.
        /// </summary>
        private static string CreateEventLogFromSnapsList(Dictionary<uint, SnapData> SnapsList, HeaderInfoMessType him, bool FillInTheBlanks)
        {
            StringBuilder sb = new StringBuilder("");
            sb.AppendLine(",,Filename: Event.log");
            sb.AppendLine(",,EPA ID: " + new string(him.epaid).Split(new char[] { Convert.ToChar(0) })[0]);
            sb.AppendLine(",,SITE ID: " + new string(him.siteid).Split(new char[] { Convert.ToChar(0) })[0]);
            sb.AppendLine(",,Version: " + new string(him.version).Split(new char[] { Convert.ToChar(0) })[0]);
            sb.AppendLine(",,Model: " + new string(him.model).Split(new char[] { Convert.ToChar(0) })[0]);
            sb.AppendLine(",,NewPeakDur: 1");
            //Date	Event	Type	Duration	Cycles
            string EventFormat = "{0}\t{1}\tSnapshot";
            // Month abbreviation, day, two-digit year and 24-hour time, formatted with the current
            // culture.
            string dateFormat = "MMM dd, yy HH:mm:ss";
            DateTime dt = DateTime.Now;
            List<uint> idx = new List<uint>(SnapsList.Keys); idx.Sort();
            uint prev = 0;
            foreach (uint key in idx)
            {
                uint evId = key;
                if (FillInTheBlanks)
                {
                    for (uint x = prev + 1; x < evId; x++)//fill in the intervening blank spaces with something
                    {
                        sb.AppendLine(string.Format("{0}\t{1}\tRMS Nominal\t3\t0", dt.ToString(dateFormat), x));
                    }
                }
                sb.AppendLine(string.Format(EventFormat, dt.ToString(dateFormat), evId));
                // After each snapshot line the clock advances by that event ID in minutes. With
                // filling, IDs 2 and 5 give filler 1 and snapshot 2 at the start time, then filler
                // 3, filler 4 and snapshot 5 two minutes later; anything after that comes five
                // minutes later still.
                dt = dt.AddMinutes(evId);//use as snap interval for now
                prev = evId;
            }
            return sb.ToString();
        }
        #endregion
    }
}
