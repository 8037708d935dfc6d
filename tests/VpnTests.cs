// Rules of the VPN engine: DNS choices, resolver chains and the worker's egress.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VelsaFen.Tests
{
    public class VpnTests
    {
        [Fact]
        public void VpnResolverTriesCloudflareThenGoogleThroughTheTunnel()
        {
            var inbounds = new List<object>(); var servers = new List<object>(); var rules = new List<object>(); var routes = new List<object>();
            VpnDns.Add(inbounds, servers, rules, routes);
            var doh = servers.Cast<Dictionary<string, object>>().Where(s => (string)s["type"] == "https").ToArray();
            Assert.Equal(new[] { "dns-vpn-cf", "dns-vpn-google" }, doh.Select(s => (string)s["tag"]));
            Assert.Equal(new[] { "1.1.1.1", "8.8.8.8" }, doh.Select(s => (string)s["server"]));
            Assert.All(doh, s => Assert.Equal("vpn", s["detour"]));
            Assert.Equal("hijack-dns", ((Dictionary<string, object>)routes[0])["action"]);
        }

        [Fact]
        public void DirectResolverUsesNoTunnelAndSystemModeNoPublicResolver()
        {
            var servers = new List<object>();
            DirectDns.Add(new List<object>(), servers, new List<object>(), new List<object>(), "yandex");
            var chosen = servers.Cast<Dictionary<string, object>>().Single(s => (string)s["tag"] == "dns-direct-chosen");
            Assert.Equal("77.88.8.8", chosen["server"]);
            Assert.False(chosen.ContainsKey("detour"));
            servers.Clear();
            DirectDns.Add(new List<object>(), servers, new List<object>(), new List<object>(), "system");
            Assert.DoesNotContain(servers.Cast<Dictionary<string, object>>(), s => (string)s["type"] == "https");
        }

        [Fact]
        public void SystemDnsIsOnlyADirectChoiceAndUnknownModesAreRefused()
        {
            DnsOptions.Validate("system", true);
            DnsOptions.Validate("google", false);
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Validate("system", false));
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Validate("quad9", true));
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Server("quad9", "x", true));
            Assert.Equal(DnsOptions.Providers.Length, DnsOptions.Names.Length);
        }

        [Fact]
        public void WorkerDialsAnAddressServerAsGiven()
        {
            var node = new Node { Tag = "a", Outbound = Json.Obj("server", "203.0.113.7", "server_port", 443, "uuid", "u") };
            var config = Json.Obj("outbounds", new[] { Json.Obj("protocol", "vless", "streamSettings", Json.Obj("network", "tcp")) });
            TransportEgress.Configure(node, config, CancellationToken.None);
            Assert.False(config.ContainsKey("dns"));
        }
        [Fact]
        public void DiscordRepairFindsTheNewestInstalledVersionOfTheChannel()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscordCanary");
            Assert.False(Directory.Exists(root), "a Discord Canary installation is present");
            try
            {
                foreach (string version in new[] { "1.0.9", "1.0.10", "1.0.11" })
                    Directory.CreateDirectory(Path.Combine(root, "app-" + version));
                foreach (string version in new[] { "1.0.9", "1.0.10" })
                    File.WriteAllText(Path.Combine(root, "app-" + version, "DiscordCanary.exe"), "");
                var plan = DiscordRecovery.Discover("canary");
                Assert.Equal("Discord Canary", plan.Title);
                Assert.Equal(Path.Combine(root, "app-1.0.10", "DiscordCanary.exe"), plan.Executable);
                Assert.Throws<InvalidOperationException>(() => DiscordRecovery.Discover("beta"));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}
