/*
 * These xUnit tests drive an XBeeAPIDevice against the XBeeRadioOnPty harness. Each test registers
 * event handlers that collect replies into locked lists, calls Init, sends frames, then polls the
 * harness with WaitFor until the expected replies arrive before asserting on them. Handlers can
 * fire while the test thread reads the lists, so every read and write of a list takes the same
 * lock. XBeeProbeTests builds with gui: true because RX16 probe replies reach handlers only
 * through a form. XBeeEntry and the Commands helpers decode those replies.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NorvoRo.Peripheral;
using NorvoRo.XBee;
using NorvoRo.XBee.API;
using Xunit;

namespace NorvoRo.Tests
{
    public class XBeeTests
    {
        /// <summary>
        /// 0x1234 is 4660 in decimal, which is why the asserted strings show MY:4660 and tbAddy16
        /// shows 4660.
        /// </summary>
        const ushort Probe = 0x1234;
        /// <summary>
        /// The high half 0x0013A200 and the low half 0x40ABCDEF are what XBeeBasicInfo prints as SH
        /// and SL.
        /// </summary>
        const ulong Probe64 = 0x0013A20040ABCDEFUL;

        /// <summary>
        /// One session exercises every send path: AT, remote AT, TX16, wrapped TX16, TX64 and
        /// DigiMesh. It then checks each reply type and expects the harness to record no faults.
        /// </summary>
        [Fact]
        public void LocalRadioStartsTransmitsAndStops()
        {
            using (var r = new XBeeRadioOnPty())
            {
                var x = r.XBee;
                var at = new List<XBeeATResponseEventArgs>();
                var remote = new List<XBeeRemoteATResponseEventArgs>();
                var tx = new List<XBeeTxStatusEventArgs>();
                var rx64 = new List<XBeeRx64EventArgs>();
                var dmTx = new List<XBeeDigiMeshTxStatusEventArgs>();
                var dmRx = new List<XBeeDigiMeshRx64EventArgs>();
                x.ATResponse += (s, e) => { lock (at) at.Add(e); };
                x.ATRemoteResponse += (s, e) => { lock (remote) remote.Add(e); };
                x.TxStatus += (s, e) => { lock (tx) tx.Add(e); };
                x.Rx64Handler += (s, e) => { lock (rx64) rx64.Add(e); };
                x.DigiMeshTxStatus += (s, e) => { lock (dmTx) dmTx.Add(e); };
                x.DigiMeshRx64 += (s, e) => { lock (dmRx) dmRx.Add(e); };
                var modem = new List<ModemStatus>();
                x.ModemStatus += (s, e) => { lock (modem) modem.Add(e.ModemStatus); };
                // The snapshot takes the lock on at, which the ATResponse handler also holds, so
                // ToArray never runs while a handler is adding an entry.
                Func<string, XBeeATResponseEventArgs[]> answers = c => { lock (at) return at.Where(e => e.ATCommand == c).ToArray(); };

                x.Init();
                Assert.True(r.WaitFor(() => answers("ND").Length == 2), "no node discovered");
                Assert.True(x.isRunning);
                // LocalSerialNumber is the radio's own MY value, 1, the same one ToString prints.
                Assert.Equal((ushort)1, x.LocalSerialNumber);
                Assert.Equal("{MY:1, HV:6155, SV:10E6}", x.ToString());
                Assert.Equal("{MY:4660, SH:0x0013A200, SL:0x40ABCDEF, RSSI:0x28 'PROBE1'}", XBeeBasicInfo.Parse(answers("ND")[0].Response).ToString());

                x.SendAT('N', 'I', Encoding.ASCII.GetBytes("BASE2"));
                x.SendAT('N', 'I', new byte[0]);
                x.SendRemoteAT(Probe, 'V', 'R');
                x.Send16(Probe, new byte[] { (byte)'V' });
                // 0x4321 is not the probe's address, so this send is expected to come back as
                // No_ACK in the second TxStatus.
                x.Send16(0x4321, new byte[] { (byte)'V' });
                x.Send16Wrapped(Probe, Probe, new byte[] { (byte)'V' });
                x.Send64(Probe64, Encoding.ASCII.GetBytes("C1"));
                x.SendDigiMesh64(Probe64, Encoding.ASCII.GetBytes("E2"));
                Assert.True(x.TriggerNodeDiscover());
                // FR resets the local radio, which yields the single Watchdog_Timer_Reset modem
                // status checked below.
                x.SendAT('F', 'R', new byte[0]);
                // All conditions are tested together in one poll. Passing this point means every
                // asynchronous reply has arrived, so the asserts that follow read complete lists.
                Assert.True(r.WaitFor(() => answers("ND").Length == 4 && tx.Count == 4 && dmRx.Count == 1 && answers("NI").Length == 2 && modem.Count == 1));

                Assert.Equal("{OK} NI BASE2", answers("NI")[1].ToString());
                // 0x10EC is 4332, the VR value of the remote radio.
                Assert.Equal("{OK} 4660 VR 4332 {0x10EC}", remote.Single().ToString());
                Assert.Equal(Probe64, remote.Single().Address64);                 // big-endian on the wire
                // The four TX statuses follow the order of the four non-DigiMesh sends. The
                // DigiMesh send reports through DigiMeshTxStatus instead.
                Assert.Equal("OK No_ACK OK OK", string.Join(" ", tx.Select(e => e.Status)));
                // 0x01 is the TX16 request API identifier, so the status is tied back to the frame
                // it answers.
                Assert.Equal(0x01, tx[0].OutboundMessage[0]);                    // the TX16 that frame id belongs to
                Assert.Equal("c121.50", Encoding.ASCII.GetString(rx64.Single().Message));
                Assert.Equal(Probe64, rx64.Single().Address64);
                Assert.Equal(DigiDeliveryStatus.OK, dmTx.Single().DeliveryStatus);
                Assert.Equal(ModemStatus.Watchdog_Timer_Reset, modem.Single());
                Assert.Equal("e4098", Encoding.ASCII.GetString(dmRx.Single().Message));
                Assert.Equal(Probe64, dmRx.Single().Address64);
                Assert.Empty(r.Faults);
            }
        }

        /// <summary>
        /// The test passes if ten quick Init, SendAT and Stop cycles neither throw nor hang. Each
        /// cycle opens its own SerialPort on the harness's AppEnd.
        /// </summary>
        [Fact]
        public void SendRightAfterInitIsQueued()
        {
            using (var r = new XBeeRadioOnPty())
            {
                for (int i = 0; i < 10; i++)                // each start races its worker thread
                {
                    var x = new XBeeAPIDevice(new SerialPort(r.AppEnd, 9600)) { AutoToggleLED = false };
                    x.OpenSerialPort();
                    x.Init();
                    x.SendAT('N', 'I', new byte[0]);         // before the worker thread has run
                    x.Stop();
                }
            }
        }

        /// <summary>
        /// Two malformed frames are injected, and each must land in Faults. A normal HV request
        /// afterwards must still be answered.
        /// </summary>
        [Fact]
        public void BrokenFramesAreReportedAndSkipped()
        {
            using (var r = new XBeeRadioOnPty())
            {
                var x = r.XBee;
                var hv = new List<XBeeATResponseEventArgs>();
                x.AutoToggleLED = false;
                x.ATResponse += (s, e) => { if (e.ATCommand == "HV") lock (hv) hv.Add(e); };
                x.Init();
                Assert.True(r.WaitFor(() => hv.Count == 1));

                // The length 0x0007 covers the seven bytes 0x88 through 0x0B. Their sum has low
                // byte 0x4A, so the 0x00 checksum fails.
                r.InjectFromRadio(new byte[] { 0x7E, 0x00, 0x07, 0x88, 0x01, (byte)'H', (byte)'V', 0x00, 0x18, 0x0B, 0x00 });   // bad checksum
                Assert.True(r.WaitFor(() => r.Faults.Count >= 1));
                // 0x00C8 announces 200 bytes, above the 128-byte limit named in the fault text,
                // and the frame is cut short after one data byte.
                r.InjectFromRadio(new byte[] { 0x7E, 0x00, 0xC8, 0x81, 0x00 });                                             // 200 bytes announced
                Assert.True(r.WaitFor(() => { lock (r.Faults) return r.Faults.Any(f => f.Contains("larger then maxsize[128]")); }));
                // The second HV answer shows the reader recovered from both bad frames and still
                // decodes valid ones.
                x.SendAT('H', 'V', new byte[0]);
                Assert.True(r.WaitFor(() => hv.Count == 2));

                Assert.Contains("Chksum failure [API: 0x88]", r.Faults[0]);
                Assert.Contains("msgsize(200)", string.Join("\n", r.Faults));
                // 0x180B is 6155, the same HV the local device reports.
                Assert.Equal("{OK} HV 6155 {0x180B}", hv[1].ToString());
            }
        }
    }

    /// <summary>Probe replies (RX16) reach handlers only through GUIParent, a form: run under Xvfb</summary>
    public class XBeeProbeTests
    {
        const ushort Probe = 0x1234;

        [Fact]
        public void XBeeEntryShowsTheDiscoveredProbe()
        {
            // The entry control is added to r.Gui so its handlers run through a form.
            using (var r = new XBeeRadioOnPty(gui: true))
            {
                var x = r.XBee;
                var entry = new XBeeEntry();
                r.Gui.Controls.Add(entry);
                x.AutoToggleLED = false;
                x.ATResponse += (s, e) => { if (e.ATCommand == "ND" && e.Response.Length > 0) entry.UpdateFromXBeeBasicInfo(XBeeBasicInfo.Parse(e.Response)); };
                x.ATRemoteResponse += (s, e) => entry.ParseATRemoteMessage(e);
                x.Rx16Handler += (s, e) => entry.ParseRx16Messages(e);

                x.Init();
                Assert.True(r.WaitFor(() => entry.MY != 0), "no node discovered");
                entry.SendATMessages(x);
                entry.SendRxMessages(x);
                XBeeDeviceInfo d = entry.MyDevice;
                // The test waits on the counts field before it checks the panel and all of the
                // device fields.
                Assert.True(r.WaitFor(() => d.CountsValue != ""));

                Control panel = entry.Controls["panel1"];
                Assert.Equal(new[] { "4660", "6212", "Signal: 40", "RxP 2.05" },
                    new[] { "tbAddy16", "lbHardware", "lbSignal", "lbRxDeviceType" }.Select(n => panel.Controls[n].Text));
                Assert.Equal("120.00 121.50 123.00 124.50", d.CurrentValue);
                Assert.Equal("119.50,120.50,120.00 121.00,122.00,121.50 122.50,123.50,123.00 124.00,125.00,124.50", d.MMAValue);
                Assert.Equal(new[] { "3.30 120.00 121.50 123.00 124.50", "7", "1.000", "4096" }, new[] { d.PayloadValue, d.OffsetValue, d.GainValue, d.CountsValue });
                Assert.Equal("MY:4660, SH:0x13A200, SL:0x40ABCDEF, RSSI:0x28\r\nNI: PROBE1\r\nVR: 4332\r\nHV: 6212\r\nBD: 3\r\nSM: 1\r\n", entry.ToString());
            }
        }

        [Theory]
        [InlineData("a6")]
        [InlineData("a5")]
        [InlineData("v3")]
        public void ProbeCommandsAndPayloadReplies(string layout)
        {
            using (var r = new XBeeRadioOnPty(layout, gui: true))
            {
                var x = r.XBee;
                var replies = new List<byte[]>();
                x.AutoToggleLED = false;
                x.Rx16Handler += (s, e) => { if (e.Address16 == Probe) replies.Add(e.Message); };
                x.Init();
                Assert.True(r.WaitFor(() => x.LocalSerialNumber != 0));

                var probe = new RxXBeeDevice();
                // A probe whose SerialNumber is still unset gets an empty string, and no frame is
                // sent.
                Assert.Equal("", Commands.SendGetVersion(x, probe));        // no address yet: nothing sent
                probe.SerialNumber = Probe;
                var sent = new[] {
                    Commands.SendGetVersion(x, probe), Commands.SendGetValue(x, probe, 1), Commands.SendGetMMA(x, probe, 0),
                    Commands.SendGetCounts(x, probe, 3), Commands.SendGetOffset(x, probe, 2), Commands.SendGetGain(x, probe, 2),
                    Commands.SendGetRangeValue(x, probe), Commands.SendGetMultiplier(x, probe, 3), Commands.SendDebugInfoStatus(x, probe, 0x1F1F),
                    Commands.SendGetPayload(x, probe, null) };
                // Each helper returns the command text it sent. 0x1F1F appears as STATUS_eFLAGS ?
                // here but is echoed back as xi00001F1F.
                Assert.Equal(new[] { "V ", "C 1", "M 0", "E 3", "O 2", "G 2", "XA ", "XG 3", "XI STATUS_eFLAGS ?", "B " }, sent);
                // Ten commands went out, so ten RX16 replies from Probe are awaited. The first
                // nine are checked as text, and the last is a binary B payload.
                Assert.True(r.WaitFor(() => replies.Count == sent.Length));

                Assert.Equal(new[] { "vRxP 2.05", "c121.50", "m119.50,120.50,120.00", "e4099", "o207", "g1.020", "xa0-600", "xg8.0", "xi00001F1F" },
                    replies.Take(9).Select(m => Encoding.ASCII.GetString(m)));
                var b = new SimpleBSection(replies[9], layout == "v3");
                Assert.Equal(new[] { 120f, 121.5f, 123f, 124.5f }, b.Values);
                Assert.Equal(3.3f, b._BatteryVolts, 3);
                Assert.Equal(1, b._BatteryBinary);
                // The decoded timestamp must fall between 60 seconds before and 5 seconds after
                // the current UTC time.
                Assert.InRange((b.WhenItHappenedPICC - DateTime.UtcNow).TotalSeconds, -60, 5);
            }
        }

    }
}
