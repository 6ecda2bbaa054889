using System;
using System.Reflection;
using System.Windows.Forms;

using System.Collections.Generic;

using NorvoRo.Cx;
using NorvoRo.Helpers;
using NorvoRo.Logs;


namespace NorvoRo.Mixed
{
    /// <summary>
    /// When an instance of this class is created it is automatically added to the master
    /// file tracker, and should be present for the lifetime of NorvoRo.
    /// </summary>
    public class RxFileTracker<T> where T : RxEntryType
    {
        /// <summary>
        /// The name of this file on the device.
        /// ex: "Snapshot.dat"
        /// </summary>
        public string remoteFilename = "";

        /// <summary>
        /// The last byte index grabbed from the device is tracked here.
        /// This is used in subquent file pulls ot grab only new data.
        /// As soon as this value = 0, the associated entry list is AUTOMATICALLY cleared.
        /// <para/>
        /// UPDATE: This tracker no longer looks for "EOF" entries.
        /// </summary>
        public uint LastByteIDX = 0;

        public List<T> EntryList = new List<T>();

        public RxFileTracker(string remoteFileName)
        {
            this.remoteFilename = remoteFileName;
        }

        public void Reset()
        {
            this.EntryList.Clear();
            this.LastByteIDX = 0;
        }

        /// <summary>
        /// This funny looking function ensures T has zero parameters
        /// See: http://stackoverflow.com/questions/1363326/restrict-template-types-in-net
        /// </summary>
        public List<T> GrabAndParse(MonitorConnection mc)
        {
            List<T> addedEntries = new List<T>();

            bool success = true;

            // A zero index means this pull starts at the top of the file, so old entries are
            // dropped to avoid adding them twice.
            if (this.LastByteIDX == 0)
                this.EntryList.Clear();


            try
            {
                //Read in the whole file as a byte array
                byte[] filebytes = mc.GetFileBytes("", this.remoteFilename, this.LastByteIDX, uint.MaxValue);

                if (filebytes.Length > 0)
                {
                    // The returned bytes start at LastByteIDX in the file, so byteIDX is relative
                    // to them; this offset turns it back into a file position.
                    uint dataCorrection = this.LastByteIDX;
                    uint byteIDX = 0;
                    Type entryType = typeof(T);

                    if (entryType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        // The header exists only at the start of the file, so it is skipped only
                        // on a pull from zero.
                        if (this.LastByteIDX == 0)
                        {
                            byteIDX += (uint)LogHelpers.GetHeaderSize<T>();
                        }


                        while (byteIDX < filebytes.Length)
                        {
                            var newEntry = (T)entryType.GetConstructor(Type.EmptyTypes).Invoke((Object[])null);
                            long new_bytes = filebytes.Length - byteIDX;

                            // Parsing stops here without advancing LastByteIDX, so the next pull
                            // reads again from the end of the last whole entry.
                            if (new_bytes < newEntry.MinimumSize)
                            {
                                string outstr = "There is only " + new_bytes + "bytes available, off by " + 
                                    (new_bytes - newEntry.MinimumSize) + "bytes.\r\n\r\nDid you set the correct #bytes for the header?\r\n\r\nDoes [" + this.remoteFilename + "] contain [" + entryType.Name + "] entries?";
                                mc.TriggerMonitorError(new MonitorErrorEventArgs(null, outstr));
                                MessageBox.Show(outstr, "Error");
                                success = false;
                                break;
                            }

                            uint consumed = (uint)newEntry.ParseByteData(filebytes, (int)byteIDX);
                            byteIDX += consumed;

                            //Fix the data correction offset to the entry
                            if (newEntry is Logs.Entries.aSnapshotBase)
                            {
                                Logs.Entries.aSnapshotBase snapshotEntry = newEntry as Logs.Entries.aSnapshotBase;

                                // Makes the offset a position in the file. Example: LastByteIDX
                                // 1000 and a parsed offset of 64 give 1064.
                                snapshotEntry.Offset += dataCorrection;

                                // An incomplete snapshot is neither added nor counted in
                                // LastByteIDX.
                                if (!snapshotEntry.CompleteSnapshot)
                                {
                                    string outstr = "The Snapshots file is corrupted so\nsome Snapshots may be missing.";
                                    mc.TriggerMonitorError(new MonitorErrorEventArgs(null, outstr));
                                    MessageBox.Show(outstr, "Error");
                                    success = false;
                                    break;
                                }
                            }

                            this.EntryList.Add(newEntry);
                            addedEntries.Add(newEntry);

                            //There shouldn't be a 'bad' entryType here...
                            if (success == true)
                                this.LastByteIDX = dataCorrection + byteIDX;
                        }
                    }
                    else
                    {
                        string outstr = "The type (" + entryType.Name + ") does not have a default constructor.";
                        mc.TriggerMonitorError(new MonitorErrorEventArgs(null, outstr));
                        MessageBox.Show(outstr, "Error");
                        success = false;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown; entries parsed before it stay in both lists and
                // LastByteIDX still covers them.
                Helpers.Helpers.SomethingWentWrong("RxFileTracker<" + typeof(T).Name + ">.GrabAndParse()", "Error: " + e.ToString());
            }

            // Holds only the entries from this pull, while EntryList holds all of them.
            return(addedEntries);
        }
    }
}
