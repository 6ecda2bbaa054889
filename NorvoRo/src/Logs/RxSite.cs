/*
 * Loads the log files of one recording directory into typed in-memory collections, with one field
 * per log kind, and writes them back out as binary files. ParseDirectory clears the object and
 * passes FromDirectory to RunAll. RunAll records every file name and the total size, then for each
 * flag set in a ParsedRxSiteTypes mask it globs the matching names. Each file is parsed as ASCII
 * when its name ends in "log" and as binary otherwise. Multi-file kinds collect into lists keyed
 * by base file name; single-file kinds go into one RxFile that is reused across calls, which
 * MergeDirectory needs when it parses a second directory on top and renumbers IDs and offsets.
 * Snapshot records share one layout, written by ConsolidateESFiles and read back by GetSnapShot:
 * an 8-byte EventID/DataSize prefix, then the data, with each Offset pointing just past the
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using C1.C1Zip;
using NorvoRo.Cx;
using System.Reflection;
using NorvoRo.Logs.Entries;
using NorvoRo.Helpers;

namespace NorvoRo.Logs
{
    /// <summary>
    /// Holds the parse results of one or more directories; SiteFilenames, DirectorySize and
    /// UsefullFileCount accumulate across RunAll calls and are reset only by ClearSite.
    /// </summary>
    public class RxSite
    {
        /// <summary>
        /// Directory read by ParseDirectory, GetSnapShot and CalibrationCertificateAvailable;
        /// ClearSite leaves it unchanged.
        /// </summary>
        public string FromDirectory = "";
        public EventLogFile EventLog = null;
        /// <summary>
        /// Kinds held in lists can have several files per directory, one RxFile per distinct base
        /// file name; fields holding a single RxFile take only the first file matching their
        /// pattern and stay null until a matching file is found.
        /// </summary>
        public List<RxFile<RMSVEntry>> RMSV = new List<RxFile<RMSVEntry>>();
        public List<RxFile<RMSCEntry>> RMSC = new List<RxFile<RMSCEntry>>();
        public List<RxFile<ACFreqEntry>> Frequency = new List<RxFile<ACFreqEntry>>();
        public List<RxFile<HarmonicsEntry>> Harmonics = new List<RxFile<HarmonicsEntry>>();
        public List<RxFile<PhaseAngleEntry>> PhaseAngle = new List<RxFile<PhaseAngleEntry>>();
        public List<RxFile<THDEntry>> THD = new List<RxFile<THDEntry>>();
        public List<RxFile<PowerEntry>> Power = new List<RxFile<PowerEntry>>();
        public RxFile<SnapshotIDEntry> Snapshots = null;
        public RxFile<SnapshotIDEntry> SwellSnapshots = null;
        public RxFile<SymmetricalComponentEntry> SymmetricalComponent = null;
        public RxFile<FundamentalVectorEntry> FundamentalVector = null;
        public RxFile<FieldNoteEntry> FieldNotes = null;
        public RxFile<AlarmEntry> Alarm = null;
        public RxFile<HFECEntry> HFEC = null;
        public RxFile<HFEHEntry> HFEH = null;
        public RxFile<HFELEntry> HFEL = null;
        public List<RxFile<PerTHEntry>> PerTH = new List<RxFile<PerTHEntry>>();
        public List<RxFile<PerDCEntry>> PerDC = new List<RxFile<PerDCEntry>>();
        public List<RxFile<PerHTEntry>> PerHT = new List<RxFile<PerHTEntry>>();
        public List<RxFile<PerAPEntry>> PerAP = new List<RxFile<PerAPEntry>>();
        public List<RxFile<PerDUEntry>> PerDU = new List<RxFile<PerDUEntry>>();
        public List<RxFile<PerDAEntry>> PerDA = new List<RxFile<PerDAEntry>>();
        public List<RxFile<PerDXEntry>> PerDX = new List<RxFile<PerDXEntry>>();
        public RxFile<MonSysLogEntry> MonSysLog = null;
        public RxFile<SysFaultLogEntry> DSPLog = null;
        public RxFile<SysFaultLogEntry> FaultLog = null;
        public RxFile<EventLogEntry> SetupLog = null;
        /// <summary>
        /// Full paths exactly as returned by Directory.GetFiles, for every file in each parsed
        /// directory and not only log files.
        /// </summary>
        public List<string> SiteFilenames = new List<string>();
        /// <summary>
        /// Sum in bytes of all files found, added to on each RunAll call.
        /// </summary>
        public ulong DirectorySize = 0;
        /// <summary>
        /// Incremented once for each file actually parsed, the event log included.
        /// </summary>
        public int UsefullFileCount = 0;

        public RxSite() { }

        /// <summary>
        /// Only stores the path; nothing is read until ParseDirectory is called.
        /// </summary>
        public RxSite(string DirectoryName)
        {
            FromDirectory = DirectoryName;
        }

        /// <summary>
        /// Empties each file's Entries before dropping it, so any other holder of those RxFile
        /// objects also sees them empty; null slots are skipped and a null list is ignored.
        /// </summary>
        private void ClearRxFileList<T>(List<RxFile<T>> TheList) where T : RxEntryType
        {
            if (TheList != null)
            {
                for (int i = 0; i < TheList.Count; i++)
                    if (TheList[i] != null) TheList[i].Entries.Clear();
                TheList.Clear();
            }
        }


        /// <summary>
        /// After this every single-file field is null and every list empty, so the next parse
        /// starts from nothing; FromDirectory is kept.
        /// </summary>
        public void ClearSite()
        {
            DirectorySize = 0;
            UsefullFileCount = 0;

            if (EventLog != null)
            {
                EventLog.Entries.Clear();
                EventLog = null;
            }

            ClearRxFileList(RMSV);
            ClearRxFileList(RMSC);
            ClearRxFileList(Frequency);
            ClearRxFileList(Harmonics);
            ClearRxFileList(PhaseAngle);
            ClearRxFileList(THD);
            ClearRxFileList(Power);
            if (Snapshots != null)
            {
                Snapshots.Entries.Clear();
                Snapshots = null;
            }
            if (SwellSnapshots != null)
            {
                SwellSnapshots.Entries.Clear();
                SwellSnapshots = null;
            }
            if (SymmetricalComponent != null)
            {
                SymmetricalComponent.Entries.Clear();
                SymmetricalComponent = null;
            }
            if (FundamentalVector != null)
            {
                FundamentalVector.Entries.Clear();
                FundamentalVector = null;
            }
            if (FieldNotes != null)
            {
                FieldNotes.Entries.Clear();
                FieldNotes = null;
            }
            if (Alarm != null)
            {
                Alarm.Entries.Clear();
                Alarm = null;
            }
            if (HFEC != null)
            {
                HFEC.Entries.Clear();
                HFEC = null;
            }
            if (HFEH != null)
            {
                HFEH.Entries.Clear();
                HFEH = null;
            }
            if (HFEL != null)
            {
                HFEL.Entries.Clear();
                HFEL = null;
            }
            ClearRxFileList(PerTH);
            ClearRxFileList(PerDC);
            ClearRxFileList(PerHT);
            ClearRxFileList(PerAP);
            ClearRxFileList(PerDU);
            ClearRxFileList(PerDA);
            ClearRxFileList(PerDX);
            if (MonSysLog != null)
            {
                MonSysLog.Entries.Clear();
                MonSysLog = null;
            }
            if (DSPLog != null)
            {
                DSPLog.Entries.Clear();
                DSPLog = null;
            }
            if (FaultLog != null)
            {
                FaultLog.Entries.Clear();
                FaultLog = null;
            }
            if (SetupLog != null)
            {
                SetupLog.Entries.Clear();
                SetupLog = null;
            }
            SiteFilenames.Clear();
        }

        // AllParseTypes is a bit pattern with every bit set
        public static ParsedRxSiteTypes AllParseTypes
        {
            get
            {
                // With every bit set, BitTest is true for any flag, so every log kind is parsed.
                return (ParsedRxSiteTypes)ulong.MaxValue;
            }
        }

        /// <summary>
        /// Parses AdditionalDirectory into this object without clearing it, so new entries land
        /// after the existing ones, then shifts the new entries' IDs and offsets to follow on from
        /// the old ones. EventLog, Snapshots, SwellSnapshots, HFEC, HFEH and HFEL must be non-null
        /// before the call; returns RunAll's code.
        /// </summary>
        [Obsolete("This function is not fully developed yet")]
        public int MergeDirectory(string AdditionalDirectory)
        {
            // Index of the last existing entry in each collection; new entries start one past it.
            // Snapshot lists must already hold an entry, since the offset loops read the entry
            // before the first new one.
            int SwellSnapCount = SwellSnapshots.Entries.Count - 1;
            int SnapCount = Snapshots.Entries.Count - 1;
            int ELCount = EventLog.Entries.Count - 1;
            int HFECCount = HFEC.Entries.Count - 1;
            int HFEHCount = HFEH.Entries.Count - 1;
            int HFELCount = HFEL.Entries.Count - 1;
            int rtr = RunAll(AdditionalDirectory, AllParseTypes);
            // Event IDs from the added directory are shifted by the old event count (ELCount + 1).
            // Example: 10 existing events give ELCount 9, so a new HFEC entry with EventID 3
            // becomes 13.
            for (int i = HFECCount+1; i < HFEC.Entries.Count; i++)
            {
                HFEC.Entries[i].EventID += ELCount + 1;
            }
            for (int i = HFEHCount+1; i < HFEH.Entries.Count; i++)
            {
                HFEH.Entries[i].EventID += ELCount + 1;
            }
            for (int i = HFELCount+1; i < HFEL.Entries.Count; i++)
            {
                HFEL.Entries[i].EventID += ELCount + 1;
            }
            for (int i = SwellSnapCount + 1; i < SwellSnapshots.Entries.Count; i++)
            {
                SnapshotIDEntry PrevEntry = SwellSnapshots.Entries[i - 1];
                // Each offset is chained from the previous entry: its offset plus its data size
                // plus the 8-byte EventID/DataSize prefix of this entry. Example: previous Offset
                // 108 and DataSize 1000 give 1116.
                SwellSnapshots.Entries[i].Offset = PrevEntry.Offset + PrevEntry.DataSize + 8;
                SwellSnapshots.Entries[i].EventID += (uint)(ELCount + 1);
            }
            for (int i = SnapCount + 1; i < Snapshots.Entries.Count; i++)
            {
                SnapshotIDEntry PrevEntry = Snapshots.Entries[i - 1];
                Snapshots.Entries[i].Offset = PrevEntry.Offset + PrevEntry.DataSize + 8;
                Snapshots.Entries[i].EventID += (uint)(ELCount + 1);
            }
            // New event entries are renumbered consecutively from the last existing one: if it has
            // eventid 9, the new entries become 10, 11 and so on.
            for (int i = ELCount + 1; i < EventLog.Entries.Count; i++)
            {
                EventLogEntry PrevEntry = EventLog.Entries[i - 1];
                EventLog.Entries[i].eventid = PrevEntry.eventid + 1;
            }
            SnapshotIDEntry sidSwellTop = SwellSnapshots.Entries[SwellSnapshots.Entries.Count - 1];
            SnapshotIDEntry sidSnapShotTop = Snapshots.Entries[Snapshots.Entries.Count - 1];
            EventLogEntry eleTop = EventLog.Entries[EventLog.Entries.Count - 1];
            return rtr;
        }
        // C'mon, it's just a bit pattern!
        public static ParsedRxSiteTypes AllExcept(ParsedRxSiteTypes NotIncluded)
        {
            ParsedRxSiteTypes prst = RxSite.AllParseTypes;
            ulong prstnum = (ulong)prst ^ (ulong)NotIncluded;
            prst = (ParsedRxSiteTypes)prstnum;
            return prst;
        }

        /// <summary>
        /// Parses every log kind in FromDirectory.
        /// </summary>
        public int ParseDirectory()
        {
            return ParseDirectory(AllParseTypes);
        }

        /// <summary>
        /// Clearing first makes repeated calls replace results rather than add to them. Returns 0
        /// on success and also when FromDirectory doesn't exist; returns -1 when access is denied.
        /// </summary>
        public int ParseDirectory(ParsedRxSiteTypes prst)
        {
            ClearSite();
            return RunAll(FromDirectory,prst);
        }

        /// <summary>
        /// A new dictionary is built on each access, so callers may change the result; keys are the
        /// file-name prefixes of the periodic log kinds.
        /// </summary>
        public static Dictionary<string, Type> FilePatternToEntryType
        { get {
                Dictionary<string, Type> rtr = new Dictionary<string, Type>();
                rtr.Add("PerTH", typeof(PerTHEntry));
                rtr.Add("PerDC", typeof(PerDCEntry));
                rtr.Add("PerDA", typeof(PerDAEntry));
                rtr.Add("PerDX", typeof(PerDXEntry));
                rtr.Add("PerHT", typeof(PerHTEntry));
                rtr.Add("PerAP", typeof(PerAPEntry));
                rtr.Add("PerDU", typeof(PerDUEntry));
                return rtr;
            }
        }

        /// <summary>
        /// Returns the entry type whose prefix begins Filename, ignoring case, or null if none
        /// does. The prefixes all have five characters and none begins another, so dictionary order
        /// can't change the result. Example: "perdc001.lgd" gives PerDCEntry. Filename must be a
        /// bare name, since a directory part in front hides the prefix.
        /// </summary>
        public static Type GetTypeFromFileName(string Filename)
        {
            Type rtr = null;
            Dictionary<string, Type> patternToType = FilePatternToEntryType;
            foreach (string FN in patternToType.Keys)
            {
                if (Filename.StartsWith(FN, StringComparison.InvariantCultureIgnoreCase))
                {
                    rtr = patternToType[FN];
                    break;
                }
            }
            return rtr;
        }

        /// <summary>
        /// Reads TheDirectory into the current fields without clearing them. Returns 0, or -1 if
        /// UnauthorizedAccessException interrupts the work; whatever was parsed up to then is kept.
        /// A missing directory changes nothing and returns 0, and any other exception propagates.
        /// </summary>
        private int RunAll(string TheDirectory, ParsedRxSiteTypes prst)
        {
            int rtr = 0;
            if(Directory.Exists(TheDirectory))
            {
                try
                {
                    // Every file is recorded and sized, whatever its kind and whatever the mask.
                    string[] ffn = Directory.GetFiles(TheDirectory);
                    SiteFilenames.AddRange(ffn);
                    foreach (string fn in ffn)
                    {
                        FileInfo fi = new FileInfo(fn);
                        if (fi.Exists)
                            DirectorySize += (ulong)fi.Length;
                        fi = null;
                    }
                    // The event log is parsed first; each mask bit below selects one pattern
                    // search.
                    if (BitTest(prst,ParsedRxSiteTypes.EventLog))
                        ParseEventLog(TheDirectory, ref EventLog);
                    // "*.l??" matches any three-character extension starting with l, so it catches
                    // both binary .lgd and ASCII .log files; ParsePatternForRxFile picks the
                    // parser from the name.
                    if (BitTest(prst,ParsedRxSiteTypes.RMSVolts))
                        ParsePatternForRxFile(TheDirectory, RMSV, "RMSV*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.RMSCurrent))
                        ParsePatternForRxFile(TheDirectory, RMSC, "RMSC*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.Frequency))
                        ParsePatternForRxFile(TheDirectory, Frequency, "FREQ*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.Harmonics))
                        ParsePatternForRxFile(TheDirectory, Harmonics, "Harmonics*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PhaseAngle))
                        ParsePatternForRxFile(TheDirectory, PhaseAngle, "PA*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.THD))
                        ParsePatternForRxFile(TheDirectory, THD, "THD*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.Power))
                        ParsePatternForRxFile(TheDirectory, Power, "Power*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.SnapShots))
                    {
                        // One flag covers both snapshot index files.
                        ParsePatternForRxFile(TheDirectory, ref Snapshots, "Snapshots.lgd");
                        ParsePatternForRxFile(TheDirectory, ref SwellSnapshots, "SwellSnapshots.lgd");
                    }
                    if (BitTest(prst, ParsedRxSiteTypes.SymmetricalComponent))
                        ParsePatternForRxFile(TheDirectory, ref SymmetricalComponent, "SymmComp.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.FundamentalVector))
                        ParsePatternForRxFile(TheDirectory, ref FundamentalVector, "FundVect.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.FieldNotes))
                        ParsePatternForRxFile(TheDirectory, ref FieldNotes, "FieldNotes.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.HighFrequency))
                    {
                        // One flag loads all three HFE files.
                        ParsePatternForRxFile(TheDirectory, ref HFEC, "HFEC.dat");
                        ParsePatternForRxFile(TheDirectory, ref HFEH, "HFEH.dat");
                        ParsePatternForRxFile(TheDirectory, ref HFEL, "HFEL.dat");
                    }
                    if (BitTest(prst, ParsedRxSiteTypes.Alarms))
                        ParsePatternForRxFile(TheDirectory, ref Alarm, "Alarms.log");
                    if (BitTest(prst, ParsedRxSiteTypes.PerTH))
                        ParsePatternForRxFile(TheDirectory, PerTH, "PerTH*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerDC))
                        ParsePatternForRxFile(TheDirectory, PerDC, "PerDC*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerHT))
                        ParsePatternForRxFile(TheDirectory, PerHT, "PerHT*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerAP))
                        ParsePatternForRxFile(TheDirectory, PerAP, "PerAP*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerDU))
                        ParsePatternForRxFile(TheDirectory, PerDU, "PerDU*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerDA))
                        ParsePatternForRxFile(TheDirectory, PerDA, "PerDA*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.PerDX))
                        ParsePatternForRxFile(TheDirectory, PerDX, "PerDX*.l??");
                    if (BitTest(prst, ParsedRxSiteTypes.SysLogs))
                    {
                        ParsePatternForRxFile(TheDirectory, ref MonSysLog, "MonSys.log");
                        ParsePatternForRxFile(TheDirectory, ref DSPLog, "DSPSys.log");
                    }

                }
                catch (UnauthorizedAccessException)
                {
                    rtr = -1;
                }
                // Forces a full collection after each existing directory, whether or not parsing
                // succeeded.
                GC.Collect();
            }
            return rtr;
        }

        public bool CalibrationCertificateAvailable
        { get {
                // Exact, case-sensitive match against a full path, so it succeeds only when
                // FromDirectory has the same form that Directory.GetFiles returned for it.
                return SiteFilenames.Contains(Path.Combine(FromDirectory, "RxCalCert.pdf"));
            }
        }

        /// <summary>
        /// Reads one snapshot's data from the file named by Snapshots.OriginalFilename in
        /// FromDirectory; SwellSnapshots is not consulted. A null sid, null Snapshots, a missing
        /// file or an out-of-range record yields an empty SnapshotEntry.
        /// </summary>
        public SnapshotEntry GetSnapShot(SnapshotIDEntry sid)
        {
            SnapshotEntry rtr = new SnapshotEntry();
            if (sid != null)
            {
                if (Snapshots != null)
                {
                    string FN = System.IO.Path.Combine(FromDirectory, Snapshots.OriginalFilename);
                    FileInfo fi = new FileInfo(FN);
                    // Offset points past the 8-byte prefix, so it must exceed 8 to keep the prefix
                    // seek after the file start, and the file must reach Offset + DataSize.
                    if ((fi.Exists) && (fi.Length >= (sid.DataSize+sid.Offset)) && (sid.Offset > 8))
                    {
                        using (FileStream Datafs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            rtr.Offset = sid.Offset;
                            // Reads the EventID (uint32) and DataSize (int32) stored just before
                            // the data, in the byte order BitConverter used in WriteSnapshotsFile.
                            Datafs.Seek(rtr.Offset-8, SeekOrigin.Begin);
                            byte[] bSnapshot = new byte[8];
                            Datafs.Read(bSnapshot, 0, bSnapshot.Length);
                            rtr.EventID = BitConverter.ToUInt32(bSnapshot, 0);
                            rtr.DataSize = BitConverter.ToInt32(bSnapshot, 4);
                            rtr.MarkerValue = 0x1235;
                            byte[] SnapShotData = new byte[rtr.DataSize];
                            // Data is read only when the prefix on disk matches sid; otherwise the
                            // result carries the on-disk EventID and DataSize and no data.
                            if ((rtr.EventID == sid.EventID) && (rtr.DataSize == sid.DataSize))
                            {
                                Datafs.Read(SnapShotData, 0, SnapShotData.Length);
                                rtr.SetSnapShotData(SnapShotData);
                            }
                            Datafs.Close();
                            Datafs.Dispose();
                        }
                    }
                }
            }
            return rtr;
        }

        /// <summary>
        /// Rebuilds Snapshots.lgd and SwellSnapshots.lgd in DirectoryName from the event log and
        /// the per-event ES files, overwriting existing ones. Returns false if the directory is
        /// missing or no event log object results, otherwise true once both files are written.
        /// </summary>
        public static bool ConsolidateESFiles(string DirectoryName)
        {
            bool rtr = false;
            if (Directory.Exists(DirectoryName))
            {
                RxSite rs = new RxSite(DirectoryName);
                rs.ParseDirectory(ParsedRxSiteTypes.EventLog);
                if (rs.EventLog != null)
                {
                    LogHeaderEntry lhe = rs.EventLog.HeaderObject;
                    // The snapshot header is the event log header copied into a snapshot-sized
                    // buffer, truncated or zero-padded to fit; both files share this one array.
                    int HeaderSize = LogHelpers.GetHeaderSize<SnapshotIDEntry>();
                    byte[] NewHeader = new byte[HeaderSize];
                    byte[] EventHeader = lhe.ToBytes();
                    Array.Copy(EventHeader, NewHeader, Math.Min(EventHeader.Length, NewHeader.Length));
                    rs.Snapshots = new RxFile<SnapshotIDEntry>();
                    rs.SwellSnapshots = new RxFile<SnapshotIDEntry>();
                    rs.Snapshots.OriginalFilename = "Snapshots.lgd";
                    rs.SwellSnapshots.OriginalFilename = "SwellSnapshots.lgd";
                    rs.Snapshots.Header = NewHeader;
                    rs.SwellSnapshots.Header = NewHeader;

                    // Running write positions in each output file, starting after the header.
                    int SnapCounter = HeaderSize;
                    int SwellCounter = HeaderSize;

                    foreach (EventLogEntry ele in rs.EventLog.Entries)
                    {
                        // Snapshot and start events go into Snapshots and swell snapshots into
                        // SwellSnapshots; other event types are ignored.
                        if ((ele.EventType == EventType.EVT_SNAPSHOT) || (ele.EventType == EventType.EVT_START))
                        {
                            SnapshotIDEntry sid = new SnapshotIDEntry();
                            sid.MarkerValue = aSnapshotBase.SNAPSHOT_MARKER;
                            sid.EventID = ele.eventid;
                            sid.DataSize = 0;
                            // Each ES file begins with an 80-byte header that is not copied, so
                            // DataSize is its length minus 80. A missing file leaves DataSize 0,
                            // and the entry is still written as a bare prefix.
                            FileInfo fi = new FileInfo(Path.Combine(rs.FromDirectory, "ES" + sid.EventID + ".lgd"));
                            if (fi.Exists)
                                sid.DataSize = (int)(fi.Length - 80);
                            // Adding 8 for the EventID/DataSize prefix before taking the offset
                            // makes Offset point at the data. Example: with header size H, a first
                            // entry of 1000 bytes gets Offset H + 8 and the next entry gets H +
                            // 1016.
                            SnapCounter += 8;
                            sid.Offset = SnapCounter;
                            SnapCounter += sid.DataSize;
                            rs.Snapshots.Entries.Add(sid);
                        }
                        else if (ele.EventType == EventType.EVT_SWELL_SNAPSHOT)
                        {
                            SnapshotIDEntry sid = new SnapshotIDEntry();
                            sid.MarkerValue = aSnapshotBase.SNAPSHOT_MARKER;
                            sid.EventID = ele.eventid;
                            sid.DataSize = 0;
                            FileInfo fi = new FileInfo(Path.Combine(rs.FromDirectory, "ES" + sid.EventID + ".lgd"));
                            if (fi.Exists)
                                sid.DataSize = (int)(fi.Length - 80);
                            SwellCounter += 8;
                            sid.Offset = SwellCounter;
                            SwellCounter += sid.DataSize;
                            rs.SwellSnapshots.Entries.Add(sid);
                        }
                    }
                    WriteSnapshotsFile(rs.Snapshots, rs.FromDirectory);
                    WriteSnapshotsFile(rs.SwellSnapshots, rs.FromDirectory);

                    rtr = true;
                }
            }
            return rtr;
        }

        /// <summary>
        /// Writes the index in the Snapshots.lgd layout: header, then for each entry its EventID, DataSize
        /// and the data of ES[EventID].lgd after its 80-byte header.
        /// </summary>
        private static void WriteSnapshotsFile(RxFile<SnapshotIDEntry> rFile, string OutDirectory)
        {
            // BitConverter gives 4 bytes for each field, so each record's prefix takes the 8 bytes
            // that the offsets from ConsolidateESFiles assume; the offsets themselves are not
            // written.
            List<byte> data = new List<byte>(rFile.Header);
            foreach (SnapshotIDEntry sid in rFile.Entries)
            {
                data.AddRange(BitConverter.GetBytes(sid.EventID));
                data.AddRange(BitConverter.GetBytes(sid.DataSize));
                if (sid.DataSize > 0)
                    data.AddRange(FileToBytes(Path.Combine(OutDirectory, "ES" + sid.EventID + ".lgd")).Skip(80));
            }
            WriteFileBytes(Path.Combine(OutDirectory, rFile.OriginalFilename), data.ToArray());
        }

        private static bool BitTest(ParsedRxSiteTypes prst, ParsedRxSiteTypes Desired)
        {
            // True only when every bit of Desired is set in prst, so a multi-bit Desired needs all
            // of its bits.
            return ((prst & Desired) == Desired);
        }

        /// <summary>
        /// Asks reflection for a public static CreateFileFromBinary taking one string, closes it
        /// over myType and calls it. If the result has a public Entries field whose value has a
        /// public ToArray method, that array is returned instead of the file object.
        /// </summary>
        [Obsolete("This never worked right", false)]
        public static System.Object CreateFileFromBinary(string Filename, System.Type myType)
        {
            System.Type myParserType = typeof(RxSite);
            MethodInfo myMethod = myParserType.GetMethod("CreateFileFromBinary", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string)}, null);
            MethodInfo myGenericMethod = myMethod.MakeGenericMethod(new System.Type[] {myType});
            System.Object rtr_object = myGenericMethod.Invoke(null, new object[] { Filename});
            if (rtr_object != null)
            {
                Type myobjtype = rtr_object.GetType();
                FieldInfo myEntriesField = myobjtype.GetField("Entries", BindingFlags.Instance | BindingFlags.Public);
                if (myEntriesField != null)
                {
                    object myEntriesObject = myEntriesField.GetValue(rtr_object);
                    if (myEntriesObject != null)
                    {
                        
                        Type myEntriesFieldType_IListType = myEntriesObject.GetType();
                        MethodInfo myToArrayMethod =  myEntriesFieldType_IListType.GetMethod("ToArray", BindingFlags.Instance | BindingFlags.Public);
                        if (myToArrayMethod != null)
                        {
                            rtr_object = myToArrayMethod.Invoke(myEntriesObject, null);
                        }
                    }
                }
            }
            return rtr_object;
        }

        /// <summary>
        /// Parses the file as binary using the header size for T; a missing file gives an empty
        /// RxFile that still carries the bare file name.
        /// </summary>
        public static RxFile<T> CreateFileFromBinary<T>(string Filename) where T : RxEntryType
        {
            RxFile<T> rtr = new RxFile<T>();
            rtr.OriginalFilename = Path.GetFileName(Filename);
            int HeaderSize = LogHelpers.GetHeaderSize<T>();
            if (File.Exists(Filename))
            {
                byte[] file_data = FileToBytes(Filename);
                rtr.ParseByteData(file_data,HeaderSize,0);
            }
            return rtr;
        }


        /// <summary>
        /// Decodes the bytes as ASCII, so any byte above 127 becomes '?' before parsing; a missing
        /// file gives an empty RxFile.
        /// </summary>
        public static RxFile<T> CreateFileFromASCII<T>(string Filename) where T : RxEntryType
        {
            RxFile<T> rtr = new RxFile<T>();
            rtr.OriginalFilename = Path.GetFileName(Filename);
            LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
            if (File.Exists(Filename))
            {
                string file_data = Encoding.ASCII.GetString(FileToBytes(Filename));
                rtr.ParseASCIIData(file_data, lhe, 0);
            }
            return rtr;
        }

        /// <summary>
        /// StreamReader honours a byte order mark and otherwise decodes as UTF-8, unlike the ASCII
        /// decoding in CreateFileFromASCII.
        /// </summary>
        public static string FileToString(string filename)
        {
            string rtr = "";
            using (StreamReader fs = new StreamReader(filename))
            {
                rtr = fs.ReadToEnd();
                fs.Close();
                fs.Dispose();
            }
            return rtr;
        }

        /// <summary>
        /// Loads the whole file into one array; throws if the file is missing.
        /// </summary>
        public static byte[] FileToBytes(string filename)
        {
            byte[] rtr = new byte[0];
            using (FileStream fs = File.OpenRead(filename))
            {
                rtr = new byte[fs.Length];
                fs.Read(rtr, 0, (int)fs.Length);
                fs.Close();
                fs.Dispose();
            }
            return rtr;
        }

        /// <summary>
        /// Parses every file matching pattern in TheDirectory into rList. A file whose base name
        /// equals one already in the list, ignoring case, is parsed into that existing RxFile
        /// instead of being added. So "RMSV1.lgd" and "RMSV1.log" end up in one object, and
        /// MergeDirectory extends existing files.
        /// </summary>
        private void ParsePatternForRxFile<T>(string TheDirectory, List<RxFile<T>> rList, string pattern)  where T : RxEntryType
        {
            string[] RxFileNames = Directory.GetFiles(TheDirectory, pattern, SearchOption.TopDirectoryOnly);
            foreach (string Filename in RxFileNames)
            {
                RxFile<T> rf = new RxFile<T>();
                rf.OriginalFilename = Path.GetFileName(Filename);
                int MyGeneration = 0;
                bool ForceGC = false;
                bool NotFound = true;
                string fbase = Path.GetFileNameWithoutExtension(Filename);
                foreach (RxFile<T> lrf in rList)
                {
                    string listbase = Path.GetFileNameWithoutExtension(lrf.OriginalFilename);
                    if (listbase.Equals(fbase, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rf = lrf;
                        NotFound = false;
                        break;
                    }
                }
                // Names ending in "log", checked case-sensitively, are parsed as ASCII with a
                // header built from T; all other names are parsed as binary.
                if (Filename.EndsWith("log"))
                {
                    string file_data = FileToString(Filename);
                    LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
                    rf.ParseASCIIData(file_data, lhe, 0);
                    MyGeneration = GC.GetGeneration(file_data);
                    ForceGC = (file_data.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
                    file_data = null;
                    UsefullFileCount++;
                }
                else
                {
                    byte[] file_data = FileToBytes(Filename);
                    int HeaderSize = LogHelpers.GetHeaderSize<T>();
                    rf.ParseByteData(file_data, HeaderSize, 0);
                    // The binary header is parsed separately and kept as bytes so ToBinary can
                    // write it back ahead of the entries.
                    LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
                    lhe.ParseByteData(file_data, 0);
                    rf.Header = lhe.ToBytes();
                    MyGeneration = GC.GetGeneration(file_data);
                    ForceGC = (file_data.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
                    file_data = null;
                    UsefullFileCount++;
                }
                // When the buffer reached MIN_SIZE_FOR_COLLECTION, finalizers are drained and
                // generations up to the buffer's own are collected before the next file is read;
                // large arrays sit on the large object heap, which reports generation 2.
                if (ForceGC)
                {
                    GC.WaitForPendingFinalizers();
                    GC.Collect(MyGeneration);
                }
                // Only new base names are added; reused objects are already in the list.
                if (NotFound)
                    rList.Add(rf);
            }
        }

        /// <summary>
        /// Same parsing as the list version, but for a single-file kind: only the first matching
        /// name is used, and an existing rFile is parsed into rather than replaced. With no match,
        /// nothing happens and rFile keeps its value, possibly null.
        /// </summary>
        private void ParsePatternForRxFile<T>(string TheDirectory, ref RxFile<T> rFile, string pattern) where T : RxEntryType
        {

            string[] RxFileNames = Directory.GetFiles(TheDirectory, pattern, SearchOption.TopDirectoryOnly);
            if (RxFileNames.Length > 0)
            {
                string CurrentFilename = RxFileNames[0];
                if (rFile == null)
                    rFile = new RxFile<T>();
                rFile.OriginalFilename = Path.GetFileName(CurrentFilename);
                int MyGeneration = 0;
                bool ForceGC = false;
                if (CurrentFilename.EndsWith("log"))
                {
                    string file_data = FileToString(CurrentFilename);
                    LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
                    rFile.ParseASCIIData(file_data, lhe, 0);
                    MyGeneration = GC.GetGeneration(file_data);
                    ForceGC = (file_data.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
                    file_data = null;
                    UsefullFileCount++;
                }
                else
                {
                    byte[] file_data = FileToBytes(CurrentFilename);
                    int HeaderSize = LogHelpers.GetHeaderSize<T>();
                    rFile.ParseByteData(file_data, HeaderSize, 0);
                    LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
                    lhe.ParseByteData(file_data, 0);
                    rFile.Header = lhe.ToBytes();
                    MyGeneration = GC.GetGeneration(file_data);
                    ForceGC = (file_data.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
                    file_data = null;
                    UsefullFileCount++;
                }
                if (ForceGC)
                {
                    GC.WaitForPendingFinalizers();
                    GC.Collect(MyGeneration);
                }
            }
        }

        /// <summary>
        /// Always leaves rFile non-null, even when neither Event.lgd nor Event.log exists, so an
        /// event log parse yields an empty EventLogFile rather than null.
        /// </summary>
        private void ParseEventLog(string TheDirectory, ref EventLogFile rFile)
        {
            if (rFile == null)
                rFile = new EventLogFile();

            string[] RxLogFileNames = Directory.GetFiles(TheDirectory, "Event.lgd", SearchOption.TopDirectoryOnly);
            string[] RxASCIILogFileNames = Directory.GetFiles(TheDirectory, "Event.log", SearchOption.TopDirectoryOnly);
            // Binary Event.lgd wins when both exist; the ASCII file is read only without a binary
            // one, and that path forces no collection.
            if (RxLogFileNames.Length > 0)
            {
                //First try binary...
                Array.Sort(RxLogFileNames);
                rFile.OriginalFilename = Path.GetFileName(RxLogFileNames[0]);
                byte[] file_data = FileToBytes(RxLogFileNames[0]);
                int HeaderSize = LogHelpers.GetHeaderSize<EventLogEntry>();
                rFile.ParseByteData(file_data, HeaderSize, 0);
                int MyGeneration = GC.GetGeneration(file_data);
                bool ForceGC = (file_data.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
                file_data = null;
                if (ForceGC)
                {
                    GC.WaitForPendingFinalizers();
                    GC.Collect(MyGeneration);
                }

                UsefullFileCount++;

            }
            else if (RxASCIILogFileNames.Length > 0)
            {
                // Then ASCII
                rFile.OriginalFilename = Path.GetFileName(RxASCIILogFileNames[0]);
                string file_data = FileToString(RxASCIILogFileNames[0]);
                LogHeaderEntry lhe = new LogHeaderEntry(typeof(EventLogEntry));
                rFile.ParseASCIIData(file_data, lhe, 0);
                UsefullFileCount++;

            }
        }



        /// <summary>
        /// Writes the event log, periodic and HFE files as binary into OutDirectory, creating it if
        /// needed; EventLog must be non-null. Snapshot, symmetrical component, fundamental vector,
        /// field note, alarm and system log fields are not written here.
        /// </summary>
        public void ToBinary(string OutDirectory)
        {
            if (!Directory.Exists(OutDirectory))
                Directory.CreateDirectory(OutDirectory);
            WriteFileBytes(Path.Combine(OutDirectory, "Event.lgd"), EventLog.ToBytes());
            WriteRxFileBytes(RMSV, OutDirectory, "");
            WriteRxFileBytes(RMSC, OutDirectory, "");
            WriteRxFileBytes(Frequency, OutDirectory, "");
            WriteRxFileBytes(Harmonics, OutDirectory, "");
            WriteRxFileBytes(PhaseAngle, OutDirectory, "");
            WriteRxFileBytes(THD, OutDirectory, "");
            WriteRxFileBytes(Power, OutDirectory, "");
            if (HFEC != null) WriteFileBytes(Path.Combine(OutDirectory, "HFEC.dat"), HFEC.ToBytes());
            if (HFEH != null) WriteFileBytes(Path.Combine(OutDirectory, "HFEH.dat"), HFEH.ToBytes());
            if (HFEL != null) WriteFileBytes(Path.Combine(OutDirectory, "HFEL.dat"), HFEL.ToBytes());
            WriteRxFileBytes(PerTH, OutDirectory, "");
            WriteRxFileBytes(PerDC, OutDirectory, "");
            WriteRxFileBytes(PerHT, OutDirectory, "");
            WriteRxFileBytes(PerAP, OutDirectory, "");
            WriteRxFileBytes(PerDU, OutDirectory, "");
            WriteRxFileBytes(PerDA, OutDirectory, "");
            WriteRxFileBytes(PerDX, OutDirectory, "");
        }

        /// <summary>
        /// Each file is written under its original base name plus ".lgd", so "RMSV001.log" read as
        /// ASCII comes out as binary "RMSV001.lgd"; every call shown passes an empty fnPattern.
        /// </summary>
        private static void WriteRxFileBytes<T>(List<RxFile<T>> rFiles, string OutDirectory, string fnPattern) where T : RxEntryType
        {
            for (int i = 0; i < rFiles.Count; i++)
            {
                string MyFilename = Path.GetFileNameWithoutExtension(rFiles[i].OriginalFilename) + ".lgd";
                if (!String.IsNullOrEmpty(fnPattern))
                    string.Format(fnPattern, i + 1);
                WriteFileBytes(Path.Combine(OutDirectory, MyFilename), rFiles[i].ToBytes());
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file, and FileShare.Read lets readers open it
        /// while it is being written.
        /// </summary>
        private static void WriteFileBytes(string fn, byte[] data)
        {
            using (FileStream fout = new FileStream(fn, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                fout.Write(data, 0, data.Length);
                fout.Flush();
                fout.Close();
                fout.Dispose();
            }
        }


    }



}
