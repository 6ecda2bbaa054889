using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Net.Sockets;

namespace NorvoRo.Logs.Entries
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	/// <summary>
	/// Entries standard to the THD logs.  This mixin (fp comment stole term)
	/// should be reusable.
	/// </summary>
	public class THDEntry : RxEntryType
	{
		/// <summary>
		/// Decimals for print-outs.
		/// </summary>
		public const int NumDecimals = 3;

		/// <summary>
		/// There should be 7 pieces (parameters) in the THD log type ASCII merged
		/// string.  We parse those out using tabs.
		/// </summary>
		public const int NumASCIIPieces = 7;



		#region Class members

		/// <summary>
		/// Binary order follows these declarations: the date, then fundrms through maxperc.
		/// </summary>
		public UInt32 LogDate = 0;
		public float fundrms = 0, evenrms = 0, oddrms = 0, totalrms = 0, maxrms = 0, maxperc = 0;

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
		/// The minimum bytes an entry should have.
		/// </summary>
		public int MinimumSize
		{
			get
			{
				// A 4-byte date plus six 4-byte floats: 4 + 6 * 4 = 28.
				return 28;
			}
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
			// Fewer than 28 bytes left returns 0 and leaves the fields untouched.
			if (!(data.Length < startingIDX + MinimumSize))
			{
				// entry is the date followed by six float values
				int i = startingIDX;
				this.LogDate = BitConverter.ToUInt32(data, i);
				i += 4;
				this.fundrms = BitConverter.ToSingle(data, i);
				i += 4;
				this.evenrms = BitConverter.ToSingle(data, i);
				i += 4;
				this.oddrms = BitConverter.ToSingle(data, i);
				i += 4;
				this.totalrms = BitConverter.ToSingle(data, i);
				i += 4;
				this.maxrms = BitConverter.ToSingle(data, i);
				i += 4;
				this.maxperc = BitConverter.ToSingle(data, i);
				i += 4;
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
				// THD ASCII packet is these 7 pieces placed here together
				// delimited by tabs. Seems nice to put the breaks here.
				string enddata = data.Substring(startingIDX);
				string tmpline = enddata.Split('\n')[0];
				// An interval line stores 0xffffffff as the date and the interval's int bits in
				// fundrms, which ToASCII reads back. The + 1 counts the newline.
				if (tmpline.StartsWith(",,LogInterval:"))
				{
					this.LogDate = 0xffffffff;
					this.fundrms = LogHelpers.LogIntervalFloatFromString(tmpline);
					numParsed = tmpline.Length + 1;
				}

				// An interval line has no tabs, so it never gives 7 pieces and keeps numParsed
				// from above.
				String[] tmparr = tmpline.Split("\t".ToCharArray());
				if (tmparr.Length == NumASCIIPieces)
				{
					DateTime dateres;
					// A failed date parse keeps the old date. The floats are still read, but
					// numParsed stays 0 and the caller sees an unparsed line.
					bool parseres = DateTime.TryParse(tmparr[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dateres);
					if (parseres)
						EntryDateTime = dateres;

					LogHelpers.GetFloatFromStringArray(tmparr, 1, ref fundrms);
					LogHelpers.GetFloatFromStringArray(tmparr, 2, ref evenrms);
					LogHelpers.GetFloatFromStringArray(tmparr, 3, ref oddrms);
					LogHelpers.GetFloatFromStringArray(tmparr, 4, ref totalrms);
					LogHelpers.GetFloatFromStringArray(tmparr, 5, ref maxrms);
					LogHelpers.GetFloatFromStringArray(tmparr, 6, ref maxperc);

					if (parseres)
						numParsed = tmpline.Length + 1;
				}
			}
			return numParsed;
		}


		/// <summary>
		/// Converts this object to its integer byte representation.
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> bytes = new List<byte>();
			bytes.AddRange(BitConverter.GetBytes(LogDate));
			bytes.AddRange(BitConverter.GetBytes(fundrms));
			bytes.AddRange(BitConverter.GetBytes(evenrms));
			bytes.AddRange(BitConverter.GetBytes(oddrms));
			bytes.AddRange(BitConverter.GetBytes(totalrms));
			bytes.AddRange(BitConverter.GetBytes(maxrms));
			bytes.AddRange(BitConverter.GetBytes(maxperc));

			return (bytes.ToArray());
		}


		/// <summary>
		/// Converts this object to its ASCII part (merged with tabs)
		/// </summary>
		public string ToASCII()
		{
			String tmp = "";
			// Either sentinel date means fundrms holds interval bits rather than a reading.
			if (LogDate == 0xFFFFfffe || LogDate == 0xffffffff)
			{
				tmp = LogHelpers.LogIntervalString(fundrms);
			}
			else
			{
				// No padding here, unlike SymmetricalComponentEntry. A NaN value leaves its column
				// empty.
				tmp = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture), LogHelpers.StringFromFloat(fundrms, NumDecimals),
					LogHelpers.StringFromFloat(evenrms, NumDecimals), LogHelpers.StringFromFloat(oddrms, NumDecimals),
					LogHelpers.StringFromFloat(totalrms, NumDecimals), LogHelpers.StringFromFloat(maxrms, NumDecimals),
					LogHelpers.StringFromFloat(maxperc, NumDecimals));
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
