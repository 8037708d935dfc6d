/*
 * Builds the sing-box configuration of a worker or probe engine. Every node's outbound goes in as
 * given, with the developer proxy they chain through in "chain" mode, behind the "vpn" selector
 * that Core.Select switches. An optional password-protected mixed (SOCKS and HTTP) inbound on a
 * loopback port carries the callers' traffic, names are resolved through the given DNS server, and
 * the control API listens on loopback behind the secret.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelsaFen {
    internal static class Configuration {
        internal static Dictionary<string, object> Build(Subscription sub, int apiPort, string secret, string selected, bool useTun, string dns, int proxyPort, Preferences preferences, string proxyPassword) {
            string[] tags = sub.Nodes.Select(n => n.Tag).ToArray();
            var outbounds = sub.Nodes.Select(n => (object)n.Outbound).ToList();
            // Chained nodes carry detour "dev-proxy" (DeveloperProxy.Prepare), so that outbound must exist.
            if (preferences != null && preferences.Developer != null && preferences.Developer.Mode == "chain") outbounds.Add(preferences.Developer.Outbound("dev-proxy"));
            var vpn = Json.Obj("type", "selector", "tag", "vpn", "outbounds", tags, "interrupt_exist_connections", true);
            // Without a known selection the selector starts on its first node.
            if (selected != null && tags.Contains(selected)) vpn["default"] = selected;
            outbounds.Add(vpn);
            var inbounds = new List<object>();
            if (useTun) inbounds.Add(Json.Obj("type", "tun", "tag", "tun", "interface_name", "VELSAFEN", "address", new[] { "172.29.217.1/30" }, "auto_route", true, "stack", "mixed"));
            if (proxyPort > 0) inbounds.Add(Json.Obj("type", "mixed", "tag", "proxy", "listen", "127.0.0.1", "listen_port", proxyPort, "users", new[] { Json.Obj("username", "velsafen", "password", proxyPassword) }));
            return Json.Obj(
                "log", Json.Obj("level", "warn"),
                "inbounds", inbounds,
                "outbounds", outbounds,
                "dns", Json.Obj("servers", new[] { Json.Obj("type", "udp", "tag", "dns-local", "server", dns) }, "final", "dns-local"),
                "route", Json.Obj("final", "vpn", "default_domain_resolver", "dns-local", "auto_detect_interface", useTun),
                "experimental", Json.Obj("clash_api", Json.Obj("external_controller", "127.0.0.1:" + apiPort, "secret", secret)));
        }
    }
}
