/*
 * Builds a synthetic multichannel snapshot and writes it to a file. Each channel holds three
 * cycles of a sine, 256 samples per cycle for channels 0 to 9 and 128 for the rest, rotated left
 * to apply its phase. FakeASnapShot then writes a marker and a version, followed by the channels
 * interleaved sample by sample as 4-byte floats. In the file this block comes after four text
 * fields, each converted with a size of 20, and the block is returned without those fields.
 */
using NorvoRo.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvoRo.Cx_Emulator
{
        public static class FakeSnapShot
        {

            /// <summary>
            /// Rotates left: element ShiftPoint moves to index 0 and the first ShiftPoint elements
            /// wrap to the end, so [a,b,c,d] shifted by 1 gives [b,c,d,a]. ShiftPoint must lie in
            /// 0..Length, otherwise Array.Copy throws.
            /// </summary>
            private static T[] ShiftLeft<T>(T[] vals, int ShiftPoint)
            {
                T[] shifted = new T[vals.Length];
                Array.Copy(vals, ShiftPoint, shifted, 0, shifted.Length - ShiftPoint);
                Array.Copy(vals, 0, shifted, shifted.Length - ShiftPoint, ShiftPoint);

                return shifted;
            }
            private static T[] ShiftLeftDegrees<T>(T[] vals, double DegreesToShift)
            {
                // Degrees map onto vals.Length / 3 samples because the arrays hold three cycles.
                // 120 degrees on 768 samples gives 85.33, truncated to 85.
                var ShiftAmount = EmulatorHelpers.ConvertScales(DegreesToShift,0, 360, 0, vals.Length/3);
                int step1 = (int)(ShiftAmount);
                return ShiftLeft<T>(vals, step1);
            }
        private static float[] CreateDataPoints(
                  float Amplitude,
                  float FreqHz, float NumSamples)
            {
                IList<float> retvals = new List<float>();
                float Omega = 0;
                float SampleRate = 0;

                float Y = 0;

                // SampleRate is FreqHz * NumSamples, so Omega reduces to 2π / NumSamples and the
                // loop traces one cycle in NumSamples points regardless of FreqHz.
                SampleRate = 1 / ((1 / FreqHz) / NumSamples);

               Omega = (float)(2 * Math.PI * FreqHz  / SampleRate);

               for (int i = 0; i < NumSamples; i++)
               {
                   var OmegaT = Omega * i;
                   float yValue;
                   Y = (float)(Amplitude * Math.Sin(OmegaT));
                   yValue = Y;
                   retvals.Add(yValue);
               }

               return retvals.ToArray();
            }
            private static float[] CreateSineWaves(float Amplitude, float FreqHz, float NumSamplesPerSine, uint NumWaves)
            {
                List<float> retvals = new List<float>();
                var data = CreateDataPoints(Amplitude, FreqHz, NumSamplesPerSine);
                for (uint Count = 0; Count < NumWaves; Count++)
                {
                    retvals.AddRange(data);
                }

                return retvals.ToArray();
            }
            public static byte[] FakeASnapShot(string FullFilename)
            {
                //Create data set
                IList<float[]> CreatedData = new List<float[]>();
                double[] PeakAmplitudes = new double[15] { 294.156, 294.156, 169.705, 169.705, 294.156, 169.705, 169.705, 169.705, 169.705, 0, 10, 8, 7, 3, 0 };
                double[] Phases = new double[15] { 0, 240, 0, 0, 120, 120, 120, 240, 240, 0, 0, 120, 240, 0, 0 };

                // Indexes the 15-entry amplitude and phase tables, so
                // MonitorDefines.SNAPSHOT_NUM_CHANNELS must not exceed 15.
                for (int x = 0; x < MonitorDefines.SNAPSHOT_NUM_CHANNELS; x++)
                {
                    // Three cycles give 768 values for channels 0 to 9 and 384 for the rest.
                    float[] data = CreateSineWaves((float)PeakAmplitudes[x], 60, x < 10 ? 256 : 128, 3);
                    data = ShiftLeftDegrees(data, Phases[x]);

                    CreatedData.Add(data);
                }

                List<byte> snapBytes = new List<byte>();
                snapBytes.AddRange(BitConverter.GetBytes(MonitorDefines.SNAPSHOT_MARKER));
                snapBytes.AddRange(BitConverter.GetBytes(MonitorDefines.SNAPSHOT_VERSION));
                //convert to file format for writing
                for (int dp = 0; dp < MonitorDefines.SNAPSHOT_NUM_SAMPLES; dp++)
                {
                    for (int ch = 0; ch < MonitorDefines.SNAPSHOT_NUM_CHANNELS; ch++)
                    {
                        float fVal = 1.0f;
                        // Samples are interleaved, one float per channel for each sample index. A
                        // channel shorter than SNAPSHOT_NUM_SAMPLES is padded with NaN, and values
                        // beyond it are dropped. BitConverter writes in the machine's byte order.
                        fVal = dp < CreatedData[ch].Length ? CreatedData[ch][dp] : float.NaN;
                        
                        snapBytes.AddRange(BitConverter.GetBytes(fVal));
                    }
                }
                
                //convert file format to raw binary
                var stream = new FileStream(FullFilename, FileMode.Create, FileAccess.Write);
                var writer = new BinaryWriter(stream);
                // These four text fields come before the sample block in the file and are not part
                // of the returned bytes.
                writer.Write(Helpers.Helpers.StringToFixedSizeByteArray("EPA00100", 20,true));
                writer.Write(Helpers.Helpers.StringToFixedSizeByteArray("Test_0708", 20,true));
                writer.Write(Helpers.Helpers.StringToFixedSizeByteArray("1.40 06-14-11", 20,true));
                writer.Write(Helpers.Helpers.StringToFixedSizeByteArray("Cx", 20,true));
                writer.Flush();
               
                writer.Write(snapBytes.ToArray());
               
                writer.Flush();
                writer.Close();
                stream.Dispose();

                return snapBytes.ToArray();
            }
        }
    }
