using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using NorvoRo.XBee;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>The stand-in radio (stubs/XBeeRadio) on one end of a socat pty pair in a temp folder, and an
    /// XBeeAPIDevice on a SerialPort opened on the other end (the test host preloads the pty shim, see the csproj).</summary>
    sealed class XBeeRadioOnPty : IDisposable
    {
        /// <summary>
        /// A GUID folder per instance keeps parallel fixtures from sharing pty links.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "xbee-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();
        public readonly string AppEnd, RadioEnd;
        public readonly XBeeAPIDevice XBee;
        public readonly Form Gui;
        public readonly List<string> Faults = new List<string>();

        public XBeeRadioOnPty(string layout = "a6", bool gui = false)
        {
            Directory.CreateDirectory(dir);
            string appEnd = AppEnd = Path.Combine(dir, "app");
            RadioEnd = Path.Combine(dir, "radio");
            // raw stops line editing from altering frame bytes; echo=0 keeps written frames from
            // coming back as input.
            Start("socat", "pty,raw,echo=0,link=" + appEnd + " pty,raw,echo=0,link=" + RadioEnd);
            // socat makes the links asynchronously, so wait for both before use.
            Assert.True(WaitFor(() => File.Exists(appEnd) && File.Exists(RadioEnd), 5000), "socat made no pty pair");
            Process radio = Start("python3", "\"" + Script() + "\" " + RadioEnd + " --layout " + layout);
            Assert.Equal("ready", radio.StandardOutput.ReadLine());
            XBee = new XBeeAPIDevice(new SerialPort(appEnd, 9600));
            // Faults is locked on every add; readers should take the same lock.
            XBee.ReportFault += (s, e) => { lock (Faults) Faults.Add(e.Fault); };
            if (gui)
            {
                Gui = new Form();
                Gui.Show();
                XBee.GUIParent = Gui;
            }
            XBee.OpenSerialPort();
        }

        static string Script()
        {
            // The search walks up from the build output folder to the folder holding stubs.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "XBeeRadio", "xbee_radio.py");
                if (File.Exists(p))
                    return p;
            }
            throw new FileNotFoundException("stubs/XBeeRadio/xbee_radio.py");
        }

        Process Start(string exe, string args)
        {
            // Redirecting stdout requires UseShellExecute = false.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            Process p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        /// <summary>Waits for cond, running the message loop when the radio reports through a form.</summary>
        public bool WaitFor(Func<bool> cond, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                if (Gui != null)
                    Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Bytes on the line as if the radio had sent them (noise, a broken frame).</summary>
        public void InjectFromRadio(byte[] bytes)
        {
            using (var fs = new FileStream(RadioEnd, FileMode.Open, FileAccess.Write))
                fs.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            if (XBee != null)
            {
                // Stop runs on its own thread so WaitFor can keep pumping messages here; the 30 s
                // bound keeps a stuck Stop from hanging Dispose.
                var stop = new Thread(XBee.Stop);
                stop.Start();
                WaitFor(() => !stop.IsAlive, 30000);
            }
            if (Gui != null)
                Gui.Dispose();
            started.Reverse();                          // the radio, then socat
            foreach (Process p in started)
            {
                try { p.Kill(); }
                catch (Exception) { }                   // it had already quit
                // Wait for each exit before deleting the folder that holds the pty links.
                p.WaitForExit();
                p.Dispose();
            }
            Directory.Delete(dir, true);
        }
    }
}
