using System;
using System.Text;

namespace NorvoRo.Logs.Entries
{
  /// <summary>
  /// Binary record of 32 bytes: date, event id, event type, channel, then the four args. millis is
  /// not part of the binary form.
  /// </summary>
  public class ZBEventLogEntry : RxEntryType
  {
    /// <summary>
    /// Event Date (4bytes)
    /// </summary>
    public UInt32 logdate;
    /// <summary>
    /// Event Id (4bytes)
    /// </summary>
    public UInt32 eventid;
    /// <summary>
    /// Milliseconds of logdate (kept by EventLogEntry, 0 here)
    /// </summary>
    public UInt32 millis;
    [BrowsableAsTotal]
    /// <summary>
    /// Event type (4bytes)
    /// </summary>
    public Int32 eventtype;
    [BrowsableAsTotal]
    /// <summary>
    /// Event channel? (if volt or curr event) (4bytes)
    /// </summary>
    public Int32 channel;
    /// <summary>
    /// data related to the event (4bytes * 4 or less args)
    /// </summary>
    public Int32[] args = new Int32[4];

    /// <summary>
    /// public access to uh... what are comments, for simplicity?
    /// </summary>
    public bool UsableEntry
    {
      get
      {
        // An entry is usable only with no ",," comment prefixes and not blank. EventLogFile skips
        // other entries when computing dates.
        return ((this.isComment == 0) && (!this.isBlankLine));
      }
    }

    /// <summary>
    /// Required minimum size of the structure as parsed from the file
    /// </summary>
    public int MinimumSize
    {
      // 4 + 4 + 4 + 4 + 4 * 4 = 32. Resizing args changes the record size and both read and write
      // loops.
      get { return sizeof(UInt32) + sizeof(UInt32) + sizeof(Int32) + sizeof(Int32) + (sizeof(Int32) * args.Length); }
    }

    /// <summary>
    /// Convert from the on-disk version to memory version
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startingIDX"></param>
    /// <returns></returns>
    public int ParseByteData(byte[] data, int startingIDX)
    {
      int EndingIDX = 0;
      if (data.Length >= (startingIDX + MinimumSize))
      {
        int readIDX = startingIDX;
        this.logdate = BitConverter.ToUInt32(data, readIDX); readIDX += sizeof(UInt32);
        this.eventid = BitConverter.ToUInt32(data, readIDX); readIDX += sizeof(UInt32);
        this.eventtype = BitConverter.ToInt32(data, readIDX); readIDX += sizeof(Int32);
        this.channel = BitConverter.ToInt32(data, readIDX); readIDX += sizeof(Int32);
        // millis is not read here, so it keeps its prior value.
        for (int i = 0; i < this.args.Length; i++)
        {
          this.args[i] = BitConverter.ToInt32(data, readIDX); readIDX += sizeof(Int32);
        }

        // Returns 32 on success, or 0 when fewer than 32 bytes remain.
        EndingIDX = readIDX - startingIDX; // how much data was read??
      }
      return EndingIDX;
    }

    /// <summary>
    /// This is not really a necessary function... its deprecated
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startingIDX"></param>
    /// <returns></returns>
    public int ParseASCIIData(string data, int startingIDX)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Convert from memory version to the on-disk version
    /// </summary>
    /// <returns></returns>
    public byte[] ToBytes()
    {
      System.Collections.Generic.List<byte> listBytes = new System.Collections.Generic.List<byte>();
      
      listBytes.AddRange(BitConverter.GetBytes(this.logdate));
      listBytes.AddRange(BitConverter.GetBytes(this.eventid));
      listBytes.AddRange(BitConverter.GetBytes(this.eventtype));
      listBytes.AddRange(BitConverter.GetBytes(this.channel));
      for (int i = 0; i < this.args.Length; i++)
      {
        listBytes.AddRange(BitConverter.GetBytes(this.args[i]));
      }
      
      return listBytes.ToArray();
    }

    /// <summary>
    /// Takes a ZBEvent and returns a normalized representation of the 
    /// information it contains (suitable for TSV or CSV).  No new lines.
    /// </summary>
    /// <returns></returns>
    public string ToASCII()
    {
      string txt = "";

      DateTime mydate = NorvoRo.Helpers.Helpers.ConvertToNET(logdate, 0);
      txt += mydate.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";

      txt += this.eventid + "\t";

      txt += LogHelpers.GetStringFromEvent((EventType)this.eventtype, this.args[0]) + "\t";
      txt += this.channel + "\t";
      for (int i = 0; i < this.args.Length; i++)
      {
        txt += this.args[i] + "\t";
      }
      txt.Trim(new char[] { '\t' });

      txt = ToASCIILine();
      return txt;
    }

    /// <summary>
    /// Detect if we need special logic for some rows
    /// </summary>
    protected int isComment = 0;
    /// <summary>
    /// detect if this corrupt or comment row is-what-it-is
    /// </summary>
    protected bool isBlankLine = false;

    /// <summary>
    /// A blank-line entry yields an empty string. Otherwise each comment level writes one ",,"
    /// prefix, the same prefix GetLine strips.
    /// </summary>
    private string ToASCIILine()
    {
      StringBuilder txt = new StringBuilder("");

      if (!isBlankLine)
      {
        // Prepend any comments
        for (int x = 0; x < isComment; x++)
        {
          txt.Append(",,");
        }

        EventType evtype = (EventType)eventtype;        
        DateTime mydate = NorvoRo.Helpers.Helpers.ConvertToNET(logdate, millis);
        // Some event types get a ".fff" millisecond suffix, which uses millis.
        string formattime = LogHelpers.GetASCIIDateFormatFromEventType(evtype);
        txt.Append(mydate.ToString(formattime, LogHelpers.RxCulture) + "\t");

        txt.Append(eventid + "\t");
        txt.Append(LogHelpers.GetStringFromEvent(evtype, args[0]) + "\t");

        // ok, I wanted to clean this up, so ... its kludgy.
        string the_channel = channel.ToString();
        // args must hold at least four elements; indexes 0 through 3 are read unconditionally.
        string arg1 = args[0].ToString();
        string arg2 = args[1].ToString();
        string arg3 = args[2].ToString();
        string arg4 = args[3].ToString();

        if (evtype == EventType.EVT_MASTER_ACFREQ) //use Channel
        {
          // args[0] is in thousandths and is shown in the channel column: 60000 gives " 60.000".
          the_channel = ((float)args[0] / 1000.0f).ToString("F3").PadLeft(7, ' ');
        }
        else if (evtype == EventType.EVT_LINE_IMPED) // use Channel
        {
          // The first arg is in ten-thousandths, the rest in thousandths: 12345 gives "  1.2345"
          // and 1500 gives "   1.500".
          arg1 = ((float)args[0] / 10000.0f).ToString("F4").PadLeft(8, ' ');
          arg2 = ((float)args[1] / 1000.0f).ToString("F3").PadLeft(8, ' ');
          arg3 = ((float)args[2] / 1000.0f).ToString("F3").PadLeft(8, ' ');
          arg4 = ((float)args[3] / 1000.0f).ToString("F3").PadLeft(8, ' ');
        }
        else if (evtype == EventType.EVT_RMS_VOLT_SURGE) // use Channel
        {
          arg1 = args[0].ToString().PadLeft(5, ' ');
          arg3 = args[2].ToString().PadLeft(5, ' ');
        }
        else if (evtype == EventType.EVT_RMS_NOMINAL) // use channel
        {
          // Ten-thousandths: 1200000 gives "120", while 5000 scales to 0.5 and prints "0" because
          // results below 1.0 are shown as zero.
          float ddtemp = ((float)args[0] / 10000.0f);
          arg1 = ((ddtemp < 1.0) ? "0" : ddtemp.ToString());
        }
        else if (evtype == EventType.EVT_RMS_RENOMINAL) // use channel
        {
          float ddtemp = ((float)args[0] / 10000.0f);
          arg1 = ((ddtemp < 1.0) ? "0" : ddtemp.ToString());
          ddtemp = ((float)args[1] / 10000.0f);
          arg2 = ((ddtemp < 1.0) ? "0" : ddtemp.ToString());
        }

        // The count includes the channel column. 1 writes the channel only, and 5 writes the
        // channel plus all four args. Counts above 5, such as a transient's 7, still write 5
        // columns.
        int numArgsToPut = LogHelpers.Number2AppendFromEvent(evtype);
        if (numArgsToPut > 0) txt.Append(the_channel + "\t");
        if (numArgsToPut > 1) txt.Append(arg1 + "\t");
        if (numArgsToPut > 2) txt.Append(arg2 + "\t");
        if (numArgsToPut > 3) txt.Append(arg3 + "\t");
        if (numArgsToPut > 4) txt.Append(arg4 + "\t");
      }
      string strippedtsv = txt.ToString();
      // Every column ends with a tab, so the last one is dropped to avoid an empty trailing field.
      if (strippedtsv.EndsWith("\t"))
        strippedtsv = strippedtsv.Remove(strippedtsv.Length - 1, 1);
      return strippedtsv;
    }
  }

  /// <summary>
  /// Marks the fields that may be summed up as totals
  /// </summary>
  public class BrowsableAsTotalAttribute : Attribute { }
}
