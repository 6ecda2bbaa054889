using System;
using System.Text;
using System.Net;

namespace NorvoRo.XBee
{
	/// <summary>
	/// Defines modem status changes
	/// </summary>
	public class XBeeModemStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Returns the modem status of this message
		/// </summary>
		public API.ModemStatus ModemStatus
		{
			get
			{
				// Only a frame of exactly 6 bytes is decoded; any other length yields -1 cast to
				// ModemStatus.
				int modemstat = (MessageData.Length != 6 ? -1 : MessageData[4]);
				return ((API.ModemStatus)modemstat);
			}
		}


		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeModemStatusEventArgs(byte[] data)
		{
			this.MessageData = data;
		}


		/// <summary>
		/// Converts this object to a string
		/// </summary>
		public override string ToString()
		{
			return ("Status: " + ModemStatus);
		}
	}


	/// <summary>
	/// An ACK event for AT commands.
	/// </summary>
	public class XBeeATResponseEventArgs : EventArgs
	{
		/// <summary>
		/// Time the response was received
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;

		/// <summary>
		/// Frame ID received in the message
		/// </summary>
		public byte Frame
		{
			get
			{
				// Local AT response layout: frame id at 4, command letters at 5 and 6, status at
				// 7, and response data from 8 up to but not including the last byte. Every field
				// needs at least 9 bytes.
				return (MessageData.Length >= 9 ? MessageData[4] : (byte)0);
			}
		}


		/// <summary>
		/// AT Command message received
		/// </summary>
		public string ATCommand
		{
			get
			{
				// Upper-cased so that lower-case echoes still match "MY" and the others. Frames
				// that are too short give "ER".
				return (MessageData.Length >= 9 ? Encoding.ASCII.GetString(MessageData, 5, 2).ToUpper() : "ER");
			}
		}


		/// <summary>
		/// ACK Status code
		/// </summary>
		public API.ATResponseStatus Status
		{
			get
			{
				// Frames that are too short yield -1 cast to ATResponseStatus.
				int ack = (MessageData.Length < 9 ? -1 : MessageData[7]);
				return ((API.ATResponseStatus)ack);
			}
		}


		/// <summary>
		/// Response from the ACK
		/// </summary>
		public byte[] Response
		{
			get
			{
				return (GetResponse());
			}
		}


		/// <summary>
		/// Breaks out the bytes needed to construct a command response.
		/// </summary>
		/// <returns>array of response bytes</returns>
		private byte[] GetResponse()
		{
			byte[] res = new byte[] { };
			// The final byte is left out, so a 12-byte frame gives bytes 8 to 10 and a 9-byte
			// frame gives an empty array.
			if (MessageData.Length > 9)
			{
				res = new byte[MessageData.Length - 9];
				Array.Copy(MessageData, 8, res, 0, res.Length);
			}
			return res;
		}


		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeATResponseEventArgs(byte[] data)
		{
			this.MessageData = data;
		}


		/// <summary>
		/// Will create a message based on the AT command sent.
		/// </summary>
		/// <param name="ATCommand">the AT command sent</param>
		/// <param name="Response">the Response received to that message</param>
		/// <returns>A printable AT command</returns>
		public static string GetMessageString(string ATCommand, byte[] Response)
		{
			// Response must not be null. u16 and u32 read the leading bytes big-endian and are 0
			// when too short. For example, 12 34 gives 4660, and 12 34 56 78 gives 305419896.
			string message = "";
			ushort len = (ushort)Response.Length;
			ushort byte1 = (ushort)(Response.Length >= 1 ? Response[0] : 0);
			ushort u16 = (len >= 2 ? (ushort)(Response[0] << 8 | Response[1]) : (ushort)0);
			uint u32 = (len >= 4 ? (uint)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(Response,0)) : 0);

			if (ATCommand.Equals("MY"))
			{
				message += u16;
			}
			else if (ATCommand.Equals("HV"))
			{
				message += u16 + " {0x" + u16.ToString("X4") + "}";
			}
			else if (ATCommand.Equals("VR"))
			{
				message += u16 + " {0x" + u16.ToString("X4") + "}";
			}
			else if (ATCommand.Equals("SH"))
			{
				message += u32;
			}
			else if (ATCommand.Equals("SL"))
			{
				message += u32;
			}
			else if (ATCommand.Equals("BD"))
			{
				// Uses u32, so a BD reply shorter than four bytes prints 0.
				message += u32;
			}
			else if (ATCommand.Equals("SM"))
			{
				// Empty replies add nothing for SM, RR and PR.
				if (Response.Length >= 1)
					message += byte1;
			}
			else if (ATCommand.Equals("RR"))
			{
				if (Response.Length >= 1)
					message += byte1;
			}
			else if (ATCommand.Equals("PR"))
			{
				if (Response.Length >= 1)
					message += "0x" + byte1.ToString("X2");
			}
			else if (ATCommand.Equals("NI"))
			{
				message += ASCIIEncoding.ASCII.GetString(Response);
			}
			else if (ATCommand.Equals("ND"))
			{
				// Replies under 13 bytes print a default XBeeBasicInfo instead of being parsed.
				XBeeBasicInfo XBeeBase = (len >= 13 ? XBeeBasicInfo.Parse(Response) : new XBeeBasicInfo());
				message += XBeeBase.ToString();
			}
			else if (ATCommand.Equals("ED"))
			{
				for (int i = 0; i < Response.Length; i++)
				{
					message += "0x" + Response[i].ToString("X2") + " ";
				}
			}
			else if (ATCommand.Equals("AS"))
			{
				XBeePanDescriptor Pan = XBeePanDescriptor.Parse(Response);
				message += Pan.ToString();
			}
			else
			{
				// default behavior is the value received only
				if (Response.Length == 1)
				{
					message += byte1 + " (0x" + byte1.ToString("X2") + ")";
				}
				else if (Response.Length == 2)
				{
					// Two bytes such as 00 05 print as "5 (0x0005)".
					message += u16 + " (0x" + u16.ToString("X4") + ")";
				}
				else if (Response.Length == 4)
				{
					message += u32 + " (0x" + u32.ToString("X8") + ")";
				}
				else
				{
					// Any length other than 1, 2 or 4, including 0, is shown as ASCII text.
					message += ASCIIEncoding.ASCII.GetString(Response);
				}
			}
			return (message);
		}


		/// <summary>
		/// Converts this object to a string
		/// </summary>
		public override string ToString()
		{
			string res = "";

			res += "{" + Status + "} " + ATCommand + " ";

			// Value text is added only for OK; other statuses show just the status and the
			// command.
			if (Status == API.ATResponseStatus.OK)
			{
				res += GetMessageString(ATCommand, this.Response);
			}

			return res;
		}



		/// <summary>
		/// Decodes four bytes at idx big-endian, so 12 34 56 78 gives 0x12345678. Fewer than four
		/// bytes from idx gives 0.
		/// </summary>
		private UInt32 BytesToUInt32(byte[] data, int idx)
		{
			UInt32 res = 0;
			if (!(data.Length - idx < 4))
			{
				res += ((UInt32)data[idx + 0] << 24);
				res += ((UInt32)data[idx + 1] << 16);
				res += ((UInt32)data[idx + 2] << 8);
				res += ((UInt32)data[idx + 3]);
			}
			return (res);
		}
	}




	/// <summary>
	/// An ACK event for remote AT command responses.
	/// </summary>
	public class XBeeATRemoteResponseEventArgs : XBeeATResponseEventArgs
	{
		/// <summary>
		/// Frame ID received in the message
		/// </summary>
		public new byte Frame
		{
			get
			{
				// Remote layout: frame id at 4, 64-bit source at 5 to 12, 16-bit source at 13 and
				// 14, command at 15 and 16, status at 17, and data from 18 up to but not including
				// the last byte. Every field needs 19 bytes.
				return (MessageData.Length >= 19 ? MessageData[4] : (byte)0);
			}
		}


		/// <summary>
		/// AT Command message received
		/// </summary>
		public new string ATCommand
		{
			get
			{
				// These members hide the base ones rather than override them. Code that holds this
				// object as XBeeATResponseEventArgs reads the local layout at offsets 4 to 8.
				return (MessageData.Length >= 19 ? Encoding.ASCII.GetString(MessageData, 15, 2).ToUpper() : "ER");
			}
		}


		/// <summary>
		/// ACK Status code
		/// </summary>
		public new API.ATResponseStatus Status
		{
			get
			{
				int ack = (MessageData.Length < 19 ? -1 : MessageData[17]);
				return ((API.ATResponseStatus)ack);
			}
		}


		/// <summary>
		/// Response from the ACK
		/// </summary>
		public new byte[] Response
		{
			get
			{
				return (GetResponse());
			}
		} 


		public ulong Address64
		{
			get
			{
				return (GetAddress64());
			}
		}


		public ushort Address16
		{
			get
			{
				return (GetAddress16());
			}
		}


		private ulong GetAddress64()
		{
			ulong add = 0;
			if (!(this.MessageData.Length < 19))
				add = (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(this.MessageData, 5));
			return add;
		}


		private ushort GetAddress16()
		{
			ushort res = 0;
			if (!(this.MessageData.Length < 19))
				res = (ushort)(MessageData[13] << 8 | MessageData[14]);
			return res;
		}



		/// <summary>
		/// Breaks out the bytes needed to construct a command response.
		/// </summary>
		/// <returns>array of response bytes</returns>
		private byte[] GetResponse()
		{
			byte[] res = new byte[] { };
			if (MessageData.Length > 19)
			{
				res = new byte[MessageData.Length - 19];
				Array.Copy(MessageData, 18, res, 0, res.Length);
			}
			return res;
		}


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeATRemoteResponseEventArgs(byte[] data)
			:
			base(data)
		{
		}




		/// <summary>
		/// Returns an empty string
		/// </summary>
		public new string ToString()
		{
			// Declared with new, not override. String concatenation, string.Format and calls
			// through a base reference still run XBeeATResponseEventArgs.ToString with the local
			// offsets.
			return ("");
		}
	}



	/// <summary>
	/// Response to a remote AT command, sent from the remote xbee to us.
	/// </summary>
	public class XBeeRemoteATResponseEventArgs : EventArgs
	{
		/// <summary>
		/// Time the response was received
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;

		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };

		/// <summary>
		/// Frame ID received in the message
		/// </summary>
		public byte Frame
		{
			get
			{
				// Standalone type with the same 19-byte remote layout, and the one
				// XBeeDeviceInfo.ParseATRemoteMessage reads.
				return (MessageData.Length >= 19 ? MessageData[4] : (byte)0);
			}
		}

		/// <summary>
		/// AT Command message received
		/// </summary>
		public string ATCommand
		{
			get
			{
				return (MessageData.Length >= 19 ? Encoding.ASCII.GetString(MessageData, 15, 2).ToUpper() : "ER");
			}
		}


		/// <summary>
		/// ACK Status code
		/// </summary>
		public API.ATResponseStatus Status
		{
			get
			{
				int ack = (MessageData.Length < 19 ? -1 : MessageData[17]);
				return ((API.ATResponseStatus)ack);
			}
		}


		/// <summary>
		/// Response from the ACK
		/// </summary>
		public byte[] Response
		{
			get
			{
				return (GetResponse());
			}
		}


		public ulong Address64
		{
			get
			{
				return (GetAddress64());
			}
		}


		public ushort Address16
		{
			get
			{
				return (GetAddress16());
			}
		}


		private ulong GetAddress64()
		{
			ulong add = 0;
			if (!(this.MessageData.Length < 19))
				add = (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(this.MessageData, 5));
			return add;
		}


		private ushort GetAddress16()
		{
			ushort res = 0;
			if (!(this.MessageData.Length < 19))
				res = (ushort)(MessageData[13] << 8 | MessageData[14]);
			return res;
		}



		/// <summary>
		/// Breaks out the bytes needed to construct a command response.
		/// </summary>
		/// <returns>array of response bytes</returns>
		private byte[] GetResponse()
		{
			byte[] res = new byte[] { };
			if (MessageData.Length > 19)
			{
				res = new byte[MessageData.Length - 19];
				Array.Copy(MessageData, 18, res, 0, res.Length);
			}
			return res;
		}


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeRemoteATResponseEventArgs(byte[] data)
		{
			this.MessageData = data;
		}



		/// <summary>
		/// Converts this object to a string
		/// </summary>
		public override string ToString()
		{
			string res = "";

			res += "{" + Status + "} ";

			res += Address16 + " " + ATCommand + " ";

			if (Status == API.ATResponseStatus.OK)
			{
				res += XBeeATResponseEventArgs.GetMessageString(ATCommand, this.Response);
			}

			return res;
		}



		private UInt32 BytesToUInt32(byte[] data, int idx)
		{
			UInt32 res = 0;
			if (!(data.Length - idx < 4))
			{
				res += ((UInt32)data[idx + 0] << 24);
				res += ((UInt32)data[idx + 1] << 16);
				res += ((UInt32)data[idx + 2] << 8);
				res += ((UInt32)data[idx + 3]);
			}
			return (res);
		}
	}



	/// <summary>
	/// Response (ack) from the transmit functions.  This is sent directly from the transmitting xbee to us.
	/// </summary>
	public class XBeeTxStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Time the response was received
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;

		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };

		/// <summary>
		/// This is the transmit object associated with this.  Not typically  used beacuse
		/// multiple transmits may be in flight.  Is typically associated with the frame.
		/// </summary>
		public byte[] OutboundMessage = new byte[] { };


		/// <summary>
		/// Frame ID received in the message
		/// </summary>
		public byte Frame
		{
			get
			{
				// Layout: frame id at 4 and status at 5. A missing status yields -1 cast to
				// TxStatus.
				return (MessageData.Length >= 5 ? MessageData[4] : (byte)0);
			}
		}


		/// <summary>
		/// ACK Status code
		/// </summary>
		public API.TxStatus Status
		{
			get
			{
				int ack = (MessageData.Length < 6 ? -1 : MessageData[5]);
				return ((API.TxStatus)ack);
			}
		}


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeTxStatusEventArgs(byte[] data)
		{
			this.MessageData = data;
		}


		/// <summary>
		/// Use this constructor to provide access to the message sent
		/// too.
		/// </summary>
		/// <param name="data">received serial data</param>
		/// <param name="OutboundMessage">the message that was sent</param>
		public XBeeTxStatusEventArgs(byte[] data, byte[] OutboundMessage)
		{
			this.MessageData = data;
			this.OutboundMessage = OutboundMessage;
		}



		/// <summary>
		/// Converts this object to a string
		/// </summary>
		public override string ToString()
		{
			return ("Frame: " + Frame + ": " + Status);
		}
	}



	public class XBeeRx64EventArgs : EventArgs
	{
		/// <summary>
		/// Time the response was received
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;

		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };

		/// <summary>
		/// 64-bit based source address
		/// </summary>
		public ulong Address64
		{
			get
			{
				return (GetAddress64());
			}
		}

		/// <summary>
		/// Associated RSSI of the received message
		/// </summary>
		public byte RSSI
		{
			get
			{
				// Layout: source address at 4 to 11, RSSI at 12, options at 13, and data from 14
				// up to but not including the last byte. All of these need 15 bytes.
				return (MessageData.Length >= 15 ? MessageData[12] : (byte)0);
			}
		}


		/// <summary>
		/// Options on the received RF message
		/// </summary>
		public API.RxOptions Options
		{
			get
			{
				int options = (MessageData.Length < 15 ? -1 : MessageData[13]);
				return ((API.RxOptions)options);
			}
		}


		/// <summary>
		/// Actual response message
		/// </summary>
		public byte[] Message
		{
			get
			{
				return (GetResponse());
			}
		}

		private ulong GetAddress64()
		{
			ulong add = 0;
			if (!(this.MessageData.Length < 15))
				add = (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(this.MessageData, 4));
			return add;
		}

		/// <summary>
		/// Breaks out the bytes needed to construct a command response.
		/// </summary>
		/// <returns>array of response bytes</returns>
		private byte[] GetResponse()
		{
			byte[] res = new byte[] { };
			if (MessageData.Length > 15)
			{
				res = new byte[MessageData.Length - 15];
				Array.Copy(MessageData, 14, res, 0, res.Length);
			}
			return res;
		}


		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeRx64EventArgs(byte[] data)
		{
			this.MessageData = data;
		}
	}



	public class XBeeRx16EventArgs : EventArgs
	{
		/// <summary>
		/// Time the response was received
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;

		/// <summary>
		/// Received message data
		/// </summary>
		public byte[] MessageData = new byte[] { };

		/// <summary>
		/// 16-bit based source address
		/// </summary>
		public ushort Address16
		{
			get
			{
				return (GetAddress16());
			}
		}

		/// <summary>
		/// Associated RSSI of the received message
		/// </summary>
		public byte RSSI
		{
			get
			{
				// Layout: source address at 4 and 5 big-endian, RSSI at 6, options at 7, and data
				// from 8 up to but not including the last byte. All of these need 9 bytes, so a
				// 12-byte frame carries 3 data bytes.
				return (MessageData.Length >= 9 ? MessageData[6] : (byte)0);
			}
		}


		/// <summary>
		/// Options on the received RF message
		/// </summary>
		public API.RxOptions Options
		{
			get
			{
				int options = (MessageData.Length < 9 ? -1 : MessageData[7]);
				return ((API.RxOptions)options);
			}
		}

		/// <summary>
		/// Actual response message
		/// </summary>
		public byte[] Message
		{
			get
			{
				return (GetResponse());
			}
		}

		private ushort GetAddress16()
		{
			ushort add = 0;
			if (!(this.MessageData.Length < 9))
				add = (ushort)((MessageData[4] << 8) + MessageData[5]);
			return add;
		}

		/// <summary>
		/// Breaks out the bytes needed to construct a command response.
		/// </summary>
		/// <returns>array of response bytes</returns>
		private byte[] GetResponse()
		{
			byte[] res = new byte[] { };
			if (MessageData.Length > 9)
			{
				res = new byte[MessageData.Length - 9];
				Array.Copy(MessageData, 8, res, 0, res.Length);
			}
			return res;
		}



		/// <summary>
		/// Constructs the object based on the byte data received from
		/// the serial port.
		/// </summary>
		/// <param name="data">received serial data</param>
		public XBeeRx16EventArgs(byte[] data)
		{
			this.MessageData = data;
		}
	}

}
