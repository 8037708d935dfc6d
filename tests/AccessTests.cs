// Rules of the service-access area: subscriptions and server keys, the profile cache, node history,
// update paths and error capture from core logs.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VelsaFen.Tests
{
    public class AccessTests
    {
        /// <summary>
        /// A fixed instant, so that the timestamps inside the log lines never decide whether a line
        /// counts.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void FailureLineNamesItsDestination()
        {
            // Observe takes a core name, one log line and a time, and returns the failed
            // destination or null; LastScope then tells how that destination was classed.
            var capture = new ConnectionErrorCapture();
            Assert.Equal("203.0.113.7:443", capture.Observe("core", "+0000 2026-12-15 12:00:00 ERROR [1234567 5.0s] connection: open outbound connection: dial tcp 203.0.113.7:443: i/o timeout", Now));
            Assert.Equal("remote", capture.LastScope);
            // A failed name lookup gives just the name, with no port, and the line needs no
            // leading timestamp.
            Assert.Equal("example.org", capture.Observe("core", "ERROR [7654321 0ms] dns: lookup example.org: no such host", Now));
        }

        [Fact]
        public void FailureWithoutDestinationTakesTheOneItsConnectionOpened()
        {
            var capture = new ConnectionErrorCapture();
            // A connect request is no failure, so null comes back, but its destination is
            // remembered under core "a" and connection id 3362389112.
            Assert.Null(capture.Observe("a", "2026/12/15 12:00:00 [Info] [3362389112] proxy/socks: TCP Connect request to 192.168.1.20:8080", Now));
            Assert.Equal("192.168.1.20:8080", capture.Observe("a", "2026/12/15 12:00:01 [Info] [3362389112] app/proxyman/outbound: failed to process outbound traffic > proxy/vless/outbound: failed to find an available destination > common/retry: all retry attempts failed", Now));
            Assert.Equal("local", capture.LastScope);
            // Another core's connection with the same id knows nothing of it.
            Assert.Equal("unknown", capture.Observe("b", "[Info] [3362389112] app/proxyman/outbound: failed to find an available destination", Now));
            Assert.Equal("unknown", capture.LastScope);
            Assert.Null(capture.Observe("b", "INFO [1496338712 0ms] inbound/mixed[mixed-in]: inbound connection to www.example.org:443", Now));
            Assert.Equal("www.example.org:443", capture.Observe("b", "ERROR [1496338712 3s] inbound/mixed[mixed-in]: process connection from 127.0.0.1:60416: TLS handshake: EOF", Now));
        }

        [Fact]
        public void OrdinaryAndCancelledLinesAreNoFailures()
        {
            var capture = new ConnectionErrorCapture();
            Assert.Null(capture.Observe("core", "INFO [1234567 0ms] outbound/vless[node-1]: outbound connection to example.org:443", Now));
            // A closed or cancelled context is an ordinary end of a connection, so it is not
            // reported even on an ERROR line.
            Assert.Null(capture.Observe("core", "ERROR [1234567 9s] connection: connection upload closed: context canceled", Now));
            // An empty line must yield null without throwing.
            Assert.Null(capture.Observe("core", "", Now));
        }
    }

    public class SubscriptionRulesTests
    {
        /// <summary>
        /// A reality link: UUID user, IPv4 host and port, settings in the query, and a
        /// percent-encoded UTF-8 name in the fragment.
        /// </summary>
        const string Reality = "vless://0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@198.51.100.10:443?type=tcp&security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision#%F0%9F%87%B3%F0%9F%87%B1%20AMS1";
        /// <summary>
        /// A websocket link whose IPv6 host is bracketed and whose path is percent-encoded.
        /// </summary>
        const string WebSocket = "vless://1b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@[2001:db8::1]:8443?type=ws&security=tls&sni=cdn.example.com&path=%2Fws&host=cdn.example.com#FIN1";

        [Fact]
        public void ParseMakesSingBoxVlessOutboundsWithUniqueTags()
        {
            // The input mixes a comment line, CRLF and LF endings and a non-vless link; only the
            // two vless links become nodes, tagged node-1 and node-2 in input order, and
            // Unsupported stays 0, so another scheme is skipped without being counted.
            var sub = Subscription.Parse("# servers\n" + Reality + "\r\n" + WebSocket + "\nhysteria2://x@h:1#other\n", true);
            Assert.Equal(new[] { "node-1", "node-2" }, sub.Nodes.Select(n => n.Tag));
            Assert.Equal("🇳🇱 AMS1", sub.Nodes[0].Name);
            // Fixes the exact key order and mapping: fp becomes utls.fingerprint, pbk public_key,
            // sid short_id, and flow sits at the top level.
            Assert.Equal("{\"type\":\"vless\",\"tag\":\"node-1\",\"server\":\"198.51.100.10\",\"server_port\":443,\"uuid\":\"0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b\",\"flow\":\"xtls-rprx-vision\",\"tls\":{\"enabled\":true,\"server_name\":\"www.example.com\",\"utls\":{\"enabled\":true,\"fingerprint\":\"chrome\"},\"reality\":{\"enabled\":true,\"public_key\":\"PUBKEY\",\"short_id\":\"ab12\"}}}", Json.Write(sub.Nodes[0].Outbound));
            // The brackets are dropped from the IPv6 server.
            Assert.Equal("2001:db8::1", sub.Nodes[1].Outbound["server"]);
            // The port is stored as an int, not a string.
            Assert.Equal(8443, sub.Nodes[1].Outbound["server_port"]);
            // The path is decoded to "/ws" and the host parameter becomes a Host header.
            Assert.Equal("{\"type\":\"ws\",\"path\":\"/ws\",\"headers\":{\"Host\":\"cdn.example.com\"}}", Json.Write(sub.Nodes[1].Outbound["transport"]));
            Assert.Equal(0, sub.Unsupported);
        }

        [Fact]
        public void Base64PayloadGivesTheSameServers()
        {
            var plain = Subscription.Parse(Reality + "\n" + WebSocket, true);
            // The same two links as URL-safe base64 with the padding removed must give the same
            // servers, in the same order.
            var packed = Subscription.Parse(Convert.ToBase64String(Encoding.UTF8.GetBytes(Reality + "\n" + WebSocket)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), true);
            Assert.Equal(plain.Nodes.Select(n => ServerChoice.Key(n)), packed.Nodes.Select(n => ServerChoice.Key(n)));
            // Contains looks a server up by its ServerChoice key, and "00" matches none.
            Assert.True(packed.Contains(ServerChoice.Key(plain.Nodes[1])));
            Assert.False(packed.Contains("00"));
        }

        [Fact]
        public void UnusableEntriesAreCountedAndUnusableTextThrows()
        {
            // Each entry fails for one reason: a bad UUID, a port above 65535, the xhttp
            // transport, and reality without a public key.
            string[] bad = {
                "vless://not-a-uuid@198.51.100.1:443#a",
                "vless://0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@198.51.100.1:70000#port",
                "vless://0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@198.51.100.1:443?type=xhttp#transport",
                "vless://0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@198.51.100.1:443?security=reality#nokey" };
            // With false, unusable entries are only counted, 4 here, and no node results; with
            // true the same text throws, as do blank and non-base64 text.
            var lenient = Subscription.Parse(string.Join("\n", bad), false);
            Assert.Empty(lenient.Nodes);
            Assert.Equal(4, lenient.Unsupported);
            Assert.Throws<InvalidOperationException>(() => Subscription.Parse(string.Join("\n", bad), true));
            Assert.Throws<InvalidOperationException>(() => Subscription.Parse("   ", true));
            Assert.Throws<InvalidOperationException>(() => Subscription.Parse("%%% not base64 %%%", true));
        }

        [Fact]
        public void KeyIgnoresTagAndNameButNotSettings()
        {
            var first = Subscription.Parse(Reality, true).Nodes[0];
            // Reality now comes second with an altered name, so it gets node-2 and another name,
            // yet its key still equals that of the first parse.
            var renamed = Subscription.Parse(WebSocket + "\n" + Reality.Replace("#%F0", "#X%F0"), true).Nodes[1];
            Assert.Equal("node-2", renamed.Tag);
            Assert.Equal(ServerChoice.Key(first), ServerChoice.Key(renamed));
            // Changing only the short id changes the key, so the key covers connection settings.
            Assert.NotEqual(ServerChoice.Key(first), ServerChoice.Key(Subscription.Parse(Reality.Replace("sid=ab12", "sid=ab13"), true).Nodes[0]));
        }

        [Fact]
        public void NameRulesHideNotesAndKeepAntiJamAndRussianExitsForManualChoice()
        {
            // Notes such as days or traffic left are hidden everywhere, while anti-jam and
            // Russian-exit names are left out only of automatic choice (IsExcluded) and can still
            // be picked by hand.
            Assert.True(Subscription.IsManualExcluded("Осталось 12 дней"));
            Assert.True(Subscription.IsManualExcluded("Трафик: 10 GB"));
            Assert.True(Subscription.IsExcluded("Осталось 12 дней"));
            Assert.False(Subscription.IsManualExcluded("Обход глушилок"));
            Assert.True(Subscription.IsAntiJam("Обход глушилок"));
            Assert.True(Subscription.IsExcluded("Обход глушилок"));
            Assert.True(Subscription.IsExcluded("Россия"));
            Assert.False(Subscription.IsManualExcluded("Россия"));
            Assert.False(Subscription.IsExcluded("🇳🇱 AMS1"));
            Assert.False(Subscription.IsAntiJam("🇳🇱 AMS1"));
            // The second link carries a note as its name, so exactly one node is counted in
            // Excluded.
            var sub = Subscription.Parse(Reality + "\n" + Reality.Replace("#%F0%9F%87%B3%F0%9F%87%B1%20AMS1", "#Осталось%2012%20дней"), true);
            Assert.Equal(1, sub.Excluded);
        }
    }

    public class ProfileCacheTests : IDisposable
    {
        /// <summary>
        /// A unique, not yet existing folder, so the first save must create it; Dispose removes it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "bot-access-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void ProfileIsSavedIntoANewFolderAndKeptByALeaseWithANumericBinding()
        {
            long now = BotAccess.Now;
            System.Collections.Generic.Dictionary<string, object> reply = null;
            // The fetch delegate returns whatever reply holds at call time, so the test can change
            // the server's answer between refreshes without a new BotAccess.
            var access = new BotAccess(Path.Combine(folder, "bot-access.bin"), (path, token) => System.Threading.Tasks.Task.FromResult(reply), () => "device-1");
            // A reply with a payload, a lease ten minutes ahead and the numeric binding 7.
            reply = Json.Obj("active", true, "linked", true, "issued", now, "expires", now + 86400, "lease_until", now + 600, "binding", 7,
                "payload", "vless://0b6f1c2e-3a4d-4e5f-8a9b-1c2d3e4f5a6b@198.51.100.10:443#AMS1");
            Assert.True(access.Refresh(true, System.Threading.CancellationToken.None).Result);
            Assert.True(File.Exists(Path.Combine(folder, "bot-access.bin")));
            // The second reply carries no payload; Refresh(false) still succeeds, and Profile then
            // returns the payload saved from the first reply, whose node name is AMS1.
            reply = Json.Obj("active", true, "linked", true, "issued", now, "expires", now + 86400, "lease_until", now + 600, "binding", 7);
            Assert.True(access.Refresh(false, System.Threading.CancellationToken.None).Result);
            Assert.Equal("AMS1", Subscription.Parse(access.Profile(System.Threading.CancellationToken.None, false).Result, true).Nodes[0].Name);
        }

        [Fact]
        public void ProfileThatDoesNotParseIsNotSaved()
        {
            long now = BotAccess.Now;
            // The binding here is the string "b" and the payload does not parse as a subscription.
            var access = new BotAccess(Path.Combine(folder, "bot-access.bin"), (path, token) => System.Threading.Tasks.Task.FromResult(Json.Obj("active", true, "linked", true, "issued", now, "expires", now + 86400, "lease_until", now + 600, "binding", "b", "payload", "vless://broken")), () => "device-1", token => null);
            // The task's AggregateException is unwrapped so that the InvalidOperationException
            // itself is asserted; no file may be left behind.
            Assert.Throws<InvalidOperationException>(() => { try { access.Refresh(true, System.Threading.CancellationToken.None).Wait(); } catch (AggregateException e) { throw e.InnerException; } });
            Assert.False(File.Exists(Path.Combine(folder, "bot-access.bin")));
        }
    }

    public class NodeHistoryTests : IDisposable
    {
        static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        readonly string folder = Path.Combine(Path.GetTempPath(), "node-history-" + Guid.NewGuid().ToString("N"));
        static Subscription Three()
        {
            var sub = new Subscription();
            foreach (var n in new[] { 1, 2, 3 }) sub.Nodes.Add(new Node { Name = "n" + n, Tag = "t" + n, Outbound = Json.Obj("type", "vless", "tag", "t" + n, "server", "198.51.100." + n, "server_port", 443) });
            return sub;
        }
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void FailedServersCoolDownWithDoublingWaitAndCurrentStays()
        {
            // A null fourth argument; the saving test passes a file path there instead.
            var history = new NodeHistory(Three(), "net", "v3", null);
            history.Record("t2", null, Now, false);
            // One failure at Now: t2 is left out until 60 seconds have passed, so +59 s drops it
            // and +60 s brings it back.
            Assert.Equal(new[] { "t1", "t3" }, history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(59)));
            // The tag passed as the current node stays eligible even while it cools down.
            Assert.Equal(new[] { "t1", "t2", "t3" }, history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(59), "t2"));
            Assert.Equal(new[] { "t1", "t2", "t3" }, history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(60)));
            // A second failure at +60 s doubles the wait to 120 s: still out at +179 s, back at
            // +180 s.
            history.Record("t2", null, Now.AddSeconds(60), false);
            Assert.DoesNotContain("t2", history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(179)));
            Assert.Contains("t2", history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(180)));
            // A success at +100 s clears the wait at once, though the 120 s wait would have run
            // until +180 s.
            history.Record("t2", new Measurement { Tag = "t2", Milliseconds = 80 }, Now.AddSeconds(100), false);
            Assert.Contains("t2", history.Eligible(new[] { "t1", "t2", "t3" }, Now.AddSeconds(100)));
        }

        [Fact]
        public void WhenEveryServerCoolsDownAllAreTriedAgain()
        {
            var history = new NodeHistory(Three(), "net", "v3", null);
            history.Record("t1", null, Now, false);
            history.Record("t2", null, Now, false);
            // Every candidate is cooling down, so none is dropped and the input order t2, t1 is
            // kept; t3, which never failed, is no candidate here.
            Assert.Equal(new[] { "t2", "t1" }, history.Eligible(new[] { "t2", "t1" }, Now));
        }

        [Fact]
        public void PenaltyGrowsWithFailuresAndHalvesEachHour()
        {
            var history = new NodeHistory(Three(), "net", "v3", null);
            history.Record("t1", null, Now, false);
            history.Record("t1", null, Now, false);
            var m = new Measurement { Tag = "t1", Milliseconds = 50 };
            // Two failures give a penalty of 200; an hour later it is 100.
            history.Adjust(m, Now);
            Assert.Equal(200, m.HistoryPenalty);
            history.Adjust(m, Now.AddHours(1));
            Assert.Equal(100, m.HistoryPenalty);
            var clean = new Measurement { Tag = "t3", HistoryPenalty = 7 };
            // A node with no history gets 0, overwriting the 7 it held, and a null measurement is
            // passed over without an exception.
            history.Adjust(clean, Now);
            Assert.Equal(0, clean.HistoryPenalty);
            history.Adjust(null, Now);
        }

        [Fact]
        public void PreferredAreRecentSuccessesConfirmedFirstThenFastest()
        {
            var history = new NodeHistory(Three(), "net", "v3", null);
            history.Record("t1", new Measurement { Tag = "t1", Milliseconds = 40 }, Now, false);
            history.Record("t2", new Measurement { Tag = "t2", Milliseconds = 90 }, Now, true);
            // t3 is fastest at 10 ms, but its later failure keeps it out of Preferred.
            history.Record("t3", new Measurement { Tag = "t3", Milliseconds = 10 }, Now, false);
            history.Record("t3", null, Now, false);
            // t2 is confirmed (true) and comes before the faster t1, so confirmation ranks above
            // speed.
            Assert.Equal(new[] { "t2", "t1" }, history.Preferred(new[] { "t1", "t2", "t3" }, Now));
            // Eight days later no success counts as recent any more.
            Assert.Empty(history.Preferred(new[] { "t1", "t2" }, Now.AddDays(8)));
        }

        [Fact]
        public void SavedHistoryFollowsServerKeysAndStaysWithItsNetwork()
        {
            string path = Path.Combine(folder, "node-history.bin");
            var history = new NodeHistory(Three(), "home", "v3", path);
            // The real clock is used here because the history is saved and read back by other
            // instances.
            history.Record("t1", new Measurement { Tag = "t1", Milliseconds = 40 }, DateTime.UtcNow, true);
            history.Save();
            // After a refresh the same server carries another tag.
            var refreshed = Three();
            refreshed.Nodes.Reverse();
            // After the reverse, index 2 holds the former t1, which now carries another tag.
            refreshed.Nodes[2].Tag = "updated-x";
            // The reloaded history finds that server by its key, not by its tag, so the preference
            // follows it to "updated-x".
            Assert.Equal(new[] { "updated-x" }, new NodeHistory(refreshed, "home", "v3", path).Preferred(refreshed.Nodes.Select(n => n.Tag), DateTime.UtcNow));
            // The same file read for another network, or with another third argument, gives no
            // preference.
            Assert.Empty(new NodeHistory(refreshed, "cafe", "v3", path).Preferred(refreshed.Nodes.Select(n => n.Tag), DateTime.UtcNow));
            Assert.Empty(new NodeHistory(refreshed, "home", "v4", path).Preferred(refreshed.Nodes.Select(n => n.Tag), DateTime.UtcNow));
        }
    }

    public class UpdatePathTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "update-paths-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Hashes of packages copied into the program's shared storage, which Dispose must remove,
        /// since they live outside the temporary folder.
        /// </summary>
        readonly System.Collections.Generic.List<string> cached = new System.Collections.Generic.List<string>();
        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            foreach (var hash in cached)
            {
                File.Delete(Path.Combine(Storage.Folder, "updates", "downloads", hash + ".zip"));
                if (Directory.Exists(Path.Combine(Storage.Folder, "updates", hash))) Directory.Delete(Path.Combine(Storage.Folder, "updates", hash), true);
            }
        }

        [Fact]
        public void LinkOnTheWayIsRefusedAndAMissingTailAllowed()
        {
            string real = Path.Combine(folder, "real");
            Directory.CreateDirectory(real);
            // A path whose tail does not exist yet passes, as long as nothing on the way is a
            // link.
            UpdateInstaller.NoReparsePoints(Path.Combine(real, "downloads", "x.zip"));
            string link = Path.Combine(folder, "link");
            // Makes a symbolic link with the ln command, so this test needs a host with ln on its
            // path.
            System.Diagnostics.Process.Start("ln", "-s " + real + " " + link).WaitForExit();
            Assert.Throws<InvalidOperationException>(() => UpdateInstaller.NoReparsePoints(link));
            // A link is refused both as the path itself and as a folder further up the path.
            Assert.Throws<InvalidOperationException>(() => UpdateInstaller.NoReparsePoints(Path.Combine(link, "downloads", "x.zip")));
        }

        [Fact]
        public void AlteredPackageOrOneWithoutInstallerIsRefused()
        {
            var release = Package(new byte[] { 1, 2, 3 }, "VELSAFEN-setup.exe");
            string zip = Path.Combine(Storage.Folder, "updates", "downloads", release.Hash + ".zip");
            // One appended byte makes the cached file no longer match release.Hash, so Prepare
            // fails with a CryptographicException inside the task's AggregateException.
            File.AppendAllText(zip, "x");
            Assert.IsType<System.Security.Cryptography.CryptographicException>(Assert.ThrowsAny<AggregateException>(() => UpdateInstaller.Prepare(release, false, null, System.Threading.CancellationToken.None).Wait()).InnerException);
            // An installer kept only in a subfolder counts as missing and gives
            // InvalidDataException.
            var nested = Package(new byte[] { 1 }, "bin/VELSAFEN-setup.exe");
            Assert.IsType<InvalidDataException>(Assert.ThrowsAny<AggregateException>(() => UpdateInstaller.Prepare(nested, false, null, System.Threading.CancellationToken.None).Wait()).InnerException);
        }

        /// <summary>A release zip holding one entry, cached where CacheRelease leaves it.</summary>
        ReleaseInfo Package(byte[] content, string entry)
        {
            Directory.CreateDirectory(folder);
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            // The archive and the entry stream are disposed before hashing, so the zip is complete
            // on disk when Hash reads it.
            using (var file = File.Create(temp))
            using (var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Create))
            using (var stream = zip.CreateEntry(entry).Open()) stream.Write(content, 0, content.Length);
            // The release carries only the hash, which also names the cached file Prepare looks
            // for.
            var release = new ReleaseInfo { Hash = UpdateInstaller.Hash(temp) };
            cached.Add(release.Hash);
            string cache = Path.Combine(Storage.Folder, "updates", "downloads", release.Hash + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.Copy(temp, cache, true);
            return release;
        }
    }
}
