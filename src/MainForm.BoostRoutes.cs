/*
 * Serves the web interface's Boost route requests inside the main window. One dispatcher handles
 * route listing, favourite editing, and latency and connectivity probes. Separate methods save
 * entry and exit preferences, compare candidate endpoints, and apply a route that was verified
 * earlier. They share the window's preferences, its busy flags such as changingPreferences and
 * boostLaunchCycle, verifiedBoostRoute, and the lifetime token that cancels every network wait.
 * Preference changes are built on a copy and swapped in only after validation and saving succeed,
 * while preview mode simulates results and writes nothing to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Every action first loads the Boost configuration, forcing a fresh fetch only for
        /// "refreshBoost". An unrecognised action falls through to the exception at the end.
        /// </summary>
        private async Task<object> BoostRequest(string action, object payload) {
            BoostConfiguration boost = await GetBoost(action == "refreshBoost");
            if (action == "boost" || action == "refreshBoost") {
                // The apply flag is always false in preview mode; otherwise it is whatever
                // vpn.BoostNeedsApply reports for the current preferences.
                return boost.PublicView(!previewMode && vpn.BoostNeedsApply(preferences, boost), preferences.SavedBoostRoutes);
            }
            if (action == "saveBoostRoute") {
                if (boostLaunchCycle != null || boostStopping || changingPreferences) {
                    throw new InvalidOperationException("Дождитесь завершения текущего действия.");
                }
                // Writing and re-reading the payload as Json turns any payload object into a
                // string-keyed dictionary. A missing "route" key throws here.
                Dictionary<string, object> values = Json.Read(Json.Write(payload));
                string route = Convert.ToString(values["route"]);
                BoostEndpoint endpoint = boost.Endpoint(route);
                // Only a boolean true value removes; any other value, including the string "true",
                // means save.
                bool remove = values.ContainsKey("remove") && object.Equals(values["remove"], true);
                // Saving needs a route the service currently offers, but removing only needs it to
                // be in the saved list. Routes the service has since dropped can therefore still
                // be deleted.
                if (route.Length == 0 || (!remove && endpoint == null) || (remove && !preferences.SavedBoostRoutes.Contains(route))) {
                    throw new InvalidOperationException("Выберите маршрут из списка сервиса.");
                }
                // The limit of 40 applies only to new entries, so re-saving an existing route is
                // allowed even when the list is full.
                if (!remove && !preferences.SavedBoostRoutes.Contains(route) && preferences.SavedBoostRoutes.Count >= 40) {
                    throw new InvalidOperationException("Сохранено 40 маршрутов. Удалите ненужный маршрут.");
                }
                // Removing before appending keeps the list free of duplicates and moves a re-saved
                // route to the end. For example, saving A when [A, B] is stored gives [B, A].
                preferences.SavedBoostRoutes.Remove(route);
                if (!remove) {
                    preferences.SavedBoostRoutes.Add(route);
                }
                if (!previewMode) {
                    preferences.Save();
                }
                return new { savedRoutes = preferences.SavedBoostRoutes };
            }
            if (action == "probeBoostRoute") {
                string route = Convert.ToString(Json.Read(Json.Write(payload))["route"]);
                BoostEndpoint endpoint = boost.Endpoint(route);
                if (endpoint == null) {
                    throw new InvalidOperationException("Выберите доступный маршрут Boost.");
                }
                if (previewMode) {
                    // Fixed sample values let the interface run without network access.
                    return new { udp = true, delay = 76, loss = 0, jitter = 2, samples = 5, checkedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), route = endpoint.Name };
                }
                // The linked source cancels the measurement when the window's lifetime ends or
                // after 18 seconds, whichever comes first.
                using (CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    cycle.CancelAfter(18000);
                    return await RouteLatency.Measure(endpoint, cycle.Token);
                }
            }
            if (action == "checkBoost") {
                string route = Convert.ToString(Json.Read(Json.Write(payload))["route"]);
                BoostEndpoint endpoint = boost.Endpoint(route);
                if (endpoint == null) {
                    throw new InvalidOperationException("Выберите доступную локацию Boost.");
                }
                if (previewMode) {
                    return new { tcp = true, udp = true, delay = 76, route = endpoint.Name };
                }
                using (CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    // The full TCP and UDP check gets 45 seconds, compared with 18 for the latency
                    // probe.
                    cycle.CancelAfter(45000);
                    return await BoostProbe.Run(endpoint, cycle.Token);
                }
            }
            throw new InvalidOperationException("Неизвестное действие Boost.");
        }

        private async Task<object> SaveBoostRoutePreference(object payload) {
            // Refuses to run while any discovery, launch, stop, preference change or download is
            // in progress, so edits never interleave.
            if (boostDiscoveryCycle != null || boostLaunchCycle != null || boostStopping || stopping || changingPreferences || downloading) {
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            }
            AdoptActiveBoost();
            if (boostGameSession.Reserved || preferences.HasBoostGames) {
                throw new InvalidOperationException("Сначала отключите BOOST у игры.");
            }
            Dictionary<string, object> values = Json.Read(Json.Write(payload));
            // A missing key throws here, and a non-string value fails the cast.
            BoostRoutePreference selection = new BoostRoutePreference((string)values["entryPreference"], (string)values["exitPreference"]);
            // Set only after the guards pass and cleared in finally, so an exception or
            // cancellation never leaves the flag stuck.
            changingPreferences = true;
            try {
                BoostConfiguration boost = WebPreview ? previewBoost : await BotAccess.Shared.BoostProfile(false, lifetime.Token);
                // Checking again after the await stops a closing window from saving.
                lifetime.Token.ThrowIfCancellationRequested();
                selection.Validate(boost);
                // Edits go to a clone, and preferences is replaced only after Validate and Save
                // have succeeded.
                Preferences updated = preferences.Clone();
                selection.SaveTo(updated);
                if (!WebPreview) {
                    updated.Save();
                }
                preferences = updated;
                // ApplyVerifiedBoostRoute rejects a null verifiedBoostRoute, so changing entry or
                // exit forces a new verification.
                verifiedBoostRoute = null;
                return preferences;
            } finally {
                changingPreferences = false;
            }
        }

        /// <summary>
        /// Keeps the endpoints that match the selection, use probe port 19119 and are ready, with
        /// readiness ignored in preview mode. BoostRouteDiscovery.Compare then ranks them using a
        /// latency sampler and a connectivity check. With no candidates it returns nulls: two slots
        /// when regions are compared, otherwise one.
        /// </summary>
        private async Task<AutoRouteChoice[]> CompareAutoRoutes(BoostConfiguration config, BoostRoutePreference selection, bool multipath, bool compareRegions, Action<object> report, CancellationToken token) {
            selection.Validate(config);
            BoostEndpoint[] candidates = config.Endpoints.Where(e => selection.Matches(e) && e.ProbePort == 19119 && (WebPreview || e.Ready)).ToArray();
            if (candidates.Length == 0) {
                return new AutoRouteChoice[compareRegions ? 2 : 1];
            }
            if (WebPreview) {
                return await BoostRouteDiscovery.Compare(candidates, compareRegions,
                    async (BoostEndpoint e, int count, int timeout, int spacing, CancellationToken cancel) => {
                        await Task.Delay(150, cancel);
                        // Simulated delay is 24 for endpoints not eligible for automatic choice,
                        // 47 for DE and 65 otherwise. An entry id adds 8, except that entry
                        // preview-ru with exit preview-ae subtracts 8. For example, an eligible DE
                        // endpoint with entry id x scores 55.
                        double delay = !e.AutomaticEligible ? 24 : e.Country == "DE" ? 47 : 65;
                        if (selection.Exit == "preview-ae" && e.EntryId == "preview-ru") {
                            delay -= 8d;
                        } else if (!string.IsNullOrEmpty(e.EntryId)) {
                            delay += 8d;
                        }
                        // Every sample repeats the same delay count times, so no loss or jitter
                        // appears.
                        return BoostPathSample.From(e.Id, Enumerable.Repeat(delay, count).ToList(), count);
                    },
                    async (BoostEndpoint e, CancellationToken cancel) => {
                        await Task.Delay(200, cancel);
                        BoostConnectivity connectivity = new BoostConnectivity();
                        connectivity.tcp = true;
                        connectivity.udp = true;
                        return connectivity;
                    },
                    report, token);
            }
            // The reserve adapter is passed only for multipath comparisons, and the probes are
            // disposed once the comparison ends.
            using (AutoRouteProbes probes = await AutoRouteProbes.OpenSelection(config, candidates, token, multipath ? preferences.BoostReserveAdapter : null)) {
                return await BoostRouteDiscovery.Compare(candidates, compareRegions, probes.Measure, probes.Connectivity, report, token);
            }
        }

        private async Task<object> ApplyVerifiedBoostRoute(object payload) {
            if (boostDiscoveryCycle != null || boostLaunchCycle != null || boostStopping || stopping || changingPreferences || downloading) {
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            }
            AdoptActiveBoost();
            if (boostGameSession.Reserved || preferences.HasBoostGames) {
                throw new InvalidOperationException("Сначала отключите BOOST у игры.");
            }
            if (verifiedBoostRoute == null) {
                throw new InvalidOperationException("Проверьте маршрут ещё раз.");
            }
            Dictionary<string, object> values = Json.Read(Json.Write(payload));
            // Convert.ToString turns a missing key into an empty string rather than null.
            string id = Convert.ToString(values.ContainsKey("id") ? values["id"] : null);
            string route = Convert.ToString(values.ContainsKey("route") ? values["route"] : null);
            changingPreferences = true;
            try {
                BoostConfiguration boost = WebPreview ? previewBoost : await BotAccess.Shared.BoostProfile(false, lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();
                Preferences updated = verifiedBoostRoute.Apply(id, route, boost, preferences, WebPreview);
                // The copy returned by Apply is validated before anything is saved or swapped in.
                ValidateBoostEdit(updated, false);
                if (!WebPreview) {
                    updated.Save();
                }
                preferences = updated;
                // The interface receives the full new state before this request's own result
                // returns.
                WebSend("state", WebState());
                return new { route = updated.BoostRoute, preferences = preferences };
            } finally {
                changingPreferences = false;
            }
        }
    }
}
