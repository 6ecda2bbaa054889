/*
 * Runs the Logging and DBConnection code in a child mono process whose working folder is a fresh
 * temp folder, then checks both the process output and the log files it left under that folder.
 * LogFile finds today's log for one assembly by walking the folder tree, and each test deletes its
 * temp folder in a finally block. The logging test pins the exact line layout: timestamp, a token,
 * then the message after tabs. The database test uses two connection strings that fail in
 * different ways, so each error path is taken once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>Logging and DBConnection run in a child process started in a temp folder: Logging's fixed base folder
    /// (\\fileserver.example\Data\rxLogging\) is a relative folder name on Linux, and LogCritical shows a MessageBox</summary>
    public class LoggingDbTests
    {
        static string TempDir()
        {
            // A GUID in the folder name keeps parallel runs from sharing a working folder.
            string dir = Path.Combine(Path.GetTempPath(), "norvoro-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string LogFile(string dir, string assembly)
        {
            // The log name carries today's local date, so the file is looked up by name rather
            // than built from a path.
            string name = "logs_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            // Single requires exactly one matching file; a second log for the same assembly, or
            // none, fails the test.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single(f => f.EndsWith(name) && f.Contains(assembly));
        }

        [Fact]
        public void LogLinesGoToTheAssemblyAndUserFolder()
        {
            string dir = TempDir();
            try
            {
                // Passing dir as the working folder makes the relative logging folder land inside
                // the temp folder, where it is deleted afterwards.
                string output = ChildProcess.Run("mono", ChildProcess.Runner + " log", dir);
                Assert.Contains("before init False", output);   // logged, but LogMsg says the logs were not inited
                Assert.Contains("msg True", output);
                Assert.Contains("error ex True", output);
                Assert.Contains("messagebox Error: saving", output);
                Assert.Contains("critical True", output);
                // On Linux the backslashes stay part of one folder name, so the full path mixes
                // that name with "/" separators before the assembly and user folders.
                Assert.Contains(@"\\fileserver.example\Data\rxLogging\LogTest/" + Environment.UserName + "/", output);

                string[] lines = File.ReadAllLines(LogFile(dir, "LogTest"));
                // Four messages were logged after init; the message logged before init goes to a
                // different file, checked below.
                Assert.Equal(4, lines.Length);
                // Each line holds a date and time, a tab, a non-space token, another tab, then the
                // message, each field after the tab starting with a space.
                Assert.Matches(new Regex(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\t \S+\t hello_world$"), lines[0]);
                // Error lines keep their trailing spaces, so EndsWith checks the exact text up to
                // the last character.
                Assert.EndsWith("\t ERROR: disk full ", lines[1]);
                Assert.EndsWith("\t ERROR:  reading threw (InvalidOperationException): 'bad state'  ", lines[2]);
                Assert.EndsWith("\t ERROR:  saving threw (IOException): 'no space'  ", lines[3]);
                // The line logged before init goes to a file directly under the base folder, not
                // under an assembly folder, so the search uses the folder name followed by the
                // separator.
                Assert.EndsWith("\t before init", File.ReadAllText(LogFile(dir, @"rxLogging\" + Path.DirectorySeparatorChar)).Trim('\n'));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void DBConWithoutAServerOrWithABadStringStaysClosedAndReportsTheError()
        {
            string dir = TempDir();
            try
            {
                // The first string has an unsupported keyword and fails on parsing. The second
                // points at port 1 with a one-second timeout, so it fails on connecting and does
                // not hang the test.
                string output = ChildProcess.Run("mono", ChildProcess.Runner + " db \"Data Source=127.0.0.1;No Such Keyword=1\" \"Data Source=127.0.0.1,1;Connect Timeout=1;User ID=sa;Password=x\"", dir);
                Assert.Contains("user match domain", output);
                Assert.Contains("no match other", output);
                Assert.Contains("last error Error: init caused (ArgumentException): Keyword not supported: 'no such keyword'.", output);
                Assert.Contains("last error Error: init caused (SqlException): ", output);
                // Both attempts must leave the connection Closed, and each must raise one message
                // box.
                Assert.Equal(2, Regex.Matches(output, "state Closed").Count);
                Assert.Equal(2, Regex.Matches(output, "messagebox Error: init").Count);

                string log = File.ReadAllText(LogFile(dir, "DbTest"));
                Assert.Contains("ERROR:  init threw (ArgumentException)", log);
                Assert.Contains("ERROR:  init threw (SqlException)", log);
                Assert.Contains("ERROR: Unrecognized DB Connection state.(Closed)", log);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
