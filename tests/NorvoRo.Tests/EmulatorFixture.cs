using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using NorvoRo.Cx_Emulator;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>
    /// One Cx emulator for every test in [Collection("Emulator")], started through its own start path (Program.Main:
    /// SettingsHandler.InitSettings, new Emulator(), Start(), TriggerValuesUpdate() every second) and stopped (Program.StopRequested)
    /// when the collection ends. It listens on TCP Port (6606): connect with new MonitorConnection("127.0.0.1", EmulatorFixture.Port)
    /// and Disconnect() when done. Its LogsDirectory (a registry setting, put back at the end) is the temp folder LogsDir; the site
    /// folder SiteDir (EmulatorTest, the site the emulator always serves) holds ES1.lgd written by FakeSnapShot.FakeASnapShot
    /// (peaks 294.156/169.705 V, 10/8/7/3 A, 60 Hz, so 208/120 V and 7.07/5.66/4.95/2.12 A RMS). Files a test adds under SiteDir
    /// are served by the file commands. Registry and port are shared: run the tests under the lock (README).
    /// </summary>
    public class EmulatorFixture : IDisposable
    {
        public const ushort Port = 6606;
        const string Key = @"HKEY_CURRENT_USER\SOFTWARE\Rx Monitoring Services\Cx_Emulator";
        public readonly string LogsDir, SiteDir;
        readonly string previousLogsDir;
        /// <summary>
        /// Background, so a Main that outlives the 15 s Join does not keep the test process alive.
        /// </summary>
        readonly Thread main = new Thread(Program.Main) { IsBackground = true };

        public EmulatorFixture()
        {
            LogsDir = Path.Combine(Path.GetTempPath(), "norvoro-emulator-" + Guid.NewGuid().ToString("N"));
            SiteDir = Path.Combine(LogsDir, "EmulatorTest");
            Directory.CreateDirectory(SiteDir);
            FakeSnapShot.FakeASnapShot(Path.Combine(SiteDir, "ES1.lgd"));
            previousLogsDir = Registry.GetValue(Key, "LogsDirectory", null) as string;
            // Set before main.Start, because Program.Main reads its settings when it starts.
            SettingsHandler.LogsDirectory = LogsDir;
            // Cleared in case an earlier fixture in the same process left it set.
            Program.StopRequested.Reset();
            main.Start();
            // Up to 100 tries 100 ms apart, about 10 s, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { using (TcpClient c = new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the emulator does not listen on port " + Port);
        }

        public void Dispose()
        {
            Program.StopRequested.Set();
            main.Join(15000);
            // Restores the old value, or removes the one this fixture wrote; DeleteValue with
            // false does not throw when it is already gone.
            if (previousLogsDir != null) Registry.SetValue(Key, "LogsDirectory", previousLogsDir);
            else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Rx Monitoring Services\Cx_Emulator", true)) k.DeleteValue("LogsDirectory", false);
            Directory.Delete(LogsDir, true);
        }
    }

    [CollectionDefinition("Emulator")]
    public class EmulatorCollection : ICollectionFixture<EmulatorFixture> { }
}
