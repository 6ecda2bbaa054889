/*
 * Constants for a radio module's serial API frames: the start delimiter, frame-type identifier
 * bytes for transmit, receive, AT-command, status and routing frames, and the restart causes the
 * module reports. Delegates for faults, 16- and 64-bit addressed receives, AT responses and modem
 * status all take a sender plus an event-args object.
 */
using System;

namespace NorvoRo.XBee
{
    /// <summary>
    /// /!\ this presumes you know what your doing! /!\
    /// static class for XB related Serial API constants (mostly)
    /// </summary>
    public static class XBeeAPI
    {
        public const UInt64 Broadcast64 = 0xFFFFUL;
        public const UInt16 Broadcast16 = 0xFFFF;
        /// <summary>
        /// denotes the start of a message
        /// </summary>
        public const byte API_MESS_DELIM = 0x7E;
        /// <summary>
        /// Outgoing frame identifiers sit below 0x80, and receive and response identifiers are 0x80
        /// and above, e.g. APIID_TX16 0x01 versus APIID_RX16 0x81.
        /// </summary>
        public const byte APIID_TX64 = 0x00;
        public const byte APIID_TX16 = 0x01;
        public const byte APIID_ATCOMM = 0x08;
        public const byte APIID_ATCOMM_QUE = 0x09;
        public const byte APIID_REM_ATCOMM = 0x17; //dec 23
        public const byte APIID_TX_DIGI = 0x10; //dec 16
        public const byte APIID_EX_TX_DIGI = 0x11;
        public const byte APIID_TX_STAT_DIGI = 0x8B; //dec 139
        public const byte APIID_RX_DIGI = 0x90; //dec 144
        public const byte APIID_EX_RX_DIGI = 0x91;
        public const byte APIID_Node_Identification_Indicator = 0x95; //dec 149
        public const byte APIID_Route_Info = 0x8D; //dec 141
        public const byte APIID_Aggregate_Addressing_Update = 0x8E; //dec 142
        public const byte APIID_IO_DATA_SAMPLE_RX = 0x92;
        public const byte APIID_RX64_IO = 0x82;
        public const byte APIID_RX16_IO = 0x83;

        public const byte APIID_RX64 = 0x80;
        public const byte APIID_RX16 = 0x81;

        public const byte APIID_ATCOMM_RESP = 0x88;
        public const byte APIID_TX_STAT = 0x89;
        public const byte APIID_MODEM_STAT = 0x8A;
        public const byte APIID_REM_ATCOMM_RESP = 0x97; //dec 151

        /// <summary>
        /// Each value is the one-byte cause code as the module reports it.
        /// </summary>
        public enum XBee_Restart_Cause : byte
        {
            HARD_RESET = 0x3,
            PWRON_RESET = 0x4,
            WDT_RESET = 0x5,
            SOFT_RESET = 0x6,
            LOCKUP_RESET = 0x9,
            BROWNOUT_RESET = 0xB
        }
    }

    /// <summary>
    /// HIGH and LOW carry byte codes 1 and 0; Ignore is -1, outside both.
    /// </summary>
    public enum VOLT_RANGE { Ignore = -1, HIGH = 0x01, LOW = 0x00 };
    public delegate void XBeeFaultDelegate(object sender, FaultEventArgs args);

    public delegate void XBeeRx16Delegate(object sender, XBeeRx16EventArgs args);
    public delegate void XBeeRx64Delegate(object sender, XBeeRx64EventArgs args);


    public delegate void XBeeATResponseDelegate(object sender, XBeeATResponseEventArgs args);
    public delegate void XBeeRemoteATResponseDelegate(object sender, XBeeRemoteATResponseEventArgs args);
    public delegate void XBeeModemStatusDelegate(object sender, XBeeModemStatusEventArgs args);    
}
