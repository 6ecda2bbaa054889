/*
 * Finds responding IPv4 hosts on every subnet of the machine's active non-loopback adapters by
 * pinging each address through a fixed-size pool of Ping objects. MultiPing gets the addresses
 * from ComputeAllAttachedScanableIPs, which turns each adapter address and mask into a lowest and
 * highest address with GetMinMaxForIPRange and expands that pair with GetValidRange. Pings run
 * asynchronously, and ps_PingCompleted receives a PingPayload holding the shared result list and
 * the pool's busy flags. It records each success and frees the slot. MultiPing sets the static
 * pingstart and pingend that LastScanDuration reads, so overlapping scans overwrite each other's
 * timing.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace NorvoRo
{
    public static class Pinger
    {
        /// <summary>
        /// Written only by MultiPing; both stay at MinValue until a scan has run, so
        /// LastScanDuration is zero before then.
        /// </summary>
        static DateTime pingstart = DateTime.MinValue;
        static DateTime pingend = DateTime.MinValue;

        public static TimeSpan LastScanDuration
        {
            get
            {
                return pingend - pingstart;
            }
        }

        static IPAddress[] PollNetwork(IPAddress Network)
        {
            byte[] tb = Network.GetAddressBytes();
            tb[3] = 0;
            IPAddress ip = new IPAddress(tb);
            List<IPAddress> ips = new List<IPAddress>();

            // enum network interfaces
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nics)
            {
                IPInterfaceProperties ipsettings = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation uniipinfo in ipsettings.UnicastAddresses)
                {
                    if (uniipinfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        continue; // ignore IPv6 addys
                }
                IPv4InterfaceProperties p = ipsettings.GetIPv4Properties();
            }

            List<IPStatus> ips_reps = new List<IPStatus>();
            DateTime dtpollstart = DateTime.Now;
            List<IPAddress> tips = MultiPing(25, null);
            DateTime dtpollend = DateTime.Now;

            DateTime dtpoll2start = DateTime.Now;
            List<IPAddress> tips2 = MultiPing(1, null);
            DateTime dtpoll2end = DateTime.Now;
            

            TimeSpan f1 = dtpollend - dtpollstart;
            TimeSpan f2 = dtpoll2end - dtpoll2start;

            return ips.ToArray();
        }

        static IPAddress[] GetMinMaxForIPRange(IPAddress ipa, int maskbits)
        {
            // LAZY VERSION: use built-in stuff 
            uint mask = ~(uint.MaxValue >> maskbits);
            // For maskbits 24: uint.MaxValue >> 24 is 0xFF and its complement is 0xFFFFFF00. The
            // swap to network order and GetBytes cancel out on either byte order, giving bytes FF
            // FF FF 00. C# takes the shift count modulo 32, so maskbits 32 gives the same mask as
            // 0.
            uint networkOrderMask = (uint)IPAddress.HostToNetworkOrder((int)mask);
            byte[] maskBytes = BitConverter.GetBytes(networkOrderMask);
            return GetMinMaxForIPRange(ipa, maskBytes);
        }

        public static IPAddress[] GetMinMaxForIPRange(IPAddress ipa, IPAddress ipmask)
        {
            // LAZY VERSION: use built-in stuff 
            byte[] maskBytes = ipmask.GetAddressBytes();
            return GetMinMaxForIPRange(ipa, maskBytes);
        }

        /// <summary>
        /// maskBytes must be at least as long as the address bytes, so an IPv6 address with a
        /// four-byte mask throws.
        /// </summary>
        static IPAddress[] GetMinMaxForIPRange(IPAddress ipa, byte[] maskBytes)
        {
            IPAddress[] returnValue = new IPAddress[2] { IPAddress.None, IPAddress.None };

            // byte array version
            byte[] ipbytes = ipa.GetAddressBytes();
            byte[] lower = new byte[ipbytes.Length];
            byte[] upper = new byte[ipbytes.Length];
            for (int i = 0; i < ipbytes.Length; i++)
            {
                lower[i] = (byte)(ipbytes[i] & maskBytes[i]);
                upper[i] = (byte)(ipbytes[i] | ~maskBytes[i]);
            }
            returnValue[0] = new IPAddress(lower);
            returnValue[1] = new IPAddress(upper);

            return returnValue;
        }

        public static List<IPAddress> GetValidRange(IPAddress[] ips)
        {
            List<IPAddress> all = new List<IPAddress>();
            // Anything other than exactly a lower and upper address yields an empty list.
            if (ips.Length == 2)
                all.AddRange(GetValidRange(ips[0], ips[1]));
            return all;
        }

        static List<IPAddress> GetValidRange(IPAddress minIP, IPAddress maxIP)
        {
            List<IPAddress> ips = new List<IPAddress>();

            // integer version
            byte[] minBytes = minIP.GetAddressBytes();
            byte[] maxBytes = maxIP.GetAddressBytes();
            uint minInt = ((uint)minBytes[0] << 24) + ((uint)minBytes[1] << 16) + ((uint)minBytes[2] << 8) + ((uint)minBytes[3]);
            uint maxInt = ((uint)maxBytes[0] << 24) + ((uint)maxBytes[1] << 16) + ((uint)maxBytes[2] << 8) + ((uint)maxBytes[3]);
            // gotcha!!! flip the bytes then convert when dealing with little edian
            System.Array.Reverse(minBytes);
            System.Array.Reverse(maxBytes);
            uint min = BitConverter.ToUInt32(minBytes, 0);
            uint max = BitConverter.ToUInt32(maxBytes, 0);
            
            // If minInt exceeds maxInt the loop never runs and the list is empty.
            for (uint i = minInt; i <= maxInt; i++) // start with minInt, count up to maxInt
            {
                byte[] bytes = BitConverter.GetBytes(i);
                // GetBytes returns the machine's byte order, which is least significant first on
                // little-endian machines; reversing gives the most-significant-first order that
                // IPAddress expects.
                Array.Reverse(bytes); // correct the seemg backwards-ness
                ips.Add(new IPAddress(bytes));
            }
            
            return ips;
        }

        static string DetermineBaseIP()
        {
            // start with 127.0.0.
            string ipBase = "127.0.0.";

            // go through my adapters
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // is the adapter up and running
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && adapter.NetworkInterfaceType != NetworkInterfaceType.Unknown)
                    {
                        IPInterfaceProperties p = adapter.GetIPProperties();
                        // get the IPv4 address
                        foreach (UnicastIPAddressInformation ip in p.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                Console.WriteLine("\t{0} / {1}", ip.Address, ip.IPv4Mask);
                            }
                        }
                    }
                }
            }

            return ipBase;
        }

        /// <summary>
        /// Only adapters that are up and neither loopback nor of unknown type are used, and only
        /// their IPv4 addresses. Each address contributes its whole subnet, so a /16 adds 65,536
        /// entries, and subnets shared by two addresses appear twice.
        /// </summary>
        public static List<IPAddress> ComputeAllAttachedScanableIPs()
        {
            List<IPAddress> list = new List<IPAddress>();

            //go through my adapters
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == OperationalStatus.Up) // is the adapter up and running
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.NetworkInterfaceType != NetworkInterfaceType.Unknown)
                    {
                        IPInterfaceProperties p = adapter.GetIPProperties();
                        foreach (UnicastIPAddressInformation unicastipinfo in p.UnicastAddresses)
                        {
                            if (unicastipinfo.Address.AddressFamily == AddressFamily.InterNetwork) // we currently can't deal with IPv6
                            {
                                list.AddRange(GetValidRange(GetMinMaxForIPRange(unicastipinfo.Address, unicastipinfo.IPv4Mask))); // could have over 2^16 IPs in a LAN
                                Console.WriteLine("\t{0} / {1}", unicastipinfo.Address, unicastipinfo.IPv4Mask);
                            }
                        }
                    }
                }
            }

            return list;
        }
        
        /// <summary>
        /// Returns addresses in the order their replies arrived, not in scan order. RunOnSuccess,
        /// when not null, is invoked once per replying host as the replies come in.
        /// </summary>
        public static List<IPAddress> MultiPing(int PoolCount, SuccessfullPingDelegate RunOnSuccess)
        {
            List<IPAddress> ips = new List<IPAddress>();
            pingstart = DateTime.Now;

            //initialize pool
            Ping[] pingPool = new Ping[PoolCount];
            // One busy flag per Ping; a flag is set before SendAsync and cleared by
            // ps_PingCompleted, and it is the only link between the send loop and the completions.
            bool[] poolinuse = new bool[pingPool.Length];

            //prepare pool components
            for (int i = 0; i < pingPool.Length; i++)
            {
                poolinuse[i] = false;
                pingPool[i] = new Ping();
                pingPool[i].PingCompleted += new PingCompletedEventHandler(ps_PingCompleted);
            }

            //get IP address range
            int Ps_Index = 0;
            int IP_Index = 0;

            List<IPAddress> ipList = ComputeAllAttachedScanableIPs();
            IP_Index = 0;
            while (IP_Index < ipList.Count)
            {
                try
                {
                    // Slots are used round-robin; if the next slot is still busy the loop sleeps
                    // and retries that same slot instead of searching for a free one.
                    if (poolinuse[Ps_Index] == false)
                    {
                        //get Ping from pool
                        Ping p = pingPool[Ps_Index];

                        poolinuse[Ps_Index] = true;
                        // Each ping waits up to 200 ms. The payload passes references to the
                        // shared list and flag array, together with this slot's index, so the
                        // handler can record into them and release the right slot.
                        p.SendAsync(ipList[IP_Index], 200, new byte[] { 0xA5, 0xA5 }, new PingPayload(ips, poolinuse, Ps_Index, RunOnSuccess));
                        Ps_Index += 1;
                        if (Ps_Index >= pingPool.Length)
                            Ps_Index = 0;
                        IP_Index++;
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
                catch (Exception xcp)
                {
                    // A failed send frees its slot and skips that address, so the scan continues
                    // with the next address.
                    Console.WriteLine("Pinger: " + xcp.GetType().Name + "(" + xcp.Message + ")");
                    poolinuse[Ps_Index] = false;
                    IP_Index++;
                }


                // SendAsync raises PingCompleted through the synchronization context captured when
                // it is called, so on a Windows Forms UI thread completions only arrive, and slots
                // only free up, while messages are pumped.
                if (Application.MessageLoop)
                {
                    Application.DoEvents();
                }
            }

            // wait until all pings complete
            int RepliesPending = 1;
            // Polls until every flag is cleared, so every result has been added before the list is
            // returned.
            while (RepliesPending != 0)
            {
                Application.DoEvents();
                RepliesPending = 0;
                foreach (bool Used in poolinuse)
                {
                    if (Used == true)
                        RepliesPending = 1;
                }
            }

            pingend = DateTime.Now;

            return ips;
        }

        /// <summary>
        /// Carries per-send state to the completion handler; its list and array are the same
        /// objects MultiPing holds, not copies.
        /// </summary>
        private class PingPayload
        {
            public List<IPAddress> ips = new List<IPAddress>();
            public bool[] poolinuse = new bool[0];
            public int pidx = 0;
            public Delegate RunOnSuccess = null;

            public PingPayload()
            {
            }

            public PingPayload(List<IPAddress> ips, bool[] poolinuse, int pidx, Delegate RunOnSuccess)
            {
                this.ips = ips;
                this.poolinuse = poolinuse;
                this.pidx = pidx;
                this.RunOnSuccess = RunOnSuccess;
            }
        }
        /// <summary>
        /// Runs once per SendAsync, either on the UI thread or on a pool thread depending on the
        /// context captured by the send.
        /// </summary>
        private static void ps_PingCompleted(object sender, PingCompletedEventArgs e)
        {
            PingPayload pp = e.UserState as PingPayload;
            if(pp != null)
            {
                int pidx = pp.pidx;
                if (e.Reply != null && e.Reply.Status == IPStatus.Success)
                {
                    // Locked because completions from different Ping objects can run concurrently
                    // on pool threads.
                    lock (pp.ips) pp.ips.Add(e.Reply.Address);
                    if (pp.RunOnSuccess != null)
                    {
                        // DynamicInvoke passes the address as the single argument, so the
                        // delegate's signature must take one IPAddress-compatible parameter.
                        pp.RunOnSuccess.DynamicInvoke(e.Reply.Address);
                    }
                }
                
                // Cleared last, after recording and the callback, so MultiPing cannot see all
                // slots free while a result is still being added.
                pp.poolinuse[pidx] = false;
            }
            else
            {
                // A missing or foreign payload is reported with its type name, and no slot is
                // freed because its index is unknown.
                Helpers.Helpers.SomethingWentWrong("Pinger.ps_PingCompleted", "payload="+(e.UserState!=null?e.UserState.GetType().Name:"null"));
            }
        } //ps_pingCompleted
    }

}
