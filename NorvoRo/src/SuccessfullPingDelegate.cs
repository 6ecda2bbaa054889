/*
 * Callback taking the IP address that a successful ping reached.
 */
namespace NorvoRo
{
    public delegate void SuccessfullPingDelegate(System.Net.IPAddress ipa);
}
