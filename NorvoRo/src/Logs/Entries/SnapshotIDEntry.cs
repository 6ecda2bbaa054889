/*
 * Reads and writes a snapshot log record as event ID, size and raw payload without decoding any
 * samples. ParseByteData also takes the payload's first 16 bits as MarkerValue. ToString and
 * ToASCII both return the same one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    public class SnapshotIDEntry : aSnapshotBase , RxEntryType
    {


        public override String ToString()
        {
            return this.ToASCII();
        }

        #region RxEntryType Members

        public int MinimumSize
        {
            // 10 bytes: the event ID and size (4 each) plus the 2-byte marker at the start of the
            // payload.
            get { return sizeof(Int16) + sizeof(UInt32) + sizeof(Int32); }
        }

        public int ParseByteData(byte[] data, int startingIDX)
        {
            int myidx = startingIDX;

            if (data.Length - startingIDX >= MinimumSize)
            {
                this.EventID = BitConverter.ToUInt32(data, myidx);
                myidx += sizeof(uint);//4
                this.DataSize = (int)BitConverter.ToUInt32(data, myidx);
                myidx += sizeof(int);
                this.Offset = myidx;
                // MinimumSize ensures these two bytes exist even when DataSize is zero. A
                // too-short payload overwrites this value with one past SNAPSHOT_MARKER.
                this.MarkerValue = BitConverter.ToInt16(data, myidx);
                //Is there enough data left?
                if (this.DataSize <= (data.Length - myidx))
                {
                    this.SnapshotData = new byte[this.DataSize];
                    Array.Copy(data, myidx, this.SnapshotData, 0, SnapshotData.Length);
                    myidx += this.DataSize;

                }
                else
                {
                    this.MarkerValue = SNAPSHOT_MARKER + 1;
                }
            }


            // Returns 8 plus DataSize on success, 8 when the payload is too short, and 0 when
            // fewer than MinimumSize bytes remain.
            return myidx - startingIDX;
        }

        public byte[] ToBytes()
        {
            List<byte> returner = new List<byte>();

            returner.AddRange(BitConverter.GetBytes(EventID));
            returner.AddRange(BitConverter.GetBytes(DataSize));
            returner.AddRange(this.SnapshotData);

            return returner.ToArray();

        }

        public int ParseASCIIData(String data, int startingIDX)
        {
            //NYI
            return data.Length - startingIDX;
        }

        public String ToASCII()
        {
            return string.Format("EventID: {0}, Size: {1}, Position: {2}", this.EventID, this.DataSize, this.Offset);
        }

        #endregion
    }
}
