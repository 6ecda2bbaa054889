/*
 * Holds network settings and converts them to and from bytes: a status, an auto-IP value, and
 * three text fields of 64 chars each. Parse reads 4 + 4 + 3 * 64 = 200 bytes in that order and
 * ignores any bytes after them. ToBytes writes the same 200-byte layout. Numbers use the machine's
 * byte order, and text is ASCII.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvoRo.Cx
{
	public class NetConfigType
	{
		public const int STRING_FIELD_LENGTH = 64;
		public int retstat = 0;
		public int autoip = 0;
		/// <summary>
		/// Each text property keeps a 64-char buffer. The setter copies at most 64 chars into a
		/// fresh zero-filled array, and the getter returns the text before the first NUL. Setting
		/// null throws.
		/// </summary>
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
		/// Starts all three text buffers filled with NULs.
		/// </summary>
		public NetConfigType()
		{
			Gateway = "";
			IPAddress = "";
			SubnetMask = "";
		}
		/// <summary>
		/// Parse's result is discarded here, so check IsValid.
		/// </summary>
		public NetConfigType(byte[] data)
		{
			Parse(data);
		}

		/// <summary>
		/// Returns 200 on success and -1 if the buffer is null or shorter than 200 bytes. It clears
		/// the text fields first. A failure partway through keeps the values read before it, and
		/// IsValid is not reset.
		/// </summary>
		public int Parse(byte[] data)
		{
			int p = 0;
			IPAddress = "";
			SubnetMask = "";
			Gateway = "";
			AllData = data;
			try
			{
				p = 0;

				retstat = BitConverter.ToInt32(data, p);
				p += 4;

				autoip = BitConverter.ToInt32(data, p);
				p += 4;

				// The 64-byte slot, NULs included, goes through the setter, and the getter later
				// cuts it at the first NUL.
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
		/// Always 200 bytes. The 64-char buffers are written whole, so a short address is followed
		/// by NUL bytes. Non-ASCII chars are written as '?'.
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> l = new List<byte>();
			l.AddRange(BitConverter.GetBytes(retstat));
			l.AddRange(BitConverter.GetBytes(autoip));
			l.AddRange(System.Text.Encoding.ASCII.GetBytes(_ipaddress));
			l.AddRange(System.Text.Encoding.ASCII.GetBytes(_subnetmask));
			l.AddRange(System.Text.Encoding.ASCII.GetBytes(_gateway));
			return l.ToArray();
		}
	}
}
