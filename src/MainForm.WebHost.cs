/*
 * Drives the main window as the host for a WebView2 page. The page sends command strings,
 * WebCommand passes them to the server, sign-in, diagnostics, update, Steam and BOOST handlers,
 * and results go back through WebSend, which sends them to NativeMessage instead once the
 * simplified interface is active. Long-running work is tied to per-task CancellationTokenSource
 * fields (server pings, sign-in, diagnostics, BOOST discovery and launch). Later calls replace or
 * cancel these fields, and DisposeWeb cancels them all together. A BOOST launch starts the game,
 * finds or asks for a region, checks the route, connects with boost policy and then watches the
 * game processes, and it always resets the launch fields and pushes a fresh state snapshot when it
 * ends.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http; 
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Backing field for SteamState; created on first access and reused afterwards.
        /// </summary>
        private SteamLibraryState steamState;
        #if REPEAT
        /// <summary>
        /// Cancels any running ping round and fetches the catalog: a full sync when force is set,
        /// otherwise only making sure the access service has started. It then starts a new ping
        /// round without waiting for it and returns the server state, so ping results reach the
        /// page later as separate ping messages. extra changes only the notice text.
        /// </summary>
        private async Task<object> LoadServers(bool force = false, bool extra = false) {
            serverPingCycle.Cancel();
            Notice("Обновление списка серверов");
            // Kept so that a failed fetch can fall back to the list already shown.
            Subscription previous = serverCatalog;
            try {
                serverCatalog = force ? await BotAccess.Shared.Sync() :
                    await BotAccess.Shared.EnsureStarted();
                if (extra) { NoticeText = serverCatalog.Offline ? "Сервера отображены в последней загрузке." : "Дополнительные сервера загружены: " + serverCatalog.Servers.Length + "."; }
            } catch (Exception ex) {
                // On failure a non-empty previous list stays in place with a warning notice. With
                // nothing to fall back on, an empty catalog that carries only the error message
                // replaces it.
                if (previous.Servers.Length > 0) {
                    serverCatalog = previous;
                    Notice("Сервер доступа временно недоступен: " + ex.Message, true);
                } else {
                    serverCatalog = new Subscription { Message = "Сервер доступа не ответил · " + ex.Message };
                }
            }
            PingServers();
            return ServerState();
        }
        #endif
        /// <summary>
        /// Turns the window into a borderless, non-maximizable splash by hiding the sidebar and
        /// content. The splash control is created only when it is missing or disposed, and is
        /// reused otherwise.
        /// </summary>
        internal void PrepareStartupSplash() {
            sidebar.Hide();
            contentHost.Hide();
            FormBorderStyle = FormBorderStyle.None;
            // With a handle the outer size is set, otherwise the client size; with no border both
            // describe the same 874 by 888 area.
            if (IsHandleCreated) { Size = new Size(874, 888); }
            else { ClientSize = new Size(874, 888); }
            MinimumSize = new Size(650, 620);
            MaximizeBox = false;
            ApplyWindowFrame();
            if (startupSplash == null || startupSplash.IsDisposed) {
                startupSplash = new StartupSplash();
                Controls.Add(startupSplash);
            }
            // Brought to the front on every call so it covers any controls added after it.
            startupSplash.BringToFront();
        }
        #if REPEAT
        /// <summary>
        /// Round-trips the payload through Json to get a plain dictionary, then finds the server by
        /// id; an unknown id changes nothing and just returns the current state. A mode of
        /// secondary turns mirror mode on, and any other or missing mode turns it off before the
        /// move.
        /// </summary>
        private async Task<object> SelectServer(object payload) {
            var values = Json.Read(Json.Write(payload));
            var server = serverCatalog.Servers.FirstOrDefault(entry =>
                entry.Id == Convert.ToString(values["id"]));
            if (server == null) { return ServerState(); }
            vpn.MirrorMode = values.ContainsKey("mode") &&
                Convert.ToString(values["mode"]) == "secondary";
            await MoveToServer(server);
            return ServerState();
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Replaces the ping round: the old token is cancelled and the new source is stored so that
        /// a later call can cancel this one. Region messages go out once per country code, using
        /// the Event of the first server seen with that code. All servers are then pinged in
        /// parallel, and each result is sent as soon as it arrives.
        /// </summary>
        private async Task PingServers() {
            serverPingCycle.Cancel();
            var cycle = new CancellationTokenSource(); serverPingCycle = cycle;
            var codes = new HashSet<string>();
            foreach (var server in serverCatalog.Servers) {
                if (!codes.Contains(server.CountryCode)) { codes.Add(server.CountryCode); WebSend("region", new { code = server.CountryCode, region = server.Event }); }
            }
            await Task.WhenAll(serverCatalog.Servers.Select(async server => { WebSend("ping", new { id = server.Id, value = await ServerPing.Measure(server, cycle.Token) }); }));
        }
        #endif
        /// <summary>
        /// Appends a sample stamped with Unix time in milliseconds, then trims the oldest samples
        /// so that at most 40 remain; a 41st sample drops the first one.
        /// </summary>
        private void RecordPing(int value) {
            pingHistory.Add(new { at = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, value });
            while (pingHistory.Count > 40) { pingHistory.RemoveAt(0); }
        }
        #if REPEAT
        /// <summary>
        /// Wires the WebView2 events, navigates to the packaged page and waits for startupReady.
        /// Returns false when there is no view or when any step throws, which includes the
        /// cancellation that DisposeWeb puts on startupReady.
        /// </summary>
        internal async Task<bool> StartWeb() {
            if (web == null) { return false; }
            webTimer.Start();
            try {
                // Marks every new-window request as handled, so the page never opens extra
                // windows.
                web.CoreWebView2.NewWindowRequested += (sender, args) => { args.Handled = true; };
                // Every page message is a command string, and its result is posted back as a
                // response message; no payload is passed on this path.
                web.CoreWebView2.WebMessageReceived += async (sender, args) => {
                    object reply = null;
                    try { reply = await WebCommand(Convert.ToString(args.TryGetWebMessageAsString()), null); }
                    catch (Exception ex) { AppLog.Write("Интерфейс", ex.Message); WebNotice(ex.Message); }
                    WebSend("response", reply);
                };
                // Only failures other than a frame's render process exiting switch the app to the
                // native interface.
                web.CoreWebView2.ProcessFailed += (sender, args) => { if (args.ProcessFailedKind != CoreWebView2ProcessFailedKind.FrameRenderProcessExited) { WebRecovery(); } };
                web.NavigationCompleted += (sender, args) => { if (!args.IsSuccess) { WebRecovery(); } };
                web.CoreWebView2.Navigate("app://velsafen/index.html");
                await startupReady.Task;
                // The view stays hidden until the page signals readiness through startupReady.
                web.Visible = true;
                web.Focus();
                return true;
            } catch {
                return false;
            }
        }
        #endif
        /// <summary>
        /// Switches to the native interface once, and returns early if that has already happened or
        /// the form is gone. Running BOOST discovery and launch are cancelled first, since region
        /// choices come from the page that has stopped.
        /// </summary>
        private void WebRecovery() {
            if (IsDisposed || nativeReady) { return; }
            if (boostDiscoveryCycle != null) { boostDiscoveryCycle.Cancel(); }
            if (boostRegionChoice != null) { boostLaunchCycle.Cancel(); }
            AppLog.Write("Интерфейс", "WebView2 остановился. Включён упрощённый интерфейс.");
            ShowNativeInterface();
        }
        /// <summary>
        /// Sends a typed message to whichever interface is live. Calls from other threads are
        /// re-posted to the UI thread. Errors from BeginInvoke and from posting are swallowed, so a
        /// message can be dropped without notice while the window closes.
        /// </summary>
        private void WebSend(string type, object value) {
            if (IsDisposed) { return; }
            if (InvokeRequired) {
                try { BeginInvoke((Action)(() => WebSend(type, value))); } catch { }
                return;
            }
            // After the fallback, the same message types go to NativeMessage instead of the page.
            if (nativeReady) { NativeMessage(type, value); return; }
            if (web == null || web.CoreWebView2 == null) { return; }
            // Every message is serialized as an object with type and data fields.
            try { web.CoreWebView2.PostWebMessageAsJson(Json.Write(new { type = type, data = value })); } catch { }
        }
        /// <summary>
        /// In native mode the notice becomes a blocking message box, which is skipped entirely in
        /// preview mode; otherwise it is posted to the page.
        /// </summary>
        private void WebNotice(string text) { if (nativeReady) { if (!previewMode) { MessageBox.Show(this, text, "VELSAFEN", MessageBoxButtons.OK, MessageBoxIcon.Information); } } else { WebSend("notice", new { text = text }); } }
        #if REPEAT
        /// <summary>
        /// Does nothing while stopping, and asks for sign-in first when it is required. When the
        /// VPN is off, it first moves to the first catalog server. With an empty catalog that index
        /// throws and only a notice is shown, but Toggle still runs afterwards. The new state is
        /// pushed once Toggle returns.
        /// </summary>
        private async void ToggleFromWeb() { if (stopping) { return; } if (await LoginRequired()) { Notice("Для подключения войдите в аккаунт."); return; } if (!vpn.Active) { try { await MoveToServer(serverCatalog.Servers[0]); } catch (Exception ex) { Notice("Не удалось выбрать запасной сервер: " + ex.Message, true); } } Toggle(); WebSend("state", WebState()); }
        #endif
        /// <summary>
        /// Builds the whole snapshot the page renders. In preview mode the access fields use fixed
        /// sample values, and the expired, login, checking and offline flags are forced to false.
        /// detail shows the reserve message only while connected on reserve, and duration is
        /// formatted as hh:mm:ss. working is true while any stop, download, preference change,
        /// launch or boost stop is running.
        /// </summary>
        private object WebState() { var bot = BotAccess.Shared; return new { homeApps = HomeApplicationsState(), exitAddress = exitAddress, exitAddressStatus = exitAddressStatus, source = preferences.SubscriptionSource, mode = preferences.ConnectionMode, dpiStrategy = DpiConfiguration.Name(vpn.DpiStrategy ?? preferences.DpiStrategy), server = ServerState(), version = AppVersion.Current, installation = new { portable = PortableInstallation }, preview = WebPreview, phase = phase, detail = phase == "connected" && vpn.OnReserve ? vpn.ReserveMessage : description.Text, tcpPing = lastTcpDelay, duration = uptime.Elapsed.ToString("hh\\:mm\\:ss"), history = pingHistory.ToArray(), active = vpn.Active, preparing = connectionPreparation != null, updateBusy = UpdateSessionBusy, working = stopping || downloading || changingPreferences || boostLaunchCycle != null || boostStopping, boostGame = BoostGameState(), boostLaunchingId = boostLaunchingId, boostLaunchMessage = boostLaunchMessage, boostActive = vpn.BoostActive, access = new { savedAt = bot.ProfileDate, expired = !WebPreview && bot.HasExpired, loginRequired = !WebPreview && bot.LoginRequired, checking = !WebPreview && bot.Checking, allowed = WebPreview || bot.Allowed, linked = WebPreview || bot.Linked, title = WebPreview ? "Мой VPN · пример" : bot.Title, expiry = WebPreview ? "До 31.12.2026 · пример" : bot.ExpiryText, devices = WebPreview ? "До 4 устройств · пример" : bot.DeviceText, message = WebPreview ? "" : bot.Message, offline = !WebPreview && bot.Offline }, update = availableRelease == null ? null : availableRelease.Version }; }
        /// <summary>
        /// Summarizes the route lists for the page: entry counts, the first 12 characters of each
        /// list fingerprint, and local timestamps. Fixed placeholder text replaces a timestamp that
        /// is still DateTime.MinValue.
        /// </summary>
        private object WebCatalog() { var catalog = RouteCatalog.Load(null); var status = RouteCatalog.Status(null); return new { domains = RouteCatalog.EntryCount(catalog.Domains), addresses = RouteCatalog.EntryCount(catalog.Addresses), domainVersion = RouteCatalog.Fingerprint(catalog.Domains).Substring(0, 12), addressVersion = RouteCatalog.Fingerprint(catalog.Addresses).Substring(0, 12), updated = catalog.Updated == DateTime.MinValue ? "Ещё не проверяли" : catalog.Updated.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), changed = catalog.ContentChanged == DateTime.MinValue ? "Встроенные списки" : catalog.ContentChanged.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), result = Convert.ToString(status["result"]), checking = RouteCatalog.Checking }; }
        /// <summary>
        /// Preview mode shows the in-memory developer proxy; otherwise the proxy is loaded fresh on
        /// each call.
        /// </summary>
        private object WebDeveloper() { var proxy = previewMode ? previewDeveloper : DeveloperProxy.Load(); return proxy.PublicView(); }
        #if REPEAT
        /// <summary>
        /// Dispatches a page action by case-insensitive name. The first match wins, and an unknown
        /// action returns null. The returned object becomes the data of the response message. Ping,
        /// diagnose and the support checks deliver their real results through separate messages
        /// while they run. toggle starts without being awaited, so its response is sent before the
        /// toggle finishes.
        /// </summary>
        private async Task<object> WebCommand(string action, object payload) {
            // Declining consent closes the window.
            if (string.Equals(action, "consent", StringComparison.OrdinalIgnoreCase)) { Close(); return true; }
            if (string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase)) { await PingServers(); return true; }
            if (string.Equals(action, "open", StringComparison.OrdinalIgnoreCase)) { WebSend("state", WebState()); return true; }
            // Preview mode updates home apps only from the given map; otherwise the async update
            // path runs.
            if (string.Equals(action, "home", StringComparison.OrdinalIgnoreCase)) { if (WebPreview) { return UpdateHomeApplicationsFromMap(payload); } return await UpdateHomeApplications(payload); }
            if (string.Equals(action, "exitLookup", StringComparison.OrdinalIgnoreCase)) { await RefreshAddress(); return true; }
            if (string.Equals(action, "pickRegion", StringComparison.OrdinalIgnoreCase)) { return await WebRegion(payload); }
            if (string.Equals(action, "boostManual", StringComparison.OrdinalIgnoreCase)) { return await ManualBoost(payload); }
            if (string.Equals(action, "boostList", StringComparison.OrdinalIgnoreCase)) { return await WebBoostList(payload); }
            if (string.Equals(action, "boostAdd", StringComparison.OrdinalIgnoreCase)) { return await WebBoostAdd(payload); }
            if (string.Equals(action, "boostRemove", StringComparison.OrdinalIgnoreCase)) { return await WebBoostRemove(payload); }
            if (string.Equals(action, "boostLaunch", StringComparison.OrdinalIgnoreCase)) { return await LaunchBoostGame(payload); }
            // boostChoose and boostCancel answer synchronously because they act on a launch that
            // is already waiting in LaunchBoostGame.
            if (string.Equals(action, "boostChoose", StringComparison.OrdinalIgnoreCase)) { return ChooseBoostLaunchRegion(payload); }
            if (string.Equals(action, "boostCancel", StringComparison.OrdinalIgnoreCase)) { return CancelBoostLaunch(payload); }
            if (string.Equals(action, "boostRedetect", StringComparison.OrdinalIgnoreCase)) { return redetectLaunchRoutes(payload); }
            if (string.Equals(action, "boostStop", StringComparison.OrdinalIgnoreCase)) { return await StopBoostGame(payload); }
            if (string.Equals(action, "steamLibrary", StringComparison.OrdinalIgnoreCase)) { return await SteamGames(false); }
            if (string.Equals(action, "steamRescan", StringComparison.OrdinalIgnoreCase)) { return await SteamGames(true); }
            if (string.Equals(action, "steamFavorite", StringComparison.OrdinalIgnoreCase)) { return await SteamFavorite(payload); }
            if (string.Equals(action, "steamCovers", StringComparison.OrdinalIgnoreCase)) { return await SteamCovers(payload); }
            if (string.Equals(action, "accountOpen", StringComparison.OrdinalIgnoreCase)) { WebOpen("https://account.vpn-service.example"); return true; }
            if (string.Equals(action, "developerRefresh", StringComparison.OrdinalIgnoreCase)) { return (await DeveloperProxy.LoadShared()).PublicView(); }
            if (string.Equals(action, "developerHistory", StringComparison.OrdinalIgnoreCase)) { return (await DeveloperProxy.LoadShared()).PublicView(true); }
            if (string.Equals(action, "login", StringComparison.OrdinalIgnoreCase)) { return await WebLogin(); }
            if (string.Equals(action, "loginCancel", StringComparison.OrdinalIgnoreCase)) { CancelLoginCode(Convert.ToString(payload)); return true; }
            if (string.Equals(action, "toggle", StringComparison.OrdinalIgnoreCase)) { ToggleFromWeb(); return true; }
            if (string.Equals(action, "servers", StringComparison.OrdinalIgnoreCase)) { return await LoadServers(); }
            if (string.Equals(action, "serverUpdate", StringComparison.OrdinalIgnoreCase)) { return await LoadServers(true, true); }
            // Returns null at once; the result arrives later as a diagnose message.
            if (string.Equals(action, "diagnose", StringComparison.OrdinalIgnoreCase)) { await WebDiagnose(); return null; }
            if (string.Equals(action, "supportDiagnose", StringComparison.OrdinalIgnoreCase)) { await WebSupportDiagnose(false); return true; }
            if (string.Equals(action, "supportRetry", StringComparison.OrdinalIgnoreCase)) { await WebSupportDiagnose(true); return true; }
            // Saves the public log text to a file and also returns it to the page.
            if (string.Equals(action, "log", StringComparison.OrdinalIgnoreCase)) { var logged = PublicLogText(); WebSave("VELSAFEN-log.txt", logged); return logged; }
            if (string.Equals(action, "logClear", StringComparison.OrdinalIgnoreCase)) { AppLog.Clear(); return ""; }
            // After clearing, the current report status is written back as the first entry and the
            // log view is refreshed through NativeMessage.
            if (string.Equals(action, "logDelete", StringComparison.OrdinalIgnoreCase)) { AppLog.Clear(); AppLog.Write(vpn.ReportStatus.Source, vpn.ReportStatus.Message); NativeMessage("log", PublicLogText()); return true; }
            if (string.Equals(action, "mode", StringComparison.OrdinalIgnoreCase)) { await SetMode(Convert.ToString(payload)); return true; }
            if (string.Equals(action, "strategy", StringComparison.OrdinalIgnoreCase)) { await SetStrategy(Convert.ToString(payload)); return true; }
            // Any value other than the alternate source selects the primary source. The choice is
            // saved, but the current server stays as it is.
            if (string.Equals(action, "subscription", StringComparison.OrdinalIgnoreCase)) { preferences.SubscriptionSource = Convert.ToString(payload) == SubscriptionSources.Alternate ? SubscriptionSources.Alternate : SubscriptionSources.Primary; preferences.Save(); Notice("Источник доступа изменён. На нём остаётся текущий сервер."); return serverCatalog; }
            if (string.Equals(action, "routes", StringComparison.OrdinalIgnoreCase)) { await RouteMenuAsync(null, EventArgs.Empty); return true; }
            if (string.Equals(action, "select", StringComparison.OrdinalIgnoreCase)) { return await SelectServer(payload); }
            if (string.Equals(action, "setupIgnore", StringComparison.OrdinalIgnoreCase)) { IgnoreLogon(); return true; }
            if (string.Equals(action, "autoStart", StringComparison.OrdinalIgnoreCase)) { await SetLogon(Convert.ToBoolean(payload)); return true; }
            if (string.Equals(action, "install", StringComparison.OrdinalIgnoreCase)) { await InstallDriverAndConnect(); return true; }
            if (string.Equals(action, "update", StringComparison.OrdinalIgnoreCase)) { await DownloadUpdate(); return true; }
            // Flags the updater to run after exit, then closes the window.
            if (string.Equals(action, "updateCheck", StringComparison.OrdinalIgnoreCase)) { LaunchUpdaterAfterExit = true; Close(); return true; }
            return null;
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Starts a cancellable sign-in and stores both its token source and a fresh completion
        /// source that CancelLoginCode can complete. Each login step is forwarded to the page.
        /// Failures are logged with their diagnostics and steps, except the result reported for a
        /// user cancel.
        /// </summary>
        private async Task<bool> WebLogin() { var cycle = new CancellationTokenSource(); loginCycle = cycle; loginResult = new TaskCompletionSource<bool>(); var login = await BotAccess.Shared.Authorize(vpn.Active, cycle.Token, new Action<object>(step => WebSend("login", step))); if (!login.Success && login.Message != "Вход отменён.") { AppLog.Write("VPN", login.Message, login.Diagnostics, login.Steps); } return login.Success; }
        #endif
        #if REPEAT
        private async void RunWebLogin() { await WebLogin(); WebSend("state", WebState()); }
        #endif
        #if REPEAT
        /// <summary>
        /// Cancels only when code matches the service's active login, so a stale cancel from the
        /// page does nothing. The fields are copied to locals first, so a login started in the
        /// meantime is not touched. The pending result is then completed with false.
        /// </summary>
        private async void CancelLoginCode(string code) { var cycle = loginCycle; var request = loginResult; if (cycle != null && Convert.ToString(vpn.ActiveLogin) == code) { cycle.Cancel(); await VpnService.CancelLoginAsync(); if (request != null) { request.TrySetResult(false); } } }
        #endif
        #if REPEAT
        /// <summary>
        /// Runs the support checklist and streams its progress: each callback replaces one step by
        /// index and sends the compacted list. retry or an active VPN sets the second Run argument,
        /// and reused tells the page that the active connection is reused rather than retested. The
        /// stop message passes through unchanged, while other errors get a prefix.
        /// </summary>
        private async Task WebSupportDiagnose(bool retry) {
            var cycle = new CancellationTokenSource(); diagnosticCycle = cycle;
            try { var steps = DiagnosticChecklist.Start(!vpn.Active);
                var diagnostic = await Diagnostics.Run(vpn.DpiStrategy ?? preferences.DpiStrategy, vpn.Active || retry, vpn.PolicyNodes, vpn.Active, cycle.Token, false, (index, diagnosticStep) => { steps[index] = diagnosticStep; WebSend("supportDiagnose", new { steps = CompactSupportChecklist(steps), reused = vpn.Active && !retry });
                }); WebSend("supportDiagnose", new { diagnostic = diagnostic, steps = CompactSupportChecklist(diagnostic.Steps) });
            } catch (Exception ex) { WebSend("supportDiagnose", new { error = ex.Message == "Проверка остановлена." ? ex.Message : "Не удалось выполнить проверку: " + ex.Message }); } }
        #endif
        #if REPEAT
        /// <summary>
        /// Fetches credentials, parses them into policy nodes and runs the full diagnostic, using
        /// the classic strategy when none is active. Errors are sent as a diagnose message, with
        /// the same stop-message rule as the support check.
        /// </summary>
        private async Task WebDiagnose() {
            var cycle = new CancellationTokenSource(); diagnosticCycle = cycle;
            try { var credentials = await ConnectionControl.FetchCredentials(cycle.Token); var config = ConfigCodec.Parse(credentials.Raw);
                var diagnostic = await Diagnostics.Run(vpn.DpiStrategy ?? DpiConfiguration.Classic, vpn.Active, config.NodesByPolicy(), vpn.Active, cycle.Token); WebSend("diagnose", diagnostic); } catch (Exception ex) { WebSend("diagnose", new { error = ex.Message == "Проверка остановлена." ? ex.Message : "Не удалось загрузить проверку: " + ex.Message }); } }
        #endif
        /// <summary>
        /// Tears down everything the web interface started. The startup completion sources are
        /// cancelled so that StartWeb's wait ends and it returns false, and the pending login is
        /// completed with false. The view itself is disposed last, after everything that uses it
        /// has been cancelled.
        /// </summary>
        private void DisposeWeb() {
            if (boostLaunchCycle != null) { boostLaunchCycle.Cancel(); }
            if (exitAddressCycle != null) { exitAddressCycle.Cancel(); }
            if (connectionPingCycle != null) {
                connectionPingCycle.Cancel(); }
            CancelTargetDiagnostics(); if (targetDiagnosticForm != null) {
                targetDiagnosticForm.Dispose(); } if (startupReady != null) { startupReady.TrySetCanceled(); }
            if (startupPainted != null) { startupPainted.TrySetCanceled(); }
            if (startupSplash != null) { startupSplash.Dispose(); }
            if (serverPingCycle != null) { serverPingCycle.Cancel(); } if (webTimer != null) { webTimer.Dispose(); }
            if (loginCycle != null) { loginCycle.Cancel(); }
            if (loginResult != null) { loginResult.TrySetResult(false); }
            if (diagnosticCycle != null) { diagnosticCycle.Cancel(); }
            if (web != null) { web.Dispose(); } }
        /// <summary>
        /// Completes the region choice a launch is waiting on. The request id must match the
        /// current launch, and the launch must still be waiting and not cancelled; otherwise the
        /// choice is rejected as stale.
        /// </summary>
        private object ChooseBoostLaunchRegion(object payload) {
            var values = Json.Read(Json.Write(payload));
            var request = Convert.ToString(values.ContainsKey("id") ? values["id"] : null);
            var route = Convert.ToString(values.ContainsKey("route") ? values["route"] : null);
            if (request != boostLaunchRequestId || boostRegionChoice == null ||
                boostLaunchCycle.IsCancellationRequested) {
                throw new InvalidOperationException(
                    "Выбор маршрута устарел. Запустите BOOST ещё раз.");
            }
            // Only routes from the offered options are accepted. TrySetResult fails when the
            // choice has already been completed or cancelled, and that also rejects the choice.
            var selected = boostRegionOptions.FirstOrDefault(entry =>
                entry != null && entry.Endpoint.Id == route);
            if (selected == null || !boostRegionChoice.TrySetResult(selected)) {
                throw new InvalidOperationException("Этот маршрут недоступен.");
            }
            return true;
        }
        #if REPEAT
        /// <summary>
        /// Awaits the page's choice. Cancelling the launch cancels the pending choice, so the await
        /// throws and the launch's cancellation handler runs; if cancelling throws, null is set
        /// instead, which the caller treats as a cancelled choice. The registration is disposed
        /// when the wait ends.
        /// </summary>
        private async Task<AutoRouteChoice> WaitForBoostRegion(
            AutoRouteChoice[] options, Action<object> report, CancellationTokenSource cycle) {
            using (var registration = cycle.Token.Register(() => {
                try { boostRegionChoice.TrySetCanceled(cycle.Token); }
                catch { boostRegionChoice.TrySetResult(null); }
            })) { return await boostRegionChoice.Task; }
        }
        #endif
        /// <summary>
        /// A missing id cancels whatever launch is running, while a given id cancels only when it
        /// matches the current request. Always returns true, even when nothing was running.
        /// </summary>
        private object CancelBoostLaunch(object payload) {
            var values = payload == null ? new Dictionary<string, object>() :
                Json.Read(Json.Write(payload));
            if (boostLaunchCycle != null) {
                string id = values.ContainsKey("id") ? Convert.ToString(values["id"]) : null;
                if (id == null || id == boostLaunchRequestId) { boostLaunchCycle.Cancel(); }
            }
            return true;
        }
        /// <summary>
        /// Stores the message so that WebState carries it as boostLaunchMessage, reports the phase
        /// and message as a launch event, then pushes the full state so the page sees both.
        /// </summary>
        private void LaunchStage(Action<object> report, string stage, string message) {
            boostLaunchMessage = message;
            report(new { phase = stage, message = message });
            WebSend("state", WebState());
        }
        #if REPEAT
        /// <summary>
        /// Tries the region's alternative endpoints in order and keeps the first one that
        /// qualifies. For the auto-select launch id, each candidate is probed and its traffic
        /// disturbance measured before AutoRoutePicker.Qualified decides. Each attempt is reported
        /// with its position, such as nodeIndex 2 of total 3. If none qualifies, the failure is
        /// logged and an exception ends the launch. A passing check sets the node count that the
        /// connection uses.
        /// </summary>
        private async Task<AutoRouteChoice> CheckManualLaunchRoute(
            BoostEndpoint endpoint, BoostConfiguration config, Action<object> report,
            CancellationToken token) {
            var alternatives = ConnectionRegionCatalog.AlternativesFor(endpoint);
            AutoRouteCheck check = null;
            BoostEndpoint selected = endpoint;
            for (int option = 0; option < alternatives.Length; option++) {
                token.ThrowIfCancellationRequested();
                selected = alternatives[option];
                var candidate = new AutoRouteCheck(selected) {
                    NodeIndex = option + 1, Total = alternatives.Length
                };
                check = boostLaunchingId == BoostConfiguration.AutoSelectId ?
                    await AutoRouteProbe.Check(candidate,
                        vpn.DpiStrategy ?? preferences.DpiStrategy, vpn.Active, config,
                        delegate(object value) { report(value); }, token) :
                    candidate;
                double? disturbance = boostLaunchingId == BoostConfiguration.AutoSelectId ?
                    await BoostTrafficMonitor.Measure(selected, token) : null;
                bool qualified = AutoRoutePicker.Qualified(candidate, check, disturbance,
                    boostLaunchingId == BoostConfiguration.AutoSelectId);
                check.Failed = !qualified;
                report(new {
                    activity = selected.Id,
                    recommended = selected.Id + "|" + (check.Failed ? "FAIL" : "NATIVE_OK"),
                    status = check.Failed ? "ALT_FAILED" : "OPTIMAL",
                    reason = check.Failed ? "loaded-check-failed" : "native-ok",
                    routeTest = new Dictionary<string, object> {
                        { "nodeIndex", option + 1 },
                        { "total", alternatives.Length },
                        { "summary", Convert.ToString(check.Summary) ?? "" }
                    }
                });
                // Stops at the first route that passes, so later alternatives are never tested.
                if (!check.Failed) { break; }
            }
            if (check == null) { throw new InvalidOperationException("У выбранного региона нет доступного маршрута."); }
            if (check.Failed) {
                AppLog.Write("VPN", "BOOST не подтвердил полноценную нагрузку ни на одном доступном маршруте выбранного региона.",
                    Convert.ToString(check.Summary) ?? "");
                throw new InvalidOperationException("У выбранного региона нет маршрута с подтверждённой полноценной нагрузкой.");
            }
            vpn.TransferredNodeCount = check.Nodes;
            return new AutoRouteChoice(selected, check);
        }
        #endif
        /// <summary>
        /// Recreates the game session for a boost that is already active in the service but has no
        /// reserved session here. The game is matched from the applied preferences: by Steam id
        /// first, otherwise by an installed game whose directory holds a boost application path.
        /// Without a match, the session uses manual as its id and the executable name as its title,
        /// or a generic title when only a Steam id is known. Reporting and learning then start as
        /// they do after a launch.
        /// </summary>
        private void AdoptActiveBoost() {
            if (boostGameSession.Reserved || !vpn.BoostActive) { return; }
            var applied = vpn.AppliedPreferences ?? preferences;
            var id = applied.BoostSteamGames.FirstOrDefault();
            var installed = SteamLibrary.Read(false).FirstOrDefault(game =>
                game.Id == id || (id == null &&
                applied.BoostApplications.Any(path =>
                    GameDetector.IsWithin(path, game.Directory))));
            if (installed != null) {
                id = installed.Id; boostGameSession.Begin(id, installed.Title);
            } else {
                boostGameSession.Begin(id ?? "manual",
                    id == null ? Path.GetFileNameWithoutExtension(
                        applied.BoostApplications.FirstOrDefault() ?? "Игра") : "Игра Steam");
            }
            boostGameSession.Started(vpn.HasBoostWorker);
            vpn.BeginGameReport(boostGameSession.Title);
            StartBoostLearning();
        }
        /// <summary>
        /// Multipath view used in preview. A second path must share the first route's multipath key
        /// and exit but use a different entry. Without one, or when the first route is not
        /// multipath-ready, a disabled result with zero healthy paths is returned. Returns null
        /// when multipath is off.
        /// </summary>
        private object PreviewMultipathState() {
            if (!preferences.BoostMultipath) { return null; }
            var first = previewBoost.Endpoint(preferences.BoostRoute);
            var second = first == null ? null : previewBoost.Endpoints
                .FirstOrDefault(entry => entry.MultipathReady &&
                    entry.MultipathKey == first.MultipathKey &&
                    AutoRoutePicker.Exit(entry) == AutoRoutePicker.Exit(first) &&
                    entry.EntryId != first.EntryId);
            if (first == null || !first.MultipathReady || second == null) {
                return new { enabled = false, healthy = 0,
                    reason = "Второй путь недоступен. Игра использует один проверенный маршрут." };
            }
            return new { enabled = true, healthy = 2, primary = first.Id, secondary = second.Id };
        }
        /// <summary>
        /// Adopts an already active boost first, so it shows up even when this window did not
        /// launch it, and returns null when no session is reserved. Route details come from the
        /// applied preferences, or from local preferences in preview mode or when nothing has been
        /// applied.
        /// </summary>
        private object BoostGameState() {
            AdoptActiveBoost();
            var active = WebPreview ? preferences :
                vpn.AppliedPreferences ?? preferences;
            if (!boostGameSession.Reserved) { return null; }
            return new { id = boostGameSession.Id, title = boostGameSession.Title,
                starting = boostGameSession.Starting, stopping = boostGameSession.Stopping,
                connected = WebPreview || vpn.BoostActive,
                route = active.BoostRoute,
                location = BoostConfiguration.Name(active),
                automatic = active.BoostAutoSelect,
                multipath = WebPreview ? PreviewMultipathState() :
                    vpn.BoostMultipathState,
                selection = activeAutoRoute == null ? null : activeAutoRoute.PublicView(),
                regionFix = boostGameSession.RegionFix == null ? null :
                    boostGameSession.RegionFix.PublicView() };
        }
        /// <summary>
        /// Clears both boost lists on the object returned by Clone, not on source. The result is
        /// used to re-apply the current settings with the boost rules removed.
        /// </summary>
        private static Preferences WithoutBoost(Preferences source) {
            Preferences copy = source.Clone();
            copy.BoostApplications.Clear();
            copy.BoostSteamGames.Clear();
            return copy;
        }
        #if REPEAT
        /// <summary>
        /// Stops the boosted games and confirms they are gone. After the first stop it waits up to
        /// 7000 ms for their paths to disappear. If any came back or are still counted, it stops
        /// them once more, and it throws if processes still remain. With AutoBoost off, any failure
        /// also clears the boost in the service before the exception is rethrown. With AutoBoost
        /// on, the filter is false and the exception passes through unchanged.
        /// </summary>
        private async Task ClearBoostPolicy() {
            try {
                var removed = await BoostProcessMonitor.Stop(preferences.BoostApplications,
                    preferences.BoostSteamGames);
                int restarted = await BoostProcessMonitor.WaitForGonePathsAsync(removed,
                    7000);
                int remaining = await BoostProcessMonitor.CountAsync(
                    preferences.BoostApplications, preferences.BoostSteamGames);
                if (restarted > 0 || remaining > 0) {
                    AppLog.Write("BOOST",
                        "Игра, выбранная для BOOST, была перезапущена; остановка повторена.");
                    await BoostProcessMonitor.Stop(preferences.BoostApplications,
                        preferences.BoostSteamGames);
                    remaining = await BoostProcessMonitor.CountAsync(
                        preferences.BoostApplications, preferences.BoostSteamGames);
                }
                if (remaining > 0) {
                    AppLog.Write("BOOST",
                        "После остановки выбранной игры контролируемый процесс всё ещё найден.",
                        "Items: " + remaining);
                    throw new InvalidOperationException(
                        "Игра ещё работает. BOOST не выключен.");
                }
            } catch when (!preferences.AutoBoost) {
                await VpnService.ClearBoostAsync();
                throw;
            }
        }
        #endif
        /// <summary>
        /// Reads an optional id from the payload; a missing payload or id passes null to
        /// StopBoostSession.
        /// </summary>
        private Task<object> StopBoostGame(object payload) {
            var values = payload == null ? new Dictionary<string, object>() :
                Json.Read(Json.Write(payload));
            return StopBoostSession(Convert.ToString(
                values.ContainsKey("id") ? values["id"] : null));
        }
        #if REPEAT
        /// <summary>
        /// Ends the game session and removes the boost routing, returning null when the session
        /// reports nothing to stop. While this runs, boostStopping marks the state as working. The
        /// flag is reset and the state pushed again even when stopping fails.
        /// </summary>
        private async Task<object> StopBoostSession(string id) {
            var session = boostGameSession.Stop(id);
            if (session == null) { return null; }
            boostStopping = true;
            WebSend("state", WebState());
            try {
                if (vpn.Active) {
                    await ClearBoostPolicy();
                    // While the VPN is still boosting, the settings are re-applied without the
                    // boost lists. If that fails, the previous policy is restored and the error is
                    // thrown.
                    if (vpn.BoostActive) {
                        var config = vpn.AppliedConfig ?? await ConnectionControl.ParseConfiguration(preferences.BoostMode);
                        var result = await vpn.Apply(WithoutBoost(vpn.AppliedPreferences ?? preferences), config, phase == "paused");
                        if (!result.Success) { await Session.RestorePolicy(vpn, vpn.AppliedPreferences ?? preferences, config, phase == "paused"); throw new InvalidOperationException(result.Message); }
                    }
                } else if (preferences.BoostApplications.Count + preferences.BoostSteamGames.Count > 0) {
                    // With the VPN off, processes are still stopped whenever any boost targets are
                    // configured.
                    await ClearBoostPolicy();
                }
                AppLog.Write("BOOST", "Игра остановлена, BOOST выключен.", session.Title);
                return new { id = session.Id, title = session.Title };
            } finally {
                boostStopping = false;
                WebSend("state", WebState());
            }
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Called with a VPN generation while game activity is checked. Once the session's exit is
        /// due, it stops the session, unless a launch or a stop is already running. If the VPN
        /// generation has moved past the given one by the time the stop finishes, activity and
        /// notices are left alone. Otherwise activity is cleared, and the exit notices are set when
        /// something was stopped.
        /// </summary>
        internal async Task ObserveBoostExit(long generation, BoostGameActivity activity,
            DateTime now) {
            string id = boostGameSession.ExitDue(now);
            if (id == null || boostLaunchingId != null || boostStopping) { return; }
            var stopped = await StopBoostSession(id);
            if (generation < vpn.Generation) { return; }
            activity.Clear();
            if (stopped != null) {
                vpn.SetBoostNotice(BoostGameSession.ExitNotice);
                vpn.SetPolicyNotice("Выбранная игра закрыта. Обычные правила VPN возвращены.");
            }
        }
        #endif
        internal SteamCoverCache PreviewSteamCovers { get; set; }
        /// <summary>
        /// Created lazily. Preview mode passes a null path; otherwise the state file is
        /// steam-library.json in the storage folder.
        /// </summary>
        private SteamLibraryState SteamState { get { return steamState ??
            (steamState = new SteamLibraryState(WebPreview ? null : Path.Combine(Storage.Folder, "steam-library.json"))); } }
        #if REPEAT
        /// <summary>
        /// Scans on the thread pool, and refresh is passed through to the state builder.
        /// </summary>
        private async Task<object> SteamGames(bool refresh) {
            var scan = await Task.Run(() => SteamLibrary.Scan(true));
            return SteamState.State(scan, false, refresh);
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Accepts either a dictionary with a favorite flag or a bare value, and a null payload
        /// means false. This path reads the library rather than scanning it.
        /// </summary>
        private async Task<object> SteamFavorite(object payload) {
            bool favorite = payload != null && Convert.ToBoolean(payload is Dictionary<string, object> dict && dict.ContainsKey("favorite") ? dict["favorite"] : payload);
            var scan = await Task.Run(() => SteamLibrary.Read());
            return SteamState.State(scan, favorite);
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Loads covers for a list of ids or for a single id, dropping blank entries from an ids
        /// list; load defaults to true when it is absent. Preview mode keeps one cache in a preview
        /// folder for the life of the form, while other modes create a new cache per call. Results
        /// are keyed by id and rely on Task.WhenAll keeping input order, so a repeated id keeps its
        /// last result.
        /// </summary>
        private async Task<object> SteamCovers(object payload) {
            var values = payload is Dictionary<string, object> ? (Dictionary<string, object>)payload :
                new Dictionary<string, object>();
            bool allowLoad = !values.ContainsKey("load") || Convert.ToBoolean(values["load"]);
            var ids = values.ContainsKey("ids") && values["ids"] is System.Collections.IEnumerable
                ? ((System.Collections.IEnumerable)values["ids"]).Cast<object>()
                    .Select(item => Convert.ToString(item)).Where(item => !String.IsNullOrWhiteSpace(item)).ToArray()
                : new[] { Convert.ToString(values.ContainsKey("id") ? values["id"] : null) };
            var cache = WebPreview ? (PreviewSteamCovers ?? (PreviewSteamCovers = new SteamCoverCache(
                Path.Combine(Storage.Folder, "steam-preview-covers")))) : new SteamCoverCache();
            var covers = await Task.WhenAll(ids.Select(id => cache.Covers(id, allowLoad)));
            var result = new Dictionary<string, object>();
            for (int i = 0; i < ids.Length; i++) { result[ids[i]] = covers[i]; }
            return result;
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Runs a whole BOOST launch for one request: it resolves the executable, starts the game,
        /// finds or asks for a region, confirms the route, connects with boost policy and waits for
        /// the game's processes. Launch state lives in shared fields such as boostLaunchCycle,
        /// boostLaunchingId and boostRegionChoice, which the region and cancel commands act on. The
        /// outer finally resets all of them. Cancellation returns a cancelled result, and other
        /// failures clear the boost policy and return a message instead of throwing.
        /// </summary>
        private async Task<object> LaunchBoostGame(object payload) {
            var values = Json.Read(Json.Write(payload));
            string id = Convert.ToString(values.ContainsKey("id") ? values["id"] : null);
            var config = await ConnectionControl.ParseConfiguration(preferences.BoostMode);
            // A requested endpoint marks the launch as manual. Auto selection is read separately
            // from the payload, so both can be set.
            var endpoint = AutoRouteProbe.RequestedEndpoint(values, preferences.BoostRoute);
            bool manual = endpoint != null;
            bool autoSelect = AutoRouteProbe.AutomaticSelection(values);
            bool preserve = preferences.BoostPreserve;
            // The manual id takes its path from the payload, while Steam ids resolve their
            // applications through the library state.
            var source = id == BoostConfiguration.ManualId ? new[] {
                Convert.ToString(values.ContainsKey("path") ? values["path"] : null) } :
                await SteamState.Applications(id, preferences.BoostApplications, preserve);
            var launcher = id == BoostConfiguration.ManualId ? source.FirstOrDefault() : null;
            // A manual launch with no path asks for a file. If the resolved list comes back empty,
            // the picked file itself is used.
            if (id == BoostConfiguration.ManualId && launcher == null) {
                launcher = FileDialogs.OpenFile(this, "Запуск игры через VELSAFEN BOOST",
                    "Исполняемые файлы|*.exe|Все файлы|*.*");
                if (launcher != null) {
                    source = new[] { launcher }; source = await SteamState.Applications(id,
                        source.Where(path => !preferences.BoostApplications.Contains(path)), preserve);
                    if (source.Length == 0) { source = new[] { launcher }; }
                }
            }
            if (source.Length == 0) { throw new InvalidOperationException("Выберите файл запуска."); }
            string executable = BoostProcessMonitor.ExecutablePath(source[0]);
            var detection = await Task.Run(() => GameDetector.DetectAtPath(executable));
            // When no game is detected but the configured game MTU is at least 1200, a fixed game
            // family is assumed; otherwise an undetected executable is refused.
            if (detection == null && preferences.GameMtu >= 1200) { detection = GameFamilies.Fortnite; }
            if (detection == null) { throw new InvalidOperationException("Можно запускать только подтверждённую игру."); }
            var permission = GameLaunchPermission.MayStart(id, detection != null);
            if (!permission.Allowed) { throw new InvalidOperationException(permission.WarningText); }
            // The mode reader is closed before the launch begins. The new token source is stored
            // so that boostCancel, WebRecovery and DisposeWeb can cancel this launch.
            await Session.CloseModeReader(false); boostLaunchCycle = new CancellationTokenSource();
            var cycle = boostLaunchCycle; var endpoints = new List<BoostEndpoint>(); var selectedEndpoint = endpoint;
            var telemetry = new StringBuilder(); string temporaryApplication = null;
            var activity = new BoostGameActivity();
            // Setting boostLaunchingId before pushing the state lets the page show this game as
            // launching.
            boostLaunchingId = id; WebSend("state", WebState());
            // Launch events go to the service, and its state is notified only when
            // RecordBoostLaunchEvent returns true.
            void report(object value) { if (vpn != null && vpn.RecordBoostLaunchEvent(value)) { vpn.NotifyState(); } }
            try {
                LaunchStage(report, "start", "Запускаю выбранную игру.");
                string launchExecutable = executable;
                // Without a chosen endpoint, the detected game's first process executable is used
                // instead of the given one when it differs and passes the candidate probe.
                if (selectedEndpoint == null) {
                    string selected = BoostProcessMonitor.ExecutablePath(detection == null ?
                        source[0] : ((System.Collections.IEnumerable)detection.Processes).Cast<string>().First());
                    if (!String.Equals(selected, executable, StringComparison.OrdinalIgnoreCase) &&
                        await AutoRouteCandidateChecker.Probe(selected, cycle.Token)) { launchExecutable = selected; }
                }
                string launchArguments;
                // An official launch session can supply a temporary directory and executable,
                // which are launched with fixed online-service arguments. Otherwise the arguments
                // are assembled, or set to the no-firewall set. Other instances are then stopped,
                // except the paths in source and the temporary directory, sparing the session's
                // monitored process.
                using (var official = BoostLaunchSession.Begin(launchExecutable,
                    detection == null, cycle.Token)) {
                    if (official.Ready) {
                        temporaryApplication = official.Directory;
                        launchExecutable = official.Executable;
                        launchArguments = BoostLaunchSession.OnlineServicesArguments;
                        source[0] = launchExecutable;
                        if (detection == null) { detection = GameDetector.DetectAtPath(launchExecutable); }
                    } else {
                        launchArguments = official.Available ? LaunchArguments.Assemble(cycle.Token) :
                            LaunchArguments.NoFirewall;
                    }
                    await BoostProcessMonitor.StopExcept(launchExecutable,
                        source.Concat(new[] { temporaryApplication }).Where(path => path != null).ToArray(),
                        official.MonitoredPid);
                }
                // With no region chosen yet, the game starts now, and the loop below waits for its
                // processes before routes are chosen.
                if (selectedEndpoint == null) {
                    LaunchStage(report, "choice", "BOOST проверяет маршруты без дополнительного туннеля.");
                    activity.Begin("launch-" + id + "-" + Environment.TickCount,
                        detection == null ? Path.GetFileNameWithoutExtension(source[0]) : detection.Name);
                    var detected = detection;
                    // Launched processes are registered with the monitor, attempts are recorded,
                    // and window handles are passed to BackgroundLaunch.Hide under the launch
                    // token.
                    var launched = LaunchArguments.LaunchDetailed(launchExecutable, launchArguments,
                        process => BoostProcessMonitor.RegisterLaunched(process,
                            source, () => detected),
                        ApplicationLaunchAttempts.RecordProcess,
                        handle => BackgroundLaunch.Hide(handle, cycle.Token, false));
                    if (!launched.Succeeded) {
                        await BoostProcessMonitor.StopExcept(launchExecutable,
                            source.Concat(new[] { temporaryApplication }).Where(path => path != null).ToArray());
                        throw new InvalidOperationException(ApplicationLaunchAttempts.Summary(launched));
                    }
                    int launchedPid = launched.Process.Id, started = Environment.TickCount;
                    // Polls every 450 ms until game processes appear, also counting processes of
                    // the registered dependency. If the launched process has exited, nothing is
                    // tracked and more than 30000 ms have passed, the game is stopped and the
                    // launch fails.
                    while (!cycle.Token.IsCancellationRequested) {
                        await BoostProcessMonitor.Snapshot(source, activity, detected);
                        if (activity.HasProcesses) { break; }
                        var dependency = BoostProcessMonitor.RegisteredProcess(launchedPid);
                        if (dependency != null && !dependency.HasExited) {
                            await BoostProcessMonitor.Snapshot(
                                new[] { dependency.ProcessName + ".exe" }, activity);
                        }
                        if (launched.Process.HasExited && activity.Count == 0 &&
                            Environment.TickCount - started > 30000) {
                            await BoostProcessMonitor.Stop(source);
                            if (temporaryApplication != null) {
                                await BoostProcessMonitor.WaitForGonePathsAsync(
                                    new[] { temporaryApplication + "\\" }, 2500);
                            }
                            throw new InvalidOperationException("Игра была запущена не через BOOST. Активный BOOST выключен.");
                        }
                        await Task.Delay(450, cycle.Token);
                    }
                    if (activeAutoRoute != null && activity.HasProcesses) {
                        activity.Download = ProcessNetworkMonitor.Session(activity.ProcessIds,
                            activeAutoRoute.Adapter);
                    }
                }
                // The list starts empty or holds the requested endpoint. Entries whose endpoint
                // contains a colon are dropped when the game's processes need a lower MTU, and
                // relay routes are dropped for a manual launch without auto selection.
                endpoints = selectedEndpoint == null ? new List<BoostEndpoint>() : new List<BoostEndpoint> { selectedEndpoint };
                if (await Task.Run(() => detection != null && GameDetector.HasLowerMtu(detection.Processes, preferences.GameMtu))) {
                    endpoints.RemoveAll(entry => entry.Endpoint.Contains(':'));
                }
                if (!autoSelect && manual) { endpoints.RemoveAll(entry => entry.HasRelay); }
                // An empty list means a region still has to be found: auto selection discovers
                // one, and otherwise the user must pick.
                if (endpoints.Count == 0) {
                    bool discovering = autoSelect;
                    LaunchStage(report, discovering ? "discover" : "choice",
                        discovering ? "BOOST подбирает лучший маршрут по проверке игры." :
                        "Нужно выбрать регион перед запуском матча.");
                    var discoveryProcesses = new List<BoostProcessWatch>();
                    if (discovering && detection != null) {
                        discoveryProcesses.AddRange(detection.Processes.Select(
                            process => BoostProcessWatch.Named(process)));
                    }
                    // Traffic of the named game processes is watched during discovery, and
                    // boostDiscoveryCycle lets WebRecovery cancel it.
                    using (var discoveryMonitor = BoostTrafficMonitor.Start(selectedEndpoint,
                          cycle.Token, 1, discoveryProcesses.ToArray())) {
                        boostDiscoveryCycle = cycle;
                        // Only options with a usable path are kept, at most five of them.
                        var options = (await ConnectionRegions.Prepare(delegate() {
                            LaunchStage(report, discovering ? "discover" : "choice",
                                discovering ? "Ищу игровые точки по матчмейкингу и текущим соединениям." :
                                "Сканирую регионы по матчмейкингу.");
                        })).Where(entry => entry.Endpoint.HasUsablePath).Take(5).ToArray();
                        boostDiscoveryCycle = null;
                        if (vpn != null) { vpn.GameReport.Add("launch-scan", options.Length); }
                        // A missing matchmaking panel ends the launch with an error, after the
                        // last stage text has been shown.
                        if (ConnectionRegions.Panel == null) {
                            LaunchStage(report, discovering ? "discover" : "choice",
                                discovering ? "Подходящий маршрут не найден." :
                                "Список регионов по матчмейкингу ещё не загружен.");
                            throw new InvalidOperationException(discovering ?
                                "Не удалось подобрать подходящий маршрут." :
                                "Регионы по матчмейкингу ещё загружаются. Обновите список и выберите регион.");
                        }
                        AutoRouteChoice chosen;
                        // One option, or several options that share one exit, need no choice from
                        // the user. Auto selection still runs the fallback collector; a checked
                        // choice from it replaces the first option and sets the node count.
                        if (options.Length == 1 || AutoRoutePicker.DistinctExitCount(options) == 1) {
                            chosen = options[0];
                            if (discovering) {
                                var checkedChoice = await AutoRouteFallbackCollector.Collect(
                                    options, vpn != null && vpn.Active, detection,
                                    vpn.DpiStrategy ?? preferences.DpiStrategy,
                                    delegate(object value) { report(value); }, cycle.Token,
                                    preferences.GameMtu);
                                if (checkedChoice != null) {
                                    chosen = checkedChoice;
                                    selectedEndpoint = checkedChoice.Endpoint;
                                    endpoints = new List<BoostEndpoint> { selectedEndpoint };
                                    vpn.TransferredNodeCount = ((AutoRouteCheck)chosen.Metrics).Nodes; }
                            }
                        }
                        else {
                            // Several exits are offered to the page, with the title and each
                            // route's public view, and the launch waits for boostChoose or for
                            // cancellation.
                            LaunchStage(report, "region", "Выберите регион для игры.");
                            boostRegionOptions = options;
                            boostRegionChoice = new TaskCompletionSource<AutoRouteChoice>();
                            report(new {
                                activity = boostLaunchingId, title = detection == null ?
                                    boostGameSession.Title : detection.Name,
                                count = options.Length,
                                routes = options.Select(entry => entry.PublicView()).ToArray()
                            });
                            WebSend("state", WebState());
                            chosen = await WaitForBoostRegion(options, report, cycle);
                        }
                        // A null choice returns a cancelled result, and the outer finally still
                        // resets the launch fields.
                        if (chosen == null) {
                            LaunchStage(report, "choice", "Выбор региона отменён.");
                            return new { cancelled = true, message = "Запуск BOOST отменён." };
                        }
                        endpoints = new List<BoostEndpoint> { chosen.Endpoint };
                        selectedEndpoint = chosen.Endpoint;
                        // Before connecting, waits up to 12000 ms for the game paths and 6000 ms
                        // for the launcher paths seen when discovery started to go away.
                        await BoostProcessMonitor.WaitForGonePathsAsync(
                            discoveryMonitor.InitialGamePaths, 12000);
                        await BoostProcessMonitor.WaitForGonePathsAsync(
                            discoveryMonitor.InitialLauncherPaths, 6000);
                    }
                }
                // The chosen endpoint is replaced by its fallback connection route for the
                // detected game.
                if (selectedEndpoint != null) {
                    selectedEndpoint = await FallbackConnectionRoute.Create(selectedEndpoint, detection);
                    endpoints = new List<BoostEndpoint> { selectedEndpoint };
                }
                // A second traffic monitor runs through the connection phase and is disposed in
                // the inner finally.
                var checkMonitor = BoostTrafficMonitor.Start(selectedEndpoint, cycle.Token, 480);
                AutoRouteChoice activeChoice = null;
                try {
                    // Without a parsed config, one is built from the first endpoint's URL, and its
                    // node count becomes the transferred node count.
                    var reportedRoute = selectedEndpoint; var reportedConfig = config ??
                        ConnectionConfig.Velsafen(Convert.ToString(endpoints[0].Url.AbsoluteUri));
                    vpn.TransferredNodeCount = reportedConfig.Nodes.Count;
                    bool launching = activity.HasProcesses;
                    LaunchStage(report, launching || autoSelect || !vpn.Active || reportedRoute != null ? "preparing" : "route",
                        autoSelect || reportedRoute != null || !vpn.Active ? "VELSAFEN готовится к игре." : "VELSAFEN подключается к выбранному региону.");
                    // While the VPN is active, waits up to 45 seconds for BoostSettlement to
                    // confirm before the policy changes.
                    if (vpn.Active) { await BoostSettlement.Confirm(checkMonitor, delegate() {
                        LaunchStage(report, "route", "Жду спокойного окна и собираю подтверждённые матчмейкинговые ссылки.");
                    }, TimeSpan.FromSeconds(45)); }
                    // While the game is not yet running, the route target is asserted first.
                    if (!launching) { await AutoRouteCandidateChecker.AssertTarget(reportedRoute, cycle.Token); }
                    // The stage names in the progress callback depend on whether the VPN is active
                    // and whether the game is already running. The running service is passed in
                    // only when game processes already exist.
                    var result = await Session.Connect(preferences,
                        delegate(string message) {
                            LaunchStage(report, vpn.Active ? "applying" :
                                launching || !vpn.Active ? "preparing" : "connect", message);
                        },
                        cycle.Token, endpoints, activity.HasProcesses ? vpn : null,
                        selectedEndpoint, reportedConfig);
                    if (!result.Success) { throw new InvalidOperationException(result.Message); }
                    // A cancel that arrives after a successful connect clears the boost policy,
                    // and disconnects only if this connect changed the connection.
                    if (cycle.Token.IsCancellationRequested) {
                        await ClearBoostPolicy(); if (result.Changed) { await Session.Disconnect(); }
                        LaunchStage(report, "cancel", "Запуск остановлен до начала игры.");
                        return new { cancelled = true, message = "Запуск BOOST отменён." };
                    }
                    // Checks for game processes every 500 ms. After 30000 ms without any, the
                    // boost policy is cleared, the timeout is recorded for diagnostics, and a
                    // message is returned without throwing.
                    int started = Environment.TickCount;
                    while (!cycle.Token.IsCancellationRequested) {
                        await Task.Delay(500, cycle.Token); await BoostProcessMonitor.Snapshot(source, activity);
                        if (activity.HasProcesses) { break; }
                        if (Environment.TickCount - started > 30000) {
                            await ClearBoostPolicy();
                            AppLog.Write("BOOST", "Выбранная игра не появилась за 30 секунд. Активный BOOST выключен.");
                            telemetry.AppendLine("code=runtime reason=process-timeout");
                            AppDiagnosticContext.Write("game-launch", telemetry.ToString());
                            activity.Stop();
                            return new { message = "Игра не появилась. Активный BOOST выключен." };
                        }
                    }
                    activity.Stop();
                } finally {
                    // Always stops activity collection and disposes the check monitor. The region
                    // fields are cleared here only when boostRegionOptions matches the value
                    // derived from activeChoice.
                    activity.Stop();
                    boostDiscoveryCycle = null;
                    if (ReferenceEquals(boostRegionOptions, activeChoice == null ?
                        null : activeChoice.Options)) {
                        boostRegionChoice = null;
                        boostRegionOptions = null;
                    }
                    await checkMonitor.DisposeAsync();
                }
                // From here on the launch has succeeded. The endpoint becomes the active auto
                // route, and its region fix plan is looked up for the result.
                activeChoice = AutoRouteChoice.FromEndpoint(selectedEndpoint);
                activeAutoRoute = activeChoice;
                var fix = GameRegionFixPlan.For(selectedEndpoint);
                if (autoSelect) { AppLog.Write("BOOST", "Выбран регион " + (fix == null ? selectedEndpoint.Id : fix.Id) + "."); }
                int pid = activity.ProcessIds.FirstOrDefault();
                // Multipath starts only when the preference is on, the endpoint is multipath-ready
                // with the single key accepted here, and a game process id is known. Half the
                // current download rate is passed as the traffic value: 2000000 bytes per second
                // gives 1000000, and a missing rate gives 0.
                if (preferences.BoostMultipath && selectedEndpoint.MultipathReady &&
                    selectedEndpoint.MultipathKey == "fortnite" && pid != 0) {
                    var pair = BoostConfiguration.Load()
                        .FortniteMultipathPair(selectedEndpoint);
                    long traffic = Convert.ToInt64(Math.Round(
                        (vpn.BoostTelemetry["downloadBytesPerSecond"] ?? 0d) / 2d));
                    var monitor = await GameMultipathMonitor.Start(pair, pid, traffic, cycle.Token);
                    AppDiagnosticContext.Write("boost-multipath",
                            "enabled=True count=2 from=" + pair.Item1.Id + " to=" + pair.Item2.Id + " created=" + monitor.Created);
                    if (monitor.Child != null) { pid = monitor.Child.Id; }
                    else if (monitor.Success) { pid = monitor.Process.Id; }
                }
                // The session is marked started and logged with the route id, access kind, path
                // and the games that were seen.
                boostGameSession.Started(vpn.BoostActive); AppLog.Write("BOOST", "Запущена " + boostGameSession.Title + ".", selectedEndpoint.Id + " · " + selectedEndpoint.AccessKind + " · " + selectedEndpoint.Path + " · " + String.Join(", ", activity.Applications.ToArray()));
                LaunchStage(report, "process", "VELSAFEN наблюдает за игровыми процессами.");
                AppDiagnosticContext.Write("game-launch",
                    "code=success token=" + (boostLaunchingId ?? id) + " selectedRoute=" + selectedEndpoint.Id + " monitoredProcessCount=" + activity.Count + " games=" + String.Join(",", activity.Applications.ToArray()));
                // The chosen route's metrics are reset as passing and bound to the current network
                // and adapter, then route learning starts.
                activeChoice.Metrics.Failed = false; activeChoice.Metrics.NetworkId = vpn.ActiveNetworkId;
                activeChoice.Metrics.Adapter = activeChoice.Metrics.ResolvedAdapter ?? vpn.ActiveConnection;
                activeChoice.Manual = manual && !autoSelect;
                vpn.StartSeenLog = false; StartBoostLearning();
                // The success result carries the route, score, reason, tool and multipath view,
                // plus the region fix details when a fix exists; a fix that is not exact adds an
                // explanatory reason.
                return new { id = boostGameSession.Id, title = boostGameSession.Title,
                    route = selectedEndpoint.Id, autoSelect,
                    score = activeChoice.Score, reason = activeChoice.Reason,
                    tool = BoostConfiguration.Tool(),
                    multipath = preferences.BoostMultipath ? previewBoost.MultipathPublicView() :
                        new { enabled = false, healthy = 0, reason = "" }, regionFix = fix == null ? null :
                        new { enabled = true, exact = fix.Exact, region = fix.Id,
                            from = fix.From, to = fix.To, location = fix.Location, coordinates = fix.Coordinates,
                            status = fix.Status,
                            reason = fix.Exact ? null : "Точный матчмейкинг не подтверждён; BOOST выбрал ближайший маршрут.",
                            autoBlocked = false, hintCode = (string)null } };
            } catch when (boostLaunchCycle != null && boostLaunchCycle.IsCancellationRequested) {
                // Any exception raised after cancellation counts as a user cancel: the policy is
                // cleared, an active VPN is disconnected, and a cancelled result is returned.
                await ClearBoostPolicy(); if (vpn != null && vpn.Active) { await Session.Disconnect(); }
                LaunchStage(report, "cancel", "Запуск остановлен до начала игры.");
                return new { cancelled = true, message = "Запуск BOOST отменён." };
            } catch (Exception ex) {
                // Other failures clear the policy, mark the session failed, record the reason for
                // diagnostics and return a message. The message gets a prefix unless it already
                // names VELSAFEN BOOST.
                await ClearBoostPolicy(); boostGameSession.Failed();
                AppLog.Write("BOOST", "Игра запущена без активного BOOST.", ex.Message);
                telemetry.AppendLine("code=runtime reason=" + ex.Message);
                AppDiagnosticContext.Write("game-launch", telemetry.ToString());
                return new { message = ex.Message.Contains("VELSAFEN BOOST") ? ex.Message : "VELSAFEN BOOST не запустился: " + ex.Message };
            } finally {
                // The temporary application directory gets up to 2500 ms to be released.
                if (temporaryApplication != null) {
                    await BoostProcessMonitor.WaitForGonePathsAsync(new[] { temporaryApplication + "\\" }, 2500);
                }
                // The launch fields are reset on every exit path, so a later boostChoose is
                // rejected and a later boostCancel has nothing to cancel.
                boostLaunchCycle = null; boostRegionChoice = null; boostRegionOptions = null;
                boostLaunchingId = null; boostLaunchMessage = null; boostLaunchRequestId = null; WebSend("state", WebState());
            }
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Runs the blocking direct latency measurement across all adapters on the thread pool; the
        /// token also cancels a task that has not yet started.
        /// </summary>
        private static Task<int?> MeasureDirectLatency(Node node, CancellationToken token) { return Task.Run(() => DirectLatency.Measure(node, DirectLatency.Adapters(), token), token); }
        #endif
        private void ConnectionSectionClick(object sender, EventArgs e) { SelectSection("connection"); }
        private void AccountSectionClick(object sender, EventArgs e) { SelectSection("account"); }
        private void SettingsSectionClick(object sender, EventArgs e) { SelectSection("settings"); }
        private void LogsSectionClick(object sender, EventArgs e) { SelectSection("logs"); }
        /// <summary>
        /// Opens the fixed channel link, except in preview mode.
        /// </summary>
        private void TelegramClick(object sender, EventArgs e) { if (!previewMode) { TelegramLink.Open("https://t.me/example_channel"); } }
        #if REPEAT
        /// <summary>
        /// Preview mode shows a password gate instead. While an update session is busy, the native
        /// updater is shown with a wait message. Otherwise the updater is flagged to run after exit
        /// and the route menu opens.
        /// </summary>
        private async void UpdateLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) { if (previewMode) { ShowPreviewPasswordGate(); return; } if (UpdateSessionBusy) { ShowNativeUpdater(); SetUpdaterMessage("Загружается выбранная сборка. Дождитесь завершения."); return; } LaunchUpdaterAfterExit = true; await RouteMenuAsync(null, EventArgs.Empty); }
        #endif
        /// <summary>
        /// Sidebar layout is posted with BeginInvoke so that it runs after the current resize has
        /// finished.
        /// </summary>
        private void SidebarResize(object sender, EventArgs e) { if (IsHandleCreated && !IsDisposed) { BeginInvoke(layoutSidebar); } }
        private void AuxiliaryActionClick(object sender, EventArgs e) { }
        private void TargetDiagnosticsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) { ShowNativeTargetDiagnostics(); }
        private Preferences CurrentPreferences() { return preferences; }
        private ReportContext CurrentReportStatus() { return vpn.ReportStatus; }
        private void TrayOpenClick(object sender, EventArgs e) { ShowWindow(); }
        #if REPEAT
        private void RouteMenuClick(object sender, EventArgs e) { if (UpdateSessionBusy) { ShowNativeUpdater(); SetUpdaterMessage("Выбранная обновление уже выполняется."); return; } RouteMenu(null, EventArgs.Empty); }
        #endif
        private void TrayTelegramClick(object sender, EventArgs e) { if (!previewMode) { TelegramLink.Open("https://t.me/example_channel"); } }
        #if REPEAT
        /// <summary>
        /// Any pending deferred exit is flushed before the toggle.
        /// </summary>
        private async void ToggleClick(object sender, EventArgs e) { await FlushPendingExit(); await ToggleAsync(); }
        #endif
        private void CancelExitClick(object sender, EventArgs e) { CancelDeferredExit(); }
        #if REPEAT
        /// <summary>
        /// An empty catalog is loaded first unless sign-in is required, and the menu opens either
        /// way.
        /// </summary>
        private async void ServersMenuClick(object sender, EventArgs e) { if (serverCatalog.Servers.Length == 0 && !await LoginRequired()) { await LoadServers(); } RouteMenu(null, EventArgs.Empty); }
        #endif
        #if REPEAT
        private async void DownloadUpdateClick(object sender, EventArgs e) { await DownloadUpdate(); }
        #endif
        private void TrayDoubleClick(object sender, EventArgs e) { ShowWindow(); }
        private void UptimeTimerTick(object sender, EventArgs e) { UpdateUptime(); }
        private void TimersTick(object sender, EventArgs e) { UpdateTimers(); }
        /// <summary>
        /// Minimizing hides the window. Otherwise, deferred connection metrics are shown once
        /// layout has settled. The flag is checked again inside the posted call because it may have
        /// been cleared in the meantime.
        /// </summary>
        private void FormResize(object sender, EventArgs e) {
            if (WindowState == FormWindowState.Minimized) {
                Hide();
            } else if (metricsDeferred && IsHandleCreated) {
                BeginInvoke((Action)delegate() {
                    if (!IsDisposed && metricsDeferred) {
                        ShowConnectionMetrics(metricsRequested);
                    }
                });
            }
            UpdateTimers();
        }
        #if REPEAT
        /// <summary>
        /// During a real exit (stopping, or the service exiting) the close goes ahead. Otherwise
        /// e.Cancel is set before the first await, because the close decision is read when the
        /// handler returns at that await, and the app closes to the tray instead.
        /// </summary>
        private async void FormClosingHandler(object sender, FormClosingEventArgs e) { if (stopping || vpn.Exiting) { return; } e.Cancel = true; await FlushPendingExit(); CloseApplicationToTray(); }
        #endif
        /// <summary>
        /// Download and install progress share the same progress message type.
        /// </summary>
        private void ReportDownloadProgress(int p) { WebSend("progress", new { value = p }); }
        private void ReportInstallProgress(int p) { WebSend("progress", new { value = p }); }
        /// <summary>
        /// The tooltip names the subscription source and the unsupported count, adds the saved-list
        /// date when the list is offline, and explains what TCP latency measures.
        /// </summary>
        private string ServerListTooltip() { return SubscriptionSources.Get(preferences.SubscriptionSource).Name + " · Не поддерживается: " + serverCatalog.Unsupported + (serverCatalog.Offline ? " · Сохранённый список " + BotAccess.Shared.ProfileDate : "") + "\nTCP — задержка до входного VPN-сервера."; }
    }
}
