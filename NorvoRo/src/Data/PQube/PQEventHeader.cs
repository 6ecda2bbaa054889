using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using NorvoRo.Logs;

namespace NorvoRo.Data.PQube
{
    /// <summary>
    /// The summary text of one PQube event (*Event.txt): "Name: Value" lines like the headers of the PQube csv files,
    ///   Event Type: Voltage Sag          (Snapshot, Voltage Sag, Voltage Swell, Interruption, Phase Current Trigger, Waveshape Change)
    ///   Event Date and Time: 2010/11/19 10:07:30.250
    ///   Channel: L1-N
    ///   Duration (s): 0.120
    ///   Worst Value: 84.5
    ///   Nominal: 120
    /// Its waveform csv files are in the Spreadsheets folder beside the folder of the text.
    /// </summary>
    public class PQEventHeader
    {
        /// <summary>
        /// Order matters: entry i is cast to PQubeEventType value i + 1, so it must line up with
        /// the enum after None.
        /// </summary>
        private static string[] EventTypeNames = { "Snapshot", "Voltage Sag", "Voltage Swell", "Interruption", "Phase Current Trigger", "Waveshape Change" };

        public PQubeEventType EventType = PQubeEventType.None;
        public DateTime EventDateTime = DateTime.MinValue;
        public bool hasDataFiles = false;
        /// <summary>
        /// Event.log lines of the event, one EventID each
        /// </summary>
        public List<string> EventStrings = new List<string>();

        /// <summary>
        /// Reads one event summary. EventID advances once per line added: two lines for an
        /// interruption, one for a sag, surge or current trigger, none otherwise.
        /// </summary>
        public void ParseEventTxt(FileInfo eventTxt, ref int EventID)
        {
            CultureInfo en = LogHelpers.RxCulture;
            DataTable dtHeaders = PQubeFunctions.ParsePQubeFile(eventTxt.FullName, "\"").Tables["Headers"];
            string type = PQube2NorvoRo.GetHeaderValue(dtHeaders, "Event Type", "");
            // Matched case-insensitively. An unknown type leaves EventType at None.
            for (int i = 0; i < EventTypeNames.Length; i++)
                if (type.Equals(EventTypeNames[i], StringComparison.InvariantCultureIgnoreCase)) EventType = (PQubeEventType)(i + 1);
            // Accepts times with or without milliseconds. A failed parse sets EventDateTime to
            // MinValue.
            string[] formats = { PQubeFunctions.PQubeDateFormat, PQubeFunctions.PQubeDateFormat + ".fff" };
            DateTime.TryParseExact(PQube2NorvoRo.GetHeaderValue(dtHeaders, "Event Date and Time", ""), formats, en, DateTimeStyles.None, out EventDateTime);
            // The Spreadsheets folder sits beside the folder that holds the text file, not inside
            // it.
            string EventSpreadsheetDir = Path.Combine(eventTxt.Directory.Parent.FullName, "Spreadsheets");
            hasDataFiles = Directory.Exists(EventSpreadsheetDir) && Directory.GetFiles(EventSpreadsheetDir, "*Waveform*.csv", SearchOption.AllDirectories).Length > 0;

            string eventText = (EventType == PQubeEventType.Sag) ? "RMS Sag" : (EventType == PQubeEventType.Surge) ? "RMS Surge" :
                (EventType == PQubeEventType.CurrentTrigger) ? "Current Trigger" : (EventType == PQubeEventType.Interruption) ? "Power Failure" : "";
            // Snapshots, waveshape changes and unknown types return here with no event line.
            if (eventText == "") return;
            // Channel names ending in "-E" are looked up as "-G". The returned index is shifted up
            // by one.
            int channel = LogHelpers.GetChannelFromAlarmLabel(PQube2NorvoRo.GetHeaderValue(dtHeaders, "Channel", "L1-N").Replace("-E", "-G")) + 1;
            double duration, worst, nominal;
            double.TryParse(PQube2NorvoRo.GetHeaderValue(dtHeaders, "Duration (s)", "0"), NumberStyles.Any, en, out duration);
            double.TryParse(PQube2NorvoRo.GetHeaderValue(dtHeaders, "Worst Value", "0"), NumberStyles.Any, en, out worst);
            double.TryParse(PQube2NorvoRo.GetHeaderValue(dtHeaders, "Nominal", "0"), NumberStyles.Any, en, out nominal);
            string date = EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", en);
            // The restore line is stamped start plus duration. Other events write the duration in
            // milliseconds with no decimals, so 0.120 s prints as 120.
            if (EventType == PQubeEventType.Interruption)
            {
                EventStrings.Add(date + "\t" + EventID++ + "\tPower Failure\t" + channel);
                EventStrings.Add(EventDateTime.AddSeconds(duration).ToString("MMM dd, yy HH:mm:ss.fff", en) + "\t" + EventID++ + "\tPower Restore\t" + channel);
            }
            else
                EventStrings.Add(string.Format(en, "{0}\t{1}\t{2}\t{3}\t{4:F0}\t{5:F0}\t{6:F0}", date, EventID++, eventText, channel, worst, duration * 1000, nominal));
        }
    }
}
