// Rules of the VPN engine: worker configuration, sampling, recovery, DNS choices and checks, exit probe, proxy modes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelsaFen.Tests
{
    /// <summary>
    /// Tests call the engine's static builders, parsers and policies with hand-made inputs. The
    /// configurations they return are Dictionary&lt;string, object&gt; trees that are inspected by
    /// casting.
    /// </summary>
    public class VpnTests
    {
        [Fact]
        public void VpnResolverTriesCloudflareThenGoogleThroughTheTunnel()
        {
            // The four lists are filled by VpnDns.Add; only servers and routes are read here.
            var inbounds = new List<object>(); var servers = new List<object>(); var rules = new List<object>(); var routes = new List<object>();
            VpnDns.Add(inbounds, servers, rules, routes);
            // Only servers of type "https" are counted, and their list order is the order the test
            // expects.
            var doh = servers.Cast<Dictionary<string, object>>().Where(s => (string)s["type"] == "https").ToArray();
            Assert.Equal(new[] { "dns-vpn-cf", "dns-vpn-google" }, doh.Select(s => (string)s["tag"]));
            Assert.Equal(new[] { "1.1.1.1", "8.8.8.8" }, doh.Select(s => (string)s["server"]));
            // A detour of "vpn" sends these lookups out through the vpn outbound.
            Assert.All(doh, s => Assert.Equal("vpn", s["detour"]));
            Assert.Equal("hijack-dns", ((Dictionary<string, object>)routes[0])["action"]);
        }

        [Fact]
        public void DirectResolverUsesNoTunnelAndSystemModeNoPublicResolver()
        {
            var servers = new List<object>();
            // With this mode the chosen direct server is 77.88.8.8. It has no detour key, so it is
            // dialed outside the tunnel.
            DirectDns.Add(new List<object>(), servers, new List<object>(), new List<object>(), "yandex");
            var chosen = servers.Cast<Dictionary<string, object>>().Single(s => (string)s["tag"] == "dns-direct-chosen");
            Assert.Equal("77.88.8.8", chosen["server"]);
            Assert.False(chosen.ContainsKey("detour"));
            servers.Clear();
            DirectDns.Add(new List<object>(), servers, new List<object>(), new List<object>(), "system");
            // In "system" mode no https server is added at all.
            Assert.DoesNotContain(servers.Cast<Dictionary<string, object>>(), s => (string)s["type"] == "https");
        }

        [Fact]
        public void SystemDnsIsOnlyADirectChoiceAndUnknownModesAreRefused()
        {
            // "system" passes with the flag true and is refused with false, while "google" passes
            // with false; an unknown mode is refused either way.
            DnsOptions.Validate("system", true);
            DnsOptions.Validate("google", false);
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Validate("system", false));
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Validate("quad9", true));
            // Server applies the same refusal to an unknown mode.
            Assert.Throws<InvalidOperationException>(() => DnsOptions.Server("quad9", "x", true));
        }

        [Fact]
        public void WorkerDialsAnAddressServerAsGiven()
        {
            var node = new Node { Tag = "a", Outbound = Json.Obj("server", "203.0.113.7", "server_port", 443, "uuid", "u") };
            var config = Json.Obj("outbounds", new[] { Json.Obj("protocol", "vless", "streamSettings", Json.Obj("network", "tcp")) });
            // For a server given as an IP literal, Configure leaves the worker's configuration
            // without a dns section.
            TransportEgress.Configure(node, config, CancellationToken.None);
            Assert.False(config.ContainsKey("dns"));
        }

        [Fact]
        public void DiscordRepairFindsTheNewestInstalledVersionOfTheChannel()
        {
            // The test works in the real local application data folder and stops if that folder
            // exists, because the finally block deletes it whole.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscordCanary");
            Assert.False(Directory.Exists(root), "a Discord Canary installation is present");
            try
            {
                // Three version folders are made, but 1.0.11 gets no executable. Of the two with
                // one, 1.0.10 must win even though "1.0.9" sorts after "1.0.10" as text, so
                // versions are compared as versions.
                foreach (string version in new[] { "1.0.9", "1.0.10", "1.0.11" })
                    Directory.CreateDirectory(Path.Combine(root, "app-" + version));
                foreach (string version in new[] { "1.0.9", "1.0.10" })
                    File.WriteAllText(Path.Combine(root, "app-" + version, "DiscordCanary.exe"), "");
                var plan = DiscordRecovery.Discover("canary");
                Assert.Equal("Discord Canary", plan.Title);
                Assert.Equal(Path.Combine(root, "app-1.0.10", "DiscordCanary.exe"), plan.Executable);
                // A channel name Discover does not know is refused.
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

        [Fact]
        public void WorkerConfigurationChainsNodesThroughTheDeveloperProxyBehindTheVpnSelector()
        {
            var sub = new Subscription();
            // Each node's outbound already carries the detour "dev-proxy", as in chain mode.
            foreach (string tag in new[] { "a", "b" }) sub.Nodes.Add(new Node { Tag = tag, Outbound = Json.Obj("type", "vless", "tag", tag, "server", tag + ".example", "detour", "dev-proxy") });
            var preferences = new Preferences { Developer = new DeveloperProxy { Mode = "chain", Host = "proxy.example", Port = 3128 } };
            var config = Configuration.Build(sub, 9090, "secret", "b", false, "192.0.2.53", 1080, preferences, "pw");
            var outbounds = ((IEnumerable<object>)config["outbounds"]).Cast<Dictionary<string, object>>().ToArray();
            // The nodes come first in subscription order, then the developer proxy, then the vpn
            // selector last.
            Assert.Equal(new[] { "a", "b", "dev-proxy", "vpn" }, outbounds.Select(o => (string)o["tag"]));
            // The node's outbound dictionary is placed in the configuration as the same object,
            // not a copy.
            Assert.Same(sub.Nodes[0].Outbound, outbounds[0]);
            // The selector lists node tags only; dev-proxy is not a choice.
            Assert.Equal(new[] { "a", "b" }, (string[])outbounds[3]["outbounds"]);
            Assert.Equal("b", outbounds[3]["default"]);
            var inbound = (Dictionary<string, object>)((IEnumerable<object>)config["inbounds"]).Single();
            Assert.Equal("mixed", inbound["type"]);
            Assert.Equal(1080, inbound["listen_port"]);
            var user = ((Dictionary<string, object>[])inbound["users"]).Single();
            Assert.Equal("velsafen", user["username"]); Assert.Equal("pw", user["password"]);
            // Traffic that matches no rule ends at the vpn selector.
            Assert.Equal("vpn", ((Dictionary<string, object>)config["route"])["final"]);
            var api = (Dictionary<string, object>)((Dictionary<string, object>)config["experimental"])["clash_api"];
            Assert.Equal("127.0.0.1:9090", api["external_controller"]); Assert.Equal("secret", api["secret"]);
            // The dns section is checked through its serialized text.
            Assert.Contains("\"server\":\"192.0.2.53\"", Json.Write(config["dns"]));
        }

        [Fact]
        public void ProbeConfigurationHasNoInboundWithoutPortAndStartsOnTheFirstNodeForAnUnknownTag()
        {
            var sub = new Subscription();
            sub.Nodes.Add(new Node { Tag = "a", Outbound = Json.Obj("type", "vless", "tag", "a") });
            // Port 0 and a null password give no inbound. The tag "gone" names no node.
            var config = Configuration.Build(sub, 9090, "secret", "gone", false, "192.0.2.53", 0, new Preferences { Developer = new DeveloperProxy() }, null);
            Assert.Empty((IEnumerable<object>)config["inbounds"]);
            var outbounds = ((IEnumerable<object>)config["outbounds"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(new[] { "a", "vpn" }, outbounds.Select(o => (string)o["tag"]));
            // With the default tag unknown, the selector gets no default key.
            Assert.False(outbounds[1].ContainsKey("default"));
        }

        [Fact]
        public void TunnelMeasurementTakesMedianJitterAndFailuresAndNothingWhenAllFail()
        {
            // Three samples: 100 ms, a failure, then 130 ms.
            var delays = new Queue<int?>(new int?[] { 100, null, 130 });
            // The delegate is called once per sample, and Dequeue throws if more than three are
            // taken. The two successes give a median of 115, a jitter of 130 − 100 = 30, and one
            // failure.
            var m = TunnelSampling.Measure("a", ct => Task.FromResult(delays.Dequeue()), CancellationToken.None).Result;
            Assert.Equal("a", m.Tag);
            Assert.Equal(115, m.Milliseconds);
            Assert.Equal(30, m.Jitter);
            Assert.Equal(1, m.Failed);
            // When every sample fails, the result is null instead of a measurement.
            Assert.Null(TunnelSampling.Measure("a", ct => Task.FromResult<int?>(null), CancellationToken.None).Result);
        }

        [Fact]
        public void SelectionSwitchesOnlyAfterTwoClearWinsOfOneChallengerAndFiveMinutes()
        {
            var policy = new SelectionPolicy();
            var start = new DateTime(2026, 1, 1);
            // Connected starts the clock that the five-minute rule is measured from.
            policy.Connected(start);
            var current = new Measurement { Tag = "cur", Milliseconds = 300 };
            var close = new Measurement { Tag = "near", Milliseconds = 250 };
            var fast = new Measurement { Tag = "fast", Milliseconds = 200 };
            // At one minute the current server is kept.
            Assert.Same(current, policy.Choose(new[] { current, close }, "cur", start.AddMinutes(1)));
            Assert.Same(current, policy.Choose(new[] { current, fast }, "cur", start.AddMinutes(2)));
            // The second win of fast at three minutes records it as Challenger, but before five
            // minutes the current server still stays.
            Assert.Same(current, policy.Choose(new[] { current, fast }, "cur", start.AddMinutes(3)));
            Assert.Equal("fast", policy.Challenger);
            // At six minutes, after two wins by the same challenger, fast is chosen.
            Assert.Same(fast, policy.Choose(new[] { current, fast }, "cur", start.AddMinutes(6)));
            // When the current tag is among no measurements, the faster one is returned at once:
            // 200 over 250.
            Assert.Same(fast, policy.Choose(new[] { close, fast }, "gone", start.AddMinutes(6)));
        }

        [Fact]
        public void RecoveryBlamesRouterThenWorkerThenNetworkAndTheServerOnlyWhenDirectWorks()
        {
            // Classify takes six check results and a count, and these cases trace which
            // combination yields which cause.
            Assert.Equal(RecoveryCause.Router, RecoveryDecision.Classify(false, false, false, false, false, false, 9));
            Assert.Equal(RecoveryCause.Worker, RecoveryDecision.Classify(false, true, false, false, false, false, 9));
            Assert.Equal(RecoveryCause.Offline, RecoveryDecision.Classify(false, true, true, true, false, false, 9));
            Assert.Equal(RecoveryCause.Unconfirmed, RecoveryDecision.Classify(true, true, true, true, false, false, 1));
            Assert.Equal(RecoveryCause.Dns, RecoveryDecision.Classify(true, true, true, true, true, false, 2));
            Assert.Equal(RecoveryCause.Unconfirmed, RecoveryDecision.Classify(true, true, true, true, true, true, 2));
            // This case and the next differ only in the fourth flag: false gives Unconfirmed and
            // true gives Server, so that check must pass before the server is blamed.
            Assert.Equal(RecoveryCause.Unconfirmed, RecoveryDecision.Classify(true, true, true, false, false, true, 2));
            Assert.Equal(RecoveryCause.Server, RecoveryDecision.Classify(true, true, true, true, false, true, 2));
            // The cause decides what is rebuilt: Router rebuilds the router, Dns rebuilds the
            // worker, and Offline rebuilds no worker.
            Assert.True(RecoveryDecision.RecreateRouter(RecoveryCause.Router));
            Assert.True(RecoveryDecision.RecreateWorker(RecoveryCause.Dns));
            Assert.False(RecoveryDecision.RecreateWorker(RecoveryCause.Offline));
        }

        [Fact]
        public void RecoveryBudgetAllowsThreeRepairsInTenMinutes()
        {
            // The budget keeps the times of past repairs and counts those that fall within ten
            // minutes.
            var budget = new RecoveryBudget();
            var start = new DateTime(2026, 1, 1);
            Assert.True(budget.TryRepair(start));
            Assert.True(budget.TryRepair(start.AddMinutes(2)));
            Assert.True(budget.TryRepair(start.AddMinutes(4)));
            // Repairs at 0, 2 and 4 minutes are all within ten minutes of minute 9, so a fourth is
            // refused.
            Assert.False(budget.TryRepair(start.AddMinutes(9)));
            // At minute 10 the repair at 0 no longer counts, leaving 2 and 4, so one more is
            // allowed. At 11, the repairs at 2, 4 and 10 fill the budget again.
            Assert.True(budget.TryRepair(start.AddMinutes(10)));
            Assert.False(budget.TryRepair(start.AddMinutes(11)));
        }

        [Fact]
        public void RankingSamplesTheChallengerAndOneMoreBeforeTheCurrentServer()
        {
            // The challenger "c" comes first, then one other tag ("b" when the last argument is
            // 1), with the current server always last.
            Assert.Equal(new[] { "c", "b", "cur" }, ConnectionStability.RankingTags("cur", new[] { "a", "b", "c" }, "c", 1));
            // With no challenger and 0, the first two tags "a" and "b" are taken.
            Assert.Equal(new[] { "a", "b", "cur" }, ConnectionStability.RankingTags("cur", new[] { "a", "b", "c" }, null, 0));
            // With no other tags, only the current server is ranked.
            Assert.Equal(new[] { "cur" }, ConnectionStability.RankingTags("cur", new string[0], "c", 0));
        }

        [Fact]
        public void RefreshedServersKeepTheirTagsAndProfileKeyIgnoresTagsAndOrder()
        {
            var previous = new Subscription();
            previous.Nodes.Add(new Node { Name = "A", Tag = "node-7", Outbound = Json.Obj("type", "vless", "tag", "node-7", "server", "a.example", "server_port", 443, "uuid", "u") });
            var refreshed = new Subscription();
            refreshed.Nodes.Add(new Node { Name = "B", Tag = "node-1", Outbound = Json.Obj("type", "vless", "tag", "node-1", "server", "b.example", "server_port", 443, "uuid", "u") });
            refreshed.Nodes.Add(new Node { Name = "A", Tag = "node-2", Outbound = Json.Obj("type", "vless", "tag", "node-2", "server", "a.example", "server_port", 443, "uuid", "u") });
            // The refreshed node matching the previous node-7 gets that tag back, in both Tag and
            // the outbound's "tag" key. The new node's tag starts with "updated-".
            var kept = ConnectionStability.PreserveTags(refreshed, previous);
            Assert.Equal("node-7", kept.Nodes[1].Tag);
            Assert.Equal("node-7", kept.Nodes[1].Outbound["tag"]);
            Assert.StartsWith("updated-", kept.Nodes[0].Tag);
            // The current node counts as unchanged because the refreshed subscription still holds
            // its server.
            Assert.True(ConnectionStability.CurrentUnchanged(previous.Nodes[0], refreshed));
            // ProfileKey stays equal even though the two subscriptions differ in tags.
            Assert.Equal(ConnectionStability.ProfileKey(refreshed), ConnectionStability.ProfileKey(kept));
        }

        [Fact]
        public void RouterConfigurationOrdersUserListsBeforeRussianDirectRulesAndSendsTheRestToTheVpn()
        {
            // With "system" for direct lookups no dns-direct- server is built, and "google" makes
            // the chosen vpn server 8.8.8.8.
            var preferences = new Preferences { DirectDnsMode = "system", VpnDnsMode = "google" };
            var config = SmartRouting.Build(9090, "secret", false, "192.0.2.53", new object[] { Json.Obj("type", "direct", "tag", "direct") }, new List<object>(), 0, null, null, 0, preferences);
            var route = (Dictionary<string, object>)config["route"];
            var rules = ((List<object>)route["rules"]).Cast<Dictionary<string, object>>().ToList();
            // at gives the index of the first rule naming the set, or -1 when no rule does.
            Func<string, int> at = set => rules.FindIndex(r => r.ContainsKey("rule_set") && ((string[])r["rule_set"]).Contains(set));
            Assert.True(at("user-vpn") < at("user-direct") && at("user-direct") < at("games") && at("games") < at("ru-domains") && at("ru-domains") < at("ru-addresses"));
            Assert.Equal("vpn", route["final"]);
            // These preferences produce no rule matched by process path.
            Assert.DoesNotContain(rules, r => r.ContainsKey("process_path_regex"));
            var dns = (Dictionary<string, object>)config["dns"];
            var servers = ((List<object>)dns["servers"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal("8.8.8.8", servers.Single(x => (string)x["tag"] == "dns-vpn-chosen")["server"]);
            Assert.DoesNotContain(servers, x => ((string)x["tag"]).StartsWith("dns-direct-"));
            Assert.Equal("dns-vpn", dns["final"]);
        }

        [Fact]
        public void ResolverCheckReadsTheAnswerOfALocalResolverPort()
        {
            // A UDP socket on loopback acts as the resolver; port 0 lets the system pick a free
            // port.
            using (var resolver = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                int port = ((System.Net.IPEndPoint)resolver.Client.LocalEndPoint).Port;
                // It answers exactly one query, with 203.0.113.9.
                var serve = Task.Run(() => { var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0); byte[] q = resolver.Receive(ref from); byte[] r = Reply(q, 0, new byte[] { 203, 0, 113, 9 }); resolver.Send(r, r.Length, from); });
                var answer = NetworkChecks.Resolve(port, "www.microsoft.com", CancellationToken.None).Result;
                // Waiting on serve after the result surfaces any failure in the serving task.
                serve.Wait();
                Assert.True(answer.Responded);
                Assert.Equal("203.0.113.9", answer.Addresses.Single().ToString());
            }
            // Port 0 gives the code "not_running".
            Assert.Equal("not_running", NetworkChecks.Resolve(0, "example.com", CancellationToken.None).Result.Code);
        }

        [Fact]
        public void ResolverAnswerWithASyntheticAddressOrAFailureCodeIsNotAnAnswer()
        {
            byte[] query = NetworkChecks.Question("example.com");
            Assert.Equal("synthetic", NetworkChecks.ParseDns(Reply(query, 0, new byte[] { 1, 2, 3, 4 }, new byte[] { 198, 19, 0, 1 }), query).Code);
            // Rcode 3 gives "nxdomain", and rcode 2 counts as no response.
            Assert.Equal("nxdomain", NetworkChecks.ParseDns(Reply(query, 3), query).Code);
            Assert.False(NetworkChecks.ParseDns(Reply(query, 2), query).Responded);
            byte[] other = NetworkChecks.Question("example.org");
            // A reply whose question differs from the one asked throws.
            Assert.Throws<FormatException>(() => NetworkChecks.ParseDns(Reply(query, 0), other));
        }

        [Fact]
        public void ExitAddressIsTheLastTraceIpAndNeverAPrivateOrSyntheticOne()
        {
            Assert.Equal("203.0.113.5", ExitAddressProbe.Parse("fl=1\nip=192.0.2.1\nip=203.0.113.5\nloc=NL\n"));
            // A bare address with no key is accepted as well.
            Assert.Equal("2001:db8::1", ExitAddressProbe.Parse("2001:db8::1"));
            // Each of these private, shared, synthetic, loopback or unique-local addresses gives
            // null.
            foreach (string address in new[] { "10.1.2.3", "172.20.0.1", "192.168.1.1", "100.64.0.1", "198.18.0.1", "127.0.0.1", "fd00::1" })
                Assert.Null(ExitAddressProbe.Parse(address));
            // A trace with no ip= line gives null.
            Assert.Null(ExitAddressProbe.Parse("fl=1\nloc=NL\n"));
        }

        [Fact]
        public void XrayWorkerGetsAPasswordSocksInboundAndTheNodesVlessTransport()
        {
            var node = new Node { Tag = "a", Outbound = Json.Obj("server", "a.example", "server_port", 443, "uuid", "id-1", "flow", "xtls-rprx-vision",
                "transport", Json.Obj("type", "ws", "path", "/x"), "tls", Json.Obj("enabled", true, "server_name", "cdn.example", "reality", Json.Obj("enabled", true, "public_key", "pk", "short_id", "01"))) };
            // The assertions match exact serialized fragments, so they depend on the key order
            // Build writes.
            var text = Json.Write(XrayConfiguration.Build(node, 1080, "pw"));
            Assert.Contains("\"port\":1080,\"protocol\":\"socks\",\"settings\":{\"auth\":\"password\",\"accounts\":[{\"user\":\"velsafen\",\"pass\":\"pw\"}],\"udp\":true}", text);
            Assert.Contains("\"users\":[{\"id\":\"id-1\",\"encryption\":\"none\",\"flow\":\"xtls-rprx-vision\"}]", text);
            Assert.Contains("\"network\":\"ws\",\"wsSettings\":{\"path\":\"/x\"}", text);
            Assert.Contains("\"security\":\"reality\",\"realitySettings\":{\"serverName\":\"cdn.example\",\"publicKey\":\"pk\",\"shortId\":\"01\"}", text);
            // Without a uuid, Build refuses the node.
            node.Outbound.Remove("uuid");
            Assert.Throws<InvalidOperationException>(() => XrayConfiguration.Build(node, 1080, "pw"));
        }

        [Fact]
        public void DeveloperProxyChainsEveryNodeOrReplacesThemAndChecksSocksCredentials()
        {
            var sub = new Subscription();
            sub.Nodes.Add(new Node { Name = "A", Tag = "a", Outbound = Json.Obj("type", "vless", "tag", "a") });
            // Chain mode returns new nodes with the detour "dev-proxy". The original outbound
            // gains no detour key, so the nodes are copied before the change.
            var chained = new DeveloperProxy { Mode = "chain", Host = "proxy.example", Port = 3128 }.Prepare(sub);
            Assert.Equal("dev-proxy", chained.Nodes.Single().Outbound["detour"]);
            Assert.False(sub.Nodes[0].Outbound.ContainsKey("detour"));
            // Http mode replaces the nodes with a single node tagged "dev-proxy".
            var http = new DeveloperProxy { Mode = "http", Host = "proxy.example", Port = 3128 }.Prepare(sub);
            Assert.Equal("dev-proxy", http.Nodes.Single().Tag);
            // A default proxy returns the very same subscription.
            Assert.Same(sub, new DeveloperProxy().Prepare(sub));
            // A socks5 proxy with a username and no password is refused, as is browsers mode given
            // only a path.
            Assert.Throws<InvalidOperationException>(() => new DeveloperProxy { Mode = "chain", Protocol = "socks5", Host = "proxy.example", Username = "u" }.Validate());
            Assert.Throws<InvalidOperationException>(() => new DeveloperProxy { Mode = "browsers", Host = "proxy.example", Browsers = new[] { "C:\\chrome.exe" } }.Validate());
        }

        /// <summary>
        /// Builds a DNS question: a 12-byte header with one question, the name as length-prefixed
        /// labels ending in a zero byte, then the type and class 1.
        /// </summary>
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
            // Byte 2 sets the response and recursion-desired bits, and byte 3 sets
            // recursion-available plus the rcode. Byte 7 is the answer count's low byte, so at
            // most 255 records fit.
            bytes[2] = 0x81; bytes[3] = (byte)(0x80 | rcode); bytes[7] = (byte)addresses.Length;
            foreach (byte[] address in addresses)
                bytes.AddRange(new byte[] { 0xc0, 12, 0, (byte)(address.Length == 4 ? 1 : 28), 0, 1, 0, 0, 0, 60, 0, (byte)address.Length }.Concat(address));
            return bytes.ToArray();
        }
    }
}
