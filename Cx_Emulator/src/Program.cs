using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace NorvoRo.Cx_Emulator
{
    public static class Program
    {
        /// <summary>Set to stop the emulator (Ctrl+C does it)</summary>
        public static readonly ManualResetEvent StopRequested = new ManualResetEvent(false);

#if DEBUG
        public static bool isDebug = true;
#else
        public static bool isDebug = false;
#endif

        /// <summary>The link time written in this program's PE header</summary>
        public static DateTime LinkerTimeStamp
        {
            get
            {
                byte[] b = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
                int secs = BitConverter.ToInt32(b, BitConverter.ToInt32(b, 0x3C) + 8);
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs).ToLocalTime();
            }
        }

        /// <summary>Bytes of the files in path (and its sub-directories when recursive); 0 if it does not exist</summary>
        public static ulong GetDirectorySize(string path, bool recursive)
        {
            ulong size = 0;
            if (Directory.Exists(path))
                foreach (string f in Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    size += (ulong)new FileInfo(f).Length;
            return size;
        }

        public static void Main()
        {
            SettingsHandler.InitSettings(Assembly.GetExecutingAssembly());
            Emulator emu = new Emulator();
            emu.Start();
            Console.WriteLine("Cx emulator on port " + emu.RunningPortNumber + ", logs in " + emu.baseLOGSDIR + " (Ctrl+C stops it)");
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) { e.Cancel = true; StopRequested.Set(); };
            while (!StopRequested.WaitOne(1000))
                emu.TriggerValuesUpdate();
            emu.Stop();
        }
    }
}
