using System;
using System.IO;

namespace NorvoRo.Data.CyneRia
{
  /// <summary>
  /// This is just a C# datatype to shove the information from the Teal
  /// Watch TAR file header into memory.
  /// </summary>
  public class TealHeader
  {
    public string GroupName = "";
    public string DeviceName = "";
    public string LocationID = "";
    public string SerialNumber = "";

    /// <summary>
    /// Pulls the important headers out of the Teal file as per the 
    /// G3Translation.ini template file.
    /// </summary>
    /// <param name="sr">A StreamReader at the top of the teal file.</param>
    public void ParseFrom(StreamReader sr)
    {
      // Stops after four matches or at end of stream. A repeated tag counts again and overwrites
      // its value, so another tag may go unread.
      int headersleft = 4;
      while ((!sr.EndOfStream) && (headersleft > 0))
      {
        string line = sr.ReadLine();
        // The limit of two keeps any further tabs inside the value. Each prefix ends in a tab, so
        // index 1 exists.
        string[] tagsparsed = line.Split(new char[] { '\t' }, 2);

        if (line.StartsWith("Power Monitor Group Name:\t"))
        {
          GroupName = tagsparsed[1];
          headersleft--;
        }
        else if (line.StartsWith("Device Name:\t"))
        {
          DeviceName = tagsparsed[1];
          headersleft--;
        }
        else if (line.StartsWith("Location Identifier:\t"))
        {
          LocationID = tagsparsed[1];
          headersleft--;
        }
        else if (line.StartsWith("Device Serial Number:\t"))
        {
          SerialNumber = tagsparsed[1];
          headersleft--;
        }
      }
    }

  }
}
