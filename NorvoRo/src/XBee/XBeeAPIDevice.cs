/*
 * Drives a serial-attached XBee radio in API mode: it builds outgoing API frames, wraps them with
 * delimiter, length and checksum, and turns incoming frames into typed events. The caller opens
 * the port and then calls Init, which starts a background thread; that thread asks the radio for
 * its identity and then loops, toggling a pin, sending one queued frame per pass and reading a
 * frame when enough bytes are waiting. Sends made from other threads go into a synchronized queue,
 * and only the background thread writes to the port. Each outgoing frame id is recorded in
 * FrameHashMap, so a later TX status event can carry the frame it acknowledges. Received frames
 * are routed by API id to events raised through the GUI control, and the class's own AT response
 * handler caches the radio's address, version, hardware and serial number.
 */
#region using
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.IO.Ports;
using System.Net;

using NorvoRo.Helpers;
using NorvoRo.XBee.API;
#endregion using

namespace NorvoRo.XBee
    {
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class XBeeAPIDevice
        {
        #region public members
        /// <summary>
        /// Control that Helpers.InvokeEvent and the Rx16 path use to deliver events; Rx16 frames
        /// are only delivered when this is set.
        /// </summary>
        public System.Windows.Forms.Control GUIParent
            {
                get
                {
                    return _invokerControl;
                }

                set
                {
                    _invokerControl = value;
                }
            }

        /// <summary>
        /// True from Init until Stop clears ThreadCanKeepGoing; a thread that exists but has been
        /// told to stop counts as not running.
        /// </summary>
        public bool isRunning
            {
            get { return backThread != null && ThreadCanKeepGoing; }
            }

        // Data
        public bool AutoToggleLED
            {
                get
                {
                    return _autotoggleled;
                }

                set
                {
                    _autotoggleled = value;
                }
            }

        public bool AllowConsole
            {
                get
                {
                    return _allowconsole;
                }

                set
                {
                    _allowconsole = value;
                }
            }

        /// <summary>
        /// Reports 0 instead of throwing when there is no port or it is closed.
        /// </summary>
        public Int32 RxBytes 
            {
            get
                {
                return sp != null && sp.IsOpen ? sp.BytesToRead : 0;
                }
            }

        /// <summary>
        /// Stays 0 until an OK reply to the MY query arrives and the AT response handler stores it.
        /// </summary>
        public ushort LocalSerialNumber
            {
            get
                {
                return localSN;
                }
            }
        #endregion public members

        // "Blank" Slots
        public XBeeModemStatusDelegate Slot_ModemStatus = null;
        public XBeeATResponseDelegate Slot_ATResponse = null; 
        public XBeeRemoteATResponseDelegate Slot_RemoteATResponse = null;
        public XBeeRx64Delegate Slot_Rx64 = null;
        /// <summary>
        /// Fallback target for Rx16 frames: SwitchMessage uses it only when Rx16Handler has no
        /// subscribers.
        /// </summary>
        public XBeeRx16Delegate Slot_Rx16 = null;
        public XBeeTxStatusDelegate Slot_TxStatus = null;
        public XBeeFaultDelegate Slot_Fault = null;

        private System.Windows.Forms.Control _invokerControl = null;
        private SerialPort sp = null;
        private Thread backThread = null;
        /// <summary>
        /// Created in Init as a synchronized wrapper; the code still locks SyncRoot so that the
        /// count check and the dequeue happen as one step.
        /// </summary>
        private Queue sendQueue = null;

        /// <summary>
        /// Set only by Stop in this class, so the background loop's timed wait ends at once when a
        /// stop is requested; auto-reset releases one wait for each Set.
        /// </summary>
        AutoResetEvent wakeEvent = new AutoResetEvent(false);

        /// <summary>
        /// Shared stop flag, read by the background thread on every pass and inside the read loops,
        /// and cleared by Stop from the caller's thread.
        /// </summary>
        private bool ThreadCanKeepGoing = true;
        private bool _autotoggleled = true;
        private bool _allowconsole = false;

        /// <summary>
        /// Milliseconds: the loop's wait, the pause after each write, and the gap between identity
        /// queries; ReadMessage also uses it as the number of empty polls it tolerates.
        /// </summary>
        private const int XBEETHREADSLEEPTIME = 10;

        /// <summary>
        /// Identity of the attached radio, zeroed by GrabHostXBeeInfo and filled in by the AT
        /// response handler as replies arrive.
        /// </summary>
        ulong localSerial64 = 0;
        uint localSH = 0;
        uint localSL = 0;
        ushort localSN = 0;
        ushort localVersion = 0;
        ushort localHardware = 0;

        /// <summary>
        /// Maps a frame id to the bytes last sent with it; GetFrameNum reserves an empty entry, the
        /// packet builders overwrite it, and a TX status reply looks it up. Every access locks the
        /// dictionary itself.
        /// </summary>
        public Dictionary<byte, byte[]> FrameHashMap = new Dictionary<byte, Byte[]>();
        /// <summary>
        /// Last frame id handed out; GetFrameNum skips 0, so ids cycle 1 to 255 and an id reused
        /// after 255 frames replaces the older entry.
        /// </summary>
        private byte curframe = 0;

        private event EventHandler<XBeeModemStatusEventArgs> modemStatusHandler;
        /// <summary>
        /// The Synchronized attribute makes each add and remove run under a lock on this instance,
        /// so subscriptions made at the same time from several threads do not lose a delegate; the
        /// other events below follow the same pattern.
        /// </summary>
        public event EventHandler<XBeeModemStatusEventArgs> ModemStatus
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { modemStatusHandler = (EventHandler<XBeeModemStatusEventArgs>)EventHandler<XBeeModemStatusEventArgs>.Combine(modemStatusHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { modemStatusHandler = (EventHandler<XBeeModemStatusEventArgs>)EventHandler<XBeeModemStatusEventArgs>.Remove(modemStatusHandler, value); }
            }

        private event EventHandler<XBeeATResponseEventArgs> atResponseHandler;
        public event EventHandler<XBeeATResponseEventArgs> ATResponse
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { atResponseHandler = (EventHandler<XBeeATResponseEventArgs>)EventHandler<XBeeATResponseEventArgs>.Combine(atResponseHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { atResponseHandler = (EventHandler<XBeeATResponseEventArgs>)EventHandler<XBeeATResponseEventArgs>.Remove(atResponseHandler, value); }
            }

        private event EventHandler<XBeeRemoteATResponseEventArgs> remoteATResponseHandler;
        public event EventHandler<XBeeRemoteATResponseEventArgs> ATRemoteResponse
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { remoteATResponseHandler = (EventHandler<XBeeRemoteATResponseEventArgs>)EventHandler<XBeeRemoteATResponseEventArgs>.Combine(remoteATResponseHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { remoteATResponseHandler = (EventHandler<XBeeRemoteATResponseEventArgs>)EventHandler<XBeeRemoteATResponseEventArgs>.Remove(remoteATResponseHandler, value); }
            }

        private event EventHandler<XBeeRx64EventArgs> rx64Handler;
        public event EventHandler<XBeeRx64EventArgs> Rx64Handler
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { rx64Handler = (EventHandler<XBeeRx64EventArgs>)EventHandler<XBeeRx64EventArgs>.Combine(rx64Handler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { rx64Handler = (EventHandler<XBeeRx64EventArgs>)EventHandler<XBeeRx64EventArgs>.Remove(rx64Handler, value); }
            }

        private event EventHandler<XBeeRx16EventArgs> rx16Handler;
        public event EventHandler<XBeeRx16EventArgs> Rx16Handler
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { rx16Handler = (EventHandler<XBeeRx16EventArgs>)EventHandler<XBeeRx16EventArgs>.Combine(rx16Handler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { rx16Handler = (EventHandler<XBeeRx16EventArgs>)EventHandler<XBeeRx16EventArgs>.Remove(rx16Handler, value); }
            }

        private event EventHandler<XBeeTxStatusEventArgs> txStatusHandler;
        public event EventHandler<XBeeTxStatusEventArgs> TxStatus
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { txStatusHandler = (EventHandler<XBeeTxStatusEventArgs>)EventHandler<XBeeTxStatusEventArgs>.Combine(txStatusHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { txStatusHandler = (EventHandler<XBeeTxStatusEventArgs>)EventHandler<XBeeTxStatusEventArgs>.Remove(txStatusHandler, value); }
            }

        private event EventHandler<FaultEventArgs> faultHandler;
        public event EventHandler<FaultEventArgs> ReportFault
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { faultHandler = (EventHandler<FaultEventArgs>)EventHandler<FaultEventArgs>.Combine(faultHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { faultHandler = (EventHandler<FaultEventArgs>)EventHandler<FaultEventArgs>.Remove(faultHandler, value); }
            }

        private event EventHandler<XBeeDigiMeshTxStatusEventArgs> digiMeshTxStatusHandler;
        public event EventHandler<XBeeDigiMeshTxStatusEventArgs> DigiMeshTxStatus
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { digiMeshTxStatusHandler = (EventHandler<XBeeDigiMeshTxStatusEventArgs>)EventHandler<XBeeDigiMeshTxStatusEventArgs>.Combine(digiMeshTxStatusHandler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { digiMeshTxStatusHandler = (EventHandler<XBeeDigiMeshTxStatusEventArgs>)EventHandler<XBeeDigiMeshTxStatusEventArgs>.Remove(digiMeshTxStatusHandler, value); }
            }

        private event EventHandler<XBeeDigiMeshRx64EventArgs> digiMeshRx64Handler;
        public event EventHandler<XBeeDigiMeshRx64EventArgs> DigiMeshRx64
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { digiMeshRx64Handler = (EventHandler<XBeeDigiMeshRx64EventArgs>)EventHandler<XBeeDigiMeshRx64EventArgs>.Combine(digiMeshRx64Handler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { digiMeshRx64Handler = (EventHandler<XBeeDigiMeshRx64EventArgs>)EventHandler<XBeeDigiMeshRx64EventArgs>.Remove(digiMeshRx64Handler, value); }
            }

        private event EventHandler<XBeeDigiMeshExRx64EventArgs> digiMeshExRx64Handler;
        public event EventHandler<XBeeDigiMeshExRx64EventArgs> DigiMeshExRx64
            {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { digiMeshExRx64Handler = (EventHandler<XBeeDigiMeshExRx64EventArgs>)EventHandler<XBeeDigiMeshExRx64EventArgs>.Combine(digiMeshExRx64Handler, value); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { digiMeshExRx64Handler = (EventHandler<XBeeDigiMeshExRx64EventArgs>)EventHandler<XBeeDigiMeshExRx64EventArgs>.Remove(digiMeshExRx64Handler, value); }
            }

        /// <summary>
        /// Drops the GUI control and every subscriber list when the object is collected.
        /// </summary>
        ~XBeeAPIDevice()
            {
            GUIParent = null;
            modemStatusHandler = null;
            atResponseHandler = null;
            remoteATResponseHandler = null;
            rx64Handler = null;
            rx16Handler = null;
            txStatusHandler = null;
            faultHandler = null;
            digiMeshTxStatusHandler = null;
            digiMeshRx64Handler = null;
            digiMeshExRx64Handler = null;
            }

        /// <summary>
        /// The port is stored as given and not opened here. The instance subscribes to its own
        /// ATResponse event, so identity replies are always captured alongside any outside
        /// subscribers.
        /// </summary>
        public XBeeAPIDevice(SerialPort sp)
            {
            this.sp = sp;
            this.ATResponse += new EventHandler<XBeeATResponseEventArgs>(XBeeAPIDevice_ATRespHandler);
            }

        /// <summary>
        /// Runs for every AT command response and stores the OK replies to the identity queries
        /// sent by GrabHostXBeeInfo into the cached fields.
        /// </summary>
        void XBeeAPIDevice_ATRespHandler(object sender, XBeeATResponseEventArgs e)
            {
            var at = e.ATCommand;
            var status = e.Status;
            var rawdata = e.MessageData;
            // The length field is read from bytes 1 and 2 of the raw frame, high byte first; for
            // example 0x00 0x07 gives 7.
            var frameLength = (ushort)( (e.MessageData[0x1]<<8) + (e.MessageData[0x2]) );
            // A 16-bit value is read from the first two response bytes only when the frame is long
            // enough to hold it; shorter replies yield 0.
            var data = frameLength >= 7 ? (ushort)((e.Response[0] <<8) + (e.Response[1]) ) : (ushort)0;

            if (at.Equals("MY") && status == ATResponseStatus.OK && frameLength > 0)
                {
                localSN = data;
                }
            else if (at.Equals("HV") && status == ATResponseStatus.OK)
                {
                localHardware = data;
                }
            else if (at.Equals("VR") && status == ATResponseStatus.OK)
                {
                localVersion = data;
                }
            else if (at.Equals("SH") && status == ATResponseStatus.OK)
                {
                // BitConverter reads the four bytes at offset 8 in host order, and
                // HostToNetworkOrder reverses them on a little-endian host, so the big-endian
                // bytes in the frame come out as their numeric value.
                localSH = (uint)System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(rawdata, 8));
                // Only the low half is kept before the high half is added, so SH and SL can arrive
                // in either order. With SH = 0x00000001 and SL = 0x00000002 the result is
                // 0x0000000100000002.
                localSerial64 = localSerial64 & 0xFFFFFFFF;
                localSerial64 += ((ulong)localSH << 32);
                }
            else if (at.Equals("SL") && status == ATResponseStatus.OK)
                {
                localSL = (uint)System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(rawdata, 8));
                // This is the mirror of the SH branch: the high half is kept and the new low word
                // replaces the old one.
                localSerial64 = localSerial64 & 0xFFFFFFFF00000000;
                localSerial64 += localSL;
                }
            else if (at.Equals("ND") && status == ATResponseStatus.OK)
                {
                XBeeBasicInfo ndinfo = new XBeeBasicInfo();
                ndinfo = XBeeBasicInfo.Parse(e.Response);
                }
            else if (at.Equals("D1") && status == ATResponseStatus.OK)
                { }
            else
                {
                // Any reply not matched above ends up here, including failed replies to the listed
                // commands, since every branch also requires OK status.
                ReportMessage("Unknown AT response: " + at);
                }
            }

        #region Public Methods
        /// <summary>
        /// Opens the port only when it exists and is closed; an exception from Open is reported
        /// through ReportFault instead of being thrown.
        /// </summary>
        public void OpenSerialPort()
            {
            if (sp != null && !sp.IsOpen)
                {
                try
                    {
                    sp.Open();
                    }
                catch (Exception ex)
                    {TriggerReportFault("OpenSerialPort", ex);}
                }
            }

        public void CloseSerialPort()
            {
            if(sp != null)
                {
                sp.Close();
                }
            }

        /// <summary>
        /// Does nothing unless the port is already open and no thread exists, so OpenSerialPort
        /// must come first and repeated calls are ignored. The event is reset first, so a Set left
        /// over from an earlier Stop cannot cut short the first wait.
        /// </summary>
        public void Init()
            {
            if (backThread == null)
                {
                if (sp != null && sp.IsOpen)
                    {
                    wakeEvent.Reset();
                    ThreadCanKeepGoing = true;
                    sendQueue = Queue.Synchronized(new Queue());
                    backThread = new Thread(new ThreadStart(BackThread));
                    backThread.IsBackground = true;

                    bool useThread = true;

                    ReportMessage("Start Message");
                    if (useThread)
                        backThread.Start();
                    else
                        BackThread();
                    }
                }
            }

        /// <summary>
        /// Asks the background thread to finish, waits 3 s, then keeps waking and joining it in 1 s
        /// steps and logs its state to the console; after 25 s from the start it aborts the thread.
        /// When the thread ends, the port is closed and the thread reference is cleared, which lets
        /// Init start again.
        /// </summary>
        public void Stop()
            {
            if (backThread != null)
                {
                DateTime dt = System.DateTime.Now;
                ReportMessage("Stop Message");
                ThreadCanKeepGoing = false;

                // Two Sets: an auto-reset event releases only one wait per Set, and the thread may
                // be about to enter a new wait.
                wakeEvent.Set();
                wakeEvent.Set();

                bool threadEnded = false;
                threadEnded = backThread.Join(3000);
                while (threadEnded == false)
                    {
                    wakeEvent.Set();
                    wakeEvent.Set();
                    threadEnded = backThread.Join(1000);
                    ThreadReport();

                    if ((System.DateTime.Now - dt).TotalSeconds > 25.0)
                        {
                        backThread.Abort("I told you to quit nicely, jerk!");
                        Thread.Sleep(XBEETHREADSLEEPTIME);
                        }
                    }

                CloseSerialPort();
                backThread = null;
                }
            }
        #endregion Public Methods

        private void ThreadReport()
            {
            Console.WriteLine(
                System.DateTime.Now + 
                " [" + backThread.ThreadState + 
                "] - " + backThread.IsAlive);
            }

        /// <summary>
        /// Returns false without sending when the background thread is not running; otherwise it
        /// sends an ND query and returns true. Replies come back through the AT response path.
        /// </summary>
        public bool TriggerNodeDiscover()
            {
            bool accepted = false;

            if(isRunning)
                {
                SendAT('N', 'D');
                accepted = true;
                }

            return accepted;
            }

        /// <summary>
        /// Body of the background thread and the only place that writes to the port while a thread
        /// exists. Each pass toggles the LED pin, sends at most one queued frame, reads one frame
        /// when enough bytes wait, and then waits about 10 ms or until Stop wakes it.
        /// </summary>
        private void BackThread()
            {
            if (sp != null && sp.IsOpen)
                {
                // The loop waits up to 1 s in 100 ms steps before querying the radio and stops
                // early if Stop is called.
                for (int itempick = 0; itempick < 10 && ThreadCanKeepGoing; itempick++)
                    {
                    Thread.Sleep(100);
                    }

                if(ThreadCanKeepGoing)
                    GrabHostXBeeInfo();

                int blinkLCount = 0;
                bool blinker = false;
                while (ThreadCanKeepGoing)
                    {
                    if (_autotoggleled)
                        {
                        // The counter climbs to 50 and the pin flips on the next pass, so the pin
                        // changes state every 51 passes, which is at least about half a second
                        // given the 10 ms wait.
                        if (blinkLCount >= 50)
                            {
                            blinker = !blinker;
                            blinkLCount = 0;
                            SetXBeePinState(49, blinker);
                            }
                        else
                            blinkLCount++;
                        }

                    byte[] toSend = new byte[0];

                    // Dequeued under SyncRoot so that the count check and the dequeue cannot
                    // interleave with an enqueue from another thread; an empty array means nothing
                    // to send.
                    lock (sendQueue.SyncRoot)
                        {
                        if (sendQueue.Count > 0)
                            {
                            toSend = (byte[])sendQueue.Dequeue();
                            }
                        }

                    // Because this runs on the background thread, SendBytesOrEnqueue writes the
                    // bytes directly instead of queueing them again.
                    if (toSend.Length > 0)
                        SendBytesOrEnqueue(toSend);

                    if (!ThreadCanKeepGoing)
                        break;

                    int btr = sp.BytesToRead;
                    // A frame with a single payload byte is 5 bytes (delimiter, two length bytes,
                    // payload, checksum), so reading starts only once more than 4 bytes are
                    // waiting.
                    if (btr > 4)
                        {
                        bool didRx = this.ProcMessage();
                        }

                    if (!ThreadCanKeepGoing)
                        break;

                    bool handleTime = wakeEvent.WaitOne(XBEETHREADSLEEPTIME);
                    }
                }
            // The flag is still set here only when the port was missing or closed at thread start,
            // because the loop exits only after the flag is cleared.
            if (ThreadCanKeepGoing)
                {
                Stop();
                }
            }

        /// <summary>
        /// Verifies a whole frame using its own length field: it needs at least 4 bytes and one
        /// byte past the payload, sums bytes 3 up to length+2, and compares 0xFF minus that sum
        /// with the byte that follows. For payload 0x08 0x01 the sum is 0x09, so the checksum must
        /// be 0xF6.
        /// </summary>
        private bool CheckSumPasses(byte[] XBeeMess)
            {
            bool retval = false;
            if (XBeeMess.Length >= 4)
                {
                ushort hiByte = (ushort)(XBeeMess[1] & 0xFF);
                ushort loByte = (ushort)(XBeeMess[2] & 0xFF);
                int length = (hiByte << 8) + loByte;
                // A truncated frame fails here because the checksum byte at index length+3 would
                // be out of range.
                if (XBeeMess.Length > length + 3)
                    {
                    int last = length + 3;
                    byte chksum = 0;
                    for (int i = 3; i < last; i++)
                        {
                        chksum += XBeeMess[i];
                        }
                    byte cb = (byte) (0xFF - chksum);

                    byte checksumFromMessage = XBeeMess[last];
                    retval = cb == checksumFromMessage;
                    }
                }
            return retval;
            }
        /// <summary>
        /// A second check that sums everything from byte 3 to the end of the array, checksum
        /// included; a valid frame totals 0xFF. With the example above, 0x08 + 0x01 + 0xF6 = 0xFF.
        /// </summary>
        private bool CheckSumPassedAPI(byte[] XBeeMess)
            {
            byte chksum = 0;
            for (int i = 3; i < XBeeMess.Length; i++)
                {
                chksum += XBeeMess[i];
                }
            return chksum == 0xFF;
            }

        /// <summary>
        /// Reads one frame and, if both checksum checks pass, dispatches it; it returns true only
        /// when a frame was dispatched. Read and checksum failures are reported as faults.
        /// </summary>
        private bool ProcMessage()
            {
            bool retval = false;
            // Work buffer for ReadMessage, which replaces it with an array exactly as long as the
            // bytes collected.
            byte[] msg = new byte[512];
            int rmc = ReadMessage(ref msg);
            // Only a zero return goes on to the checksum checks; any other code is reported with
            // its ReturnCodes name and number.
            if (rmc == 0)
                {
                bool didPassChkSum = CheckSumPasses(msg);
                bool APIChkSumPassed = CheckSumPassedAPI(msg);
                if (!didPassChkSum || !APIChkSumPassed)
                    {
                    string emsg = "Chksum failure [API: 0x{0}]";
                    // The API id byte at index 3 is included in hex to show which frame type
                    // failed.
                    string emsgbuf = string.Format(emsg, ((int)msg[3]).ToString("X2"));

                    TriggerReportFault(emsgbuf);

                    Console.WriteLine(
                            System.DateTime.Now + " ::: "+ emsgbuf
                        );
                    }
                else
                    {
                    SwitchMessage(msg);
                    retval = true;
                    }
                }
            else
                { TriggerReportFault(
                        System.DateTime.Now +" \t ReadMessage returned: "+
                            (ReturnCodes)rmc + "[" + rmc + "]"
                        );
                }
            return retval;
            }

        /// <summary>
        /// Collects one frame byte by byte: bytes are skipped until the delimiter starts a frame,
        /// the length is taken from bytes 1 and 2, and reading stops at size+4 bytes. It returns
        /// RET_SUCCESS only if exactly that many bytes were gathered and RET_INCOMPLETE otherwise,
        /// such as after a timeout or a stop.
        /// </summary>
        private int ReadMessage(ref byte[] XBeeMess)
            {
            int error = (int)ReturnCodes.RET_INCOMPLETE;
            List<byte> msg = new List<byte>();

            int maxBytes = 128;
                
            byte tempbyte = 0;
            ushort size = 0;
            int count = 0;
            int count_noBytes_Loop = 0;

            byte[] rx1 = new byte[2];

            // The read gives up after this many polls that find no bytes; each such poll sleeps 2
            // ms plus the 10 ms at the end of the pass.
            int tooLong = XBEETHREADSLEEPTIME;

            // Size is 0 until three bytes arrive, so the target starts at 4 and grows once the
            // length is known.
            while (ThreadCanKeepGoing && count_noBytes_Loop < tooLong && (count < size + 4))
                {
                int avail = sp.BytesToRead;
                if (avail > 0)
                    {
                    while (avail > 0)
                        {
                        if (ThreadCanKeepGoing == false)
                            break;

                        int rxed = sp.Read(rx1, 0, 1);

                        if (rxed > 0)
                            {
                            tempbyte = rx1[0];
                            // Bytes that arrive before a delimiter are dropped, which lets the
                            // reader resynchronize after noise or a partial frame.
                            if ((count == 0 && tempbyte == XBeeAPI.API_MESS_DELIM) || count > 0)
                                {
                                msg.Add(tempbyte);
                                XBeeMess[count] = tempbyte;
                                count++;
                                // This guards the fixed-size buffer: when a frame would overrun
                                // it, the count restarts and a fault is raised.
                                if (count > XBeeMess.Length - 1)
                                    {
                                    TriggerReportFault("Tried to read a message greater than XBeeMess length; Length=" + XBeeMess.Length);
                                    count = 0;
                                    }
                                }

                            // Length is big-endian; for example 0x00 0x05 gives size 5, so the
                            // frame is complete at 9 bytes.
                            if (count > 2)
                                size = (ushort)(((msg[1] & 0xFF) << 8) + (msg[2]));

                            // Frames longer than 128 payload bytes are treated as corrupt:
                            // everything collected is discarded and the outer loop looks for a new
                            // delimiter.
                            if (size > maxBytes)
                                {
                                ushort hb = msg[1];
                                string emsgbuf = string.Format("XBee - Reading msgsize({0}) highbyte[{1}] larger then maxsize[{2}]", size, hb, maxBytes);

                                TriggerReportFault(emsgbuf);

                                count = 0;
                                size = 0;
                                msg.Clear();
                                break;
                                }

                            if (count >= (size + 4))
                                {
                                break;
                                }
                            }
                        else
                            {
                            string emsgbuf = string.Format("XBee - Reading message[{0}].", rxed);
                            TriggerReportFault(emsgbuf);
                            break;
                            }

                        avail = sp.BytesToRead;
                        }
                    }
                else
                    {
                    // Only polls that find nothing count toward the timeout, so a steady stream of
                    // bytes keeps the read going.
                    count_noBytes_Loop++;
                    System.Threading.Thread.Sleep(2);
                    }

                if (count >= (size + 4))
                    {
                    break;
                    }

                Thread.Sleep(XBEETHREADSLEEPTIME);
                }

            // Equality rather than at-least: a read cut short by a stop or timeout stays
            // incomplete.
            if (count == (size + 4))
                error = (int)ReturnCodes.RET_SUCCESS;

            // On success the caller gets an array exactly as long as the frame, which
            // CheckSumPassedAPI relies on because it sums to the end of the array.
            XBeeMess = msg.ToArray();
            return error;
            }

        /// <summary>
        /// Routes a verified frame by its API id at index 3 to the matching event; frames that
        /// arrive after a stop request are dropped.
        /// </summary>
        private void SwitchMessage(byte[] payload)
            {
            if (ThreadCanKeepGoing)
                {
                Byte messagetype = payload[3];
                switch (messagetype)
                    {
                    case XBeeAPI.APIID_MODEM_STAT:
                        Helpers.InvokeEvent<XBeeModemStatusEventArgs>(_invokerControl, modemStatusHandler, this, new XBeeModemStatusEventArgs(payload));
                        break;

                    case XBeeAPI.APIID_ATCOMM_RESP:
                        Helpers.InvokeEvent<XBeeATResponseEventArgs>(_invokerControl, atResponseHandler, this, new XBeeATResponseEventArgs(payload));
                        break;

                    case XBeeAPI.APIID_REM_ATCOMM_RESP:
                        Helpers.InvokeEvent<XBeeRemoteATResponseEventArgs>(_invokerControl, remoteATResponseHandler, this, new XBeeRemoteATResponseEventArgs(payload));
                        break;

                    case XBeeAPI.APIID_RX64:
                        Helpers.InvokeEvent<XBeeRx64EventArgs>(_invokerControl, rx64Handler, this, new XBeeRx64EventArgs(payload));
                        break;

                    case XBeeAPI.APIID_RX16:
                        #region queue Slot_Rx16
                        {
                        // Rx16 differs from the other cases: it prefers event subscribers,
                        // otherwise falls back to Slot_Rx16, and calls Control.Invoke directly,
                        // which runs the handler on the control's thread and blocks until it
                        // returns. Without GUIParent the frame is not delivered.
                        Delegate handler = (Delegate)rx16Handler ?? Slot_Rx16;
                        if (_invokerControl != null && handler != null)
                            _invokerControl.Invoke(handler, new object[] { this, new XBeeRx16EventArgs(payload) });
                        }
                        #endregion queue Slot_Rx16
                        break;

                    case XBeeAPI.APIID_TX_STAT:
                    {
                        XBeeTxStatusEventArgs txstatus = new XBeeTxStatusEventArgs(payload);
                        // Attaches the bytes sent under this frame id so that handlers can see
                        // which message the status refers to; unknown ids leave OutboundMessage
                        // unset.
                        lock (FrameHashMap)
                        if (FrameHashMap.ContainsKey(txstatus.Frame))
                            txstatus.OutboundMessage = FrameHashMap[txstatus.Frame];
                        Helpers.InvokeEvent<XBeeTxStatusEventArgs>(_invokerControl, txStatusHandler, this, txstatus);
                    }
                        break;

                    case XBeeAPI.APIID_TX_STAT_DIGI:
                        Helpers.InvokeEvent<XBeeDigiMeshTxStatusEventArgs>(_invokerControl, digiMeshTxStatusHandler, this, new XBeeDigiMeshTxStatusEventArgs(payload));
                        break;

                    case XBeeAPI.APIID_RX_DIGI:
                        Helpers.InvokeEvent<XBeeDigiMeshRx64EventArgs>(_invokerControl, digiMeshRx64Handler, this, new XBeeDigiMeshRx64EventArgs(payload));
                        break;

                    case XBeeAPI.APIID_EX_RX_DIGI:
                        Helpers.InvokeEvent<XBeeDigiMeshExRx64EventArgs>(_invokerControl, digiMeshExRx64Handler, this, new XBeeDigiMeshExRx64EventArgs(payload));
                        break;

                    default:
                        TriggerReportFault(
                            "NA Unexpected API-Type: " + messagetype);
                        break;
                    }
                }
            }

        /// <summary>
        /// Writes to the console only when AllowConsole is set.
        /// </summary>
        private void ReportMessage(string msg)
            {
            if (AllowConsole)
                Console.WriteLine(msg);
            }

        private void TriggerReportFault(string emsgbuf)
            {
            TriggerReportFault(emsgbuf, null);
            }

        /// <summary>
        /// Raises ReportFault with a timestamped message and also echoes it, with any exception
        /// text, to the console when AllowConsole is set.
        /// </summary>
        private void TriggerReportFault(string emsgbuf, Exception ee)
            {
            Helpers.InvokeEvent<FaultEventArgs>(_invokerControl, faultHandler, this, new FaultEventArgs(
                DateTime.Now + ": " + emsgbuf, 
                ee));

            ReportMessage(
                DateTime.Now + ": " + emsgbuf + 
                (ee != null ? ee.ToString() : ""));
            }

        /// <summary>
        /// Clears the cached identity and then sends the HV, VR, MY, SH, SL and ND queries 10 ms
        /// apart. It is called from the background thread, so each query is written directly; the
        /// fields fill in later as the replies pass through ProcMessage.
        /// </summary>
        private void GrabHostXBeeInfo()
            {
            localHardware = 0;
            localSerial64 = 0;
            localSH = 0;
            localSL = 0;
            localSN = 0;
            localVersion = 0;

            SendAT('H', 'V');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            SendAT('V', 'R');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            SendAT('M', 'Y');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            SendAT('S', 'H');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            SendAT('S', 'L');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            SendAT('N', 'D');
            System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
            }

        /// <summary>
        /// Starts from a fixed local AT frame with frame id 1, places the pin number at index 3,
        /// and sets the last byte to 0x05 for high or leaves it at 0x04 for low. This frame
        /// bypasses GetFrameNum and FrameHashMap.
        /// </summary>
        private void SetXBeePinState(byte WhichPin, bool PinHigh)
            {
            byte[] data = new byte[] { XBeeAPI.APIID_ATCOMM, 0x01, 0x44, 0x00, 0x00, 0x00, 0x00, 0x04 };

            data[3] = WhichPin;

            if (PinHigh)
                data[7] = 0x05;

            PacketizeAndSendMessage(data);
            }

        /// <summary>
        /// Adds the delimiter, length and checksum to a bare API message, then writes it or queues
        /// it depending on the calling thread.
        /// </summary>
        private void PacketizeAndSendMessage(byte[] msg)
            {
            byte[] payload = CreateAPIPacket(msg);
            SendBytesOrEnqueue(payload);
            }

        /// <summary>
        /// Before Init and after Stop the data is discarded.
        /// </summary>
        private void SendBytesOrEnqueue(byte[] data)
            {
            if (backThread != null) // if THIS thread is not alive; then "toggle-led" thread is not alive
                {
                // Only the background thread touches the port; it pauses 10 ms after each write.
                if (Thread.CurrentThread == backThread)
                    {
                    if (sp != null && sp.IsOpen)
                        {
                        sp.Write(data, 0, data.Length);
                        }
                    // For console echo, bytes from offset 8 up to just before the checksum are
                    // decoded as ASCII and printed up to the first NUL; frames of 8 bytes or fewer
                    // are not echoed.
                    if (AllowConsole)
                    if(data.Length > 8)
                        Console.WriteLine(
                            DateTime.Now + ": " +
                            Encoding.ASCII.GetString(data, 8, data.Length-9).Split(new char[] { (char)0 })[0]
                            );

                    System.Threading.Thread.Sleep(XBEETHREADSLEEPTIME);
                    }
                else
                    {
                    // Other threads hand the frame to the background thread, which sends one
                    // queued frame per pass.
                    lock (sendQueue.SyncRoot)
                        {
                        sendQueue.Enqueue(data);
                        }
                    }
                }
            }

        private void SendAT(char a, char b)
            {
            SendAT(a, b, new byte[0]);
            }
        /// <summary>
        /// Either command letter may be null, so a caller can put the whole command in the payload.
        /// The frame id is taken first and stored in FrameHashMap with the unframed AT message
        /// before sending.
        /// </summary>
        public void SendAT(char? a, char? b, byte[] payload)
            {
            List<byte> listbytes = new List<byte>();
            if (a != null) listbytes.Add((byte)a);
            if (b != null) listbytes.Add((byte)b);
            listbytes.AddRange(payload);

            byte framenum = GetFrameNum(); ;
            byte[] txsend = CreateLocalATDataPacket(
                            framenum,
                            listbytes.ToArray()
                            );

            lock (FrameHashMap) FrameHashMap[framenum] = txsend;
            PacketizeAndSendMessage(txsend);
            }
        public void SendRemoteAT(ushort address, char a, char b)
            {
            SendRemoteAT(address, a, b, new byte[0]);
            }
        /// <summary>
        /// Like SendAT, but the message is built for a radio at a 16-bit address.
        /// </summary>
        public void SendRemoteAT(ushort address, char? a, char? b, byte[] payload)
            {
            List<byte> listbytes = new List<byte>();
            if (a != null) listbytes.Add((byte)a);
            if (b != null) listbytes.Add((byte)b);
            listbytes.AddRange(payload);

            byte framenum = GetFrameNum(); ;

            byte[] txsend = CreateRemoteATDataPacket(
                                address, 
                                framenum, 
                                listbytes.ToArray()
                                );

            lock (FrameHashMap) FrameHashMap[framenum] = txsend;
            PacketizeAndSendMessage(txsend);
            }

        /// <summary>
        /// Sends with no options. It always returns true, since whether the frame was written or
        /// queued is not reported.
        /// </summary>
        public bool Send16(ushort Address, byte[] data)
            {
            bool retval = true;

            TxOptions txoptions = TxOptions.None;

            byte[] txsend = CreateTx16DataPacket(Address,
                            txoptions,
                            data);
            PacketizeAndSendMessage(txsend);
            return retval;
            }

        /// <summary>
        /// Builds a Tx16 packet for the final address, changes its first byte to 0x51, and sends
        /// that whole packet as the payload of a second Tx16 packet addressed to the repeater. Each
        /// packet takes its own frame id, and only the outer one is framed and sent.
        /// </summary>
        public bool Send16Wrapped(ushort RepeaterAddress, 
            ushort Address, byte[] data)
            {
            bool retval = true;

            TxOptions txoptions = TxOptions.None;

            byte[] txsendIN = CreateTx16DataPacket(Address,
                            txoptions,
                            data);

            txsendIN[0] = 0x51;

            byte[] txsendOut = CreateTx16DataPacket(RepeaterAddress,
                            txoptions,
                            txsendIN);

            PacketizeAndSendMessage(txsendOut);
            return retval;
            }

        /// <summary>
        /// Sends a 64-bit addressed frame with no options and always returns true.
        /// </summary>
        public bool Send64(ulong Address, byte[] data)
            {
            bool retval = true;

            TxOptions txoptions = TxOptions.None;

            byte[] txsend = CreateTx64DataPacket(Address,
                            txoptions,
                            data);
            PacketizeAndSendMessage(txsend);
            return retval;
            }

        /// <summary>
        /// Sends a DigiMesh transmit frame with no options and always returns true.
        /// </summary>
        public bool SendDigiMesh64(ulong Address, byte[] data)
            {
            bool retval = true;

            DigiTxOptions txoptions = DigiTxOptions.None;

            byte[] txsend = CreateDigiMeshTx64DataPacket(Address,
                            txoptions,
                            data);
            PacketizeAndSendMessage(txsend);
            return retval;
            }

        /// <summary>
        /// Frame layout is delimiter, length high byte, length low byte, message, checksum. For a
        /// message of 0x08 0x01 the result is 6 bytes with length bytes 0x00 0x02 and checksum 0xFF
        /// - 0x09 = 0xF6.
        /// </summary>
        private static byte[] CreateAPIPacket(byte[] msg)
            {
            ushort msgLength = (ushort)msg.Length;
            byte[] payload = new byte[msgLength + 4];

            byte checksum = 0;
            
            payload[0] = XBeeAPI.API_MESS_DELIM;
            payload[1] = (byte)((msg.Length >> 8) & 0xFF);
            payload[2] = (byte)((msg.Length) & 0xFF);

            for (int i = 0; i < msg.Length; i++)
                {
                checksum += msg[i];
                payload[3 + i] = msg[i];
                }
            checksum = (byte)(0xFF - checksum);
            payload[payload.Length - 1] = checksum;
            return payload;
            }

        /// <summary>
        /// The 11-byte header holds the API id, a new frame id, the address high byte first, and
        /// the options byte. For example, 0x0102030405060708 fills bytes 2 to 9 with 01 to 08. The
        /// finished packet replaces the empty entry that GetFrameNum reserved.
        /// </summary>
        private byte[] CreateTx64DataPacket(ulong whoto, TxOptions options, byte[] msg)
            {
            byte[] payload = new byte[msg.Length + 11];

            payload[0] = XBeeAPI.APIID_TX64;
            payload[1] = GetFrameNum();
            payload[2] = (byte)((whoto >> 56) & 0xFF);
            payload[3] = (byte)((whoto >> 48) & 0xFF);
            payload[4] = (byte)((whoto >> 40) & 0xFF);
            payload[5] = (byte)((whoto >> 32) & 0xFF);
            payload[6] = (byte)((whoto >> 24) & 0xFF);
            payload[7] = (byte)((whoto >> 16) & 0xFF);
            payload[8] = (byte)((whoto >> 8) & 0xFF);
            payload[9] = (byte)((whoto & 0xFF));
            payload[10] = (byte)options;

            for (int i = 0; i < msg.Length; i++)
                {
                payload[11 + i] = msg[i];
                }

            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// The 5-byte header holds the API id, frame id, 16-bit address high byte first, and
        /// options; the message starts at index 5.
        /// </summary>
        private byte[] CreateTx16DataPacket(ushort whoto, TxOptions options, byte[] msg)
            {
            byte[] payload = new byte[msg.Length + 5];
            payload[0] = XBeeAPI.APIID_TX16;
            payload[1] = GetFrameNum();
            payload[2] = (byte)((whoto >> 8) & 0xFF);
            payload[3] = (byte)((whoto & 0xFF));
            payload[4] = (byte)options;
            for (int i = 0; i < msg.Length; i++)
                {
                payload[5 + i] = msg[i];
                }

            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// The enum value is written as two bytes, high byte first, after the API id and frame id,
        /// and the parameters follow.
        /// </summary>
        private byte[] CreateATCommand(ATCommands ATCommand, byte[] msg)
            {
            byte[] payload = new byte[4 + msg.Length];
            payload[0] = XBeeAPI.APIID_ATCOMM;
            payload[1] = GetFrameNum();
            payload[2] = (byte)(((ushort)ATCommand >> 8) & 0xFF);
            payload[3] = (byte)(((ushort)ATCommand) & 0xFF);
            for (int i = 0; i < msg.Length; i++)
                {
                payload[4 + i] = msg[i];
                }
            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// Same layout as CreateATCommand but with the queued AT API id.
        /// </summary>
        private byte[] CreateATQueueCommand(ATCommands ATCommand, byte[] msg)
            {
            byte[] payload = new byte[4 + msg.Length];
            payload[0] = XBeeAPI.APIID_ATCOMM_QUE;
            payload[1] = GetFrameNum();
            payload[2] = (byte)(((ushort)ATCommand >> 8) & 0xFF);
            payload[3] = (byte)(((ushort)ATCommand) & 0xFF);
            for (int i = 0; i < msg.Length; i++)
                {
                payload[4 + i] = msg[i];
                }
            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// Takes the frame id from the caller, which registers the packet in FrameHashMap itself.
        /// </summary>
        private static byte[] CreateLocalATDataPacket(byte framenum, byte[] msg)
            {
            byte[] payload = new byte[2 + msg.Length];
            payload[0] = XBeeAPI.APIID_ATCOMM;
            payload[1] = framenum;
            for (int i = 0; i < msg.Length; i++)
                {
                payload[2 + i] = msg[i];
                }
            return payload;
            }

        /// <summary>
        /// The 13-byte header holds the API id, frame id, eight fixed bytes, the 16-bit address
        /// high byte first at indexes 10 and 11, and a fixed 0x02 at index 12. An address of 0x1234
        /// gives 0x12 and 0x34.
        /// </summary>
        private static byte[] CreateRemoteATDataPacket(
            ushort whoto, 
            byte framenum, 
            byte[] msg)
            {
            byte[] payload = new byte[13 + msg.Length];
            payload[0] = XBeeAPI.APIID_REM_ATCOMM;
            payload[1] = framenum;
            payload[2] = 0x00;
            payload[3] = 0x00;
            payload[4] = 0x00;
            payload[5] = 0x00;
            payload[6] = 0x00;
            payload[7] = 0x00;
            payload[8] = 0xFF;
            payload[9] = 0xFF;

            payload[0xA] = (byte)((whoto >> 8) & 0xFF);
            payload[0xB] = (byte)((whoto & 0xFF));
            payload[0xC] = 0x02;
            for (int i = 0; i < msg.Length; i++)
                {
                payload[13 + i] = msg[i];
                }
            return payload;
            }

        /// <summary>
        /// The 14-byte header holds the API id, frame id, 64-bit address, fixed bytes 0xFF 0xFE, a
        /// zero byte, and the options byte at index 13.
        /// </summary>
        private byte[] CreateDigiMeshTx64DataPacket(
            ulong whoto,
            DigiTxOptions options, 
            byte[] msg)
            {
            byte[] payload = new byte[msg.Length + 14];

            payload[0] = XBeeAPI.APIID_TX_DIGI;
            payload[1] = GetFrameNum();
            payload[2] = (byte)((whoto >> 56) & 0xFF);
            payload[3] = (byte)((whoto >> 48) & 0xFF);
            payload[4] = (byte)((whoto >> 40) & 0xFF);
            payload[5] = (byte)((whoto >> 32) & 0xFF);
            payload[6] = (byte)((whoto >> 24) & 0xFF);
            payload[7] = (byte)((whoto >> 16) & 0xFF);
            payload[8] = (byte)((whoto >> 8) & 0xFF);
            payload[9] = (byte)((whoto & 0xFF));
            payload[0xA] = 0xFF;
            payload[0xB] = 0xFE;
            payload[0xC] = 0;
            payload[0xD] = (byte)options;

            for (int i = 0; i < msg.Length; i++)
                {
                payload[14 + i] = msg[i];
                }

            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// The 20-byte header adds endpoints at indexes 12 and 13, then cluster and profile ids
        /// high byte first at indexes 14 to 17, a zero byte, and options at index 19.
        /// </summary>
        private byte[] CreateDigiMeshExTx64DataPacket( ulong whoto, 
            byte SourceEndpoint, byte DestinationEndpoint,
            ushort ClusterID, ushort ProfileID, DigiTxOptions options, 
            byte[] msg)
            {
            byte[] payload = new byte[msg.Length + 20];

            payload[0] = XBeeAPI.APIID_EX_TX_DIGI;
            payload[1] = GetFrameNum();
            payload[2] = (byte)((whoto >> 56) & 0xFF);
            payload[3] = (byte)((whoto >> 48) & 0xFF);
            payload[4] = (byte)((whoto >> 40) & 0xFF);
            payload[5] = (byte)((whoto >> 32) & 0xFF);
            payload[6] = (byte)((whoto >> 24) & 0xFF);
            payload[7] = (byte)((whoto >> 16) & 0xFF);
            payload[8] = (byte)((whoto >> 8) & 0xFF);
            payload[9] = (byte)((whoto & 0xFF));
            payload[0xA] = 0xFF;
            payload[0xB] = 0xFE;
            payload[0xC] = SourceEndpoint;
            payload[0xD] = DestinationEndpoint;

            payload[0xE] = (byte)((ClusterID >> 8) & 0xFF);
            payload[0xF] = (byte)((ClusterID & 0xFF));

            payload[0x10] = (byte)((ProfileID >> 8) & 0xFF);
            payload[0x11] = (byte)((ProfileID & 0xFF));
            payload[0x12] = 0;
            
            payload[0x13] = (byte)options;

            for (int i = 0; i < msg.Length; i++)
                {
                payload[20 + i] = msg[i];
                }

            lock (FrameHashMap) FrameHashMap[payload[1]] = payload;
            return payload;
            }

        /// <summary>
        /// Runs under the same lock as every other FrameHashMap access. After 255 the byte wraps to
        /// 0 and is bumped to 1, so 0 is never returned. The entry is reset to empty so that a
        /// stale frame is not matched to the new id.
        /// </summary>
        private byte GetFrameNum()
            {
            lock (FrameHashMap)
                {
                curframe++;
                if (curframe == 0) curframe++;
                FrameHashMap[curframe] = new byte[0];
                return curframe;
                }
            }

        /// <summary>
        /// MY and HV are shown in decimal, and the version in hex with at least two digits; all
        /// three read 0 until the matching replies arrive.
        /// </summary>
        public override String ToString()
            {
            return "{MY:" + localSN + ", HV:" + localHardware + ", SV:" + localVersion.ToString("X2") + "}";
            }
        }
    }
