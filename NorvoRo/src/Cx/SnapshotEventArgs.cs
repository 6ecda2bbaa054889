using System;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Carries a snapshot's event ID, event time and raw bytes, plus a free Tag slot for the
    /// caller. The defaults are 0, the minimum date and an empty array.
    /// </summary>
    public class SnapshotEventArgs: EventArgs
    {
        public UInt32 EventID = 0;
        public DateTime EventDT = DateTime.MinValue;
        public byte[] SnapshotData = new byte[0];
        public object Tag = null;

        public SnapshotEventArgs()
        {
        }

        public SnapshotEventArgs(UInt32 uid, DateTime eventdt, byte[] data)
        {
            EventID = uid;
            EventDT = eventdt;
            SnapshotData = data;
        }
    }
}
