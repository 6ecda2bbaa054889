/*
 * Tests exercise MonitorExtendedFunctions and RxFileTracker against the shared emulator, and one
 * test uses a scripted StandInMonitor to check the snapshot timeout. Using wraps a connection in
 * MonitorExtendedFunctions and collects every MonitorError message, so tests can assert there were
 * none. Halted halts sampling, saves the system and alarm configurations, runs the job, and in
 * finally restores both and resumes Logging. Results are checked against files on disk: free space
 * from the logs folder, downloads compared byte for byte, and field notes appended and read back.
 * The constructor and Dispose keep the site folder as they found it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NorvoRo.Cx;
using NorvoRo.Cx_Emulator;
using NorvoRo.Logs;
using NorvoRo.Logs.Entries;
using NorvoRo.Mixed;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>MonitorExtendedFunctions and RxFileTracker against the emulator. Each test adds Event.lgd, RMSV1.lgd and
    /// Snapshots.lgd (LogSiteFiles) to the site folder beside the fixture's ES1.lgd, and removes what it added</summary>
    [Collection("Emulator")]
    public class ExtendedFunctionsTests : IDisposable
    {
        readonly EmulatorFixture emu;
        readonly string[] before;
        readonly string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvoro-ext-" + Guid.NewGuid().ToString("N"))).FullName;   // not TempDir: the log tests' Cleanup, run in parallel, deletes those

        public ExtendedFunctionsTests(EmulatorFixture emu)
        {
            this.emu = emu;
            // The file list is taken before the three logs are written. Dispose can then delete
            // whatever a test added, including the three logs and any FieldNotes.lgd, without
            // touching ES1.lgd.
            before = Directory.GetFiles(emu.SiteDir);
            File.WriteAllBytes(Path.Combine(emu.SiteDir, "Event.lgd"), LogSiteFiles.EventLgd());
            File.WriteAllBytes(Path.Combine(emu.SiteDir, "RMSV1.lgd"), LogSiteFiles.Floats(80, 3, 3));
            File.WriteAllBytes(Path.Combine(emu.SiteDir, "Snapshots.lgd"), LogSiteFiles.Snapshots(3, 5));
        }

        public void Dispose()
        {
            // Deleting by difference also removes files a test created through the monitor, such
            // as field notes.
            foreach (string f in Directory.GetFiles(emu.SiteDir).Except(before)) File.Delete(f);
            Directory.Delete(local, true);
        }

        static void Using(Action<MonitorExtendedFunctions, List<string>> job)
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port);
            Assert.True(mc.Connect());
            List<string> errors = new List<string>();
            MonitorExtendedFunctions mef = new MonitorExtendedFunctions(mc);
            mef.MonitorError += (s, e) => errors.Add(e.CustomMessage);
            // The extended-functions object is disposed before the connection it wraps is closed.
            try { job(mef, errors); } finally { mef.Dispose(); mc.Disconnect(); }
        }

        /// <summary>Runs job with the monitor halted (configurations are written only then), then puts the configuration back</summary>
        static void Halted(MonitorConnection mc, Action job)
        {
            // Configurations are written only while halted. Both configurations are captured
            // before the job so finally can undo any change it makes.
            Assert.True(mc.SetSampleState(MonitorSampleState.Halted));
            SysConfigType sys = mc.GetSysConfig();
            AlarmConfigType alarms = mc.GetAlarmConfig();
            try { job(); }
            finally { mc.SetSysConfig(sys); mc.SetAlarmConfig(alarms); mc.SetSampleState(MonitorSampleState.Logging); }
        }

        void AssertSameFiles(string dir)
        {
            // Each site file must match, byte for byte, the file of the same name in dir. The
            // count check then rules out extra files in dir.
            foreach (string f in Directory.GetFiles(emu.SiteDir))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(dir, Path.GetFileName(f))));
            Assert.Equal(Directory.GetFiles(emu.SiteDir).Length, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void LogsFreePercentComesFromTheLogsDirectory()
        {
            Using((mef, errors) =>
            {
                // Free percent is 100 × (total − used) / total, where used is every byte under the
                // logs folder. With 1000 total and 250 used, that is 75.
                double total = SettingsHandler.Settings.NAND_Size_Bytes;
                double used = Directory.GetFiles(emu.LogsDir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                Assert.Equal(100.0 * (total - used) / total, mef.GetLogsFreePercent(), 9);
            });
        }

        [Fact]
        public void SetSiteIDKeepsTheRestOfTheSystemConfig()
        {
            Using((mef, errors) => Halted(mef.MonitorConnection, () =>
            {
                MonitorConnection mc = mef.MonitorConnection;
                SysConfigType old = mc.GetSysConfig();
                Assert.True(mef.SetSiteID(" Panel 4 "));                   // trimmed; the emulator knows no site of that name
                SysConfigType now = mc.GetSysConfig();
                Assert.Equal("Panel 4", now.SiteID);
                Assert.Equal("Panel 4", mc.GetSiteID());
                now.SiteID = old.SiteID;
                // With the old SiteID put back, the serialized configurations must be byte-equal,
                // which shows SetSiteID changed nothing else.
                Assert.Equal(old.ToBytes(), now.ToBytes());
                Assert.Empty(errors);
            }));
        }

        [Fact]
        public void ASiteIDThatIsTooLongIsRefused()
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port);
            Assert.True(mc.Connect());
            MonitorExtendedFunctions mef = new MonitorExtendedFunctions(mc);    // nobody listens to MonitorError
            try
            {
                Halted(mc, () =>
                {
                    // Passing false as the second argument still refuses the long ID, and the site
                    // ID stays "EmulatorTest". The handler is attached only afterwards, for the
                    // next call.
                    Assert.False(mef.SetSiteID("Panel 4 in the north wing", false));
                    Assert.Equal("EmulatorTest", mc.GetSysConfig().SiteID);
                    List<string> errors = new List<string>();
                    mef.MonitorError += (s, e) => errors.Add(e.CustomMessage);
                    // The pipe character is refused even though the text is short, and exactly one
                    // message is raised.
                    Assert.False(mef.SetSiteID("Panel|4"));
                    Assert.Equal(new[] { "SiteID: 'Panel|4' is too long or contains invalid characters." }, errors);
                });
            }
            finally { mef.Dispose(); mc.Disconnect(); }
        }

        [Fact]
        public void OffsetTestsReadTheAnalogInputs()
        {
            Using((mef, errors) =>
            {
                MMAextended[] offsets;
                Assert.True(mef.GetOffsetTest(out offsets));
                Assert.Equal(32768, offsets[0].Avg);                      // the emulator centres every input at 32768
                Assert.Equal(0, offsets[14].Range);

                // The file is deleted first so it holds only the lines written by this run of
                // OffsetTestDT.
                File.Delete(mef.OffsetTestFilename);
                MMAextended[] dt = mef.OffsetTestDT(32700);
                Assert.Equal(32768, dt[9].Avg);
                string[] lines = File.ReadAllLines(mef.OffsetTestFilename);
                Assert.Equal(51, lines.Length);                          // column names and 50 readings
                Assert.StartsWith("L1->L2\tL3->L1\t", lines[0]);
                // Each reading minus the given 32700: 32768 − 32700 = 68.
                Assert.StartsWith("68\t68\t", lines[1]);                  // normalized around 32700
                File.Delete(mef.OffsetTestFilename);

                int boxes = 0;
                // OffsetTest shows a modal message box. Its message loop fires this WinForms
                // timer, which closes the first new box found and counts it.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
                // Forms already open are excluded so the timer closes only a box this call opens.
                List<Form> others = Application.OpenForms.Cast<Form>().ToList();          // forms other tests left open or open meanwhile
                closer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Except(others).Where(f => f.GetType().Name.Contains("MessageBox"))) { boxes++; f.Close(); break; } };
                closer.Start();
                mef.OffsetTest();                                         // shows the comparison in a message box
                closer.Dispose();
                Assert.Equal(1, boxes);
                Assert.Single(errors);                                     // and reports it; no channel out of specification
                // The report lists each channel with its reading, comparison value and difference.
                Assert.Contains("Volts 1: \t 32768\t-32768\t0", errors[0]);
                Assert.Contains("Curr 5: \t 32768\t32768\t0", errors[0]);
            });
        }

        [Fact]
        public void SerialNumberComesFromTheSystemConfig()
        {
            Using((mef, errors) =>
            {
                // An empty argument makes the serial number come from the system configuration. A
                // non-empty one is returned unchanged.
                Assert.Equal("EPA00000", mef.GetSerialNumber(""));
                Assert.Equal("Rx1234", mef.GetSerialNumber("Rx1234"));
            });
        }

        [Fact]
        public void CalibrationFileIsUploadedInBlocks()
        {
            Using((mef, errors) =>
            {
                string pdf = Path.Combine(local, "cert_RxEPA00000-1.pdf");
                File.WriteAllBytes(pdf, new byte[MonitorConnection.MAX_BLOCKSIZE + 1000]);   // two blocks
                Assert.True(mef.UploadCalibrationFile(pdf));
                // A missing file returns false without raising MonitorError, as the empty error
                // list shows.
                Assert.False(mef.UploadCalibrationFile(Path.Combine(local, "missing.pdf")));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void TriggeredSnapshotArrivesThroughTheEvent()
        {
            Using((mef, errors) =>
            {
                // SnapShotComplete may be raised on another thread, so the test waits up to five
                // seconds on a reset event instead of checking right away.
                ManualResetEvent done = new ManualResetEvent(false);
                SnapshotEventArgs got = null;
                mef.SnapShotComplete += (s, e) => { got = e; done.Set(); };
                Assert.True(mef.TriggerSnapShot("panel 4"));
                Assert.True(done.WaitOne(5000));
                Assert.Equal(1u, got.EventID);                            // the emulator's snapshot is ES1.lgd
                Assert.Equal("panel 4", got.Tag);
                Assert.Equal(File.ReadAllBytes(Path.Combine(emu.SiteDir, "ES1.lgd")), got.SnapshotData);
                Assert.Equal(294.156f, SnapshotEntry.ParseESXFile(got.SnapshotData, 0).VoltageValues[0].Max(), 3);

                List<SnapshotIDEntry> ids = new RxFileTracker<SnapshotIDEntry>("Snapshots.lgd").GrabAndParse(mef.MonitorConnection);
                // ids[1] is the second entry in Snapshots.lgd. Its snapshot is rebuilt from that
                // file, not requested from the monitor.
                SnapshotEntry snap = mef.SnapshotFromID(ids[1], "Snapshots.lgd");
                Assert.Equal(5u, snap.EventID);
                Assert.True(snap.CompleteSnapshot);
                Assert.Equal(500f, snap.VoltageValues[0][2], 3);          // 500 * sin(90 deg) + channel 0
            });
        }

        [Fact]
        public void ASnapshotTheMonitorStopsAnsweringForFreesTheWorker()
        {
            byte[] taken = new byte[12];                                        // status 0, snapshot ES0.lgd, time 0
            // The monitor never replies to the log-file request (null), answers the snapshot
            // request with the 12 bytes, and answers every other command with an empty reply.
            using (StandInMonitor monitor = new StandInMonitor(cmd => cmd == (ushort)MsgCmds.CMD_GET_EXTLOGFILE ? null : cmd == (ushort)MsgCmds.CMD_TAKE_SNAPSHOT ? taken : new byte[0]))
            {
                MonitorConnection mc = new MonitorConnection("127.0.0.1", monitor.Port);
                Assert.True(mc.Connect());
                MonitorExtendedFunctions mef = new MonitorExtendedFunctions(mc);
                bool completed = false;
                mef.SnapShotComplete += (s, e) => completed = true;
                Assert.True(mef.TriggerSnapShot(null));
                // While the first snapshot waits for its file, another trigger is refused.
                Assert.False(mef.TriggerSnapShot(null));                        // the first one is waiting
                int waited = 0;
                while (!mef.TriggerSnapShot(null) && waited++ < 100) Thread.Sleep(100);
                Assert.True(waited < 100);                                      // free again once no reply came within 5 s
                // The timed-out snapshot never raises SnapShotComplete.
                Assert.False(completed);
                mef.Dispose();
            }
        }

        [Fact]
        public void EventLogAndFieldNotesOfTheActiveSite()
        {
            Using((mef, errors) =>
            {
                RxFile<EventLogEntry> log = mef.GetActiveEventLog();
                // OriginalFilename is relative to the logs folder: site folder, then file name.
                Assert.Equal(Path.Combine("EmulatorTest", "Event.lgd"), log.OriginalFilename);
                // The third tab-separated field of each entry's text is its event name.
                Assert.Equal(new[] { "Start", "RMS Sag", "Snapshot" }, log.Entries.Select(e => e.ToASCII().Split('\t')[2]));

                // OpenActiveEventLog copies the log to Event.log in the temp folder before opening
                // it. Opening may fail with Win32Exception, but the copy must still match.
                Exception open = Record.Exception(() => mef.OpenActiveEventLog());
                Assert.Equal(LogSiteFiles.EventLgd(), File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "Event.log")));
                if (open != null) Assert.IsType<Win32Exception>(open);   // no program here opens a .log file
                File.Delete(Path.Combine(Path.GetTempPath(), "Event.log"));

                Assert.Empty(mef.GetFieldNotes().Entries);                 // no FieldNotes.lgd yet: Event.lgd's header
                // Each append writes to the active site's FieldNotes.lgd, creating it on the first
                // call.
                Assert.True(mef.AppendFieldNote(new FieldNoteEntry(LogSiteFiles.Start, -1, "Panel opened")));
                Assert.True(mef.AppendFieldNote(new FieldNoteEntry(LogSiteFiles.Start.AddMinutes(5), 2, "Probe moved")));
                RxFile<FieldNoteEntry> notes = mef.GetFieldNotes();
                Assert.Equal(new[] { "Panel opened", "Probe moved" }, notes.Entries.Select(n => n.Note));
                Assert.Equal(2, notes.Entries[1].EventID);
                // The new file's header carries the monitor's serial number.
                Assert.Equal("EPA00000", notes.HeaderObject.m_EPAID);
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void SitesAreDownloadedByteForByte()
        {
            Using((mef, errors) =>
            {
                List<FileStatusEventArgs> status = new List<FileStatusEventArgs>();
                mef.DownloadStatusChanged += (s, e) => status.Add(e);
                string site = Path.Combine(local, "site");
                Directory.CreateDirectory(site);
                Assert.True(mef.DownloadSite("EmulatorTest", site));
                AssertSameFiles(site);
                int files = Directory.GetFiles(emu.SiteDir).Length;
                // StartedProcessing reports files in order, with indexes from 1 up to the number
                // of files in the site folder.
                Assert.Equal(Enumerable.Range(1, files), status.Where(e => e.EventType == FileStatusEvents.StartedProcessing).Select(e => (int)e.CurrentIndex));
                // The last progress report for ES1.lgd shows all 46164 bytes.
                Assert.Contains(status, e => e.EventType == FileStatusEvents.FilePercentage && e.Name == "ES1.lgd" && e.CurrentIndex == 46164);

                // again: each existing file is offered to SaveFileEvent; "always" overwrites the rest without asking
                File.WriteAllText(Path.Combine(site, "Event.lgd"), "changed here");
                List<string> asked = new List<string>();
                // The handler answers ALWAYS, so it is asked once and the remaining existing files
                // are overwritten without further prompts. That overwrites "changed here" as well.
                mef.SaveFileEvent += (object s, ref FileDialogEventArgs e) => { asked.Add(Path.GetFileName(e.Filename)); e.OverwriteFileState = OverwriteFileStates.ALWAYS; return true; };
                Assert.True(mef.DownloadSite("EmulatorTest", site));
                Assert.Single(asked);
                AssertSameFiles(site);

                status.Clear();
                // DownloadAll puts each site in a subfolder named after it. One Finished event
                // with a total of 1 means the emulator serves one site.
                Assert.True(mef.DownloadAll(local));                     // every site of the monitor into a folder of its name
                AssertSameFiles(Path.Combine(local, "EmulatorTest"));
                FileStatusEventArgs finished = status.Single(e => e.EventType == FileStatusEvents.Finished);
                Assert.Equal(1u, finished.TotalIndex);
                Assert.Equal("EmulatorTest", finished.Name);
                // A destination folder that does not exist makes DownloadSite return false, yet no
                // MonitorError is raised.
                Assert.False(mef.DownloadSite("EmulatorTest", Path.Combine(local, "missing")));
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void DefaultConfigsForANewSiteAreWrittenAndReadBack()
        {
            Using((mef, errors) => Halted(mef.MonitorConnection, () =>
            {
                MonitorConnection mc = mef.MonitorConnection;
                SysConfigType sys = mc.GetSysConfig();
                // These settings are moved off their defaults first, so the checks below prove the
                // defaults were written rather than left in place.
                sys.rmsvlograte = 60; sys.snapshotdelay = 10; sys.EnableAlarms = 1; sys.invertcurr[2] = -1;
                Assert.True(mc.SetSysConfig(sys));
                Assert.True(mc.SetSysConfig(MonitorExtendedFunctions.DefaultSysConfigForNewSite(mc.GetSysConfig())));
                SysConfigType back = mc.GetSysConfig();
                Assert.Equal(300, (int)back.rmsvlograte);
                Assert.Equal(300, (int)back.snapshotdelay);
                Assert.Equal(0, (int)back.EnableAlarms);
                // The inverted channel set to -1 is reset to 1. The site ID is left alone.
                Assert.Equal(1f, back.invertcurr[2]);
                Assert.Equal("EmulatorTest", back.SiteID);                // kept

                AlarmConfigType alarms = mc.GetAlarmConfig();
                // Quiet time and email port are likewise moved off their defaults first. The
                // defaults restore 60 and 25.
                alarms.quiettime = 5; alarms.emailport = 587;
                Assert.True(mc.SetAlarmConfig(alarms));
                Assert.True(mc.SetAlarmConfig(MonitorExtendedFunctions.DefaultAlarmConfigForNewSite(mc.GetAlarmConfig())));
                AlarmConfigType aback = mc.GetAlarmConfig();
                Assert.Equal(60, (int)aback.quiettime);
                Assert.Equal(25, (int)aback.emailport);
                Assert.Equal("alarm@norvoro.example", aback.fromemailaddr);
            }));
        }

        [Fact]
        public void FileTrackerFetchesOnlyWhatWasAdded()
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port);
            Assert.True(mc.Connect());
            try
            {
                List<uint> sizes = new List<uint>();
                // A progress event with CurrentIndex 0 starts a transfer. Its TotalIndex, the
                // number of bytes requested, is recorded.
                mc.DownloadStatusChanged += (s, e) => { if (e.CurrentIndex == 0) sizes.Add(e.TotalIndex); };
                RxFileTracker<EventLogEntry> tracker = new RxFileTracker<EventLogEntry>("Event.lgd");
                Assert.Equal(3, tracker.GrabAndParse(mc).Count);
                // An 83-byte header plus three 36-byte entries: 83 + 108 = 191 bytes read so far.
                Assert.Equal(83u + 3 * 36, tracker.LastByteIDX);

                // Skipping the header and the first entry leaves the last two entries, 72 bytes.
                // Appending them gives five entries.
                byte[] more = LogSiteFiles.EventLgd().Skip(83 + 36).ToArray();    // two more entries at the end
                using (FileStream f = new FileStream(Path.Combine(emu.SiteDir, "Event.lgd"), FileMode.Append)) f.Write(more, 0, more.Length);
                List<EventLogEntry> added = tracker.GrabAndParse(mc);
                Assert.Equal(new[] { "RMS Sag", "Snapshot" }, added.Select(e => e.ToASCII().Split('\t')[2]));
                Assert.Equal(5, tracker.EntryList.Count);
                // The first request fetched 191 bytes, the second only the 72 appended after
                // LastByteIDX.
                Assert.Equal(new uint[] { 83 + 3 * 36, 2 * 36 }, sizes);        // the second call asked for the new bytes only
                // With nothing appended since, the tracker returns no entries.
                Assert.Empty(tracker.GrabAndParse(mc));
            }
            finally { mc.Disconnect(); }
        }
    }
}
