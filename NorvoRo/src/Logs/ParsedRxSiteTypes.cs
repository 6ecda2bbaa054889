/*
 * Bit flags over a 64-bit base type that name which kinds of site data have been parsed. Values
 * combine with bitwise OR, so EventLog | Harmonics is 17.
 */
using System;

namespace NorvoRo.Logs
{
    [Flags]
    public enum ParsedRxSiteTypes : ulong
    {
        //no options
        None = 0,
        //single options
        EventLog = 1, //2^0 
        RMSVolts = 2, //2^1 
        RMSCurrent = 4, //2^2 
        Frequency = 8, //2^3 
        Harmonics = 16, //2^4 
        PhaseAngle = 32, //2^5 
        THD = 64, //2^6 
        Power = 128, //2^7
        SnapShots = 256, //2^8 
        SymmetricalComponent = 512, //2^9 
        FundamentalVector = 1024, //2^10 
        FieldNotes = 2048, //2^11 
        HighFrequency = 4096, //2^12 
        Alarms = 8192, //2^13 
        SysLogs = 16384, //2^14
        /// <summary>
        /// The 2^15 bit is not assigned; the Per* flags start at 2^16.
        /// </summary>
        PerTH = 65536, //2^16
        PerAP = 131072, //2^17
        PerDU = 262144, //2^18
        PerDC = 524288, //2^19
        PerHT = 1048576, //2^20
        PerDA = 2097152, //2^21
        PerDX = 4194304, //2^22

        //*please* keep this in increasing order
    }
}
