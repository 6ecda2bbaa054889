/*
 * Keeps what is known about one remote XBee node: its 16-bit address, its 64-bit serial number
 * split into SH and SL halves, RSSI, node ID, four AT settings and text readings returned by the
 * node's firmware. Queries go out through XBeeAPIDevice, always addressed by MY, so MY has to be
 * set first, by a constructor, FromXBI or an earlier MY reply. Replies arrive later as event args
 * and are routed to ParseATMessage, ParseATRemoteMessage or ParseRx16Messages, each of which fills
 * in matching fields. ToString shows the identity and AT values as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using NorvoRo.XBee.API;

namespace NorvoRo.XBee {
    public class XBeeDeviceInfo {
        #region Variable Definitions

        /// <summary>
        /// Destination address for every send below; stays 0 until a constructor, FromXBI or an OK
        /// MY response sets it.
        /// </summary>
        public UInt16 MY = 0;
        public UInt32 SH = 0;
        public UInt32 SL = 0;
        public byte RSSI = 0;
        public String strID = "";
        public UInt16 VR = 0;
        public UInt16 HV = 0;
        public byte BD = 0;
        public byte SM = 0;

        /// <summary>
        /// Read-only alias of MY.
        /// </summary>
        public UInt16 SN {
            get { return MY; }
        }

        /// <summary>
        /// Each text field holds an Rx16 reply minus its first letter, and stays empty until that
        /// reply is parsed.
        /// </summary>
        public String Version = "";
        public String CurrentValue = "";
        public String MMAValue = "";
        public String PayloadValue = "";
        public String OffsetValue = "";
        public String GainValue = "";
        public String CountsValue = "";
        #endregion
        #region Constructors
        public XBeeDeviceInfo () { }
        /// <summary>
        /// Sets only the address; every other field keeps its default until queried or copied in.
        /// </summary>
        public XBeeDeviceInfo ( UInt16 SN ) {
            MY = SN;
        }
        public XBeeDeviceInfo ( XBeeBasicInfo xbi ) {
            FromXBI( xbi );
        }
        #endregion
        #region Send Messages
        /// <summary>
        /// Sends seven remote AT queries in a fixed order without waiting; each reply comes back
        /// separately and is handled by ParseATRemoteMessage.
        /// </summary>
        public void SendATMessages ( XBeeAPIDevice xbai ) {
            SendATMY( xbai );
            SendATSH( xbai );
            SendATSL( xbai );
            SendATVR( xbai );
            SendATHV( xbai );
            SendATBD( xbai );
            SendATSM( xbai );
        }
        private void SendATMY ( XBeeAPIDevice xbai ) {
            // The two characters form the AT command name, so 'M','Y' queries MY on the node at
            // address MY.
            xbai.SendRemoteAT( MY, 'M', 'Y' );
        }
        private void SendATSH ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'S', 'H' );
        }
        private void SendATSL ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'S', 'L' );
        }
        private void SendATVR ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'V', 'R' );
        }
        private void SendATHV ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'H', 'V' );
        }
        private void SendATBD ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'B', 'D' );
        }
        private void SendATSM ( XBeeAPIDevice xbai ) {
            xbai.SendRemoteAT( MY, 'S', 'M' );
        }
        /// <summary>
        /// Sends seven one-letter ASCII requests; ParseRx16Messages matches each reply by the
        /// lowercase form of the same letter, so "V" is answered by a message starting with 'v'.
        /// </summary>
        public void SendRxMessages ( XBeeAPIDevice xbai ) {
            SendGetVersion( xbai );
            SendGetValue( xbai );
            SendGetMMA( xbai );
            SendGetPayload( xbai );
            SendGetOffset( xbai );
            SendGetGain( xbai );
            SendGetCounts( xbai );
        }
        private void SendGetVersion ( XBeeAPIDevice xbai ) {
            byte[] cmd = Encoding.ASCII.GetBytes( "V" );
            xbai.Send16( MY, cmd );
        }
        private void SendGetValue ( XBeeAPIDevice xbai ) {
            byte[] cmd = Encoding.ASCII.GetBytes( "C" );
            xbai.Send16( MY, cmd );
        }
        private void SendGetMMA ( XBeeAPIDevice xbai ) {
            byte[] cmd = Encoding.ASCII.GetBytes( "M" );
            xbai.Send16( MY, cmd );
        }
        private void SendGetPayload ( XBeeAPIDevice xbai ) {
            byte[] cmd = Encoding.ASCII.GetBytes( "B" );
            xbai.Send16( MY, cmd );
        }
        /// <summary>
        /// ExtraValue is appended as decimal ASCII digits, so 42 sends the bytes 'O','4','2' and
        /// null sends 'O' alone; SendRxMessages never passes it.
        /// </summary>
        private void SendGetOffset ( XBeeAPIDevice xbai, int? ExtraValue = null ) {
            List<byte> cmd = new List<byte>();
            cmd.Add( ( byte )'O' );
            if ( ExtraValue != null )
                cmd.AddRange( Encoding.ASCII.GetBytes( ( ( int )ExtraValue ).ToString() ) );
            xbai.Send16( MY, cmd.ToArray() );
        }
        private void SendGetGain ( XBeeAPIDevice xbai, int? ExtraValue = null ) {
            List<byte> cmd = new List<byte>();
            cmd.Add( ( byte )'G' );
            if ( ExtraValue != null )
                cmd.AddRange( Encoding.ASCII.GetBytes( ( ( int )ExtraValue ).ToString() ) );
            xbai.Send16( MY, cmd.ToArray() );
        }
        private void SendGetCounts ( XBeeAPIDevice xbai ) {
            byte[] cmd = Encoding.ASCII.GetBytes( "E" );
            xbai.Send16( MY, cmd );
        }
        #endregion
        #region Parse Messages
        public void UpdateFromXBeeBasicInfo ( XBeeBasicInfo xbi ) {
            FromXBI( xbi );
        }
        public void ParseATMessage ( XBeeATResponseEventArgs e ) {
            String cmd = e.ATCommand;
            ATResponseStatus status = e.Status;
            byte[] data = e.MessageData;
            // len is read big-endian from bytes 1 and 2 of the raw frame, and value is taken from
            // the first two response bytes only when len is at least 7; otherwise value is 0.
            ushort len = ( ushort )( ( e.MessageData[ 1 ] << 8 ) + e.MessageData[ 2 ] );
            ushort value = ( len >= 7 ) ? ( ushort )( ( e.Response[ 0 ] << 8 ) + e.Response[ 1 ] ) : ( ushort )0;
            // Each branch requires status OK, so a failed status or an unlisted command leaves
            // every field unchanged.
            if ( cmd.Equals( "MY" ) && status == ATResponseStatus.OK ) {
                MY = value;
            } else if ( cmd.Equals( "HV" ) && status == ATResponseStatus.OK ) {
                HV = value;
            } else if ( cmd.Equals( "VR" ) && status == ATResponseStatus.OK ) {
                VR = value;
            } else if ( cmd.Equals( "SH" ) && status == ATResponseStatus.OK ) {
                // Reads four bytes starting at offset 8 of the raw frame and passes them through
                // HostToNetworkOrder, which yields the big-endian value on either host byte order,
                // e.g. 12 34 56 78 gives 0x12345678.
                SH = ( uint )IPAddress.HostToNetworkOrder( BitConverter.ToInt32( data, 8 ) );
            } else if ( cmd.Equals( "SL" ) && status == ATResponseStatus.OK ) {
                SL = ( uint )IPAddress.HostToNetworkOrder( BitConverter.ToInt32( data, 8 ) );
            } else if ( cmd.Equals( "BD" ) && status == ATResponseStatus.OK ) {
                // BD and SM keep only the first response byte.
                BD = e.Response[ 0 ];
            } else if ( cmd.Equals( "SM" ) && status == ATResponseStatus.OK ) {
                SM = e.Response[ 0 ];
            }
        }
        public void ParseATRemoteMessage ( XBeeRemoteATResponseEventArgs e ) {
            String cmd = e.ATCommand;
            ATResponseStatus status = e.Status;
            byte[] data = e.MessageData;
            ushort len = ( ushort )( ( e.MessageData[ 1 ] << 8 ) + e.MessageData[ 2 ] );
            // Unlike ParseATMessage, this checks the response length itself: value needs at least
            // 2 bytes and uint32Value at least 4, else each is 0; a response of 12 34 gives value
            // 0x1234.
            ushort value = ( e.Response.Length >= 2 ) ? ( ushort )( ( e.Response[ 0 ] << 8 ) + e.Response[ 1 ] ) : ( ushort )0;
            // The same big-endian conversion as above, but applied to the response bytes starting
            // at offset 0.
            UInt32 uint32Value = ( UInt32 )( ( e.Response.Length >= 4 ) ? IPAddress.HostToNetworkOrder( BitConverter.ToInt32( e.Response, 0 ) ) : 0 );
            if ( cmd.Equals( "MY" ) && status == ATResponseStatus.OK ) {
                MY = value;
            } else if ( cmd.Equals( "HV" ) && status == ATResponseStatus.OK ) {
                HV = value;
            } else if ( cmd.Equals( "VR" ) && status == ATResponseStatus.OK ) {
                VR = value;
            } else if ( cmd.Equals( "SH" ) && status == ATResponseStatus.OK ) {
                SH = uint32Value;
            } else if ( cmd.Equals( "SL" ) && status == ATResponseStatus.OK ) {
                SL = uint32Value;
            } else if ( cmd.Equals( "BD" ) && status == ATResponseStatus.OK ) {
                // A one-byte reply is used as it is; otherwise the low byte of uint32Value is
                // used, so 00 00 00 03 gives 3, while a two- or three-byte reply gives 0.
                BD = ( byte )( ( e.Response.Length == 1 ) ? e.Response[ 0 ] : uint32Value );
            } else if ( cmd.Equals( "SM" ) && status == ATResponseStatus.OK ) {
                SM = ( byte )( ( e.Response.Length == 1 ) ? e.Response[ 0 ] : uint32Value );
            }
        }
        /// <summary>
        /// Empty messages are ignored. The first byte picks the field and the rest of the message
        /// is stored as ASCII, so "v1.2" sets Version to "1.2"; uppercase letters, 'd', 'f', 'n'
        /// and any other letter are dropped.
        /// </summary>
        public void ParseRx16Messages ( XBeeRx16EventArgs e ) {
            if ( e.Message.Length > 0 ) {
                // A one-byte message leaves an empty string, so a bare "c" clears CurrentValue.
                String strValue = Encoding.ASCII.GetString( e.Message ).Substring( 1 );
                switch ( ( char )e.Message[ 0 ] ) {
                    case 'v':
                        Version = strValue;
                        break;
                    case 'c':
                        CurrentValue = strValue;
                        break;
                    case 'm':
                        MMAValue = strValue;
                        break;
                    case 'b':
                        PayloadValue = strValue;
                        break;
                    case 'o':
                        OffsetValue = strValue;
                        break;
                    case 'g':
                        GainValue = strValue;
                        break;
                    case 'e':
                        CountsValue = strValue;
                        break;
                    case 'd':
                    case 'f':
                    case 'n':
                    default:
                        break;
                }

            }
        }
        #endregion
        #region Utility Methods
        /// <summary>
        /// Copies only the identity fields; VR, HV, BD, SM and the text readings keep their current
        /// values. A null or empty node ID is stored as "".
        /// </summary>
        private void FromXBI ( XBeeBasicInfo xbi ) {
            MY = xbi.MY;
            SH = xbi.SH;
            SL = xbi.SL;
            RSSI = xbi.RSSI;
            strID = ( String.IsNullOrEmpty( xbi.strID ) ) ? "" : xbi.strID;
        }
        /// <summary>
        /// Parses raw scan bytes with XBeeBasicInfo.Parse and then copies the result in through
        /// FromXBI.
        /// </summary>
        private void ParseScanResult ( byte[] data ) {
            FromXBI( XBeeBasicInfo.Parse( data ) );

        }
        private String createString () {
            String str = "";

            // X4 pads to at least four hex digits without truncating, so SH 0x1A prints "001A" and
            // 0x12345678 prints all eight digits.
            str = str
                + "MY:" + MY.ToString() + ", "
                + "SH:0x" + SH.ToString( "X4" ) + ", "
                + "SL:0x" + SL.ToString( "X4" ) + ", "
                + "RSSI:0x" + RSSI.ToString( "X2" ) + "\r\n";
            str = str + "NI: " + strID + "\r\n";

            // VR, HV, BD and SM are printed in decimal, unlike the hex identity line above.
            str = str + "VR: " + VR + "\r\n";
            str = str + "HV: " + HV + "\r\n";
            str = str + "BD: " + BD + "\r\n";
            str = str + "SM: " + SM + "\r\n";

            return str;
        }
        #endregion
        #region Overrides
        public override String ToString () {
            return createString();
        }
        #endregion

    }
}
