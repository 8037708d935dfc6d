/*
 * Starts a Steam game through a Boost route chosen from the page's request, and streams progress
 * back to the embedded page. EnterBoostLaunch first refuses to run while another launch,
 * discovery, stop, preference change or download is in progress, or while a game already holds the
 * session. It then checks access, loads the Boost profile and validates the installed game. It
 * picks the route in one of three ways: by an entry/exit preference pair, by automatic selection,
 * or by the manual route as given. It builds the new preferences and hands the actual start to
 * BoostGameLaunch.Run under a linked, time-limited cancellation source. The finally block always
 * clears the launch fields, so the guard at the top accepts the next request.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Returns an anonymous object describing the launched game for the page, or throws
        /// InvalidOperationException with a user-facing message.
        /// </summary>
        private async Task<object> EnterBoostLaunch(object payload)
        {
            if (boostLaunchCycle != null || boostDiscoveryCycle != null || boostStopping || stopping ||
                changingPreferences || downloading)
            {
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            }
            // Session state is adopted before the Reserved check, so a Boost already active for
            // another game blocks this launch.
            AdoptActiveBoost();
            if (boostGameSession.Reserved)
            {
                throw new InvalidOperationException("Сначала отключите BOOST у «" + boostGameSession.Title + "».");
            }
            // Serialises the payload and reads it back, so every field below is looked up by key
            // whatever the payload's runtime shape.
            var data = Json.Read(Json.Write(payload));
            string id = Convert.ToString(data.ContainsKey("id") ? data["id"] : null);
            string manualRoute = Convert.ToString(data.ContainsKey("route") ? data["route"] : null);
            if (!SteamLibrary.ValidId(id)) throw new InvalidOperationException("Выберите установленную игру Steam.");
            // In preview mode only the three ids mapped to titles below are accepted.
            if (WebPreview && !new[] { "578080", "570", "730" }.Contains(id))
                throw new InvalidOperationException("Игра больше не установлена. Обновите библиотеку Steam.");
            string request = Convert.ToString(data.ContainsKey("request") ? data["request"] : null) ?? "";
            // An empty request id is allowed, but a non-empty one must be 1 to 80 letters, digits,
            // underscores or hyphens; the region-comparison path later requires it to be
            // non-empty.
            if (request.Length > 0 && !Regex.IsMatch(request, "^[a-zA-Z0-9_-]{1,80}$"))
                throw new InvalidOperationException("Повторите запуск BOOST.");
            // Provisional title from the id; outside preview it is replaced by the library title
            // once the game is found.
            boostGameSession.Begin(id, id == "578080" ? "PUBG: BATTLEGROUNDS"
                : id == "570" ? "Dota 2" : id == "730" ? "Counter-Strike 2" : "Игра Steam");
            // Only a literal boolean true in "auto" selects automatic mode; without the key, an
            // empty manual route implies automatic.
            bool automatic = data.ContainsKey("auto") ? Equals(data["auto"], true)
                : String.IsNullOrEmpty(manualRoute);
            string automaticExitPreference = automatic && data.ContainsKey("exit")
                ? Convert.ToString(data["exit"]) : "";
            var pair = data.ContainsKey("entryPreference") && data.ContainsKey("exitPreference")
                ? new BoostRoutePreference(Convert.ToString(data["entryPreference"]),
                    Convert.ToString(data["exitPreference"])) : null;
            // An entry/exit preference pair overrides both the auto flag and the exit preference
            // taken from the payload.
            if (pair != null)
            {
                automatic = pair.IsAutomatic;
                automaticExitPreference = pair.Exit;
            }
            // Linked to the form lifetime, so closing the app cancels the launch as well; the
            // overall budget is 210000 ms, that is 3.5 minutes.
            boostLaunchCycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var cycle = boostLaunchCycle;
            cycle.CancelAfter(210000);
            boostLaunchingId = id;
            boostLaunchRequestId = request;
            activeAutoRoute = null;
            bool dual = false;
            Action<object> report = message => WebSend("gameProgress", message);
            // The launch steps; launch.prepared tells the failure path whether the route was saved.
            var launch = new LaunchRequest { id = id, request = request, cycle = cycle, report = report, owner = this };
            var preparation = new LaunchPreparation { launch = launch };
            object launched = null;
            try
            {
                LaunchStage(report, "preparing", "Проверяем доступ…");
                if (!WebPreview && !await BotAccess.Shared.EnsureAccess(true, cycle.Token).ConfigureAwait(true))
                    throw new InvalidOperationException("Войдите в VELSAFEN, чтобы запустить игру с Boost.");
                BoostConfiguration boostProfile = WebPreview ? previewBoost
                    : await BotAccess.Shared.BoostProfile(false, cycle.Token).ConfigureAwait(true);
                // Endpoint may be null here when no manual route was sent; the automatic paths
                // replace it with the selected endpoint before it is dereferenced.
                BoostEndpoint endpoint = boostProfile.Endpoint(manualRoute);
                cycle.Token.ThrowIfCancellationRequested();
                if (!automatic && (String.IsNullOrEmpty(manualRoute) || endpoint == null
                    || (!WebPreview && !endpoint.Ready)))
                    throw new InvalidOperationException("Выберите доступную локацию Boost.");
                SteamGame selectedGame = null;
                if (!WebPreview)
                {
                    selectedGame = (await Task.Run(() => SteamLibrary.Read(true)).ConfigureAwait(true))
                        .FirstOrDefault(game => game.Id == id);
                    if (selectedGame == null)
                        throw new InvalidOperationException("Игра больше не установлена. Обновите библиотеку Steam.");
                    // A game that is already running is rejected because the route has to be in
                    // place before the game starts.
                    preparation.game = selectedGame;
                    if (await Task.Run(() => preparation.IsGameRunning()).ConfigureAwait(true))
                        throw new InvalidOperationException("Игра уже запущена. Закройте её и нажмите «BOOST».");
                    boostGameSession.Clear();
                    boostGameSession.Begin(id, selectedGame.Title);
                }
                // Multipath follows the payload only when it holds boolean true or false;
                // otherwise the stored preference is used.
                dual = data.ContainsKey("multipath") ? Equals(data["multipath"], true) : preferences.BoostMultipath;
                AutoRouteChoice selection;
                if (pair != null)
                {
                    pair.Validate(boostProfile);
                    if (pair.CompareRegions && request.Length == 0)
                        throw new InvalidOperationException("Откройте экран выбора маршрута BOOST.");
                    // An "@auto" entry with a fixed exit is resolved like plain automatic
                    // selection, constrained to that exit.
                    if (pair.Entry == "@auto" && pair.Exit.Length > 0)
                    {
                        selection = await SelectAutoRouteAsync(id, boostProfile, pair.Exit, cycle.Token, dual, report)
                            .ConfigureAwait(true);
                    }
                    else if (pair.IsAutomatic)
                    {
                        AutoRouteChoice[] options = await CompareAutoRoutes(boostProfile, pair, dual,
                            pair.CompareRegions, report, cycle.Token).ConfigureAwait(true);
                        // Each element of options may be null for a route that could not be
                        // measured; the launch fails only when every one is null.
                        if (options.All(option => option == null))
                            throw new InvalidOperationException("Доступный маршрут BOOST не найден. Повторите замеры или выберите серверы вручную.");
                        selection = pair.CompareRegions
                            ? await ChooseRegion(options, report, cycle).ConfigureAwait(true) : options[0];
                        cycle.Token.ThrowIfCancellationRequested();
                        // After the user picks a region the deadline is reset to 90 seconds from
                        // now, since the wait for the choice may have used most of the original
                        // budget.
                        cycle.CancelAfter(90000);
                        // Checked again because the user may have started the game while the
                        // region choice was pending.
                        if (selectedGame != null && pair.CompareRegions &&
                            await Task.Run(() => preparation.IsGameStillRunning()).ConfigureAwait(true))
                            throw new InvalidOperationException("Игра уже запущена. Закройте её и нажмите «BOOST».");
                    }
                    else
                    {
                        if (!pair.Matches(endpoint))
                            throw new InvalidOperationException("Выбранный маршрут недоступен. Обновите серверы.");
                        selection = await ConfirmChosenEndpoint(endpoint, boostProfile, report, cycle.Token)
                            .ConfigureAwait(true);
                    }
                    if (automatic) activeAutoRoute = selection;
                    // The chosen endpoint replaces the manual route, so the progress report and
                    // the saved preferences name the route actually used.
                    endpoint = selection.Endpoint; manualRoute = endpoint.Id;
                }
                else if (automatic)
                {
                    selection = await SelectAutoRouteAsync(id, boostProfile, automaticExitPreference, cycle.Token,
                        dual, report).ConfigureAwait(true);
                    activeAutoRoute = selection; endpoint = selection.Endpoint; manualRoute = endpoint.Id;
                }
                else
                    selection = await ConfirmChosenEndpoint(endpoint, boostProfile, report, cycle.Token)
                        .ConfigureAwait(true);
                // Wraps the selection so the same public view goes into the progress message and
                // the final result.
                var discovery = new BoostDiscoveryResult { Choice = selection };
                report(new { phase = "connectivity", route = endpoint.Id, status = "selected", result = discovery.PublicView(),
                    message = "Маршрут проверен: " + endpoint.Name });
                // Next preferences start from WithoutBoost(preferences) and receive the route
                // fields; BoostAutoExit is kept only for automatic launches, and a preference pair
                // writes its own fields last.
                Preferences next = WithoutBoost(preferences);
                next.BoostMultipath = dual;
                next.BoostRoute = manualRoute ?? ""; next.BoostRouteName = endpoint.Name; next.BoostSteamGames.Add(id);
                next.BoostAutoSelect = automatic; next.BoostAutoExit = automatic ? automaticExitPreference ?? "" : "";
                if (pair != null) pair.SaveTo(next);
                // The new preferences reach PrepareRoute through the preparation; FixRegion and
                // Launch are passed in for BoostGameLaunch.Run to call.
                preparation.dual = dual; preparation.next = next;
                await BoostGameLaunch.Run(preparation.PrepareRoute,
                    launch.FixRegion, launch.Launch,
                    cycle.Token).ConfigureAwait(true);
                boostGameSession.Started(vpn.HasBoostWorker);
                if (!WebPreview) vpn.BeginGameReport(boostGameSession.Title);
                StartBoostLearning();
                // Route memory is updated only for automatic real launches, and a failure there is
                // ignored so it cannot fail a game that already started.
                if (automatic && !WebPreview)
                {
                    try { RouteMemory.Selected(id, endpoint.Id); } catch {}
                }
                // A failure to save the launch time is only logged, so the launch is still
                // reported as successful.
                try { SteamState.Launched(id, 0L); }
                catch { AppLog.Write("Steam", "Не удалось сохранить время запуска игры."); }
                launched = new
                {
                    launched = true, id, lastPlayed = SteamState.LastLaunched[id], preferences,
                    selection = activeAutoRoute == null ? null : activeAutoRoute.PublicView(),
                    discovery = discovery.PublicView(),
                    multipath = WebPreview ? PreviewMultipathState() : vpn.BoostMultipathState,
                    regionFix = boostGameSession.RegionFix == null ? null : boostGameSession.RegionFix.PublicView()
                };
            }
            catch (Exception failure)
            {
                if (launch.prepared)
                {
                    bool cleared = false;
                    try
                    {
                        await TurnBoostOff().ConfigureAwait(true);
                        cleared = true;
                    }
                    catch {}
                    if (cleared) boostGameSession.Clear();
                    else boostGameSession.StopFailed();
                }
                else
                {
                    boostGameSession.Clear();
                    activeAutoRoute = null;
                }
                // Any cancellation, whether a timeout, app shutdown or stop, reaches the page as
                // one message saying the game was not started; other errors are rethrown with
                // their original stack.
                if (failure is OperationCanceledException)
                    throw new InvalidOperationException("Запуск остановлен. Игра не запускалась.");
                throw;
            }
            finally
            {
                // These fields are reset on every exit path; boostLaunchCycle must become null, or
                // the guard at the top rejects all later launches.
                boostLaunchingId = ""; boostLaunchMessage = ""; boostLaunchRequestId = ""; boostLaunchCycle = null;
                cycle.Dispose(); WebSend("state", WebState());
            }
            return launched;
        }
    }
}
