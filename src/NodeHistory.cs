/*
 * Remembers how each VPN server fared on each network, in a small file encrypted for the current
 * user (node-history.bin). Results are kept per network snapshot and probe settings, and per
 * server key rather than tag, because tags change between subscription refreshes. Record stores a
 * probe result or failure; Eligible leaves out servers still cooling down after failures;
 * Preferred names the servers that worked here before, best first; Adjust turns recent failures
 * into a score penalty. Save writes a temp file that then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace VelsaFen {
internal sealed class NodeRecord {
    /// <summary>Unix seconds of the last success, the last failure and the last confirmed choice.</summary>
    public long OkAt { get; set; }
    public long FailedAt { get; set; }
    public long ConfirmedAt { get; set; }
    /// <summary>Failures since the last success; they set the cool-down.</summary>
    public int Failures { get; set; }
    /// <summary>Failure weight as of FailedAt; it halves every hour after that.</summary>
    public double Weight { get; set; }
    /// <summary>Smoothed delay of the successful probes.</summary>
    public int Milliseconds { get; set; }
}

internal sealed class NodeHistory {
    const int MaxNetworks = 16, MaxNodes = 200, KeepDays = 30, LearnedDays = 7;
    readonly string file, scope;
    readonly Dictionary<string, string> keys = new Dictionary<string, string>();
    readonly object sync = new object();
    /// <summary>Network scope → server key → record; Used holds each scope's last use.</summary>
    public Dictionary<string, Dictionary<string, NodeRecord>> Networks { get; set; }
    public Dictionary<string, long> Used { get; set; }

    /// <summary>
    /// JavaScriptSerializer needs this public parameterless constructor to build the object in
    /// Load. With no file, Save does nothing and the history stays in memory.
    /// </summary>
    public NodeHistory() { scope = ""; Networks = new Dictionary<string, Dictionary<string, NodeRecord>>(); Used = new Dictionary<string, long>(); }
    internal NodeHistory(Subscription sub, string networkSnapshot, string historyKey, string path) : this() {
        file = path;
        using (var sha = SHA256.Create())
            scope = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((networkSnapshot ?? "") + "\n" + (historyKey ?? "")))).Replace("-", "").Substring(0, 32);
        foreach (var node in sub == null ? new List<Node>() : sub.Nodes) if (node.Outbound != null) keys[node.Tag] = ServerChoice.Key(node);
        if (path != null) Load();
    }

    static long Seconds(DateTime now) { return (long)(now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds; }
    /// <summary>A tag the subscription did not name, such as a reserve route, is kept under the tag itself.</summary>
    string Key(string tag) { string key; return keys.TryGetValue(tag, out key) ? key : "tag:" + tag; }
    Dictionary<string, NodeRecord> Nodes { get { Dictionary<string, NodeRecord> nodes; if (!Networks.TryGetValue(scope, out nodes)) Networks[scope] = nodes = new Dictionary<string, NodeRecord>(); return nodes; } }
    NodeRecord Find(string tag) { NodeRecord record; Dictionary<string, NodeRecord> nodes; return Networks.TryGetValue(scope, out nodes) && nodes.TryGetValue(Key(tag), out record) ? record : null; }

    /// <summary>
    /// One minute after the first failure, doubling with each further one up to 30 minutes: 1, 2,
    /// 4, 8, 16, 30.
    /// </summary>
    static bool CoolingDown(NodeRecord r, long now) { return r != null && r.Failures > 0 && now < r.FailedAt + Math.Min(1800, 60L << Math.Min(r.Failures - 1, 5)); }
    static double Decayed(NodeRecord r, long now) { return r.Weight * Math.Pow(0.5, Math.Max(0, now - r.FailedAt) / 3600.0); }

    /// <summary>
    /// A null measurement is a failure. A success clears the cool-down and smooths the delay,
    /// three parts old to one part new; confirmed marks the server as chosen or proven here.
    /// </summary>
    internal void Record(string tag, Measurement m, DateTime now, bool confirmed) {
        if (string.IsNullOrEmpty(tag)) return;
        long t = Seconds(now);
        lock (sync) {
            NodeRecord r; if (!Nodes.TryGetValue(Key(tag), out r)) Nodes[Key(tag)] = r = new NodeRecord();
            if (m == null) { r.Weight = Decayed(r, t) + 1; r.FailedAt = t; r.Failures++; }
            else { r.Milliseconds = r.OkAt == 0 ? m.Milliseconds : (r.Milliseconds * 3 + m.Milliseconds) / 4; r.OkAt = t; r.Failures = 0; if (confirmed) r.ConfirmedAt = t; }
            Used[scope] = t;
        }
    }

    /// <summary>
    /// 100 points for each recent failure, each counting half as much an hour later, at most 500;
    /// a server with no failures here gets none.
    /// </summary>
    internal void Adjust(Measurement m, DateTime now) {
        if (m == null) return;
        lock (sync) { var r = Find(m.Tag); m.HistoryPenalty = r == null ? 0 : (int)Math.Min(500, Math.Round(100 * Decayed(r, Seconds(now)))); }
    }

    /// <summary>
    /// Keeps the order of tags. current is always kept; if every tag is cooling down, all are
    /// returned, so a network that was down gets a full retry instead of none.
    /// </summary>
    internal string[] Eligible(IEnumerable<string> tags, DateTime now, string current = null) {
        long t = Seconds(now); var all = tags.ToArray();
        lock (sync) { var ready = all.Where(tag => tag == current || !CoolingDown(Find(tag), t)).ToArray(); return ready.Length == 0 ? all : ready; }
    }

    /// <summary>
    /// Servers whose last result here, within seven days, was a success: confirmed ones first,
    /// then by smoothed delay; at most three, so a warm start tries only a few.
    /// </summary>
    internal string[] Preferred(IEnumerable<string> tags, DateTime now) {
        long t = Seconds(now), since = t - LearnedDays * 86400L;
        lock (sync)
            return tags.Distinct().Select(tag => new { tag, r = Find(tag) })
                .Where(e => e.r != null && e.r.Failures == 0 && e.r.OkAt > since && e.r.OkAt <= t + 300)
                .OrderByDescending(e => e.r.ConfirmedAt > since).ThenBy(e => e.r.Milliseconds).Take(3).Select(e => e.tag).ToArray();
    }

    void Load() {
        try {
            // Files larger than 512 KiB are skipped; any failure to decrypt or parse leaves the
            // history empty.
            if (!File.Exists(file) || new FileInfo(file).Length > 512L * 1024) return;
            var value = new JavaScriptSerializer().Deserialize<NodeHistory>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
            if (value == null || value.Networks == null) return;
            Networks = value.Networks.Where(e => e.Value != null).ToDictionary(e => e.Key, e => e.Value);
            Used = value.Used ?? new Dictionary<string, long>();
        }
        catch { }
    }

    /// <summary>
    /// Drops records untouched for 30 days, keeps the 16 most recently used networks and 200
    /// servers per network. Write failures are swallowed, so a connection never fails for them.
    /// </summary>
    internal void Save() {
        if (file == null) return;
        lock (sync) {
            long cutoff = Seconds(DateTime.UtcNow) - KeepDays * 86400L;
            foreach (var network in Networks.Values)
                foreach (var stale in network.Where(e => Math.Max(e.Value.OkAt, e.Value.FailedAt) < cutoff).Select(e => e.Key).ToList()) network.Remove(stale);
            foreach (var old in Networks.Keys.Where(k => Networks[k].Count == 0).Concat(Networks.Keys.OrderByDescending(k => Used.ContainsKey(k) ? Used[k] : 0).Skip(MaxNetworks)).Distinct().ToList()) { Networks.Remove(old); Used.Remove(old); }
            foreach (var network in Networks.Values)
                foreach (var extra in network.OrderByDescending(e => Math.Max(e.Value.OkAt, e.Value.FailedAt)).Skip(MaxNodes).Select(e => e.Key).ToList()) network.Remove(extra);
            var temp = file + "." + Guid.NewGuid().ToString("N");
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(new { Networks, Used })), null, DataProtectionScope.CurrentUser));
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (CryptographicException) { }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } }
        }
    }
}
}
