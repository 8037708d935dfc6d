/*
 * Serves the boost side of the main window to the web page: confirming one chosen endpoint,
 * switching boost off, stopping a session by request or after a game exits, and listing Steam
 * games and toggling favourites. When WebPreview is set, most steps return fixed data after short
 * delays instead of probing, saving or touching vpn. The flags boostLaunchCycle, boostStopping,
 * changingPreferences, stopping and downloading act as a shared busy guard. Results go back as
 * anonymous objects, and state changes are pushed with WebSend("state", WebState()).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        private async Task<AutoRouteChoice> ConfirmChosenEndpoint(
            BoostEndpoint endpoint, BoostConfiguration config,
            Action<object> report, CancellationToken token)
        {
            if (WebPreview)
            {
                report(new { phase = "confirm", route = endpoint.Id, status = "checking" });
                await Task.Delay(350, token);
                // Preview sample is ten copies of 65, so the page always shows the same steady
                // result for any endpoint.
                var preview = BoostPathSample.From(endpoint.Id, Enumerable.Repeat(65d, 10).ToList(), 10);
                report(new { phase = "confirm", route = endpoint.Id, status = "ready", sample = preview });
                report(new
                {
                    phase = "connectivity", route = endpoint.Id, status = "checking",
                    message = "Проверяем передачу данных…"
                });
                await Task.Delay(350, token);
                // Tested is 1 because only the single chosen endpoint was checked.
                return new AutoRouteChoice { Endpoint = endpoint, Sample = preview, Tested = 1 };
            }
            // Probes are opened for this one endpoint only, and the reserve adapter is passed only
            // when multipath is on; the using block disposes them whether discovery returns or
            // throws.
            using (var probes = await AutoRouteProbes.OpenSelection(config, new[] { endpoint }, token,
                preferences.BoostMultipath ? preferences.BoostReserveAdapter : null))
                return (await BoostRouteDiscovery.Run(config, false, endpoint.Id, "", false,
                    probes.Measure, probes.Connectivity, report, token)).Choice;
        }

        private async Task<object> StopBoostSession(string id)
        {
            // A second request while any action runs throws rather than waiting, so two stops
            // cannot overlap.
            if (boostLaunchCycle != null || boostStopping || changingPreferences || stopping || downloading)
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            AdoptActiveBoost();
            boostGameSession.BeginStop(id);
            // The flag is set before the first await, so this guard and StopBoostAfterGameExit
            // reject re-entry during the stop; the state push lets the page show it.
            boostStopping = true;
            WebSend("state", WebState());
            try
            {
                await TurnBoostOff();
                boostGameSession.Clear();
                return new { stopped = true, preferences };
            }
            catch
            {
                // On failure the session is marked failed and the exception goes to the caller;
                // finally still clears the flag and resends state in both cases.
                boostGameSession.StopFailed();
                throw;
            }
            finally
            {
                boostStopping = false;
                WebSend("state", WebState());
            }
        }

        private async Task TurnBoostOff()
        {
            await LearnBoostTargets();
            if (!previewMode && gameRouteMemory != null)
            {
                // A failed flush is swallowed so it cannot block switching boost off.
                try { gameRouteMemory.Flush(); }
                catch { }
            }
            Preferences p = WithoutBoost(preferences);
            if (WebPreview)
            {
                preferences = p;
            }
            else
            {
                // Captured before preferences are replaced and DisableBoost runs, so the report
                // choices below use the state from before disabling.
                bool wasMultipath = vpn.HasBoostWorker || boostGameSession.StartedWithMultipath;
                // Falls back to the current preferences when vpn reports none applied; only the
                // name is kept, for the single-path report.
                Preferences removedPreferences = vpn.AppliedPreferences ?? preferences;
                string removed = BoostConfiguration.Name(removedPreferences);
                if (wasMultipath && !vpn.RouterAlive) vpn.FinishGameReport();
                // Saved before DisableBoost is awaited, so the new settings persist even if
                // disabling throws.
                p.Save();
                preferences = p;
                await vpn.DisableBoost(p, lifetime.Token);
                RefreshServices();
                // A single-path report is written only for a reserved session that has finished
                // starting; multipath sessions instead reach FinishGameReport above, and only when
                // the router is not alive.
                if (!wasMultipath && boostGameSession.Reserved && !boostGameSession.Starting)
                    SaveSingleReport(removed);
            }
            // Reached only if nothing above threw.
            activeAutoRoute = null;
        }

        private async Task StopBoostAfterGameExit(long generation, BoostGameActivity activity, DateTime now)
        {
            // Generation guards against a stale call: if a new session began after the exit was
            // seen, the numbers differ and nothing is stopped.
            if (exiting || lifetime.IsCancellationRequested ||
                generation != boostGameSession.Generation ||
                !boostGameSession.ShouldStopAfterExit(activity, now))
                return;
            // Unlike StopBoostSession, a busy state makes this return quietly instead of throwing.
            if (boostLaunchCycle != null || boostStopping || changingPreferences ||
                stopping || downloading)
                return;
            // Read before stopping, because a successful stop clears the session.
            string title = boostGameSession.Title;
            string id = boostGameSession.Id;
            DateTime startedAt = boostGameSession.StartedAt;
            // If the stop throws, neither the log line nor the closed-game message is sent.
            await StopBoostSession(id);
            if (!WebPreview)
                AppLog.Write("BOOST", "Игра «" + title + "» закрыта. BOOST отключён автоматически.");
            WebSend("boostGameClosed", new
            {
                id,
                title,
                report = WebPreview ? null : MatchReports.ReadSession(title, startedAt)
            });
        }

        private async Task<object> SteamGames(bool refresh)
        {
            SteamGame[] games = WebPreview
                ? new[]
                {
                    new SteamGame { Id = "578080", Title = "PUBG: BATTLEGROUNDS" },
                    new SteamGame { Id = "570", Title = "Dota 2" },
                    new SteamGame { Id = "730", Title = "Counter-Strike 2" }
                }
                : await Task.Run(() => SteamLibrary.Read(refresh));
            // Preview still reads the real installed library, without refresh, to borrow image and
            // cover for the three sample games; a sample game not installed gets none.
            if (WebPreview)
            {
                SteamGame[] installed = await Task.Run(() => SteamLibrary.Read(false));
                foreach (SteamGame game in games)
                {
                    SteamGame match = installed.FirstOrDefault(item => item.Id == game.Id);
                    game.Image = match == null ? null : match.Image;
                    game.Cover = match != null && match.Cover;
                }
            }
            // A game counts as running when any path of homeApplications matches one of its
            // executables; preview treats nothing as running.
            string[] running = WebPreview
                ? new string[0]
                : homeApplications.SelectMany(a => a.Paths).ToArray();
            if (WebPreview)
            {
                // Fixed offsets from Now make Dota 2 look played more recently than Counter-Strike
                // 2 and leave PUBG with no history.
                steamHistory = new Dictionary<string, long>
                {
                    { "570", SteamLibraryState.Now - 180L },
                    { "730", SteamLibraryState.Now - 7200L }
                };
            }
            else if (refresh || DateTime.UtcNow - steamHistoryAt > TimeSpan.FromMinutes(2.0))
            {
                steamHistory = await Task.Run(() => SteamLibraryState.ReadRecent(SteamLibrary.Roots()));
                steamHistoryAt = DateTime.UtcNow;
            }
            Dictionary<string, long> history = SteamState.History(steamHistory);
            return new
            {
                games = games.Select(g =>
                {
                    long lastPlayed;
                    // A game with no history entry keeps lastPlayed at 0.
                    history.TryGetValue(g.Id, out lastPlayed);
                    return g.PublicView(
                        preferences.BoostSteamGames.Contains(g.Id),
                        running.Any(g.ContainsExecutable),
                        SteamState.Favorites.Contains(g.Id), lastPlayed);
                }).ToArray(),
                route = preferences.BoostRoute,
                auto = preferences.BoostAutoSelect || string.IsNullOrEmpty(preferences.BoostRoute),
                autoExit = preferences.BoostAutoExit,
                entryPreference = preferences.BoostEntryPreference,
                exitPreference = preferences.BoostExitPreference,
                multipath = preferences.BoostMultipath
            };
        }

        private async Task<object> SetSteamGameFavorite(object payload)
        {
            // Round-tripping through JSON gives dictionary access whatever runtime type the
            // payload has.
            var p = Json.Read(Json.Write(payload));
            string id = Convert.ToString(p.ContainsKey("id") ? p["id"] : null);
            // favorite must be a real boolean; a string such as "true" is rejected.
            if (!SteamLibrary.ValidId(id) || !p.ContainsKey("favorite") || !(p["favorite"] is bool))
                throw new InvalidOperationException("Выберите игру из библиотеки Steam.");
            // Preview checks against its three fixed ids; otherwise the library is reread without
            // refresh so an uninstalled game cannot be marked.
            bool missing = WebPreview
                ? !new[] { "578080", "570", "730" }.Contains(id)
                : !(await Task.Run(() => SteamLibrary.Read(false))).Any(g => g.Id == id);
            if (missing)
                throw new InvalidOperationException("Игра больше не установлена. Обновите библиотеку Steam.");
            bool favorite = (bool)p["favorite"];
            SteamState.SetFavorite(id, favorite);
            return new { id, favorite };
        }
    }
}
