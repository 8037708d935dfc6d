/*
 * Serves three requests from the web page: checking and verifying a BOOST route, reading the
 * traffic-protection settings, and saving them. Route checking refuses to start while any other
 * boost, stop, preference or download action is running. It then records its own cancellable cycle
 * in shared form fields and reports progress to the page through script calls. A successful check
 * leaves verifiedBoostRoute tied to the request id. Saving validates the input, edits a clone of
 * the preferences and swaps the clone in only at the end.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the result's public view. Refusals raise InvalidOperationException with a
        /// message for the user, and cancellation surfaces from the token checks.
        /// </summary>
        private async Task<object> CheckBoostRoute(object payload)
        {
            if (boostDiscoveryCycle != null || boostLaunchCycle != null || boostStopping
                || stopping || changingPreferences || downloading)
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            // Вторая вкладка могла включить BOOST между проверками.
            AdoptActiveBoost();
            // This check runs after AdoptActiveBoost, so a session that was reserved from the
            // other tab also blocks the check.
            if (boostGameSession.Reserved)
                throw new InvalidOperationException("Сначала отключите BOOST у игры.");
            // The round trip through Json turns any payload object into a key map. Missing keys
            // are therefore tested with ContainsKey rather than read directly.
            var map = Json.Read(Json.Write(payload));
            string requestId = Convert.ToString(map.ContainsKey("id") ? map["id"] : null);
            // The id must be 1 to 80 letters, digits, underscores or hyphens. For example,
            // "route_7" passes, while "" or "a b" is rejected.
            if (string.IsNullOrEmpty(requestId)
                || !Regex.IsMatch(requestId, "^[a-zA-Z0-9_-]{1,80}$"))
                throw new InvalidOperationException("Повторите проверку маршрута.");
            // Equals against a boxed true enables the flag only for a real boolean true. A string
            // "true" or the number 1 leaves it false.
            bool automatic = map.ContainsKey("auto") && Equals(map["auto"], true);
            bool multipath = map.ContainsKey("multipath") && Equals(map["multipath"], true);
            string requestedRoute = Convert.ToString(map.ContainsKey("route") ? map["route"] : null);
            // A missing exit becomes "", so the Length test in the automatic branch cannot hit
            // null.
            string requestedExit = Convert.ToString(map.ContainsKey("exit") ? map["exit"] : null) ?? "";
            // Linking to lifetime.Token ends the check when the form shuts down. CancelAfter caps
            // a single run at 210 seconds.
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            cycle.CancelAfter(210000);
            // These fields are set before the first await, so a request that arrives meanwhile is
            // refused by the busy guard. Clearing verifiedBoostRoute means a failed run leaves no
            // earlier route marked as verified.
            boostDiscoveryCycle = cycle;
            boostDiscoveryId = requestId;
            verifiedBoostRoute = null;
            // Each status is serialized and passed to window.MeltenorUi.boostBest, but only if the
            // page defines that function.
            Action<object> progress = status => JS("window.MeltenorUi.boostBest&&window.MeltenorUi.boostBest("+Json.Write(status)+")");
            try
            {
                progress(new { phase = "preparing", message = "Подготавливаем проверку…" });
                // Preview mode skips the sign-in check and the remote profile fetch and uses
                // previewBoost instead.
                if (!WebPreview && !await BotAccess.Shared.EnsureAccess(true, cycle.Token))
                    throw new InvalidOperationException("Войдите в VELSAFEN, чтобы проверить маршруты BOOST.");
                BoostConfiguration configuration = WebPreview
                    ? previewBoost
                    : await BotAccess.Shared.BoostProfile(false, cycle.Token);
                cycle.Token.ThrowIfCancellationRequested();
                BoostDiscoveryResult result = null;
                // When the page sends both preferences, only that fixed entry/exit pair is
                // measured, and the first returned choice is used.
                if (map.ContainsKey("entryPreference") && map.ContainsKey("exitPreference"))
                {
                    var selection = new BoostRoutePreference((string)map["entryPreference"], (string)map["exitPreference"]);
                    var chosen = await CompareAutoRoutes(configuration, selection, multipath, false, progress, cycle.Token);
                    AutoRouteChoice chosenRoute = chosen[0];
                    if (chosenRoute == null)
                        throw new InvalidOperationException("Доступный маршрут BOOST не найден. Повторите замеры или выберите серверы вручную.");
                    result = new BoostDiscoveryResult { Choice = chosenRoute };
                }
                else if (WebPreview)
                {
                    // The preview copies every endpoint with fixed ports and a placeholder
                    // password. Each host is 192.0.2. plus the endpoint's index among direct
                    // endpoints plus one. The first direct endpoint gets .1, and a relayed
                    // endpoint gets .0 because FindIndex returns -1.
                    var preview = new BoostConfiguration { DefaultId = configuration.DefaultId };
                    var direct = configuration.Endpoints.Where(e => string.IsNullOrEmpty(e.EntryId)).ToArray();
                    foreach (var e in configuration.Endpoints)
                        preview.Endpoints.Add(new BoostEndpoint {
                            Id = e.Id, Name = e.Name, Country = e.Country, EntryId = e.EntryId, ExitId = e.ExitId,
                            Port = 443, ProbePort = 19119, Password = "preview-only",
                            MultipathKey = e.MultipathKey, Host = "192.0.2." + (Array.FindIndex(direct, n => n.Id == e.Id) + 1)
                        });
                    // Here measurement goes to PreviewSample. The connectivity check waits 350 ms
                    // and then reports that both TCP and UDP work.
                    result = await BoostRouteDiscovery.Run(preview, automatic, requestedRoute, requestedExit,
                        multipath, (endpoint, count, timeout, spacing, token) => PreviewSample(endpoint, count, token),
                        async (endpoint, token) =>
                        {
                            await Task.Delay(350, token);
                            return new BoostConnectivity { tcp = true, udp = true };
                        }, progress, cycle.Token);
                }
                else
                {
                    // Probes are opened for the candidates: the requested route, or every route to the
                    // requested exit (all routes without one); OpenSelection adds their entries.
                    var selected = configuration.Endpoints.Where(e => automatic ? requestedExit.Length == 0 || AutoRoutePicker.Eligible(e, requestedExit) : e.Id == requestedRoute);
                    // An automatic run that names an exit is rejected before any probing if no
                    // endpoint offers that exit.
                    if (automatic && requestedExit.Length > 0 && !configuration.Endpoints.Any(e => AutoRoutePicker.IsExit(e, requestedExit)))
                        throw new InvalidOperationException("Выбранный выход недоступен. Обновите серверы.");
                    // The reserve adapter is passed only for multipath runs. The using block
                    // disposes the probes whether Run returns or throws.
                    using (var probes = await AutoRouteProbes.OpenSelection(configuration, selected, cycle.Token,
                        multipath ? preferences.BoostReserveAdapter : null))
                        result = await BoostRouteDiscovery.Run(configuration, automatic, requestedRoute,
                            requestedExit, multipath, probes.Measure, probes.Connectivity, progress, cycle.Token);
                }
                cycle.Token.ThrowIfCancellationRequested();
                // The verified route is the chosen endpoint, whose Id the page sends back.
                verifiedBoostRoute = new VerifiedBoostRoute(requestId, result.Choice.Endpoint);
                return result.PublicView();
            }
            finally
            {
                // The shared fields are cleared only if they still refer to this run's cycle.
                if (boostDiscoveryCycle == cycle) { boostDiscoveryCycle = null; boostDiscoveryId = ""; }
                cycle.Dispose();
            }
        }

        /// <summary>
        /// Adapter names are listed on a worker thread and deduplicated; preview mode returns none.
        /// The result counts as active while a session is reserved or games are marked. The live
        /// multipath state is included only while the session is tracking.
        /// </summary>
        private async Task<object> BoostProtectionSettings()
        {
            string[] adapters = WebPreview
                ? new string[0]
                : await Task.Run(() => DirectLatency.Adapters().Select(a => a.Name).Distinct().ToArray());
            return new
            {
                mode = preferences.BoostProtection,
                adapter = preferences.BoostReserveAdapter,
                limit = preferences.BoostReserveMiB,
                adapters = adapters,
                active = boostGameSession.Reserved || preferences.HasBoostGames,
                report = WebPreview ? null : MatchReports.Read(),
                current = WebPreview || !boostGameSession.Tracking ? null : vpn.BoostMultipathState
            };
        }

        private async Task<object> SaveBoostProtection(object payload)
        {
            var map = Json.Read(Json.Write(payload));
            string adapter = Convert.ToString(map["adapter"]);
            string mode = Convert.ToString(map["mode"]);
            int limit = Convert.ToInt32(map["limit"]);
            // The mode must be adaptive, duplicate or fec. The limit must be between 1 and 1024
            // MiB, and the adapter name at most 200 characters.
            if (!new[] { "adaptive", "duplicate", "fec" }.Contains(mode) || limit < 1 || limit > 1024 || adapter.Length > 200)
                throw new InvalidOperationException("Проверьте режим и лимит от 1 до 1024 МиБ.");
            // An empty adapter clears the reserve, and an unchanged name skips the lookup. A new
            // name must appear among at least two distinct adapters.
            if (adapter.Length > 0 && adapter != preferences.BoostReserveAdapter)
            {
                string[] adapters = await Task.Run(() => DirectLatency.Adapters().Select(a => a.Name).Distinct().ToArray());
                if (adapters.Length < 2 || !adapters.Contains(adapter))
                    throw new InvalidOperationException("Подключите второй физический адаптер и откройте настройки ещё раз.");
            }
            if (boostGameSession.Reserved || preferences.HasBoostGames || boostLaunchCycle != null
                || changingPreferences || boostStopping)
                throw new InvalidOperationException("Изменить защиту можно после остановки BOOST.");
            // The clone is assigned only after Save succeeds, so a failed save leaves the current
            // preferences untouched. Preview mode never writes to disk.
            var next = preferences.Clone();
            next.BoostReserveAdapter = adapter;
            next.BoostProtection = mode;
            next.BoostReserveMiB = limit;
            if (!WebPreview)
                next.Save();
            preferences = next;
            return next;
        }

        /// <summary>
        /// Runs a script in the page on the UI thread. Without a web view nothing runs, and a
        /// failed script is ignored.
        /// </summary>
        private void JS(string script)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            BeginInvoke(new Action(async () =>
            {
                try { if (web != null && web.CoreWebView2 != null) await web.CoreWebView2.ExecuteScriptAsync(script); }
                catch { }
            }));
        }

        /// <summary>
        /// The preview's measurement: after 150 ms, count equal readings of 24 ms for an endpoint
        /// outside automatic choice, 47 for DE and 65 otherwise, plus 8 through an entry node.
        /// </summary>
        private async Task<BoostPathSample> PreviewSample(BoostEndpoint endpoint, int count, CancellationToken token)
        {
            await Task.Delay(150, token);
            double delay = !endpoint.AutomaticEligible ? 24 : endpoint.Country == "DE" ? 47 : 65;
            if (!string.IsNullOrEmpty(endpoint.EntryId))
                delay += 8d;
            return BoostPathSample.From(endpoint.Id, Enumerable.Repeat(delay, count).ToList(), count);
        }
    }
}
