/*
 * The DNS choices the settings offer and the resolvers behind them. Providers and Names are parallel
 * lists of provider ids and display names. Validate accepts "auto", "system" (direct lookups only)
 * or a provider id. Server builds the sing-box DNS-over-HTTPS server of a provider; the one used
 * through the tunnel is dialled over the "vpn" outbound, the direct one over the system network.
 * DirectMode reads the direct choice from the preferences, "auto" without preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelsaFen {
    internal static class DnsOptions {
        internal static readonly string[] Providers = { "cloudflare", "google", "yandex" };
        internal static readonly string[] Names = { "Cloudflare", "Google", "Яндекс" };
        /// <summary>
        /// Resolver addresses and certificate names, at the provider's index. The address is dialled
        /// directly, so no other resolver is needed to reach the resolver itself.
        /// </summary>
        static readonly string[] Addresses = { "1.1.1.1", "8.8.8.8", "77.88.8.8" };
        static readonly string[] Hosts = { "cloudflare-dns.com", "dns.google", "common.dot.dns.yandex.net" };

        internal static void Validate(string mode, bool direct) {
            if (mode == "auto" || (direct && mode == "system") || Providers.Contains(mode)) return;
            throw new InvalidOperationException(direct ? "Выберите DNS напрямую из списка." : "Выберите DNS через VPN из списка.");
        }

        internal static Dictionary<string, object> Server(string provider, string tag, bool viaVpn) {
            int index = Array.IndexOf(Providers, provider);
            if (index < 0) throw new InvalidOperationException("Неизвестный DNS-сервер: " + provider);
            var server = Json.Obj("type", "https", "tag", tag, "server", Addresses[index], "server_port", 443, "path", "/dns-query", "tls", Json.Obj("server_name", Hosts[index]));
            // Without a detour sing-box dials the resolver over the system network.
            if (viaVpn) server["detour"] = "vpn";
            return server;
        }

        internal static string DirectMode(Preferences preferences) { return preferences?.DirectDnsMode ?? "auto"; }
    }
}
