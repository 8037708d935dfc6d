/*
 * Serves the main window's Steam covers and game launch flows. SteamCoversAsync turns a requested
 * list of Steam ids into cover image entries, limited to games found in the library and to a
 * shared 18-second budget. LaunchRequest and LaunchPreparation carry the steps of one launch.
 * PrepareRoute saves the new preferences, checks that they took effect and readies the boost.
 * FixRegion refreshes the region cache for game 578080, and Launch starts the game through Steam.
 * In preview mode Steam, files, the VPN and the region cache are left alone, and fixed data stands
 * in.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VelsaFen
{
    public sealed partial class MainForm
    {
        private async System.Threading.Tasks.Task<object> SteamCoversAsync(object payload)
        {
            // Writing and re-reading the payload as JSON gives the dictionary form that Json.Read
            // returns, so "ids" can be looked up by key whatever object was passed in.
            var args = Json.Read(Json.Write(payload));
            object rawIds;
            // A string is itself IEnumerable, so it is rejected explicitly and only a real list of
            // ids gets through.
            if (!args.TryGetValue("ids", out rawIds) || rawIds is string || !(rawIds is System.Collections.IEnumerable))
            { throw new InvalidOperationException("Выберите игры из библиотеки Steam."); }

            // Ids are turned into strings, filtered by SteamLibrary.ValidId, deduplicated and
            // capped at 12, so a request for 20 ids fetches at most 12 covers.
            var ids = ((System.Collections.IEnumerable)rawIds).Cast<object>().Select(Convert.ToString).Where(SteamLibrary.ValidId).Distinct().Take(12).ToArray();
            HashSet<string> known;
            // Preview mode uses a fixed set of ids instead of reading the installed library.
            if (WebPreview) { known = new HashSet<string> { "570", "730", "578080" }; }
            else
            {
                // The library is read on a worker thread, which keeps the UI thread free.
                var games = await System.Threading.Tasks.Task.Run(() => SteamLibrary.Read(false));
                known = new HashSet<string>(games.Select(g => g.Id));
            }

            var cache = WebPreview ? PreviewSteamCovers : SteamCoverCache.Shared;
            // With no cache there are no covers, and the result is an empty array rather than an
            // error.
            if (cache == null) { return new object[0]; }
            using (var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                // One 18000 ms limit covers all fetches together, and cancelling lifetime also
                // cancels them.
                limit.CancelAfter(18000);
                var tasks = ids.Where(known.Contains).Select(async id =>
                {
                    // A missing URL or a cancelled fetch yields null, so one slow cover drops out
                    // without failing the others.
                    try { var url = await cache.Get(id, limit.Token); return url == null ? null : (object)new { id, image = url }; }
                    catch (OperationCanceledException) { return null; }
                });
                object[] assets = await System.Threading.Tasks.Task.WhenAll(tasks);
                // A timeout only drops covers, but if lifetime itself was cancelled the call
                // throws instead of returning partial results.
                lifetime.Token.ThrowIfCancellationRequested();
                return assets.Where(item => item != null).ToArray();
            }
        }

        private sealed class LaunchRequest
        {
            public string id;
            public string request;
            public System.Threading.CancellationTokenSource cycle;
            public Action<object> report;
            public bool prepared;
            public MainForm owner;

            public void ReportDiscovery(object value)
            {
                // Updates are dropped when request is empty, the cycle is cancelled, or the owner
                // has moved on to another request id, so a stale launch cannot post into a newer
                // one.
                if (request.Length > 0 && !cycle.IsCancellationRequested && owner.boostLaunchRequestId == request)
                { owner.WebSend("boostDiscovery", new { id = request, update = value }); }
            }

            public bool IsGame(SteamGame g) { return g.Id == id; }

            public async System.Threading.Tasks.Task FixRegion(System.Threading.CancellationToken token)
            {
                // Only game 578080 has a region step, and every other id returns at once.
                if (id != "578080") { return; }
                owner.LaunchStage(report, "region", "Обновляем кэш региона PUBG…");
                PubgRegionResult result;
                if (owner.WebPreview) { result = new PubgRegionResult(1); }
                else
                {
                    // The token goes to both Prepare and Task.Run, so a cycle that is already
                    // cancelled does not start the work.
                    result = await System.Threading.Tasks.Task.Run(() =>
                        PubgRegionCache.Prepare(id, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            PubgRegionCache.IsRunning, token), token);
                }

                // The result is stored on the session before it is reported.
                owner.boostGameSession.RegionFix = result;
                owner.LaunchStage(report, "region", result.Message);
                report(new { phase = "region", regionFix = result.PublicView() });
                if (!owner.WebPreview) { AppLog.Write("PUBG", result.Message + ". Настройки игры сохранены."); }
            }

            public void Launch()
            {
                owner.LaunchStage(report, "launch", "Запускаем через Steam…");
                if (!owner.WebPreview) { SteamLibrary.Launch(id); }
            }
        }

        private sealed class LaunchPreparation
        {
            public LaunchRequest launch;
            public SteamGame game;
            public bool dual;
            public Preferences next;

            /// <summary>
            /// Both checks look for any running process whose path game.ContainsExecutable accepts.
            /// </summary>
            public bool IsGameRunning() { return RunningApplications.AnyProcessPath(game.ContainsExecutable); }
            public bool IsGameStillRunning() { return RunningApplications.AnyProcessPath(game.ContainsExecutable); }

            public async System.Threading.Tasks.Task PrepareRoute(System.Threading.CancellationToken token)
            {
                var owner = launch.owner;
                owner.LaunchStage(launch.report, "preparation", "Готовим игровой маршрут…");
                if (owner.WebPreview)
                {
                    await System.Threading.Tasks.Task.Delay(350, token);
                    // Preview skips saving and takes next as the current preferences directly.
                    owner.preferences = next;
                    launch.prepared = true;
                    return;
                }

                owner.vpn.AllowBoost();
                await owner.SavePreferencesAsync(next, false, true);
                // The save is checked by comparing serialized forms. If the preferences differ
                // from next, prepared stays false and the launch stops before boost preparation.
                launch.prepared = owner.preferences.Serialize() == next.Serialize();
                if (!launch.prepared) { throw new InvalidOperationException("Не удалось сохранить маршрут игры."); }

                // dual only changes the status text, and PrepareBoost receives next either way.
                owner.LaunchStage(launch.report, "preparation", dual ? "Проверяем BOOST и Мультисвап…" : "Проверяем BOOST…");
                await owner.vpn.PrepareBoost(next, token);
            }
        }
    }
}
