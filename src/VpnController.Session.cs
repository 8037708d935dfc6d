/*
 * Runs one VPN session from setup to teardown. It loads the developer proxy and Boost profile,
 * builds or reuses the RoutingGuard, picks and verifies a server (or the reserve route), and then
 * stays in a 2.5-second supervision loop until cancellation, an exception, or a `break` that sets
 * `restarting`. Fields such as `guard`, `core`, `recoveryServer`, `recoveryFailures`,
 * `manualReserveNetwork` and `reserveAvailability` carry over between calls, so one `Start` shapes
 * the next. Every exit from the loop passes through the same cleanup: stop background ranking,
 * save node history, then rethrow any captured failure.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    public sealed partial class VpnController : IDisposable
    {
        /// <summary>
        /// Returns normally only after a reserve run or a loop `break` that set `restarting`; every
        /// other ending throws, including cancellation of `token`.
        /// </summary>
        internal async Task Start(Preferences settings, Subscription sub, Stopwatch clock, CancellationToken token)
        {
            settings.Developer = DeveloperProxy.Load();
            settings.Boost = BotAccess.Shared.CachedBoost;
            // Boost locations are fetched only when Boost games are configured and the cached
            // profile has no endpoints; otherwise the cached profile is used as is.
            if (settings.HasBoostGames && settings.Boost.Endpoints.Count == 0)
            {
                try { settings.Boost = await BotAccess.Shared.BoostProfile(false, token); }
                catch (AccessRevokedException) { throw; }
                catch
                {
                    // A failed fetch caused by cancellation is rethrown here instead of being
                    // logged. Any other failure keeps the empty profile and lets the connection
                    // continue.
                    token.ThrowIfCancellationRequested();
                    AppLog.Write("Boost", "Не удалось получить локации из сервиса. Правила VPN сохранены; приложения Boost ожидают подключения.");
                }
            }
            // Reset on every start so that automatic selection never inherits an exit country from
            // an earlier session; it is later used for the reserve decision and for the two-minute
            // exit checks.
            expectedExit = null;
            if (settings.Developer.Mode != "http")
            {
                if (!string.IsNullOrEmpty(settings.PreferredServer))
                {
                    Node selected = sub.Nodes.FirstOrDefault(node => settings.PreferredServer == ServerChoice.Key(node));
                    // Falls back to the saved preferred-server name when the preferred key no
                    // longer matches any node in the subscription.
                    expectedExit = ServerChoice.ExitCountry(selected == null ? settings.PreferredServerName : selected.Name);
                }
                sub = ServerChoice.SessionPool(sub, settings);
            }
            // Developer preparation runs in every mode, after the session pool, so `sub` below is
            // already the final list of nodes for this session.
            sub = settings.Developer.Prepare(sub);
            bool vlessMode = settings.Developer.Mode == "vless";

            ConnectionStep = "ordinary";
            Notify("busy", "Настраиваем маршруты…");
            // The existing guard is rebuilt if the network key, Boost key, Boost readiness for the
            // chosen route, or Boost rules key differs from what it was built with. The network
            // key is compared only when earlier preferences were applied.
            if (guard != null && (AppliedPreferences != null && AppliedPreferences.NetworkKey() != settings.NetworkKey()
                || guard.BoostKey != settings.Boost.Key() || guard.BoostReady != settings.Boost.ReadyFor(settings.BoostRoute)
                || guard.BoostRulesKey != BoostConfiguration.RulesKey(settings))) { guard.Dispose(); guard = null; }
            if (guard == null)
            {
                guard = new RoutingGuard();
                // If startup fails, the half-started guard is disposed and the field is cleared,
                // so the next `Start` builds a new one instead of reusing a broken one.
                try { await guard.Start(settings, token); }
                catch { guard.Dispose(); guard = null; throw; }
            }
            else if (!guard.Alive)
            {
                // A guard that has died is replaced outright, while a live one with matching keys
                // only gets the new settings applied.
                guard.Dispose(); guard = new RoutingGuard();
                await guard.Start(settings, token);
            }
            else guard.Apply(settings);
            // Boost was already applied during guard refresh. Verify/update it
            // before publishing AppliedPreferences; otherwise a later loop refresh
            // can miss the profile transition and keep stale Boost egress rules.
            await SetCurrentBoostRoute(settings, token);
            // Published only after the Boost route step, because the loop falls back to
            // `AppliedPreferences` whenever it reapplies or restores routes.
            AppliedPreferences = settings;

            string networkSnapshot = NetworkSnapshot.Read();
            string localDns = Core.GetLocalDns();
            // Network changes are later measured against this first snapshot, taken before any
            // server is probed.
            NetworkChangeTracker monitor = new NetworkChangeTracker(networkSnapshot);
            string profileKey = ConnectionStability.ProfileKey(sub);
            // The history key changes whenever the serialized developer settings change, and so do
            // the stored node results tied to it.
            string historyKey = Json.Write(settings.Developer) + "|probe-engine-v3";
            var history = new NodeHistory(sub, networkSnapshot, historyKey, Path.Combine(Storage.Folder, "node-history.bin"));
            SelectionPolicy policy = new SelectionPolicy();
            long preparation = clock.ElapsedMilliseconds;
            Notify("busy", string.IsNullOrEmpty(settings.PreferredServer) ? "Проверяем качество доступных VPN-маршрутов…" : "Проверяем выбранный VPN-маршрут…");
            // In the non-HTTP modes, candidates are built around the server remembered from the
            // last successful connection (or the preferred one) and the count of earlier recovery
            // failures.
            Subscription candidates = settings.Developer.Mode == "http" ? sub : ServerChoice.RecoveryCandidates(sub, recoveryServer ?? settings.PreferredServer, recoveryFailures);
            if (recoveryFailures >= 3)
            {
                Notify("degraded", "Повторные попытки не помогли. Ищем другой рабочий сервер…");
            }
            string network = ReserveNetwork();
            // An earlier reserve result is reused only for a manual request made on this same
            // network that is still recorded as available. The request is cleared right below, so
            // it applies to a single start.
            bool reuseReserveResult = manualReserveNetwork != null && manualReserveNetwork == network && reserveAvailability.Available(network);
            manualReserveNetwork = null;
            // Automatic mode means no preferred server and a non-HTTP developer mode; only this
            // mode can skip probing and go straight to the reserve.
            bool automaticSelection = string.IsNullOrEmpty(settings.PreferredServer) && settings.Developer.Mode != "http";
            if (reuseReserveResult && automaticSelection)
            {
                await RunReserve(settings, localDns, token);
                return;
            }

            Measurement best;
            if (automaticSelection)
            {
                // The version returned by `Begin` is handed to `Complete`, tying the availability
                // result to this particular probing run.
                int reserveVersion = reserveAvailability.Begin();
                best = await StartVerified(AutomaticPool(sub), settings, vlessMode, localDns, history, token, null);
                string networkAfter = ReserveNetwork();
                // If the network changed while servers were being probed, the result belongs to a
                // different network, so it is not recorded and the attempt throws.
                if (networkAfter != network) throw new InvalidOperationException("Сеть изменилась. Повторяем проверку.");
                // Records whether any server was verified. When none was, the reserve route takes
                // over right away.
                reserveAvailability.Complete(reserveVersion, network, networkAfter, best != null);
                if (best == null)
                {
                    await RunReserve(settings, localDns, token);
                    return;
                }
            }
            else if (settings.Developer.Mode != "http")
            {
                best = await StartVerified(candidates, settings, vlessMode, localDns, history, token, sub);
                // A second pass tries the nodes left out of the candidate list. For example, with
                // 10 nodes and 3 candidates, the other 7 are verified before giving up.
                if (best == null && sub.Nodes.Count > candidates.Nodes.Count)
                    best = await StartVerified(new Subscription{ Nodes = sub.Nodes.Where(n => !candidates.Contains(ServerChoice.Key(n))).ToList() }, settings, vlessMode, localDns, history, token, sub);
                if (best == null)
                {
                    // The reserve route is used only when an expected exit country is known and is
                    // not "RU". Otherwise the chosen location is reported as unavailable.
                    bool needsTunnelRecovery = expectedExit != null && expectedExit != "RU";
                    if (!needsTunnelRecovery)
                        throw new RoutesUnavailable("Выбранная локация сейчас недоступна. Можно повторить попытку или выбрать другую страну.");
                    await RunReserve(settings, localDns, token);
                    return;
                }
            }
            else
            {
                // In HTTP mode a temporary probing core measures the candidates. The startup
                // measurement is tried first, then a full measurement ranked by the policy. The
                // probing core is disposed before the real core starts.
                using (Core measuringCore = new Core("probe"))
                {
                    await measuringCore.Start(candidates, null, false, localDns, token, 0, settings);
                    best = await measuringCore.MeasureStartup(candidates, null, token, history);
                    if (best == null) best = policy.Choose(await measuringCore.MeasureAll(candidates, token, history, null), null, DateTime.UtcNow);
                }
            }
            if (best == null)
            {
                throw new InvalidOperationException(settings.Developer.Enabled ? "Прокси не прошёл проверку. Проверьте настройки подключения." : await ConnectionFailure(settings, token));
            }
            // Remembered so that the next `Start` builds its recovery candidates around this
            // server. `First` throws if the measured tag is missing from `sub`.
            recoveryServer = ServerChoice.Key(sub.Nodes.First(n => n.Tag == best.Tag));
            long selectionMs = clock.ElapsedMilliseconds - preparation;

            Notify("busy", "Проверяем полный маршрут…");
            // Only HTTP mode starts the VPN core here, bound to the guard's port and password.
            if (settings.Developer.Mode == "http")
            {
                core = new Core("vpn", vlessMode);
                await core.Start(sub, best.Tag, false, localDns, token, guard.Port, settings, guard.Password);
            }
            // HTTP mode measures the full route through the guard. Other modes reuse the delay
            // that was measured while verifying `best`.
            int? exitMs = settings.Developer.Mode == "http" ? await guard.Delay(token) : best.Milliseconds;
            if (exitMs == null)
            {
                // A failed full-route check counts as a failure of the chosen node, and history is
                // saved before throwing so the penalty is kept.
                history.Record(best.Tag, null, DateTime.UtcNow, false);
                history.Save();
                throw new InvalidOperationException(await ConnectionFailure(settings, token));
            }
            // Browsers mode also needs the browser proxy path to answer before the connection is
            // reported.
            if (settings.Developer.Mode == "browsers")
            {
                int? browserDelay = await guard.BrowserDelay(token);
                if (browserDelay == null) throw new InvalidOperationException("Прокси для браузеров недоступен. Проверьте его настройки.");
            }
            // `Begin` is called again once a route is confirmed; its version is not kept here.
            reserveAvailability.Begin();
            Selected(sub, best, history);
            CatalogTransport.Set(core, guard.Port, guard.Password);
            connectedAt = DateTime.UtcNow;
            policy.Connected(connectedAt.Value);
            Notify("connected", "Полный VPN-маршрут отвечает.", exitMs);
            AppLog.Write("Подключение", "Подготовка: " + preparation + " мс; выбор сервера: " + selectionMs + " мс; всего: " + clock.ElapsedMilliseconds + " мс.");

            // Consecutive health failures are counted over the confirmation window. `Failed`
            // reports when a failure is confirmed, and `Succeeded` resets the count.
            TunnelFailureTracker failures = new TunnelFailureTracker(ConnectionStability.FailureConfirmationWindow, ConnectionStability.FailureConfirmationCount);
            DateTime nextHealth = DateTime.UtcNow.Add(ConnectionStability.HealthInterval);
            DateTime nextRanking = DateTime.UtcNow.Add(ConnectionStability.RankingInterval);
            DateTime nextRouteRefresh = DateTime.UtcNow.AddMinutes(5);
            DateTime nextProfileRefresh = DateTime.UtcNow.AddHours(1);
            DateTime nextExitCheck = DateTime.UtcNow.AddMinutes(2);
            Task<List<Measurement>> ranking = null;
            string rankedFor = null;
            int rankingOffset = 0;
            // A linked source lets background ranking be cancelled when the loop ends, without
            // cancelling the caller's token.
            using (CancellationTokenSource rankingCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Exceptions are held here instead of escaping at once, so ranking can be stopped
                // and history saved before they are rethrown.
                Exception failure = null;
                try
                {
                    while (true)
                    {
                        // Cancelling `token` makes this delay throw, which ends the loop through
                        // the catch below.
                        await Task.Delay(2500, token);
                        // Checked on every tick; any exception raised here ends the session
                        // through the same catch.
                        BotAccess.Shared.RequireLease();
                        DateTime now = DateTime.UtcNow;
                        if (!guard.Alive)
                        {
                            exitMs = await RestoreRouter(AppliedPreferences ?? settings, token);
                            if (exitMs == null) throw new InvalidOperationException("Не удалось восстановить сетевое ядро.");
                            failures.Succeeded();
                            Notify("connected", "Маршруты восстановлены.", exitMs);
                        }
                        EnsureWorkerAlive();
                        string currentNetwork = NetworkSnapshot.Read();
                        // An empty snapshot is treated as no network. After waiting for the
                        // network, the session either fails (auto recovery off) or breaks out with
                        // `restarting` set.
                        if (string.IsNullOrEmpty(currentNetwork))
                        {
                            await WaitForNetwork(token);
                            if (!preferences().AutoRecover) throw new InvalidOperationException("Сеть была отключена. Автовосстановление выключено.");
                            restarting = true;
                            break;
                        }
                        // Any change the tracker reports against the snapshot taken at start ends
                        // the session, so selection is redone for the new network.
                        if (monitor.Changed(currentNetwork, now)) throw new InvalidOperationException("Сеть изменилась.");
                        // The exit country is checked every two minutes in non-HTTP modes. A
                        // mismatch with `expectedExit` triggers reselection.
                        if (settings.Developer.Mode != "http" && now >= nextExitCheck)
                        {
                            string country = await ExitAddressProbe.Country(guard.Port, guard.Password, token);
                            if (!BoostReserve.MatchesExit(country, expectedExit)) throw new InvalidOperationException("Не удалось подтвердить зарубежный выход VPN. Повторяем выбор.");
                            nextExitCheck = DateTime.UtcNow.AddMinutes(2);
                        }
                        // While `updatingBoost` is set, the next refresh time is not moved
                        // forward, so the refresh is tried again on every tick until the flag
                        // clears.
                        if (now >= nextRouteRefresh && !updatingBoost)
                        {
                            guard.Apply(AppliedPreferences ?? settings);
                            nextRouteRefresh = DateTime.UtcNow.AddMinutes(5);
                        }
                        // The request flag is cleared before the refresh starts, so a new request
                        // raised during the awaits below triggers another refresh on a later tick.
                        if (now >= nextProfileRefresh || profileRefreshRequested)
                        {
                            profileRefreshRequested = false;
                            try
                            {
                                Subscription refreshed = await Storage.LoadSubscription(token, null, settings, settings.SubscriptionSource == "meltenor");
                                if (refreshed.Offline) throw new InvalidOperationException("Подписка временно недоступна.");
                                // The refreshed list goes through the same session pool and
                                // developer preparation as the initial one, so the two profile
                                // keys compare like with like.
                                if (settings.Developer.Mode != "http") refreshed = ServerChoice.SessionPool(refreshed, settings);
                                refreshed = settings.Developer.Prepare(refreshed);
                                string refreshedKey = ConnectionStability.ProfileKey(refreshed);
                                if (refreshedKey != profileKey)
                                {
                                    // If the connected server did not survive the update, the
                                    // session breaks out with `restarting` set instead of running
                                    // on a stale node.
                                    if (!ConnectionStability.CurrentUnchanged(CurrentServer, refreshed))
                                    {
                                        restarting = true;
                                        break;
                                    }
                                    // In VLESS mode the whole node list is replaced. Ranking is
                                    // awaited first and history is saved, because both are about
                                    // to be rebuilt. `CurrentServer` is found again by the kept
                                    // tag, and `First` throws if that tag is gone. In other modes,
                                    // nodes missing from the update are only removed; new nodes
                                    // wait for the next connect.
                                    if (vlessMode)
                                    {
                                        if (ranking != null)
                                        {
                                            await ranking;
                                            ranking = null;
                                        }
                                        history.Save();
                                        sub = ConnectionStability.PreserveTags(refreshed, sub);
                                        history = new NodeHistory(sub, networkSnapshot, historyKey, Path.Combine(Storage.Folder, "node-history.bin"));
                                        CurrentServer = sub.Nodes.First(n => n.Tag == best.Tag);
                                        CurrentServerName = CurrentServer.Name;
                                    }
                                    else sub = new Subscription { Nodes = sub.Nodes.Where(n => refreshed.Contains(ServerChoice.Key(n))).ToList() };
                                    profileKey = refreshedKey;
                                    AppLog.Write("Подключение", "Список серверов обновлён. Действующее соединение сохранено.");
                                }
                                nextProfileRefresh = DateTime.UtcNow.AddHours(1);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (AccessRevokedException) { throw; }
                            catch
                            {
                                BotAccess.Shared.RequireLease();
                                // A failed refresh is retried after five minutes instead of an
                                // hour. Cancellation and revoked access still end the session.
                                nextProfileRefresh = DateTime.UtcNow.AddMinutes(5);
                                AppLog.Write("Подключение", "Не удалось обновить список. Сохраняем рабочее соединение.");
                            }
                        }
                        if (ranking != null && ranking.IsCompleted)
                        {
                            List<Measurement> measured;
                            try { measured = await ranking; }
                            catch (OperationCanceledException)
                            {
                                // A cancelled ranking ends the session only if the outer token was
                                // cancelled; otherwise it is treated like any failed ranking, as
                                // an empty result.
                                token.ThrowIfCancellationRequested();
                                measured = new List<Measurement>();
                            }
                            catch { measured = new List<Measurement>(); }
                            ranking = null;
                            nextRanking = DateTime.UtcNow.Add(ConnectionStability.RankingInterval);
                            // Results are thrown away if the active server changed since this
                            // ranking started, and entries for nodes that left `sub` are dropped.
                            if (rankedFor != best.Tag) measured.Clear();
                            measured = measured.Where(m => sub.Nodes.Any(n => n.Tag == m.Tag)).ToList();
                            Measurement currentMeasured = measured.FirstOrDefault(m => m.Tag == best.Tag);
                            // A switch is considered only when the current route itself was
                            // measured and no health failures are pending. The policy is given the
                            // current tag so it can compare against it.
                            if (currentMeasured != null && failures.Failures == 0)
                            {
                                Measurement faster = policy.Choose(measured, best.Tag, DateTime.UtcNow);
                                if (faster != null && faster.Tag != best.Tag && await SwitchWorker(sub, faster, best, settings, localDns, vlessMode, token))
                                {
                                    best = faster;
                                    Selected(sub, best, history);
                                    Notify("connected", "Выбран устойчиво более быстрый VPN-маршрут.", switchedDelay);
                                }
                            }
                        }
                        // On success the failure count resets. Passing true to `Healthy` marks a
                        // recovery from failures or from the degraded phase.
                        if (now >= nextHealth)
                        {
                            exitMs = await guard.Delay(token);
                            nextHealth = DateTime.UtcNow.Add(ConnectionStability.HealthInterval);
                            if (exitMs != null)
                            {
                                Healthy(exitMs.Value, failures.Failures > 0 || reportPhase == "degraded");
                                failures.Succeeded();
                            }
                            else
                            {
                                bool confirmed = failures.Failed(DateTime.UtcNow);
                                Notify("degraded", "VPN-маршрут не ответил. Проверяем связь…");
                                // From the second consecutive failure on, direct internet, the
                                // tunnel and DNS through the guard are probed in parallel. The
                                // results, together with both processes' liveness, decide the
                                // recovery cause.
                                if (failures.Failures >= 2)
                                {
                                    Notify("degraded", "Проверяем VPN, DNS и внешнюю сеть…");
                                    Task<bool> direct = NetworkChecks.DirectInternet(token);
                                    Task<int?> tunnel = core.DelayUrl(best.Tag, "https://1.1.1.1/cdn-cgi/trace", token, 3500);
                                    Task<DnsAnswer> dns = guard.Resolve("www.microsoft.com", true, token, false);
                                    await Task.WhenAll(direct, tunnel, dns);
                                    RecoveryCause cause = RecoveryDecision.Classify(true, guard.Alive, core.Alive, direct.Result, tunnel.Result.HasValue, dns.Result.Responded, failures.Failures);
                                    // `AutoRecover` is read again on every attempt, so changing it
                                    // during the session takes effect at the next failure.
                                    if (RecoveryDecision.RecreateRouter(cause) && preferences().AutoRecover)
                                    {
                                        AppLog.Write("Восстановление", "VPN-процесс и DNS отвечают, полный маршрут не ответил.");
                                        exitMs = await RestoreRouter(AppliedPreferences ?? settings, token);
                                        if (exitMs == null) throw new InvalidOperationException("DNS или маршруты не восстановились. Повторяем подключение.");
                                        failures.Succeeded();
                                        Notify("connected", "Маршруты и DNS восстановлены.", exitMs);
                                    }
                                    else if (RecoveryDecision.RecreateWorker(cause) && preferences().AutoRecover)
                                    {
                                        // Only a server-caused failure is recorded against the
                                        // node in history.
                                        if (cause == RecoveryCause.Server)
                                        {
                                            history.Record(best.Tag, null, DateTime.UtcNow, false);
                                            history.Save();
                                        }
                                        Measurement replacement = null;
                                        // A replacement search happens only in VLESS mode, from
                                        // the third failure, and only when other nodes exist. The
                                        // value 3 fills the argument that receives
                                        // `recoveryFailures` at session start.
                                        if (vlessMode && failures.Failures >= 3 && sub.Nodes.Count > 1)
                                        {
                                            Subscription nearby = ServerChoice.RecoveryCandidates(sub, ServerChoice.Key(sub.Nodes.First(n => n.Tag == best.Tag)), 3);
                                            Notify("degraded", "Сервер не восстанавливается. Проверяем другие локации…");
                                            replacement = await XrayStartupSelection.Choose(nearby, localDns, token, history, null);
                                        }
                                        // With no replacement, the worker is restarted on the same
                                        // server once failures reach three, subject to the repair
                                        // rate limit below.
                                        if (replacement != null || failures.Failures >= 3)
                                        {
                                            if (cause == RecoveryCause.Dns)
                                                AppLog.Write("Восстановление", "DNS через VPN не ответил. Обновляем VPN-транспорт, сохраняя адаптер и прямые соединения.");
                                            if (!repairs.TryRepair(DateTime.UtcNow))
                                                throw new InvalidOperationException("Повторяющиеся обрывы: частые переключения временно ограничены.");
                                            if (await SwitchWorker(sub, replacement ?? best, best, settings, localDns, vlessMode, token))
                                            {
                                                best = replacement ?? best;
                                                Selected(sub, best, history);
                                                policy.Connected(DateTime.UtcNow);
                                                failures.Succeeded();
                                                Notify("connected", "VPN-соединение восстановлено.", switchedDelay);
                                            }
                                        }
                                    }
                                    else if (cause == RecoveryCause.Unconfirmed)
                                    {
                                        Notify("degraded", "Проверочные адреса недоступны. Сохраняем маршрут и повторяем проверку…");
                                    }
                                }
                                // If the tracker confirmed the failure and no recovery in this
                                // tick reset the count, the session ends.
                                if (confirmed && failures.Failures > 0)
                                    throw new InvalidOperationException("Полный VPN-маршрут длительно не отвечает.");
                            }
                        }
                        // Background ranking runs only in automatic selection, with no pending
                        // failures, no ranking in flight and the interval elapsed.
                        if (string.IsNullOrEmpty(settings.PreferredServer) && failures.Failures == 0 && ranking == null && DateTime.UtcNow >= nextRanking)
                        {
                            string[] eligible = history.Eligible(AutomaticPool(sub).Nodes.Select(n => n.Tag), DateTime.UtcNow, best.Tag).Where(tag => tag != best.Tag).ToArray();
                            if (eligible.Length > 0)
                            {
                                string[] tags = ConnectionStability.RankingTags(best.Tag, eligible, policy.Challenger, rankingOffset);
                                // Rotates the start of the challenger window by two. For example,
                                // with 5 eligible tags the offset goes 0, 2, 4, 1, 3, 0.
                                rankingOffset = (rankingOffset + 2) % eligible.Length;
                                rankedFor = best.Tag;
                                // VLESS mode ranks through `Rank`; other modes measure through the
                                // running core, passing the current tag.
                                ranking = vlessMode ? MeasureAllAsync(sub, tags, localDns, history, rankingCancellation.Token) : core.MeasureAll(sub, rankingCancellation.Token, history, best.Tag);
                            }
                            else nextRanking = DateTime.UtcNow.Add(ConnectionStability.RankingInterval);
                        }
                    }
                }
                catch (Exception error)
                {
                    failure = error;
                }
                finally
                {
                    // Stops any ranking still running before its result is awaited below.
                    rankingCancellation.Cancel();
                }
                if (ranking != null)
                {
                    // The ranking is drained and its errors ignored, so it cannot outlive the
                    // session or replace the real failure.
                    try { await ranking; }
                    catch { }
                }
                history.Save();
                // Rethrows the captured exception with its original stack trace, after history has
                // been saved.
                if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }
}
