/*
 * Binds the embedded browser interface to the form's background work. The WebView2 handlers keep
 * the view on its own pages and refuse popups, permission prompts and downloads, and page messages
 * go to HandleWebMessage. Release checks, update offers, exit-address lookups and subscription
 * refreshes all run against the shared lifetime token. After each await they re-check IsDisposed,
 * exiting or their own cycle, because the form or the connection may change while they wait.
 * RefreshUpdates stages releases, and OfferStartupUpdate shows the prompt only when the window is
 * visible, no game is running and the interface is ready.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Expands one application into one pair per path, each pair carrying the same image, so
        /// paths from several applications can be flattened into one sequence.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> AppPaths(HomeApplication app)
        {
            return app.Paths.Select(path => new KeyValuePair<string, string>(path, app.Image));
        }
        static string AppPath(KeyValuePair<string, string> app) { return app.Key; }
        static string AppImage(KeyValuePair<string, string> app) { return app.Value; }
#if REPEAT
        /// <summary>
        /// Cancels any navigation whose target is not exactly WebOrigin or the bundled index page;
        /// because the comparison is exact, a query string or fragment on either address is
        /// cancelled too.
        /// </summary>
        static void NavStart(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        { if (e.Uri != WebOrigin && e.Uri != WebOrigin + "index.html") e.Cancel = true; }
        /// <summary>
        /// Marking the request handled without supplying a window suppresses every popup.
        /// </summary>
        static void NewWindow(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
        { e.Handled = true; }
        static void Permission(object sender, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e)
        { e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; }
        static void Download(object sender, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
        { e.Cancel = true; }
#endif
        /// <summary>
        /// Posts recovery to the UI thread, and skips it once the form is disposed or has no
        /// handle, because BeginInvoke needs a live handle.
        /// </summary>
        void WebProcessFailed(object s, Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
        { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(WebRecovery)); }
#if REPEAT
        /// <summary>
        /// Nothing awaits this async void handler, so every exception, including one from a
        /// malformed page message, is caught and logged here instead of escaping.
        /// </summary>
        async void WebMessage(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var message = Json.Deserialize<WebMessage>(e.WebMessageAsJson);
                await HandleWebMessage(message);
            }
            catch (Exception ex)
            {
                AppLog.Write("Интерфейс", ex.Message);
            }
        }
#endif
        /// <summary>
        /// Appends to the in-memory diagnostic text and pushes the line to the page; unlike
        /// RecordDiagnostic, it does not write the application log.
        /// </summary>
        void AddDiagnostic(string s)
        { diagnosticText += s + Environment.NewLine; WebSend("diagnosticLine", new { text = s }); }
        void RecordDiagnostic(string s)
        { diagnosticText += s + Environment.NewLine; AppLog.Write("Диагностика", s); WebSend("diagnosticLine", new { text = s }); }
        static object RouteChoiceView(AutoRouteChoice c) { return c == null ? null : c.PublicView(); }
        static SteamGame[] ReadSteamGames() { return SteamLibrary.Read(false); }
        static string SteamGameId(SteamGame g) { return g.Id; }
        static bool NotNull(object item) { return item != null; }
        async Task ShowBoostSettings()
        {
            BoostConfiguration configuration = await GetBoost(false);
            using (var form = new BoostSettingsForm(preferences, configuration))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // In preview mode the dialog result only replaces the in-memory preferences;
                    // otherwise it is persisted through SavePreferencesAsync.
                    if (previewMode)
                    {
                        preferences = form.Result;
                        return;
                    }
                    await SavePreferencesAsync(form.Result, false, false);
                }
            }
        }

        /// <summary>
        /// Runs the game check on a pool thread against a cloned snapshot, so later preference
        /// edits cannot affect it. Any failure, including cancellation, counts as a running game,
        /// so callers lean toward not interrupting.
        /// </summary>
        async Task<bool> AnyGameRunningAsync()
        {
            Preferences preferences = this.preferences.Clone();
            try
            {
                return await Task.Run(() => exitGames.HasRunningGame(preferences), lifetime.Token);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Polls for a release until the lifetime token is cancelled. The pause is 1 minute until
        /// the first successful check and after any failure, and 15 minutes otherwise. For example,
        /// if the third check times out, the fourth runs one minute later.
        /// </summary>
        async Task RefreshUpdates()
        {
            bool firstSuccessPending = true;
            while (!lifetime.IsCancellationRequested)
            {
                bool failed = false;
                try
                {
                    ReleaseInfo fetched;
                    using (var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                    {
                        // Gives each check its own 45-second limit, linked to the lifetime token,
                        // so a hung request is abandoned without ending the loop.
                        cycle.CancelAfter(45000);
                        fetched = await ServerClient.Shared.CheckRelease(cycle.Token);
                    }

                    // The form may have closed during the network call, and touching controls
                    // afterwards would fail.
                    if (IsDisposed || exiting)
                        break;
                    availableRelease = fetched;
                    if (fetched != null && !downloading)
                    {
                        updateLink.Text = "Доступна версия " + fetched.Version;
                        WebSend("state", WebState());
                        // Caches the release package only once per hash, because preparedUpdate
                        // remembers the last one cached. A repeat check of the same release goes
                        // straight to offering it.
                        if (preparedUpdate != fetched.Hash)
                        {
                            await ServerClient.Shared.CacheRelease(fetched, null, lifetime.Token);
                            if (IsDisposed || exiting)
                                break;
                            preparedUpdate = fetched.Hash;
                            startupUpdatePending = true;
                        }
                        OfferStartupUpdate();
                        // While the window is hidden, notifies through the tray at most once per
                        // version; during quiet periods the version is stored in deferredUpdate
                        // instead of showing a balloon.
                        if (!Visible && !UpdateSessionBusy && lastNotifiedUpdate != fetched.Version)
                        {
                            lastNotifiedUpdate = fetched.Version;
                            if (QuietNow)
                                deferredUpdate = fetched.Version;
                            else
                                tray.ShowBalloonTip(5000, "Доступно обновление VELSAFEN", "Откройте программу, чтобы установить новую версию.", ToolTipIcon.Info);
                        }
                    }
                    firstSuccessPending = false;
                }
                catch (OperationCanceledException)
                {
                    // A lifetime cancellation ends the loop; a cancellation from the 45-second
                    // limit counts as an ordinary failure and is retried.
                    if (lifetime.IsCancellationRequested)
                        break;
                    failed = true;
                }
                catch
                {
                    failed = true;
                    AppLog.Write("Обновления", "Не удалось проверить новую версию. Повторим проверку позже.");
                }
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(firstSuccessPending || failed ? 1 : 15), lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns early unless a staged release exists and no other state (hidden window,
        /// download, report prompt, exit, running update session, ongoing probe or game back-off)
        /// would collide with a prompt.
        /// </summary>
        async void OfferStartupUpdate()
        {
            if (!startupUpdatePending || availableRelease == null || !Visible || QuietNow || downloading || askingReports || exiting || UpdateSessionBusy || probingUpdateIdle || DateTime.UtcNow < nextUpdateGameCheck)
                return;
            // The native dialog path waits until startup access is settled; without it, the web
            // interface must be ready to receive the offer.
            if (nativeReady && !startupAccessSettled)
                return;
            if (!nativeReady && !webReady)
                return;
            // probingUpdateIdle stops a second call from starting a parallel game check while this
            // one awaits, and the finally clears it even if the check throws.
            probingUpdateIdle = true;
            bool gameBusy;
            try { gameBusy = await AnyGameRunningAsync(); }
            finally { probingUpdateIdle = false; }
            // A running game postpones the offer by 12 seconds instead of dropping it;
            // startupUpdatePending stays set, so a later call retries.
            if (gameBusy) { nextUpdateGameCheck = DateTime.UtcNow.AddSeconds(12); return; }
            // Conditions are re-checked because the window may have been hidden or closed, or an
            // update started, during the await.
            if (exiting || IsDisposed || !Visible || UpdateSessionBusy || downloading || !startupUpdatePending)
                return;
            // Cleared before prompting, so each staged release is offered once.
            startupUpdatePending = false;
            // Without the native path the offer goes to the page as a startupUpdate message, and
            // the page handles the answer.
            if (!nativeReady)
            {
                WebSend("startupUpdate", new
                {
                    version = availableRelease.Version,
                    notes = availableRelease.Notes,
                    history = availableRelease.History
                });
                return;
            }
            if (MessageBox.Show(this, "Установлена версия 2.5.13. Доступна " + availableRelease.Version + ".\n\n" + availableRelease.Notes + "\n\nОбновить и перезапустить VELSAFEN?", "Обновление VELSAFEN", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                return;
            await DownloadUpdateFromButton();
        }

        /// <summary>
        /// Each lookup owns its cycle. A result is applied only if that cycle is still current and
        /// uncancelled and the phase is still connected, so an answer from an earlier connection
        /// cannot overwrite newer state. A null address is recorded as unavailable.
        /// </summary>
        async void LoadExitAddress(CancellationTokenSource cycle)
        {
            try
            {
                string address = await vpn.ExitAddress(cycle.Token);
                if (cycle.IsCancellationRequested || exitAddressCycle != cycle || IsDisposed || phase != "connected")
                    return;
                exitAddress = address;
                exitAddressStatus = address == null ? "unavailable" : "ready";
                exitAddressAt = DateTime.UtcNow;
                ShowExitAddress();
                WebSend("state", WebState());
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Errors mark the status only while this cycle is still current.
                if (exitAddressCycle == cycle)
                {
                    exitAddressStatus = "unavailable";
                    exitAddressAt = DateTime.UtcNow;
                }
            }
            finally
            {
                // Clears the shared reference only if no newer lookup replaced it, then disposes
                // the source, which this method owns.
                if (exitAddressCycle == cycle)
                    exitAddressCycle = null;
                cycle.Dispose();
            }
        }

        /// <summary>
        /// If a refresh is already running, the caller waits for it and reports its outcome, and
        /// force is ignored. If that refresh faulted, its exception propagates to this caller as
        /// well. Otherwise a new cycle linked to the lifetime is kept in subscriptionCycle while
        /// the refresh runs.
        /// </summary>
        async Task<object> RefreshSubscription(bool force)
        {
            if (subscriptionRefresh != null && !subscriptionRefresh.IsCompleted)
            {
                await subscriptionRefresh;
                return SubscriptionStatus();
            }
            using (var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                subscriptionCycle = cycle;
                try
                {
                    try
                    {
                        subscriptionRefresh = RefreshSubscriptionCore(force, cycle.Token);
                        await subscriptionRefresh;
                    }
                    catch (OperationCanceledException)
                    {
                        // A shutdown cancellation is rethrown; cancelling only this cycle becomes
                        // a status message.
                        lifetime.Token.ThrowIfCancellationRequested();
                        subscriptionResult = "Обновление отменено";
                    }
                }
                finally
                {
                    if (subscriptionCycle == cycle)
                        subscriptionCycle = null;
                }
            }
            return SubscriptionStatus();
        }

        /// <summary>
        /// Works on a cloned snapshot and records the attempt time per source before loading. If
        /// the user switched sources during the load, the result is dropped. An offline result
        /// keeps the previous copy and leaves serverCatalog untouched. A fresh list clears
        /// serverCatalog and asks vpn to refresh its profile.
        /// </summary>
        async Task RefreshSubscriptionCore(bool force, CancellationToken token)
        {
            Preferences settings = preferences.Clone();
            subscriptionAttempts[settings.SubscriptionSource] = DateTime.UtcNow;
            if (previewMode)
            {
                subscriptionResult = "Список обновлён · пример";
                return;
            }
            Subscription subscription = await Storage.LoadSubscription(token, null, settings, force);
            if (settings.SubscriptionSource != preferences.SubscriptionSource)
                return;
            if (subscription.Offline)
            {
                subscriptionResult = "Источник недоступен · сохранена предыдущая копия";
                return;
            }
            serverCatalog = null;
            subscriptionResult = "Список обновлён. Серверов: " + subscription.Nodes.Count;
            vpn.RefreshProfileSoon();
            AppLog.Write("Подписки", SubscriptionSources.Get(settings.SubscriptionSource).Name + ": список обновлён.");
        }
    }
}
