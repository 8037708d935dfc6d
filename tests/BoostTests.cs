// BOOST: route discovery and ranking, the Russian catalog, and the multipath wire, its target
// rule, delivery window and parity repair that Мультисвап rests on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelsaFen.Tests
{
    public class BoostTests
    {
        /// <summary>
        /// Fixed 32-byte key (bytes 1 to 32) shared by every encode and decode here; flipping a
        /// single bit of a copy of it is how the foreign-key case is built.
        /// </summary>
        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// A fresh 16-byte session per run; frames carry it, and decoding hands it back for
        /// comparison with MultipathWire.Equal.
        /// </summary>
        static readonly byte[] Session = Guid.NewGuid().ToByteArray();

        /// <summary>
        /// The generator is seeded by the length, so equal lengths give equal bytes: two Bytes(300)
        /// calls return the same payload, which keeps every run repeatable.
        /// </summary>
        static byte[] Bytes(int length) { var random = new Random(length); var b = new byte[length]; random.NextBytes(b); return b; }

        [Fact]
        public void DataFramesFragmentWithinBudgetAndReassemble()
        {
            byte[] payload = Bytes(2500);
            // Arguments in order: key, kind 4, path 1, session, flow 7, sequence 42, payload. The
            // trailing true gives frames that Decode accepts with its default direction, as the
            // reflected-frame case below shows.
            var frames = MultipathWire.Encode(Key, 4, 1, Session, 7, 42, payload, true).ToArray();
            // With at most 1000 payload bytes per frame, 2500 bytes need ceil(2500 / 1000) = 3
            // frames.
            Assert.Equal(3, frames.Length);
            // Each frame adds a fixed 58 bytes around its piece: 2500 + 3 × 58 = 2674 bytes in
            // total.
            Assert.Equal(payload.Length + 3 * 58, frames.Sum(f => f.Length));
            var assembly = new MultipathAssembly(3);
            byte[] joined = null;
            // Fragments are fed last-first, so reassembly must place them by Index rather than by
            // arrival order; joined stays null until the third distinct fragment lands.
            foreach (var data in frames.Reverse())
            {
                MultipathFrame frame = MultipathWire.Decode(Key, data);
                // Every fragment repeats kind, path, flow, sequence and count, so any one of them
                // identifies the packet it belongs to.
                Assert.Equal(4, frame.Kind); Assert.Equal(1, frame.Path); Assert.Equal(7UL, frame.Flow); Assert.Equal(42UL, frame.Sequence); Assert.Equal(3, frame.Count);
                Assert.True(MultipathWire.Equal(Session, frame.Session));
                Assert.True(frame.Payload.Length <= 1000);
                joined = assembly.Add(frame);
            }
            Assert.Equal(payload, joined);
        }

        [Fact]
        public void EmptyPayloadIsOneFrameOfBareOverhead()
        {
            // A zero-length payload still produces a frame, so an empty message crosses the wire
            // like any other.
            var frames = MultipathWire.Encode(Key, 2, 0, Session, 0, 5, new byte[0], true).ToArray();
            Assert.Single(frames);
            Assert.Equal(58, frames[0].Length);
            MultipathFrame pong = MultipathWire.Decode(Key, frames[0]);
            Assert.Equal(1, pong.Count); Assert.Equal(0, pong.Index); Assert.Empty(pong.Payload);
        }

        [Fact]
        public void DecodeRefusesTamperedForeignAndMalformedFrames()
        {
            byte[] frame = MultipathWire.Encode(Key, 4, 0, Session, 3, 9, Bytes(300), true).Single();
            // A 300-byte payload gives a 358-byte frame; stepping by 29 flips bit 0x40 at offsets
            // 0, 29, … 348, thirteen bytes from the header to the tail, and each altered copy must
            // be refused.
            for (int offset = 0; offset < frame.Length; offset += 29)
            {
                var tampered = (byte[])frame.Clone(); tampered[offset] ^= 0x40;
                Assert.Null(MultipathWire.Decode(Key, tampered));
            }
            // A key one bit away from Key must also fail, so acceptance depends on the key and not
            // only on the layout.
            var otherKey = (byte[])Key.Clone(); otherKey[0] ^= 1;
            Assert.Null(MultipathWire.Decode(otherKey, frame));
            // The client's own upward frame reflected back is not a downward frame.
            Assert.Null(MultipathWire.Decode(Key, MultipathWire.Encode(Key, 8, 0, Session, 3, 9, Bytes(300)).Single()));
            // The same upward frame is accepted when Decode's last argument selects that
            // direction.
            Assert.NotNull(MultipathWire.Decode(Key, MultipathWire.Encode(Key, 8, 0, Session, 3, 9, Bytes(300)).Single(), false));
            // A frame one byte short, a 3-byte buffer, and a null frame or null key all come back
            // as null rather than throwing.
            Assert.Null(MultipathWire.Decode(Key, frame.Take(frame.Length - 1).ToArray()));
            Assert.Null(MultipathWire.Decode(Key, new byte[3]));
            Assert.Null(MultipathWire.Decode(Key, null));
            Assert.Null(MultipathWire.Decode(null, frame));
        }

        [Fact]
        public void WindowDeliversEachSequenceOnceAndTakesLateOnesInsideIt()
        {
            var window = new MultipathWindow();
            // Numbers ahead of the highest seen are accepted even with gaps: 1, then 3 while 2 is
            // still missing.
            Assert.True(window.Accept(1));
            Assert.True(window.Accept(3));
            Assert.False(window.Contains(2));
            // 2 arrives late but inside the window, so it is delivered once; the repeat right
            // after is refused.
            Assert.True(window.Accept(2));
            Assert.True(window.Contains(2));
            Assert.False(window.Accept(2));
            // A jump to 2000 is accepted, and 100 still is afterwards because it lies only 1900
            // below the highest number.
            Assert.True(window.Accept(2000));
            Assert.True(window.Accept(100));
            // After 5000, both 2000 and 100 fall out (5000 − 2000 = 3000 and 5000 − 100 = 4900),
            // while 2953 (5000 − 2953 = 2047) is still accepted below; the width therefore lies
            // between 2048 and 3000.
            Assert.True(window.Accept(5000));
            // 2000 and 100 fell out of the window: never delivered again, not even a second time.
            Assert.False(window.Contains(2000));
            Assert.False(window.Accept(100));
            Assert.False(window.Accept(2000));
            Assert.True(window.Accept(2953));
        }

        [Fact]
        public void AssemblyIgnoresForeignAndRepeatedFragments()
        {
            // Built with 2: a fragment claiming Count 3 is ignored, and so is Index 2, which is
            // past the last index (1) of a two-fragment packet.
            var assembly = new MultipathAssembly(2);
            // Each fragment's single payload byte equals its index, so the joined result shows the
            // order the pieces were placed in.
            Func<int, int, MultipathFrame> part = (count, index) => new MultipathFrame { Count = count, Index = index, Payload = new[] { (byte)index } };
            Assert.Null(assembly.Add(part(3, 1)));
            Assert.Null(assembly.Add(part(2, 2)));
            Assert.Null(assembly.Add(part(2, 0)));
            // A repeated index 0 neither counts twice nor completes the packet.
            Assert.Null(assembly.Add(part(2, 0)));
            // Index 1 completes the count of 2, giving bytes 0 then 1 in index order.
            Assert.Equal(new byte[] { 0, 1 }, assembly.Add(part(2, 1)));
            // Once a packet has been delivered, a further fragment of it yields nothing, so a late
            // duplicate is not delivered a second time.
            Assert.Null(assembly.Add(part(2, 1)));
        }

        [Fact]
        public void ParityRebuildsEitherMissingHalf()
        {
            // The halves differ in length (300 and 120), so the test also checks that the shorter
            // one is restored at its own size.
            byte[] odd = Bytes(300), even = Bytes(120);
            var sender = new PacketPairs();
            // The first packet of a pair is held and yields no repair packet yet.
            Assert.Null(sender.Add(7, odd, false, 0));
            RepairPacket parity = sender.Add(8, even, false, 0);
            // The parity carries the pair's first sequence, 7, and a 304-byte body: the longer
            // half (300) plus 4 bytes. The broken-body case below overwrites a 2-byte value at
            // offset 0 of it.
            Assert.True(parity.Parity); Assert.Equal(7UL, parity.Sequence); Assert.Equal(304, parity.Body.Length);
            var lostEven = new PacketPairs();
            Assert.Null(lostEven.Add(7, odd, false, 0));
            // A receiver holding only 7 and the parity rebuilds sequence 8 at its 120 bytes,
            // marked as an ordinary packet.
            RepairPacket rebuilt = lostEven.Add(7, parity.Body, true, 0);
            Assert.Equal(8UL, rebuilt.Sequence); Assert.Equal(even, rebuilt.Body); Assert.False(rebuilt.Parity);
            var lostOdd = new PacketPairs();
            // Parity first, then the even half: the missing 7 is rebuilt at 300 bytes, so the
            // order of parity and data does not matter.
            Assert.Null(lostOdd.Add(7, parity.Body, true, 0));
            rebuilt = lostOdd.Add(8, even, false, 0);
            Assert.Equal(7UL, rebuilt.Sequence); Assert.Equal(odd, rebuilt.Body);
            // A parity body whose lengths do not match its size is refused.
            var broken = (byte[])parity.Body.Clone(); MultipathWire.Put(broken, 0, 500, 2);
            Assert.Null(new PacketPairs().Add(7, broken, true, 0));
        }

        /// <summary>
        /// Three endpoints: de and nl exit at themselves, and de-nl enters at nl and exits at de.
        /// Hosts and passwords are built from the id, which the privacy checks search for.
        /// </summary>
        static BoostConfiguration Routes()
        {
            var config = new BoostConfiguration();
            foreach (var id in new[] { "de", "nl", "de-nl" })
                config.Endpoints.Add(new BoostEndpoint { Id = id, Name = "Узел " + id, Host = id + ".boost.example", Port = 443, Password = "secret-" + id, ProbePort = 19119, Country = id == "nl" ? "NL" : "DE", EntryId = id == "de-nl" ? "nl" : "", ExitId = id == "de-nl" ? "de" : id });
            // Validate runs here, so each test starts from a configuration the profile rules
            // accept.
            config.Validate();
            return config;
        }

        [Fact]
        public async Task DiscoveryPicksTheFastestPathToTheExitAndShowsItWithoutSecrets()
        {
            // Constant delays per endpoint; nl is the fastest at 20 but does not exit at de.
            var delays = new Dictionary<string, double> { { "de", 80 }, { "nl", 20 }, { "de-nl", 30 } };
            var events = new List<string>();
            // Probe and connectivity are passed in as delegates. The probe returns count copies of
            // the endpoint's fixed delay, and connectivity reports both tcp and udp open for every
            // endpoint.
            BoostDiscoveryResult result = await BoostRouteDiscovery.Run(Routes(), true, "", "de", false,
                (e, count, timeout, spacing, token) => Task.FromResult(BoostPathSample.From(e.Id, Enumerable.Repeat(delays[e.Id], count).ToList(), count)),
                (e, token) => Task.FromResult(new BoostConnectivity { tcp = true, udp = true }),
                status => events.Add(Json.Write(status)), CancellationToken.None);
            // Only de (80) and de-nl (30) end at the exit de, so de-nl wins, and its score equals
            // its constant 30.
            Assert.Equal("de-nl", result.Choice.Endpoint.Id);
            Assert.Equal(30, result.Choice.Score);
            // The public view and every status event are serialised and searched for password and
            // host fragments.
            string view = Json.Write(result.PublicView());
            Assert.Contains("\"route\":\"de-nl\"", view);
            Assert.DoesNotContain("secret", view);
            Assert.DoesNotContain("boost.example", view);
            Assert.DoesNotContain(events, e => e.Contains("secret") || e.Contains("boost.example"));
        }

        [Fact]
        public void RankKeepsThePreviousRouteWithinItsMarginAndAddsTheGameLeg()
        {
            BoostConfiguration config = Routes();
            // Each choice has five equal samples of the given delay, plus an optional game leg.
            Func<string, double, int?, AutoRouteChoice> choice = (id, delay, leg) => new AutoRouteChoice { Endpoint = config.Endpoint(id), Sample = BoostPathSample.From(id, Enumerable.Repeat(delay, 5).ToList(), 5), GameLeg = leg };
            // With previous route de, de at 47 stays ahead of nl at 40 (7 apart); at 49 (9 apart)
            // nl takes first place, so the keep margin lies between those gaps.
            Assert.Equal("de", AutoRoutePicker.Rank(new[] { choice("nl", 40, null), choice("de", 47, null) }, "de")[0].Endpoint.Id);
            Assert.Equal("nl", AutoRoutePicker.Rank(new[] { choice("nl", 40, null), choice("de", 49, null) }, "de")[0].Endpoint.Id);
            // With no previous route, the game legs are added: nl 40 + 30 = 70 against de 49 + 5 =
            // 54, so de ranks first.
            Assert.Equal("de", AutoRoutePicker.Rank(new[] { choice("nl", 40, 30), choice("de", 49, 5) }, "")[0].Endpoint.Id);
            // A choice whose sample list is empty is dropped instead of ranked.
            Assert.Single(AutoRoutePicker.Rank(new[] { choice("nl", 40, null), new AutoRouteChoice { Endpoint = config.Endpoint("de"), Sample = BoostPathSample.From("de", new List<double>(), 5) } }, ""));
        }

        [Fact]
        public async Task CatalogFallsBackToShippedListsAndCachesAValidUpdate()
        {
            // A unique temporary folder per run, removed in the finally block.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), cache = Path.Combine(folder, "catalog.json");
            try
            {
                // With no cache file, Load returns the shipped lists, marked by Updated being
                // DateTime.MinValue.
                RouteCatalog shipped = RouteCatalog.Load(cache);
                Assert.Equal(DateTime.MinValue, shipped.Updated);
                Assert.True(RouteCatalog.EntryCount(shipped.Addresses) >= 100);
                Assert.True(RouteCatalog.EntryCount(shipped.Domains) >= 20);
                // The download is built by reserialising the shipped lists with one IPv6 prefix
                // added after an existing entry, so a valid update is exactly one address longer.
                string domains = Json.Write(shipped.Domains), addresses = Json.Write(shipped.Addresses).Replace("\"2.60.0.0/14\"", "\"2.60.0.0/14\",\"2a00:1fa0::/29\"");
                // The fetch delegate serves the address list for paths starting "geoip" and the
                // domain list otherwise; success writes the cache that the next Load reads.
                Assert.True(await RouteCatalog.Update(CancellationToken.None, true, cache, (path, token) => Task.FromResult(path.StartsWith("geoip") ? addresses : domains)));
                RouteCatalog updated = RouteCatalog.Load(cache);
                Assert.Equal(RouteCatalog.EntryCount(shipped.Addresses) + 1, RouteCatalog.EntryCount(updated.Addresses));
                Assert.Equal("updated", RouteCatalog.Status(cache)["result"]);
                // A broken download keeps the cached lists and records the error.
                Assert.False(await RouteCatalog.Update(CancellationToken.None, true, cache, (path, token) => Task.FromResult(path.StartsWith("geoip") ? "{\"version\":2,\"rules\":[{\"ip_cidr\":[\"1.0.0.0/4\"]}]}" : domains)));
                // The lone /4 entry fails validation, so the cache keeps the count of the earlier
                // valid update.
                Assert.Equal(RouteCatalog.EntryCount(updated.Addresses), RouteCatalog.EntryCount(RouteCatalog.Load(cache).Addresses));
                Assert.Equal("error", RouteCatalog.Status(cache)["result"]);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void CatalogValidationRefusesForeignShapes()
        {
            // list(n) makes n distinct /16 entries under 10.x: 120 entries clear the floor, 99 do
            // not.
            Func<int, string> list = count => string.Join(",", Enumerable.Range(0, count).Select(i => "\"10." + i + ".0.0/16\""));
            string many = list(120);
            // A second argument of true validates an address list; false, in the last case,
            // validates a domain list.
            Assert.NotNull(RouteCatalog.Validate("{\"version\":2,\"rules\":[{\"ip_cidr\":[" + many + "]}]}", true));
            // Each refusal changes one thing from the accepted document: version 1, a domain key
            // mixed into the address rule, one extra /7 entry, then only 99 entries.
            Assert.Throws<InvalidDataException>(() => RouteCatalog.Validate("{\"version\":1,\"rules\":[{\"ip_cidr\":[" + many + "]}]}", true));
            Assert.Throws<InvalidDataException>(() => RouteCatalog.Validate("{\"version\":2,\"rules\":[{\"ip_cidr\":[" + many + "],\"domain\":[\"a.ru\"]}]}", true));
            Assert.Throws<InvalidDataException>(() => RouteCatalog.Validate("{\"version\":2,\"rules\":[{\"ip_cidr\":[" + many + ",\"10.0.0.0/7\"]}]}", true));
            Assert.Throws<InvalidDataException>(() => RouteCatalog.Validate("{\"version\":2,\"rules\":[{\"ip_cidr\":[" + list(99) + "]}]}", true));
            // A suffix list containing a name with an underscore is refused with
            // InvalidOperationException instead.
            Assert.Throws<InvalidOperationException>(() => RouteCatalog.Validate("{\"version\":2,\"rules\":[{\"domain_suffix\":[\"ru\",\"Bad_Name.ru\"]}]}", false));
        }

        [Fact]
        public void PublicTargetAdmitsOnlyPublicAddressesWithAPort()
        {
            Func<string, int, byte[]> socks = (ip, port) => { var a = System.Net.IPAddress.Parse(ip).GetAddressBytes(); return new[] { (byte)(a.Length == 4 ? 1 : 4) }.Concat(a).Concat(new[] { (byte)(port >> 8), (byte)port }).Concat(new byte[] { 1, 2, 3 }).ToArray(); };
            Assert.True(MultipathWire.PublicTarget(socks("8.8.8.8", 53)));
            Assert.True(MultipathWire.PublicTarget(socks("2a00:1450::1", 443)));
            // Port 0, loopback, a private range and a link-local IPv6 address are refused even
            // with a complete address.
            Assert.False(MultipathWire.PublicTarget(socks("8.8.8.8", 0)));
            Assert.False(MultipathWire.PublicTarget(socks("127.0.0.1", 19119)));
            Assert.False(MultipathWire.PublicTarget(socks("192.168.1.1", 53)));
            Assert.False(MultipathWire.PublicTarget(socks("fe80::1", 53)));
            // Type 3 with the name "a.b" is refused, and an IPv4 type followed by only two address
            // bytes is too short.
            Assert.False(MultipathWire.PublicTarget(new byte[] { 3, 3, 97, 46, 98, 0, 53 }));
            Assert.False(MultipathWire.PublicTarget(new byte[] { 1, 8, 8 }));
        }

        [Fact]
        public void OverlayWaitsAfterFirstSightAndShowsAStateOnce()
        {
            var schedule = new OverlaySchedule();
            // A state first seen at 0 is not shown at 9999 but is shown at 10000.
            Assert.False(schedule.ShouldPresent("42:1", "connected|boost", 0, false));
            Assert.False(schedule.ShouldPresent("42:1", "connected|boost", 9999, false));
            Assert.True(schedule.ShouldPresent("42:1", "connected|boost", 10000, false));
            // The same state is not shown twice, while a changed state at 21000 is shown at once,
            // because the key's first sight lies well past the wait.
            Assert.False(schedule.ShouldPresent("42:1", "connected|boost", 20000, false));
            Assert.True(schedule.ShouldPresent("42:1", "degraded|boost", 21000, false));
            // The shortcut shows at once, even a state already shown.
            Assert.True(schedule.ShouldPresent("7:1", "connected|vpn", 0, true));
            Assert.True(schedule.ShouldPresent("42:1", "degraded|boost", 22000, true));
        }

        [Fact]
        public void BoostProfileChecksTheRouteGraphAndMultipathKeyAndHidesSecrets()
        {
            // The serialised profile lists the route ids but no passwords or hosts.
            string view = Json.Write(Routes().PublicView());
            Assert.Contains("\"de-nl\"", view);
            Assert.DoesNotContain("secret", view);
            Assert.DoesNotContain("boost.example", view);
            BoostConfiguration config = Routes();
            // de-nl's entry is made equal to its exit de, which Validate refuses.
            config.Endpoints[2].EntryId = "de";
            Assert.Throws<InvalidOperationException>(() => config.Validate());
            config = Routes();
            // Only the byte count differs: a 16-byte multipath key is refused, while a 32-byte one
            // passes and makes the endpoint MultipathReady.
            config.Endpoints[0].MultipathKey = Convert.ToBase64String(new byte[16]);
            Assert.Throws<InvalidOperationException>(() => config.Validate());
            config.Endpoints[0].MultipathKey = Convert.ToBase64String(new byte[32]);
            config.Validate();
            Assert.True(config.Endpoints[0].MultipathReady);
        }

        [Fact]
        public void GameSessionStopsOnlyAfterTenSecondsOfUnbrokenAbsence()
        {
            var session = new BoostGameSession();
            // A fixed start time; every call below passes start plus some seconds.
            var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            session.Begin("730", "Counter-Strike 2");
            // Before Started, absence never stops the session, even at 60 s.
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(60)));
            session.Started();
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start));
            // The executable is seen at 1 s; absence from 2 s onward starts the count.
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Executable, start.AddSeconds(1)));
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(2)));
            // A library "running" report no longer counts once the executable was seen.
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.SteamRunning, start.AddSeconds(11)));
            // At 12 s the absence has lasted 12 − 2 = 10 s unbroken, so a stop is due.
            Assert.True(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(12)));
            // Seeing the executable at 13 s resets the count: 14 s to 23 s is only 9 s.
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Executable, start.AddSeconds(13)));
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(14)));
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(23)));
            // Once BeginStop is called for the game, later absence no longer asks for a stop.
            session.BeginStop("730");
            Assert.False(session.ShouldStopAfterExit(BoostGameActivity.Absent, start.AddSeconds(30)));
        }

        [Fact]
        public void PolicyMarkerAnswersNoContent()
        {
            // The marker listens on a loopback port that it reports; both marker and client are
            // disposed at the end.
            using (var marker = new BoostPolicyMarker())
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, marker.Port);
                var request = System.Text.Encoding.ASCII.GetBytes("GET /boost-policy HTTP/1.1\r\nHost: x\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                // Only the first reply line is checked, and it must carry status 204.
                Assert.StartsWith("HTTP/1.1 204", new StreamReader(client.GetStream()).ReadLine());
            }
        }

        [Fact]
        public async Task CoverThatTimesOutIsBlockedInsteadOfFetchedAgain()
        {
            // Counts calls to the fetch delegate.
            int fetches = 0;
            // HttpClient reports its own timeout as a cancellation while the caller's token is not cancelled.
            var covers = new SteamCoverCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                (id, token) => { fetches++; throw new TaskCanceledException(); });
            // The first Get times out and returns null; the second returns null without calling
            // the fetch, leaving fetches at 1.
            Assert.Null(await covers.Get("4120", CancellationToken.None));
            Assert.Null(await covers.Get("4120", CancellationToken.None));
            Assert.Equal(1, fetches);
        }

    }
}
