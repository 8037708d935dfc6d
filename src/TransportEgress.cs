/*
 * Pins where an Xray worker sends its traffic to the VPN server. While the router's TUN is up, the
 * system resolver answers with synthetic addresses, so the server's name is resolved here through
 * a physical adapter's own resolvers, and the worker dials that address. The name itself stays in
 * the transport (TLS server name, Host headers).
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace VelsaFen {
    internal static class TransportEgress {
        internal static void Configure(Node node, Dictionary<string, object> config, CancellationToken token) {
            string host = Convert.ToString(node.Outbound["server"]);
            IPAddress address = null;
            if (IPAddress.TryParse(host, out address)) return;
            address = null;
            // The first adapter that resolves the name wins; with none, Xray resolves it itself.
            DirectLatency.Adapter[] adapters;
            try { adapters = DirectLatency.Adapters(); } catch { return; }
            foreach (var adapter in adapters) {
                try { address = DirectLatency.Resolve(adapter, host, token); break; }
                catch { token.ThrowIfCancellationRequested(); }
            }
            if (address == null) return;
            config["dns"] = Json.Obj("hosts", Json.Obj(host, address.ToString()));
            foreach (Dictionary<string, object> outbound in (IEnumerable<Dictionary<string, object>>)config["outbounds"])
                ((Dictionary<string, object>)outbound["streamSettings"])["sockopt"] = Json.Obj("domainStrategy", "UseIPv4");
        }
    }
}
