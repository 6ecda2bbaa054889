/*
 * Holds one log record, a date stamp and ten min/max/avg float triplets, and converts it to and
 * from a fixed binary form and a tab-separated text line. ParseByteData and ToBytes use the same
 * byte layout, and ParseASCIIData and ToASCII the same text layout. A log-interval record has no
 * date; its interval is kept in the first triplet's minval.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvoRo.Helpers;

namespace NorvoRo.Logs.Entries
{
	public class fMMAType
	{
		public float minval = 0;
		public float maxval = 0;
		public float avgval = 0;
	}

	public class PerDXEntry : RxEntryType
	{
		public const int NumDecimals = 3;
		public const int NumASCIIPieces = 1 + NUM_MMA * 3;	// Date plus 10 min/max/avg triplets
		private const int NUM_MMA = 10;

		public uint LogDate = 0;
		private fMMAType[] _mmavals = new fMMAType[NUM_MMA];
		public DateTime EntryDateTime
		{
			get
			{
				return Helpers.Helpers.ConvertToNET(this.LogDate);
			}
			set
			{
				this.LogDate = Helpers.Helpers.ConvertFromNET(value)[0];
			}
		}
		/// <summary>
		/// Returns a new array that holds the same fMMAType objects, so changing a triplet through
		/// it changes this entry.
		/// </summary>
		public fMMAType[] mmavals
		{
			get
			{
				fMMAType[] retval = new fMMAType[NUM_MMA];
				Array.Copy(_mmavals, retval, retval.Length);
				return retval;
			}
		}

		public bool isLogInterval
		{
			get
			{
				// Either of the two top uint values marks an interval record; ParseASCIIData sets
				// 0xFFFFFFFF.
				return (LogDate == 0xFFFFFFFE || LogDate == 0xFFFFFFFF);
			}
		}

		public int MinimumSize
		{
			get
			{
				// 4 date bytes plus 10 × 3 floats of 4 bytes each = 124 bytes.
				return (4 + NUM_MMA * 3 * sizeof(float));
			}
		}

		public PerDXEntry()
		{
			for (int ix = 0; ix < _mmavals.Length; ix++)
			{
				_mmavals[ix] = new fMMAType();
			}
		}

		/// <summary>
		/// Reads in BitConverter's machine byte order and returns 124, or 0 without changing the
		/// entry when fewer than 124 bytes remain from startingIDX.
		/// </summary>
		public int ParseByteData(byte[] data, int startingIDX)
		{
			int used = 0;
			if (data.Length >= startingIDX + this.MinimumSize)
			{
				int didx = startingIDX;
				this.LogDate = BitConverter.ToUInt32(data, didx);					didx += 4;
				for (int ix = 0; ix < _mmavals.Length; ix++)
				{
					if (_mmavals[ix] == null) _mmavals[ix] = new fMMAType();
					fMMAType tmp = _mmavals[ix];
					tmp.minval = BitConverter.ToSingle(data, didx);					didx += 4;
					tmp.maxval = BitConverter.ToSingle(data, didx);					didx += 4;
					tmp.avgval = BitConverter.ToSingle(data, didx);					didx += 4;
				}
				used = didx - startingIDX;
			}
			return used;
		}

		public int ParseASCIIData(string data, int startingIDX)
		{
			int used = 0;
			if (data.Length >= startingIDX + LogHelpers.MinimumASCIILine)
			{
				string all = data.Substring(startingIDX);
				// Only text up to the first newline is read; the returned count adds one for that
				// newline.
				string line = all.Split('\n')[0];
				if (line.StartsWith(",,LogInterval:"))
				{
					this.LogDate = uint.MaxValue;
					if (_mmavals[0] == null) _mmavals[0] = new fMMAType();
					_mmavals[0].minval = LogHelpers.LogIntervalFloatFromString(line);
					used = line.Length + 1;
				}
				string[] parts = line.Split('\t');
				// A data line must split into exactly 1 + 10 × 3 = 31 tab-separated pieces;
				// otherwise nothing past here changes.
				if (parts.Length == NumASCIIPieces)
				{
					DateTime dtLogDate;
                    bool handled = DateTime.TryParse(parts[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dtLogDate);
					// Triplets are filled even when the date does not parse, but used then stays
					// 0, so the caller sees the line as not consumed.
					if (handled)                        this.EntryDateTime = dtLogDate;

					int starting = 1;
					for (int ix = 0; ix < _mmavals.Length; ix++)
					{
						if (_mmavals[ix] == null) _mmavals[ix] = new fMMAType();
						fMMAType tmpFT = _mmavals[ix];
						// These tmpFT settings assume that the value is transferred by reference
						LogHelpers.GetFloatFromStringArray(parts, starting + 0, ref tmpFT.minval);
						LogHelpers.GetFloatFromStringArray(parts, starting + 1, ref tmpFT.maxval);
						LogHelpers.GetFloatFromStringArray(parts, starting + 2, ref tmpFT.avgval);
						starting += 3;
					}

					if (handled)
						used = line.Length + 1;
				}
			}
			return used;
		}

		/// <summary>
		/// Writes the layout ParseByteData reads; a missing triplet is written as zeros.
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> rv = new List<byte>();
			rv.AddRange(BitConverter.GetBytes(this.LogDate));
			for (int ix = 0; ix < _mmavals.Length; ix++)
			{
				if (_mmavals[ix] == null) _mmavals[ix] = new fMMAType();
				fMMAType tmpmma = _mmavals[ix];
				rv.AddRange(BitConverter.GetBytes(tmpmma.minval));
				rv.AddRange(BitConverter.GetBytes(tmpmma.maxval));
				rv.AddRange(BitConverter.GetBytes(tmpmma.avgval));
			}
			return rv.ToArray();
		}

		public string ToASCII()
		{
			string retStr = "";
			if (this.isLogInterval)
			{
				retStr = LogHelpers.LogIntervalString(_mmavals[0].minval);
			}
			else
			{
				retStr += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
				for (int ix = 0; ix < _mmavals.Length; ix++)
				{
					if (_mmavals[ix] == null) _mmavals[ix] = new fMMAType();
					fMMAType tmp = _mmavals[ix];
					// Values within 0.001 of zero are written as 0; for example -0.0004 becomes 0
					// before formatting with three decimals.
					retStr += LogHelpers.StringFromFloat(Math.Abs(tmp.minval) > 0.001 ? tmp.minval : 0, NumDecimals) + "\t";
					retStr += LogHelpers.StringFromFloat(Math.Abs(tmp.maxval) > 0.001 ? tmp.maxval : 0, NumDecimals) + "\t";
					retStr += LogHelpers.StringFromFloat(Math.Abs(tmp.avgval) > 0.001 ? tmp.avgval : 0, NumDecimals) + "\t";
				}
				// Removes the tab left after the last value.
				if (retStr.EndsWith("\t"))
					retStr = retStr.TrimEnd('\t');
			}
			return retStr;
		}

		public override string ToString()
		{
			return this.ToASCII();
		}
	}
}
