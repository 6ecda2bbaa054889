/*
 * Generates sampled test waveforms and the scalar conversions they rely on; every method is static
 * and keeps no state beyond the sqrtofTwo constant. ConvertScales is the shared linear mapper: it
 * turns degrees into a phase, a frequency into a per-cycle sample count of 256 scaled by 60 /
 * FreqHz, and a sample index into an angle. The CreateOneCycleof builders produce a single period,
 * and the Create wave wrappers repeat that period to a requested length. CreateSystem converts RMS
 * voltages to peaks with ReverseRMS before building per-line sine waves, and GeneratePoints builds
 * triangle and sine sets with the same wrappers. The array helpers combine two equal-length
 * waveforms sample by sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NorvoRo.Cx_Emulator
{
    public static class EmulatorHelpers
    {
        /// <summary>
        /// Square root of two, written with more digits than a double can hold; the peak and RMS
        /// conversions multiply or divide by it.
        /// </summary>
        public const double sqrtofTwo = 1.4142135623730950488016896;
                
        /// <summary>
        /// Returns peak value from RMS value
        /// </summary>
        /// <param name="DesiredRMSValue"></param>
        /// <returns></returns>
        public static double ReverseRMS(double DesiredRMSValue)
        {
            // Peak of a sine from its RMS value; for example, 120 becomes about 169.706.
            return DesiredRMSValue * sqrtofTwo;
        }
        /// <summary>
        /// Inverse of ReverseRMS, rounded to three decimals by scaling by 1000, rounding and
        /// dividing back: 169.706 gives 120.0002, which rounds to 120. Math.Round here rounds exact
        /// midpoints to even.
        /// </summary>
        public static double ComputeRMS(double PeakValue)
        {
            double retData = 0;
            double x = PeakValue;
            retData = Math.Round((x / sqrtofTwo) * 1000) / 1000;
            return retData;
        }

        public static double GetCelciusFromFahrenheit(double F)
        {
            // For example, 212 gives 100, and -40 maps to itself.
            return (F - 32) * 5 / 9;
        }
        public static double GetFahrenheitFromCelcius(double C)
        {
            return C * 9 / 5 + 32;
        }

        /// <summary>
        /// Essentially returns the ratio in relation to the InputValue compared to its previous range, now applied to  the 
        /// Return range.
        /// </summary>
        /// <param name="inputvalue"></param>
        /// <param name="inMin"></param>
        /// <param name="inMax"></param>
        /// <param name="outMin"></param>
        /// <param name="outMax"></param>
        /// <returns></returns>
        public static double ConvertScales(double inputvalue, double inMin, double inMax, double outMin, double outMax)
        {
            // Linear map of inputvalue from inMin..inMax onto outMin..outMax: shift so that inMin
            // becomes 0, divide by the input span, scale by the output span, then add outMin back
            // by subtracting shiftB. For example, 90 on 0..360 mapped to 0..2π gives 0.25 * 2π =
            // π/2. Inputs outside the range extrapolate. Equal inMin and inMax divide by zero and
            // give infinity or NaN rather than an exception.
            double retvalue = 0;

            double rangeA = inMax - inMin;

            double rangeB = outMax - outMin;

            double shiftA = (0 - inMin);
            double shiftB = (0 - outMin);

            double firstadjust = (inputvalue + shiftA) / rangeA;
            double secondAdjust = (firstadjust) * rangeB - shiftB;
            retvalue = secondAdjust;

            return retvalue;
        }
        /// <summary>
        /// One cycle of wave to be used by other functions
        /// </summary>
        /// <param name="Amplitude"></param>
        /// <param name="FreqHz"></param>
        /// <param name="DegreesOffset"></param>
        /// <returns></returns>
        private static double[] CreateOneCycleofTriangleWave(double Amplitude, double FreqHz, double DegreesOffset)
        {
            // FreqHz must be positive. A negative value yields no samples, and zero makes
            // SamplesPerCycle infinite.
            IList<double> dataPoints = new List<double>();
            //Convert the amount that this wave is shifted right (in degrees) to decimal value
            //Remember, this wave has a period of 1
            double phaseShift = ConvertScales(DegreesOffset, 0, 360, 0, 1);

            //Convert frequency to the samplepercycle
            double SamplesPerCycle = EmulatorHelpers.ConvertScales(60, 0, FreqHz, 0, 256);

            // SamplesPerCycle is 256 * 60 / FreqHz, for example 256 at 60 Hz and 128 at 120 Hz. It
            // need not be whole, and the loop runs to its ceiling, so 50 Hz (307.2) yields 308
            // samples.
            for (int i = 0; i < SamplesPerCycle; i++)
            {
                // t is the position in a unit period, delayed by phaseShift. An offset of 420
                // degrees gives a phaseShift of about 1.167, which acts like 60 degrees because
                // the formula below repeats every 1.
                double t = ((1 * (1 / SamplesPerCycle) * i) - phaseShift); // period = 1; 
                // The triangle is built from the distance between t - 0.25 and its nearest
                // integer. t = 0 gives 0, t = 0.25 gives 1, and t = 0.75 gives -1 because
                // Math.Round(0.5) is 0. It therefore rises and falls in step with a sine of the
                // same phase.
                double trianglewave = 1 - 4 * Math.Abs(Math.Round(t - 0.25) - (t - 0.25));
                dataPoints.Add(Amplitude * trianglewave);
            }
            return dataPoints.ToArray();
        }
        private static double[] CreateOneCycleofSquareWave(double Amplitude, double FreqHz, double DegreesOffset)
        {
            IList<double> dataPoints = new List<double>();
            //Convert the amount that this wave is shifted right (in degrees) to decimal value
            //Remember, a sine wave has a period of 2PI
            double phaseShift = ConvertScales(DegreesOffset, 0, 360, 0, 2 * Math.PI);

            //Convert frequency to the samplepercycle
            double SamplesPerCycle = EmulatorHelpers.ConvertScales(60, 0, FreqHz, 0, 256);
            // Angle step per sample is 2π / SamplesPerCycle, about 0.0245 rad at 256 samples.
            double TimeIncrement = ConvertScales(1, 0, SamplesPerCycle, 0, 2 * Math.PI);
            for (int i = 0; i < SamplesPerCycle; i++)
            {
                double y = Math.Sin(TimeIncrement * i - phaseShift);
                // Math.Sign turns the sine into plus or minus Amplitude. Where the sine is exactly
                // zero, as at index 0 with no offset, the sample is 0.
                dataPoints.Add(Amplitude * Math.Sign(y));
            }
            return dataPoints.ToArray();
        }
        private static double[] CreateOneCycleofSineWave(double Amplitude, double FreqHz, double DegreesOffset)
        {
            IList<double> dataPoints = new List<double>();
            //Convert the amount that this wave is shifted right (in degrees) to decimal value
            //Remember, a sine wave has a period of 2PI
            double phaseShift = ConvertScales(DegreesOffset, 0, 360, 0, 2 * Math.PI);

            //Convert frequency to the samplepercycle
            double SamplesPerCycle = EmulatorHelpers.ConvertScales(60, 0, FreqHz, 0, 256);
            for (int i = 0; i < SamplesPerCycle; i++)
            {
                // Subtracting phaseShift delays the wave, so 120 degrees puts the peak 120 degrees
                // later than at 0.
                dataPoints.Add(Amplitude * Math.Sin(2 * Math.PI * (1 / SamplesPerCycle) * i - phaseShift));
            }
            return dataPoints.ToArray();
        }

        private static double[] CreateSineWave(
            double Amplitude,
            double FreqHz,
            double NumberOfValuesIWantReturned,
            double DegreesOffset)
        {
           // Repeats the one-cycle table from its start until NumberOfValuesIWantReturned samples
           // exist, so 512 at 60 Hz gives exactly two cycles; a count that is not a multiple of
           // the cycle length ends mid-cycle. An empty cycle table, from a negative FreqHz, makes
           // OneCycle[0] throw as soon as a value is requested.
           IList<double> dataPoints = new List<double>();

           double[] OneCycle = CreateOneCycleofSineWave(Amplitude, FreqHz, DegreesOffset);

            int Point = 0;
            while (dataPoints.Count < NumberOfValuesIWantReturned)
            {
                if (Point >= OneCycle.Length)
                    Point = 0;

                dataPoints.Add(OneCycle[Point]);
                Point++;
            }

            return dataPoints.ToArray();
        }
        private static double[] CreateSquareWave(
            double Amplitude,
            double FreqHz,
            double NumberOfValuesIWantReturned,
            double DegreesOffset)
        {
            // Same wrap-around repetition as CreateSineWave, over the square cycle.
            IList<double> dataPoints = new List<double>();

            double[] OneCycle = CreateOneCycleofSquareWave(Amplitude, FreqHz, DegreesOffset);

            int Point = 0;
            while (dataPoints.Count < NumberOfValuesIWantReturned)
            {
                if (Point >= OneCycle.Length)
                    Point = 0;

                dataPoints.Add(OneCycle[Point]);
                Point++;
            }

            return dataPoints.ToArray();
        }
        private static double[] CreateTriangleWave(
            double Amplitude,
            double FreqHz,
            double NumberOfValuesIWantReturned,
            double DegreesOffset)
        {
            // Same wrap-around repetition as CreateSineWave, over the triangle cycle.
            IList<double> dataPoints = new List<double>();

            double[] OneCycle = CreateOneCycleofTriangleWave(Amplitude, FreqHz, DegreesOffset);

            int Point = 0;
            while (dataPoints.Count < NumberOfValuesIWantReturned)
            {
                if (Point >= OneCycle.Length)
                    Point = 0;

                dataPoints.Add(OneCycle[Point]);
                Point++;
            }

            return dataPoints.ToArray();
        }

       

        /// <summary>
        /// Named supply configurations; CreateSystem maps each one to per-line RMS amplitudes and
        /// phases.
        /// </summary>
        public enum VoltageSimulationType
        {
            Unplugged,
            SinglePhase120,
            SinglePhase277,
            TwoPhase208,
            TwoPhase240,
            TwoPhase480,
            ThreePhase208,
            ThreePhase480,
            Other
        }

        private static void CreateSystem(VoltageSimulationType vst, double FreqHz)
        {
            // Indexes 0 to 4 feed the A, B, C, N and X waves below. Amplitudes are RMS volts and
            // phases are degrees, with A, B and C defaulting to 0, 120 and 240.
            double[] Amplitudes = new double[5] { 0, 0, 0, 0, 0 };
            double[] PhaseDegree = new double[5] { 0, 120, 240, 0, 0 };

            double[] A = new double[0];
            double[] B = new double[0];
            double[] C = new double[0];
            double[] N = new double[0];
            double[] X = new double[0];

            switch (vst)
            {
                case VoltageSimulationType.SinglePhase120:
                    Amplitudes[0] = 120;
                    break;

                case VoltageSimulationType.SinglePhase277:
                    Amplitudes[0] = 277;
                    break;

                case VoltageSimulationType.TwoPhase208:
                    Amplitudes[0] = 120; Amplitudes[1] = 120;
                    break;

                case VoltageSimulationType.TwoPhase240:
                    Amplitudes[0] = 120; Amplitudes[1] = 120;
                    // B moves to 180 degrees so it opposes A; C's phase resets to 0 while its
                    // amplitude stays zero.
                    PhaseDegree[1] = 180; PhaseDegree[2] = 0;
                    break;

                case VoltageSimulationType.TwoPhase480:
                    Amplitudes[0] = 277; Amplitudes[1] = 277;
                    break;
                case VoltageSimulationType.ThreePhase208:
                    Amplitudes[0] = 120; Amplitudes[1] = 120; Amplitudes[2] = 120;
                    break;
                case VoltageSimulationType.ThreePhase480:
                    Amplitudes[0] = 277; Amplitudes[1] = 277; Amplitudes[2] = 277;
                    break;
                // Unplugged and Other leave every amplitude at zero, so all five waves come out
                // flat.
                case VoltageSimulationType.Unplugged:
                    break;
                case VoltageSimulationType.Other:
                    break;
            }


            // Each line turns its RMS amplitude into a peak with ReverseRMS, for example 277 into
            // about 391.7, and takes 256 samples, one cycle at 60 Hz. N and X keep zero amplitude
            // in every case above.
            A = CreateSineWave(
                ReverseRMS(Amplitudes[0]),
                FreqHz,
                256,
                PhaseDegree[0]);

            B = CreateSineWave(
                ReverseRMS(Amplitudes[1]),
                FreqHz,
                256,
                PhaseDegree[1]);

            C = CreateSineWave(
                ReverseRMS(Amplitudes[2]),
                FreqHz,
                256,
                PhaseDegree[2]);

            N = CreateSineWave(
                 ReverseRMS(Amplitudes[3]),
                 FreqHz,
                 256,
                 PhaseDegree[3]);

            X = CreateSineWave(
                 ReverseRMS(Amplitudes[4]),
                 FreqHz,
                 256,
                 PhaseDegree[4]);
        }

        private static double[] AddArray(double[] A, double[] B)
        {
            IList<double> NewArr = new List<double>();
            // Lengths must match; otherwise the result is an empty array rather than an exception.
            if (A.Length == B.Length)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    NewArr.Add(A[i] + B[i]);
                }
            }

            return NewArr.ToArray();
        }

        private static double[] SubtractArray(double[] A, double[] B)
        {
            // Mismatched lengths give an empty array, as in AddArray.
            IList<double> NewArr = new List<double>();
            if (A.Length == B.Length)
            {
                for (int i = 0; i < A.Length;i++ )
                {
                    NewArr.Add(A[i] - B[i]);
                }
            }

            return NewArr.ToArray();
        }
        private static double[] AverageArray(double[] A, double[] B)
        {
            // Each output sample is the midpoint of the two inputs; mismatched lengths give an
            // empty array.
            IList<double> NewArr = new List<double>();
            if (A.Length == B.Length)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    NewArr.Add((A[i] + B[i])/2.0);
                }
            }

            return NewArr.ToArray();
        }
        /// <summary>
        /// Converts Array to a String
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private static string StringifyArray(Array a)
        {
            // Each element becomes one CRLF-terminated line. A null element adds an empty line,
            // and an empty array gives an empty string.
            string retval = "";

            foreach(Object o in a)
            {
                retval += (o != null ? o.ToString() : null) + "\r\n";
            }

            return retval;
        }


        /// <summary>
        /// Builds test waveforms and a simulated voltage system
        /// </summary>
        /// <param name="Amplitude"></param>
        /// <param name="Frequency"></param>
        /// <param name="NumberOfPoints"></param>
        /// <returns></returns>
        public static double[] GeneratePoints(double Amplitude, double Frequency, double PhaseOffset, int NumberOfPoints)
        {

            IList<double> NewPoints = new List<double>();
            // Offsets of 420 and 780 degrees differ by one full turn, so both triangle sets share
            // the 60-degree shape.
            double[] testData = CreateTriangleWave(Amplitude, 60, 512, 420);
            double[] testData2 = CreateTriangleWave(Amplitude, 60, 512, 780); //creates 2 cycles

            // Three 60 Hz sine sets 120 degrees apart, using Amplitude directly as the peak.
            // aMinusB is their A-minus-B difference, taken sample by sample.
            double[] TwentyFourTwentyPhaseA = CreateSineWave(Amplitude, 60, 512, 0);
            double[] TwentyFourTwentyPhaseB = CreateSineWave(Amplitude, 60, 512, 120);
            double[] TwentyFourTwentyPhaseC = CreateSineWave(Amplitude, 60, 512, 240);

            double[] aMinusB = SubtractArray(TwentyFourTwentyPhaseA, TwentyFourTwentyPhaseB);

           
        
            VoltageSimulationType vst = VoltageSimulationType.SinglePhase277;

            CreateSystem(vst,60);

            return NewPoints.ToArray();
        }
    }
}
