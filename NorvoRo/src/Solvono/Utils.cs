/*
 * Static helpers for power snapshot data: channel labels, Unix time conversion, per-model sampling
 * constants, ASCII byte-string conversion, and analyses that print THD, power and crest-factor
 * figures to the console. ComputeTHD and ComputePower take a 64-sample window from the jagged
 * voltage and current arrays, pulling the start back when it would run past the end, and pass it
 * to Harmonics and Power routines. ComputeVoltsAngle and ComputePhaseSeq compare angles only when
 * the channels checked exceed 10 RMS. ProcCheckData forms signed channel sums and returns the
 * largest magnitude among them.
 */
using System;
using System.Text;

using System.Windows;
using System.Windows.Forms;
using System.Security.Cryptography;




namespace NorvoRo.Solvono
{
    public static class Utils
    {
        public const float CRESTF_RMSVMIN = 90f;
        public const float CRESTF_RMSIMIN = 4f;
        public const int CURR_CHANS = 6;
        public const int POWER_CHANS = 4;

        /// <summary>
        /// Index 0 of each label array is an empty entry, so channel numbers start at 1.
        /// </summary>
        static Utils()
        {
            VChanLabels = new string[] { "", "L1->L2", "L3->L1", "L1->N", "L1->G", 
				"L2->L3", "L2->N", "L2->G", "L3->N", "L3->G", "N->G" };
            CChanLabels = new string[] {"", "L1 Current", "L2 Current", "L3 Current",
				"N Current", "G Current", "Z Sequence"};
            CShortChanLabels = new string[] { "", "L1", "L2", "L3", "Neu", "Gnd" };

        }

        static string[] VChanLabels;
        static string[] CChanLabels;
        static string[] CShortChanLabels;

        /// <summary>
        /// Negative numbers and numbers above 10 give an empty string.
        /// </summary>
        private static string GetLabelFromChannelNumber(int chan)
        {
            return (chan < VChanLabels.Length && chan >= 0) ? VChanLabels[chan] : "";

        }
        private static string GetShortCurrChanLabel(int chan)
        {
            return ((chan >= 1) && (chan <= 5)) ? CShortChanLabels[chan] : CShortChanLabels[0];
        }
        /// <summary>
        /// Counts time_t seconds from the Unix epoch. The result has Unspecified kind and no time
        /// zone adjustment.
        /// </summary>
        internal static DateTime Time_T2DateTime(uint time_t)
        {
            DateTime returner = new DateTime(1970, 1, 1);

            return returner.AddSeconds(time_t);
        }
        private static uint DateTime2Time_T(DateTime dt)
        {
            // The uint cast drops fractional seconds.
            uint returner = (uint)(dt - (new DateTime(1970, 1, 1))).TotalSeconds;

            return returner;

        }
        private static int GetVSampsPerCycle(string model)
        {
            int returner = 256;

            if (model == "EPA-1000")
                returner = 128;
            return returner;
        }

        private static int GetCSampsPerCycle(string model)
        {
            int returner = 128;

            if (model == "ZBrick")
                returner = 256;
            return returner;

        }

        /// <summary>
        /// Defaults to 3 cycles, with 2 for EPA-1000 and 6 for ZBrick. Model names must match
        /// exactly.
        /// </summary>
        private static int GetSnapshotCycles(string model)
        {
            int returner = 3;

            if (model == "EPA-1000")
                returner = 2;
            else if (model == "ZBrick")
                returner = 6;
            return returner;

        }


        /// <summary>
        /// Builds a .NET custom format string with enough decimals to give about sigdigs
        /// significant digits. Example: f = 123.4 and sigdigs 5 give Log10 ≈ 2.09, plus one is
        /// 3.09, so the loop runs while i &lt; 1.91 and yields "0.00". Magnitudes below 1,
        /// including 0, get orders 0 and therefore sigdigs decimals.
        /// </summary>
        private static string _NumFmt(float f, int sigdigs)
        {
            float orders = (float)Math.Log10((double)Math.Abs(f));

            if (orders < 0)
                orders = 0;
            else
                orders++;

            string returner = "0";
            if (sigdigs > orders)
            {
                returner += ".";
                for (int i = 0; i < sigdigs - orders; i++)
                {
                    returner += "0";
                }
            }
            return returner;
        }

        public static byte[] StrToByteArray(string str)
        {
            return System.Text.Encoding.ASCII.GetBytes(str);
        }
        /// <summary>
        /// Splitting on a one-element array of default char cuts the string at the first NUL, which
        /// drops trailing zero padding.
        /// </summary>
        public static string ByteArrayToString(byte[] bstr)
        {
            string returner = System.Text.Encoding.ASCII.GetString(bstr);
            char[] cs = new char[1];
            returner = returner.Split(cs)[0];
            return returner;
        }
        public static void Alert( string msg )
        {
            System.Windows.Forms.MessageBox.Show( msg );
        }



        public static float GetHFSampleRate(string model)
        {
            float returner = 0.5f;
            if (model == "EPA-1000")
                returner = 1.5f;
            else if( model == "G3")
                returner = 1.25f;
            else if(model == "EPA-1500" || model == "Flex" || model == "Cx")
                returner = 0.6f;
            return returner;
        }

        public static float GetHFEnd(int chan)
        {
            return (chan == 10) ? 5.0f : 15.0f;
        }
        public static float GetLFEnd(string model, int chan)
        {
            return (chan == 10) ? 5f : 30.0f;
        }

        /// <summary>
        /// Below 10 this returns 10; otherwise it returns 14% of nominal, e.g. 120 gives 16.8.
        /// </summary>
        public static float GetLFEnd(float nomrms)
        {
            return (nomrms < 10.0f) ? 10.0f : nomrms * 0.14f;
        }

        /// <summary>
        /// Transforms 64 samples of voltage channel 0 from idx. Bin 1 is the fundamental, and each
        /// of bins 2-31 is taken as a ratio to it. THD is the root of the summed squared ratios
        /// times 100, also split into even and odd bins. Example: only bin 3 at 0.05 of bin 1 gives
        /// 5% THD and 5% odd THD.
        /// </summary>
        public static void ComputeTHD(int idx, float[][] VoltVals, float[][] CurrVals)
        {
            int NFT = 64;
            int CHAN = 0;

            float[] inr = new float[NFT];
            float[] ini = new float[NFT];
            float[] outr = new float[NFT];
            float[] outi = new float[NFT];

            // Pulls the window back to fit: with 100 samples and idx 50, idx becomes 36.
            if (!(idx + NFT < VoltVals[0].Length))
                idx = VoltVals[0].Length - NFT;


            if (CHAN < 10)
            {
                for (int i = 0; i < NFT; i++)
                {
                    inr[i] = VoltVals[CHAN][idx + i];
                }
            }
            else
            {
                for (int i = 0; i < NFT; i++)
                {
                    inr[i] = CurrVals[CHAN - 10][idx + i];
                }
            }

            Harmonics.FourierTransform((uint)NFT, inr, ini, out outr, out outi, false);

            float fund = (float)Math.Sqrt((double)(outr[1] * outr[1] + outi[1] * outi[1]));
            float thd2 = 0.0f;

            float thdodd = 0.0f;
            float thdeven = 0.0f;

            float tmp;
            for (int xn = 2; xn < (NFT / 2); xn++)
            {
                tmp = (float)Math.Sqrt((double)(outr[xn] * outr[xn] + outi[xn] * outi[xn])) / fund;
                thd2 += tmp * tmp;

                if ((xn & 1) == 0)
                    thdeven += tmp * tmp;
                else
                    thdodd += tmp * tmp;
            }

            float theven = (float)Math.Sqrt((double)thdeven) * 100.0f;
            float thodd = (float)Math.Sqrt((double)thdodd) * 100.0f;

            thd2 = (float)Math.Sqrt((double)thd2) * 100.0f;

            Console.WriteLine("Even THD: " + Math.Round((double)theven, 3));
            Console.WriteLine("Odd THD: " + Math.Round((double)thodd, 3));
            Console.WriteLine("THD: " + Math.Round((double)thd2, 3));
        }


        /// <summary>
        /// Uses a 64-sample window of voltage channel 3 and current channel 0, since phase is fixed
        /// at 3. It prints RMS, crest factors, kVA, kW, signed kVAR, power factor and the V-I
        /// angle.
        /// </summary>
        public static void ComputePower(int idx, float[][] VoltVals, float[][] CurrVals)
        {
            int phase = 3;
            int NFT = 64;

            int Vphase = phase;
            int FourPhWyeI = 0;
            if (Vphase == 6)
                FourPhWyeI = 1;
            else if (Vphase == 8)
                FourPhWyeI = 2;

            if (!(idx + NFT < VoltVals[0].Length))
                idx = VoltVals[0].Length - NFT;



            float[] VoltL = new float[NFT];
            float[] CurrL = new float[NFT];

            for (int i = 0; i < NFT; i++)
            {
                VoltL[i] = VoltVals[Vphase][idx + i];
            }

            for (int i = 0; i < NFT; i++)
            {
                CurrL[i] = CurrVals[FourPhWyeI][idx + i];
            }


            float rmsangle = 0.0f;

            // CalcRMS also fills rmsangle by ref, and dividing it by the RMS gives the crest
            // factor. The same variable is reused for the current call.
            float Vrms = Power.CalcRMS(VoltL, ref rmsangle);
            float Vcf = 0.0f;
            // The crest factor stays 0 unless RMS is above 90 for voltage, or above 4 for current.
            if (Vrms > Utils.CRESTF_RMSVMIN)
                Vcf = rmsangle / Vrms;

            float Irms = Power.CalcRMS(CurrL, ref rmsangle);
            float Icf = 0.0f;
            if (Irms > Utils.CRESTF_RMSIMIN)
                Icf = rmsangle / Irms;


            float kVA = Power.CalcApparentPower(Vrms, Irms) / 1000.0f;
            float kW = Power.CalcRealPower(VoltL, CurrL) / 1000.0f;
            float va_ang = Power.CalcVIAngle(VoltL, CurrL, VoltL.Length);
            // Reactive power takes the sign of the V-I angle, so a negative angle gives negative
            // kVAR.
            float kVAR = Power.CalcReactivePower(kVA, kW) * Math.Sign(va_ang);
            float pf = Power.CalcTruePowerFactor(kVA, kW, va_ang);

            Console.WriteLine("RMS V: " + Math.Round((double)Vrms, 2));
            Console.WriteLine("RMS I: " + Math.Round((double)Irms, 2));

            Console.WriteLine("CF V: " + Math.Round((double)Vcf, 2));
            Console.WriteLine("CF I: " + Math.Round((double)Icf, 2));

            Console.WriteLine("KVA: " + Math.Round((double)kVA, 3));
            Console.WriteLine("KW: " + Math.Round((double)kW, 3));
            Console.WriteLine("KVAR: " + Math.Round((double)kVAR, 3));
            Console.WriteLine("PF: " + Math.Round((double)pf, 3));
            Console.WriteLine("VIangle: " + Math.Round((double)va_ang, 3));


        }

        /// <summary>
        /// Returns the L1-to-L2 angle in degrees. It returns 0 when the RMS of either channel over
        /// its first 64 samples is 10 or less.
        /// </summary>
        public static float ComputeVoltsAngle(float[] L1, float[] L2, float[] L3)
        {
            float L1_rms = Power.CalcRMS(L1, 64);
            float L2_rms = Power.CalcRMS(L2, 64);
            float returner = 0.0f;
            if (L1_rms > 10f && L2_rms > 10f)
                returner = Power.RAD2DEG(Power.ComputePhaseAngle2(L1, L2, 64));

            return returner;
        }


        /// <summary>
        /// Takes the L2 and L3 angles relative to L1 and wraps negatives into 0 to 2π. L2 first
        /// gives CW(ABC); otherwise CCW(CBA). Any phase at or below 10 RMS gives an empty string.
        /// Example: L2 at -2.09 wraps to 4.19, which exceeds L3 at 2.09, giving CCW(CBA).
        /// </summary>
        public static string ComputePhaseSeq(float[] L1, float[] L2, float[] L3)
        {
            float MINRMS = 10.0f;
            float L1_rms = Power.CalcRMS(L1, 64);
            float L2_rms = Power.CalcRMS(L2, 64);
            float L3_rms = Power.CalcRMS(L3, 64);

            string returner = "";
            if (L1_rms > MINRMS && L2_rms > MINRMS && L3_rms > MINRMS)
            {
                float L2_ang = Power.ComputePhaseAngle2(L1, L2, 64);
                if (L2_ang < 0) L2_ang += 6.2831855f;
                float L3_ang = Power.ComputePhaseAngle2(L1, L3, 64);
                if (L3_ang < 0) L3_ang += 6.2831855f;

                if (L2_ang < L3_ang)
                    returner = "CW(ABC)";
                else
                    returner = "CCW(CBA)";
            }
            return returner;

        }


        /// <summary>
        /// Builds seven check sequences per sample, each a signed sum of three voltage channels,
        /// and returns the largest absolute value among them. It needs at least ten voltage
        /// channels, each as long as channel 0. Example: channels 0, 1 and 4 at 100, -60 and -40
        /// give 0 in the first sequence.
        /// </summary>
        public static float ProcCheckData(float[][] voltvals, out float[][] checkdatavals)
        {
            int count = voltvals[0].Length;

            checkdatavals = new float[7][];
            for (int ch = 0; ch < 7; ch++)
                checkdatavals[ch] = new float[count];

            float largestChange = 0.0f;

            for (int samp = 0; samp < count; samp++)
            {
                float val = voltvals[0][samp] + voltvals[1][samp] + voltvals[4][samp];
                checkdatavals[0][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[2][samp] - voltvals[3][samp] + voltvals[9][samp];
                checkdatavals[1][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[5][samp] - voltvals[6][samp] + voltvals[9][samp];
                checkdatavals[2][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[7][samp] - voltvals[8][samp] + voltvals[9][samp];
                checkdatavals[3][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[0][samp] - voltvals[2][samp] + voltvals[5][samp];
                checkdatavals[4][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[4][samp] - voltvals[5][samp] + voltvals[7][samp];
                checkdatavals[5][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);

                val = voltvals[1][samp] - voltvals[7][samp] + voltvals[2][samp];
                checkdatavals[6][samp] = val;
                if (Math.Abs(val) > largestChange)
                    largestChange = Math.Abs(val);
            }

            return largestChange;
        }


    }
    


}
