/*
 * Builds throwaway site folders with one file per log type, in the binary (.lgd) and ASCII (.log)
 * layouts the log tests read. Every stored value can be predicted from its entry and field index.
 * Each folder comes from TempDir, which records it in a shared list so Cleanup can delete it after
 * each test. Binary files start with Header, whose size argument picks the extra header bytes,
 * followed by records from Floats, EventLgd, Snapshots or HF. ASCII files start with AsciiHeader
 * and carry rows from AsciiRows. Times are minute offsets from Start, so tests compare against
 * Start.AddMinutes or Date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvoRo.Tests
{
    /// <summary>Writes a small Cx site folder (binary and ASCII logs) for the log tests</summary>
    static class LogSiteFiles
    {
        public static readonly DateTime Start = new DateTime(2026, 3, 1, 12, 0, 0);
        /// <summary>
        /// Seconds from the Unix epoch to Start plus the offset, cast to the u32 stored as a binary
        /// entry date; no time zone conversion is applied.
        /// </summary>
        public static uint Secs(int minutes) { return (uint)(Start.AddMinutes(minutes) - new DateTime(1970, 1, 1)).TotalSeconds; }
        /// <summary>
        /// Invariant culture keeps the month abbreviation the same on any machine culture.
        /// </summary>
        public static string Date(int minutes) { return Start.AddMinutes(minutes).ToString("MMM dd, yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every folder made by TempDir until Cleanup; locked because it is static and shared.
        /// </summary>
        static readonly List<string> made = new List<string>();

        public static string TempDir()
        {
            // The GUID in "N" form gives each call its own folder name.
            string dir = Path.Combine(Path.GetTempPath(), "norvoro-logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            lock (made) made.Add(dir);
            return dir;
        }

        /// <summary>Removes the folders of the finished test (the log test classes share one collection, so run one at a time)</summary>
        public static void Cleanup()
        {
            lock (made)
            {
                foreach (string dir in made)
                    try { Directory.Delete(dir, true); } catch (IOException) { }
                made.Clear();
            }
        }

        /// <summary>
        /// Zero-filled fixed-width ASCII field; a string longer than size makes GetBytes throw
        /// ArgumentException.
        /// </summary>
        static byte[] Text(string s, int size) { byte[] b = new byte[size]; Encoding.ASCII.GetBytes(s, 0, s.Length, b, 0); return b; }

        /// <summary>80-byte header (EPA ID, Site ID, Version, Model) plus the extra bytes of the type</summary>
        public static List<byte> Header(int size)
        {
            List<byte> h = new List<byte>();
            h.AddRange(Text("EPA7", 20)); h.AddRange(Text("Site7", 20)); h.AddRange(Text("3.1", 20)); h.AddRange(Text("Cx", 20));
            // 83 = 80 + one zero byte + ushort 1; 84 = 80 + two ushorts; 116 = 80 + int 1 + a
            // 32-byte note, and 404 pads that with zeros. The tests read the 1 back as a version
            // and the note as Notes[0].
            if (size == 83) { h.Add(0); h.AddRange(BitConverter.GetBytes((ushort)1)); }
            if (size == 84) { h.AddRange(BitConverter.GetBytes((ushort)22136)); h.AddRange(BitConverter.GetBytes((ushort)1)); }
            if (size == 116 || size == 404) { h.AddRange(BitConverter.GetBytes(1)); h.AddRange(Text("Probe on panel 4", 32)); }
            while (h.Count < size) h.Add(0);
            return h;
        }

        /// <summary>entries of u32 date + floats (value = entry*10 + field)</summary>
        public static byte[] Floats(int headerSize, int count, int nFloats)
        {
            // Each record is a 4-byte date plus nFloats floats. Example: Floats(80, 3, 3) gives
            // three 16-byte records, and entry 2 field 0 holds 2*10 + 0 + 1 = 21 at Secs(20).
            List<byte> f = Header(headerSize);
            for (int i = 0; i < count; i++)
            {
                f.AddRange(BitConverter.GetBytes(Secs(i * 10)));
                for (int k = 0; k < nFloats; k++) f.AddRange(BitConverter.GetBytes(i * 10f + k + 1));
            }
            return f.ToArray();
        }

        public static string AsciiHeader(string name)
        {
            return ",,Filename: " + name + "\n,,EPA ID: EPA7\n,,SITE ID: Site7\n,,Version: 3.1\n,,Model: Cx\n";
        }

        public static string AsciiRows(int count, int nFloats)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
                sb.Append(Date(i * 10) + string.Concat(Enumerable.Range(1, nFloats).Select(k => "\t" + (i * 10 + k) + ".5")) + "\n");
            return sb.ToString();
        }

        public static string EventLog()
        {
            // The sag row carries a ".250" millisecond suffix on its date.
            return AsciiHeader("Event.log") + ",,NewPeakDur: 1\n"
                + Date(0) + "\t1\tStart\n" + Date(10) + ".250\t2\tRMS Sag\t3\t90\t100\t3\t0\n" + Date(20) + "\t3\tSnapshot\n"
                + ",," + Date(90) + "\t4\tStop\n";     // a commented row does not count
        }

        public static byte[] EventLgd()
        {
            List<byte> f = Header(83);
            // Each row holds minute, millis, type and two ints; the tests expect row 1 to read
            // back as an RMS sag with 500 ms.
            int[][] rows = { new[] { 0, 250, 1, 15, 0 }, new[] { 10, 500, 2, 3, 3 }, new[] { 20, 0, 3, 12, 0 } };   // Start, RMS Sag, Snapshot
            foreach (int[] r in rows)
            {
                f.AddRange(BitConverter.GetBytes(Secs(r[0]))); f.AddRange(BitConverter.GetBytes((uint)r[1]));
                f.AddRange(BitConverter.GetBytes((uint)r[2])); f.AddRange(BitConverter.GetBytes(r[3])); f.AddRange(BitConverter.GetBytes(r[4]));
                // Four trailing ints, the first 90 only in the row whose fourth value is 3, giving
                // 36 bytes per record.
                for (int a = 0; a < 4; a++) f.AddRange(BitConverter.GetBytes(a == 0 && r[3] == 3 ? 90 : 0));
            }
            return f.ToArray();
        }

        /// <summary>Snapshot data: marker, version, sets of 10 volt + 5 current floats</summary>
        public static byte[] SnapData(int sets, float scale)
        {
            // Two ushorts, the marker and version 2, come before the samples.
            List<byte> d = new List<byte>(BitConverter.GetBytes((ushort)0x1234));
            d.AddRange(BitConverter.GetBytes((ushort)2));
            for (int s = 0; s < sets; s++)
                for (int ch = 0; ch < 15; ch++) d.AddRange(BitConverter.GetBytes(scale * (float)Math.Sin(2 * Math.PI * s / sets) + ch));
            return d.ToArray();
        }

        public static byte[] Snapshots(params uint[] ids)
        {
            List<byte> f = Header(84);
            foreach (uint id in ids)
            {
                // The id times 100 sets the amplitude, so snapshot 5 peaks at 500.
                byte[] d = SnapData(8, id * 100);
                // Each record is u32 id, int data length and the data; 8 sets give 4 + 8*15*4 =
                // 484 bytes.
                f.AddRange(BitConverter.GetBytes(id)); f.AddRange(BitConverter.GetBytes(d.Length)); f.AddRange(d);
            }
            return f.ToArray();
        }

        /// <summary>HFEH (500 shorts), HFEL (512 floats) or HFEC (256 floats) file, version 1, two events</summary>
        public static byte[] HF(string kind)
        {
            List<byte> f = new List<byte>();
            // This header has no Model field: 62 bytes before the events.
            f.AddRange(Text("EPA7", 20)); f.AddRange(Text("Site7", 20)); f.AddRange(Text("3.1", 20)); f.AddRange(BitConverter.GetBytes((ushort)1));
            for (ushort ev = 2; ev <= 3; ev++)
            {
                // Each event starts with its number (2 or 3) and a ushort 1.
                f.AddRange(BitConverter.GetBytes(ev)); f.AddRange(BitConverter.GetBytes((ushort)1));
                int n = kind == "HFEH" ? 500 : kind == "HFEL" ? 512 : 256;
                for (int i = 0; i < n; i++)
                {
                    double v = 170 * Math.Sin(2 * Math.PI * i / 256.0);
                    // HFEH stores shorts ev*10 + i%7 (event 2, sample 9 gives 22); the other kinds
                    // store a sine of amplitude 170 and period 256 samples.
                    if (kind == "HFEH") f.AddRange(BitConverter.GetBytes((short)(ev * 10 + i % 7)));
                    else f.AddRange(BitConverter.GetBytes((float)v));
                }
            }
            return f.ToArray();
        }

        /// <summary>A site folder with one file of every log type the RxSite reads</summary>
        public static string MakeSite()
        {
            string dir = TempDir();
            Action<string, byte[]> bin = (n, b) => File.WriteAllBytes(Path.Combine(dir, n), b);
            Action<string, string> txt = (n, s) => File.WriteAllText(Path.Combine(dir, n), s);
            bin("Event.lgd", EventLgd());
            bin("RMSV1.lgd", Floats(80, 3, 3));
            // The LogInterval lines in RMSC1.log and THD1.log read back as extra entries, so the
            // tests count 3 and 4 entries.
            txt("RMSC1.log", AsciiHeader("RMSC1.log") + ",,LogInterval: 600\n" + AsciiRows(2, 4));
            bin("FREQ.lgd", Floats(84, 2, 3));
            bin("Harmonics1.lgd", Floats(80, 2, 32));
            bin("PA1.lgd", Floats(80, 2, 3));
            txt("THD1.log", AsciiHeader("THD1.log") + ",,LogInterval: 900\n" + AsciiRows(3, 6));
            bin("Power1.lgd", Floats(80, 2, 12));
            bin("PerTH1.lgd", Floats(116, 2, 2));
            txt("PerDC1.log", AsciiHeader("PerDC1.log") + AsciiRows(3, 3));
            bin("PerHT1.lgd", Floats(116, 2, 1));
            bin("PerAP1.lgd", Floats(116, 2, 3));
            bin("PerDU1.lgd", Floats(80, 2, 1));
            bin("PerDA1.lgd", Floats(116, 2, 3));
            // PerDX has the 404-byte header and 30 floats per entry.
            bin("PerDX1.lgd", Floats(404, 2, 30));
            // Two snapshot records here, one in the swell file.
            bin("Snapshots.lgd", Snapshots(3, 5));
            bin("SwellSnapshots.lgd", Snapshots(4));
            txt("SymmComp.log", AsciiHeader("SymmComp.log") + AsciiRows(2, 6));
            bin("FundVect.lgd", Floats(84, 2, 12));
            List<byte> notes = Header(84);
            foreach (string n in new[] { "Panel opened", "Probe moved" })
            {
                // Each note is a u32 date, an int -1, a u32 length and the ASCII text.
                notes.AddRange(BitConverter.GetBytes(Secs(5))); notes.AddRange(BitConverter.GetBytes(-1));
                notes.AddRange(BitConverter.GetBytes((uint)n.Length)); notes.AddRange(Encoding.ASCII.GetBytes(n));
            }
            bin("FieldNotes.lgd", notes.ToArray());
            txt("Alarms.log", AsciiHeader("Alarms.log") + Date(10) + "\tSag\tL1-N\t90/100/3\n" + Date(20) + "\tPower Failure\tL1-N\t1\n");
            bin("HFEH.dat", HF("HFEH")); bin("HFEL.dat", HF("HFEL")); bin("HFEC.dat", HF("HFEC"));
            // MonSys.log lines carry no date; DSPSys.log lines do.
            txt("MonSys.log", "Booted firmware 3.1 after a power cycle\nClock set from the download computer\nDownload started\n");
            txt("DSPSys.log", Date(1) + "\tDSP restart after watchdog\n" + Date(2) + "\tDSP sample overrun\n" + Date(3) + "\tDSP restart\n");
            return dir;
        }
    }
}
