/*
 * Analyses recorded event waveforms by comparing them with an ideal sine wave. ComputeShape reads
 * an event's low-frequency record and scores how far each sample strays from a sine with the same
 * RMS. ComputePeakDuration runs a high-frequency pass that finds the largest sample and how long
 * the signal stays at the channel rail. It can add a low-frequency pass that yields the largest
 * deviation from the nominal sine, the longest stretch above a threshold, the phase angle and an
 * energy ratio, keeping whichever peak and duration has the larger magnitude. The ref nomrms
 * argument carries the nominal RMS across calls.
 */
using System;
using System.Linq;

namespace NorvoRo.Solvono
{
    /// <summary>
    /// functions computing shape, peak and duration values for event log waveforms
    /// </summary>
    public static class EventLogFileFunctions
    {
        #region Shape

        /* Shape function using an RMS algorithm */
        public static void ComputeShape(HFELDataFile hfel,
                                             int evid,
                                             float phaseangle,
                                             out float shapeval,
                                             out float peakval)
        {
            HFDataFile.HFELDataType hfeldat = new HFDataFile.HFELDataType();
            // A negative return from ReadHFData means no record was read, and both outputs are
            // then set to -1.
            if (hfel.ReadHFData(evid, ref hfeldat) >= 0)
            {
                ComputeShape(hfeldat, phaseangle, out shapeval, out peakval);
            }
            else
            {
                shapeval = -1.0f;
                peakval = -1.0f;
            }
        }

        private static void ComputeShape(HFDataFile.HFELDataType hfeldat,
                                                float phaseangle,
                                                out float shapeval,
                                                out float peakval)
        {
            shapeval = -1;
            peakval = -1;

            int dlen = hfeldat.HFData.Length;
            // The record is treated as two cycles, so dlen/2 samples make one cycle. The phase
            // angle becomes a sample offset: 90 degrees on 256 samples gives (90/360)*128 = 32.
            double phasestart = ((phaseangle / 360.0) * (dlen / 2.0));
            double valsum = 0;
            for (int vv = 0; vv < dlen; vv++)
            {
                valsum += (hfeldat.HFData[vv] * hfeldat.HFData[vv]);
            }

            float rmsval = (float)Math.Sqrt(valsum / dlen);

            // Records below 30 RMS score 0 for both shape and peak, and the sine comparison is
            // skipped.
            if (rmsval < 30.0f)
            {
                shapeval = 0.0f;
                peakval = 0.0f;
            }
            else
            {

                double rmsvalsq = rmsval * rmsval;
                double maxdev = 0.0;
                // The peak of a sine with the same RMS is RMS times sqrt 2, so 120 RMS gives about
                // 169.7.
                double nomrms = (float)Math.Sqrt(2.0) * rmsval;
                double ang1 = (float)(2.0 * Math.PI);
                double newsum = 0;

                for (int vv = 0; vv < dlen; vv++)
                {
                    double sinval = Math.Sin(ang1 * (vv + phasestart + 1) / (dlen / 2.0)) * nomrms;
                    double diff = Math.Abs(sinval - hfeldat.HFData[vv]);
                    // Each deviation is cubed and divided by RMS squared, so large departures
                    // dominate. shapeval is the mean of these values and peakval is the largest.
                    double newvar = (diff * diff * diff) / rmsvalsq;
                    if (newvar > maxdev) maxdev = newvar;
                    newsum += newvar;
                }

                shapeval = (float)(newsum / dlen);
                peakval = (float)maxdev;
            }
        }

        private static float ComputeRMS(float[] dat)
        {
            return ComputeRMS(dat, 0, dat.Length);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dat">data to compute RMS for</param>
        /// <param name="startidx">starting index to compute RMS from</param>
        /// <param name="ct">number of samples to compute rms for</param>
        /// <returns></returns>
        private static float ComputeRMS(float[] dat, int startidx, int ct)
        {
            float valsum = 0;
            for (int n = 0; n < ct; n++)
            {
                valsum += dat[startidx + n] * dat[startidx + n];
            }
            // A ct of 0 gives 0/0 in float arithmetic, so the result is NaN rather than an
            // exception.
            return (float)Math.Sqrt(valsum / ct);
        }


        #endregion
        /// <summary>
        /// Any low-frequency sample above this magnitude aborts the low-frequency pass with zero
        /// peak, duration and angle.
        /// </summary>
        const float MAX_VOLT_VAL = 1000000;
        public static void ComputePeakDuration(HFEHDataFile hfeh, HFELDataFile hfel, int evid, 
                                            bool newpeakdur, string m_Model, float m_ACFreq, ref float nomrms, 
                                            out float peakval, out float durval, out float phaseangle,out float transen, out float thd)
        {
            peakval = 0.0f;
            durval = 0.0f;
            phaseangle = 0.0f;
            // transen keeps its default of 100 whenever the low-frequency pass does not run.
            transen = 100.0f;
            thd = 0.0f;
            float oldpeak = 0.0f;
            float oldduration = 0.0f;
            float oldpeakV = 0.0f;
            float oldtransen = 0.0f;
            HFDataFile.HFEHDataType hfehdat = new HFDataFile.HFEHDataType();
            // If the high-frequency record is missing, its peak and duration stay at 0.
            if (hfeh.ReadHFData(evid, ref hfehdat) >= 0)
                ComputeHFPeakDuration(hfehdat, m_Model, out oldpeakV, out oldtransen);
            

            if (newpeakdur)
            {
                HFDataFile.HFELDataType hfeldat = new HFDataFile.HFELDataType();
                if (hfel.ReadHFData(evid, ref hfeldat) >= 0)
                    ComputeLFPeakDuration2(hfeldat, m_ACFreq,ref nomrms, out oldpeak, out oldduration, out phaseangle, out transen, out thd);
                // A phase above 180 degrees negates the HF peak. The comparisons below use
                // magnitudes, so this only changes the sign of an HF peak that wins.
                if (phaseangle > 180.0f)
                    oldpeakV = -oldpeakV;
                // Whichever of the HF and LF peaks has the larger magnitude wins, with ties going
                // to LF. Durations are chosen the same way.
                if (Math.Abs(oldpeakV) > Math.Abs(oldpeak))
                    peakval = oldpeakV;
                else
                    peakval = oldpeak;
                
                if (Math.Abs(oldtransen) > Math.Abs(oldduration))
                    durval = oldtransen;
                else
                    durval = oldduration;
            }
            else
            {
                peakval = oldpeakV;
                durval = oldtransen;
            }
            return;
        }

        private static void ComputeHFPeakDuration(HFDataFile.HFEHDataType hfehdat,string m_Model, out float peakval, out float durval)
        {
            peakval = 0.0f;
            durval = 0.0f;
            int hflength = hfehdat.HFData.Length;
            int cnt = 0;
            int durcnt = 0;

            // The rail threshold for each channel comes from Utils.GetHFEnd.
            float hfminrail = Utils.GetHFEnd(hfehdat.ChanNum);//channel maps to voltage range
            for (int cc = 0; cc < hflength; cc++)
            {
                float hfval = hfehdat.HFData[cc];

                if ((Math.Abs(hfval) > Math.Abs(peakval)))
                    peakval = hfval;
                // cnt keeps counting every sample after the first one at or above the rail, but
                // durcnt only takes cnt's value at rail hits. The duration therefore spans the
                // first hit to the last: hits at samples 10, 11 and 20 give durcnt 11.
                if (Math.Abs(hfval) >= hfminrail)
                {
                    cnt++;
                    durcnt = cnt;
                }
                else if (cnt > 0) cnt++;
            }
            if (cnt > 0)
                durval = durcnt * (Utils.GetHFSampleRate(m_Model));
        }

        private static float ComputePhaseAngle(HFDataFile.HFELDataType hfeldat)
        {
            // Indexes wrap every dlen/2 samples, so both cycles of the record fold onto one cycle
            // of reference sine and cosine.
            int dlen2 = hfeldat.HFData.Length / 2;
            double sinsum = 0.0;
            double cossum = 0.0;
            double val;
            for (int cc = 0; cc < hfeldat.HFData.Length; cc++)
            {
                val = ((2 * Math.PI) * (cc % dlen2)) / (dlen2);
                sinsum += hfeldat.HFData[cc] * Math.Sin(val);
                cossum += hfeldat.HFData[cc] * Math.Cos(val);
            }
            float pangle;
            // Atan2 takes the cosine sum first, so the angle is measured against a sine reference.
            // It is converted to degrees and shifted into 0 to 360, so -90 becomes 270.
            pangle = (float)Math.Atan2(cossum, sinsum);
            pangle = (float)((pangle * 180.0 / Math.PI) % 360);
            if (pangle < 0) pangle += 360.0f;

            return pangle;
        }

        private static void ComputeLFPeakDuration2(HFDataFile.HFELDataType hfeldat,
                                                float m_ACFreq, ref float nomrms, 
                                                out float peakval, out float durval, out float phaseangle, out float transen, out float thd)
        {
            peakval = 0.0f;
            durval = 0.0f;
            transen = 0.0f;
            thd = 0.0f;
            int dlen = hfeldat.HFData.Length;
            int dlen2 = dlen / 2;
            int durationcount = 0;
            int currentsample = 0;
            float maxval = 0;
            double valsum = 0;
            for (int vv = 0; vv < dlen; vv++)
            {
                if (Math.Abs(hfeldat.HFData[vv]) > MAX_VOLT_VAL)
                {
                    phaseangle = durval = peakval = 0.0f;
                    return;
                }
                valsum += hfeldat.HFData[vv] * hfeldat.HFData[vv];
            }
            float rmsval = (float)Math.Sqrt(valsum / dlen);
            //define nomrms if it has not been defined yet
            if (nomrms < 10.0f || rmsval < 10.0f)
                nomrms = rmsval;
            // Threshold a deviation must exceed to count toward duration, derived from the nominal
            // RMS by Utils.GetLFEnd.
            float target = Utils.GetLFEnd(nomrms);
            phaseangle = ComputePhaseAngle(hfeldat);
            phaseangle = (float)Math.Round(phaseangle, 0);

            double sc1 = (phaseangle / 360.0) * dlen2;
             
            float pmag = nomrms * (float)Math.Sqrt(2.0);
            int maxi = dlen2;
            int mini = 0, maxdur = 0;
            for (int ii = 0; ii < dlen; ii++)
            {
                float pksin = (float)(pmag * Math.Sin(2.0 * Math.PI * ((ii + sc1) / dlen2)));
                // Deviation from the ideal sine, with its sign flipped on the negative half-cycle
                // so that a positive value means larger magnitude than the sine. At exact zero
                // crossings Math.Sign is 0, so the deviation counts as 0.
                float newdat = (hfeldat.HFData[ii] - pksin) * Math.Sign(pksin);
                if (Math.Abs(newdat) > Math.Abs(peakval))
                {
                    peakval = newdat;
                    mini = ii;
                }
                if (Math.Abs(newdat) > target)
                {
                    currentsample++;
                    durationcount = 0;
                }
                else if (currentsample > 0)
                {
                    currentsample++;
                    durationcount++;
                    // A run ends after 25 consecutive samples back within target, and those 25
                    // samples are excluded. Its length converts as samples * 1e6 /
                    // samples-per-cycle / frequency: 64 samples at 128 per cycle and 60 Hz gives
                    // about 8333.
                    if (durationcount >= 25)
                    {
                        durval = ((currentsample - 25) * 1000 * 1000) / dlen2 / m_ACFreq;
                        if (durval > maxval)
                        {
                            maxval = durval;
                            maxdur = currentsample - 25;
                            // maxi records where the longest run starts, so the energy window
                            // below begins there.
                            maxi = ii - currentsample + 1;
                        }
                        durationcount = 0;
                        currentsample = 0;
                    }
                }
            }
            // A run still open at the end of the record counts in full, without the 25-sample
            // tail.
            if (currentsample > 0)
            {
                durval = (currentsample * 1000 * 1000) / dlen2 / m_ACFreq;
                if (durval > maxval)
                {
                    maxval = durval;
                    maxdur = currentsample;
                    maxi = dlen - currentsample + 1;
                }
            }

            durval = maxval;
            int xferfcnsize = maxdur;
            // The energy window is at least 128 samples long. It is pulled back if needed so that
            // it ends no later than the last sample.
            if (xferfcnsize < 128)             //2 cycles for 50 Hz and 3 cycles for 60
                xferfcnsize = 128;
            if ((maxi + xferfcnsize) > hfeldat.HFData.Length)
                maxi = hfeldat.HFData.Length - xferfcnsize;
            float sinsum = 0;
            float xfersum = 0;
            for (int ii = maxi; ii < (maxi + xferfcnsize); ii++)
            {
                float sinwave = (float)(pmag * Math.Sin(2.0 * Math.PI * ((ii + sc1) / dlen2)));
                xfersum += (sinwave * sinwave);
                sinsum += (hfeldat.HFData[ii] * hfeldat.HFData[ii]);
            }

            float sinrms = (float)Math.Sqrt(xfersum / xferfcnsize);
            float datarms = (float)Math.Sqrt(sinsum / xferfcnsize);
            // Ratio of the data's RMS to the ideal sine's RMS over the window, as a percent; 100
            // means equal energy.
            transen = (datarms / sinrms) * 100;//transient enegry
        }

        /// <summary>
        /// Same computation as the private ComputeShape above, except the RMS comes from ComputeRMS
        /// as a float sum rather than a double sum.
        /// </summary>
        private static void _ComputeShape(HFDataFile.HFELDataType hfeldat,
                                                float phaseangle,
                                                out float shapeval,
                                                out float peakval)
        {
            shapeval = -1;
            peakval = -1;

            int dlen = hfeldat.HFData.Length;

            double phasestart = ((phaseangle / 360.0) * (dlen / 2.0));

            float rmsval = ComputeRMS(hfeldat.HFData);

            if (rmsval < 30.0f)
            {
                shapeval = 0.0f;
                peakval = 0.0f;
            }
            else
            {
                double rmsvalsq = rmsval * rmsval;
                double maxdev = 0.0;
                double nomrms = (float)Math.Sqrt(2.0) * rmsval;
                double ang1 = (float)(2.0 * Math.PI);
                double newsum = 0;

                for (int vv = 0; vv < dlen; vv++)
                {
                    double sinval = Math.Sin(ang1 * (vv + phasestart + 1) / (dlen / 2.0)) * nomrms;
                    double diff = Math.Abs(sinval - hfeldat.HFData[vv]);
                    double newvar = (diff * diff * diff) / rmsvalsq;
                    if (newvar > maxdev) maxdev = newvar;
                    newsum += newvar;
                }

                shapeval = (float)(newsum / dlen);
                peakval = (float)maxdev;
            }
        }
    }
}
