/*
 * Loads a site's Trend.dat and AllEvents.dat from one directory into a Trending and an AllEvents
 * object, either on the caller's thread or on a BackgroundWorker, and reports progress through the
 * ReportStatus event. Parse reads each file whole into memory, parses it through a StreamReader,
 * and replaces the TrendDat and AllEventsDat properties with the new results. It then reports the
 * combined date range and the event count. The file paths are built from InDirectory each time
 * they are read, so InDirectory must be set before parsing starts.
 */
using System;
using System.IO;
using System.ComponentModel;
using C1.C1Zip;
using NorvoRo.Cx;

namespace NorvoRo.Data.CyneRia
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class TealSite
    {

        #region Events

        /// <summary>
        /// Raised for every status message and for parse completion; handlers are called through
        /// Helpers.InvokeEvent.
        /// </summary>
        public event EventHandler<TealSiteStatusEventArgs> ReportStatus;

        private void _ReportStatus(string msg, TealSiteStatusType status)
        {
            _ReportStatus(new TealSiteStatusEventArgs(msg, status));
        }

        private void _ReportStatus(TealSiteStatusEventArgs evtArgs)
        {
            // When no forms are open, invokeTarget stays null and is passed to Helpers.InvokeEvent
            // as null; otherwise the first open form is the target.
            System.Windows.Forms.Control invokeTarget = null;
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
                invokeTarget = System.Windows.Forms.Application.OpenForms[0];

            Helpers.InvokeEvent<TealSiteStatusEventArgs>(invokeTarget, ReportStatus, this, evtArgs);
        }
        #endregion

        #region Properties

        /// <summary>
        /// With the empty default, Path.Combine returns the bare file names, so they resolve
        /// against the current working directory.
        /// </summary>
        private string _InDirectory = "";
        public string InDirectory
        {
            get { return _InDirectory; }
            set { _InDirectory = value; }
        }

        public bool TrendFileExists
        {
            get { return TrendFile_Exists(_InDirectory); }
        }

        public bool AllEventsFileExists
        {
            get { return AllEventsFile_Exists(_InDirectory); }
        }

        /// <summary>
        /// Recomputed on every access, so a change to InDirectory takes effect on the next parse.
        /// </summary>
        private string Trend_Dat { get { return Path.Combine(_InDirectory, "Trend.dat"); } }
        private string AllEvents_Dat { get { return Path.Combine(_InDirectory, "AllEvents.dat"); } }

        private Trending _TrendDat = new Trending();
        public Trending TrendDat
        {
            get { return _TrendDat; }
            set { _TrendDat = value; }
        }
        private AllEvents _AllEventsDat = new AllEvents();
        public AllEvents AllEventsDat
        {
            get { return _AllEventsDat; }
            set { _AllEventsDat = value; }
        }
        #endregion

        #region Constructors
        public TealSite() { }

        public TealSite(string InDirectory)
        {
            this.InDirectory = InDirectory;
        }
        #endregion

        #region Public Methods

        #region Parsing

        /// <summary>
        /// Created on the first ParseSiteAsync call and reused afterwards, so its handlers are
        /// attached only once.
        /// </summary>
        private BackgroundWorker bwParse = null;
        /// <summary>
        /// Returns false and starts nothing while an earlier run is still busy. Otherwise it runs
        /// Parse on the worker and returns true.
        /// </summary>
        public bool ParseSiteAsync()
        {
            bool ret = false;

            if (bwParse!=null && bwParse.IsBusy)
            {
                // command already in progress
            }
            else
            {
                if (bwParse==null)
                {
                    bwParse = new BackgroundWorker();
                    bwParse.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwParse_RunWorkerCompleted);
                    bwParse.DoWork += new DoWorkEventHandler(bwParse_DoWork);
                }

                bwParse.RunWorkerAsync();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// An exception thrown by Parse is reported as an Error message first. ParseCompleted is
        /// raised in both cases, so listeners always see the run end.
        /// </summary>
        void bwParse_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                _ReportStatus(e.Error.Message, TealSiteStatusType.Error);
            _ReportStatus("", TealSiteStatusType.ParseCompleted);
        }

        void bwParse_DoWork(object sender, DoWorkEventArgs e)
        {
            Parse(true);
        }
        
        /// <summary>
        /// Runs the same parse as the async path, blocking the caller until both files are read.
        /// </summary>
        public void ParseSite()
        {
            Parse(true);
        }

        private void Parse(bool GenerateStatusUpdates)
        {
            if (GenerateStatusUpdates)
                _ReportStatus("Parsing...", TealSiteStatusType.StatusMessageAbsolute);

            // Trend is parsed first, then events. The summary below reads both, so it must come
            // after these two assignments.
            _TrendDat = ParseTrend(Trend_Dat);
            _AllEventsDat = ParseAllEvents(AllEvents_Dat);

            if (GenerateStatusUpdates)
            {
                _ReportStatus("Completed\r\n", TealSiteStatusType.StatusMessage);

                string msg = "";
                DateTime[] ret = GetMinMaxDates(this, true);
                msg += "Start Date: " + ret[0] + "\r\n";
                msg += "End Date: " + ret[1] + "\r\n";

                msg += "Found: " + _AllEventsDat.Events.Count + " Teal event(s)\r\n";

                _ReportStatus(msg, TealSiteStatusType.StatusMessage);
            }
        }

        /// <summary>
        /// Widens the trend's MinDate and MaxDate to include the events. It takes index 0 as the
        /// earliest event and the last index as the latest, so it relies on the event list being in
        /// time order. Example: trend 10:00–12:00, events 09:30…11:00, LogSample 5: the range
        /// becomes 09:30–12:00, then 09:25–12:05 after adjustment. The result array is always {min,
        /// max}.
        /// </summary>
        public static DateTime[] GetMinMaxDates(TealSite ts, bool AdjustByLogRate)
        {
            DateTime min = ts.TrendDat.MinDate;
            DateTime max = ts.TrendDat.MaxDate;
            if (ts.AllEventsDat.Events.Count > 0)
            {
                DateTime first = ts.AllEventsDat.Events[0].EventDateTime;
                DateTime last = ts.AllEventsDat.Events[ts.AllEventsDat.Events.Count - 1].EventDateTime;

                if (first < min)
                    min = first;
                if (last > max)
                    max = last;
            }
            if (AdjustByLogRate)
            {
                min = min.AddMinutes(-1 * ts.TrendDat.LogSample);
                max = max.AddMinutes(ts.TrendDat.LogSample);
            }
            return new DateTime[2] { min, max};
        }

        #endregion

        #region Static
        public static bool TrendFile_Exists(string Directory)
        {
            return File.Exists(Path.Combine(Directory, "Trend.dat"));
        }
        public static bool AllEventsFile_Exists(string Directory)
        {
            return File.Exists(Path.Combine(Directory, "AllEvents.dat"));
        }
        /// <summary>
        /// An empty buffer yields an empty Trending without calling ParseTrend.
        /// </summary>
        private static Trending ParseTrend(string TrendFile)
        {
            Trending trend = new Trending();
            byte[] buff = IOHelpers.ReadWholeFile(TrendFile);
            if (buff.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(buff))
                {
                    using (StreamReader sr = new StreamReader(ms))
                    {
                        trend.ParseTrend(sr);
                    }
                }
            }
            return trend;
        }

        /// <summary>
        /// Same flow as ParseTrend: an empty file gives an empty AllEvents.
        /// </summary>
        private static AllEvents ParseAllEvents(string AllEventsFile)
        {
            AllEvents evts = new AllEvents();
            byte[] buff = IOHelpers.ReadWholeFile(AllEventsFile);
            if (buff.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(buff))
                {
                    using (StreamReader sr = new StreamReader(ms))
                    {
                        evts.Parse(sr);
                    }
                }
            }
            return evts;
        }
        #endregion
        #endregion
    }

}
