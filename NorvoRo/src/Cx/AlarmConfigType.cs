/*
 * Holds an alarm and e-mail settings record and converts it to and from bytes. Parse reads a fixed
 * record of 19 four-byte values and 15 text slots of 64 bytes in one set order, and keeps any
 * bytes that follow it. ToBytes writes the fields back in that order and then appends the kept
 * bytes, so a buffer that is parsed, edited and rebuilt keeps its trailing data. Numbers go
 * through BitConverter, so they use the machine's byte order, and text is ASCII. Bit tests on
 * enableflags show which alarm kinds are switched on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvoRo.Helpers;

namespace NorvoRo.Cx
{
	public class AlarmConfigType
	{
		/// <summary>
		/// Width of every text slot in the record, in chars and in bytes. Changing it changes both
		/// the layout and the minimum length that Parse accepts.
		/// </summary>
		public const int STRING_FIELD_LENGTH = 64;
		public int ver;
		public int starttime;
		public int endtime;
		public int quiettime;
		public UInt32 enableflags;
		/// <summary>
		/// Ten recipient slots. This array's length drives the loops in Parse and ToBytes and the
		/// size check in Parse.
		/// </summary>
		public string[] toemailsaddr = new string[10];
		public float sagthresh;
		public float surgethresh;
		public int ngtranspeak;
		public int transsplit;
		public int translow;
		public int transhigh;
		public int mintemp;
		public int maxtemp;
		public int minhum;
		public int maxhum;
		public int minairp;
		public int maxairp;
		private char[] _emaildispname = new char[STRING_FIELD_LENGTH];
		/// <summary>
		/// Each text property stores its value in a 64-char buffer. The setter copies at most 64
		/// chars into a fresh zero-filled array, so "abc" becomes 3 chars plus 61 NULs, and a
		/// 70-char value loses its last 6 chars. The getter returns the text before the first NUL.
		/// Setting null throws at ToCharArray.
		/// </summary>
		public string emaildispname
		{
			set
			{
				char[] ca = value.ToCharArray();
				_emaildispname = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _emaildispname, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_emaildispname).Split('\0')[0]; }
		}
		private char[] _fromemailaddr = new char[STRING_FIELD_LENGTH];
		public string fromemailaddr
		{
			set
			{
				char[] ca = value.ToCharArray();
				_fromemailaddr = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _fromemailaddr, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_fromemailaddr).Split('\0')[0]; }
		}
		private char[] _emailserver = new char[STRING_FIELD_LENGTH];
		public string emailserver
		{
			set
			{
				char[] ca = value.ToCharArray();
				_emailserver = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _emailserver, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_emailserver).Split('\0')[0]; }
		}
		private char[] _emailusername = new char[STRING_FIELD_LENGTH];
		public string emailusername
		{
			set
			{
				char[] ca = value.ToCharArray();
				_emailusername = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _emailusername, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_emailusername).Split('\0')[0]; }
		}
		private char[] _emailpass = new char[STRING_FIELD_LENGTH];
		public string emailpass
		{
			set
			{
				char[] ca = value.ToCharArray();
				_emailpass = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _emailpass, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_emailpass).Split('\0')[0]; }
		}
		public int emailport;
		/// <summary>
		/// True once a Parse call has accepted a buffer. A later Parse that returns false does not
		/// reset it.
		/// </summary>
		public bool IsValid
		{
			get { return seemsValid; }
		}
		/// <summary>
		/// Each alarm kind is one bit of enableflags: 1, 2, 4, 8, 16, 32 and 64 in the order
		/// listed. For example, enableflags = 9 turns on PowerFailure and Transient.
		/// </summary>
		public bool PowerFailure { get { return CheckFlagSet(enableflags, 1); } }
		public bool SagSurge { get { return CheckFlagSet(enableflags, 2); } }
		public bool NGTransient { get { return CheckFlagSet(enableflags, 4); } }
		public bool Transient { get { return CheckFlagSet(enableflags, 8); } }
		public bool Temperature { get { return CheckFlagSet(enableflags, 16); } }
		public bool Humidity { get { return CheckFlagSet(enableflags, 32); } }
		public bool AirPressure { get { return CheckFlagSet(enableflags, 64); } }
		public UInt32 useauth;
		bool seemsValid = false;
		byte[] AllData = new byte[0];

		/// <summary>
		/// Bytes found after the fixed record by the last accepted Parse. ToBytes writes them back
		/// unchanged.
		/// </summary>
		List<byte> extrabytes = new System.Collections.Generic.List<byte>();
		/// <summary>
		/// True only when every bit of Flag is set in value. For the single-bit flags used here,
		/// that means the one bit is set.
		/// </summary>
		bool CheckFlagSet(UInt32 value, UInt32 Flag)
		{
			return ((value & Flag) == Flag);
		}

		/// <summary>
		/// Fills each recipient slot with 64 NULs, so ToBytes on a default instance has no null
		/// recipients.
		/// </summary>
		public AlarmConfigType()
		{
			for (int i = 0; i < toemailsaddr.Length; i++)
			{
				toemailsaddr[i] = new string('\0', STRING_FIELD_LENGTH);
			}
		}

		/// <summary>
		/// Parse's result is discarded here. If data is shorter than the record, the fields keep
		/// their initial values and IsValid stays false.
		/// </summary>
		public AlarmConfigType(byte[] data)
		{
			Parse(data);
		}

		/// <summary>
		/// Writes the same field order that Parse reads, using the 64-byte slot width for text, and
		/// ends with the kept trailing bytes.
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> lbytes = new List<byte>();

			lbytes.AddRange(BitConverter.GetBytes(ver));
			lbytes.AddRange(BitConverter.GetBytes(starttime));
			lbytes.AddRange(BitConverter.GetBytes(endtime));
			lbytes.AddRange(BitConverter.GetBytes(quiettime));
			lbytes.AddRange(BitConverter.GetBytes(enableflags));
			for (int i = 0; i < toemailsaddr.Length; i++)
			{
				lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(toemailsaddr[i], STRING_FIELD_LENGTH));
			}
			lbytes.AddRange(BitConverter.GetBytes(sagthresh));
			lbytes.AddRange(BitConverter.GetBytes(surgethresh));
			lbytes.AddRange(BitConverter.GetBytes(ngtranspeak));
			lbytes.AddRange(BitConverter.GetBytes(transsplit));
			lbytes.AddRange(BitConverter.GetBytes(translow));
			lbytes.AddRange(BitConverter.GetBytes(transhigh));
			lbytes.AddRange(BitConverter.GetBytes(mintemp));
			lbytes.AddRange(BitConverter.GetBytes(maxtemp));
			lbytes.AddRange(BitConverter.GetBytes(minhum));
			lbytes.AddRange(BitConverter.GetBytes(maxhum));
			lbytes.AddRange(BitConverter.GetBytes(minairp));
			lbytes.AddRange(BitConverter.GetBytes(maxairp));
			lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(emaildispname, STRING_FIELD_LENGTH));
			lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(fromemailaddr, STRING_FIELD_LENGTH));
			lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(emailserver, STRING_FIELD_LENGTH));
			lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(emailusername, STRING_FIELD_LENGTH));
			lbytes.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(emailpass, STRING_FIELD_LENGTH));
			lbytes.AddRange(BitConverter.GetBytes(emailport));
			lbytes.AddRange(BitConverter.GetBytes(useauth));

			lbytes.AddRange(extrabytes);
			return lbytes.ToArray();
		}

		/// <summary>
		/// Returns false and changes nothing when data is too short. Otherwise it reads every field
		/// in order, advancing idx by 4 or 64, and stores the rest of the buffer in extrabytes. A
		/// null buffer throws.
		/// </summary>
		public bool Parse(byte[] data)
		{
			bool b = false;
			int idx = 0;
			// For example, 76 + (10 + 5) * 64 gives 1036 bytes.
			if (data.Length >= 76 + (toemailsaddr.Length + 5) * STRING_FIELD_LENGTH) // the fixed record: 19 four-byte fields and 15 strings
			{
				AllData = data;
				ver = BitConverter.ToInt32(data, idx);
				idx += 4;
				starttime = BitConverter.ToInt32(data, idx);
				idx += 4;
				endtime = BitConverter.ToInt32(data, idx);
				idx += 4;
				quiettime = BitConverter.ToInt32(data, idx);
				idx += 4;
				enableflags = BitConverter.ToUInt32(data, idx);
				idx += 4;
				for (int i = 0; i < toemailsaddr.Length; i++)
				{
					// Each slot is 64 ASCII bytes, and only the text before the first NUL is kept.
					toemailsaddr[i] = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
					idx += STRING_FIELD_LENGTH;
				}
				sagthresh = BitConverter.ToSingle(data, idx);
				idx += 4;
				surgethresh = BitConverter.ToSingle(data, idx);
				idx += 4;
				ngtranspeak = BitConverter.ToInt32(data, idx);
				idx += 4;
				transsplit = BitConverter.ToInt32(data, idx);
				idx += 4;
				translow = BitConverter.ToInt32(data, idx);
				idx += 4;
				transhigh = BitConverter.ToInt32(data, idx);
				idx += 4;
				mintemp = BitConverter.ToInt32(data, idx);
				idx += 4;
				maxtemp = BitConverter.ToInt32(data, idx);
				idx += 4;
				minhum = BitConverter.ToInt32(data, idx);
				idx += 4;
				maxhum = BitConverter.ToInt32(data, idx);
				idx += 4;
				minairp = BitConverter.ToInt32(data, idx);
				idx += 4;
				maxairp = BitConverter.ToInt32(data, idx);
				idx += 4;
				emaildispname = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
				idx += STRING_FIELD_LENGTH;
				fromemailaddr = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
				idx += STRING_FIELD_LENGTH;
				emailserver = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
				idx += STRING_FIELD_LENGTH;
				emailusername = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
				idx += STRING_FIELD_LENGTH;
				emailpass = System.Text.Encoding.ASCII.GetString(data, idx, STRING_FIELD_LENGTH).Split('\0')[0];
				idx += STRING_FIELD_LENGTH;
				emailport = BitConverter.ToInt32(data, idx);
				idx += 4;
				useauth = BitConverter.ToUInt32(data, idx);
				idx += 4;
				// Cleared first, so parsing twice does not pile up trailing bytes.
				extrabytes.Clear();
				while (data.Length > idx)
				{
					extrabytes.Add(data[idx]);
					idx++;
				}
				b = true;
				seemsValid = true;
			}
			return b;
		}
	}
}
