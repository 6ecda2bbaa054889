using System;



using NorvoRo.Logs.Entries;


namespace NorvoRo.Data.CyneRia
{
  /// <summary>
  /// Standard event args for passing the status (in a text form) to the receiver
  /// </summary>
  public class TealSiteStatusEventArgs : EventArgs
  {
    /// <summary>
    /// Message to pass to the listener (UI Label)
    /// </summary>
    public string Message { get { return this._msg; } }
    /// <summary>
    /// Is this an Error?
    /// </summary>
    public TealSiteStatusType StatusType { get { return this._StatusType; } }

    /// <summary>
    /// Backing store for the Message property.
    /// </summary>
    private string _msg = "";
    /// <summary>
    /// backing store for StatusType
    /// </summary>
    private TealSiteStatusType _StatusType = TealSiteStatusType.StatusMessage;

    /// <summary>
    /// Convenience constructor
    /// </summary>
    /// <param name="msg"></param>
    public TealSiteStatusEventArgs(string msg)
    {
      // StatusType is left at its default, StatusMessage. Use the two-argument constructor for any
      // other type.
      this._msg = msg;
    }

    /// <summary>
    /// Create an event args for passing messages to the status bar
    /// </summary>
    public TealSiteStatusEventArgs(string msg, TealSiteStatusType StatusType)
    {
      // A null msg is stored as is and replaces the empty-string default.
      this._msg = msg;
      this._StatusType = StatusType;
    }
  }
}
