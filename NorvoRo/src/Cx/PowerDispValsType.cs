/*
 * Holds the monitor's power and fundamental display records and converts them to and from their
 * byte layout. Each class gives its status int and its float arrays, in wire order, to
 * DispValsBytes. DispValsBytes reads or writes that int followed by every float in sequence, with
 * no padding. The array lengths set the record sizes, so changing a length or the order of the
 * list changes the wire format.
 */
using System;
using System.Collections.Generic;

namespace NorvoRo.Cx
{
    // power values of the 4 phases (L1, L2, L3, total), 188 bytes on the wire
    public class PowerDispValsType
    {
        public int stat = -1;
        public float[] realpower = new float[4];
        public float[] fundrealpower = new float[4];
        public float[] apppower = new float[4];
        public float[] fundapppower = new float[4];
        public float[] reacpower = new float[4];
        public float[] phaseangle = new float[4];
        public float[] pf = new float[4];
        public float[] fundpf = new float[4];
        public float[] thd = new float[7];
        public float[] maxthd = new float[7];

        /// <summary>
        /// A new outer array is built on each call, but it holds the instance's own arrays, so
        /// Parse fills realpower and the rest in place. The order here is the byte order.
        /// </summary>
        private float[][] Fields { get { return new float[][] { realpower, fundrealpower, apppower, fundapppower, reacpower, phaseangle, pf, fundpf, thd, maxthd }; } }

        /// <summary>Reads the values from data at start; returns the bytes read, 0 if data is too short</summary>
        public int ParseByteData(byte[] data, int start)
        {
            return DispValsBytes.Parse(data, start, ref stat, Fields);
        }

        public byte[] ToBytes()
        {
            return DispValsBytes.ToBytes(stat, Fields);
        }
    }

    // power values of 7 channels (3 phases, total, 3 Z-Brick), 296 bytes on the wire
    public class PowerDispVals2Type
    {
        public int stat = -1;
        public float[] realpower = new float[7];
        public float[] fundrealpower = new float[7];
        public float[] apppower = new float[7];
        public float[] fundapppower = new float[7];
        public float[] reacpower = new float[7];
        public float[] phaseangle = new float[6];
        public float[] pf = new float[7];
        public float[] fundpf = new float[7];
        public float[] thd = new float[9];
        public float[] maxthd = new float[9];

        private float[][] Fields { get { return new float[][] { realpower, fundrealpower, apppower, fundapppower, reacpower, phaseangle, pf, fundpf, thd, maxthd }; } }

        public int ParseByteData(byte[] data, int start)
        {
            return DispValsBytes.Parse(data, start, ref stat, Fields);
        }

        public byte[] ToBytes()
        {
            return DispValsBytes.ToBytes(stat, Fields);
        }
    }

    // fundamental magnitudes and angles (6 volts, 3 currents), 76 bytes on the wire
    public class FundDispValsType
    {
        public int stat = -1;
        public float[] mag = new float[9];
        public float[] angle = new float[9];

        public int ParseByteData(byte[] data, int start)
        {
            return DispValsBytes.Parse(data, start, ref stat, new float[][] { mag, angle });
        }

        public byte[] ToBytes()
        {
            return DispValsBytes.ToBytes(stat, new float[][] { mag, angle });
        }
    }

    // int stat followed by float arrays, the layout of the display values above
    internal static class DispValsBytes
    {
        public static int Parse(byte[] data, int start, ref int stat, float[][] fields)
        {
            // The full record length is computed before anything is read. A short buffer returns 0
            // and leaves stat and every array untouched. For PowerDispValsType read at start 10,
            // data must hold at least 10 + 188 = 198 bytes.
            int ix = start + 4;
            foreach (float[] f in fields) ix += f.Length * 4;
            if (data == null || data.Length < ix) return 0;
            ix = start;
            // BitConverter reads in host byte order, as ToBytes writes, so a record from ToBytes
            // parses back unchanged on the same machine.
            stat = BitConverter.ToInt32(data, ix); ix += 4;
            foreach (float[] f in fields)
                for (int i = 0; i < f.Length; i++, ix += 4) f[i] = BitConverter.ToSingle(data, ix);
            // Returns the bytes consumed, so a caller can step on to the next record. The value
            // equals the length checked above.
            return ix - start;
        }

        public static byte[] ToBytes(int stat, float[][] fields)
        {
            // Writes the layout that Parse reads: stat, then the floats of each array in list
            // order, with no padding.
            List<byte> l = new List<byte>(BitConverter.GetBytes(stat));
            foreach (float[] f in fields)
                foreach (float v in f) l.AddRange(BitConverter.GetBytes(v));
            return l.ToArray();
        }
    }
}
