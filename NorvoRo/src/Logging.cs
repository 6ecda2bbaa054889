using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Data;

namespace NorvoRo
{
  /// <summary>
  /// Some static logging methods
  /// </summary>
  public static class Logging
  {
    /// <summary>
    /// Initialize the logs so we know which sub-directory to write to.
    /// </summary>
    /// <param name="assemblyname">Use Assembly.GetExecutingAssembly().GetName()</param>
    public static void initLogs(AssemblyName assemblyname)
    {
      AssemblyName = assemblyname;
      // This appends to LogDir, so a second call adds the name again. LogDir ends in a backslash,
      // which keeps the name a separate folder.
      LogDir += AssemblyName.Name;
      // Reading LogDirectory creates the user, year and month folders.
      string metestvar = LogDirectory; // just to make sure the directories are created
      LogsInited = true;
    }

    /// <summary>
    /// The attempted spot to log messages.
    /// </summary>
    public static string TempLogFail
    {
      get { return @"c:\temp\mylog.txt"; }
    }

    public static string LogBaseDirectory
    {
      get { return LogDir; }
    }

    public static string LogBaseUsername
    {
      get
      {
        DateTime logtime = DateTime.Now;
        string username = ""; try { username = System.Environment.UserName; }
        catch (Exception) { username = "Unknown"; }
        string directory = "";
        directory = Path.Combine(directory, LogBaseDirectory);
        directory = Path.Combine(directory, username);
        // Every read of this property creates the folder when it is missing.
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
        return directory;
      }
    }

    /// <summary>
    /// Gets the intended log directory and ensures all the proper directories are created.
    /// </summary>
    public static string LogDirectory
    {
      get
      {
        DateTime logtime = DateTime.Now;
        string fileName = "";
        fileName = Path.Combine(fileName, LogBaseUsername);
        fileName = Path.Combine(fileName, logtime.ToString("yyyy"));
        fileName = Path.Combine(fileName, logtime.ToString("MM"));
        if (!Directory.Exists(fileName)) Directory.CreateDirectory(fileName);
        return fileName;
      }
    }

    /// <summary>
    /// Logs a message and an exception for follow-up and debugging
    /// </summary>
    /// <param name="ermsg">Message to log</param>
    /// <param name="ee">exception you want to log</param>
    /// <returns>true if the log could be created or updated</returns>
    public static bool LogError(string ermsg, Exception ee)
    {
      // ee is dereferenced, so it must not be null; use LogError(string) when there is no
      // exception.
      string txt = " " + ermsg + " threw (" + ee.GetType().Name + "): '" + ee.Message + "' ";
      return LogError(txt);
    }

    /// <summary>
    /// Log a particular error just with its description
    /// </summary>
    /// <param name="ermsg">description of the error</param>
    /// <returns>true if log published</returns>
    public static bool LogError(string ermsg)
    {
      string txt = "ERROR: " + ermsg + " ";
      return LogMsg(txt);
    }

    /// <summary>
    /// Writes a message to the log file on the private network
    /// </summary>
    /// <param name="msg">message to output</param>
    /// <returns>True = LogsInited, therefore logs might be saved to server.  Use LogMsgToNetwork() for more control</returns>
    public static bool LogMsg(string msg)
    {
      return LogMsgToNetwork(msg);
    }

    /// <summary>
    /// Writes a log entry to the directed output directory after getting
    /// information on the current time.  Also provides the current username
    /// and computer name for records.
    /// </summary>
    /// <param name="msg">The message to write</param>
    /// <returns>true if the log was published. False if logs were not yet inited.  Please use initLogs() before using these methods.</returns>
    private static bool LogMsgToNetwork(string msg)
    {
      string fileName = "";
      DateTime logtime = DateTime.Now;
      string timeCompName = logtime.ToString("MM/dd/yyyy HH:mm:ss") + "\t ";
      string compName = "";
      compName = GetComputerName();
      // The line is time, tab, host, tab, message. CRLF becomes "_" so one entry stays on one
      // line; a bare LF is not replaced.
      timeCompName += compName + "\t " + msg.Replace("\r\n", "_");
      try
      {
        fileName = "logs_" + logtime.ToString("yyyy-MM-dd") + ".txt";
        // One file per day inside the month folder. FileShare.ReadWrite lets other processes
        // append to the same file at once.
        using (FileStream fs = new FileStream(LogDirectory + "\\" + fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        using (StreamWriter sw = new StreamWriter(fs))
        {
          sw.WriteLine(timeCompName);
          sw.Close(); fs.Close();
        }
      }
      catch (Exception e1)
      {
        string ermsg = "";
        ermsg += "Error: Failed to log message. (" + e1.GetType().Name + "): " + e1.Message + " ";
        // A failed write is shown in a blocking MessageBox instead of being thrown.
        MessageBox.Show(ermsg);
      }
      // The result says only whether initLogs ran, not whether the line was written. Before
      // initLogs, lines go to the base directory without the assembly name.
      return LogsInited;
    }

    private static string GetComputerName()
    {
      string compName = "";
      // The host name is upper-cased. Any failure gives "Unknown".
      try { compName = System.Net.Dns.GetHostName().ToUpper(); }
      catch (Exception) { compName = "Unknown"; }
      return compName;
    }

    /// <summary>
    /// Logs a message and an exception for follow-up and debugging and then raises
    /// a MessageBox to button-press-acknowledgement.
    /// </summary>
    /// <param name="ermsg">Message to log</param>
    /// <param name="ee">exception you want to log</param>
    /// <returns>true if real error was logged</returns>
    public static bool LogCritical(string ermsg, Exception ee)
    {
      bool isReal = false;
      string msg = "" + ermsg + " error.\r\n";
      // ee may be null here. The message box then shows only ermsg.
      if (ee != null)
      {
        isReal = LogError(ermsg, ee);
        msg += "(" + ee.GetType().Name + "): '" + ee.Message + "'\r\n";
        msg += ee.StackTrace;
      }
      else
      {
        isReal = LogError(ermsg);
      }
      MessageBox.Show(msg, "Error: "+ermsg);
      return isReal;
    }

    /// <summary>
    /// Just another tricky way to log things... This one attempts to write to a file on the 
    /// c: drive to see if that even works.  This shouldnt be used anymore, but exists here for legacy.
    /// </summary>
    /// <param name="message"></param>
    private static void TempWriteFailure(string message)
    {
      StreamWriter sr = File.AppendText(TempLogFail);
      sr.Write(DateTime.Now.ToString() + ": " + message);
      sr.Close(); sr.Dispose();
    }

    /// <summary>
    /// The tempreport.html file for a particular user.
    /// </summary>
    private static string HTMLReportFilename
    {
      get { return Path.Combine(LogBaseUsername, "tempreport.html"); }
    }

    /// <summary>
    /// The temperror.html file for a particular user.
    /// </summary>
    private static string HTMLErrorFilename
    {
      get { return Path.Combine(LogBaseUsername, "temperror.html"); }
    }

    /// <summary>
    /// Deprecated - Use WriteTempHTMLFileForReportDisplay(string data) instead.
    /// Largely, this formats data out of a DataTable.  It also reads a bunch of its
    /// own information into a table, so be prepared.  The data table contents are 
    /// displayed in a sortable table, so please keep that in mind.
    /// 
    /// Writes the data to a temporary HTML file and returns the path to that file for opening.
    /// </summary>
    /// <param name="data">DataTable to write into the file.</param>
    /// <param name="ExtraData">A pre-table formatted HTML block for addition to the file</param>
    /// <returns></returns>
    private static string WriteTempHTMLFileForReportDisplay(string PageTitle, string CSS, DataTable data, string ExtraData)
    {
      StringBuilder sb = new StringBuilder("");

      // PageTitle, CSS and ExtraData are inserted as raw HTML, so callers pass ready markup.
      sb.AppendLine("<html><head><title>" + PageTitle + "</title>");
      sb.AppendLine(CSS);
      sb.AppendLine("</head><body>");
      sb.AppendLine("<p>Generated: "+DateTime.Now.ToString()+"</p>");

      sb.AppendLine(ExtraData);

      sb.AppendLine("<table id=\"SiteToCall\" border=\"1\" style=\"border-color: #33CCCC;\" class=\"sortable\" >");
      sb.AppendLine("\t<tr class=\"HeaderRow\" >");
      
      // display a first column with the row numbers listed
      sb.AppendFormat("\t\t<th>{0}</th>\r\n", "#");
      // For column headers, simply write out the header names
      foreach (DataColumn dc in data.Columns)
      {
        // The column class is the column name with spaces removed.
        sb.AppendFormat("\t\t<th class=\"{0}\">{1}</th>\r\n", dc.ColumnName.Replace(" ", "").Trim(), dc.ColumnName);
      }

      sb.AppendLine("\t</tr>");

      // For data rows, I need to know which rows need which extra formatting directives
      int counter = 1;
      string rowstate, printcontent, beginwideningtd;
      foreach (DataRow dr in data.Rows)
      {
        // I need to determine the CSS class for this <tr>
        rowstate = "Unknown";
        if (data.Columns.Contains("RowState"))
        {
          // The row class comes from a "RowState" column when the table has one, with spaces
          // removed; otherwise it is "Unknown". That column is still printed as a cell.
          rowstate = dr["RowState"].ToString().Replace(" ", "");
        }
        
        sb.AppendFormat("\t<tr class=\"{0}\" >\r\n", rowstate);

        // Write out the row number
        sb.AppendFormat("\t\t<td>{0}</td>\r\n", counter);

        foreach (var o in dr.ItemArray)
        {
          printcontent = o.ToString();
          // DateTime cells show the date only, in the current culture.
          if (o.GetType() == typeof(DateTime))
          {
            printcontent = ((DateTime)o).ToShortDateString();
          }

          // An empty cell, DBNull included, gets &nbsp; so the cell still draws its border.
          if (String.IsNullOrEmpty(printcontent)) { printcontent = "&nbsp;"; }

          beginwideningtd = "";
          // Text longer than 50 characters gets a 300px wide cell.
          if (printcontent.Length > 50)
          {
            beginwideningtd = "width=\"300px\"";
          }
          sb.AppendFormat("\t\t<td {1}>{0}</td>\r\n", printcontent, beginwideningtd);
        }

        sb.AppendLine("\t</tr>");
        counter++;
      }

      sb.AppendLine("</table>");
      sb.AppendLine("</body></html>");

      return WriteTempHTMLFileForReportDisplay(sb.ToString());
    }

    /// <summary>
    /// Writes full report HTML file to the templates directory (alter only if asked) with a stream writer and returns the address to the generated file.
    /// 
    /// Use caution with this class, because the Report HTML file is hard coded to specific data fields.
    /// </summary>
    /// <param name="data">The fully-laid out HTML file</param>
    /// <returns>The address to the report file.</returns>
    private static string WriteTempHTMLFileForReportDisplay(string data)
    {
      string fileName = "";
      fileName = HTMLReportFilename;
      try
      {
        // FileMode.Create replaces the previous report; there is one file per user. The path is
        // returned even when the write failed.
        FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
        StreamWriter sw = new StreamWriter(fs);
        sw.WriteLine(data);
        sw.Close(); fs.Close();
      }
      catch (Exception e1)
      {
        string ermsg = "";
        ermsg += "Error: Failed to WriteTempHTMLFileForDisplay(). (" + e1.GetType().Name + "): " + e1.Message + " ";
        MessageBox.Show(ermsg);
      }
      return fileName;
    }

    /// <summary>
    /// Writes the already-concatonized Error HTML file with a stream writer to the temperror.html file location and returns the address to that located file.
    /// 
    /// Make sure the data is presented correctly before using this method.
    /// </summary>
    /// <param name="AllFileData">The fully-included HTML file.</param>
    /// <returns>The address to the error file.</returns>
    private static string WriteTempHTMLFileForErrorDisplay(string AllFileData)
    {
      string fileName = "";
      fileName = HTMLErrorFilename;
      try
      {
        FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
        StreamWriter sw = new StreamWriter(fs);
        sw.WriteLine(AllFileData);
        sw.Close(); fs.Close();
      }
      catch (Exception e1)
      {
        string ermsg = "";
        ermsg += "Error: Failed to WriteTempHTMLFileForDisplay(). (" + e1.GetType().Name + "): " + e1.Message + " ";
        MessageBox.Show(ermsg);
      }
      return fileName;
    }


    public static AssemblyName AssemblyName = null;
    private static bool LogsInited = false;
    private static string LogDir = @"\\fileserver.example\Data\rxLogging\";

  }
}
