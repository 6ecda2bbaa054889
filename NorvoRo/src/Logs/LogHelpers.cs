/*
 * Format and lookup tables for the Rx log files. The methods map event and alarm enums to the text
 * written in ASCII logs and back, and choose the timestamp format. They count the values appended
 * after each event or alarm and label channel numbers. They split text logs into lines, counting
 * comment-marker commas, and format or parse floats with a fixed en-US culture. Other methods
 * build binary files: header sizes per entry type, a log-interval entry, writing a file and
 * collapsing a per-channel file into a single-value one. The string tables and the enum switches
 * must change together so that text written by one method is parsed by its partner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NorvoRo.Cx;
using NorvoRo.Logs.Entries;
using System.IO;
using NorvoRo.Common;
using NorvoRo.Helpers;

namespace NorvoRo.Logs
{
    public static class LogHelpers
    {
        #region Constants
        public const int MIN_SIZE_FOR_COLLECTION = 10485760;//10MB
        public const int NUM_HFT_HFV_SAMPLES = 500;
        public const int NUM_HFT_LFV_SAMPLES = 512;
        public const int NUM_HFT_LFC_SAMPLES = 256;
        public const int MinimumASCIILine = 15;
        /// <summary>
        /// Every timestamp starts from this pattern; GetASCIIDateFormatFromEventType may append
        /// milliseconds.
        /// </summary>
        public const string RxDateFormat = "MMM dd, yy HH:mm:ss";
        /// <summary>
        /// Fixed so that month names and decimal points in logs do not depend on the machine's
        /// culture.
        /// </summary>
        public static readonly System.Globalization.CultureInfo RxCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        #endregion

        #region static variables

        #region [0] private static string[] ZBrickChanLabels
        /// <summary>
        /// labels for the Z brick and for sync messages
        /// </summary>
        private static string[] ZBrickChanLabels = { "L1->L2", "L3->L1", "L2->L3", "L1", "L2", "L3", "Temperature" };
        #endregion

        #region [1] private static string[] AlarmChanLabels
        /// <summary>
        /// Labels for the alarm channels
        /// </summary>
        private static string[] AlarmChanLabels = { "L1-L2", "L3-L1", "L1-N", "L1-G", "L2-L3", "L2-N", "L2-G", "L3-N", "L3-G", "N-G" };
        #endregion

        #region [2] private static string[] VChanLabels
        /// <summary>
        /// Slot 0 is blank so that channel numbers 1 to 10 index the table directly.
        /// </summary>
        private static string[] VChanLabels = { "", "L1->L2", "L3->L1", "L1->N", "L1->G", "L2->L3", "L2->N", "L2->G", "L3->N", "L3->G", "N->G" };
        #endregion

        #region [3] private static string[] CChanLabels
        /// <summary>
        /// Slot 0 is blank so that current channel numbers start at 1.
        /// </summary>
        private static string[] CChanLabels = { "", "L1 Current", "L2 Current", "L3 Current", "N Current", "G Current", "Z Sequence" };
        #endregion

        #region [4] private static string[] CShortChanLabels
        /// <summary>
        /// Indexed by GetShortCurrChanLabel, which accepts only 1 to 5 and returns slot 0 ("")
        /// otherwise.
        /// </summary>
        private static string[] CShortChanLabels = { "", "L1", "L2", "L3", "Neu", "Gnd" };
        #endregion

        #endregion

        #region [3] public static string GetASCIIDateFormat(EventType evt)
        /// <summary>
        /// Gets the ASCII date format string
        /// </summary>
        /// <param name="evt"></param>
        /// <returns></returns>
        [Obsolete("Please use GetASCIIDateFormatFromEventType instead", true)]
        public static string GetASCIIDateFormat(EventType evt)
        {
            // The error flag set to true makes calls fail to compile; the body only forwards.
            return (GetASCIIDateFormatFromEventType(evt));
        }
        
        public static string GetASCIIDateFormatFromEventType(EventType evt)
        {
            string dateFormat = RxDateFormat;
            switch (evt)
            {
                case EventType.EVT_HF_TRANSIENT:
                case EventType.EVT_RMS_VOLT_SAG:
                case EventType.EVT_RMS_VOLT_SURGE:
                case EventType.EVT_POWER_FAIL:
                case EventType.EVT_POWER_RESTORE:
                case EventType.EVT_SWELL_SNAPSHOT:
                case EventType.EVT_RMS_CURR_SURGE:
                case EventType.EVT_MANUAL_TRIGGER:
                    // These types get a millisecond suffix, giving "MMM dd, yy HH:mm:ss.fff".
                    // Every other type keeps whole seconds.
                    dateFormat += ".fff";
                    break;
            }
            return (dateFormat);
        }
        #endregion

        #region GetLine
        /// <summary>
        /// Format of the log files is like this: ",,XYZ"  Where "," here means a comma (ASCII 44, Hex 0x2c, Deciaml: 44)
        /// The total number of commas tells us information.  The remaining text is the "line" of text to be parsed
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startingIDX"></param>
        /// <param name="RemoveComments"></param>
        /// <param name="line"></param>
        /// <param name="isComment"></param>
        /// <returns></returns>
        public static int GetLine(string data, int startingIDX, bool RemoveComments, out string line, out int isComment)
        {
            int newIdx = -1;
            // Finds the end of the line that begins at startingIDX.
            newIdx = data.IndexOf('\n', startingIDX);
            // A last line with no trailing newline ends at the end of the string. Once startingIDX
            // reaches data.Length, -1 is returned with an empty line.
            if (newIdx == -1 && startingIDX < data.Length) newIdx = data.Length;
            // The line excludes the newline. For "a\n,,b", a call from 0 returns 1 with "a", and a
            // call from 2 returns 5 with "b" and isComment 1.
            line = (newIdx != -1) ? data.Substring(startingIDX, newIdx - startingIDX) : "";
            isComment = 0;
            if (RemoveComments)
            {
                // Each leading ",," pair strips two characters and adds one to isComment. The
                // stripping happens before Trim, so " ,,x" counts no pairs.
                while (line.StartsWith(",,"))
                {
                    isComment++;
                    line = line.Substring(2);
                }
            }
            //Needed for windows formatted files
            line = line.Trim();
            return newIdx;
        }
        #endregion

        #region [3] public static int Number2AppendFromEvent(EventType evt)

        /// <summary>
        /// Gets the number of values to append with a RxEventEntry.
        /// </summary>
        /// <param name="evt"></param>
        /// <returns></returns>
        public static int Number2AppendFromEvent(EventType evt)
        {
            // Types with no case here, such as the DC and current nominal events, append 0 values.
            int Number2Append = 0;
            switch (evt)
            {
                case EventType.EVT_START:
                case EventType.EVT_STOP:
                case EventType.EVT_SHUTDOWN:
                case EventType.EVT_SNAPSHOT:
                case EventType.EVT_SWELL_SNAPSHOT:
                case EventType.EVT_POWER_UP:
                case EventType.EVT_USB_DOWNLOAD:
                    Number2Append = 0;
                    break;
                case EventType.EVT_POWER_FAIL:
                case EventType.EVT_POWER_RESTORE:
                case EventType.EVT_MASTER_ACFREQ:
                case EventType.EVT_SSDISABLE:
                case EventType.EVT_HFCHAN_DISABLE:
                case EventType.EVT_SHAPE_DISABLE:
                case EventType.EVT_PFAIL_DISABLED:
                case EventType.EVT_CURR_SURGE_DISABLE:
                case EventType.EVT_MANUAL_TRIGGER:
                    Number2Append = 1;
                    break;
                case EventType.EVT_HF_VOLT_SENS:
                case EventType.EVT_RMS_NOMINAL:
                case EventType.EVT_RMS_RENOMINAL:
                case EventType.EVT_SHAPE_SENS:
                case EventType.EVT_SYNC:
                    Number2Append = 2;
                    break;
                case EventType.EVT_RMS_CURR_SURGE:
                    Number2Append = 3;
                    break;
                case EventType.EVT_RMS_VOLT_SAG:
                case EventType.EVT_RMS_VOLT_SURGE:
                    Number2Append = 4;
                    break;
                case EventType.EVT_DEBUG:
                case EventType.EVT_LINE_IMPED:
                    Number2Append = 5;
                    break;
                case EventType.EVT_HF_TRANSIENT:
                    Number2Append = 7;
                    break;
            }
            return Number2Append;
        }
        #endregion

        #region [4] public static string GetStringFromEvent(EventType evt,int eParam0)

        /// <summary>
        /// Converts the Event to a String readable by the User 
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="eParam0"></param>
        /// <returns></returns>
        public static string GetStringFromEvent(EventType evt, int eParam0)
        {
            // Produces the labels that GetEventFromString reads back; eParam0 matters only for
            // power-up and USB download.
            string eventText = "";
            switch (evt)
            {
                case EventType.EVT_START:
                    eventText = "Start";
                    break;
                case EventType.EVT_STOP:
                    eventText = "Stop";
                    break;
                case EventType.EVT_SHUTDOWN:
                    eventText = "System Shutdown";
                    break;
                case EventType.EVT_SNAPSHOT:
                    eventText = "Snapshot";
                    break;
                case EventType.EVT_POWER_UP:
                    eventText = (eParam0==0)?"System Power-Up":"System Power-Up - Debug";
                    break;
                case EventType.EVT_SWELL_SNAPSHOT:
                    eventText = "Waveform Capture";
                    break;
                case EventType.EVT_RMS_NOMINAL:
                    eventText = "RMS Nominal";
                    break;
                case EventType.EVT_RMS_RENOMINAL:
                    eventText = "RMS Re-Nominal";
                    break;
                case EventType.EVT_HF_TRANSIENT:
                    eventText = "Transient";
                    break;
                case EventType.EVT_HF_VOLT_SENS:
                    eventText = "HF Volt Sensitivity";
                    break;
                case EventType.EVT_SHAPE_SENS:
                    eventText = "Shape Sensitivity";
                    break;
                case EventType.EVT_RMS_VOLT_SAG:
                    eventText = "RMS Sag";
                    break;
                case EventType.EVT_RMS_VOLT_SURGE:
                    eventText = "RMS Surge";
                    break;
                case EventType.EVT_POWER_FAIL:
                    eventText = "Power Failure";
                    break;
                case EventType.EVT_POWER_RESTORE:
                    eventText = "Power Restore";
                    break;
                case EventType.EVT_SSDISABLE:
                    eventText = "Sag/Surge Disabled";
                    break;
                case EventType.EVT_SHAPE_DISABLE:
                    eventText = "Shape Disabled";
                    break;
                case EventType.EVT_HFCHAN_DISABLE:
                    eventText = "HF Transients Disabled";
                    break;
                case EventType.EVT_LINE_IMPED:
                    eventText = "Line Impedance";
                    break;
                case EventType.EVT_MASTER_ACFREQ:
                    eventText = "Master AC Freq";
                    break;
                case EventType.EVT_USB_DOWNLOAD:
                    // eParam0 0 means "No Reset"; any other value gives "Reset".
                    eventText = (eParam0 == 0) ? "USB Download - No Reset" : "USB Download - Reset";
                    break;
                case EventType.EVT_SYNC:
                    eventText = "Sync";
                    break;
                case EventType.EVT_PFAIL_DISABLED:
                    eventText = "PFail Disabled";
                    break;
                case EventType.EVT_RMS_CURR_SURGE:
                    eventText = "Current Trigger";
                    break;
                case EventType.EVT_CURR_SURGE_DISABLE:
                    eventText="Current Surge Disabled";
                    break;
                case EventType.EVT_RMSCURR_NOMINAL:
                    eventText="RMS Curr Nominal";
                    break;
                case EventType.EVT_RMSCURR_RENOMINAL:
                    eventText="RMS Curr Re-Nominal";
                    break;
                case EventType.EVT_DCV_NOMINAL:
                    eventText="DCV Nominal";
                    break;
                case EventType.EVT_DCA_NOMINAL:
                    eventText="DCA Nominal";
                    break;
                case EventType.EVT_DCV_RENOMINAL:
                    eventText="DCV Re-Nominal";
                    break;
                case EventType.EVT_DCA_RENOMINAL:
                    eventText="DCA Re-Nominal";
                    break;
                case EventType.EVT_MANUAL_TRIGGER:
                    eventText="Manual Trigger";
                    break;
                case EventType.EVT_DEBUG:
                    eventText = "Debug";
                    break;
                default:
                    eventText = "Unknown";
                    // An unmatched event yields "Unknown", and the event and parameter are passed
                    // to SomethingWentWrong.
                    Helpers.Helpers.SomethingWentWrong("GetStringFromEvent", evt + " " + eParam0);
                    break;
            }
            return (eventText);
        }
        #endregion

        public static EventType GetEventFromString(string strEventType, out int eParam0)
        {
            // An unrecognized string returns EVT_DEBUG, after the text is passed to
            // SomethingWentWrong.
            EventType evt = EventType.EVT_DEBUG;
            // Matches ignore case, so "rms sag" parses like "RMS Sag".
            StringComparison cmp = StringComparison.InvariantCultureIgnoreCase;
            eParam0 = 0;
            if (strEventType.Equals("HF Volt Sensitivity", cmp))
            {
                evt = EventType.EVT_HF_VOLT_SENS;
            }
            else if (strEventType.Equals("Transient", cmp))
            {
                evt = EventType.EVT_HF_TRANSIENT;
            }
            else if (strEventType.Equals("HF Transient", cmp))
            {
                // "Transient" (the label GetStringFromEvent writes) and "HF Transient" both map to
                // the same event.
                evt = EventType.EVT_HF_TRANSIENT;
            }
            else if (strEventType.Equals("RMS Nominal", cmp))
            {
                evt = EventType.EVT_RMS_NOMINAL;
            }
            else if (strEventType.Equals("RMS Sag", cmp))
            {
                evt = EventType.EVT_RMS_VOLT_SAG;
            }
            else if (strEventType.Equals("RMS Surge", cmp))
            {
                evt = EventType.EVT_RMS_VOLT_SURGE;
            }
            else if (strEventType.Equals("RMS Re-Nominal", cmp))
            {
                evt = EventType.EVT_RMS_RENOMINAL;
            }
            else if (strEventType.Equals("Power Failure", cmp))
            {
                evt = EventType.EVT_POWER_FAIL;
            }
            else if (strEventType.Equals("Power Restore", cmp))
            {
                evt = EventType.EVT_POWER_RESTORE;
            }
            else if (strEventType.Equals("{add the text for SHOCK", cmp))
            {
                evt = EventType.EVT_SHOCK;
            }
            else if (strEventType.Equals("Master AC Freq", cmp))
            {
                evt = EventType.EVT_MASTER_ACFREQ;
            }
            else if (strEventType.Equals("Sag/Surge Disabled", cmp))
            {
                evt = EventType.EVT_SSDISABLE;
            }
            else if (strEventType.Equals("Line Impedance", cmp))
            {
                evt = EventType.EVT_LINE_IMPED;
            }
            else if (strEventType.Equals("Snapshot", cmp))
            {
                evt = EventType.EVT_SNAPSHOT;
            }
            else if (strEventType.Equals("Swell Snapshot", cmp) || strEventType.Equals("Waveform Capture",cmp))
            {
                // Accepts both the older name and the "Waveform Capture" label that
                // GetStringFromEvent writes.
                evt = EventType.EVT_SWELL_SNAPSHOT;
            }
            else if (strEventType.Equals("HF Transients Disabled", cmp))
            {
                evt = EventType.EVT_HFCHAN_DISABLE;
            }
            else if (strEventType.Equals("Start", cmp))
            {
                evt = EventType.EVT_START;
            }
            else if (strEventType.Equals("Stop", cmp))
            {
                evt = EventType.EVT_STOP;
            }
            else if (strEventType.Equals("System Shutdown", cmp))
            {
                evt = EventType.EVT_SHUTDOWN;
            }
            else if (strEventType.Equals("System Power-Up", cmp) || strEventType.Equals("System Power-Up - Debug", cmp))
            {
                evt = EventType.EVT_POWER_UP;
                // Sets eParam0 to 1 for the Debug variant, inverting GetStringFromEvent's choice.
                if (strEventType.IndexOf("- Debug") != -1) eParam0 = 1;
            }
            else if (strEventType.Equals("Shape Sensitivity", cmp))
            {
                evt = EventType.EVT_SHAPE_SENS;
            }
            else if (strEventType.Equals("Shape Disabled", cmp))
            {
                evt = EventType.EVT_SHAPE_DISABLE;
            }
            else if (strEventType.Equals("USB Download - No Reset", cmp) || strEventType.Equals("USB Download - Reset", cmp))
            {
                evt = EventType.EVT_USB_DOWNLOAD;
                // eParam0 stays 0 only when "- No Reset" is present, matching GetStringFromEvent's
                // 0 → "No Reset".
                if (strEventType.IndexOf("- No Reset") == -1) eParam0 = 1;
            }
            else if (strEventType.Equals("Sync", cmp))
            {
                evt = EventType.EVT_SYNC;
            }
            else if (strEventType.Equals("PFail Disabled", cmp))
            {
                evt = EventType.EVT_PFAIL_DISABLED;
            }
            else if (strEventType.Equals("Current Surge", cmp) || strEventType.Equals("Current Trigger", cmp))
            {
                // "Current Trigger" is the label written by GetStringFromEvent; "Current Surge" is
                // also accepted.
                evt = EventType.EVT_RMS_CURR_SURGE;
            }
            else if (strEventType.Equals("Current Surge Disabled", cmp) || strEventType.Equals("Current Trigger Disabled", cmp))
            {
                evt = EventType.EVT_CURR_SURGE_DISABLE;
            }
            else if (strEventType.Equals("RMS Curr Nominal", cmp))
            {
                evt = EventType.EVT_RMSCURR_NOMINAL;
            }
            else if (strEventType.Equals("RMS Curr Re-Nominal", cmp))
            {
                evt = EventType.EVT_RMSCURR_RENOMINAL;
            }
            else if (strEventType.Equals("DCV Nominal", cmp))
            {
                evt = EventType.EVT_DCV_NOMINAL;
            }
            else if (strEventType.Equals("DCA Nominal", cmp))
            {
                evt = EventType.EVT_DCA_NOMINAL;
            }
            else if (strEventType.Equals("DCV Re-Nominal", cmp))
            {
                evt = EventType.EVT_DCV_RENOMINAL;
            }
            else if (strEventType.Equals("DCA Re-Nominal", cmp))
            {
                evt = EventType.EVT_DCA_RENOMINAL;
            }
            else if (strEventType.Equals("Manual Trigger", cmp))
            {
                evt = EventType.EVT_MANUAL_TRIGGER;
            }
            else if (strEventType.Equals("Debug", cmp))
            {
                evt = EventType.EVT_DEBUG;
            }
            else
            {
                Helpers.Helpers.SomethingWentWrong("GetEventFromString", strEventType);
            }
            return (evt);
        }

        #region [6] public static int Number2AppendFromAlarmType(AlarmType at)
        /// <summary>
        /// Gets the number of bytes to append from the AlarmType
        /// </summary>
        /// <param name="at"></param>
        /// <returns></returns>
        public static int Number2AppendFromAlarmType(AlarmType at)
        {
            // Types with no case here append 0.
            int Number2Append = 0;
            switch (at)
            {
                case AlarmType.ALT_PFAIL:
                case AlarmType.ALT_PRESTORE:
                    Number2Append = 0;
                    break;
                case AlarmType.ALT_SAG:
                case AlarmType.ALT_SURGE:
                case AlarmType.ALT_TRANSIENT:
                    Number2Append = 3;
                    break;
                case AlarmType.ALT_AIRP:
                    Number2Append = 2;
                    break;
                case AlarmType.ALT_TEMP:
                case AlarmType.ALT_HUM:
                    Number2Append = 1;
                    break;
            }
            return (Number2Append);
        }
        #endregion

        #region [7] public static string GetStringFromAlarmType(AlarmType at)
        /// <summary>
        /// Returns a string for an event
        /// </summary>
        /// <param name="at"></param>
        /// <returns></returns>
        public static string GetStringFromAlarmType(AlarmType at)
        {
            string txt = "";
            switch (at)
            {
                case AlarmType.ALT_PFAIL:
                    txt = "Power Failure";
                    break;
                case AlarmType.ALT_PRESTORE:
                    txt = "Power Restore";
                    break;
                case AlarmType.ALT_SAG:
                    txt = "Sag";
                    break;
                case AlarmType.ALT_SURGE:
                    txt = "Surge";
                    break;
                case AlarmType.ALT_TRANSIENT:
                    txt = "Transient";
                    break;
                case AlarmType.ALT_TEMP:
                    txt = "Temperature";
                    break;
                case AlarmType.ALT_HUM:
                    txt = "Humidity";
                    break;
                case AlarmType.ALT_AIRP:
                    txt = "Air Pressure";
                    break;
                default:
                    txt = "Unknown";
                    Helpers.Helpers.SomethingWentWrong("GetStringFromAlarmType", at + "");
                    break;
            }
            return (txt);
        }
        #endregion

        public static AlarmType GetAlarmTypeFromString(string strAlarmType)
        {
            // An unmatched string returns ALT_PRESTORE after being reported; the match ignores
            // case and reads labels from GetStringFromAlarmType.
            AlarmType at = AlarmType.ALT_PRESTORE;
            StringComparison cmp = StringComparison.InvariantCultureIgnoreCase;
            if (strAlarmType.Equals("Power Failure", cmp))
            {
                at = AlarmType.ALT_PFAIL;
            }
            else if (strAlarmType.Equals("Power Restore", cmp))
            {
                at = AlarmType.ALT_PRESTORE;
            }
            else if (strAlarmType.Equals("Sag", cmp))
            {
                at = AlarmType.ALT_SAG;
            }
            else if (strAlarmType.Equals("Surge", cmp))
            {
                at = AlarmType.ALT_SURGE;
            }
            else if (strAlarmType.Equals("Transient", cmp))
            {
                at = AlarmType.ALT_TRANSIENT;
            }
            else if (strAlarmType.Equals("Temperature", cmp))
            {
                at = AlarmType.ALT_TEMP;
            }
            else if (strAlarmType.Equals("Humidity", cmp))
            {
                at = AlarmType.ALT_HUM;
            }
            else if (strAlarmType.Equals("Air Pressure", cmp))
            {
                at = AlarmType.ALT_AIRP;
            }
            else
            {
                Helpers.Helpers.SomethingWentWrong("GetAlarmTypeFromString", strAlarmType);
            }
            return (at);
        }

        public static string GetLabelFromChannelNumber(int chan)
        {
            // Out-of-range numbers, including negatives, give "" rather than throwing; 0 also
            // gives "".
            string label2 = (chan < VChanLabels.Length && chan >= 0) ? VChanLabels[chan] : "";
            return (label2);
        }

        public static string GetLabelFromAnyChannelNumber(int chan)
        {
            // Numbers 1 to 10 match VChanLabels and 11 to 15 add L1, L2, L3, N and G, so 13 gives
            // "L3" and 16 gives "".
            string[] labels = { "",  "L1->L2", "L3->L1", "L1->N", "L1->G", 
                                  "L2->L3", "L2->N", "L2->G", "L3->N", 
                                  "L3->G", "N->G", "L1", "L2", "L3", "N", 
                                  "G" };
            string label = (chan < labels.Length && chan >= 0) ? labels[chan] : "";
            return (label);
        }

        private static string GetShortCurrChanLabel(int chan)
        {
            // Only 1 to 5 map to a name; 0, negatives and 6 or more return the blank slot 0.
            string label = (chan > 0 && chan < 6) ? CShortChanLabels[chan] : CShortChanLabels[0];
            return (label);
        }

        public static string GetLabelFromAlarmChannel(int AlarmChan)
        {
            string retVal = "";
            // AlarmChanLabels has no blank slot, so 0 is "L1-L2" and 9 is "N-G"; anything outside
            // that range gives "".
            if (AlarmChan > -1 && AlarmChan < AlarmChanLabels.Length) retVal = AlarmChanLabels[AlarmChan];
            return (retVal);
        }

        public static int GetChannelFromAlarmLabel(string AlarmChan)
        {
            // Returns 0 when no label matches, the same value as "L1-L2". Matching ignores case
            // and the first hit wins.
            int retVal = 0;
            StringComparison cmp = StringComparison.InvariantCultureIgnoreCase;
            for (int i = 0; i < AlarmChanLabels.Length; i++)
            {
                if (AlarmChan.Equals(AlarmChanLabels[i], cmp))
                {
                    retVal = i;
                    break;
                }
            }
            return (retVal);
        }

        #region IntervalString Functions
        public static string LogIntervalString(byte[] bIntervalValue, int StartingIDX)
        {
            // Reads four bytes at StartingIDX as an Int32 in machine byte order and writes a
            // comment line with a ",," prefix.
            int IntervalValue = BitConverter.ToInt32(bIntervalValue, StartingIDX);
            return (",,LogInterval: "+IntervalValue);
        }

        public static string LogIntervalString(int IntervalValue)
        {
            byte[] bIntervalValue = BitConverter.GetBytes(IntervalValue);
            return (LogIntervalString(bIntervalValue,0));
        }

        public static string LogIntervalString(float IntervalValue)
        {
            // The float's bits are read back as an int, undoing LogIntervalFloatFromString; the
            // float's numeric value is not what gets printed.
            byte[] bIntervalValue = BitConverter.GetBytes(IntervalValue);
            return (LogIntervalString(bIntervalValue, 0));
        }

        public static int LogIntervalFromString(string line)
        {
            // 300 is returned when the text after the first colon does not parse as an int.
            int value = 300;
            // Splits into at most two pieces, so "LogInterval: 60" gives " 60", which
            // Int32.TryParse accepts despite the leading space.
            string[] pieces = line.Split(new char[] { ':' }, 2);
            int outVal = 0;
            if (Int32.TryParse(pieces[1], out outVal)) value = outVal;
            return (value);
        }

        // binary entries hold the interval's int bits in a float field
        public static float LogIntervalFloatFromString(string line)
        {
            // Used as the inverse of LogIntervalString(float): 300 becomes the float whose bits
            // equal the int 300.
            return (BitConverter.ToSingle(BitConverter.GetBytes(LogIntervalFromString(line)), 0));
        }
        #endregion

        #region GetFloatFromStringArray And StringFromFloat
        public static void GetFloatFromStringArray(string[] pieces, int idx, ref float val)
        {
            if (pieces.Length > idx)
            {
                // val keeps its old value when the index is out of range or the piece is empty. A
                // non-empty piece that fails TryParse sets val to 0.
                if (!String.IsNullOrEmpty(pieces[idx])) Single.TryParse(pieces[idx], System.Globalization.NumberStyles.Float, RxCulture, out val);
            }
        }

        public static String StringFromFloat(float val, int? NumDecimals)
        {
            return (StringFromFloat(val, 'F', NumDecimals, null));
        }

        public static String StringFromFloat(float val,char Identifier,int? NumDecimals)
        {
            return (StringFromFloat(val, Identifier, NumDecimals, null));
        }

        public static String StringFromFloat(float val, char Identifier,int? NumDecimals, int? FixedSize)
        {
            string retVal = "";
            if (!Single.IsNaN(val))
            {
                // Builds a .NET format such as "F2" from the identifier and decimals; a null
                // NumDecimals leaves the culture's default precision.
                string format = Identifier.ToString() + ((NumDecimals == null)?"":NumDecimals.Value.ToString());
                // For example, 3.14159 with 'F' and 2 gives "3.14", and a FixedSize of 8 left-pads
                // it to "    3.14". NaN gives "".
                retVal = val.ToString(format, RxCulture);
                if (FixedSize != null) retVal = retVal.PadLeft(FixedSize.Value);
            }
            return (retVal);
        }
        #endregion

        public static void WriteRxFile<T>(RxFile<T> RxF, string FullFileNameAndPath, bool Overwrite) where T : RxEntryType
        {
            // With Overwrite false, CreateNew makes the stream throw if the file already exists.
            FileMode fm = Overwrite ? FileMode.Create : FileMode.CreateNew;
            using (FileStream outLogFile = new FileStream(FullFileNameAndPath, fm, FileAccess.Write))
            {
                // The whole file is built in memory by ToBytes and written in one call.
                byte[] outData = RxF.ToBytes();
                outLogFile.Write(outData, 0, outData.Length);
                outLogFile.Flush();
                outLogFile.Close();
                outLogFile.Dispose();
            }
        }

        public static RxFile<PerDCEntry> CreateSingleDCFromDX(RxFile<PerDXEntry> pDX, string Note)
        {
            // A null source gives a new, empty file object without copying any header.
            RxFile<PerDCEntry> pDC = new RxFile<PerDCEntry>();
            if (pDX != null)
            {
                // The DC header is smaller (80 + 4 + 32 = 116 bytes for version 1), so only the
                // first 116 bytes of the 404-byte DX header are copied.
                pDC.Header = new byte[GetHeaderSizeWithVersion<PerDCEntry>(1)];
                Array.Copy(pDX.Header, pDC.Header, pDC.Header.Length);
                byte[] bytes = Helpers.Helpers.StringToFixedSizeByteArray(Note, 32, true);
                // The note bytes are written at offset 84 of the new header, over the copied DX
                // bytes.
                Array.Copy(bytes, 0, pDC.Header, 84, bytes.Length);
                foreach (PerDXEntry dx in pDX.Entries)
                {
                    PerDCEntry dc = new PerDCEntry();
                    dc.EntryDateTime = dx.EntryDateTime;
                    // A log-interval entry keeps only the first channel's min value.
                    if (dx.isLogInterval)
                    {
                        dc.minval = dx.mmavals[0].minval;
                    }
                    else
                    {
                        // Other entries add each channel's max, min and average onto the new
                        // entry's fields, giving sums, not means. Averages of 1.5 and 2.0 give an
                        // avgval of 3.5.
                        foreach (fMMAType mma in dx.mmavals)
                        {
                            dc.maxval += mma.maxval;
                            dc.minval += mma.minval;
                            dc.avgval += mma.avgval;
                        }
                    }
                    pDC.Entries.Add(dc);
                }
            }
            return (pDC);
        }

        public static float InvalidMarkerFloat
        {
            // A fresh float is built from these four bytes in machine byte order on each read;
            // isInvalidMarkerFloat compares against the same bytes.
            get { return (BitConverter.ToSingle(new byte[] { 0xff, 0xff, 0xff, 0x7f }, 0)); }
        }

        public static bool isInvalidMarkerFloat(float val)
        {
            // The check compares bytes rather than floats, so only this exact bit pattern counts;
            // other bit patterns, even NaN ones, return false.
            bool retVal = true;
            byte[] iMF = { 0xff, 0xff, 0xff, 0x7f };
            byte[] bVal = BitConverter.GetBytes(val);
            for (int i = 0; i < bVal.Length & i < iMF.Length; i++)
            {
                if (iMF[i] != bVal[i])
                {
                    retVal = false;
                    break;
                }
            }
            return (retVal);
        }

        public static int GetNumberofDecimals<T>() where T : RxEntryType
        {
            // The same value is returned for every entry type; T does not affect it.
            int retVal = 2;
            return (retVal);
        }

        public static int GetHeaderSize<T>() where T : RxEntryType
        {
            return (GetHeaderSizeWithVersion<T>(1));
        }

        public static int GetHeaderSizeWithVersion<T>(int PeripheralVersion) where T : RxEntryType
        {
            // Every type starts at 80 bytes and adds an amount by type; types not listed stay at
            // 80.
            int retVal = 80;
            Type entryType = typeof(T);
            if (entryType.Equals(typeof(SnapshotIDEntry))) retVal+=4;
            if (entryType.Equals(typeof(SnapshotEntry))) retVal += 4;
            if (entryType.Equals(typeof(EventLogEntry))) retVal += 3;
            int ExtraBytesWithVersion1 = 4;
            // Peripheral types get 4 bytes, plus 32 when the version is above 0. So PerTHEntry
            // takes 116 at version 1 and 84 at version 0.
            if (PeripheralVersion > 0) ExtraBytesWithVersion1 += 32;
            if (entryType.Equals(typeof(PerTHEntry))) retVal+=ExtraBytesWithVersion1;
            if (entryType.Equals(typeof(PerAPEntry))) retVal+=ExtraBytesWithVersion1;
            if (entryType.Equals(typeof(PerDCEntry))) retVal+=ExtraBytesWithVersion1;
            if (entryType.Equals(typeof(PerHTEntry))) retVal+=ExtraBytesWithVersion1;
            if (entryType.Equals(typeof(PerDAEntry))) retVal+=ExtraBytesWithVersion1;
            // PerDXEntry is 404 bytes whatever the version.
            if (entryType.Equals(typeof(PerDXEntry))) retVal += 324;
            if (entryType.Equals(typeof(FundamentalVectorEntry))) retVal += 4;
            if (entryType.Equals(typeof(SymmetricalComponentEntry))) retVal += 4;
            if (entryType.Equals(typeof(FieldNoteEntry))) retVal += 4;
            if (entryType.Equals(typeof(ACFreqEntry))) retVal += 4;
            // The HFE types replace the size with 62 instead of adding to 80.
            if (entryType.Equals(typeof(HFECEntry))) retVal = 62;
            if (entryType.Equals(typeof(HFEHEntry))) retVal = 62;
            if (entryType.Equals(typeof(HFELEntry))) retVal = 62;
            return (retVal);
        }

        public static T CreateLogInterval<T>(uint LogInterval) where T : RxEntryType,new()
        {
            T t = new T();
            List<byte> loggerValues = new List<byte>();
            // The entry bytes are uint.MaxValue followed by the interval, each 4 bytes in machine
            // order.
            loggerValues.AddRange(BitConverter.GetBytes(uint.MaxValue)); 
            loggerValues.AddRange(BitConverter.GetBytes(LogInterval));
            // Zero-pads to the entry's MinimumSize so that ParseByteData has a full record; if
            // MinimumSize is 8 or less, the 8 bytes are parsed unpadded.
            while (loggerValues.Count < t.MinimumSize)
            {
                loggerValues.Add(0);
            }
            t.ParseByteData(loggerValues.ToArray(), 0);
            return (t);
        }
    }
}
