/*
 * Builds backup routes from a BoostConfiguration by pairing ready endpoints with direct exit
 * endpoints in a foreign country, then alternating between relayed and direct routes. Measure
 * starts a temporary local proxy core for one node and times an exit-country probe through it.
 * Choose passes the nodes to StartupSelection, putting history-preferred nodes first. Account and
 * subscription requests go through Race, which keeps several single-node proxies running at once,
 * plus an optional delayed direct authority, and returns the first success. The tag and time of
 * the last successful route are shared static state that reorders later races and lets
 * SelectAccountRoute skip probing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
namespace VelsaFen
{
    internal static class BoostReserve
    {
        internal const string Name = "Резервное подключение";
        /// <summary>
        /// Allows at most four Measure calls at once, and each one holds its slot through both the
        /// core start and the probe.
        /// </summary>
        private static readonly SemaphoreSlim slots = new SemaphoreSlim(4);
        /// <summary>
        /// Ordinal set of the two-letter region codes of all specific cultures, with "XK" added;
        /// country strings not in the set are rejected.
        /// </summary>
        private static readonly HashSet<string> countries = new HashSet<string>(
            CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => new RegionInfo(c.Name).TwoLetterISORegionName).Concat(new[] { "XK" }), StringComparer.Ordinal);
        /// <summary>
        /// A non-negative random value chosen once per process; only its parity is used, to decide
        /// whether relay order is reversed.
        /// </summary>
        private static readonly int accountOrder = Guid.NewGuid().GetHashCode() & int.MaxValue;
        /// <summary>
        /// Lazy, so preferences are read only when account routes are first built, and the saved
        /// choice stays fixed for the process.
        /// </summary>
        private static readonly Lazy<string> savedAccountChoice = new Lazy<string>(() => Preferences.Load().BoostRoute);
        /// <summary>
        /// Tag of the node through which a raced request last succeeded; it is accessed with
        /// Volatile and Interlocked because races run concurrently.
        /// </summary>
        private static string lastAccountRoute;
        private static long lastAccountSuccess;
        /// <summary>
        /// Null, "RU" and strings outside the region set are never foreign.
        /// </summary>
        internal static bool Foreign(string country) { return country != null && country != "RU" && countries.Contains(country); }
        internal static bool MatchesExit(string actual, string expected)
        {
            // "RU" matches only when it is explicitly expected: with expected "RU", actual "RU" is
            // accepted, but with no expectation it is rejected.
            if (expected != null) return actual == expected && (Foreign(actual) || actual == "RU");
            return Foreign(actual);
        }
        internal static Subscription Routes(BoostConfiguration boost, string expected = null)
        {
            Subscription sub = new Subscription();
            if (boost == null) return sub;
            // Endpoints without an EntryId act as exits; ToDictionary throws if two of them share
            // an Id.
            Dictionary<string, BoostEndpoint> direct = boost.Endpoints.Where(e => string.IsNullOrEmpty(e.EntryId))
                .ToDictionary(e => e.Id);
            // An endpoint qualifies when it is ready and its exit is a direct endpoint in a
            // foreign country, also equal to expected when one is given. The exit is looked up by
            // ExitId, or by the endpoint's own Id when ExitId is empty.
            IEnumerable<BoostEndpoint> candidates = boost.Endpoints.Where(e => e.Ready && direct.TryGetValue(string.IsNullOrEmpty(e.ExitId) ? e.Id : e.ExitId, out BoostEndpoint exit) && Foreign(exit.Country)
                && (expected == null || exit.Country == expected));
            // Splits the candidates into relayed and direct groups, in the order each group first
            // appears in Endpoints.
            Queue<BoostEndpoint>[] queues = candidates.GroupBy(e => !string.IsNullOrEmpty(e.EntryId)).Select(g => new Queue<BoostEndpoint>(g)).ToArray();
            // Round-robin over the groups: relayed A, B, C and direct X give A, X, B, C.
            while (queues.Any(g => g.Count > 0))
            {
                foreach (Queue<BoostEndpoint> queue in queues.Where(g => g.Count > 0))
                {
                    BoostEndpoint choice = queue.Dequeue();
                    sub.Nodes.Add(new Node { Name = choice.Name, Tag = choice.Tag, Outbound = choice.Outbound() });
                }
            }
            return sub;
        }

        /// <summary>
        /// Holds the health URI so that Probe matches the node, client and token delegate shape
        /// that Race expects.
        /// </summary>
        private sealed class AccountRouteRace
        {
            internal Uri health;
            internal async Task<Node> Probe(Node node, HttpClient client, CancellationToken ct)
            {
                // Only headers are awaited. A non-success status throws HttpRequestException,
                // which Race counts as a loss for that node.
                using (HttpResponseMessage response = await client.GetAsync(health, HttpCompletionOption.ResponseHeadersRead, ct))
                    response.EnsureSuccessStatusCode();
                return node;
            }
        }

        internal static string TraceCountry(string text)
        {
            // The text must first pass ExitAddressProbe.Parse. After that, exactly one "loc=" line
            // is required, so a missing or repeated line yields null.
            if (ExitAddressProbe.Parse(text) == null) return null;
            string[] lines = text.Split('\n');
            string[] matches = lines.Where(l => l.StartsWith("loc=", StringComparison.Ordinal)).ToArray();
            if (matches.Length != 1) return null;
            string country = matches[0].Substring(4).Trim();
            return countries.Contains(country) ? country : null;
        }
        internal static HttpClient Client(int port, string password)
        {
            // Callers pass the core's random path string as the proxy password.
            WebProxy proxy = new WebProxy("http://127.0.0.1:" + port) { Credentials = new NetworkCredential("velsafen", password) };
            // No client timeout, because callers cancel through tokens; response bodies are capped
            // at 8 MiB, and redirects and cookies are off.
            return new HttpClient(new HttpClientHandler { UseProxy = true, Proxy = proxy, UseCookies = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 8L * 1024 * 1024 };
        }
        internal static async Task<Measurement> Measure(Node node, Preferences settings, bool xray, string dns, CancellationToken token, string expected = null)
        {
            // The wait comes before the try, so a cancelled wait never releases a slot it did not
            // take.
            await slots.WaitAsync(token);
            try
            {
                // Turns any failure, including the 14-second cap, into a null result; it rethrows
                // only AccessRevokedException or cancellation by the caller's token.
                try
                {
                    using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(token))
                    using (Core core = new Core("probe", xray))
                    {
                        request.CancelAfter(14000);
                        int port = Core.FreePort();
                        string path = Guid.NewGuid().ToString("N");
                        Subscription one = new Subscription();
                        one.Nodes.Add(node);
                        await core.Start(one, node.Tag, false, dns, request.Token, port, settings, path);
                        // The timer starts after the core is up, so Milliseconds covers only the
                        // exit-country probe.
                        Stopwatch timer = Stopwatch.StartNew();
                        string country = await ExitAddressProbe.Country(port, path, request.Token);
                        // An exit in the wrong country yields null rather than an error.
                        return !MatchesExit(country, expected) ? null : new Measurement
                        { Tag = node.Tag, Milliseconds = (int)timer.ElapsedMilliseconds, Country = country };
                    }
                }
                catch (AccessRevokedException) { throw; }
                catch (Exception) { token.ThrowIfCancellationRequested(); return null; }
            }
            finally { slots.Release(); }
        }
        internal static Task<Measurement> Choose(Subscription sub, Preferences settings, bool xray, string dns, CancellationToken token, NodeHistory history = null, string expected = null)
        {
            // ToDictionary throws if two nodes share a tag.
            Dictionary<string, Node> nodes = sub.Nodes.ToDictionary(n => n.Tag);
            string[] tags = nodes.Keys.ToArray();
            // Distinct keeps first occurrences, so preferred tags move to the front and every tag
            // appears once.
            if (history != null) tags = history.Preferred(tags, DateTime.UtcNow).Concat(tags).Distinct().ToArray();
            return StartupSelection.Choose(tags, null, async (tag, ct) =>
            {
                Measurement measurement = await Measure(nodes[tag], settings, xray, dns, ct, expected);
                if (measurement != null && history != null)
                {
                    // The penalty is keyed by the outbound "server" value and is set before
                    // history adjusts the measurement.
                    measurement.LoadPenalty = BotAccess.Shared.NodePenalty(Convert.ToString(nodes[tag].Outbound["server"]));
                    history.Adjust(measurement, DateTime.UtcNow);
                }
                return measurement;
            }, token, 450);
        }
        internal static Task<T> ForSubscription<T>(BoostConfiguration boost, Func<HttpClient, CancellationToken, Task<T>> request,
            CancellationToken token, Func<CancellationToken, Task<T>> authority = null)
        {
            // The node argument is dropped; the request sees only the client bound to that node's
            // proxy.
            return Race(AccountRoutes(boost), (node, client, ct) => request(client, ct), token, authority);
        }
        private static List<Node> AccountRoutes(BoostConfiguration boost)
        {
            List<Node> routes = Routes(boost).Nodes;
            if (boost != null)
            {
                // The saved choice is matched by endpoint Id and moved to the front by Tag, which
                // replaces its earlier position.
                BoostEndpoint choice = boost.Endpoints.FirstOrDefault(e => e.Ready && e.Id == savedAccountChoice.Value);
                if (choice != null)
                {
                    routes.RemoveAll(n => n.Tag == choice.Tag);
                    routes.Insert(0, new Node { Name = choice.Name, Tag = choice.Tag, Outbound = choice.Outbound() });
                }
            }
            List<Node> relays = AccountBoost.Relays().ToList();
            if (accountOrder % 2 == 1) relays.Reverse();
            // Relays go right after the first route: routes R1, R2 and relays F1, F2 give R1, F1,
            // F2, R2.
            List<Node> alternated = routes.Take(1).Concat(relays).Concat(routes.Skip(1)).ToList();
            string last = Volatile.Read(ref lastAccountRoute);
            // OrderByDescending is stable, so only the last successful tag moves to the front and
            // the others keep their order.
            return alternated.OrderByDescending(n => n.Tag == last).ToList();
        }
        internal static async Task<Node> SelectAccountRoute(BoostConfiguration boost, Uri health, CancellationToken token)
        {
            List<Node> routes = AccountRoutes(boost);
            Node quick = routes.FirstOrDefault(n => n.Tag == Volatile.Read(ref lastAccountRoute));
            // Reuses the last route without probing while BotAccess.Now has advanced less than 15
            // since the last success.
            if (quick != null && BotAccess.Now - Interlocked.Read(ref lastAccountSuccess) < 15) return quick;
            using (CancellationTokenSource race = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // After 8 seconds, or when every route fails, the method returns null instead of
                // throwing, unless the caller's token was cancelled.
                race.CancelAfter(8000);
                try
                {
                    AccountRouteRace session = new AccountRouteRace { health = health };
                    return await Race(routes, session.Probe, race.Token, null);
                }
                catch (HttpRequestException) { return null; }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); return null; }
            }
        }
        internal static async Task<T> UseAccountRoute<T>(Node node, Func<HttpClient, CancellationToken, Task<T>> request,
            CancellationToken token, int timeout = 11000)
        {
            try { return await FetchThrough(node, Core.GetLocalDns(), request, token, timeout); }
            catch (HttpRequestException)
            {
                // Clears the remembered route only if it still names this node, so a newer success
                // recorded by another race is kept.
                Interlocked.CompareExchange(ref lastAccountRoute, null, node.Tag);
                throw;
            }
        }
        private static async Task<T> Race<T>(IEnumerable<Node> candidates,
            Func<Node, HttpClient, CancellationToken, Task<T>> request, CancellationToken token,
            Func<CancellationToken, Task<T>> authority)
        {
            Queue<Node> remaining = new Queue<Node>(candidates);
            // Local DNS is looked up only when at least one node will be tried.
            string dns = remaining.Count == 0 ? null : Core.GetLocalDns();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                List<Task<T>> pending = new List<Task<T>>();
                Exception lastError = null;
                bool found = false;
                T value = default(T);
                try
                {
                    // The authority starts before any node and waits 5 seconds when nodes exist.
                    Task<T> authoritative = authority == null ? null : FetchAuthority(authority, remaining.Count > 0, cts.Token);
                    if (authoritative != null) pending.Add(authoritative);
                    while (!found && (remaining.Count > 0 || pending.Count > 0))
                    {
                        token.ThrowIfCancellationRequested();
                        // Two node fetches run at once, or three while the authority is still
                        // pending, so the authority does not take a node's place.
                        int maxPending = authoritative != null && pending.Contains(authoritative) ? 3 : 2;
                        while (pending.Count < maxPending && remaining.Count > 0)
                        {
                            Node next = remaining.Dequeue();
                            pending.Add(FetchThrough(next, dns, async (client, ct) =>
                            {
                                T result = await request(next, client, ct);
                                // Only node successes are recorded; an authority success leaves
                                // the remembered route unchanged.
                                Interlocked.Exchange(ref lastAccountSuccess, BotAccess.Now);
                                Interlocked.Exchange(ref lastAccountRoute, next.Tag);
                                return result;
                            }, cts.Token));
                        }
                        Task<T> finished = await Task.WhenAny(pending);
                        pending.Remove(finished);
                        // An HttpRequestException from one candidate is ignored and the loop
                        // refills. Any other exception leaves the loop as lastError.
                        try { value = await finished; found = true; }
                        catch (HttpRequestException) { }
                    }
                }
                catch (Exception ex) { lastError = ex; }
                // Losers are cancelled and awaited so their cores are disposed before the method
                // returns. An AccessRevokedException from a loser replaces an earlier error.
                cts.Cancel();
                foreach (Task<T> task in pending)
                    try { await task; }
                    catch (OperationCanceledException) { }
                    catch (HttpRequestException) { }
                    catch (Exception ex) { if (lastError == null || ex is AccessRevokedException) lastError = ex; }
                // Rethrows with the original stack trace preserved.
                if (lastError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(lastError).Throw();
                token.ThrowIfCancellationRequested();
                if (found) return value;
                throw new HttpRequestException("Через резервный канал не удалось обновить подписку.");
            }
        }
        private static async Task<T> FetchAuthority<T>(Func<CancellationToken, Task<T>> request, bool nodesPending, CancellationToken token)
        {
            // The delay gives the backup routes a head start over the direct source.
            if (nodesPending) await Task.Delay(5000, token);
            using (CancellationTokenSource authority = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A timeout of 10 seconds becomes an HttpRequestException, which Race treats as an
                // ordinary loss.
                authority.CancelAfter(10000);
                try { return await request(authority.Token); }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new HttpRequestException("Резервный адрес подписки не ответил."); }
            }
        }
        private static async Task<T> FetchThrough<T>(Node node, string dns, Func<HttpClient, CancellationToken, Task<T>> request, CancellationToken token, int timeout = 11000)
        {
            // Each call starts its own core on a fresh port and path, and disposes it when done.
            using (Core core = new Core("probe", false))
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                cts.CancelAfter(timeout);
                int port = Core.FreePort();
                string path = Guid.NewGuid().ToString("N");
                try
                {
                    Subscription one = new Subscription();
                    one.Nodes.Add(node);
                    // A start failure is turned into an HttpRequestException so that races skip
                    // this node. The same applies to a timeout that is not the caller's
                    // cancellation.
                    try { await core.Start(one, node.Tag, false, dns, cts.Token, port, null, path); }
                    catch (InvalidOperationException exception) { throw new HttpRequestException("Не удалось открыть резервный канал.", exception); }
                    using (HttpClient http = Client(port, path))
                        return await request(http, cts.Token);
                }
                catch (OperationCanceledException)
                { token.ThrowIfCancellationRequested(); throw new HttpRequestException("Время ожидания резервного канала истекло."); }
            }
        }
    }
}
