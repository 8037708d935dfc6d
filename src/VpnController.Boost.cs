/*
 * Changes and supervises routing while a connection is up: it applies a boost route to the running
 * routing guard and rolls it back on failure, keeps the DPI bypass engine under a polling watch,
 * and runs diagnostics, connection listings and reserve-server checks. Most methods copy the
 * shared guard field and the applied preferences before their first await. Afterwards they compare
 * these copies by reference with the current values, so a reconnect that replaces either one
 * mid-operation turns the result into an error instead of writing stale state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    public sealed partial class VpnController : IDisposable
    {
        internal async Task ApplyBoostAsync(
            Preferences settings,
            BoostConfiguration configuration,
            CancellationToken token)
        {
            // The guard and the applied settings are read before any await; activeSettings is what
            // the rollback restores if the new route fails.
            RoutingGuard activeGuard = guard;
            Preferences activeSettings = AppliedPreferences;
            bool boostWasActive = BoostActive;
            // Cloning keeps the caller's object unchanged, and Developer is copied from the active
            // settings so a boost change never alters proxy settings.
            settings = settings.Clone();
            settings.Boost = configuration ?? BoostConfiguration.LoadForRouting();
            settings.Developer = activeSettings.Developer;
            // The flag stays set through the rollback as well, and finally clears it even when the
            // original exception is rethrown.
            updatingBoost = true;
            try
            {
                // Holding the exception and acting on it after the try lets the rollback awaits
                // run outside the catch block.
                Exception exception = null;
                try
                {
                    await activeGuard.ConfigureBoost(settings, token);
                    await activeGuard.ApplyBoostRules(settings, token);
                    await SetCurrentBoostRoute(settings, token);
                    // A guard replaced or dead during the awaits means the route cannot be counted
                    // as applied, so this is handled like any other failure and AppliedPreferences
                    // keeps its old value.
                    if (!ReferenceEquals(activeGuard, guard) || !activeGuard.Alive)
                        throw new InvalidOperationException("Сетевой процесс изменился. Повторите запуск BOOST.");
                    AppliedPreferences = settings;
                    AppLog.Write("BOOST", "Игровой маршрут применён без переподключения VPN.");
                }
                catch (Exception e)
                {
                    exception = e;
                }
                if (exception != null)
                {
                    // Rollback touches only the same live guard, since a replacement belongs to a
                    // newer connection; rollback errors are swallowed so the caller sees the first
                    // failure.
                    if (ReferenceEquals(activeGuard, guard) && activeGuard.Alive)
                    {
                        try
                        {
                            if (boostWasActive)
                            {
                                await activeGuard.ConfigureBoost(activeSettings, CancellationToken.None);
                                await activeGuard.ApplyBoostRules(activeSettings, CancellationToken.None);
                                await SetCurrentBoostRoute(activeSettings, CancellationToken.None);
                            }
                            else
                            {
                                await activeGuard.DisableBoost(CancellationToken.None);
                                await activeGuard.ApplyBoostRules(activeSettings, CancellationToken.None);
                            }
                        }
                        catch { }
                    }
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
            }
            finally
            {
                updatingBoost = false;
            }
        }

        internal async Task<DpiCheck[]> CheckDpiAsync(CancellationToken token)
        {
            if (!DpiActive || AppliedPreferences == null || AppliedPreferences.ConnectionMode != "dpi")
                throw new InvalidOperationException("Сначала включите режим «Обход DPI».");
            // A clone is passed so the check cannot modify the applied preferences.
            return await DpiEngine.Check(AppliedPreferences.Clone(), token);
        }

        /// <summary>
        /// Ends only by throwing, either from the checks below or from Task.Delay on cancellation;
        /// it never returns normally.
        /// </summary>
        async Task DpiMonitor(Preferences settings, CancellationToken token)
        {
            if (guard != null) { guard.Dispose(); guard = null; }
            // AppliedPreferences is set before the engine starts, so CheckDpiAsync sees the dpi
            // mode as soon as DpiActive allows it.
            CurrentServer = null; CurrentServerName = null; AppliedPreferences = settings;
            BotAccess.Shared.RequireLease();
            await WaitForNetwork(token);
            dpi = new DpiEngine();
            await dpi.Start(settings, ReportBusy, token);
            // The baseline snapshot is taken after the engine starts, and any later change
            // reported by the tracker stops the loop.
            NetworkChangeTracker tracker = new NetworkChangeTracker(NetworkSnapshot.Read());
            connectedAt = DateTime.UtcNow;
            Notify("connected", "Обход DPI активен · " +
                (dpi.Summary ?? DpiConfiguration.Name(dpi.Strategy)) +
                ". HTTPS отвечает; голос и видео проверьте в приложении.");
            int degraded = 0;
            // Cheap checks run every 2.5 s tick, while HTTPS probes run at most every 45 s,
            // counted from when the previous probe finished.
            DateTime nextProbe = DateTime.UtcNow.AddSeconds(45);
            while (true)
            {
                await Task.Delay(2500, token);
                BotAccess.Shared.RequireLease();
                if (!dpi.Alive)
                    throw new InvalidOperationException("Процесс обхода DPI остановился.");
                if (tracker.Changed(NetworkSnapshot.Read(), DateTime.UtcNow))
                    throw new InvalidOperationException("Сеть изменилась. Требуется повторная проверка DPI.");
                if (DateTime.UtcNow < nextProbe) continue;
                DpiCheck[] results = await DpiProbe.Check(settings, token, false);
                nextProbe = DateTime.UtcNow.AddSeconds(45);
                // One passing round resets the counter to zero. Three failing rounds in a row (1,
                // 2, 3) throw, which is about 90 s after the first failure.
                if (results.All(item => item.Success))
                {
                    if (degraded > 0)
                        Notify("connected", "Обход DPI активен. HTTPS-проверки снова проходят.");
                    degraded = 0;
                    continue;
                }
                Notify("degraded", "DPI: часть HTTPS-проверок не прошла. Повторяем проверку…");
                degraded++;
                if (degraded >= 3)
                    throw new InvalidOperationException("Выбранная стратегия DPI перестала проходить проверки.");
            }
        }

        internal async Task<RouteDiagnosticResult> RunRouteDiagnostic(
            string kind,
            string target,
            bool udp,
            CancellationToken token)
        {
            // These three values are captured so that a result gathered on an older connection can
            // be detected and rejected below.
            Preferences activeSettings = AppliedPreferences ?? preferences();
            RoutingGuard activeGuard = guard;
            string server = CurrentServerName;
            RouteDiagnosticResult result = await RouteDiagnostics.Run(kind, target, udp, activeSettings, activeGuard, server, token);
            if (!ReferenceEquals(activeGuard, guard) ||
                !ReferenceEquals(activeSettings, AppliedPreferences ?? preferences()))
                throw new InvalidOperationException("Во время проверки изменилось соединение или правило. Повторите проверку.");
            return result;
        }

        public async Task<Dictionary<string, object>> BoostConnections(CancellationToken token)
        {
            RoutingGuard activeGuard = guard;
            // Returns null when boost is not active.
            return BoostActive ? await activeGuard.Connections(token) : null;
        }

        internal async Task<bool> RefreshReserveAsync(Subscription sub, Preferences settings, CancellationToken token)
        {
            // An empty fingerprint is treated as having no usable network.
            string before = ReserveNetwork();
            // The generation from Begin is handed back to Complete together with both fingerprints
            // and the outcome.
            int generation = reserveAvailability.Begin();
            if (before.Length == 0)
                throw new InvalidOperationException("Для проверки нужны интернет и действующая подписка.");
            // This writes the freshly loaded proxy settings into the caller's settings object.
            settings.Developer = DeveloperProxy.Load();
            sub = settings.Developer.Prepare(sub);
            Measurement measurement = await BoostReserve.Choose(
                AutomaticPool(sub), settings, settings.Developer.Mode == "vless",
                Core.GetLocalDns(), token);
            token.ThrowIfCancellationRequested();
            string after = ReserveNetwork();
            // The outcome is recorded only when the network stayed the same for the whole
            // measurement.
            if (before != after)
                throw new InvalidOperationException("Сеть изменилась. Запустите проверку ещё раз.");
            reserveAvailability.Complete(generation, before, after, measurement != null);
            return measurement != null;
        }

        async Task RefreshBoostSelectionForPreferences(Preferences settings, CancellationToken token)
        {
            RoutingGuard activeGuard = guard;
            // Once DisableBoost has disabled boost, a preference refresh keeps it off instead
            // of setting a route.
            if (boostDisabled)
            {
                await activeGuard.DisableBoost(token);
                return;
            }
            await activeGuard.SetBoostRoute(settings, token);
        }
        async Task DisableBoostAsync(Preferences settings, CancellationToken token)
        {
            // The flag is set before any await, so a refresh running at the same time already sees
            // boost as disabled.
            boostDisabled = true;
            await CancelIdleRecovery();
            RoutingGuard activeGuard = guard;
            if (activeGuard != null && activeGuard.Alive)
            {
                await activeGuard.DisableBoost(token);
                settings = settings.Clone();
                // The currently applied boost and developer values are kept, with the stored ones
                // loaded only when nothing has been applied yet.
                settings.Boost = AppliedPreferences == null
                    ? BoostConfiguration.LoadForRouting()
                    : AppliedPreferences.Boost;
                settings.Developer = AppliedPreferences == null
                    ? DeveloperProxy.Load()
                    : AppliedPreferences.Developer;
                await activeGuard.ApplyBoostRules(settings, token);
                activeGuard.Apply(settings);
                // The new settings become the applied ones only if no reconnect replaced the guard
                // meanwhile.
                if (ReferenceEquals(activeGuard, guard)) AppliedPreferences = settings;
            }
        }
    }
}
