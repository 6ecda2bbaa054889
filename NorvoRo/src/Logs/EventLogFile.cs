using System;
using System.Collections.Generic;
using NorvoRo.Logs.Entries;
using NorvoRo.Logs;

namespace NorvoRo.Logs
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	/// <summary>
	/// Single entry type representation for event logs.
	/// </summary>
	public class EventLogFile : RxFile<EventLogEntry>
	{
		/// <summary>
		/// MaxValue and MinValue are sentinels meaning "not computed yet".
		/// </summary>
		private DateTime mindate = DateTime.MaxValue;
		private DateTime maxdate = DateTime.MinValue;


		/// <summary>
		/// Converts the current file into ASCII with the header values updated and in original file
		/// format.
		/// </summary>
		/// <returns></returns>
		public new String ToASCII()
		{
			// Header text always precedes the entry lines.
			return HeaderObject.ToASCII() + base.ToASCII();
		}


		/// <summary>
		/// Gets the minimum date of all entries in the log.  Checks that it has
		/// been recorded each time, and if not, requests recalculation.
		/// </summary>
		public DateTime MinDate
		{
			get
			{
				// With no usable entries the result stays at the sentinel, so every access rescans
				// the entries.
				if (mindate == DateTime.MaxValue)
					UpdateMinMaxDates();
				return mindate;
			}
		}


		/// <summary>
		/// Gets the maximum date of all entries in the log.  Checks that it has
		/// been recorded each time, and if not, requests recalculation.
		/// </summary>
		public DateTime MaxDate
		{
			get
			{
				if (maxdate == DateTime.MinValue)
					UpdateMinMaxDates();
				return maxdate;
			}
		}


		/// <summary>
		/// The Min and Max dates aren't required.  The recorder may be set up at a
		/// date that is significantly after the test was conducted.  An example here
		/// is someone turned on the (very low power) recorder before going on vacation.
		/// They got back a week later and moved it.  The file "end date" wouldn't
		/// represent the true date the file was in use.
		/// </summary>
		private void UpdateMinMaxDates()
		{
			DateTime[] dates = GetMinMaxDate(this.Entries);
			this.mindate = dates[0];
			this.maxdate = dates[1];
		}


		/// <summary>
		/// Loops over all entries in the event log and determines the minimum and
		/// maximum dates.  This call converts the event date to a .NET date.
		/// </summary>
		/// <param name="Entries">the entries to loop over</param>
		/// <returns>the min and max dates in an array</returns>
		private static DateTime[] GetMinMaxDate(List<EventLogEntry> Entries)
		{
			// we store min and max in the one array we'll return (so that this is
			// also generic outside this object if the need arises).
			DateTime[] res = { DateTime.MaxValue, DateTime.MinValue };
			foreach (EventLogEntry t in Entries)
			{
				// Comment and blank entries carry no real date and are skipped.
				if (t.UsableEntry)	//bad entries should be discarded here.
				{
					// millis is included so events within the same second still order correctly.
					DateTime tmpdate = Helpers.ConvertToNET(t.logdate, t.millis);
					if (tmpdate < res[0])
						res[0] = tmpdate;
					if (tmpdate > res[1])
						res[1] = tmpdate;
				}
			}
			return res;
		}
	}
}
