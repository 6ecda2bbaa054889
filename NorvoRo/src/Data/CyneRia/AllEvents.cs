/*
 * Reads a captured-events text stream into one header plus a sorted list of event entries. Parse
 * resets state and lets TealHeader consume its part. It then scans the remaining lines: each
 * "Event Capture Start" line opens a new EventEntry that is added to Events, and the "Start
 * Sample" and "End Sample" lines after it fill that entry's first and second data sets.
 */
using System;
using System.Collections.Generic;
using NorvoRo.Data;
using System.IO;

namespace NorvoRo.Data.CyneRia
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class AllEvents
    {
        public TealHeader Header = new TealHeader();
        public List<EventEntry> Events = new List<EventEntry>();

        public AllEvents() { }

        /// <summary>
        /// Header is replaced, but the Events list is cleared in place, so a caller holding a
        /// reference to the list sees it emptied.
        /// </summary>
        private void ResetAllEvents() { Header = new TealHeader(); Events.Clear(); }

        public void Parse(StreamReader sr)
        {
            this.ResetAllEvents();
            this.Header.ParseFrom(sr);

            // This entry only absorbs setup text that comes before the first capture line, and it
            // is never added to Events, so any sample sets found before a capture line are
            // discarded with it.
            EventEntry currentee = new EventEntry();
            currentee.ParseEventHeaderFrom(sr, "");     // parse the initial just in case the setup cfg is there
            while (!sr.EndOfStream)
            {
                string newLine = sr.ReadLine();
                if (newLine == "") { continue; }

                if (newLine.StartsWith("Start Sample\t"))
                {
                    // Each entry takes one start set and one end set; a repeat is reported, and
                    // its data lines are not parsed here but left for this loop to scan and
                    // ignore.
                    if (currentee.FirstSet.Count == 0)
                    {
                        currentee.ParseEventDataFrom(sr, currentee.FirstSet);
                    }
                    else
                    {
                        Helpers.SomethingWentWrong("AllEvents.Parse", "Currentee already has a FirstSet, but found another");
                    }
                }
                else if (newLine.StartsWith("End Sample\t"))
                {
                    if (currentee.SecondSet.Count == 0)
                    {
                        currentee.ParseEventDataFrom(sr, currentee.SecondSet);
                    }
                    else
                    {
                        Helpers.SomethingWentWrong("AllEvents.Parse", "Currentee already has a SecondSet, but found another");
                    }
                }
                else if (newLine.StartsWith("Event Capture Start\t"))
                {
                    currentee = new EventEntry();
                    currentee.ParseEventHeaderFrom(sr, newLine);
                    this.Events.Add(currentee);
                }
            }

            // Sorting uses EventEntry's own ordering, so Events ends in that order rather than in
            // file order.
            Events.Sort();
        }
    }
}
