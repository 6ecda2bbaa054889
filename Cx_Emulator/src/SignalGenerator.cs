/*
 * Produces waveform values as a fixed buffer, as single samples at a given time, or from a
 * configurable generator object. SignalGenerator holds a type, frequency, phase, amplitude, offset
 * and inversion sign. GetValue(time) computes the normalized shape at frequency * time + phase,
 * then scales, inverts and offsets it. GetValue() supplies the Stopwatch seconds elapsed since
 * construction or the last Reset.
 */
using System;

namespace NorvoRo.Cx_Emulator
{
    public static class testwaveclass
    {
        public static float[] AudioSineWave()
        {
            // With sampleRate equal to the 360-sample buffer, 60 Hz gives six samples per cycle
            // and sixty cycles in all. For example, n = 1 yields 169 * sin(π/3), about 146.4.
            const int bufferSize = 360;
            float[] buffer = new float[bufferSize];

            const double amplitude = 169;
            const double frequency = 60;
            const int sampleRate = bufferSize;
          
            for (int n = 0; n < buffer.Length; n++)
            {
                buffer[n] = (float)(amplitude * Math.Sin((2 * Math.PI * n * frequency) / sampleRate));
            }
            return buffer;
        }

        /// <summary>
        /// Evaluates A·sin(2πft + θ), with theta in radians and t in seconds when f is in hertz.
        /// </summary>
        public static double WikiSine(double t, double A, double f, double theta)
        {
            double w = 2 * Math.PI * f;
            double y = A * Math.Sin(w * t + theta);

            return y;
        }


        public static double GenerateSinglePoint(double Amplitude, double Frequency, double TimeSpot, double PhaseOffset)
        {
            // PhaseOffset is in cycles rather than degrees or radians, so 0.25 shifts the wave by
            // a quarter period.
            double PhaseStep = ((Frequency) * TimeSpot + PhaseOffset);

            double PhaseAdjusted = Amplitude * (Math.Sin(2 * Math.PI * PhaseStep));
            return PhaseAdjusted;
        }

        static SignalGenerator sg = new SignalGenerator(SignalType.Sine);
    }



    public class SignalGenerator
    {
        public SignalType SignalType { get { return signalType; } set { signalType = value; } }
        public float Frequency { get { return frequency; } set { frequency = value; } }
        public float Phase { get { return phase; } set { phase = value; } }
        public float Amplitude { get { return amplitude; } set { amplitude = value; } }
        public float Offset { get { return offset; } set { offset = value; } }
        /// <summary>
        /// Kept as a float sign of -1 or 1 so GetValue can multiply by it directly.
        /// </summary>
        public bool Invert { get { return invert == -1; } set { invert = value ? -1 : 1; } }

        private SignalType signalType = SignalType.Sine;
        private float frequency = 1;
        private float phase = 0;
        private float amplitude = 1;
        private float offset = 0;
        private float invert = 1;

        /// <summary>
        /// Captured when the object is created; GetValue() measures from here until Reset replaces
        /// it.
        /// </summary>
        private long startTime = System.Diagnostics.Stopwatch.GetTimestamp();
        private long ticksPerSecond = System.Diagnostics.Stopwatch.Frequency;

        public SignalGenerator(SignalType initialSignalType)
        {
            signalType = initialSignalType;
        }

        public SignalGenerator()
        { }

        public float GetValue(float time)
        {
            float retval = 0; 

            // phase is in cycles and is added after scaling time by frequency.
            float phasedtime = frequency * time + phase;
            switch (signalType)
            {
                case SignalType.Sine:
                    retval = (float)Math.Sin(Math.PI * 2 * phasedtime);
                    break;
                case SignalType.Square:
                    retval = Math.Sign(Math.Sin(Math.PI * 2 * phasedtime));
                    break;
                case SignalType.Triangle:
                    // Same triangle formula as in EmulatorHelpers: 0 at phase 0, 1 at 0.25 and -1
                    // at 0.75.
                    retval = 1 - 4 * (float)Math.Abs(Math.Round(phasedtime - 0.25f) - (phasedtime - 0.25f));
                    break;
                case SignalType.Sawtooth:
                    // Twice phasedtime minus its nearest whole cycle: 0 gives 0, 0.49 gives 0.98,
                    // and 0.5 jumps to -1.
                    retval = 2 * (phasedtime - (float)Math.Floor(phasedtime + 0.5f));
                    break;
            }
            
            // For example, amplitude 2, offset 1 and Invert set turn a shape value of 0.5 into 0.
            return invert * amplitude * retval + offset;
        }

        public float GetValue()
        {
            // Stopwatch ticks since startTime divided by Stopwatch.Frequency give elapsed seconds.
            float time = (float)(System.Diagnostics.Stopwatch.GetTimestamp() - startTime) / ticksPerSecond;
            return GetValue(time);
        }

        public void Reset()
        {
            startTime = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }
}
