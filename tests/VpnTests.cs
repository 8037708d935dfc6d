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
        [Fact]
        public void DirectLookupTakesTheFirstRealAddressAndSyntheticOnlyWhenAllowed()
        {
            byte[] query = Query("example.com");
            byte[] reply = Reply(query, 0, new byte[] { 198, 18, 0, 5 }, new byte[] { 10, 0, 0, 1 });
            Assert.Equal("10.0.0.1", DirectLatency.ParseDns(reply, query).ToString());
            Assert.Equal("198.18.0.5", DirectLatency.ParseDns(reply, query, true).ToString());
            Assert.Throws<FormatException>(() => DirectLatency.ParseDns(Reply(query, 0, new byte[] { 127, 0, 0, 1 }), query));
            Assert.Throws<FormatException>(() => DirectLatency.ParseDns(reply, Query("example.org")));
        }

        internal static byte[] Query(string name, byte type = 1)
        {
            var bytes = new List<byte> { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in name.Split('.')) { bytes.Add((byte)label.Length); bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(label)); }
            bytes.AddRange(new byte[] { 0, 0, type, 0, 1 });
            return bytes.ToArray();
        }

        /// <summary>A reply to query with the given rcode and one A or AAAA record per address.</summary>
        internal static byte[] Reply(byte[] query, byte rcode, params byte[][] addresses)
        {
            var bytes = new List<byte>(query);
            bytes[2] = 0x81; bytes[3] = (byte)(0x80 | rcode); bytes[7] = (byte)addresses.Length;
            foreach (byte[] address in addresses)
                bytes.AddRange(new byte[] { 0xc0, 12, 0, (byte)(address.Length == 4 ? 1 : 28), 0, 1, 0, 0, 0, 60, 0, (byte)address.Length }.Concat(address));
            return bytes.ToArray();
        }
    }
}
