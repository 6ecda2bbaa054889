using System;
using System.IO.Ports;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;

namespace NorvoRo.Logs.Entries
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	/// <summary>
	/// Logging of temperature sensor values.  Each entry is a date and a
	/// single temperature reading.
	/// 
	/// I kind of don't like this class being so small and having its own class like
	/// this.  I'm sure there are locations in here that could be combined.
	/// </summary>
	public class PerHTEntry : RxEntryType
	{
		/// <summary>
		/// The decimals to print ASCII values out with
		/// </summary>
		public const int NumDecimals = 2;

		/// <summary>
		/// The number of pieces in the ASCII string
		/// </summary>
		public const int NumASCIIPieces = 2;


		#region Class Members

		/// <summary>
		/// The recorder's date value for this entry.
		/// </summary>
		public UInt32 LogDate = 0;

		/// <summary>
		/// The recorded temperature
		/// </summary>
		public float temp = 0;


		/// <summary>
		/// The .NET version of the LogDate.  Converts when transmitting
		/// back or recording this value to the LogDate.
		/// </summary>
		public DateTime EntryDateTime
		{
			get
			{
				return Helpers.ConvertToNET(this.LogDate);
			}
			set
			{
				this.LogDate = Helpers.ConvertFromNET(value)[0];
			}
		}

		/// <summary>
		/// Lets us know if this is a log interval entry, so that we can
		/// write them the same way we read them.
		/// </summary>
		public bool isLogInterval
		{
			get
			{
				// Both 0xfffffffe and 0xffffffff, the value the text parser sets, count as
				// interval entries. For these, temp holds the interval.
				return (LogDate == 0xFFFFfffe || LogDate == 0xffffffff);
			}
		}

		/// <summary>
		/// The minimum bytes an entry should have.
		/// </summary>
		public int MinimumSize
		{
			get
			{
				// A 4-byte date plus one 4-byte float.
				return 8;
			}
		}

		#endregion


		#region Constructors

		/// <summary>
		/// Parameterless constructor used by parsers.
		/// </summary>
		public PerHTEntry()
		{
		}


		/// <summary>
		/// Constructs the entry by parsing the raw byte data.
		/// </summary>
		/// <param name="data">the raw data to parse</param>
		/// <param name="StartingIDX">the index the entry starts at</param>
		public PerHTEntry(byte[] data, int StartingIDX)
		{
			ParseByteData(data, StartingIDX);
		}



		/// <summary>
		/// Constructor with all of the members in the order they would be parsed.
		/// It is presumed that those parsing this only use time until they need
		/// a date (at which point it is converted).
		/// </summary>
		/// <param name="TheLogDate">UInt32 version of the date</param>
		/// <param name="TheTemperature">The temperature</param>
		public PerHTEntry(UInt32 TheLogDate, float TheTemperature)
		{
			// Stores the raw date as given, so an interval marker can be passed in directly.
			this.LogDate = TheLogDate;
			this.temp = TheTemperature;
		}


		/// <summary>
		/// Constructor with all of the members in the order they would be parsed.
		/// It is presumed that those parsing this only use time until they need
		/// a date (at which point it is converted).
		/// </summary>
		/// <param name="TheLogDate">DateTime version of the date</param>
		/// <param name="TheTemperature">The temperature</param>
		public PerHTEntry(DateTime TheLogDate, float TheTemperature)
		{
			this.EntryDateTime = TheLogDate;
			this.temp = TheTemperature;
		}

		#endregion




		/// <summary>
		/// Parses a string of ASCII or HEX data into an entry.  Typically, this is
		/// adaptable (given certain reflection pieces) to all object types.  If bad
		/// data is found, we return 0 to exit.
		/// </summary>
		public int ParseByteData(byte[] data, int startingIDX)
		{
			int numParsed = 0;
			// With fewer than 8 bytes after startingIDX, the fields stay as they were and 0 is
			// returned.
			if (!(data.Length < startingIDX + MinimumSize))
			{
				// entry is the date followed by the temperature
				int i = startingIDX;
				this.LogDate = BitConverter.ToUInt32(data, i);
				i += 4;
				this.temp = BitConverter.ToSingle(data, i);
				i += 4;
                // Always 8 when an entry is read.
                numParsed = i - startingIDX;
			}

			return numParsed;
		}


		/// <summary>
		/// Parses a string of ASCII or HEX data into an entry.  Typically, this is
		/// adaptable (given certain reflection pieces) to all object types
		/// </summary>
		public int ParseASCIIData(String data, int startingIDX)
		{
			int numParsed = 0;
			if (!(data.Length < startingIDX + LogHelpers.MinimumASCIILine))
			{
				// The ASCII packet is these two pieces placed here together
				// delimited by tabs. Seems nice to put the breaks here.
				string enddata = data.Substring(startingIDX);
				string tmpline = enddata.Split('\n')[0];
				// There is no else, so an interval line is still split below. It only becomes a
				// data line if it also contains a tab.
				if (tmpline.StartsWith(",,LogInterval:"))
				{
					this.LogDate = 0xffffffff;
					this.temp = LogHelpers.LogIntervalFloatFromString(tmpline);
					numParsed = tmpline.Length + 1;
				}

				// The split stops at two pieces, so any further tabs stay inside the temperature
				// text passed to GetFloatFromStringArray.
				String[] tmparr = tmpline.Split("\t".ToCharArray(), NumASCIIPieces);
				if (tmparr.Length == NumASCIIPieces)
				{
					DateTime dateres;
					bool parseres = DateTime.TryParse(tmparr[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dateres);
					if (parseres)
						EntryDateTime = dateres;

					// Read even when the date failed. numParsed then keeps whatever the interval
					// branch set, or 0.
					LogHelpers.GetFloatFromStringArray(tmparr, 1, ref temp);

					if (parseres)
						numParsed = tmpline.Length + 1;
				}
			}
			return numParsed;
		}


		/// <summary>
		/// Converts this object to its integer byte representation
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> bytes = new List<byte>();
			bytes.AddRange(BitConverter.GetBytes(LogDate));
			// Written in the order ParseByteData reads: date, then temperature, 8 bytes in total.
			bytes.AddRange(BitConverter.GetBytes(temp));

			return (bytes.ToArray());
		}


		/// <summary>
		/// Converts this object to its ASCII part (merged with tabs).  There is
		/// no newline character here.
		/// </summary>
		public string ToASCII()
		{
			String tmp = "";

			if (this.isLogInterval)
			{
				tmp = LogHelpers.LogIntervalString(this.temp);
			}
			else
			{
				// log interval has a ,,LogInterval: tag
				tmp += EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
				// Temperatures within 0.001 of zero print as 0. Others print with two decimals.
				tmp += LogHelpers.StringFromFloat(Math.Abs(temp) > 0.001 ? temp : 0.0F, NumDecimals);
			}

			return (tmp);
		}


		/// <summary>
		/// Returns the ASCII representation of this object
		/// </summary>
		public override string ToString()
		{
			return ToASCII();
		}
	}
}
