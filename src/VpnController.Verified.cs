/*
 * Measures subscription nodes, connects to one whose exit is confirmed, and runs the session loop
 * on reserve routes. MeasureAllAsync probes tags in parallel and stores each result in
 * NodeHistory. Establish runs TryVerified under a 30-second ceiling. ConnectCheapestVerified tries
 * candidates one by one and drops each that fails. RestoreReserveRoutes connects through the
 * reserve pool and then polls until something fails. The methods share the core, guard and
 * expectedExit members: a started core serves traffic through guard.Port, and any rejected core is
 * disposed and set back to null.
 */
using System;
using System.Linq;

namespace VelsaFen
{
    public sealed partial class VpnController : IDisposable
    {
        /// <summary>
        /// Returns only successful measurements, in tag order with failures dropped; for example,
        /// three tags where one probe times out yield two results. Every tag must exist in
        /// sub.Nodes, or First throws.
        /// </summary>
        static async System.Threading.Tasks.Task<System.Collections.Generic.List<Measurement>> MeasureAllAsync(
            Subscription sub, string[] tags, string dns, NodeHistory history,
            System.Threading.CancellationToken token)
        {
            var tasks = tags.Select(async tag =>
            {
                var node = sub.Nodes.First(n => n.Tag == tag);
                Measurement timed = null;
                using (var probeToken = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked source still obeys the caller's token, while the 22-second limit
                    // keeps one stuck node from holding up WhenAll.
                    probeToken.CancelAfter(22000);
                    // A cancellation is rethrown only when the caller cancelled; a per-node
                    // timeout or any other error leaves timed null.
                    try { timed = await XrayStartupSelection.MeasureNode(sub, node, dns, probeToken.Token); }
                    catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                    catch { }
                }
                token.ThrowIfCancellationRequested();
                // Null results are recorded as well, so failed probes also reach the history.
                history.Record(tag, timed, DateTime.UtcNow, false);
                history.Adjust(timed, DateTime.UtcNow);
                return timed;
            }).ToArray();
            var measured = await System.Threading.Tasks.Task.WhenAll(tasks);
            // History is saved once, after every probe has finished.
            history.Save();
            return measured.Where(v => v != null).ToList();
        }

        /// <summary>
        /// Returns null when the 30-second ceiling expires, but rethrows when the caller's token
        /// caused the cancellation; session defaults to candidates.
        /// </summary>
        async System.Threading.Tasks.Task<Measurement> Establish(Subscription candidates, Preferences settings, bool xray, string dns, NodeHistory history, System.Threading.CancellationToken token, Subscription session = null)
        {
            using (var ceiling = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                ceiling.CancelAfter(30000);
                try
                {
                    return await TryVerified(candidates, settings, xray, dns, history, ceiling.Token, session ?? candidates);
                }
                catch (OperationCanceledException)
                {
                    token.ThrowIfCancellationRequested();
                    // Forced time-out: measurement tasks keep running in the
                    // background and may be stuck inside native xray code,
                    // which polling by itself cannot interrupt. Release
                    // the native instance instead of letting stale work mutate
                    // shared state after the failure was reported.
                    if (core != null) { core.Dispose(); core = null; }
                    return null;
                }
            }
        }

        // A node that measures well but provides no exit — or lets the chain
        // die under live traffic — is classified by exclusion instead of
        // retried: the vetted batch is connected in a single pass, each
        // failing node is removed before the next attempt, and only nodes
        // that pass the live confirmation survive.
        async System.Threading.Tasks.Task<Measurement> ConnectCheapestVerified(Subscription candidates, Preferences settings, bool xray, string dns, NodeHistory history, System.Threading.CancellationToken token, Subscription session)
        {
            // A copy, so removing nodes never changes candidates.Nodes.
            var eligible = new Subscription { Nodes = candidates.Nodes.ToList() };
            while (eligible.Nodes.Count > 0)
            {
                Measurement best = await BoostReserve.Choose(eligible, settings, xray, dns, token, history, expectedExit);
                if (best == null) return null;
                // The chosen tag is removed before the attempt, so a failed node is not offered
                // again.
                eligible.Nodes.RemoveAll(n => n.Tag == best.Tag);
                core = new Core("vpn", xray);
                try
                {
                    // The core runs the full session subscription but selects only best.Tag.
                    await core.Start(session, best.Tag, false, dns, token, guard.Port, settings, guard.Password);
                    var exit = await ExitAddressProbe.Country(guard.Port, guard.Password, token);
                    // A node is accepted only when its exit country matches and a delay probe
                    // answers; the live country and delay then replace the measured values.
                    if (BoostReserve.MatchesExit(exit, expectedExit))
                    {
                        int? delay = await guard.Delay(token);
                        if (delay != null) { best.Country = exit; best.Milliseconds = delay.Value; return best; }
                    }
                }
                catch (AccessRevokedException) { throw; }
                catch (Exception) { token.ThrowIfCancellationRequested(); }
                // Every rejected attempt reaches this point, so its core is released before the
                // next candidate starts.
                core.Dispose();
                core = null;
            }
            return null;
        }

        /// <summary>
        /// Never returns normally: the loop ends only by throwing, either on cancellation or with a
        /// message that makes the caller reconnect.
        /// </summary>
        async System.Threading.Tasks.Task RestoreReserveRoutes(Preferences settings, string dns,
            System.Threading.CancellationToken token)
        {
            ConnectionStep = "reserve";
            Notify("busy", "Обычные серверы недоступны. Проверяем резервное подключение…");
            // The lease is checked before the costly probing and again after it, in case access
            // lapsed meanwhile.
            BotAccess.Shared.RequireLease();
            // The reserve pool sits behind the same unreliable first hop that
            // just failed, so it is probed with the stricter boost criteria.
            var sub = settings.Developer.Prepare(BoostReserve.Routes(BotAccess.Shared.CachedBoost,
                expectedExit));
            // A null history means reserve probes are not recorded.
            Measurement best = await StartVerified(sub, settings, false, dns, null, token);
            if (best == null)
                throw new RoutesUnavailable(string.IsNullOrEmpty(settings.PreferredServer)
                    ? "Серверы подписки и резерв не ответили. Попробуйте ещё раз."
                    : "Выбранная локация сейчас недоступна. Можно повторить попытку или выбрать другую страну.");
            BotAccess.Shared.RequireLease();
            CurrentServer = sub.Nodes.First(n => n.Tag == best.Tag);
            string country;
            // RegionInfo throws ArgumentException on an unknown code, and the raw code is shown
            // instead.
            try { country = new System.Globalization.RegionInfo(best.Country).DisplayName; }
            catch (ArgumentException) { country = best.Country; }
            CurrentServerName = "Резервное подключение · " + country;
            OnReserve = true;
            // The catalog transport is pointed at the new core only after the connection is
            // confirmed.
            CatalogTransport.Set(core, guard.Port, guard.Password);
            connectedAt = DateTime.UtcNow;
            Notify("connected", ReserveMessage, best.Milliseconds);
            AppLog.Write("Подключение", ReserveMessage);

            var network = new NetworkChangeTracker(NetworkSnapshot.Read());
            // Isolated failed probes inside this window are tunnel jitter, not
            // a dead VPN: four failures are required before the tunnel is torn
            // down. Every probe that does pass resets the tracker, so only
            // solid evidence reaches the expensive recovery.
            var failures = new TunnelFailureTracker(ConnectionStability.FailureConfirmationWindow, ConnectionStability.FailureConfirmationCount);
            // The connection was just verified, so the first health probe
            // happens after the interval.
            var nextHealth = DateTime.UtcNow + ConnectionStability.HealthInterval;
            // The exit country is re-checked every two minutes, apart from the health interval.
            var nextExitCheck = DateTime.UtcNow.AddMinutes(2);
            while (true)
            {
                // Network change, worker and router liveness are checked on every 2.5-second tick.
                await System.Threading.Tasks.Task.Delay(2500, token);
                BotAccess.Shared.RequireLease();
                EnsureWorkerAlive();
                if (network.Changed(NetworkSnapshot.Read(), DateTime.UtcNow))
                    throw new InvalidOperationException("Сеть изменилась. Повторяем выбор VPN.");
                // A dead router is restored in place; only a failed restore triggers a full
                // reconnect.
                if (!guard.Alive)
                {
                    var restored = await RestoreRouter(AppliedPreferences ?? settings, token);
                    if (restored == null) throw new InvalidOperationException("Не удалось восстановить маршруты VPN.");
                }
                // Until the health interval has elapsed, the health and exit checks are skipped.
                if (DateTime.UtcNow < nextHealth) continue;
                int? delay = await guard.Delay(token);
                nextHealth = DateTime.UtcNow + ConnectionStability.HealthInterval;
                // Healthy is told whether earlier failures preceded this success, and the failure
                // count is then reset.
                if (delay != null) { Healthy(delay.Value, failures.Failures > 0); failures.Succeeded(); }
                else if (failures.Failed(DateTime.UtcNow))
                    throw new InvalidOperationException("Резервный канал перестал отвечать. Повторяем выбор VPN.");
                if (DateTime.UtcNow < nextExitCheck) continue;
                var reserves = settings.Developer.Prepare(
                    BoostReserve.Routes(BotAccess.Shared.CachedBoost, expectedExit)).Nodes;
                // If the current route has left the refreshed reserve list, the session is
                // rebuilt.
                if (!reserves.Any(n => (n.Tag ?? "") == CurrentServer.Tag))
                    throw new InvalidOperationException("Список резервных маршрутов изменился. Повторяем подключение.");
                var exit = await ExitAddressProbe.Country(guard.Port, guard.Password, token);
                if (!BoostReserve.MatchesExit(exit, expectedExit))
                    throw new InvalidOperationException("Не удалось подтвердить зарубежный выход VPN.");
                nextExitCheck = DateTime.UtcNow.AddMinutes(2);
            }
        }
    }
}
