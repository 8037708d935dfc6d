/*
 * Turns a service-supplied list of acceleration locations into checked endpoint records, picks an
 * automatic or explicit route among them, and emits the outbound, DNS and rule entries that send
 * selected games and applications through that route. BoostConfiguration.Validate must run before
 * routing use, because the route checks and Add rely on the non-null fields that it and each
 * endpoint's Validate set. BoostGameSession holds the reservation for one boosted game: Begin,
 * then Started or StopFailed, then BeginStop and Clear, while ShouldStopAfterExit is polled with
 * ReadActivity results to decide when the game has been gone long enough. BoostPolicyMarker
 * answers any request on a random loopback port with an empty 204.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelsaFen
{
    /// <summary>
    /// One acceleration location as delivered by the service, with its connection secrets and
    /// optional entry/exit route ids.
    /// </summary>
    internal sealed class BoostEndpoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ServerName { get; set; }
        public string Password { get; set; }
        public string ObfsPassword { get; set; }
        public bool Insecure { get; set; }
        public string EntryId { get; set; }
        public string ExitId { get; set; }
        public string Country { get; set; }
        public int ProbePort { get; set; }
        public string MultipathKey { get; set; }
        internal bool MultipathReady { get { return !string.IsNullOrEmpty(MultipathKey); } }
        internal bool Ready { get { return !string.IsNullOrEmpty(Password); } }
        /// <summary>
        /// Outbound tag used both for the endpoint's own outbound and in the selector list, e.g. Id
        /// "de-1" gives "boost-de-1".
        /// </summary>
        internal string Tag { get { return "boost-" + Id; } }
        /// <summary>
        /// A non-empty Country decides alone, so "RU" is excluded and any other code included. Only
        /// when Country is empty do the Id and Name patterns apply: Id "msk-ru" or a Name starting
        /// "Moscow ·" is excluded, while "rusty-1" is not, because ru must be a whole segment
        /// bounded by the string ends, "-" or "_".
        /// </summary>
        internal bool AutomaticEligible
        {
            get
            {
                return !string.IsNullOrEmpty(Country) ? Country != "RU"
                    : !Regex.IsMatch(Id ?? "", @"(?:^|[-_])(?:ru|russia)(?:$|[-_])", RegexOptions.IgnoreCase)
                        && !Regex.IsMatch(Name ?? "", @"^\s*(?:Россия|Russia|Москва|Moscow)(?:\s|·|$)", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Replaces null text fields with empty strings and throws InvalidOperationException with a
        /// user-facing message at the first failed check.
        /// </summary>
        internal void Validate()
        {
            MultipathKey = MultipathKey ?? "";
            // An empty key is allowed and means multipath is unavailable; a non-empty key must
            // decode from Base64 to exactly 32 bytes, and bad Base64 and a wrong length end in the
            // same message.
            if (MultipathKey.Length > 0)
                try
                {
                    if (Convert.FromBase64String(MultipathKey).Length != 32)
                        throw new InvalidOperationException();
                }
                catch
                {
                    throw new InvalidOperationException("Сервис вернул некорректные настройки Мультисвапа.");
                }
            EntryId = EntryId ?? "";
            ExitId = ExitId ?? "";
            Country = Country ?? "";
            string[] ids = { EntryId, ExitId };
            // Route ids, when present, use the same 1–60 character set as Id; Country must be two
            // uppercase letters; ProbePort is either unset (0) or the one accepted value.
            if (ids.Any(id => id.Length > 0 && !Regex.IsMatch(id, @"^[a-zA-Z0-9_-]{1,60}$")) || Country.Length > 0 && !Regex.IsMatch(Country, "^[A-Z]{2}$") || ProbePort != 0 && ProbePort != 19119)
                throw new InvalidOperationException("Сервис вернул некорректный маршрут Boost.");
            if (!Regex.IsMatch(Id ?? "", "^[a-zA-Z0-9_-]{1,60}$"))
                throw new InvalidOperationException("Сервис вернул некорректную локацию Boost.");
            Name = (Name ?? "").Trim();
            // Names are trimmed first, so a name of only spaces counts as empty and fails.
            if (Name.Length == 0 || Name.Length > 100 || Name.Any(char.IsControl))
                throw new InvalidOperationException("Сервис вернул некорректное название Boost.");
            Host = (Host ?? "").Trim();
            ServerName = (ServerName ?? "").Trim();
            Password = Password ?? "";
            ObfsPassword = ObfsPassword ?? "";
            // CheckHostName accepts DNS names and IPv4 or IPv6 literals; the port must lie in
            // 1–65535.
            if (Uri.CheckHostName(Host) == UriHostNameType.Unknown || Host.Length > 253
                || Port < 1 || Port > 65535)
                throw new InvalidOperationException("Проверьте адрес и порт сервера Boost.");
            // An empty TLS server name passes; a non-empty one must be a valid host name.
            // Passwords are capped at 1024 characters and may not contain control characters.
            if (ServerName.Length > 253
                || ServerName.Length > 0 && Uri.CheckHostName(ServerName) == UriHostNameType.Unknown
                || Password.Length > 1024 || ObfsPassword.Length > 1024
                || Password.Any(char.IsControl) || ObfsPassword.Any(char.IsControl))
                throw new InvalidOperationException("Проверьте имя TLS и пароли Boost.");
        }

        /// <summary>
        /// Leaves out Host, Port and both passwords; Multipath only tells whether a key exists.
        /// </summary>
        internal object PublicView()
        {
            return new
            {
                Id = Id,
                Name = Name,
                EntryId = EntryId ?? "",
                ExitId = ExitId ?? "",
                Country = Country ?? "",
                Multipath = MultipathReady
            };
        }

        internal Dictionary<string, object> Outbound()
        {
            var result = Json.Obj("type", "hysteria2", "tag", Tag, "server", Host,
                "server_port", Port, "password", Password,
                "tls", Json.Obj("enabled", true, "server_name", ServerName, "insecure", Insecure));
            if (!string.IsNullOrEmpty(ObfsPassword))
                result["obfs"] = Json.Obj("type", "salamander", "password", ObfsPassword);
            return result;
        }
    }

    internal sealed class BoostConfiguration
    {
        /// <summary>
        /// Upper bound on the endpoint list, enforced in Validate.
        /// </summary>
        internal const int MaxEndpoints = 256;

        public string DefaultId { get; set; }
        public string Status { get; set; }
        public List<BoostEndpoint> Endpoints { get; set; }

        public BoostConfiguration() { Endpoints = new List<BoostEndpoint>(); DefaultId = ""; }

        /// <summary>
        /// A non-empty id returns exactly that endpoint or null, even if it is not eligible for
        /// automatic choice. An empty id means automatic: the DefaultId endpoint if eligible, else
        /// the first eligible in list order, else null. Example: DefaultId "ru-1" with Country "RU"
        /// is skipped and the next eligible endpoint wins.
        /// </summary>
        internal BoostEndpoint Endpoint(string id)
        {
            if (!string.IsNullOrEmpty(id)) return Endpoints.FirstOrDefault(e => e.Id == id);
            var eligible = Endpoints.Where(e => e.AutomaticEligible);
            return eligible.FirstOrDefault(e => e.Id == DefaultId) ?? eligible.FirstOrDefault();
        }

        internal bool ReadyFor(string id) { var e = Endpoint(id); return e != null && e.Ready; }

        /// <summary>
        /// While active the status names the route; otherwise a ready route reads as connecting
        /// when the router is alive and as off when not, and a missing or unready route reads as
        /// unavailable.
        /// </summary>
        internal static string RouteStatus(Preferences p, bool active, bool routerAlive)
        {
            return active ? "Boost · " + Name(p) : p.Boost != null && p.Boost.ReadyFor(p.BoostRoute) ? (routerAlive ? "Подключаем Boost" : "Boost выключен") : "Boost недоступен";
        }

        internal static string Name(Preferences p)
        {
            var endpoint = p.Boost == null ? null : p.Boost.Endpoint(p.BoostRoute);
            // When the saved route no longer resolves, the remembered BoostRouteName is shown, or
            // the automatic label when none is stored.
            return endpoint == null ? string.IsNullOrEmpty(p.BoostRouteName) ? "Автоматически" : p.BoostRouteName : endpoint.Name;
        }

        /// <summary>
        /// Duplicate ids are rejected before each endpoint's own Validate runs; that Validate must
        /// come before the route graph check, which reads EntryId and ExitId lengths that are only
        /// non-null afterwards.
        /// </summary>
        internal void Validate()
        {
            if (Endpoints == null || Endpoints.Count > MaxEndpoints || Endpoints.Any(e => e == null)
                || Endpoints.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != Endpoints.Count)
                throw new InvalidOperationException("Сервис вернул некорректный список Boost.");
            foreach (var endpoint in Endpoints)
            {
                endpoint.Validate();
                if (!endpoint.Ready) throw new InvalidOperationException("Сервис вернул неполные настройки Boost.");
            }
            // A node exits through itself with no entry: ExitId equals Id and EntryId is empty. A
            // chained endpoint must name two different nodes as entry and exit, and an endpoint
            // without entry may only set ExitId to its own Id. Example: A{Exit A}, B{Exit B},
            // C{Entry A, Exit B} passes; C{Entry A, Exit A} fails.
            var nodes = new HashSet<string>(Endpoints.Where(e => e.ExitId == e.Id && e.EntryId.Length == 0).Select(e => e.Id));
            if (Endpoints.Any(e => e.EntryId.Length > 0 && (!nodes.Contains(e.EntryId) || !nodes.Contains(e.ExitId) || e.EntryId == e.ExitId)
                || e.EntryId.Length == 0 && e.ExitId.Length > 0 && e.ExitId != e.Id))
                throw new InvalidOperationException("Сервис вернул неизвестный узел маршрута Boost.");
            DefaultId = DefaultId ?? "";
            if (DefaultId.Length > 0 && !Endpoints.Any(e => e.Id == DefaultId))
                throw new InvalidOperationException("Сервис вернул недоступную локацию Boost.");
            // Any endpoint makes the status ready; with none, a reported "unavailable" is kept and
            // anything else becomes "unconfigured".
            Status = Endpoints.Count > 0 ? "ready" : Status == "unavailable" ? "unavailable" : "unconfigured";
        }

        /// <summary>
        /// DefaultId here is the endpoint automatic selection resolves to, which differs from the
        /// stored DefaultId when that one is not eligible.
        /// </summary>
        internal object PublicView(bool needsApply = false, List<string> savedRoutes = null)
        {
            var automatic = Endpoint("");
            return new
            {
                Endpoints = Endpoints.Select(e => e.PublicView()).ToArray(),
                DefaultId = automatic == null ? "" : automatic.Id,
                Status = Endpoints.Count > 0 ? "ready" : Status ?? "unconfigured",
                NeedsApply = needsApply,
                savedRoutes = savedRoutes ?? new List<string>()
            };
        }

        /// <summary>
        /// SHA-256 of the JSON form in Base64; comparing two keys detects any change in serialised
        /// content, secrets included.
        /// </summary>
        internal string Key()
        {
            using (var digest = SHA256.Create())
                return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(Json.Write(this))));
        }

        /// <summary>
        /// Supporting processes never match, even when listed explicitly. Otherwise a path matches
        /// if it is a chosen application, or a game executable inside the directory of a selected
        /// library game.
        /// </summary>
        internal static bool Matches(Preferences p, string path)
        {
            return !GameDetector.IsSupportingProcess(path) && (p.BoostApplications.Contains(path, StringComparer.OrdinalIgnoreCase)
                || SteamLibrary.IsGameExecutable(path) && SteamLibrary.Selected(p).Any(g => GameDetector.IsWithin(path, g.Directory)));
        }

        /// <summary>
        /// Chosen applications share one path rule and each selected library game adds its own
        /// directory rule; what an empty list becomes is left to SmartRouting.NonEmpty.
        /// </summary>
        internal static object[] Rules(Preferences p)
        {
            var result = new List<object>();
            string[] direct = p.BoostApplications.Where(path => !GameDetector.IsSupportingProcess(path)).ToArray();
            if (direct.Length > 0) result.Add(SmartRouting.ApplicationPaths(direct));
            result.AddRange(SteamLibrary.Selected(p).Select(g => SteamLibrary.DirectoryRule(g)));
            return SmartRouting.NonEmpty(result);
        }

        /// <summary>
        /// The multipath flag and route enter the key only when boost games exist and multipath is
        /// on, so without them a route change alone leaves the key unchanged.
        /// </summary>
        internal static string RulesKey(Preferences p)
        {
            return Json.Write(new object[]
            {
                Rules(p),
                p.HasBoostGames && p.BoostMultipath,
                p.HasBoostGames && p.BoostMultipath ? p.BoostRoute : ""
            });
        }

        /// <summary>
        /// Every ready endpoint gets an outbound whatever the route; the "boost" selector and the
        /// block outbound it can switch to exist only when the chosen route is ready.
        /// </summary>
        internal static void Add(Preferences p, List<object> outbounds, List<object> routes, List<object> dns)
        {
            var configuration = p.Boost ?? new BoostConfiguration();
            var endpoints = configuration.Endpoints.Where(e => e.Ready).ToArray();
            foreach (var endpoint in endpoints) outbounds.Add(endpoint.Outbound());
            if (configuration.ReadyFor(p.BoostRoute))
            {
                outbounds.Add(Json.Obj("type", "block", "tag", "boost-disabled"));
                outbounds.Add(Json.Obj("type", "selector", "tag", "boost",
                    "outbounds", endpoints.Select(e => e.Tag).Concat(new[] { "boost-disabled" }).ToArray(),
                    "default", configuration.Endpoint(p.BoostRoute).Tag,
                    "interrupt_exist_connections", true));
            }
            var rule = Json.Obj("rule_set", new[] { "user-boost" });
            // Boost rules go before the first existing rule_set rule, or at the end when there is
            // none, so they win over other rule-set routing. The cast expects every route entry to
            // be a Dictionary<string, object>.
            int anchor = routes.FindIndex(r => ((Dictionary<string, object>)r).ContainsKey("rule_set"));
            if (anchor < 0) anchor = routes.Count;
            // Without a ready route, matching traffic is rejected rather than falling through to
            // later rules, and no DNS server is added.
            if (!configuration.ReadyFor(p.BoostRoute))
            {
                rule["action"] = "reject";
                routes.Insert(anchor, rule);
                return;
            }
            dns.Add(Json.Obj("type", "https", "tag", "dns-boost", "server", "1.1.1.1", "server_port", 443,
                "path", "/dns-query", "detour", "boost"));
            // The resolve rule must precede the route rule: anchor holds resolve and anchor + 1
            // holds route, both ahead of the other rule sets.
            routes.Insert(anchor, Json.Obj("rule_set", new[] { "user-boost" }, "action", "resolve", "server", "dns-boost",
                "strategy", "prefer_ipv4"));
            rule["action"] = "route";
            rule["outbound"] = "boost";
            routes.Insert(anchor + 1, rule);
        }

        internal static BoostConfiguration LoadForRouting()
        {
            return BotAccess.Shared.CachedBoost;
        }
    }

    /// <summary>
    /// State of the single game reservation, plus the exit detection that ends it.
    /// </summary>
    internal sealed class BoostGameSession
    {
        /// <summary>
        /// Executable when any running process path lies inside the identified library game, or is
        /// a selected path that is a game executable; SteamRunning when only the library reports
        /// the game running; otherwise Absent. An invalid id leaves game null, so only selected
        /// paths are checked.
        /// </summary>
        internal static BoostGameActivity ReadActivity(string id, IEnumerable<string> paths)
        {
            var selected = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var game = SteamLibrary.ValidId(id)
                ? SteamLibrary.Read(false).FirstOrDefault(g => g.Id == id)
                : null;
            bool executable = RunningApplications.AnyProcessPath(path =>
                game != null && game.ContainsExecutable(path)
                || selected.Contains(path) && SteamLibrary.IsGameExecutable(path));
            return executable ? BoostGameActivity.Executable
                : SteamLibrary.ReportsRunning(id) ? BoostGameActivity.SteamRunning
                : BoostGameActivity.Absent;
        }

        /// <summary>
        /// Set once the game has been present since Begin; exit detection only starts after that.
        /// </summary>
        private bool seenGame;
        /// <summary>
        /// After a real executable has been seen, a library "running" report alone no longer counts
        /// as present.
        /// </summary>
        private bool seenExecutable;
        private DateTime? missingSince;

        internal PubgRegionResult RegionFix { get; set; }
        internal string Id { get; private set; }
        internal string Title { get; private set; }
        internal bool Starting { get; private set; }
        internal DateTime StartedAt { get; private set; }
        internal long Generation { get; private set; }
        internal bool StartedWithMultipath { get; private set; }
        /// <summary>
        /// Absence must last 10 seconds without a break: absent at t=0 and still at t=9 gives
        /// false, at t=10 true, and any presence in between restarts the timer. Nothing is decided
        /// while starting, stopping or unreserved.
        /// </summary>
        internal bool ShouldStopAfterExit(BoostGameActivity activity, DateTime now)
        {
            if (!Tracking) return false;
            if (activity == BoostGameActivity.Executable) seenExecutable = true;
            if (activity == BoostGameActivity.Executable || !seenExecutable
                && activity == BoostGameActivity.SteamRunning)
            {
                seenGame = true;
                missingSince = null;
                return false;
            }
            if (!seenGame) return false;
            if (missingSince == null) missingSince = now;
            return now - missingSince.Value >= TimeSpan.FromSeconds(10);
        }
        internal bool Stopping { get; private set; }
        internal bool Reserved { get { return !string.IsNullOrEmpty(Id); } }
        internal bool Tracking { get { return Reserved && !Starting && !Stopping; } }

        /// <summary>
        /// Only one game may be reserved at a time; Generation rises on every reservation, giving
        /// each a distinct number.
        /// </summary>
        internal void Begin(string id, string title)
        {
            if (Reserved) throw new InvalidOperationException("Сначала отключите BOOST у «" + Title + "».");
            Generation++;
            Id = id;
            Title = title;
            Starting = true;
            Stopping = false;
            RegionFix = null;
            seenGame = seenExecutable = false;
            missingSince = null;
            StartedWithMultipath = false;
        }

        internal void Started(bool multipath = false)
        {
            if (!Reserved) throw new InvalidOperationException("Сессия BOOST не подготовлена.");
            Starting = false;
            StartedAt = DateTime.UtcNow;
            StartedWithMultipath = multipath;
        }

        /// <summary>
        /// An empty id stops whatever is reserved; with nothing reserved the call does nothing.
        /// </summary>
        internal void BeginStop(string id)
        {
            if (!Reserved) return;
            if (!string.IsNullOrEmpty(id) && id != Id)
                throw new InvalidOperationException("Активная игра изменилась. Обновите список.");
            if (Starting || Stopping) throw new InvalidOperationException("Дождитесь завершения текущего действия BOOST.");
            Stopping = true;
        }

        /// <summary>
        /// Keeps the reservation and returns it to tracking, whether a start or a stop failed.
        /// </summary>
        internal void StopFailed()
        {
            Starting = false;
            Stopping = false;
        }

        /// <summary>
        /// Releases the reservation; Generation and StartedAt remain, and the seen flags are reset
        /// by the next Begin.
        /// </summary>
        internal void Clear()
        {
            Id = Title = "";
            Starting = Stopping = false;
            RegionFix = null;
        }
    }

    internal sealed class BoostPolicyMarker : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, read back into Port after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private volatile bool stopped;
        internal int Port { get; private set; }
        internal BoostPolicyMarker()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Serve returns at its first await, so the constructor does not block on accepting.
            Serve();
        }

        private async void Serve()
        {
            // Disposal ends the loop; socket errors after a stop end it too, other socket or IO
            // errors only skip that accept.
            while (!stopped)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (stopped) return; continue; }
                catch (System.IO.IOException) { continue; }
                catch (InvalidOperationException) { return; }
                // Each connection is served on the thread pool so a slow client does not hold up
                // the next accept.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        using (client)
                        using (var stream = client.GetStream())
                        {
                            // Reads and writes give up after 1.2 seconds, ending the connection
                            // through the caught IOException.
                            stream.ReadTimeout = stream.WriteTimeout = 1200;
                            byte[] request = new byte[2048];
                            int used = 0;
                            // Reads until the blank line that ends HTTP headers or until 2048
                            // bytes are buffered; the 204 is also sent when the buffer fills,
                            // while a client that closes first gets no reply.
                            while (used < request.Length)
                            {
                                int read = stream.Read(request, used, request.Length - used);
                                if (read == 0) return;
                                used += read;
                                if (Encoding.ASCII.GetString(request, 0, used).Contains("\r\n\r\n")) break;
                            }
                            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                            stream.Write(response, 0, response.Length);
                        }
                    }
                    catch (System.IO.IOException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                });
            }
        }

        /// <summary>
        /// Setting stopped before Stop lets the accept loop tell a deliberate shutdown from a
        /// passing socket error.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }
    }
}
