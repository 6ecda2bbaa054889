/*
 * Wraps raw radio API frames in event-argument objects and reads fields from fixed byte offsets of
 * MessageData on demand. Each property checks the array length first and falls back to 0, or to -1
 * cast to the enum, when the frame is too short, so short frames do not throw. FaultEventArgs
 * instead carries an error text and an optional exception.
 */
using System;
using System.Windows.Forms;

namespace NorvoRo.XBee
{
	/// <summary>
	/// Fault and Exception stay an empty string and null when not given.
	/// </summary>
	public class FaultEventArgs : EventArgs
	{
		public string Fault = "";
		public Exception Exception = null;
		public FaultEventArgs()
		{
		}

		public FaultEventArgs(string fString)
		{
			Fault = fString;
		}

		public FaultEventArgs(string fString, Exception e)
		{
			Fault = fString;
			Exception = e;
		}
	}

	public class XBeeDigiMeshTxStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Set from local time when the object is constructed.
		/// </summary>
		public DateTime ReceivedTime = DateTime.Now;
		public byte[] MessageData = new byte[0];

		//Outbound message always appears
		//in the TxStatus event, allowing the tracking of which message was sent
		public byte[] OutboundMessage = new byte[0];

		public byte Frame
		{
			get
			{
				// Byte 4, read only when at least five bytes are present.
				return MessageData.Length >= 0x05 ? MessageData[0x04] : (byte)0;
			}
		}

		public byte TxRetryCount
		{
			get
			{
				return MessageData.Length >= 0x08 ? MessageData[0x07] : (byte)0;
			}
		}

		public API.DigiDeliveryStatus DeliveryStatus
		{
			get
			{
				// Byte 8 cast to the enum, or -1 cast to it for a shorter frame.
				return (API.DigiDeliveryStatus)(MessageData.Length >= 0x09 ? MessageData[0x08] : -1);
			}
		}

		public API.DigiDiscoveryStatus DiscoveryStatus
		{
			get
			{
				return (API.DigiDiscoveryStatus)(MessageData.Length >= 0x0a ? MessageData[0x09] : -1);
			}
		}

		public XBeeDigiMeshTxStatusEventArgs(byte[] data)
		{
			MessageData = data;
		}

		public XBeeDigiMeshTxStatusEventArgs(byte[] data, byte[] OutboundMessage)
		{
			this.MessageData = data;
			this.OutboundMessage = OutboundMessage;
		}

		public override string ToString()
		{
			string retStr = "Frame: [{0}] {1}, {2}, {3}";
			return string.Format(retStr, this.Frame, this.TxRetryCount, this.DeliveryStatus, this.DiscoveryStatus);
		}
	}

	public class XBeeDigiMeshRx64EventArgs : EventArgs
	{
		public DateTime ReceivedTime = DateTime.Now;
		public byte[] MessageData = new byte[0];

		public byte Frame
		{
		    get
		    {
		        return MessageData.Length >= 0x05 ? MessageData[0x04] : (byte)0;
		    }
		}

		public ulong Address64
		{
		    get
		    {
		        // Bytes 4 to 11 read as a big-endian 64-bit value and turned into host order
		        // before the cast to ulong; Frame reads byte 4, the first of these bytes.
		        return (ulong)(MessageData.Length >= 0x0c ? System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt64(MessageData, 0x04)) : 0);
		    }
		}

		public API.DigiRxOptions Options
		{
		    get
		    {
		        return (API.DigiRxOptions)(MessageData.Length >= 0x0f ? MessageData[0x0e] : -1);
		    }
		}

		public byte[] Message
		{
		    get
		    {
		        return GetResponse(0x0f);
		    }
		}

		/// <summary>
		/// Copies from MsgStartIDX up to but not including the last byte, e.g. a 20-byte frame with
		/// start 15 gives bytes 15 to 18; a frame ending at or before the start gives no bytes.
		/// </summary>
		private byte[] GetResponse(int MsgStartIDX)
		{
			byte[] response = new byte[0];
			if (MessageData.Length > MsgStartIDX)
			{
				response = new byte[(MessageData.Length - (MsgStartIDX + 1))];
				Array.Copy(MessageData, MsgStartIDX, response, 0, response.Length);
			}
			return response;
		}

		public XBeeDigiMeshRx64EventArgs(byte[] data)
		{
			MessageData = data;
		}

		public override string ToString()
		{
			string retStr = "Packet: [{0}]  O={2}, Msg={3}";
			return string.Format(retStr, this.Address64, this.Frame,
				this.Options, this.MessageData.Length - 0x10);
		}
	}

	public class XBeeDigiMeshExRx64EventArgs : EventArgs
	{
		public DateTime ReceivedTime = DateTime.Now;
		public byte[] MessageData = new byte[0];

		public ulong Address64
		{
		    get
		    {
		        return (ulong)(MessageData.Length >= 0x0c ? System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt64(MessageData, 0x04)) : 0);
		    }
		}

		public byte SourceEndpoint
		{
		    get
		    {
		        return MessageData.Length >= 0x0f ? MessageData[0xe] : (byte)0;
		    }
		}

		public byte DestinationEndpoint
		{
		    get
		    {
		        return MessageData.Length >= 0x10 ? MessageData[0xf] : (byte)0;
		    }
		}

		public ushort ClusterID
		{
		    get
		    {
		        // ClusterID and ProfileID use BitConverter's machine byte order, unlike Address64,
		        // which is converted from network order.
		        return MessageData.Length >= 18 ? BitConverter.ToUInt16(MessageData, 16) : (ushort)0;
		    }
		}

		public ushort ProfileID
		{
		    get
		    {
		        return MessageData.Length >= 20 ? BitConverter.ToUInt16(MessageData, 18) : (ushort)0;
		    }
		}

		public API.DigiRxOptions Options
		{
		    get
		    {
		        return (API.DigiRxOptions)(MessageData.Length >= 21 ? MessageData[20] : -1);
		    }
		}

		public byte[] Message
		{
		    get
		    {
		        // The payload starts at byte 21, right after the options byte.
		        return GetResponse(21);
		    }
		}

		private byte[] GetResponse(int MsgStartIDX)
		{
			byte[] response = new byte[0];
			if (MessageData.Length > MsgStartIDX)
			{
				response = new byte[(MessageData.Length - (MsgStartIDX + 1))];
				Array.Copy(MessageData, MsgStartIDX, response, 0, response.Length);
			}
			return response;
		}

		public XBeeDigiMeshExRx64EventArgs(byte[] data)
		{
			MessageData = data;
		}

		public override string ToString()
		{
			string retStr = "Packet: [{0}] ({1} to {2}), {3}, {4}, O={5}, Msg={6}";
			return string.Format(retStr, this.Address64, this.SourceEndpoint, this.DestinationEndpoint,
				this.ClusterID, this.ProfileID, this.Options, this.MessageData.Length - 22);
		}
	}
}
