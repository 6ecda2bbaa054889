/*
 * Reports file-processing progress as an event kind, a name, and current and total counts. All of
 * these are read-only after construction.
 */
using System;

namespace NorvoRo.Cx
{
	public enum FileStatusEvents:int
	{
		Undefined = 0,
		FilePercentage,
		SitePercentage,
		MonitorPercentage,
		StartedProcessing,
		Finished,
	}

	public class FileStatusEventArgs :EventArgs
	{
		private FileStatusEvents _EventType = FileStatusEvents.Undefined;
		public FileStatusEvents EventType { get { return _EventType; } }
		private string _Name = "";
		public string Name { get { return _Name; } }
		private uint _TotalIndex = 0;
		public uint TotalIndex { get { return _TotalIndex; } }
		private uint _CurrentIndex = 0;
		public uint CurrentIndex { get { return _CurrentIndex; } }

		/// <summary>
		/// The current index comes before the total in the parameter order.
		/// </summary>
		public FileStatusEventArgs(string Name, uint CurrentIndex, uint TotalIndex, FileStatusEvents EventType)
		{
			_Name = Name;
			_CurrentIndex = CurrentIndex;
			_TotalIndex = TotalIndex;
			_EventType = EventType;
		}

	}
}
