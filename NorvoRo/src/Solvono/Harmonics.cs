using System;

namespace NorvoRo.Solvono
{
	/// <summary>
	/// Here's a start for a THD calculator.
	/// 
	/// I found two versions of this: one using the transform and its freq
	/// distributions and one using waves themselves.  I looked through a
	/// few people's code here and this is easiest.
	/// </summary>
	public static class Harmonics
	{
		/// <summary>
		/// Number of bits in N\s binary form
		/// </summary>
		/// <param name="PowerOfTwo">N in the next X bits</param>
		/// <returns>The same number as X</returns>
		private static uint NumberOfBitsNeeded(uint PowerOfTwo)
		{
			for (uint i = 0; i < 32; i++)
			{
				if (PowerOfTwo == Math.Pow(2, i))
					return i;
			}
			return 0;
		}


		/// <summary>
		/// If X bits, then 2^X should give us the same number.
		/// </summary>
		public static bool IsPowerOfTwo(uint X)
		{
			// these are reasonable
			return (X >= 2 && ((X & (X - 1)) == 0));
		}


		/// <summary>
		/// Given an index that we might seek into, we find reverse of the power
		/// of two representation of that index.  10011 -> 11001
		/// </summary>
		/// <param name="Index">The index to look for</param>
		/// <param name="NumBits">the number of bits Index is stored in</param>
		/// <returns></returns>
		private static uint ReverseBits(uint Index, uint NumBits)
		{
			uint res = 0;
			for (int i = 0; i < NumBits; i++)
			{
				res = (res << 1) | (Index & 1);
				Index >>= 1;
			}
			return res;
		}
		

		/// <summary>
		/// Converts a signal to the frequency domain.
		/// 
		/// The wiki version of this call shows the Real and Imag solutions are same code, just change order
		/// of calling: FFT(Real, Imag) and FFT(Imag, Real).  Also, the algorithm here is using a decimation
		/// in time.
		/// </summary>
		/// <param name="NumSamples">number of samples in the signal.  Must be a power of 2</param>
		/// <param name="RealIn">real component of the input signal</param>
		/// <param name="ImageIn">image component of the input signal</param>
		/// <param name="RealOut">the result of the conversion in real</param>
		/// <param name="ImagOut">the result of the conversion in image</param>
		/// <param name="InverseTransform">should we transform from freq to time domain instead</param>
		public static float FourierTransform(uint NumSamples, float[] RealIn, float[] ImageIn, out float[] RealOut, out float[] ImagOut, bool InverseTransform)
		{
			RealOut = new float[NumSamples];
			ImagOut = new float[NumSamples];
			float theta;
			if (InverseTransform)
				theta = (float)-2 * (float)Math.PI;
			else
				theta = (float)2 * (float)Math.PI;
			// Both out arrays are already allocated here, so an invalid size still returns
			// zero-filled arrays of length NumSamples.
			if (!IsPowerOfTwo(NumSamples) || NumSamples < 2)
				return 0;

			uint NumBits = NumberOfBitsNeeded(NumSamples);

			// do the bit reversal
			uint Index = 0;

			for (uint i = 0; i < NumSamples; i++)
			{
				Index = ReverseBits(i, NumBits);
				// RealIn and ImageIn need at least NumSamples elements. With NumSamples 8, NumBits
				// is 3 and input 1 (001) lands at slot 4 (100).
				RealOut[Index] = RealIn[i];
				ImagOut[Index] = ImageIn[i];
			}

			// Compute the FFT
			uint HLen = 1, Len = 2;
			while (Len <= NumSamples)
			{
				float Ang = theta / (float)Len;
				// S2 is 2·sin²(Ang/2), which is 1 − cos(Ang). With S1 it steps the twiddle factor
				// by Ang in each inner pass without calling Sin or Cos per butterfly.
				float S2 = (float)Math.Sin(0.5 * Ang);
				S2 *= 2 * S2;
				float S1 = (float)Math.Sin(Ang);
				for (uint i = 0; i < NumSamples; i += Len)
				{
					float CosP = 1, SinP = 0;
					Index = i;
					for (uint j = 0; j < HLen; j++)
					{
						uint TmpIdx = Index + HLen;
						// The product is formed before either slot is written, since both outputs
						// need the original values.
						float CosArc = CosP * RealOut[TmpIdx] - SinP * ImagOut[TmpIdx];
						float SinArc = SinP * RealOut[TmpIdx] + CosP * ImagOut[TmpIdx];
						RealOut[TmpIdx] = RealOut[Index] - CosArc;
						ImagOut[TmpIdx] = ImagOut[Index] - SinArc;
						RealOut[Index] += CosArc;
						ImagOut[Index] += SinArc;
						// Temp must be taken before SinP changes, because both updates read the
						// old CosP and SinP.
						float Temp = S2 * CosP + S1 * SinP;
						SinP -= S2 * SinP - S1 * CosP;
						CosP -= Temp;
						Index++;
					}
				}
				HLen = Len;
				Len *= 2;
			}

			if (InverseTransform)
			{
				// have to decompress by the size
				for (int i = 0; i < NumSamples; i++)
				{
					// Only the inverse divides by NumSamples, so a forward then inverse pass gives
					// back the input.
					RealOut[i] /= NumSamples;
					ImagOut[i] /= NumSamples;
				}
			}

			return 0;
		}
	}
}
