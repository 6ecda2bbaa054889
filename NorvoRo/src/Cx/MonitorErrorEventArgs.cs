/*
 * Carries an error to handlers: an optional exception, a message, and the local time the args were
 * created. ToString formats all of these as one tab-separated line.
 */
using System;

namespace NorvoRo.Cx
{
	public class MonitorErrorEventArgs: EventArgs
	{
		public Exception TheException = null;
		public string CustomMessage = "";
		public DateTime TimeErrored = DateTime.MinValue;
		
		public MonitorErrorEventArgs()
		{
			TimeErrored = DateTime.Now;
		}

		public MonitorErrorEventArgs(Exception ee, string custommessage)
		{
			TimeErrored = DateTime.Now;
			TheException = ee;
			CustomMessage = custommessage;
		}

		public override string ToString()
		{
			string s = "";
			s += TimeErrored.ToString() + "\t" + CustomMessage;
			if (TheException != null)
			{
				s += "\t[" + TheException.GetType().Name + "] " + TheException.Message;
			}
			s += "\r\n";
			return s;
		}

		/// <summary>
		/// Builds an error with no exception. For example, ("Read", 5, 7) gives "Read returned 7,
		/// expected 5".
		/// </summary>
		public static MonitorErrorEventArgs CreateWrongCmd(string function, ushort Expected, ushort Actual)
		{
			string s = function + " returned " + Actual.ToString() + ", expected " + Expected.ToString();
			return (new MonitorErrorEventArgs(null, s));
		}

		
	}
}
