using System;
using System.Collections.Generic;
using NorvoRo.Solvono;

namespace NorvoRo.Cx_Emulator
{
    /// <summary>The harmonic analysis of one snapshot channel</summary>
    public class HarmData
    {
        public float fundval;   // RMS of the fundamental
        public float angle;     // angle of the fundamental, radians
        public float thd;       // total harmonic distortion, a fraction of the fundamental
        public float rms;       // true RMS
    }

    /// <summary>
    /// Display values from a snapshot (channels 0-9 volts, 10-14 amps, 256 samples a cycle), with the Solvono power code
    /// </summary>
    public static class PowerMath
    {
        const int SamplesPerCycle = 256;
        // the display order of the 9 phase rotations: L1-G, L2-G, L3-G; L1-L2, L2-L3, L3-L1; I1, I2, I3
        static readonly int[] RotationChannels = { 3, 6, 8, 0, 4, 1, 10, 11, 12 };

        public static HarmData ComputeHarmData(List<List<float>> data, int ch, float acfreq)
        {
            HarmData hd = new HarmData();
            // With less than one full cycle of samples, the result has every field at zero.
            if (data[ch].Count < SamplesPerCycle) return hd;
            // Only the first cycle is analysed. Because the window is exactly one cycle, bin 1 is
            // the fundamental and bin n is harmonic n.
            float[] cycle = data[ch].GetRange(0, SamplesPerCycle).ToArray();
            SymVector vec = new SymVector();
            Power.ComputePhasor(cycle, ref vec);
            float[] re, im;
            Harmonics.FourierTransform(SamplesPerCycle, cycle, new float[SamplesPerCycle], out re, out im, false);
            double fund2 = re[1] * re[1] + im[1] * im[1], harm2 = 0;
            // Harmonic bins run from 2 up to 127, below the Nyquist bin of 128.
            for (int n = 2; n < SamplesPerCycle / 2; n++) harm2 += re[n] * re[n] + im[n] * im[n];
            hd.fundval = vec.mag;
            hd.angle = vec.angle;
            // For example, a bin-1 power of 100 and a harmonic sum of 1 give a thd of 0.1. A zero
            // fundamental gives 0 rather than dividing by zero.
            hd.thd = fund2 > 0 ? (float)Math.Sqrt(harm2 / fund2) : 0;
            hd.rms = Power.CalcRMS(cycle);
            return hd;
        }

        public static float ComputePhaseRotationMagnitude(List<HarmData> lst, uint x)
        {
            // x must be 0..8. lst must reach index 12, so it needs at least 13 entries.
            return lst[RotationChannels[x]].fundval;
        }

        /// <summary>Degrees (0..360) by which rotation x lags L1-G</summary>
        public static float ComputePhaseRotationAngle(List<HarmData> lst, uint x)
        {
            return Power.NormalizeAngle(Power.RAD2DEG(lst[RotationChannels[0]].angle - lst[RotationChannels[x]].angle));
        }

        public static float ComputeDispValsVoltsAngle(List<HarmData> lst, uint x)
        {
            return ComputePhaseRotationAngle(lst, x);
        }

        /// <summary>Degrees (-180..180) by which the current of phase x % 3 lags its voltage</summary>
        public static float ComputeDispValsPhaseAngle(List<HarmData> lst, uint x)
        {
            // Given NormalizeAngle's 0..360, adding 180 before it and subtracting 180 after it
            // maps the result to -180..180. For example, 270 becomes -90.
            float a = Power.RAD2DEG(lst[RotationChannels[x % 3]].angle - lst[RotationChannels[6 + x % 3]].angle);
            return Power.NormalizeAngle(a + 180) - 180;
        }

        /// <summary>VA of phase ch (0..2), or of all three (3)</summary>
        public static float ComputeApparentPower(List<HarmData> lst, uint ch)
        {
            if (ch >= 3) return ComputeApparentPower(lst, 0) + ComputeApparentPower(lst, 1) + ComputeApparentPower(lst, 2);
            return Power.CalcApparentPower(lst[RotationChannels[ch]].rms, lst[RotationChannels[6 + ch]].rms);
        }

        /// <summary>W of phase ch (0..2), or of all three (3)</summary>
        public static float ComputeRealPower(SnapData snap, uint ch)
        {
            if (ch >= 3) return ComputeRealPower(snap, 0) + ComputeRealPower(snap, 1) + ComputeRealPower(snap, 2);
            List<float> v = snap.Data[RotationChannels[ch]], c = snap.Data[RotationChannels[6 + ch]];
            // Both channels are cut to the shorter length so that voltage and current samples stay
            // paired.
            int n = Math.Min(v.Count, c.Count);
            return Power.CalcRealPower(v.GetRange(0, n).ToArray(), c.GetRange(0, n).ToArray());
        }

        public static float ComputePowerFactor(float app, float real, float angle)
        {
            return Power.CalcTruePowerFactor(app, real, angle);
        }

        public static float ComputeReactivePower(float app, float real, float angle)
        {
            // The sign of the angle sets the sign of the result, and an angle of 0 gives 0.
            return Power.CalcReactivePower(app, real) * Math.Sign(angle);
        }

        public static float ComputePowerDispValsTHD(List<HarmData> lst, uint x)
        {
            return lst[RotationChannels[x]].thd;
        }

        /// <summary>Hz of phase x (0..2) from its positive zero crossings; nominal when it has fewer than two</summary>
        public static float ComputeACFrequency(SnapData snap, uint x, float nominal)
        {
            List<float> d = snap.Data[RotationChannels[x]];
            double first = -1, last = -1; int crossings = 0;
            for (int i = 1; i < d.Count; i++)
            {
                if (d[i - 1] < 0 && d[i] >= 0)
                {
                    // The crossing is found by linear interpolation between the two samples. For
                    // example, -1 then 3 puts it 0.25 of a sample after i-1.
                    last = i - 1 + d[i - 1] / (d[i - 1] - d[i]);
                    if (crossings++ == 0) first = last;
                }
            }
            if (crossings < 2) return nominal;
            // This is the mean period in samples, assuming 256 samples per nominal cycle. For
            // example, a period of 250 samples at a nominal 60 gives 60*256/250 = 61.44 Hz.
            return (float)(nominal * SamplesPerCycle / ((last - first) / (crossings - 1)));
        }
    }
}
