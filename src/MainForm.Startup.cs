/*
 * Runs the main window from a one-shot startup tick through window sizing, background services and
 * an access check, ending in an optional automatic connect. After that, timers keep the work
 * going. The startup tick sets startupAccessSettled, starts controlTask and creates the overlay.
 * The boost-game monitor and route learning stop on the shared lifetime token or the exiting flag.
 * Each guards itself with a bool, so an overlapping tick returns early instead of starting a
 * second pass. The installer path either hands off to the web interface or shows a native prompt
 * before opening the download.
 */
using System;
using System.IO;
using System.Drawing;
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Web;
using Microsoft.Web.WebView2.Core;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
        private async void StartupTimer_Tick(bool startup, bool resume, bool updatedOff) {
            // Stopped first so the timer cannot fire this again while the awaits below are
            // pending.
            startupTimer.Stop();
            if (!previewMode || WebPreview || forceNativeUi) {
                // If the interface fails to start, none of the remaining startup runs.
                if (!await StartInterface())
                    return;
            }
            // Only a dimension larger than the working area minus 16 px changes. For example, a
            // 1100 px tall form on a 1040 px area becomes 1024 px, placed 8 px below the area top,
            // which leaves 8 px below it.
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            if (Height > workingArea.Height - 16) {
                Height = workingArea.Height - 16;
                Top = workingArea.Top + 8;
            }
            if (Width > workingArea.Width - 16) {
                Width = workingArea.Width - 16;
                Left = workingArea.Left + 8;
            }
            layoutSidebar();
            // In preview mode startup ends after layout, with no services, logging, access check
            // or connection.
            if (previewMode)
                return;
            StartBoostLearning();
            ErrorReports.Configure(preferences);
            reportsTask = ErrorReports.Run(lifetime.Token);
            // Skipped on a startup launch, where the window is hidden below.
            if (!startup)
                AskErrorReports();
            AppLog.Write("Программа", "Запуск версии 2.5.13.");
            updateTask = RefreshUpdates();
            // The lambdas read preferences and status at each call, so the overlay sees current
            // values. Applied falls back to preferences when nothing is applied.
            overlay = new GameOverlay(() => preferences, () => new OverlayStatus { Phase = phase, Delay = lastTcpDelay, Duration = uptime.Elapsed, Applied = vpn.AppliedPreferences ?? preferences, BoostActive = vpn.BoostActive });
            if (preferences.OverlayEnabled && preferences.OverlayHotkeyEnabled && !overlay.HotkeyAvailable)
                tips.SetToolTip(settingsLink, "Сочетание оверлея занято. Измените его в настройках оверлея.");

            if (startup) {
                Hide();
            }

            // The field holds the pending check only during the await and is reset to null after
            // it.
            initialAccess = BotAccess.Shared.EnsureConnectionAccess(lifetime.Token);
            try {
                // Cancellation and any other failure are swallowed, so startup continues either
                // way.
                await initialAccess;
            } catch (OperationCanceledException) {
            } catch {
                // Сетевой сбой не должен блокировать локальный запуск.
            }
            initialAccess = null;
            // The form may have closed or begun exiting during the await.
            if (IsDisposed || exiting)
                return;
            startupAccessSettled = true;
            OfferStartupUpdate();
            RefreshAccessCard();
            controlTask = RecoveryLoopAsync();
            // An explicit user intent blocks this. Otherwise resume always connects, and
            // AutoConnect connects unless updatedOff. For example, with resume false, AutoConnect
            // true and updatedOff true, nothing connects.
            if (!userConnectionIntent && (resume || (preferences.AutoConnect && !updatedOff)))
                await ConnectionButtonAsync(false);
        }

        private void LayoutSidebar(ActionButton newsLink, SurfacePanel accessCard, UiIcon updateIcon, System.Windows.Forms.Label version) {
            if (IsDisposed || sidebar.IsDisposed)
                return;
            // The minimum size and the scroll are reset before measuring, so the Top values are
            // computed unscrolled.
            sidebar.AutoScrollMinSize = Size.Empty;
            // Scale is relative to a 220 px design width. A 330 px sidebar gives 1.5, turning the
            // 28 px gap into 42.
            float scale = sidebar.Width / 220f;
            sidebar.AutoScrollPosition = Point.Empty;
            // The card is pinned 164 scaled px above the bottom, but never above the news link
            // plus a gap. On a short sidebar the gap wins, and the scroll size set at the end
            // makes the overflow reachable.
            accessCard.Top = Math.Max(newsLink.Bottom + (int)(28f * scale), sidebar.ClientSize.Height - (int)(164f * scale));
            updateLink.Top = accessCard.Bottom + (int)(16f * scale);
            version.Top = updateLink.Bottom + (int)(9f * scale);
            updateIcon.Top = updateLink.Top + (int)(2f * scale);
            sidebar.AutoScrollMinSize = new Size(0, version.Bottom + (int)(11f * scale));
        }

        private async void RefreshSubscriptionSilently() {
            // A refresh still in flight makes this call a no-op.
            if (previewMode || subscriptionRefresh != null && !subscriptionRefresh.IsCompleted)
                return;
            // With no recorded attempt, lastAttempt stays default(DateTime) and is passed to Due
            // as is.
            subscriptionAttempts.TryGetValue(preferences.SubscriptionSource, out DateTime lastAttempt);
            if (!SubscriptionSources.Due(preferences.SubscriptionSource, DateTime.UtcNow, lastAttempt))
                return;
            try {
                await RefreshSubscription(false);
            } catch (OperationCanceledException) {
            } catch {
                // A failure only changes the status text; nothing is rethrown from this async void
                // method.
                subscriptionResult = "Не удалось обновить · повтор через 5 минут";
            }
        }

        /// <summary>
        /// Creates the boost-game timer once; each tick watches the game session and learns routes.
        /// </summary>
        private void StartBoostLearning() {
            if (boostLearningTimer != null)
                return;
            boostLearningTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            boostLearningTimer.Tick += BoostGameTimer_Tick;
            boostLearningTimer.Start();
        }

        private async void BoostGameTimer_Tick(object sender, EventArgs e) {
            await MonitorBoostGame();
        }

        private async Task MonitorBoostGame() {
            if (checkingBoostGame || exiting || lifetime.IsCancellationRequested)
                return;
            checkingBoostGame = true;
            try {
                AdoptActiveBoost();
                if (boostGameSession.Tracking) {
                    // Generation and id are captured before the background read, so
                    // StopBoostAfterGameExit gets the values that read was based on.
                    long generation = boostGameSession.Generation;
                    string id = boostGameSession.Id;
                    string[] paths = (vpn.AppliedPreferences ?? preferences).BoostApplications.ToArray();
                    // The activity read runs on the thread pool to keep the UI thread free.
                    BoostGameActivity activity = await Task.Run(() => BoostGameSession.ReadActivity(id, paths));
                    await StopBoostAfterGameExit(generation, activity, DateTime.UtcNow);
                }
                if (vpn.BoostActive && DateTime.UtcNow >= nextBoostLearning) {
                    // The next slot is set before awaiting, so learning runs at most every 10
                    // seconds even when it fails.
                    nextBoostLearning = DateTime.UtcNow.AddSeconds(10);
                    await LearnBoostTargets();
                }
            } catch (OperationCanceledException) {
            } catch (Exception) {
                // Repeated failures are logged at most once a minute.
                if (!exiting && DateTime.UtcNow - lastMonitorError >= TimeSpan.FromMinutes(1)) {
                    lastMonitorError = DateTime.UtcNow;
                    AppLog.Write("BOOST", "Не удалось завершить проверку игровой сессии. Повторяем автоматически.");
                }
            } finally {
                // Cleared in finally so an exception never leaves later ticks locked out.
                checkingBoostGame = false;
            }
        }

        private async Task LearnBoostTargets() {
            if (previewMode || boostLearning || !vpn.BoostActive)
                return;
            boostLearning = true;
            try {
                Preferences applied = vpn.AppliedPreferences;
                if (applied == null)
                    return;
                // An empty key means there is nothing to remember routes under, so learning stops.
                string key = GameRouteMemory.Key(applied);
                if (key.Length == 0)
                    return;
                SteamGame game = applied.BoostSteamGames.Count > 0
                    ? SteamLibrary.Selected(applied).FirstOrDefault() : null;
                using (CancellationTokenSource inspection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    // The inspection ends after 2.5 seconds or when the lifetime token cancels,
                    // whichever comes first.
                    inspection.CancelAfter(2500);
                    Dictionary<string, object> connections = await vpn.BoostConnections(inspection.Token);
                    if (connections == null)
                        return;
                    // The country is an empty string when there is no boost or no endpoint for the
                    // route.
                    BoostEndpoint selectedEndpoint = applied.Boost == null ? null : applied.Boost.Endpoint(applied.BoostRoute);
                    RouteMemory.Observe(
                        key,
                        game == null ? null : game.Directory,
                        applied.BoostApplications,
                        selectedEndpoint == null ? "" : selectedEndpoint.Country,
                        connections,
                        DateTime.UtcNow);
                }
            } catch {
            } finally {
                // Cleared even after the swallowed failures above, so the next tick can learn
                // again.
                boostLearning = false;
            }
        }

        private async Task<string> DownloadInstaller() {
            // Preview returns a fixed address without opening anything.
            if (previewMode)
                return "https://velsafen.example/download";
            string installer = await ServerClient.Shared.InstallerAddress(lifetime.Token);
            // The system's default handler opens the address.
            WindowsIntegration.OpenAddress(installer);
            return installer;
        }

        private async void UpdateClicked(object sender, EventArgs e) {
            await UpdateClicked();
        }

        private async Task UpdateClicked() {
            // Until the native UI is ready, the request goes to the web side as an installer
            // message and no dialog is shown.
            if (!nativeReady) {
                WebSend("installer", new { });
                return;
            }
            // The download opens only when the user answers Yes.
            if (MessageBox.Show(this,
                "VELSAFEN можно установить на компьютер. Вход, подписка и настройки сохранятся.\n\nСкачайте установщик, полностью закройте VELSAFEN через трей и выполните установку. Затем запускайте программу из меню «Пуск». Старую распакованную папку можно удалить после проверки установленной версии.\n\nОткрыть страницу скачивания?",
                "Установить VELSAFEN", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                await DownloadInstaller();
        }

        private async void WindowFacts_Tick(object sender, EventArgs e) {
            await Toggle();
        }
    }
}
