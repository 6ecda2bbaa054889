// Runs one NorvoRo job in a process of its own, for the tests:
//   ping <pool>   Pinger.MultiPing; the test starts it inside its own network namespace (ip netns exec)
//   log           Logging; started in a temp folder, as Logging writes below the current folder on Linux
//   db <conn>...  DBConnection.DBCon with each connection string (no SQL Server here: the error paths)
// Needs X (Xvfb): MultiPing calls Application.DoEvents, LogCritical shows a MessageBox, closed here by a timer.
using System;
using System.Reflection;
using System.Windows.Forms;
using NorvoRo;
using NorvoRo.Database;

static class Program
{
    static int Main(string[] args)
    {
        Timer closer = new Timer { Interval = 100 };
        closer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms) { Console.WriteLine("messagebox " + f.Text); f.Close(); break; }
        };
        closer.Start();
        switch (args[0])
        {
            case "ping":
                Console.WriteLine("scannable " + Pinger.ComputeAllAttachedScanableIPs().Count);
                foreach (var ip in Pinger.MultiPing(int.Parse(args[1]), ip => Console.WriteLine("success " + ip)))
                    Console.WriteLine("found " + ip);
                Console.WriteLine("duration " + Pinger.LastScanDuration.TotalMilliseconds);
                break;
            case "log":
                Console.WriteLine("before init " + Logging.LogMsg("before init"));
                Logging.initLogs(new AssemblyName("LogTest"));
                Console.WriteLine("msg " + Logging.LogMsg("hello\r\nworld"));
                Console.WriteLine("error " + Logging.LogError("disk full"));
                Console.WriteLine("error ex " + Logging.LogError("reading", new InvalidOperationException("bad state")));
                Console.WriteLine("critical " + Logging.LogCritical("saving", new System.IO.IOException("no space")));
                Console.WriteLine("dir " + Logging.LogDirectory);
                break;
            case "db":
                Logging.initLogs(new AssemblyName("DbTest"));
                DBConnection.DetermineAndSetConnectionString(Environment.UserName, "domain", "other");
                Console.WriteLine("user match " + DBConnection.ConnectionString);
                DBConnection.DetermineAndSetConnectionString("NoSuchDomain\\", "domain", "other");
                Console.WriteLine("no match " + DBConnection.ConnectionString);
                for (int i = 1; i < args.Length; i++)
                {
                    DBConnection.ResetLastError();
                    DBConnection.ConnectionString = args[i];
                    Console.WriteLine("state " + DBConnection.DBCon.State);
                    Console.WriteLine("last error " + DBConnection.LastError);
                }
                break;
        }
        return 0;
    }
}
