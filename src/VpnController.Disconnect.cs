/*
 * Turns the VPN off by cancelling idle recovery and the running worker, waiting for the worker to
 * end, then either asking a live guard to disable the VPN or disposing the guard. It then clears
 * the current server and reports "off" through Notify, with wording that depends on BoostActive
 * and on whether the network was kept.
 */
using System;
#pragma warning disable 1591
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace VelsaFen
{
    public sealed partial class VpnController : IDisposable
    {
        public async Task DisconnectAsync(bool releaseRouter = false)
        {
            await CancelIdleRecovery();
            reportPhase = "stopping";
            // The token is cancelled before worker is awaited so the wait can end once worker
            // reacts to it.
            if (cancellation != null) cancellation.Cancel();
            if (worker != null)
            {
                // Any exception from worker, including ones caused by cancellation, is swallowed
                // so the shutdown carries on.
                try { await worker; } catch { }
            }

            // Обычный Off сохраняет сетевой контур, пока держатель жив и режим не "browsers".
            // Полное освобождение выполняется при releaseRouter.
            bool keepNetwork = !releaseRouter
                && guard != null
                && guard.Alive
                && (AppliedPreferences == null
                    || AppliedPreferences.Developer == null
                    || AppliedPreferences.Developer.Mode != "browsers");
            if (keepNetwork)
            {
                // Держатель остаётся запущенным, VPN выключается через IPC.
                // Если это не удалось за 4 с, сетевое подключение освобождается.
                try
                {
                    using (var cancel = new CancellationTokenSource(4000))
                        await guard.SetVpnEnabled(false, cancel.Token);
                }
                catch
                {
                    // A failed or timed-out disable falls through to the full release branch
                    // below.
                    keepNetwork = false;
                    AppLog.Write("Подключение", "Не удалось выключить VPN без перезапуска адаптера. Освобождаем сетевое подключение.");
                }
            }
            if (!keepNetwork)
            {
                if (guard != null)
                {
                    guard.Dispose();
                    guard = null;
                }
                // Cleared only on full release, so a kept network keeps its applied mode for the
                // next keepNetwork check.
                AppliedPreferences = null;
            }
            CurrentServer = null;
            CurrentServerName = null;
            if (keepNetwork)
                AppLog.Write("Подключение", BoostActive ? "VPN выключен. Boost и прямые соединения сохранены до выхода из программы." : "VPN выключен. Прямые соединения и сетевой адаптер сохранены до выхода из программы.");
            Notify("off", BoostActive ? "VPN выключен · Boost продолжает работать" : (keepNetwork ? "VPN выключен · прямые соединения сохранены" : "Подключайтесь, когда нужно"));
        }
    }
}
