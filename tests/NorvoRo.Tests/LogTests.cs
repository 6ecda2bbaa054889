/*
 * Checks that RxSite and RxZipSite load every log type from a folder or zip, and that single files
 * parse from binary and ASCII. It also checks that entries, headers and snapshot waveforms are
 * written back byte for byte or line for line. Sites come from LogSiteFiles, so expected numbers
 * follow from entry index times ten plus field number. xUnit disposes the class instance after
 * each test, and Dispose calls Cleanup to delete that test's folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NorvoRo.Logs;
using NorvoRo.Logs.Entries;
using Xunit;
using static NorvoRo.Tests.LogSiteFiles;

namespace NorvoRo.Tests
{
    [Collection("Log files")]
    public class LogTests : IDisposable
    {
        public void Dispose() { Cleanup(); }

        [Fact]
        public void ParseDirectoryLoadsEveryLogType()
        {
            string dir = MakeSite();
            RxSite site = new RxSite(dir);
            site.ParseDirectory();

            Assert.Equal(3, site.EventLog.Entries.Count);
            Assert.Equal(EventType.EVT_RMS_VOLT_SAG, site.EventLog.Entries[1].EventType);
            Assert.Equal(500u, site.EventLog.Entries[1].millis);
            // RMSC and THD count one more than their rows because the LogInterval line is an
            // entry: 2+1 and 3+1.
            Assert.Equal(new[] { 3, 3, 2, 2, 2, 4, 2 }, new[] { site.RMSV[0].Entries.Count, site.RMSC[0].Entries.Count, site.Frequency[0].Entries.Count,
                site.Harmonics[0].Entries.Count, site.PhaseAngle[0].Entries.Count, site.THD[0].Entries.Count, site.Power[0].Entries.Count });
            // Entry 2, first field: 2*10 + 0 + 1 = 21.
            Assert.Equal(21f, site.RMSV[0].Entries[2].Min);
            // Entry 0 is the interval line, so Entries[2] is row 1, whose fourth field is 14.5.
            Assert.Equal(14.5f, site.RMSC[0].Entries[2].Peak);
            Assert.Equal(new[] { 2, 3, 2, 2, 2, 2, 2 }, new[] { site.PerTH[0].Entries.Count, site.PerDC[0].Entries.Count, site.PerHT[0].Entries.Count,
                site.PerAP[0].Entries.Count, site.PerDU[0].Entries.Count, site.PerDA[0].Entries.Count, site.PerDX[0].Entries.Count });
            Assert.Equal(new[] { 2, 1, 2, 2, 2, 2 }, new[] { site.Snapshots.Entries.Count, site.SwellSnapshots.Entries.Count, site.SymmetricalComponent.Entries.Count,
                site.FundamentalVector.Entries.Count, site.FieldNotes.Entries.Count, site.Alarm.Entries.Count });
            Assert.Equal("Probe moved", site.FieldNotes.Entries[1].Note);
            Assert.Equal(new[] { 2, 2, 2, 3, 3 }, new[] { site.HFEC.Entries.Count, site.HFEH.Entries.Count, site.HFEL.Entries.Count,
                site.MonSysLog.Entries.Count, site.DSPLog.Entries.Count });
            // All 26 files written by MakeSite are listed.
            Assert.Equal(26, site.SiteFilenames.Count);
            // DirectorySize equals the summed lengths of the folder's files.
            Assert.Equal((ulong)Directory.GetFiles(dir).Sum(f => new FileInfo(f).Length), site.DirectorySize);
        }

        [Fact]
        public void ZippedSiteLoadsEveryLogType()
        {
            string dir = MakeSite();
            // After the rename the zip loader must still find two snapshots under SnapShots.lgd.
            File.Move(Path.Combine(dir, "Snapshots.lgd"), Path.Combine(dir, "SnapShots.lgd"));
            string zip = Path.Combine(TempDir(), "site.cxz");
            ZipFile.CreateFromDirectory(dir, zip);
            RxZipSite site = new RxZipSite(zip);
            site.ParseZipFile();

            Assert.Equal(3, site.EventLog.Entries.Count);
            Assert.Equal(new[] { 3, 3, 2, 2, 2, 4, 2 }, new[] { site.RMSV[0].Entries.Count, site.RMSC[0].Entries.Count, site.Frequency[0].Entries.Count,
                site.Harmonics[0].Entries.Count, site.PhaseAngle[0].Entries.Count, site.THD[0].Entries.Count, site.Power[0].Entries.Count });
            Assert.Equal(new[] { 2, 3, 2 }, new[] { site.PerTH[0].Entries.Count, site.PerDC[0].Entries.Count, site.PerHT[0].Entries.Count });
            Assert.Equal(new[] { 2, 1, 2, 2, 2 }, new[] { site.Snapshots.Entries.Count, site.SwellSnapshots.Entries.Count, site.FundamentalVector.Entries.Count,
                site.FieldNotes.Entries.Count, site.Alarm.Entries.Count });
            Assert.Equal(new[] { 2, 2, 2, 3, 3 }, new[] { site.HFEC.Entries.Count, site.HFEH.Entries.Count, site.HFEL.Entries.Count,
                site.MonSysLog.Entries.Count, site.DSPLog.Entries.Count });
            Assert.Equal(25, site.UsefullFileCount);   // SymmComp.log (only .lgd) is not taken

            // only the selected types, and a file that is no zip loads nothing
            site = new RxZipSite(zip);
            // With only the RMSVolts flag, unselected logs stay null or empty.
            site.ParseZipFile(ParsedRxSiteTypes.RMSVolts);
            Assert.Single(site.RMSV);
            Assert.Null(site.EventLog);
            Assert.Empty(site.PerTH);
            string ascii = Path.Combine(TempDir(), "ascii.zip");
            // A zip holding only an ASCII event log.
            using (ZipArchive z = ZipFile.Open(ascii, ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(z.CreateEntry("Event.log").Open()))
                    w.Write(EventLog());
            site = new RxZipSite(ascii);
            site.ParseZipFile();
            Assert.Equal(Start.AddMinutes(20), site.EventLog.MaxDate);
            // A plain .lgd file that is not a zip loads nothing and does not throw.
            site = new RxZipSite(Path.Combine(dir, "RMSV1.lgd"));
            site.ParseZipFile();
            Assert.Empty(site.RMSV);
        }

        [Fact]
        public void ZippedSiteReportsItsCalibrationCertificate()
        {
            string dir = TempDir();
            File.WriteAllBytes(Path.Combine(dir, "RMSV1.lgd"), Floats(80, 1, 3));
            File.WriteAllText(Path.Combine(dir, "RxCalCert.pdf"), "%PDF-1.4");
            string zip = Path.Combine(TempDir(), "site.cxz");
            ZipFile.CreateFromDirectory(dir, zip);
            RxZipSite site = new RxZipSite(zip);
            site.ParseZipFile();
            Assert.True(site.CalibrationCertificateAvailable);
            // The certificate is reported but not counted as a useful file.
            Assert.Equal(1, site.UsefullFileCount);
        }

        [Fact]
        public void ParseOneFileAndReadItsHeader()
        {
            string dir = MakeSite();
            string rmsv = Path.Combine(dir, "RMSV1.lgd");
            // An RMSV record is 4 + 3*4 = 16 bytes, so the 5 appended bytes make no record.
            File.AppendAllText(rmsv, "trunc");                       // an entry cut short is left out
            RxFile<RMSVEntry> v = RxSite.CreateFileFromBinary<RMSVEntry>(rmsv);
            Assert.Equal(3, v.Entries.Count);
            Assert.Equal(Start.AddMinutes(20), v.Entries[2].EntryDateTime);
            Assert.Equal("Site7", v.HeaderObject.m_SiteID);
            // A missing file gives an empty file object, not an exception.
            Assert.Empty(RxSite.CreateFileFromBinary<RMSVEntry>(Path.Combine(dir, "missing.lgd")).Entries);

            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a decimal comma; the expected 1.5 shows ASCII values still parse with a
            // dot. The finally restores the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // en-US files on a German PC
            RxFile<PerDCEntry> dc;
            try { dc = RxSite.CreateFileFromASCII<PerDCEntry>(Path.Combine(dir, "PerDC1.log")); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            // First field of rows 0, 1 and 2.
            Assert.Equal(new[] { 1.5f, 11.5f, 21.5f }, dc.Entries.Select(e => e.minval).ToArray());
            Assert.Equal("EPA7", dc.HeaderObject.m_EPAID);

            Type t = RxSite.GetTypeFromFileName("PerTH1.lgd");
#pragma warning disable 618
            PerTHEntry[] th = (PerTHEntry[])RxSite.CreateFileFromBinary(Path.Combine(dir, "PerTH1.lgd"), t);
#pragma warning restore 618
            Assert.Equal(new[] { 1f, 11f }, th.Select(e => e.temp).ToArray());
            RxFile<PerTHEntry> thFile = RxSite.CreateFileFromBinary<PerTHEntry>(Path.Combine(dir, "PerTH1.lgd"));
            // The extras start after the 80-byte base header, where Header(116) wrote int 1 and
            // the note.
            PerHeaderExtras extras = new PerHeaderExtras(thFile.Header, 80);
            Assert.Equal(1, extras.PeriphVersion);
            Assert.Equal("Probe on panel 4", extras.Notes[0]);

            RxFile<EventLogEntry> ev = RxSite.CreateFileFromBinary<EventLogEntry>(Path.Combine(dir, "Event.lgd"));
            // Event.lgd has the 83-byte header; its ushort 1 after the zero byte reads as the file
            // version.
            Assert.Equal(1, ev.HeaderObject2.m_FileVer);
            Assert.Equal("Cx", ev.HeaderObject2.m_Model);

            RxFile<THDEntry> thd = new RxFile<THDEntry>();
            thd.ParseASCIIData(AsciiHeader("THD1.log") + AsciiRows(2, 6), new LogHeaderEntry(typeof(THDEntry)), 0);
            // maxperc is the sixth field: rows 0 and 1 give 6.5 and 16.5.
            Assert.Equal(new[] { 6.5f, 16.5f }, thd.Entries.Select(e => e.maxperc).ToArray());
            RxFile<PowerEntry> pw = new RxFile<PowerEntry>();
            // 80 is the header length to skip before the records.
            pw.ParseByteData(Floats(80, 2, 12), 80, 0);
            Assert.Equal(2, pw.Entries.Count);
        }

        [Fact]
        public void EventLogGivesTheSiteDateRange()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "Event.log"), EventLog());
            RxSite site = new RxSite(dir);
            site.ParseDirectory(ParsedRxSiteTypes.EventLog);
            // Four entries are read, yet MaxDate below stays at minute 20, so the ",,"-prefixed
            // Stop row does not extend the date range.
            Assert.Equal(4, site.EventLog.Entries.Count);
            Assert.Equal(Start, site.EventLog.MinDate);
            Assert.Equal(Start.AddMinutes(20), site.EventLog.MaxDate);
            Assert.Equal(250u, site.EventLog.Entries[1].millis);
            Assert.Equal(90, site.EventLog.Entries[1].args[0]);
            // The trailing 0 argument of the source row is not written back.
            Assert.Equal(Date(10) + ".250\t2\tRMS Sag\t3\t90\t100\t3", site.EventLog.Entries[1].ToASCII());

            EventLogFile empty = new EventLogFile();
            // An empty log has MinDate MaxValue and MaxDate MinValue.
            Assert.Equal(DateTime.MaxValue, empty.MinDate);
            Assert.Equal(DateTime.MinValue, empty.MaxDate);
        }

        [Fact]
        public void SnapshotWaveformsAreRead()
        {
            string dir = MakeSite();
            RxSite site = new RxSite(dir);
            site.ParseDirectory(ParsedRxSiteTypes.SnapShots);
            // Entry 1 is snapshot 5, scaled by 500.
            SnapshotEntry snap = site.GetSnapShot(site.Snapshots.Entries[1]);
            Assert.Equal(5u, snap.EventID);
            Assert.True(snap.CompleteSnapshot);
            Assert.Equal(8, snap.VoltageValues[0].Length);
            Assert.Equal(500f, snap.VoltageValues[0][2], 3);      // 500 * sin(90 deg) + channel 0
            // Current channel 0 is float 10 of the set: 500 + 10.
            Assert.Equal(510f, snap.CurrentValues[0][2], 3);
            // A default ID entry leaves every channel null.
            Assert.Empty(site.GetSnapShot(new SnapshotIDEntry()).VoltageValues.Where(c => c != null));

            // ES file, version 2: 3 cycles of 256 samples, current at 128 per cycle doubled
            byte[] es2 = Header(80).Concat(SnapData(768, 100)).ToArray();
            SnapshotES wave = new SnapshotES(es2);
            Assert.Equal(768, wave.VoltageValues[0].Length);
            // Sample 192 of 768 is sin(pi/2) = 1, so 100 + channel 0 = 100.
            Assert.Equal(100f, wave.VoltageValues[0][192], 3);
            Assert.Equal(768, wave.CurrentValues[5].Length);       // Z = I1 + I2 + I3 - I4
            // Current sample 384 is read from set 192: (100+10) + (100+11) + (100+12) - (100+13) =
            // 220.
            Assert.Equal(10 + 11 + 12 - 13 + 200f, wave.CurrentValues[5][192 * 2], 2);
            // Offset 16 skips the 16 leading zero bytes.
            SnapshotEntry esx = SnapshotEntry.ParseESXFile(new byte[16].Concat(es2).ToArray(), 16);   // an ES image inside a larger buffer
            Assert.Equal(wave.VoltageValues[3], esx.VoltageValues[3]);

            // version 3: samples per cycle and frequency, floats with their 16-bit words swapped
            var es3 = Header(80);
            es3.AddRange(BitConverter.GetBytes((ushort)0x1234)); es3.AddRange(BitConverter.GetBytes((ushort)3));
            es3.AddRange(BitConverter.GetBytes((ushort)16)); es3.AddRange(BitConverter.GetBytes((ushort)60));
            for (int i = 0; i < 48 * 15; i++)
            {
                byte[] b = BitConverter.GetBytes((float)i);
                // Each float is stored with its two 16-bit halves swapped.
                es3.AddRange(new[] { b[2], b[3], b[0], b[1] });
            }
            SnapshotES wave3 = new SnapshotES(es3.ToArray());
            Assert.Equal(16, wave3.VoltsSPC);
            // Value i sits at set i/15, channel i%15, so channel 0 of sets 0, 1 and 2 is 0, 15 and
            // 30.
            Assert.Equal(new[] { 0f, 15f, 30f }, wave3.VoltageValues[0].Take(3).ToArray());
            // Parsing as ESX at offset 0 gives the same currents.
            Assert.Equal(wave3.CurrentValues[4], SnapshotEntry.ParseESXFile(es3.ToArray(), 0).CurrentValues[4]);

            File.WriteAllBytes(Path.Combine(dir, "ES3.lgd"), es2);
            Assert.True(RxSite.ConsolidateESFiles(dir));              // Snapshots.lgd rebuilt from Event.lgd (Start 1, Snapshot 3) and ES3.lgd
            site = new RxSite(dir);
            site.ParseDirectory(ParsedRxSiteTypes.SnapShots);
            Assert.Equal(new[] { 1u, 3u }, site.Snapshots.Entries.Select(e => e.EventID).ToArray());
            // The rebuilt second snapshot carries the ES3.lgd waveform.
            Assert.Equal(wave.VoltageValues[0], site.GetSnapShot(site.Snapshots.Entries[1]).VoltageValues[0]);
            // A missing folder gives false.
            Assert.False(RxSite.ConsolidateESFiles(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void ShortSnapshotFileGivesNoWaveform()
        {
            SnapshotES wave = new SnapshotES(Header(80).Concat(SnapData(5, 100)).ToArray());   // 5 of the 768 sample sets
            Assert.Null(wave.VoltageValues[0]);
        }

        [Fact]
        public void SnapshotIndexIsWrittenBack()
        {
            string dir = MakeSite();
            RxSite site = new RxSite(dir);
            site.ParseDirectory(ParsedRxSiteTypes.SnapShots);
            // The parsed index writes back identical to the file.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "Snapshots.lgd")), site.Snapshots.ToBytes());
        }

        [Fact]
        public void EntriesAreWrittenBack()
        {
            string dir = MakeSite();
            RxSite site = new RxSite(dir);
            site.ParseDirectory();
            // Binary logs, including PerDX's 404-byte header, round-trip byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "RMSV1.lgd")), site.RMSV[0].ToBytes());
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "PerDX1.lgd")), site.PerDX[0].ToBytes());

            // ASCII out and back in, with the log interval line
            string thd = site.THD[0].ToASCIIWithHeader();
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.Contains(",,LogInterval: 900\n", thd.Replace("\r", ""));
            string path = Path.Combine(dir, "THD2.log");
            File.WriteAllText(path, thd);
            RxFile<THDEntry> back = RxSite.CreateFileFromASCII<THDEntry>(path);
            Assert.Equal(site.THD[0].ToASCII(), back.ToASCII());
            // Only the bytes after the 80-byte header are compared.
            Assert.Equal(site.THD[0].ToBytes().Skip(80), back.ToBytes().Skip(80));
            // Values are written with three decimals.
            Assert.StartsWith(Date(0) + "\t1.500\t", site.PerDC[0].ToASCII());

            LogHelpers.WriteRxFile(site.Power[0], Path.Combine(dir, "Power2.lgd"), false);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "Power1.lgd")), File.ReadAllBytes(Path.Combine(dir, "Power2.lgd")));
            // With false, writing over the existing file throws IOException.
            Assert.Throws<IOException>(() => LogHelpers.WriteRxFile(site.Power[0], Path.Combine(dir, "Power2.lgd"), false));

            string outDir = Path.Combine(TempDir(), "bin");
            // ToBinary writes the whole site, including ASCII-sourced logs, which the copy reads
            // back with the same text.
            site.ToBinary(outDir);
            RxSite copy = new RxSite(outDir);
            copy.ParseDirectory();
            Assert.Equal(3, copy.EventLog.Entries.Count);
            Assert.Equal(site.THD[0].ToASCII(), copy.THD[0].ToASCII());
            Assert.Equal(site.PerDC[0].ToASCII(), copy.PerDC[0].ToASCII());
            Assert.Equal(2, copy.HFEL.Entries.Count);
            site.HFEC = null; site.HFEH = null; site.HFEL = null;    // a site with no HF files: the logs after them are still written
            site.ToBinary(outDir = Path.Combine(TempDir(), "noHF"));
            Assert.True(File.Exists(Path.Combine(outDir, "PerDU1.lgd")));

            AlarmEntry alarm = new AlarmEntry();                      // an alarm written back reads back with its args
            alarm.ParseASCIIData(site.Alarm.Entries[0].ToASCII() + "\n", 0);
            // "90/100/3" reads back as four args, the last 0.
            Assert.Equal(new[] { 90, 100, 3, 0 }, alarm.args);

            RMSVEntry interval = LogHelpers.CreateLogInterval<RMSVEntry>(600);
            // LogDate uint.MaxValue marks an interval entry.
            Assert.Equal(uint.MaxValue, interval.LogDate);
            Assert.Equal(",,LogInterval: 600", interval.ToASCII());
            RxFile<PerDCEntry> single = LogHelpers.CreateSingleDCFromDX(site.PerDX[0], "sum of DX");
            // 116 bytes: the 80-byte base plus the extras holding the note.
            Assert.Equal(116, single.Header.Length);
            Assert.Equal("sum of DX", new PerHeaderExtras(single.Header, 80).Notes[0]);
            // Entry 1 of PerDX holds 11..40; summing every third field from field 0 gives 11 + 14
            // + ... + 38 = 245.
            Assert.Equal(Enumerable.Range(0, 10).Sum(k => 10f + 3 * k + 1), single.Entries[1].minval);
        }

        [Fact]
        public void AlarmLogIntervalLineIsKept()
        {
            string path = Path.Combine(TempDir(), "Alarms.log");
            File.WriteAllText(path, AsciiHeader("Alarms.log") + Date(10) + "\tSag\tL1-N\t90/100/3\n,,LogInterval: 600\n" + Date(20) + "\tPower Failure\tL1-N\t1\n");
            RxFile<AlarmEntry> alarms = RxSite.CreateFileFromASCII<AlarmEntry>(path);
            // The interval line between two alarms is kept as the middle entry and written back
            // unchanged.
            Assert.Equal(3, alarms.Entries.Count);
            Assert.Equal(",,LogInterval: 600", alarms.Entries[1].ToASCII());
        }
    }
}
