/*
 * Computes three-phase power quantities: symmetrical components of three SymVector phasors, a
 * phasor from samples, RMS values, the phase difference between two waveforms, and apparent, real
 * and reactive power with power factor. Phasor angles are radians. The sample-based helpers read
 * index 1 of the Solvono.Harmonics.FourierTransform output, and CalcTruePowerFactor chains
 * CalcVIAngle, CalcApparentPower and CalcRealPower over the same two arrays.
 */
using System;

namespace NorvoRo.Solvono
{
	public class SymVector
	{
		public float mag;
		public float angle;
	}

	public static class Power
	{
		/// <summary>
		/// Rotates the second phasor by 120° and the third by 240° (swapped when rev is set), adds
		/// all three as complex numbers and divides the magnitude by 3. Example: unit phasors at 0,
		/// -120° and +120° rotate to 0, 0 and 360°, giving magnitude 1 at angle 0.
		/// </summary>
		public static void ComputeSymmCompPos(SymVector[] invecvals, bool rev, ref SymVector outvec)
		{
			float tdeg120 = (float)((Math.PI * 2.0) / 3.0);
			float y = 0;
			float x = 0;
			float adj1 = tdeg120;
			float adj2 = tdeg120 * 2;
			if (rev)
			{
				adj1 = tdeg120 * 2;
				adj2 = tdeg120;
			}
			// y collects the real parts and x the imaginary parts, so Atan2(x, y) is the usual
			// complex angle.
			y = (float)(invecvals[0].mag * Math.Cos(invecvals[0].angle) + invecvals[1].mag * Math.Cos(invecvals[1].angle + adj1) + invecvals[2].mag * Math.Cos(invecvals[2].angle + adj2));
			x = (float)(invecvals[0].mag * Math.Sin(invecvals[0].angle) + invecvals[1].mag * Math.Sin(invecvals[1].angle + adj1) + invecvals[2].mag * Math.Sin(invecvals[2].angle + adj2));
			outvec.mag = (float)(Math.Sqrt(x * x + y * y) / 3);
			outvec.angle = (float)(Math.Atan2(x, y));
		}

		/// <summary>
		/// Uses the 120° and 240° rotations the other way round; for the balanced example above the
		/// angles become 0, 120° and 240°, which cancel to magnitude 0.
		/// </summary>
		public static void ComputeSymmCompNeg(SymVector[] invecvals, bool rev, ref SymVector outvec)
		{
			float tdeg120 = (float)((Math.PI * 2.0) / 3.0);
			float y = 0;
			float x = 0;
			float adj1 = tdeg120 * 2;
			float adj2 = tdeg120;
			if (rev)
			{
				adj1 = tdeg120;
				adj2 = tdeg120 * 2;
			}
			y = (float)(invecvals[0].mag * Math.Cos(invecvals[0].angle) + invecvals[1].mag * Math.Cos(invecvals[1].angle + adj1) + invecvals[2].mag * Math.Cos(invecvals[2].angle + adj2));
			x = (float)(invecvals[0].mag * Math.Sin(invecvals[0].angle) + invecvals[1].mag * Math.Sin(invecvals[1].angle + adj1) + invecvals[2].mag * Math.Sin(invecvals[2].angle + adj2));
			outvec.mag = (float)(Math.Sqrt(x * x + y * y) / 3);
			outvec.angle = (float)(Math.Atan2(x, y));
		}

		/// <summary>
		/// Plain complex average of the three phasors, with no rotation.
		/// </summary>
		public static void ComputeSymmCompZero(SymVector[] invecvals, ref SymVector outvec)
		{
			float y = (float)(invecvals[0].mag * Math.Cos(invecvals[0].angle) + invecvals[1].mag * Math.Cos(invecvals[1].angle) + invecvals[2].mag * Math.Cos(invecvals[2].angle));
			float x = (float)(invecvals[0].mag * Math.Sin(invecvals[0].angle) + invecvals[1].mag * Math.Sin(invecvals[1].angle) + invecvals[2].mag * Math.Sin(invecvals[2].angle));
			outvec.mag = (float)(Math.Sqrt(x * x + y * y) / 3);
			outvec.angle = (float)(Math.Atan2(x, y));
		}

		/// <summary>
		/// invecvals needs at least three entries and outvecvals three non-null SymVector objects,
		/// whose fields are overwritten in the order positive, negative, zero.
		/// </summary>
		public static void ComputeSymmComp(SymVector[] invecvals, bool rev, ref SymVector[] outvecvals)
		{
			ComputeSymmCompPos(invecvals, rev, ref outvecvals[0]);
			ComputeSymmCompNeg(invecvals, rev, ref outvecvals[1]);
			ComputeSymmCompZero(invecvals, ref outvecvals[2]);
		}

		public static void ComputePhasor(float[] dat1, ref SymVector vec)
		{
			int numels = dat1.Length;
			float[] allzeroes = new float[numels];
			float[] realOut = new float[numels];
			float[] imOut = new float[numels];
			Solvono.Harmonics.FourierTransform((uint)numels, dat1, allzeroes, out realOut, out imOut, false);
			float tmpAngle = (float)Math.Atan2(imOut[1], realOut[1]);

			// Stores π/2 minus the transform's angle at index 1, not the angle itself.
			vec.angle = (float)(Math.PI / 2 - tmpAngle);
			int numnqist = numels / 2;

			// The magnitude at index 1 is divided by half the sample count, rounded down for an
			// odd count, and by √2.
			vec.mag = (float)(Math.Sqrt(realOut[1] * realOut[1] + imOut[1] * imOut[1]) / numnqist / Math.Sqrt(2));
		}

		public static float CalcRMS(float[] vals)
		{
			return CalcRMS(vals, vals.Length);
		}

		public static float CalcRMS(float[] vals, int sz)
		{
			float sum = 0;
			for (int ix = 0; ix < sz; ix++)
			{
				sum += vals[ix] * vals[ix];
			}
			// Square root of the mean square, e.g. [3, -4] gives √12.5 ≈ 3.536; sz of 0 gives NaN.
			// A smaller sz uses only the first sz values.
			return (float)Math.Sqrt(sum / sz);
		}

		public static float CalcRMS(float[] vals, ref float peak)
		{
			float sum = 0;
			peak = 0;
			for (int ix = 0; ix < vals.Length; ix++)
			{
				sum += vals[ix] * vals[ix];
				if (Math.Abs(vals[ix]) > peak)
					peak = Math.Abs(vals[ix]);
			}
			return (float)Math.Sqrt(sum / vals.Length);
		}

		public static float RAD2DEG(float val)
		{
			return (float)(val * 180 / Math.PI);
		}

		public static float DEG2RAD(float val)
		{
			return (float)(val / 180 * Math.PI);
		}

		public static float NormalizeAngle(float val)
		{
			// Moves an angle in degrees into [0, 360) for inputs from -720 up, e.g. -90 gives 630
			// % 360 = 270; the C# % keeps the dividend's sign, so lower inputs stay negative.
			return (720 + val) % 360;
		}

		/// <summary>
		/// Angle at index 1 of dat2 minus that of dat1, in radians, wrapped back into ±π: a raw 3.5
		/// becomes 3.5 − 2π ≈ -2.783. NaN when dat1 has fewer than two samples.
		/// </summary>
		public static float ComputePhaseAngle2(float[] dat1, float[] dat2, int sz)
		{
			float rv = float.NaN;
			float[] allzeroes = new float[sz];
			float[] realOut = new float[sz];
			float[] imOut = new float[sz];

			if (dat1.Length > 1)
			{
				Solvono.Harmonics.FourierTransform((uint)sz, dat1, allzeroes, out realOut, out imOut, false);
				float tmpAngle1 = 0;
				tmpAngle1 = (float)Math.Atan2(imOut[1], realOut[1]);

				// This transform replaces realOut and imOut, so the first angle has to be read
				// before it.
				Solvono.Harmonics.FourierTransform((uint)sz, dat2, allzeroes, out realOut, out imOut, false);
				float tmpAngle2 = 0;
				tmpAngle2 = (float)Math.Atan2(imOut[1], realOut[1]);

				rv = tmpAngle2 - tmpAngle1;
				if (Math.Abs(rv) > Math.PI)
				{
					float delta2 = (float)(Math.PI * 2.0);
					rv += rv > 0 ? -1 * delta2 : delta2;
				}
			}
			return rv;
		}

		public static float ComputePhaseAngle2(float[] dat1, float[] dat2)
		{
			return ComputePhaseAngle2(dat1, dat2, dat1.Length);
		}

		public static float CalcApparentPower(float[] vvals, float[] cvals)
		{
			return CalcApparentPower(CalcRMS(vvals), CalcRMS(cvals));
		}

		public static float CalcApparentPower(float vval, float cval)
		{
			return vval * cval;
		}

		/// <summary>
		/// Mean of the sample-by-sample products over cvals.Length samples; vvals must be at least
		/// that long.
		/// </summary>
		public static float CalcRealPower(float[] vvals, float[] cvals)
		{
			float rv = 0;
			{
				for (int ix = 0; ix < cvals.Length; ix++)
				{
					rv += vvals[ix] * cvals[ix];
				}
				rv /= cvals.Length;
			}
			return rv;
		}

		public static float CalcReactivePower(float apparentpower, float realpower)
		{
			// Max(0, …) keeps rounding from producing the root of a negative number; e.g. S = 10
			// and P = 8 give 6.
			return (float)Math.Sqrt(Math.Max(0, apparentpower * apparentpower - realpower * realpower));
		}

		public static float CalcTruePowerFactor(float[] vvals, float[] cvals)
		{
			float angle = CalcVIAngle(vvals, cvals, vvals.Length);
			return CalcTruePowerFactor(CalcApparentPower(vvals, cvals), CalcRealPower(vvals, cvals), angle);	
		}

		public static float CalcTruePowerFactor(float apppower, float realpower, float viangle)
		{
			return (apppower > 0) ? (float)(Math.Abs(realpower / apppower) * (viangle < 0 ? -1 : 1)) : 1;
		}

		public static float CalcVIAngle(float[] vvals, float[] cvals, int sz)
		{
			return ComputePhaseAngle2(vvals, cvals, sz);
		}
	}
}
