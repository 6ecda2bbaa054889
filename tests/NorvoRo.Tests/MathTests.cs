/*
 * Checks the signal math on generated sines whose answers are known in closed form. Sine builds n
 * samples of a given number of cycles, peak and phase, and the Fourier, phasor,
 * symmetrical-component, RMS, power and power-factor results are compared with values worked out
 * from those inputs.
 */
using System;
using System.Linq;
using NorvoRo.Solvono;
using Xunit;

namespace NorvoRo.Tests
{
    public class MathTests
    {
        static float[] Sine(int n, int cycles, double peak, double phaseRad)
        {
            // The phase is in radians and cycles counts whole periods across the n samples, so
            // every array holds an exact number of cycles.
            return Enumerable.Range(0, n).Select(i => (float)(peak * Math.Sin(2 * Math.PI * cycles * i / n + phaseRad))).ToArray();
        }

        [Fact]
        public void FourierTransformFindsTheHarmonicBin()
        {
            float[] re, im;
            // Three cycles of peak 10 over 64 samples put all the energy in bin 3, with magnitude
            // 64 / 2 × 10 = 320. Bin 1 must stay near zero.
            Harmonics.FourierTransform(64, Sine(64, 3, 10, 0), new float[64], out re, out im, false);
            float mag3 = (float)Math.Sqrt(re[3] * re[3] + im[3] * im[3]);
            Assert.Equal(320f, mag3, 1);               // N/2 * peak
            Assert.True(Math.Abs(re[1]) + Math.Abs(im[1]) < 0.01f);
        }

        [Fact]
        public void BalancedThreePhaseHasOnlyPositiveSequence()
        {
            SymVector[] phases = new SymVector[3];
            for (int p = 0; p < 3; p++)
            {
                phases[p] = new SymVector();
                // Each phase lags the one before by 120 degrees. A peak of 120√2 gives a phasor
                // magnitude of 120, the RMS value.
                Power.ComputePhasor(Sine(256, 1, 120 * Math.Sqrt(2), -p * 2 * Math.PI / 3), ref phases[p]);
            }
            Assert.Equal(120f, phases[0].mag, 1);
            SymVector[] seq = { new SymVector(), new SymVector(), new SymVector() };
            Power.ComputeSymmComp(phases, false, ref seq);
            // For a balanced set, index 0 must carry the full 120 and the other two sequences must
            // be near zero.
            Assert.Equal(120f, seq[0].mag, 0);
            Assert.True(seq[1].mag < 0.5f && seq[2].mag < 0.5f);
        }

        [Fact]
        public void PowersAndPowerFactorOfALaggingLoad()
        {
            float[] v = Sine(256, 1, 120 * Math.Sqrt(2), 0);
            float[] i = Sine(256, 1, 10 * Math.Sqrt(2), -Math.PI / 3);     // current 60 degrees behind
            float peak = 0;
            Assert.Equal(120f, Power.CalcRMS(v, ref peak), 2);
            Assert.Equal(169.7f, peak, 1);
            // With Vrms 120 and Irms 10, S = 1200. With a 60° lag, P = 1200 × cos 60° = 600, and Q
            // = √(1200² − 600²) ≈ 1039.
            float s = Power.CalcApparentPower(v, i), p = Power.CalcRealPower(v, i);
            Assert.Equal(1200f, s, 0);
            Assert.Equal(600f, p, 0);
            Assert.Equal(1039f, Power.CalcReactivePower(s, p), 0);
            Assert.Equal(60f, Power.RAD2DEG(Power.CalcVIAngle(v, i, 256)), 1);
            Assert.Equal(0.5f, Power.CalcTruePowerFactor(v, i), 3);
            // The same 60° angle with the current leading gives the power factor a negative sign.
            Assert.Equal(-0.5f, Power.CalcTruePowerFactor(v, Sine(256, 1, 10 * Math.Sqrt(2), Math.PI / 3)), 3);   // leading
            Assert.Equal(1f, Power.CalcTruePowerFactor(s, s, 0));                 // in phase
            // Real power slightly above apparent power would put a negative number under the
            // square root; the expected result is 0 rather than NaN.
            Assert.Equal(0f, Power.CalcReactivePower(s, s * 1.0001f));           // real power rounded a hair above apparent
        }
    }
}
