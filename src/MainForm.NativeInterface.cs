/*
 * Switches the main window between its web view and a native Windows Forms layout, signs the user
 * in, opens the server, diagnostic and route-check windows, and runs game-route discovery and
 * boost launches across relay servers. Messages go to the page through WebSend and come back
 * through NativeMessage, so native child forms get the same ping and diagnostic events a page
 * would. Long probes run inside Task.Run or after ConfigureAwait(false), and any UI work they do
 * goes back through Invoke, BeginInvoke or InvokeOnUi. Shared fields tie the methods together:
 * phase, preferences, lifetime and several *Cycle token sources, each created by one method and
 * cancelled by another. Busy flags such as stopping, downloading and homeGameScanning keep runs
 * from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        #if REPEAT
        /// <summary>
        /// Awaits the startup task only to see how it ends. A cancelled start is ignored, and any
        /// other exception is written to the log under "Запуск", so nothing escapes this async void
        /// method.
        /// </summary>
        [DebuggerStepThrough]
        private async void ObserveStartup(Task<bool> start) {
            try
            {
                await start;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                AppLog.WriteException("Запуск", exception);
            }
        }
        #endif
        /// <summary>
        /// Replaces the embedded web view with the native layout and wires up its buttons. Once
        /// nativeReady is set, later calls return at once, and a disposed form is never touched.
        /// </summary>
        internal void ShowNativeInterface()
        {
            if (IsDisposed || nativeReady) return;
            nativeReady = true;
            webReady = false;
            // Completing the startup waits with false lets any code awaiting them go on.
            // TrySetResult leaves a source that has already completed unchanged.
            if (startupReady != null) startupReady.TrySetResult(false);
            if (startupPainted != null) startupPainted.TrySetResult(false);
            if (webTimer != null) { webTimer.Dispose(); webTimer = null; }
            // Disposing the web view may throw during teardown, so the exception is swallowed, and
            // the field is cleared either way.
            if (web != null) { try { web.Dispose(); } catch { } web = null; }
            if (startupSplash != null) { startupSplash.Dispose(); startupSplash = null; }
            // Cancelling loginCycle and completing loginResult with false ends a WaitLogin
            // call that is waiting on the web login page, so that call returns false.
            if (loginCycle != null) loginCycle.Cancel();
            if (loginResult != null) loginResult.TrySetResult(false);
            Text = "VELSAFEN · упрощённый интерфейс";
            // The window becomes resizable, but MaximizeBox is turned off before ApplyWindowFrame
            // redraws the frame.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            ApplyWindowFrame();
            MinimumSize = new Size(870, 660);
            ClientSize = new Size(1000, 780);
            sidebar.Show();
            contentHost.Show();
            contentHost.BringToFront();
            // contentHost scrolls once the window is smaller than connectionPage, so the buttons
            // placed at fixed coordinates stay reachable at the 870×660 minimum.
            contentHost.AutoScrollMinSize = connectionPage.Size;
            var server = new ActionButton
            {
                Text = "Выбрать сервер",
                Secondary = true,
                Location = new Point(532, 27),
                Size = new Size(196, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // nativeModeButton keeps the server button, so it can be reached after this method
            // returns.
            nativeModeButton = server;
            state.Cursor = Cursors.Hand;
            // The status control doubles as the connect button. A click stops the connection when
            // phase is "connected" and starts it otherwise. A failure is shown under
            // "Подключение", and UpdateState then redraws the status.
            state.Click += async (sender, arguments) => { try { await ConnectionButtonAsync(true); } catch (Exception exception) { ShowError("Подключение", exception.Message); UpdateState(); } };
            // The connect prompt replaces the label only while idle and outside "dpi" mode. Other
            // phases keep the text UpdateState gave them.
            if (phase == "off" && preferences.ConnectionMode != "dpi") state.Text = "Подключиться";
            // The handler reports its own exceptions, and in "dpi" mode it checks DPI instead of
            // opening the server picker.
            server.Click += new ServerButtonHandler { server = server, owner = this }.Click;
            connectionPage.Controls.Add(server);
            server.BringToFront();
            var subscription = new ActionButton
            {
                Text = "Подписка и DNS",
                Secondary = true,
                Location = new Point(32, 117),
                Size = new Size(210, 36)
            };
            // Opens the settings section inside the native layout. A failure there is shown
            // instead of being thrown into the WinForms event loop.
            subscription.Click += async (sender, arguments) => { try { SelectSection("settings"); } catch (Exception exception) { ShowError("Подписка и DNS", exception.Message); } };
            connectionPage.Controls.Add(subscription);
            var boost = new ActionButton
            {
                Text = "Boost для игр",
                Secondary = true,
                Location = new Point(252, 117),
                Size = new Size(180, 36)
            };
            boost.Click += async (sender, arguments) => { try { await ShowBoostSettings(); } catch (Exception exception) { ShowError("Boost для игр", exception.Message); } };
            connectionPage.Controls.Add(boost);
            // Help is visible only if phase was "error" when this layout was built. The field lets
            // later state changes show or hide it.
            nativeConnectionHelp = new ActionButton
            {
                Text = "Помощь",
                Secondary = true,
                Location = new Point(442, 117),
                Size = new Size(178, 36),
                Visible = phase == "error"
            };
            nativeConnectionHelp.Click += (sender, arguments) => ShowNativeDiagnostics();
            connectionPage.Controls.Add(nativeConnectionHelp);
            // Preview mode shows a fixed label. Otherwise the label comes from the current
            // DeveloperProxy settings. The tooltip repeats the text because the 230-pixel label
            // can cut it off.
            var modeLabel = AddLabel(connectionPage, previewMode ? "Режим: VLESS" : "Режим: " + DeveloperProxy.Load().Label, 32, 160, 230, 64, 9F, Theme.Muted, FontStyle.Regular);
            tips.SetToolTip(modeLabel, modeLabel.Text);
            RefreshServices();
            // Every label whose text is exactly "Подключение" is widened to 480 pixels.
            foreach (var label in connectionPage.Controls.OfType<Label>().Where(x => x.Text == "Подключение")) label.Width = 480;
            // With no preferred server name, the tooltip reads "Автоматически".
            tips.SetToolTip(server, "Сейчас: " + (string.IsNullOrEmpty(preferences.PreferredServerName) ? "Автоматически" : preferences.PreferredServerName));
            AppLog.Write("Интерфейс", "Включён упрощённый интерфейс Windows.");
            SelectSection("connection");
            layoutSidebar();
            UpdateTimers();
        }
        /// <summary>
        /// Shows a failure of the native layout in a message box titled with the action that failed.
        /// </summary>
        private void ShowError(string title, string message)
        {
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #if REPEAT
        /// <summary>
        /// Tries the stored key first. If authorization succeeds, it loads the profile and returns
        /// true without showing anything. Otherwise it shows the login page, signals loginReady and
        /// waits on loginResult until other code completes it; ShowNativeInterface completes it
        /// with false. loginCycle is linked to lifetime, so closing the app cancels the whole
        /// attempt.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<bool> LoginForInterface()
        {
            // The completion source and the linked token exist before the first await, so
            // ShowNativeInterface can end the login at any point after this.
            loginResult = new TaskCompletionSource<bool>();
            loginCycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                var key = await BotAccess.Shared.ReadKey(loginCycle.Token).ConfigureAwait(true);
                // A missing key skips authorization and goes straight to the login-page fallback.
                var account = key == null
                    ? null
                    : await BotAccess.Shared.TryAuthorize(key, loginCycle.Token).ConfigureAwait(true);
                if (account != null)
                {
                    // The profile loads only after authorization succeeds. An exception there
                    // other than cancellation passes out of this method to the caller.
                    await BotAccess.Shared.LoadProfile(loginCycle.Token).ConfigureAwait(true);
                    return true;
                }
                // Preview mode, or a cancellation that has already happened, returns false without
                // showing the login page.
                if (previewMode || loginCycle.IsCancellationRequested || lifetime.IsCancellationRequested) return false;
                LoadLogin();
                if (loginReady != null) loginReady.TrySetResult(true);
                return await loginResult.Task.ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A cancellation that came from loginCycle alone, and not from the app lifetime,
                // still falls through to the login page and the wait on loginResult.
                if (previewMode || lifetime.IsCancellationRequested) return false;
                LoadLogin();
                if (loginReady != null) loginReady.TrySetResult(true);
                return await loginResult.Task.ConfigureAwait(true);
            }
            finally
            {
                // Clearing the fields in finally makes both the next call and ShowNativeInterface
                // see that no login is running.
                loginCycle.Dispose();
                loginCycle = null;
                loginResult = null;
            }
        }
        #endif
        /// <summary>
        /// Only one diagnostics window exists at a time. A second call brings the open one to the
        /// front.
        /// </summary>
        internal void ShowNativeDiagnostics()
        {
            if (nativeDiagnostic != null && !nativeDiagnostic.IsDisposed)
            {
                nativeDiagnostic.Activate();
                return;
            }
            // The first callback runs RunSupportDiagnosticsAsync with the form's retry flag. The second
            // cancels diagnosticCycle when the user stops from the window.
            nativeDiagnostic = new NativeDiagnosticForm(retry => RunSupportDiagnosticsAsync(retry), () =>
            {
                if (diagnosticCycle != null) diagnosticCycle.Cancel();
            });
            if (previewMode) WebPreview = true;
            nativeDiagnostic.Show(this);
        }
        /// <summary>
        /// Sends page-style messages to native forms. Ping results reach the server picker only
        /// while ShowNativeServers has set nativeServerMeasurement. Every type starting with
        /// "diagnostic" goes to the open diagnostics window. A message with no live target is
        /// dropped.
        /// </summary>
        private void NativeMessage(string type, object value)
        {
            if (type == "serverPing" && nativeServerMeasurement != null)
            {
                nativeServerMeasurement(value);
            }
            else if (type.StartsWith("diagnostic", StringComparison.Ordinal) && nativeDiagnostic != null && !nativeDiagnostic.IsDisposed)
            {
                nativeDiagnostic.Receive(type, value);
            }
            else if (type == "progress")
            {
                updateLink.Text = "Загрузка обновления…";
            }
            else if (type == "limit")
            {
                // Writing the value to Json and reading it back turns any object shape into a
                // dictionary, so "message" can be read by key.
                WebNotice(Convert.ToString(Json.Read(Json.Write(value))["message"]));
            }
        }
        #if REPEAT
        /// <summary>
        /// Opens the server picker over a half-opaque overlay, feeds ping results into it while
        /// SendServerPings runs, and then applies the user's choice. nativeServerMeasurement also
        /// marks the picker as open: a second call returns at once, and RefreshHomeGame skips while
        /// it is set.
        /// </summary>
        [DebuggerStepThrough]
        private async Task ShowNativeServers()
        {
            if (nativeServerMeasurement != null) return;
            try
            {
                var selection = new NativeServerSelectionForm(this);
                Form overlay = null;
                if (!previewMode)
                {
                    // The overlay is created only outside preview mode. Making it the picker's
                    // owner keeps the picker above it.
                    overlay = WindowOverlayForm.Create(this, WindowOverlayForm.OverlayColor, 0.5, true);
                    overlay.Cursor = Cursors.Default;
                    selection.Owner = overlay;
                    overlay.Show(this);
                }
                // From here until finally, NativeMessage routes every "serverPing" value to this
                // picker.
                nativeServerMeasurement = value => selection.PingResult(value);
                // selection.Cancelled is passed to SendServerPings, so closing the picker can stop
                // the measurements. Result is read only after they finish.
                await SendServerPings(false, selection.Cancelled);
                var result = selection.Result;
                // An empty result means the picker closed without a choice, and nothing is sent.
                if (string.IsNullOrEmpty(result)) return;
                Send("selectServer", string.IsNullOrEmpty(result) ? "auto" : result);
            }
            catch (Exception exception)
            {
                ShowError("Сервер", exception.Message);
            }
            finally
            {
                // Clearing the handler in finally lets the picker open again and lets home refresh
                // resume, even after a failure.
                nativeServerMeasurement = null;
            }
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Runs a route diagnosis on a pool thread for the payload's address and id, and forwards
        /// its progress to the target diagnostics window. Only one diagnosis runs at a time,
        /// because starting one cancels the previous routeDiagnosticCycle. The returned task
        /// carries RouteDiagnostics' result back to the window.
        /// </summary>
        [DebuggerStepThrough]
        private Task<RouteDiagnosticResult> DiagnoseTarget(object payload)
        {
            return Task.Run(() =>
            {
                // The payload is written to Json and read back, so its fields can be read by key
                // whatever object type the caller passed.
                var loaded = Json.Read(Json.Write(payload));
                var address = Convert.ToString(loaded["address"]);
                var id = Convert.ToString(loaded["id"]);
                RouteDiagnosticForm form = null;
                // The window field belongs to the UI thread, so it is read through Invoke and
                // captured once for the whole run.
                Invoke(new Action(() => form = targetDiagnosticForm));
                if (routeDiagnosticCycle != null) routeDiagnosticCycle.Cancel();
                routeDiagnosticCycle = new CancellationTokenSource();
                return RouteDiagnostics.Diagnose(address, id, routeDiagnosticCycle.Token, progress =>
                {
                    // Progress is dropped once the main form is disposed, or if no window was open
                    // when the run began. Invoke blocks this worker until the window has drawn
                    // each step.
                    if (!IsDisposed && form != null) Invoke(new Action(() => form.Progress(progress)));
                });
            });
        }
        #endif
        private void CancelTargetDiagnostics()
        {
            // Cancels only the token source of the latest diagnosis. A diagnosis that has finished
            // is unaffected.
            if (routeDiagnosticCycle != null) routeDiagnosticCycle.Cancel();
        }
        #if REPEAT
        /// <summary>
        /// Saves the relay from the payload, and the port when one is given, into the preferences
        /// on a pool thread. An empty or whitespace-only relay throws, so the window can show the
        /// message.
        /// </summary>
        [DebuggerStepThrough]
        private Task<object> ApplyDiagnosticRoute(object payload)
        {
            return Task.Run<object>(() =>
            {
                var target = Json.Read(Json.Write(payload));
                var relay = Convert.ToString(target["relay"]).Trim();
                if (relay.Length == 0) throw new InvalidOperationException("Введите адрес реле.");
                var update = new Hashtable { { "relay", relay } };
                if (target.ContainsKey("port"))
                {
                    // The port is clamped to 1–65535. For example, 70000 is saved as 65535 and 0
                    // as 1. A value that is not a number makes Convert.ToInt32 throw.
                    update["port"] = Math.Max(1, Math.Min(65535, Convert.ToInt32(target["port"])));
                }
                SavePreferences(update);
                return true;
            });
        }
        #endif
        /// <summary>
        /// Exports the last route diagnosis as a text file. It throws if nothing has been checked
        /// yet, and preview mode reports success without a dialog. Returns false when the user
        /// cancels the save dialog.
        /// </summary>
        private object ExportTargetDiagnostics()
        {
            if (lastRouteDiagnostic == null) throw new InvalidOperationException("Сначала выполните проверку.");
            if (previewMode) return true;
            using (var save = new SaveFileDialog
            {
                Title = "Сохранить проверку маршрута",
                Filter = "Текстовый отчёт (*.txt)|*.txt",
                FileName = "VELSAFEN-route-report.txt",
                OverwritePrompt = true
            })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return false;
                // The true argument makes the UTF8Encoding write a byte-order mark before the
                // report text.
                System.IO.File.WriteAllText(save.FileName, lastRouteDiagnostic.Text(), new UTF8Encoding(true));
                return true;
            }
        }
        /// <summary>
        /// Only one target diagnostics window is kept. It gets the diagnose, apply, export and
        /// cancel callbacks from this class, so all its work runs through the methods above.
        /// </summary>
        private void ShowNativeTargetDiagnostics()
        {
            if (targetDiagnosticForm != null && !targetDiagnosticForm.IsDisposed)
            {
                targetDiagnosticForm.Activate();
                return;
            }
            targetDiagnosticForm = new TargetDiagnosticForm(DiagnoseRoute, SaveRouteDiagnostic, ExportTargetDiagnostics, CancelTargetDiagnostics, previewMode);
            targetDiagnosticForm.Show(this);
        }
        /// <summary>
        /// Sends message 0xA1 to this window with hit as its first parameter, after mouse capture
        /// is released. Nothing is sent in preview mode or off Windows, where user32 is missing and the
        /// window manager moves the sizable window; while maximized only hit value 2 is passed on.
        /// BeginInvoke delays the call until the current input handler has returned.
        /// </summary>
        private void BeginWindowMove(int hit)
        {
            if (previewMode || Environment.OSVersion.Platform != PlatformID.Win32NT || (WindowState == FormWindowState.Maximized && hit != 2)) return;
            BeginInvoke(new Action(() => {
                if (!IsDisposed)
                {
                    ReleaseWindowCapture();
                    SendWindowMessage(Handle, 0xA1, new IntPtr(hit), IntPtr.Zero);
                }
            }));
        }
        private CancellationTokenSource homeRefreshCycle;
        /// <summary>
        /// Rescans running applications and updates the home page list. It skips during preview,
        /// stop, download or an open server picker, and homeGameScanning lets only one run go at
        /// a time. When no application is listed but an enabled chat service is running, it sends a
        /// service tip instead.
        /// </summary>
        [DebuggerStepThrough]
        private async Task RefreshHomeGame()
        {
            if (previewMode || stopping || downloading || nativeServerMeasurement != null || homeGameScanning) return;
            homeGameScanning = true;
            // The linked source stops a scan from starting once the app is closing. Passing it to
            // Task.Run does not interrupt a scan that is already running.
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            homeRefreshCycle = cycle;
            try
            {
                var settings = (vpn.AppliedPreferences ?? preferences).Clone();
                var snapshot = await Task.Run(() => HomeApplicationSnapshot.Capture(RunningApplications.Read(), settings, homeGames), cycle.Token).ConfigureAwait(true);
                // The list counts as changed when its cards no longer hold the same paths.
                var scanned = new { Snapshot = snapshot, Changed = !snapshot.Applications.Select(app => string.Join("|", app.Paths)).SequenceEqual(homeApplications.Select(app => string.Join("|", app.Paths)), StringComparer.OrdinalIgnoreCase) };
                // The results are thrown away if the form closed or the server picker opened while
                // the scan ran.
                if (IsDisposed || nativeServerMeasurement != null || scanned == null || scanned.Snapshot == null) return;
                if (scanned.Changed)
                {
                    var result = scanned.Snapshot;
                    // Icons already shown on the listed applications are reused, keyed by path and
                    // compared without case, so only executables not seen before go through icon
                    // extraction.
                    var images = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in homeApplications.SelectMany(app => app.Paths.Select(path => new { Path = path, app.Image })))
                    {
                        if (!string.IsNullOrEmpty(item.Path) && !string.IsNullOrEmpty(item.Image)) images[item.Path] = item.Image;
                    }
                    await Task.Run(() => LoadHomeApplicationIcons(result, images), cycle.Token).ConfigureAwait(true);
                    ApplyHomeApplications(result, null);
                }
                WebSend("state", WebState());
                string service = null;
                // The chat processes are checked only when nothing is listed and the matching
                // preference is on. Discord is checked first, so when both are running, only
                // Discord gets the tip.
                if (homeApplications.Length == 0 && preferences.Discord && Process.GetProcessesByName("Discord").Length > 0) service = "Discord";
                if (homeApplications.Length == 0 && service == null && preferences.Telegram && (Process.GetProcessesByName("Telegram").Length > 0 || Process.GetProcessesByName("AyuGram").Length > 0)) service = "Telegram";
                // If no applications are listed and no enabled chat process runs, the refresh ends
                // after the state update above.
                if (homeApplications.Length == 0 && service == null) return;
                if (homeApplications.Length == 0) WebSend("serviceTip", service);
                // After a changed scan, the images already on the listed applications are
                // collected by first path, so the second icon pass keeps them instead of
                // extracting them again.
                var serviceImages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (scanned.Changed)
                {
                    for (var i = 0; i < homeApplications.Length; i++)
                    {
                        var path = homeApplications[i].Paths[0];
                        if (!string.IsNullOrEmpty(homeApplications[i].Image) && !serviceImages.ContainsKey(path)) serviceImages[path] = homeApplications[i].Image;
                    }
                }
                // The second pass runs over a snapshot that carries the detected service name, or
                // none. LoadHomeApplicationIcons skips entries marked as services.
                await Task.Run(() => LoadHomeApplicationIcons(new HomeApplicationSnapshot(homeApplications, service == null ? new string[0] : new[] { service }), serviceImages), cycle.Token).ConfigureAwait(true);
                if (IsDisposed || nativeServerMeasurement != null) return;
                // Either the service tip is sent again now that icons are loaded, or the changed
                // list is applied once more before the final state push.
                if (service != null) WebSend("serviceTip", service); else if (scanned.Changed) ApplyHomeApplications(new HomeApplicationSnapshot(homeApplications), null);
                WebSend("state", WebState());
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                AppLog.WriteException("Главная: процессы", exception);
            }
            finally
            {
                // The shared field is cleared only while it still points at this run's source, so
                // a newer run's source is never dropped.
                if (homeRefreshCycle == cycle)
                {
                    homeRefreshCycle = null;
                }
                cycle.Dispose();
                homeGameScanning = false;
            }
        }
        /// <summary>
        /// Fills Image in place on each application that is not a service. It uses the images entry
        /// for the first path when there is one, and otherwise the icon Windows associates with
        /// that file, encoded as a PNG data URI. Any extraction failure leaves that entry without
        /// an image and moves on to the next.
        /// </summary>
        internal static void LoadHomeApplicationIcons(HomeApplicationSnapshot result, Dictionary<string, string> images)
        {
            foreach (var app in result.Applications)
            {
                if (app.Service != null) continue;
                if (images.ContainsKey(app.Paths[0])) { app.Image = images[app.Paths[0]]; continue; }
                try
                {
                    using (var icon = Icon.ExtractAssociatedIcon(app.Paths[0]))
                    {
                        if (icon == null) continue;
                        using (var bitmap = icon.ToBitmap())
                        using (var stream = new System.IO.MemoryStream())
                        {
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            app.Image = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Replaces the shared application list. A non-null image overrides the first entry's
        /// picture, and only when the list is not empty.
        /// </summary>
        internal void ApplyHomeApplications(HomeApplicationSnapshot snapshot, string image)
        {
            homeApplications = snapshot.Applications;
            if (image != null && homeApplications.Length > 0) homeApplications[0].Image = image;
        }
        /// <summary>
        /// Builds one object per home application for the page state. Settings come from what the
        /// VPN last applied, or from the current preferences when nothing has been applied. The
        /// boost profile comes from those settings, or from the cached profile when they have none.
        /// </summary>
        private object[] HomeApplicationsState()
        {
            var settings = vpn.AppliedPreferences ?? preferences;
            var boostConfiguration = settings.Boost ?? BotAccess.Shared.CachedBoost;
            var route = boostConfiguration.Endpoint(settings.BoostRoute);
            // The boost location is the name of the chosen route's endpoint. When the route is not
            // in the profile, BoostConfiguration.Name builds it from the settings.
            var boostLocation = route == null ? BoostConfiguration.Name(settings) : route.Name;
            return homeApplications.Select(app => {
                // Each path gets the first status that fits, in this order: the boost route status
                // if the boost matches it; "Напрямую" while disconnected; "Через VPN" if it is
                // listed in Applications; "Напрямую" if homeRoutes sends it directly; "Через VPN"
                // for an enabled chat service; and "По правилам" for everything else.
                var directions = app.Paths.Select(path => BoostConfiguration.Matches(settings, path)
                    ? BoostConfiguration.RouteStatus(settings, vpn.BoostActive, vpn.RouterAlive)
                    : phase == "off" ? "Напрямую"
                    : settings.Applications.Contains(path, StringComparer.OrdinalIgnoreCase) ? "Через VPN"
                    : homeRoutes.RoutedDirectly(path, settings) ? "Напрямую"
                    : app.Service == "Discord" && settings.Discord || app.Service == "Telegram" && settings.Telegram ? "Через VPN"
                    : "По правилам").Distinct().ToArray();
                // The Steam id is taken from the first library game whose directory contains any
                // of the application's paths. It stays null when none does.
                var game = SteamLibrary.Read(false).FirstOrDefault(item => app.Paths.Any(path => GameDetector.IsWithin(path, item.Directory)));
                // A mixed set of statuses across an application's paths is shown as "По правилам".
                // boostLocation is set only when at least one path goes through the boost.
                return new { steamId = game == null ? null : game.Id, id = app.Paths[0], title = app.Title, paths = app.Paths, game = app.Game, service = app.Service, image = app.Image, route = directions.Length == 1 ? directions[0] : "По правилам", boostLocation = app.Paths.Any(path => BoostConfiguration.Matches(settings, path)) ? boostLocation : null };
            }).ToArray();
        }
        /// <summary>
        /// Can be called from any thread. It moves itself onto the UI thread with BeginInvoke, and
        /// does nothing once the form or the app lifetime has ended.
        /// </summary>
        private void AutoRouteProgress(string text)
        {
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => AutoRouteProgress(text))); return; }
            boostLaunchMessage = text;
            WebSend("state", WebState());
        }
        #if REPEAT
        /// <summary>
        /// Picks the best relay toward exit for one game. It measures the first-hop delay of every
        /// probeable server, checks each reachable one with CheckAutoRoute, and selects among those
        /// that passed. All on the result holds every available choice. Cancellation and a lack of
        /// servers come back as a choice carrying a stage rather than as an exception.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<AutoRouteChoice> ChooseGameRoute(string game, BoostConfiguration config, string exit, CancellationToken token, bool multipath = false, Action<object> progress = null)
        {
            // Progress goes to the given callback or, when there is none, straight to the page as
            // "boostDiscovery". Invoke runs it on the UI thread whichever thread reports.
            var report = progress == null
                ? new Action<object>(value => Invoke(new Action(() => WebSend("boostDiscovery", value))))
                : new Action<object>(value => Invoke(new Action(() => progress(value))));
            // Only servers with a probe port, an address and a public key can be measured, and the
            // rest are dropped before counting.
            var servers = TunnelRoutes.Servers(config, exit).Where(endpoint => endpoint.ProbePort > 0 && !string.IsNullOrEmpty(endpoint.Address) && !string.IsNullOrEmpty(endpoint.PublicKey)).ToArray();
            var results = new AutoRouteChoice[servers.Length];
            var probes = new AutoRouteProbes(config, game, SteamLibrary.FindDirectory(game));
            if (servers.Length == 0)
            {
                return new AutoRouteChoice(token.IsCancellationRequested ? AutoRouteStage.Cancelled : AutoRouteStage.Unavailable);
            }
            // With a single server there is nothing to compare, so the delay measurement is
            // skipped and the server is checked directly. All then holds only that choice.
            if (servers.Length == 1)
            {
                results[0] = new AutoRouteChoice { Key = game, Id = servers[0].Id, Name = servers[0].Name, Country = servers[0].Country, Port = servers[0].ProbePort, Server = 1, Servers = 1 };
                report(new { phase = "checking", key = game, server = 1, servers = 1 });
                if (!await CheckAutoRoute(probes, results[0], token, report).ConfigureAwait(true))
                {
                    return new AutoRouteChoice(token.IsCancellationRequested ? AutoRouteStage.Cancelled : AutoRouteStage.Unavailable);
                }
                results[0].All = new[] { results[0] };
                return results[0];
            }
            // The measurement settings are a new table filled from preferences, with the boost
            // profile, country snapshot and route overridden. boostRoute is left empty when exit
            // is not an endpoint of config.
            var settings = new Hashtable();
            foreach (DictionaryEntry entry in preferences) settings[entry.Key] = entry.Value;
            settings["forceProxy"] = false;
            settings["boost"] = config.ToDictionary();
            settings["boostCountry"] = TunnelRoutes.Snapshot(exit);
            settings["boostRoute"] = config.Endpoint(exit) == null ? "" : exit;
            // Measure.All returns one nullable first-hop delay per server, in the same order as
            // servers. A null marks an unreachable server, which is left out of checking.
            var availability = Measure.All(servers, settings, token);
            var checking = new List<BoostEndpoint>();
            for (var index = 0; index < servers.Length; index++)
            {
                if (availability[index] == null) continue;
                checking.Add(servers[index]);
                report(new { phase = "first", key = game, id = servers[index].Id, country = servers[index].Country, firstMs = availability[index], server = checking.Count, servers = servers.Length });
            }
            // The last "first" report has an empty id and carries the count of reachable servers.
            report(new { phase = "first", key = game, id = "", server = checking.Count, servers = servers.Length });
            for (var index = 0; index < checking.Count; index++)
            {
                var current = checking[index];
                report(new { phase = "checking", key = game, id = current.Id, country = current.Country, server = index + 1, servers = checking.Count });
                // FirstMs is read through the server's index in servers, because availability
                // lines up with servers and not with checking.
                var attempt = new AutoRouteChoice { Key = game, Id = current.Id, Name = current.Name, Country = current.Country, Port = current.ProbePort, Server = index + 1, Servers = checking.Count, FirstMs = availability[Array.IndexOf(servers, current)].Value };
                var started = Environment.TickCount;
                if (token.IsCancellationRequested || !await CheckAutoRoute(probes, attempt, token, report).ConfigureAwait(true))
                {
                    if (token.IsCancellationRequested)
                    {
                        // Cancellation throws away every result. results becomes null, All ends up
                        // null, and the final report has phase "cancelled".
                        results = null;
                        break;
                    }
                    // A failed check is still stored, with its Reason set, at the server's
                    // original index.
                    results[Array.IndexOf(servers, current)] = attempt;
                    continue;
                }
                // If the check stored no second measurement, SecondMs becomes the elapsed time of
                // the whole check, at least 1 ms.
                if (attempt.SecondMs == 0) attempt.SecondMs = Math.Max(1, Environment.TickCount - started);
                results[Array.IndexOf(servers, current)] = attempt;
            }
            var all = results == null ? null : results.Where(value => value != null && value.Available && !string.IsNullOrEmpty(value.Id)).ToArray();
            // Non-RU routes come first, ranked by the mean of RouteMs and SecondMs. RU routes are
            // picked only when no other is available, ranked then by the plain sum. Example: DE at
            // 40+60 (mean 50) against FI at 30+50 (mean 40) picks FI. With only RU routes at 20+30
            // and 25+20, the second (sum 45) wins.
            var selected = all == null || all.Length == 0 ? null : all.OrderBy(value => value.Country == "RU" ? 1 : 0)
                .ThenBy(value => (value.RouteMs + value.SecondMs) / 2).FirstOrDefault(value => value.Country != "RU")
                ?? all.OrderBy(value => value.RouteMs + value.SecondMs).First();
            var result = selected ?? new AutoRouteChoice(results != null && token.IsCancellationRequested ? AutoRouteStage.Cancelled : AutoRouteStage.Unavailable);
            result.All = all;
            // The final report's server count is the full server total when the loop completed,
            // and the reachable count plus one when it was cancelled.
            report(new { phase = token.IsCancellationRequested ? "cancelled" : "result", key = game, id = result.Id, name = result.Name, country = result.Country, port = result.Port, reason = result.Reason, firstMs = result.FirstMs, routeMs = result.RouteMs, secondMs = result.SecondMs, pingMs = result.PingMs, server = results == null ? checking.Count + 1 : servers.Length, servers = servers.Length });
            return result;
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Checks one server for a game. Two route probes 500 ms apart must both return a non-zero
        /// time, and then the game's probes must accept the port. Each stage stores its numbers on
        /// choice and reports them. A failure sets choice.Reason to the stage that failed, or to
        /// Cancelled when the token fired, and returns false.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<bool> CheckAutoRoute(AutoRouteProbes probes, AutoRouteChoice choice, CancellationToken token, Action<object> report)
        {
            // RouteProbe returns 0 when the relay did not answer, which is treated as a failure at
            // the Route stage.
            choice.RouteMs = await Task.Run(() => RouteProbe(choice.Address, choice.Port, token), token).ConfigureAwait(true);
            report(new { phase = "checking", key = choice.Key, id = choice.Id, country = choice.Country, server = choice.Server, servers = choice.Servers, firstMs = choice.FirstMs, routeMs = choice.RouteMs });
            if (choice.RouteMs == 0) { choice.Reason = token.IsCancellationRequested ? AutoRouteStage.Cancelled : AutoRouteStage.Route; return false; }
            // Task.Delay throws OperationCanceledException if the token fires during this pause,
            // so that case leaves the method as an exception rather than as false.
            await Task.Delay(500, token).ConfigureAwait(true);
            if (token.IsCancellationRequested){choice.Reason=AutoRouteStage.Cancelled;return false;}
            var startedAt = Environment.TickCount;
            choice.SecondMs = await Task.Run(() => RouteProbe(choice.Address, choice.Port, token), token).ConfigureAwait(true);
            report(new { phase = "checking", key = choice.Key, id = choice.Id, country = choice.Country, server = choice.Server, servers = choice.Servers, firstMs = choice.FirstMs, routeMs = choice.RouteMs, secondMs = choice.SecondMs });
            if (choice.SecondMs == 0) { choice.Reason = token.IsCancellationRequested ? AutoRouteStage.Cancelled : AutoRouteStage.Route; return false; }
            // The game probes see only the port. The relay address was already proven by the two
            // route probes.
            var result = await Task.Run(() => probes.Check(choice.Port, token), token).ConfigureAwait(true);
            if (!result.Accepted) { choice.Reason = token.IsCancellationRequested ? AutoRouteStage.Cancelled : result.Stage; return false; }
            report(new { phase = "checking", key = choice.Key, id = choice.Id, country = choice.Country, server = choice.Server, servers = choice.Servers, firstMs = choice.FirstMs, routeMs = choice.RouteMs, secondMs = choice.SecondMs, pingMs = result.Ping });
            if (choice.SecondMs == 0 && result.Ping > 0) choice.SecondMs = Math.Max(1, Environment.TickCount - startedAt - result.Ping);
            else if (result.Ping == 0) for (var i = 0; i < 4 && token.WaitHandle.WaitOne(50); i++) { }
            // A check that passes always stores the probe ping, even when it is 0.
            choice.PingMs = result.Ping;
            return true;
        }
        #endif
        /// <summary>
        /// Builds a fixed boost profile for preview mode. It has ten one-hop endpoints, then a
        /// two-hop endpoint for every ordered pair of different entries (10 × 9 = 90), so 100
        /// endpoints in all. All of them share probe port 19119, and the default is the first
        /// entry.
        /// </summary>
        private static BoostConfiguration PreviewBoostRoutes()
        {
            var profile = new BoostConfiguration { DefaultId = "preview-a" };
            // Concat appends the tenth entry after the first nine.
            var names = new[] { new[] { "preview-a", "Европа · Франкфурт", "DE" }, new[] { "preview-b", "Европа · Хельсинки", "FI" }, new[] { "preview-ru", "Россия · Москва", "RU" }, new[] { "preview-hk", "Азия · Гонконг", "HK" }, new[] { "preview-jp-direct", "Азия · Япония", "JP" }, new[] { "preview-nl", "Европа · Нидерланды", "NL" }, new[] { "preview-se", "Европа · Стокгольм", "SE" }, new[] { "preview-vlad", "Россия · Владивосток", "RU" }, new[] { "preview-moscow2", "Россия · Москва 2", "RU" } }.Concat(new[] { new[] { "preview-ae", "ОАЭ · Дубай", "AE" } }).ToArray();
            foreach (var name in names) profile.Endpoints.Add(new BoostEndpoint { Id = name[0], Name = name[1], Country = name[2], ExitId = name[0], EntryId = "", ProbePort = 19119 });
            // The two-hop name is the exit's full name followed by "через" and the last part of
            // the entry's name. For example, entry "preview-b" with exit "preview-a" gets the id
            // "via-preview-b-preview-a" and the name "Европа · Франкфурт · через Хельсинки". Two
            // pairs that start at "preview-ru" get fixed ids instead.
            foreach (var first in names)
                foreach (var second in names)
                    if (first != second)
                        profile.Endpoints.Add(new BoostEndpoint {
                            Id = first[0] == "preview-ru" && second[0] == "preview-a" ? "preview-relay" : first[0] == "preview-ru" && second[0] == "preview-jp-direct" ? "preview-jp" : "via-" + first[0] + "-" + second[0], Name = second[1] + " · через " + first[1].Split('·').Last().Trim().Replace("Москва", "Москву").Replace("Япония", "Японию"), Country = second[2], EntryId = first[0], ExitId = second[0], ProbePort = 19119 });
            foreach (var endpoint in profile.Endpoints) endpoint.MultipathKey = Convert.ToBase64String(new byte[32]);
            return profile;
        }
        /// <summary>
        /// Preview mode always gets the same in-memory profile. Otherwise the shared access object
        /// returns the profile, reloading it when force is set, and stops when the app lifetime is
        /// cancelled.
        /// </summary>
        private Task<BoostConfiguration> GetBoost(bool force) { return previewMode ? Task.FromResult(previewBoost) : BotAccess.Shared.BoostProfile(force, lifetime.Token); }
        #if REPEAT
        /// <summary>
        /// Handles boost actions from the page. "boostGameRoutes" checks the requested pair of
        /// routes and the set of games. It then either finds and saves a route for one game, or
        /// applies one shared exit to a group of preset games. Any other action saves a game's
        /// boost appearance.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> BoostCommand(string action, object payload)
        {
            if (action == "boostGameRoutes")
            {
                var loaded = Json.Read(Json.Write(payload));
                // "games" may be an array or a single value. Entries are turned into strings,
                // empty ones are dropped, and duplicates are removed without regard to case. For
                // example, ["a","A",""] becomes ["a"].
                var requestedGames = loaded.ContainsKey("games") ? (loaded["games"] as object[] ?? new[] { loaded["games"] }).Select(Convert.ToString).Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : null;
                // Without "games", a single "game" is used. Without that, every card preset key is
                // used.
                var games = requestedGames == null ? (loaded.ContainsKey("game") ? new[] { Convert.ToString(loaded["game"]) } : CardBoost.Presets().Select(value => value.Key).ToArray()) : requestedGames;
                // "localEntry" takes precedence over "entry" when both are present.
                var entryId = loaded.ContainsKey("localEntry") ? Convert.ToString(loaded["localEntry"]) : Convert.ToString(loaded["entry"]);
                var first = Convert.ToString(loaded["first"]);
                var second = Convert.ToString(loaded["second"]);
                var candidate = previewMode ? previewBoost : BotAccess.Shared.CachedBoost;
                var firstRoute = candidate.Endpoint(first);
                var secondRoute = candidate.Endpoint(second);
                var local = candidate.Endpoint(entryId);
                Func<BoostEndpoint, bool> exitIsMoscow = current => current != null && current.Country == "RU" && string.Equals(current.Region, "Москва", StringComparison.OrdinalIgnoreCase);
                Func<BoostEndpoint, bool> entryIsMoscow = current => current != null && current.Country == "RU" && (string.Equals(current.Region, "Белокаменная", StringComparison.OrdinalIgnoreCase) || string.Equals(current.Id, TunnelRoutes.RelayId, StringComparison.OrdinalIgnoreCase));
                var foreignRoute = new[] { firstRoute, secondRoute }.FirstOrDefault(current => current != null && current.Id != TunnelRoutes.DiscordId && current.Country != "RU");
                var relayRoute = candidate.Endpoint(TunnelRoutes.RelayId);
                // When the first route exits in the Moscow region, the relay also enters there,
                // and one of the pair is a foreign route other than Discord, the second route is
                // replaced by the local entry before the pair is checked.
                if (exitIsMoscow(firstRoute) && entryIsMoscow(relayRoute) && foreignRoute != null)
                {
                    secondRoute = local;
                }
                // The pair is rejected when either route is missing, or both share an id, a
                // country or an exit. It is also rejected when a RU route is not chained to the
                // other (unless TunnelRoutes.Impossible says otherwise, with the Japan direct
                // endpoint exempt as second), when both exit in the Moscow region, when Japan
                // direct follows a non-RU first route, or when a Moscow exit meets a Moscow entry.
                if (firstRoute == null || secondRoute == null || firstRoute.Id == secondRoute.Id || firstRoute.Country == secondRoute.Country || firstRoute.ExitId == secondRoute.ExitId
                    || firstRoute.Country == "RU" && firstRoute.EntryId != secondRoute.Id && !TunnelRoutes.Impossible(secondRoute, firstRoute)
                    || secondRoute.Country == "RU" && secondRoute.EntryId != firstRoute.Id && secondRoute.Id != TunnelRoutes.JapanDirectId && !TunnelRoutes.Impossible(firstRoute, secondRoute)
                    || exitIsMoscow(firstRoute) && exitIsMoscow(secondRoute)
                    || secondRoute.Id == TunnelRoutes.JapanDirectId && firstRoute.Country != "RU"
                    || exitIsMoscow(firstRoute) && entryIsMoscow(secondRoute))
                {
                    throw new InvalidOperationException("Unavailable route pair");
                }
                // Between one and six games are accepted. The check runs after the pair check, so
                // a bad pair is reported first.
                if (games.Length == 0 || games.Length > 6)
                {
                    throw new InvalidOperationException("Unavailable game set");
                }
                if (history.DailyBoost(first, second, games)) WebNotice(AppUserText.BoostSuccess);
                // A single game with no local entry takes the one-game path below. Everything else
                // falls through to the group path.
                if (local == null && games.Length == 1)
                {
                    var previous = phase;
                    var current = SteamLibrary.Read(false).FirstOrDefault(value => string.Equals(value.Id, games[0], StringComparison.OrdinalIgnoreCase));
                    // A game missing from the Steam library is built from the preset name, or from
                    // its id, with the directory found on disk.
                    if (current == null) current = new SteamGame { Id = games[0], Title = CardBoost.Preset(games[0]) != null ? CardBoost.Preset(games[0]).Name : games[0], Directory = SteamLibrary.FindDirectory(games[0]) };
                    var query = CardBoost.Preset(current.Id);
                    var names = query == null ? new[] { "" } : query.Names;
                    // Ports are collected from each preset name. Zero or negative ports are
                    // dropped and duplicates merged, so names on ports 7777 and 7777 give [7777].
                    // Without a preset, the game's own port is used once.
                    var ports = names.Select(value => query == null ? current.Port : query.Port(value)).Where(value => value > 0).Distinct().ToArray();
                    var singleIsTelegram = current.Id != null && current.Id.StartsWith(TelegramBoost.Prefix, StringComparison.OrdinalIgnoreCase);
                    var target=boostTargetChoice;
                    // A target chosen earlier is reused without measuring when its exit equals the
                    // second route. The selection is stored under the game id and the state is
                    // pushed again.
                    if (target?.Game!=null&&target.ExitId==second){
                        AutoRouteProgress(AutoRouteStage.BenchmarkReady);
                        boostRouteSelections[current.Id]=target;
                        WebSend("state",WebState());
                        return true;
                    }
                    AutoRouteChoice result;
                    try
                    {
                        // With a foreign first route, the tunnel is applied straight to the second
                        // route and only that path is checked. With a RU first route,
                        // ChooseGameRoute compares every server toward the second route.
                        if (firstRoute.Country != "RU")
                        {
                            // When Minecraft.Ready rejects the profile, the method stops before
                            // anything is applied and reports the Route stage.
                            if (!Minecraft.Ready(candidate))
                            {
                                AutoRouteProgress(AutoRouteStage.Route);
                                return false;
                            }
                            result = new AutoRouteChoice(AutoRouteStage.Checking) { Key = current.Id, Id = "", Port = ports[0], Game = current };
                            AutoRouteProgress(AutoRouteStage.Checking);
                            await ApplyTunnel(new Hashtable { { "boost", candidate.ToDictionary() }, { "boostCountry", TunnelRoutes.Snapshot(second) }, { "boostMinecraft", new Hashtable() }, { "boostRoute", second }, { "forceProxy", false } }, false, boostLaunchCycle.Token).ConfigureAwait(true);
                            if (!await CheckAutoRoute(query == null ? new AutoRouteProbes(candidate, current.Id, current.Directory) : query.Probes(), result, boostLaunchCycle.Token, value => Invoke(new Action(() => WebSend("boostDiscovery", value)))).ConfigureAwait(true))
                            {
                                AutoRouteProgress(AutoRouteStage.Route);
                                return false;
                            }
                        }
                        else
                        {
                            result = await ChooseGameRoute(current.Id, candidate, second, boostLaunchCycle.Token).ConfigureAwait(true);
                {
                    AutoRouteProgress(AutoRouteStage.Checking);
                    await ApplyTunnel(new Hashtable { { "boost", candidate.ToDictionary() }, { "boostCountry", TunnelRoutes.Snapshot(result.Id) }, { "boostMinecraft", new Hashtable() }, { "boostRoute", firstRoute.Id }, { "forceProxy", false } }, false, boostLaunchCycle.Token).ConfigureAwait(true);
                }
                            // An unavailable result shows its stage and clears the game session.
                            // Later steps skip saving because result.Available is false.
                            if (!result.Available)
                            {
                                AutoRouteProgress(result.Stage);
                                boostGameSession=null;
                            }
                        }
                    }
                    finally
                    {
                        // Whatever the outcome, preferences is replaced by a clone carrying the
                        // boost profile and the first route's snapshot, with the game fields
                        // emptied.
                        preferences=preferences.Clone();
                        preferences["boost"] = candidate.ToDictionary();
                        preferences["boostCountry"] = TunnelRoutes.Snapshot(firstRoute.Id);
                        preferences["boostGame"] = "";
                        preferences["boostMinecraft"] = new Hashtable();
                    }
                    // EntryName is the text before the first "·". ExitName is the second part with
                    // "через" removed, or the exit endpoint's name. For example, "Европа ·
                    // Франкфурт · через Хельсинки" gives "Европа" and "Франкфурт". The game gets a
                    // "3d-edge:" prefix when several preset names and a client port exist, unless
                    // it already has the Telegram prefix.
                    if (result.Available) Measure.Runtime.SaveGameRoute(new GameRouteSettings { Directory = current.Directory, EntryId = result.EntryId ?? result.Id, ExitId = result.ExitId, EntryName = result.Name.Split('·')[0].Trim(), ExitName = result.Name.Contains("через") ? result.Name.Split('·')[1].Replace("через", "").Trim() : candidate.Endpoint(result.ExitId).Name, Port = result.Port, MultipathKey = result.MultipathKey, DupsafeKey = result.DupsafeKey, Obfs = ports.Length > 1 ? result.Obfs.Select(item => new Hashtable { { "port", item.Key }, { "password", item.Value } }).ToArray() : null, Games = new[] { new GameRouteGame { Id = names.Length > 1 && !string.IsNullOrEmpty(result.ClientPort) ? (current.Id.StartsWith(TelegramBoost.Prefix, StringComparison.OrdinalIgnoreCase) ? current.Id : "3d-edge:" + current.Id) : current.Id, Title = current.Title, Port = result.ClientPort == null ? ports[0] : int.Parse(result.ClientPort), Image = current.Image, Directory = current.Directory } } }.ToHashtable());
                    if (result.Available)
                    {
                        // The "telegram" and "discord" ids are never looked up in the Steam game
                        // list.
                        var content = new[] { "telegram", "discord" }.Contains(current.Id) ? null : SteamGames.Load().FirstOrDefault(item=>string.Equals(item.Id,current.Id,StringComparison.OrdinalIgnoreCase));
                        // A repository name is taken only under newBoost, and only when the
                        // repository string starts with the fixed host prefix, which is then cut
                        // off.
                        var repositoryName = newBoost && content != null && !string.IsNullOrEmpty(content.Repository)
                            && content.Repository.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
                            ? content.Repository.Substring("https://github.com/".Length)
                            : null;
                        var request = new Hashtable { { "id", current.Id }, { "name", current.Name }, { "remoteId", repositoryName ?? current.Id }, { "version", query == null ? "" : query.Version }};
                        var discovery = new DraftBoostIdentification{ForeignExitId=result.ExitId,ForeignEntryId=result.EntryId??result.Id,RelayId=candidate.EntryId};
                        // When presents were found, the stored draft for this game is removed and
                        // the repository is forgotten, so the draft is saved again below.
                        if (presentsFound)
                        {
                            DraftPresents.Remove(repositoryName ?? current.Id);
                            repositoryName = null;
                            content = null;
                            presentsFound = false;
                        }
                        if (repositoryName == null)
                        {
                            // With two ports, the route is built from the whole result and the
                            // dynamic ports are stored too. With one port, it is built from the
                            // entry and exit ids.
                            DraftPresents.Save(ports[0],result.ClientPort==null?(int?)null:int.Parse(result.ClientPort),request, ports.Length>1?TunnelRoutes.Build(result,candidate):TunnelRoutes.Build(candidate,result.EntryId??result.Id,result.Id),discovery);
                            if (ports.Length>1)DynamicPorts.Save(result.Id,TunnelRoutes.Dynamic(result,candidate));
                        }
                        else if (ports.Length > 1)
                        {
                            ObfsPortPool.Save(result.Id, TunnelRoutes.Dynamic(result, candidate));
                        }
                        SavePreferences(new Hashtable { { "boostCountry", TunnelRoutes.Snapshot(firstRoute.Id) }, { "boostGame", "" }, { "boostMinecraft", new Hashtable() } });
                        boostGameSession = new BoostGameSession { Key = current.Id, Title = current.Title, Started = true, StartedAt = DateTime.UtcNow };
                        // No single-game report is written for the chat services' ids or prefixes.
                        if (!new[] { TelegramBoost.Prefix, ApplyForm.TelegramPackage, "telegram", "discord" }.Any(current.Id.StartsWith)) SaveSingleReport(TunnelRoutes.Snapshot(result.Id));
                        if (repositoryName == null)
                        {
                            // Only a Moscow-region exit sends a draft command, which carries the
                            // first route's country and region.
                            if (exitIsMoscow(firstRoute))
                            {
                                SendDraftCommand(new Hashtable { { "id", request["id"] }, { "name", request["name"] }, { "country", firstRoute.Country }, { "region", firstRoute.Region } }, true);
                            }
                            // Every port in use is marked in want3dFallback before the duplex
                            // start.
                            foreach (var item in ports) want3dFallback[item]=true;
                            var address=vpn.Address;
                            // The second port and password are filled only when the game has two
                            // ports. ShieldKey depends on which executable is running.
                            var started=await Program.PlayDaemon.StartDuplexAsync(new{ShieldKey=running=="velsafen-std.exe"?"std":"run",ConfigHash=LaunchGuard.ConfigHash(),Port=ports[0],SecondPort=ports.Length>1?ports[1]:0,GameKey=current.Id,Address=address,PlayPassword=Measure.Password,ClientPassword=ports.Length>1?TunnelRoutes.Dynamic(result,candidate).First().Value:candidate.EntryPassword,ClientSecondPassword=ports.Length>1?TunnelRoutes.Dynamic(result,candidate).Skip(1).First().Value:""},boostLaunchCycle.Token).ConfigureAwait(true);
                            // If the duplex does not start, an exception is thrown. Its message
                            // includes failure.Message when that message has text.
                            if(!started)throw new InvalidOperationException(failure==null||string.IsNullOrEmpty(failure.Message)?"Первый ключ игры не запущен.":
                                "Первый ключ игры не запущен: "+failure.Message);
                        }
                        AutoRouteProgress(AutoRouteStage.Saved);
                        FinalizeBoostRestart();
                    }
                    // The games are recorded whether or not the route was found. A notice appears
                    // only when history reports a change.
                    if (history.RecordGames(games)) WebNotice(AppUserText.BoostSuccess);
                    return result.Available;
                }
                // Group path: every requested game must have a card preset. Otherwise the launch
                // failure text is shown and an exception is thrown.
                if (games.Length == 0 || games.Length > 6 || games.Any(value => CardBoost.Preset(value) == null))
                {
                    AutoRouteProgress(CardBoost.LaunchFailureText);
                    throw new InvalidOperationException("Unavailable Minecraft set");
                }
                var multipass = local != null;
                if (config == null || local != null && exit == local.Id && CardBoost.Presets().Length > config.Endpoints.Count(value => value.Country == local.Country))
                {
                    throw new InvalidOperationException("Unavailable Minecraft profile");
                }
                // The cards are opened and the stored Telegram routes, with and without the
                // "3d-edge:" prefix, are removed before the tunnel changes.
                OpenMinecraftCards(games);
                Measure.Runtime.RemoveGameRoute(TelegramBoost.Key);
                Measure.Runtime.RemoveGameRoute("3d-edge:" + TelegramBoost.Key);
                var checking = new AutoRouteChoice(AutoRouteStage.Checking) { Key = games[0], Id = config.EntryId }.ToHashtable();
                // The checking status has one discovery entry per game, all pointing at the same
                // exit.
                checking["discovery"] = new ArrayList(games.Select(game => (object)new Hashtable { { "key", game }, { "id", exit }, { "phase", AutoRouteStage.Checking } }).ToArray());
                SaveBoostCheckingStatus(checking);
                var country = TunnelRoutes.Snapshot(config.EntryId);
                var settings = new Hashtable { { "boost", config.ToDictionary() }, { "boostCountry", country }, { "boostMinecraft", new Hashtable() }, { "boostRoute", exit }, { "forceProxy", false } };
                boostLaunchMessage = CardBoost.Preset(games[0]).Name + " — " + AutoRouteStage.Checking.ToLowerInvariant();
                // The tunnel is applied once toward the shared exit before any game is probed.
                await ApplyTunnel(settings, false, boostLaunchCycle.Token).ConfigureAwait(true);
                bool ready = false;
                AutoRouteChoice[] verified = null;
                try
                {
                    // local is looked up again as the exit endpoint. That decides between a check
                    // for each game and a single readiness test.
                    local = config.Endpoint(exit);
                    if (local != null)
                    {
                        foreach (var game in games)
                        {
                            var query = CardBoost.Preset(game);
                            var names = query.Names;
                            var ports = names.Select(value => query.Port(value)).Where(value => value > 0).Distinct().ToArray();
                            var result = new AutoRouteChoice(AutoRouteStage.Checking) { Key = game, Id = local.Id, Port = ports[0] };
                            // The first game that fails ends the whole group. Its name and stage
                            // are shown, the session is cleared, and the status is saved with that
                            // stage.
                            if (!await CheckAutoRoute(query.Probes(), result, boostLaunchCycle.Token, value => Invoke(new Action(() => WebSend("boostDiscovery", value)))).ConfigureAwait(true))
                            {
                                boostLaunchMessage = CardBoost.Preset(game).Name + " — " + result.Stage;
                                boostGameSession = null;
                                SaveBoostCheckingStatus(new Hashtable(), result.Stage);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        var server = config.Endpoint(config.EntryId);
                        var probes = games.Select(game => CardBoost.Preset(game).Probes()).ToArray();
                        // The exit is not an endpoint of the profile, so Measure.Ready tests one
                        // tunnel through the entry address with every game's probes at once.
                        if (!await Task.Run(() => Measure.Ready(TunnelPath.Create(new[] { server.Address }, server.Port, server.PublicKey, config.EntryPassword), null, probes, boostLaunchCycle.Token), boostLaunchCycle.Token).ConfigureAwait(true))
                        {
                            boostLaunchMessage = CardBoost.Preset(games[0]).Name + " — " + AutoRouteStage.Route;
                            boostGameSession = null;
                            SaveBoostCheckingStatus(new Hashtable(), AutoRouteStage.Route);
                            return false;
                        }
                    }
                    // Without verified results, each game is saved with the chosen exit, the name
                    // "Выбранный выход" and zero timings.
                    var selections = games.Select(game => verified == null ? new { Key = game, Id = exit, Name = "Выбранный выход", Country = (config.Endpoint(exit) ?? config.Endpoint(config.EntryId)).Country, RouteMs = 0, PingMs = 0, SecondMs = 0, Port = 0 } : new { verified[Array.IndexOf(games, game)].Key, verified[Array.IndexOf(games, game)].Id, verified[Array.IndexOf(games, game)].Name, verified[Array.IndexOf(games, game)].Country, verified[Array.IndexOf(games, game)].RouteMs, verified[Array.IndexOf(games, game)].PingMs, verified[Array.IndexOf(games, game)].SecondMs, verified[Array.IndexOf(games, game)].Port });
                    var settingsOnly = new Hashtable { { "boost", config.ToDictionary() }, { "boostCountry", country }, { "boostMinecraft", new Hashtable() }, { "boostRoute", exit }, { "forceProxy", false }, { "boostSelections", new ArrayList(games.Select(game => selections.FirstOrDefault(item => item.Key == game)).Where(item => item != null).Select(item => (object)new Hashtable { { item.Key, new Hashtable { { "id", item.Id }, { "name", item.Name }, { "country", item.Country }, { "routeMs", item.RouteMs }, { "pingMs", item.PingMs }, { "secondMs", item.SecondMs }, { "port", item.Port } } } }).ToArray()) } };
                    try
                    {
                        // The result of the second ApplyTunnel decides whether the group launch
                        // counts as ready.
                        ready = await ApplyTunnel(settingsOnly, true, boostLaunchCycle.Token).ConfigureAwait(true);
                    }
                    catch
                    {
                        // A failed apply records the Route stage and rethrows. The finally block
                        // below still undoes the launch.
                        SaveBoostCheckingStatus(new Hashtable(), AutoRouteStage.Route);
                        throw;
                    }
                }
                finally
                {
                    boostLaunchMessage = "";
                    // Unless the launch became ready, the boost keys are removed from the
                    // settings, the cards are reset and the stored Telegram routes are removed. A
                    // session that exists but has not started is kept.
                    if (!ready)
                    {
                        Settings().Remove("boostMinecraft");
                        Settings().Remove("boostMinecraftActive");
                        if (boostGameSession == null || boostGameSession.Started) boostGameSession = null;
                        OpenMinecraftCards(new CardBoostSelection());
                        Measure.Runtime.RemoveGameRoute(TelegramBoost.Key);
                    Measure.Runtime.RemoveGameRoute("3d-edge:" + TelegramBoost.Key);
                    }
                }
                if (!ready)
                {
                    FinalizeBoostRestart(false);
                    return false;
                }
                if (history.RecordGames(games)) WebNotice(AppUserText.BoostSuccess);
                var savedSelections = games.Select(game => verified == null ? new { Key = game, Id = exit, Name = "Выбранный выход" } : (object)new { verified[Array.IndexOf(games, game)].Key, verified[Array.IndexOf(games, game)].Id, verified[Array.IndexOf(games, game)].Name }).ToArray();
                // Only the route fields are saved. The per-game selections stay with the play
                // daemon through SyncSelections.
                var finalSettings = new Hashtable { { "boost", config.ToDictionary() }, { "boostCountry", country }, { "boostMinecraft", new Hashtable() }, { "boostRoute", exit }, { "forceProxy", false } };
                SavePreferences(finalSettings);
                SaveCurrentBoostForMode(finalSettings);
                boostGameSession = new BoostGameSession { Key = games[0], Title = string.Join(", ", games.Select(game => CardBoost.Preset(game).Name).ToArray()), Started = true, StartedAt = DateTime.UtcNow };
                SaveSingleReport(TunnelRoutes.Snapshot(config.EntryId));
                updateCurrentGames(card => { if (Array.IndexOf(games, card.Id) >= 0) card.Limited = history.Blocked(card.Id); });
                // A daemon restart or sync failure is logged under "Boost для игры" and does not
                // undo a launch that is already saved.
                try { Program.Preferences = preferences; Program.PlayDaemon.Restart(Program.Preferences.Processes); Program.PlayDaemon.SyncSelections(savedSelections); }
                catch (Exception exception) { AppLog.WriteException("Boost для игры", exception); }
                FinalizeBoostRestart();
                // When verified is null, the method stops the game session if nothing is running
                // and sets boostStartRequest to show the stopped appearance. It then returns true
                // without starting WatchBootDuplex.
                if (verified == null) { FinalizeGameStopIfIdle(); boostStartRequest = observed => Task.FromResult(SetStoppedBoostAppearance(observed, false)); return true; }
                _ = WatchBootDuplex(config, games);
                return true;
            }
            var loadedBoost = Json.Read(Json.Write(payload));
            var title = Convert.ToString(loadedBoost["title"]);
            // The status is Single only for "dual" and Off otherwise. The appearance "Anda" saves
            // no filter. Other appearances take the filter of the preset whose title matches, or
            // else the payload's executable.
            return SaveBoostAppearance(loadedBoost["game"], Convert.ToString(loadedBoost["appearance"]), !"dual".Equals(Convert.ToString(loadedBoost["status"]), StringComparison.OrdinalIgnoreCase) ? BoostGameAppearance.Status.Off : BoostGameAppearance.Status.Single, "Anda".Equals(Convert.ToString(loadedBoost["appearance"]), StringComparison.OrdinalIgnoreCase) ? null : new GameRouteSettings { Filter = CardBoost.Presets().FirstOrDefault(value => value.Title == title)?.Filter ?? Convert.ToString(loadedBoost["executable"]) });
        }
        #endif
        #if REPEAT
        /// <summary>
        /// A payload without "exit" is refused with a notice, and the current state is returned,
        /// while the current boost route is over its hourly limit.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> SaveBoostRoutePreference(object payload)
        {
            if (previewMode)
            {
                if (Json.Read(Json.Write(payload)).ContainsKey("exit")) return change();
                if (history.IsLimited(preferences.BoostRoute))
                {
                    WebNotice(AppUserText.HourLimited);
                    return WebState();
                }
                return true;
            }
            if (!Json.Read(Json.Write(payload)).ContainsKey("exit") && history.IsLimited(preferences.BoostRoute))
            {
                WebNotice(AppUserText.HourLimited);
                return WebState();
            }
            return change();
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Measures candidate servers toward one exit and sends a report for each stage. Servers
        /// are checked in order of first-hop delay. The two best are then enriched with ping, or in
        /// multipath mode the three best are checked a second time. The final list is ordered and
        /// saved so a repeat request within five minutes can be answered from the cache.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<AutoRouteChoice[]> MeasureBoostRoutes(BoostConfiguration config, BoostRoutePreference selection, bool multipath, bool compareRegions, Action<object> report, CancellationToken token)
        {
            var probeServers = TunnelRoutes.Probeable(config, selection.ExitId, "").ToArray();
            // The cached ranking is reused only outside multipath, when the key and the exact list
            // of server ids match and it is at most five minutes old. Its results are then
            // replayed as reports without measuring again.
            var storedMatch = !multipath && boostRouteRanking != null && Json.Write(new[] { selection.Key }) == boostRouteRanking.Key && Json.Write(new ArrayList((probeServers.Select(value => value.Id).ToArray()))) == Json.Write(boostRouteRanking.ServerIds) && boostRouteRanking.Results.Length == probeServers.Length && DateTime.UtcNow - boostRouteRanking.MeasuredAt <= new TimeSpan(0, 5, 0) ? boostRouteRanking.Results.ToArray() : null;
            if (storedMatch != null) { for (var index = 0; index < storedMatch.Length; index++) report(new { key = selection.Key, server = index + 1, servers = storedMatch.Length, server_id = storedMatch[index].Id, iteration = storedMatch[index].SecondMs == 0 ? 1 : 2, firstMs = storedMatch[index].FirstMs, routeMs = storedMatch[index].RouteMs, secondMs = storedMatch[index].SecondMs, pingMs = storedMatch[index].PingMs, stage = storedMatch[index].Stage }); return storedMatch; }
            var relay = config.Endpoint(selection.EntryId ?? "");
            var final = multipath ? config.Endpoint(selection.ExitId) : config.FinalEndpoint(selection.ExitId);
            // Multipath measures the multipath endpoints of the exit. compareRegions measures
            // every final endpoint. Otherwise the relay and the final endpoint are measured, or
            // only the final one when they are the same, and entries lacking a probe port, address
            // or key are dropped.
            var servers = multipath ? config.MultipathEndpoints(final) : compareRegions ? config.FinalEndpoints(final) : (relay != null && relay.Id != final.Id ? new[] { relay, final } : new[] { final }).Where(value => value.ProbePort > 0 && !string.IsNullOrEmpty(value.Address) && !string.IsNullOrEmpty(value.PublicKey)).ToArray();
            // One tunnel is shared by all candidates. It uses every distinct address, but the
            // first server's port and public key.
            var tunnel = TunnelPath.Create(servers.SelectMany(value => value.Addresses).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), servers[0].Port, servers[0].PublicKey, config.EntryPassword);
            var settings = new Hashtable();
            foreach (DictionaryEntry element in preferences) settings[element.Key] = element.Value;
            settings["forceProxy"] = false;
            settings["boost"] = config.ToDictionary();
            settings["boostCountry"] = TunnelRoutes.Snapshot(selection.ExitId);
            settings["boostRoute"] = selection.ExitId;
            settings["boostLatency"] = true;
            // The multipath flag is sent only when the final endpoint is in JP.
            settings["boostMultipath"]=multipath&&final.Country=="JP";
            report(new { key = selection.Key, server = 0, servers = servers.Length, server_id = "", iteration = 1 });
            var availability=Measure.All(servers,settings,token);
            // Unreachable servers are dropped and the rest are sorted by first-hop delay. For
            // example, availability [null, 80, 35] checks server index 2 first, then index 1.
            var order=servers.Select((server,index)=>new{server,index,first=availability[index]}).Where(value=>value.first!=null).OrderBy(value=>value.first.Value).ToArray();
            var results = new AutoRouteChoice[order.Length];
            var starts = new Dictionary<string, int>();
            var finals = new Dictionary<string, int>();
            var nextStartRank = 1;
            var invokedTunnels=0;
            for (var index = 0; index < order.Length; index++)
            {
                var candidate = order[index].server;
                // Only the first four candidates use the prepared tunnel. For those, the loop
                // stops once neither the tunnel daemon nor the shield is active.
                var usesPreparedTunnel=invokedTunnels<4;
                if (token.IsCancellationRequested || usesPreparedTunnel && !Program.TunnelProcess.DaemonActive && !Program.Shield.Active)
                {
                    results = results.Where(value => value != null).ToArray();
                    break;
                }
                if(usesPreparedTunnel)invokedTunnels++;
                report(new { key = selection.Key, server = index + 1, servers = order.Length, server_id = candidate.Id,country=candidate.Country, iteration = 1 });
                var result = new AutoRouteChoice(AutoRouteStage.Checking) { Key = selection.Key, Id = selection.ExitId, Name = candidate.Name, Country = candidate.Country, Port = multipath ? candidate.MultipathProbePort : candidate.ProbePort, Server = index + 1, Servers = order.Length, FirstMs = order[index].first.Value, EntryId = selection.EntryId??"", ExitId = candidate.Id, ServerRef = candidate, Tunnel = tunnel, Prepared=usesPreparedTunnel, Enriched = false, MultipathHint = multipath, NodeId = candidate.Id, NodeAddress = candidate.PrimaryAddress, NodePort = candidate.Port, NodeKey = candidate.PublicKey, NodePassword = tunnel.Password };
                if(multipath)result.MultipathOnly=true;
                results[index] = result;
                var first = result.FirstMs;
                var startedAt = Environment.TickCount;
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, server = index + 1, servers = order.Length, server_id = candidate.Id, iteration = 1 });
                result.RouteMs = 0;
                if (token.IsCancellationRequested || !await CheckAutoRoute(BoostConfiguration.BenchmarkProbes(settings), result, token, observed => report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, routeMs = result.RouteMs, server = index + 1, servers = order.Length, server_id = candidate.Id, iteration = 1 })).ConfigureAwait(true))
                {
                    result.Reason = token.IsCancellationRequested ? AutoRouteStage.Cancelled : result.Reason;
                    results[index] = result;
                    if (token.IsCancellationRequested) break;
                    continue;
                }
                // SecondMs falls back to the elapsed time minus RouteMs, at least 1 ms.
                if (result.SecondMs == 0) result.SecondMs = Math.Max(1, Environment.TickCount - startedAt - result.RouteMs);
                // In multipath mode, a check without a positive ping and route time is marked
                // "invalid" even though it passed.
                if(multipath&&(result.PingMs<=0||result.RouteMs<=0)){result.Available=false;result.Reason="invalid";results[index]=result;continue;}
                results[index] = result;
                // Start ranks are numbered 1, 2, … in the order candidates pass, and they are used
                // later as startRank.
                starts[candidate.Id]=nextStartRank++;
            }
            if (token.IsCancellationRequested)
            {
                // After cancellation, servers past the number of results gathered are reported as
                // stopped, with no score.
                for (var index = results.Length; index < servers.Length; index++) report(SetStoppedBoostAppearance(new { key = selection.Key, route = servers[index].Id, id = servers[index].Id, firstMs = availability[index], routeMs = 0, secondMs = 0, pingMs = 0, score = int.MaxValue, server = index + 1, servers = order.Length, server_id = servers[index].Id, cancelled = true }, true));
                return results.Where(value => value != null).ToArray();
            }
            // The fastest available results by RouteMs plus SecondMs go on to enrichment: two
            // normally, three in multipath.
            var available = results.Where(value => value.Available).OrderBy(value => value.RouteMs + value.SecondMs).Take(multipath?3:2).ToArray();
            for (var index = 0; index < available.Length && !multipath; index++)
            {
                var result = available[index];
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 1, enrich = "ping" });
                // Enrichment waits 500 ms minus the time since allPingsFinishedAt, never less than
                // 0. If the pings finished 200 ms ago, it waits up to 300 ms.
                enrichBoostAvailability(result, Math.Max(0, 500 - (Environment.TickCount - allPingsFinishedAt)));
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 1 });
            }
            var nextFinishRank = 4;
            for (var index = 0; index < available.Length && multipath; index++)
            {
                var result = available[index];
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 1, enrich = "ping" });
                enrichBoostAvailability(result, Math.Max(0, 500 - (Environment.TickCount - allPingsFinishedAt)));
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 1 });
                // Finish ranks for multipath start at 4.
                finals[result.ServerRef.Id] = nextFinishRank++;
            }
            for (var index=0;index<available.Length&&multipath;index++)
            {
                var result = available[index];
                // Each second pass waits 500 ms first. A cancellation during that wait throws from
                // Task.Delay.
                await Task.Delay(500,token).ConfigureAwait(false);if(token.IsCancellationRequested)break;
                result.RouteMs = 0;
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 2 });
                if (token.IsCancellationRequested || !await CheckAutoRoute(BoostConfiguration.BenchmarkProbes(settings), result, token, observed => report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 2 })).ConfigureAwait(true)) { results[Array.IndexOf(results, result)] = result; if (token.IsCancellationRequested) break; continue; }
                // RouteMs is doubled after the second check, before enrichment runs again.
                result.RouteMs *= 2;
                var checkedAvailable = result.Available;
                var checkedReason = result.Reason;
                result.Actual = true;
                enrichBoostAvailability(result, Math.Max(0, 500 - (Environment.TickCount - allPingsFinishedAt)));
                // A result stays available only if both the check and the enrichment accept it.
                // The reason from the check is kept when availability is lost.
                result.Available &= checkedAvailable;
                result.Reason = result.Available ? "" : checkedReason;
                report(new { key = selection.Key, id = result.Id, country=result.Country, firstMs = result.FirstMs, pingMs = result.PingMs, routeMs = result.RouteMs, secondMs = result.SecondMs, server = results.ToList().IndexOf(result) + 1, servers = order.Length, server_id = result.ExitId, iteration = 2 });
                results[Array.IndexOf(results, result)] = result;
                var total = results.Select(value => value == null || value.SecondMs == 0 ? int.MaxValue : value.RouteMs + value.SecondMs).ToArray();
                if(multipath)for(var listed=0;listed<results.Length;listed++)if(results[listed].ServerRef!=null&&finals.ContainsKey(results[listed].ServerRef.Id))total[listed]=int.MaxValue;
                var returned = total.Select((value, i) => new { value, i }).Where(value => value.value != int.MaxValue).OrderBy(value => value.value).Select(value => value.i).ToArray();
                if (returned.Length > 1 && result == results[Array.IndexOf(results, result)]) break;
            }
            results = results.Where(value => value != null).ToArray();
            // Each available result is scored as RouteMs + SecondMs + min(ping × 4, 220). JP adds
            // nothing. Other countries add 5 plus their index, or int.MaxValue/2 when the sum is
            // over 170. Example: 40+50 ms with 30 ms ping gives 210 in JP and 215 as a non-JP
            // first entry. Unavailable results sort last.
            var ordered = results.Select((value, index) => new { value, order = value.Available ? (value.RouteMs + value.SecondMs + Math.Min(Math.Max(0, value.PingMs) * 4, 220)) + (value.Country == "JP" ? 0 : value.RouteMs + value.SecondMs > 170 ? int.MaxValue / 2 : 5 + index) : long.MaxValue }).OrderBy(value => value.order).Select(value => value.value).ToArray();
            // The score shown is ((route + second) × 2 + ping × 0.5) / 2, so 40, 50 and 30 give
            // 97. Multipath shows RouteMs/2 + max(0, 4000 − ping) instead.
            for (var index = 0; index < ordered.Length; index++) report(SetStoppedBoostAppearance(new { key = selection.Key, route = ordered[index].Id, id = ordered[index].Id, firstMs = ordered[index].FirstMs, pingMs = ordered[index].PingMs, routeMs = ordered[index].RouteMs, secondMs = ordered[index].SecondMs, relayAvailable = ordered[index].Country == "RU" || servers.Length > index + 1 || multipath, startRank = ordered[index].Available?starts[ordered[index].ServerRef.Id]: 0, finishRank = multipath && finals.ContainsKey(ordered[index].ServerRef.Id) ? finals[ordered[index].ServerRef.Id] : 0, score = ordered[index].Available?(multipath ? ordered[index].RouteMs/2+Math.Max(0,4000-ordered[index].PingMs) : (int)(((ordered[index].RouteMs + ordered[index].SecondMs) * 2.0 + ordered[index].PingMs * 0.5) / 2)):int.MaxValue, usability = ordered[index].Usability, streamMs=ordered[index].StreamMs, export = true, server = index + 1, servers = order.Length, server_id = ordered[index].Id }));
            // Servers beyond the ordered count are reported with no score.
            for (var index = ordered.Length; index < servers.Length; index++)
            {
                var server = servers[index];
                report(SetStoppedBoostAppearance(new { key = selection.Key, route = server.Id, id = server.Id, firstMs = availability[index], pingMs = 0, routeMs = 0, secondMs = 0, score = int.MaxValue, server = index + 1, servers = order.Length, server_id = server.Id }));
            }
            // The ranking is stored only when the run was not cancelled, which is what the
            // five-minute cache above reads.
            if (!token.IsCancellationRequested) SaveBoostRanking(selection, ordered);
            return results;
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Any tunnel other than the Telegram key goes to the game discovery path. For Telegram,
        /// the console boost must say it can apply, or NoRoute is thrown. The tunnel is applied,
        /// records and draft are saved, and the service starts, or stops if starting fails.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> ApplyBoostDiscovery(object payload)
        {
            var values = Json.Read(Json.Write(payload));
            var tunnelId = values.ContainsKey("tunnel") ? Convert.ToString(values["tunnel"]) : "";
            if (!string.Equals(tunnelId, TelegramBoost.Key, StringComparison.Ordinal))
            {
                return ApplyGameBoostDiscovery(values);
            }
            var result = new BoostDiscoveryResult();
            var ready = await consoleBoost.ReadyAsync(values, result).ConfigureAwait(true);
            if (!ready || !result.CanApply) throw new InvalidOperationException(AppUserText.NoRoute);
            await ApplyTunnel(result.Settings, true).ConfigureAwait(true);
            TelegramBoost.SaveRecords(result.Records).Save();
            Program.Preferences=Settings();
            if(!Start(false))Stop();
            TelegramBoost.SaveDraft(Settings()["minecraftLocalPort"],Settings()["relay"],true);
            // The issuer credentials are saved with the current UTC time in round-trip "o" format.
            TelegramBoost.SaveIssuerCredentials(Convert.ToString(values["issuer"]), Convert.ToString(values["password"]), DateTime.UtcNow.ToString("o"));
            return WebState();
        }
        #endif
        /// <summary>
        /// Cancels only when the payload id matches the discovery now running. It always returns
        /// true, so a stale cancel request is harmless.
        /// </summary>
        private object CancelBoostDiscovery(object payload)
        {
            var values = Json.Read(Json.Write(payload));
            var id = Convert.ToString(values.ContainsKey("id") ? values["id"] : null);
            if (id == boostDiscoveryId && boostDiscoveryCycle != null) boostDiscoveryCycle.Cancel();
            return true;
        }
        #if REPEAT
        /// <summary>
        /// Starts route discovery for a game or the full profile. It refuses while another action
        /// is busy or the route base has expired. For "auto-route" it fills in an entry. Requests
        /// whose route is not proven, or card presets without continuous proof, are answered with
        /// an empty discovery report instead of a search.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> DiscoverBoostRoute(object payload)
        {
            if (stopping || downloading || changingPreferences || boostLaunchCycle != null || boostStopping) throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            if (BotAccess.Shared.HasExpired) throw new InvalidOperationException("Сначала обновите базу маршрутов.");
            var values = Json.Read(Json.Write(payload));
            var fullProfile = BotAccess.Shared.CachedBoost;
            var hasExit = values.ContainsKey("exitId");
            var hasEntry = values.ContainsKey("entryId");
            // The proof map is written as a brace-wrapped list of id:flag pairs with normalized
            // ids. Its Length is at most 1 only when Proofs is null, because otherwise the builder
            // holds at least the two braces.
            var fullProofs = fullProfile.Proofs != null ? new StringBuilder("{") : new StringBuilder();
            if (fullProofs.Length > 0)
            {
                foreach (var entry in fullProfile.Proofs)
                {
                    if (fullProofs.Length > 1) fullProofs.Append(",");
                    var proofId = ForeignExitIds.Normalize(entry.Key) ?? entry.Key;
                    fullProofs.Append(Json.Write(proofId)).Append(":").Append(entry.Value.Valid ? "true" : "false");
                }
                fullProofs.Append("}");
            }
            // The exit comes from the payload, or from the preferred boost route's endpoint, and
            // is normalized. The raw BoostRoute is used when normalizing yields null.
            var exitId = ForeignExitIds.Normalize(hasExit ? Convert.ToString(values["exitId"]) : fullProfile.Endpoint(preferences.BoostRoute)?.Id) ?? preferences.BoostRoute;
            // An entry is chosen only for "auto-route" without an explicit exit. The order is: the
            // payload's entryId, the direct entry for the exit, a proven non-RU route ranked NL,
            // IT, SE and then the rest by id hash, and finally the profile's default entry.
            var entryId = hasExit || Convert.ToString(values.ContainsKey("id") ? values["id"] : null)!="auto-route"?null:(hasEntry ? Convert.ToString(values["entryId"]) : Measure.DirectEntryId(fullProfile, exitId)
                            ?? fullProfile.Endpoints.Where(route => route.Country != "RU" && (fullProofs.Length <= 1 || Measure.Proven(fullProfile, route.Id, exitId)))
                            .OrderBy(route => route.Country == "NL" ? 0 : route.Country == "IT" ? 1 : route.Country == "SE" ? 2 : 3 + route.Id.GetHashCode())
                            .Select(route => route.Id).FirstOrDefault())??fullProfile.EntryId;
            // The chosen entry is written back into the payload, so ApplyGameBoostDiscovery sees
            // the same value.
            values["entryId"]=entryId;
            var selection = new Hashtable { { "exit", exitId }, { "entry", entryId }, { "level", Convert.ToInt32(values.ContainsKey("level") ? values["level"] : preferences.MultipathLevel) } };
            var id = Convert.ToString(values["id"]);
            var graphPreset = GameBoost.Preset(id);
            var cardPreset = CardBoost.Preset(id);
            // Game presets, card presets and "full" count as single-game requests, and they check
            // proof against the chosen entry and exit.
            var soloGame = graphPreset != null || cardPreset != null || string.Equals(id, "full", StringComparison.OrdinalIgnoreCase);
            var continuousReady = soloGame ? Measure.ContinuousReady(fullProfile) : fullProfile.ContinuousProofVerified;
            var expertRoute = fullProfile.Endpoint(exitId) != null && (!soloGame || fullProofs.Length <= 1 || Measure.Proven(fullProfile, entryId, exitId));
            if ((!string.Equals(Convert.ToString(values["id"]), "auto-route", StringComparison.Ordinal) && !expertRoute) || cardPreset != null && !continuousReady)
            {
                // On the refused path, a later start request is shown as stopped when the request
                // was a card preset or when continuous proof holds.
                boostStartRequest = result => Task.FromResult(cardPreset != null || continuousReady ? SetStoppedBoostAppearance(result, false) : result);
                WebSend("boostDiscovery", new { key = Convert.ToString(values["id"]), route = "", attempts = 1, servers = 0 });
                if (cardPreset != null && !continuousReady) throw new InvalidOperationException(AppUserText.NoRoute);
                return WebState();
            }
            return ApplyGameBoostDiscovery(values);
        }
        #endif
        /// <summary>
        /// Needs a game session to exist. The duration is whole seconds since the session started,
        /// so 95.7 s is saved as 95.
        /// </summary>
        private void SaveSingleReport(string route)
        {
            MatchReports.Save(new { mode = "single", game = boostGameSession.Title, primary = route, ended = DateTime.UtcNow.ToString("o"), duration = (int)(DateTime.UtcNow - boostGameSession.StartedAt).TotalSeconds });
        }
        #if REPEAT
        /// <summary>
        /// Reads the hardware profile, reporting progress to the page, and returns the quality
        /// choices for it. The profile is clamped to 0–2, so 3 becomes 2. Profile 0 counts as a
        /// weak processor and gets the smaller labels, resolutions and bitrates.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> QualitySettings()
        {
            var machine = await HardwareProfile.Configure(new Progress<string>(WebQualityProgress)).ConfigureAwait(true);
            var profile = Math.Max(0, Math.Min(2, Convert.ToInt32(machine.Profile)));
            var weak = profile == 0;
            // A quality setting that reads back as a list is treated as having no manual values.
            var manual = (object)Json.Read(Json.Write(Measure.Configuration.Quality)) is ArrayList
                ? null : Measure.Configuration.Quality;
            return new { setting = "smoothness", mode = profile, recommended = HardwareProfile.Recommendation(machine).Profile,
                weakProcessor = weak, choices = new { weak = weak ? "Минимум" : "Быстрее", balanced = "Плавность", smooth = weak ? "Максимум" : "Мощнее" },
                resolutions = new { balanced = weak?854:1280, smooth = weak?854:1920 },
                bitrates = new { balanced = weak?7000:9000, smooth = weak?11000:18000 },
                custom = profile==0?(manual??new Hashtable{{"resolution",854},{"bitrate",7000}}):manual };
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Saves a quality mode while the game circuit and VPN are off. The mode is clamped to 0–2,
        /// and a machine whose profile is 0 always ends up in mode 0. The diagnostics file is then
        /// updated on a best-effort basis, and the fresh settings are returned.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> SaveQualitySettings(object payload)
        {
            if (running == "velsafen-std.exe" || vpn!=null&&vpn.Phase!="off") throw new InvalidOperationException("Остановите игровой контур перед изменением настроек.");
            var loaded = Json.Read(Json.Write(payload));
            // The multipath quality settings are dropped before the new mode is stored.
            Measure.Configuration.DropMultipathQualitySettings();
            var mode = Math.Max(0, Math.Min(2, Convert.ToInt32(loaded.ContainsKey("mode") ? loaded["mode"] : 0)));
            var machine = await HardwareProfile.Configure().ConfigureAwait(true);
            if ((mode != 0 || !machine.WeakProcessor)
                && Math.Max(0,Math.Min(2,Convert.ToInt32(machine.Profile)))==0)
            {
                mode=0;
            }
            Measure.Configuration.SetQuality(mode, loaded.ContainsKey("resolution") ? Convert.ToInt32(loaded["resolution"]) : 0, loaded.ContainsKey("bitrate") ? Convert.ToInt32(loaded["bitrate"]) : 0);
            try { var diagnosticPath = System.IO.Path.Combine(Measure.Folder, "diagnostics.json");
                var diagnostic = System.IO.File.Exists(diagnosticPath) ? Json.Read(System.IO.File.ReadAllText(diagnosticPath)) : new Dictionary<string, object>();
                // Mode 0 always uses 854. Other modes clamp the requested resolution to 640–3840,
                // so 5000 becomes 3840. A missing "resolution" key throws here, and the
                // surrounding catch absorbs it.
                var resolution = mode == 0 ? 854 : Math.Max(640, Math.Min(3840, Convert.ToInt32(loaded["resolution"])));
                // The video buffer is 125 ms below 1920 pixels wide and 167 ms from 1920 up. Clock
                // remapping is on only from 1920.
                diagnostic["last"] = new { alternatePort = 29240, reason = "Качество изменено", safety = "balanced", encoderPreset = "p6", maxFps = 60, videoBufferMs = resolution < 1920 ? 125 : 167,
                    streamClockRemap = resolution >= 1920 };
                System.IO.File.WriteAllText(diagnosticPath, Json.Write(diagnostic));
            } catch { }
            // The settings are written to Json and read back, so the page gets plain dictionaries.
            return Json.Read(Json.Write(await QualitySettings()));
        }
        #endif
        #if REPEAT
        /// <summary>
        /// Reports whether the chosen route for a game is ready. A running launch or a pending
        /// launch message returns not ready with that message. Preview mode always returns ready on
        /// port 19119.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> RouteReadiness(object payload)
        {
            if (boostLaunchCycle != null || !string.IsNullOrEmpty(boostLaunchMessage)) return new { ready = false, message = boostLaunchMessage };
            if (previewMode) return new { ready = true, shared = true, port = 19119 };
            var values = payload as Hashtable;
            var game = Json.Read(Json.Write(payload));
            var id = Convert.ToString(game["id"]);
            var config = BotAccess.Shared.CachedBoost;
            var fresh = BotAccess.Shared.LastBoostRefreshed && Program.PlayDaemon.Active;
            var applied=vpn.AppliedPreferences;
            // part is the applied route, but only when the executable matches the applied boost
            // and its endpoint is available. PC profiles use BoostRoute directly.
            var part = applied != null && BoostConfiguration.Matches(applied, Convert.ToString(game["executable"]))
                && applied.Boost != null && BoostConfiguration.EndpointAvailable(applied)
                ? (BoostConfiguration.IsPc(applied) ? applied.BoostRoute : BoostConfiguration.SelectedRoute(applied)) : null;
            // A boolean "ready" in the payload overrides the check. Otherwise every part of the
            // service must be live, and the current server and exit must equal the profile entry
            // and part.
            var exact=values!=null&&values.ContainsKey("ready")?values["ready"] is bool&&(bool)values["ready"]
                : part != null && Program.Shield.Active && vpn.BoostActive && vpn.RouterAlive && Program.PlayDaemon.Active && vpn.CurrentServer == config.EntryId && vpn.CurrentExitId == part;
            // Without an applied route, part falls back to the first route available in the cached
            // profile.
            return new { ready = exact, port = 19119, part = part ?? TunnelRoutes.FirstAvailable(config).Id, fresh };
        }
        #endif
        /// <summary>
        /// Shows the direct ping, or "— мс" for null. Only real values are added to the ping
        /// history.
        /// </summary>
        private void SetDirectPing(int? ms)
        {
            lastTcpDelay = ms;
            tcpLatency.Text = ms.HasValue ? ms + " мс" : "— мс";
            if (ms.HasValue) RecordPing(ms.Value);
        }
        /// <summary>
        /// Points direct ping sampling at a new node. The same node with sampling already running
        /// is left alone. Otherwise the old loop is cancelled, the display is cleared, and a new
        /// loop starts unless the node is null.
        /// </summary>
        internal void UpdateDirectPing(Node node)
        {
            if (node == pingNode && connectionPingCycle != null) return;
            if (connectionPingCycle != null) { connectionPingCycle.Cancel(); connectionPingCycle = null; }
            pingNode = node;
            SetDirectPing(null);
            if (node == null) return;
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            connectionPingCycle = cycle;
            WatchConnectionPing(node, cycle);
        }
        #if REPEAT
        /// <summary>
        /// Pings the node until its cycle is cancelled. The first sample is taken at once. Later
        /// samples follow 15 s apart, or 2 s apart once a failure has been seen. Only IP literals
        /// are pinged, with a 1.5 s timeout, so a host name always counts as a loss.
        /// </summary>
        [DebuggerStepThrough]
        private async void SampleConnectionPing(Node node, CancellationTokenSource cycle)
        {
            var last = long.MinValue;
            var loss = 0;
            while (!cycle.IsCancellationRequested)
            {
                // The wait is the interval minus the time since the last sample. For example, 4 s
                // after a good sample the loop waits 11 s.
                var required = last == long.MinValue ? 0L : TimeSpan.FromSeconds(loss > 0 ? 2 : 15).Ticks - (DateTime.UtcNow.Ticks - last);
                // ConfigureAwait(false) lets the loop carry on off the UI thread, which is why
                // results are shown through InvokeOnUi.
                if (required > 0) try { await Task.Delay(TimeSpan.FromTicks(required), cycle.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                if (cycle.IsCancellationRequested || IsDisposed) return;
                int ping;
                using (var pinger = new Ping())
                {
                    IPAddress address;
                    ping = IPAddress.TryParse(node.Host, out address)
                        ? (pinger.Send(address, 1500) is PingReply reply && reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : -1) : -1;
                }
                last = DateTime.UtcNow.Ticks;
                if (cycle.IsCancellationRequested || IsDisposed) return;
                InvokeOnUi(delegate
                {
                    // Results from a node that was replaced while the ping ran are ignored.
                    if (pingNode != node) return;
                    // One success shows the value and resets the loss count. The display is
                    // cleared only after three failures in a row, so a single loss keeps the last
                    // value.
                    if (ping >= 0) { SetDirectPing(ping); loss = 0; }
                    else if (++loss >= 3) SetDirectPing(null);
                });
            }
        }
        #endif
        /// <summary>
        /// Stores the tunnel delay on the UI thread. Values that arrive while not connected, or
        /// that are negative, are ignored.
        /// </summary>
        internal void UpdateTunnelPing(int ms)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateTunnelPing(ms))); return; }
            if (phase != "connected" || ms < 0) return;
            lastDelay = ms;
        }
        #if REPEAT
        /// <summary>
        /// Loads the server catalog and measures pings. It returns false when access has expired,
        /// before or after the load, when the catalog is empty, on cancellation, or after a logged
        /// error. Its end-of-access check runs without being awaited.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> RefreshServers(bool extra = false)
        {
            try
            {
                if (BotAccess.Shared.HasExpired)
                {
                    ClearUnavailableServers();
                    return false;
                }
                var updated = await BotAccess.Shared.LoadCatalog(lifetime.Token).ConfigureAwait(true);
                if (updated == null)
                {
                    ClearUnavailableServers();
                    return false;
                }
                serverCatalog = updated;
                if (BotAccess.Shared.HasExpired)
                {
                    ClearUnavailableServers();
                    return false;
                }
                await SendServerPings(extra).ConfigureAwait(true);
                _ = AutoDetectApproachingEnd();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                AppLog.WriteException("Серверы", exception);
                return false;
            }
        }
        #endif
        /// <summary>
        /// Forgets the catalog and the pings, stops any ping run, and tells the page why servers
        /// are unavailable.
        /// </summary>
        private void ClearUnavailableServers()
        {
            serverCatalog = null;
            directPings.Clear();
            if (serverPingCycle != null) serverPingCycle.Cancel();
            WebSend("serverAccessDenied", new { expired = BotAccess.Shared.HasExpired });
        }
        private object ServerState()
        {
            // Null names are sent as empty strings, so the page always gets text fields.
            return new { selected = preferences.PreferredServer ?? "", name = preferences.PreferredServerName ?? "", current = vpn.CurrentServerName ?? "", onReserve = vpn.OnReserve, reserveAvailable = vpn.CanUseReserve };
        }
        /// <summary>
        /// Reloads the profile, with the argument set to true only when the VPN is off, and tells
        /// the page the boost data changed. Errors are logged and returned as an error message
        /// instead of being thrown.
        /// </summary>
        [DebuggerStepThrough]
        private async Task<object> CheckVpnReserve()
        {
            try
            {
                await RefreshProfile(phase == "off").ConfigureAwait(true);
                WebSend("boostUpdated", new { value = true });
                return new { value = true, reserveAvailable = vpn.CanUseReserve };
            }
            catch (Exception exception)
            {
                AppLog.WriteException("VPN: проверка резерва", exception);
                return new { error = exception.Message };
            }
        }
        /// <summary>
        /// Refreshes the access profile and the server list. With force, which is set while the VPN
        /// is off, it also measures the reserve on this network, which is what lets UseVpnReserve
        /// switch to it.
        /// </summary>
        private async Task RefreshProfile(bool force)
        {
            await BotAccess.Shared.Refresh(force, lifetime.Token).ConfigureAwait(true);
            await LoadServers(false, false).ConfigureAwait(true);
            if (force && serverCatalog != null) await vpn.RefreshReserveAsync(serverCatalog, preferences.Clone(), lifetime.Token).ConfigureAwait(true);
        }
        /// <summary>
        /// Switches to the reserve connection. It refuses while another action is busy, in "dpi"
        /// mode, or with an HTTP developer proxy. RequireLease runs before ConnectReserve.
        /// </summary>
        private object UseVpnReserve()
        {
            if (stopping || downloading || changingPreferences || boostLaunchCycle != null || boostStopping) throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            if (preferences.ConnectionMode == "dpi" || DeveloperProxy.Load().Mode == "http") throw new InvalidOperationException("Переключитесь в режим VPN, чтобы использовать резерв.");
            BotAccess.Shared.RequireLease();
            vpn.ConnectReserve();
            return WebState();
        }
    }
}
