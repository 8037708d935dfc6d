/*
 * The SOCKS side of the multipath wire. MultipathChannel is the probe core's SOCKS5 UDP
 * association (AutoRouteProbes.SocksUdp) kept open for one path: raw frames go to the exit's
 * service on the node's 127.0.0.1:19120. PublicTarget decides which game destinations the local
 * multipath proxy forwards at all.
 */
using System.Linq;
using System.Net;
using System.Threading;

namespace VelsaFen
{
    internal sealed class MultipathChannel : AutoRouteProbes.SocksUdp
    {
        internal MultipathChannel(int socksPort, string password, int targetPort) : base(socksPort, password, targetPort, CancellationToken.None) { }
    }

    internal static partial class MultipathWire
    {
        /// <summary>
        /// A SOCKS address with a non-zero port and a public IP: IPv4 by the game-target rule,
        /// IPv6 in global unicast (2000::/3). Names and malformed input are refused.
        /// </summary>
        internal static bool PublicTarget(byte[] address)
        {
            int length = AddressLength(address);
            if (length == 0 || address[0] == 3 || Get(address, length - 2, 2) == 0) return false;
            if (address[0] == 1) return GameRouteMemory.PublicAddress(new IPAddress(address.Skip(1).Take(4).ToArray()).ToString());
            return (address[1] & 0xE0) == 0x20;
        }
    }
}
