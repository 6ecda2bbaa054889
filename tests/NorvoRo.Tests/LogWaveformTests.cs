/*
 * Tests the high-frequency waveform files end to end. HFEL, HFEH and HFEC files are written, or
 * zipped, into temp folders, then cataloged, opened and read by event ID. Records are exported to
 * per-event text files and fed to the shape and peak/duration computations. Writers and readers
 * are separate objects on the same folder, and every reader is cataloged before Open and closed
 * before the folder is written again. The last two tests cover the zip and whole-file IO helpers
 * and the min/max/average and RMS/peak number helpers. TempDir, MakeSite, HF and Cleanup come from
 * the statically imported LogSiteFiles.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NorvoRo.Common;
using NorvoRo.Solvono;
using Xunit;
using static NorvoRo.Tests.LogSiteFiles;

namespace NorvoRo.Tests
{
    /// <summary>
    /// Every test in the "Log files" collection runs one after another in xUnit, never in parallel,
    /// so tests that share folders through LogSiteFiles do not overlap.
    /// </summary>
    [Collection("Log files")]
    public class LogWaveformTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so Cleanup runs
        /// once after every test, even a failing one.
        /// </summary>
        public void Dispose() { Cleanup(); }

        /// <summary>
        /// Builds n samples of a sine with a 256-sample period and the given peak, plus 400 on the
        /// six samples from spikeAt on. For example, Wave(512, 170, 100) lifts samples 100 to 105,
        /// while a spikeAt of 9999 lies past the end and gives a clean sine.
        /// </summary>
        static float[] Wave(int n, double peak, int spikeAt)
        {
            return Enumerable.Range(0, n).Select(i => (float)(peak * Math.Sin(2 * Math.PI * i / 256.0) + (i >= spikeAt && i < spikeAt + 6 ? 400 : 0))).ToArray();
        }

        [Fact]
        public void HighFrequencyFilesAreWrittenCatalogedAndRead()
        {
            string dir = TempDir();
            HFELDataFile w = new HFELDataFile(dir);
            // OpenWrite returns 0 on success; the header must be written before any record.
            Assert.Equal(0, w.OpenWrite());
            w.WriteHeader("EPA7", "Site7", "3.1", 1);
            // Event 2 is the clean wave and event 3 carries the spike at sample 100, so the two
            // can be compared by ComputeShape below.
            w.WriteHFData(new HFDataFile.HFELDataType { EventID = 2, ChanNum = 1, HFData = Wave(512, 170, 9999) });
            w.WriteHFData(new HFDataFile.HFELDataType { EventID = 3, ChanNum = 1, HFData = Wave(512, 170, 100) });
            w.Close();
            HFEHDataFile wh = new HFEHDataFile(dir);
            wh.OpenWrite();
            wh.WriteHeader("EPA7", "Site7", "3.1", 2);
            foreach (int ev in new[] { 2, 3 })
                wh.WriteHFData(new HFDataFile.HFEHDataType { EventID = ev, ChanNum = 1, HFData = Enumerable.Range(0, 500).Select(i => (short)(ev == 3 && i > 10 && i < 20 ? 250 : 3)).ToArray() });
            wh.Close();

            HFELDataFile hfel = new HFELDataFile(dir);
            // Catalog returns 0 once it has indexed the written file; site ID and sample count
            // come from the header written above.
            Assert.Equal(0, hfel.Catalog());
            Assert.Equal("Site7", hfel.GetSiteID());
            Assert.Equal(512, hfel.GetSamples());
            hfel.Open();
            HFDataFile.HFELDataType d = new HFDataFile.HFELDataType();
            Assert.Equal(0, hfel.ReadHFData(3, ref d));
            // Sample 100 is the first spiked sample, so it equals the sine value there plus 400,
            // within two decimals.
            Assert.Equal(170 * Math.Sin(2 * Math.PI * 100 / 256.0) + 400, d.HFData[100], 2);
            // An event ID the file does not hold returns -1.
            Assert.Equal(-1, hfel.ReadHFData(7, ref d));
            // Reads event 3 again so d holds that event's record after the failed lookup of event
            // 7, whatever that lookup left in d.
            hfel.ReadHFData(3, ref d);
            // Export writes one value per line to EL<event>C<channel>.dat, so event 3 on channel 1
            // gives 512 lines. A buffer of only 10 floats, shorter than the 512 samples, makes
            // Export return -1.
            Assert.Equal(0, hfel.Export(dir, ref d, new float[512]));
            Assert.Equal(512, File.ReadAllLines(Path.Combine(dir, "EL3C1.dat")).Length);
            Assert.Equal(-1, hfel.Export(dir, ref d, new float[10]));

            float shape, peak;
            EventLogFileFunctions.ComputeShape(hfel, 2, 0, out shape, out peak);
            float cleanShape = shape;
            EventLogFileFunctions.ComputeShape(hfel, 3, 0, out shape, out peak);
            // The spiked event must score more than ten times the clean event's shape value, and
            // its peak must exceed 400, which neither the sine nor the spike reaches alone.
            Assert.True(shape > 10 * cleanShape && peak > 400, shape + " " + cleanShape + " " + peak);
            // Event 9 is not in the file, so shape comes back as -1.
            EventLogFileFunctions.ComputeShape(hfel, 9, 0, out shape, out peak);
            Assert.Equal(-1f, shape);

            HFEHDataFile hfeh = new HFEHDataFile(dir);
            hfeh.Catalog();
            hfeh.Open();
            float nomrms = 120.2f, pk, dur, phase, energy, thd;
            EventLogFileFunctions.ComputePeakDuration(hfeh, hfel, 3, true, "Cx", 60f, ref nomrms, out pk, out dur, out phase, out energy, out thd);
            Assert.InRange(pk, 390f, 410f);                      // the 400 V spike above the nominal sine
            Assert.InRange(phase, 350f, 360f);
            Assert.InRange(energy, 120f, 140f);
            // Worked out, 6 × 1,000,000 / 256 / 60 is about 390.6 microseconds.
            Assert.Equal(6 * 1e6f / 256 / 60, dur, 0);        // 6 samples of a 256-sample cycle at 60 Hz, in microseconds
            EventLogFileFunctions.ComputePeakDuration(hfeh, hfel, 3, false, "Cx", 60f, ref nomrms, out pk, out dur, out phase, out energy, out thd);
            Assert.Equal(250f, pk);
            Assert.Equal(9 * 0.6f, dur, 3);                   // 9 samples above the rail at the Cx rate
            hfel.Close();
            hfeh.Close();

            w = new HFELDataFile(dir);                              // written over with one event: nothing of the old file stays
            w.OpenWrite();
            w.WriteHeader("EPA7", "Site7", "3.1", 1);
            w.WriteHFData(new HFDataFile.HFELDataType { EventID = 2, ChanNum = 1, HFData = Wave(512, 170, 9999) });
            w.Close();
            hfel = new HFELDataFile(dir);
            hfel.Catalog();
            hfel.Open();
            // Event 3 existed in the earlier file but must be gone after the rewrite.
            Assert.Equal(-1, hfel.ReadHFData(3, ref d));
            hfel.Close();

            // HFEC and HFEH packed in HFDataFiles.zip are taken out on Open
            string zipped = TempDir();
            // The HFEC bytes are first written into dir only so that they can be added to the zip;
            // the reader is then pointed at the zip's folder, which holds no loose HFEC.dat.
            File.WriteAllBytes(Path.Combine(dir, "HFEC.dat"), HF("HFEC"));
            using (ZipArchive z = ZipFile.Open(Path.Combine(zipped, "HFDataFiles.zip"), ZipArchiveMode.Create))
                z.CreateEntryFromFile(Path.Combine(dir, "HFEC.dat"), "HFEC.dat");
            HFECDataFile hfec = new HFECDataFile(zipped);
            Assert.Equal(0, hfec.Catalog());
            hfec.Open();
            HFDataFile.HFECDataType c = new HFDataFile.HFECDataType();
            Assert.Equal(0, hfec.ReadHFData(3, ref c));
            // An HFEC record is expected to carry 256 samples.
            Assert.Equal(256, c.HFData.Length);
            Assert.Equal(0, hfec.Export(zipped, ref c));
            // The export file name is built from the event ID and the channel the record was read
            // with, so the channel is taken from c rather than assumed.
            Assert.Equal(256, File.ReadAllLines(Path.Combine(zipped, "EC3C" + c.ChanNum + ".dat")).Length);
            hfec.Close();
            Assert.Equal(-1, HFDataFile.ExtractHFDataFiles(dir));           // no HFDataFiles.zip there
            // Catalog on a folder that does not exist returns -1.
            Assert.Equal(-1, new HFEHDataFile(Path.Combine(dir, "none")).Catalog());
        }

        /// <summary>
        /// Each export writes its own file named by event and channel, so two events go to two
        /// files in outDir. Each line holds one sample, written as an integer.
        /// </summary>
        [Fact]
        public void HighFrequencyEventsExportToAFileEachInTheFolder()
        {
            string dir = TempDir();
            HFEHDataFile w = new HFEHDataFile(dir);
            w.OpenWrite();
            w.WriteHeader("EPA7", "Site7", "3.1", 2);
            foreach (int ev in new[] { 2, 3 })
                w.WriteHFData(new HFDataFile.HFEHDataType { EventID = ev, ChanNum = 1, HFData = Enumerable.Repeat((short)(ev * 10), 500).ToArray() });
            w.Close();
            HFEHDataFile hfeh = new HFEHDataFile(dir);
            hfeh.Catalog();
            hfeh.Open();
            HFDataFile.HFEHDataType d = new HFDataFile.HFEHDataType();
            string outDir = TempDir();
            foreach (int ev in new[] { 2, 3 })
            {
                // d is reused across events; each ReadHFData fills it before it is exported.
                hfeh.ReadHFData(ev, ref d);
                Assert.Equal(0, hfeh.Export(outDir, ref d));
            }
            hfeh.Close();
            Assert.Equal(Enumerable.Repeat("20", 500), File.ReadAllLines(Path.Combine(outDir, "EH2C1.dat")));
            Assert.Equal(Enumerable.Repeat("30", 500), File.ReadAllLines(Path.Combine(outDir, "EH3C1.dat")));
        }

        [Fact]
        public void ZipAndFileHelpers()
        {
            // MakeSite builds a site folder; its whole content is zipped to a separate temp folder
            // so that the zip does not include itself.
            string dir = MakeSite();
            string zip = Path.Combine(TempDir(), "site.zip");
            ZipFile.CreateFromDirectory(dir, zip);
            // The test expects the archive to be unpacked into the fixed NorvoRo folder under the
            // system temp path.
            Assert.True(IOHelpers.ExtractZipFileToTemp(zip));
            string temp = Path.Combine(Path.GetTempPath(), "NorvoRo");
            string[] names = Directory.GetFiles(temp).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // The names are sorted with ordinal-like OrderBy so the comparison does not depend on
            // the order in which Directory.GetFiles lists them.
            Assert.Equal(new[] { "Event.lgd", "HFEC.dat", "HFEH.dat", "HFEL.dat", "PerAP1.lgd", "PerDA1.lgd", "PerDC1.log", "PerDU1.lgd", "PerDX1.lgd", "PerHT1.lgd", "PerTH1.lgd" }, names);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "PerTH1.lgd")), IOHelpers.ReadWholeFile(Path.Combine(temp, "PerTH1.lgd")));
            Assert.StartsWith(",,Filename: PerDC1.log\n", IOHelpers.ReadWholeFileToString(Path.Combine(temp, "PerDC1.log")));
            // A missing file reads as an empty array, and a folder path reads as an empty string,
            // rather than throwing.
            Assert.Empty(IOHelpers.ReadWholeFile(Path.Combine(temp, "missing")));
            Assert.Equal("", IOHelpers.ReadWholeFileToString(temp));

            File.Delete(Path.Combine(dir, "Event.lgd"));
            string noEvents = Path.Combine(TempDir(), "noevents.zip");
            ZipFile.CreateFromDirectory(dir, noEvents);
            Assert.False(IOHelpers.ExtractZipFileToTemp(noEvents));
            Assert.False(IOHelpers.ExtractZipFileToTemp(Path.Combine(dir, "RMSV1.lgd")));
            // Removes the shared temp folder so that the next extraction starts empty and the file
            // list stays exact.
            Directory.Delete(temp, true);
        }

        [Fact]
        public void NumberHelpersAndMinMaxAverage()
        {
            // 169.7056 / √2 is about 119.99999, so exact equality with 120.0 holds only if the
            // result comes back rounded.
            Assert.Equal(120.0, CommonFunctions.ComputeRMSFromPeak(169.7056, true));
            Assert.Equal(169.7056, CommonFunctions.ComputePeakFromRMS(120), 4);
            // With the top three bits masked off, 0x2005 reads as 5 and 0xE009 as 9. Over 5, 7, 3
            // and 9 this gives min 3, max 9, average 24 / 4 = 6 and range 9 − 3 = 6.
            MMAextended mma = CommonFunctions.FindMinMax(new ushort[] { 0x2005, 7, 3, 0xE009 });   // top 3 bits are flags
            Assert.Equal(new[] { 3.0, 9.0, 6.0, 6.0 }, new[] { mma.Min, mma.Max, mma.Avg, mma.Range });
            ushort min = 0, max = 0;
            // With mask 0xff, 0x105 reads as 5, so min and max become 2 and 5; true starts from
            // these values alone.
            CommonFunctions.FindMinMax(new ushort[] { 0x105, 0x2 }, ref min, ref max, true, 0xff);
            Assert.Equal(new ushort[] { 2, 5 }, new[] { min, max });
            // With false, the earlier min and max are kept and widened, so 9 raises max and min
            // stays 2.
            CommonFunctions.FindMinMax(new ushort[] { 9 }, ref min, ref max, false, 0xff);
            Assert.Equal(new ushort[] { 2, 9 }, new[] { min, max });

            MMA offset = new MMA();
            offset.AddValue(2040); offset.AddValue(2056);
            // The expected values show that Reset starts the average afresh but keeps the min and
            // max seen before: after adding 2048, Avg is 2048 while Min and Max stay 2040 and
            // 2056.
            offset.Reset();
            offset.AddValue(2048);
            Assert.Equal(new[] { 2040.0, 2056.0, 2048.0 }, new[] { offset.Min, offset.Max, offset.Avg });
        }
    }
}
