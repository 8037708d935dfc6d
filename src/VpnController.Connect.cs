/*
 * Connects either through DpiMonitor for "dpi" mode, or by waiting for the network, loading the
 * subscription and passing it to Start with a stopwatch that started before the load.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen {
    public sealed partial class VpnController : IDisposable {
        public async Task Connect(Preferences settings, CancellationToken token) {
            if (settings.ConnectionMode == "dpi") { await DpiMonitor(settings, token); return; }
            ConnectionStep = "network";
            await WaitForConnectivity(token);
            ConnectionStep = "subscription";
            var timer = Stopwatch.StartNew();
            Notify("busy", "Проверяем доступ…");
            Subscription sub;
            // AccessRevokedException always propagates, while other InvalidOperationException
            // failures may fall back to a saved reserve.
            try { sub = await Storage.LoadSubscription(token, s => Notify("busy", s), settings, force: false); }
            catch (AccessRevokedException) { throw; }
            catch (InvalidOperationException) {
                // If cancellation was requested, the failed load ends as a cancellation rather
                // than a routes error.
                token.ThrowIfCancellationRequested();
                if (!BotAccess.Shared.CanConnectWithSavedReserve) throw new RoutesUnavailable("Не удалось получить список серверов. Проверьте интернет и повторите попытку.");
                sub = new Subscription();
            }
            await Start(settings, sub, timer, token);
        }
    }
}
