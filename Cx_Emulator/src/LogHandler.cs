/*
 * Appends timestamped lines to a text file in the user's temp directory; LogError adds the
 * exception type and message before handing off to LogEntry.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NorvoRo.Cx_Emulator
{
    public static class LogHandler
    {
        /// <summary>
        /// Rebuilt on every access from the current temp path.
        /// </summary>
        public static string Filename { get { return Path.Combine(Path.GetTempPath(), "Cx_Emulator.txt"); } }

        public static void LogError(string msg, Exception ee)
        {
            string emsg = "Error:";
            emsg += " " + msg;
            if (ee != null) { emsg += " (" + ee.GetType().Name + ") " + ee.Message; }
            LogEntry(emsg);
        }

        public static void LogEntry(string msg)
        {
            DateTime dt = DateTime.Now;
            string amsg = dt.ToString("MM/dd/yyyy HH:mm:ss zzz") + "\t" + msg;

            lock (LockObject) // ensure that the write method is thread safe
            {
                // Each call opens the file in append mode and closes it again. FileShare.ReadWrite
                // lets other handles read or write it meanwhile.
                using (StreamWriter fstream = new StreamWriter(new FileStream(Filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    fstream.WriteLine(amsg);
                    fstream.Flush();
                }
            }
        }
        static object LockObject = new object();
    }
}
