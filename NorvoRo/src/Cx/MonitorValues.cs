using System;
using System.Collections.Generic;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Both sizes stay 0 until set through the second constructor.
    /// </summary>
    public class SD_STATUS
    {
        public uint TotalSize = 0;
        public uint SizeFree = 0;

        public SD_STATUS() { }

        public SD_STATUS(uint TotalSize, uint SizeFree)
        {
            this.TotalSize = TotalSize;
            this.SizeFree = SizeFree;
        }
    }

    // raw A/D values: [0] status (0 = ready), [1..16] the 16 channels
    public class ADSValues
    {
        public ushort[] Values = new ushort[0];

        /// <summary>
        /// Reads at most 17 values, the status and 16 channels. A 40 byte buffer from start 0 gives
        /// 17 values and leaves its last 6 bytes unread. A trailing odd byte is always dropped.
        /// </summary>
        public void Parse(byte[] data, int start)
        {
            List<ushort> l = new List<ushort>();
            for (int ix = start; ix + 2 <= data.Length && l.Count < 17; ix += 2) l.Add(BitConverter.ToUInt16(data, ix));
            Values = l.ToArray();
        }
    }

    // 32 bit A/D values: [0] status (0 = ready), [1..16] the 16 channels
    public class ADSValues32
    {
        public uint[] Values = new uint[0];

        public void Parse(byte[] data, int start)
        {
            List<uint> l = new List<uint>();
            // This follows the same rule with 4 byte values, so at most 68 bytes from start are
            // used.
            for (int ix = start; ix + 4 <= data.Length && l.Count < 17; ix += 4) l.Add(BitConverter.ToUInt32(data, ix));
            Values = l.ToArray();
        }
    }

    // percentage full of each log category
    public class LogsPercentFull
    {
        public float[] Percent = new float[0];

        public void Parse(byte[] data, int start)
        {
            Percent = FloatsFrom(data, start);
        }

        /// <summary>
        /// Reads every whole 4 byte float from start to the end of data. For example, 10 bytes give
        /// 2 floats, and a start equal to data.Length gives an empty array.
        /// </summary>
        internal static float[] FloatsFrom(byte[] data, int start)
        {
            List<float> l = new List<float>();
            for (int ix = start; ix + 4 <= data.Length; ix += 4) l.Add(BitConverter.ToSingle(data, ix));
            return l.ToArray();
        }
    }

    // normal and inverted gain test current of one channel
    public class GainTestCurrent
    {
        public int Chan;
        public int StatusCode = -1;
        public float[] Values = new float[0];

        public GainTestCurrent(int Chan)
        {
            this.Chan = Chan;
        }

        public void ParseValuesFromBytes(byte[] data, int start)
        {
            Values = LogsPercentFull.FloatsFrom(data, start);
        }
    }

    // Z-Brick trigger results: [0] the status, then the channel values
    public class ZBCxTriggerResults
    {
        public float[] Results = new float[0];

        public ZBCxTriggerResults() { }

        /// <summary>
        /// Keeps the given array itself, not a copy.
        /// </summary>
        public ZBCxTriggerResults(float[] results)
        {
            Results = results;
        }
    }

    // G6 display record; its layout is not known here, so the bytes are kept
    public class DisplayInfo
    {
        public byte[] Data = new byte[0];

        public void ParseBytes(byte[] data, int start)
        {
            // Copies the tail, so later changes to data do not reach Data. A start equal to
            // data.Length gives an empty array.
            Data = new byte[Math.Max(0, data.Length - start)];
            Array.Copy(data, start, Data, 0, Data.Length);
        }
    }

    // G6 RAID status record; its layout is not known here, so the bytes are kept
    public class RaidStatusResponse
    {
        public byte[] Data = new byte[0];

        public void ParseBytes(byte[] data, int start)
        {
            Data = new byte[Math.Max(0, data.Length - start)];
            Array.Copy(data, start, Data, 0, Data.Length);
        }
    }
}
