/*
 * Reads one event record from a tab-separated text stream into summary fields and lists of sample
 * rows, and can write those samples back out as tab-separated lines. ParseEventHeaderFrom consumes
 * "label\tvalue" lines until a blank line, filling the date/time, trigger, frequency and per-phase
 * MMA triples. After that, the reader is positioned for ParseEventDataFrom, which appends sample
 * rows to whichever list it is given. WriteToRxESFile reads FirstSet and SecondSet back, and
 * CompareTo orders events by the parsed EventDateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace NorvoRo.Data.CyneRia
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    /// <summary>
    /// Holds the minimum, maximum and average of one quantity. The parameterless constructor leaves
    /// Min at the largest double, Max at the most negative double and Avg at NaN until something
    /// assigns them.
    /// </summary>
    public class MMA
    {
        public double Min = Double.MaxValue;
        public double Max = Double.MinValue;
        public double Avg = double.NaN;

        public MMA() { }

        public MMA(double min, double max, double avg)
        {
            Min = min; Max = max; Avg = avg;
        }

        /// <summary>
        /// Uses "N3" under the current thread culture, so group and decimal separators follow that
        /// culture: in en-US, 1234.5 becomes "1,234.500". The three fields are tab-separated.
        /// </summary>
        public string ToLogString()
        {
            return String.Format("{0}\t{1}\t{2}", Min.ToString("N3"), Max.ToString("N3"), Avg.ToString("N3"));
        }
        public override string ToString()
        {
            // Uses default double formatting joined by ", ", so unset fields show as the extreme
            // values and NaN.
            return string.Format("{0}, {1}, {2}", Min, Max, Avg);
        }
    }
    /// <summary>
    /// Events compare by EventDateTime, so sorting a list of them puts unparsed (MinValue) events
    /// first.
    /// </summary>
    public class EventEntry : IComparable<EventEntry>
    {
        private TealHeader Header = new TealHeader();
        /// <summary>
        /// Upper bound on how many non-blank lines one ParseEventDataFrom call reads.
        /// </summary>
        public const int NumberOfDataPoints = 640;

        public String EventCaptureStart = "";
        public String EventCaptureFinish = "";
        /// <summary>
        /// Stays DateTime.MinValue unless both the date and the time lines are seen. A failed
        /// TryParseExact also resets it to MinValue.
        /// </summary>
        public DateTime EventDateTime = DateTime.MinValue;
        public String Trigger = "";
        public string Duration = "";
        /// <summary>
        /// The extreme defaults remain only when no matching line appears. A present but
        /// unparseable value becomes 0, because TryParse writes 0 on failure.
        /// </summary>
        public Double MinFrequency = Double.MaxValue;
        public Double MaxFrequency = Double.MinValue;

        /// <summary>
        /// Voltage triples start with the MMA sentinels, while current triples start at zeros, so
        /// absent current lines read as 0.
        /// </summary>
        public MMA AVolts = new MMA();
        public MMA BVolts = new MMA();
        public MMA CVolts = new MMA();
        public MMA ACurrent = new MMA(0, 0, 0);
        public MMA BCurrent = new MMA(0, 0, 0);
        public MMA CCurrent = new MMA(0, 0, 0);
        /// <summary>
        /// Each array holds three entries, filled from the first three tab fields of its header
        /// line.
        /// </summary>
        public double[] Delta = new double[3];
        public double[] MinPhase = new double[3];
        public double[] MaxPhase = new double[3];

        public List<EventDataEntry> FirstSet = new List<EventDataEntry>();
        public List<EventDataEntry> SecondSet = new List<EventDataEntry>();

        /// <summary>
        /// A non-empty OptionalOOPSFirstLine is treated as the first header line in place of a
        /// read, for a caller that already consumed that line from the stream.
        /// </summary>
        public void ParseEventHeaderFrom(StreamReader sr, string OptionalOOPSFirstLine)
        {
            string EventDate = "";
            string EventTime = "";
            // The format is 12-hour with an AM/PM designator, parsed invariantly and taken as
            // local time: a time field of "02:30:05 PM" yields 14:30:05.
            string TimeFormat = "MM/dd/yyyy hh:mm:ss tt";

            int i = 0;

            string line = OptionalOOPSFirstLine;
            string LastLine = "";
            // Stops at end of stream, after 18 non-blank lines, or at the first blank line. Blank
            // lines are never counted.
            while (!sr.EndOfStream && i < 18)
            {
                // On the first pass with a supplied first line, i is 0, so that line is used
                // instead of reading. Every later pass reads from the stream.
                if (OptionalOOPSFirstLine == "" || i > 0)
                    line = sr.ReadLine();

                // A blank line ends the header. Breaking here leaves the reader just past it, so
                // the next read starts the sample data.
                if (line != "")
                {
                    i++;

                    // Things we know:
                    // 1. First two lines of every event are Event Date and Event Time
                    // 2. After that it seems to be very random
                    string[] tsplit = line.Split(new char[] { '\t' }, 2);
                    // Each label check includes the trailing tab, so a match guarantees tsplit has
                    // a second element. The split keeps any further tabs inside that second
                    // element.
                    if (line.StartsWith("Event Capture Start\t"))
                    {
                        EventCaptureStart = tsplit[1];
                    }
                    else if (line.StartsWith("Event Capture Finish\t"))
                    {
                        EventCaptureFinish = tsplit[1];
                    }
                    else if (line.StartsWith("Event Date\t"))
                    {
                        EventDate = tsplit[1];

                        // The parse is attempted after both the date and the time lines, so it
                        // succeeds whichever of the two arrives last.
                        if (EventDate != "" && EventTime != "")
                            DateTime.TryParseExact(EventDate + " " + EventTime, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out EventDateTime);
                    }
                    else if (line.StartsWith("Event Time\t"))
                    {
                        EventTime = tsplit[1];

                        if (EventDate != "" && EventTime != "")
                            DateTime.TryParseExact(EventDate + " " + EventTime, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out EventDateTime);
                    }
                    else if (line.StartsWith("Event Trigger\t"))
                    {
                        Trigger = tsplit[1];
                    }
                    else if (line.StartsWith("Duration\t"))
                    {
                        Duration = tsplit[1];
                    }
                    else if (line.StartsWith("Min. Frequency\t"))
                    {
                        // Only the first tab field of the remainder is the number; any further
                        // columns on the line are ignored.
                        string key = tsplit[1].Split(new char[] { '\t' }, 2)[0];
                        Double.TryParse(key, NumberStyles.Any, CultureInfo.InvariantCulture, out MinFrequency);
                    }
                    else if (line.StartsWith("Max. Frequency\t"))
                    {
                        string key = tsplit[1].Split(new char[] { '\t' }, 2)[0];
                        Double.TryParse(key, NumberStyles.Any, CultureInfo.InvariantCulture, out MaxFrequency);
                    }
                    else if (line.StartsWith("RMS Voltage\t"))
                    {
                        // Fields are taken in A, B, C order. A line with fewer than three tab
                        // fields throws IndexOutOfRangeException on the missing index.
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        // Passing MMA fields by reference works because MMA is a class and Avg is
                        // a plain field, so the parsed value lands in the shared object.
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out AVolts.Avg);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BVolts.Avg);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CVolts.Avg);
                    }
                    else if (line.StartsWith("Min. Voltage\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out AVolts.Min);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BVolts.Min);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CVolts.Min);
                    }
                    else if (line.StartsWith("Max. Voltage\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out AVolts.Max);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BVolts.Max);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CVolts.Max);
                    }
                    else if (line.StartsWith("RMS Current\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out ACurrent.Avg);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BCurrent.Avg);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CCurrent.Avg);
                    }
                    else if (line.StartsWith("Min. Current\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out ACurrent.Min);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BCurrent.Min);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CCurrent.Min);
                    }
                    else if (line.StartsWith("Max. Current\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out ACurrent.Max);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out BCurrent.Max);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out CCurrent.Max);
                    }
                    else if (line.StartsWith("Max. Delta\t"))
                    {
                        // Delta, MinPhase and MaxPhase use the same three-column layout as the
                        // voltage and current lines.
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out Delta[0]);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out Delta[1]);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out Delta[2]);
                    }
                    else if (line.StartsWith("Min. Phase\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out MinPhase[0]);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out MinPhase[1]);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out MinPhase[2]);
                    }
                    else if (line.StartsWith("Max. Phase\t"))
                    {
                        string[] VVals = tsplit[1].Split(new char[] { '\t' });
                        Double.TryParse(VVals[0], NumberStyles.Any, CultureInfo.InvariantCulture, out MaxPhase[0]);
                        Double.TryParse(VVals[1], NumberStyles.Any, CultureInfo.InvariantCulture, out MaxPhase[1]);
                        Double.TryParse(VVals[2], NumberStyles.Any, CultureInfo.InvariantCulture, out MaxPhase[2]);
                    }

                    LastLine = line;
                    continue;
                }
                else
                {
                    break;
                }
            }

            // Any non-empty trigger outside the four known names is reported through
            // Helpers.SomethingWentWrong. An empty trigger is not reported.
            if (Trigger != "" && Trigger != "Subcycle" && Trigger != "Voltage Sag" && Trigger != "Power Loss" && Trigger != "Voltage Swell")
            {
                Helpers.SomethingWentWrong("EventEntry.ParseEventHeaderFrom", "New Teal Event Trigger: '" + Trigger + "'");
            }
        }
        /// <summary>
        /// Appends to dset rather than replacing it, so calling twice with the same list
        /// accumulates rows. Blank lines are skipped and not counted toward the 640 limit.
        /// </summary>
        public void ParseEventDataFrom(StreamReader sr, List<EventDataEntry> dset)
        {
            int i = 0;
            string line = "";
            while (!sr.EndOfStream && i < NumberOfDataPoints)
            {
                line = sr.ReadLine();
                if (line != "")
                {
                    i++;

                    EventDataEntry ede = new EventDataEntry();
                    // The entry is still added when ParseLine reports failure, so dset keeps one
                    // row per non-blank line read.
                    bool parsed = ede.ParseLine(line);
                    if (!parsed)
                    {
                        Helpers.SomethingWentWrong("EventEntry.ParseEventDataFrom", "Failed to parse the EventDataEntry line");
                    }
                    dset.Add(ede);
                }
            }
        }

        /// <summary>
        /// IsValidEvent is never changed, so the method returns false on every path. Its output
        /// depends only on the two flags and the two lists.
        /// </summary>
        [Obsolete("This function should be exchanged for a conversion to RxSite parts")]
        public bool WriteToRxESFile(StreamWriter sw, bool IncludeFirstSet, bool IncludeSecondSet)
        {
            bool IsValidEvent = false;
            bool b_OutputSet1 = IncludeFirstSet;
            bool b_OutputPadding = false;
            bool b_Set2 = IncludeSecondSet;

            double zero = 0.0;
            // Writes every second sample. For 640 samples, indices 0, 2, …, 638 give 320 lines;
            // for 5 samples, indices 0, 2 and 4 give 3 lines.
            int WhenRxSitePrintsNewLine = 2;
            int PrintCounter = 0;
            if (b_OutputSet1)
            {
                for (int t = 0; (t) < FirstSet.Count; t += WhenRxSitePrintsNewLine)
                {
                    EventDataEntry ed = FirstSet[t];

                    string towrite = "";
                    // Each output line has 15 "N1" columns under the current culture. A is the 3rd
                    // column, B the 6th and C the 8th, and all other columns are 0.0.
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.A.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.B.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.C.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1");
                    sw.WriteLine(towrite);
                    PrintCounter++;
                }
            }

            if (b_OutputPadding)
            {
                for (int t = 0; (t) < 32; t++)
                {
                    EventDataEntry ed = FirstSet[FirstSet.Count - 1];

                    string towrite = "";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.A.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.B.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.C.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1");
                    sw.WriteLine(towrite);
                    PrintCounter++;
                }

                if (SecondSet.Count > 0)
                {
                    for (int t = 0; (t) < 32; t++)
                    {
                        EventDataEntry ed = SecondSet[0];

                        string towrite = "";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += ed.A.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += ed.B.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += ed.C.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1") + "\t";
                        towrite += zero.ToString("N1");
                        sw.WriteLine(towrite);
                        PrintCounter++;
                    }
                }
            }

            // The second set uses the same stride and column layout as the first, written after
            // it.
            if (b_Set2)
            {
                for (int t = 0; (t) < SecondSet.Count; t += WhenRxSitePrintsNewLine)
                {
                    EventDataEntry ed = SecondSet[t];

                    string towrite = "";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.A.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.B.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += ed.C.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1") + "\t";
                    towrite += zero.ToString("N1");
                    sw.WriteLine(towrite);
                    PrintCounter++;
                }
            }

            return IsValidEvent;
        }

        /// <summary>
        /// Orders by EventDateTime only, so two events with equal times compare as 0. A null other
        /// throws NullReferenceException.
        /// </summary>
        public int CompareTo(EventEntry other)
        {
            return EventDateTime.CompareTo(other.EventDateTime);
        }
    }
}
