/*
 * Declares the numeric codes the XBee API namespace works with: modem, transmit and AT-response
 * statuses, two-character AT command identifiers, transmit and receive option bits, baud-rate and
 * sleep-mode settings, and result codes. Several status enums reserve UNKNOWN = -1, which sits
 * outside the non-negative codes their other members hold. BaudRate and SleepMode reserve Query =
 * -100 in the same way.
 */
using System;

namespace NorvoRo.XBee.API
{
    public enum ModemStatus : int
    {
        UNKNOWN = -1,
        Hardware_Reset = 0,
        Watchdog_Timer_Reset = 1,
        Associated = 2,
        Disassociated = 3,
        Syncronization_Lost = 4,
        Coordinator_Realignment = 5,
        Coordinator_Started = 6
    }

    public enum TxStatus : int
    {
        UNKNOWN = -1,
        OK = 0,
        No_ACK = 1,
        CCA_Failure = 2,
        Purged = 3
    }

    public enum ATResponseStatus : int
    {
        UNKNOWN = -1,
        OK = 0,
        ERROR = 1,
        Invalid_Command = 2,
        Invalid_Parameter = 3,
        No_Response = 4
    }

    /// <summary>
    /// Each value packs the member name's two ASCII characters, high byte first, so MY is 0x4D
    /// ('M') followed by 0x59 ('Y').
    /// </summary>
    public enum ATCommands : ushort
    {
        MY = 0x4D59,
        HV = 0x4856,
        VR = 0x5652,
        SH = 0x5348,
        SL = 0x534C,
        ND = 0x4E44,
        D1 = 0x4431
    }

    /// <summary>
    /// Members are separate bits that can be OR-ed together, so Disable_Ack | Broadcast_PANID gives
    /// 0x05.
    /// </summary>
    public enum TxOptions : int
    {
        None = 0x00, // No options selected
        Disable_Ack = 0x01, // Disable retries & route repair
        Broadcast_PANID = 0x04, // Send broadcast to all nodes on PAN
    }

    public enum DigiTxOptions : int
    {
        None = 0x00, // No options selected
        Disable_Ack = 0x01, // Disable retries & route repair
        No_Route_Discovery = 0x02 // Don't do route discovery
    }

    /// <summary>
    /// Members are ordinal indices from 0 to 7, not the rate itself, so BR_9600 has the value 3.
    /// </summary>
    public enum BaudRate : int
    {
        Query = -100,
        BR_1200 = 0,
        BR_2400 = 1,
        BR_4800 = 2,
        BR_9600 = 3,
        BR_19200 = 4,
        BR_38400 = 5,
        BR_57600 = 6,
        BR_115200 = 7
    }

    public enum SleepMode : int
    {
        Query = -100,
        NoSleep = 0,
        PinHibernate = 1,
        PinDoze = 2,
        Reserved = 3,
        CyclicSleepRemote = 4,
        CyclicSleepRemote_WithPinWakeup = 5,
        SleepCoordinator = 6
    }

    /// <summary>
    /// Codes 0 to 3 equal the numeric values of TxStatus OK, No_ACK, CCA_Failure and Purged.
    /// </summary>
    public enum ReturnCodes : byte
    {
        RET_SUCCESS = 0,
        RET_NOACK = 1,
        RET_CCAFAILURE = 2,
        RET_PURGED = 3,
        RET_BADCKSUM = 4,
        RET_NODELIM = 5,
        RET_BADADDY = 7,
        RET_BADTYPE = 8,
        RET_NOHEADER = 9,
        RET_INCOMPLETE = 10,
        RET_WRONGORDER = 11,
        RET_MESSAGELOST = 12,
        RET_UnknownStatus = 13,
        RET_StaySilent = 14
    }

    /// <summary>
    /// Both broadcast bits can be set at once, giving 0x06.
    /// </summary>
    [Flags]
    public enum RxOptions : byte
    {
        None = 0x00,
        Address_Broadcast = 0x02,
        PAN_Broadcast = 0x04
    }

    public enum DigiDeliveryStatus : int
    {
        UNKNOWN = -1,
        OK = 0,
        MAC_ACK_Failure = 0x01,
        Invalid_Destination = 0x15,
        Network_ACK_Failure = 0x21,
        Route_Not_Found = 0x25
    }

    public enum DigiDiscoveryStatus : int
    {
        UNKNOWN = -1,
        No_Discovery_Overhead = 0x00,
        Route_Discovery = 0x02
    }

    public enum DigiRxOptions : int
    {
        UNKNOWN = -1,
        Packet_Acknowledged = 0x01,
        Packet_Was_Broadcast = 0x02
    }
}
