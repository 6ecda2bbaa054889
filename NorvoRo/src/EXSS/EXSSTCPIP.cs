/*
 * Talks to an EXSS device over a TCP socket using line-based ASCII text. Each command ends in CR
 * LF, and the queries end in '?' and read back one reply line ending in LF. Connect pings the
 * address and only then opens the socket. Disconnect tears the socket down and drops it, so
 * Connect must run again before any further command. GetValue and SetValue dispatch to private
 * getters, which send a query and parse the reply with a fixed fallback, and to setters, which
 * send without reading anything. Each send refreshes SockConnectState from Helpers.isConnected.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Globalization;
using System.IO.Ports;
using static NorvoRo.Helpers.Helpers;

namespace NorvoRo.EXSS
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class EXSSTCPIP
    {
        #region CONSTANTS
        /// <summary>
        /// Appended to every outgoing command. It is also trimmed from both ends of each reply
        /// character by character, so any mix of CR and LF at the edges is removed.
        /// </summary>
        const string Ender = "\r\n";
        /// <summary>
        /// Milliseconds. It is used both for the first wait for a reply and for each wait between
        /// bytes in ReadString.
        /// </summary>
        const int DefaultWaitTime = 2000;
        /// <summary>
        /// Used with InvariantCulture, so '/' stays a literal slash. The time is followed by a
        /// colon and then month/day/year, unlike the space that GetTime expects in replies.
        /// </summary>
        const string SetDateFormat = "HH:mm:ss:MM/dd/yyyy";
        const string GetDateFormat = "HH:mm:ss MM/dd/yyyy";
        const string FailureString = "FAIL";
        const double FailureDouble = Double.NaN;
        #endregion
        #region CONSTRUCTOR
        /// <summary>
        /// GetTime returns this when a reply does not parse, e.g. on a FAIL reply.
        /// </summary>
        static DateTime FakeEpoch = new DateTime(1900, 01, 01);

        IPAddress _ipaddress = IPAddress.None;
        ushort _port = 9760;

        /// <summary>
        /// Created in the constructor, set to null by Disconnect and recreated by Connect when
        /// null. Every send path dereferences it, so commands need a non-null socket.
        /// </summary>
        Socket _sock = null;
        /// <summary>
        /// Starts at -1 and is set by Connect, Disconnect and each send attempt, so Connected
        /// reflects the last observed state rather than a live check.
        /// </summary>
        int SockConnectState = -1;

        public IPAddress IPAddress
        {
            get
            {
                return this._ipaddress;
            }
        }

        public UInt16 Port
        {
            get
            {
                return this._port;
            }
        }

        public Boolean Connected
        {
            get
            {
                return this.SockConnectState == (int)Helpers.SockConnectStates.Connected;
            }
        }

        /// <summary>
        /// Creates the socket immediately but does not connect it. An unparsable address is kept as
        /// IPAddress.None, which Connect then tries to ping.
        /// </summary>
        public EXSSTCPIP(string ipaddress, ushort port)
        {
            if (!IPAddress.TryParse(ipaddress, out this._ipaddress))
                this._ipaddress = IPAddress.None;

            this._port = port;
            this._sock = Helpers.CreateSocket(0);
        }

        /// <summary>
        /// Returns true only when a ping with a 100 ms timeout and a four-byte payload succeeds and
        /// the socket connect does not throw. A failed ping returns false without touching the
        /// socket. Any exception is reported to Helpers.SomethingWentWrong and also yields false.
        /// </summary>
        public Boolean Connect()
        {
            Boolean ret = false;
            try
            {
                Ping pingSender = new Ping();

                byte[] buffer = new byte[] { 0, 165, 165, 0 };
                int timeout = 100;

                PingReply reply = pingSender.Send(_ipaddress, timeout, buffer);
                if (reply.Status == IPStatus.Success)
                {
                    // Disconnect leaves _sock null, so reconnecting needs a fresh socket.
                    if (_sock == null)
                        _sock = Helpers.CreateSocket(0);

                    _sock.Connect(this._ipaddress, (int)this._port);
                    ret = true;
                    this.SockConnectState = (int)SockConnectStates.Connected;
                }
            }
            catch (Exception ex)
            {
                Helpers.SomethingWentWrong("EXSSTCPIP.Connect()", ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Shuts down both directions, then disconnects without allowing reuse, then closes with no
        /// linger time. _sock must be non-null, so a second call with no Connect in between
        /// dereferences null.
        /// </summary>
        public void Disconnect()
        {
            if (_sock.Connected)
                _sock.Shutdown(SocketShutdown.Both);

            if (_sock.Connected)
                _sock.Disconnect(false);

            _sock.Close(0);
            _sock = null;     // Off to garbage collection
            this.SockConnectState = (int)Helpers.SockConnectStates.Disconnected;
        }
        #endregion

        #region PUBLIC
        /// <summary>
        /// Each case returns its getter's result boxed. Version, serial number, model, RS232, ID,
        /// hostname and MAC are strings; status is a uint and RTC a DateTime. Fan, exhaust, inlet,
        /// card temperature, power and delta T are doubles. Self test is a bool, port a UInt16, and
        /// net mask, IP and gateway are IPAddress values. Set commands and unknown commands return
        /// null without contacting the device.
        /// </summary>
        public Object GetValue(EXSS.EXSSCommand cmd)
        {
            Object ret = null;
            switch (cmd)
            {
                case EXSSCommand.GetVersion:
                    ret = GetVersion();
                    break;
                case EXSSCommand.GetStatus:
                    ret = GetStatus();
                    break;
                case EXSSCommand.GetSerialNumber:
                    ret = GetSerialNumber();
                    break;
                case EXSSCommand.GetSystemModelInfo:
                    ret = GetSystemModelInfo();
                    break;
                case EXSSCommand.GetRTC:
                    ret = GetTime();
                    break;
                case EXSSCommand.GetRS232:
                    ret = GetRS232Settings();
                    break;
                case EXSSCommand.GetFanSpeed:
                    ret = GetFanPercent();
                    break;
                case EXSSCommand.GetExhaust:
                    ret = GetExhaustTemperature();
                    break;
                case EXSSCommand.GetInlet:
                    ret = GetInletTemperature();
                    break;
                case EXSSCommand.GetCardTemp:
                    ret = GetInternalCardTemperature();
                    break;
                case EXSSCommand.GetPowerLevel:
                    ret = GetPowerLevelPercent();
                    break;
                case EXSSCommand.GetDeltaT:
                    ret = GetDeltaTSetting();
                    break;
                case EXSSCommand.GetSelfTest:
                    ret = GetSelfTestResult();
                    break;
                case EXSSCommand.GetID:
                    ret = GetID();
                    break;
                case EXSSCommand.GetPort:
                    ret = GetPort();
                    break;
                case EXSSCommand.GetNetMask:
                    ret = GetNetMask();
                    break;
                case EXSSCommand.GetIPAddress:
                    ret = GetIPAddress();
                    break;
                case EXSSCommand.GetGateway:
                    ret = GetGateway();
                    break;
                case EXSSCommand.GetHostname:
                    ret = GetHostname();
                    break;
                case EXSSCommand.GetMACAddress:
                    ret = GetMACAddress();
                    break;

                case EXSSCommand.SetHostname:
                case EXSSCommand.SetRTC:
                case EXSSCommand.SetFanSpeed:
                case EXSSCommand.SetPowerLevel:
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Unboxes param to each setter's exact type: an int passed for SetFanSpeed throws
        /// InvalidCastException, and a null for SetRTC throws NullReferenceException. The setters
        /// here never read a reply and keep their result false, so this returns false for every
        /// command.
        /// </summary>
        public Boolean SetValue(EXSS.EXSSCommand cmd, object param)
        {
            Boolean ret = false;
            switch (cmd)
            {
                case EXSSCommand.SetHostname:
                    ret = SetHostname((string)param);
                    break;
                case EXSSCommand.SetRTC:
                    ret = SetTime((System.DateTime)param);
                    break;
                case EXSSCommand.SetFanSpeed:
                    ret = SetFanPercent((double)param);
                    break;
                case EXSSCommand.SetPowerLevel:
                    ret = SetPowerLevelPercent((double)param);
                    break;

                case EXSSCommand.GetVersion:
                case EXSSCommand.GetStatus:
                case EXSSCommand.GetSerialNumber:
                case EXSSCommand.GetSystemModelInfo:
                case EXSSCommand.GetRTC:
                case EXSSCommand.GetRS232:
                case EXSSCommand.GetFanSpeed:
                case EXSSCommand.GetExhaust:
                case EXSSCommand.GetInlet:
                case EXSSCommand.GetCardTemp:
                case EXSSCommand.GetPowerLevel:
                case EXSSCommand.GetDeltaT:
                case EXSSCommand.GetSelfTest:
                case EXSSCommand.GetID:
                case EXSSCommand.GetPort:
                case EXSSCommand.GetNetMask:
                case EXSSCommand.GetIPAddress:
                case EXSSCommand.GetGateway:
                case EXSSCommand.GetHostname:
                case EXSSCommand.GetMACAddress:
                default:
                    break;
            }
            return ret;
        }
        #endregion
        #region PRIVATE
        private string SendCommandForSingleResponse(string cmdString)
        {
            // Uses DefaultWaitTime, i.e. up to about 2 seconds for the first reply byte.
            return this.SendCommandForSingleResponse(cmdString, DefaultWaitTime);
        }

        /// <summary>
        /// Returns the reply line with CR and LF stripped from both ends, or FAIL if the socket
        /// check fails or no byte arrives in time. For example, a reply "22.5\r\n" gives "22.5". A
        /// reply that stops before its LF is returned as far as it got, once ReadString's wait runs
        /// out.
        /// </summary>
        private string SendCommandForSingleResponse(string cmdString, int WaitTimeInMiliSeconds)
        {
            string response = FailureString;
            // Drains bytes that are already waiting, such as replies to earlier commands sent
            // without reading, so the read below starts at this command's reply. The drained text
            // is not used.
            if (_sock.Available > 0)
            {
                byte[] pBuf = new byte[this._sock.Available];
                this._sock.Receive(pBuf);
                string ss = System.Text.Encoding.ASCII.GetString(pBuf);
            }

            // The connection check comes after draining and before sending. A failed check marks
            // the state disconnected and skips the send, leaving FAIL as the result.
            if (Helpers.isConnected(_sock))
            {
                this.SockConnectState = (int)Helpers.SockConnectStates.Connected;
                byte[] buffer = new byte[0];
                int ret = SendString(_sock, cmdString + Ender);

                // This waits only for the first byte; ReadString then waits again between bytes.
                if (WaitSocket(this._sock, WaitTimeInMiliSeconds))
                {
                    response = ReadString(this._sock, "\n");
                }
            }
            else
            {
                this.SockConnectState = (int)Helpers.SockConnectStates.Disconnected;
            }

            return response.Trim(Ender.ToCharArray());
        }

        private void SendCommandForNoResponse(string cmdString)
        {
            // Performs the same drain and connection check as SendCommandForSingleResponse. Any
            // reply to this command stays in the socket until the next command's drain discards
            // it.
            if (_sock.Available > 0)
            {
                byte[] pBuf = new byte[this._sock.Available];
                this._sock.Receive(pBuf);
                string ss = System.Text.Encoding.ASCII.GetString(pBuf);
            }

            if (Helpers.isConnected(_sock))
            {
                this.SockConnectState = (int)Helpers.SockConnectStates.Connected;
                byte[] buffer = new byte[0];
                int ret = SendString(_sock, cmdString + Ender);
            }
            else
            {
                this.SockConnectState = (int)Helpers.SockConnectStates.Disconnected;
            }
        }

        /// <summary>
        /// Polls Available every 10 ms for WaitTimeInMiliSeconds / 10 rounds and stops as soon as
        /// data arrives. A value of 2000 gives up to 200 rounds, about 2 s plus sleep overshoot. A
        /// value below 10 gives no rounds, so only an immediate check is made.
        /// </summary>
        private static Boolean WaitSocket(Socket s, int WaitTimeInMiliSeconds)
        {
            Boolean ret = false;
            for (int i = 0; i < WaitTimeInMiliSeconds / 10; i++)
            {
                System.Threading.Thread.Sleep(10);
                if (s.Available > 0)
                    break;
            }

            ret = s.Available > 0;
            return ret;
        }

        /// <summary>
        /// Encodes as ASCII, so characters outside it are sent as '?'. A short send is reported
        /// through Helpers.SomethingWentWrong, but the count is still returned and nothing is
        /// resent.
        /// </summary>
        private static int SendString(Socket s, string toSend)
        {
            int sent = -1;
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(toSend);
            sent = s.Send(bytes);
            if (sent != bytes.Length)
                Helpers.SomethingWentWrong("EXSSTCPIP.SendString", sent + "!=" + bytes.Length);

            return sent;
        }

        /// <summary>
        /// Reads one byte at a time and casts each byte directly to a char until the text ends with
        /// the delimiter. Each pause waits up to DefaultWaitTime, so a stalled reply costs about 2
        /// s before the partial text is returned. The delimiter stays in the result, which is why
        /// callers trim it.
        /// </summary>
        private static string ReadString(Socket s, string Delimeter)
        {
            string ret = "";
            byte[] oneByte = new byte[1];
            while (s.Available > 0 || WaitSocket(s, DefaultWaitTime))
            {
                s.Receive(oneByte);
                ret = ret + (char)oneByte[0];
                if (ret.EndsWith(Delimeter))
                    break;
            }

            return ret;
        }

        #endregion
        #region EXSS
        public string GetVersion()
        {
            string ver = FailureString;
            string cmdString = "VER?";

            ver = this.SendCommandForSingleResponse(cmdString);

            return ver;
        }

        /// <summary>
        /// Parses the reply as an unsigned number. FAIL or any non-numeric reply gives 0, the same
        /// value a device reporting status 0 would give.
        /// </summary>
        private object GetStatus()
        {
            uint ret = 0;
            string cmdString = "STATUS?";
            string str = "136";
            str = this.SendCommandForSingleResponse(cmdString);

            if (!UInt32.TryParse(str, out ret))
                ret = 0x00;

            return ret;
        }

        private string GetSerialNumber()
        {
            string ret = FailureString;
            string cmdString = "SERNO?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private string GetSystemModelInfo()
        {
            string ret = FailureString;
            string cmdString = "MDL?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private string GetID()
        {
            string ret = FailureString;
            string cmdString = "ID?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private Boolean SetTime(DateTime dt)
        {
            Boolean ret = false;
            // Formats with InvariantCulture so the slashes stay literal whatever the current
            // culture. Any acknowledgement the device sends is left for the next drain, and the
            // method returns false.
            string cmdString = "RTC " + dt.ToString(SetDateFormat, CultureInfo.InvariantCulture);

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private DateTime GetTime()
        {
            DateTime ret = EXSSTCPIP.FakeEpoch;
            string cmdString = "RTC?";
            string str = "16:56:09 12/31/2010";
            str = this.SendCommandForSingleResponse(cmdString);

            // Expects the time, a space, then month/day/year with two-digit fields and a
            // four-digit year, parsed with InvariantCulture. A FAIL reply or any differently
            // shaped reply gives FakeEpoch.
            if (!DateTime.TryParseExact(str, EXSSTCPIP.GetDateFormat, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ret))
                ret = EXSSTCPIP.FakeEpoch;

            return ret;
        }

        private void ResetToPowerOnState()
        {
            // Sends RST without waiting; whatever the device sends back is discarded by the next
            // command's drain.
            string cmdString = "RST";
            this.SendCommandForNoResponse(cmdString);
        }

        private Boolean GetSelfTestResult()
        {
            Boolean pass = false;
            string cmdString = "IST?";
            string ret = "0";
            ret = this.SendCommandForSingleResponse(cmdString);

            // Passes only when the trimmed reply is exactly "1"; FAIL, "0" or anything else counts
            // as a failed test.
            pass = ret.Equals("1", StringComparison.InvariantCultureIgnoreCase);

            return pass;
        }

        private string GetRS232Settings()
        {
            string ret = FailureString;
            string cmdString = "RS232?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private Boolean SetRS232Settings(SerialPort JustSettings)
        {
            Boolean ret = false;
            // Built the same way as the cached class's RS232 text: the baud rate, a fixed N, the
            // data bits and the StopBits enum name, e.g. "RS232 9600N8One".
            string cmdString = "RS232 " + JustSettings.BaudRate + "N" + JustSettings.DataBits + "" + JustSettings.StopBits;

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private UInt16 GetPort()
        {
            UInt16 ret = 0x00;
            string cmdString = "PORT?";
            string response = "9670";
            response = this.SendCommandForSingleResponse(cmdString);
            // A non-numeric reply, or one outside 0 to 65535, gives 0.
            if (!UInt16.TryParse(response, out ret))
                ret = 0x00;

            return ret;
        }

        /// <summary>
        /// Takes an int with no range check, so values outside the UInt16 range are sent as
        /// written.
        /// </summary>
        private Boolean SetPort(int port)
        {
            Boolean ret = false;
            string cmdString = "PORT " + port;

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private IPAddress GetNetMask()
        {
            IPAddress ret = IPAddress.Loopback;
            string cmdString = "NM?";
            string str = "127.0.0.1";
            str = this.SendCommandForSingleResponse(cmdString);

            // A failed or non-address reply gives Loopback, so it cannot be told apart from a
            // device that really reports 127.0.0.1. GetIPAddress and GetGateway follow the same
            // rule.
            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;

            return ret;
        }

        private Boolean SetNetMask(IPAddress mask)
        {
            Boolean ret = false;
            string cmdString = "NM " + mask.ToString();

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private IPAddress GetIPAddress()
        {
            IPAddress ret = IPAddress.Loopback;
            string cmdString = "IP?";
            string str = "127.0.0.1";
            str = this.SendCommandForSingleResponse(cmdString);

            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;

            return ret;
        }

        private Boolean SetIPAddress(IPAddress ipaddy)
        {
            Boolean ret = false;
            string cmdString = "IP " + ipaddy.ToString();

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private IPAddress GetGateway()
        {
            IPAddress ret = IPAddress.Loopback;
            string cmdString = "GWY?";
            string str = "127.0.0.1";
            str = this.SendCommandForSingleResponse(cmdString);
            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;

            return ret;
        }

        private Boolean SetGateway(IPAddress gateway)
        {
            Boolean ret = false;
            string cmdString = "GWY " + gateway.ToString();

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private string GetHostname()
        {
            string ret = FailureString;
            string cmdString = "HOST?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private Boolean SetHostname(string hostname)
        {
            Boolean ret = false;
            string cmdString = "HOST " + hostname;

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private string GetMACAddress()
        {
            string ret = FailureString;
            string cmdString = "MAC?";
            ret = this.SendCommandForSingleResponse(cmdString);

            return ret;
        }

        private double GetInletTemperature()
        {
            double ret = FailureDouble;
            string cmdString = "ITEMP?";
            string response = "22.5";
            response = SendCommandForSingleResponse(cmdString);
            // Float style with InvariantCulture accepts '.' as the decimal point and exponent
            // forms, e.g. "22.5" gives 22.5. FAIL gives NaN, which callers must test with
            // double.IsNaN rather than with ==. The other temperature, fan, power and delta T
            // getters parse the same way.
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                ret = FailureDouble;

            return ret;
        }

        private double GetExhaustTemperature()
        {
            double ret = FailureDouble;
            string cmdString = "ETEMP?";
            string response = "30.5";
            response = this.SendCommandForSingleResponse(cmdString);
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                ret = FailureDouble;

            return ret;
        }

        private double GetInternalCardTemperature()
        {
            double ret = FailureDouble;
            string cmdString = "STEMP?";
            string response = "30.5";
            response = this.SendCommandForSingleResponse(cmdString);
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                ret = FailureDouble;

            return ret;
        }

        private double GetFanPercent()
        {
            double ret = FailureDouble;
            string cmdString = "FAN?";

            string response = "90";
            response = this.SendCommandForSingleResponse(cmdString);
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                ret = FailureDouble;

            return ret;
        }

        private Boolean SetFanPercent(double percent)
        {
            Boolean ret = false;
            // Invariant formatting keeps '.' as the decimal separator, e.g. 75.5 sends "FAN 75.5".
            // No range check is made on the percent.
            string cmdString = "FAN " + percent.ToString(CultureInfo.InvariantCulture);

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private double GetPowerLevelPercent()
        {
            double ret = FailureDouble;
            string cmdString = "HTR?";
            string response = "90";

            response = this.SendCommandForSingleResponse(cmdString);
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
                ret = FailureDouble;

            return ret;
        }

        private Boolean SetPowerLevelPercent(double percent)
        {
            Boolean ret = false;
            string cmdString = "HTR " + percent.ToString(CultureInfo.InvariantCulture);

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        private double GetDeltaTSetting()
        {
            double deltatemp = FailureDouble;
            string cmdString = "DELTAT?";
            string response = "8";

            response = this.SendCommandForSingleResponse(cmdString);
            if (!double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out deltatemp))
                deltatemp = FailureDouble;

            return deltatemp;
        }

        /// <summary>
        /// This method is public, and SetValue has no case that reaches it. It sends the threshold,
        /// a comma, and then either the custom fan percent when fs is CUSTOM or the enum member
        /// name otherwise. For example, 8 with CUSTOM and 60 sends "DELTAT 8,60". CustomFanPercent
        /// is ignored for any other setting.
        /// </summary>
        public Boolean SetDeltaTSetting(double deltatemp, NorvoRo.EXSS.DeltaTFanSetting fs, double CustomFanPercent)
        {
            Boolean ret = false;
            string cmdString = "DELTAT " + deltatemp.ToString(CultureInfo.InvariantCulture) + ",";
            if (fs == DeltaTFanSetting.CUSTOM)
            {
                cmdString = cmdString + CustomFanPercent.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                cmdString = cmdString + fs.ToString();
            }

            this.SendCommandForNoResponse(cmdString);

            return ret;
        }

        #endregion
    }
}
