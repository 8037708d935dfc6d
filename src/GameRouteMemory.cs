/*
 * Keeps per-game route memory in a small file encrypted for the current user, keyed by a game id
 * or a hash of the game's executable path. The constructor loads and filters the file. Verified
 * and Selected record the chosen route, and Observe merges the public servers seen on boosted
 * connections. Recent and Targets read this state back, dropping entries past their age limits.
 * Every read and write of Games goes through the sync lock, and changes are written to a temp file
 * that then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace VelsaFen {
internal sealed class GameRouteMemory {
    readonly string file;
    DateTime savedAt;
    readonly object sync = new object();
    public Dictionary<string, GameRouteProfile> Games { get; set; }
    /// <summary>
    /// JavaScriptSerializer needs this public parameterless constructor to build the object in
    /// Load. Here the file is null, so Save does nothing and the memory stays in process only.
    /// </summary>
    public GameRouteMemory() : this(null) {}
    internal GameRouteMemory(string path) { file=path; Games=new Dictionary<string, GameRouteProfile>(); if (path!=null) Load(); }
    internal static bool PublicAddress(string value) { System.Net.IPAddress ip; if (!IpRouting.TryAddress(value, out ip) || ip.GetAddressBytes().Length!=4) return false; return !new[] {"0.0.0.0/8","10.0.0.0/8","100.64.0.0/10","127.0.0.0/8","169.254.0.0/16","172.16.0.0/12","192.0.0.0/24","192.0.2.0/24","192.88.99.0/24","192.168.0.0/16","198.18.0.0/15","198.51.100.0/24","203.0.113.0/24","224.0.0.0/3"}.Any(c => RouteDiagnostics.InCidr(ip,c)); }
    internal static string Key(Preferences p) {
        if (p.BoostSteamGames.Count>0) return p.BoostSteamGames[0];
        var path=p.BoostApplications.FirstOrDefault(); if (path==null) return "";
        // BitConverter gives uppercase hex with dashes. Removing them leaves 64 characters, and 32
        // are kept, so the key is "app-" plus 32 uppercase hex, which is what ValidKey's pattern
        // accepts. Lowercasing first makes paths that differ only by case share a key.
        using (var hash=SHA256.Create()) return "app-"+BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).Replace("-","").Substring(0,32);
    }
    internal static bool ValidKey(string key) { return SteamLibrary.ValidId(key) || System.Text.RegularExpressions.Regex.IsMatch(key??"","^app-[A-F0-9]{32}$"); }
    void Load() {
        try {
            // Files larger than 512 KiB are skipped. Any failure to decrypt or parse falls into
            // the empty catch and leaves Games empty.
            if (!File.Exists(file) || new FileInfo(file).Length>512L*1024) return;
            var raw=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);
            var value=new JavaScriptSerializer().Deserialize<GameRouteMemory>(Encoding.UTF8.GetString(raw));
            if (value==null || value.Games==null) return;
            long now=SteamLibraryState.Now;
            Games=value.Games.Where(e=>ValidKey(e.Key) && e.Value!=null).Take(100).ToDictionary(e=>e.Key,e=>{
                // Keeps up to 16 targets seen within the last 14 days and at most 300 seconds
                // ahead of now. Seen is in Unix seconds, as Observe stores it.
                e.Value.Targets=(e.Value.Targets??new List<GameRouteTarget>()).Where(t=>t!=null && PublicAddress(t.Address) && t.Seen>now-14*24*3600 && t.Seen<=now+300 && t.Bytes>=0).Take(16).ToList();
                // A route id that fails the 1–60 character pattern is cleared rather than dropping
                // the whole profile.
                if (!System.Text.RegularExpressions.Regex.IsMatch(e.Value.LastRoute??"","^[a-zA-Z0-9_-]{1,60}$")) e.Value.LastRoute="";
                return e.Value;
            });
        }
        catch {}
    }
    void Save() {
        if (file==null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var temp=file+"."+Guid.NewGuid().ToString("N");
        try {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(this)), null, DataProtectionScope.CurrentUser));
            // File.Replace swaps the files in one step when the target exists. The finally block
            // removes the temp file if the write or swap fails.
            if (File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
            // Observe uses savedAt to limit its saves to one every 30 seconds.
            savedAt=DateTime.UtcNow;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal void Flush() { lock (sync) Save(); }
    internal string LastRoute(string game) { lock (sync) return Games.TryGetValue(game, out GameRouteProfile value)?value.LastRoute:null; }
    internal BoostPathSample Recent(string game,string context,long now) {
        // Returns the stored sample only if it belongs to the same launch context, is still
        // usable, matches LastRoute and was verified 0–1800 seconds ago. For example, with
        // VerifiedAt=1000, now=2700 passes and now=2900 gives null.
        lock (sync) return Games.TryGetValue(game, out GameRouteProfile value) && value.LaunchContext==context && value.VerifiedAt<=now && now-value.VerifiedAt<=30*60 && value.LaunchSample!=null && value.LaunchSample.Usable && value.LaunchSample.Id==value.LastRoute ? value.LaunchSample : null;
    }
    internal void Verified(string game,string context,BoostPathSample sample,long now) {
        // Save errors from IO, access and encryption are swallowed, so the in-memory record still
        // holds even when the file cannot be written.
        if (!ValidKey(game)) return; lock (sync) { if (!Games.TryGetValue(game, out GameRouteProfile value)) Games[game]=value=new GameRouteProfile(); value.LastRoute=sample.Id; value.SelectedAt=now; value.LaunchContext=context; value.LaunchSample=sample; value.VerifiedAt=now; Trim(); try { Save(); } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (CryptographicException) {} }
    }
    internal string[] Targets(string game,string country=null) {
        lock (sync) {
            if (!Games.TryGetValue(game, out GameRouteProfile value)) return new string[0];
            long now=SteamLibraryState.Now;
            // Returns up to 3 distinct addresses seen in the last 7 days, UDP first, then by newer
            // day (Seen/86400), then by bytes. Seen values of 90000 and 170000 fall on the same
            // day 1, so bytes decide between them.
            return value.Targets.Where(t=>t.Seen>now-7*24*3600 && (string.IsNullOrEmpty(country) || t.Country==country)).OrderByDescending(t=>t.Protocol=="udp").ThenByDescending(t=>t.Seen/86400).ThenByDescending(t=>t.Bytes).Select(t=>t.Address).Distinct().Take(3).ToArray();
        }
    }
    internal void Selected(string game,string route) { if (!ValidKey(game)) return; lock (sync) { if (!Games.TryGetValue(game, out GameRouteProfile value)) Games[game]=value=new GameRouteProfile(); value.LastRoute=route; value.SelectedAt=SteamLibraryState.Now; Trim(); Save(); } }
    /// <summary>
    /// Evicts the profiles with the oldest SelectedAt, one at a time, until at most 100 remain.
    /// </summary>
    void Trim() { while (Games.Count>100) Games.Remove(Games.OrderBy(e=>e.Value.SelectedAt).First().Key); }
    internal void Observe(string key,string directory,IEnumerable<string> paths,string country,Dictionary<string,object> snapshot,DateTime now) {
        if (!ValidKey(key)) return;
        object raw; if (!snapshot.TryGetValue("connections", out raw) || !(raw is System.Collections.IEnumerable)) return;
        var exact=new HashSet<string>(paths??new string[0],StringComparer.OrdinalIgnoreCase); var observed=new List<GameRouteTarget>();
        foreach (object item in ((System.Collections.IEnumerable)raw).Cast<object>().Take(4000)) {
            // Only connections whose chains include "boost" or "boost-dual" count. At most 4000
            // connections are examined.
            var connection=item as Dictionary<string,object>; if (connection==null || !connection.TryGetValue("metadata", out object metadata) || !connection.TryGetValue("chains", out object chains) || !(chains is System.Collections.IEnumerable) || !((System.Collections.IEnumerable)chains).Cast<object>().Any(c=>Convert.ToString(c)=="boost" || Convert.ToString(c)=="boost-dual")) continue;
            var m=metadata as Dictionary<string,object>; if (m==null) continue;
            Func<string,string> field=k=>m.ContainsKey(k)?Convert.ToString(m[k]):"";
            string process=field("processPath"), address=field("destinationIP"), protocol=field("network");
            // The process must be a game executable and either a listed path (ignoring case) or
            // inside the game directory. The destination must be a public IPv4 address over udp or
            // tcp.
            if (!SteamLibrary.IsGameExecutable(process) || !(exact.Contains(process) || (!string.IsNullOrEmpty(directory) && GameDetector.IsWithin(process,directory))) || !PublicAddress(address) || (protocol!="udp" && protocol!="tcp")) continue;
            long upload,download; DateTimeOffset start;
            if (!connection.TryGetValue("upload", out object rawUp) || !long.TryParse(Convert.ToString(rawUp), out upload) || upload<4096 ||
                !connection.TryGetValue("download", out object rawDown) || !long.TryParse(Convert.ToString(rawDown), out download) || download<4096 ||
                !connection.TryGetValue("start", out object rawStart) || !DateTimeOffset.TryParse(Convert.ToString(rawStart), out start) || now.ToUniversalTime()-start.UtcDateTime<TimeSpan.FromSeconds(15)) continue;
            observed.Add(new GameRouteTarget{Address=address,Protocol=protocol,Country=country,Seen=(long)(now.ToUniversalTime()-new DateTime(1970,1,1)).TotalSeconds,Bytes=upload+download});
        }
        if (observed.Count==0) return;
        lock (sync) {
            if (!Games.TryGetValue(key, out GameRouteProfile value)) Games[key]=value=new GameRouteProfile();
            // A new observation replaces any entry with the same address and country, so each pair
            // appears once.
            foreach (var t in observed) { value.Targets.RemoveAll(e=>e.Address==t.Address && e.Country==t.Country); value.Targets.Add(t); }
            value.Targets=value.Targets.Where(t=>t.Seen>SteamLibraryState.Now-14*24*3600).OrderByDescending(t=>t.Seen/86400).ThenByDescending(t=>t.Protocol=="udp").ThenByDescending(t=>t.Bytes).Take(16).ToList();
            // Unlike Targets, ordering here puts recency first, then UDP, before trimming to 16.
            // The first Observe always saves because savedAt starts at DateTime.MinValue.
            Trim(); if (DateTime.UtcNow-savedAt>TimeSpan.FromSeconds(30)) Save();
        }
    }
}
}
