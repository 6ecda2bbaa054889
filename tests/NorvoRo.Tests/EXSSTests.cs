/*
 * Tests drive the EXSSTCPIP client, the EXSSUpdater poller and the EXSSConnectionCached class over
 * loopback TCP. One EXSSDeviceFixture per test class starts an external Python device script on a
 * port from FreePort. It waits for the script's first stdout line before any test runs, and
 * Dispose kills the process. Each test opens its own connection through Open and disconnects at
 * the end. Several expected values (serial number, MAC address, ID) are built from that port, so
 * they change from run to run. One test uses an in-process listener thread instead of the script
 * so that it controls how a reply is split.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NorvoRo.EXSS;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>Starts the EXSS stand-in (stubs/EXSSDevice) on a free loopback port</summary>
    public sealed class EXSSDeviceFixture : IDisposable
    {
        /// <summary>
        /// Set once in the constructor and handed to every test through the fixture. The script
        /// gets it as its only argument, and ReadsEveryValue expects values derived from it.
        /// </summary>
        public readonly ushort Port;
        readonly Process device;

        public EXSSDeviceFixture()
        {
            Port = FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until a parent holds the device script. If
            // no ancestor has it, Path.GetDirectoryName reaches null at the root and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "EXSSDevice", "exss_device.py")))
                dir = Path.GetDirectoryName(dir);
            // RedirectStandardOutput needs UseShellExecute set to false. Without the redirect, the
            // readiness line below could not be read.
            ProcessStartInfo psi = new ProcessStartInfo("python3", "exss_device.py " + Port)
            {
                WorkingDirectory = Path.Combine(dir, "stubs", "EXSSDevice"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            device = Process.Start(psi);
            // ReadLine blocks until the script prints, so no test connects before the port is
            // bound. If the script dies silently, ReadLine returns null and the assertion fails
            // the whole class.
            Assert.StartsWith("listening", device.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port, which is read back and
        /// released at once. The port is only known to be unused at that moment, so a caller must
        /// bind it or expect nothing there.
        /// </summary>
        public static ushort FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            ushort port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process is gone and its port released before
            // Dispose returns.
            device.Kill();
            device.WaitForExit();
        }
    }

    /// <summary>
    /// IClassFixture shares one device process across all tests here. Values one test writes
    /// (hostname, fan speed, delta T) persist in the device and are visible to later tests in the
    /// class.
    /// </summary>
    public class EXSSTests : IClassFixture<EXSSDeviceFixture>
    {
        readonly ushort port;

        public EXSSTests(EXSSDeviceFixture f)
        {
            port = f.Port;
        }

        /// <summary>
        /// Every test that talks to the script starts here. A failed Connect fails the test before
        /// any command is sent.
        /// </summary>
        EXSSTCPIP Open()
        {
            EXSSTCPIP ex = new EXSSTCPIP("127.0.0.1", port);
            Assert.True(ex.Connect());
            return ex;
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            EXSSTCPIP ex = Open();
            Assert.True(ex.Connected);
            Assert.Equal("1.01", ex.GetVersion());
            ex.Disconnect();
            Assert.False(ex.Connected);
        }

        [Fact]
        public void ConnectToAPortWhereNothingListensFails()
        {
            // A port FreePort just released has no listener, so Connect must report false rather
            // than throw, and Connected must stay false.
            EXSSTCPIP ex = new EXSSTCPIP("127.0.0.1", EXSSDeviceFixture.FreePort());
            Assert.False(ex.Connect());
            Assert.False(ex.Connected);
        }

        [Fact]
        public void ReadsEveryValue()
        {
            EXSSTCPIP ex = Open();
            Assert.Equal("1.01", ex.GetValue(EXSSCommand.GetVersion));
            // The serial number is the port in five digits, so port 8080 gives "EX08080".
            Assert.Equal("EX" + port.ToString("00000"), ex.GetValue(EXSSCommand.GetSerialNumber));
            Assert.Equal("EXSS", ex.GetValue(EXSSCommand.GetSystemModelInfo));
            // The hostname is read first and compared live because SetValuesAreReadBack may
            // already have changed it on the shared device.
            Assert.Equal(ex.GetValue(EXSSCommand.GetHostname) + "-" + port, ex.GetValue(EXSSCommand.GetID));
            Assert.IsType<uint>(ex.GetValue(EXSSCommand.GetStatus));
            Assert.True((DateTime)ex.GetValue(EXSSCommand.GetRTC) > new DateTime(2000, 1, 1));   // 1900-01-01 means unreadable
            Assert.Equal(true, ex.GetValue(EXSSCommand.GetSelfTest));
            Assert.Equal("9600N81", ex.GetValue(EXSSCommand.GetRS232));
            // The last MAC byte is the port modulo 256 in two hex digits. Port 50001 gives 50001 −
            // 195×256 = 81, so the MAC ends in 51.
            Assert.Equal(string.Format("00:02:4F:7F:00:{0:X2}", port % 256), ex.GetValue(EXSSCommand.GetMACAddress));
            // Assert.Equal compares as object here, so this passes only if GetValue returns the
            // port boxed as a ushort. A boxed int would not equal it. The same holds for the
            // double and bool checks around it.
            Assert.Equal(port, ex.GetValue(EXSSCommand.GetPort));
            Assert.Equal(IPAddress.Parse("255.0.0.0"), ex.GetValue(EXSSCommand.GetNetMask));
            Assert.Equal(IPAddress.Loopback, ex.GetValue(EXSSCommand.GetIPAddress));
            Assert.Equal(IPAddress.Loopback, ex.GetValue(EXSSCommand.GetGateway));
            Assert.Equal(22.5, ex.GetValue(EXSSCommand.GetInlet));
            Assert.IsType<double>(ex.GetValue(EXSSCommand.GetExhaust));
            Assert.IsType<double>(ex.GetValue(EXSSCommand.GetCardTemp));
            Assert.IsType<double>(ex.GetValue(EXSSCommand.GetFanSpeed));
            Assert.IsType<double>(ex.GetValue(EXSSCommand.GetPowerLevel));
            Assert.IsType<double>(ex.GetValue(EXSSCommand.GetDeltaT));
            // Passing a Set command to GetValue yields null instead of a reading.
            Assert.Null(ex.GetValue(EXSSCommand.SetFanSpeed));
            ex.Disconnect();
        }

        [Fact]
        public void SetValuesAreReadBack()
        {
            EXSSTCPIP ex = Open();
            DateTime clock = new DateTime(2021, 3, 4, 10, 11, 12);
            ex.SetValue(EXSSCommand.SetRTC, clock);
            ex.SetValue(EXSSCommand.SetHostname, "FANBOX");
            ex.SetValue(EXSSCommand.SetFanSpeed, 55.0);
            ex.SetValue(EXSSCommand.SetPowerLevel, 30.0);
            // The device clock keeps running after SetRTC, so the read-back may be up to three
            // seconds later than the value set.
            Assert.InRange((DateTime)ex.GetValue(EXSSCommand.GetRTC), clock, clock.AddSeconds(3));
            Assert.Equal("FANBOX", ex.GetValue(EXSSCommand.GetHostname));
            Assert.Equal(55.0, ex.GetValue(EXSSCommand.GetFanSpeed));
            Assert.Equal(30.0, ex.GetValue(EXSSCommand.GetPowerLevel));

            // CUSTOM makes the third argument the fan speed, so 70 is read back. MAX forces 100
            // and ignores the 0 passed in.
            ex.SetDeltaTSetting(9.5, DeltaTFanSetting.CUSTOM, 70);
            Assert.Equal(9.5, ex.GetValue(EXSSCommand.GetDeltaT));
            Assert.Equal(70.0, ex.GetValue(EXSSCommand.GetFanSpeed));
            ex.SetDeltaTSetting(6, DeltaTFanSetting.MAX, 0);
            Assert.Equal(6.0, ex.GetValue(EXSSCommand.GetDeltaT));
            Assert.Equal(100.0, ex.GetValue(EXSSCommand.GetFanSpeed));
            ex.Disconnect();
        }

        [Fact]
        public void SetAndReadUnderOtherCultures()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // The culture is put back in finally so a failed assertion cannot leave de-DE or th-TH
            // on a thread xUnit reuses for other tests.
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");   // 9,5 and 04.03.2021; the device speaks 9.5 and 03/04/2021
                // The connection is opened after the culture switch, so every number and date the
                // client formats or parses goes through de-DE.
                EXSSTCPIP ex = Open();
                DateTime clock = new DateTime(2021, 3, 4, 10, 11, 12);
                ex.SetValue(EXSSCommand.SetRTC, clock);
                ex.SetValue(EXSSCommand.SetFanSpeed, 55.5);
                ex.SetDeltaTSetting(9.5, DeltaTFanSetting.AUTO, 0);
                Assert.InRange((DateTime)ex.GetValue(EXSSCommand.GetRTC), clock, clock.AddSeconds(3));
                Assert.Equal(22.5, ex.GetValue(EXSSCommand.GetInlet));
                Assert.Equal(55.5, ex.GetValue(EXSSCommand.GetFanSpeed));
                Assert.Equal(9.5, ex.GetValue(EXSSCommand.GetDeltaT));
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("th-TH");   // Buddhist era years
                // The read-back must still be the same Gregorian instant, even though th-TH
                // formats years in another era.
                Assert.InRange((DateTime)ex.GetValue(EXSSCommand.GetRTC), clock, clock.AddSeconds(3));
                ex.Disconnect();
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        [Fact]
        public void AReplyInTwoSegmentsIsReadWhole()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // This thread answers exactly one request and then waits for the client to close. It
            // needs no script, only the listener on an OS-chosen port.
            Thread device = new Thread(() =>
            {
                using (Socket s = l.AcceptSocket())
                {
                    byte[] b = new byte[64];
                    s.Receive(b);                                   // VER?
                    s.Send(Encoding.ASCII.GetBytes("1."));
                    // The 200 ms gap makes the client see "1." alone in its first receive. It must
                    // keep reading until CRLF to return "1.01".
                    Thread.Sleep(200);
                    s.Send(Encoding.ASCII.GetBytes("01\r\n"));
                    // This Receive returns only when the client closes. That keeps the socket open
                    // for the whole exchange and lets the thread end after Disconnect.
                    s.Receive(b);                                   // until the client closes
                }
            });
            device.Start();
            EXSSTCPIP ex = new EXSSTCPIP("127.0.0.1", (ushort)((IPEndPoint)l.LocalEndpoint).Port);
            Assert.True(ex.Connect());
            Assert.Equal("1.01", ex.GetVersion());
            ex.Disconnect();
            // The join comes after Disconnect because the thread's last Receive does not return
            // until the client closes.
            device.Join();
            l.Stop();
        }

        [Fact]
        public void UpdaterPollsAllValues()
        {
            EXSSTCPIP ex = Open();
            // These values are written before the updater is built, so the poll below has known
            // values to return: fan 40 from CUSTOM, delta T 8, power 20.
            ex.SetDeltaTSetting(8, DeltaTFanSetting.CUSTOM, 40);
            ex.SetValue(EXSSCommand.SetPowerLevel, 20.0);
            EXSSUpdater up = new EXSSUpdater(ex);
            // The private fields are read right after this call returns, so the test relies on the
            // poll having finished by then.
            up.UpdateAllValues();
            // the updater keeps what it polled in private fields only
            Func<string, double> polled = n => (double)typeof(EXSSUpdater).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(up);
            Assert.Equal(40.0, polled("fanspeed"));
            // The updater stores the device's power level in its field named heater.
            Assert.Equal(20.0, polled("heater"));
            Assert.Equal(22.5, polled("inlettemp"));
            // Exhaust and card temperature are not fixed by the script, so they are compared with
            // a fresh read.
            Assert.Equal(ex.GetValue(EXSSCommand.GetExhaust), polled("exhausttemp"));
            Assert.Equal(ex.GetValue(EXSSCommand.GetCardTemp), polled("cardtemp"));
            Assert.Equal(8.0, polled("deltat"));
            ex.Disconnect();
        }

        [Fact]
        public void CachedConnectionKeepsItsOwnValues()
        {
            // Nothing listens on this port, yet Connect returns true. The cached class answers
            // from values it keeps itself.
            EXSSConnectionCached ex = new EXSSConnectionCached("127.0.0.1", EXSSDeviceFixture.FreePort());
            Assert.True(ex.Connect());
            Assert.True(ex.Connected);
            DateTime clock = new DateTime(2020, 1, 2, 3, 4, 5);
            Assert.True(ex.SetValue(EXSSCommand.SetRTC, clock));
            Assert.True(ex.SetValue(EXSSCommand.SetHostname, "OFFLINE"));
            Assert.True(ex.SetValue(EXSSCommand.SetFanSpeed, 65.0));
            Assert.True(ex.SetValue(EXSSCommand.SetPowerLevel, 15.0));
            // The check is exact, with no three-second window: the cached RTC returns the stored
            // DateTime unchanged.
            Assert.Equal(clock, ex.GetValue(EXSSCommand.GetRTC));
            Assert.Equal("OFFLINE", ex.GetValue(EXSSCommand.GetHostname));
            Assert.Equal(65.0, ex.GetValue(EXSSCommand.GetFanSpeed));
            Assert.Equal(15.0, ex.GetValue(EXSSCommand.GetPowerLevel));
            // Values never set come back as defaults: delta T as the int 8 and status as the uint
            // 136, each compared with its boxed type.
            Assert.Equal(8, ex.GetValue(EXSSCommand.GetDeltaT));
            Assert.Equal(136u, ex.GetValue(EXSSCommand.GetStatus));
            Assert.Equal("1.01", ex.GetVersion());
            ex.Disconnect();
            Assert.False(ex.Connected);
        }

        [Fact]
        public void CachedConnectionsCompareByAddressAndPort()
        {
            // These objects are never connected. They are only compared, hashed and searched.
            EXSSConnectionCached a = new EXSSConnectionCached("10.0.0.1", 9760), b = new EXSSConnectionCached("10.0.0.2", 9760);
            Assert.NotEqual(0, a.CompareTo(b));
            // CompareTo must be antisymmetric: swapping the operands flips the sign.
            Assert.Equal(-Math.Sign(a.CompareTo(b)), Math.Sign(b.CompareTo(a)));
            EXSSConnectionCached again = new EXSSConnectionCached("10.0.0.1", 9760);
            // IndexOf uses Equals, so a separate instance with the same address and port is found
            // at a's position, index 1.
            Assert.Equal(1, new List<EXSSConnectionCached> { b, a }.IndexOf(again));
            // The HashSet keeps one element only if Equals and GetHashCode agree for equal address
            // and port.
            Assert.Single(new HashSet<EXSSConnectionCached> { a, again });
            Assert.False(a.Equals(b));
        }
    }
}
