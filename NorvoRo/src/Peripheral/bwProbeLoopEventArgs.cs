using System;

namespace NorvoRo.Peripheral
{
  /// <summary>
  /// Useful class for reporting those status interval changes
  /// </summary>
  public class bwProbeLoopEventArgs : EventArgs
  {
    /// <summary>
    /// This record must include the Date and SN ver.
    /// </summary>
    public Object Results = null;
    /// <summary>
    /// This is just to keep track of the Progress Bar events.
    /// </summary>
    public int LoopCounts = 0;
    /// <summary>
    /// What channel we are on
    /// </summary>
    public int? WhichChannel = null;
    /// <summary>
    /// What will the SN end with
    /// </summary>
    public UInt16? SN = null;
    /// <summary>
    /// Are we allowing multi-channel deep seeks?
    /// </summary>
    public bool UseMultiChannelVersion = false;

    /// <summary>
    /// Leaves every field at its default: zero loops, no channel, no SN and single-channel mode.
    /// </summary>
    public bwProbeLoopEventArgs() { }
    /// <summary>
    /// Results is not set here and stays null until assigned separately.
    /// </summary>
    public bwProbeLoopEventArgs(int LoopCounts, int? WhichChannel, UInt16? SN, bool UseMultiChannelVersion)
    {
      this.LoopCounts = LoopCounts;
      this.WhichChannel = WhichChannel;
      this.SN = SN;
      this.UseMultiChannelVersion = UseMultiChannelVersion;
    }
  }
}
