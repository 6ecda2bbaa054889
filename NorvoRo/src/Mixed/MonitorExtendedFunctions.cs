/*
 * Wraps a MonitorConnection with higher-level operations: changing the site ID, sampling the 15
 * analogue inputs to check their offsets, uploading a calibration certificate, reading snapshots,
 * event logs and field notes, and downloading whole sites to local folders. Connection events are
 * re-raised with this object as the sender, and Dispose detaches them and drops the connection.
 * Downloads run DownloadAll → DownloadSite → IsWithinDirectory and DetermineOkToWriteFile. They
 * share one OverWriteStatus passed by ref, so an "always", "none" or "cancel" answer to one
 * overwrite prompt carries over to the later files and sites. Snapshots are triggered on the
 * connection and then polled for on a reusable BackgroundWorker. Two static helpers derive default
 * alarm and system configs for a new site.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using NorvoRo.Cx;

using NorvoRo.Logs;
using System.Windows.Forms;
using System.Data;
using NorvoRo.Logs.Entries;
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace NorvoRo.Mixed
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    /// <summary>
    /// Holds one MonitorConnection for its lifetime. Call Dispose to unhook the handlers the
    /// constructor attached to that connection.
    /// </summary>
    public class MonitorExtendedFunctions : IDisposable
    {
        /// <summary>
        /// Arrays are sized for 16 channels, but every sampling loop fills only entries 0 to 14.
        /// They map ADS values 1 to 15, so entry 15 is never filled.
        /// </summary>
        public const int NUM_LF_CHANNELS = 16;

        /// <summary>
        /// Compulab limits: a channel's average must lie within 2048 ± 40, and its max minus min
        /// over the samples must not exceed 6.
        /// </summary>
        const int NORMAL_OFFSET = 2048;
        const int MAX_OFFSET_DIFF = 40;
        const int MAX_OFFSET_RANGE = 6;

        /// <summary>
        /// Limits for every other platform: 2048*16 = 32768 centre, 40*16+20 = 660 allowed
        /// deviation, 6*5 = 30 allowed spread.
        /// </summary>
        const int FLEX_NORMAL_OFFSET = 2048 * 16;
        const int FLEX_MAX_OFFSET_DIFF = 40 * 16 + 20;
        const int FLEX_MAX_OFFSET_RANGE = 6 * 5;

        /// <summary>
        /// Nested enum that hides System.Windows.Forms.DialogResult inside this class. The private
        /// converters below cast between it and OverwriteFileStates by integer value only, so the
        /// two numberings must line up.
        /// </summary>
        public enum DialogResult
        {
            None = 0,
            OK = 1,
            Cancel = 2,
            Abort = 3,
            Retry = 4,
            Ignore = 5,
            Yes = 6,
            No = 7,
        }

        /// <summary>
        /// Set once in the constructor and set to null by Dispose. Almost every method dereferences
        /// it without a check.
        /// </summary>
        private MonitorConnection _mc = null;
        public MonitorConnection MonitorConnection { get { return _mc; } }

        /// <summary>
        /// Replaced with the result of each snapshot download that completes without error or
        /// cancellation.
        /// </summary>
        private SnapshotEventArgs _CachedSnapShot = new SnapshotEventArgs();
        /// <summary>
        /// Created on first use by SetupbgwSnapshot and reused afterwards. TriggerSnapShot refuses
        /// to start while it is busy.
        /// </summary>
        private BackgroundWorker bgwSnapshot = null;

        /// <summary>
        /// Consulted by DetermineOkToWriteFile when an existing local file would be overwritten.
        /// The constructor seeds it with the shared default handler, so it is non-null until that
        /// handler is removed.
        /// </summary>
        private SaveEventHandler m_SaveFile;
        private EventHandler<SnapshotEventArgs> m_SnapShotComplete;
        private EventHandler<FileStatusEventArgs> m_DownloadStatusChanged;
        private EventHandler<MonitorErrorEventArgs> m_MonitorError;

        /// <summary>
        /// Recomputed on every get from the user's temp folder. Each OffsetTestDT call overwrites
        /// this file.
        /// </summary>
        public string OffsetTestFilename { get { return Path.Combine(Path.GetTempPath(), "OffsetLF.dat"); } }

        /// <summary>
        /// The accessors are marked Synchronized, which locks on this instance, so concurrent
        /// subscribe and unsubscribe calls from different threads do not lose updates to the
        /// backing delegate.
        /// </summary>
        public event SaveEventHandler SaveFileEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_SaveFile += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_SaveFile -= value; }
        }

        /// <summary>
        /// Raised from the worker's completion handler, with the downloaded snapshot bytes in the
        /// event args.
        /// </summary>
        public event EventHandler<SnapshotEventArgs> SnapShotComplete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_SnapShotComplete += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_SnapShotComplete -= value; }
        }

        /// <summary>
        /// Carries the connection's own download progress plus the per-site and per-file progress
        /// raised by DownloadAll and DownloadSite.
        /// </summary>
        public event EventHandler<FileStatusEventArgs> DownloadStatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_DownloadStatusChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_DownloadStatusChanged -= value; }
        }

        /// <summary>
        /// Carries the connection's errors, re-sent with this object as the sender, plus SetSiteID
        /// and DownloadAll failures raised here directly.
        /// </summary>
        public event EventHandler<MonitorErrorEventArgs> MonitorError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_MonitorError += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_MonitorError -= value; }
        }

        /// <summary>
        /// Shared by all instances and assigned once, lazily, on first construction.
        /// </summary>
        static SaveEventHandler g_SaveFile;

        /// <summary>
        /// mc must not be null, because it is dereferenced here to subscribe the forwarding
        /// handlers.
        /// </summary>
        public MonitorExtendedFunctions(MonitorConnection mc)
        {
            if (g_SaveFile == null) g_SaveFile = DefaultSaveFile;
            this.m_SaveFile = g_SaveFile;
            _mc = mc;
            _mc.MonitorError += new EventHandler<MonitorErrorEventArgs>(_mc_MonitorError);
            _mc.DownloadStatusChanged += new EventHandler<FileStatusEventArgs>(_mc_DownloadStatusChanged);
        }

        /// <summary>
        /// Re-raises the connection's error with this instance as the sender, so subscribers only
        /// need to listen here.
        /// </summary>
        void _mc_MonitorError(object sender, MonitorErrorEventArgs e)
        {
            Helpers.InvokeEvent<MonitorErrorEventArgs>(m_MonitorError, this, e);
        }

        void _mc_DownloadStatusChanged(object sender, FileStatusEventArgs e)
        {
            Helpers.InvokeEvent<FileStatusEventArgs>(m_DownloadStatusChanged, this, e);
        }

        /// <summary>
        /// Progress and skip messages go only to the console with a "**" prefix. No event is
        /// raised.
        /// </summary>
        private void ReportStatus(string Msg)
        {
            Console.WriteLine("**" + Msg);
        }

        /// <summary>
        /// Get the logs free percentage on the monitor (NOT THE PC).
        /// </summary>
        /// <returns></returns>
        public double GetLogsFreePercent()
        {
            // NaN is returned when the reply does not have exactly two values or the divisor is
            // zero.
            double ret = double.NaN;
            ulong[] logspace = _mc.GetLogsFree();

            // Protect against crap.
            if (logspace.Length == 2 && logspace[1] != 0)
            {
                // Worked example: a reply of {250, 1000} gives 100*250/1000 = 25.0.
                ret = (100.0 * logspace[0]) / logspace[1];
            }

            return ret;
        }

        /// <summary>
        /// Set the sites ID and update it in the monitors system config.
        /// 
        /// This function will not allow duplicates.
        /// </summary>
        /// <param name="newSiteID">a*33 + EEEE</param>
        /// <returns>True if the configuration was updated successfully.</returns>
        public bool SetSiteID(string newSiteID)
        {
            // Duplicate site IDs are rejected by default.
            return SetSiteID(newSiteID, true);
        }

        /// <summary>
        /// Set the sites ID and update it in the monitors system config.
        /// </summary>
        /// <param name="newSiteID">a*33 + EEEE</param>
        /// <param name="DoNOTAllowDuplicates">Do mot allow 2 sites with the same name.</param>
        /// <returns>True if the configuration was updated successfully.</returns>
        public bool SetSiteID(string newSiteID, bool DoNOTAllowDuplicates)
        {
            // Stays false on every failure path, including an invalid system config, which raises
            // no error event.
            bool ret = false;
            string SiteID = newSiteID;
            // CheckSiteID takes the ID by ref and so may rewrite it. The possibly rewritten value
            // is what gets checked, stored and quoted in error messages.
            if (MonitorConnection.CheckSiteID(ref SiteID))
            {
                bool SiteExists = false;
                // The monitor is asked about duplicates only when they are disallowed. Otherwise
                // SiteExists stays false and the change goes ahead.
                if (DoNOTAllowDuplicates) SiteExists = _mc.SiteExists(SiteID);

                if (!SiteExists)
                {
                    // Get the systemconfig.
                    SysConfigType syscfg = _mc.GetSysConfig();

                    // The whole config is read, one field is changed and the whole config is
                    // written back, so every other setting keeps the value just read.
                    if (syscfg.IsValid)
                    {
                        // Set the new Site Name.
                        syscfg.SiteID = SiteID;

                        // Upload systemconfig.
                        ret = _mc.SetSysConfig(syscfg);
                    }
                }
                else
                {
                    // Trigger Error.
                    Helpers.InvokeEvent<MonitorErrorEventArgs>(m_MonitorError, this, new MonitorErrorEventArgs(null, "SiteID: '" + SiteID + "' already exsists"));
                }
            }
            else
            {
                // Trigger Error.
                Helpers.InvokeEvent<MonitorErrorEventArgs>(m_MonitorError, this, new MonitorErrorEventArgs(null, "SiteID: '" + SiteID + "' is too long or contains invalid characters."));
            }
            // True only when the config upload reports success.
            return ret;
        }

        /// <summary>
        /// Get the offset test values.
        /// </summary>
        /// <param name="OffsetValues">array for the values to return in</param>
        /// <returns></returns>
        public bool GetOffsetTest(out MMAextended[] OffsetValues)
        {
            // Becomes false and stops sampling at the first unusable reply. Entries keep whatever
            // samples were added before that reply.
            bool ok = true;
            OffsetValues = new MMAextended[NUM_LF_CHANNELS];
            int i;
            for (i = 0; i < NUM_LF_CHANNELS; i++)
            {
                OffsetValues[i] = new MMAextended();
            }

            // Each of the 50 reads is one ReadADS call. Values[0] is a status that must be 0, and
            // Values[1..15] are channels 1 to 15.
            int nSamples = 50;

            for (int s = 0; s < nSamples; s++)
            {
                ADSValues adsv = _mc.ReadADS();
                if ( // Monitor looks like it is in a mode where it can do work.
                    adsv.Values.Length > 0 && adsv.Values[0] == 0)
                {
                    // A status-0 reply is expected to carry at least 16 values, since Values[15]
                    // is read here.
                    for (i = 0; i < 15; i++)
                    {
                        OffsetValues[i].AddValue(adsv.Values[i + 1]);
                    }
                }
                else
                {
                    // The error is raised through the connection, and the sampling loop ends at
                    // once.
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, "Monitor is sampling or ReadADS() returned incomplete values"));
                    ok = false;
                    break;
                }
            }

            return ok;
        }

        /// <summary>
        /// Make sure the offset is in an OK state.
        /// </summary>
        public void OffsetTest()
        {
            // Placeholder only; GetOffsetTest replaces it through the out parameter.
            MMAextended[] OffsetValues = new MMAextended[0];
            bool ok = GetOffsetTest(out OffsetValues);
            if (ok)
            {
                int NormalOffset = 0;
                int MaxOffsetDiff = 0;
                int MaxOffsetRange = 0;

                // Test.
                MonitorSystemType mytype = _mc.GetSystemType();
                // The platform decides which limit set applies. Anything not reported as Compulab,
                // including an invalid type, gets the larger limits.
                if (mytype == MonitorSystemType.Compulab)
                {
                    NormalOffset = NORMAL_OFFSET;
                    MaxOffsetDiff = MAX_OFFSET_DIFF;
                    MaxOffsetRange = MAX_OFFSET_RANGE;
                }
                else
                {
                    // assume flex.
                    NormalOffset = FLEX_NORMAL_OFFSET;
                    MaxOffsetDiff = FLEX_MAX_OFFSET_DIFF;
                    MaxOffsetRange = FLEX_MAX_OFFSET_RANGE;
                }

                // Test the range to see if all the values are out of spec.
                string mymsg = "";
                // Each of the 15 channels is checked on its own, and one channel can raise both
                // the out-of-spec and the noisy error. Example on Compulab: an average of 2100 is
                // 52 away from 2048, which exceeds 40, and a spread of 8 exceeds 6.
                for (int i = 0; i < 15; i++)
                {
                    // Error only if resulting offset high or low.
                    if (Math.Abs(OffsetValues[i].Avg - NormalOffset) > MaxOffsetDiff)
                    {
                        mymsg = string.Format("Channel {0} Offset is out of Specification.\r\n", i + 1);
                        mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                        _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                    }
                    // Make sure the offset is not too noisy.
                    if (OffsetValues[i].Range > MaxOffsetRange)
                    {
                        mymsg = string.Format("Channel {0} Offset is TOO NOISY.\n", i + 1);
                        mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                        _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                    }
                }

                // This compares the new value with old calibration.
                HFLFChanCalType lfconfig = _mc.GetAnalogConfig();
                // The report has ten "Volts" rows from entries 0–9 and five "Curr" rows from
                // entries 10–14, with columns new average, stored offset and Diff. Diff is |new +
                // stored|, so a new 2050 against a stored -2048 shows 2. Curr rows print the
                // stored offset negated.
                System.Text.StringBuilder sb = new System.Text.StringBuilder("Check Calibration Results:\r\n\t\tNew\tOld\tDiff\r\n");

                for (int i = 0; i < 10; i++)
                {
                    sb.AppendFormat("\tVolts {0}: \t {1}\t{2}\t{3}\t\r\n", i + 1, Math.Round(OffsetValues[i].Avg), Math.Round((double)lfconfig.lfcal[i].offset), Math.Round(Math.Abs(OffsetValues[i].Avg + lfconfig.lfcal[i].offset)));
                }

                for (int i = 0; i < 5; i++)
                {
                    sb.AppendFormat("\tCurr {0}: \t {1}\t{2}\t{3}\t\r\n", i + 1, Math.Round(OffsetValues[i + 10].Avg), Math.Round((double)lfconfig.lfcal[i + 10].offset) * -1, Math.Round(Math.Abs(OffsetValues[i + 10].Avg + lfconfig.lfcal[i + 10].offset)));
                }

                // The message box blocks until dismissed. The same report is then also sent to
                // MonitorError subscribers.
                MessageBox.Show(sb.ToString());
                _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, sb.ToString()));
            }
        }

        /// <summary>
        /// Get the offset test values and dump them to OffsetTestFilename.
        /// </summary>
        /// <param name="NormalizeAround">New center for the data.</param>
        /// <returns></returns>
        public MMAextended[] OffsetTestDT(int? NormalizeAround)
        {
            // Create return holder.
            MMAextended[] offsetsmma = new MMAextended[NUM_LF_CHANNELS];
            // Initialize.
            for (int i = 0; i < NUM_LF_CHANNELS; i++)
            {
                // Statistics are built from raw readings, before any normalisation is applied to
                // the table.
                offsetsmma[i] = new MMAextended();
            }

            // Calls the private DataTable overload, which holds up to 50 rows of 15 double columns
            // plus a DateTime column.
            DataTable dt = GetOffsetTest();

            foreach (DataRow dr in dt.Rows)
            {
                // Skip datetime columns
                for (int i = 0; i < dt.Columns.Count && i < NUM_LF_CHANNELS; i++)
                {
                    // find the column we are looking at.
                    DataColumn col = dt.Columns[LogHelpers.GetLabelFromAnyChannelNumber(i + 1)];
                    // The loop runs while i is below both the column count (16) and 16. At i = 15
                    // it looks up the label for channel 16, and a missing column comes back null
                    // and is skipped. The DateTime column is never read because it is looked up by
                    // channel label, not by position.
                    if (col != null)
                    {
                        // Save for min/max.
                        double d = (double)dr[col];

                        // Cast to double is valid because every channel column was created with
                        // type double.
                        offsetsmma[i].AddValue(d);

                        if (NormalizeAround != null)
                        {
                            // Only the table written to disk is shifted. Example: a raw 2051 with
                            // NormalizeAround 2048 is stored as 3, while the returned statistics
                            // still see 2051.
                            d -= (int)NormalizeAround;
                            dr[col] = d;
                        }
                    }
                }
            }

            // Converted to tab-separated text before writing.
            string mydata = Helpers.MakeDelimString(dt, "\t");

            // Dump to File.
            using (StreamWriter mywriter = new StreamWriter(OffsetTestFilename))
            {
                mywriter.Write(mydata);
                mywriter.Flush();
            }

            return offsetsmma;
        }

        private DataTable GetOffsetTest()
        {
            // Rows are added only for replies with status 0. A bad reply ends sampling, so the
            // table can come back with fewer than 50 rows, or none.
            DataTable dt = new DataTable("Offset");
            // Column header.
            for (int i = 0; i < 15; i++)
            {
                // Column names come from the same channel labels OffsetTestDT uses to look columns
                // up, so the two must stay in step.
                dt.Columns.Add(LogHelpers.GetLabelFromAnyChannelNumber(i + 1), typeof(double));
            }
            dt.Columns.Add("DateTime", typeof(DateTime));

            int nSamples = 50;

            for (int s = 0; s < nSamples; s++)
            {
                // Read data.
                ADSValues adsv = _mc.ReadADS();

                if ( // Monitor looks like it is in a mode where it can do work.
                    adsv.Values.Length > 0 && adsv.Values[0] == 0)
                {
                    DataRow dr = dt.NewRow();

                    // Values[0] is the status, so channel data starts at index 1.
                    int index = 1; // Skip the status.
                    for (int i = 0; i < 15; i++)
                    {
                        string mycol = LogHelpers.GetLabelFromAnyChannelNumber(i + 1);
                        dr[mycol] = (double)adsv.Values[index];
                        index++;
                    }
                    // Add a time.
                    dr["DateTime"] = DateTime.Now;

                    // Complete row, add to table.
                    dt.Rows.Add(dr);
                }
                else
                {
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, "Monitor is sampling or ReadADS() returned incomplete values"));
                    break;
                }
            }

            return dt;
        }

        private MMA[] DoOffsetTest(MonitorSystemType mytype)
        {
            // One entry per channel. After the loop, min and max are tracked directly on these
            // entries and the sum in sumvalues.
            MMA[] OffsetMMAs = new MMA[NUM_LF_CHANNELS];
            MMAextended[] OffsetMMAexs = new MMAextended[NUM_LF_CHANNELS];
            int[] sumvalues = new int[NUM_LF_CHANNELS];
            for ( int i = 0 ; i < NUM_LF_CHANNELS ; ++i )
            {
                sumvalues[i] = 0;
                OffsetMMAs[i] = new MMA();
                OffsetMMAexs[i] = new MMAextended();
            }

            int nSamples = 50;

            int NormalOffset = 0;
            int MaxOffsetDiff = 0;
            int MaxOffsetRange = 0;

            // Test.
            if (mytype == MonitorSystemType.Compulab)
            {
                NormalOffset = NORMAL_OFFSET;
                MaxOffsetDiff = MAX_OFFSET_DIFF;
                MaxOffsetRange = MAX_OFFSET_RANGE;
            }
            else
            {
                // Assume flex.
                NormalOffset = FLEX_NORMAL_OFFSET;
                MaxOffsetDiff = FLEX_MAX_OFFSET_DIFF;
                MaxOffsetRange = FLEX_MAX_OFFSET_RANGE;
            }

            // Uses the same 50-sample, status-0 rule as the other offset routines.
            for (int s = 0; s < nSamples; s++)
            {
                ADSValues adsv = _mc.ReadADS();
                if (adsv.Values.Length > 0 && adsv.Values[0] == 0)
                {
                    for ( int i = 0 ; i < 15 ; ++i )
                    {
                        // Each channel value is added to the extended statistics and the running
                        // sum, and compared against the current min and max.
                        ushort val = adsv.Values[i + 1];
                        OffsetMMAexs[i].AddValue( val );
                        sumvalues[i] += val;
                        if ( val < OffsetMMAs[i].Min ) OffsetMMAs[i].Min = val;
                        if ( val > OffsetMMAs[i].Max ) OffsetMMAs[i].Max = val;
                    }
                }
                else
                {
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, "ReadADS() returned incomplete values"));
                    // A bad reply ends the method straight away. The limit checks below are
                    // skipped and the entries hold only what was gathered so far.
                    return OffsetMMAs;
                }
            }

            for ( int i = 0 ; i < 15 ; ++i )
            {
                // The entry is reset and given a single value, the rounded mean. The divisor is
                // the literal 50, which equals nSamples here. Example: a sum of 102420 gives
                // 2048.4 + 0.5 = 2048.9, truncated to 2048.
                OffsetMMAs[i].Reset();
                OffsetMMAs[i].AddValue((int)(sumvalues[i] / 50f + 0.5));

                // Each channel is tested against the platform limits chosen above: deviation of
                // the average from the centre, then max minus min.
                string mymsg;
                // Error only if resulting offset high or low.
                if (Math.Abs(OffsetMMAs[i].Avg - NormalOffset) > MaxOffsetDiff)
                {
                    mymsg = string.Format("Channel {0} Offset is out of Specification.\r\n", i + 1);
                    mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                }
                // Make sure the offset is not too noisy.
                if (OffsetMMAs[i].Max - OffsetMMAs[i].Min > MaxOffsetRange)
                {
                    mymsg = string.Format("Channel {0} Offset is TOO NOISY.\n", i + 1);
                    mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                }
            }

            return OffsetMMAs;
        }

        /// <summary>
        /// Samples, checks and reports like OffsetTest, but keeps its own integer sums and min/max
        /// arrays instead of MMAextended objects.
        /// </summary>
        private void DoOffsetTest()
        {
            int NormalOffset = 0;
            int MaxOffsetDiff = 0;
            int MaxOffsetRange = 0;

            // Test.
            MonitorSystemType mytype = _mc.GetSystemType();
            if (mytype == MonitorSystemType.Compulab)
            {
                NormalOffset = NORMAL_OFFSET;
                MaxOffsetDiff = MAX_OFFSET_DIFF;
                MaxOffsetRange = MAX_OFFSET_RANGE;
            }
            else
            {
                // Assume flex.
                NormalOffset = FLEX_NORMAL_OFFSET;
                MaxOffsetDiff = FLEX_MAX_OFFSET_DIFF;
                MaxOffsetRange = FLEX_MAX_OFFSET_RANGE;
            }

            int[] SumValues = new int[NUM_LF_CHANNELS];
            int[] ChMin = new int[NUM_LF_CHANNELS];
            int[] ChMax = new int[NUM_LF_CHANNELS];

            // Initialize data.
            for (int i = 0; i < NUM_LF_CHANNELS; i++)
            {
                SumValues[i] = 0;
                // 65535 is the largest ushort value, so the first accepted sample always lowers
                // the minimum.
                ChMin[i] = 65535;
                ChMax[i] = 0;
            }

            // Collect some data.
            int nSamples = 50;

            // Unlike the other routines, replies with a nonzero status are skipped without an
            // error and all 50 reads are still made.
            for (int s = 0; s < nSamples; s++)
            {
                ADSValues adsv = _mc.ReadADS();
                if ( adsv.Values.Length > 0
                     //2048+/-40, range < 6.
                     && adsv.Values[0] == 0
                    )
                {
                    for (int i = 0; i < 15; i++)
                    {
                        ushort val = adsv.Values[i + 1];

                        // Running total.
                        SumValues[i] += val;

                        // Mix Max
                        if (val < ChMin[i]) ChMin[i] = val;
                        if (val > ChMax[i]) ChMax[i] = val;
                    }
                }
            }

            // calc the average.
            int[] ChAveage = new int[NUM_LF_CHANNELS];
            // The divisor is nSamples whether or not every reply was accepted. If none were, ChMin
            // stays 65535 and ChMax 0, so the noise check sees a negative spread and raises
            // nothing.
            for (int i = 0; i < 15; i++)
            {
                // Rounds half up by adding 0.5 before truncation. Example: a sum of 102425 gives
                // 2048.5 + 0.5 = 2049.0, so 2049.
                ChAveage[i] = (int)((float)SumValues[i] / (float)nSamples + 0.5);

                string mymsg;
                // Error only if resulting offset high or low.
                if (Math.Abs(ChAveage[i] - NormalOffset) > MaxOffsetDiff)
                {
                    mymsg = string.Format("Channel {0} Offset is out of Specification.\r\n", i + 1);
                    mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                }
                // Make sure the offset is not too noisy.
                if (ChMax[i] - ChMin[i] > MaxOffsetRange)
                {
                    // Raised separately from the out-of-spec message, so one channel can produce
                    // both.
                    mymsg = string.Format("Channel {0} Offset is TOO NOISY.\n", i + 1);
                    mymsg += "This may be due to leads being plugged in or a bad channel. Check and retest.";
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, mymsg));
                }
            }

            // This compares the new value with old calibration.
            HFLFChanCalType lfconfig = _mc.GetAnalogConfig();
            // Same report layout as OffsetTest. The averages here are already integers, so only
            // the stored offset is rounded.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("Check Calibration Results:\r\n\t\tNew\tOld\tDiff\r\n");

            for (int i = 0; i < 10; i++)
            {
                sb.AppendFormat("\tVolts {0}: \t {1}\t{2}\t{3}\t\r\n", i + 1, ChAveage[i], Math.Round((double)lfconfig.lfcal[i].offset), Math.Abs(ChAveage[i] + lfconfig.lfcal[i].offset));
            }

            for (int i = 0; i < 5; i++)
            {
                sb.AppendFormat("\tCurr {0}: \t {1}\t{2}\t{3}\t\r\n", i + 1, ChAveage[i + 10], Math.Round((double)lfconfig.lfcal[i + 10].offset) * -1, Math.Abs(ChAveage[i + 10] + lfconfig.lfcal[i + 10].offset));
            }

            // Shows the report in a message box, then also sends it through MonitorError.
            MessageBox.Show(sb.ToString());
            _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, sb.ToString()));
        }

        /// <summary>
        /// A non-empty Override always wins. Otherwise the value comes from the system config, and
        /// the fixed default is kept when there is no connection or the config stays invalid.
        /// </summary>
        public string GetSerialNumber(string Override)
        {
            string Serial = "DevSysF";
            if (!string.IsNullOrEmpty(Override)) Serial = Override;
            else
            {
                if (_mc != null)
                {
                    // The returned config is discarded. The next line re-reads CachedSysConfig to
                    // decide.
                    if (!_mc.CachedSysConfig.IsValid) _mc.GetSysConfig();
                    if (_mc.CachedSysConfig.IsValid)
                    {
                        string EPASerial = _mc.CachedSysConfig.SystemID;
                        // Both prefix matches ignore case and drop the first three characters.
                        // Example: "epa404123" becomes "404123". Any other SystemID is used
                        // unchanged.
                        if (EPASerial.StartsWith("EPA403", StringComparison.InvariantCultureIgnoreCase)) Serial = EPASerial.Substring(3);
                        else if (EPASerial.StartsWith("EPA404", StringComparison.InvariantCultureIgnoreCase)) Serial = EPASerial.Substring(3);
                        else Serial = EPASerial;
                    }
                }
            }
            return Serial;
        }

        /// <summary>
        /// Uploads the Calibration File to the Monitor.
        /// </summary>
        /// <param name="LocalFilename">The Local filename to upload.</param>
        /// <returns></returns>
        public bool UploadCalibrationFile(string LocalFilename)
        {
            // Remains false when the platform type is Invalid, because no upload is attempted.
            bool Uploaded = false;
            //Select platform based destination name
            MonitorSystemType platform = _mc.GetSystemType();
            string REMOTEFILENAME = @"/mnt/NAND/NorvoRo/RxCalCert.pdf";
            // The destination path format depends on the platform. Compulab gets a backslash path,
            // and every other valid platform gets a slash path.
            if (platform == MonitorSystemType.Compulab)
                REMOTEFILENAME = @"\NAND_Flash\NorvoRo\RxCalCert.pdf";

            if (platform != MonitorSystemType.Invalid)
            {   //We know destination, upload
                Uploaded = _mc.UploadFile(LocalFilename, REMOTEFILENAME);
            }
            return Uploaded;
        }

        /// <summary>
        /// Negative values describe the outcome of the certificate search; Failed and Ok are the
        /// result of the upload itself.
        /// </summary>
        public enum UploadFileResult
        {
            UnknownError = -3,
            NoFiles = -2,
            TooManyFiles = -1,
            Failed = 0,
            Ok = 1
        }

        public UploadFileResult UploadCalibrationFile()
        {
            // Every path that returns assigns another value, so UnknownError is only the initial
            // value. Exceptions from the directory search are not caught and reach the caller.
            UploadFileResult Uploaded = UploadFileResult.UnknownError;
            string Serial = GetSerialNumber("");

            // The "*" wildcard fills the part after the dash. Example: serial "404123" searches
            // for "cert_Rx404123-*.pdf".
            string filenameformat = string.Format("cert_Rx{0}-{1}.pdf", Serial, "*");
            string NetworkPath = "\\\\fileserver.example\\Documentation\\Calibration_Sheets\\";
            // Searches every subfolder of the share. An unreachable path throws out of this
            // method.
            string[] files = Directory.GetFiles(NetworkPath, filenameformat, SearchOption.AllDirectories);

            List<string> Candidates = new List<string>();
            foreach (string s in files)
            {   // Ignore archived files.
                // Any path containing "ArchivedSheets", in any case and at any depth, is excluded.
                if (s.IndexOf("ArchivedSheets", StringComparison.InvariantCultureIgnoreCase) == -1) Candidates.Add(s);
            }
            // Uploads only when exactly one candidate remains; zero and several candidates map to
            // distinct results.
            if (Candidates.Count == 1)
            {   // Upload it.
                Uploaded = UploadCalibrationFile(Candidates[0]) ? UploadFileResult.Ok : UploadFileResult.Failed;
            }
            else if (Candidates.Count == 0)
            {   // Failure Mode
                Uploaded = UploadFileResult.NoFiles;
            }
            else
            {   // More than one file.
                Uploaded = UploadFileResult.TooManyFiles;
            }

            return Uploaded;
        }

        /// <summary>
        /// Read the snapshot mentioned in the epaid with the corresponding filename.
        /// </summary>
        /// <param name="snapid"></param>
        /// <param name="remoteFilename"></param>
        /// <returns></returns>
        public SnapshotEntry SnapshotFromID(SnapshotIDEntry snapid, string remoteFilename)
        {
            // An empty entry is returned when snapid is null, when no bytes arrive, or when
            // parsing yields nothing.
            SnapshotEntry snap = new SnapshotEntry();
            if (snapid != null)
            {
                long offset = snapid.Offset;
                UInt32 size = (UInt32)snapid.DataSize;
                // Reads DataSize bytes starting at the entry's offset in the remote file. The long
                // offset is narrowed to 32 bits for the call.
                byte[] snapbytes = _mc.GetFileBytes(null, remoteFilename, (UInt32)offset, size);

                if (snapbytes.Length > 0)
                {
                    // EventID and DataSize are put back in front of the payload so that
                    // ParseByteData sees the same leading fields a full record carries.
                    // BitConverter writes them in the machine's byte order.
                    List<byte> mybytes = new List<byte>();
                    mybytes.AddRange(BitConverter.GetBytes(snapid.EventID));
                    mybytes.AddRange(BitConverter.GetBytes(snapid.DataSize));
                    mybytes.AddRange(snapbytes);
                    
                    int nDataCount = snap.ParseByteData(mybytes.ToArray(),0);
                    // The offset is recorded only when parsing consumed data, so a failed parse
                    // leaves the entry's default offset.
                    if ( nDataCount > 0 )
                    {
                        snap.Offset = snapid.Offset;
                    }
                }
            }
            return snap;
        }

        /// <summary>
        /// Obtain the active/current event log contents.
        /// </summary>
        /// <returns></returns>
        public RxFile<NorvoRo.Logs.Entries.EventLogEntry> GetActiveEventLog()
        {
            RxFile<NorvoRo.Logs.Entries.EventLogEntry> eventlog = new RxFile<NorvoRo.Logs.Entries.EventLogEntry>();
            string CurrentLogDir = _mc.GetCurrentLogDir();
            byte[] mybytes = _mc.GetActiveEventLog();

            // Parsing happens only when at least 83 bytes arrived, the same count passed to
            // ParseByteData. A shorter reply returns an empty log with no filename set.
            if (mybytes.Length >= 83)
            {
                // The filename only records where the data came from; nothing is read from this
                // path.
                eventlog.OriginalFilename = Path.Combine(CurrentLogDir, "Event.lgd");
                eventlog.ParseByteData(mybytes, 83, 0);
            }

            return eventlog;
        }

        public RxFile<FieldNoteEntry> GetFieldNotes()
        {
            RxFile<FieldNoteEntry> fnfile = new RxFile<FieldNoteEntry>();
            string currentlogdir = _mc.GetCurrentLogDir();
            // Contains compares names exactly, including case.
            List<string> currentlogdirfiles = new List<string>(_mc.GetFileList(currentlogdir));

            if (currentlogdirfiles.Contains("FieldNotes.lgd"))
            {
                byte[] mybytes = _mc.GetFileBytes(currentlogdir, "FieldNotes.lgd");
                fnfile.OriginalFilename = Path.Combine(currentlogdir, "FieldNotes.lgd");
                if (mybytes.Length > 0)
                {
                    // A file that exists but reads back empty leaves fnfile with its filename set
                    // and no entries.
                    fnfile.ParseByteData(mybytes, 84, 0);
                }
            }
            else
            {
                // When there is no field notes file, an empty one is prepared with a header copied
                // from Event.lgd. If neither file exists, no header is set.
                if (currentlogdirfiles.Contains("Event.lgd"))
                {// Grab and copy the event.lgd header into the new file.
                    byte[] header = _mc.GetFileHeaderBytes(currentlogdir, "Event.lgd");
                    fnfile.Header = new byte[fnfile.ExpectedHeaderSize];
                    // At most ExpectedHeaderSize bytes are copied. A shorter Event.lgd header
                    // leaves the remaining header bytes zero.
                    Array.Copy(header, 0, fnfile.Header, 0, Math.Min(header.Length, fnfile.Header.Length));
                }
            }

            return fnfile;
        }

        /// <summary>
        /// Read-modify-write: the whole field notes file is downloaded, one entry is added and the
        /// whole file is uploaded again.
        /// </summary>
        public bool AppendFieldNote(FieldNoteEntry newfn)
        {
            bool retval = false;
            // Get the latest field notes file.
            RxFile<FieldNoteEntry> fnfile = GetFieldNotes();
            // Append the new entry.
            fnfile.Entries.Add(newfn);

            // prepare to be saved to the montior.
            List<byte> mybytes = new List<byte>();
            // The header chosen by GetFieldNotes, either the existing file's or the one borrowed
            // from Event.lgd, is serialised together with the entries.
            mybytes.AddRange(fnfile.ToBytes());
            byte[] readybytes = mybytes.ToArray();
            // Upload it to the monitor.
            retval = _mc.WriteFileBytes(_mc.GetCurrentLogDir(), "FieldNotes.lgd", mybytes.ToArray());

            return retval;
        }

        /// <summary>
        /// Each call overwrites the same temp file, then hands it to the shell. Opening it relies
        /// on a program being registered for the extension.
        /// </summary>
        public void OpenActiveEventLog()
        {
            byte[] mybytes = _mc.GetActiveEventLog();
            string TempOutputFilename = Path.Combine(Path.GetTempPath(), "Event.log");

            // FileMode.Create truncates any earlier copy. The stream is closed before the shell
            // opens the file.
            FileStream fs = File.Open(TempOutputFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            fs.Write(mybytes, 0, mybytes.Length);
            fs.Flush();
            fs.Close();

            Process p = Process.Start(TempOutputFilename);
        }

        /// <summary>
        /// Download the entire site to the local machine.
        /// </summary>
        /// <param name="SiteOnMonitor">Site folder name e.g LOG00000</param>
        /// <param name="LocalDirectory">Full path of directory you want the files to be downloaded to.</param>
        /// <returns></returns>
        public bool DownloadSite(string SiteOnMonitor, string LocalDirectory)
        {
            // Each call starts with a fresh Prompt state, so overwrite answers do not carry over
            // between calls.
            OverWriteStatus OWS = OverWriteStatus.Prompt;
            return DownloadSite(SiteOnMonitor, LocalDirectory, ref OWS);
        }

        /// <summary>
        /// Download all the files one at a time from a monitor connection class. Welcome to Hell!
        /// </summary>
        /// <param name="BaseLocalDirectory">Directory on the local machine to save all the date to.</param>
        /// <returns></returns>
        public bool DownloadAll(string BaseLocalDirectory)
        {
            bool ret = false;

            DateTime start = DateTime.Now;
            // Returns false only when the base directory is missing. Individual site failures do
            // not change the result.
            if (Directory.Exists(BaseLocalDirectory))
            {
                // One OverWriteStatus is shared across all sites, so "always", "none" or "cancel"
                // chosen in one site applies to the ones after it.
                string[] SiteNames = _mc.GetSiteList();

                // Keeping track of user responses.
                OverWriteStatus OWS = OverWriteStatus.Prompt;

                // List all the files available.
                for (int i = 0; i < SiteNames.Length; i++)
                {
                    // Site to download, and local path.
                    string SiteOnMonitor = SiteNames[i];
                    // Site names come from the monitor and are joined to the local base path.
                    string CurrentDirectory = Path.Combine(BaseLocalDirectory, SiteOnMonitor);

                    // A site name such as "..\\x" would resolve outside the base folder, so that
                    // site is skipped.
                    if (!IsWithinDirectory(BaseLocalDirectory, CurrentDirectory))
                    {
                        ReportStatus("Skipping site [" + SiteOnMonitor + "], it does not resolve inside [" + BaseLocalDirectory + "].");
                        continue;
                    }

                    // Create directory if it does not exist
                    if (!Directory.Exists(CurrentDirectory)) Directory.CreateDirectory(CurrentDirectory);

                    // Checked again after CreateDirectory, so a folder that could not be created
                    // is reported through MonitorError instead of being downloaded into.
                    if (Directory.Exists(CurrentDirectory))
                    {
                        ReportStatus("Downloading site: " + SiteOnMonitor);

                        // Update a progress bar with the site name.
                        FileStatusEventArgs fsea = new FileStatusEventArgs(SiteOnMonitor, (uint)(i + 1), (uint)SiteNames.Length, FileStatusEvents.Finished);
                        // Raises one progress event per site, with the site's index (from 1) and
                        // the total count.
                        Helpers.InvokeEvent<FileStatusEventArgs>(m_DownloadStatusChanged, this, fsea);

                        // Download all files in the monitor's site.
                        bool TempResult = DownloadSite(SiteOnMonitor, CurrentDirectory, ref OWS);
                        ReportStatus("......Done(" + TempResult + ")");
                    }
                    else
                    {
                        MonitorErrorEventArgs mea = new MonitorErrorEventArgs(new IOException("Directory " + CurrentDirectory + " does not exist"), "DownloadAll");
                        Helpers.InvokeEvent<MonitorErrorEventArgs>(m_MonitorError, this, mea);
                    }

                    // Check if user has selected cancel.
                    if (OWS == OverWriteStatus.BREAK)
                    {
                        // A cancel answer inside DownloadSite sets BREAK and stops the remaining
                        // sites too.
                        break;
                    }
                }
                // Done...
                ret = true;
            }
            else
            {
                ReportStatus("Directory [" + BaseLocalDirectory + "] does not exist.");
            }

            DateTime end = DateTime.Now;
            TimeSpan ts = end - start;
            ReportStatus("Total Time: " + ts.TotalSeconds + "s");

            // Elapsed time is reported to the console whether or not the download ran.
            return ret;
        }

        private bool DownloadSite(string SiteOnMonitor, string LocalDirectory, ref OverWriteStatus OWS)
        {
            // True whenever the local directory existed, regardless of how many files were skipped
            // or empty.
            bool allok = false;
            if (Directory.Exists(LocalDirectory))
            {
                // Files are listed and fetched one at a time, and each file gets a
                // StartedProcessing progress event.
                string[] fileNames = _mc.GetFileList(SiteOnMonitor);
                for (int i = 0; i < fileNames.Length; i++)
                {
                    FileStatusEventArgs fsea = new FileStatusEventArgs(SiteOnMonitor, (uint)(i + 1), (uint)fileNames.Length, FileStatusEvents.StartedProcessing);
                    Helpers.InvokeEvent<FileStatusEventArgs>(m_DownloadStatusChanged, this, fsea);

                    string MonitorFileName = fileNames[i];
                    string fname = Path.Combine(LocalDirectory, MonitorFileName);
                    bool IsOkToWrite = false;

                    // Protects against monitor file names containing "..": a name that resolves
                    // outside LocalDirectory is skipped without prompting.
                    if (!IsWithinDirectory(LocalDirectory, fname))
                    {
                        ReportStatus("Skipping File [" + (i + 1) + "/" + fileNames.Length + "] " + MonitorFileName + ", it does not resolve inside [" + LocalDirectory + "].");
                        continue;
                    }

                    // May change OWS through the user's answer, and that change is visible to the
                    // caller.
                    IsOkToWrite = DetermineOkToWriteFile(fname, ref OWS);

                    // Abort
                    if (OWS == OverWriteStatus.BREAK)
                    {
                        // BREAK is checked before writing, so the file whose prompt was cancelled
                        // is not downloaded either.
                        break;
                    }
                    if (IsOkToWrite)
                    {
                        // Download the file content from the monitor.
                        byte[] filebytes = _mc.GetFileBytes(SiteOnMonitor, MonitorFileName);
                        // An empty download writes nothing, so an existing local copy is left as
                        // it was.
                        if (filebytes.Length > 0)
                        {
                            // FileMode.Create truncates an existing file before the new bytes are
                            // written.
                            FileStream fs = File.Open(fname, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                            fs.Write(filebytes, 0, filebytes.Length);
                            fs.Flush();
                            fs.Close();
                        }
                        else
                        {
                            ReportStatus("No Data File [" + (i + 1) + "/" + fileNames.Length + "] " + MonitorFileName);
                        }
                    }
                    else
                    {
                        ReportStatus("Skipping File [" + (i + 1) + "/" + fileNames.Length + "] " + Path.Combine(SiteOnMonitor, MonitorFileName));
                    }
                }

                allok = true;
            }
            else
            {
                ReportStatus("Directory [" + LocalDirectory + "] does not exist.");
            }
            return allok;
        }

        /// <summary>
        /// Both paths go through GetFullPath, which resolves ".." and relative parts. The base gets
        /// a trailing separator so that "C:\\Out" does not match "C:\\Out2\\f". Example:
        /// "C:\\Out\\..\\Other\\f" becomes "C:\\Other\\f", which fails the test. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            string fullBase = Path.GetFullPath(baseDirectory);
            // Because of the added separator, a path equal to the base folder itself is not
            // counted as inside it.
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())) fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private bool DetermineOkToWriteFile(string EndingFileName, ref OverWriteStatus OWS)
        {
            // A file that does not exist yet is always writable, whatever OWS holds, including
            // NoToAll and BREAK.
            bool retok = false;

            if (File.Exists(EndingFileName))
            {
                // YesToAll overwrites without asking. NoToAll and BREAK fall through to the final
                // else and refuse.
                if (OWS == OverWriteStatus.YesToAll)
                    retok = true;
                else if (OWS == OverWriteStatus.Prompt)
                {
                    // Ask the user 
                    OverwriteFileStates ow = OverwriteFileStates.AskUser;

                    // The handler sees the args by ref and reports the choice through
                    // OverwriteFileState.
                    FileDialogEventArgs e = new FileDialogEventArgs(EndingFileName, ow);
                    // With only the default handler attached, e keeps AskUser. That matches no
                    // case below, so the file is refused and OWS stays Prompt.
                    bool ShowOverwrite = m_SaveFile(this, ref e);
                    ow = e.OverwriteFileState;

                    ReportStatus("Result [" + ow + "]");
                    // YES and NO apply to this file only and keep prompting. ALWAYS, NONE and
                    // CANCEL change OWS for every later file.
                    if (ow == OverwriteFileStates.YES)
                    {
                        retok = true;
                        OWS = OverWriteStatus.Prompt;
                    }
                    else if (ow == OverwriteFileStates.NO)
                    {
                        retok = false;
                        OWS = OverWriteStatus.Prompt;
                    }
                    else if (ow == OverwriteFileStates.ALWAYS)
                    {
                        // Later existing files are then overwritten without a prompt.
                        retok = true;
                        OWS = OverWriteStatus.YesToAll;
                    }
                    else if (ow == OverwriteFileStates.NONE)
                    {
                        // Later existing files are then refused without a prompt.
                        retok = false;
                        OWS = OverWriteStatus.NoToAll;
                    }
                    else if (ow == OverwriteFileStates.CANCEL)
                    {
                        // BREAK makes both DownloadSite and DownloadAll stop their loops.
                        retok = false;
                        OWS = OverWriteStatus.BREAK;
                    }
                    else
                    {
                        // Any other state refuses this file and leaves OWS unchanged.
                        ReportStatus("Some odd result [" + ow + "]");
                    }
                }
                else
                    // what where we over writing to et al.
                    retok = false;

            }
            else
            {
                // No existing file means no prompt.
                retok = true;
            }

            return retok;
        }

        /// <summary>
        /// Returns true as soon as the background poll starts, not when data arrives. The data
        /// comes later through SnapShotComplete.
        /// </summary>
        public bool TriggerSnapShot(object TagData)
        {
            bool ret = false;

            // Cannot trigger if this is currently in use.
            if (bgwSnapshot == null || !bgwSnapshot.IsBusy)
            {
                // Reply layout: Values[0] == uint.MaxValue signals failure with an error code in
                // [1]. Otherwise [0] is the event id, [1] the file size and [2] a time value
                // converted to a DateTime.
                SnapshotMode mode = SnapshotMode.SnapshotAndEvent;

                // Trigger the snapshot.
                uint[] snapshotReply = _mc.TriggerSnapShot(mode);

                // Error Situation.
                if (snapshotReply[0] == uint.MaxValue)
                {
                    _mc.TriggerMonitorError(new MonitorErrorEventArgs(null, "Snapshot failed with: " + snapshotReply[1]));
                }
                else
                {
                    // The worker gets a separate connected socket, so its polling does not share
                    // the socket used by the connection's other calls.
                    uint EventID = snapshotReply[0];
                    uint SizeOfFile = snapshotReply[1];
                    DateTime DT = Helpers.ConvertToNET(snapshotReply[2], 0);

                    // Can we connect?
                    Socket s = _mc.GetNewConnectedSocket();

                    // Used to figure out when the snapshot is available.
                    // N.B. make sure that the created directory is still id'ed for snapshots
                    SetupbgwSnapshot();

                    // Do Background Work asynchronously.
                    SnapshotEventArgs args = new SnapshotEventArgs(SizeOfFile, DT, new byte[0]);
                    // TagData travels with the args and comes back in the completion event, so
                    // callers can tell their requests apart.
                    args.Tag = TagData;
                    // DoWork unpacks this array by position: socket, then args, then mode. The
                    // order must not change.
                    bgwSnapshot.RunWorkerAsync(new object[] { s, args, mode });

                    ret = true;
                }
            }

            return ret;
        }

        private void SetupbgwSnapshot()
        {
            // Handlers are attached only once, so reusing the worker never adds duplicate
            // subscriptions.
            if (bgwSnapshot == null)
            {
                bgwSnapshot = new BackgroundWorker();
                bgwSnapshot.WorkerReportsProgress = true;
                bgwSnapshot.WorkerSupportsCancellation = true;
                bgwSnapshot.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSnapshot_RunWorkerCompleted);
                bgwSnapshot.ProgressChanged += new ProgressChangedEventHandler(bgwSnapshot_ProgressChanged);
                bgwSnapshot.DoWork += new DoWorkEventHandler(bgwSnapshot_DoWork);
            }
        }

        private void bgwSnapshot_DoWork(object sender, DoWorkEventArgs e)
        {
            // An empty result is set first, so a run that cannot start still completes with a
            // SnapshotEventArgs.
            e.Result = new SnapshotEventArgs();

            BackgroundWorker MyWorker = sender as BackgroundWorker;
            object[] ParamColl = e.Argument as object[];
            // Runs on a worker thread. If the socket is not connected or the args are missing, the
            // method returns with the empty result.
            if (ParamColl != null && ParamColl.Length >= 2 && MyWorker != null)
            {
                Socket s = ParamColl[0] as Socket;
                SnapshotEventArgs snapargs = ParamColl[1] as SnapshotEventArgs;
                SnapshotMode mode = (SnapshotMode)ParamColl[2];
                if (s != null && s.Connected && snapargs != null)
                {
                    // Builds "ES" plus either "X" (Snapshot mode) or the event id, plus ".lgd".
                    // Example: SnapshotAndEvent with EventID 17 gives "ES17.lgd".
                    string SnapshotLocation = "ES" + ((mode == SnapshotMode.Snapshot) ? "X" : snapargs.EventID.ToString()) + ".lgd";

                    ushort CMDvalue = (ushort)MsgCmds.CMD_GET_EXTLOGFILE;
                    // The payload has a fixed layout: the ASCII log directory starts at byte 0 and
                    // the file name at byte 50, with zero padding. The directory must fit in 50
                    // bytes and the name in the remaining 26.
                    byte[] payload = new byte[76];// Max file path with "/CF_Card/".length + "N/".length + time-stamp + ".lgd".length
                    string CurrentDir = _mc.GetCurrentLogDir();
                    byte[] currdir = Encoding.ASCII.GetBytes(CurrentDir);
                    byte[] filename = Encoding.ASCII.GetBytes(SnapshotLocation);
                    Array.Copy(currdir, 0, payload, 0, currdir.Length);
                    Array.Copy(filename, 0, payload, 50, filename.Length);

                    // Keep retrying this, so we can do other stuff...
                    bool snapshotFound = false;
                    // Polls until the file is returned. No attempt limit or cancellation check is
                    // made, so only success or an exception ends the loop.
                    while (!snapshotFound)
                    {
                        // Write the name of the directory to switch to.
                        EPAMonHelpers.WriteMessage(s, CMDvalue, payload);

                        ///////////////////////////////////////////////////////
                        // Read the response header.
                        byte[] responseheader = Helpers.ReadExact(s, 4, new TimeSpan(0, 0, 0, 5));
                        if (responseheader.Length == 4)
                        {
                            // The header holds two little-endian 16-bit values. Example: bytes
                            // {0x10,0x00,0x04,0x00} give ProtValue 16 and nExtraBytes 4.
                            int ProtValue = ((int)responseheader[1]) << 8 | ((int)responseheader[0]);
                            int nExtraBytes = ((int)responseheader[3]) << 8 | ((int)responseheader[2]);

                            // A reply of at most 4 extra bytes is only a status, meaning the
                            // snapshot is not ready, so another request follows after the pause.
                            if (nExtraBytes <= 4)
                            {
                                // Status, Knock off the Status.
                                byte[] status = Helpers.ReadExact(s, nExtraBytes, new TimeSpan(0, 0, 0, 5, nExtraBytes));
                                // The timeout is 5 seconds plus nExtraBytes milliseconds. A short
                                // read raises an IOException, which ends the worker with an error.
                                if (status.Length != nExtraBytes) throw new IOException("Not all data read?");

                                // The status is read only to drain it from the socket; progress
                                // reports just "Working...".
                                uint EventStatus = BitConverter.ToUInt32(status, 0);

                                MyWorker.ReportProgress(0, "Working...");
                            }
                            else
                            {
                                // More than 4 extra bytes means the file is included. The first 4
                                // are skipped, so nExtraBytes 260 yields 256 data bytes.
                                MyWorker.ReportProgress(0, "Snapshot found.");
                                // File is ready for download.
                                snapshotFound = true;
                                // Grr and read the file.

                                Helpers.ReadExact(s, 4, new TimeSpan(0, 0, 0, 5)); // Knock off the next offset.
                                // The downloaded bytes are placed on the args passed in, which
                                // keep their size, time and tag.
                                snapargs.SnapshotData = Helpers.ReadExact(s, nExtraBytes - 4, new TimeSpan(0, 0, 0, 5, nExtraBytes));
                                e.Result = snapargs;
                            }
                        }
                        else
                        {
                            throw new IOException("Incomplete header?");
                        }
                        ///////////////////////////////////////////////////////

                        System.Threading.Thread.Sleep(100);
                    } // end while
                }
            }
        }

        /// <summary>
        /// Progress goes only to the console.
        /// </summary>
        void bgwSnapshot_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null) Console.WriteLine(e.UserState.ToString());
        }

        /// <summary>
        /// Errors and cancellations raise nothing, so a failed poll is not forwarded to
        /// MonitorError.
        /// </summary>
        void bgwSnapshot_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                SnapshotEventArgs results = e.Result as SnapshotEventArgs;
                if (results != null)
                {
                    // The cache and the event get the same object.
                    _CachedSnapShot = results;
                    Helpers.InvokeEvent<SnapshotEventArgs>(m_SnapShotComplete, this, results);
                }
            }
        }

        /// <summary>
        /// Relies on OverwriteFileStates using the same integer values as the nested DialogResult.
        /// </summary>
        private static DialogResult _Overwrite2DialogResult(OverwriteFileStates ow)
        {
            return (DialogResult)ow;
        }

        private static OverwriteFileStates _DialogResult2Overwrite(DialogResult dr)
        {
            return (OverwriteFileStates)dr;
        }

        /// <summary>
        /// Builds a new instance from act's serialised bytes and applies the defaults to that
        /// instance. act itself is not assigned to.
        /// </summary>
        public static AlarmConfigType DefaultAlarmConfigForNewSite(AlarmConfigType act)
        {
            AlarmConfigType newact = new AlarmConfigType(act.ToBytes());
            newact.starttime = 0;
            newact.endtime = 0;

            newact.quiettime = 60;

            newact.enableflags = 0;

            // Each recipient slot is blanked to 64 NUL characters; the number of slots is not
            // changed.
            for (int i = 0; i < newact.toemailsaddr.Length; i++)
            {
                newact.toemailsaddr[i] = new string((char)0, 64);
            }

            // The threshold and environmental limits below are fixed defaults applied regardless
            // of the incoming values.
            newact.sagthresh = 10;
            newact.surgethresh = 10;

            newact.ngtranspeak = 10;
            newact.transsplit = 100;
            newact.translow = 100;
            newact.transhigh = 100;

            newact.mintemp = 50;
            newact.maxtemp = 80;
            newact.minhum = 30;
            newact.maxhum = 70;
            newact.minairp = 20;
            newact.maxairp = 60;


            // The mail sender fields are set to fixed values with port 25 and useauth 0.
            newact.emaildispname = "";
            newact.fromemailaddr = "alarm@norvoro.example";
            newact.emailserver = "mail.norvoro.example";
            newact.emailusername = "alarm@norvoro.example";
            newact.emailpass = "EMAIL_PASSWORD_PLACEHOLDER";
            newact.emailport = 25;
            newact.useauth = 0;
            return newact;
        }

        public static SysConfigType DefaultSysConfigForNewSite(SysConfigType sct)
        {
            // Builds a new instance from sct's serialised bytes, so the changes below are made on
            // that instance and not through sct.
            SysConfigType newsct = new SysConfigType(sct.ToBytes());
            // Sets invertcurr to 1 for five entries.
            for (int ii = 0; ii < 5; ii++)
            {
                newsct.invertcurr[ii] = 1;
            }

            newsct.acfreqlograte = 300;
            newsct.rmsvlograte = 300;
            newsct.harmlograte = 300;
            newsct.enableharms = 0;
            //						
            newsct.powerlograte = 300;
            newsct.enablepower = 1;
            //						
            newsct.temphumlograte = 300;
            newsct.dustlograte = 300;
            newsct.dclograte = 300;
            newsct.airplograte = 300;
            newsct.usbdloadtype = 0; //Data
            newsct.sagstart = 0.05f;
            newsct.sagend = 0.04f;
            newsct.surgestart = 0.05f;
            newsct.surgeend = 0.04f;
            newsct.sagsurgelimit = 100;
            newsct.gcurrthresh = 1;
            newsct.gcurrlimit = 35;
            newsct.hfsensmin = 14;
            newsct.shapesensmin = 14;
            newsct.hfsensminng = 10;
            newsct.shapesensminng = 10;
            newsct.enablewireless = 0;
            newsct.zerovoltlimit = 10;

            newsct.weeklog = 0;
            newsct.snapshotdelay = 300;
            newsct.renomlimit = 120;
            newsct.enabletemphum = 1;

            // cbemp additions
            if (!(newsct.ver < 27))
            {

                // Each block below runs only when newsct.ver is at least the number tested.
                // Example: ver 30 gets the 27, 29 and 30 blocks but nothing from 31 onward.
                newsct.swellmaxdur = 10;
                newsct.swellprebuff = 1;
                newsct.acfreqmode = 2;
                newsct.acfreqband = 2;
                newsct.acfreqtime = 30;
            }

            // thd additions
            if (!(newsct.ver < 29))
            {
                newsct.thdlograte = 300;
                newsct.enablethd = 0;
                newsct.enablemv = 0;
                newsct.mvvmult = 1;
                newsct.mvcmult = 1;
                newsct.onbatterytime = 5;
            }

            // p snapshot config
            if (!(newsct.ver < 30))
            {
                newsct.enablepsnapshot = 0;
                newsct.psnapshottime = 5;
            }

            // sym comp log config
            if (!(newsct.ver < 31))
            {
                newsct.enablesymcomp = 0;
                newsct.symcomplograte = 300;
            }

            // grn curr thr
            if (!(newsct.ver < 32))
            {
                newsct.currtrigenable = 0;
                newsct.gcurrtrigenable = 1;
                newsct.currtrigamps = 10.0f;
                newsct.currtriglimit = 50;
                newsct.currrenomlimit = 4;
                newsct.swellend = 0;
            }

            // FP additions
            if (!(newsct.ver < 34))
            {
                newsct.enablepa = 0;
                newsct.palograte = 300;
            }

            // Update to netpower parameter
            if (!(newsct.ver < 35))
            {
                newsct.netpower = 0; // DEPRICATED TO NOT USED
                newsct.remotesync = 0;
            }

            // reset swell on channel returning to safe levels parameter
            if (!(newsct.ver < 37))
            {
                newsct.enableresetswell = 0;
            }

            // Symetrical Component parameters
            if (!(newsct.ver < 39))
            {
                newsct.symmcompseq = 0;
                newsct.symmcompmode = 0;
                newsct.digint = 0;
            }

            // Set outside any version check, so it applies to every config version.
            newsct.currmult = 1;

            if (!(newsct.ver < 40))
            {
                newsct.neutrigenable = 0;
                newsct.neutrigamps = 10.0f;
                newsct.neutriglimit = 50;
                newsct.neumult = 1;
                newsct.gndmult = 1;
                newsct.phasecurrtype = 0;
                newsct.neucurrtype = 0;
                newsct.gndcurrtype = 0;
            }

            // FieldNoteManager Device
            if (!(newsct.ver < 41))
            {
                newsct.fpinfo = 0;
                newsct.fpperiphid = 0;
            }

            if (!(newsct.ver < 42))
            {
                newsct.fpperiphchan = 0;
                newsct.temphumlogratesecs = 300;
            }

            if (!(newsct.ver < 44))
            {
                newsct.swellpostbuff = 1;
            }

            // configure ntp
            if (!(newsct.ver < 45))
            {
                // With ntpenable just set to 0, the condition holds, so ntptimeout becomes 30 for
                // version 45 and later.
                newsct.ntpenable = 0;
                if (newsct.ntpenable == 0)
                    newsct.ntptimeout = 30;
            }

            if (!(newsct.ver < 47))
            {
                newsct.currsettle = 15;				//config currSettle				
                newsct.fullcyclerms = 0;
            }

            // Alarms are disabled in every new-site default, whatever the version.
            newsct.EnableAlarms = 0;

            return newsct;
        }

        #region IDisposable Members

        /// <summary>
        /// Removing with new delegate instances works because delegate equality compares target and
        /// method. _mc becomes null afterwards, so a second Dispose or a later method call that
        /// uses _mc throws.
        /// </summary>
        public void Dispose()
        {
            _mc.MonitorError -= new EventHandler<MonitorErrorEventArgs>(_mc_MonitorError);
            _mc.DownloadStatusChanged -= new EventHandler<FileStatusEventArgs>(_mc_DownloadStatusChanged);
            _mc = null;
        }

        #endregion

        /// <summary>
        /// Default overwrite handler: declines and leaves e untouched, so the state stays AskUser.
        /// </summary>
        private static bool DefaultSaveFile(object sender, ref FileDialogEventArgs e)
        {
            return false;
        }
    }
}
