/*
 * Downloads public server lists from GitHub, keeps an on-disk copy of each, and defines the data
 * records for support diagnostic reports. Load is the central path: it checks the cached file,
 * returns it while under an hour old, otherwise downloads through CatalogTransport.WithFallback,
 * replaces the cache and falls back to the older copy when anything fails. Due and Updated read
 * the same cache file's write time so callers can decide when to refresh. LoadAuthorized wraps
 * Load with the access checks, and one shared semaphore makes loads run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    internal static class SubscriptionSources {
        /// <summary>
        /// Every source except the first names a file; the first has a null File and is rejected by
        /// Load, skipped by Due and reported as never updated.
        /// </summary>
        internal static readonly SubscriptionSource[] All = new[] {
            new SubscriptionSource("meltenor", "MELTENOR VPN", null, false),
            new SubscriptionSource("samplekeeper-black-mobile", "Публичные серверы · компактный", "BLACK_VLESS_RUS_mobile.txt", false),
            new SubscriptionSource("samplekeeper-black", "Публичные серверы · полный", "BLACK_VLESS_RUS.txt", false),
            new SubscriptionSource("samplekeeper-white-mobile", "samplekeeper · Белые списки — компактный", "Vless-Reality-White-Lists-Rus-Mobile.txt", true),
            new SubscriptionSource("samplekeeper-white-all", "samplekeeper · Белые списки — полный", "WHITE-CIDR-RU-all.txt", true),
            new SubscriptionSource("samplekeeper-white-checked", "samplekeeper · Белые списки — дополнительный", "WHITE-CIDR-RU-checked.txt", true)
        };
        internal const string Repository = "https://github.com/samplekeeper/vpn-configs-for-russia";
        /// <summary>
        /// 8 × 1024 × 1024 bytes, the limit for both downloaded and cached lists.
        /// </summary>
        internal const int MaximumBytes = 8388608;
        /// <summary>
        /// Returns only the entry with a null File, so desktop callers never get a downloadable
        /// source.
        /// </summary>
        internal static SubscriptionSource[] Desktop { get { return All.Where(s => s.Id == "meltenor").ToArray(); } }

        /// <summary>
        /// A missing file, null-File source or failed lookup gives DateTime.MinValue, which Due
        /// then treats as stale.
        /// </summary>
        internal static DateTime Updated(string id, string folder = null) {
            var source = Get(id); if (source.File == null) return DateTime.MinValue;
            try { return File.GetLastWriteTimeUtc(Path.Combine(folder ?? Storage.Folder, "subscription-" + id + ".txt")); } catch { return DateTime.MinValue; }
        }
        /// <summary>
        /// Waits five minutes between attempts, then refreshes after an hour or when the file time
        /// is in the future; attempted three minutes ago gives false, while updated 61 minutes ago
        /// or never gives true.
        /// </summary>
        internal static bool Due(string id, DateTime now, DateTime attempted, string folder = null) {
            if (Get(id).File == null || now - attempted < TimeSpan.FromMinutes(5)) return false;
            var updated = Updated(id, folder); return updated > now || now - updated >= TimeSpan.FromHours(1);
        }
        internal static SubscriptionSource Get(string id) {
            // A null id selects the first entry; an id that matches nothing throws.
            var source = All.FirstOrDefault(s => s.Id == (id ?? "meltenor"));
            if (source == null) throw new InvalidOperationException("Неизвестный источник подписки.");
            return source;
        }
        internal static string Url(SubscriptionSource source) { return "https://raw.githubusercontent.com/samplekeeper/vpn-configs-for-russia/main/" + source.File; }
        internal static async Task<Subscription> LoadAuthorized(BotAccess access, string id, bool force, CancellationToken token, Action<string> status, string folder = null, Func<CancellationToken, Task<string>> download = null) {
            // RequireLease runs both before and after Load, so a lease lost during the download
            // still fails the call after the cache is written.
            if (force) await access.Refresh(false, token); else await access.EnsureAccess(false, token); access.RequireLease();
            var subscription = await Load(id, force, token, status, folder, download); access.RequireLease(); return subscription;
        }
        internal static async Task<string> Download(string url, System.Net.IWebProxy proxy, CancellationToken token) {
            using (var handler = new HttpClientHandler()) {
                // Redirects are not followed, so a 3xx answer fails at EnsureSuccessStatusCode.
                handler.UseProxy = proxy != null; handler.Proxy = proxy; handler.UseCookies = false; handler.AllowAutoRedirect = false;
                using (var client = new HttpClient(handler))
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    // The 15-second limit comes only from the linked token; the client timeout is
                    // disabled so it cannot end the request first.
                    cts.CancelAfter(15000); client.Timeout = Timeout.InfiniteTimeSpan;
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("VELSAFEN/" + AppVersion.Current);
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                        response.EnsureSuccessStatusCode();
                        // The header check rejects a declared oversize body early, and the loop
                        // below still counts real bytes because the header may be absent.
                        if (response.Content.Headers.ContentLength > MaximumBytes) throw new InvalidOperationException("Слишком большая подписка.");
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var memory = new MemoryStream()) {
                            var buffer = new byte[16384]; int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0) {
                                if (memory.Length + read > MaximumBytes) throw new InvalidOperationException("Слишком большая подписка.");
                                memory.Write(buffer, 0, read);
                            }
                            return Encoding.UTF8.GetString(memory.ToArray());
                        }
                    }
                }
            }
        }
        internal static Subscription Parse(string text) {
            var subscription = Subscription.Parse(text, true); subscription.Unsupported += text.Split('\n').Count(s => s.Trim().Contains("://") && !s.Trim().StartsWith("vless://", StringComparison.OrdinalIgnoreCase) && !s.Trim().StartsWith("#")); return subscription;
        }

        internal static async Task<Subscription> Load(string id, bool force, CancellationToken token, Action<string> status, string folder = null, Func<CancellationToken, Task<string>> download = null) {
            var source = Get(id); if (source.File == null) throw new InvalidOperationException("Для MELTENOR VPN используется личная подписка.");
            // The semaphore is held until the finally block releases it, also during the download
            // and the fallback.
            await gate.WaitAsync(token);
            try {
                var cacheFolder = folder ?? Storage.Folder;
                var cache = Path.Combine(cacheFolder, "subscription-" + source.Id + ".txt");
                Subscription cached = null; var cachedAt = DateTime.MinValue;
                // A cache dated in the future or over the size limit is ignored, and read or parse
                // errors leave cached null.
                try { cachedAt = File.GetLastWriteTimeUtc(cache); if (cachedAt <= DateTime.UtcNow && new FileInfo(cache).Length <= MaximumBytes) cached = Parse(File.ReadAllText(cache, Encoding.UTF8)); } catch { }
                token.ThrowIfCancellationRequested();
                // Without force, a cache under one hour old is returned with no network access.
                if (!force && cached != null && DateTime.UtcNow - cachedAt < TimeSpan.FromHours(1)) return cached;
                try {
                    if (status != null) status("Загружаем " + source.Name + "…");
                    var proxy = CatalogTransport.Current;
                    // A supplied download delegate replaces the network path entirely; otherwise a
                    // proxied attempt is passed only when a proxy is set.
                    var text = download != null ? await download(token) : await CatalogTransport.WithFallback(
                        () => Download(Url(source), null, token),
                        proxy == null ? null : new Func<Task<string>>(() => Download(Url(source), proxy, token)), token, m => AppLog.Write("Подписки", source.Name + ": " + m));
                    token.ThrowIfCancellationRequested();
                    var parsed = Parse(text);
                    // The text is written to a uniquely named temp file and then swapped in, so a
                    // failed write leaves the old cache whole.
                    var temp = cache + "." + Guid.NewGuid().ToString("N");
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(cache));
                        File.WriteAllText(temp, text, new UTF8Encoding(false));
                        if (File.Exists(cache)) File.Replace(temp, cache, null); else File.Move(temp, cache);
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                    AppLog.Write("Подписки", source.Name + ": загружено " + parsed.Nodes.Count + ", не поддерживается " + parsed.Unsupported + ".");
                    return parsed;
                } catch {
                    // Cancellation is rethrown rather than answered with the old list.
                    token.ThrowIfCancellationRequested();
                    if (cached == null) throw new InvalidOperationException("Не удалось загрузить " + source.Name + ". Проверьте доступ к GitHub или выберите другой источник.");
                    // The old list is marked Offline so callers can tell it is not fresh.
                    cached.Offline = true; AppLog.Write("Подписки", source.Name + ": используется сохранённый список от " + cachedAt.ToLocalTime().ToString("dd.MM HH:mm") + "."); return cached;
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// One permit shared by all sources, so loads of different ids also wait for each other.
        /// </summary>
        private static readonly SemaphoreSlim gate = new SemaphoreSlim(1);
    }

    internal sealed class SupportCheck {
        /// <summary>
        /// addresses starts as an empty array, never null, unless it is assigned later.
        /// </summary>
        public string kind; public string target; public string status; public string code; public int duration_ms; public string[] addresses = new string[0];
    }
    internal sealed class SupportReport {
        /// <summary>
        /// Each instance gets a new id, the current app version and its creation time in round-trip
        /// "o" format.
        /// </summary>
        public string report_id = Guid.NewGuid().ToString("N"); public string app_version = AppVersion.Current; public string created_utc = DateTime.UtcNow.ToString("o"); public int duration_ms; public Dictionary<string, object> context; public List<SupportCheck> checks = new List<SupportCheck>(); public List<ReportEvent> errors = new List<ReportEvent>();
    }
}
