/*
 * Builds sample inputs in a temp folder, runs the Excel, PQube and Teal conversions on them, and
 * checks the results cell by cell or by reading the written logs back through RxSite. xUnit makes
 * a new instance for each test, so each test gets its own empty folder from the constructor, and
 * Dispose deletes it. Tests that switch the thread culture to de-DE put it back in finally,
 * because the change would otherwise last into later tests on that thread. The PQube tests start
 * the worker through RunToEnd and poll its status events, since DoFullCreate returns before the
 * build is done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using NorvoRo.Data.CyneRia;
using NorvoRo.Data.PQube;
using NorvoRo.Excel;
using NorvoRo.Logs;
using NorvoRo.Logs.Entries;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>TealSite reports its status through Invoke on Application.OpenForms[0]: a form another test shows on a thread
    /// that pumps no messages (XBee GUI, RxIntegration host, the offset test's message box) would block it for good, so alone</summary>
    [Collection("Conversions")]
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the folders of separate tests apart, even when an earlier
        /// run left a folder behind.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "norvoro-conv-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Input numbers are formatted with en-US, so the files keep decimal points even while a
        /// test runs under de-DE.
        /// </summary>
        static readonly CultureInfo en = CultureInfo.GetCultureInfo("en-US");

        public ConversionTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Creates the parent folder first, so nested paths such as Evt0001/Text work. It writes
        /// CRLF line ends, a trailing CRLF and UTF-8 with a byte order mark, as Encoding.UTF8 adds
        /// one in File.WriteAllText.
        /// </summary>
        static void Write(string path, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.UTF8);
        }

        // ---------- Excel ----------

        [Fact]
        public void WorkbookIsWellFormedXmlWithTheCellsAndAContentsSheet()
        {
            ExcelWorkbook wb = new ExcelWorkbook();
            for (int s = 1; s <= 4; s++)
            {
                ExcelWorksheet ws = new ExcelWorksheet("Site " + s);
                DataTable dt = new DataTable();
                dt.Columns.Add("Channel");
                dt.Columns.Add("When", typeof(DateTime));
                dt.Columns.Add("Volts", typeof(double));
                dt.Rows.Add("L1-N", new DateTime(2010, 11, 19, 10, 5, 0), 120.5 + s);
                dt.Rows.Add("L2-N", new DateTime(2010, 11, 19, 10, 10, 0), 118.25);
                ws.Data.Add(dt);
                if (s == 1)
                {
                    DataTable notes = new DataTable();
                    notes.Columns.Add("Note");
                    notes.Rows.Add("second table");
                    ws.Data.Add(notes);
                }
                wb.Sheets.Add(ws);
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(wb.ToString());
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
            string[] names = doc.SelectNodes("//ss:Worksheet/@ss:Name", ns).Cast<XmlNode>().Select(n => n.Value).ToArray();
            // The TOC sheet is expected ahead of the four site sheets, even though it is never
            // added to Sheets.
            Assert.Equal(new[] { "TOC", "Site 1", "Site 2", "Site 3", "Site 4" }, names);
            string[] site1 = doc.SelectNodes("//ss:Worksheet[@ss:Name='Site 1']//ss:Data", ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
            // The second table on Site 1 (Note) follows the first on the same sheet. The Volts
            // values are 120.5 + 1 = 121.5 and 118.25, formatted with the current culture, because
            // that is how the workbook is expected to write them. Dates come out as M/d/yyyy
            // HH:mm:ss.
            Assert.Equal(new[] { "Channel", "When", "Volts", "L1-N", "11/19/2010 10:05:00", (121.5).ToString(), "L2-N", "11/19/2010 10:10:00", (118.25).ToString(), "Note", "second table" }, site1);
            // Only the position of the last sheet's name among the TOC Data cells is checked, at
            // index 8.
            Assert.Equal("Site 4", doc.SelectNodes("//ss:Worksheet[@ss:Name='TOC']//ss:Data", ns)[8].InnerText);
        }

        [Fact]
        public void WorkbookKeepsSpecialCharactersAsTextAndPointsUnderACommaCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // A comma culture would turn numbers written with the current culture into "12,5",
            // which XML spreadsheet attributes cannot hold.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                ExcelWorkbook wb = new ExcelWorkbook { LastAuthor = "Smith & Sons" };
                for (int s = 1; s <= 4; s++)
                {
                    // Quotes and an ampersand in the sheet name must be escaped by the writer, or
                    // LoadXml below throws. The XPath literal in the query uses single quotes, so
                    // the embedded double quotes need no escaping there.
                    ExcelWorksheet ws = new ExcelWorksheet("Site \"A&B\" " + s);
                    DataTable dt = new DataTable();
                    dt.Columns.Add("L1<N>");
                    dt.Rows.Add("sag & swell");
                    ws.Data.Add(dt);
                    wb.Sheets.Add(ws);
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(wb.ToString());
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
                ns.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
                ns.AddNamespace("x", "urn:schemas-microsoft-com:office:excel");
                Assert.Equal("Smith & Sons", doc.SelectSingleNode("//o:LastAuthor", ns).InnerText);
                string[] site1 = doc.SelectNodes("//ss:Worksheet[@ss:Name='Site \"A&B\" 1']//ss:Data", ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                Assert.Equal(new[] { "L1<N>", "sag & swell" }, site1);
                Assert.Equal("Site \"A&B\" 1", doc.SelectNodes("//ss:Worksheet[@ss:Name='TOC']//ss:Data", ns)[2].InnerText);
                string[] widths = doc.SelectNodes("//ss:Column/@ss:Width", ns).Cast<XmlNode>().Select(n => n.Value).ToArray();
                Assert.Equal(6, widths.Length);
                Assert.All(widths, w => XmlConvert.ToDouble(w));
                string[] margins = doc.SelectNodes("//ss:Worksheet[@ss:Name='Site \"A&B\" 1']//x:PageSetup/*/@*", ns).Cast<XmlNode>().Select(n => n.Value).ToArray();
                // The six margin attribute values, in document order, as written for a site sheet.
                Assert.Equal(new[] { "0.3", "0.3", "0.75", "0.7", "0.7", "0.75" }, margins);

                DocumentProperties dp = new DocumentProperties { Author = "Smith & Sons", Company = "<Rx> Services" };
                doc.LoadXml(dp.CreateXMLString());
                // The & and < in Author and Company must come out escaped, or LoadXml would fail,
                // and they must read back as the original text.
                Assert.Equal(new[] { "Smith & Sons", "<Rx> Services" }, new[] { doc.DocumentElement["Author"].InnerText, doc.DocumentElement["Company"].InnerText });
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        // ---------- PQube ----------

        static string Sample(int row) { return (170 * Math.Sin(2 * Math.PI * row / 64)).ToString("F1", en); }

        /// <summary>
        /// The trend file has the serial and firmware lines and a blank line before the quoted
        /// header. It has five rows at minutes 0, 2, 5, 10 and 15, whose values rise with the row
        /// number i: Min 117+i, Max 123+i, Avg 120.5+i, current 10+i and temperature 20+i. Humidity
        /// stays 40, apparent power 1.1/1.3/1.2 kVA and tPF 0.88/0.94/0.91. One event folder holds
        /// a text report and a 1024-row waveform.
        /// </summary>
        void MakePQubeFolder(string input)
        {
            List<string> trend = new List<string> { "PQube Serial Number: P1234", "Firmware: 2.1", "",
                "\"Start Date and Time\",\"L1-N RMS 1/2 (1-cyc) Min(V)\",\"L1-N RMS 1/2 (1-cyc) Max(V)\",\"L1-N RMS 1/2 (1-cyc) Avg(V)\"," +
                "\"L1 Current RMS 1/2 (1-cyc) Avg(A)\",\"Frequency (1-cyc) Avg(Hz)\",\"Probe 1 Temperature Avg(deg C)\",\"Probe 1 Humidity Avg(% RH)\"," +
                "\"Apparent Power L1 1/2-Cycle Min(kVA)\",\"Apparent Power L1 1/2-Cycle Max(kVA)\",\"Apparent Power L1 1/2-Cycle Avg(kVA)\"," +
                "\"tPF L1 1/2-Cycle Min\",\"tPF L1 1/2-Cycle Max\",\"tPF L1 1/2-Cycle Avg\"" };
            int[] minutes = { 0, 2, 5, 10, 15 };
            for (int i = 0; i < minutes.Length; i++)
                trend.Add(string.Format(en, "2010/11/19 10:{0:00}:00,{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},0.88,0.94,0.91",
                    minutes[i], 117 + i, 123 + i, 120.5 + i, 10 + i, 60.01, 20 + i, 40, 1.1, 1.3, 1.2));
            Write(Path.Combine(input, "2010-11-19 Trends.csv"), trend);
            Write(Path.Combine(input, "Evt0001", "Text", "Evt0001 Event.txt"), new[] { "PQube Event Report", "Event Type: Voltage Sag",
                "Event Date and Time: 2010/11/19 10:07:30.250", "Channel: L1-N", "Duration (s): 0.120", "Worst Value: 84.4", "Nominal: 120" });
            string[] cols = { "Milliseconds", "L1-L2 (V)", "L3-L1 (V)", "L1-N (V)", "L2-L3 (V)", "L2-N (V)", "L3-N (V)", "N-E (V)",
                "L1 Amp (A)", "L2 Amp (A)", "L3 Amp (A)", "N Amp (A)", "E Amp (A)" };
            List<string> wave = new List<string> { "Trigger_Sample_Number: 128", "Samples_Per_Cycle: 64", string.Join(",", cols.Select(c => "\"" + c + "\"")) };
            // The step is 1000/3840 ms, that is 3840 samples per second, which at 64 samples per
            // cycle is 60 Hz. L1-N carries the 170 V sine, N-E is 0.5 and L1 Amp is 2.5, and the
            // other columns are 0.
            for (int r = 0; r < 1024; r++)
                wave.Add(string.Format(en, "{0:F3},0,0,{1},0,0,0,0.5,2.5,0,0,0,0", r * 1000.0 / 3840, Sample(r)));
            Write(Path.Combine(input, "Evt0001", "Spreadsheets", "Evt0001 Voltage Sag Waveform.csv"), wave);
        }

        /// <summary>
        /// ReportStatus is raised from the worker thread, so every access to seen is under a lock.
        /// The loop polls up to 300 times 50 ms (15 s) until the worker is idle and done accepts
        /// the events, then returns a copy so later events cannot change what the test checks. On
        /// timeout it throws with every message seen.
        /// </summary>
        static List<StatusEventArgs> RunToEnd(PQube2NorvoRo conv, Func<List<StatusEventArgs>, bool> done)
        {
            List<StatusEventArgs> seen = new List<StatusEventArgs>();
            conv.ReportStatus += (s, e) => { lock (seen) seen.Add(e); };
            conv.DoFullCreate();
            for (int i = 0; i < 300; i++)
            {
                lock (seen) if (!conv.IsWorkerBusy && done(seen)) return new List<StatusEventArgs>(seen);
                Thread.Sleep(50);
            }
            lock (seen) throw new Exception("no end: " + string.Join(" | ", seen.Select(e => e.Message)));
        }

        /// <summary>
        /// Any of a finished build, a cancel, or an error message in the Error[...] form counts as
        /// an end.
        /// </summary>
        static bool Ended(List<StatusEventArgs> seen)
        {
            return seen.Any(e => e.StatusType == StatusType.FinishedFullBuild || e.StatusType == StatusType.Cancelled || e.Message.StartsWith("Error["));
        }

        [Fact]
        public void PQubeFolderBecomesLogsThatRxSiteReadsBack()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            string input = Path.Combine(dir, "pqube"), output = Path.Combine(dir, "rx");
            MakePQubeFolder(input);
            List<string> scanned = new List<string>();
            PQube2NorvoRo conv = new PQube2NorvoRo(input, output, (s, e) => scanned.Add(e.Message));
            conv.Scan();
            // Scan reports through the handler given to the constructor. One trend file gives 1
            // day, and one Evt folder gives 1 event.
            Assert.Contains("Found:\r\n  1 Days\r\n  1 Events", scanned);

            List<StatusEventArgs> seen = RunToEnd(conv, Ended);
            Assert.Contains(seen, e => e.StatusType == StatusType.FinishedFullBuild);

            RxSite site = new RxSite(output);
            site.ParseDirectory();
            // rows at 10:00, 10:02 | 10:05 | 10:10 | 10:15: four bins, the last one included
            RMSVEntry[] v3 = site.RMSV.Single(f => f.OriginalFilename == "RMSV3.log").Entries.Where(e => e.LogDate < 0xFFFFFFFE).ToArray();
            Assert.Equal(4, v3.Length);
            Assert.Equal(new DateTime(2010, 11, 19, 10, 5, 0), v3[0].EntryDateTime);
            // First bin, rows 10:00 and 10:02 (i = 0, 1): Min of 117 and 118 is 117, Max of 123
            // and 124 is 124, Avg of 120.5 and 121.5 is 121. The bin is stamped 10:05, its end.
            Assert.Equal(new[] { 117f, 124f, 121f }, new[] { v3[0].Min, v3[0].Max, v3[0].Avg });
            // Last bin, the 10:15 row alone (i = 4): 117+4 = 121, 123+4 = 127, 120.5+4 = 124.5.
            Assert.Equal(new[] { 121f, 127f, 124.5f }, new[] { v3[3].Min, v3[3].Max, v3[3].Avg });
            // Currents 10 and 11 of the first bin average to 10.5.
            Assert.Equal(10.5f, site.RMSC.Single(f => f.OriginalFilename == "RMSC1.log").Entries.First(e => e.LogDate < 0xFFFFFFFE).Avg);
            PerTHEntry th = site.PerTH.Single(f => f.OriginalFilename == "PerTH1.log").Entries.Where(e => e.LogDate < 0xFFFFFFFE).ElementAt(1);
            // The second bin holds the 10:05 row (i = 2), so 22 deg C, which is 71.6 deg F; the
            // test expects 72 in the log. Humidity passes through as 40.
            Assert.Equal(new[] { 72f, 40f }, new[] { th.temp, th.hum }); // 22 deg C
            PowerEntry p1 = site.Power.Single(f => f.OriginalFilename == "PowerC1.log").Entries.First(e => e.LogDate < 0xFFFFFFFE);
            // The kVA columns are stored as VA: 1.1 kVA gives 1100.
            Assert.Equal(new[] { 1100f, 1300f, 1200f }, new[] { p1.appmin, p1.appmax, p1.appavg });
            Assert.Equal(new[] { 0.88f, 0.94f, 0.91f }, new[] { p1.pfmin, p1.pfmax, p1.pfavg });
            // 60.01 Hz is compared to one decimal place.
            Assert.Equal(60f, site.Frequency.Single(f => f.OriginalFilename == "FREQ1.log").Entries.First(e => e.LogDate < 0xFFFFFFFE).Avg, 1);

            EventLogEntry[] ev = site.EventLog.Entries.Where(e => e.UsableEntry).ToArray();
            Assert.Equal(new uint[] { 0, 1, 3, 4, 5, 6 }, ev.Select(e => e.eventid).ToArray());
            // The third usable event is the sag from Evt0001 Event.txt.
            EventLogEntry sag = ev[2];
            Assert.Equal(EventType.EVT_RMS_VOLT_SAG, sag.EventType);
            // Channel 3 is the L1-N channel, the same number as RMSV3.log. Worst value 84.4 is
            // expected as the integer 84, and nominal 120 appears in the next arguments.
            Assert.Equal(new[] { 3, 84, 120, 120 }, new[] { sag.channel, sag.args[0], sag.args[1], sag.args[2] });
            Assert.Equal(EventType.EVT_SWELL_SNAPSHOT, ev[3].EventType);
            string[] es = File.ReadAllLines(Path.Combine(output, "ES4.dat"));
            Assert.StartsWith(",,Filename: ES4.dat", es[0]);
            // Header lines start with ",,". After them, data row 16 is expected to be sample 16,
            // where 170·sin(2π·16/64) peaks at 170.0.
            string[] row16 = es.Skip(es.Count(l => l.StartsWith(",,"))).ElementAt(16).Split('\t');
            Assert.Equal(15, row16.Length);
            // Besides the peak, the row carries the constant 0.5 and 2.5 waveform columns.
            Assert.Equal(new[] { "170.0", "170.0", "0.5", "2.5" }, new[] { row16[2], row16[3], row16[9], row16[10] });
        }

        [Fact]
        public void PQubeTrendsAfterAGapKeepTheirTimes()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            string input = Path.Combine(dir, "gap"), output = Path.Combine(dir, "rxgap");
            List<string> trend = new List<string> { "PQube Serial Number: P1234", "",
                "\"Start Date and Time\",\"L1-N RMS 1/2 (1-cyc) Min(V)\",\"L1-N RMS 1/2 (1-cyc) Max(V)\",\"L1-N RMS 1/2 (1-cyc) Avg(V)\"" };
            foreach (string t in new[] { "10:00", "10:05", "13:00" })   // the meter was off from 10:10 to 13:00
                trend.Add("2010/11/19 " + t + ":00,117,123,120");
            Write(Path.Combine(input, "2010-11-19 Trends.csv"), trend);
            Assert.Contains(RunToEnd(new PQube2NorvoRo(input, output, null), Ended), e => e.StatusType == StatusType.FinishedFullBuild);

            RxSite site = new RxSite(output);
            site.ParseDirectory();
            DateTime[] times = site.RMSV.Single(f => f.OriginalFilename == "RMSV3.log").Entries.Where(e => e.LogDate < 0xFFFFFFFE).Select(e => e.EntryDateTime).ToArray();
            // Each row is stamped at the end of its 5-minute bin: 10:00 gives 10:05, 10:05 gives
            // 10:10, and 13:00 gives 13:05. The three-hour gap must not shift the last row to
            // 10:15.
            Assert.Equal(new[] { new DateTime(2010, 11, 19, 10, 5, 0), new DateTime(2010, 11, 19, 10, 10, 0), new DateTime(2010, 11, 19, 13, 5, 0) }, times);
        }

        /// <summary>
        /// A DataTable rejects two columns with the same name, so the parser has to rename the
        /// duplicate. The test only checks that both values, 20 and 21, survive in order, as
        /// strings.
        /// </summary>
        [Fact]
        public void PQubeHeaderWithARepeatedColumnNameParses()
        {
            string csv = Path.Combine(dir, "Probes.csv");
            Write(csv, new[] { "PQube Serial Number: P1234", "\"Start Date and Time\",\"Probe 1 Temperature Avg(deg C)\",\"Probe 1 Temperature Avg(deg C)\"",
                "2010/11/19 10:00:00,20,21" });
            DataTable data = PQubeFunctions.ParsePQubeFile(csv, "\"Start Date and Time\"").Tables["Data"];
            Assert.Equal(new object[] { "2010/11/19 10:00:00", "20", "21" }, data.Rows[0].ItemArray);
        }

        [Fact]
        public void PQubeMissingOrEmptyInputFolderReportsAnError()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // A folder that does not exist still ends with Completed, next to an Error-type
            // status, so RunToEnd waits for both messages instead of using Ended.
            List<StatusEventArgs> seen = RunToEnd(new PQube2NorvoRo(Path.Combine(dir, "none"), Path.Combine(dir, "out1"), null),
                s => s.Any(e => e.Message == "Completed") && s.Any(e => e.Message == "Input directory does not exist"));
            Assert.Equal(StatusType.Error, seen.First(e => e.Message == "Input directory does not exist").StatusType);
            // An input check failure must not create the output folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "out1")));

            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            seen = RunToEnd(new PQube2NorvoRo(Path.Combine(dir, "empty"), Path.Combine(dir, "out2"), null), Ended);
            // An existing folder with no PQube files is expected to fail with Error[Exception].
            Assert.Contains(seen, e => e.StatusType == StatusType.Error && e.Message == "Error[Exception]");
        }

        // ---------- Teal ----------

        static readonly string[] TealHeader = { "Power Monitor Group Name:\tGroup1", "Device Name:\tTeal1", "Location Identifier:\tSiteA", "Device Serial Number:\tSN123" };

        /// <summary>
        /// The trend has a 5-minute period and rows at 10:00, 10:05 and 10:10 in Min/Avg/Max column
        /// order per phase. A rises as 117.5+i / 120.25 / 123.5+i is not the case: only A Min rises
        /// (117.5+i), while A Avg 120.25 and A Max 123.5 stay fixed. The event file has one sag of
        /// 0.0833 s and 640 sample rows, using the four header lines shared with the other Teal
        /// tests.
        /// </summary>
        void MakeTealSite(string input)
        {
            List<string> trend = new List<string>(TealHeader) { "", "Trend Log Sample Period (Minutes):\t5", "Current Date:\t11/19/2010 11:00:00", "",
                "Time Stamp\tA Min\tA Avg\tA Max\tB Min\tB Avg\tB Max\tC Min\tC Avg\tC Max" };
            for (int i = 0; i < 3; i++)
                trend.Add(string.Format(en, "11/19/10 10:{0:00}:00\t{1}\t{2}\t{3}\t118\t119\t120\t121\t122\t123", 5 * i, 117.5 + i, 120.25, 123.5));
            Write(Path.Combine(input, "Trend.dat"), trend);
            List<string> events = new List<string>(TealHeader) { "", "Event Capture Start\t11/19/2010 10:07:30 AM", "Event Date\t11/19/2010",
                "Event Time\t10:07:30 AM", "Event Trigger\tVoltage Sag", "Duration\t0.0833\tseconds", "RMS Voltage\t110.4\t119.5\t121",
                "Min. Voltage\t84.4\t118\t119", "Max. Voltage\t121\t121.5\t122", "RMS Current\t10\t11\t12", "Min. Current\t9\t10\t11",
                "Max. Current\t11\t12\t13", "Max. Delta\t1\t2\t3", "Min. Phase\t0\t120\t240", "Max. Phase\t1\t121\t241", "", "Start Sample\t0" };
            // r/7680 s per sample is 7680 samples per second, 128 per cycle at 60 Hz. Phase A is
            // the 170 V sine, B is 0 and C is -1.5.
            for (int r = 0; r < 640; r++)
                events.Add(string.Format(en, "{0}\t{1:F5}\t{2}\t0\t-1.5", r, r / 7680.0, Sample(r)));
            Write(Path.Combine(input, "AllEvents.dat"), events);
        }

        [Fact]
        public void TealSiteBecomesLogsAndAnRxSite()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE"); // the files stay en-US
            try { ConvertTealSite(); }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        void ConvertTealSite()
        {
            string input = Path.Combine(dir, "teal"), output = Path.Combine(dir, "rx");
            MakeTealSite(input);
            TealSite ts = new TealSite(input);
            List<string> status = new List<string>();
            ts.ReportStatus += (s, e) => status.Add(e.Message);
            ts.ParseSite();

            Assert.Equal("Teal1", ts.AllEventsDat.Header.DeviceName);
            EventEntry sag = ts.AllEventsDat.Events.Single();
            Assert.Equal(new DateTime(2010, 11, 19, 10, 7, 30), sag.EventDateTime);
            // Min is taken from Min. Voltage (84.4), Avg from RMS Voltage (110.4) and Max from
            // Max. Voltage (121), each from phase A, the first column.
            Assert.Equal(new[] { 84.4, 110.4, 121 }, new[] { sag.AVolts.Min, sag.AVolts.Avg, sag.AVolts.Max });
            Assert.Equal(640, sag.FirstSet.Count);
            Assert.Equal(new[] { 117.5, 120.25, 123.5 }, new[] { ts.TrendDat.A[new DateTime(2010, 11, 19, 10, 0, 0)].Min, ts.TrendDat.A[new DateTime(2010, 11, 19, 10, 0, 0)].Avg, ts.TrendDat.A[new DateTime(2010, 11, 19, 10, 0, 0)].Max });
            Assert.Contains("Found: 1 Teal event(s)", status.Last());
            DateTime[] range = TealSite.GetMinMaxDates(ts, true);
            // With true, the range is expected to reach one 5-minute period past both ends: trend
            // rows 10:00 to 10:10 give 09:55 to 10:15.
            Assert.Equal(new[] { new DateTime(2010, 11, 19, 9, 55, 0), new DateTime(2010, 11, 19, 10, 15, 0) }, range);

            Teal2NorvoRo.ConvertAndOutputToNorvoRo(ts, output);
            RxSite fromFiles = new RxSite(output);
            fromFiles.ParseDirectory();
            RxSite inMemory = new RxSite();
            // Both the written-and-reparsed site and the in-memory conversion go through the same
            // assertions below, so the two paths must agree.
            Teal2NorvoRo.ConvertToNorvoRo(ts, inMemory);

            foreach (RxSite site in new[] { fromFiles, inMemory })
            {
                Assert.Equal(10, site.RMSV.Count);
                Assert.Equal(5, site.RMSC.Count);
                RMSVEntry[] v3 = site.RMSV.Single(f => f.OriginalFilename == "RMSV3.log").Entries.Where(e => e.LogDate < 0xFFFFFFFE).ToArray();
                Assert.Equal(3, v3.Length);
                // The third trend row (i = 2): Min 117.5 + 2 = 119.5, Avg 120.25, Max 123.5.
                Assert.Equal(new[] { 119.5f, 120.25f, 123.5f }, new[] { v3[2].Min, v3[2].Avg, v3[2].Max });
                EventLogEntry[] ev = site.EventLog.Entries.Where(e => e.UsableEntry).ToArray();
                Assert.Equal(new[] { "EVT_POWER_UP", "EVT_START", "EVT_RMS_VOLT_SAG", "EVT_RMS_VOLT_SAG", "EVT_RMS_VOLT_SAG", "EVT_SWELL_SNAPSHOT", "EVT_STOP", "EVT_SHUTDOWN" },
                    ev.Select(e => e.EventType.ToString()).ToArray());
                Assert.Equal(new[] { 3, 84, 83, 110 }, new[] { ev[2].channel, ev[2].args[0], ev[2].args[1], ev[2].args[2] });   // 0.0833 s: 83 ms
                // Both log files open with the interval line, 300 s being the 5-minute sample
                // period.
                Assert.Equal(",,LogInterval: 300", site.RMSC[0].Entries[0].ToASCII());
                Assert.Equal(",,LogInterval: 300", site.RMSV[0].Entries[0].ToASCII());
                Assert.Equal(6u, ev[5].eventid);
            }
            // ES6.dat keeps 320 data lines from the 640 samples.
            string[] es = File.ReadAllLines(Path.Combine(output, "ES6.dat")).Where(l => !l.StartsWith(",,")).ToArray();
            Assert.Equal(320, es.Length);
            Assert.Equal(new[] { "170,0", "0,0", "-1,5" }, es[8].Split('\t').Where((x, i) => i == 2 || i == 5 || i == 7).ToArray());
        }

        [Fact]
        public void TealTrendWithARepeatedTimeStampIsReadAndWrittenOut()
        {
            string input = Path.Combine(dir, "teal"), output = Path.Combine(dir, "rx");
            Write(Path.Combine(input, "Trend.dat"), new List<string>(TealHeader) { "", "Time Stamp\tA\tB\tC",   // the clock set back repeats 01:30
                "11/06/11 01:30:00\t120\t121\t122", "11/06/11 01:30:00\t119\t120\t121", "11/06/11 01:35:00\t118\t120\t121" });
            TealSite ts = new TealSite(input);
            ts.ParseSite();
            // The repeated 01:30 key keeps the later row (Avg 119), so only two time stamps
            // remain.
            Assert.Equal(new[] { 119.0, 118 }, ts.TrendDat.A.Values.Select(v => v.Avg));
            Assert.True(ts.TrendDat.WriteToRMSLogs(output));
            // Only two RMSV3 rows are written, one per remaining time stamp, dated in the "Nov 06,
            // 11" form.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(output, "RMSV3.log")).Count(l => l.StartsWith("Nov 06, 11")));
        }

        [Fact]
        public void TealSwellIsLoggedAtItsPeakVoltage()
        {
            string input = Path.Combine(dir, "teal");
            Write(Path.Combine(input, "AllEvents.dat"), new List<string>(TealHeader) { "", "Event Capture Start\t11/19/2010 10:07:30 AM", "Event Date\t11/19/2010",
                "Event Time\t10:07:30 AM", "Event Trigger\tVoltage Swell", "Duration\t0.1\tseconds", "RMS Voltage\t130\t121\t122",
                "Min. Voltage\t119\t120\t121", "Max. Voltage\t141\t125\t126", "" });
            TealSite ts = new TealSite(input);
            ts.ParseSite();
            RxSite site = new RxSite();
            Teal2NorvoRo.ConvertToNorvoRo(ts, site);
            EventLogEntry[] surges = site.EventLog.Entries.Where(e => e.UsableEntry && e.EventType.ToString() == "EVT_RMS_VOLT_SURGE").ToArray();
            // A swell yields one surge per phase, logged with the Max. Voltage values 141, 125 and
            // 126, not the RMS value 130.
            Assert.Equal(new[] { 141, 125, 126 }, surges.Select(e => (int)e.args[0]));
        }

        [Fact]
        public void TealSampleLineReadsBackUnderACommaCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                EventDataEntry sample = new EventDataEntry(), back = new EventDataEntry();
                Assert.True(sample.ParseLine("7\t0.5\t170.25\t0\t-1.5"));
                // ToString under de-DE must write a form that ParseLine reads back to the same
                // values, so neither side may use the comma culture on its own.
                Assert.True(back.ParseLine(sample.ToString()));
                Assert.Equal(new[] { 0.5, 170.25, 0, -1.5 }, new[] { back.TimeOffset, back.A, back.B, back.C });
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        [Fact]
        public void TealFolderWithoutFilesParsesToNothing()
        {
            TealSite ts = new TealSite(Path.Combine(dir, "missing"));
            bool completed = false;
            ts.ReportStatus += (s, e) => { if (e.StatusType == TealSiteStatusType.ParseCompleted) completed = true; };
            ts.ParseSiteAsync();
            // ParseSiteAsync reports completion from elsewhere, so the test polls up to 200 times
            // 50 ms (10 s).
            for (int i = 0; i < 200 && !completed; i++) Thread.Sleep(50);
            Assert.True(completed);
            Assert.False(ts.TrendFileExists || ts.AllEventsFileExists);
            // Missing files leave empty collections rather than null, so the calls here do not
            // throw.
            Assert.Empty(ts.AllEventsDat.Events);
            Assert.Empty(ts.TrendDat.A);
        }
    }

    /// <summary>
    /// xUnit runs this collection with no other collection in parallel, which keeps forms shown by
    /// other tests away while TealSite reports.
    /// </summary>
    [CollectionDefinition("Conversions", DisableParallelization = true)]
    public class ConversionsCollection { }
}
