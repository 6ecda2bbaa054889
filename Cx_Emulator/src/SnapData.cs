/*
 * Holds one snapshot as 15 lists of float samples, one per channel, and converts it to and from a
 * byte layout where each sample set is one 4-byte float per channel, in channel order. Parsing
 * fills voltage channels 0–9 with up to 768 values each. Current channels 10–14 keep only the
 * first 384 sample sets but store each value twice, so they also reach 768 entries.
 * ToBytesNoHeader reverses this by reading every second current value and writing filler for the
 * later current slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvoRo.Cx_Emulator
{
    public class SnapData
    {
        public const ushort SN_MARKER = 0x1234;
        /// <summary>
        /// Equals MonitorDefines.SNAPSHOT_NUM_CHANNELS, 10 voltage plus 5 current.
        /// </summary>
        public const uint NumChannels = 15;
        /// <summary>
        /// Filled from offset 82 by ParseBytes; reset to 0 by ClearOut.
        /// </summary>
        public ushort SN_VERSION = 0;

        /// <summary>
        /// Indexed by channel. ClearOut always leaves NumChannels lists, so Data[channel] is valid
        /// even before any parse.
        /// </summary>
        public List<List<float>> Data = new List<List<float>>();

        public SnapData()
        {
            ClearOut();
        }

        private void ClearOut()
        {
            SN_VERSION = 0;
            for (int x = 0; x < Data.Count; x++) { Data[x].Clear(); }
            Data.Clear();
            for (int i = 0; i < NumChannels; i++) { Data.Add(new List<float>()); }
        }

        public bool ParseBytes(byte[] FullSnap)
        {
            bool retval = false;
            ClearOut();

            // At least 84 bytes are required: the version is read at offset 82 and samples start
            // at 84.
            if (FullSnap.Length >= (80 + 4))
            {
                SN_VERSION = BitConverter.ToUInt16(FullSnap, 82);

                // Any other version leaves every channel list empty, while SN_VERSION keeps the
                // value that was read.
                if (SN_VERSION == MonitorDefines.SNAPSHOT_VERSION)
                {
                    int index = 84;
                    int sampleSetIdx = 0;
                    int channelIdx = 0;
                    // Stops at the end of the buffer or after 768 sample sets of 15 floats each,
                    // whichever comes first; a truncated buffer leaves a partial last set.
                    while (index + 4 <= FullSnap.Length && sampleSetIdx < MonitorDefines.SNAPSHOT_NUM_SAMPLES)
                    {
                        float fp = BitConverter.ToSingle(FullSnap, index);
                        index += 4;

                        // From sample set 384 on, the current channels' floats are stepped over
                        // but not stored.
                        if (sampleSetIdx < 384 || channelIdx < MonitorDefines.NUM_VOLT_CHANNELS)
                        {
                            Data[channelIdx].Add(fp); // AC Voltage/Current

                            // Each current value is stored twice, so 384 kept sets give 768
                            // entries, the same length as a full voltage channel.
                            if (channelIdx >= MonitorDefines.NUM_VOLT_CHANNELS)
                            {
                                Data[channelIdx].Add(fp);
                            }
                        }

                        channelIdx++;
                        if (channelIdx >= NumChannels)
                        {
                            sampleSetIdx++;
                            channelIdx = 0;
                        }
                    }
                }
            }
            return retval;
        }




        /// <summary>
        /// Same parsing without header or version check, starting at DataStartIDX. Returns the
        /// offset just past the last float read, or -1 when at most 4 bytes follow the start. A
        /// full block of 768 × 15 floats starting at 0 returns 46080.
        /// </summary>
        public int ParseBytesNoHeader(byte[] dataSnap, int DataStartIDX)
        {
            int retval = -1;
            ClearOut();

            if (dataSnap.Length > DataStartIDX + 4)
            {
                int index = DataStartIDX;
                int sampleSetIdx = 0;
                int channelIdx = 0;
                while (index + 4 <= dataSnap.Length && sampleSetIdx < MonitorDefines.SNAPSHOT_NUM_SAMPLES)
                {
                    float fp = BitConverter.ToSingle(dataSnap, index);
                    index += 4;

                    if (sampleSetIdx < 384 || channelIdx < MonitorDefines.NUM_VOLT_CHANNELS)
                    {
                        Data[channelIdx].Add(fp); // AC Voltage/Current

                        if (channelIdx >= MonitorDefines.NUM_VOLT_CHANNELS)
                        {
                            Data[channelIdx].Add(fp);
                        }
                    }

                    channelIdx++;
                    if (channelIdx >= NumChannels)
                    {
                        sampleSetIdx++;
                        channelIdx = 0;
                    }
                }


                retval = index;
            }
            return retval;
        }

        /// <summary>
        /// Only creates the sample data - there is no header (no marker, no version).
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytesNoHeader()
        {
            List<byte> retval = new List<byte>();

            // The number of sample sets comes from channel 0, so each voltage list must hold at
            // least as many entries as channel 0.
            for (int nsample = 0; nsample < Data[0].Count; nsample++)
            {
                for (int channel = 0; channel < NumChannels; channel++)
                {
                    // Current slots from sample 384 on get a fixed 4-byte filler instead of data,
                    // so each sample set still takes 15 × 4 = 60 bytes.
                    if ((nsample >= 384) && (channel > 9))
                    {
                        retval.AddRange(new byte[] { 0xFF, 0XFF, 0XFF, 0X7F });
                    }
                    else
                    {
                        List<float> lst = Data[channel];
                        float f = lst[channel > 9 ? nsample * 2 : nsample];// each current sample is held twice (ParseBytes)
                        retval.AddRange(BitConverter.GetBytes(f));
                    }
                }
            }

            return retval.ToArray();
        }


        /// <summary>
        /// Returns a new SnapData with scaled copies and leaves start unchanged. Each value is
        /// multiplied according to the channel-index tests below; values on channels those tests do
        /// not cover are copied as they are.
        /// </summary>
        public static SnapData AdjustForMediumVoltage(SnapData start, float mv_voltsmult, float mv_ampsmult)
        {
            SnapData retval = new SnapData();
            retval.SN_VERSION = start.SN_VERSION;

            for (int channel = 0; channel < NumChannels; channel++)
            {
                List<float> data = start.Data[channel];
                for (int nsample = 0; nsample < data.Count; nsample++)
                {
                    float f = data[nsample];
                    if (channel < 9) { f *= mv_voltsmult; }
                    else if ((channel >= 10) && (channel < 14)) { f *= mv_ampsmult; }
                    retval.Data[channel].Add(f);
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads the file and parses its contents.
        /// Returns an empty SnapData if the file does not exist.
        /// </summary>
        /// <returns></returns>
        public static SnapData FromFile(string FullFilename)
        {
            // A missing file returns this instance with 15 empty channel lists.
            SnapData snap = new SnapData();

            FileInfo fi = new FileInfo(FullFilename);
            if (fi.Exists)
            {
                FileStream fs = fi.OpenRead();
                byte[] buf = new byte[fs.Length];
                fs.Read(buf, 0, buf.Length);
                // The whole file is parsed as a snapshot with a header.
                snap.ParseBytes(buf);

                fs.Close();
                fs.Dispose();
            }
            return snap;
        }
    }
}
