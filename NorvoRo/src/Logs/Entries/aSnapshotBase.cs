/*
 * Base for snapshot records. It keeps the event ID, data size and offset, and treats the first two
 * bytes of SnapshotData as a marker that must equal SNAPSHOT_MARKER for the snapshot to count as
 * complete.
 */
using System;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    public abstract class aSnapshotBase
    {
        #region Members

        public uint EventID;
        public int DataSize;
        public long Offset;
        /// <summary>
        /// Starts as the 4-byte form of SNAPSHOT_MARKER + 1, so a new snapshot is incomplete until
        /// the marker is set.
        /// </summary>
        public byte[] SnapshotData = BitConverter.GetBytes(SNAPSHOT_MARKER + 1);
        public const short SNAPSHOT_MARKER = 0x1234;
        public short MarkerValue
        {
            get
            {
                short val = SNAPSHOT_MARKER+1;
                if (SnapshotData.Length >= 2)
                    val = BitConverter.ToInt16(SnapshotData,0);
                return val;
            }
            set
            {
                if (SnapshotData.Length < 2)
                    SnapshotData = BitConverter.GetBytes(value);
                else
                    Array.Copy(BitConverter.GetBytes(value),0,SnapshotData,0,2);
            }
        }

        public bool CompleteSnapshot
        {
            get { return MarkerValue == SNAPSHOT_MARKER; }
        }

        /// <summary>
        /// Integer division, e.g. a DataSize of 150 gives 2.
        /// </summary>
        public int GetNumberOfSamples()
        {
            // rounds down
            return DataSize/60;
        }
        public string ToShortString
        {
            get { return String.Format("EventID: {0}", EventID); }
        }
        #endregion
    }
}
