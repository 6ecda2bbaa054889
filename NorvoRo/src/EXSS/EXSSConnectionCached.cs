/*
 * Simulates an EXSS device connection without any network traffic. It derives from EXSSTCPIP but
 * hides its connection members and keeps device settings in instance fields, so the setters store
 * values and the getters read them back. GetValue and SetValue route commands to these private
 * getters and setters. Some getters return fixed values and the two temperature getters return
 * random numbers. Connect and Disconnect only change SockConnectState, which Connected reads.
 * Because the members hide rather than override, code that holds the object as an EXSSTCPIP
 * reaches the base class's socket-based versions instead.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace NorvoRo.EXSS
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    /// <summary>
    /// Equality and ordering depend only on port and address: Equals and GetHashCode both go
    /// through the hidden IPAddress and Port properties, so none of the cached device values take
    /// part.
    /// </summary>
    public class EXSSConnectionCached : EXSS.EXSSTCPIP, IComparable<EXSSConnectionCached>
    {
        #region CONSTANTS
        static string SetDateFormat = "HH:mm:ss:MM:dd:yyyy";
        static string GetDateFormat = "HH:mm:ss MM/dd/yyyy";
        /// <summary>
        /// GetTime returns this when the cached time fails to round-trip through GetDateFormat. It
        /// is also the initial CachedDateTime, so GetTime returns this value until SetTime is first
        /// called.
        /// </summary>
        static DateTime FakeEpoch = new DateTime(1900, 01, 01);
        static string FailureString = "FAIL";
        static double FailureDouble = Double.NaN;
        #endregion

        #region INSTANCE_VARIABLES
        /// <summary>
        /// These are separate from the base class's own address and port fields; the constructor
        /// fills both copies from the same arguments.
        /// </summary>
        IPAddress _ipaddress = IPAddress.None;
        ushort _port = 23;

        /// <summary>
        /// Starts at -1 and is changed only by Connect and Disconnect here; Connected compares it
        /// against the Connected state.
        /// </summary>
        int SockConnectState = -1;

        // Cached timestamp
        DateTime CachedDateTime = EXSSConnectionCached.FakeEpoch;
        // Cached Serial Port
        SerialPort CachedSerialPort = new SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);
        // Cached Port
        ushort CachedPort = 9670;
        // Cached NetMask
        IPAddress CachedNetMask = IPAddress.Parse("255.255.0.0");
        // Cached IPAddress
        IPAddress CachedIP = IPAddress.Parse("169.254.100.2");
        // Cached Gateway IP
        IPAddress CachedGateway = IPAddress.Parse("169.254.100.1");
        // Cached Hostname
        string CachedHostname = "EXSYSTEM";

        /// <summary>
        /// The fan and power caches start at 0 and change only through SetFanPercent and
        /// SetPowerLevelPercent, which store any double, including NaN or negatives, without a
        /// range check.
        /// </summary>
        double CachedFanSpeed = 0;

        double CachedPowerLevel = 0;

        /// <summary>
        /// Stored as a double but only ever written with an int by SetDeltaTSetting, so
        /// GetDeltaTSetting can parse it back as an int.
        /// </summary>
        double CachedDeltaT = 8;

        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Hides the base property with new: reading it through an EXSSTCPIP reference returns the
        /// base class's field instead, although the constructor sets both to the same value.
        /// </summary>
        public new IPAddress IPAddress
        {
            get
            {
                return this._ipaddress;
            }
        }

        public new UInt16 Port
        {
            get
            {
                return this._port;
            }
        }

        /// <summary>
        /// Reflects only the local state set by Connect and Disconnect; no socket is checked.
        /// </summary>
        public new Boolean Connected
        {
            get
            {
                return this.SockConnectState == (int)Helpers.SockConnectStates.Connected;
            }
        }

        /// <summary>
        /// The base constructor runs first, parsing the address and creating its own socket. This
        /// constructor then repeats the parse for its own field, falling back to IPAddress.None
        /// when the text is not an address, e.g. "abc".
        /// </summary>
        public EXSSConnectionCached(string ipaddress, ushort port)
            : base(ipaddress, port)
        {
            if (!IPAddress.TryParse(ipaddress, out this._ipaddress))
                this._ipaddress = IPAddress.None;

            this._port = port;
        }

        /// <summary>
        /// Always succeeds and marks the state connected without pinging or using the base socket,
        /// so Connected becomes true for any address, including IPAddress.None.
        /// </summary>
        public new Boolean Connect()
        {
            Boolean ret = false;
            ret = true;
            this.SockConnectState = (int)Helpers.SockConnectStates.Connected;
            return ret;
        }

        public new void Disconnect()
        {
            this.SockConnectState = (int)Helpers.SockConnectStates.Disconnected;
        }
        #endregion

        #region PUBLIC
        /// <summary>
        /// Returns the getter's result boxed as object: GetStatus yields a uint, GetRTC a DateTime,
        /// GetDeltaT an int, and the readings doubles. Commands without a case here return null,
        /// e.g. SetFanSpeed, GetGateway, GetIPAddress, GetVersion or GetPort, even where a matching
        /// getter exists below. This method is not marked new, but it still hides the base
        /// GetValue.
        /// </summary>
        public Object GetValue(EXSS.EXSSCommand cmd)
        {
            Object ret = null;
            switch (cmd)
            {
                case EXSSCommand.GetHostname:
                    ret = GetHostname();
                    break;
                case EXSSCommand.GetStatus:
                    ret = GetStatus();
                    break;
                case EXSSCommand.GetRTC:
                    ret = GetTime();
                    break;
                case EXSSCommand.GetMACAddress:
                    ret = GetMACAddress();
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
                case EXSSCommand.GetPowerLevel:
                    ret = GetPowerLevelPercent();
                    break;
                case EXSSCommand.GetDeltaT:
                    ret = GetDeltaTSetting();
                    break;

                case EXSSCommand.SetFanSpeed:
                    break;
                case EXSSCommand.SetPowerLevel:
                    break;

                case EXSSCommand.GetGateway:
                    break;
                case EXSSCommand.GetID:
                    break;
                case EXSSCommand.GetIPAddress:
                    break;
                    
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// The param is unboxed to each setter's exact type. An int passed for SetFanSpeed throws
        /// InvalidCastException, and a null param throws NullReferenceException for the DateTime
        /// and double casts, while SetHostname accepts null. Get commands and unknown commands
        /// return false.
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

        #region EXSS
        /// <summary>
        /// Returns a fixed reply; it is public, but GetValue in this class has no case that reaches
        /// it.
        /// </summary>
        public string GetVersion()
        {
            string ver = FailureString;
            ver = "1.01";

            return ver;
        }

        /// <summary>
        /// Always returns 136 boxed as a uint; the fallback to 0 cannot trigger with this constant.
        /// </summary>
        private object GetStatus()
        {
            uint ret = 0;
            string str = "136";
            if (!UInt32.TryParse(str, out ret))
                ret = 0x00;

            return ret;
        }

        private string GetSerialNumber()
        {
            string ret = FailureString;
            // This is the same fixed text that GetMACAddress returns.
            ret = "00:02:4F:22:95:BE";
            return ret;
        }

        private string GetSystemModelInfo()
        {
            string ret = FailureString;
            ret = "EXSS";
            return ret;
        }

        private string GetSystemModelInfo2()
        {
            string ret = FailureString;
            ret = "EXSS";
            return ret;
        }

        /// <summary>
        /// Stores dt as given, including its Kind and fractional seconds, and reports true; GetTime
        /// later drops the fraction of a second.
        /// </summary>
        private Boolean SetTime(DateTime dt)
        {
            Boolean ret = false;
            string cmdString = "RTC " + dt.ToString(SetDateFormat);
            this.CachedDateTime = dt;
            ret = true;
            return ret;
        }

        /// <summary>
        /// Round-trips the cached time through text in the current culture both ways, so the result
        /// keeps only whole seconds and has Kind Unspecified. For example, a stored 10:15:30.750
        /// comes back as 10:15:30 on the same day.
        /// </summary>
        private DateTime GetTime()
        {
            DateTime ret = EXSSConnectionCached.FakeEpoch;
            string str = "16:56:09 12/31/2010";
            str = this.CachedDateTime.ToString(EXSSConnectionCached.GetDateFormat);
            if (!DateTime.TryParseExact(str, EXSSConnectionCached.GetDateFormat, null, System.Globalization.DateTimeStyles.None, out ret))
                ret = EXSSConnectionCached.FakeEpoch;

            return ret;
        }

        private void ResetToPowerOnState()
        {
        }

        /// <summary>
        /// Always true, because the fixed reply "1" matches the pass test.
        /// </summary>
        private Boolean GetSelfTestResult()
        {
            Boolean pass = false;
            string ret = "0";
            ret = "1";

            pass = ret.Equals("1", StringComparison.InvariantCultureIgnoreCase);

            return pass;
        }

        private string GetRS232Settings()
        {
            string ret = FailureString;
            // Concatenates the baud rate, a fixed N, the data bits and the StopBits enum name, so
            // the defaults give "9600N8One". The parity is written as N whatever the port holds.
            ret = this.CachedSerialPort.BaudRate + "N" + this.CachedSerialPort.DataBits + "" + this.CachedSerialPort.StopBits;

            return ret;
        }

        /// <summary>
        /// Keeps a reference to the passed SerialPort object itself and returns false even though
        /// the value is stored.
        /// </summary>
        private Boolean SetRS232Settings(SerialPort JustSettings)
        {
            Boolean ret = false;
            this.CachedSerialPort = JustSettings;
            return ret;
        }

        private UInt16 GetPort()
        {
            UInt16 ret = 0x00;
            string response = "9670";
            // Goes through text and back, so it returns CachedPort unchanged: 9670 until SetPort
            // runs.
            response = this.CachedPort.ToString();
            if (!UInt16.TryParse(response, out ret))
                ret = 0x00;

            return ret;
        }

        private Boolean SetPort(UInt16 port)
        {
            Boolean ret = false;
            this.CachedPort = port;
            ret = true;
            return ret;
        }

        private IPAddress GetNetMask()
        {
            IPAddress ret = IPAddress.Loopback;
            string str = "127.0.0.1";
            // Returns a new IPAddress parsed from the cached mask's text, equal to the cached one.
            // GetIPAddress and GetGateway below follow the same round trip for their fields.
            str = this.CachedNetMask.ToString();
            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;

            return ret;
        }

        private Boolean SetNetMask(IPAddress mask)
        {
            Boolean ret = false;
            this.CachedNetMask = mask;
            ret = true;
            return ret;
        }

        private IPAddress GetIPAddress()
        {
            IPAddress ret = IPAddress.Loopback;
            string str = "127.0.0.1";
            str = this.CachedIP.ToString();
            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;

            return ret;
        }

        private Boolean SetIPAddress(IPAddress ipaddy)
        {
            Boolean ret = false;
            this.CachedIP = ipaddy;
            ret = true;
            return ret;
        }

        private IPAddress GetGateway()
        {
            IPAddress ret = IPAddress.Loopback;
            string str = "127.0.0.1";
            str = this.CachedGateway.ToString();
            if (!IPAddress.TryParse(str, out ret))
                ret = IPAddress.Loopback;
            return ret;
        }

        private Boolean SetGateway(IPAddress gateway)
        {
            Boolean ret = false;
            this.CachedGateway = gateway;
            ret = true;
            return ret;
        }

        private string GetHostname()
        {
            string ret = FailureString;
            ret = this.CachedHostname;

            return ret;
        }

        /// <summary>
        /// Stores the text as given, including null or an empty string, which GetHostname then
        /// returns unchanged.
        /// </summary>
        private Boolean SetHostname(string hostname)
        {
            Boolean ret = false;
            this.CachedHostname = hostname;
            ret = true;
            return ret;
        }

        private string GetMACAddress()
        {
            string ret = FailureString;
            ret = "00:02:4F:22:95:BE";

            return ret;
        }

        private double GetInletTemperature()
        {
            double ret = FailureDouble;
            string response = "22.5";
            // Gives a new random value from 0 up to just under 100 on each call, independent of
            // any setting. The text round trip uses the current culture both ways, so it parses
            // back. GetExhaustTemperature works the same way.
            System.Random rndNum = new System.Random();
            response = (rndNum.NextDouble() * 100.0).ToString();
            if (!double.TryParse(response, out ret))
                ret = FailureDouble;

            return ret;
        }

        private double GetExhaustTemperature()
        {
            double ret = FailureDouble;
            string response = "30.5";
            System.Random rndNum = new System.Random();
            response = (rndNum.NextDouble() * 100.0).ToString();
            if (!double.TryParse(response, out ret))
                ret = FailureDouble;

            return ret;
        }

        private double GetFanPercent()
        {
            double ret = FailureDouble;
            string response = "90";
            response = this.CachedFanSpeed.ToString();
            if (!double.TryParse(response, out ret))
                ret = FailureDouble;

            return ret;
        }

        private Boolean SetFanPercent(double percent)
        {
            Boolean ret = false;
            this.CachedFanSpeed = percent;
            ret = true;

            return ret;
        }

        private double GetPowerLevelPercent()
        {
            double ret = FailureDouble;
            string response = "90";

            response = this.CachedPowerLevel.ToString();
            if (!double.TryParse(response, out ret))
                ret = FailureDouble;

            return ret;
        }

        private Boolean SetPowerLevelPercent(double percent)
        {
            Boolean ret = false;
            this.CachedPowerLevel = percent;
            ret = true;

            return ret;
        }

        /// <summary>
        /// Parses the cached double back as an int, e.g. 8 gives 8. Through GetValue this comes out
        /// boxed as an int, unlike the double the base class returns for GetDeltaT.
        /// </summary>
        private int GetDeltaTSetting()
        {
            int deltatemp = Int32.MinValue;
            string response = "8";

            response = this.CachedDeltaT.ToString();
            if (!int.TryParse(response, out deltatemp))
                deltatemp = Int32.MinValue;

            return deltatemp;
        }

        /// <summary>
        /// Stores the value but returns false, and SetValue has no case that reaches it.
        /// </summary>
        private Boolean SetDeltaTSetting(int deltat)
        {
            Boolean ret = false;
            this.CachedDeltaT = deltat;

            return ret;
        }

        #endregion

        #region IComparable Members
        public int CompareTo(EXSSConnectionCached other)
        {
            int ret = -1;
            bool portcomp = this.Port == other.Port;
            bool ipcomp = this.IPAddress.Equals(other.IPAddress);
            if (portcomp && ipcomp)
                ret = 0;
            else if (portcomp)
                ret = string.CompareOrdinal(this.IPAddress.ToString(), other.IPAddress.ToString());
            if (this.Port < other.Port)
                ret = 1;
            return ret;
        }
        #endregion

        #region IComparable Members


        /// <summary>
        /// True only for another EXSSConnectionCached with the same port and an equal address;
        /// other types, including a plain EXSSTCPIP, and null give false.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool ret = false;

            EXSSConnectionCached ex = obj as EXSSConnectionCached;
            if (ex != null)
                ret = this.CompareTo(ex) == 0;
            
            return ret;
        }

        /// <summary>
        /// Consistent with Equals: an equal address and port give equal hashes. The port is widened
        /// to int before the XOR.
        /// </summary>
        public override int GetHashCode()
        {
            return this.IPAddress.GetHashCode() ^ this.Port;
        }

        #endregion
    }
}
