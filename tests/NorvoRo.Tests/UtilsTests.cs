/*
 * Checks the Solvono Utils math on synthetic sine waves: THD, power, phase angle and sequence, the
 * wiring check, and the model-based limits. Wave builds 4 cycles of 64 samples, and Printed
 * captures console output, since ComputeTHD and ComputePower print their figures.
 */
using System;
using System.IO;
using System.Linq;
using NorvoRo.Solvono;
using Xunit;

namespace NorvoRo.Tests
{
    public class UtilsTests
    {
        // 64 samples per cycle, 4 cycles
        static float[] Wave(double rms, double degrees, double third = 0)
        {
            // Peak rms·√2 gives the stated RMS for a pure sine; third adds a third harmonic at
            // that fraction of the fundamental, so 0.05 yields 5% odd THD and no even part.
            return Enumerable.Range(0, 256).Select(i =>
            {
                double t = 2 * Math.PI * i / 64;
                return (float)(rms * Math.Sqrt(2) * (Math.Sin(t + degrees * Math.PI / 180) + third * Math.Sin(3 * t)));
            }).ToArray();
        }

        static string Printed(Action a)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Console.Out is restored in finally, so a throwing action cannot leave later output
            // redirected.
            try { a(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void THDPowerAnglesAndPhaseSequence()
        {
            float[][] v = Enumerable.Range(0, 10).Select(ch => Wave(120, 0, 0.05)).ToArray();
            float[][] i = { Wave(10, -60) };
            string thd = Printed(() => Utils.ComputeTHD(1000, v, i));   // start past the end: moved back to the last 64 samples
            Assert.Contains("Even THD: 0", thd);
            Assert.Contains("Odd THD: 5", thd);
            Assert.Contains("THD: 5", thd);

            // Channel 3 becomes a pure sine; the figures below are those of a clean 120 V sine,
            // for example a crest factor of √2 ≈ 1.41.
            v[3] = Wave(120, 0);
            string power = Printed(() => Utils.ComputePower(0, v, i));
            // 120 V × 10 A gives 1.2 kVA; with the current lagging 60°, kW = 1.2·cos60° = 0.6,
            // kVAR = 1.2·sin60° ≈ 1.039 and PF = 0.5.
            foreach (string line in new[] { "RMS V: 120", "RMS I: 10", "CF V: 1.41", "KVA: 1.2", "KW: 0.6", "KVAR: 1.039", "PF: 0.5" })
                Assert.Contains(line, power);
            power = Printed(() => Utils.ComputePower(0, v, new[] { Wave(10, 0) }));    // a resistive load
            // The appended newline pins the whole value, so "KVAR: 0" cannot match a longer number
            // such as "KVAR: 0.5".
            foreach (string line in new[] { "KW: 1.2", "KVAR: 0", "PF: 1" })
                Assert.Contains(line + Environment.NewLine, power);

            // The phases are 120° apart in ABC order, and swapping b and c reverses the sequence.
            float[] a = Wave(120, 0), b = Wave(120, -120), c = Wave(120, 120);
            Assert.Equal(120f, Utils.ComputeVoltsAngle(a, b, c), 2);
            Assert.Equal("CW(ABC)", Utils.ComputePhaseSeq(a, b, c));
            Assert.Equal("CCW(CBA)", Utils.ComputePhaseSeq(a, c, b));
            Assert.Equal("", Utils.ComputePhaseSeq(a, b, Wave(5, 120)));   // a dead phase: no sequence
            // A weak 5 V phase A gives an angle of 0.
            Assert.Equal(0f, Utils.ComputeVoltsAngle(Wave(5, 0), b, c));
        }

        [Fact]
        public void CheckDataFindsAReversedChannel()
        {
            float[] l1 = Wave(120, 0), l2 = Wave(120, -120), l3 = Wave(120, 120), zero = new float[256];
            Func<float[], float[], float[]> d = (x, y) => x.Zip(y, (p, q) => p - q).ToArray();
            // channels 1-10: L1-L2, L3-L1, L1-N, L1-G, L2-L3, L2-N, L2-G, L3-N, L3-G, N-G (N and G at 0 V)
            float[][] v = { d(l1, l2), d(l3, l1), l1, l1, d(l2, l3), l2, l2, l3, l3, zero };
            float[][] check;
            // A correctly wired set gives a result near zero and 7 check rows.
            Assert.True(Utils.ProcCheckData(v, out check) < 0.01f);
            Assert.Equal(7, check.Length);

            v[5] = l2.Select(x => -x).ToArray();   // L2-N wired the wrong way round
            // Reversing L2-N makes the mismatch twice L2's peak, 2 × 120√2 ≈ 339.4, which shows in
            // check[2] while check[0] stays near zero.
            Assert.Equal(2 * l2.Max(x => Math.Abs(x)), Utils.ProcCheckData(v, out check), 2);
            Assert.True(check[0].All(x => Math.Abs(x) < 0.01f) && check[2].Max() > 300);
        }

        [Fact]
        public void ModelLimitsAndStrings()
        {
            Assert.Equal(0.6f, Utils.GetHFSampleRate("Cx"));
            Assert.Equal(1.25f, Utils.GetHFSampleRate("G3"));
            // A model name it does not know falls back to 0.5.
            Assert.Equal(0.5f, Utils.GetHFSampleRate("unknown"));
            Assert.Equal(5f, Utils.GetHFEnd(10));
            Assert.Equal(15f, Utils.GetHFEnd(3));
            Assert.Equal(30f, Utils.GetLFEnd("Cx", 3));
            Assert.Equal(16.8f, Utils.GetLFEnd(120f), 3);
            Assert.Equal(10f, Utils.GetLFEnd(5f));

            // The 12-byte buffer keeps zero bytes after the six characters.
            byte[] b = new byte[12];
            Utils.StrToByteArray("SITE01").CopyTo(b, 0);
            Assert.Equal("SITE01", Utils.ByteArrayToString(b));   // cut at the first NUL
        }
    }
}
