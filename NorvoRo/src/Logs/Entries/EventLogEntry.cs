using System;
using System.Collections.Generic;

namespace NorvoRo.Logs.Entries
{
  /// <summary>
  /// One row of Event.lgd / Event.log: the ZB event with the milliseconds of its date.
  /// Binary: logdate, millis, eventid, eventtype, channel, 4 args (36 bytes).
  /// </summary>
  public class EventLogEntry : ZBEventLogEntry, RxEntryType
  {
    public EventType EventType
    {
      get { return (EventType)eventtype; }
      set { eventtype = (int)value; }
    }

    public new int MinimumSize
    {
      // The ZB size plus 4 bytes for millis.
      get { return base.MinimumSize + sizeof(UInt32); }
    }

    public new int ParseByteData(byte[] data, int startingIDX)
    {
      if (data.Length < startingIDX + MinimumSize)
        return 0;
      // the ZB layout follows the millis
      int EndingIDX = base.ParseByteData(data, startingIDX + sizeof(UInt32));
      this.millis = this.logdate;
      this.logdate = BitConverter.ToUInt32(data, startingIDX);
      return EndingIDX + sizeof(UInt32);
    }

    /// <summary>
    /// One line: [,,]date \t eventid \t event text \t channel \t args; returns the characters used, newline included
    /// </summary>
    public new int ParseASCIIData(string data, int startingIDX)
    {
      string line;
      // -1 from GetLine means there is no line, and nothing is consumed.
      int newIdx = LogHelpers.GetLine(data, startingIDX, true, out line, out isComment);
      if (newIdx == -1)
        return 0;
      string[] pieces = line.Split('\t');
      DateTime d;
      string[] formats = { LogHelpers.RxDateFormat, LogHelpers.RxDateFormat + ".fff" };
      // The date is accepted with or without milliseconds. An unparseable date marks a blank line,
      // leaves the fields unchanged and still consumes the line.
      isBlankLine = !DateTime.TryParseExact(pieces[0], formats, LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out d);
      if (!isBlankLine)
      {
        uint[] secsAndMillis = NorvoRo.Helpers.Helpers.ConvertFromNET(d);
        this.logdate = secsAndMillis[0];
        this.millis = secsAndMillis[1];
        if (pieces.Length > 1) UInt32.TryParse(pieces[1], out this.eventid);
        // The event text also sets args[0], which a fifth piece then overwrites.
        if (pieces.Length > 2) this.eventtype = (int)LogHelpers.GetEventFromString(pieces[2], out this.args[0]);
        if (pieces.Length > 3) Int32.TryParse(pieces[3], out this.channel);
        for (int i = 0; i < this.args.Length && i + 4 < pieces.Length; i++)
          Int32.TryParse(pieces[i + 4], out this.args[i]);
      }
      return newIdx + 1 - startingIDX;
    }

    public new byte[] ToBytes()
    {
      List<byte> listBytes = new List<byte>(BitConverter.GetBytes(this.logdate));
      listBytes.AddRange(BitConverter.GetBytes(this.millis));
      byte[] zb = base.ToBytes();
      // The base's leading logdate is skipped because logdate and millis are already written. 32
      // ZB bytes give 36.
      for (int i = sizeof(UInt32); i < zb.Length; i++)
        listBytes.Add(zb[i]);
      return listBytes.ToArray();
    }
  }
}
