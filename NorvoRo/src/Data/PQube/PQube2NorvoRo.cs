/*
 * Converts a PQube recording folder into NorvoRo-format output files, running the whole build on a
 * BackgroundWorker. The worker scans the input for daily log files and event text files. It turns
 * each event's spreadsheet captures into numbered ES .dat files plus event-log lines, and merges
 * all daily logs into one table sorted by LogDate. It then writes Event.log bracketed by fixed
 * start and stop entries, and finally groups the sorted rows into LogIntervalSecs bins to write
 * min, max and average trend files. The scan lists, the _ScanDone flag and the merged _RxTable are
 * state shared between these steps. Status messages reach ReportStatus subscribers through the
 * worker's ProgressChanged handler, and cancellation is checked between each stage and inside the
 * long loops.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

namespace NorvoRo.Data.PQube
{
    /// <summary>
    /// Holds the settings, scan results and merged table for one input/output directory pair; a
    /// build is started with DoFullCreate and can be stopped with CancelAsync.
    /// </summary>
    public class PQube2NorvoRo
    {
        #region Callback on status update
        ///////////////////////////////////////////////////

        public event EventHandler<StatusEventArgs> ReportStatus;

        ///////////////////////////////////////////////////
        #endregion

        #region Public Variable Delcarations
        ////////////////////////////////////////////
        private string _inputPQubeDirectory = "";

        /// <summary>
        /// Read by every writer (ES files, Event.log, trend files, the pqtemp.csv cleanup) at the
        /// moment it writes, so a change made during a build affects only the files written after
        /// it.
        /// </summary>
        public string OutputNorvoRoDirectory
        {
            get { return _outputNorvoRoDirectory; }
            set { _outputNorvoRoDirectory = value; }
        }
        private string _outputNorvoRoDirectory = "";

        /// <summary>
        /// Written into every ES file and every output header, so all files from one build carry
        /// the same site value.
        /// </summary>
        public string SiteID
        {
            get { return _SiteID; }
            set { _SiteID = value; }
        }
        private string _SiteID = "Fake";

        /// <summary>
        /// Has no setter, so every header and ES file produced by this class carries this serial
        /// value.
        /// </summary>
        private string _PQSerialNumber = "PQube";

        /// <summary>
        /// When the merged table has rows, DoCreateEventLog overwrites this with the first LogDate
        /// minus one log interval; it stamps the three opening lines of Event.log.
        /// </summary>
        public DateTime MinDate
        {
            get { return _minDate; }
            set { _minDate = value; }
        }
        private DateTime _minDate = DateTime.MinValue;

        /// <summary>
        /// When the merged table has rows, DoCreateEventLog overwrites this with the last LogDate
        /// plus one log interval; it stamps the Stop and System ShutDown lines of Event.log.
        /// </summary>
        public DateTime MaxDate
        {
            get { return _maxDate; }
            set { _maxDate = value; }
        }
        private DateTime _maxDate = DateTime.MaxValue;

        /// <summary>
        /// Width in seconds of one trend bin, and the margin placed around the Event.log start and
        /// end times; the default of 300 gives five-minute bins. It must be positive because bin
        /// numbers are computed by dividing elapsed seconds by it.
        /// </summary>
        public int LogIntervalSecs
        {
            get { return _LogIntervalSecs; }
            set { _LogIntervalSecs = value; }
        }
        private int _LogIntervalSecs = 300;

        /// <summary>
        /// Filled by Scan with the PQube day files; each entry is parsed and merged into the table
        /// in DoDailyLogTableCreation.
        /// </summary>
        private List<FileInfo> DailyLogs = new List<FileInfo>();

        /// <summary>
        /// Filled and sorted by Scan; the sorted order is the order in which events are processed,
        /// and so decides which ES number each event receives.
        /// </summary>
        private List<FileInfo> Events = new List<FileInfo>();

        /// <summary>
        /// Set only after both lists have been refilled; DoWork rescans only while this is false,
        /// so calling Scan before DoFullCreate lets the build reuse the lists.
        /// </summary>
        private bool _ScanDone = false;

        /// <summary>
        /// Lets callers check the worker before calling DoFullCreate, since starting a worker that
        /// is already running throws.
        /// </summary>
        public bool IsWorkerBusy { get { return bwFullBuild.IsBusy; } }

        ////////////////////////////////////////////
        #endregion

        #region Private Variable Declaration
        /////////////////////////////////////////
        private BackgroundWorker bwFullBuild = new BackgroundWorker();
        /// <summary>
        /// The merged, LogDate-sorted daily-log rows. DoDailyLogTableCreation replaces it,
        /// DoCreateEventLog reads its first and last dates, and OutputTrendingFiles writes a
        /// LoggingBin value into every row.
        /// </summary>
        private DataTable _RxTable = null;
        /////////////////////////////////////////
        #endregion

        #region Constructor
        /////////////////////////////////////////
        /// <summary>
        /// Creates the converter for the given input and output directories.
        /// </summary>
        /// <param name="InputPQubeDirectory"></param>
        /// <param name="OuputNorvoRoDirectory"></param>
        /// <param name="ReportStatusHandler"></param>
        public PQube2NorvoRo(string InputPQubeDirectory, string OuputNorvoRoDirectory, EventHandler<StatusEventArgs> ReportStatusHandler)
        {
            this._inputPQubeDirectory = InputPQubeDirectory;
            this._outputNorvoRoDirectory = OuputNorvoRoDirectory;
            // The worker's handlers and options must be set before DoFullCreate calls
            // RunWorkerAsync.
            PrepbwFullBuild();
            // The handler is added to the event; with no subscriber, _ReportStatus simply sends
            // nothing.
            this.ReportStatus += ReportStatusHandler;
        }
        

        /// <summary>
        /// Progress reporting must be enabled because every stage calls ReportProgress, which
        /// throws InvalidOperationException when WorkerReportsProgress is false; cancellation
        /// support is needed for CancelAsync in the same way.
        /// </summary>
        private void PrepbwFullBuild()
        {
            bwFullBuild.WorkerReportsProgress = true;
            bwFullBuild.WorkerSupportsCancellation = true;
            bwFullBuild.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bwFullBuild.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwFullBuild_RunWorkerCompleted);
            bwFullBuild.DoWork += new DoWorkEventHandler(bwFullBuild_DoWork);
        }
       
        #endregion

        #region Public Methods
        /////////////////////////////////////////
        public void DoFullCreate()
        {
            // Returns at once, and the build runs in bwFullBuild_DoWork; RunWorkerAsync throws
            // InvalidOperationException if the worker is already busy.
            bwFullBuild.RunWorkerAsync();
        }

        /// <summary>
        /// Refreshes the day and event lists on the calling thread and sends the found counts
        /// through the worker's progress channel.
        /// </summary>
        public void Scan()
        {
            _ReportStatus("Scanning...");
            Scan(true);
        }

        public void CancelAsync()
        {
            // Only raises a request; DoWork sees CancellationPending at its next checkpoint and
            // returns, and completion then reports Cancelled.
            if (bwFullBuild.IsBusy)
            {
                _ReportStatus("Cancelling...");
                bwFullBuild.CancelAsync();
            }
        }
        /////////////////////////////////////////
        #endregion

        private void Scan(bool ShowMessage)
        {
            // Cleared first, so if the directory listing throws, the flag stays false and the next
            // build rescans.
            _ScanDone = false;
            DailyLogs.Clear();
            Events.Clear();
            // Both lists are replaced by the ones PQubeFunctions returns; the Clear calls above
            // only empty the previous list objects.
            DailyLogs = PQubeFunctions.GetAllPQubeDayFiles(_inputPQubeDirectory);
            Events = PQubeFunctions.GetAllPQubeEventTxt(_inputPQubeDirectory);
            // The sort fixes the processing order of events, and so the sequence of ES numbers and
            // event-log lines.
            Events.Sort(PQubeFunctions.CompareFileInfo);
            _ScanDone = true;
            if (ShowMessage)
            {
                // For 12 day files and 3 event files the message reads "Found:" followed by "12
                // Days" and "3 Events" on separate lines.
                string mess = string.Format("Found:\r\n  {0} Days\r\n  {1} Events", DailyLogs.Count, Events.Count);
                bwFullBuild.ReportProgress(0, mess);
            }
        }

        /// <summary>
        /// Raises ReportStatus only when there is a subscriber, so with no handler attached the
        /// message is dropped.
        /// </summary>
        private void _ReportStatus(string Message)
        {
            if (ReportStatus != null)
            {
                ReportStatus(this, new StatusEventArgs(Message));
            }
        }

        /// <summary>
        /// Same as the overload above, but also passes a StatusType so the receiver can tell
        /// completion, error and cancel messages apart.
        /// </summary>
        private void _ReportStatus(string Message, StatusType StatusType)
        {
            if (ReportStatus != null)
            {
                ReportStatus(this, new StatusEventArgs(Message, StatusType));
            }
        }

        /// <summary>
        /// A percentage of 110 or more carries a StatusType encoded as 110 minus the percentage, so
        /// 110 gives value 0 and 111 gives -1. Anything lower, including the -2 sent after the
        /// table build, is treated as a plain message. BackgroundWorker raises this handler through
        /// the synchronization context that was current when RunWorkerAsync was called.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage >= 110)
            {
                _ReportStatus(e.UserState.ToString(), (StatusType)(110 - e.ProgressPercentage)); 
            }
            else
            {
                _ReportStatus(e.UserState.ToString());
            }
        }

        /// <summary>
        /// Runs the stages in order: check directories, scan if needed, process events, merge daily
        /// logs, write Event.log, write trend files, delete the temp file. Each stage depends on
        /// the state left by the stage before it.
        /// </summary>
        private void bwFullBuild_DoWork(object sender, DoWorkEventArgs e)
        {
            // Returning here rather than throwing ends the run normally, so completion still
            // reports Completed after this message.
            if (!Directory.Exists(_inputPQubeDirectory))
            {
                bwFullBuild.ReportProgress(110, "Input directory does not exist");
                return;
            }
            if (!Directory.Exists(_outputNorvoRoDirectory))
            {
                // The output directory is created on demand, so a missing one is not an error.
                Directory.CreateDirectory(_outputNorvoRoDirectory);
            }
            if (bwFullBuild.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Reuses the lists from an earlier public Scan call when one has completed.
            if (!_ScanDone)
            {
                bwFullBuild.ReportProgress(0, "Scanning...");
                Scan(true);
            }
            // Passed by ref to header parsing and ES creation so both advance one shared counter.
            // Each ES file and event-log line then gets the next number after 2, and 0 to 2 stay
            // free for the fixed opening lines of Event.log.
            int EventID = 3; // Skip stuff at beginning
            // Collects Event.log lines in event-processing order: first the header's own lines,
            // then the lines for its ES files.
            List<string> OtherEvents = new List<string>();
            for (int i = 0; i < Events.Count; i++)
            {
                if (bwFullBuild.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                FileInfo fiEventTxt = Events[i];
                bwFullBuild.ReportProgress((i / Events.Count), "Scanning event: " + (i + 1).ToString() + " of " + Events.Count.ToString() + "");
                PQEventHeader myPQEH = new PQEventHeader();
                // ParseEventTxt fills the header fields used below and may advance EventID for the
                // lines it produces.
                myPQEH.ParseEventTxt(fiEventTxt, ref EventID);
                OtherEvents.AddRange(myPQEH.EventStrings);
                // Only events whose header reports data files get ES files and the log lines that
                // go with them.
                if (myPQEH.hasDataFiles)
                {
                    List<string> OtherEvents2 = CreateESFromEventTxt(fiEventTxt, myPQEH, ref EventID);
                    OtherEvents.AddRange(OtherEvents2);
                }
            }
            // Guarantees a non-null table even if the merge below returns early on cancel, because
            // DoCreateEventLog reads _RxTable.Rows immediately afterwards.
            if (_RxTable == null) _RxTable = PQubeFunctions.CreateRxTable();
            // Its return value is not checked; a cancel inside it is caught by the
            // CancellationPending check that follows.
            DoDailyLogTableCreation();
            if (bwFullBuild.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            DoCreateEventLog(OtherEvents);
            if (bwFullBuild.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Fresh tables are created for each run; each row names one trend file and holds that
            // file's running accumulators and its StreamWriter.
            DataTable MMATable = PQubeFunctions.CreateMMATable(true);
            DataTable PeriphTable = PQubeFunctions.CreatePeriphTable(true);
            DataTable PowerTable = PQubeFunctions.CreatePowerTable(true);
            if (bwFullBuild.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            bwFullBuild.ReportProgress(0, "Creating Trending files...");
            // OutputTrendingFiles returns -1 only when the merged table has no rows; the throw
            // makes completion report an Error status with the exception's type name.
            int RetVal3 =OutputTrendingFiles(MMATable, PeriphTable, PowerTable);
            if (RetVal3 == -1) throw new Exception("Error writing trend files");
            if (bwFullBuild.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // A pqtemp.csv left in the output directory is removed once every stage has finished.
            string tmpFile = Path.Combine(_outputNorvoRoDirectory, "pqtemp.csv");
            if (File.Exists(tmpFile)) File.Delete(tmpFile);
        }

        /// <summary>
        /// e.Error is inspected only when the run was not cancelled, so a cancel always reports
        /// Cancelled.
        /// </summary>
        private void bwFullBuild_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // First, handle the case where the work completed normally.
            if (!e.Cancelled && e.Error == null)
            {
                _ReportStatus("Completed", StatusType.FinishedFullBuild);
            }
            else if (!e.Cancelled && e.Error != null)
            { 
                // Next, handle the case where an exception was thrown.
                _ReportStatus("Error[" + e.Error.GetType().Name + "]", StatusType.Error);
            }
            else if (e.Cancelled) 
            {
                // Then handle the case where the user cancelled
                // the operation.
                _ReportStatus("Cancelled", StatusType.Cancelled);
            }
            else
            {
                _ReportStatus("Error: Should never be here", StatusType.Error);
            }
        }

        /// <summary>
        /// Parses the daily logs into one table sorted by log date
        /// and keeps it as the Rx table
        /// </summary>
        /// <returns></returns>
        private int DoDailyLogTableCreation()
        {
            // Returns 1 once the sorted table is stored and 0 when a cancel stops it earlier, in
            // which case _RxTable keeps its previous value.
            int RetVal = 0;
            if (bwFullBuild.CancellationPending)
            {
                RetVal = 0;
                return RetVal;
            }
            bwFullBuild.ReportProgress(0, "Building Table");

            int NumErrors = 0;
            // Starts empty with the Rx schema; every parsed day file is appended to it.
            DataTable MasterTable = PQubeFunctions.CreateRxTable();
            // Process each of the daily logs
            for (int i = 0; i < DailyLogs.Count; i++)
            {
                FileInfo fiDailyLog = DailyLogs[i];
                bwFullBuild.ReportProgress((i / DailyLogs.Count), "Prepping DailyLog: " + (i + 1).ToString() + " of " + DailyLogs.Count.ToString() + "");
                // The second argument is the quoted "Start Date and Time" column header text
                // handed to the parser for these day files.
                DataSet dsTemp = PQubeFunctions.ParsePQubeFile(fiDailyLog.FullName,
                    "\"" + "Start Date and Time" + "\"");
                if (bwFullBuild.CancellationPending)
                {
                    RetVal = 0;
                    return RetVal;
                }
                // A usable parse needs at least two tables, with the rows in the one named Data;
                // any other result is only counted in NumErrors, which is not passed on.
                if (dsTemp != null && dsTemp.Tables.Count >= 2)
                {
                    bwFullBuild.ReportProgress((i / DailyLogs.Count), "Building Table: " + (i + 1).ToString() + " of " + DailyLogs.Count.ToString() + "");
                    PQubeFunctions.InsertPQubeTableIntoRxTable(dsTemp.Tables["Data"], MasterTable);
                    // The parsed dataset is cleared and disposed once its rows have been copied
                    // into MasterTable, so only one day's parse is held at a time.
                    dsTemp.Clear();
                    dsTemp.Dispose();
                }
                else
                {
                    NumErrors++;
                }
                if (bwFullBuild.CancellationPending)
                {
                    RetVal = 0;
                    return RetVal;
                }
            }

            bwFullBuild.ReportProgress(100, "Sorting Table...");

            if (bwFullBuild.CancellationPending)
            {
                RetVal = 0;
                return RetVal;
            }
            // DataView.ToTable produces a new table in ascending LogDate order. Both the Event.log
            // date margins and the trend binning rely on rows being in time order.
            DataView dv = new DataView(MasterTable);
            dv.Sort = "[LogDate] asc";
            MasterTable = dv.ToTable();

            // The table is stored only after a complete merge and sort, so a cancelled merge never
            // leaves a partial table behind.
            _RxTable = MasterTable;
            bwFullBuild.ReportProgress(-2, "Rx log table created");
            RetVal = 1;
            return RetVal;
        }

        /// <summary>
        /// This creates the event.log file from the table of Rx Logs
        /// </summary>
        private int DoCreateEventLog(List<string> OtherEvents)
        {
            // Returns 0 on every path; success or failure is reported only through progress
            // messages.
            int RetVal = 0;

            bwFullBuild.ReportProgress(0, "Creating Event.log");


            // Because the table is sorted, the first and last rows hold the earliest and latest
            // LogDate.
            if (_RxTable.Rows.Count > 0)
            {
                DateTime MinRxTime = (DateTime)_RxTable.Rows[0]["LogDate"];
                DateTime MaxRxTime = (DateTime)_RxTable.Rows[_RxTable.Rows.Count - 1]["LogDate"];
                // Keeps AddSeconds from going below DateTime.MinValue, which would throw
                // ArgumentOutOfRangeException. For example, a first row at 10:00:00 with a
                // 300-second interval gives a MinDate of 09:55:00.
                if (MinRxTime >= DateTime.MinValue.AddSeconds(_LogIntervalSecs))
                {
                    _minDate = MinRxTime.AddSeconds(-1 * _LogIntervalSecs);
                }
                // The same guard at the top of the range; a last row at 14:00:00 with a 300-second
                // interval gives a MaxDate of 14:05:00.
                if (MaxRxTime <= DateTime.MaxValue.AddSeconds(-1 * _LogIntervalSecs))
                {
                    _maxDate = MaxRxTime.AddSeconds(_LogIntervalSecs);
                }
            }
            if (bwFullBuild.CancellationPending)
            {
                RetVal = 0;
                return RetVal;
            }
            // Returns false when writing failed, after OutputEventLogFile has already shown the
            // error message box.
            bool OK = OutputEventLogFile(OtherEvents.ToArray());
            if (!OK) bwFullBuild.ReportProgress( 0, "Event.log failed to create");
            bwFullBuild.ReportProgress( 100, "Event.log created");
            return RetVal;
        }

        /// <summary>
        /// Gets the selected header information as a string
        /// </summary>
        /// <param name="dtHeaders"></param>
        /// <param name="Name"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        internal static string GetHeaderValue(DataTable dtHeaders, string Name, string defaultValue)
        {
            // Looks up the first row whose Name column equals Name, with the name placed inside
            // single quotes in the filter expression. Concatenating with "" turns a DBNull Value
            // into an empty string, and the default is used only when no row matches.
            string HeaderValue = defaultValue;
            DataRow[] drs = dtHeaders.Select("Name='" + Name + "'");
            if (drs.Length > 0)
            {
                HeaderValue = drs[0]["Value"] + "";
            }
            return HeaderValue;
        }

        /// <summary>
        /// Gets the selected header information as an int.  Use default value
        /// if it doesn't exist or can't be parsed to an int
        /// </summary>
        /// <param name="dtHeaders"></param>
        /// <param name="Name"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private static int GetHeaderIntValue(DataTable dtHeaders, string Name, int defaultValue)
        {
            // Returns the default both when the header row is missing and when its text is not an
            // integer: "128" gives 128, while "abc" or an empty value gives defaultValue.
            int HeaderValue = defaultValue;
            // The default is turned into text and parsed back, so a missing header ends with the
            // same result as a bad one.
            string sHeader = GetHeaderValue(dtHeaders, Name, defaultValue + "");
            bool OK = int.TryParse(sHeader, out HeaderValue);
            if (!OK) HeaderValue = defaultValue;
            return HeaderValue;
        }

        /// <summary>
        /// Splits one PQube capture file into consecutive ES tables, each covering snapCycles
        /// cycles. Groups of RescaleFactor source samples are averaged into each output row. It
        /// also returns the first Milliseconds value through FirstTimeStampMS, and returns an empty
        /// array when the file does not parse or has no Milliseconds column.
        /// </summary>
        private static DataTable[] Create_RxESDataTable(string PQubeFilename, bool isWaveformCaptureNotSnapshot, out double FirstTimeStampMS)
        {
            List<DataTable> RetVal = new List<DataTable>();

            // Position j in this array feeds output column j for the first 15 columns; a name that
            // appears twice sends the same source channel to both positions.
            string[] NewColNames = new string[] { "L1-L2 (V)",
                "L3-L1 (V)", "L1-N (V)", "L1-N (V)",
                "L2-L3 (V)", "L2-N (V)", "L2-N (V)",
                "L3-N (V)", "L3-N (V)", "N-E (V)", "L1 Amp (A)",
                "L2 Amp (A)", "L3 Amp (A)", "N Amp (A)", 
                "E Amp (A)"
            };
            // Snapshot settings apply unless the caller asks for waveform-capture handling, which
            // switches to 64 samples per cycle over 16 cycles.
            int NumSamplesPerFile = 256; // 256 = 2 cycles
            int NumSamplesPerCycle = 128; // 1 cycle
            int RescaleFactor = 1;
            int snapCycles = 3;
            if (isWaveformCaptureNotSnapshot)
            {
                NumSamplesPerFile = 64;
                NumSamplesPerCycle = 64;
                snapCycles = 16;
            }
            FirstTimeStampMS = 0;
            DataSet dsTempPQubeCapNormal = PQubeFunctions.ParsePQubeFile(PQubeFilename,
                "\"" + "Milliseconds" + "\",");
            if (dsTempPQubeCapNormal != null && dsTempPQubeCapNormal.Tables.Count >= 2 &&
                dsTempPQubeCapNormal.Tables["Data"].Columns.Contains("Milliseconds"))
            {
                DataTable dtHeader = dsTempPQubeCapNormal.Tables["Headers"];
                DataTable dtData = dsTempPQubeCapNormal.Tables["Data"];
                if (dtData.Rows.Count > 0)
                {
                    FirstTimeStampMS = double.Parse(dtData.Rows[0]["Milliseconds"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                // Read from the file's header table; without a Samples_Per_Cycle entry the file is
                // assumed to hold 256 samples per cycle.
                int TrigIndex = GetHeaderIntValue(dtHeader, "Trigger_Sample_Number", 0);
                int SampPerCyc = GetHeaderIntValue(dtHeader, "Samples_Per_Cycle", 256);
                
                // Counts whole cycles only, so 4,100 rows at 256 samples per cycle gives 16.
                int NumFileCycles = dtData.Rows.Count / SampPerCyc;
                // ----------------------------
                if (SampPerCyc > NumSamplesPerFile)
                {
                    // The number of source samples averaged into one output row. For a
                    // 256-per-cycle file in waveform mode (target 64) this is 4, and integer
                    // division makes a 200-per-cycle file use 3.
                    RescaleFactor = SampPerCyc / NumSamplesPerFile;
                }
                // Rows per output table: 64 × 16 = 1,024 in waveform mode and 256 × 3 = 768 for
                // snapshots.
                int ReadsPerRow = (NumSamplesPerFile * snapCycles);
                int WritesPerRow = NumFileCycles / snapCycles;
                // Source rows consumed per table. In waveform mode at 256 per cycle this is 16 ×
                // 256 = 4,096, which equals 1,024 output rows × RescaleFactor 4.
                int countIncrement = snapCycles * SampPerCyc;
                // ----------------------------
                
                for (int i = 0; i + countIncrement <= dtData.Rows.Count; )
                {
                    DataTable DataTableCapNormal = PQubeFunctions.CreateRxSnapshotDataTable(ReadsPerRow);
                    double[] ValueSums = new double[DataTableCapNormal.Columns.Count];
                    double Factor = 0;
                    for (int j = 0; j < ValueSums.Length; j++) ValueSums[j] = 0;
                    // ----------------------------
                    for (int write = 0; write < DataTableCapNormal.Rows.Count; )
                    {
                        DataRow ndr = dtData.Rows[i];
                        for (int j = 0; j < 15; j++)
                        {
                            string colName = NewColNames[j];
                            bool hasCol = dtData.Columns.Contains(colName);
                            // A source column that is missing contributes NaN, so every averaged
                            // value in that output column becomes NaN.
                            double drVal = hasCol ? double.Parse(ndr[colName].ToString(), System.Globalization.CultureInfo.InvariantCulture) : Double.NaN;
                            ValueSums[j] += drVal;
                        }
                        Factor++;
                        // Once RescaleFactor samples have been summed, their mean is written and
                        // the sums restart. With a factor of 4, samples 2.0, 4.0, 6.0 and 8.0
                        // write 5.0.
                        if (Factor >= RescaleFactor)
                        {
                            for (int j = 0; j < 15; j++)
                            {
                                DataTableCapNormal.Rows[write][j] = ValueSums[j] / Factor;
                            }
                            for (int j = 0; j < ValueSums.Length; j++)
                            {
                                ValueSums[j] = 0;
                            }
                            Factor = 0;
                            write++;
                        }
                        // ----------------------------
                        i++;
                    }
                    // ----------------------------
                    // Make the wf capture file look like a 1024 normal file
                    if (NumSamplesPerCycle == 128 && NumSamplesPerFile == 256)
                    {
                        int wOne = 0;
                        // In a 768-row table, rows 0 and 1 become row 0, rows 2 and 3 become row
                        // 1, and so on up to row 383. The write index always trails the read
                        // index, so no unread row is overwritten.
                        for (int w = 0; w < DataTableCapNormal.Rows.Count - 1; w += 2)
                        {
                            for (int col = 10; col < 15; col++)
                            {
                                double val1 = (double)DataTableCapNormal.Rows[w][col];
                                double val2 = (double)DataTableCapNormal.Rows[w + 1][col];
                                double avg = (val1 + val2) / 2;
                                DataTableCapNormal.Rows[wOne][col] = avg;
                            }
                            wOne++;
                        }
                        // The upper half, rows 384 to 767 in a 768-row table, is set to 0.0 for
                        // these current columns.
                        while (wOne < DataTableCapNormal.Rows.Count)
                        {
                            for (int col = 10; col < 15; col++)
                            {
                                DataTableCapNormal.Rows[wOne][col] = 0.0;
                            }
                            wOne++;
                        }
                    }
                    RetVal.Add(DataTableCapNormal);
                }
            }
            return RetVal.ToArray();
        }

        /// <summary>
        /// Copies one capture file into a single 640-row ES table (64 × 10). With the fixed 128
        /// samples per cycle against 64, RescaleFactor is 2 and StretchFactor stays 1, so every
        /// second source row is copied.
        /// </summary>
        private static DataTable CreateAnESDataTable(string PQubeFilename, out double FirstTimeStampMS)
        {
            string[] NewColNames = new string[] { "L1-L2 (V)", "L3-L1 (V)", "L1-N (V)", "L1-N (V)", "L2-L3 (V)", "L2-N (V)", "L2-N (V)",
                "L3-N (V)", "L3-N (V)", "N-E (V)", "L1 Amp (A)", "L2 Amp (A)", "L3 Amp (A)", "N Amp (A)", "E Amp (A)" };
            int SampPerCyc = 128;
            int NumCycles = 64;
            int NumSampCount = 10;
            int numSampTotal = NumCycles * NumSampCount;
            FirstTimeStampMS = 0;
            // An empty table with no columns is returned when the file cannot be parsed or has no
            // Milliseconds column.
            DataTable RetVal = new DataTable();
            DataSet dsTemp = PQubeFunctions.ParsePQubeFile(PQubeFilename, "\"" + "Milliseconds" + "\",");
            if (dsTemp != null && dsTemp.Tables.Count >= 2 && dsTemp.Tables["Data"].Columns.Contains("Milliseconds"))
            {
                RetVal = PQubeFunctions.CreateRxSnapshotDataTable(numSampTotal);
                DataTable dtData = dsTemp.Tables["Data"];
                if (dtData.Rows.Count > 0)
                {
                    FirstTimeStampMS = double.Parse(dtData.Rows[0]["Milliseconds"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                int RescaleFactor = 1;
                int StretchFactor = 1;
                if (SampPerCyc > NumCycles)
                {
                    RescaleFactor = SampPerCyc / NumCycles;
                }
                else if (NumCycles > SampPerCyc)
                {
                    StretchFactor = NumCycles / SampPerCyc;
                }
                int destPos = 0;
                // Stops at 640 output rows or at the end of the source, so a 1,280-row file fills
                // the table exactly. With a shorter file the remaining rows keep whatever
                // CreateRxSnapshotDataTable put in them.
                for (int pqubePos = 0; destPos < numSampTotal && pqubePos < dtData.Rows.Count; pqubePos += RescaleFactor)
                {
                    DataRow pqubeRow = dtData.Rows[pqubePos];
                    for (int i = 0; i < 15; i ++)
                    {
                        string colName = NewColNames[i];
                        double pqubeValue = dtData.Columns.Contains(colName) ? double.Parse(pqubeRow[colName].ToString(), System.Globalization.CultureInfo.InvariantCulture) : Double.NaN;
                        // Writes the same value StretchFactor times into one destination row;
                        // destPos advances by StretchFactor after each source row.
                        for (int sf = 0; sf < StretchFactor; sf++)
                        {
                            RetVal.Rows[destPos][i] = pqubeValue;
                        }
                    }
                    destPos += StretchFactor;
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Creates the event spreadsheet files for an event txt and
        /// returns the matching event log lines
        /// </summary>
        /// <param name="fiEventTxt"></param>
        /// <param name="pqeh"></param>
        /// <param name="EventID"></param>
        private List<string> CreateESFromEventTxt(FileInfo fiEventTxt, PQEventHeader pqeh, ref int EventID)
        {
            // Looks in the Spreadsheets folder beside the event's own folder and writes one ES
            // file per table produced. Each file is named ES plus the current EventID, with
            // EventID incremented after each file, and a log line of timestamp, EventID and label
            // is returned for each. Interruption events, and types not listed here, produce no
            // files or lines.
            bool wroteAFile = false;
            List<string> RetVals = new List<string>();
            PQubeEventType pqeventType = pqeh.EventType;
            string ESOutFile = "";
            // The Spreadsheets folder is the sibling of the folder holding the event text file, so
            // the event text must sit one level below a folder that contains it.
            string EventSpreadsheetDir = Path.Combine(fiEventTxt.Directory.Parent.FullName, "Spreadsheets");
            string[] NewColNames = new string[] { "L1-L2 (V)", "L3-L1 (V)", "L1-N (V)", "L1-N (V)", "L2-L3 (V)", "L2-N (V)", "L2-N (V)",
                "L3-N (V)", "L3-N (V)", "N-E (V)", "L1 Amp (A)", "L2 Amp (A)", "L3 Amp (A)", "N Amp (A)", "E Amp (A)" };

            if (Directory.Exists(EventSpreadsheetDir))
            {
                List<string> FilesToProcess = new List<string>();
                string[] fmts = PQubeFunctions.SagTypeEventFileFormats;
                foreach (string fmt in fmts)
                {
                    // Every file matching any of the formats is collected, with subfolders
                    // searched as well.
                    FilesToProcess.AddRange(Directory.GetFiles(EventSpreadsheetDir, fmt, SearchOption.AllDirectories));
                }
                if (pqeventType == PQubeEventType.Interruption)
                {
                }
                else
                {
                    // Sag or Swell
                    if (pqeventType == PQubeEventType.Sag ||
                        pqeventType == PQubeEventType.Surge ||
                        pqeventType == PQubeEventType.Waveshape || 
                        pqeventType == PQubeEventType.CurrentTrigger)
                    {
                        if (pqeh.hasDataFiles)
                        {
                            double Samp1Offset = 0;
                            DateTime dtEntry = pqeh.EventDateTime;
                            DateTime SaveTimeForSampEnd = pqeh.EventDateTime;
                            DataTable SagTable = null;
                            DataTable SagTableSampEnd = null;
                            DataTable SwellTable = null;
                            bool FoundSagTable = false;
                            bool FoundSagSampEnd = false;
                            bool FoundSwellTable = false;
                            foreach (string f in FilesToProcess)
                            {
                                // A capture file whose name ends in Waveform.csv may yield several
                                // tables, and each one gets its own ES number and log line.
                                if (f.EndsWith("Waveform.csv", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    DataTable[] ESTables = Create_RxESDataTable(f, true, out Samp1Offset);
                                    foreach (DataTable ESTable in ESTables)
                                    {
                                        // With EventID 7 the file is ES7.dat in the output
                                        // directory; the increment below means the next file
                                        // becomes ES8.dat.
                                        ESOutFile = Path.Combine(_outputNorvoRoDirectory, "ES" + EventID + ".dat");
                                        wroteAFile = PQubeFunctions.WriteESFile(new FileInfo(ESOutFile), _PQSerialNumber, _SiteID, ESTable);
                                        // The timestamp uses RxCulture, an abbreviated month, a
                                        // two-digit year and millisecond precision, followed by
                                        // tab-separated EventID and label.
                                        string eventinfo = dtEntry.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture) + "\t" + EventID + "\tSwell Snapshot";
                                        RetVals.Add(eventinfo);
                                        EventID++;
                                    }
                                }
                                else if (f.EndsWith("Beg.csv", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // A Beg.csv file produces one ES table, logged at the event's
                                    // own time.
                                    SagTable = CreateAnESDataTable(f, out Samp1Offset);
                                    ESOutFile = Path.Combine(_outputNorvoRoDirectory, "ES" + EventID + ".dat");
                                    FoundSagTable = PQubeFunctions.WriteESFile(new FileInfo(ESOutFile), _PQSerialNumber, _SiteID, SagTable);
                                    string eventinfo = dtEntry.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture) + "\t" + EventID + "\tSwell Snapshot";
                                    RetVals.Add(eventinfo);
                                    EventID++;
                                }
                                else if (f.EndsWith("End.csv", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    SagTableSampEnd = CreateAnESDataTable(f, out Samp1Offset);
                                    // The End.csv file's first Milliseconds value is added to the
                                    // event time. If that value is 1,500, the end snapshot is
                                    // logged 1.5 seconds after the Beg entry.
                                    SaveTimeForSampEnd = SaveTimeForSampEnd.AddMilliseconds(Samp1Offset);
                                    ESOutFile = Path.Combine(_outputNorvoRoDirectory, "ES" + EventID + ".dat");
                                    FoundSagSampEnd = PQubeFunctions.WriteESFile(new FileInfo(ESOutFile), _PQSerialNumber, _SiteID, SagTableSampEnd);
                                    string eventinfo = SaveTimeForSampEnd.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture) + "\t" + EventID + "\tSwell Snapshot";
                                    RetVals.Add(eventinfo);
                                    EventID++;
                                }
                            }
                            wroteAFile = (FoundSagTable && FoundSagSampEnd) ? true : FoundSwellTable;
                        }
                    }
                    else if (pqeventType == PQubeEventType.Snapshot && pqeh.hasDataFiles)
                    {
                        DateTime dtEntry = pqeh.EventDateTime;
                        double Samp1Offset = 0;
                        // Snapshot events are converted only when exactly one spreadsheet matched;
                        // with zero or several matches, no files or lines are produced.
                        if (FilesToProcess.Count == 1)
                        {
                            string f = FilesToProcess[0];
                            DataTable[] ESTables = Create_RxESDataTable(f, false, out Samp1Offset);
                            // The offset is applied once, so every table cut from the file shares
                            // one timestamp; this format has whole-second precision.
                            dtEntry = dtEntry.AddMilliseconds(Samp1Offset);
                            foreach (DataTable ESTable in ESTables)
                            {
                                ESOutFile = Path.Combine(_outputNorvoRoDirectory, "ES" + EventID + ".dat");
                                bool FoundSnapshot = PQubeFunctions.WriteESFile(new FileInfo(ESOutFile), _PQSerialNumber, _SiteID, ESTable);
                                string eventinfo = dtEntry.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture) + "\t" + EventID + "\tSnapshot";
                                RetVals.Add(eventinfo);
                                EventID++;
                            }
                            wroteAFile = (ESTables.Length > 0);
                        }
                    }
                }
            }
            return RetVals;
        }

        /// <summary>
        /// Writes Event.log from scratch (FileMode.Create) with the header, three fixed opening
        /// lines numbered 0 to 2 at MinDate, the collected lines, then Stop and System ShutDown at
        /// MaxDate. Returns true only if every write succeeds; otherwise it shows an error box and
        /// returns false.
        /// </summary>
        private bool OutputEventLogFile(string[] OtherEvents)
        {
            bool RetVal = false;
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                string FileType = "Event.log";
                string Header = PQubeFunctions.CreateHeader(FileType, _PQSerialNumber, _SiteID, _LogIntervalSecs, 1);
                string SaveFN = Path.Combine(_outputNorvoRoDirectory, FileType);
                fs = File.Open(SaveFN, FileMode.Create, FileAccess.Write, FileShare.Read);
                sw = new StreamWriter(fs);
                sw.Write(Header);
                sw.WriteLine(_minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture) + "\t0\tSystem Power-Up");
                sw.WriteLine(_minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture) + "\t1\tStart");
                sw.WriteLine(",,,," + _minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture) + "\t2\tMaster AC Freq\t60.000");
                foreach (string s in OtherEvents)
                {
                    sw.WriteLine(s);
                }
                // The closing numbers follow the collected lines: with 5 of them, Stop is numbered
                // 3 + 5 = 8 and System ShutDown 9.
                sw.WriteLine(_maxDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture)  + "\t" + (3 + OtherEvents.Length) + "\tStop");
                sw.WriteLine(_maxDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture)  + "\t" + (4 + OtherEvents.Length) + "\tSystem ShutDown");
                RetVal = true;
            }
            catch (Exception ee)
            {
                // Passing false leaves the stack trace out of the message box.
                ReportError("Event.log Creation", ee, false);
            }
            // The writer and stream are closed after the try block on both success and failure, so
            // the file is released either way.
            if (sw != null)
            {
                sw.Flush();
                sw.Close();
            }
            if (fs != null) fs.Close();
            return RetVal;
        }

        /// <summary>
        /// Functions needed to create trending data
        /// </summary>
        /// <param name="PeriphTable"></param>
        private static void ClearPeriphAvgData(DataTable PeriphTable)
        {
            // Resets each row's temperature and humidity accumulators to the column defaults, so
            // the next bin starts from the table's declared starting values.
            for (int r = 0; r < PeriphTable.Rows.Count; r++)
            {
                PeriphTable.Rows[r]["SumT"] = PeriphTable.Columns["SumT"].DefaultValue;
                PeriphTable.Rows[r]["CountT"] = PeriphTable.Columns["CountT"].DefaultValue;
                PeriphTable.Rows[r]["SumH"] = PeriphTable.Columns["SumH"].DefaultValue;
                PeriphTable.Rows[r]["CountH"] = PeriphTable.Columns["CountH"].DefaultValue;
            }
        }
        private static void ClearMinMaxAvgData(DataTable MMATable)
        {
            // Resets the running min, max, sum and count so they hold only the next bin's rows.
            for (int r = 0; r < MMATable.Rows.Count; r++)
            {
                MMATable.Rows[r]["Min"] = MMATable.Columns["Min"].DefaultValue;
                MMATable.Rows[r]["Max"] = MMATable.Columns["Max"].DefaultValue;
                MMATable.Rows[r]["Sum"] = MMATable.Columns["Sum"].DefaultValue;
                MMATable.Rows[r]["Count"] = MMATable.Columns["Count"].DefaultValue;
            }
        }
        private static void ClearPowerAvgData(DataTable PowerTable)
        {
            // Thirteen accumulator columns per power row: min, max and sum for each of VA, W, Var
            // and PF, plus one shared Count.
            string[] VariableSets = new string[] { "VA Min", "VA Max", "VA Sum", "W Min", "W Max", "W Sum", "Var Min", "Var Max", "Var Sum", "PF Min", "PF Max", "PF Sum", "Count" };
            for (int r = 0; r < PowerTable.Rows.Count; r++)
            {
                foreach(string columnName in VariableSets)
                {
                    PowerTable.Rows[r][columnName] = PowerTable.Columns[columnName].DefaultValue;
                }
            }
        }
        /// <summary>
        /// Each PeriphTable row names two Rx column prefixes, one for the T pair and one for the H
        /// pair; their Avg values are added to the sums and both counts are incremented. The casts
        /// need double values, so a DBNull cell throws InvalidCastException.
        /// </summary>
        private static void UpdatePeriphAvgData(DataRow ndr, DataTable PeriphTable)
        {
            for (int i = 0; i < PeriphTable.Rows.Count; i++)
            {
                string Prefix1 = PeriphTable.Rows[i]["PreNameT"].ToString();
                string Prefix2 = PeriphTable.Rows[i]["PreNameH"].ToString();
                double AvgOut = (double)ndr[Prefix1 + "Avg"];
                double AvgOutH = (double)ndr[Prefix2 + "Avg"];
                double SumT = (double)PeriphTable.Rows[i]["SumT"];
                double CountT = (double)PeriphTable.Rows[i]["CountT"];
                double SumH = (double)PeriphTable.Rows[i]["SumH"];
                double CountH = (double)PeriphTable.Rows[i]["CountH"];
                SumT += AvgOut;
                SumH += AvgOutH;
                CountT++;
                CountH++;
                PeriphTable.Rows[i]["SumT"] = SumT;
                PeriphTable.Rows[i]["CountT"] = CountT;
                PeriphTable.Rows[i]["SumH"] = SumH;
                PeriphTable.Rows[i]["CountH"] = CountH;
            }
        }

        /// <summary>
        /// For each row's prefix, keeps the lowest Min and highest Max seen in the bin and sums the
        /// Avg values. The bin average is therefore the mean of row averages: Avg values 120.0 and
        /// 122.0 give Sum 242, Count 2, and a written 121.000.
        /// </summary>
        private static void UpdateMinMaxAvgData(DataRow ndr, DataTable MMATable)
        {
            for (int i = 0; i < MMATable.Rows.Count; i++)
            {
                string Prefix = MMATable.Rows[i]["PreName"].ToString();
                double MinOut = (double)ndr[Prefix + "Min"];
                double MaxOut = (double)ndr[Prefix + "Max"];
                double AvgOut = (double)ndr[Prefix + "Avg"];
                double MinIn = (double)MMATable.Rows[i]["Min"];
                double MaxIn = (double)MMATable.Rows[i]["Max"];
                double SumIn = (double)MMATable.Rows[i]["Sum"];
                double CountIn = (double)MMATable.Rows[i]["Count"];
                MinIn = Math.Min(MinIn, MinOut);
                MaxIn = Math.Max(MaxIn, MaxOut);
                SumIn += AvgOut;
                CountIn++;
                MMATable.Rows[i]["Min"] = MinIn;
                MMATable.Rows[i]["Max"] = MaxIn;
                MMATable.Rows[i]["Sum"] = SumIn;
                MMATable.Rows[i]["Count"] = CountIn;
            }
        }


        /// <summary>
        /// Column names are built from the row's prefix, so prefix P reads PKVAMin, PKWAvg,
        /// PKVARMax and so on. The kVA, kW and kvar values are multiplied by 1000, so 1.5 kW
        /// becomes 1500 W, while PF is taken unchanged.
        /// </summary>
        private static void UpdatePowerAvgData(DataRow drPQ, DataTable PowerTable)
        {
            string[] VariableFormats = new string[]{
                "{0}KVA{1}", "{0}KW{1}", "{0}KVAR{1}", "{0}PF{1}"};
            string[] TableSets = new string[] { "VA ", "W ", "Var ", "PF " };
            double[] Factors = new double[] { 1000, 1000, 1000, 1 };
            for (int i = 0; i < PowerTable.Rows.Count; i++)
            {
                string Prefix = PowerTable.Rows[i]["PreName"].ToString();
                double Count = (double)PowerTable.Rows[i]["Count"];
                for (int j = 0; j < VariableFormats.Length; j++)
                {
                    string VariableFormat = VariableFormats[j];
                    string VariableSet = TableSets[j];
                    double Factor = Factors[j];
                    double MinIn = (double)PowerTable.Rows[i][VariableSet + "Min"];
                    double MaxIn = (double)PowerTable.Rows[i][VariableSet + "Max"];
                    double SumIn = (double)PowerTable.Rows[i][VariableSet + "Sum"];
                    // A row with an empty prefix has its min, max and sum forced to 0, yet its
                    // Count still increments below, so its averages come out as 0.
                    if (!string.IsNullOrEmpty(Prefix))
                    {
                        double MinOut = (double)drPQ[string.Format(VariableFormat, Prefix, "Min")] * Factor;
                        double MaxOut = (double)drPQ[string.Format(VariableFormat, Prefix, "Max")] * Factor;
                        double AvgOut = (double)drPQ[string.Format(VariableFormat, Prefix, "Avg")] * Factor;
                        MinIn = Math.Min(MinIn, MinOut);
                        MaxIn = Math.Max(MaxIn, MaxOut);
                        SumIn += AvgOut;
                    }
                    else
                    {
                        MinIn = 0;
                        MaxIn = 0;
                        SumIn = 0;
                    }
                    PowerTable.Rows[i][VariableSet + "Min"] = MinIn;
                    PowerTable.Rows[i][VariableSet + "Max"] = MaxIn;
                    PowerTable.Rows[i][VariableSet + "Sum"] = SumIn;
                }
                // One count per Rx row is shared by all four quantities, since each row supplies
                // all of them together.
                Count++;
                PowerTable.Rows[i]["Count"] = Count;
            }
        }

        /// <summary>
        /// Builds one tab-separated line: the timestamp, then min, max and average for VA, W and
        /// Var rounded to whole numbers, then PF min, max and average with three decimals. Each
        /// average is its Sum divided by the shared Count.
        /// </summary>
        private static string PowerDataToString(DataRow drPower, DateTime dtLogEntry)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("");
            string[] TableSets = new string[] { "VA ", "W ", "Var " };
            sb.Append(dtLogEntry.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture));
            double Count = (double)drPower["Count"];
            foreach (string item in TableSets)
            {
                double val = (double)drPower[item + "Sum"] / Count;
                sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F0}", drPower[item + "Min"]);
                sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F0}", drPower[item + "Max"]);
                sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F0}", val);
            }
            double PF = (double)drPower["PF Sum"] / Count;
            sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F3}", drPower["PF Min"]);
            sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F3}", drPower["PF Max"]);
            sb.AppendFormat(NorvoRo.Logs.LogHelpers.RxCulture, "\t{0:F3}", PF);
            return sb.ToString();
        }

        /// <summary>
        /// For each row, creates or overwrites the file named in its FileName column, writes the
        /// header and stores the open StreamWriter in the row's sw column. Any exception for a row
        /// is swallowed, and that row keeps whatever its sw cell already held.
        /// </summary>
        private static void PrepStreamTable(DataTable dt, string outDir, string PQSerialNumber, string SiteID, int LogIntervalSecs)
        {
            if (dt != null)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        DataRow drForVF = dt.Rows[i];
                        string FileType = drForVF["FileName"].ToString();
                        string Header = PQubeFunctions.CreateHeader(FileType, PQSerialNumber, SiteID, LogIntervalSecs, -1);
                        string SaveFN = Path.Combine(outDir, FileType);
                        FileStream fs = File.Open(SaveFN, FileMode.Create, FileAccess.Write, FileShare.Read);
                        StreamWriter sw = new StreamWriter(fs);
                        sw.Write(Header);
                        sw.Flush();
                        // The writer stays open in the table until FlushCloseSW is called, so
                        // every exit path of OutputTrendingFiles must call it to flush and release
                        // the files.
                        drForVF["sw"] = sw;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Flushes and closes every row's writer and clears the cell, so the table no longer refers
        /// to a closed writer.
        /// </summary>
        private static void FlushCloseSW(DataTable TableWithSW)
        {
            for (int i = 0; i < TableWithSW.Rows.Count; i++)
            {
                ((StreamWriter)TableWithSW.Rows[i]["sw"]).Flush();
                ((StreamWriter)TableWithSW.Rows[i]["sw"]).Close();
                TableWithSW.Rows[i]["sw"] = null;
            }
        }

        /// <summary>
        /// Outputs all the trending files from the Rx table, one line per logging interval
        /// </summary>
        /// <param name="MMATable"></param>
        /// <param name="PeriphTable"></param>
        /// <param name="PowerTable"></param>
        /// <returns></returns>
        private int OutputTrendingFiles(DataTable MMATable, DataTable PeriphTable, DataTable PowerTable)
        {
            // Opens all trend files first, then makes two passes over the sorted table: one to
            // assign a bin number to each row, and one to write a line per bin. Returns 0 when
            // finished or cancelled and -1 when the table is empty.
            int RetVal = 0;
            PrepStreamTable(MMATable, _outputNorvoRoDirectory, _PQSerialNumber, _SiteID, _LogIntervalSecs);
            PrepStreamTable(PeriphTable, _outputNorvoRoDirectory, _PQSerialNumber, _SiteID, _LogIntervalSecs);
            PrepStreamTable(PowerTable, _outputNorvoRoDirectory, _PQSerialNumber, _SiteID, _LogIntervalSecs);
            if (bwFullBuild.CancellationPending)
            {
                RetVal = 0;
                FlushCloseSW(MMATable);
                FlushCloseSW(PeriphTable);
                FlushCloseSW(PowerTable);
                return RetVal;
            }
            if (_RxTable.Rows.Count < 1)
            {
                RetVal = -1;
                FlushCloseSW(MMATable);
                FlushCloseSW(PeriphTable);
                FlushCloseSW(PowerTable);
                return RetVal;
            }
            DateTime mindate = DateTime.MinValue;
            // The first bin window ends one interval after the first row's time.
            DateTime WriteTime = ((DateTime)_RxTable.Rows[0]["LogDate"]).AddSeconds(_LogIntervalSecs);
            DateTime StartTime = (DateTime)_RxTable.Rows[0]["LogDate"];
            bwFullBuild.ReportProgress(0, "Bin-ing rows...");
            int CurrentLoggingBin = 0;
            for (int i = 0; i < _RxTable.Rows.Count; i++)
            {
                if (bwFullBuild.CancellationPending)
                {
                    RetVal = 0;
                    FlushCloseSW(MMATable);
                    FlushCloseSW(PeriphTable);
                    FlushCloseSW(PowerTable);
                    return RetVal;
                }
                DataRow drPQubeData = _RxTable.Rows[i];
                DateTime dtRow = (DateTime)drPQubeData["LogDate"];
                // A row at or past the window end starts a new bin. For example, with a 300-second
                // interval from 10:00:00, a row at 10:05:30 gets bin floor(330 / 300) = 1 and the
                // window moves to 10:10:30. A later row at 10:20:10 gets bin floor(1210 / 300) =
                // 4, and the empty bins between are skipped.
                if (dtRow >= WriteTime)
                {
                    CurrentLoggingBin = (int)((dtRow - StartTime).TotalSeconds / _LogIntervalSecs);
                    mindate = (DateTime)drPQubeData["LogDate"];
                    WriteTime = mindate.AddSeconds(_LogIntervalSecs);
                }
                // Rows before the first window end keep bin 0, and each row's bin number is stored
                // on the row for the second pass.
                drPQubeData["LoggingBin"] = CurrentLoggingBin;
            }
            // The LoggingBin column holds doubles, hence the cast through double before int.
            int ExpectedLogBin = (int)(double)_RxTable.Rows[0]["LoggingBin"];
            // On the extra final pass drPQubeData is null and CurrentBin is -1, which can never
            // match, so the last bin is written and then the loop breaks.
            for (int i = 0; i <= _RxTable.Rows.Count; i++) // one pass past the last row writes the last bin
            {
                if (bwFullBuild.CancellationPending)
                {
                    RetVal = 0;
                    FlushCloseSW(MMATable);
                    FlushCloseSW(PeriphTable);
                    FlushCloseSW(PowerTable);
                    return RetVal;
                }
                DataRow drPQubeData = (i < _RxTable.Rows.Count) ? _RxTable.Rows[i] : null;

                // Progress is sent only on every fifth row to limit the number of messages.
                if (i % 5 == 0) bwFullBuild.ReportProgress(0, "Writing entry: " + (i + 1).ToString() + " of " + _RxTable.Rows.Count.ToString() + "");

                int CurrentBin = (drPQubeData == null) ? -1 : (int)(double)drPQubeData["LoggingBin"];
                // Rows of the bin currently being collected are only accumulated; nothing is
                // written until the bin number changes.
                if (ExpectedLogBin == CurrentBin)
                {
                    // Add line of data to running Min, Max and Avg table
                    UpdateMinMaxAvgData(drPQubeData, MMATable);
                    UpdatePeriphAvgData(drPQubeData, PeriphTable);
                    UpdatePowerAvgData(drPQubeData, PowerTable);
                }
                else
                {
                    // Output summary
                    // compute new date
                    int ExpectedLogBinPlus = ExpectedLogBin + 1;
                    // Each line is stamped with the end of its bin measured from StartTime, so bin
                    // 1 with a 300-second interval from 10:00:00 is stamped 10:05:00 + 300 s =
                    // 10:10:00.
                    DateTime dtToSave = StartTime.AddSeconds(ExpectedLogBinPlus * _LogIntervalSecs);
                    for (int j = 0; j < MMATable.Rows.Count; j++)
                    {
                        string FileName = MMATable.Rows[j]["FileName"].ToString();
                        double MinIn = (double)MMATable.Rows[j]["Min"];
                        double MaxIn = (double)MMATable.Rows[j]["Max"];
                        double SumIn = (double)MMATable.Rows[j]["Sum"];
                        double CountIn = (double)MMATable.Rows[j]["Count"];
                        string ToSave = "";
                        ToSave += dtToSave.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture);
                        ToSave += "\t" + MinIn.ToString("F3", NorvoRo.Logs.LogHelpers.RxCulture);
                        ToSave += "\t" + MaxIn.ToString("F3", NorvoRo.Logs.LogHelpers.RxCulture);
                        ToSave += "\t" + (SumIn / CountIn).ToString("F3", NorvoRo.Logs.LogHelpers.RxCulture);
                        // Files whose name starts with RMSC get an extra fourth value of 0.000
                        // after min, max and average.
                        if (FileName.StartsWith("RMSC")) ToSave += "\t" + (0).ToString("F3", NorvoRo.Logs.LogHelpers.RxCulture);
                        ((StreamWriter)MMATable.Rows[j]["sw"]).WriteLine(ToSave);
                        ((StreamWriter)MMATable.Rows[j]["sw"]).Flush();
                    }
                    for (int j = 0; j < PeriphTable.Rows.Count; j++)
                    {
                        double SumT = (double)PeriphTable.Rows[j]["SumT"];
                        double CountT = (double)PeriphTable.Rows[j]["CountT"];
                        double SumH = (double)PeriphTable.Rows[j]["SumH"];
                        double CountH = (double)PeriphTable.Rows[j]["CountH"];
                        string ToSave = "";
                        ToSave += dtToSave.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture);
                        // Temperature and humidity averages are written rounded to whole numbers.
                        ToSave += "\t" + (SumT / CountT).ToString("F0", NorvoRo.Logs.LogHelpers.RxCulture);
                        ToSave += "\t" + (SumH / CountH).ToString("F0", NorvoRo.Logs.LogHelpers.RxCulture);
                        ((StreamWriter)PeriphTable.Rows[j]["sw"]).WriteLine(ToSave);
                        ((StreamWriter)PeriphTable.Rows[j]["sw"]).Flush();
                    }
                    for (int j = 0; j < PowerTable.Rows.Count; j++)
                    {
                        string ToSave = PowerDataToString(PowerTable.Rows[j], dtToSave);
                        ((StreamWriter)PowerTable.Rows[j]["sw"]).WriteLine(ToSave);
                        ((StreamWriter)PowerTable.Rows[j]["sw"]).Flush();
                    }
                    // The accumulators are cleared and then seeded below with the row that opened
                    // the new bin, so that row is counted in its own bin.
                    ClearMinMaxAvgData(MMATable);
                    ClearPeriphAvgData(PeriphTable);
                    ClearPowerAvgData(PowerTable);
                    ExpectedLogBin = CurrentBin;
                    // The sentinel pass has no row to seed with, so the loop ends here, after the
                    // last bin has been written.
                    if (drPQubeData == null) break;
                    UpdateMinMaxAvgData(drPQubeData, MMATable);
                    UpdatePeriphAvgData(drPQubeData, PeriphTable);
                    UpdatePowerAvgData(drPQubeData, PowerTable);
                }
            }
            FlushCloseSW(MMATable);
            FlushCloseSW(PeriphTable);
            FlushCloseSW(PowerTable);
            return RetVal;
        }

        #region Error Reporting
        /// <summary>
        /// Shows a modal message box; when called from the worker thread, it holds the build until
        /// it is dismissed.
        /// </summary>
        private void ReportMessage(string logmsg)
        {
            MessageBox.Show(logmsg);
        }

        /// <summary>
        /// Builds a message such as "Error in Event.log Creation: [IOException]" followed by the
        /// exception text, with the stack trace appended on a new line only when requested.
        /// </summary>
        private void ReportError(string Location, Exception ee, bool IncludeStackTrace)
        {
            string OutMessage = "Error in " + Location + ": [" + ee.GetType().Name + "] " + ee.Message;
            if (IncludeStackTrace)
            {
                OutMessage += "\r\n";
                OutMessage += ee.StackTrace;
            }
            ReportMessage(OutMessage);
        }
        #endregion

    }
}
