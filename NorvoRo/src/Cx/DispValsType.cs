/*
 * Decodes a fixed-layout binary record of readings into public fields, and encodes those fields
 * back into bytes in the same order. The record holds a status value, voltages, currents,
 * temperature, humidity, angles, min/max values and AC frequencies. Populate walks an offset
 * forward four bytes per value using BitConverter, so byte order follows the host machine; ToBytes
 * writes the identical sequence. Inputs of 220 bytes or more are accepted, and the trailing
 * frequency groups are read only when the input is long enough to hold them. Parse is a thin
 * wrapper that discards Populate's success flag.
 */
using NorvoRo.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Cx
{
    public class DispValsType
    {
        /// <summary>
        /// Keeps -1 until an input of at least 220 bytes has been decoded.
        /// </summary>
        public int stat = -1;
        public float[] volts = new float[10];
        public float[] curr = new float[5];
        public float temp = 0;
        public float hum = 0;
        public float[] phaseangle = new float[4];
        public float[] voltsangle = new float[2];
        public float[] minvolts = new float[10];
        public float[] maxvolts = new float[10];
        public float[] mincurr = new float[5];
        public float[] maxcurr = new float[5];
        public float masteracfreq;
        public float[] acfreqchans = new float[3];
        public float[] minacfreq = new float[3];
        public float[] maxacfreq = new float[3];
        /// <summary>
        /// After a successful Populate this refers to the accepted input array itself; it stays
        /// empty until then.
        /// </summary>
        public byte[] AllData = new byte[0];

        /// <summary>
        /// Returns true only when data has at least 220 bytes; shorter input leaves every field,
        /// AllData included, unchanged.
        /// </summary>
        public bool Populate(byte[] data)
        {
            int ix = 0;
            // 220 bytes is the core layout: a 4-byte stat followed by 54 floats
            // (10+5+1+1+4+2+10+10+5+5+1), so masteracfreq ends up at offset 216.
            if (data.Length >= 220)
            {
                AllData = data;
                stat = BitConverter.ToInt32(data, ix);
                ix += 4;
                for (int i = 0; i < volts.Length; i++)
                {
                    volts[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < curr.Length; i++)
                {
                    curr[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                temp = BitConverter.ToSingle(data, ix);
                ix += 4;
                hum = BitConverter.ToSingle(data, ix);
                ix += 4;
                for (int i = 0; i < phaseangle.Length; i++)
                {
                    phaseangle[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < voltsangle.Length; i++)
                {
                    voltsangle[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < minvolts.Length; i++)
                {
                    minvolts[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < maxvolts.Length; i++)
                {
                    maxvolts[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < mincurr.Length; i++)
                {
                    mincurr[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                for (int i = 0; i < maxcurr.Length; i++)
                {
                    maxcurr[i] = BitConverter.ToSingle(data, ix);
                    ix += 4;
                }
                masteracfreq = BitConverter.ToSingle(data, ix);
                ix += 4;
                // acfreqchans occupy offsets 220–231, so they are read only when the input reaches
                // 232 bytes.
                if (data.Length >= 232)
                {
                    for (int i = 0; i < acfreqchans.Length; i++)
                    {
                        acfreqchans[i] = BitConverter.ToSingle(data, ix);
                        ix += 4;
                    }
                }
                // minacfreq and maxacfreq occupy offsets 232–255. A 240-byte input, for example,
                // updates acfreqchans but not these two groups. Groups that are skipped keep
                // whatever values an earlier Populate stored in this instance.
                if (data.Length >= 256)
                {
                    for (int i = 0; i < minacfreq.Length; i++)
                    {
                        minacfreq[i] = BitConverter.ToSingle(data, ix);
                        ix += 4;
                    }
                    for (int i = 0; i < maxacfreq.Length; i++)
                    {
                        maxacfreq[i] = BitConverter.ToSingle(data, ix);
                        ix += 4;
                    }
                }
            }
            return (data.Length >= 220);
        }
        /// <summary>
        /// Callers that need to know whether the input was long enough must call Populate instead.
        /// </summary>
        public void Parse(byte[] data)
        {
            Populate(data);
        }
        /// <summary>
        /// Always emits 256 bytes, since every optional frequency group is written regardless of
        /// how long the decoded input was. Feeding the output back into Populate therefore restores
        /// all fields in the same order.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> lBytes = new List<byte>();
            lBytes.AddRange(BitConverter.GetBytes(stat));
            for (int i = 0; i < volts.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(volts[i]));
            }
            for (int i = 0; i < curr.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(curr[i]));
            }
            lBytes.AddRange(BitConverter.GetBytes(temp));
            lBytes.AddRange(BitConverter.GetBytes(hum));
            for (int i = 0; i < phaseangle.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(phaseangle[i]));
            }
            for (int i = 0; i < voltsangle.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(voltsangle[i]));
            }
            for (int i = 0; i < minvolts.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(minvolts[i]));
            }
            for (int i = 0; i < maxvolts.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(maxvolts[i]));
            }
            for (int i = 0; i < mincurr.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(mincurr[i]));
            }
            for (int i = 0; i < maxcurr.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(maxcurr[i]));
            }
            lBytes.AddRange(BitConverter.GetBytes(masteracfreq));
            for (int i = 0; i < acfreqchans.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(acfreqchans[i]));
            }
            for (int i = 0; i < minacfreq.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(minacfreq[i]));
            }
            for (int i = 0; i < maxacfreq.Length; i++)
            {
                lBytes.AddRange(BitConverter.GetBytes(maxacfreq[i]));
            }
            return lBytes.ToArray();
        }
    }
}
