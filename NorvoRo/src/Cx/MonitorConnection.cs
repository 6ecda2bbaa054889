using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.CompilerServices;
using NorvoRo.Helpers;
using static NorvoRo.Helpers.Helpers;
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    /// <summary>
    /// This class implements the Series 100/200 software port control interface.
    /// </summary>
    public class MonitorConnection
    {
        /// <summary>
        /// The software port the monitor uses to communicate over tcp/ip
        /// </summary>
        public const int MON_SOFTWARE_PORT = 6606; //the software port

        /// <summary>
        /// Maximim number of peripherals the the Gen2 batch config structure can hold
        /// </summary>
        public const int GEN2_MAX_PERIPHS = 100;
        /// <summary>
        /// The length of the free form peripheral note field used in version 3.78 and higher
        /// </summary>
        public const int PERIPH_NOTE_LEN = 32;

        /// <summary>
        /// Maximum size of a single data block that the monitor can communicate 60K(61,440)
        /// </summary>
        public const int MAX_BLOCKSIZE = 61440;

        /// <summary>
        /// Most commands raise this delegate directly with no null check. The handlers attached in
        /// the constructor keep both delegates non-null.
        /// </summary>
        private System.EventHandler<MonitorErrorEventArgs> _MonitorError;
        private System.EventHandler<FileStatusEventArgs> _DownloadStatusChanged;

        public System.EventHandler<MonitorErrorEventArgs> Handler_MonitorError
        {
            get { return _MonitorError; }
        }

        /// <summary>
        /// Number of Event Handlers attached for the MonitorError EventHandler
        /// </summary>
        public int HandlersAttached_MonitorError
        {
            // GetInvocationList also counts the internal handler attached in the constructor, so a
            // fresh instance reports 1.
            get { return this._MonitorError.GetInvocationList().Length; }
        }


        public System.EventHandler<FileStatusEventArgs> Handler_DownloadStatusChanged
        {
            get { return _DownloadStatusChanged; }
        }

        /// <summary>
        /// Number of Event Handlers attached for the DownloadStatusChanged EventHandler
        /// </summary>
        public int HandlersAttached_DownloadStatusChanged
        {
            // The internal handler attached in the constructor is included in this count as well.
            get { return this._DownloadStatusChanged.GetInvocationList().Length; }
        }

        /// <summary>
        /// Stays IPAddress.None when the constructor's string does not parse. Connecting then fails
        /// later rather than throwing at construction.
        /// </summary>
        private System.Net.IPAddress _ipaddress = IPAddress.None;

        /// <summary>
        /// Replaced by the port passed to the constructor.
        /// </summary>
        private ushort _port = MonitorConnection.MON_SOFTWARE_PORT;
        /// <summary>
        /// The socket connection used for communications with the monitor
        /// </summary>
        public Socket _sock = null;
        /// <summary>
        /// Serialises SendForBytes across every socket of this instance, so a request on a second
        /// socket waits for the first reply. The block transfer loops that call ReadExact directly
        /// do not take this lock.
        /// </summary>
        private object LockingObj = new object();

        /// <summary>
        /// The connection state of the socket
        /// </summary>
        public SocketConnectedState SocketState { get { return Helpers.Helpers.ConnectedState(this._sock); } }
        /// <summary>
        /// Socket.Connected reflects the last socket operation, not a live check of the link.
        /// </summary>
        public bool SocketConnected { get { return this._sock != null?this._sock.Connected:false; } }

        private int _ReceiveTimeout = -1;
        /// <summary>
        /// Seconds SendForBytes waits for the 4-byte reply header. The wait for the body adds one
        /// millisecond per expected byte on top of this.
        /// </summary>
        private int _SecondsWaitTime = 3;
        /// <summary>
        /// Milliseconds TimeoutConnect waits before it closes the socket.
        /// </summary>
        private int _ConnectTimeout = 1500;

        public bool PrintDebug = false;

        /// <summary>
        /// Shows IPAddress.None when the constructor could not parse the address.
        /// </summary>
        public string IPAddressString { get { return _ipaddress.ToString(); } }

        /// <summary>
        /// Number of milliseconds to wait for a response from the monitor during a timeout based connection
        /// </summary>
        public int ConnectTimeout { get { return _ConnectTimeout; } set { _ConnectTimeout = value; } }

        /// <summary>
        /// This is the most recent exception raised by the library
        /// </summary>
        public Exception LastError { get { return this._LastMonitorError != null?this._LastMonitorError.TheException:null; } }

        /// <summary>
        /// Starts as a default object. Only a reply that passes IsValid in GetSysConfig replaces
        /// it. GetGainTestResults, SetInvertCurrent, GetSystemType(true) and ToString all read it.
        /// </summary>
        private SysConfigType _CachedSysConfig = new SysConfigType();
        /// <summary>
        /// This member is filled after any GetSysConfig() call
        /// </summary>
        public SysConfigType CachedSysConfig { get { return _CachedSysConfig; } }

        /// <summary>
        /// Set by the internal error handler; stays null until the first report.
        /// </summary>
        private MonitorErrorEventArgs _LastMonitorError = null;

        /// <summary>
        /// Establishes the TCP port and address inforamtion to use to communiccate with the S100/S200 monitor
        /// </summary>
        /// <param name="ipaddress">The value of the S100/S200 unit</param>
        /// <param name="port">The port to use - defaults to 6606 value of (NorvoRo.Cx.MonitorConnection.MON_SOFTWARE_PORT)</param>
        public MonitorConnection(string ipaddress, ushort port)
        {
            // Construction never touches the network. An unparsable address leaves IPAddress.None,
            // and the socket created here is not connected.
            if (!IPAddress.TryParse(ipaddress, out _ipaddress))
                _ipaddress = IPAddress.None;
            _port = port;
            _sock = Helpers.Helpers.CreateSocket(this._ReceiveTimeout);
            // These internal handlers record LastError and keep both event delegates non-null. The
            // direct invocations throughout this class depend on that.
            this.MonitorError += MonitorConnection_MonitorError;
            this.DownloadStatusChanged += MonitorConnection_DownloadStatusChanged;
        }

        private void MonitorConnection_MonitorError(object sender, MonitorErrorEventArgs e)
        {
            // Every report overwrites this, including reports made with a null exception, for
            // which LastError then returns null.
            _LastMonitorError = e;
            if (PrintDebug) Console.WriteLine(e);
        }

        /// <summary>
        /// Empty on purpose: it only keeps _DownloadStatusChanged non-null for the download loops
        /// that invoke it directly.
        /// </summary>
        private void MonitorConnection_DownloadStatusChanged(object sender, FileStatusEventArgs e)
        {

        }

        /// <summary>
        /// Utility function to establish a connection to the sonitor — this is normally not necessary to call as the other members will automatically connect
        /// </summary>
        /// <returns>Connected state of the socket</returns>
        public bool Connect()
        {
            bool retval = false;
            try
            {
                // Any existing socket is closed and discarded, so Connect always starts a fresh
                // connection and drops one that is already open.
                if (this._sock != null)
                {
                    if (_sock.Connected)
                        _sock.Close();
                    _sock = null;
                }
                if (this._sock == null)
                    this._sock = Helpers.Helpers.CreateSocket(this._ReceiveTimeout);

                if (this._sock.Connected)
                    this._sock.Close();

                if (!this._sock.Connected)
                {
                    // On timeout TimeoutConnect closes the socket. Connected then reads false, and
                    // Connect returns false without raising MonitorError.
                    TimeoutConnect(this._sock, _ipaddress, _port, _ConnectTimeout);
                }
                retval = this._sock.Connected;
            }
            catch (Exception ex)
            {
                // Exceptions never leave Connect. They reach MonitorError, and the method returns
                // false.
                TriggerMonitorError(new MonitorErrorEventArgs(ex,"Connecting"));
            }
            return retval;
        }

        /// <summary>
        /// Disconnects the socket from the monitor.
        /// </summary>
        public void Disconnect()
        {
            // The graceful shutdown sequence runs only on a connected socket.
            if (this._sock != null && this._sock.Connected)
            {
                this._sock.Shutdown(SocketShutdown.Both);
                this._sock.Disconnect(false);
                this._sock.Close(0);
            }

            // After this, _sock is null. Commands routed through SendForBytes then fail into
            // MonitorError until Connect creates a new socket.
            this._sock = null;
        }


        /// <summary>
        /// Returns a new socket connected to the monitor. The caller is responsible for destroying the object to close the socket.
        /// </summary>
        /// <returns>A new socket which wraps an active connection to the monitor</returns>
        public Socket GetNewConnectedSocket()
        {
            // The caller owns the returned socket. If the connect times out, the socket comes back
            // closed, so check Connected before using it.
            Socket newsock = Helpers.Helpers.CreateSocket(this._ReceiveTimeout);
            if (newsock.Connected)
                newsock.Close();
            if (!newsock.Connected)
            {
                TimeoutConnect(newsock, _ipaddress, _port, _ConnectTimeout);
            }
            return newsock;
        }

        public void TriggerMonitorError(MonitorErrorEventArgs me)
        {
            // Invokes the delegate directly, relying on the constructor's handler still being
            // attached.
            this._MonitorError(this, me);
        }

        /// <summary>
        /// Allows the sending and control the specifics of the socket TCP keepalive behavior use the Microsoft Socket exetnsion WSAIoctl() with the SIO_KEEPALIVE_VALS flag.
        /// In addition, the behavior of the protocol can also be controlled with the System.Net.Sockets.Socket.SetSocketOption(...) call and the TcpKeepAlive* options
        /// </summary>
        /// <param name="On_Off">True = Keepalive packets are sent. False = Keepalive packets are not sent.</param>
        /// <param name="KeepAliveTimeMS">Specifies the value, in milliseconds, of the keepalive time.</param>
        /// <param name="KeepAliveIntervalMS">Specifies the value, in milliseconds, of the keepalive interval.</param>
        /// <returns> If successful, this method returns the number of bytes sent.</returns>
        public int SetKeepAliveValues(bool On_Off, uint KeepAliveTimeMS, uint KeepAliveIntervalMS)
        {
            int retval = -1;
            //This code is based on the information at http://msdn.microsoft.com/en-us/library/dd877220%28v=VS.85%29.aspx
            //The Microsoft SIO_KEEPALIVE_VALS control code is sent with the WSAIoctl() 

            List<byte> newlist = new List<byte>();
            // Three 32-bit values in this order: the on/off flag as 0 or 1, the keep-alive time,
            // and the keep-alive interval. This is the layout the KeepAliveValues control code
            // takes.
            newlist.AddRange(BitConverter.GetBytes(Convert.ToUInt32(On_Off)));
            newlist.AddRange(BitConverter.GetBytes(KeepAliveTimeMS));
            newlist.AddRange(BitConverter.GetBytes(KeepAliveIntervalMS));
            byte[] KeepAlive = newlist.ToArray();
            int startttl = this._sock.Ttl;
            // Applies to _sock only, not to sockets handed out by GetNewConnectedSocket.
            retval = this._sock.IOControl(IOControlCode.KeepAliveValues,KeepAlive,null);
            int endttl = this._sock.Ttl;
            return retval;
        }


        /// <summary>
        /// This method send a command and payload down the socket, and returns any reply as a byte array.
        /// </summary>
        /// <param name="sock">The socket used for the command. This allows multiple sockets connections to be used on the same Monitor interface object</param>
        /// <param name="cmd">The command number</param>
        /// <param name="payload">The data payload of the command. The helper function NorvoRo.Helpers.Helpers.StringToFixedSizeByteArray() can be used for this</param>
        /// <returns>An array of bytes representing the complete message including the two byte response number and the two byte length prefix</returns>
        private byte[] SendForBytes(Socket sock, ushort cmd, byte[] payload)
        {
            
            // Default result for any failure: four zero bytes. Their response code 0 fails every
            // caller's Command + 1 check.
            byte[] buffer = new byte[4];
            // The lock is held across both send and receive so that replies cannot interleave
            // between threads sharing this instance.
            lock (LockingObj)
            {
                try
                {
                    

                    EPAMonHelpers.WriteMessage(sock, cmd, payload);
                    // The 3-argument TimeSpan is hours, minutes, seconds, so the header wait is
                    // _SecondsWaitTime seconds.
                    byte[] prefix = Helpers.Helpers.ReadExact(sock, 4, new TimeSpan(0,0,this._SecondsWaitTime));
                    if (prefix.Length == 4)
                    {
                        // The body length comes from header bytes 2 and 3, assembled explicitly as
                        // little-endian, so it is at most 65535 bytes.
                        int bufferLength = (prefix[3] << 8) + prefix[2];
                        // The buffer is replaced before the body arrives. If the body read then
                        // fails, the caller still gets the real header with a zero-filled body,
                        // and the response code check passes.
                        buffer = new byte[4 + bufferLength];
                        Array.Copy(prefix, buffer, 4);
                        if (bufferLength > 0)
                        {
                            // The 5-argument TimeSpan is days, hours, minutes, seconds,
                            // milliseconds, giving the base wait plus 1 ms per byte. For example,
                            // 61440 bytes allows 3 s + 61.44 s.
                            byte[] mesg = Helpers.Helpers.ReadExact(sock, bufferLength, new TimeSpan(0, 0, 0, _SecondsWaitTime, bufferLength));
                            if (mesg.Length == bufferLength)
                                Array.Copy(mesg, 0, buffer, 4, bufferLength);
                            else
                            {
                                throw new System.IO.IOException("Not all data read?");
                            }
                        }
                    }
                    else
                    {
                        throw new System.IO.IOException("Incomplete header?");
                    }
                    
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    System.Text.StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Failure: {0}\r\n", ex.Message);
                    sb.AppendFormat("   [{0}], {1}, {2}\r\n",ex.ErrorCode, ex.NativeErrorCode, ex.SocketErrorCode);
                    if (ex.InnerException != null)
                    {
                        sb.AppendFormat("[{0}] {1}\r\n", ex.InnerException.GetType().Name, ex.InnerException.Message);
                    }
                    // Neither catch rethrows. Failures reach MonitorError, and the caller gets
                    // whatever the buffer holds at that point.
                    this._MonitorError(this, new MonitorErrorEventArgs(ex,"SendForBytes(" + cmd + ",[" + payload.Length + "]{})"));
                }
                catch (Exception ex)
                {                    
                    this._MonitorError(this, new MonitorErrorEventArgs(ex, "SendForBytes(" + cmd + ",[" + payload.Length + "]{})"));
                }
            }
            
            // The returned array always includes the 4-byte header, so payload fields start at
            // offset 4 in every caller.
            return buffer;
        }    

        /// <summary>
        /// Returns the event log as an array of bytes. This training function may be removed in the future.
        /// </summary>
        /// <returns>An array of bytes which represent the event log. This array can be written to a file, or DecodeEPAMData() can try to interpet it to some degree</returns>
        public byte[] GetESXFile()
        {
            return GetESXFile(this._sock);
        }

        /// <summary>
        /// Returns the event log as an array of bytes. This training function may be removed in the future.
        /// </summary>
        /// <returns>An array of bytes which represent the event log. This array can be written to a file, or DecodeEPAMData() can try to interpet it to some degree</returns>
        /// <param name="sock">The socket used for communications with the S100/S200 monitor</param>
        public byte[] GetESXFile(Socket sock)
        {
            // Reads the log in blocks by offset. Each request is a 76-byte payload: site at 0,
            // file name at 50, and the 32-bit start offset at 72. Bytes 70 and 71 stay zero.
            List<byte> temp = new List<byte>();
            // Count can never reach uint.MaxValue, so only the end marker or a short reply stops
            // this loop.
            uint MaxFileLen = uint.MaxValue;

            bool downloading = true;

            //special value in the lowest 4 bytes of the file name can be used to denote a offset
            byte[] siteidbytes = Helpers.Helpers.StringToFixedSizeByteArray("", 50, true);
            byte[] filenamebytes = Helpers.Helpers.StringToFixedSizeByteArray("ESX.lgd", 20, true);

            ushort Command = (ushort)MsgCmds.CMD_GET_EXTLOGFILE;
            byte[] cmd = new byte[76];
            Array.Copy(siteidbytes, 0, cmd, 0, siteidbytes.Length);
            Array.Copy(filenamebytes, 0, cmd, 50, filenamebytes.Length);

            uint StartingPos = 0;

            while (downloading && temp.Count < MaxFileLen)
            {
                Array.Copy(BitConverter.GetBytes(StartingPos), 0, cmd, 72, 4);
                // Sends and reads directly rather than through SendForBytes. LockingObj is
                // therefore not held, and exceptions from WriteMessage reach the caller instead of
                // MonitorError.
                EPAMonHelpers.WriteMessage(sock, Command, cmd);
                byte[] Responsehead = Helpers.Helpers.ReadExact(sock, 4, new TimeSpan(0, 0, 0, 1, 0)); // [Response code 2 bytes][The size of the packet to follow 2 bytes]
                ushort Response = BitConverter.ToUInt16(Responsehead, 0);
                ushort Bytecnt = BitConverter.ToUInt16(Responsehead, 2);
                // Every block reply begins with a 4-byte next offset. A body shorter than that
                // ends the download with an error report.
                if (Bytecnt >= 4)
                {
                    byte[] NextOffsetbytes = Helpers.Helpers.ReadExact(sock, 4, new TimeSpan(0, 0, 0, 1, 0));
                    uint NextOffset = BitConverter.ToUInt32(NextOffsetbytes, 0);
                    
                    // Bytecnt - 4 data bytes follow the offset, and they get 5 s plus 1 ms per
                    // byte to arrive.
                    byte[] Data = Helpers.Helpers.ReadExact(sock, Bytecnt - 4, new TimeSpan(0, 0, 0, 5, Bytecnt));
                    // A next offset of uint.MaxValue discards this block and repeats the same
                    // offset after 10 ms.
                    if (NextOffset == uint.MaxValue)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {

                        temp.AddRange(Data);

                        StartingPos = NextOffset;
                    }
                    // A next offset of 0 ends the loop. The data in the block carrying it has
                    // already been kept.
                    if (NextOffset == 0)
                    {
                        downloading = false;
                    }
                }
                else
                {
                    this._MonitorError(this,new MonitorErrorEventArgs(null,"GetESXFile() data size less then 4"));
                    downloading = false;
                }

            }

            return temp.ToArray();
        }

        /// <summary>
        /// Reads a file which where the length cannot be determined until the maximum number of bytes are read or end of file is reached
        /// </summary>
        /// <param name="LogDir">The directory (SiteID or empty for the current Site)</param>
        /// <param name="Filename">The file name (Empty evalues to "Event.lgd")</param>
        /// <param name="StartingIDX">The number of bytes to skip at the start of the file</param>
        /// <param name="MaxReturnedSize">The number of bytes to return</param>
        /// <returns></returns>
        public byte[] GetFileUnknownSize(string LogDir, string Filename, uint StartingIDX, uint MaxReturnedSize)
        {
            // Same block protocol as GetESXFile, but starting at StartingIDX and naming the site
            // and file.
            List<byte> temp = new List<byte>();
            byte[] MonitorSiteIDBytes = new byte[0];
            byte[] FileNameByteArray = new byte[0];
            // An empty or null LogDir costs an extra round trip to fetch the current log
            // directory.
            if (string.IsNullOrEmpty(LogDir))
                LogDir = GetCurrentLogDir();

            if (string.IsNullOrEmpty(Filename))
                Filename = "Event.lgd";
            //special value in the lowest 4 bytes of the file name can be used to denote a offset
            MonitorSiteIDBytes = Encoding.ASCII.GetBytes(LogDir);
            FileNameByteArray = Encoding.ASCII.GetBytes(Filename);

            ushort Command = (ushort)MsgCmds.CMD_GET_EXTLOGFILE;
            byte[] cmd = new byte[76]; //4 + 2 + 4 + 4 + 50 + 20
            uint StartingPos = StartingIDX;
            // Names longer than 50 and 20 bytes are cut silently. Shorter ones leave the rest of
            // the fresh array at zero.
            Array.Copy(MonitorSiteIDBytes, 0, cmd, 0, Math.Min(50, MonitorSiteIDBytes.Length));
            Array.Copy(FileNameByteArray, 0, cmd, 50, Math.Min(20, FileNameByteArray.Length));

            // TotalIndex is 0 in every progress report here because the file size is unknown.
            this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, 0, FileStatusEvents.FilePercentage));

            bool downloading = true;
            // MaxReturnedSize is checked only before each request, so the result can overshoot by
            // up to one block. For example, a 1000-byte limit with 4096-byte blocks returns 4096
            // bytes.
            while (downloading && temp.Count < MaxReturnedSize)
            {
                Array.Copy(BitConverter.GetBytes(StartingPos), 0, cmd, 72, 4);
                // Uses _sock directly and bypasses LockingObj, as GetESXFile does.
                EPAMonHelpers.WriteMessage(this._sock, Command, cmd);
                byte[] Responsehead = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, 1, 0)); // [Response code 2 bytes][The size of the packet to follow 2 bytes]
                ushort Response = BitConverter.ToUInt16(Responsehead, 0);
                ushort Bytecnt = BitConverter.ToUInt16(Responsehead, 2);
                if (Bytecnt >= 4)
                {
                    byte[] NextOffsetbytes = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, 1, 0));
                    uint NextOffset = BitConverter.ToUInt32(NextOffsetbytes, 0);
                    byte[] Data = Helpers.Helpers.ReadExact(this._sock, Bytecnt - 4, new TimeSpan(0, 0, 0, 5, Bytecnt));
                    // Same rule as GetESXFile: a uint.MaxValue offset drops the block and repeats
                    // the request after 10 ms.
                    if (NextOffset == uint.MaxValue)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        temp.AddRange(Data);
                        StartingPos = NextOffset;
                    }
                    if (NextOffset == 0)
                        downloading = false;
                }
                else
                {
                    this._MonitorError(this, new MonitorErrorEventArgs(null, "GetFile(" + LogDir + ", " + Filename + ") data size less then 4"));
                    downloading = false;
                }
                // Progress is reported after every reply, retried blocks included.
                this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, 0, FileStatusEvents.FilePercentage));
            }

            return temp.ToArray();            
        }

        /// <summary>
        /// Sized download. The file size is fetched first and, together with MaxReturnedSize,
        /// bounds the loop.
        /// </summary>
        private byte[] GetFile(string LogDir, string Filename, uint StartingIDX, uint MaxReturnedSize) 
        {
            List<byte> temp = new List<byte>();
            byte[] MonitorSiteIDBytes = new byte[0];
            byte[] FileNameByteArray = new byte[0];
            // An empty LogDir is resolved here, before GetFileSize, so both requests name the same
            // directory.
            if(string.IsNullOrEmpty(LogDir))
                LogDir = GetCurrentLogDir();

            if(string.IsNullOrEmpty(Filename))
                Filename = "Event.lgd";
            //special value in the lowest 4 bytes of the file name can be used to denote a offset
            MonitorSiteIDBytes = Encoding.ASCII.GetBytes(LogDir);
            FileNameByteArray = Encoding.ASCII.GetBytes(Filename);

            //Get the file size and then offset by the StartingIDX and limit by the MaxReturnedSize
            uint FileSize  = this.GetFileSize(LogDir, Filename);

            // GetFileSize returns uint.MaxValue both for a missing file and for a failed exchange.
            if (FileSize == uint.MaxValue)
            {
                this._MonitorError(this, new MonitorErrorEventArgs(null, "Cannot find file: " + Filename + " in site: " + LogDir));
            }
            else
            {
                ushort Command = (ushort)MsgCmds.CMD_GET_EXTLOGFILE;
                byte[] cmd = new byte[76]; //4 + 2 + 4 + 4 + 50 + 20
                uint StartingPos = StartingIDX;
                Array.Copy(MonitorSiteIDBytes, 0, cmd, 0, Math.Min(50, MonitorSiteIDBytes.Length));
                Array.Copy(FileNameByteArray, 0, cmd, 50, Math.Min(20, FileNameByteArray.Length));

                // StartingIDX must not exceed the file size, or the unsigned subtraction wraps to
                // a huge remaining count. For example, a size of 100 with a start of 40 leaves 60
                // bytes to fetch.
                FileSize -= StartingIDX;

                this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, FileSize, FileStatusEvents.FilePercentage));
                               
                // As in GetFileUnknownSize, both limits are checked only between blocks, so the
                // last block can carry the total past MaxReturnedSize.
                while (temp.Count < FileSize && temp.Count < MaxReturnedSize)
                {
                    Array.Copy(BitConverter.GetBytes(StartingPos), 0, cmd, 72, 4);
                    EPAMonHelpers.WriteMessage(this._sock, Command, cmd);
                    byte[] Responsehead = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, 1, 0)); // [Response code 2 bytes][The size of the packet to follow 2 bytes]
                    ushort Response = BitConverter.ToUInt16(Responsehead, 0);
                    ushort Bytecnt = BitConverter.ToUInt16(Responsehead, 2);
                    if (Bytecnt >= 4)
                    {
                        byte[] NextOffsetbytes = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, 1, 0));
                        uint NextOffset = BitConverter.ToUInt32(NextOffsetbytes, 0);
                        byte[] Data = Helpers.Helpers.ReadExact(this._sock, Bytecnt - 4, new TimeSpan(0, 0, 0, 5, Bytecnt));
                        // Every block's data is appended, whatever the next offset says.
                        temp.AddRange(Data);
                        // The check needs a non-zero requested offset. With StartingIDX 0, a
                        // premature end on the first block is not caught here.
                        if (StartingPos > 0 && NextOffset == 0 && temp.Count != FileSize)
                        {
                            this._MonitorError(this, new MonitorErrorEventArgs(null, "Monitor reported end of file before all data recieved"));
                            break;
                        }
                        StartingPos = NextOffset;
                    }
                    else
                    {
                        this._MonitorError(this, new MonitorErrorEventArgs(null, "GetFile(" + LogDir + ", " + Filename + ") data size less then 4"));
                        break;
                    }
                    this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, FileSize, FileStatusEvents.FilePercentage));
                }
            }
            
            return temp.ToArray();
        }

        private bool WriteFile(string LogDir, string Filename, byte[] data)
        {
            bool retval = false;
            byte[] MonitorSiteIDBytes = new byte[0];
            byte[] FileNameByteArray = new byte[0];

            ushort Command = (ushort)MsgCmds.CMD_WRITE_LOGFILE;
            //special value in the lowest 4 bytes of the file name can be used to denote a offset
            MonitorSiteIDBytes = Encoding.ASCII.GetBytes(LogDir);
            FileNameByteArray = Encoding.ASCII.GetBytes(Filename);

            // Everything goes in a single request: a 50-byte site, a 20-byte name, then the data.
            // 70 + data must fit MAX_BLOCKSIZE, so at most 61370 data bytes can be written.
            if (data.Length + 70 <= MAX_BLOCKSIZE)
            {
                byte[] cmd = new byte[data.Length + 70]; //4 + 2 + 4 + 4 + 50 + 20 +Filelen
                Array.Copy(MonitorSiteIDBytes, 0, cmd, 0, Math.Min(50, MonitorSiteIDBytes.Length));
                Array.Copy(FileNameByteArray, 0, cmd, 50, Math.Min(20, FileNameByteArray.Length));
                Array.Copy(data, 0, cmd, 70, data.Length);
                byte[] Response = this.SendForBytes(_sock, Command, cmd);
                ushort ResponseCmd = BitConverter.ToUInt16(Response, 0);
                // A result word of 0 means the file was written.
                if (ResponseCmd == Command + 1)
                {
                    int result = BitConverter.ToInt32(Response, 4);
                    retval = (result == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),ResponseCmd));
                }
            }
            else
            {
                this._MonitorError(this, new MonitorErrorEventArgs(null, "File " + Filename + " is too large to be written back to the monitor."));
            }
            return retval;
        }
        
        /// <summary>
        /// Generic paged log reader. It sends a 4-byte start offset; the reply holds the next
        /// offset at 4 and data from 8. A next offset of 0 ends the loop.
        /// </summary>
        private byte[] GetBinLog(MsgCmds aCMD)
        {
            List<byte> temp = new List<byte>();
            ushort Command = (ushort)aCMD;
            byte[] cmd = new byte[0];
            uint StartingPos = 0;
            cmd = BitConverter.GetBytes(StartingPos);

            // Set non-zero only so the loop is entered.
            uint NextAddress = 1;
            while (NextAddress != 0)
            {
                cmd = BitConverter.GetBytes(StartingPos);
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                // A failed exchange yields a 4-byte buffer, so this check also stops the loop on
                // communication errors.
                if (data.Length < 8)
                {
                    this._MonitorError(this, new MonitorErrorEventArgs(null, "GetBinLog(" + Command + ") data size less then 4"));
                    break;
                }
                NextAddress = BitConverter.ToUInt32(data, 4);
                StartingPos = NextAddress;
                byte[] Data = new byte[data.Length - 8];
                Array.Copy(data, 8, Data, 0, Data.Length);
                temp.AddRange(Data);
            }
            
            return temp.ToArray();
        }

        #region Version 1.x Commands
        /// <summary>
        /// Tests the communications between the host and the monitor. Used by the verion 1.x communications protocol
        /// </summary>
        /// <returns>True of the test completes successfully</returns>
        public bool TestConnect()
        {
            // Pattern used by the commands below: every reply echoes the command number plus one.
            // A mismatch, including the zero code of a failed exchange, is reported through
            // MonitorError.
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_TEST_CONNECT;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(this._sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else 
            {
                this._MonitorError(this,MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Tests the communications between the host and the monitor. Used by the verion 1.x communications protocol
        /// </summary>
        /// <param name="NumBytes"></param>
        /// <returns>True of the test completes successfully</returns>
        public bool SendCommTest(int NumBytes)
        {
            bool retval = false;

            List<byte> db = new List<byte>();
            // The payload counts 0..255 repeatedly; for example, 300 bytes end with 0..43.
            // NumBytes must stay within the 16-bit length field of the request header.
            for (int j = 0; j < NumBytes; j++)
            {
                db.Add((byte)(j % 256));
            }

            ushort Command = (ushort)MsgCmds.CMD_DSP_COMM_TEST;
            byte[] cmd = db.ToArray();
            byte[] data = this.SendForBytes(this._sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                ushort numb = BitConverter.ToUInt16(data, 4);
                // A reply value of 0xFFFF counts as failure; any other count passes.
                retval = (numb != ushort.MaxValue);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrieves the firmware version information the Monitor
        /// </summary>
        /// <returns>An array of strings describing the firmware revision currently loaded</returns>
        public string[] GetVersions()
        {
            List<string> retlist = new List<string>();
            ushort Command = (ushort)MsgCmds.CMD_GET_REVS;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Version strings sit in fixed 17-byte slots after the header.
                retlist.AddRange(Helpers.Helpers.ByteArrayToStrings(data, 4, 17));
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retlist.ToArray();
        }


        /// <summary>
        /// Reboots the monitor
        /// </summary>
        public void RebootSystem()
        {
            ushort Command = (ushort)MsgCmds.CMD_REBOOT;
            byte[] cmd = new byte[0];
            // If the monitor drops the link before replying, SendForBytes reports that failure.
            // The zero code then leads to a second, wrong-command report.
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                //shouldn't ever see this
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1), Response));
            }
        }


        /// <summary>
        /// Returns S100/S200 system clock in UTC format
        /// </summary>
        /// <returns>An array of DateTime objects: the two clock values reported by the monitor followed by the host PC's current time</returns>
        public DateTime[] GetDateTime()
        {
            List<DateTime> retlist = new List<DateTime>();
            ushort Command = (ushort)MsgCmds.CMD_GET_TIME;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Both second counts come first (offsets 4 and 8) and both millisecond counts
                // after (12 and 16). The pairs are therefore 4 with 12 and 8 with 16, and a reply
                // needs 20 bytes.
                uint epa_seconds = BitConverter.ToUInt32(data,4);
                uint millis = BitConverter.ToUInt32(data,12);
                uint epa_seconds2 = BitConverter.ToUInt32(data, 8);
                uint millis2 = BitConverter.ToUInt32(data, 16);
                
                retlist.Add(Helpers.Helpers.ConvertToNET(epa_seconds,millis));

                retlist.Add(Helpers.Helpers.ConvertToNET(epa_seconds2,millis2));
                // DateTime.Now is host local time. Convert kinds before comparing it with the two
                // monitor values.
                retlist.Add(DateTime.Now); //NOW

            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retlist.ToArray();
        }


        /// <summary>
        /// Sets the UTC date time on the monitor clock
        /// </summary>
        /// <param name="utcTime">The time to set the clock to. If null the current PC time is used</param>
        /// <param name="tz">The time zone to set. If null the PC time zone is used</param>
        /// <returns>True of the command completed successfully</returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        public bool SetDateTime(Nullable<DateTime> utcTime,Nullable<TIME_ZONE_INFORMATION> tz)
        {
            bool retval = false;
            // A missing tz falls back to the host's time zone.
            TIME_ZONE_INFORMATION whichtz = tz.HasValue ? tz.Value : Helpers.Helpers.GetTimeZone();
            // A value with Kind Utc is sent unchanged. Local or Unspecified values are converted
            // from host local time by ToUniversalTime.
            DateTime newtime = utcTime.HasValue ? utcTime.Value.ToUniversalTime() : DateTime.Now.ToUniversalTime();
            
            SetTimeMessType newtype = new SetTimeMessType();
            
            newtype.tz = whichtz;
            newtype.tme = Helpers.Helpers.ConvertFromNET(newtime);
            // Milliseconds are always sent as 0, so sub-second precision is dropped.
            newtype.millis = 0;

            ushort Command = (ushort)MsgCmds.CMD_SET_TIME;
            byte[] cmd = Helpers.Helpers.GetBytesFromStructure(newtype);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
                // A header-only reply counts as success. When a result word is present, it must be
                // 0.
                if (data.Length >= 8)
                {
                    int result = BitConverter.ToInt32(data, 4);
                    retval = (result == 0);
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrieves the time zone information from the monitor
        /// </summary>
        /// <returns>TIME_ZONE_INFORMATION structure populated with the time zone information from the monitor</returns>
        public TIME_ZONE_INFORMATION GetTimeZone()
        {
            TIME_ZONE_INFORMATION retval = new TIME_ZONE_INFORMATION();
            ushort Command = (ushort)MsgCmds.CMD_GET_TIME_ZONE;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The payload length comes from the header, and the whole payload is passed to
                // ParseH.
                UInt16 count = BitConverter.ToUInt16(data,2);
                byte[] tzdata = new byte[count];
                Array.Copy(data,4,tzdata,0,tzdata.Length);
                retval = TIME_ZONE_INFORMATION.ParseH(tzdata);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrieves all the site id's on the monitor
        /// </summary>
        /// <remarks>This command is deprecated</remarks>
        [Obsolete("Deprecated. Use GetSiteList() instead",true)]
        private string[] GetSiteList20()
        {
            List<string> retlist = new List<string>();
            int count = 20; //the entries are only 20 bytes long
            ushort Command = (ushort)MsgCmds.CMD_GET_SITELIST;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retlist.AddRange(Helpers.Helpers.ByteArrayToStrings(data, 4, count));
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retlist.ToArray();
        }


        /// <summary>
        /// Returns a list of files for the given site_id located on the monitor
        /// </summary>
        /// <param name="LogDir">The site id (Log Directory)</param>
        /// <returns>An array of string values which are the file names for the given site</returns>
        /// <remarks>This command directly replaces GetSiteList20() and the only restriction is that the strings are each 50 character long. An empty site_id indicated the current site</remarks>
        public string[] GetFileList(string LogDir)
        {
            // Paged listing. The request holds a 2-byte start index, then a 50-byte site name. The
            // reply holds the next index at 4 and 20-byte names from 6. An index of 0 ends the
            // listing.
            List<string> retlist = new List<string>();
            int siteidlen = 50; //the entries are only 50 bytes long
            int filenamelen = 20;
            if (string.IsNullOrEmpty(LogDir))
                LogDir = GetCurrentLogDir();
            byte[] dir = Helpers.Helpers.StringToFixedSizeByteArray(LogDir, siteidlen, true);
            ushort Command = (ushort)MsgCmds.CMD_GET_FILELIST;
            byte[] cmd = new byte[2 + 50];
            ushort StartingPos = 0;
            Array.Copy(dir, 0, cmd, 2, dir.Length);
            
            
            // Set non-zero only so the loop is entered.
            ushort NextAddress = 1;
            while (NextAddress != 0)
            {
                Array.Copy(BitConverter.GetBytes(StartingPos), 0, cmd, 0, 2);
                byte[] data = this.SendForBytes(_sock,Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response != Command + 1)
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
                    // A mismatch stops paging but keeps the names already collected.
                    break;
                }
                NextAddress = BitConverter.ToUInt16(data, 4);
                StartingPos = NextAddress;
                retlist.AddRange(Helpers.Helpers.ByteArrayToStrings(data, 6, filenamelen));
            }
            // Sorted with the default string comparer, so the monitor's own order is not
            // preserved.
            retlist.Sort();
            return retlist.ToArray();
        }

        /// <summary>
        /// Retrieves the contents of a file from the monitor
        /// </summary>
        /// <param name="LogDir">The site</param>
        /// <param name="Filename">The file in the site directory whose contents will be returned</param>
        /// <returns>The file data in raw format</returns>
        /// <remarks>This command is deprecated in favor of GetFile()</remarks>
        [Obsolete("Deprecated. Use GetFile() instead",true)]
        private byte[] GetFile20(string LogDir, string Filename)
        {
            List<byte> temp = new List<byte>();
            int strlen = 20;
            int tryframes = 5;
            int tryseconds = 1;

            if (string.IsNullOrEmpty(LogDir))
                LogDir = GetCurrentLogDir();

            if (string.IsNullOrEmpty(Filename))
                Filename = "Event.lgd";

            byte[] SiteIDBytes = Helpers.Helpers.StringToFixedSizeByteArray(LogDir, strlen, true);
            byte[] FileNameByteArray = Helpers.Helpers.StringToFixedSizeByteArray(Filename, strlen, true);
            uint FileSize = GetFileSize(LogDir, Filename);
            if (FileSize == uint.MaxValue)
            {
                this._MonitorError(this, new MonitorErrorEventArgs(null, "Cannot find file: " + Filename + " in site: " + LogDir));
            }
            else
            {
                ushort Command = (ushort)MsgCmds.CMD_GET_LOGFILE;
                byte[] cmd = new byte[strlen * 2 + 4 + 2];
                uint StartingPos = 0;


                Array.Copy(SiteIDBytes, 0, cmd, 0, SiteIDBytes.Length);
                Array.Copy(FileNameByteArray, 0, cmd, strlen, FileNameByteArray.Length);
                this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, FileSize, FileStatusEvents.FilePercentage));
                while (temp.Count < FileSize)
                {
                    Array.Copy(BitConverter.GetBytes(StartingPos), 0, cmd, 72, 4);
                    EPAMonHelpers.WriteMessage(_sock, Command, cmd);
                    byte[] Responsehead = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, 1, 0)); // [Response code 2 bytes][The size of the packet to follow 2 bytes]
                    ushort Response = BitConverter.ToUInt16(Responsehead, 0);
                    ushort Bytecnt = BitConverter.ToUInt16(Responsehead, 2);
                    if (Bytecnt >= 4)
                    {
                        byte[] NextOffsetbytes = Helpers.Helpers.ReadExact(this._sock, 4, new TimeSpan(0, 0, 0, tryseconds, 0));
                        uint NextOffset = BitConverter.ToUInt32(NextOffsetbytes, 0);
                        byte[] Data = Helpers.Helpers.ReadExact(this._sock, Bytecnt - 4, new TimeSpan(0, 0, 0, tryframes, Bytecnt));
                        temp.AddRange(Data);
                        if (StartingPos > 0 && NextOffset == 0 && temp.Count != FileSize)
                        {
                            this._MonitorError(this, new MonitorErrorEventArgs(null, "Monitor reported end of file before all data recieved"));
                            break;
                        }
                        StartingPos = NextOffset;
                    }
                    else
                    {
                        this._MonitorError(this, new MonitorErrorEventArgs(null, "GetFile20(" + LogDir + ", " + Filename + ") data size less then 4"));
                    }
                    this._DownloadStatusChanged(this, new FileStatusEventArgs(Filename, (uint)temp.Count, FileSize, FileStatusEvents.FilePercentage));
                }
            }
            return temp.ToArray();
        }

        /// <summary>
        /// Deletes the given site from the list of sites
        /// </summary>
        /// <param name="SiteID">the Site ID to delete</param>
        /// <returns>True if the operation completes successfully</returns>
        /// <remarks>The entire site tree - date subdirectories and contained files; are deleted</remarks>
        public bool DeleteSite(string SiteID)
        {
            bool retval = false;
            byte[] SiteBytes = System.Text.Encoding.ASCII.GetBytes(SiteID);

            ushort Command = (ushort)MsgCmds.CMD_DELETE_SITE;
            // One extra zero byte terminates the ASCII name. The name is not passed through
            // CheckSiteID here, unlike in SiteExists.
            byte[] cmd = new byte[SiteBytes.Length + 1];
            Array.Copy(SiteBytes, 0, cmd, 0, SiteBytes.Length);
            // Keeps the request within the 16-bit length field of the header.
            if (cmd.Length < ushort.MaxValue)
            {
                byte[] data = this.SendForBytes(_sock,Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    uint result = BitConverter.ToUInt32(data, 4);
                    // Success is a reply value of 1 here, not 0 as in most commands.
                    retval = (result == 1);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
                }
            }
            else
            {
                this._MonitorError(this, new MonitorErrorEventArgs(null, "SiteID: '" + SiteID + "' is too large"));
            }
            return retval;
        }

        /// <summary>
        /// Returns true if the site exists on the Monitor
        /// </summary>
        /// <param name="SiteID">the site_id</param>
        /// <returns>True if the site exists</returns>
        public bool SiteExists(string SiteID)
        {
            bool retval = false;
            // CheckSiteID trims SiteID in place, so the trimmed name is what gets sent.
            if (CheckSiteID(ref SiteID))
            {
                byte[] SiteBytes = System.Text.Encoding.ASCII.GetBytes(SiteID);

                ushort Command = (ushort)MsgCmds.CMD_SITE_EXISTS;
                byte[] cmd = new byte[SiteBytes.Length + 1];
                Array.Copy(SiteBytes, 0, cmd, 0, SiteBytes.Length);

                byte[] data = this.SendForBytes(_sock,Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    uint SiteExists = BitConverter.ToUInt32(data, 4);
                    // A value of 1 means the site exists; any other value gives false.
                    retval = (SiteExists == 1);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
                }
            }
            else
            {
                this._MonitorError(this, new MonitorErrorEventArgs(null, "SiteID: '" + SiteID + "' is too long or contains invalid characters."));
            }
            return retval;
        }

        /// <summary>
        /// Sets the SiteID
        /// </summary>
        /// <param name="SiteID">the siteid</param>
        /// <returns></returns>
        [Obsolete("FlexMon does not implement, use SysConfig",false)]
        private bool SetSiteID(string SiteID)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SET_SITEID;
            byte[] siteidbuff = Helpers.Helpers.StringToFixedSizeByteArray(SiteID, 50, true);
            byte[] data = this.SendForBytes(_sock,Command, siteidbuff);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                retval = (result == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the current monitor site_id
        /// </summary>
        /// <returns>Return the current site_id</returns>
        public string GetSiteID()
        {
            // Returned unchanged when the reply code does not match; the error itself goes to
            // MonitorError.
            string retval = "test";
            ushort Command = (ushort)MsgCmds.CMD_GET_SITEID;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command,cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.ByteArrayToChoppedString(data, 4, data.Length - 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrieves all the site id's existing on the Monitor
        /// </summary>
        /// <returns>An array of strings which are the sites on the Monitor's data storage</returns>
        public string[] GetSiteList()
        {
            List<string> retlist = new List<string>();
            int MONITOR_SITE_NAME_LEN = 50;
            ushort Command = (ushort)MsgCmds.CMD_GET_EXTSITELIST;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Site names sit in fixed 50-byte slots after the header.
                retlist.AddRange(Helpers.Helpers.ByteArrayToStrings(data, 4, MONITOR_SITE_NAME_LEN));
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retlist.ToArray();
        }

        /// <summary>
        /// Retrieves the requested data file containing measured data from the the Monitor
        /// </summary>
        /// <param name="LogDir">The site_id (log directory). if emppty - then use the current site.</param>
        /// <param name="Filename">The filename. If empty - default to Event.lgd</param>
        /// <returns>The file from the Monitor</returns>
        public byte[] GetFileBytes(string LogDir, string Filename)
        {
            // uint.MaxValue removes the size limit, and offset 0 starts at the beginning of the
            // file.
            return GetFile(LogDir, Filename, 0, uint.MaxValue);
        }

        /// <summary>
        ///  Retrieves the requested data file containing measured data from the the Monitor
        /// </summary>
        /// <param name="LogDir">The site_id (log directory). if empty - then use the current site.</param>
        /// <param name="Filename">The filename. If empty - default to Event.lgd</param>
        /// <param name="StartingIDX">Offset off bytes to start the read at</param>
        /// <returns></returns>
        public byte[] GetFileBytes(string LogDir, string Filename, uint StartingIDX)
        {
            return GetFile(LogDir, Filename, StartingIDX, uint.MaxValue);
        }

        /// <summary>
        ///  Retrieves the requested data file containing measured data from the the Monitor
        /// </summary>
        /// <param name="LogDir">The site_id (log directory). if empty - then use the current site.</param>
        /// <param name="Filename">The filename. If empty - default to Event.lgd</param>
        /// <param name="StartingIDX">Offset off bytes to start the read at</param>
        /// <param name="MaxReturnedSize">Maximum size of returned data</param>
        /// <returns></returns>
        public byte[] GetFileBytes(string LogDir, string Filename, uint StartingIDX, uint MaxReturnedSize)
        {
            return GetFile(LogDir, Filename, StartingIDX, MaxReturnedSize);
        }


        /// <summary>
        /// Returns the Monitors the current active log file directory
        /// </summary>
        /// <returns></returns>
        public string GetCurrentLogDir()
        {
            // Returned unchanged when the reply code does not match. GetFile, GetFileList and the
            // other callers then use it as the directory name.
            string retval = "test";
            ushort Command = (ushort)MsgCmds.CMD_GET_CURRLOGDIR;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                String res = System.Text.Encoding.ASCII.GetString(data,4,data.Length-4);
                
                // Keeps the text up to the first NUL and drops the padding after it.
                retval = res.Split((char)0x0)[0];
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }


        /// <summary>
        /// Specifies if the report should be downloaded from the SD Card. All future File Downloads will use the new specified directory.
        /// </summary>
        /// <param name="useSD">(false - download from NAND Flash, true - Download from SD Card) </param>
        /// <returns>True if the command completed successfully</returns>
        public bool SetDownloadDevice(bool useSD)
        {
            bool retval = false;
            string dir = useSD ? "SDCard" : "NAND_Flash";
            ushort Command = (ushort)MsgCmds.CMD_SET_DLOAD_DEVICE;
            // The device name goes in a fixed 20-byte field. Success needs only the right response
            // code; no result word is read.
            byte[] cmd = Helpers.Helpers.StringToFixedSizeByteArray(dir, 20, true);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the operating system version of the S100/S200
        /// </summary>
        /// <returns></returns>
        /// <remarks>(at this time only valid for BlackFin revisions).</remarks>
        public string GetOSVersion()
        {
            string str = "";
            ushort Command = (ushort)MsgCmds.CMD_GET_OS_VERSION;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                str = Helpers.Helpers.ByteArrayToChoppedString(data, 4, data.Length - 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return str;
        }


        /// <summary>
        /// Returns the size of a file located on the Monitor in bytes
        /// </summary>
        /// <param name="LogDir">The site_id</param>
        /// <param name="Filename">The site's filename</param>
        /// <returns>The size of the file. 0xffffffff is returned to indicate that a file was not found</returns>
        public UInt32 GetFileSize(string LogDir, string Filename)
        {
            uint retval = uint.MaxValue;
            int namelen = 50;
            int Filenamelen = 20;
            // Only null triggers the defaults here. An empty string is sent as is, whereas GetFile
            // treats empty like null.
            if (LogDir == null) { LogDir = this.GetCurrentLogDir(); }
            if (Filename == null) { Filename = "Event.lgd"; }
            
            byte[] siteidbyte = Helpers.Helpers.StringToFixedSizeByteArray(LogDir, namelen,true);
            byte[] filenamechars = Helpers.Helpers.StringToFixedSizeByteArray(Filename, Filenamelen,true);

            ushort Command = (ushort)MsgCmds.CMD_GET_FILE_SIZE;
            byte[] cmd = new byte[50+20];

            Array.Copy(siteidbyte,0,cmd,0,siteidbyte.Length);
			// The file name follows the 50-byte site field, at offset 50 of the 70-byte payload.
			Array.Copy(filenamechars,0,cmd,siteidbyte.Length,filenamechars.Length);

            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // uint.MaxValue marks a missing file. The initial value also stays uint.MaxValue
                // after a failed exchange.
                retval = BitConverter.ToUInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        ///  turn on Fixture Gain Test Mode
        /// </summary>
        /// <param name="state">true/false of Fixture state to be set</param>
        /// <returns>true/false of Fixture State after the command</returns>
        /// <remarks>This value will reset to false after the next reboot</remarks>
        public int FixtureGainEnable(int state)
        {
            int retval = -1;
            ushort Command = (ushort)MsgCmds.CMD_SETUPFIXTURE_ENABLE;

            byte[] cmd = BitConverter.GetBytes(state);
            byte[] data = this.SendForBytes(this._sock, Command, cmd);

            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Stays -1 when the reply code does not match.
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }


            return retval;
        }

        /// <summary>
        /// Returns the number of bytes used and the number of bytes free in the Logs area
        /// </summary>
        /// <returns>(index 0) The bytes free in the Logs area. (index 1) The bytes used in the Logs area</returns>
        public ulong[] GetLogsFree()
        {
            ulong[] retlist = new ulong[2];
            ushort Command = (ushort)MsgCmds.CMD_GET_LOGSFREE;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Two 64-bit values at offsets 4 and 12. Both stay 0 on failure.
                retlist[0] = BitConverter.ToUInt64(data, 4);
                retlist[1] = BitConverter.ToUInt64(data, 12);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retlist;
        }

        #region File Writing related methods

        public bool WriteFileBytes(string LogDir, string Filename, byte[] data)
        {
            return WriteFile(LogDir, Filename, data);
        }
        #endregion


        /// <summary>
        /// Get the header of a file in the S100/S200 logs directory
        /// </summary>
        /// <param name="LogDir">The site_id to get the file from</param>
        /// <param name="Filename">The filename to get the header from</param>
        /// <returns>A raw array of bytes. This can be converted using the Encoding class method GetString</returns>
        public byte[] GetFileHeaderBytes(string LogDir, String Filename)
        {
            byte[] retval = new byte[0];
            int namelen = 50;
            int Filenamelen = 20;
            if (LogDir == null) { LogDir = this.GetCurrentLogDir(); }
            if (Filename == null) { Filename = "Event.lgd"; }
            
            byte[] siteidbyte = Helpers.Helpers.StringToFixedSizeByteArray(LogDir, namelen,true);
            byte[] filenamechars = Helpers.Helpers.StringToFixedSizeByteArray(Filename, Filenamelen,true);

            ushort Command = (ushort)MsgCmds.CMD_GET_HEADERINFO;
            byte[] cmd = new byte[50+20];

            Array.Copy(siteidbyte,0,cmd,0,siteidbyte.Length);
			Array.Copy(filenamechars,0,cmd,siteidbyte.Length,filenamechars.Length);

            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                if (data.Length >= 80)
                {
                    HeaderInfoMessType hit = new HeaderInfoMessType();
                    
                    string[] resultvalues = Helpers.Helpers.ByteArrayToStrings(data,4,20);
                    if (resultvalues.Length > 0)
                        hit.epaid = resultvalues[0].Split((char)0x0)[0].ToCharArray();
                    if (resultvalues.Length > 1)
                        hit.siteid = resultvalues[1].Split((char)0x0)[0].ToCharArray();
                    if (resultvalues.Length > 2)
                        hit.version = resultvalues[2].Split((char)0x0)[0].ToCharArray();
                    if (resultvalues.Length > 3)
                        hit.model = resultvalues[3].Split((char)0x0)[0].ToCharArray();
                }
                // Returns the reply without its 4-byte header, or an empty array when the code
                // does not match. The 80-byte check above only governs the local parsing.
                retval = new byte[data.Length - 4];
                Array.Copy(data, 4, retval, 0, retval.Length);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }

            return retval;
        }

        #region Network Configuration
        /// <summary>
        /// Returns the monitor's current network settings from the monitor
        /// </summary>
        /// <returns>A populated NetConfig type</returns>
        public NetConfigType GetNetConfig()
        {
            NetConfigType retvalin = new NetConfigType();
            ushort Command = (ushort)MsgCmds.CMD_GET_NETCONFIG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Everything after the header is handed to Parse.
                byte[] configrtn = new byte[data.Length - 4];
                Array.Copy(data, 4, configrtn, 0, configrtn.Length);
                retvalin.Parse(configrtn);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retvalin;
        }

        /// <summary>
        /// Sets the monitor's network settings. The monitor must be halted.
        /// </summary>
        /// <returns>True if the command completed successfully otherwise false</returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        public bool SetNetConfig(NetConfigType NewConfig)
        {
            bool retbool = false;
            MonitorSampleState mss = this.GetSampleState();
            // Only Halted passes this gate, even though LogsFull appears in the attributes. Any
            // other state returns false without a request or a MonitorError report, and the state
            // query adds one round trip.
            if (mss == MonitorSampleState.Halted)
            {
                ushort Command = (ushort)MsgCmds.CMD_SET_NETCONFIG;
                byte[] cmd = NewConfig.ToBytes();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int returnval = BitConverter.ToInt32(data, 4);
                    retbool = (returnval == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            
            return retbool;
        }

        /// <summary>
        /// Returns the monitor's current wifi settings from the monitor.
        /// </summary>
        /// <returns>A populated WifiConfig type</returns>
        public WifiConfigType GetWifiConfig()
        {
            WifiConfigType retvalin = new WifiConfigType();
            ushort Command = (ushort)MsgCmds.CMD_GET_WIFICONFIG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                byte[] configrtn = new byte[data.Length - 4];
                Array.Copy(data, 4, configrtn, 0, configrtn.Length);
                retvalin.Parse(configrtn);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retvalin;

        }

        /// <summary>
        /// Sets the monitor's current wifi settings to the monitor.
        /// </summary>
        /// <returns>True if the command completed successfully otherwise false</returns>
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool SetWifiConfig(WifiConfigType NewConfig)
        {
            bool retbool = false;
            MonitorSampleState mss = this.GetSampleState();
            // Same Halted-only gate as SetNetConfig.
            if (mss == MonitorSampleState.Halted)
            {
                ushort Command = (ushort)MsgCmds.CMD_SET_WIFICONFIG;
                byte[] cmd = NewConfig.ToBytes();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int returnval = BitConverter.ToInt32(data, 4);
                    retbool = (returnval == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            
            return retbool;
        }


        /// <summary>
        /// Resets the network configuration of the monitor
        /// </summary>
        /// <returns></returns>
        public bool ResetNetConfig()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_NETCONFIG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // A result word of 0 means success.
                retval = (BitConverter.ToInt32(data, 4) == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;   
        }

        

        #endregion

        #region Email Methods

        /// <summary>
        /// Sends an email to the recipient stored in the SMTPServer type.
        /// </summary>
        /// <returns>True if the command completed successfully</returns>
        public bool SendTestEmail()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SEND_TESTEMAIL;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = (BitConverter.ToInt32(data, 4) == 0);
                //0 Email accepted by Monitor and will be sent in the future
                //1 Email not enabled in SMTPServer settings
                //2 Email already in process and can't support more
                //3 Memory completely damaged can't send
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrieves the status message from last email sent
        /// </summary>
        /// <param name="Status">String describing the status of the last test email</param>
        /// <returns>The return status of the last email sent</returns>
        public bool GetTestEmailStatus(out String Status)
        {
            int retval = -1;
            Status = "";
            ushort Command = (ushort)MsgCmds.CMD_GET_TESTEMAIL_STAT;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
                // The status text comes from a 128-byte field at offset 8.
                Status = Helpers.Helpers.ByteArrayToChoppedString(data, 8, 128);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            // True only for status 0. Status stays empty when the reply code does not match.
            return retval == 0;
        }

        #endregion


        public NorvoRo.Cx.SD_STATUS GetSD_Status()
        {
            SD_STATUS retval = new SD_STATUS();
            ushort Command = (ushort)MsgCmds.CMD_GET_SD_STATUS;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Two 32-bit counts, at offsets 4 and 8.
                UInt32 TotalSize = BitConverter.ToUInt32(data, 4);
                UInt32 SizeFree = BitConverter.ToUInt32(data, 8);
                retval = new SD_STATUS(TotalSize, SizeFree);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Specifies if the report whcih are downloaded should casome from the NAND Flash or SD Card
        /// </summary>
        /// <param name="ldtype"> Either LogsDirEnum.SD_LOGS_DIR or LogsDirEnum.DEFAULT_LOGS_DIR</param>
        /// <returns></returns>
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool SetLogsDir(LogsDirEnum ldtype)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SET_LOGSDIR;  
            // The enum is sent as a 2-byte value. Success needs only the response code.
            byte[] cmd = BitConverter.GetBytes((ushort)ldtype);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the free and total space on the device specified by the enumeration type
        /// </summary>
        /// <param name="LogLocationNumber">the Device to get the free space of</param>
        /// <returns>The bytes free in the Logs area</returns>
        public ulong[] GetLogsFree(LogsFreeEnum LogLocationNumber)
        {
            ulong[] retlist = new ulong[2];
            ushort command = (ushort)MsgCmds.CMD_GET_LOGSFREE2;
            // The device selector is sent as a 4-byte int. The reply layout matches GetLogsFree().
            byte[] cmd = BitConverter.GetBytes((int)LogLocationNumber);
            byte[] data = this.SendForBytes(_sock, command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == command + 1)
            {
                retlist[0] = BitConverter.ToUInt64(data, 4);
                retlist[1] = BitConverter.ToUInt64(data, 12);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(command+1),Response));
            }
            return retlist;
        }

        /// <summary>
        /// Returns the site information of the given site
        /// </summary>
        /// <param name="SiteID">The site ID to query</param>
        /// <returns></returns>
        public GetSiteInfoMessType GetSiteInfo(string SiteID)
        {
            GetSiteInfoMessType retval = new GetSiteInfoMessType();
            byte[] strbytes = System.Text.Encoding.ASCII.GetBytes(SiteID);
            ushort Command = (ushort)MsgCmds.CMD_GET_SITEINFO;  
            // The site name goes in a fixed 50-byte field.
            byte[] cmd = Helpers.Helpers.StringToFixedSizeByteArray(SiteID,50,true);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                byte[] siteinfoa = new byte[data.Length - 4];
                Array.Copy(data,4,siteinfoa,0,siteinfoa.Length);
                // The payload after the header is mapped onto GetSiteInfoMessType, which is 16
                // bytes.
                retval = NorvoRo.Helpers.Helpers.GetStructureFromBytes<GetSiteInfoMessType>(siteinfoa);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the site information of the given site
        /// </summary>
        /// <param name="SiteID">site ID to query</param>
        /// <returns></returns>
        public GetSiteInfoMessType GetSiteInfo2(string SiteID)
        {
            GetSiteInfoMessType retval = new GetSiteInfoMessType();
            ushort Command = (ushort)MsgCmds.CMD_GET_SITEINFO2;  
            byte[] cmd = Helpers.Helpers.StringToFixedSizeByteArray(SiteID,50,true);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                byte[] siteinfoa = new byte[data.Length - 4];
                Array.Copy(data,4,siteinfoa,0,siteinfoa.Length);
                retval = NorvoRo.Helpers.Helpers.GetStructureFromBytes<GetSiteInfoMessType>(siteinfoa);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
            }
            return retval;
        }

        /// <summary>
        /// Sends the local file in blocks of up to MAX_BLOCKSIZE. Each request is a 4-byte flag, a
        /// 128-byte remote name and the data, so the largest request is 61440 + 132 = 61572 bytes,
        /// within the 16-bit length field.
        /// </summary>
        public bool UploadFile(string LocalFilename, string RemoteFilename)
        {
            bool retval = false;
            System.IO.FileInfo fi = new System.IO.FileInfo(LocalFilename);

            // A missing local file returns false without contacting the monitor.
            if (fi.Exists)
            {
                using (System.IO.FileStream fs = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    uint Pos = 0;
                    uint Size = (uint)fi.Length;
                    int offset = 0;
                    // Starts true so the loop runs. An empty file skips the loop and returns true
                    // without sending anything.
                    bool completed = true;
                    while (Pos < Size && completed)
                    {
                        completed = false;
                        uint ToRead = Size - Pos;
                        if (ToRead > MonitorConnection.MAX_BLOCKSIZE)
                            ToRead = MonitorConnection.MAX_BLOCKSIZE;

                        List<byte> dt = new List<byte>();

                        dt.AddRange(BitConverter.GetBytes(offset));
                        // The first block carries 0 in the flag word; every later block carries 1.
                        offset = 1;
                        dt.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(RemoteFilename, 128, true));

                        byte[] data = new byte[ToRead];
                        UInt32 read = (uint)fs.Read(data, 0, data.Length);
                        dt.AddRange(data);
                        // Advances by the number of bytes actually read.
                        Pos += read;
                        ushort Command = (ushort)NorvoRo.Cx.MsgCmds.CMD_UPLOAD_FILE;
                        byte[] cmd = dt.ToArray();
                        byte[] response = this.SendForBytes(_sock, Command, cmd);
                        ushort Response = BitConverter.ToUInt16(response, 0);
                        if (Response == Command + 1)
                        {
                            int bytesread = BitConverter.ToInt32(response, 4);
                            // Only a reply value of 0 lets the next block go. Anything else, or a
                            // wrong response code, stops the loop and the method returns false.
                            if(bytesread == 0)
                                completed = true;
                        }
                        else
                        {
                            this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
                        }
                    }
                    if(completed)
                        retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Pulls a remote file by offset. The request is a 4-byte offset, then the 128-byte name.
        /// The reply carries a 32-bit status at 4 and data from 8.
        /// </summary>
        public bool DownloadFile(string LocalFilename, string RemoteFileName, bool Overwrite)
        {
            bool retval = false;
            System.IO.FileInfo fi = new System.IO.FileInfo(LocalFilename);

            // An existing file is left alone unless Overwrite is true. In that case false is
            // returned without contacting the monitor.
            bool ShouldNotOverwrite = (fi.Exists && !Overwrite);

            if (!ShouldNotOverwrite)
            {
                // FileMode.Create creates or truncates the file before any data arrives, so a
                // failed download leaves an empty or partial file.
                using (FileStream fs = fi.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    int FailCount = 0;
                    int startpos = 0;
                    int readcnt = 0;
                    bool completed = false;
                    bool replyOk = true;
                    while (!completed && replyOk)
                    {
                        // Cleared on every pass. Only a matching response code sets it again, so a
                        // mismatch ends the loop.
                        replyOk = false;
                        List<byte> dt = new List<byte>();
                        dt.AddRange(BitConverter.GetBytes(readcnt));
                        dt.AddRange(NorvoRo.Helpers.Helpers.StringToFixedSizeByteArray(RemoteFileName, 128, true));
                        ushort Command = (ushort)NorvoRo.Cx.MsgCmds.CMD_DOWNLOAD_FILE;
                        byte[] cmd = dt.ToArray();
                        byte[] Fetchreturn = this.SendForBytes(this._sock, Command, cmd);
                        ushort Response = BitConverter.ToUInt16(Fetchreturn, 0);
                        if (Response == Command + 1)
                        {
                            replyOk = true;
                            int retstat = BitConverter.ToInt32(Fetchreturn, 4);
                            // A negative status is retried at the same offset after 10 ms, up to
                            // three times. The fourth consecutive failure stops with false.
                            if (retstat < 0) //the monitor did not return data let's try this 3 more times
                            {
                                FailCount += 1;
                                if (FailCount > 3)
                                {
                                    //bad - terminate
                                    replyOk = false;
                                    break;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(10);
                                }
                            }
                            else
                            {
                                // A non-negative status is the next offset to request. The data
                                // from offset 8 is written as it arrives.
                                startpos = retstat;
                                FailCount = 0;
                                fs.Write(Fetchreturn, 8, Fetchreturn.Length - 8);
                                fs.Flush();
                            }
                            // A next offset of 0 after a good block ends the download.
                            if (retstat >= 0 && startpos == 0)
                                completed = true;
                            readcnt = startpos;
                        }
                        else
                        {
                            //trigger an error
                            this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command+1),Response));
                        }
                    }
                    if (completed && replyOk)
                        retval = true;


                }
            }
            return retval;
        }

        /// <summary>
        /// Clears the autostart flag on the monitor
        /// </summary>
        public void ResetAutoStart()
        {
            ushort Command = (ushort)MsgCmds.CMD_RESET_AUTOSTART;
            byte[] cmd = new byte[0];
            // No result word is read; only the response code is checked.
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()",(ushort)(Command+1),Response));
            }
        }

        /// <summary>
        /// Starts the Clock Test mode
        /// </summary>
        /// <param name="ClockTestDuration">Time in seconds to run the test. Zero=Valid Start a new test, -1,0x10000000-0x40000000=Test passed, -2 to -65535= Test failed, -10=Bad Parameters</param>
        /// <param name="ClockCorrect">True to correct the clock. False to run the test without correction</param>
        public int StartClockTest(int ClockTestDuration, bool ClockCorrect)
        {
            int retval = -1;
            List<byte> payload = new List<byte>();
            // Two 32-bit values: the duration, then 1 or 0 for correction.
            payload.AddRange(BitConverter.GetBytes(ClockTestDuration));
            payload.AddRange(BitConverter.GetBytes(ClockCorrect ? 1 : 0));

            ushort Command = (ushort)MsgCmds.CMD_START_CLOCKTEST;
            byte[] cmd = payload.ToArray();
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the state of the Clock Test
        /// </summary>
        /// <returns>The clock test status code reported by the monitor</returns>
        public int GetClockTestState()
        {
            int retval = 0;

            ushort Command = (ushort)MsgCmds.CMD_GET_CLOCKTEST_STATE;
            byte[] cmd = new byte[0];
            
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Synchronize the Monitor's clock with the NTP specfied NTP server.
        /// </summary>
        /// <param name="ServerName">The NTP server to synchronize with. Example "pool.ntp.org"</param>
        /// <returns>0=Started Syncing, 1= Same as NTPGetSyncState(), 2 = Same as SetNTPConfig -65535 to 65538</returns>
        public int NTPSyncTest(string ServerName)
        {
            int retval = 0;

            ushort Command = (ushort)MsgCmds.CMD_NTP_SYNC_TEST;

            // The server name is sent as ASCII without a terminator; its length comes from the
            // request header.
            byte[] cmd = System.Text.Encoding.ASCII.GetBytes(ServerName);
            
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Cancels the synchronization of the Monitor's clock with the NTP server.
        /// </summary>
        /// <returns>0=currently syncing with ntp server, 1 = not currently synchronizing with ntp server</returns>
        public int NTPSyncTestCancel()
        {
            int retval = 0;

            ushort Command = (ushort)MsgCmds.CMD_NTP_SYNC_CANCEL;
            byte[] cmd = new byte[0];
            
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the state of the synchronization of the Monitor's clock with the NTP server.
        /// </summary>
        /// <returns>0=currently syncing with ntp server, 1 = not currently synchronizing with ntp server</returns>
        public int NTPGetSyncState()
        {
            int retval = 0;

            ushort Command = (ushort)MsgCmds.CMD_GET_NTP_SYNC_STATE;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the offset of the Monitor's clock from the NTP server.
        /// </summary>
        /// <param name="NTPServer">The NTP server. Example "pool.ntp.org"</param>
        /// <param name="offset">Receives the clock offset</param>
        /// <returns>0 = unknown, 1=Update Pending, 2=Update Success, 3 = Update Fail, -1 = not available</returns>
        public int NTPGetOffset(string NTPServer, ref float offset)
        {
            int retval = 0;

            ushort Command = (ushort)MsgCmds.CMD_GET_NTP_OFFSET;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int status = BitConverter.ToInt32(data, 4);
                // The offset float is at 8. The ref argument is left untouched when the reply code
                // does not match.
                offset = BitConverter.ToSingle(data, 8);
                retval = status;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Turn on the automatic NTP Synchonization server - the server data is stored on the disk
        /// </summary>
        /// <param name="NTPState">True to turn on automatic sync, false to turn wit off</param>
        /// <param name="NTPServer">The NTP server to synchronize with. Example "pool.ntp.org"</param>
        /// <returns>-1 Unable to save, otherwise success</returns>
        public int NTPStart(bool NTPState, string NTPServer)
        {
            int retval = -1;
            List<byte> payload = new List<byte>();
            // A 4-byte flag, then the server name as ASCII without a terminator.
            payload.AddRange(BitConverter.GetBytes(NTPState ? 1 : 0));
            payload.AddRange(System.Text.Encoding.ASCII.GetBytes(NTPServer));
            ushort Command = (ushort)MsgCmds.CMD_NTP_START;
            byte[] cmd = payload.ToArray();
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the field notes on the monitor, reading from index 0 until the first index without a note
        /// </summary>
        /// <returns></returns>
        public List<FieldNoteCommandType> GetAllFieldNotes()
        {
            List<FieldNoteCommandType> retval = new List<FieldNoteCommandType>();
            
            int i = 0;
            FieldNoteCommandType fnct = GetFieldNote(i);
            // Stops at the first invalid reply, so a gap or a failed exchange ends the scan. For
            // example, notes at 0, 1 and 3 return only 0 and 1. Each index costs one round trip.
            while (fnct.Valid)
            {
                retval.Add(fnct);
                i++;
                fnct = GetFieldNote(i);
            }

            return retval;
        }

        /// <summary>
        /// Create a new field note in monitor 
        /// </summary>
        /// <param name="fn">The fieldnoteobject to save to the unit</param>
        /// <returns>-10 SDcard not found, 0-255 Success Note Written to monitor SDCARD, -1 Number of notes has reached the maximum</returns>
        public int SetFieldNote(FieldNoteCommandType fn)
        {
            int retval = -10;
            // A null note returns -10 without contacting the monitor.
            if (fn != null)
            {
                List<byte> payload = new List<byte>();
                payload.AddRange(fn.ToBytes());
                ushort Command = (ushort)MsgCmds.CMD_WRITE_FIELD_NOTE;
                byte[] cmd = payload.ToArray();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    retval = BitConverter.ToInt32(data, 4);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Get a specific indexed field note proxy object. Iterate through indexes 0-255 to get all notes
        /// </summary>
        /// <param name="SpecificIndex">The index of the note desired. 0-255</param>
        /// <returns>Returns a FieldNoteCommandType object representing the note. Check fn.Valid to see if index contained a field note</returns>
        public FieldNoteCommandType GetFieldNote(int SpecificIndex)
        {
            FieldNoteCommandType retval = new FieldNoteCommandType();

            List<byte> payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(SpecificIndex));
            ushort Command = (ushort)MsgCmds.CMD_READ_FIELD_NOTE;
            byte[] cmd = payload.ToArray();
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Parsing starts after the 4-byte header, and the note text runs to the end of the
                // reply. On a mismatch the returned note stays not Valid.
                retval.ParseByteData(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Delete the specified Field note. The Monitor will pull the ID property out and use that to find the field note.
        /// </summary>
        /// <param name="fn">The field note to delete</param>
        /// <returns>0 - if delete successfull. -1 Field note not found</returns>
        public int DeletFieldNote(FieldNoteCommandType fn)
        {
            // Only FieldNoteID is sent. A note built by CreateNew still holds -1 there.
            return DeletFieldNote(fn.FieldNoteID);
        }


        /// <summary>
        /// Delete the specified Field note by ID.
        /// </summary>
        /// <param name="FieldNoteID">The offset of the field note to delete</param>
        /// <returns>0 - if delete successfull. -1 Field note not found</returns>
        public int DeletFieldNote(int FieldNoteID)
        {
            // Stays -10 when the reply code does not match.
            int retval = -10;

            List<byte> payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(FieldNoteID));
            ushort Command = (ushort)MsgCmds.CMD_DELETE_FIELD_NOTE;
            byte[] cmd = payload.ToArray();
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the last time the Annotation File was updated
        /// </summary>
        /// <returns>A datatime object in UTC format that represents the last time the Field note file was saved</returns>
        public DateTime GetFieldNoteUpdateTime()
        {
            // Returned on failure; its Kind is Unspecified.
            DateTime retval = new DateTime(1970,1,1);
            ushort Command = (ushort)MsgCmds.CMD_GET_FIELD_NOTE_STATUS;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                uint tvalue = BitConverter.ToUInt32(data, 4);
                retval = Helpers.Helpers.ConvertToNET(tvalue, 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Reboot the monitor. The return codes will refelect the success or failure of the attempt. A computer reset is performed.
        /// </summary>
        /// <returns>Reset EPA Success: -10 Reboot not enabled: -20 OS Error: -30 SD card error:</returns>
        public int ForceShutDown()
        {
            // Stays -10 when the reply code does not match.
            int retval = -10;
            ushort Command = (ushort)MsgCmds.CMD_SHUTDOWN_NOW;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt32(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the current NTP daily correction value
        /// </summary>
        /// <returns>float.NaN = not available, otherwise the amount in seconds the clock is set to change per day</returns>
        public float GetNTPDailyCorrrection()
        {
            float retval = float.NaN;
            ushort Command = (ushort)MsgCmds.CMD_GET_NTPDAILYCORR;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int status = BitConverter.ToInt32(data, 4);
                // The float at 8 is returned whatever the status word at 4 holds. NaN comes back
                // only when the reply code does not match.
                retval = BitConverter.ToSingle(data, 8);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the size of a file located on the Monitor in bytes. Provide a value for the filename like "davg33.rsf".rdf is assumed as the extension if not provided
        /// </summary>
        /// <param name="LogDir">The site_id</param>
        /// <param name="Filename">The site's filename. Example 'davg33' .rdf or .rsf is assumed if not specified</param>
        /// <returns>The size of the file as a 64 bit value.</returns>
        public Int64 GetFileSize2(string LogDir, string Filename)
        {
            // Stays 0 on failure, so a failed exchange looks like an empty file, unlike
            // GetFileSize, which returns uint.MaxValue.
            Int64 retval = 0;
            int namelen = 50;
            int Filenamelen = 20;
            if (LogDir == null) { LogDir = this.GetCurrentLogDir(); }
            // Same null-only defaulting as GetFileSize; an empty string is sent as given.
            if (Filename == null) { Filename = "Event.lgd"; }

            byte[] siteidbyte = Helpers.Helpers.StringToFixedSizeByteArray(LogDir, namelen, true);
            byte[] filenamechars = Helpers.Helpers.StringToFixedSizeByteArray(Filename, Filenamelen, true);

            ushort Command = (ushort)MsgCmds.CMD_GET_FILE_SIZE2;
            byte[] cmd = new byte[50 + 20];

            Array.Copy(siteidbyte, 0, cmd, 0, siteidbyte.Length);
            Array.Copy(filenamechars, 0, cmd, siteidbyte.Length, filenamechars.Length);

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = BitConverter.ToInt64(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the peripheral type of the give peripheral
        /// </summary>
        /// <param name="SerialNumber">The peripheral serial number to look for on the S100/S200 network</param>
        /// <returns>The Peripheral type of the requested periperhal (or PTYPE_NONE if the device wasn't found)</returns>
        public PeriphType GetPeripheralType(ushort SerialNumber)
        {
            PeriphType retval = PeriphType.PTYPE_NONE;
            ushort Command = (ushort)MsgCmds.CMD_GET_PTYPE;
            // The 16-bit serial is widened to a 4-byte payload.
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int internalvalue = BitConverter.ToInt32(data, 4);

                // Values outside PeriphType fall back to PTYPE_NONE rather than producing an
                // undefined enum value.
                bool IsDefined = Enum.IsDefined(typeof(PeriphType), internalvalue);
                if (IsDefined)
                    retval = (PeriphType)internalvalue;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Humidity and Temperature
        /// </summary>
        /// <param name="SerialNumber">The peripheral number</param>
        /// <returns></returns>
        public PeriphTempHumType ReadTemperatureHumidity(ushort SerialNumber)
        {
            PeriphTempHumType retval = new PeriphTempHumType();
            ushort Command = (ushort)MsgCmds.CMD_READ_TEMP_HUM;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The structure is mapped from offset 4, and its marshalled size decides how many
                // bytes are read. A default struct is returned on mismatch. The other Read*
                // peripheral methods follow this same shape.
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphTempHumType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the Dust Sensor value. This can be the Sound Intensity or the PM1, 2.5 or 10 values depending on periph type
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        public PeriphDustType ReadDust(ushort SerialNumber)
        {
            PeriphDustType retval = new PeriphDustType();
            ushort Command = (ushort)MsgCmds.CMD_READ_DUST;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDustType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the Net Differential Pressure and Barometric Pressure from the monitor
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        public PeriphAirPresType ReadAirPressure(ushort SerialNumber)
        {
            PeriphAirPresType retval = new PeriphAirPresType();
            ushort Command = (ushort)MsgCmds.CMD_READ_AIRP;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphAirPresType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Reads the DC value off the monitor
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        public PeriphDCType ReadDCVolts(ushort SerialNumber)
        {
            PeriphDCType retval = new PeriphDCType();
            ushort Command = (ushort)MsgCmds.CMD_READ_DCV;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDCType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns all the free form field notes installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.66 and higher.</remarks>
        public PeriphNoteType[] GetPeripheralNotes()
        {
            // Always holds GEN2_MAX_PERIPHS slots. Entries beyond the end of the reply stay
            // default.
            PeriphNoteType[] retval = new PeriphNoteType[GEN2_MAX_PERIPHS];
            ushort Command = (ushort)MsgCmds.CMD_GET_PERIPHNOTES;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int offset = 4;
                int retCode = BitConverter.ToInt32(data, offset);
                offset += 4;
                for (int i = 0; i < retval.Length && offset < data.Length; i++)
                {
                    retval[i] = Helpers.Helpers.GetStructureFromBytes<PeriphNoteType>(data, offset);
                    // Each record is a 4-byte id plus PERIPH_NOTE_LEN note bytes, 36 bytes in all.
                    offset += (PERIPH_NOTE_LEN + 4);
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Sets all the free form field notes installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.66 and higher.</remarks>
        public bool SetPeripheralNotes(PeriphNoteType[] Notes)
        {
            bool retval = false;
            // Exactly GEN2_MAX_PERIPHS notes are required. Any other count returns false without a
            // request or an error report.
            if (Notes.Length == GEN2_MAX_PERIPHS)
            {

                List<byte> payload = new List<byte>();
                //4 bytes retstat must be 0 when setting notes column.
                payload.AddRange(BitConverter.GetBytes(0));

                //Send All the notes in the 100 structures
                foreach (PeriphNoteType pnt in Notes)
                {
                    payload.AddRange(Helpers.Helpers.GetBytesFromStructure(pnt));
                }

                ushort Command = (ushort)MsgCmds.CMD_SET_PERIPHNOTES;
                byte[] cmd = payload.ToArray();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int result = BitConverter.ToInt32(data, 4);
                    retval = (result == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;

        }

        /// <summary>
        ///  Gets the power level and current channel for all peripherals installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.66 and higher.</remarks>
        public GEN2PeriphConfig GetPeripheralConfig()
        {
            GEN2PeriphConfig retval = new GEN2PeriphConfig();
            // Placeholder array for the failure path. A matching reply replaces the whole struct.
            retval.pconfig = new PeriphConfigStruct[GEN2_MAX_PERIPHS];
            ushort Command = (ushort)MsgCmds.CMD_GET_PERIPHCONFIG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<GEN2PeriphConfig>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        ///  Sets the power level and channel for all peripherals installed in the Wireless network. You should only set
        /// the channel value of the datastructure
        /// </summary>
        /// <param name="PeriphConfig"></param>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.66 and higher.</remarks>
        public bool SetPeripheralConfig(GEN2PeriphConfig PeriphConfig)
        {
            bool retval = false;
            // A null or wrong-length pconfig returns false silently. The marshalled layout needs
            // exactly GEN2_MAX_PERIPHS entries.
            if (PeriphConfig.pconfig != null)
            {
                if (PeriphConfig.pconfig.Length == GEN2_MAX_PERIPHS)
                {
                    List<byte> payload = new List<byte>();
                    payload.AddRange(Helpers.Helpers.GetBytesFromStructure(PeriphConfig));

                    ushort Command = (ushort)MsgCmds.CMD_SET_PERIPHCONFIG;
                    byte[] cmd = payload.ToArray();
                    byte[] data = this.SendForBytes(_sock, Command, cmd);
                    ushort Response = BitConverter.ToUInt16(data, 0);
                    if (Response == Command + 1)
                    {
                        int result = BitConverter.ToInt32(data, 4);
                        retval = (result == 0);
                    }
                    else
                    {
                        this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                    }
                }
            }
            return retval;

        }

        /// <summary>
        /// Get's the type of peripheral installed on the given S100/S200 network
        /// </summary>
        /// <param name="SerialNumber">The serial number of the monitor</param>
        /// <returns>the periphal type</returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphType GetCachedPeripheralType(UInt16 SerialNumber)
        {
            PeriphType retval = PeriphType.PTYPE_NONE;
            ushort Command = (ushort)MsgCmds.CMD_GET_PTYPE_CACHE;
            byte[] cmd = BitConverter.GetBytes((UInt32)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int internalvalue = BitConverter.ToInt32(data, 4);

                bool IsDefined = Enum.IsDefined(typeof(PeriphType), internalvalue);
                if (IsDefined)
                    retval = (PeriphType)internalvalue;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Humidity and Temperature
        /// </summary>
        /// <param name="SerialNumber">The peripheral number</param>
        /// <returns></returns>
        public PeriphTempHumType ReadCachedTemperatureHumidity(ushort SerialNumber)
        {
            PeriphTempHumType retval = new PeriphTempHumType();
            ushort Command = (ushort)MsgCmds.CMD_GET_TEMPHUM_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphTempHumType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the Dust Sensor value. This can be the Sound Intensity or the PM1, 2.5 or 10 values depending on peripheral type. 
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDustType ReadCachedDust(ushort SerialNumber)
        {
            PeriphDustType retval = new PeriphDustType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DUST_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDustType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Net Differential Pressure and the Barometric Pressure. 
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphAirPresType ReadCachedAirPressure(ushort SerialNumber)
        {
            PeriphAirPresType retval = new PeriphAirPresType();
            ushort Command = (ushort)MsgCmds.CMD_GET_AIRP_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphAirPresType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the DC voltage a peripheral is connected at.
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDCType ReadCachedDCVolts(ushort SerialNumber)
        {
            PeriphDCType retval = new PeriphDCType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DCV_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDCType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Temperature value of the device. This should work for all peripherals except Dust and Air Pressure monitors
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        public PeriphHighTempType ReadHighTemperature(ushort SerialNumber)
        {
            PeriphHighTempType retval = new PeriphHighTempType();
            ushort Command = (ushort)MsgCmds.CMD_READ_HIGHTEMP;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphHighTempType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Temperature value of the device. 
        /// </summary>
        /// <param name="SerialNumber">The monitor's serial number</param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphHighTempType ReadCachedHighTemperature(ushort SerialNumber)
        {
            PeriphHighTempType retval = new PeriphHighTempType();
            ushort Command = (ushort)MsgCmds.CMD_GET_HIGHTEMP_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphHighTempType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Satellite Cellular Monitor connectivity type
        /// </summary>
        /// <returns></returns>
        /// <remarks>Returned value is duplicated in a packet from the CMD_CELL_STATUS request</remarks>
        public SatelliteType GetSatelliteType()
        {
            SatelliteType retval = SatelliteType.SATTYPE_WIRED;
            ushort Command = (ushort)MsgCmds.CMD_GET_SAT_TYPE;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = (SatelliteType)BitConverter.ToInt32(data, 4);
                //0 Wired
                //1 GPRS
                //2 CDMA
                //3 USB 
                //4 3G
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the value of the DC Current attached to the peripheral
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        public PeriphDAType ReadDCAmps(ushort SerialNumber)
        {
            PeriphDAType retval = new PeriphDAType();
            ushort Command = (ushort)MsgCmds.CMD_READ_DCAMPS;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDAType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the value of the DC Current attached to the peripheral
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDAType ReadCachedDCAmps(ushort SerialNumber)
        {
            PeriphDAType retval = new PeriphDAType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DCAMPS_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDAType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// gets the free form notes installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.78 and higher.</remarks>
        public PeriphNoteType2[] GetPeripheralNotes2()
        {
            List<PeriphNoteType2> retval = new List<PeriphNoteType2>();
            ushort Command = (ushort)MsgCmds.CMD_GET_PERIPHNOTES2;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int offset = 4;
                // Records are 36 bytes: a 4-byte pid and a 32-byte note. They are read while a
                // full record fits, so a trailing partial record is ignored.
                int packetsize = PERIPH_NOTE_LEN + 4;
                int retCode = BitConverter.ToInt32(data, offset);
                offset += 4;
                while(offset <= data.Length - packetsize)
                {
                    PeriphNoteType2 ptn = new PeriphNoteType2();
                    ptn.pid = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                    ptn.note = Encoding.ASCII.GetChars(data, offset, PERIPH_NOTE_LEN);
                    offset += PERIPH_NOTE_LEN;
                    // -1 marks a pid that appears only once.
                    ptn.chan = -1;
                    //now handle channel stuff
                    if (retval.Count > 0)
                    {
                        //The way this channel indicator works is that each time the ChanIndicator
                        //is repeated, it has a greater channel
                        PeriphNoteType2 previous = retval[retval.Count - 1];
                        // Consecutive records with the same pid are numbered 1, 2, 3 and so on;
                        // pids 7, 7, 7, 9 give channels 1, 2, 3, -1. The previous entry is written
                        // back so the change reaches the list even when the element type is a
                        // value type.
                        if (previous.pid == ptn.pid)
                        {
                            if (previous.chan == -1)
                            {
                                previous.chan = 1;
                                retval[retval.Count - 1] = previous;
                                ptn.chan = 2;
                            }
                            else
                            {
                                ptn.chan = previous.chan + 1;
                            }
                            
                        }
                        
                    }
                    // Records with pid 0 are dropped, after their channel has been computed.
                    if(ptn.pid != 0)
                        retval.Add(ptn);
                }

            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval.ToArray();
        }


        /// <summary>
        /// Sets the free form notes installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.78 and higher.</remarks>
        public bool SetPeripheralNotes2(PeriphNoteType2[] Notes)
        {
            bool retval = false;
            List<byte> payload = new List<byte>();

            // Each entry is a 4-byte pid, then the note in PERIPH_NOTE_LEN bytes. No status word
            // goes in front, unlike SetPeripheralNotes, and chan is not sent. Any count is
            // accepted.
            foreach (PeriphNoteType2 pnt in Notes)
            {
                payload.AddRange(BitConverter.GetBytes(pnt.pid));
                payload.AddRange(Helpers.Helpers.StringToFixedSizeByteArray(new string(pnt.note), PERIPH_NOTE_LEN));
            }

            ushort Command = (ushort)MsgCmds.CMD_SET_PERIPHNOTES2;
            byte[] cmd = payload.ToArray();
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                if (result == 0)
                    retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;

        }

        /// <summary>
        /// Retrieves the power level and current channel for all peripherals installed in the Wireless network
        /// </summary>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.78 and higher.</remarks>
        public GEN2PeriphConfig GetPeripheralConfig2()
        {
            GEN2PeriphConfig retval = new GEN2PeriphConfig();
            retval.pconfig = new PeriphConfigStruct[GEN2_MAX_PERIPHS];
            ushort Command = (ushort)MsgCmds.CMD_GET_PERIPHCONFIG2;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int offset = 4;
                // 8-byte records follow the status word, as many as fit. The result array's length
                // follows the reply, not GEN2_MAX_PERIPHS.
                int packetsize = 8;
                retval.retstat = BitConverter.ToInt32(data, offset);
                offset += 4;
                List<PeriphConfigStruct> pconfig = new List<PeriphConfigStruct>();
                while(offset <= data.Length - packetsize)
                {
                    PeriphConfigStruct pc = Helpers.Helpers.GetStructureFromBytes<PeriphConfigStruct>(data, offset);
                    offset += 8;//sizeof everything in this structure 8bytes
                    pconfig.Add(pc);
                }
                retval.pconfig = pconfig.ToArray();
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        ///  Sets the power level and channel for all peripherals installed in the Wireless network. You should only set
        /// the channel value of the datastructure. The bulk latency and slow speed settings will be ignored. If
        /// the NumOfStructures does not match the number of peripherals paired, then some peripherals may not be updated (or
        /// if bigger some peripherals may get set to indexes that don't exist on the Monitor.
        /// </summary>
        /// <param name="PeriphConfig"></param>
        /// <returns></returns>
        /// <remarks>This command is specific to FW 3.78 and higher.</remarks>
        public bool SetPeripheralConfig2(GEN2PeriphConfig PeriphConfig)
        {
            bool retval = false;
            if (PeriphConfig.pconfig != null)
            {
                List<byte> payload = new List<byte>();
                // retstat goes first, then one record per array element. The count sent is the
                // array's length.
                payload.AddRange(BitConverter.GetBytes(PeriphConfig.retstat));
                foreach (PeriphConfigStruct pc in PeriphConfig.pconfig)
                {
                    payload.AddRange(Helpers.Helpers.GetBytesFromStructure(pc));
                }

                ushort Command = (ushort)MsgCmds.CMD_SET_PERIPHCONFIG2;
                byte[] cmd = payload.ToArray();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int result = BitConverter.ToInt32(data, 4);
                    retval = (result == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;

        }

        /// <summary>
        /// Gets the Digital Input 4/0 condition based on the serial number
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDXType ReadCachedDX(ushort SerialNumber)
        {
            PeriphDXType retval = new PeriphDXType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DCVX_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDXType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the Wind Speed and Wind direction values from the weather station
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDWType ReadCachedDW(ushort SerialNumber)
        {
            PeriphDWType retval = new PeriphDWType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DCW_CACHE;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDWType>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the DC voltage a peripheral is connected at.
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        /// <remarks>This command can be used if the serial number of the monitor is known and you desire to interface with the monitor.</remarks>
        public PeriphDCType2 ReadCachedDCVolts2(ushort SerialNumber)
        {
            PeriphDCType2 retval = new PeriphDCType2();
            ushort Command = (ushort)MsgCmds.CMD_GET_DCV_CACHE2;
            byte[] cmd = BitConverter.GetBytes((uint)SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = Helpers.Helpers.GetStructureFromBytes<PeriphDCType2>(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
        

        /// <summary>
        /// Returns the IP address value of a peripheral
        /// </summary>
        /// <param name="SerialNumber">The peripheral serial number</param>
        /// <returns></returns>
        /// <remarks>3.78 and higher</remarks>
        public PeripheralIP GetPeripheralIPAddress(UInt32 SerialNumber)
        {
            PeripheralIP retstruct = new PeripheralIP();
            ushort Command = (ushort)MsgCmds.CMD_GET_PER_IPADDR;
            byte[] cmd = BitConverter.GetBytes(SerialNumber);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retstruct.StatusCode = BitConverter.ToInt32(data, 4);
                // The address is the raw 32-bit value at offset 8, stored as read.
                retstruct._IPVal = BitConverter.ToUInt32(data, 4+4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retstruct;
        }


        /// <summary>
        /// Notifies the DSP that the PC Boot is complete. 
        /// </summary>
        /// <returns>Returns true on success</returns>
        /// <remarks>The return is independent of anything the DSP does with it</remarks>
        [Obsolete("This command is not available",true)]
        private bool PCBootComplete()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_PC_BOOT_COMPLETE;
            byte[] cmd = new byte[30];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Sets the G6 Sample State to either Halted, Logging, or LogsFull
        /// </summary>
        /// <param name="state">Halted or Logging. LogsFull is an invalid entry for this parameter</param>
        /// <returns>if successfull, the new logging state</returns>
        /// <remarks>Prior to 5.156 version of DSP - the EPA program is required to restart the DSP processing tasks. This command terminates all current communication processes.</remarks>
        [RestrictSampleState(MonitorSampleState.Logging)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool SetSampleState(MonitorSampleState state)
        {
            // Reads the state back on the same socket, which adds a round trip.
            return SetSampleState(_sock,state,QuerySampleStateType.YesWithSameSocket);
        }

        /// <summary>
        /// Sets the G6 Sample State to either Halted, Logging, or LogsFull
        /// </summary>
        /// <param name="sock">The communications socket</param>
        /// <param name="state">Halted or Logging. LogsFull is an invalid entry for this parameter</param>
        /// <param name="QuerySampleState">the enumeration Type which indicates if the SampleState is queried after the set iss submitted</param>
        /// <returns>The new Sample State</returns>
        /// <remarks>Prior to 5.156 version of DSP - the EPA program is required to restart the DSP processing tasks. This command terminates all current communication processes.</remarks>
        [RestrictSampleState(MonitorSampleState.Logging)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool SetSampleState(Socket sock, MonitorSampleState state, QuerySampleStateType QuerySampleState)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SET_SAMPLE_STATE;
            // The state is sent as 2 bytes.
            byte[] cmd = BitConverter.GetBytes((short)state);
            // Only Halted and Logging are sent. Any other state returns false without a request or
            // a report.
            if(state == MonitorSampleState.Halted || state == MonitorSampleState.Logging)
            {
                byte[] data = this.SendForBytes(sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    // With QuerySampleStateType.No this returns false even when the monitor
                    // acknowledged, because only a matching read-back sets true.
                    if (QuerySampleState != QuerySampleStateType.No)
                    {
                        // Gives the monitor 50 ms before the read-back.
                        System.Threading.Thread.Sleep(50);
                        MonitorSampleState readstate = MonitorSampleState.Invalid;
                        if (QuerySampleState == QuerySampleStateType.YesWithSameSocket)
                        {
                            readstate = GetSampleState(sock);
                        }
                        else if (QuerySampleState == QuerySampleStateType.YesWithNewSocket)
                        {
                            // A second connection is opened and disposed just for this query. If
                            // it times out, the query fails and the method returns false.
                            using (Socket NewSock = GetNewConnectedSocket())
                            {
                                readstate = GetSampleState(NewSock);
                            }
                        }

                        if (readstate == state)
                            retval = true;
                    }
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns the G6 Sample State
        /// </summary>
        /// <remarks>Prior to 5.156 version of DSP - the EPA program is required to restart the DSP processing tasks. This command terminates all current communication processes.</remarks>
        public MonitorSampleState GetSampleState()
        {
            return GetSampleState(this._sock);
        }

        ///<summary>Returns the G6 Sample State</summary>
        /// <remarks>Prior to 5.156 version of DSP - the EPA program is required to restart the DSP processing tasks. This command terminates all current communication processes.</remarks>
        public MonitorSampleState GetSampleState(Socket sock)
        {
            MonitorSampleState retval = MonitorSampleState.Invalid;
            ushort Command = (ushort)MsgCmds.CMD_GET_SAMPLE_STATE;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The state is a 2-byte value at offset 4. Values outside the enum map to Invalid.
                short retstate = BitConverter.ToInt16(data, 4);
                if (Enum.IsDefined(typeof(MonitorSampleState), retstate))
                {
                    retval = (MonitorSampleState)retstate;
                }

            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }




        /// <summary>
        /// Adds a entry to the syslog.xml which is stored on the S100/S200 as part of the Logs Area
        /// </summary>
        /// <param name="Entry">A string of text that is entered in the syslog.xml file</param>
        /// <returns>True of this action completes successfully</returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        private bool AddSyslog(string Entry)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_ADD_SYSLOG;
            byte[] cmd = System.Text.Encoding.ASCII.GetBytes(Entry);
            MonitorSampleState ss = this.GetSampleState();
            // Sends only in Halted or LogsFull; otherwise returns false with no report. The entry
            // is ASCII without a terminator.
            if (ss == MonitorSampleState.Halted || ss == MonitorSampleState.LogsFull)
            {
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    retval = true;
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads the ADS values from the monitor
        /// </summary>
        /// <returns></returns>
        public ADSValues ReadADS()
        {
            ADSValues retval = new ADSValues();
            ushort Command = (ushort)MsgCmds.CMD_READ_ADS;
            byte[] cmd = new byte[0];
            byte[] dataresponse = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(dataresponse, 0);
            if (Response == Command + 1)
            {
                retval.Parse(dataresponse,4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Reads the 32 bit ADS values from the monitor
        /// </summary>
        /// <returns></returns>
        public ADSValues32 ReadADS2()
        {
            ADSValues32 retval = new ADSValues32();
            ushort Command = (ushort)MsgCmds.CMD_READ_ADS_2;
            byte[] cmd = new byte[0];
            byte[] dataresponse = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(dataresponse, 0);
            if (Response == Command + 1)
            {
                retval.Parse(dataresponse, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Returns the structure which defines the Analog configuration
        /// </summary>
        /// <returns></returns>
        public HFLFChanCalType GetAnalogConfig()
        {
            HFLFChanCalType retval = new HFLFChanCalType();
            // These 16- and 10-element arrays are returned only on failure. A matching reply
            // replaces the whole struct.
            retval.lfcal = new ChanCalType[16];
            retval.hfcal = new ChanCalType[10];
            ushort Command = (ushort)MsgCmds.CMD_READ_CAL;
            byte[] cmd = new byte[0];
            byte[] dataresponse = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(dataresponse, 0);
            if (Response == Command + 1)
            {
                byte[] analogconfig = new byte[dataresponse.Length - 4];
                Array.Copy(dataresponse, 4, analogconfig, 0, analogconfig.Length);
                retval = NorvoRo.Helpers.Helpers.GetStructureFromBytes<HFLFChanCalType>(analogconfig);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Sets the structure which defines the Analog configuration
        /// </summary>
        /// <param name="config">an instance of the HFLFChanCalType object to be set</param>
        /// <returns>True if the configuration was set successufully</returns>
        public bool SetAnalogConfig(HFLFChanCalType config)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_WRITE_CAL;
            byte[] cmd = Helpers.Helpers.GetBytesFromStructure(config);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The result is a 2-byte value here, not the 4-byte word most commands return.
                short result = BitConverter.ToInt16(data, 4);
                retval = (result == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
                        
        /// <summary>
        /// The analog configuration is read
        /// </summary>
        /// <returns></returns>
        [Obsolete("Please use GetAnalogConfig() instead.",false)]
        public HFLFChanCalType ReadCal()
        {
            return GetAnalogConfig();
        }

        /// <summary>
        /// The analog configuration is set
        /// </summary>
        /// <returns></returns>
        [Obsolete("Please use SetAnalogConfig(HFLFChanCalType) instead.", false)]
        public bool WriteCal(HFLFChanCalType cal)
        {
            return SetAnalogConfig(cal);
        }
        
        /// <summary>
        /// Retrieves the system configuration from the Monitor
        /// </summary>
        /// <returns></returns>
        public SysConfigType GetSysConfig()
        {
            SysConfigType newsyscfg = new SysConfigType();
            ushort Command = (ushort)MsgCmds.CMD_READ_CONFIG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                byte[] syscfgconfig = new byte[data.Length - 4];
                Array.Copy(data, 4, syscfgconfig, 0, syscfgconfig.Length);

                newsyscfg = new SysConfigType(syscfgconfig);
                // Only a valid reply refreshes CachedSysConfig. The parsed object is returned
                // either way, so callers should check IsValid.
                if (newsyscfg.IsValid)
                {
                    _CachedSysConfig = newsyscfg;
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return newsyscfg;

        }

        /// <summary>
        /// Writes the system configuration to the Monitor
        /// </summary>
        /// <returns></returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        public bool SetSysConfig(SysConfigType NewConfig)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_WRITE_CONFIG;
            byte[] cmd = NewConfig.ToBytes();
            MonitorSampleState mss = this.GetSampleState();
            // Halted-only gate. LogsFull, though listed in the attributes, returns false without a
            // request. The config is serialised before the state query.
            if (mss == MonitorSampleState.Halted)
            {
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int writeresult = BitConverter.ToInt32(data, 4);
                    retval = (writeresult == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Gets the DSP log for the monitor
        /// </summary>
        /// <returns></returns>
        public string GetDSPLog()
        {
            System.Text.StringBuilder retval = new StringBuilder();
            // Pages through GetBinLog until the end marker before any formatting.
            byte[] dsplog = this.GetBinLog(MsgCmds.CMD_READ_SYSLOG);
            int i = 0;

            // Records are 84 bytes: a 32-bit time followed by 80 bytes of NUL-padded text. Month
            // names in the output follow the current culture.
            while (i < dsplog.Length)
            {
                uint dt = BitConverter.ToUInt32(dsplog, i);
                i += 4;
                DateTime dtt = Helpers.Helpers.ConvertToNET(dt, 0);
                string text = Encoding.ASCII.GetString(dsplog, i, 80).Split((char)0x0)[0];
                i += 80;
                retval.AppendLine(dtt.ToString("MMM dd, yy HH:mm:ss") + " " + text);
            }

            return retval.ToString();
        }

        /// <summary>
        /// clears the DSP log on the monitor
        /// </summary>
        /// <returns></returns>
        public bool ResetSystemLog()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_SYSLOG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                retval = (result == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
        
        /// <summary>
        /// Gets the percentage full value of the logs of all catagories
        /// </summary>
        /// <returns></returns>
        /// <remarks>This will return an integer 0..100 not the slightly larger value used for the on board calulations</remarks>
        public LogsPercentFull GetSingleLogsPercentFull()
        {
            LogsPercentFull retval = new LogsPercentFull();
            ushort Command = (ushort)MsgCmds.CMD_LOGS_PFULL;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval.Parse(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Returns the DSP fault log of the monitor
        /// </summary>
        /// <returns></returns>
        public string GetDSPFaultLog()
        {
            System.Text.StringBuilder retval = new StringBuilder();
            byte[] dsplog = this.GetBinLog(MsgCmds.CMD_READ_SYSFLOG);
            int i = 0;

            // Same 84-byte record layout as GetDSPLog.
            while (i < dsplog.Length)
            {
                uint dt = BitConverter.ToUInt32(dsplog, i);
                i += 4;
                DateTime dtt = Helpers.Helpers.ConvertToNET(dt, 0);
                string text = Encoding.ASCII.GetString(dsplog, i, 80).Split((char)0x0)[0];
                i += 80;
                retval.AppendLine(dtt.ToString("MMM dd, yy HH:mm:ss") + " " + text);
            }
            return retval.ToString();
        }

        /// <summary>
        /// Clears the DSP fault log on the monitor
        /// </summary>
        /// <returns></returns>
        public bool ResetSystemFaultLog()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_SYSFLOG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                retval = (result == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Triggers a gain test calculation to be completed
        /// </summary>
        /// <returns>true if the operation completes successufully</returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool TriggerGainTest()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_GAINTEST;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                retval = (result == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd("TriggerGainTest()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Gets the results of a triggered Gain Test operation
        /// </summary>
        /// <returns>an array of single pricsion float values containing the results of the gain test</returns>
        /// <remarks>G6 Monitors have increased the precesion available in the gain test results.</remarks>
        [RestrictSampleState(MonitorSampleState.Halted)]
        public float[] GetGainTestResults()
        {
            List<float> retval = new List<float>();
            ushort Command = (ushort)MsgCmds.CMD_GET_GAINTEST;
            // The payload is a single 32-bit 0.
            byte[] cmd = BitConverter.GetBytes(0);

            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                // -1 means there are no results, and the list stays empty.
                if (result != -1)
                {
                    // The format depends on the cached config. Before ver 21, values arrive as
                    // 16-bit tenths (204 -> 20.4); from 21 on, as 4-byte floats. Run GetSysConfig
                    // first, or the default cache decides.
                    if (_CachedSysConfig.ver < 21)
                    {
                        for (int i = 8; i + 2 < data.Length; i += 2)
                        {
                            retval.Add(BitConverter.ToInt16(data, i) / 10f);//this has the lowest precrsion of all the cals in the system 20.4-> 204
                        }
                    }
                    else
                    {
                        for (int i = 8; i + 4 <= data.Length; i += 4)
                        {
                            retval.Add(BitConverter.ToSingle(data, i));
                        }

                    }
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd("GetGainTestResults()", (ushort)(Command + 1), Response));
            }
            return retval.ToArray();
        }


        /// <summary>
        /// Reads the calibration ADS values from the monitor
        /// </summary>
        /// <returns></returns>
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public ADSValues ReadCalADS()
        {
            ADSValues retval = new ADSValues();
            ushort Command = (ushort)MsgCmds.CMD_READ_CAL_ADS;
            byte[] cmd = new byte[0];
            byte[] dataresponse = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(dataresponse, 0);
            if (Response == Command + 1)
            {
                retval.Parse(dataresponse,4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Reads the 32 bit calibration ADS values from the monitor
        /// </summary>
        /// <returns></returns>
        [RestrictSampleState(MonitorSampleState.Halted)]
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        public ADSValues32 ReadCalADS2()
        {
            ADSValues32 retval = new ADSValues32();
            ushort Command = (ushort)MsgCmds.CMD_READ_CAL_ADS_2;
            byte[] cmd = new byte[0];
            byte[] dataresponse = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(dataresponse, 0);
            if (Response == Command + 1)
            {
                retval.Parse(dataresponse, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }



        /// <summary>
        /// Resets the EventID
        /// </summary>
        /// <returns></returns>
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool ResetEventID()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_EVENTID;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Gets the Monitor Host processor log.
        /// </summary>
        /// <returns></returns>
        public string GetMonSysLog()
        {
            byte[] dsplog = this.GetBinLog(MsgCmds.CMD_GET_MONSYSLOG);
            // The concatenated pages are decoded as one ASCII string; record boundaries are not
            // interpreted.
            return Encoding.ASCII.GetString(dsplog);
        }
        
        /// <summary>
        /// Clears the Monitor Host processor log.
        /// </summary>
        /// <returns></returns>
        public bool ResetMonitorSystemLog()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_MONSYSLOG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);

            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int val = BitConverter.ToInt32(data, 4);
                retval = (val == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
        
        /// <summary>
        /// Gets the Display Values from the monitor
        /// </summary>
        /// <returns></returns>
        public DispValsType GetDisplayValues()
        {
            DispValsType retval = new DispValsType();
            ushort Command = (ushort)MsgCmds.CMD_GET_DISP_VALS;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Populate needs at least 220 payload bytes. A shorter reply is reported, and the
                // object keeps its defaults, with stat -1.
                byte[] dispvals = new byte[data.Length - 4];
                Array.Copy(data, 4, dispvals, 0, dispvals.Length);
                bool successful = retval.Populate(dispvals);

                if (!successful)
                    this._MonitorError(this, new MonitorErrorEventArgs(null, "Could not populate DispValsType"));

            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Triggers a line impedance test on the Blackfin revision monitors (aka CX5)
        /// </summary>
        /// <returns></returns>
        private LineImpedanceEnum TriggerLineImped()
        {
            LineImpedanceEnum retval = LineImpedanceEnum.Unknown;
            ushort Command = (ushort)MsgCmds.CMD_DO_LINE_IMPED;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int result = BitConverter.ToInt32(data, 4);
                retval = (LineImpedanceEnum)result;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd("TriggerLineImped()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Retrives the line impedance results on the Blackfin revision monitors (aka CX5)
        /// </summary>
        /// <returns></returns>
        private float[] GetLineImpedResults()
        {
            List<float> results = new List<float>();
            ushort Command = (ushort)MsgCmds.CMD_GET_LINE_IMPED;
            byte[] cmd = BitConverter.GetBytes(0);

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int lineimpedvals_size = Marshal.SizeOf(typeof(LineImpedValsType));
                int count = BitConverter.ToUInt16(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd("GetLineImpedResults()", (ushort)(Command + 1), Response));
            }
            return results.ToArray();
        }

        /// <summary>
        /// Returns alarm information from the Monitor
        /// </summary>
        /// <returns></returns>
        public AlarmConfigType GetAlarmConfig()
        {
            AlarmConfigType retval = new AlarmConfigType();
            ushort Command = (ushort)MsgCmds.CMD_READ_ALARMCFG;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int status = BitConverter.ToInt32(data, 4);
                
                // Config data begins at 8, after a 32-bit status word that is not checked.
                byte[] almconfig = new byte[data.Length - 8];
                Array.Copy(data, 8, almconfig, 0, almconfig.Length);
                retval = new AlarmConfigType(almconfig);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
        
        /// <summary>
        /// Sets the alarm configuration of the Monitor
        /// </summary>
        /// <param name="NewConfig">An instance of the AlarmConfigType structure class</param>
        /// <returns>true if success</returns>
        [RestrictSampleState(MonitorSampleState.LogsFull)]
        [RestrictSampleState(MonitorSampleState.Halted)]
        public bool SetAlarmConfig(AlarmConfigType NewConfig)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_WRITE_ALARMCFG;
            byte[] cmd = NewConfig.ToBytes();
            MonitorSampleState mss = this.GetSampleState();
            // Same Halted-only gate as SetSysConfig.
            if (mss == MonitorSampleState.Halted)
            {
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    int written = BitConverter.ToInt32(data, 4);
                    retval = (written == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
            
        }

        /// <summary>
        /// determines the type of S100/S200 monitor this enty is and returns the correct MonitorSystemType enumeration
        /// </summary>
        /// <returns>MonitorSystemType enumeration depending on the type of monitor installed</returns>
        /// <remarks>For the purposes of this call, the hardware revisions are simplified to just Blackfin (not the generations)</remarks>
        public MonitorSystemType GetSystemType()
        {
            MonitorSystemType result = MonitorSystemType.Invalid;
            ushort Command = (ushort)MsgCmds.CMD_GET_SYSTYPE;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int retvalue = BitConverter.ToInt32(data, 4);
                // Undefined values map to Invalid.
                if (Enum.IsDefined(typeof(MonitorSystemType),retvalue))
                {
                    result = (MonitorSystemType)retvalue;
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return result;
        }

        /// <summary>
        /// determines the type of S100/S200 monitor this entry is using CachedSysConfig member and increases the readability of the return value
        /// </summary>
        /// <param name="Adjusted"></param>
        /// <returns></returns>
        public MonitorSystemType GetSystemType(bool Adjusted)
        {
            MonitorSystemType result = MonitorSystemType.Invalid;
            // Always queries the monitor. The adjustment then reads CachedSysConfig, so without a
            // prior valid GetSysConfig the result stays Blackfin.
            result = GetSystemType();
            if (Adjusted)
            {
                if (result == MonitorSystemType.Blackfin)
                {
                    if (CachedSysConfig.IsValid)
                    {
                        string sid = CachedSysConfig.SystemID;
                        // Prefixes are tested in order. A SystemID matching none of them falls
                        // back to BlackfinGen3.
                        if (sid.StartsWith("EPA403"))
                        {
                            result = MonitorSystemType.Hybrid;
                        }
                        else if (sid.StartsWith("EPA404"))
                        {
                            result = MonitorSystemType.BlackfinGen1;
                        }
                        else if (sid.StartsWith("EPA001"))
                        {
                            result = MonitorSystemType.BlackfinGen2;
                        }
                        else if (sid.StartsWith("EPA002"))
                        {
                            result = MonitorSystemType.BlackfinGen3;
                        }
                        else
                        {
                            result = MonitorSystemType.BlackfinGen3;
                        }
                    }
                }
            }
            return result;

        }


        /// <summary>
        /// This command triggers the USB downloads to occur
        /// </summary>
        /// <returns></returns>
        /// <remarks>Not valid since V3.00</remarks>
        [Obsolete("This is a DSP only command",true)]
        private bool TriggerUSBDownload()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_USB_DOWNLOAD;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                //1110 UUIE NAK issued
                //1120 UUIE Complete
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Forces the S100/S200 system to write it's internal data to disk (8 sec delay). 
        /// </summary>
        /// <returns>Returns True on success</returns>
        public bool TriggerSync()
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SYNC;
            byte[] cmd = new byte[0];
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// This command takes a snapshot of the data processing
        /// </summary>
        /// <returns></returns>
        /// <remarks>Due to the amount of data generated by each trigger, this function is likely to cause stop and go communicaitons if fetched more than once per second</remarks>
        public UInt32[] TriggerSnapShot(SnapshotMode mode)
        {
            return TriggerSnapShot(this._sock, mode);
        }

        public UInt32[] TriggerSnapShot(Socket sock, SnapshotMode mode)
        {
            // retval[0] = UInt32.MaxValue marks a failed exchange; the other two stay 0.
            UInt32[] retval =  {UInt32.MaxValue, 0, 0 };
            ushort Command = (ushort)MsgCmds.CMD_TAKE_SNAPSHOT;
            // The mode is sent as 4 bytes.
            byte[] cmd = BitConverter.GetBytes((UInt32)mode);
            byte[] data = this.SendForBytes(sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                UInt32 SettingSerial = BitConverter.ToUInt32(data, 4);
                UInt32 SettingError = BitConverter.ToUInt32(data, 8);
                UInt32 PeripheralFlag = BitConverter.ToUInt32(data, 12);
                // Three 32-bit values at 4, 8 and 12, kept in reply order.
                retval[0] = SettingSerial;
                retval[1] = SettingError;
                retval[2] = PeripheralFlag;//SND = 0x00008000 HF            MODE = 0x00010000 WEA            MODE = 0x00020000
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }
        
        /// <summary>
        /// Returns the primary fields from the monitor's buffers
        /// </summary>
        /// <returns></returns>
        /// <remarks>This method is deprecated in favor of the more comprehensive GetPowerDisplayValues2()</remarks>
        public PowerDispValsType GetPowerDisplayValues()
        {
            PowerDispValsType retval = new PowerDispValsType();
            ushort Command = (ushort)MsgCmds.CMD_GET_POWER_DISP_VALS;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // ParseByteData returns 0 when it could not fill the object. That is reported, and
                // the partly default object is still returned.
                int populated = retval.ParseByteData(data, 4);
                if (populated == 0)
                    this._MonitorError(this, new MonitorErrorEventArgs(null, "Could not populate PowerDispValsType"));

            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Resets the Average SPL LF, Peak SPL LF, Average SPL and Peak SPL
        /// </summary>
        /// <param name="mmrt">The value of an enumeration which identifies which reset is desired</param>
        /// <returns></returns>
        public bool ResetMinMax( MinMaxResetType mmrt)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_RESET_MINMAX;
            // The enum is sent as a 4-byte int.
            byte[] cmd = BitConverter.GetBytes((int)mmrt);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval = true;
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;   
        }

        #region Inversion Current Test

        /// <summary>
        /// Returns the Inversion Current Values from the monitor
        /// </summary>
        /// <returns></returns>
        /// <remarks>This method is only valid for Blackfin Hardware from firmware ver 3.74 and above</remarks>
        public float[] GetInvertCurrent()
        {
            List<float> retval = new List<float>();
            ushort Command = (ushort)MsgCmds.CMD_GET_INVERTCURR;
            byte[] cmd = BitConverter.GetBytes(0);
            byte[] data = this.SendForBytes(_sock,Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Every 4-byte word after the header, the first one included, is read as a float.
                // A trailing partial word is skipped.
                for(int i = 4;i+4<=data.Length;i+=4)
                {
                    retval.Add(BitConverter.ToSingle(data,i));
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval.ToArray();

        }

        /// <summary>
        /// Sets the Inversion Current Values from the monitor
        /// </summary>
        /// <returns></returns>
        /// <remarks>This method is only valid for Blackfin Hardware from firmware ver 3.74 and above</remarks>
        public bool SetInvertCurrent(float[] invc)
        {
            bool retval = false;
            // The count must equal CachedSysConfig.invertcurr.Length, so a valid GetSysConfig must
            // come first. A mismatch returns false with no report.
            if (invc.Length == this._CachedSysConfig.invertcurr.Length)
            {
                List<byte> snds = new List<byte>();
                for (int i = 0; i < invc.Length; i++)
                {
                    snds.AddRange(BitConverter.GetBytes(invc[i]));
                }
                ushort Command = (ushort)MsgCmds.CMD_SET_INVERTCURR;
                byte[] cmd = snds.ToArray();
                byte[] data = this.SendForBytes(_sock, Command, cmd);
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    retval = (BitConverter.ToInt32(data,4) == 0);
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Gets the invert and normal gain current values for the desired channel
        /// </summary>
        /// <returns></returns>
        /// <remarks>This method is only valid for Blackfin Hardware from firmware ver 3.74 and above</remarks>
        public GainTestCurrent GetGainTestCurrent(int Chan)
        {
            GainTestCurrent retval = new GainTestCurrent(Chan);
            ushort Command = (ushort)MsgCmds.CMD_GAINTEST_CURR;
            byte[] cmd = BitConverter.GetBytes(Chan);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The status is at 4, and the values are parsed from 8.
                retval.StatusCode = BitConverter.ToInt32(data, 4);
                retval.ParseValuesFromBytes(data, 8);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;

        }

        #endregion

        #region Transmit z-Current

        /// <summary>
        /// This command is used to trigger Z-Brick measurements on loads with altered impedance.
        /// To trigger a Z-Brick measurement pass in a threshold value (the lower threshold value, Chan 5).
        /// The monitor will listen for 30 seconds to capture a certain number of data samples.
        /// The purpose of these samples is to show the data on the attached loads when the appropriate conditions are in effect
        /// </summary>
        /// <param name="CurrTrigger"></param>
        /// <returns></returns>
        public bool SetupZBrickTrigger(float CurrTrigger)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_SET_ZBRICKCAL;
            byte[] cmd = BitConverter.GetBytes(CurrTrigger);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // A header-only reply counts as success. When a result word is present, it must be
                // 0.
                retval = true;
                if (data.Length >= 8)
                {
                    int result = BitConverter.ToInt32(data, 4);
                    retval = (result == 0);
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        public ZBCxTriggerResults GetZBrickTriggerResults()
        {
            ZBCxTriggerResults retval = new ZBCxTriggerResults();
            ushort Command = (ushort)MsgCmds.CMD_GET_ZBRICKCAL;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                List<float> results = new List<float>();
                // The first element is the 32-bit status converted to float. The rest are floats
                // read from 8 while 4 bytes remain, since i < Length - 3 is the same as i + 4 <=
                // Length.
                results.Add((float)BitConverter.ToInt32(data, 4));
                for (int i = 8; i < (data.Length - 3); i += 4)
                {
                    results.Add(BitConverter.ToSingle(data, i));
                }
                retval = new ZBCxTriggerResults(results.ToArray());
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        #endregion

        /// <summary>
        /// Returns the primary fields from the monitor's buffers
        /// </summary>
        /// <returns></returns>
        /// <remarks>V3.60 and higher</remarks>
        public PowerDispVals2Type GetPowerDisplayValues2()
        {
            PowerDispVals2Type retval = new PowerDispVals2Type();
            ushort Command = (ushort)MsgCmds.CMD_GET_POWER_DISP_VALS2;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int populated = retval.ParseByteData(data, 4);
                if (populated == 0)
                    this._MonitorError(this, new MonitorErrorEventArgs(null, "Could not populate PowerDispVals2Type"));
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// This command returns the fundamental current magnitudes and rotations
        /// </summary>
        /// <returns>A FundDispValsType instance</returns>
        public FundDispValsType GetPhaseRotations()
        {
            FundDispValsType retval = new FundDispValsType();
            ushort Command = (ushort)MsgCmds.CMD_GET_PHASE_ROT;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval.ParseByteData(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Gets the Displayed HF Values (as read by the level circuit) from the Monitor
        /// </summary>
        /// <param name="Channel"> Valid Values: 0..9</param>
        /// <param name="Values">Ushort values which are the 8-bit mapped versions of the level converted value.</param>
        /// <returns>Number of Values returned, or specific negative return code. <= 0 = failure</returns>
        public int ReadHFValues(int Channel, out UInt16[] Values)
        {
            int retval = -2;
            List<UInt16> vals = new List<UInt16>();

            ushort Command = (ushort)MsgCmds.CMD_READ_HFVALS;
            byte[] cmd = BitConverter.GetBytes(Channel);

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The value at 4 is returned as is, and the 16-bit values start at offset 8. On
                // mismatch the method returns -2 and an empty array.
                retval = BitConverter.ToInt32(data, 4);
                for (int i = 8; i < data.Length; i += 2)
                {
                    vals.Add(BitConverter.ToUInt16(data, i));
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            Values = vals.ToArray();
            return retval;
        }

        /// <summary>
        /// This method sets a scheudled event that triggers when a value on one of the HF channels (1-9) changes from the upper to lower the trigger values
        /// </summary>
        /// <param name="Channel">Valid Values 0-9</param>
        /// <param name="LowValue">Low (i.e. Impulsive <= This value</param>
        /// <param name="HighValue">
        /// low (i.e. Impusive Value)
        /// High (i.e. Continuous) Value >= This value
        /// </param>
        /// <returns></returns>
        public bool SetHFTrigger(UInt16 Channel, UInt16 LowValue, UInt16 HighValue)
        {
            bool retval = false;
            List<byte> snds = new List<byte>();
            // Three 16-bit values, 6 bytes in all: channel, low, high.
            snds.AddRange(BitConverter.GetBytes(Channel));
            snds.AddRange(BitConverter.GetBytes(LowValue));
            snds.AddRange(BitConverter.GetBytes(HighValue));

            ushort Command = (ushort)MsgCmds.CMD_SET_HF_TRIG;
            byte[] cmd = snds.ToArray();

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int ok = BitConverter.ToInt32(data, 4);
                // Success is 1 here, whereas ResetHFTrigger treats 0 as success.
                retval = (ok == 1);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// This function resets a scheduled event that triggers then a value on one of the HF channels (1-9) changes state from upper to lower than the trigger valued
        /// </summary>
        /// <param name="Channel">Valid values 0-9</param>
        /// <returns></returns>
        public bool ResetHFTrigger(int Channel)
        {
            bool retval = false;
            ushort Command = (ushort)MsgCmds.CMD_HFRESET;
            // The channel goes as a 4-byte int, unlike the 2-byte channel in SetHFTrigger.
            byte[] cmd = BitConverter.GetBytes(Channel);
            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                int ok = BitConverter.ToInt32(data, 4);
                retval = (ok == 0);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the swell state from the S100/S200 Monitor.
        /// </summary>
        /// <returns></returns>
        public SwellStateType GetSwellState()
        {
            SwellStateType retval = new SwellStateType();
            ushort Command = (ushort)MsgCmds.CMD_GET_SWELL_STATE;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // The state is at 4 and the elapsed time at 8.
                retval.State = BitConverter.ToInt32(data, 4);
                retval.ElapsedTime = BitConverter.ToInt32(data, 8);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// Sets the swell state on the Monitor
        /// </summary>
        /// <param name="State">The state of the swell test. Valid values are -1 to 5</param>
        /// <param name="Duration">Time in seconds </param>
        /// <returns></returns>
        public SwellStateResultType SetSwellState(int State, int Duration)
        {
            SwellStateResultType retval = new SwellStateResultType();
            // UInt32.MaxValue marks a failed exchange; only a matching reply overwrites it.
            retval.Retstat = UInt32.MaxValue;
            ushort Command = (ushort)MsgCmds.CMD_SET_SWELL_STATE;

            List<byte> cmd = new List<byte>();
            cmd.AddRange(BitConverter.GetBytes(State));
            cmd.AddRange(BitConverter.GetBytes(Duration));
            
            byte[] data = this.SendForBytes(_sock, Command, cmd.ToArray());
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval.Retstat = BitConverter.ToUInt32(data, 4);
                retval.EventID = BitConverter.ToUInt32(data, 8);
                retval.Time = BitConverter.ToUInt32(data, 12);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Get the first ten slots of the debug data from the CX.
        /// </summary>
        /// <returns></returns>
        public float[] GetDebug()
        {
            List<float> retval = new List<float>();
            ushort Command = (ushort)MsgCmds.CMD_DEBUG_GET;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                // Reads exactly 10 floats from offset 4, which needs a 44-byte reply.
                for (int i = 0; i < 10; i++)
                {
                    retval.Add(BitConverter.ToSingle(data, 4 + (i * 4)));
                }
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval.ToArray();
        }

        /// <summary>
        /// Set the first ten slots of the debug data from the CX to the data in this positionit.
        /// </summary>
        /// <returns></returns>
        public bool SetDebug(float[] TenFloats)
        {
            bool retval = false;
            // Exactly 10 values are required; otherwise false is returned without a request.
            if (TenFloats.Length == 10)
            {
                ushort Command = (ushort)MsgCmds.CMD_DEBUG_SET;
                List<byte> cmd = new List<byte>();
                for (int i = 0; i < TenFloats.Length; i++)
                {
                    cmd.AddRange(BitConverter.GetBytes(TenFloats[i]));
                }
                byte[] data = this.SendForBytes(_sock, Command, cmd.ToArray());
                ushort Response = BitConverter.ToUInt16(data, 0);
                if (Response == Command + 1)
                {
                    retval = true;
                }
                else
                {
                    this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
                }
            }
            return retval;
        }

        /// <summary>
        /// Gets the complete intensity and calibration values from the monitor
        /// </summary>
        /// <returns></returns>
        public DisplayInfo DoCMD_GET_G6DISPLAY()
        {
            DisplayInfo retval = new DisplayInfo();
            ushort Command = (ushort)MsgCmds.CMD_GET_G6DISPLAY;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval.ParseBytes(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }

        /// <summary>
        /// Gets the RAID status information from the monitor
        /// </summary>
        /// <returns></returns>
        public RaidStatusResponse GetRaidStatus()
        {
            RaidStatusResponse retval = new RaidStatusResponse();
            ushort Command = (ushort)MsgCmds.CMD_GET_G6RAIDSTATUS;
            byte[] cmd = new byte[0];

            byte[] data = this.SendForBytes(_sock, Command, cmd);
            ushort Response = BitConverter.ToUInt16(data, 0);
            if (Response == Command + 1)
            {
                retval.ParseBytes(data, 4);
            }
            else
            {
                this._MonitorError(this, MonitorErrorEventArgs.CreateWrongCmd(MethodBase.GetCurrentMethod().Name + "()", (ushort)(Command + 1), Response));
            }
            return retval;
        }


        /// <summary>
        /// This method downloads the event log of the current log directory. 
        /// </summary>
        /// <returns></returns>
        /// <remarks>The file length is confirmed against the directory listing in this method.</remarks>
        public byte[] GetActiveEventLog()
        {
            byte[] retval = new byte[0];
            // Resolves the directory explicitly. GetFile then sizes the file with GetFileSize
            // before downloading.
            String LogDir = this.GetCurrentLogDir();
            
            retval = this.GetFile(LogDir,"Event.lgd",0,uint.MaxValue);
            

            return retval;
        }

        #endregion

#region Private Members


        /// <summary>
        /// Waits up to miliWait ms for the asynchronous connect. On timeout it closes the socket,
        /// which cannot be reused afterwards. Callers read Connected from the socket rather than
        /// this result.
        /// </summary>
        private static bool TimeoutConnect(Socket socket, IPAddress sIP,int iPort, int miliWait)
        {
            bool retval = false;
            IAsyncResult result = socket.BeginConnect(sIP, iPort, null, null);

            bool success = result.AsyncWaitHandle.WaitOne(miliWait, true);
            if (!success)
            {
                socket.Close();
            }
            retval = socket.Connected;
            return retval;
        }

        /// <summary>
        /// Returns true if the given site id is legal
        /// < 20 characters, postion illegal characters
        /// </summary>
        /// <param name="SiteID"></param>
        /// <returns></returns>
        public static bool CheckSiteID(ref string SiteID)
        {
            bool retval = false;
            // Length is tested before trimming, so the limit is at most 19 characters including
            // any surrounding spaces.
            if (!string.IsNullOrEmpty(SiteID) && SiteID.Length < 20)
            {
                // Trimmed in place through ref, even when a later character check fails.
                SiteID = SiteID.Trim();
                char[] winillegalchars = "\\/:*?\"<>|".ToCharArray();
                char[] fileillegalchars = Path.GetInvalidFileNameChars();
                char[] pathillegalchars = Path.GetInvalidPathChars();
                // Duplicates across the three lists are harmless, since Contains only tests
                // membership.
                List<char> illegalchars = new List<char>(winillegalchars);
                illegalchars.AddRange(fileillegalchars);
                illegalchars.AddRange(pathillegalchars);

                bool testOK = true;
                foreach (char ch in SiteID.ToCharArray())
                {
                    if (illegalchars.Contains(ch))
                    {
                        testOK = false;
                        break;
                    }
                }
                if (testOK)
                    retval = true;
                
            }
            return retval;
        }


        /// <summary>
        /// Handles the monitorerror events for the class
        /// </summary>
        public event EventHandler<MonitorErrorEventArgs> MonitorError
        {
            // Synchronized locks this instance, so add and remove are serialised against each
            // other but not against the direct invocations elsewhere.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _MonitorError = (EventHandler<MonitorErrorEventArgs>)Delegate.Combine(_MonitorError, value); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _MonitorError = (EventHandler<MonitorErrorEventArgs>)Delegate.Remove(_MonitorError, value); }
        }

        /// <summary>
        /// Handles the downloadstatuschanged event for the each event raised
        /// </summary>
        public event EventHandler<FileStatusEventArgs> DownloadStatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _DownloadStatusChanged = (EventHandler<FileStatusEventArgs>)Delegate.Combine(_DownloadStatusChanged, value); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _DownloadStatusChanged = (EventHandler<FileStatusEventArgs>)Delegate.Remove(_DownloadStatusChanged, value); }
        }


        /// <summary>
        /// Returns the string representation of this object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string retstr = "";
            retstr += "{" + _ipaddress.ToString() + "}";
            // SystemID appears only after a valid GetSysConfig has filled the cache.
            if(!string.IsNullOrEmpty(this._CachedSysConfig.SystemID))
                retstr += " " + this._CachedSysConfig.SystemID;

            return retstr;
        }


#endregion

        /// <summary>
        /// Used to specify how (or if) the Sample State should be queried after it is set
        /// </summary>
        public enum QuerySampleStateType
        { 
            /// <summary>
            /// No skips the read-back, which makes SetSampleState return false even on success.
            /// </summary>
            No = 0,
            YesWithSameSocket,
            YesWithNewSocket
        }
       
    }
}
