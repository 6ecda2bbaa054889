/*
 * Tests run MonitorConnection against the emulator the "Emulator" collection fixture starts,
 * checking that each request family is answered and parsed into the expected struct. Using opens a
 * fresh connection per job and disconnects in finally, so a failed assertion never leaves a
 * connection open. Expected numbers follow from the fixture's ES1.lgd snapshot through RMS and
 * power calculations, or from fixed records the emulator serves. Some tests change monitor state
 * (sample state, peripheral configuration, analog gain). They share the collection, so they never
 * run in parallel with other emulator tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoRo.Cx;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>MonitorConnection against the emulator on loopback: each struct family answered and parsed</summary>
    [Collection("Emulator")]
    public class EmulatorTests
    {
        readonly EmulatorFixture emu;
        public EmulatorTests(EmulatorFixture emu) { this.emu = emu; }

        static void Using(Action<MonitorConnection> job)
        {
            MonitorConnection mc = new MonitorConnection("127.0.0.1", EmulatorFixture.Port);
            Assert.True(mc.Connect());
            // The job runs inside try so Disconnect also happens when an assertion in it throws.
            try { job(mc); } finally { mc.Disconnect(); }
        }

        [Fact]
        public void ConnectsAndReadsTheVersions()
        {
            Using(mc =>
            {
                Assert.True(mc.TestConnect());
                Assert.Equal("Emulator Ver1.1", mc.GetVersions()[0]);
            });
        }

        [Fact]
        public void DisplayValuesComeFromTheSnapshotThroughPowerMath()
        {
            Using(mc =>
            {
                DispValsType dv = mc.GetDisplayValues();
                Assert.Equal(0, dv.stat);
                // Precision 0 rounds both values to whole numbers. Channel 0 is a line-to-line
                // voltage (294.156/√2 ≈ 208) and channel 3 a line-to-neutral one (169.705/√2 ≈
                // 120).
                Assert.Equal(208.0, dv.volts[0], 0);
                Assert.Equal(120.0, dv.volts[3], 0);
                Assert.Equal(7.07, dv.curr[0], 1);
                // Channel 0's voltage angle is expected near 240 degrees, with a small window
                // because the phase is shifted by whole samples.
                Assert.InRange(dv.voltsangle[0], 239f, 242f);
                Assert.Equal(60.0, dv.acfreqchans[0], 1);

                PowerDispVals2Type pv2 = mc.GetPowerDisplayValues2();
                Assert.InRange(pv2.realpower[0], 840f, 855f);                 // 120 V x 7.07 A in phase
                // 120 V times the summed RMS currents 7.07 + 5.66 + 4.95 = 17.68 A gives about
                // 2121 VA.
                Assert.InRange(pv2.apppower[3], 2110f, 2130f);                // the three phases
                Assert.InRange(pv2.pf[0], 0.99f, 1.0f);
                Assert.InRange(pv2.fundpf[0], 0.99f, 1.0f);
                // The older and newer power requests must report the same real power for the same
                // channel.
                Assert.Equal(pv2.realpower[3], mc.GetPowerDisplayValues().realpower[3]);

                FundDispValsType fv = mc.GetPhaseRotations();
                // Rounded fundamental magnitudes: three line-to-neutral channels at 120 and one
                // line-to-line at 208.
                Assert.Equal(new[] { 120.0, 120.0, 120.0, 208.0 }, fv.mag.Take(4).Select(m => Math.Round(m)));
                Assert.InRange(fv.angle[1], 239f, 242f);                     // FakeSnapShot shifts by whole samples
                Assert.InRange(fv.angle[2], 119f, 122f);
            });
        }

        [Fact]
        public void HaltedSamplingSendsNoValues()
        {
            Using(mc =>
            {
                // Halting makes the display request return stat -1 with no values. Switching back
                // to Logging restores stat 0 for the other tests.
                Assert.True(mc.SetSampleState(MonitorSampleState.Halted));
                Assert.Equal(-1, mc.GetDisplayValues().stat);
                Assert.True(mc.SetSampleState(MonitorSampleState.Logging));
                Assert.Equal(0, mc.GetDisplayValues().stat);
            });
        }

        [Fact]
        public void PeripheralsAnswerWithTheirRecords()
        {
            Using(mc =>
            {
                GEN2PeriphConfig pc = mc.GetPeripheralConfig2();
                // Eight peripheral records in a fixed order, pids 1–6, 50000 and 8, with types
                // running 2 through 9.
                Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6, 50000, 8 }, pc.pconfig.Select(p => p.pid));
                Assert.Equal(new uint[] { 2, 3, 4, 5, 6, 7, 8, 9 }, pc.pconfig.Select(p => p.ptype));

                PeriphNoteType[] notes = mc.GetPeripheralNotes();            // 36-byte records: 6 pids, 10 notes of 50000, pid 8
                // Counting the notes: six single notes take indices 0–5, the ten notes of pid
                // 50000 take 6–15, and pid 8 is 16, for 17 records.
                Assert.Equal(50000u, notes[6].pid);
                Assert.Equal(8u, notes[16].pid);
                // The second notes request must return the same 17 records.
                Assert.Equal(17, mc.GetPeripheralNotes2().Length);

                PeriphTempHumType th = mc.ReadTemperatureHumidity(1);       // pid 1 reports the monitor's own ambient values
                Assert.Equal(0, th.retval);
                Assert.InRange(th.tempval, 71.7f, 72.3f);
                Assert.Equal(0, mc.ReadDust(3).retval);
                // Pid 1 has no IP address to report, so the status is -1.
                Assert.Equal(-1, mc.GetPeripheralIPAddress(1).StatusCode);
            });
        }

        [Fact]
        public void PeripheralConfigIsWrittenAndReadBack()
        {
            Using(mc =>
            {
                // The current configuration is saved first and written back at the end, so the
                // other tests still see the emulator's eight records.
                GEN2PeriphConfig before = mc.GetPeripheralConfig2();
                GEN2PeriphConfig mine = new GEN2PeriphConfig();
                mine.pconfig = new[] { new PeriphConfigStruct { pid = 1, ptype = 2 }, new PeriphConfigStruct { pid = 77, ptype = 3 } };
                // The write replaces the whole list, so only the two pids written come back.
                Assert.True(mc.SetPeripheralConfig2(mine));
                Assert.Equal(new uint[] { 1, 77 }, mc.GetPeripheralConfig2().pconfig.Select(p => p.pid));
                Assert.True(mc.SetPeripheralConfig2(before));
            });
        }

        [Fact]
        public void SiteFilesAndSiteInfoComeFromTheLogsDirectory()
        {
            Using(mc =>
            {
                Assert.Contains("ES1.lgd", mc.GetFileList("EmulatorTest"));
                GetSiteInfoMessType info = mc.GetSiteInfo2("EmulatorTest");
                // Only ES1.lgd is in the site folder here, since the other tests in this
                // collection delete what they add. Its 46164 bytes are the site size.
                Assert.Equal(46164ul, info.sitesize);
            });
        }

        [Fact]
        public void TimeZoneAndAnalogConfigStructsAreParsed()
        {
            Using(mc =>
            {
                TIME_ZONE_INFORMATION tz = mc.GetTimeZone();
                // Bias is minus the local standard offset in minutes, so UTC+1 gives -60.
                Assert.Equal(-(int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes, tz.Bias);

                HFLFChanCalType cal = mc.GetAnalogConfig();
                // Low-frequency offsets are centred at -32768 and high-frequency ones at -2048.
                // Index 9 shows the high-frequency array has at least ten entries.
                Assert.Equal(-32768, cal.lfcal[0].offset);
                Assert.Equal(-2048, cal.hfcal[9].offset);
                cal.lfcal[2].gain = 1.25f;
                Assert.True(mc.SetAnalogConfig(cal));
                // 1.25 is exactly representable as a float, so the written gain must come back
                // bit-equal.
                Assert.Equal(1.25f, mc.GetAnalogConfig().lfcal[2].gain);
            });
        }

        [Fact]
        public void MonitorValueClassesParseTheReplies()
        {
            Using(mc =>
            {
                ADSValues ads = mc.ReadADS();
                // ADS readings: 17 channels, the first at 0 and the second at the midpoint 32768.
                Assert.Equal(17, ads.Values.Length);
                Assert.Equal(0, ads.Values[0]);
                Assert.Equal(32768, ads.Values[1]);
                Assert.Equal(3, mc.GetSingleLogsPercentFull().Percent.Length);
                // A zero total size is how the reply looks when no SD card is configured.
                Assert.Equal(0u, mc.GetSD_Status().TotalSize);            // no SD card configured
                ZBCxTriggerResults zb = mc.GetZBrickTriggerResults();
                Assert.Equal(7, zb.Results.Length);
                Assert.Equal(0f, zb.Results[0]);
            });
        }

        [Fact]
        public void CommandsTheEmulatorDoesNotServeReportAWrongReply()
        {
            Using(mc =>
            {
                // Each of the four commands the emulator does not serve raises one MonitorError
                // and returns an empty result instead of throwing.
                List<MonitorErrorEventArgs> errors = new List<MonitorErrorEventArgs>();
                mc.MonitorError += (s, e) => errors.Add(e);
                Assert.Empty(mc.ReadADS2().Values);
                Assert.Empty(mc.GetGainTestCurrent(0).Values);
                Assert.Empty(mc.DoCMD_GET_G6DISPLAY().Data);
                Assert.Empty(mc.GetRaidStatus().Data);
                Assert.Equal(4, errors.Count);
                Assert.Contains("returned 0", errors[0].CustomMessage);
                // After four wrong replies the same connection must still answer, so no error
                // closes it.
                Assert.True(mc.TestConnect());                                 // the connection is still served
            });
        }

        [Fact]
        public void ClientAndEmulatorAgreeWhereTheyUsedToDiffer()
        {
            Using(mc =>
            {
                Assert.True(mc.SetLogsDir(LogsDirEnum.DEFAULT_LOGS_DIR));
                SysConfigType cfg = mc.GetSysConfig();
                // The invert-current setting read from the system configuration is sent back
                // unchanged and must be accepted.
                Assert.True(mc.SetInvertCurrent(cfg.invertcurr));
                Assert.True(mc.SetHFTrigger(1, 100, 200));
                // The debug reply parses as ten floats, all zero.
                Assert.Equal(new float[10], mc.GetDebug());
            });
        }
    }
}
