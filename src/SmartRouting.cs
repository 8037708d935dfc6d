/*
 * Assembles the sing-box configuration as nested dictionaries made with Json.Obj, ready for
 * serialization. Helper methods turn application paths into anchored, case-insensitive regexes and
 * domain lists into suffix matches, and NonEmpty guarantees at least one rule. Build orders the
 * route rules so that the earliest match decides the outbound. Exemptions come first, then games,
 * Russian domains and Russian addresses go direct, and everything else falls to "vpn". DirectDns,
 * VpnDns and BoostConfiguration append to the shared inbound, server, DNS-rule and route lists,
 * and A/AAAA queries not matched earlier receive fake IPs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelsaFen
{
    internal static class SmartRouting
    {
        internal static readonly string[] RussianSuffixes = { "ru", "su", "xn--p1ai" };

        /// <summary>
        /// Puts a backslash before every regex metacharacter so the text matches literally; e.g.
        /// C:\a.exe becomes C:\\a\.exe.
        /// </summary>
        internal static string RegexLiteral(string text)
        {
            StringBuilder value = new StringBuilder();
            foreach (char character in text)
            {
                if (@"\.+*?()|[]{}^$".IndexOf(character) >= 0) value.Append('\\');
                value.Append(character);
            }
            return value.ToString();
        }

        internal static Dictionary<string, object> ApplicationPaths(IEnumerable<string> paths)
        {
            // Each path must match the whole process path, ignoring case, e.g. (?i)^C:\\a\.exe$.
            return Json.Obj("process_path_regex", paths.Select(path => "(?i)^" + RegexLiteral(path) + "$").ToArray());
        }

        internal static string ExecutableNames(IEnumerable<string> names)
        {
            // Matches any listed name as the last path component after a slash or backslash; e.g.
            // a.exe and b.exe give (?i)[\\/](?:a\.exe|b\.exe)$.
            return "(?i)[\\\\/](?:" + string.Join("|", names.Select(RegexLiteral)) + ")$";
        }

        internal static object[] Matches(List<string> apps, List<string> domains)
        {
            List<object> matches = new List<object>();
            if (apps.Count > 0) matches.Add(ApplicationPaths(apps));
            if (domains.Count > 0) matches.Add(Json.Obj("domain_suffix", domains.ToArray()));
            return NonEmpty(matches);
        }

        internal static object[] NonEmpty(IEnumerable<object> rules)
        {
            object[] value = rules.ToArray();
            // An empty input yields one rule for a domain under the reserved .invalid suffix, so
            // the result always holds at least one rule.
            if (value.Length == 0) return new object[] { Json.Obj("domain", new[] { "velsafen-unused-rule.invalid" }) };
            return value;
        }

        internal static Dictionary<string, object> Build(int apiPort, string secret, bool tun, string dns, object[] outbounds, List<object> sets, int testPort = 0, string testPassword = null, DeveloperProxy developer = null, int healthPort = 0, Preferences preferences = null)
        {
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The client's own executable and the core binaries are sent direct so their traffic
            // does not loop back into the tunnel.
            var me = ApplicationPaths(new[] { exe, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "sing-box.exe"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "xray.exe"), Path.Combine(Storage.Folder, "xray.exe") });
            me["action"] = "route";
            me["outbound"] = "direct";
            Preferences values = preferences ?? new Preferences();
            // Copied so that adding user-boost leaves the caller's list unchanged; every element
            // must be a dictionary with a "tag" key or the cast and lookup throw.
            sets = new List<object>(sets);
            if (!sets.Cast<Dictionary<string, object>>().Any(set => Convert.ToString(set["tag"]) == "user-boost")) sets.Add(Json.Obj("type", "inline", "tag", "user-boost", "rules", BoostConfiguration.Rules(values)));
            bool customIpRanges = values.DirectIpRanges.Count + values.VpnIpRanges.Count > 0;
            // Order matters. Health-check traffic resolves through VPN DNS and leaves via "vpn",
            // and port 53 is hijacked for DNS. The client's own processes and host ranges go
            // direct. Sniffing then recovers domains before the user lists, with user-vpn checked
            // before user-direct so VPN wins when both match.
            var routes = new List<object>
            {
                Json.Obj("inbound", new[] { "health-check" }, "action", "resolve", "server", "dns-vpn", "strategy", "prefer_ipv4"),
                Json.Obj("inbound", new[] { "health-check" }, "action", "route", "outbound", "vpn"),
                Json.Obj("port", 53, "action", "hijack-dns"),
                me,
                Json.Obj("ip_cidr", IpRouting.HostRanges, "action", "route", "outbound", "direct"),
                Json.Obj("action", "sniff", "sniffer", new[] { "http", "tls", "quic" }, "timeout", "100ms"),
                Json.Obj("rule_set", new[] { "user-vpn" }, "action", "route", "outbound", "vpn"),
                Json.Obj("rule_set", new[] { "user-direct" }, "action", "route", "outbound", "direct")
            };
            // IP-range rules need addresses, so names are resolved first: local domains through
            // direct DNS, all others through VPN DNS.
            if (customIpRanges)
            {
                routes.Add(Json.Obj("domain_suffix", IpRouting.LocalDomains, "action", "resolve", "server", "dns-direct", "strategy", "prefer_ipv4"));
                routes.Add(Json.Obj("domain_suffix", IpRouting.LocalDomains, "invert", true, "action", "resolve", "server", "dns-vpn", "strategy", "prefer_ipv4"));
                routes.Add(Json.Obj("ip_cidr", IpRouting.HostRanges, "action", "route", "outbound", "direct"));
                IpRouting.AddRules(routes, values);
            }
            routes.Add(IpRouting.LanRule(values));
            routes.Add(Json.Obj("domain_suffix", IpRouting.LocalDomains, "action", "route", "outbound", values.LocalNetworkRoute));
            routes.Add(Json.Obj("rule_set", new[] { "games" }, "action", "route", "outbound", "direct"));
            routes.Add(Json.Obj("rule_set", new[] { "ru-domains" }, "action", "route", "outbound", "direct"));
            // Without custom ranges, resolution happens after the domain rules, so only the
            // remaining traffic is resolved for the ru-addresses check, and LanRule is repeated to
            // catch resolved LAN addresses.
            if (!customIpRanges)
            {
                routes.Add(Json.Obj("action", "resolve", "server", "dns-vpn", "strategy", "prefer_ipv4"));
                routes.Add(IpRouting.LanRule(values));
            }
            routes.Add(Json.Obj("rule_set", new[] { "ru-addresses" }, "action", "route", "outbound", "direct"));
            if (developer != null) developer.AddBrowserRoutes(routes);
            var inbounds = new List<object>();
            // Without a TUN inbound, the own-process rule is dropped.
            if (!tun) routes.Remove(me);
            if (tun) inbounds.Add(Json.Obj("type", "tun", "tag", "tun", "interface_name", "VELSAFEN", "address", new[] { "172.29.217.1/30", "fdfe:dcba:9876::1/126" }, "mtu", 1500, "auto_route", true, "strict_route", true, "stack", "mixed"));
            if (testPort > 0) inbounds.Add(Json.Obj("type", "mixed", "tag", "routing-test", "listen", "127.0.0.1", "listen_port", testPort, "users", new[] { Json.Obj("username", "velsafen", "password", testPassword) }));
            if (healthPort > 0) inbounds.Add(Json.Obj("type", "mixed", "tag", "health-check", "listen", "127.0.0.1", "listen_port", healthPort, "users", new[] { Json.Obj("username", "velsafen", "password", testPassword) }));
            var dnsServers = new List<object>();
            var dnsRules = new List<object>();
            // DirectDns gets the possibly null preferences through DnsOptions, while VpnDns falls
            // back to "auto" when preferences is null.
            DirectDns.Add(inbounds, dnsServers, dnsRules, routes, DnsOptions.DirectMode(preferences));
            VpnDns.Add(inbounds, dnsServers, dnsRules, routes, preferences == null ? "auto" : preferences.VpnDnsMode);
            // Converted to a list so BoostConfiguration can append outbounds.
            var actualOutbounds = outbounds.ToList();
            BoostConfiguration.Add(values, actualOutbounds, routes, dnsServers);
            outbounds = actualOutbounds.ToArray();
            dnsServers.Add(Json.Obj("type", "fakeip", "tag", "dns-fake", "inet4_range", "198.18.0.0/15", "inet6_range", "2001:2::/48"));
            // These DNS rules come before the fake IP rule, so the listed names get real answers
            // from direct DNS.
            dnsRules.Add(Json.Obj("domain", new[] { "raw.githubusercontent.com", "api.github.com", "github.com" }, "action", "route", "server", "dns-direct"));
            dnsRules.Add(Json.Obj("domain_suffix", new[] { "local", "lan", "home.arpa" }, "action", "route", "server", "dns-direct"));
            dnsRules.Add(Json.Obj("query_type", new[] { "A", "AAAA" }, "action", "route", "server", "dns-fake"));
            // Unmatched traffic goes to "vpn" and unmatched queries to dns-vpn. Logging is "debug"
            // when there is no TUN. The Clash API listens only on loopback at apiPort and is
            // guarded by secret.
            return Json.Obj(
                "log", Json.Obj("level", tun ? "info" : "debug"),
                "inbounds", inbounds,
                "outbounds", outbounds,
                "route", Json.Obj("auto_detect_interface", true, "find_process", true,
                    "default_domain_resolver", Json.Obj("server", "dns-direct", "strategy", "prefer_ipv4", "timeout", "8s"),
                    "rule_set", sets, "rules", routes, "final", "vpn"),
                "dns", Json.Obj("servers", dnsServers, "rules", dnsRules,
                                                "final", "dns-vpn", "reverse_mapping", true, "strategy", "prefer_ipv4"),
                "experimental", Json.Obj("clash_api", Json.Obj("external_controller", "127.0.0.1:" + apiPort, "secret", secret))
            );
        }
    }
}
