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
            return Enumerable.Range(0, n).Select(i => (float)(peak * Math.Sin(2 * Math.PI * cycles * i / n + phaseRad))).ToArray();
        }

        [Fact]
        public void FourierTransformFindsTheHarmonicBin()
        {
            float[] re, im;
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
                Power.ComputePhasor(Sine(256, 1, 120 * Math.Sqrt(2), -p * 2 * Math.PI / 3), ref phases[p]);
            }
            Assert.Equal(120f, phases[0].mag, 1);
            SymVector[] seq = { new SymVector(), new SymVector(), new SymVector() };
            Power.ComputeSymmComp(phases, false, ref seq);
            Assert.Equal(120f, seq[0].mag, 0);
            Assert.True(seq[1].mag < 0.5f && seq[2].mag < 0.5f);
        }
    }
}
