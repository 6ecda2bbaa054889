/*
 * Reads and writes an event-log header in two forms: a binary block of four 20-byte ASCII fields
 * followed by optional licence, file-version and peak-duration bytes, and a text form of ",,Key:
 * value" lines. ParseByteData and ParseASCIIData fill the same public fields, and ToBytes and
 * ToASCII write them back out, so a header read in one form can be written in the other.
 * ExpectedBytes sets how many binary bytes count as header and how many trailing fields ToBytes
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorvoRo;

using C1.C1Zip;

namespace NorvoRo.Logs.Entries
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	public class EventLogHeaderEntry : RxEntryType
	{
		public string m_EPAID;
		public string m_SiteID;
		public string m_EPAVersion;
		public string m_Model;
		public byte m_LicRequired;
		public UInt16 m_FileVer;
		public byte m_NewPeakDur;

		public string m_Filename = "";

		/// <summary>
		/// ParseByteData appends to this and nothing clears it, so parsing twice with one instance
		/// accumulates bytes; ToBytes does not write it.
		/// </summary>
		public List<byte> SpareBytes = new List<byte>(); //used for when the header is unexpectedly large 

		public bool OnlyBareASCIIHeaders = false;
		public int ExpectedBytes = 83; //The minimum block size of a "Range 2" header

		public EventLogHeaderEntry()
		{

		}

		public EventLogHeaderEntry(bool OnlyBareASCIIHeaders)
		{
			this.OnlyBareASCIIHeaders = OnlyBareASCIIHeaders;
		}

		public EventLogHeaderEntry(bool OnlyBareASCIIHeaders, int ExpectedBytes)
		{
			this.OnlyBareASCIIHeaders = OnlyBareASCIIHeaders;
			this.ExpectedBytes = ExpectedBytes;
		}

		public int MinimumSize
		{
			get
			{
				return 83;
			}
		}

		/********************************************************
		 *  
		 *    HEADER INFO IS LITTLE ENDIAN
		 * 
		 * ******************************************************/
		public int ParseByteData(byte[] data, int startingIDX)
		{
			int retVal = -1; //assume failure
			try
			{ //RX-DB::rxReadB::rxReadLogHeader
				int idx = startingIDX;

				//Header is 60-82 bytes
				m_EPAID = Encoding.ASCII.GetString(data, idx, 20).Split(new char[] { '\0' })[0];
				idx += 20;
				m_SiteID = Encoding.ASCII.GetString(data, idx, 20).Split(new char[] { '\0' })[0];
				idx += 20;
				m_EPAVersion = Encoding.ASCII.GetString(data, idx, 20).Split(new char[] { '\0' })[0];
				idx += 20;
				m_Model = Encoding.ASCII.GetString(data, idx, 20).Split(new char[] { '\0' })[0];
				idx += 20;

				// Copies the bytes between the current index and ExpectedBytes, capped at the
				// array's end, without advancing idx, so the reads below cover the same bytes;
				// with ExpectedBytes 83 and start 0, bytes 80-82 go into SpareBytes and also
				// become LicRequired and FileVer.
				int bytesLeft = ExpectedBytes - idx;
				if (bytesLeft > 0)
				{
					int copySize = Math.Min(bytesLeft, data.Length - idx);
					byte[] oob = new byte[copySize];
					Array.Copy(data, idx, oob, 0, oob.Length);
					SpareBytes.AddRange(oob);
				}

				if (idx < data.Length)
				{
					m_LicRequired = data[idx];
					idx = idx + 1;
				}
				if (idx < data.Length)
				{
					// Needs two bytes; if only one remains, BitConverter throws and the parse
					// returns -1.
					m_FileVer = BitConverter.ToUInt16(data, idx);
					idx = idx + 2;
				}

				//assume files(RNGII and US-ACH) is v1 unless explicitly stated
				m_NewPeakDur = 1; //set up for US-ACH
				if (idx < data.Length)
				{
					// The peak-duration byte is read only for version 2 or later; otherwise it
					// keeps the default of 1.
					if (m_FileVer >= 2)
					{ //RNGII file
						m_NewPeakDur = data[idx];
						idx += 1;
					}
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

		public int ParseASCIIData(string data, int startingIDX)
		{
			int retVal = 0; //asssume content for all fields

			// Resets every field first, so any field missing from the text keeps these defaults,
			// with zero version and licence bytes; the return value is the offset where the header
			// scan stopped.
			m_EPAID = "";
			m_SiteID = "";
			m_EPAVersion = "";
			m_Model = "EPA-2000";
			m_FileVer = 0;
			m_LicRequired = 0;
			m_NewPeakDur = 0;

			retVal = ParseASCIIHeaderLines(data, startingIDX);
			return retVal;
		}
		/// <summary>
		/// Walks LF-terminated lines from startingIDX, matching ",,Key:" prefixes without regard to
		/// case and splitting on the first colon only, so a value may contain colons; Trim also
		/// drops the CR left by CRLF endings. The scan stops at a line that does not start with
		/// ",,", or whose text, stripped of leading ",," pairs and cut at the first tab, parses as
		/// "MMM dd, yy HH:mm:ss". It returns that line's start. Other ",," lines are skipped.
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
					m_Filename = row.Split(new char[] { ':' }, 2)[1].Trim();  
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
					// Convert.ToByte throws on non-numeric text or values above 255, and nothing
					// here catches it.
					m_NewPeakDur = Convert.ToByte(row.Split(new char[] { ':' }, 2)[1].Trim());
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

		public byte[] ToBytes()
		{
			List<byte> bytes = new List<byte>();

			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_EPAID, 20));
			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_SiteID, 20));
			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_EPAVersion, 20));
			bytes.AddRange(Helpers.StringToFixedSizeByteArray(m_Model, 20));

			// With ExpectedBytes 83 the four fields give 80 bytes, so the licence byte (81) and
			// the two-byte version (83) are both written; with 80 neither is.
			if (ExpectedBytes>bytes.Count)
				bytes.Add(m_LicRequired);

			if (ExpectedBytes > bytes.Count)
				bytes.AddRange(BitConverter.GetBytes(m_FileVer));

			// Written for any version of 2 or more, even past ExpectedBytes, so an 83-byte header
			// at version 2 comes out as 84 bytes.
			if (m_FileVer >= 2)
				bytes.Add(m_NewPeakDur);

			return bytes.ToArray();
		}
		public string ToASCII()
		{
			StringBuilder sb = new StringBuilder("");
			// Uses the same prefixes ParseASCIIHeaderLines matches; licence and file version have
			// no text line.
			sb.AppendLine(String.Format(",,Filename: {0}", this.m_Filename));
			sb.AppendLine(String.Format(",,EPA ID: {0}", this.m_EPAID));
			sb.AppendLine(String.Format(",,SITE ID: {0}", this.m_SiteID));
			sb.AppendLine(String.Format(",,Version: {0}", this.m_EPAVersion));
			sb.AppendLine(String.Format(",,Model: {0}", this.m_Model));

			if (!OnlyBareASCIIHeaders)
				sb.AppendLine(String.Format(",,NewPeakDur: {0}", this.m_NewPeakDur));

			return sb.ToString();
		}

		public override string ToString()
		{
			return ToASCII();
		}
	}

}
