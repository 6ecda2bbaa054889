/*
 * Gathers the conversions the NorvoRo parts share for the wire. These cover ASCII strings in
 * fixed-size fields, sequential structures marshalled through unmanaged memory, Unix second counts
 * and the Win32 time zone record. It also covers TCP socket creation, connection state checks, and
 * timed exact reads and writes. The functions work independently and keep no state apart from the
 * fixed Epoch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using NorvoRo.Cx;

namespace NorvoRo.Helpers
{
    /// <summary>
    /// Shared helpers of the NorvoRo parts: fixed size strings, structures on the wire, sockets, times and events
    /// </summary>
    public static class Helpers
    {
        public enum SocketConnectedState { Good, Bad, Listening, Idle }
        public enum SockConnectStates { Connected, Disconnected }
        public enum SockProtocolTypes { TCP }

        #region Strings
        public static byte[] StringToFixedSizeByteArray(string s, int size)
        {
            return StringToFixedSizeByteArray(s, size, false);
        }
        public static byte[] StringToFixedSizeByteArray(string s, int size, bool nullTerminated)
        {
            byte[] retval = new byte[size];
            byte[] str = Encoding.ASCII.GetBytes(s ?? "");
            // Bytes past size are dropped and the rest stay zero. With nullTerminated the last
            // byte is kept zero, so "ABCDE" with size 4 gives "ABC\0". A null string gives all
            // zeros.
            Array.Copy(str, retval, Math.Min(str.Length, nullTerminated ? size - 1 : size));
            return retval;
        }
        public static string ByteArrayToChoppedString(byte[] b, int start, int len)
        {
            // Clamps len to the bytes left after start, then cuts at the first NUL, so the padding
            // of a fixed field is not returned.
            len = Math.Max(0, Math.Min(len, b.Length - start));
            string retval = Encoding.ASCII.GetString(b, start, len);
            int nul = retval.IndexOf('\0');
            return nul >= 0 ? retval.Substring(0, nul) : retval;
        }
        public static string[] ByteArrayToStrings(byte[] b, int start, int strLen)
        {
            List<string> retval = new List<string>();
            // Splits the array into chunks of strLen, and the last chunk may be shorter. For
            // example, 10 bytes with strLen 4 give three strings, the last taken from 2 bytes.
            for (int i = start; i < b.Length; i += strLen)
                retval.Add(ByteArrayToChoppedString(b, i, strLen));
            return retval.ToArray();
        }
        public static string MakeDelimString(DataTable t, string delim)
        {
            StringBuilder sb = new StringBuilder();
            // Writes a header line of column names, then one line per row. Each value's ToString
            // text is joined by delim without quoting.
            sb.AppendLine(string.Join(delim, t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in t.Rows)
                sb.AppendLine(string.Join(delim, row.ItemArray));
            return sb.ToString();
        }
        #endregion

        #region Structures
        public static T GetStructureFromBytes<T>(byte[] b) where T : struct
        {
            return GetStructureFromBytes<T>(b, 0);
        }
        public static T GetStructureFromBytes<T>(byte[] b, int offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroes the buffer first, so when b holds fewer than size bytes after offset, the
                // missing trailing fields read as zero rather than leftover memory.
                Marshal.Copy(new byte[size], 0, ptr, size);
                // Copies at most size bytes, so any extra bytes in b are ignored.
                Marshal.Copy(b, offset, ptr, Math.Max(0, Math.Min(size, b.Length - offset)));
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        public static byte[] GetBytesFromStructure(object o)
        {
            int size = Marshal.SizeOf(o);
            byte[] retval = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(retval, 0, ptr, size);
                // false, because the fresh buffer holds no earlier structure whose references
                // would need freeing.
                Marshal.StructureToPtr(o, ptr, false);
                Marshal.Copy(ptr, retval, 0, size);
            }
            finally { Marshal.FreeHGlobal(ptr); }
            return retval;
        }
        #endregion

        #region Times
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        public static DateTime ConvertToNET(uint secs)
        {
            return NorvoRo.Solvono.Utils.Time_T2DateTime(secs);
        }
        public static DateTime ConvertToNET(uint secs, uint millis)
        {
            return ConvertToNET(secs).AddMilliseconds(millis);
        }
        /// <summary>[0] seconds since 1970, [1] milliseconds; clamped to what a uint holds</summary>
        public static uint[] ConvertFromNET(DateTime dt)
        {
            // Gives whole seconds since the epoch, clamped to 0..uint.MaxValue. For example,
            // 1970-01-01 00:00:01.250 gives { 1, 250 }.
            double secs = Math.Max(0, Math.Min(uint.MaxValue, Math.Floor((dt - Epoch).TotalSeconds)));
            // A time before 1970 becomes { 0, 0 } instead of keeping its milliseconds.
            uint millis = secs == 0 && dt < Epoch ? 0 : (uint)dt.Millisecond;
            return new uint[] { (uint)secs, millis };
        }
        /// <summary>The time zone of this computer in the Win32 layout that the monitor keeps</summary>
        public static TIME_ZONE_INFORMATION GetTimeZone()
        {
            TimeZoneInfo tz = TimeZoneInfo.Local;
            TIME_ZONE_INFORMATION retval = new TIME_ZONE_INFORMATION();
            // The Win32 bias is the minutes added to local time to get UTC, which is the negated
            // offset: UTC-05:00 gives 300.
            retval.Bias = -(int)tz.BaseUtcOffset.TotalMinutes;
            // Truncating to 31 characters leaves room in the 32-character marshalled field for its
            // terminating NUL.
            retval.StandardName = Truncate(tz.StandardName, 31);
            retval.DaylightName = Truncate(tz.DaylightName, 31);
            // Only the rule that covers today is used. Without one, or when the zone has no
            // daylight saving, both dates and DaylightBias stay zero.
            TimeZoneInfo.AdjustmentRule rule = tz.GetAdjustmentRules().FirstOrDefault(r => r.DateStart <= DateTime.Today && r.DateEnd >= DateTime.Today);
            if (rule != null && tz.SupportsDaylightSavingTime)
            {
                // A one-hour daylight delta gives -60, in the same sign convention as Bias.
                // StandardBias stays 0.
                retval.DaylightBias = -(int)rule.DaylightDelta.TotalMinutes;
                retval.DaylightDate = SYSTEMTIME.FromTransition(rule.DaylightTransitionStart);
                retval.StandardDate = SYSTEMTIME.FromTransition(rule.DaylightTransitionEnd);
            }
            return retval;
        }
        static string Truncate(string s, int len)
        {
            return s.Length > len ? s.Substring(0, len) : s;
        }
        #endregion

        #region Sockets
        public static Socket CreateSocket(int receiveTimeout)
        {
            return CreateSocket(receiveTimeout, false);
        }
        public static Socket CreateSocket(int receiveTimeout, bool noDelay)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Zero or a negative value keeps the socket's default of no receive timeout.
            if (receiveTimeout > 0)
                s.ReceiveTimeout = receiveTimeout;
            // True turns off Nagle's algorithm, so small requests go out without being held back.
            s.NoDelay = noDelay;
            return s;
        }
        /// <summary>
        /// A listening socket is Listening while a connection waits to be accepted, else Idle;
        /// a connected socket is Bad once the peer has closed it
        /// </summary>
        public static SocketConnectedState ConnectedState(Socket s)
        {
            if (s == null)
                return SocketConnectedState.Bad;
            try
            {
                if (!s.Connected)
                {
                    if (!s.IsBound)
                        return SocketConnectedState.Bad;
                    // A bound but unconnected socket is taken as a listener. Poll with a zero wait
                    // reports it readable when a connection is queued for Accept.
                    return s.Poll(0, SelectMode.SelectRead) ? SocketConnectedState.Listening : SocketConnectedState.Idle;
                }
                return isConnected(s) ? SocketConnectedState.Good : SocketConnectedState.Bad;
            }
            catch (Exception) { return SocketConnectedState.Bad; }
        }
        public static Boolean isConnected(Socket s)
        {
            Boolean ret = true;
            if (!s.Connected) return false; // a listening socket has no Available (it throws)
            // Readable with nothing available means the peer has closed or reset the connection.
            // The 1 ms wait keeps the check short.
            bool readable = s.Poll(1000, SelectMode.SelectRead);
            bool nothingAvailable = s.Available == 0;
            if (readable & nothingAvailable)
                ret = false;

            return ret;
        }
        /// <summary>Reads count bytes, or fewer when the timeout passes first</summary>
        public static byte[] ReadExact(Socket s, int count, TimeSpan timeout)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            Stopwatch sw = Stopwatch.StartNew();
            while (read < count && sw.Elapsed < timeout)
            {
                // Waits for the remaining time in microseconds, kept between 1 ms and 100 ms so
                // the loop rechecks the clock. With 2 s left the wait is 100000, and with 0.5 ms
                // left it is raised to 1000.
                int waitMicro = (int)Math.Max(1000, Math.Min(100000, (timeout - sw.Elapsed).TotalMilliseconds * 1000));
                // Nothing arrived during this wait, so the loop goes round again and ends once the
                // timeout has passed.
                if (!s.Poll(waitMicro, SelectMode.SelectRead))
                    continue;
                int n = s.Receive(buffer, read, count - read, SocketFlags.None);
                // 0 bytes from a readable socket means the peer closed it, so the loop stops with
                // what has been read.
                if (n == 0)
                    break;
                read += n;
            }
            if (read < count)
                Array.Resize(ref buffer, read);
            return buffer;
        }
        public static int SendExact(Socket s, byte[] data, TimeSpan timeout)
        {
            int sent = 0;
            // This sets the socket's own send timeout, which stays in effect for later sends on
            // it.
            s.SendTimeout = (int)timeout.TotalMilliseconds;
            while (sent < data.Length)
                sent += s.Send(data, sent, data.Length - sent, SocketFlags.None);
            return sent;
        }
        #endregion

        #region Misc
        public static float RandomVal(Random r, double min, double max)
        {
            // Uniform over [min, max), since NextDouble is always below 1.
            return (float)(min + r.NextDouble() * (max - min));
        }
        /// <summary>Notes an unexpected state for diagnostics; never throws</summary>
        public static void SomethingWentWrong(string where, string what)
        {
            // Writes to the Trace listeners under the category SomethingWentWrong. Any failure
            // while writing is swallowed.
            try { Trace.WriteLine(where + ": " + what, "SomethingWentWrong"); }
            catch (Exception) { }
        }
        public static void InvokeEvent<T>(EventHandler<T> h, object sender, T e)
        {
            InvokeEvent<T>(null, h, sender, e);
        }
        /// <summary>Raises h on the invoker's thread when it has one, else directly</summary>
        public static void InvokeEvent<T>(Control invoker, EventHandler<T> h, object sender, T e)
        {
            if (h == null)
                return;
            // Invoke blocks the caller until the handler has run on the control's thread.
            if (invoker != null && invoker.InvokeRequired)
                invoker.Invoke(h, sender, e);
            else
                h(sender, e);
        }
        #endregion
    }
}
