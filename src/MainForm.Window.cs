/*
 * Runs the client's main window. It switches between lazily built embedded pages and shows the
 * connection phase in labels, the tray icon and the web view. It also runs the connect/disconnect
 * sequence, which checks subscription access and then starts the DPI, custom-proxy, local-proxy or
 * VPN path, with optional BOOST game routing. UpdateState is the one place where a phase becomes
 * visible, and it marshals itself to the UI thread. ToggleConnection stores each start attempt in
 * connectionPreparation; after every await it checks that this attempt is still current and that
 * the attempt's token is not cancelled. Commands from a channel, deferred exit and the update
 * check all end up calling Toggle or ExitApp.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
#if REPEAT
        /// <summary>
        /// Polls at most four times, 1.2 s apart, so it gives up after about 4.8 s. It waits for
        /// the web view to be ready and idle, then offers any pending crash reports once. It
        /// returns after the first check that gets past readiness, whether or not anything was
        /// sent.
        /// </summary>
        private async void AskReports() {
            for (int i = 0; i < 4; i++) {
                // Checked both before and after the delay, because the form can be disposed while
                // the task is waiting.
                if (IsDisposed) return;
                await Task.Delay(1200);
                if (IsDisposed) return;
                // A pass that finds the web view unready or busy uses up one of the four tries. If
                // the view never frees up, no reports are offered in this call.
                if (!webReady || WebBusy()) continue;
                var crashes = ErrorReports.Pending();
                if (crashes.Count == 0) return;
                // The reports are only sent when TrySetPrompt succeeds, so a prompt that was
                // already shown is not repeated. The method returns even when nothing was sent.
                if (ErrorReports.TrySetPrompt()) WebSend("errorReport", new { items = crashes, prompt = true });
                return;
            }
        }
#endif
        /// <summary>
        /// The title shows the first matching state in the order Allowed, Checking, Offline,
        /// HasExpired, LoginRequired, then the fallback. An account that is allowed but currently
        /// offline therefore still shows as active.
        /// </summary>
        private void RefreshAccessCard() {
            // Preview mode shows fixed sample texts and never reads the shared access state.
            if (previewMode) { accessTitle.Text = "Доступ активен"; accessExpiry.Text = "До 31.12.2026 · пример"; return; }
            var access = BotAccess.Shared;
            accessTitle.Text = access.Allowed ? "Доступ активен" : access.Checking ? "Проверяем доступ…" : access.Offline ? "Нет связи с сервисом" : access.HasExpired ? "Доступ закончился" : access.LoginRequired ? "Нужен вход" : "Проверьте доступ";
            accessTitle.ForeColor = access.Allowed ? Theme.Mint : Theme.Muted;
            // Offline without access asks the user to retry. A linked account shows ExpiryText
            // with its longer prefix shortened. Everything else gets the sign-in hint. The tooltip
            // below always carries the full, unshortened ExpiryText.
            accessExpiry.Text = access.Offline && !access.Allowed ? "Повторите обновление" : access.Linked ? access.ExpiryText.Replace("Доступ до ", "До ") : "Через Telegram";
            tips.SetToolTip(accessExpiry, access.ExpiryText);
        }
        /// <summary>
        /// Turns a dialog form into a child control of contentHost. The width is scaled by
        /// connectionPage.Width over the page's client width, and the height by
        /// connectionPage.Height over 740. Example: a 600 px host and a 500 px page give a
        /// horizontal factor of 1.2.
        /// </summary>
        private void EmbedPage(SettingsDialog page) {
            // WinForms refuses to add a top-level form to another control's Controls, so this must
            // be cleared before the Add below.
            page.TopLevel = false;
            page.FormBorderStyle = FormBorderStyle.None;
            page.ShowInTaskbar = false;
            var scale = (float)connectionPage.Width / page.ClientSize.Width;
            page.Scale(new SizeF(scale, (float)connectionPage.Height / 740));
            page.Location = Point.Empty;
            contentHost.Controls.Add(page);
        }

        /// <summary>
        /// Does nothing while preferences are being changed or after disposal. Each page is created
        /// on its first visit and then kept. The settings page is the exception: it is rebuilt
        /// after a cancel and on every new visit.
        /// </summary>
        internal void SelectSection(string next) {
            if (changingPreferences || IsDisposed) return;
            // The previous page is hidden first, so at most one embedded page is visible over the
            // connection panel.
            if (currentPage != null) currentPage.Hide();
            connectionPage.Visible = next == "connection";
            // A new visit builds the page anew from the preferences as they are now, so its save
            // cannot undo a change made elsewhere since the page was last shown.
            if (next == "settings" && section != "settings" && settingsPage != null) { var stale = settingsPage; settingsPage = null; stale.Close(); stale.Dispose(); }
            if (next == "settings" && settingsPage == null) {
                settingsPage = new SettingsForm(preferences);
                settingsPage.SupportRequested += ShowNativeDiagnostics;
#if REPEAT
                // After a successful refresh, the balloon says whether access was granted, whether
                // only the games scope is active, or that nothing changed. A failure gets a
                // warning balloon that distinguishes an offline service from a failed
                // confirmation.
                settingsPage.RefreshSubscriptionRequested += async () => { if (await BotAccess.Shared.RefreshDetailsSafe()) tray.ShowBalloonTip(5000, "Подписка обновлена", BotAccess.Shared.Allowed ? "Серверы получены с сайта VELSAFEN." : BotAccess.Shared.SubscriptionScope == "games" ? "Для обычных серверов нужен активный доступ: Смарт или Сервер." : "Состояние доступа не изменилось.", ToolTipIcon.Info); else tray.ShowBalloonTip(5000, "Обновите подписку", BotAccess.Shared.Offline ? "Сайт подписки сейчас недоступен. Локальные настройки не затронуты." : "Не удалось подтвердить доступ. Локальные настройки не затронуты.", ToolTipIcon.Warning); };
#else
                // The refresh reloads the subscription list and reports the result as a notice.
                settingsPage.RefreshSubscriptionRequested += RefreshSubscriptionFromWeb;
#endif
                EmbedPage(settingsPage);
#if REPEAT
                // SavePreferences runs with applyStartup true before the page is hidden.
                // ToggleConnection(false) then stops an active connection or starts a new attempt,
                // depending on the current state. If anything throws, the error is logged and
                // shown as a balloon, and the settings page stays open.
                settingsPage.PageAccepted += async (sender, e) => {
                    try { await SavePreferences(settingsPage.SelectedPreferences(), true); settingsPage.Hide(); currentPage = null; SelectSection("connection"); await ToggleConnection(false); }
                    catch (Exception ex) { AppLog.Write("Настройки", "Не удалось применить настройки: " + ex.Message, AppLog.Level.Error); tray.ShowBalloonTip(5000, "Настройки не применены", ex.Message, ToolTipIcon.Error); }
                };
#else
                // The accepted page is saved through SaveSettings, which reports the outcome on the page.
                settingsPage.PageAccepted += (sender, e) => SaveSettings();
#endif
                // The field is cleared before Close and Dispose. The recursive
                // SelectSection("settings") call then builds a fresh page from the saved
                // preferences, which throws away unsaved edits.
                settingsPage.PageCancelled += (sender, e) => { var page = settingsPage; settingsPage = null; currentPage = null; page.Close(); page.Dispose(); SelectSection("settings"); };
            }
            if (next == "account" && accountPage == null) {
                // The account page receives StopForAccessChange to call before access changes. It
                // also gets a callback that refreshes the access card and asks an active VPN to
                // reconnect.
                accountPage = new AccountForm(StopForAccessChange, () => { RefreshAccessCard(); if (vpn.Active) vpn.RequestReconnect(); }, previewMode);
                EmbedPage(accountPage);
                accountPage.StatusChanged += RefreshAccessCard;
                HidePageClose(accountPage);
            }
            if (next == "logs" && logsPage == null) {
                logsPage = new LogsForm(previewMode, () => ShowNativeDiagnostics());
                EmbedPage(logsPage);
                HidePageClose(logsPage);
            }
            // "connection" and any unknown name leave currentPage null, so only the connection
            // panel remains visible.
            currentPage = next == "settings" ? settingsPage : next == "account" ? accountPage : next == "logs" ? logsPage : null;
            section = next;
            // Resetting the scroll offset keeps a newly shown page from opening at the previous
            // page's scroll position.
            contentHost.AutoScrollPosition = Point.Empty;
            if (currentPage != null) {
                currentPage.Show();
                currentPage.BringToFront();
                // The account view is refreshed every time it is shown, not only when it is
                // created.
                if (currentPage == accountPage) accountPage.RefreshView();
            }
            homeLink.Selected = next == "connection";
            accountLink.Selected = next == "account";
            settingsLink.Selected = next == "settings";
            logsLink.Selected = next == "logs";
            // Timers, the access card and the startup update offer are refreshed after every
            // switch, because visibility of the connection panel changes what they should do.
            UpdateTimers();
            RefreshAccessCard();
            OfferStartupUpdate();
        }
        /// <summary>
        /// Only searches the page's direct children, because Controls is not recursive. It hides
        /// the buttons that would close an embedded page with OK.
        /// </summary>
        private static void HidePageClose(SettingsDialog page) {
            foreach (var control in page.Controls.OfType<ActionButton>())
                if (control.DialogResult == DialogResult.OK) control.Hide();
        }
        /// <summary>
        /// Builds a sidebar navigation button, 196×48 px at x = 12; the caller supplies the
        /// vertical position.
        /// </summary>
        private static ActionButton MenuButton(string text, string glyph, int y) {
            return new ActionButton {
                Text = text, Glyph = glyph, Navigation = true, Secondary = true,
                Location = new Point(12, y), Size = new Size(196, 48),
                Font = new Font("Segoe UI", 10, FontStyle.Bold), AccessibleName = text
            };
        }
        /// <summary>
        /// True only when the user enabled quiet mode and Windows also reports that notifications
        /// should be suppressed.
        /// </summary>
        bool QuietNow { get { return preferences.QuietMode && WindowsIntegration.SuppressNotifications(); } }
        private void ShowTrayHint() {
            tray.ShowBalloonTip(2500, "VELSAFEN работает в трее", "Для отключения откройте программу или выберите «Выход» в меню значка.", ToolTipIcon.Info);
        }
        /// <summary>
        /// If the window is visible, deferred notices are dropped and the update offer is shown in
        /// the window instead. While hidden and quiet, the notices are kept for a later call. At
        /// most one balloon appears per call, and the update notice goes first.
        /// </summary>
        private void DeliverDeferredNotices() {
            if (Visible) { deferredUpdate = null; deferredTrayHint = false; OfferStartupUpdate(); return; }
            if (QuietNow) return;
            // The update balloon is also held back while an update session is busy. deferredUpdate
            // is cleared only after the balloon has been shown.
            if (deferredUpdate != null && !UpdateSessionBusy) { tray.ShowBalloonTip(5000, "Доступно обновление VELSAFEN", "Версия " + deferredUpdate + " готова к установке.", ToolTipIcon.Info); deferredUpdate = null; return; }
            // The tray hint is only shown while the VPN is active, but the flag is cleared either
            // way, so the hint is attempted once at most.
            if (deferredTrayHint) { if (vpn.Active) ShowTrayHint(); deferredTrayHint = false; }
        }
        /// <summary>
        /// Power events arrive off the UI thread, so the reconnect is posted with BeginInvoke. It
        /// only fires on resume, with AutoRecover on and the VPN active, and both are rechecked
        /// inside the posted action.
        /// </summary>
        void PowerChanged(object sender, PowerModeChangedEventArgs e) {
            if (e.Mode != PowerModes.Resume || IsDisposed || !IsHandleCreated) return;
            // BeginInvoke throws InvalidOperationException if the handle is destroyed between the
            // check above and the call. That case is ignored.
            try { BeginInvoke(new Action(() => { if (!IsDisposed && preferences.AutoRecover && vpn.Active) vpn.RequestReconnect(); })); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Adds the link to the form's own Controls, not to a panel. The caller gets the link back
        /// for placing handlers.
        /// </summary>
        private LinkLabel MakeLink(string text, int x, int y, int width, ContentAlignment align) {
            LinkLabel link = new LinkLabel();
            link.Text = text;
            link.Location = new Point(x, y);
            link.Size = new Size(width, 25);
            link.TextAlign = align;
            link.Font = new Font("Segoe UI", 9);
            link.LinkColor = Theme.Muted;
            link.ActiveLinkColor = Theme.Mint;
            link.LinkBehavior = LinkBehavior.HoverUnderline;
            Controls.Add(link);
            return link;
        }
        /// <summary>
        /// Rebuilds the service examples for the current mode. In VPN mode every icon is shown. In
        /// DPI mode only YouTube and Discord can appear, each behind its own preference flag.
        /// </summary>
        private void RefreshServices() {
            bool dpi = preferences.ConnectionMode == "dpi";
            directTitle.Text = dpi ? "Остальной трафик напрямую" : "Российские адреса и игры";
            if (nativeModeButton != null) nativeModeButton.Text = dpi ? "Проверить DPI" : "Выбрать сервер";
            foreach (KeyValuePair<string, ServiceIcon> entry in serviceIcons) {
                ServiceIcon icon = entry.Value;
                // serviceLabels must hold every key that serviceIcons has; otherwise the
                // dictionary lookup throws KeyNotFoundException.
                Label label = serviceLabels[entry.Key];
                // Reads as !dpi || (YouTube && DpiYouTube) || (Discord && DpiDiscord). Example:
                // DPI mode with only DpiYouTube set shows just the YouTube icon.
                bool visible = !dpi || entry.Key == "YouTube" && preferences.DpiYouTube || entry.Key == "Discord" && preferences.DpiDiscord;
                label.Visible = visible; icon.Visible = visible;
                entry.Value.Routed = true; entry.Value.AccessibleName = entry.Key + ": пример зарубежного сервиса"; entry.Value.Invalidate();
                serviceLabels[entry.Key].Text = entry.Key;
                serviceLabels[entry.Key].ForeColor = Theme.Text;
                tips.SetToolTip(entry.Value, dpi ? "Прямое подключение с обработкой пакетов DPI." : "Зарубежные сайты и приложения идут через VPN автоматически. Исключения — в настройках.");
            }
            tips.SetToolTip(vpnCaption, "Это примеры: VPN работает для всех зарубежных адресов, не только показанных сервисов.");
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message when an edit would clash
        /// with BOOST. SavePreferences calls it before changing anything. boostOperation skips the
        /// busy and route checks, but the DPI-mode check and AdoptActiveBoost still run.
        /// </summary>
        private void ValidateBoostEdit(Preferences next, bool boostOperation = false) {
            // Checked first, so BOOST games combined with DPI mode are rejected even for BOOST's
            // own operations.
            if (next.HasBoostGames && next.ConnectionMode != "vpn") throw new InvalidOperationException("BOOST работает вместе с обычным VPN. Перед переходом в режим DPI отключите BOOST.");
            AdoptActiveBoost();
            if (boostOperation) return;
            // A launch cycle in progress, or a stop in progress, blocks every ordinary edit until
            // it finishes.
            if (boostLaunchCycle != null || boostStopping) throw new InvalidOperationException("Дождитесь завершения текущего действия BOOST.");
            // While a game session is reserved, a different NetworkKey (DNS or IP rules) would
            // restart the game route, so the edit is refused.
            if (boostGameSession.Reserved && next.HasBoostGames && next.NetworkKey() != preferences.NetworkKey()) throw new InvalidOperationException("Изменение DNS или IP-правил перезапустит игровой маршрут. Сначала отключите BOOST у активной игры.");
            // Compares the JSON form of the nine BOOST fields as one array. Any difference in any
            // of them, including list order, is refused while a game session is reserved.
            if (boostGameSession.Reserved && next.HasBoostGames && Json.Write(new object[] { next.BoostRoute, next.BoostMultipath, next.BoostAutoSelect, next.BoostAutoExit, next.BoostProtection, next.BoostReserveAdapter, next.BoostReserveMiB, next.BoostApplications, next.BoostSteamGames }) != Json.Write(new object[] { preferences.BoostRoute, preferences.BoostMultipath, preferences.BoostAutoSelect, preferences.BoostAutoExit, preferences.BoostProtection, preferences.BoostReserveAdapter, preferences.BoostReserveMiB, preferences.BoostApplications, preferences.BoostSteamGames })) throw new InvalidOperationException("Сначала отключите BOOST у активной игры.");
        }
#if REPEAT
        /// <summary>
        /// Keeps the previous preferences in old so failures can roll back. Nothing is changed
        /// before ValidateBoostEdit has passed.
        /// </summary>
        async Task SavePreferences(Preferences next, bool applyStartup = false, bool boostOperation = false) {
            Preferences old = preferences;
            ValidateBoostEdit(next, boostOperation);
            BoostRuntime boostSnapshot = null;
            // A snapshot is loaded for game BOOST, or built in memory for selected apps. Either
            // way the finally below disposes it, whatever the outcome.
            if (next.HasBoostGames) boostSnapshot = await BoostRuntime.Load(next, lifetime.Token, AppLog.Write);
            else if (next.HasBoostApplications) boostSnapshot = new BoostRuntime {
                DisplayName = Locale.Text("Selected apps"), Kind = BoostKind.SelectedApps, Launcher = "path", CanRun = true, CanUseCustomRoute = true,
                LauncherText = "Документ, ярлык или программа", LicenseText = "локально",
                Warning = "Выбранные программы проходят через VPN, когда проверенный игровой движок открывает их WinDivert-сессией. Платежи, документы и обычные окна программы это не меняет."
            };
            try {
                // There are three branches. A custom proxy is committed and then validated.
                // Without AutoRecover, the connection is stopped, the change committed and the
                // chosen mode restarted. With AutoRecover, the change is only committed and the UI
                // refreshed. Commit returning false skips the follow-up work.
                List<string> unavailable = await preferences.ApplySelectedServices(next);
                // When validation fails, the time and a localized message are recorded; the three
                // known server texts map to specific messages. With applyStartup, the old
                // preferences are committed and saved again with a restart mark. A reconnect is
                // then requested and the original exception rethrown to the caller.
                if (next.ProxyMode == "custom") { if (await Commit(next)) try { await CustomProxy.Validate(next); } catch (Exception ex) { preferences.LastProxyValidation = DateTime.UtcNow; preferences.LastProxyError = ex.Message == "Цепочка слишком долгая" ? Locale.Text("Custom proxy chain is too slow") : ex.Message == "Сервер вернул ошибку" ? Locale.Text("Custom proxy: server returned an error") : ex.Message == "Укажите адрес, порт и убедитесь, что сервер доступен" ? Locale.Text("Custom proxy: server -> port -> check connectivity") : Locale.Text("Custom proxy is unavailable"); if (applyStartup) { await Commit(old); preferences.MarkRestart(); ApplyStartup(old); preferences.Save(Files.Path); } vpn.RequestReconnect(); throw; } } else if (!next.AutoRecover) {
                    // Whether the VPN was active is captured before the stop below, so a VPN-mode
                    // save can restart it afterwards.
                    bool wasActive = vpn.Active;
                    try {
                        // The cellular check runs on the thread pool under the form's lifetime
                        // token. ConfigureAwait(true) brings the continuation back to the UI
                        // thread for the control updates that follow.
                        StabilityProfile cellularProfile = await Task.Run(() => StabilityProfile.ForNetwork(WindowsIntegration.CellularLowCost()), lifetime.Token).ConfigureAwait(true);
                        if (cellularProfile.UltraMode) AppLog.Write("Стабильность", "Обнаружено конкретное мобильное показание Windows. Использую более облегчённое keepalive мобильной сети только для поддержки VPN.");
                        if (vpn.Active) await vpn.Stop();
                        // DPI mode always starts the DPI engine after a successful commit. VPN
                        // mode restarts only if it was running before the save.
                        if (await Commit(next)) { if (next.ConnectionMode == "dpi") await dpi.Start(ProviderHints.Detect(), next, cellularProfile.UltraMode, cellularProfile.Mode); else if (wasActive) await vpn.Start(relayPath); }
                    } catch {
                        // On any failure the old preferences are committed again. If that commit
                        // also throws, the field is set directly so the in-memory state matches
                        // the old preferences, and the original error is rethrown.
                        try { await Commit(old); } catch { preferences = old; }
                        throw;
                    }
                } else if (await Commit(next)) { UpdateMenuLabels(); RefreshAccessCard(); RefreshServices(); vpn.SelectedPresetKey = ProtectionPresets.KeyFor(next, null); if (newBackup != null && WindowsPrivileges.IsAdministrator) newBackup(false); } else { RefreshAccessCard(); RefreshServices(); }
            } finally { boostSnapshot?.Dispose(); }
        }
#endif

        /// <summary>
        /// Copies the system's animation setting onto the visual. It runs when the window is shown
        /// and after the message handled at the end of WndProc.
        /// </summary>
        private void ApplyMotionPreference() {
            if (visual != null) visual.MotionEnabled = ConnectionVisual.SystemMotionEnabled();
        }
        protected override CreateParams CreateParams {
            get {
                CreateParams parameters = base.CreateParams;
                // Без рамки убираем заголовок и краевые стили, оставляя изменение размера.
                if (FormBorderStyle == FormBorderStyle.None) {
                    parameters.Style = parameters.Style & ~0x00C00000 | 0x00040000;
                    parameters.ExStyle &= ~0x00020300;
                }
                // This bit is cleared for every border style, unlike the two masks in the
                // borderless branch.
                parameters.Style &= ~0x00010000;
                // Preview windows add an extended style so they can be shown without taking
                // activation.
                if (previewMode) parameters.ExStyle |= 0x08000000; // накладывать без активации
                return parameters;
            }
        }
        protected override void WndProc(ref Message m) {
            // Разворачивание окна отключено: и командой меню, и двойным щелчком по заголовку.
            if (m.Msg == 0x0112 && (m.WParam.ToInt64() & 0xFFF0) == 0xF030) { m.Result = IntPtr.Zero; return; }
            // The second maximize route named in the comment above is swallowed the same way,
            // before base processing.
            if (m.Msg == 0x00A3 && m.WParam.ToInt64() == 2) { m.Result = IntPtr.Zero; return; }
            // A borderless form answers this message with zero and never passes it on, so its
            // client area is computed without the default frame. Other border styles fall through
            // to base.
            if (FormBorderStyle == FormBorderStyle.None && m.Msg == 0x0083) { m.Result = IntPtr.Zero; return; }
            // Every message not swallowed above reaches base handling before the post-processing
            // check below.
            base.WndProc(ref m);
            // Runs after base processing, so the motion setting is read again once Windows has
            // delivered the change.
            if (m.Msg == 0x001A) ApplyMotionPreference();
        }
        /// <summary>
        /// Sets four DWM window attributes, each a 4-byte int passed by reference, then calls
        /// SetWindowPos with zero position and size. applyingWindowFrame blocks re-entry while this
        /// runs. Any exception from the native calls is swallowed, and the flag is always reset in
        /// finally.
        /// </summary>
        private void ApplyWindowFrame() {
            if (!IsHandleCreated || applyingWindowFrame) return;
            applyingWindowFrame = true;
            try {
                int darkMode = 1;
                DwmSetWindowAttribute(Handle, 20, ref darkMode, 4);
                // The rendering policy and border colour below both depend on whether the form
                // is borderless, so they must be set again when FormBorderStyle changes.
                int renderingPolicy = FormBorderStyle == FormBorderStyle.None ? 1 : 0;
                DwmSetWindowAttribute(Handle, 2, ref renderingPolicy, 4);
                int borderColor = FormBorderStyle == FormBorderStyle.None ? -2 : -1;
                DwmSetWindowAttribute(Handle, 34, ref borderColor, 4);
                int corners = 2;
                DwmSetWindowAttribute(Handle, 33, ref corners, 4);
                // Called after the attributes are set, with no position or size change.
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
            } catch { } finally { applyingWindowFrame = false; }
        }
        /// <summary>
        /// WinForms can recreate a window handle, which loses attributes set on the old handle.
        /// Running on every handle creation puts them back.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyWindowFrame(); }
        private Label AddLabel(Control parent, string text, int x, int y, int w, int h, float size, Color color, FontStyle style = FontStyle.Regular) {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(x, y);
            label.Size = new Size(w, h);
            label.ForeColor = color;
            // Labels on a SurfacePanel take the surface color and all others the window
            // background, so text blends with the panel it sits on.
            label.BackColor = (parent is SurfacePanel) ? Theme.Surface : Theme.Background;
            label.Font = new Font("Segoe UI", size, style);
            label.AutoSize = false;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Redraws the current phase with the detail and delay already shown.
        /// </summary>
        public void UpdateState() { UpdateState(phase, description.Text, lastDelay); }
        /// <summary>
        /// The single place where a connection phase ("off", "busy", "connected", "degraded",
        /// "error") is shown in labels, the visual, the tray and the web view. Off the UI thread it
        /// posts itself with BeginInvoke and returns at once, so callers continue before the UI
        /// changes.
        /// </summary>
        public void UpdateState(string current, string detail = "", int? ms = null) {
            if (IsDisposed || Disposing) return; if (InvokeRequired) { BeginInvoke(new Action(() => UpdateState(current, detail, ms))); return; }
            // Only a change of phase or detail is logged, which keeps repeated identical updates
            // out of the log.
            if (!previewMode && (phase != current || description.Text != detail)) AppLog.Write("Подключение", current == "connected" ? "Подключено." : detail);
            // Пока идёт подготовка аккаунта, ошибка относится к входу, а не к этапу VPN.
            if (current == "error") { failedStep = connectionPreparation != null ? "account" : vpn.ConnectionStep; failedCode = connectionPreparation != null && !BotAccess.Shared.Offline && !BotAccess.Shared.Allowed ? "access" : "network"; }
            else if (current == "connected") { failedStep = null; failedCode = null; }
            // Computed before phase is overwritten. It is true only for a direct drop from
            // connected or degraded to error.
            bool suddenLoss = (phase == "connected" || phase == "degraded") && current == "error"; // before changing phase
            bool changed = phase != current;
            phase = current;
            // An error report is recorded on entering error or degraded, not on repeated updates
            // within the same phase.
            if (!previewMode && changed && (current == "error" || current == "degraded")) ErrorReports.Record("connection");
            // Returning to off or connected re-arms the one-time device-limit notice.
            if (current == "off" || current == "connected") limitNoticeShown = false;
            // The limit is recognised by the exact detail prefix, using ordinal comparison. It is
            // logged and sent to the web view once until re-armed.
            if (!previewMode && !limitNoticeShown && detail.StartsWith("Достигнут лимит устройств.", StringComparison.Ordinal)) {
                limitNoticeShown = true;
                AppLog.Write("Доступ", "Сервер подтвердил ограничение для IP этой сети в механизме лимита устройств. Ограничение может сохраняться до 30 минут.");
                // Posted rather than sent inline. The posted action checks disposal and exit
                // again, because the form may be closing by the time it runs.
                BeginInvoke(new Action(() => { if (IsDisposed || exiting) return; WebSend("limit", new { message = detail }); }));
            }
            lastDelay = ms;
            // The reserve message is announced only on the transition into connected: by balloon
            // when the window is hidden (and not in preview), otherwise in the web view.
            if (current == "connected" && vpn.OnReserve) {
                if (changed) {
                    if (!Visible && !previewMode) tray.ShowBalloonTip(5000, "Резервное подключение", vpn.ReserveMessage, ToolTipIcon.Info);
                    else if (webReady) WebNotice(vpn.ReserveMessage);
                }
            }
            // Preview shows a fixed 31 ms ping. Otherwise the direct ping follows the current
            // server while connected or degraded, and is cleared in every other phase.
            if (previewMode) SetDirectPing(current == "connected" ? 31 : (int?)null);
            else UpdateDirectPing(current == "connected" || current == "degraded" ? vpn.CurrentServer : null);
            // Reads as off || (busy && changed). Ping history is cleared on disconnect and when a
            // new attempt starts, not on repeated busy updates.
            if (current == "off" || current == "busy" && changed) pingHistory.Clear();
            bool dpiMode = preferences.ConnectionMode == "dpi";
            state.Text = current == "connected" ? (dpiMode ? "Обход DPI активен" : "Подключено") : current == "busy" ? "Подключаем…" : current == "degraded" ? "Проверяем связь" : current == "error" ? "Нет соединения" : (dpiMode ? "DPI выключен" : "VPN выключен");
            // The native UI replaces status words with the action a click would perform: connect,
            // retry, or cancel.
            if (nativeReady && !dpiMode) {
                if (current == "off") state.Text = "Подключиться";
                else if (current == "error") state.Text = "Повторить подключение";
                else if (current == "busy") state.Text = "Отменить подключение";
            }
            state.ForeColor = current == "connected" ? Theme.Mint : (current == "error" || current == "degraded" ? Theme.Amber : Theme.Text);
            // DPI mode replaces only the off text. VPN mode replaces the connected and off texts.
            // Every other phase keeps the caller's detail.
            detail = dpiMode ? (current == "off" ? "Прямое подключение с обходом DPI. Ваш IP не меняется." : detail) : (current == "connected" ? "Соединение установлено" : current == "off" ? "Готов к подключению" : detail);
            // This override and the native "click to connect" text below come after the general
            // mapping, so they win over it.
            if (current == "connected" && vpn.OnReserve) detail = vpn.ReserveMessage;
            if (nativeConnectionHelp != null) nativeConnectionHelp.Visible = current == "error";
            if (nativeReady && preferences.ConnectionMode != "dpi" && current == "off") detail = "Нажмите, чтобы подключиться";
            description.Text = detail;
            tips.SetToolTip(description, detail);
            // The latency text shows ms only while connected and when a value was given; every
            // other case shows a dash.
            latency.Text = current == "connected" && ms.HasValue ? ms + " мс" : "— мс";
            ShowConnectionMetrics(!dpiMode && (current == "connected" || current == "degraded"));
            // The accessible name describes what clicking the visual does. A VPN that is still
            // active counts as on even if the phase says otherwise.
            visual.AccessibleName = current == "busy" ? "Отменить подключение" : ((current == "connected" || current == "degraded") || vpn != null && vpn.Active ? "Выключить VPN" : "Включить VPN");
            if (dpiMode) visual.AccessibleName = visual.AccessibleName.Replace("VPN", "DPI");
            tips.SetToolTip(visual, visual.AccessibleName);
            vpnCaption.Text = dpiMode ? "Обход DPI" : "Через VPN";
            vpnBadge.Text = current == "connected" ? (dpiMode ? "Напрямую" : "Защищено") : current == "busy" ? "Подключение" : current == "degraded" ? "Проверка" : "Выключен";
            vpnBadge.ForeColor = current == "connected" ? Theme.Mint : (current == "degraded" ? Theme.Amber : Theme.Muted);
            // The clock starts only if not already running, so recovering from degraded keeps
            // counting. It resets on off, error or busy, and degraded leaves it untouched.
            if (current == "connected" && !uptime.IsRunning) uptime.Start();
            else if (current == "off" || current == "error" || current == "busy") uptime.Reset();
            visual.SetPhase(current);
            UpdateUptime();
            UpdateTimers();
            UpdateExitAddress();
            // Off is written as "отключено". Other phases reuse the lower-cased state text, plus
            // the last TCP delay when one is known.
            string trayText = "VELSAFEN · " + (current == "off" ? "отключено" : state.Text.ToLowerInvariant()) + (lastTcpDelay.HasValue ? " · TCP " + lastTcpDelay + " мс" : "");
            // NotifyIcon refuses a text over 63 characters, so a long BOOST summary is cut.
            tray.Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText;
            // A new icon is assigned before the old one is disposed, so the tray never points at a
            // disposed icon. Only a phase change rebuilds it.
            if (changed) {
                Icon oldIcon = statusIcon;
                statusIcon = MakeIcon(current == "connected" ? Theme.Mint : (current == "error" || current == "degraded" ? Theme.Amber : Theme.Muted));
                tray.Icon = statusIcon;
                if (oldIcon != null) oldIcon.Dispose();
            }
            // The loss balloon appears only for a sudden drop while the window is hidden.
            if (suddenLoss && !previewMode && !Visible) tray.ShowBalloonTip(5000, "VELSAFEN: соединение потеряно", "VPN отключён. Откройте программу и нажмите на значок питания.", ToolTipIcon.Warning);
        }
        // Метрики занимают место только при активном соединении и раздвигают
        // панели ниже. Пока окно не в обычном состоянии, раскладка откладывается.
        private void ShowConnectionMetrics(bool show) {
            // The request is stored so that ShowWindow can apply it later, once the window is
            // restored.
            metricsRequested = show;
            if (WindowState != FormWindowState.Normal) { metricsDeferred = true; return; }
            // Guards against re-entry from layout events raised while controls are moved.
            if (applyingMetrics) return;
            metricsDeferred = false;
            // The gap is 16/74 of the metrics height. Example: a height of 74 gives 74 + 16 = 90
            // px when shown and 0 when hidden.
            int delta = show ? metrics.Height + (int)Math.Round(metrics.Height * 16.0 / 74) : 0;
            int next = metrics.Top + delta;
            // The shift is measured from routingHeading's current top, so calling twice with the
            // same value moves nothing. Example: metrics at top 200 and height 74 move the
            // controls below by +90 on show and by −90 on a later hide.
            int adjustment = next - routingHeading.Top;
            applyingMetrics = true;
            // Layout is suspended so all controls below move in one pass. ResumeLayout in finally
            // runs even if a move throws.
            SuspendLayout();
            try {
                metrics.Visible = show;
                if (adjustment != 0) foreach (Control control in belowMetrics) control.Top += adjustment;
            } finally { ResumeLayout(true); applyingMetrics = false; }
        }
        /// <summary>
        /// Switches format at one hour. Example: 125 s shows "02:05" and 3725 s shows "01:02:05".
        /// </summary>
        private void UpdateUptime() { uptimeLabel.Text = uptime.Elapsed.TotalHours >= 1 ? uptime.Elapsed.ToString("hh\\:mm\\:ss") : uptime.Elapsed.ToString("mm\\:ss"); }
        private void UpdateTimers() {
            // The web view is told whether the window is really visible, which a minimized window
            // is not.
            if (webReady) WebSend("windowVisibility", new { visible = Visible && WindowState != FormWindowState.Minimized });
            // The native animation pauses whenever the web UI is in charge, the window is hidden
            // or minimized, or another section is shown.
            if (visual != null) visual.Suspended = webReady || !Visible || section != "connection" || WindowState == FormWindowState.Minimized;
            // The uptime timer ticks only outside preview, while the window is visible and not
            // minimized and the clock is running.
            uptimeTimer.Enabled = !previewMode && Visible && WindowState != FormWindowState.Minimized && uptime.IsRunning;
            if (uptimeLabel != null) UpdateUptime();
        }
        /// <summary>
        /// Entry point for user clicks and commands; the interactive flag is passed as true.
        /// </summary>
        private Task Toggle() { return ConnectionButtonAsync(true); }
#if REPEAT
        /// <summary>
        /// Has three paths. If an attempt is preparing, it is cancelled. If the connection is
        /// active, everything is stopped. Otherwise a new attempt is started. Only the start path
        /// is wrapped in the try whose finally clears the attempt and runs deferred work.
        /// </summary>
        private async Task ToggleConnection(bool interactive) {
            ConnectionPreparation attempt = connectionPreparation;
            // Отмена входа/проверки аккаунта. Повтор может начаться сразу.
            if (attempt != null) {
                string accountExecutable = attempt.AccountExecutablePath;
                attempt.Cancel();
                // The account tool launched by the attempt is killed as well, because cancelling
                // the token alone does not end an external process.
                if (accountExecutable != null) ConnectionPreparation.KillStarted(accountExecutable, setupExecutablePath);
                // The field is cleared only if no newer attempt has replaced it in the meantime.
                if (ReferenceEquals(connectionPreparation, attempt)) connectionPreparation = null;
                AppLog.Write("Подключение", "Пользователь отменил предыдущую попытку подключения");
                UpdateState("off", "Готов к подключению", null);
                return;
            }
            // A busy phase with no preparation only resets the display to off; nothing is stopped
            // here.
            if (phase == "busy") { UpdateState("off", "Готов к подключению", null); return; }
            if (vpn.Active) {
                // Busy is set directly rather than through UpdateState, so this stop step is
                // neither logged nor turned into a tray icon change.
                phase = "busy";
                state.Text = previewMode || preferences.ConnectionMode == "dpi" ? Locale.Text("Disconnecting…") : Locale.Text("Applying routes…");
                description.Text = previewMode || preferences.ConnectionMode == "dpi" ? Locale.Text("Stopping DPI bypass") : Locale.Text("Applying routes");
                visual.SetPhase("busy");
                try {
                    bool dpiStopping = preferences.ConnectionMode == "dpi";
                    // The BOOST session, the DPI engine, unmanaged WinDivert work and the VPN are
                    // stopped concurrently.
                    Task<bool> innerStop = boostSession.StopAsync();
                    Task dpiStop = dpi.StopAsync();
                    // The continuation logs every inner fault and turns it into false, so a
                    // WinDivert failure cannot fault the WhenAll below.
                    Task protectionCommit = WinDivert.StopIfNoManagedWork().ContinueWith(task => {
                        if (task.IsFaulted && task.Exception != null) {
                            foreach (Exception fault in task.Exception.InnerExceptions) AppLog.Write("DPI", fault.Message, AppLog.Level.Warning);
                            return false;
                        }
                        return task.Result;
                    }, TaskScheduler.Default);
                    Task outerStop = vpn.Stop();
                    // If any of the other stop tasks faults, the catch below shows its message as
                    // an error.
                    await Task.WhenAll(innerStop, dpiStop, protectionCommit, outerStop);
                    combinedWarning = null;
                    string boostLabel = "";
                    // The game session is released only when the inner stop reported success and a
                    // session is reserved. A failed release marks the session for review and adds
                    // a warning to the off text.
                    if (innerStop.Result && boostGameSession.Reserved) {
                        string label;
                        if (await boostGameSession.ReleaseAfterStop(out label)) boostLabel = " " + label + " BOOST выключен.";
                        else {
                            boostGameSession.MarkReview("не удалось закрепить запуск через Steam");
                            combinedWarning = "Внутренний BOOST остановлен.";
                            boostLabel = " Компоненты отключены. Откройте настройки BOOST: не удалось безопасно закрепить запуск игры через Steam.";
                        }
                    }
                    UpdateState("off", (dpiStopping ? Locale.Text("DPI is off") : Locale.Text("VPN is off")) + boostLabel, null);
                    AppLog.Write("Подключение", dpiStopping ? Locale.Text("DPI bypass disabled") : Locale.Text("VPN disconnected"));
                }
                catch (Exception ex) { UpdateState("error", ex.Message, null); }
                return;
            }
            CancellationTokenSource localCancellation = new CancellationTokenSource();
            // The linked token is cancelled either by form shutdown or by this attempt's own
            // source, which a second toggle cancels through ConnectionPreparation.
            CancellationToken attemptToken = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, localCancellation.Token).Token;
            attempt = new ConnectionPreparation(localCancellation);
            // Publishing the attempt before any await lets a second click cancel it. Each later
            // check compares the field against this exact object.
            connectionPreparation = attempt;
            UpdateTrayMenu();
            bool boost = preferences.HasBoostGames;
            phase = "busy";
            visual.SetPhase("busy");
            state.Text = preferences.ConnectionMode == "dpi" ? Locale.Text("Starting DPI bypass…") : Locale.Text("Connecting…");
            description.Text = preferences.ProxyMode == "local" ? Locale.Text("Starting the local connection…") : (boost ? "Проверяем аккаунт и BOOST…" : Locale.Text("Checking the selected mode…"));
            try {
                if (boost) {
                    // BOOST refreshes access from the service first. The local Allowed value is
                    // trusted only after that refresh.
                    await BoostSecurity.ProtectStaleRunningInstall(preferences);
                    await BotAccess.Shared.RefreshDetails();
                    // Stale-attempt check, repeated after every await: a replaced attempt or a
                    // cancelled token throws OperationCanceledException, which the outer catch
                    // logs as a cancel rather than showing an error.
                    if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                    // Messages are chosen in the same priority as the access card: offline,
                    // expired, no token, login required, known subscription, fallback.
                    if (!BotAccess.Shared.Allowed) throw new InvalidOperationException(BotAccess.Shared.Offline ? "Не удалось проверить доступ. Повторите подключение." : BotAccess.Shared.HasExpired ? "Срок доступа закончился. Продлите подписку в Telegram." : string.IsNullOrWhiteSpace(BotAccess.Shared.AccountToken) ? "Войдите или назначьте ключ на сайте." : BotAccess.Shared.LoginRequired ? "Войдите через браузер." : BotAccess.Shared.Subscription != JsonValue.Empty ? "Доступ истёк. Продлите подписку или выберите пункт входа." : "Проверьте доступ.");
                }
                UpdateState("busy", Locale.Text("Applying routes"), null);
                if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                // Without BOOST, a placeholder runtime with OuterDisabled is used, so later code
                // always has an object.
                BoostRuntime boostRuntime = boost ? await BoostRuntime.Load(preferences, attemptToken) : new BoostRuntime { OuterDisabled = true };
                if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                bool dpiMode = preferences.ConnectionMode == "dpi";
                if (boost) AppLog.Write("BOOST", boostRuntime.CanRun ? "Проверка выбранного игрового маршрута выполнена" : "Игровой маршрут временно недоступен; пробую корректный режим BOOST: " + boostRuntime.PlanWarning);
                else UpdateState("busy", dpiMode ? Locale.Text("Checking whether a bypass is needed") : Locale.Text("Applying routes"), null);
                // The reachability probe runs only in DPI mode when the censorship bypass is not
                // mandatory. It later adjusts preferences using the ISP chain key.
                CensorReachabilityProbe probe = preferences.ConnectionMode == "dpi" && !preferences.CensorMandatory ? new CensorReachabilityProbe(preferences.CensorServiceGroup) : null;
                if (probe != null) await probe.StartAsync(attemptToken);
                if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                // DPI mode refreshes the ISP profile under the attempt token. Other modes read
                // only the cached profile for the same NetworkKey.
                IspProfile isp = preferences.ConnectionMode == "dpi" ? await IspProfiles.Refresh(preferences.NetworkKey(), attemptToken) : IspProfiles.Cached(preferences.NetworkKey());
                if (preferences.ConnectionMode == "dpi" && connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                if (isp != null) AppLog.Write("DPI", "Профиль ISP подготовлен.");
                if (probe != null) {
                    probe.ApplyTo(preferences, isp == null ? null : isp.ChainKey);
                    if (!preferences.CensorMandatory) AppLog.Write("DPI-цензура", Locale.Text("No additional failure for ") + (preferences.CensorServiceGroup == "discord" ? Locale.Text("the selected apps") : Locale.Text("the selected sites")) + " для этой сети не обнаружено.");
                }
                ProviderHints hints = ProviderHints.Detect();
                if (hints != null) AppLog.Write("DPI", "Все локальные активные сетевые интерфейсы были учтены для автоматического выбора.");
                if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                // Without a license and without the analyzer file, the profile falls back to one
                // without that algorithm. A missing profile becomes a new one with a 256 × 1024 =
                // 262144-byte receive buffer.
                if (String.IsNullOrEmpty(preferences.GalleryALicense) && !File.Exists(Files.GalleryAnalyzerPath)) { AppLog.Write("Интернет", "Индивидуальный алгоритм обработки ненадёжного соединения не загружался: нужен доступ VELSAFEN. Продолжаю без него."); isp = isp == null ? new IspProfile { ReceivedBufferBytes = 256 * 1024 } : isp.WithoutGallery(); }
                bool useProgressiveMesh = probe != null && !preferences.CensorMandatory && dpiMode && preferences.ProxyMode == "none";
                // StaleUltraMode returns 0 when nothing is stale. 1 selects the game-session
                // message and any other non-zero value the direct-mode message. Either way it is
                // only logged here.
                int staleUltra = StabilityProfile.StaleUltraMode(useProgressiveMesh ? StabilityModeTransform.ToProgressiveMesh(preferences.StabilityMode) : preferences.StabilityMode, preferences.ConnectionMode); if (staleUltra != 0) AppLog.Write("Стабильность", staleUltra == 1 ? "Игровая сессия WinDivert уже активна. Ultra не изменю численным MTU, потому что потребуется повторный ручной выбор карты ПК." : "Прямой режим уже активен. Ultra не включу заочно: сначала переключите его на Диагностику и проверьте сайты.");
                Task<StabilityProfile> cellularTask = null, smartProfileTask = null, manualQuickAutoTask = null;
                // The adaptive checks start before access gating and run while later steps
                // continue; preview starts none. The if/else-if chain starts at most one of the
                // three: cellular for any proxy mode, otherwise a smart plan or a manual quick
                // probe in DPI mode.
                if (!previewMode) {
                    if (preferences.ProxyMode != "none") cellularTask = Task.Run(() => StabilityProfile.ForNetwork(WindowsIntegration.CellularLowCost()), attemptToken);
                    else if (dpiMode) {
                        if (StabilityProfile.SmartConditionStatus(preferences.StabilityMode) == null) smartProfileTask = SmartConnectionPlan.Prepare(ProbeAndroidConnectionState, () => TcpPort.PathState(lastAddress), attemptToken);
                        else if (StabilityProfile.ContainsSmartMode(preferences.StabilityMode) && Settings.Local.ProbeAndroidConnectionState) manualQuickAutoTask = Task.Run(ProbeAndroidConnectionState, attemptToken);
                    }
                }
                // Gating reads the shared access state as it is now. Only the BOOST path above
                // refreshed it during this attempt.
                if (BotAccess.Shared.Allowed) {
                    UpdateState("busy", Locale.Text("Connecting…"), null);
                    AppLog.Write("Подключение", "Доступ подтверждён. Подключаю выбранный режим.");
                    if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                    UpdateState("busy", Locale.Text("Checking the selected mode…"), null);
                    if (preferences.ProxyMode == "local") {
                        localProxyPath = HelperProvisioning.RelayPath;
                        bool currentRelayReachable = false;
                        // A relay already listening on the protected port is reused as is. The
                        // connect attempt uses a 0.25 timeout, and any failure just leaves the
                        // flag false.
                        try { using (TcpClient existing = await TcpPort.ConnectAsync("127.0.0.1", CustomProxy.ProtectedRelayPort(), 0.25, attemptToken)) currentRelayReachable = true; } catch { }
                        if (!currentRelayReachable) {
                            // The relay cache is refreshed only when no relay answers and the port
                            // was restored earlier.
                            if (CustomProxy.RelayPortRestored) CustomProxy.TryRefreshRelayCache(attemptToken);
                            if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                        } else AppLog.Write("Пользовательский прокси", "Локальный сервис уже слушает порт 7777; использую его без очистки, восстановления и передачи процессу.");
                        if (preferences.ProxyInCountry != "Russia" || preferences.ProxyScheme == "vless" && preferences.ProxyHost == "203.0.113.10" && preferences.ProxyPort == 443 || preferences.ProxyScheme == "ss" && preferences.ProxyHost == "203.0.113.11" && preferences.ProxyPort == 5906) AppLog.Write("VPN", "Активен пользовательский прокси; сетевая страна выбранных серверов не заменена.");
                        // The cellular result only selects a log line for the local proxy. A
                        // failure here is logged and does not stop the attempt.
                        if (cellularTask != null) {
                            try { if ((await cellularTask).UltraMode) AppLog.Write("Стабильность", "Обнаружено конкретное мобильное показание Windows. Использую более облегчённое keepalive мобильной сети только для поддержки локального прокси."); }
                            catch (Exception profileEx) { AppLog.Write("Стабильность", "Не удалось адаптировать keepalive мобильной сети: " + profileEx.Message); }
                        }
                        if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                    } else if (preferences.ProxyMode == "custom") {
                        AppLog.Write("Пользовательский прокси", "Mesh не применяется: пользовательский сервис получит оригинальный трафик.");
                        CustomProxy.RestorePreferences(preferences);
                        try {
                            bool elevated = WindowsPrivileges.IsAdministrator;
                            bool firewallAvailable = WindowsFilteringPlatform.ServiceAvailable();
                            // Sharing without admin rights needs an elevated run. When one can be
                            // requested, this attempt ends and the app restarts in the share role.
                            // When it cannot, sharing stays off and the attempt continues.
                            if (preferences.ProxyShareEnabled && !elevated) {
                                bool canRequest = firewallAvailable && Environment.UserInteractive && !previewMode;
                                if (!canRequest) AppLog.Write("Пользовательский прокси", "Общий доступ остаётся выключенным: нужны Windows Firewall и обычный интерактивный запуск для запроса администратора", AppLog.Level.Warning);
                                if (canRequest && WindowsPrivileges.Request("--share-revoke \"" + (preferences.ProxyShareToken ?? "").Replace("\"", "") + "\"")) ShutdownAfterSharingRevoked(false);
                                if (canRequest) { isPrivilegedShareRun = true; RestartForShareRole(); return; }
                            }
                            // Without admin rights any share firewall rule is removed, or the
                            // missing firewall is recorded, and share state is cleared.
                            if (!elevated) {
                                if (firewallAvailable) WindowsFilteringPlatform.RemoveRuleRoleSync(WindowsFilteringPlatform.ShareRuleName);
                                else UiCleanupOutcomes.Record("Пользовательский прокси", "Windows Firewall недоступен; общий доступ отключён без прав администратора");
                                firewallShareActive = false;
                                share = null;
                            }
                            // Port identification and update preparation run concurrently. A
                            // cancellation right after them discards the prepared update before
                            // rethrowing.
                            await Task.WhenAll(CustomProxy.IdentifyRestorePort(attemptToken), AppUpdateSafety.StartPrepared(attemptToken));
                            try { if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken); } catch (OperationCanceledException) { AppUpdateSafety.DiscardPrepared(); throw; }
                            // Any previous share is cancelled before the relay starts, so only the
                            // new relay serves traffic.
                            shareCancellation?.Cancel(); shareCancellation?.Dispose(); shareCancellation = null; share = null;
                            // Starting a new latency measurement cancels the previous one.
                            // Failures while setting it up are ignored.
                            try { latencyCancellation?.Cancel(); CancellationTokenSource latestLatencyCancellation = new CancellationTokenSource();
                                latencyCancellation = latestLatencyCancellation;
                                latencyTask = latencyable(latencyTask, () => relay.MeasureAsync(latestLatencyCancellation.Token)); } catch { }
                            CustomProxy.ClearRelayRestore();
                            // Preferences are applied and the relay state committed before Start.
                            // BeginRelay's result decides whether a failure aborts the paused
                            // state or only clears the restore record.
                            relay.ApplyPreferences(preferences); bool discardPausedRelayState = CustomProxy.BeginRelay(); CustomProxy.CommitPendingRelayState();
                            string relayStart = await relay.Start();
                            // A start failure returns the error text instead of throwing. When not
                            // elevated or not sharing, the method rolls back the prepared update
                            // and restore state, clears sharing, and ends the attempt in error.
                            if (relayStart != null && (!elevated || !firewallShareActive)) { pendingRestoreRequest = false; AppUpdateSafety.DiscardPrepared(); if (discardPausedRelayState) CustomProxy.AbortRelay(false); else CustomProxy.ClearRelayRestore(); if (!previewMode) AppLog.Write("Пользовательский прокси", relayStart, AppLog.Level.Warning); firewallShareActive = false; share = null; UpdateState("error", relayStart, null); return; }
                            // Preview never touches a real browser. It discards the prepared
                            // restores, optionally asks whether a pending browser state should be
                            // included, then reports a simulated connected state with 42 ms and
                            // returns.
                            if (previewMode) { try { AppUpdateSafety.DiscardPrepared(); CustomProxy.DiscardPreparedRestores(); } catch (Exception ex) { AppLog.Write("Пользовательский прокси", "Не удалось очистить восстановительный журнал предпросмотра: " + ex.Message); } try { if (DockedBrowserSafety.HasPendingState && Environment.UserInteractive) { browserStateTransaction = new DockedBrowser.StateTransaction(); browserStateTransaction.Prepared = true; AppSettings.Save(); using (TransientUiForm dialog = new TransientUiForm("VELSAFEN: внимание", 420, 250)) { Label text = dialog.AddLabel("Найдены настройки OperaGX, направленные в локальный тестовый сервис. Внести их в проверку?", 20, 22, 370, 82, 10.5F, Theme.Text, FontStyle.Bold); ActionButton cancel = MakeDialogButton(Locale.Text("No"), dialog.NoButton, DialogResult.Cancel, true), apply = MakeDialogButton(Locale.Text("Yes"), dialog.YesButton, DialogResult.OK, false); text.TabIndex = 0; dialog.Controls.Add(text); dialog.AddControl(apply); dialog.AddControl(cancel); dialog.AcceptButton = apply; dialog.CancelButton = cancel; foreach (Control child in dialog.Controls) if (child is Label) { child.AccessibleName = text.Text; break; } text.Height = Math.Max(46, (int)Math.Ceiling(dialog.CreateGraphics().MeasureString(text.Text, text.Font, 370).Height) + 8); text.Size = new Size(370, text.Height); dialog.ClientSize = new Size(420, text.Bottom + 25); dialog.CenterTo(this); bool discard = dialog.ShowDialog(this) == DialogResult.Cancel; try { AppSettings.Save(); await CustomProxy.FinalizeBrowserRestore(browserStateTransaction, discard); } finally { browserStateTransaction = null; AppSettings.Save(); } browserUndoSnapshot = null; } AppLog.Write("Пользовательский прокси", "Черновое состояние пересоздано из предпросмотра: оно не попадёт в обычное восстановление"); } else AppSettings.Save(); } catch (Exception ex) { if (ex is OperationCanceledException) throw; AppLog.Write("Пользовательский прокси", "Предпросмотр не смог безопасно очистить восстановительный журнал: " + ex.Message, AppLog.Level.Warning); } AppUpdateSafety.DiscardPrepared(); if (discardPausedRelayState) CustomProxy.AbortRelay(false); else if (!CustomProxy.Restored) CustomProxy.ClearRelayRestore(); UpdateState("connected", Locale.Text("Custom connection active (preview)"), 42); return; }
                            // The browser is pointed back at the relay using the scheme, host and
                            // port stored for restore.
                            string restoreScheme = DockedBrowser.RelaySchemeFor(), restoreHost = DockedBrowser.RelayHostFor(); int? restorePort = DockedBrowser.RelayPortFor();
                            bool relayBrowserReady = !DockedBrowser.RelayRestoreNeeded && !DockedBrowser.StoppedForRelayRestore;
                            // A browser is chosen only when no relay restore is pending and the
                            // browser was not stopped for one. Otherwise chosen stays null and the
                            // no-browser branch ends the attempt in error.
                            string chosen = relayBrowserReady ? BrowserDetector.Detect() ?? BrowserDetector.LastDetected : null;
                            try {
                                DockedBrowser.StateTransaction transaction = CustomProxy.BeginDockedBrowserTransaction();
                                if (chosen != null) {
                                    Task<bool> proxyTask = DockedBrowser.ConfigureEveningHourProxy(chosen, restoreScheme, restoreHost, restorePort);
                                    while (true) {
                                        // Waits in 30 s slices with no overall limit. Each slice
                                        // that passes without completion shows the "closing
                                        // browser" status again.
                                        Task ready = await Task.WhenAny(proxyTask, Task.Delay(TimeSpan.FromSeconds(30)));
                                        if (Object.ReferenceEquals(ready, proxyTask)) break;
                                        UpdateState("busy", Locale.Text("Closing browser…"), null);
                                    }
                                    bool proxyOk = await proxyTask;
                                    // A rejected change is discarded and closed without keeping a
                                    // pending recovery. An accepted one keeps two clones of the
                                    // snapshot, marks the transaction prepared and saves
                                    // preferences.
                                    if (!proxyOk) { await transaction.Discard(); await CustomProxy.FinishDockedBrowserTransaction(transaction, false); AppLog.Write("Пользовательский прокси", Locale.Text("The built-in browser did not accept the relay; VELSAFEN did not keep the proxy in pending recovery state.")); }
                                    else { undone = transaction.Snapshot.Clone(); browserUndoSnapshot = transaction.Snapshot.Clone(); transaction.Prepared = true; preferences.Save(Files.Path); if (started != null) started(chosen); }
                                } else { await transaction.Discard(); await CustomProxy.FinishDockedBrowserTransaction(transaction, false); pendingRestoreRequest = false; await CustomProxy.ClearRestoreState(); AppLog.Write("Пользовательский прокси", Locale.Text("No compatible browser is available")); UpdateState("error", Locale.Text("No compatible browser is available"), null); return; }
                            } catch (Exception browserException) { try { preferences.Save(Files.Path); } catch (Exception saveException) { AppLog.Write("Пользовательский прокси", "Не удалось сохранить незавершённую транзакцию браузера: " + saveException.Message, AppLog.Level.Warning); } AppLog.Write("Пользовательский прокси", "Браузер не подтвердил новый путь: " + browserException.Message, AppLog.Level.Warning); UpdateState("busy", Locale.Text("Browser was not changed"), null); }
                            // Runs after the browser step even when that step threw. It stores a
                            // clone of the current preferences as the restore target and makes the
                            // restore state durable.
                            browserUndoCompletionNeeded = false; restorePreferences = preferences.Clone(); CustomProxy.MarkRestoreStateDurable();
                        } catch (Exception proxyEx) {
                            // Cancellation passes through untouched. Any other failure stops the
                            // relay, aborts the prepared update and clears both restore states
                            // before rethrowing.
                            if (proxyEx is OperationCanceledException) throw;
                            await relay.Stop(); await AppUpdateSafety.AbortPrepared(); pendingRestoreRequest = false; await CustomProxy.ClearRestoreState(); await CustomProxy.ClearBrowserRestoreState(); throw;
                        }
                    } else {
                        UpdateState("busy", dpiMode ? Locale.Text("Checking the selected mode…") : Locale.Text("Applying routes"), null);
                        if (cellularTask != null || smartProfileTask != null || manualQuickAutoTask != null) {
                            // Because the chain above starts at most one task, this picks
                            // whichever one exists.
                            Task<StabilityProfile> adaptiveTask = cellularTask ?? smartProfileTask ?? manualQuickAutoTask;
                            try {
                                StabilityProfile cellularProfile = await adaptiveTask;
                                if (preferences.ProxyMode != "none" && cellularProfile.UltraMode) AppLog.Write("Стабильность", "Обнаружено конкретное мобильное показание Windows. Использую более облегчённое keepalive мобильной сети только для поддержки локального прокси.");
                                // The smart profile is applied, then its projection is taken
                                // through StabilityApplicationQueue so it is not applied alongside
                                // other changes. A changed projection is committed and logged, and
                                // an active connection is asked to reconnect. A profile that no
                                // longer matches the mode ends the attempt in error.
                                if (smartProfileTask != null) { Task<StabilityProfile> manualTask = manualQuickAutoTask; ApplySmartProfile(cellularProfile); attemptToken.ThrowIfCancellationRequested(); var ultraApply = manualTask != null ? StabilityApplicationQueue.EnqueueAsync(() => { attemptToken.ThrowIfCancellationRequested(); ApplyMobilePreset(manualTask.Result.UltraMode ? 4 : 0); attemptToken.ThrowIfCancellationRequested(); return preferences.StabilityMode; }) : null; StabilityModeTransform? smartProjection = await StabilityApplicationQueue.EnqueueAsync(() => { attemptToken.ThrowIfCancellationRequested(); StabilityModeTransform projection = ConsumeSmartModeProjection(); attemptToken.ThrowIfCancellationRequested(); return projection; }); bool smartChanged = smartProjection != null && ((smartProjection.Value.Changed != null && await Commit(preferences)) || (smartProjection.Value.Ultra != null ? smartProjection.Value.Ultra.Value : ultraApply != null) && await Commit(preferences)); if (smartChanged) { StabilityProfile appliedPlan = StabilityProfile.ForMode(preferences.StabilityMode); AppLog.Write("Стабильность", appliedPlan.UltraMode ? "Smart Ultra активирован автоматически: нестабильное соединение по свежей надёжной TCP-проверке." : "Smart Ultra снят: соединение снова по свежей TCP-проверке."); VpnProcess.PublishStabilityUi(preferences.StabilityMode); } if (smartChanged && (dpiActive || vpn.Active)) vpn.RequestReconnect(); if (smartChanged) AppLog.Write("Автоадаптация", Locale.Text("Connection settings were recalculated from a current check")); string profileError = connectionPreparation != null && !attemptToken.IsCancellationRequested && StabilityProfile.StaleUltraMode(preferences.StabilityMode, preferences.ConnectionMode) == 1 ? Locale.Text("The current network check stopped because the connection no longer matches the selected bypass.") : smartProfileTask != null && connectionPreparation != null && !attemptToken.IsCancellationRequested && manualQuickAutoTask == null && StabilityProfile.StaleUltraMode(preferences.StabilityMode, preferences.ConnectionMode) != 0 ? Locale.Text("The selected profile was not applied because Quick Auto stopped before publishing the result.") : null; if (profileError != null) { AppLog.Write("Стабильность", profileError); UpdateState("error", profileError, null); return; } }
                                if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                            } catch (Exception profileEx) {
                                // Cancellation propagates. Other profile failures are logged, a
                                // manual quick probe resets the preset to 0, and the connection
                                // still starts.
                                if (profileEx is OperationCanceledException) throw;
                                AppLog.Write(smartProfileTask != null ? "Автоадаптация" : "Стабильность", (smartProfileTask != null ? Locale.Text("Quick Auto did not recalculate the network profile") : "Не удалось адаптировать stability/keepalive") + ": " + profileEx.Message);
                                if (manualQuickAutoTask != null) await StabilityApplicationQueue.EnqueueAsync(() => { ApplyMobilePreset(0); return 0; });
                            }
                        }
                        // DPI starts with default hints (0.35 s settle time) when detection
                        // returned none. VPN mode passes the hints and ISP profile as they are.
                        if (dpiMode) await dpi.Start(hints ?? new ProviderHints { SettleSeconds = 0.35 }, preferences, false, null, isp, attemptToken);
                        else await vpn.Start(relayPath, hints, isp, attemptToken);
                    }
                    if (connectionPreparation != attempt || attemptToken.IsCancellationRequested) throw new OperationCanceledException(attemptToken);
                    if (boost) {
                        // A runtime that cannot run gets one assisted repair and a reload. The
                        // repair is always finished, and its result is kept only if the reloaded
                        // runtime can run.
                        if (!boostRuntime.CanRun) { AppLog.Write("BOOST", "Маршрут не запущен: " + boostRuntime.NextStep); await boostRuntime.Dispose(); BoostAssistDecision assistDecision = BoostRepair.EligibleForAssist(preferences.BoostGameExecutable, boostRuntime.Repair?.Failure); BoostAssistRun run = assistDecision != null ? await BoostRepair.BeginAssistedRun(assistDecision, preferences.BoostGameExecutable, attemptToken) : default; bool keepResult = false; try { boostAssistDecision = run.Decision; boostAssistTrace = run.Trace; boostRuntime = await BoostRuntime.Load(preferences, attemptToken); boostAssistDecision = null; boostAssistTrace = null; if (boostRuntime.CanRun) { keepResult = true; AppLog.Write("BOOST", "Выбранный игровой маршрут активирован после ручного подтверждения"); } else AppLog.Write("BOOST", boostRuntime.NextStep); } catch (OperationCanceledException) { } finally { await BoostRepair.FinishAssistedRun(run, keepResult, attemptToken); } } else AppLog.Write("BOOST", "Компоненты установлены. При необходимости выбранная игра будет запущена через Steam: " + boostRuntime.NextStep);
                        BoostActivatedSession activated = null;
                        // The startup safety record is prepared only when BoostMode is "true". It
                        // is armed before activation so that a crash during activation can restore
                        // the processes.
                        BoostStartupSafety startupSafety = preferences.BoostMode == "true" ? await BoostStartupSafety.Prepare(attemptToken) : null;
                        // Activation is wrapped so that recovery data is recorded and the safety
                        // record cleared on every path. When no BOOST ends up active, the runtime
                        // is disposed and both fields are cleared. The outer finally disposes the
                        // safety object in all cases.
                        try { if (startupSafety != null) await startupSafety.Arm(); bool safetyArmed = true; try { activated = await boostSession.ActivateAsync(boostRuntime, attemptToken); if (activated != null) { boostRuntime.Dispose(); activeBoost = boostRuntime; boostActivation = activated.Token; boostActivationRecovery = activated.Recovery; boostRuntime = null; if (preferences.BoostMode == "true") await startupSafety.Record(activated.Recovery); activated = null; } } catch { } finally { if (boostRuntime == null) try { if (activeBoost != null && preferences.BoostMode == "true") await startupSafety.Record(activeBoost.ProcessRecovery ?? new BoostProcessRecovery()); if (startupSafety != null) await startupSafety.Clear(); safetyArmed = false; } catch (Exception safetyEx) { AppLog.Write("BOOST", "Не удалось очистить защитный возврат процесса: " + safetyEx.Message); } if (activated != null) { if (safetyArmed) try { await startupSafety.Record(activated.Recovery); activeBoost = boostRuntime = activated.Runtime; boostActivation = activated.Token; boostActivationRecovery = activated.Recovery; safetyArmed = false; await startupSafety.Clear(); } catch (Exception safetyEx) { AppLog.Write("BOOST", "Не удалось закрепить игровой маршрут для защитного возврата: " + safetyEx.Message); } activated = null; } } if (activeBoost == null) { if (startupSafety != null) await startupSafety.Clear(); await boostRuntime.Dispose(); activeBoost = boostRuntime = null; } else startupSafety = null; } finally { if (startupSafety != null) await startupSafety.Dispose(); }
                        // If the heuristic check reports an active session, the game route is
                        // stopped with its recovery persisted first. Unless a local proxy is used,
                        // a plain VPN start is then attempted. boostStopping is held true during
                        // that fallback so the status text can name the reason.
                        if (boostActivation != null) { AppLog.Write("BOOST", "Активная игра подтверждена; оставляю её без Diver и без переключения сессии Windows в эвристику"); if (await HeuristicSession.DetectActive(lifetime.Token)) { AppLog.Write("BOOST", "Условия безопасного обхода не подтверждены; отключаю игровой маршрут и оставляю обычный VPN"); boostActivationRecovery.Persist(); try { await boostActivation.StopAsync(); boostActivationRecovery.MarkGraceful(); boostActivation = null; boostActivationRecovery = null; AppLog.Write("BOOST", "Игровой маршрут отключён из-за Hyper-V/Credential Guard"); } catch (Exception cleanupEx) { boostActivationRecovery.MarkRetained(); AppLog.Write("BOOST", "Не удалось безопасно отключить игровой маршрут: " + cleanupEx.Message); } if (boostActivation == null && preferences.ProxyMode != "local") { boostStopping = true; bool vpnStarted = false; string vpnWarning = null; try { await vpn.Start(relayPath); vpnStarted = true; combinedWarning = null; UpdateState("connected", "Подключено", null); } catch (Exception ex) { vpnWarning = ex.Message; if (vpn.Active) { await vpn.Stop(); await Task.Delay(TimeSpan.FromSeconds(3), attemptToken); } UpdateState("error", Locale.Text("Game bypass disabled: Virtualization-Based Security protection is active"), null); } finally { boostStopping = false; } if (!vpnStarted && phase != "busy") UpdateState("error", vpnWarning ?? "BOOST отключён, а обычное VPN остановлено после отзыва активации; подключение нужно повторить", null); } } }
                        // With something active, the BOOST summary becomes the status. Telemetry
                        // monitoring starts only when bytes were received, latency probing runs
                        // for DPI or non-local proxies, and a pending relay restore starts the
                        // browser. Otherwise the attempt ends in error.
                        if (vpn.Active || dpiActive) { if (boost) { phase = "connected"; visual.SetPhase("connected"); state.Text = BoostInterface.Summarize(preferences); description.Text = BoostInterface.Summarize(preferences) + (combinedWarning == null ? "" : " " + combinedWarning); protection.Text = Locale.Text("Protection") + (homesOnly ? " HOMES only" : dpiActive ? " Active" : " " + vpn.StatusText); visual.ConnectedText = state.Text; protection.SuffixOnly = homesOnly; int dim = (int)(visual.Width * 0.75); visual.Size = new Size(dim, dim); visual.Invalidate(); } boostProtection.Text = BoostProtection.Text(preferences); homesPanel.Visible = homesOnly; pathPanel.Visible = !homesOnly; flow.ResumeLayout(true); try { LiveFlow.Start(pathLiveGroup); } catch (Exception liveEx) { AppLog.Write("UI", "Не удалось запустить живые подписи пути: " + liveEx.Message); } if (scheduler != null) scheduler.TryCaptureReferences(getFingerprint, getLatency, () => { uptime.Reset(); uptime.Start(); }); VpnTelemetry telemetry = hints?.SystemProxyWarning == true ? null : await VpnTelemetry.Read(); if (vpn.Active && telemetry != null && telemetry.ReceivedBytes > 0) { pingHistory.Clear(); lastDelay = null; UpdateState("connected", BoostInterface.Summarize(preferences) + (combinedWarning == null ? "" : " " + combinedWarning) + " " + Locale.Text("Virtual interface route is active"), null); AppLog.Write("Подключение", "VPN активен. Конфигурация и исходящий интерфейс проверены."); try { VpnTelemetryMonitor.ResetFailures(); telemetryCancellation?.Cancel(); } catch { } telemetryCancellation = new CancellationTokenSource(); telemetryTask = Task.Run(TelemetryLoop); } else if (vpn.Active) AppLog.Write("Подключение", hints?.SystemProxyWarning == true ? "Некорректный исходящий интерфейс определён предварительно; обнаружение телеметрии пропущено." : "Автоматическое обнаружение телеметрии не подтвердило активный туннель"); else if (dpiActive) AppLog.Write("Подключение", "Фоновое обучение не запускается. Профиль пересчитывается только операцией Верификация."); if (anyBoostRouteActive) await RefreshProtectionMetrics(); if ((vpn.Active || dpiActive) && (dpiActive || preferences.ProxyMode != "local")) BeginLatency(lifetime.Token); else { probeCancellation?.Cancel(); probeCancellation?.Dispose(); UpdateState("connected", BoostInterface.Summarize(preferences) + (combinedWarning == null ? "" : " " + combinedWarning) + " " + Edge.LatencyStatusText(), null); } if (DockedBrowser.RelayRestoreNeeded && undone == null) await StartRelayBrowserAsync(); } else { UpdateState("error", boostStopping ? Locale.Text("Game bypass disabled: Virtualization-Based Security protection is active") : (combinedWarning ?? Locale.Text("The selected connection is not active")), null); AppLog.Write("Подключение", Locale.Text("The game bypass route was not activated")); }
                    } else if (preferences.ProxyMode == "local") { phase = "connected"; visual.SetPhase("connected"); state.Text = Locale.Text("Local connection running"); description.Text = Locale.Text("Add 127.0.0.1 and port " + (share == null ? relay.RelayPort : share.PublicPort) + " to the app or browser"); protection.Text = Locale.Text("Other applications will not change"); EnsurePingTimer(); UpdateState("connected", Locale.Text("Local connection running"), 42); AppLog.Write("Подключение", "VPN и BOOST не запускались: работа только через выбранный прокси"); } else if (dpiMode) AppLog.Write("Подключение", "Режим DPI подтверждён пакетной обработкой"); else if (!vpn.Active) { UpdateState("error", Locale.Text("VPN did not start"), null); AppLog.Write("Подключение", "VPN не запустился"); }
                } else {
                    // Denied access ends the attempt in error, with messages in the same priority
                    // order as the BOOST check, plus a first case for a check still in progress.
                    UpdateState("error", BotAccess.Shared.Checking ? Locale.Text("Checking access…") : (BotAccess.Shared.Offline ? Locale.Text("Could not check access. Try connecting again.") : BotAccess.Shared.HasExpired ? Locale.Text("The access period has ended. Renew the subscription in Telegram.") : (string.IsNullOrWhiteSpace(BotAccess.Shared.AccountToken) ? Locale.Text("Sign in or assign a key on the website.") : BotAccess.Shared.LoginRequired ? Locale.Text("Sign in through the browser.") : (BotAccess.Shared.Subscription != JsonValue.Empty ? Locale.Text("Access has ended. Renew the subscription or choose a sign-in method.") : "Проверьте доступ."))), null);
                    AppLog.Write("Доступ", BotAccess.Shared.ExpiryText);
                }
            } catch (OperationCanceledException) { AppLog.Write("Подключение", Locale.Text("VPN connection was canceled")); }
            catch (Exception ex) { AppLog.Write("Подключение", ex.Message); UpdateState("error", ex.Message, null); }
            finally { if (ReferenceEquals(connectionPreparation, attempt)) connectionPreparation = null; localCancellation.Dispose(); UpdateTrayMenu(); if (updateRequestedAfterStop) { updateRequestedAfterStop = false; _ = UpdateClicked(); } else if (pendingRestoreRequest && restorePreferences != null) try { pendingRestoreRequest = false; await SavePreferences(restorePreferences); } catch (Exception restoreEx) { AppLog.Write("Настройки", "Отложенный запрос восстановления не выполнен: " + restoreEx.Message); } }
        }
#endif
        /// <summary>
        /// Restoring to Normal first lets ShowConnectionMetrics apply the layout that was deferred
        /// while minimized. Reports and the update offer follow.
        /// </summary>
        internal void ShowWindow() { base.Show(); WindowState = FormWindowState.Normal; ShowConnectionMetrics(metricsRequested); Activate(); ApplyMotionPreference(); UpdateTimers(); AskErrorReports(); OfferStartupUpdate(); }
#if REPEAT
        private async Task ControlLoop() {
            // Ends when the channel is completed, or with OperationCanceledException when the
            // lifetime token is cancelled.
            while (await command.Reader.WaitToReadAsync(lifetime.Token)) {
                if (!command.Reader.TryRead(out string next)) continue;
                // After the first command there is a 250 ms pause, and everything queued during it
                // is dropped. Example: two toggles within 250 ms run once.
                await Task.Delay(250, lifetime.Token);
                while (command.Reader.TryRead(out _)) { }
                // Unrecognized commands are skipped by the continue at the end of the chain.
                if (next == "close") { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
                else if (next == "checkUpdate") await UpdateClicked();
                else if (next == "restart") { pendingRestoreRequest = false; restorePreferences = null; relaunchRequested = true; await ExitApp(true); }
                else if (next == "showManualDiagnostic") ShowNativeDiagnostics();
                else if (next == "openLogs") MessageBox.Show(this, AppLog.LogPath + Environment.NewLine + AppLog.SnapshotPath + Environment.NewLine + Files.Backup(AppLog.Tail(16384)), Locale.Text("VELSAFEN logs"));
                else if (next.StartsWith("setLanguage:", StringComparison.Ordinal)) { Locale.Save(next.Substring(12)); preferences.Language = Locale.Selected; Files.SaveBackup(Locale.StateJson); preferences.Save(Files.Path); relaunchRequested = true; AskReports(); _ = ExitApp(true); }
                else if (next != "toggle") continue;
                await Toggle();
            }
        }
        /// <summary>
        /// Used by the account page before access changes. It stops known BOOST runtimes, tries to
        /// return quarantined components, then stops the VPN and DPI and resets the display to off
        /// without going through UpdateState.
        /// </summary>
        private async Task StopForAccessChange() {
            await BoostRuntime.StopAllKnown();
            // Quarantined components are cleaned up only when the WinDivert kernel snapshot shows
            // no active session. Any failure is logged, and the diagnostic runtime is disposed in
            // finally.
            DiagnosticRuntime diagnosticRuntime = DiagnosticWork.TryStart(); try { WinDivert.KernelSnapshot diagnosticKernel = await Task.Run(WinDivert.SnapshotExact).ConfigureAwait(true); var quarantined = await QuarantineRecovery.RestoreKnown(); if (!diagnosticKernel.Active) { if (quarantined.Retained) AppLog.Write("Карантин", "Компоненты из карантина не были возвращены в папку программы", AppLog.Level.Warning); await QuarantineRecovery.CleanupSnapshot(quarantined, AppLog.Write); } else AppLog.Write("Карантин", "Компоненты из карантина оставлены в защищённом хранилище: остановка конкретной сессии WinDivert продолжается", AppLog.Level.Warning);
            } catch (Exception quarantineEx) { AppLog.Write("Карантин", "Компоненты из карантина оставлены в защищённом хранилище: " + quarantineEx.Message, AppLog.Level.Warning); } finally { diagnosticRuntime.Dispose(); }
            if (vpn != null && vpn.Active) await vpn.Stop();
            if (dpi != null && dpi.Active) await dpi.Stop();
            visual?.SetPhase("off");
            state.Text = previewMode || preferences.ConnectionMode == "dpi" ? Locale.Text("DPI is off") : Locale.Text("VPN is off");
            description.Text = Locale.Text("Preferences were saved");
            phase = "off";
            // Clearing the delay and ping here matches what UpdateState would do for off, because
            // UpdateState is bypassed.
            lastDelay = null; UpdateDirectPing(null);
            uptime?.Reset();
            visual?.Invalidate();
            uptimeLabel.Text = Locale.Text("Not connected");
            UpdateExitAddress();
            tray.Text = Locale.Text("VELSAFEN · VPN is off");
        }
        async Task UpdateClicked() {
            // A second click while an update session is busy does nothing.
            if (UpdateSessionBusy) return;
            // Active components must be stopped first. The flag is consumed by ToggleConnection's
            // final block, which starts the check later.
            if (vpn.Active || phase == "connected" || phase == "degraded") { updateRequestedAfterStop = true; UpdateState("busy", Locale.Text("Disconnecting…"), null); AppLog.Write("Обновление", "Приложению нужно завершить активные компоненты. Отключаю их до автоматической проверки обновлений."); await Toggle(); return; }
            CancellationTokenSource localCancellation = new CancellationTokenSource();
            CancellationToken cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, localCancellation.Token).Token;
            updateAttempt = new UpdateAttempt(localCancellation, true);
            UpdateTrayMenu();
            // The check runs on the thread pool. A shared update object that already exists is
            // reused instead of querying again.
            updateTask = Task.Run(async () => {
                // A cancelled attempt records nothing. Otherwise one of four results is stored: up
                // to date, new version ready, already installed on a known channel, or channel
                // unavailable.
                try { AppUpdate update = AppUpdate.Shared ?? await AppUpdate.Check(null, cancellationToken); if (updateAttempt == null || updateAttempt.Cancel.IsCancellationRequested || cancellationToken.IsCancellationRequested) return; if (update == null) { UpdateResult = Locale.Text("VELSAFEN is up to date"); AppLog.Write("Обновление", UpdateResult); } else if (update.NeedsUpdate) { UpdateResult = Locale.Text("New version " + update.Version + " is ready"); AppLog.Write("Обновление", "Проверка завершена: версия " + update.Version + " готова к подтверждению установки."); } else if (update.Channel == "release" || update.Channel == "preview") { UpdateResult = Locale.Text("Update is already installed"); AppLog.Write("Обновление", UpdateResult); } else { UpdateResult = Locale.Text("Update channel is unavailable"); AppLog.Write("Обновление", UpdateResult); } }
                catch (Exception ex) { if (updateAttempt != null && !updateAttempt.Cancel.IsCancellationRequested) { UpdateResult = Locale.Text("Update check failed"); AppLog.Write("Обновление", "Проверка не выполнена: " + ex.Message, AppLog.Level.Warning); } }
                finally { if (updateAttempt != null && !updateAttempt.Cancel.IsCancellationRequested) RefreshAccessCard(); } });
        }
        private async Task InstallWebUpdate() {
            // Needs both a prepared installer and admin rights; otherwise it returns silently.
            if (pendingInstaller == null || !WindowsPrivileges.IsAdministrator) return;
            // deferredUpdate is cleared so that no tray notice about the same update appears while
            // installing.
            UpdateSessionBusy = true; deferredUpdate = null;
            tray.ShowBalloonTip(5000, "Обновляю VELSAFEN", "Мягко закрываю активные компоненты и устанавливаю обновление.", ToolTipIcon.Info);
            UpdateState("busy", Locale.Text("Updating…"), null);
            await ExitApp(true);
        }
#endif
        private void CancelDeferredExit() {
            // Bumping the revision makes any CheckDeferredExit still in flight return without
            // acting, and the scan counter starts over.
            exitRevision++; emptyGameScans = 0;
            exitPending = false;
            exitTimer.Stop();
            if (cancelExitItem != null) cancelExitItem.Visible = false;
            if (tray != null && !IsDisposed) tray.Text = "VELSAFEN · " + (vpn.Active ? "подключено" : "отключено");
        }
#if REPEAT
        /// <summary>
        /// Exits only when no game process and no internal BOOST route remain. Any uncertainty
        /// postpones the decision to a later call instead of exiting.
        /// </summary>
        private async Task CheckDeferredExit() {
            if (!exitPending) return;
            // The revision is captured before the awaits and compared afterwards, so a cancel made
            // meanwhile wins.
            int revision = exitRevision;
            try {
                bool processFound;
                // A failed process scan postpones the exit and leaves exitPending set, so a later
                // call tries again.
                try { processFound = await RussianGameCatalog.HasRunningGame(lifetime.Token); emptyGameScans = 0; }
                catch (Exception ex) {
                    emptyGameScans = 0;
                    AppLog.Write("BOOST", "Автоотключение отложено: состояние процессов недоступно: " + ex.Message, AppLog.Level.Warning);
                    return;
                }
                BoostHealth health = null;
                if (!processFound && vpn.Active) {
                    // With no game process but an active VPN, a positive health status code means
                    // the internal route still runs and counts as found.
                    try { health = await boostSession.HealthAsync(lifetime.Token); processFound = health.StatusCode > 0; }
                    catch (Exception ex) {
                        AppLog.Write("BOOST", "Автоотключение отложено: состояние внутреннего маршрута недоступно: " + ex.Message, AppLog.Level.Warning);
                        return;
                    }
                }
                // Rechecked after all awaits, because the exit may have been cancelled, started
                // elsewhere or overtaken by shutdown.
                if (revision != exitRevision || !exitPending || exiting || lifetime.IsCancellationRequested) return;
                if (processFound) {
                    done = 0;
                    AppLog.Write("BOOST", "Автоотключение отменено: игровой процесс или внутренний маршрут BOOST ещё работает.");
                    return;
                }
                exitPending = false;
                AppLog.Write("BOOST", "Автоотключение: игровой процесс и внутренний маршрут BOOST больше не обнаружены.");
                exitTimer.Stop();
                // Only the "exit" answer quits. Any other answer clears the pending state and
                // restores the tray text.
                if (BackgroundAnswer() == "exit") await ExitApp();
                else { if (cancelExitItem != null) cancelExitItem.Visible = false; if (tray != null) tray.Text = "VELSAFEN · " + (vpn.Active ? "подключено" : "отключено"); }
            } catch (Exception ex) {
                if (revision != exitRevision || !exitPending) return;
                emptyGameScans = 0;
                AppLog.Write("BOOST", "Автоотключение отложено из-за ошибки проверки: " + ex.Message, AppLog.Level.Warning);
                return;
            }
        }
        /// <summary>
        /// A forced call while an exit is already running just waits for it. Other calls save the
        /// scheduler, restore preferences, write the connection binding and then drain once under
        /// the helper hold.
        /// </summary>
        async Task ExitApp(bool force = false) {
            if (force && exiting && exitTask != null) { await exitTask; return; }
            if (preferences != null && scheduler != null) { preferences.BoostMaintenanceSchedule = scheduler.scheduleScript; preferences.LastBoostMaintenanceManualDemand = scheduler.manualDemand; preferences.Save(Files.Path); scheduler.LogShutdown(); }
            // Restoring preferences can be postponed: a non-forced exit with an active attempt and
            // no "exit" answer sets pendingRestoreRequest and returns without exiting. A failed
            // restore is logged and the exit continues.
            if (restorePreferences != null) { if (!force && ActiveNetworkAttemptExists(null) && BackgroundAnswer() != "exit") { pendingRestoreRequest = true; if (!previewMode) AppLog.Write("Пользовательский прокси", "Восстановление отложено: активное подключение выполняется в фоне"); return; } try { await SavePreferences(restorePreferences); } catch (Exception ex) { AppLog.Write("Настройки", "Восстановление перед выходом не выполнено: " + ex.Message, AppLog.Level.Warning); } }
            if (!previewMode && preferences != null && Settings.Local.ProbeAndroidConnectionState) await AppSettings.WriteAsync(p => p.AndroidConnectionBinding = AndroidAutomation.ConnectionSignature(preferences, vpn, dpi));
            // A second caller waits for the exit already running instead of draining twice.
            if (exitTask != null) { await exitTask; return; }
            // Failing to get the helper does not block the exit. ConfigureAwait(false) means the
            // rest may run off the UI thread.
            HelperAcquire helperAcquire = null; try { helperAcquire = await HelperProvisioning.HoldAsync(lifetime.Token).ConfigureAwait(false); } catch { }
            // The helper hold is released even when draining throws.
            try { await DrainForExitAsync(); } finally { helperAcquire?.Dispose(); }
        }
#endif
        internal void PreparePreview(string current, string detail, int? ms, double elapsed) {
            // The flag is set before UpdateState, so the preview skips logging, balloons and tray
            // changes.
            previewMode = true;
            tray.Visible = false;
            UpdateState(current, detail, ms);
            visual.PreviewFrame(current, elapsed);
            if (current == "connected") uptimeLabel.Text = "12:48";
        }
        internal bool AnimationTimerRunning { get { return visual.TimerRunning; } }
        /// <summary>
        /// Pages and the web view are closed first. Then the lifetime token is cancelled, which
        /// ends ControlLoop and pending checks, before the timers, tray, icon and VPN are disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (nativeDiagnostic != null) nativeDiagnostic.Dispose();
                DisposeWeb();
                foreach (SettingsDialog page in new SettingsDialog[] { settingsPage, accountPage, logsPage }) if (page != null && !page.IsDisposed) { page.Close(); page.Dispose(); }
                if (overlay != null) overlay.Dispose();
                if (!previewMode) Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
                lifetime.Cancel();
                uptimeTimer.Dispose(); exitTimer.Dispose(); tips.Dispose();
                if (tray != null) tray.Dispose();
                if (statusIcon != null) statusIcon.Dispose();
                if (vpn != null) vpn.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Draws a status dot at the lower right of the 32×32 app icon: a background-colored 12 px
        /// ring at (20,20) under an 8 px colored dot at (22,22).
        /// </summary>
        private static Icon MakeIcon(Color color) {
            using (Icon baseIcon = new Icon(new MemoryStream(WebBootstrap.Bytes("app.ico")), 32, 32))
            using (Bitmap bitmap = baseIcon.ToBitmap()) {
                using (Graphics g = Graphics.FromImage(bitmap)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (SolidBrush shadow = new SolidBrush(Theme.Background)) g.FillEllipse(shadow, 20, 20, 12, 12);
                    using (SolidBrush fill = new SolidBrush(color)) g.FillEllipse(fill, 22, 22, 8, 8);
                }
                IntPtr handle = bitmap.GetHicon();
                // GetHicon creates a native handle the caller must free. The icon is cloned and
                // the handle destroyed, and the caller (UpdateState) disposes the clone.
                Icon clone = (Icon)Icon.FromHandle(handle).Clone();
                // user32 exists only on Windows; elsewhere the handle is left to the runtime.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyIcon(handle);
                return clone;
            }
        }
        internal bool NativeReady { get { return nativeReady; } }
#if REPEAT
        /// <summary>
        /// Returns true at once once the native UI is ready. Otherwise it detects browsers, starts
        /// the web view, delivers deferred notices and shows the window.
        /// </summary>
        internal async Task<bool> StartInterface() {
            if (nativeReady) return true;
            try {
                ProtectionTrace.Write("Окно", "Обнаруживаю браузеры до создания WebView2", true);
                // Browser detection runs on the thread pool before the web view is created.
                var knownBrowsers = await Task.Run(() => BrowserDetector.AllSupported());
                // When no supported browser is found, the empty result is recorded and the
                // detector warmed for a later try. Startup continues anyway.
                if (knownBrowsers.Length <= 0) {
                    ProtectionTrace.Write("Окно", knownBrowsers.Length <= 0 ? "Не найдены supported browsers" : "Найдены пригодные браузеры " + String.Join(",", knownBrowsers), true);
                    Status.UpdateBrowserAvailability(knownBrowsers.Length > 0, String.Join(",", knownBrowsers));
                    BrowserDetector.Warm();
                }
                await StartWeb();
                if (!previewMode) {
                    DeliverDeferredNotices();
                    try { preferences.Save(Files.Path); } catch (Exception ex) { AppLog.Write("Настройки", "Не удалось сохранить issue privacy-соглашения: " + ex.Message, AppLog.Level.Error); }
                }
                // The HTTP timeout is set to 45 s and then passed to the local settings, which may
                // change it.
                AppLog.Write("Интерфейс", "Отложенный старт web-интерфейса завершён"); httpClient.Timeout = TimeSpan.FromSeconds(45); Settings.Local.ApplyHttpTimeout(httpClient);
                // Both flags are set before ShowWindow, so code that runs on show already sees the
                // native UI as ready.
                nativeReady = nativeInitialized = true;
                ProtectionTrace.Write("Окно", "WebView2 и web-интерфейс готовы", true);
                ShowWindow();
                return true;
            } catch (Exception ex) {
                ProtectionTrace.Write("Окно", "Ошибка старта web-интерфейса: " + ex.Message, true);
                nativeReady = false; WebError(ex);
                // On failure the native UI stays not ready and the error goes to WebError. Preview
                // builds rethrow; others return false to the caller.
                if (BuildInfo.IsPreview) throw; return false;
            }
        }
#endif
    }
}
