/*
 * Holds Wi-Fi settings and converts them to and from bytes: a status, a mode, SSID and key text,
 * an auto-IP value, then address, mask and gateway text. Each text field is 64 chars. Parse reads
 * 4 + 4 + 64 + 64 + 4 + 3 * 64 = 332 bytes in that order and ignores any bytes after them. ToBytes
 * writes the same 332-byte layout. Numbers use the machine's byte order, and text is ASCII.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvoRo.Cx
{
	public class WifiConfigType
	{
		public const int STRING_FIELD_LENGTH = 64;
		public int retstat = 0;
		public int mode = 0;
		/// <summary>
		/// Each text property below keeps a 64-char buffer. The setter copies at most 64 chars into
		/// a fresh zero-filled array, so a 70-char SSID loses its last 6. The getter returns the
		/// text before the first NUL. Setting null throws at ToCharArray.
		/// </summary>
		private char[] _network = new char[STRING_FIELD_LENGTH];
		public string SSID
		{
			set
			{
                char[] ca = value.ToCharArray();
                _network = new char[STRING_FIELD_LENGTH];
                Array.Copy(ca, 0, _network, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_network).Split('\0')[0];}
		}
		private char[] _key = new char[STRING_FIELD_LENGTH];
		public string Key
		{
			set
			{
                char[] ca = value.ToCharArray();
                _key = new char[STRING_FIELD_LENGTH];
                Array.Copy(ca, 0, _key, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			}
			get { return new String(_key).Split('\0')[0]; }
		}
		public int autoip = 0;
		private char[] _ipaddress = new char[STRING_FIELD_LENGTH];
		public string IPAddress
		{
			set
			{
				char[] ca = value.ToCharArray();
				_ipaddress = new char[STRING_FIELD_LENGTH];
				Array.Copy(ca, 0, _ipaddress, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));		
			}
			get { return new String(_ipaddress).Split('\0')[0]; }
		}
		private char[] _subnetmask = new char[STRING_FIELD_LENGTH];
		public string SubnetMask
		{
			set
			{
				char[] ca = value.ToCharArray();
				_subnetmask = new char[STRING_FIELD_LENGTH];
                Array.Copy(ca, 0, _subnetmask, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			
			}
			get { return new String(_subnetmask).Split('\0')[0]; }
		}
		private char[] _gateway = new char[STRING_FIELD_LENGTH];
		public string Gateway
		{
			set
			{
                char[] ca = value.ToCharArray();
                _gateway = new char[STRING_FIELD_LENGTH];
                Array.Copy(ca, 0, _gateway, 0, Math.Min(STRING_FIELD_LENGTH, ca.Length));
			
			}
			get { return new String(_gateway).Split('\0')[0]; }
		}
		public byte[] AllData = new byte[0];
		bool seemsValid = false;

		public bool IsValid { get { return seemsValid; } }
		/// <summary>
		/// Starts all five text buffers filled with NULs, so ToBytes writes 64 zero bytes for each.
		/// </summary>
		public WifiConfigType()
		{
			Gateway = "";
			IPAddress = "";
			SubnetMask = "";
			SSID = "";
			Key = "";
		}
		/// <summary>
		/// Parse's result is discarded here. On a short buffer the fields stay cleared and IsValid
		/// stays false.
		/// </summary>
		public WifiConfigType(byte[] data)
		{
			Parse(data);
		}

		/// <summary>
		/// Returns 332 on success and -1 if the buffer is null or too short. The five text fields
		/// are cleared first. A failure partway through keeps the values read before it, for
		/// example mode and SSID when only 100 bytes arrive. IsValid is not reset by a failure.
		/// </summary>
		public int Parse(byte[] data)
		{
			int p = 0;
			IPAddress = "";
			SubnetMask = "";
			Gateway = "";
			SSID = "";
			Key = "";
            // Keeps a reference to the buffer as given, even when parsing then fails.
            AllData = data;
			try
			{
				p = 0;
			
				retstat = BitConverter.ToInt32(data, p);
				p += 4;
				mode = BitConverter.ToInt32(data, p);
				p += 4;
				// The whole 64-byte slot, NULs included, goes through the setter. Only the text
				// before the first NUL comes back from the getter.
				SSID = System.Text.Encoding.ASCII.GetString(data, p, STRING_FIELD_LENGTH);
				p += STRING_FIELD_LENGTH;
				Key = System.Text.Encoding.ASCII.GetString(data, p, STRING_FIELD_LENGTH);
				p += STRING_FIELD_LENGTH;
				autoip = BitConverter.ToInt32(data, p);
				p += 4;
				IPAddress = System.Text.Encoding.ASCII.GetString(data, p, STRING_FIELD_LENGTH);
				p += STRING_FIELD_LENGTH;
				SubnetMask = System.Text.Encoding.ASCII.GetString(data, p, STRING_FIELD_LENGTH);
				p += STRING_FIELD_LENGTH;
				Gateway = System.Text.Encoding.ASCII.GetString(data, p, STRING_FIELD_LENGTH);
				p += STRING_FIELD_LENGTH;
				seemsValid = true;
			}
			catch (Exception)
			{
				p = -1;
			}
            return p;
		}

        /// <summary>
        /// Writes the same order Parse reads, always 332 bytes. Each buffer is written whole, so
        /// the text is NUL-padded to 64 bytes, and non-ASCII chars become '?'.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> l = new List<byte>();
            l.AddRange(BitConverter.GetBytes(retstat));
            l.AddRange(BitConverter.GetBytes(mode));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(_network));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(_key));
            l.AddRange(BitConverter.GetBytes(autoip));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(_ipaddress));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(_subnetmask));
            l.AddRange(System.Text.Encoding.ASCII.GetBytes(_gateway));
            return l.ToArray();
        }
	}
}
