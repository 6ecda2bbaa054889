/*
 * Tests the subnet scanner two ways: a live ping sweep inside Linux network namespaces set up with
 * the ip tool, and the address-range arithmetic on its own. The live test builds two namespaces
 * joined by a veth pair and runs the scanner in one of them through a child mono process. It then
 * reads the scanner's printed lines by their key prefix. The finally block deletes both namespaces
 * whether or not the asserts pass.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Xunit;

namespace NorvoRo.Tests
{
    public class PingerTests
    {
        [Fact]
        public void MultiPingFindsTheHostsOfTheSubnetInItsOwnNetworkNamespace()
        {
            // nsA (the scanner, 10.210.0.1/29) and nsB (the test hosts) joined by a veth pair: no traffic reaches the real interfaces.
            // nsB holds every other address but the broadcast one: Mono's Ping.SendAsync waits about 4 s for a silent address.
            string id = (Process.GetCurrentProcess().Id % 100000).ToString(), a = "nr10a" + id, b = "nr10b" + id;
            try
            {
                ChildProcess.Run("ip", "netns add " + a);
                ChildProcess.Run("ip", "netns add " + b);
                // Both namespaces must exist first, because the veth pair is created with each end
                // placed straight into its namespace.
                ChildProcess.Run("ip", "link add va" + id + " netns " + a + " type veth peer name vb" + id + " netns " + b);
                ChildProcess.Run("ip", "-n " + a + " addr add 10.210.0.1/29 dev va" + id);
                foreach (int host in new[] { 0, 2, 3, 4, 5, 6 })
                    ChildProcess.Run("ip", "-n " + b + " addr add 10.210.0." + host + "/29 dev vb" + id);
                ChildProcess.Run("ip", "-n " + a + " link set lo up");
                ChildProcess.Run("ip", "-n " + a + " link set va" + id + " up");
                ChildProcess.Run("ip", "-n " + b + " link set vb" + id + " up");

                string[] lines = ChildProcess.Run("ip", "netns exec " + a + " mono " + ChildProcess.Runner + " ping 3").Split('\n');
                Func<string, string[]> values = key => lines.Where(l => l.StartsWith(key)).Select(l => l.Substring(key.Length).Trim()).ToArray();

                // 8 is the whole /29, counting the network and broadcast addresses.
                Assert.Equal(new[] { "8" }, values("scannable "));
                string[] expected = { "10.210.0.0", "10.210.0.1", "10.210.0.2", "10.210.0.3", "10.210.0.4", "10.210.0.5", "10.210.0.6" };
                // Sorting the strings gives numeric order here only because every last octet is a
                // single digit.
                Assert.Equal(expected, values("found ").OrderBy(s => s));    // not 10.210.0.7: the broadcast address gives no reply
                Assert.Equal(expected, values("success ").OrderBy(s => s));  // the delegate ran once per host
                // Single throws unless exactly one duration line was printed.
                double ms = double.Parse(values("duration ").Single());
                Assert.True(ms > 0 && ms < 20000, "LastScanDuration " + ms);
            }
            finally
            {
                // Each deletion has its own try, so a failure on a still lets b be removed.
                try { ChildProcess.Run("ip", "netns del " + a); } catch (Exception) { }
                try { ChildProcess.Run("ip", "netns del " + b); } catch (Exception) { }
            }
        }

        [Fact]
        public void RangesCoverTheSubnetAcrossOctets()
        {
            IPAddress[] minmax = Pinger.GetMinMaxForIPRange(IPAddress.Parse("192.168.5.77"), IPAddress.Parse("255.255.254.0"));
            Assert.Equal(new[] { "192.168.4.0", "192.168.5.255" }, minmax.Select(ip => ip.ToString()));
            Assert.Equal(512, Pinger.GetValidRange(minmax).Count);

            // The range crosses a third-octet boundary, so after .255 the count carries into
            // 10.0.1.0.
            var range = Pinger.GetValidRange(new[] { IPAddress.Parse("10.0.0.254"), IPAddress.Parse("10.0.1.1") });
            Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1" }, range.Select(ip => ip.ToString()));

            Assert.Empty(Pinger.GetValidRange(new[] { IPAddress.Parse("10.0.0.1") }));  // not a min/max pair: nothing
        }
    }
}
