/*
 * Keeps the domain and address lists that decide direct routing. Load reads the cached JSON, or
 * the embedded resources if the cache is missing, too large or invalid. Update takes a
 * process-wide semaphore and uses the status file's last attempt and result to decide whether a
 * check is due. It then fetches both lists, directly or through a fallback proxy, and validates
 * each one. Only after both pass are the cache and status files rewritten atomically, so listeners
 * subscribed to StatusChanged always see a consistent Checking flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelsaFen
{
    /// <summary>
    /// One instance holds a loaded snapshot: two validated rule sets, the time of the last
    /// successful check, and the time the content last actually differed.
    /// </summary>
    internal sealed class RouteCatalog
    {
        /// <summary>
        /// Base address; Fetch appends relative paths such as "geoip/ru.json" to it.
        /// </summary>
        internal const string Source = "https://raw.githubusercontent.com/MetaCubeX/meta-rules-dat/sing/geo/";
        internal Dictionary<string, object> Domains;
        internal Dictionary<string, object> Addresses;
        internal DateTime Updated;
        internal DateTime ContentChanged;
        /// <summary>
        /// Lets only one Update run at a time. A second caller waits here rather than fetching in
        /// parallel and racing on the same cache files.
        /// </summary>
        private static readonly SemaphoreSlim gate = new SemaphoreSlim(1);
        internal static event Action StatusChanged;
        internal static bool Checking { get; private set; }
        /// <summary>
        /// Status files are stored next to this path with ".status.json" appended.
        /// </summary>
        private static string Cache { get { return Path.Combine(Storage.Folder, "russian-addresses.json"); } }
        /// <summary>
        /// Never returns null for a missing or corrupt cache, because any exception falls through
        /// to the embedded lists. Their Updated of DateTime.MinValue makes Due report a check as
        /// needed at once.
        /// </summary>
        internal static RouteCatalog Load(string cachePath = null)
        {
            string path = cachePath ?? Cache;
            try
            {
                if (File.Exists(path))
                {
                    if (new FileInfo(path).Length > 4L * 1024 * 1024) throw new InvalidDataException();
                    var data = Json.Read(File.ReadAllText(path));
                    var updated = DateTime.Parse((string)data["updated"], null, DateTimeStyles.RoundtripKind).ToUniversalTime();
                    return new RouteCatalog {
                        Domains = Validate(Json.Write(data["domains"]), false),
                        Addresses = Validate(Json.Write(data["addresses"]), true),
                        Updated = updated,
                        ContentChanged = data.ContainsKey("changed") ? ReadDate(data, "changed") : updated
                    };
                }
            }
            catch
            {
            }
            return new RouteCatalog {
                Domains = Validate(Storage.Resource("ru-domains.json"), false),
                Addresses = Validate(Storage.Resource("ru-addresses.json"), true),
                Updated = DateTime.MinValue
            };
        }
        /// <summary>
        /// Returns a rebuilt object holding only "version" and "rules", so any extra top-level keys
        /// in downloaded text are dropped before caching or fingerprinting.
        /// </summary>
        internal static Dictionary<string, object> Validate(string text, bool addresses)
        {
            if (text.Length > 2 * 1024 * 1024) throw new InvalidDataException("Слишком большой список адресов.");
            var data = Json.Read(text);
            object version;
            object rulesValue;
            if (!data.TryGetValue("version", out version) || Convert.ToInt32(version) != 2 || !data.TryGetValue("rules", out rulesValue)) throw new InvalidDataException("Неверный формат списка.");
            var rules = ((IEnumerable)rulesValue).Cast<object>().Select(delegate(object x) { return (Dictionary<string, object>)x; }).ToArray();
            if (rules.Length == 0 || rules.Length > 10) throw new InvalidDataException();
            int count = 0;
            foreach (var rule in rules)
            {
                if (rule.Count == 0) throw new InvalidDataException();
                foreach (var item in rule)
                {
                    // Address lists may hold only "ip_cidr" keys and domain lists only "domain" or
                    // "domain_suffix". A mixed rule rejects the whole list.
                    if ((addresses && item.Key != "ip_cidr") || (!addresses && item.Key != "domain" && item.Key != "domain_suffix")) throw new InvalidDataException("Недопустимое правило.");
                    foreach (var valueItem in (IEnumerable)item.Value)
                    {
                        var value = valueItem as string;
                        if (value == null) throw new InvalidDataException();
                        count++;
                        if (!addresses)
                        {
                            // Dotless values such as a bare top-level suffix get ".invalid"
                            // appended. This lets them pass the same check, which requires
                            // Preferences.NormalizeDomain to return the value unchanged.
                            string d = value.Contains(".") ? value : value + ".invalid";
                            if (Preferences.NormalizeDomain(d) != d) throw new InvalidDataException();
                        }
                        else
                        {
                            var parts = value.Split('/');
                            IPAddress address;
                            int prefix;
                            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out address) || !int.TryParse(parts[1], out prefix) || prefix < (address.AddressFamily == AddressFamily.InterNetwork ? 8 : 16) || prefix > (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)) throw new InvalidDataException("Недопустимая подсеть.");
                        }
                    }
                }
            }
            // The count spans every rule. Address lists need at least 100 entries and domain lists
            // at least 20, so a truncated download is rejected rather than cached.
            if (count < (addresses ? 100 : 20) || count > 100000) throw new InvalidDataException("Список адресов неполон.");
            return Json.Obj("version", 2, "rules", rules);
        }
        /// <summary>
        /// The temporary file sits in the same folder with a unique name. File.Replace or File.Move
        /// then swaps it in, so readers see either the old file or the complete new one. The
        /// finally block removes any leftover temporary file when a step throws.
        /// </summary>
        internal static void WriteAtomic(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, body, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        /// <summary>
        /// Lowercase 64-character SHA-256 hex of the serialized data. Update compares these values
        /// to tell new content from a repeat of the cached lists.
        /// </summary>
        internal static string Fingerprint(object data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Write(data)))).Replace("-", "").ToLowerInvariant();
        }
        internal static int EntryCount(Dictionary<string, object> data)
        {
            // Totals the lengths of all value arrays across all rules. For example, rules with 3
            // domains plus 2 suffixes and 5 domains give 10.
            return ((IEnumerable)data["rules"]).Cast<Dictionary<string, object>>().Sum(delegate(Dictionary<string, object> rule) { return rule.Values.Sum(delegate(object value) { return ((IEnumerable)value).Cast<object>().Count(); }); });
        }
        internal static DateTime ReadDate(Dictionary<string, object> data, string name)
        {
            DateTime d;
            object value;
            // Yields DateTime.MinValue when the key is missing or unparsable, which callers treat
            // as "long ago".
            return data.TryGetValue(name, out value) && DateTime.TryParse(Convert.ToString(value), null, DateTimeStyles.RoundtripKind, out d) ? d.ToUniversalTime() : DateTime.MinValue;
        }
        internal static Dictionary<string, object> Status(string cachePath = null)
        {
            try
            {
                string statusPath = (cachePath ?? Cache) + ".status.json";
                // A missing file makes FileInfo.Length throw, which lands in the catch and yields
                // "never". Files of 4096 bytes or more are ignored the same way.
                if (new FileInfo(statusPath).Length < 4096)
                {
                    var v = Json.Read(File.ReadAllText(statusPath));
                    object result;
                    if (v.TryGetValue("result", out result) && new[] { "never", "updated", "current", "error" }.Contains(Convert.ToString(result))) return v;
                }
            }
            catch
            {
            }
            return Json.Obj("result", "never");
        }
        /// <summary>
        /// After an error, checks pause for 30 minutes. For example, an error at 10:00 gives false
        /// at 10:20 and true at 10:31. An attempt time in the future does not block. Otherwise a
        /// check is due once Updated is a day old or lies in the future.
        /// </summary>
        internal static bool Due(RouteCatalog last, Dictionary<string, object> status, DateTime now)
        {
            DateTime attempt = ReadDate(status, "attempt");
            if (Convert.ToString(status["result"]) == "error" && attempt <= now && now - attempt < TimeSpan.FromMinutes(30)) return false;
            if (Convert.ToString(status["result"]) == "error") return true;
            return last.Updated > now || now - last.Updated >= TimeSpan.FromDays(1);
        }
        private static void Signal()
        {
            Action changed = StatusChanged;
            if (changed != null) changed();
        }
        /// <summary>
        /// Returns true only when freshly validated lists differ from the cached ones. A skipped
        /// check, unchanged lists and failures all return false; cancellation throws instead.
        /// </summary>
        internal static async Task<bool> Update(CancellationToken token, bool force = false, string cachePath = null, Func<string, CancellationToken, Task<string>> fetch = null)
        {
            // Awaited before the try, so a cancelled wait never reaches the finally and cannot
            // release a slot it never took.
            await gate.WaitAsync(token);
            string path = cachePath ?? Cache;
            try
            {
                RouteCatalog last = Load(path);
                if (!force && !Due(last, Status(path), DateTime.UtcNow)) return false;
                Checking = true;
                Signal();
                var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2 * 1024 * 1024 })
                {
                    string domains = await (fetch == null ? FetchWithFallback(http, "geosite/category-ru.json", token, cachePath == null) : fetch("geosite/category-ru.json", token));
                    var newDomains = Validate(domains, false);
                    // Both lists are validated before anything is written, so a bad address list
                    // leaves the cached domains untouched too.
                    string addressesText = await (fetch == null ? FetchWithFallback(http, "geoip/ru.json", token, cachePath == null) : fetch("geoip/ru.json", token));
                    var newAddresses = Validate(addressesText, true);
                    token.ThrowIfCancellationRequested();
                    bool changed = Fingerprint(newDomains) != Fingerprint(last.Domains) || Fingerprint(newAddresses) != Fingerprint(last.Addresses);
                    DateTime now = DateTime.UtcNow;
                    // When nothing changed, "changed" keeps the previous content time while
                    // "updated" moves forward, which resets the one-day timer in Due.
                    WriteAtomic(path, Json.Write(Json.Obj("updated", now.ToString("o"), "changed", (changed ? now : last.ContentChanged).ToString("o"), "domains", newDomains, "addresses", newAddresses)));
                    WriteAtomic(path + ".status.json", Json.Write(Json.Obj("attempt", now.ToString("o"), "result", changed ? "updated" : "current")));
                    if (cachePath == null) AppLog.Write("Списки адресов", changed ? "Загружены новые версии списков." : "Проверка завершена: изменений нет.");
                    return changed;
                }
            }
            catch (Exception exception)
            {
                // Cancellation propagates without recording an error status, so a cancelled check
                // is not delayed by 30 minutes.
                token.ThrowIfCancellationRequested();
                try { WriteAtomic(path + ".status.json", Json.Write(Json.Obj("attempt", DateTime.UtcNow.ToString("o"), "result", "error"))); } catch { }
                if (cachePath == null) ErrorReports.Record("geo_update");
                if (cachePath == null) AppLog.Write("Списки адресов", "Проверка не удалась (" + exception.GetType().Name + "). Используем последние исправные списки; повтор через 30 минут.");
                return false;
            }
            finally
            {
                // Also runs on the early "not due" return, so subscribers always get a final
                // signal with Checking false.
                Checking = false;
                gate.Release();
                Signal();
            }
        }
        /// <summary>
        /// The report flag only controls logging of transport messages. The proxy client exists
        /// just for the duration of the awaited call and is disposed afterwards.
        /// </summary>
        internal static async Task<string> FetchWithFallback(HttpClient direct, string path, CancellationToken token, bool report, Func<Task<string>> directAttempt = null)
        {
            Func<Task<string>> directRequest = directAttempt == null ? delegate { return Fetch(direct, path, token); } : directAttempt;
            Func<Task<string>> replacement = null;
            WebProxy replacementProxy = CatalogTransport.Current;
            // With no current proxy, WithFallback receives null as the replacement request.
            if (replacementProxy != null)
            {
                var handler = new HttpClientHandler { UseProxy = true, Proxy = replacementProxy, AllowAutoRedirect = false };
                using (var vpn = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2 * 1024 * 1024 })
                {
                    replacement = delegate { return Fetch(vpn, path, token); };
                    return await CatalogTransport.WithFallback(directRequest, replacement, token, delegate(string message) {
                        if (report) AppLog.Write("Списки адресов", path + " · " + message);
                    });
                }
            }
            return await CatalogTransport.WithFallback(directRequest, null, token, delegate(string message) {
                if (report) AppLog.Write("Списки адресов", path + " · " + message);
            });
        }
        private static async Task<string> Fetch(HttpClient http, string path, CancellationToken token)
        {
            // Redirects are disabled on both clients, so a 3xx response fails
            // EnsureSuccessStatusCode like any other non-success code.
            using (var response = await http.GetAsync(Source + path, token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
