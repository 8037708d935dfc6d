/*
 * Works out and explains which route a website or application target takes. Target turns raw input
 * into a canonical host, IP or application path. Explain walks the user's rules and the routing
 * catalog in a fixed priority and returns one RouteExplanation. Run ties these together: it
 * computes the intended route, and when the routing core is alive it resolves DNS, explains again
 * with the real addresses, probes HTTPS, collects matching connections through Observations and
 * can check UDP. Suffix and InCidr do the domain and subnet matching for all of this. No state is
 * kept between calls; everything comes from the Preferences, the catalog and the RoutingGuard
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace VelsaFen
{
    // Объясняет, через какой маршрут пойдёт выбранный сайт или приложение. Сначала
    // считает намерение по настройкам. Если VPN жив — проверяет DNS, HTTPS и
    // активные соединения через само ядро.
    internal static class RouteDiagnostics
    {
        /// <summary>
        /// Maps a route code to its user-facing label. Any code not listed, including "depends",
        /// gets the "depends on the address" label.
        /// </summary>
        internal static string RouteName(string route)
        {
            switch (route)
            {
                case "boost": return "Через Boost";
                case "direct": return "Напрямую";
                case "vpn": return "Через VPN";
                case "proxy": return "Через прокси браузера";
                case "mixed": return "Несколько маршрутов";
                default: return "Зависит от адреса";
            }
        }

        // Канонизация цели: приложение — через NormalizeApplication, сайт —
        // IP-литерал как есть или домен.
        internal static string Target(string kind, string value)
        {
            if (kind == "app")
            {
                return Preferences.NormalizeApplication(value);
            }
            if (kind == "site")
            {
                // A null site value is treated as an empty string, so it reaches normalization
                // instead of failing on Trim.
                value = (value ?? "").Trim();
                if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    Uri parsed;
                    if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || parsed.UserInfo != "" || !parsed.IsDefaultPort)
                    {
                        throw new InvalidOperationException("Введите домен сайта без логина и нестандартного порта.");
                    }
                    // Keeps only the IDN-encoded host, so the scheme, path and query are dropped
                    // before domain normalization.
                    value = parsed.IdnHost;
                }
                IPAddress address;
                // An IP literal comes back in IPAddress.ToString form; anything else goes through
                // domain normalization.
                return IpRouting.TryAddress(value, out address) ? address.ToString() : Preferences.NormalizeDomain(value);
            }
            // Any kind other than "app" or "site" is an error, so Run fails before doing any work.
            throw new InvalidOperationException("Выберите сайт или приложение.");
        }

        /// <summary>
        /// Matches the host itself or any subdomain, ignoring case. The leading dot stops
        /// "badexample.com" from matching "example.com", while "a.example.com" matches.
        /// </summary>
        internal static bool Suffix(string host, string suffix)
        {
            return host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false instead of throwing when the CIDR text is malformed, the prefix is out of
        /// range, or the families differ (4 bytes against 16).
        /// </summary>
        internal static bool InCidr(IPAddress ip, string cidr)
        {
            string[] parts = cidr.Split('/');
            IPAddress network;
            int bits;
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out network) || !int.TryParse(parts[1], out bits))
            {
                return false;
            }
            byte[] address = ip.GetAddressBytes();
            byte[] bytes = network.GetAddressBytes();
            if (address.Length != bytes.Length || bits < 0 || bits > address.Length * 8)
            {
                return false;
            }
            for (int index = 0; index < address.Length; index++)
            {
                int mask = bits >= 8 ? 255 : bits <= 0 ? 0 : ((255 << (8 - bits)) & 255);
                if ((address[index] & mask) != (bytes[index] & mask))
                {
                    return false;
                }
                bits -= 8;
            }
            return true;
        }

        /// <summary>
        /// Catalog rules are a list of dictionaries of string lists. The key "domain" needs an
        /// exact host match, and any other key is treated as a suffix that also covers subdomains.
        /// </summary>
        private static bool CatalogDomain(RouteCatalog catalog, string host)
        {
            foreach (var section in ((System.Collections.IEnumerable)catalog.Domains["rules"]).Cast<Dictionary<string, object>>())
            {
                foreach (var pair in section)
                {
                    if (((System.Collections.IEnumerable)pair.Value).Cast<string>().Any(v => pair.Key == "domain" ? host.Equals(v, StringComparison.OrdinalIgnoreCase) : Suffix(host, v)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pools every "ip_cidr" list across all catalog rules. A malformed entry simply fails to
        /// match, through InCidr.
        /// </summary>
        private static bool CatalogIp(RouteCatalog catalog, IPAddress ip)
        {
            return ((System.Collections.IEnumerable)catalog.Addresses["rules"]).Cast<Dictionary<string, object>>().SelectMany(r => ((System.Collections.IEnumerable)r["ip_cidr"]).Cast<string>()).Any(c => InCidr(ip, c));
        }

        /// <summary>
        /// The first match wins, in this order: a literal IP inside IpRouting.HostRanges, a Boost
        /// match for the app, the user's VPN rules, then the user's direct rules. Only after these
        /// come local names, games, Russian domains and per-address IP decisions. addresses may be
        /// null. The game callback, when given, takes the place of GameDetector.
        /// </summary>
        internal static RouteExplanation Explain(Preferences p, RouteCatalog catalog, string host, string app, IPAddress[] addresses, Func<string, bool> game = null)
        {
            bool hasHost = !string.IsNullOrEmpty(host);
            bool hasApp = !string.IsNullOrEmpty(app);
            IPAddress hostAddress;
            // For a host that is an IP literal, the addresses passed in are replaced by that
            // single address.
            bool literal = hasHost && IpRouting.TryAddress(host, out hostAddress);
            if (literal)
            {
                IpRouting.TryAddress(host, out hostAddress);
                addresses = new[] { hostAddress };
                if (IpRouting.Contains(IpRouting.HostRanges, hostAddress))
                {
                    return IpRouting.Explain(p, hostAddress);
                }
            }
            if (hasApp && BoostConfiguration.Matches(p, app))
            {
                return new RouteExplanation("boost", "Маршрут Boost: " + BoostConfiguration.Name(p) + ". При недоступности Boost соединение не переходит на другой маршрут.");
            }
            // VPN rules are checked before direct rules, so a host or app listed in both goes
            // through the VPN.
            if ((hasApp && p.Applications.Contains(app, StringComparer.OrdinalIgnoreCase)) ||
                (hasHost && p.VpnDomains.Any(d => Suffix(host, d))))
            {
                return new RouteExplanation("vpn", "Ваше правило «Через VPN».");
            }
            if ((hasApp && p.DirectApplications.Contains(app, StringComparer.OrdinalIgnoreCase)) ||
                (hasHost && p.DirectDomains.Any(d => Suffix(host, d))))
            {
                return new RouteExplanation("direct", "Ваше правило «Напрямую».");
            }

            // When the user has any IP ranges of their own, decisions must be made per address, so
            // host-level shortcuts have to wait for DNS.
            bool customIp = p.DirectIpRanges.Count + p.VpnIpRanges.Count > 0;
            bool localHost = hasHost && IpRouting.LocalDomains.Any(d => Suffix(host, d));
            // Automatic game detection is consulted only when AutoGames is on. The manual
            // DirectGames list always applies.
            bool directGame = hasApp && (p.DirectGames.Contains(app, StringComparer.OrdinalIgnoreCase) ||
                                         (p.AutoGames && (game != null ? game(app) : new GameDetector().RoutedDirectly(app, p))));
            // Never set for IP literals. It matches either the built-in Russian suffixes or a
            // catalog domain rule.
            bool ru = hasHost && !literal && (SmartRouting.RussianSuffixes.Any(d => Suffix(host, d)) || CatalogDomain(catalog, host));
            var localNetwork = new RouteExplanation(p.LocalNetworkRoute, "Настройка локальной сети: локальное доменное имя.");
            var gameDirect = new RouteExplanation("direct", hasApp && GameDetector.IsSteamSession(app) ? "Прямое подключение Steam сохраняет связь игр при переключении VPN." : "Правило для распознанной или добавленной игры.");
            var russianDirect = new RouteExplanation("direct", "Российский домен из правил маршрутизации.");

            // Для приложений, где DNS-имён нет, общее решение и решение по
            // адресу совпадают. Если нужны правила IP или DNS, считать одно
            // приложение отдельно нельзя: один запуск может возвращать разные IP.
            if (!hasHost && !customIp && p.LocalNetworkRoute == "direct" && directGame)
            {
                return gameDirect;
            }
            // Without a host, and when the game shortcut above did not apply, an application has
            // no single answer.
            if (!hasHost)
            {
                return new RouteExplanation("depends", "Для приложения нет общего правила. Маршрут выбирается отдельно для каждого адреса.");
            }
            // A host is known but there are no addresses, as when Run calls this before DNS or DNS
            // returned nothing. User IP ranges force "depends" because they cannot be checked
            // without addresses.
            if (addresses == null || addresses.Length == 0)
            {
                if (customIp) return new RouteExplanation("depends", "Нужен ответ DNS, чтобы проверить ваши правила IP и подсетей.");
                if (localHost) return localNetwork;
                if (directGame) return gameDirect;
                if (ru) return russianDirect;
                return new RouteExplanation("depends", "Домен не задан в исключениях. Для проверки правила по IP нужен ответ DNS.");
            }

            List<RouteExplanation> results = new List<RouteExplanation>();
            foreach (IPAddress ip in addresses)
            {
                // Can return null when no IP decision applies; the checks below depend on that.
                RouteExplanation rule = IpRouting.Explain(p, ip);
                if ((customIp || literal) && rule != null)
                {
                    // Правило по IP важнее остальных правил для этого адреса.
                    results.Add(rule);
                    continue;
                }
                // For an address without a prevailing IP rule the order is: local name, game,
                // Russian domain, IpRouting's own answer, the catalog CIDR list, the developer
                // browser proxy (matched on the file name of the app path), and VPN as the final
                // default.
                if (localHost) results.Add(localNetwork);
                else if (directGame) results.Add(gameDirect);
                else if (ru) results.Add(russianDirect);
                else if (rule != null) results.Add(rule);
                else if (CatalogIp(catalog, ip)) results.Add(new RouteExplanation("direct", "IP-адрес входит в российский список."));
                else if (hasApp && p.Developer != null && p.Developer.Mode == "browsers" && p.Developer.Browsers.Contains(Path.GetFileName(app), StringComparer.OrdinalIgnoreCase)) results.Add(new RouteExplanation("proxy", "Правило режима разработчика для браузера."));
                else results.Add(new RouteExplanation("vpn", "Общее правило для зарубежных адресов."));
            }
            // Only route codes are compared, and the first address's reason is kept. Two addresses
            // both giving "vpn" return the first; one "vpn" and one "direct" give "mixed". results
            // is never empty here because addresses is non-empty.
            if (results.Select(r => r.route).Distinct().Count() <= 1) return results[0];
            return new RouteExplanation("mixed", "DNS вернул адреса с разными правилами. Маршрут зависит от выбранного IP.");
        }

        // IPv6-адрес в точке подключения берётся в квадратные скобки.
        internal static string Endpoint(string address, string port)
        {
            if (string.IsNullOrEmpty(address))
            {
                return "";
            }
            if (string.IsNullOrEmpty(port))
            {
                return address;
            }
            return (address.Contains(":") ? "[" + address + "]" : address) + ":" + port;
        }

        /// <summary>
        /// Missing, non-numeric or negative values give null, which is distinct from a real 0.
        /// </summary>
        private static long? Counter(Dictionary<string, object> connection, string key)
        {
            object value;
            long parsed;
            if (!connection.TryGetValue(key, out value) ||
                !long.TryParse(Convert.ToString(value), out parsed) || parsed < 0)
            {
                return null;
            }
            return parsed;
        }

        // Выделяет соединения цели из ответа API ядра. Элемент неподходящей
        // формы просто пропускается; правило усекается до 240 символов.
        internal static List<RouteObservation> Observations(Dictionary<string, object> snapshot, string kind, string target)
        {
            var observations = new List<RouteObservation>();
            object value;
            // A missing or non-enumerable "connections" entry yields an empty list rather than an
            // error.
            if (!snapshot.TryGetValue("connections", out value) || !(value is System.Collections.IEnumerable))
            {
                return observations;
            }
            foreach (var raw in ((System.Collections.IEnumerable)value).Cast<object>())
            {
                var entry = raw as Dictionary<string, object>;
                object metadataValue;
                if (entry == null || !entry.TryGetValue("metadata", out metadataValue))
                {
                    continue;
                }
                var meta = metadataValue as Dictionary<string, object>;
                if (meta == null)
                {
                    continue;
                }
                Func<string, string> field = key => meta.ContainsKey(key) ? Convert.ToString(meta[key]) : "";
                string process = field("processPath");
                string endpointHost = field("host");
                // An app matches on its exact process path or on that path followed by " (". A
                // site matches on the reported host or on the destination IP, so an IP-literal
                // target matches by destination.
                bool match = kind == "app"
                    ? process.Equals(target, StringComparison.OrdinalIgnoreCase) || process.StartsWith(target + " (", StringComparison.OrdinalIgnoreCase)
                    : endpointHost.Equals(target, StringComparison.OrdinalIgnoreCase) ||
                      field("destinationIP").Equals(target, StringComparison.OrdinalIgnoreCase);
                if (!match)
                {
                    continue;
                }
                string[] chains = entry.ContainsKey("chains")
                    ? ((System.Collections.IEnumerable)entry["chains"]).Cast<object>().Select(Convert.ToString).ToArray()
                    : new string[0];
                // Priority among chains is boost (including any "boost-" chain), then browser
                // proxy, vpn and direct. For example, chains ["vpn", "boost-2"] give "boost".
                string route = chains.Any(c => c == "boost" || c.StartsWith("boost-", StringComparison.Ordinal)) ? "boost"
                    : chains.Contains("dev-browser-proxy") ? "proxy"
                    : chains.Contains("vpn") ? "vpn"
                    : chains.Contains("direct") ? "direct"
                    : "depends";
                string rule = entry.ContainsKey("rule") ? Convert.ToString(entry["rule"]) : "Ядро не сообщило правило";
                observations.Add(new RouteObservation
                {
                    host = string.IsNullOrEmpty(endpointHost) ? field("destinationIP") : endpointHost,
                    protocol = field("network"),
                    route = route,
                    rule = rule.Length > 240 ? rule.Substring(0, 240) : rule,
                    source = Endpoint(field("sourceIP"), field("sourcePort")),
                    destination = Endpoint(field("destinationIP"), field("destinationPort")),
                    inbound = field("type"),
                    started = entry.ContainsKey("start") ? Convert.ToString(entry["start"]) : "",
                    uploadBytes = Counter(entry, "upload"),
                    downloadBytes = Counter(entry, "download")
                });
                // Stops once 20 matching connections are collected, even if more remain.
                if (observations.Count >= 20)
                {
                    break; // браузер держит десятки соединений; до 20 достаточно
                }
            }
            return observations;
        }

        /// <summary>
        /// Throws before any probing if Target rejects the input. Cancellation through token is
        /// rethrown, while probe failures become checks on the result.
        /// </summary>
        internal static async Task<RouteDiagnosticResult> Run(string kind, string target, bool udp, Preferences settings, RoutingGuard router, string server, CancellationToken token)
        {
            target = Target(kind, target);
            var result = new RouteDiagnosticResult { kind = kind, target = target, server = server ?? "", created = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") };
            // Every DNS, HTTPS, connection and UDP check below runs only when the router exists
            // and reports Alive.
            bool live = router != null && router.Alive;

            // Для живого ядра используем catalog, который уже работает. Свежее
            // скачивание без обязательного перезапуска показало бы правила, ещё не
            // попавшие в трафик.
            var catalog = live ? router.Catalog : await Task.Run(() => RouteCatalog.Load(null), token);
            IPAddress[] addresses = new IPAddress[0];
            IPAddress literal;
            bool hostAddress = kind == "site" && IpRouting.TryAddress(target, out literal);
            string host = kind == "site" ? target : null;
            string app = kind == "app" ? target : null;
            // This first pass has no addresses. For a site it gives the host-level route that
            // decides allowFallback; when offline it is the final answer.
            RouteExplanation intended = Explain(settings, catalog, host, app, null);
            result.note = live
                ? "Правило рассчитано для действующих настроек. Активные соединения ниже получены от сетевого ядра."
                : "VPN выключен. Показаны сохранённые правила; проверка трафика станет доступна после подключения.";
            if (live) result.note += " Показано до 20 соединений. Счётчики — байты за время соединения, а не скорость или гарантия доступности. Прямой трафик через TUN зависит от локального сетевого ядра: его перезапуск может оборвать соединения.";

            if (live)
            {
                if (kind == "site")
                {
                    // Resolver fallback is turned off when the intended route is direct or the
                    // name is a local domain.
                    bool allowFallback = intended.route != "direct" && !IpRouting.LocalDomains.Any(d => Suffix(target, d));
                    if (!hostAddress)
                    {
                        // The second query runs only after the first succeeds, and its addresses
                        // are merged and deduplicated. The DNS check reports only the first
                        // query's code.
                        DnsAnswer first = await router.Resolve(target, allowFallback, token, false);
                        if (first.Code == "ok")
                        {
                            addresses = first.Addresses;
                            DnsAnswer second = await router.Resolve(target, allowFallback, token, true);
                            if (second.Code == "ok") addresses = addresses.Concat(second.Addresses).Distinct().ToArray();
                        }
                        result.checks.Add(new RouteCheck("DNS", first.Code == "ok" ? "ok" : "failed", first.Code == "ok" ? (addresses.Length > 0 ? "Получены адреса: " + string.Join(", ", addresses.Select(a => a.ToString())) : "Ответ получен, адресов A/AAAA нет.") : (first.Code == "nxdomain" ? "Домен не найден (NXDOMAIN)." : "Ответ DNS не получен: " + first.Code + ".")));
                    }
                    else
                    {
                        IpRouting.TryAddress(target, out literal);
                        addresses = new[] { literal };
                        result.checks.Add(new RouteCheck("IP-адрес", "ok", "Указан IP: DNS не требуется."));
                    }
                    // Explains again with the resolved or literal addresses, so IP rules and
                    // "mixed" results reflect what DNS actually returned.
                    intended = Explain(settings, catalog, host, null, addresses);
                    try
                    {
                        // An IPv6 literal is put in brackets inside the URL. The 8500 value is
                        // passed to HttpsProbe.Run as its limit.
                        var https = await HttpsProbe.Run((best, ms, ct) => HttpsProbe.Execute(router.DiagnosticPort, router.Password, "https://" + (target.Contains(":") ? "[" + target + "]" : target) + "/", best, ms, ct, true), 8500, token);
                        // Success needs both exit code 0 and an HTTP code other than "000".
                        bool ok = https.ExitCode == 0 && https.HttpCode != "000";
                        result.checks.Add(new RouteCheck("HTTPS по правилам сайта", ok ? "ok" : "failed", ok ? "Сервер ответил HTTP " + https.HttpCode + (https.Milliseconds.HasValue ? " за " + https.Milliseconds + " мс" : "") + ". Проверен запрос заголовков, содержимое страницы не загружалось." : "Проверка не прошла: " + https.ErrorCode + ". Попробуйте другую локацию или проверьте правило сайта."));
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled caller token is rethrown. Any other cancellation is recorded
                        // as the probe timing out.
                        token.ThrowIfCancellationRequested();
                        result.checks.Add(new RouteCheck("HTTPS", "failed", "Истекло время проверки."));
                    }
                }
                // Errors from fetching or parsing connections are swallowed unless the caller
                // cancelled, leaving result.connections unchanged.
                try { result.connections = Observations(await router.Connections(token), kind, target); } catch { token.ThrowIfCancellationRequested(); }
                if (kind == "app") result.checks.Add(new RouteCheck("Соединения приложения", result.connections.Count > 0 ? "ok" : "info", result.connections.Count > 0 ? "Показаны текущие соединения этого приложения и маршруты, которые сообщило ядро." : "Активных соединений не найдено. Откройте нужный сайт или начните звонок в приложении и повторите проверку. Одного файла .exe недостаточно для проверки связи."));
                // The UDP check runs only when it was requested and the core is live.
                if (udp)
                {
                    bool got = await router.CheckUdp(token);
                    result.checks.Add(new RouteCheck("UDP через VPN", got ? "ok" : "failed", got ? "DNS-пакет прошёл через UDP-реле VPN и получил ответ. Доступность конкретного голосового сервиса проверяется отдельно." : "Ответ на контрольный UDP-пакет через VPN не получен. Причиной может быть маршрут или контрольный DNS-сервер; это не доказательство блокировки всех звонков."));
                }
            }

            // The route and reason come from the last Explain: address-based for a live site,
            // host-level otherwise.
            result.route = intended.route;
            result.reason = intended.reason;
            // Added for every application check, whether or not the core is live.
            if (kind == "app") result.note += " Доменные исключения «Через VPN» могут иметь приоритет над прямым маршрутом приложения.";
            return result;
        }
    }
}
