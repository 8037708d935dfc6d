/*
 * Keeps a local routing guard serving game-only boost traffic while the regular VPN stays off. It
 * can swap in a fresh guard on the same port and password, rebuild or update the guard in place
 * when idle settings change, and wait until the boost route is ready and answering before a launch
 * goes ahead. All methods share the guard field and AppliedPreferences. Readiness is judged by
 * comparing keys of the applied settings with keys the guard reports. The latency and exit-address
 * probes take a copy of the guard reference first, so a guard swapped in meanwhile is never used
 * by the same call.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    public sealed partial class VpnController : IDisposable
    {
        /// <summary>
        /// Every failure rethrows, so the result is true or an exception, never false. The cycle
        /// source is disposed on every outcome, but idleRecovery is cleared only if it still points
        /// at this cycle.
        /// </summary>
        async Task<bool> ReplaceGuardForRoutingAsync(CancellationTokenSource cycle)
        {
            var oldGuard = this.guard;
            var settings = this.preferences().Clone();
            // Boost and Developer are kept from what is already applied rather than reloaded, so
            // only the other preference fields change.
            settings.Boost = this.AppliedPreferences.Boost;
            settings.Developer = this.AppliedPreferences.Developer;
            var replacement = new RoutingGuard(oldGuard.Port, oldGuard.Password);
            // The field points at the replacement before the old guard is disposed.
            this.guard = replacement;
            try
            {
                // UseTun is read before Dispose so the replacement starts in the same mode.
                bool useTun = oldGuard.UseTun;
                oldGuard.Dispose();
                await replacement.Start(settings, cycle.Token, useTun);
                await replacement.SetVpnEnabled(false, cycle.Token);
                // A cancellation arriving after the VPN is switched off stops the work before the
                // route is set or the settings are committed.
                cycle.Token.ThrowIfCancellationRequested();
                await this.SetCurrentBoostRoute(settings, cycle.Token);
                this.AppliedPreferences = settings;
                AppLog.Write("BOOST", "Игровой маршрутизатор восстановлен. Обычный VPN остался выключен.");
                return true;
            }
            catch
            {
                replacement.Dispose();
                // The old guard is put back only if nothing else has replaced the field in the
                // meantime.
                if (object.ReferenceEquals(this.guard, replacement)) this.guard = oldGuard;
                throw;
            }
            finally
            {
                if (object.ReferenceEquals(this.idleRecovery, cycle)) this.idleRecovery = null;
                cycle.Dispose();
            }
        }
        async Task StopIdleRoutingAsync()
        {
            // Cancelling first lets the running task end early, and awaiting it with every
            // exception swallowed means the caller continues only once that task has finished.
            if (this.idleRecovery != null) this.idleRecovery.Cancel();
            var task = this.idleRecoveryTask;
            if (task != null)
            {
                try { await task; } catch { }
            }
        }

        async Task ApplyWarmRoutingAsync(Preferences settings, CancellationToken token)
        {
            // Does nothing while a session is active or while the router is not running.
            if (this.Active || !this.RouterAlive) return;
            settings = settings.Clone();
            settings.Boost = BoostConfiguration.LoadForRouting();
            settings.Developer = DeveloperProxy.Load();
            // For example, if only BoostRoute changes and ReadyFor gives a different answer for
            // it, the guard is rebuilt. If every key matches, the settings are applied to the
            // running guard in place.
            bool replace = this.AppliedPreferences == null ||
                this.AppliedPreferences.NetworkKey() != settings.NetworkKey() ||
                this.guard.BoostKey != settings.Boost.Key() ||
                this.guard.BoostReady != settings.Boost.ReadyFor(settings.BoostRoute) ||
                this.guard.BoostRulesKey != BoostConfiguration.RulesKey(settings);
            if (replace)
            {
                this.guard.Dispose();
                this.guard = new RoutingGuard(0);
                try
                {
                    await this.guard.Start(settings, token, true);
                    await this.guard.SetVpnEnabled(false, token);
                }
                catch
                {
                    this.guard.Dispose();
                    this.guard = null;
                    // A null AppliedPreferences makes the next comparison choose a rebuild.
                    this.AppliedPreferences = null;
                    throw;
                }
            }
            else
            {
                this.guard.Apply(settings);
            }
            await this.SetCurrentBoostRoute(settings, token);
            this.AppliedPreferences = settings;
        }

        async Task WarmInitialRoutingAsync(Preferences settings, CancellationToken token)
        {
            if (!this.Active)
            {
                if (this.RouterAlive)
                {
                    await this.ApplyIdleRoutes(settings, token);
                }
                else
                {
                    settings = settings.Clone();
                    settings.Boost = BoostConfiguration.LoadForRouting();
                    settings.Developer = DeveloperProxy.Load();
                    this.guard = new RoutingGuard(0);
                    try
                    {
                        await this.guard.Start(settings, token, true);
                        await this.guard.SetVpnEnabled(false, token);
                        await this.SetCurrentBoostRoute(settings, token);
                        this.AppliedPreferences = settings;
                    }
                    catch
                    {
                        this.guard.Dispose();
                        this.guard = null;
                        this.AppliedPreferences = null;
                        throw;
                    }
                }
            }
            // Keys are taken from the settings as prepared above. The loop polls every 150 ms
            // until the applied settings and the guard match them and boost is ready. An error
            // phase ends the wait at once.
            string routingKey = settings.RoutingKey();
            string rulesKey = BoostConfiguration.RulesKey(settings);
            while (!this.RouterAlive || this.AppliedPreferences == null || this.AppliedPreferences.RoutingKey() != routingKey ||
                this.guard.BoostRulesKey != rulesKey || !this.guard.BoostReady)
            {
                token.ThrowIfCancellationRequested();
                if (this.reportPhase == "error") throw new InvalidOperationException("Не удалось подготовить Boost. Проверьте подключение и повторите запуск.");
                await Task.Delay(150, token);
            }
            // Captured so that a guard swap during the boost check can be detected below.
            RoutingGuard warmed = this.guard;
            await this.SetCurrentBoostRoute(this.AppliedPreferences, token);
            if (!await warmed.CheckBoost(token)) throw new InvalidOperationException("Локация Boost не отвечает. Выберите другую локацию и повторите запуск.");
            token.ThrowIfCancellationRequested();
            // The current preferences are compared as well, so a settings change made during the
            // wait also aborts the launch.
            if (!object.ReferenceEquals(warmed, this.guard) || !this.BoostActive || this.AppliedPreferences.RoutingKey() != routingKey ||
                this.preferences().RoutingKey() != routingKey)
                throw new InvalidOperationException("Маршрут изменился. Повторите запуск игры.");
        }

        async Task<int?> RunExitPathAsync(CancellationToken token)
        {
            RoutingGuard current = this.guard;
            // Null when there is no live guard, otherwise the guard's own delay measurement.
            return current == null || !current.Alive ? null : await current.Delay(token);
        }
        async Task<string> ExitAddressAsync(CancellationToken token)
        {
            RoutingGuard current = this.guard;
            if (current == null || !current.Alive || this.reportPhase != "connected") return null;
            string result = await current.ExitAddress(token);
            // The address is dropped if the guard was swapped or the phase left connected while it
            // was being fetched.
            return object.ReferenceEquals(current, this.guard) && this.reportPhase == "connected" ? result : null;
        }
    }
}
