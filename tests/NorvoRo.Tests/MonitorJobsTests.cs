/*
 * Drives each MonitorConnection operation against the in-process emulator shared through
 * EmulatorFixture. Using connects a client, collects its MonitorError events and always
 * disconnects, while WithSiteFiles adds files to the emulator's site folder for one test and
 * removes them afterwards. The emulator's site folder, logs folder, sample state and configuration
 * are shared by every test in the "Emulator" collection, so tests that change them restore them in
 * finally blocks. Replies the emulator never gives come from StandInMonitor, a small TCP server on
 * a free loopback port. Error checks compare the CustomMessage text that the client builds when a
 * reply code or size is wrong.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NorvoRo.Cx;
using NorvoRo.Cx_Emulator;
using NorvoRo.Logs.Entries;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>Each MonitorConnection job run against the in-process emulator; what EmulatorTests checks is not repeated</summary>
    [Collection("Emulator")]
    public class MonitorJobsTests
    {
        /// <summary>
        /// Supplied once by xUnit for the whole "Emulator" collection, so every test talks to the
        /// same running emulator and sees the same folders.
        /// </summary>
        readonly EmulatorFixture emu;
        public MonitorJobsTests(EmulatorFixture emu) { this.emu = emu; }

        /// <summary>runs job on a connected client; errors collects the client's MonitorError events</summary>
        static void Using(Action<MonitorConnection, List<MonitorErrorEventArgs>> job)
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port) { ConnectTimeout = 5000 };   // the suite runs in parallel on few cores
            List<MonitorErrorEventArgs> errors = new List<MonitorErrorEventArgs>();
            mc.MonitorError += (s, e) => errors.Add(e);
            Assert.True(mc.Connect());
            // Disconnect runs even when an assertion inside the job throws, so no test leaves an
            // open socket on the shared emulator.
            try { job(mc, errors); } finally { mc.Disconnect(); }
        }

        /// <summary>files put in the emulator's site folder for one test, removed afterwards (other tests count the folder's bytes)</summary>
        void WithSiteFiles(Dictionary<string, byte[]> files, Action job)
        {
            // Writing the files before the job and deleting them in finally keeps the folder's
            // byte count as other tests expect it.
            foreach (KeyValuePair<string, byte[]> f in files) File.WriteAllBytes(Path.Combine(emu.SiteDir, f.Key), f.Value);
            try { job(); }
            finally { foreach (string f in files.Keys) File.Delete(Path.Combine(emu.SiteDir, f)); }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port; stopping the listener releases it
        /// for the caller.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ConnectionStateErrorsAndKeepAlive()
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port) { ConnectTimeout = 5000 };
            List<MonitorErrorEventArgs> errors = new List<MonitorErrorEventArgs>();
            mc.MonitorError += (s, e) => errors.Add(e);
            Assert.True(mc.Connect());
            Assert.Equal(NorvoRo.Helpers.Helpers.SocketConnectedState.Good, mc.SocketState);
            // SetKeepAliveValues returns 0 on success; SendCommTest(16) must come back with the
            // same bytes.
            Assert.Equal(0, mc.SetKeepAliveValues(true, 1000, 500));
            Assert.True(mc.TestConnect());
            Assert.True(mc.SendCommTest(16));                               // echoed by the monitor
            Assert.Empty(errors);

            mc.Disconnect();
            Assert.Equal(NorvoRo.Helpers.Helpers.SocketConnectedState.Bad, mc.SocketState);
            Assert.False(mc.TestConnect());
            // Once disconnected, TestConnect reports twice: first the send failure, which carries
            // an exception, then the reply check, which expected code 1001 and got 0.
            Assert.NotNull(errors[0].TheException);                         // no socket to send on
            Assert.Equal("TestConnect() returned 0, expected 1001", errors[1].CustomMessage);
            Assert.Null(mc.LastError);                                      // the last error carried no exception

            // Nothing listens on a freshly freed port, so Connect fails rather than hanging.
            MonitorConnection closed = new MonitorConnection("127.0.0.1", (ushort)FreePort());
            Assert.False(closed.Connect());
            MonitorConnection v6 = new MonitorConnection("::1", EmulatorFixture.Port);   // an IPv4 socket cannot reach it
            Assert.False(v6.Connect());
            Assert.NotNull(v6.LastError);
        }

        [Fact]
        public void IdentifiesRebootsAndClearsAutoStart()
        {
            Using((mc, errors) =>
            {
                string[] v = mc.GetVersions();
                Assert.Equal(5, v.Length);
                Assert.StartsWith("DSP ", v[1]);
                Assert.StartsWith("PAL", v[4]);
                Assert.StartsWith("C# .NET", mc.GetOSVersion());
                Assert.Equal(MonitorSystemType.Blackfin, mc.GetSystemType());
                Assert.Equal(SatelliteType.SATTYPE_WIRED, mc.GetSatelliteType());
                mc.GetSysConfig();                                              // SystemID EPA00000 is no known generation
                Assert.Equal(MonitorSystemType.BlackfinGen3, mc.GetSystemType(true));

                byte[] head = mc.GetFileHeaderBytes("EmulatorTest", "ES1.lgd");
                // The header is 80 bytes, read as four 20-byte strings.
                Assert.Equal(80, head.Length);
                Assert.Equal(new[] { "EPA00000", "EmulatorTest", "Emulator Ver1.1", "Emulator" }, NorvoRo.Helpers.Helpers.ByteArrayToStrings(head, 0, 20));

                mc.RebootSystem();
                mc.ResetAutoStart();
                Assert.Empty(errors);
                Assert.True(mc.TestConnect());
            });
        }

        [Fact]
        public void ClockTimeZoneClockTestAndNtp()
        {
            Using((mc, errors) =>
            {
                DateTime[] t = mc.GetDateTime();                                // monitor clock twice, then the PC's
                Assert.Equal(3, t.Length);
                // t[0] is the monitor clock and t[2] the PC's; both sides run on this machine, so
                // they must agree within five seconds.
                Assert.InRange((t[2] - t[0]).TotalSeconds, -5, 5);
                // Passing null for both arguments is accepted too, not only an explicit time and
                // zone.
                Assert.True(mc.SetDateTime(null, null));
                Assert.True(mc.SetDateTime(DateTime.UtcNow, mc.GetTimeZone()));

                Assert.Equal(-1, mc.StartClockTest(60, false));
                Assert.Equal(1, mc.GetClockTestState());
                Assert.Equal(0, mc.NTPSyncTest("pool.ntp.org"));
                Assert.Equal(0, mc.NTPSyncTestCancel());
                Assert.Equal(0, mc.NTPGetSyncState());
                float offset = 5;
                Assert.Equal(0, mc.NTPGetOffset("pool.ntp.org", ref offset));
                Assert.Equal(0f, offset);
                Assert.Equal(0, mc.NTPStart(true, "pool.ntp.org"));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void SitesAreListedCheckedAndDescribed()
        {
            string second = Path.Combine(emu.LogsDir, "Second");
            Directory.CreateDirectory(second);
            try
            {
                // Event.lgd is needed here because the site's start and end dates are read from
                // it.
                WithSiteFiles(new Dictionary<string, byte[]> { { "Event.lgd", LogSiteFiles.EventLgd() } }, () => Using((mc, errors) =>
                {
                    string[] sites = mc.GetSiteList();
                    Assert.Contains("EmulatorTest", sites);
                    Assert.Contains("Second", sites);
                    Assert.True(mc.SiteExists("EmulatorTest"));
                    Assert.True(mc.SiteExists("Second"));
                    Assert.False(mc.SiteExists("NoSuchSite"));
                    Assert.Empty(errors);
                    Assert.False(mc.SiteExists("a/b"));                         // refused before sending
                    Assert.Contains("invalid characters", errors.Single().CustomMessage);

                    Assert.True(mc.DeleteSite("Second"));                       // the emulator agrees but keeps the folder
                    Assert.Equal("EmulatorTest", mc.GetSiteID());
                    Assert.Equal("EmulatorTest", mc.GetCurrentLogDir());

                    GetSiteInfoMessType info = mc.GetSiteInfo("EmulatorTest");  // dates from Event.lgd, bytes of the folder
                    Assert.Equal(LogSiteFiles.Secs(0), info.startdate);
                    Assert.Equal(LogSiteFiles.Secs(20), info.enddate);
                    // The expected size is 46164 bytes for the folder's other content plus the
                    // length of the Event.lgd written for this test.
                    Assert.Equal(46164ul + (ulong)LogSiteFiles.EventLgd().Length, info.sitesize);
                    Assert.Equal(info.sitesize, mc.GetSiteInfo2("EmulatorTest").sitesize);
                }));
            }
            finally { Directory.Delete(second, true); }
        }

        [Fact]
        public void LogFilesAreListedDownloadedAndWritten()
        {
            byte[] big = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();   // more than one 61440-byte block
            byte[] ev = LogSiteFiles.EventLgd();
            WithSiteFiles(new Dictionary<string, byte[]> { { "Event.lgd", ev }, { "Big.lgd", big } }, () => Using((mc, errors) =>
            {
                // The list is in name order and includes both files added for this test.
                Assert.Equal(new[] { "Big.lgd", "ES1.lgd", "Event.lgd" }, mc.GetFileList("EmulatorTest"));
                Assert.Equal(mc.GetFileList("EmulatorTest"), mc.GetFileList(""));   // empty = the current site
                // Big.lgd is 70000 bytes, so reading it whole takes one full 61440-byte block and
                // a second of 8560 bytes.
                Assert.Equal(70000u, mc.GetFileSize("EmulatorTest", "Big.lgd"));
                Assert.Equal(big, mc.GetFileBytes("EmulatorTest", "Big.lgd"));
                // Starting at offset 61440 returns only the last 8560 bytes.
                Assert.Equal(big.Skip(61440), mc.GetFileBytes("EmulatorTest", "Big.lgd", 61440));
                // uint.MaxValue as the length lets the read run to the end of a file whose size is
                // not asked for first.
                Assert.Equal(big, mc.GetFileUnknownSize("EmulatorTest", "Big.lgd", 0, uint.MaxValue));
                Assert.Equal(File.ReadAllBytes(Path.Combine(emu.SiteDir, "ES1.lgd")), mc.GetFileBytes("EmulatorTest", "ES1.lgd"));
                Assert.Equal(ev, mc.GetActiveEventLog());

                byte[] esx = mc.GetESXFile();                               // the current snapshot, built on request
                // The length is an 80-byte header, a 4-byte field, 46080 bytes of data and a
                // closing 4-byte field.
                Assert.Equal(80 + 4 + 46080 + 4, esx.Length);
                Assert.Equal("EPA00000", NorvoRo.Helpers.Helpers.ByteArrayToChoppedString(esx, 0, 20));
                Assert.Equal(0x1234, BitConverter.ToUInt16(esx, 80));
                Assert.Equal(2, BitConverter.ToUInt16(esx, 82));
                Assert.Empty(errors);

                // A missing file gives uint.MaxValue as its size and an empty array as its bytes,
                // and the two lookups together raise exactly one MonitorError.
                Assert.Equal(uint.MaxValue, mc.GetFileSize("EmulatorTest", "Nope.lgd"));
                Assert.Empty(mc.GetFileBytes("EmulatorTest", "Nope.lgd"));
                Assert.Equal("Cannot find file: Nope.lgd in site: EmulatorTest", errors.Single().CustomMessage);

                string written = Path.Combine(emu.SiteDir, "Notes.txt");
                try
                {
                    Assert.True(mc.WriteFileBytes("EmulatorTest", "Notes.txt", Encoding.ASCII.GetBytes("panel 4")));
                    Assert.Equal("panel 4", File.ReadAllText(written));
                }
                finally { File.Delete(written); }
            }));
        }

        [Fact]
        public void SnapshotFileCarriesTheLoadedSnapshot()
        {
            Using((mc, errors) =>
            {
                SnapshotEntry esx = SnapshotEntry.ParseESXFile(mc.GetESXFile(), 0);    // built from ES1.lgd, the only snapshot
                SnapshotEntry es1 = SnapshotEntry.ParseESXFile(File.ReadAllBytes(Path.Combine(emu.SiteDir, "ES1.lgd")), 0);
                Assert.Equal(es1.VoltageValues[0], esx.VoltageValues[0]);
                Assert.Equal(es1.CurrentValues[0], esx.CurrentValues[0]);
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void SnapshotFileOfASiteWithoutSnapshotsIsEmpty()
        {
            // a second emulator, on its own port, started on a site folder that holds no snapshot
            const string settings = @"HKEY_CURRENT_USER\SOFTWARE\Rx Monitoring Services\Cx_Emulator\Settings";
            int port = FreePort();
            string site = SettingsHandler.Settings.StartupSiteID;
            Registry.SetValue(settings, "ServerPortNumber", port);
            SettingsHandler.Settings.StartupSiteID = "NoSnapshots";
            Emulator bare = new Emulator();
            try { bare.Start(); }
            finally
            {
                SettingsHandler.Settings.StartupSiteID = site;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Rx Monitoring Services\Cx_Emulator\Settings", true)) k.DeleteValue("ServerPortNumber", false);
            }
            try
            {
                // Start returns before the listening thread is up, so the test waits up to five
                // seconds for ThreadRunning.
                Assert.True(SpinWait.SpinUntil(() => bare.ThreadRunning, 5000));   // listening
                MonitorConnection mc = new MonitorConnection("127.0.0.1", (ushort)port) { ConnectTimeout = 5000 };
                Assert.True(mc.Connect());
                // A site with no snapshot gives an empty ESX array rather than a header alone.
                try { Assert.Empty(mc.GetESXFile()); } finally { mc.Disconnect(); }
            }
            finally { bare.Stop(); }
        }

        [Fact]
        public void StorageDeviceAndFreeSpace()
        {
            Using((mc, errors) =>
            {
                Assert.True(mc.SetDownloadDevice(false));
                // The bytes of every file under the logs folder, counted just before the call, are
                // what the emulator subtracts from its 1 GiB total.
                ulong used = (ulong)Directory.GetFiles(emu.LogsDir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                Assert.Equal(new[] { (1ul << 30) - used, 1ul << 30 }, mc.GetLogsFree());     // NAND_Size_Bytes default 1 GiB
                // Asking for the NAND figures by name gives the same pair as the default call.
                Assert.Equal(mc.GetLogsFree(), mc.GetLogsFree(LogsFreeEnum.NAND));
                Assert.True(mc.SetLogsDir(LogsDirEnum.SD_LOGS_DIR));
                Assert.True(mc.SetLogsDir(LogsDirEnum.DEFAULT_LOGS_DIR));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void WholeFilesAreSentAndFetched()
        {
            string local = Path.Combine(emu.LogsDir, "upload.bin"), fetched = Path.Combine(emu.LogsDir, "fetched.bin");
            File.WriteAllBytes(local, new byte[70000]);
            try
            {
                Using((mc, errors) =>
                {
                    Assert.True(mc.UploadFile(local, "upload.bin"));            // two blocks, each accepted
                    // True allows the local file to be written even though nothing is received.
                    Assert.True(mc.DownloadFile(fetched, "upload.bin", true));  // the emulator keeps nothing, so sends nothing
                    Assert.Equal(0, new FileInfo(fetched).Length);
                    Assert.False(mc.DownloadFile(fetched, "upload.bin", false)); // the local file exists
                    // A local file that does not exist is refused before anything is sent.
                    Assert.False(mc.UploadFile(Path.Combine(emu.LogsDir, "missing.bin"), "x.bin"));
                    Assert.Empty(errors);
                });
            }
            finally { File.Delete(local); File.Delete(fetched); }
        }

        [Fact]
        public async Task AFileChunkReplyShorterThanItsOffsetEndsTheDownload()
        {
            // The size request gets 10, as a 4-byte int, and every other command gets an empty
            // reply. The first chunk request therefore gets no data, which must end the download.
            using (StandInMonitor monitor = new StandInMonitor(cmd => cmd == (ushort)MsgCmds.CMD_GET_FILE_SIZE ? BitConverter.GetBytes(10) : new byte[0]))
            {
                MonitorConnection mc = new MonitorConnection("127.0.0.1", monitor.Port);
                List<MonitorErrorEventArgs> errors = new List<MonitorErrorEventArgs>();
                mc.MonitorError += (s, e) => errors.Add(e);
                Assert.True(mc.Connect());
                Task<byte[]> get = Task.Run(() => mc.GetFileBytes("EmulatorTest", "Big.lgd"));
                // WhenAny with a five-second delay fails the test if the download keeps asking for
                // the chunk instead of returning.
                Assert.Same(get, await Task.WhenAny(get, Task.Delay(5000)));   // not asked for again and again
                Assert.Empty(await get);
                Assert.Equal("GetFile(EmulatorTest, Big.lgd) data size less then 4", errors.Single().CustomMessage);
            }
        }

        [Fact]
        public void AWholeFileTheMonitorKeepsRefusingIsNotFetched()
        {
            string fetched = Path.Combine(emu.LogsDir, "refused.bin");
            // Every command, the size request included, gets -1 as its reply.
            using (StandInMonitor monitor = new StandInMonitor(cmd => BitConverter.GetBytes(-1)))   // no data for this file
            {
                MonitorConnection mc = new MonitorConnection("127.0.0.1", monitor.Port);
                Assert.True(mc.Connect());
                try { Assert.False(mc.DownloadFile(fetched, "upload.bin", true)); }
                finally { File.Delete(fetched); }
            }
        }

        [Fact]
        public void FileAndLogJobsOnALostConnectionReportErrors()
        {
            Using((mc, errors) =>
            {
                // The job disconnects first; the second Disconnect in Using's finally must then do
                // no harm.
                mc.Disconnect();
                Assert.Empty(mc.GetFileList("EmulatorTest"));
                Assert.False(mc.WriteFileBytes("EmulatorTest", "Notes.txt", Encoding.ASCII.GetBytes("panel 4")));
                Assert.Equal("", mc.GetDSPLog());
                // Only errors without an exception are compared. Each failed call reports the
                // reply code it expected, and GetDSPLog reports through GetBinLog with its own
                // code.
                Assert.Equal(new[] { "GetFileList() returned 0, expected 1103", "WriteFile() returned 0, expected 1131", "GetBinLog(2214) data size less then 4" },
                    errors.Where(e => e.TheException == null).Select(e => e.CustomMessage));
            });
        }

        [Fact]
        public void ConfigurationIsWrittenOnlyWhenHalted()
        {
            Using((mc, errors) =>
            {
                NetConfigType net = mc.GetNetConfig();
                WifiConfigType wifi = mc.GetWifiConfig();
                SysConfigType sys = mc.GetSysConfig();
                AlarmConfigType alarm = mc.GetAlarmConfig();
                Assert.Equal("EPAWireless", wifi.SSID);
                Assert.Equal(MonitorSampleState.Logging, mc.GetSampleState());
                net.IPAddress = "10.1.2.3";
                // While the monitor is logging, the setters return false without sending, so the
                // address read back is still empty.
                Assert.False(mc.SetNetConfig(net));                             // logging: nothing is sent
                Assert.False(mc.SetWifiConfig(wifi));
                Assert.False(mc.SetSysConfig(sys));
                Assert.False(mc.SetAlarmConfig(alarm));
                Assert.Equal("", mc.GetNetConfig().IPAddress);

                // Halting is undone in finally, so a failed assertion does not leave the shared
                // emulator halted for other tests.
                Assert.True(mc.SetSampleState(MonitorSampleState.Halted));
                try
                {
                    Assert.Equal(MonitorSampleState.Halted, mc.GetSampleState());
                    Assert.True(mc.SetNetConfig(net));
                    Assert.Equal("10.1.2.3", mc.GetNetConfig().IPAddress);
                    wifi.SSID = "Substation";
                    Assert.True(mc.SetWifiConfig(wifi));
                    Assert.Equal("Substation", mc.GetWifiConfig().SSID);
                    Assert.True(mc.ResetNetConfig());                           // back to the defaults
                    Assert.Equal("", mc.GetNetConfig().IPAddress);
                    Assert.Equal("EPAWireless", mc.GetWifiConfig().SSID);

                    // Each changed value is written back afterwards, so other tests read the
                    // emulator's original settings.
                    int rate = sys.rmsvlograte;
                    sys.rmsvlograte = 900;
                    Assert.True(mc.SetSysConfig(sys));
                    Assert.Equal(900, mc.GetSysConfig().rmsvlograte);
                    sys.rmsvlograte = rate;
                    Assert.True(mc.SetSysConfig(sys));
                    float sag = alarm.sagthresh;
                    alarm.sagthresh = 87.5f;
                    Assert.True(mc.SetAlarmConfig(alarm));
                    Assert.Equal(87.5f, mc.GetAlarmConfig().sagthresh);
                    alarm.sagthresh = sag;
                    Assert.True(mc.SetAlarmConfig(alarm));
                }
                finally { Assert.True(mc.SetSampleState(MonitorSampleState.Logging)); }

                Assert.True(mc.SendTestEmail());
                string status;
                Assert.False(mc.GetTestEmailStatus(out status));                // status 1: not sent
                Assert.Equal("Not currently available in Emulator", status);
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void PeripheralsOfEachKindAnswer()
        {
            Using((mc, errors) =>
            {
                // Peripheral IDs 1 to 6 map in order to these kinds, both live and from the cache.
                PeriphType[] kinds = { PeriphType.PTYPE_TEMPHUM, PeriphType.PTYPE_DUST, PeriphType.PTYPE_AIRPRESS, PeriphType.PTYPE_DCVOLTS, PeriphType.PTYPE_HIGHTEMP, PeriphType.PTYPE_DCAMPS };
                for (ushort pid = 1; pid <= 6; pid++)
                {
                    Assert.Equal(kinds[pid - 1], mc.GetPeripheralType(pid));
                    Assert.Equal(kinds[pid - 1], mc.GetCachedPeripheralType(pid));
                }
                // ID 8 is a DC watts peripheral, and an unknown ID such as 99 reads as none.
                Assert.Equal(PeriphType.PTYPE_DCWATTS, mc.GetPeripheralType(8));
                Assert.Equal(PeriphType.PTYPE_NONE, mc.GetPeripheralType(99));

                Assert.Equal(0, mc.ReadCachedTemperatureHumidity(2).retval);
                Assert.InRange(mc.ReadCachedTemperatureHumidity(2).tempval, 68f, 73f);
                // Each kind is read live and from the cache, and both readings must fall in the
                // same range.
                foreach (PeriphDustType d in new[] { mc.ReadDust(2), mc.ReadCachedDust(2) }) Assert.InRange(d.duval, 5000u, 6000u);
                foreach (PeriphAirPresType a in new[] { mc.ReadAirPressure(3), mc.ReadCachedAirPressure(3) }) Assert.InRange(a.apval, 74.9f, 75.1f);
                foreach (PeriphDCType v in new[] { mc.ReadDCVolts(4), mc.ReadCachedDCVolts(4) }) Assert.InRange(v.dcvval, 299.8f, 300.2f);
                foreach (PeriphHighTempType h in new[] { mc.ReadHighTemperature(5), mc.ReadCachedHighTemperature(5) }) Assert.InRange(h.htval, 120f, 122f);
                foreach (PeriphDAType a in new[] { mc.ReadDCAmps(6), mc.ReadCachedDCAmps(6) }) Assert.InRange(a.dcaval, 499.8f, 500.2f);
                PeriphDCType2 v2 = mc.ReadCachedDCVolts2(4);
                Assert.InRange(v2.dcvval, 299.8f, 300.2f);
                Assert.Equal(3.2f, v2.battery);
                // The DX peripheral sits at ID 50000; its channel values are read from the cache.
                PeriphDXType dx = mc.ReadCachedDX(50000);
                Assert.Equal(0, dx.retval);
                Assert.Equal(3.2f, dx.dcvals[10]);
                PeriphDWType dw = mc.ReadCachedDW(8);
                // Watts must equal the first voltage times the first current exactly.
                Assert.Equal(dw.DCVVals[0] * dw.DCIVals[0], dw.Watts);
                Assert.Equal(-1, mc.ReadDCVolts(99).retval);                    // no such peripheral

                GEN2PeriphConfig cfg = mc.GetPeripheralConfig();                // the fixed 100-record form
                Assert.Equal(100, cfg.pconfig.Length);
                // The first nine records carry these IDs in order, and the ninth record is empty.
                Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6, 50000, 8, 0 }, cfg.pconfig.Take(9).Select(p => p.pid));
                Assert.True(mc.SetPeripheralConfig(cfg));
                Assert.False(mc.SetPeripheralConfig(new GEN2PeriphConfig { pconfig = new PeriphConfigStruct[3] }));   // must be 100

                PeriphNoteType[] notes = mc.GetPeripheralNotes();
                char[] before = notes[1].note;
                // The note is padded with NULs to 32 characters; the value read back is compared
                // after trimming them.
                notes[1].note = "Dust at gate 2".PadRight(32, '\0').ToCharArray();
                Assert.True(mc.SetPeripheralNotes(notes));
                Assert.Equal("Dust at gate 2", new string(mc.GetPeripheralNotes()[1].note).TrimEnd('\0'));
                notes[1].note = before;
                Assert.True(mc.SetPeripheralNotes(notes));

                PeriphNoteType2[] notes2 = mc.GetPeripheralNotes2();
                // ID 50000 carries ten per-channel notes, numbered 1 to 10.
                Assert.Equal(Enumerable.Range(1, 10), notes2.Where(n => n.pid == 50000).Select(n => n.chan));
                char[] before2 = notes2[7].note;
                notes2[7].note = "DX channel 2".ToCharArray();
                Assert.True(mc.SetPeripheralNotes2(notes2));
                PeriphNoteType2 back = mc.GetPeripheralNotes2()[7];
                Assert.Equal("DX channel 2", new string(back.note).TrimEnd('\0'));
                // Writing a note must keep the record's channel number, here channel 2 at index 7.
                Assert.Equal(2, back.chan);
                notes2[7].note = before2;
                Assert.True(mc.SetPeripheralNotes2(notes2));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void CalibrationAndAnalogFrontEnd()
        {
            Using((mc, errors) =>
            {
                // The first of the 17 calibration values is 0 and the other 16 are 32768.
                ushort[] cal = mc.ReadCalADS().Values;
                Assert.Equal(17, cal.Length);
                Assert.Equal(0, cal[0]);
                Assert.All(cal.Skip(1), v => Assert.Equal(32768, v));
#pragma warning disable 618
                HFLFChanCalType c = mc.ReadCal();
                Assert.Equal(-32768, c.lfcal[0].offset);
                Assert.True(mc.WriteCal(c));
#pragma warning restore 618

                mc.GetSysConfig();                                              // version 47: the results are floats
                Assert.True(mc.TriggerGainTest());
                float[] gains = mc.GetGainTestResults();
                // The gain test must return 3840 floats.
                Assert.Equal(3840, gains.Length);

                float[] inv = mc.GetInvertCurrent();
                Assert.Equal(new float[] { 1, 1, 1, 1, 1 }, inv);
                Assert.True(mc.SetInvertCurrent(new float[] { -1, 1, 1, 1, 1 }));
                Assert.Equal(-1f, mc.GetInvertCurrent()[0]);
                Assert.True(mc.SetInvertCurrent(inv));
                Assert.False(mc.SetInvertCurrent(new float[] { 1, 1 }));       // one per current channel
                Assert.Equal(0, mc.FixtureGainEnable(1));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void MinMaxSnapshotsSwellAndTriggers()
        {
            Using((mc, errors) =>
            {
                Assert.True(mc.ResetMinMax(MinMaxResetType.ALL));
                DispValsType dv = mc.GetDisplayValues();                        // cleared, or refilled by the next update
                Assert.True(dv.minvolts[0] == float.MaxValue || Math.Abs(dv.minvolts[0] - dv.volts[0]) < 0.01);

                uint[] snap = mc.TriggerSnapShot(SnapshotMode.Snapshot);        // status, snapshot id (ES1.lgd), time
                Assert.Equal(0u, snap[0]);
                Assert.Equal(1u, snap[1]);
                // The third value converts to a time within a minute of now.
                Assert.InRange(NorvoRo.Helpers.Helpers.ConvertToNET(snap[2], 0), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.True(mc.TriggerSync());

                // Swell state 1 is accepted while logging and read back; setting 0 turns it off.
                // The same request while halted returns uint.MaxValue and leaves the state at 0.
                SwellStateResultType started = mc.SetSwellState(1, 10);
                Assert.Equal(0u, started.Retstat);
                Assert.Equal(1, mc.GetSwellState().State);
                Assert.Equal(0u, mc.SetSwellState(0, 0).Retstat);
                Assert.Equal(0, mc.GetSwellState().State);
                Assert.True(mc.SetSampleState(MonitorSampleState.Halted));
                try { Assert.Equal(uint.MaxValue, mc.SetSwellState(1, 10).Retstat); }   // refused unless logging
                finally { Assert.True(mc.SetSampleState(MonitorSampleState.Logging)); }
                Assert.Equal(0, mc.GetSwellState().State);

                ushort[] hf;
                // Event 3 reads back 1 and 512 raw samples, all at 2048.
                Assert.Equal(1, mc.ReadHFValues(3, out hf));
                Assert.Equal(512, hf.Length);
                Assert.All(hf, v => Assert.Equal(2048, v));
                Assert.True(mc.ResetHFTrigger(3));
                Assert.True(mc.SetupZBrickTrigger(1.5f));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void MonitorLogsEventIdAndDebugValues()
        {
            Using((mc, errors) =>
            {
                Assert.Equal("", mc.GetDSPLog());
                Assert.True(mc.ResetSystemLog());
                Assert.Equal("", mc.GetDSPFaultLog());
                Assert.True(mc.ResetSystemFaultLog());
                Assert.Equal("", mc.GetMonSysLog());
                Assert.True(mc.ResetMonitorSystemLog());
                Assert.True(mc.ResetEventID());

                Assert.True(mc.SetDebug(new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }));
                Assert.Equal(new float[10], mc.GetDebug());                     // the emulator does not keep them
                Assert.False(mc.SetDebug(new float[3]));                        // ten values only, nothing sent
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void CommandsNotServedEndInTheClientsErrorPath()
        {
            Using((mc, errors) =>
            {
                // None of these commands is served, so each call falls back to an empty, -10,
                // invalid, epoch, NaN or zero result and raises one error. GetAllFieldNotes
                // reports under GetFieldNote, which is why that name appears twice in the nine
                // expected names.
                Assert.Empty(mc.GetAllFieldNotes());
                Assert.Equal(-10, mc.SetFieldNote(new FieldNoteCommandType { FieldNoteID = 1, Note = "breaker opened" }));
                Assert.False(mc.GetFieldNote(0).Valid);
                Assert.Equal(-10, mc.DeletFieldNote(1));
                Assert.Equal(new DateTime(1970, 1, 1), mc.GetFieldNoteUpdateTime());
                Assert.Equal(-10, mc.ForceShutDown());
                Assert.True(float.IsNaN(mc.GetNTPDailyCorrrection()));
                Assert.Equal(0L, mc.GetFileSize2("EmulatorTest", "ES1.lgd"));
                Assert.Empty(mc.ReadCalADS2().Values);
                Assert.Equal(new[] { "GetFieldNote", "SetFieldNote", "GetFieldNote", "DeletFieldNote", "GetFieldNoteUpdateTime", "ForceShutDown", "GetNTPDailyCorrrection", "GetFileSize2", "ReadCalADS2" },
                    errors.Select(e => e.CustomMessage.Split('(')[0]));
                Assert.All(errors, e => Assert.Contains("() returned 0, expected", e.CustomMessage));
                // An unserved command leaves the connection usable.
                Assert.True(mc.TestConnect());
            });
        }
    }

    /// <summary>A monitor on a free loopback port for replies the emulator never gives: each request [u16 cmd][u16 len][payload] gets
    /// [cmd+1][len][answer(cmd)], or no reply when answer returns null. Dispose closes the port and every connection.</summary>
    sealed class StandInMonitor : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; Port reads back the one chosen once
        /// Start has run.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Every accepted socket is kept here so that Dispose can close it. The list is locked
        /// because the accept thread adds to it while Dispose may read it.
        /// </summary>
        readonly List<Socket> accepted = new List<Socket>();
        public ushort Port { get { return (ushort)((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// The listener starts before the constructor returns, so Port is valid and clients can
        /// connect at once. Each accepted connection is served on its own background thread, and no
        /// thread keeps the process alive.
        /// </summary>
        public StandInMonitor(Func<ushort, byte[]> answer)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket s = listener.AcceptSocket();
                        lock (accepted) accepted.Add(s);
                        new Thread(() => Serve(s, answer)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }                                           // stopped
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads each 4-byte header, waiting up to 60 seconds. The loop ends on the first short
        /// read, which happens when the connection is closed or times out.
        /// </summary>
        static void Serve(Socket s, Func<ushort, byte[]> answer)
        {
            try
            {
                byte[] head;
                while ((head = NorvoRo.Helpers.Helpers.ReadExact(s, 4, TimeSpan.FromSeconds(60))).Length == 4)
                {
                    // The payload length is the header's second ushort; the payload is read only
                    // to consume it and is then discarded.
                    NorvoRo.Helpers.Helpers.ReadExact(s, BitConverter.ToUInt16(head, 2), TimeSpan.FromSeconds(5));
                    ushort cmd = BitConverter.ToUInt16(head, 0);
                    byte[] reply = answer(cmd);
                    // BitConverter writes in the machine's byte order, little-endian on usual
                    // hardware, for the reply code cmd + 1, the length and the answer bytes.
                    if (reply != null) s.Send(BitConverter.GetBytes((ushort)(cmd + 1)).Concat(BitConverter.GetBytes((ushort)reply.Length)).Concat(reply).ToArray());
                }
            }
            catch (Exception) { }                                               // closed
        }

        /// <summary>
        /// Stopping the listener makes AcceptSocket throw and ends the accept loop. Closing each
        /// socket ends its Serve loop on the next read.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (accepted) foreach (Socket s in accepted) s.Close();
        }
    }
}
