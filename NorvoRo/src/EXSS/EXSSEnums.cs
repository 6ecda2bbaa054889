/*
 * Commands that can be sent to an EXSS unit, mostly Get/Set pairs for sensors, fans, network
 * settings and the clock, plus the named fan modes for delta-T control.
 */
namespace NorvoRo.EXSS
{
    /// <summary>
    /// enumeration of possible EXSS commands
    /// </summary>
    public enum EXSSCommand
    {
        GetCardTemp, GetDeltaT, GetExhaust, GetFanSpeed, 
        GetInlet, GetPowerLevel, SetFanSpeed, SetPowerLevel, 
        GetGateway, GetHostname, GetID, GetIPAddress, 
        GetMACAddress, GetNetMask, GetPort, GetRS232, GetRTC, GetSelfTest, 
        GetSerialNumber, GetStatus, GetSystemModelInfo, GetVersion, 
        SetHostname, SetRTC
    }

    public enum DeltaTFanSetting { AUTO, OFF, MAX, CUSTOM }
}
