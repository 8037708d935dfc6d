/*
 * Adds a local UDP resolver inbound to the caller's configuration lists, and its queries are
 * hijacked into DNS rules that try the upstream servers in order. Each server's answer is
 * evaluated. A NOERROR reply whose addresses all fall outside SyntheticAddresses.Ranges is
 * returned, and so is an NXDOMAIN. Otherwise the next server is tried, and SERVFAIL is returned
 * once all have failed.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VelsaFen;

internal static class VpnDns
{
    internal const string Inbound = "vpn-resolver";

    internal static void Add(List<object> inbounds, List<object> servers, List<object> dnsRules, List<object> routes,
        string mode = "auto")
    {
        DnsOptions.Validate(mode, false);
        int port; // Pin the upstream resolver to a free local port, not UDP/53.
        // Binding to port 0 lets the operating system pick a free port, which is read and then
        // released when the socket closes.
        using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        inbounds.Add(Json.Obj("type", "direct", "tag", Inbound, "listen", "127.0.0.1", "listen_port", port, "network", "udp"));
        // Inserted at index 0 so the hijack rule is checked before any route already in the list.
        routes.Insert(0, Json.Obj("inbound", new[] { Inbound }, "action", "hijack-dns"));
        servers.Add(Json.Obj("type", "udp", "tag", "dns-vpn", "server", "127.0.0.1", "server_port", port));
        if (mode == "auto")
        {
            servers.Add(DnsOptions.Server("cloudflare", "dns-vpn-cf", true));
            servers.Add(DnsOptions.Server("google", "dns-vpn-google", true));
        }
        else servers.Add(DnsOptions.Server(mode, "dns-vpn-chosen", true));
        // In auto mode Cloudflare is tried first with a 2s timeout, then Google with 3s; a single
        // chosen server gets 3s.
        foreach (string server in mode == "auto" ? new[] { "dns-vpn-cf", "dns-vpn-google" } : new[] { "dns-vpn-chosen" })
        {
            dnsRules.Add(Json.Obj("inbound", new[] { Inbound }, "action", "evaluate", "server", server,
                "timeout", server == "dns-vpn-cf" ? "2s" : "3s"));
            dnsRules.Add(Json.Obj("type", "logical", "mode", "and", "rules", new object[] { // success, but not a synthetic null answer
                Json.Obj("inbound", new[] { Inbound }),
                Json.Obj("match_response", true, "response_rcode", "NOERROR"),
                Json.Obj("match_response", true, "ip_cidr", SyntheticAddresses.Ranges, "invert", true)
            }, "action", "respond"));
            dnsRules.Add(Json.Obj("inbound", new[] { Inbound }, "match_response", true,
                "response_rcode", "NXDOMAIN", "action", "respond"));
        }
        // Reached only when no server's rules have responded.
        dnsRules.Add(Json.Obj("inbound", new[] { Inbound }, "action", "predefined", "rcode", "SERVFAIL"));
    }
}
