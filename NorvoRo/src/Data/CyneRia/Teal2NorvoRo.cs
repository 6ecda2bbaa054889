/*
 * Converts a loaded TealSite into NorvoRo logs: trending data goes to RMS logs through the
 * Trending object, and the event list becomes tab-separated Event.log lines. ConvertToNorvoRo
 * builds the Event.log text in memory and parses it back into the RxSite.
 * ConvertAndOutputToNorvoRo writes the RMS logs, Event.log and ES files into a directory. Both
 * call WriteEventLog, so the Event.log body is the same on either path; only the ES files depend
 * on the directory. Every file starts with a header made by CreateRxHeader and written by
 * WriteRxHeader.
 */
using System;
using System.Globalization;
using System.Data.OleDb;
using System.Linq;
using NorvoRo.Logs;

namespace NorvoRo.Data.CyneRia
{
    public static class Teal2NorvoRo
    {
        /// <summary>
        /// The same conversion into the RMSC, RMSV and EventLog of the site (no ES files: the site keeps no waveforms)
        /// </summary>
        public static void ConvertToNorvoRo(TealSite ts, RxSite rs)
        {
            Trending td = ts.TrendDat;
            // Trending rows are copied into the site first; the Event.log is then built exactly as
            // on disk, but into a StringWriter.
            td.ToRxSite(rs);
            System.IO.StringWriter eventLog = new System.IO.StringWriter();
            // The log interval is LogSample times 60, truncated to an integer and passed as text,
            // so a LogSample of 0.25 gives "15" and 1.5 gives "90".
            WriteRxHeader(eventLog, "Event.log", td.Header.SerialNumber, td.Header.LocationID, td.Header.DeviceName, "CyneRia", "" + (int)(td.LogSample * 60));
            // With a null OutDirectory the Swell Snapshot lines are still written, so this
            // in-memory log gets the same indexes as the file version.
            WriteEventLog(ts, eventLog, null);
            rs.EventLog = new EventLogFile();
            rs.EventLog.OriginalFilename = "Event.log";
            // The whole text, header included, is parsed from offset 0, so rs.EventLog is filled
            // from the same layout that ConvertAndOutputToNorvoRo writes to disk.
            rs.EventLog.ParseASCIIData(eventLog.ToString(), new Logs.Entries.LogHeaderEntry(typeof(Logs.Entries.EventLogEntry)), 0);
        }

        public static void ConvertAndOutputToNorvoRo(TealSite ts, string OutDirectory)
        {
            Trending td = ts.TrendDat;
            // RMS logs are written by the Trending object itself; this class only produces
            // Event.log and the ES files.
            td.WriteToRMSLogs(OutDirectory);
            // write to the event.log begining
            System.IO.StreamWriter eventLog = CreateRxFileWithHeader(System.IO.Path.Combine(OutDirectory, "Event.log"), td.Header.SerialNumber, td.Header.LocationID, td.Header.DeviceName, "CyneRia", "" + (int)(td.LogSample * 60));
            WriteEventLog(ts, eventLog, OutDirectory);
            eventLog.Flush();
            eventLog.Close();
            eventLog.Dispose();
        }

        /// <summary>
        /// Writes the Event.log lines after its header, and the ES files into OutDirectory unless it is null
        /// </summary>
        private static void WriteEventLog(TealSite ts, System.IO.TextWriter eventLog, string OutDirectory)
        {
            // These switches never change: useSwellDat gives the second waveform set its own ES
            // file, and usePLDat closes every Power Loss with Power Restore lines.
            bool useSwellDat = true;
            bool usePLDat = true;
            bool usePriCycleDur = false;

            Trending td = ts.TrendDat;
            AllEvents ae = ts.AllEventsDat;
            eventLog.WriteLine(",,NewPeakDur: {0}", 0);
            // The earliest date is used for the start lines and the latest for the closing Stop
            // and System ShutDown lines.
            DateTime[] minMaxDates = TealSite.GetMinMaxDates(ts, true);
            DateTime minDate = minMaxDates[0];
            DateTime maxDate = minMaxDates[1];
            
            // The opening lines use the fixed indexes 0, 1 and 2 and a timestamp in whole seconds;
            // event lines further down add .fff milliseconds.
            eventLog.WriteLine("{0}\t{1}\tSystem Power-Up", minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture), 0); 
            eventLog.WriteLine("{0}\t{1}\tStart", minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture),1);
            // The master frequency is written as the literal 60.000, whatever the recorded data
            // holds.
            eventLog.WriteLine(",,,,{0}\t{1}\tMaster AC Freq\t{2}", minDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture), 2, "60.000");
            // Next free Event.log index; each line below takes it and then increments it, so
            // indexes stay unique and consecutive up to System ShutDown.
            int lastLogEventIDX = 3;
            // Each event can add up to three groups, in this order: trigger lines, snapshot lines
            // for its waveform sets, then Power Restore lines. This order decides which indexes
            // each group gets.
            for (int i = 0; i < ae.Events.Count; i++) // go through each one and determine if it is an add to event.log, or an event snapshot
            {
                EventEntry e = ae.Events[i];
                if (e.Trigger == "Subcycle")
                {
                    double duration = 1.0;
                    // Only the text before the first tab is parsed. InvariantCulture keeps '.' as
                    // the decimal separator on any machine, and a failed parse sets duration to 0
                    // and skips the scaling.
                    string[] temp = e.Duration.Split('\t');
                    string csDur = temp[0];
                    if (Double.TryParse(csDur, NumberStyles.Any, CultureInfo.InvariantCulture, out duration))
                    {
                        // Example: "0.5" becomes 0.5 / 60 * 1000 * 1000 = 8333.33, which is
                        // written rounded as 8333.
                        duration = duration / 60.0 * 1000 * 1000;
                    }

                    // usePriCycleDur is false, so Subcycle events add no Transient lines and reach
                    // Event.log only through their snapshot lines.
                    if (usePriCycleDur)
                    {
                        // Each phase gets its own line, in A, B, C order, with the tags 3, 6 and 8
                        // and the matching MinPhase slot 0, 1 or 2.
                        eventLog.WriteLine("{0}\t{1}\tTransient\t3\t{2}\t{3}\t{4}\t0\t0", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.AVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.MinPhase[0], 0), Math.Round(e.AVolts.Avg, 0));
                        lastLogEventIDX++;
                        eventLog.WriteLine("{0}\t{1}\tTransient\t6\t{2}\t{3}\t{4}\t0\t0", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.BVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.MinPhase[1], 0), Math.Round(e.BVolts.Avg, 0));
                        lastLogEventIDX++;
                        eventLog.WriteLine("{0}\t{1}\tTransient\t8\t{2}\t{3}\t{4}\t0\t0", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.CVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.MinPhase[2], 0), Math.Round(e.CVolts.Avg, 0));
                        lastLogEventIDX++;
                    }
                }
                else if (e.Trigger == "Voltage Sag")
                {
                    double duration = 50.0;
                    string[] temp = e.Duration.Split('\t');
                    string dString = temp[0];
                    // Sag durations are multiplied by 1000, so "0.25" is written as 250; a failed
                    // parse writes 0.
                    if (Double.TryParse(dString, NumberStyles.Any, CultureInfo.InvariantCulture, out duration)) duration *= 1000;

                    // Sag lines give each phase's minimum, the duration and the phase average,
                    // each rounded to a whole number.
                    eventLog.WriteLine("{0}\t{1}\tRMS Sag\t3\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.AVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.AVolts.Avg, 0));
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tRMS Sag\t6\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.BVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.BVolts.Avg, 0));
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tRMS Sag\t8\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.CVolts.Min, 0), Math.Round(duration, 0), Math.Round(e.CVolts.Avg, 0));
                    lastLogEventIDX++;

                }
                else if (e.Trigger == "Voltage Swell")
                {
                    double duration = 50.0;
                    string[] temp = e.Duration.Split('\t');
                    string dString = temp[0];
                    if (Double.TryParse(dString, NumberStyles.Any, CultureInfo.InvariantCulture, out duration)) duration *= 1000;

                    // Swell lines follow the sag layout but give each phase's maximum instead of
                    // its minimum.
                    eventLog.WriteLine("{0}\t{1}\tRMS Surge\t3\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.AVolts.Max, 0), Math.Round(duration, 0), Math.Round(e.AVolts.Avg, 0));
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tRMS Surge\t6\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.BVolts.Max, 0), Math.Round(duration, 0), Math.Round(e.BVolts.Avg, 0));
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tRMS Surge\t8\t{2}\t{3}\t{4}", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX, Math.Round(e.CVolts.Max, 0), Math.Round(duration, 0), Math.Round(e.CVolts.Avg, 0));
                    lastLogEventIDX++;

                }

                 // This is a separate if rather than else-if, but the trigger strings are
                 // distinct, so at most one trigger branch runs per event.
                 if (e.Trigger == "Power Loss")
                {
                    // add entrys to the event.log
                    DateTime eventStart = e.EventDateTime;
                    // Power Failure is stamped at the event start; the matching Power Restore
                    // lines come later in this same iteration, after any snapshot lines.
                    eventLog.WriteLine("{0}\t{1}\tPower Failure\t3", eventStart.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tPower Failure\t6", eventStart.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                    lastLogEventIDX++;
                    eventLog.WriteLine("{0}\t{1}\tPower Failure\t8", eventStart.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                    lastLogEventIDX++;
                    // finish out the power failure event the next time we know the power has been restored. 
                }

                 // Snapshots depend only on the waveform sets, not on the trigger, so an event of
                 // any type that carries waveforms adds snapshot lines.
                 if ((e.FirstSet.Count == 0) && (e.SecondSet.Count == 0))
                 {
                     // no waveforms, needs snapshot do not export
                 }
                 else
                 {
                     // write a snapshot for it
                     string id = "CyneRia";
                     if (e.FirstSet.Count != 0)
                     {
                         // The ES file number is the current counter, so ES7.dat pairs with the
                         // Swell Snapshot line of index 7. The using statement is the body of this
                         // if.
                         if (OutDirectory != null)
                         using (System.IO.StreamWriter snapshotWriter = CreateRxFileWithHeader(System.IO.Path.Combine(OutDirectory, ("ES" + lastLogEventIDX + ".dat")), td.Header.SerialNumber, td.Header.LocationID, td.Header.DeviceName, id))
                         {
                             // With useSwellDat true, the first set is written with (true, false)
                             // and the second set below with (false, true), as two separate ES
                             // files.
                             e.WriteToRxESFile(snapshotWriter, true, !useSwellDat);
                             snapshotWriter.Flush();
                         }
                         // write an event log entry for this snapshot
                         eventLog.WriteLine("{0}\t{1}\tSwell Snapshot", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                         lastLogEventIDX++;
                     }
                     // When both sets exist, the event gets two snapshot lines and two ES files
                     // with consecutive numbers.
                     if (useSwellDat && (e.SecondSet.Count != 0))
                     {
                         if (OutDirectory != null)
                         using (System.IO.StreamWriter snapshotWriter = CreateRxFileWithHeader(System.IO.Path.Combine(OutDirectory, ("ES" + lastLogEventIDX + ".dat")), td.Header.SerialNumber, td.Header.LocationID, td.Header.DeviceName, id))
                         {
                             e.WriteToRxESFile(snapshotWriter, false, true);
                             snapshotWriter.Flush();
                         }
                         // write an event log entry for this snapshot
                         eventLog.WriteLine("{0}\t{1}\tSwell Snapshot", e.EventDateTime.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                         lastLogEventIDX++;
                     }
                 }

                  if (usePLDat)
                  {
                      if (e.Trigger == "Power Loss")
                      {
                          // add entrys to the event.log
                          double duration = 1.0;
                          double cyclesPerSecond = 60.0;
                          string durString = e.Duration;
                          int pos = 0;
                          string [] temp = durString.Split('\t');
                          string dString = temp[0];
                          // The unit after the tab picks the scaling: "3\tseconds" gives 3000 ms,
                          // "30\tcycle" gives 30 / 60 * 1000 = 500 ms, and a missing or other unit
                          // leaves the parsed number as milliseconds.
                          bool success = Double.TryParse(dString, NumberStyles.Any, CultureInfo.InvariantCulture, out duration);
                          if ((temp.Length > 1) && (temp[1].Equals ("seconds")))
                          {// time is seconds, convert to ms
                              duration = duration * 1000;
                          }
                          else  if ((temp.Length > 1) && (temp[1].Equals("cycle")))
                          {// time is cycles, convert to ms
                              duration = duration / cyclesPerSecond * 1000;
                          }
                          else
                              pos = 1;

                          DateTime eventStart = e.EventDateTime;
                          // Restore time is the start plus the duration, e.g. a start at
                          // 10:00:00.000 with 500 ms gives 10:00:00.500.
                          DateTime eventEnd = e.EventDateTime.AddMilliseconds(duration);
                         
                          eventLog.WriteLine("{0}\t{1}\tPower Restore\t3", eventEnd.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                          lastLogEventIDX++;
                          eventLog.WriteLine("{0}\t{1}\tPower Restore\t6", eventEnd.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                          lastLogEventIDX++;
                          eventLog.WriteLine("{0}\t{1}\tPower Restore\t8", eventEnd.ToString("MMM dd, yy HH:mm:ss.fff", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
                          lastLogEventIDX++;
                
                      }
                  }
            }
            // The closing lines use the latest date and take the two indexes after the last event
            // line.
            eventLog.WriteLine("{0}\t{1}\tStop", maxDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
            lastLogEventIDX++;
            eventLog.WriteLine("{0}\t{1}\tSystem ShutDown", maxDate.ToString("MMM dd, yy HH:mm:ss", NorvoRo.Logs.LogHelpers.RxCulture), lastLogEventIDX);
            lastLogEventIDX++;
        }

        private static void CreateRxSite(string outpath)
        {
        }

        /// <summary>
        /// Opens the file, creating or overwriting it, writes the header and returns the open
        /// writer, which the caller must close. ES files pass no LogInterval, so their header has
        /// no LogInterval line.
        /// </summary>
        public static System.IO.StreamWriter CreateRxFileWithHeader(string FullFilename, string EPAID, string SiteID, string Version, string Model, string LogInterval = "")
        {
            System.IO.StreamWriter sw = new System.IO.StreamWriter(FullFilename);
            sw.AutoFlush = true;
            WriteRxHeader(sw, FullFilename, EPAID, SiteID, Version, Model, LogInterval);
            return sw;
        }
        private static void WriteRxHeader(System.IO.TextWriter sw, string FullFilename, string EPAID, string SiteID, string Version, string Model, string LogInterval)
        {
            // The optional LogInterval line is written right after the header text.
            var theHeader = CreateRxHeader(FullFilename, EPAID, SiteID, Version, Model);
            sw.Write(theHeader.ToASCII());
            if(!String.IsNullOrEmpty(LogInterval))
                sw.WriteLine( ",,LogInterval: {0}",LogInterval);
        }
        public static Logs.Entries.EventLogHeaderEntry CreateRxHeader(string FullFilename, string EPAID, string SiteID, string Version, string Model)
        {
            var headerEvent = new Logs.Entries.EventLogHeaderEntry();
            // GetFileName strips the directory, so a full output path still records just
            // "Event.log" or "ESn.dat".
            headerEvent.m_Filename = System.IO.Path.GetFileName(FullFilename);
            headerEvent.m_EPAID = EPAID;
            headerEvent.m_SiteID = SiteID;
            headerEvent.m_EPAVersion = Version;
            headerEvent.m_Model = Model;
            headerEvent.OnlyBareASCIIHeaders = true;
            return headerEvent; 
        }
    }
}
