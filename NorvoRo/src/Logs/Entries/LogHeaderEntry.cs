/*
 * Holds a log header whose binary size depends on the entry type it belongs to, and converts it
 * between a binary block and ",,Key: value" text lines. Each constructor stores the entry type and
 * then gets that type's size from LogHelpers.GetHeaderSize through reflection. The resulting
 * ExpectedBytes decides whether the Model field exists (only above 62 bytes), how many trailing
 * bytes go to SpareBytes, and how far ToBytes pads. The parse methods fill the public fields, and
 * ToBytes and ToASCII write them back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using NorvoRo;

namespace NorvoRo.Logs.Entries
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	public class LogHeaderEntry : RxEntryType
	{
		/// <summary>
		/// Entry type whose header size is looked up; it defaults to EventLogEntry and must be set
		/// before GetDesiredHeaderSize runs, which is why the typed constructor assigns it first.
		/// </summary>
		private Type myType = typeof(EventLogEntry);

		public string m_EPAID;
		public string m_SiteID;
		public string m_EPAVersion;
		public string m_Model;

		public List<byte> SpareBytes = new List<byte>(); //used for when the header is unexpectedly large 
		public string m_Filename = "";

		int ExpectedBytes = 0;

		public LogHeaderEntry()
		{
			ExpectedBytes = GetDesiredHeaderSize();
		}

		public LogHeaderEntry(Type T)
		{
			myType = T;
			ExpectedBytes = GetDesiredHeaderSize();
		}

		/// <summary>
		/// Closes the generic LogHelpers.GetHeaderSize over myType and invokes it statically with
		/// no arguments; the result is used only when it comes back as an int, otherwise the
		/// classic 80 stays.
		/// </summary>
		public int GetDesiredHeaderSize()
		{
			int ans = 80; //default to "classic"
			{ //Get the size out of the "type" via reflection
				Type h = typeof(LogHelpers); 
				MethodInfo info = h.GetMethod("GetHeaderSize", BindingFlags.Static | BindingFlags.Public);
				MethodInfo method = info.MakeGenericMethod(myType);
				int? ret = method.Invoke(null, null) as int?;

				if (ret.HasValue)
					ans = ret.Value;
			}

			return ans;
		}

		public static LogHeaderEntry GetDefault<T>()
		{
			LogHeaderEntry lhe = new LogHeaderEntry(typeof(T));
			return lhe;
		}

		public int MinimumSize
		{
			get
			{
				return ExpectedBytes;
			}
		}

		/********************************************************
		 *  
		 *    HEADER INFO IS LITTLE ENDIAN
		 * 
		 * ******************************************************/
		public virtual int ParseByteData(byte[] data, int startingIDX)
		{
			int retVal = -1; //assume failure
			try
			{ //RX-DB::rxReadB::rxReadLogHeader
				int idx = startingIDX;

				//Header is 60-82 bytes
				m_EPAID = Helpers.ByteArrayToChoppedString(data, idx, 20);
				idx += 20;
				m_SiteID = Helpers.ByteArrayToChoppedString(data, idx, 20);
				idx += 20;
				m_EPAVersion = Helpers.ByteArrayToChoppedString(data, idx, 20);
				idx += 20;
				// Model is read only for headers over 62 bytes, so a 60-byte header leaves m_Model
				// as it was.
				if (ExpectedBytes > 62)
				{
					m_Model = Helpers.ByteArrayToChoppedString(data, idx, 20);
					idx += 20;
				}

				// Bytes from the current index up to ExpectedBytes, capped at the array's end, are
				// kept in SpareBytes; an 80-byte header with Model read from start 0 leaves none,
				// while an 84-byte one keeps 4.
				int bytesLeft = ExpectedBytes - idx;
				if (bytesLeft > 0)
				{
					int copySize = Math.Min(bytesLeft, data.Length-idx);
					byte[] oob = new byte[copySize];
					Array.Copy(data, idx, oob, 0, oob.Length);
					SpareBytes.AddRange(oob);
				}

				retVal = 0; //success
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				retVal = -1;
			}

			return retVal;
		}

		public virtual int ParseASCIIData(string data, int startingIDX)
		{
			int retVal = 0; //asssume content for all fields
			// Resets the text fields, with Model defaulting to EPA-2000, then returns the offset
			// where the header scan stopped; SpareBytes is not cleared.
			m_EPAID = "";
			m_SiteID = "";
			m_EPAVersion = "";
			m_Model = "EPA-2000";
			retVal = ParseASCIIHeaderLines(data, startingIDX);
			return retVal;
		}
		/// <summary>
		/// Walks LF-terminated lines from startingIDX, matching ",,Key:" prefixes without regard to
		/// case and splitting on the first colon. A NewPeakDur value is appended to SpareBytes as
		/// one byte. The scan stops at a ",,LogInterval:" line, at a line not starting with ",,",
		/// or at a line whose first tab-separated field parses as "MMM dd, yy HH:mm:ss", and
		/// returns that line's start.
		/// </summary>
		private int ParseASCIIHeaderLines(string data, int startingIDX)
		{
			StringComparison comp = StringComparison.InvariantCultureIgnoreCase;
			int startpos = startingIDX;
			
			char newline = (char)10;
			int crlfpos = data.IndexOf(newline, startpos);
			while (crlfpos != -1)
			{
				string row = data.Substring(startpos, (crlfpos - startpos));

				if (row == "")
				{ //empty string. (happens at the end of file)

				}
				else if (row.StartsWith(",,Filename:", comp))
				{
					m_Filename = row.Split(new char[] {':'}, 2)[1].Trim();  
				}
				else if (row.StartsWith(",,EPA ID:", comp))
				{
					m_EPAID = row.Split(new char[] { ':' }, 2)[1].Trim();  
				}
				else if (row.StartsWith(",,SITE ID:", comp))
				{
					m_SiteID = row.Split(new char[] { ':' }, 2)[1].Trim();  
				}
				else if (row.StartsWith(",,Version:", comp))
				{
					m_EPAVersion = row.Split(new char[] { ':' }, 2)[1].Trim();  
				}
				else if (row.StartsWith(",,Model:", comp))
				{
					m_Model = row.Split(new char[] { ':' }, 2)[1].Trim();  
				}
				else if (row.StartsWith(",,NewPeakDur:", comp)) //sloppy header
				{
					SpareBytes.Add(Convert.ToByte(row.Split(new char[] { ':' }, 2)[1].Trim()));
				}
				else if (row.StartsWith(",,LogInterval:", comp)) //first entry
				{
					break;
				}
				else if (row.StartsWith(",,")) //end of header
				{ //make sure it can be parsed as a date before exiting though... GIGO
					DateTime dt = DateTime.MinValue;
					string str = row;
					while (str.StartsWith(",,"))
						str = str.Substring(2);
					str = str.Trim();
					
					string[] parts = str.Split('\t');
					
					//need to make sure the actual element parses as a date time....
					str = parts[0];
					if (DateTime.TryParseExact(str, "MMM dd, yy HH:mm:ss", LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dt))
					{ //end of header is reached
						break;
					}
				}
				else
				{
					break;
				}

				startpos = crlfpos + 1;
				crlfpos = data.IndexOf(newline, startpos);
			}

			return startpos;
		}

		[Obsolete("This function(class) is not fully developed yet")]
		public virtual byte[] ToBytes()
		{
			List<byte> bytes = new List<byte>();

			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_EPAID, 20));
			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_SiteID, 20));
			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_EPAVersion, 20));

			if (ExpectedBytes > 62)
			{
				bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_Model, 20));

			}

			// SpareBytes is written as it stands with no truncation, so extra spare bytes make the
			// array longer than ExpectedBytes.
			bytes.AddRange(SpareBytes);

			//add padding if needed
			if (bytes.Count < ExpectedBytes)
			{
				if (myType == typeof(PerTHEntry))
				{ //some form of "record length" id??
					bytes.AddRange(BitConverter.GetBytes(1u));
				}
				if (myType == typeof(ACFreqEntry))
				{ //some form of "filetype code"? //ACF->22136;FRQ->17478
					UInt16 a = 22136;
					UInt16 f = 1;
					bytes.AddRange(BitConverter.GetBytes(a));
					bytes.AddRange(BitConverter.GetBytes(f));

				}
				byte[] padding = new byte[ExpectedBytes - bytes.Count];
				bytes.AddRange(padding);
			}

			return bytes.ToArray();
		}
		public virtual string ToASCII()
		{
			StringBuilder sb = new StringBuilder("");
			sb.AppendLine(String.Format(",,Filename: {0}", this.m_Filename));
			sb.AppendLine(String.Format(",,EPA ID: {0}", this.m_EPAID));
			sb.AppendLine(String.Format(",,SITE ID: {0}", this.m_SiteID));
			sb.AppendLine(String.Format(",,Version: {0}", this.m_EPAVersion));

			//optional new version
			if (ExpectedBytes > 62)
			{
				sb.AppendLine(String.Format(",,Model: {0}", this.m_Model));
			}

			return sb.ToString();
		}
	}
}
