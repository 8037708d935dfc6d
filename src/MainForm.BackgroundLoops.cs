/*
 * Runs the form's background work: a repeating access and status loop, a stop routine for when
 * access is lost, a release check, a two-stage update download and install, and a check that exits
 * once watched games have ended. These share the lifetime token, the connection phase and flags
 * such as downloading, changingPreferences and exitPending, which keep the pieces from
 * overlapping.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace VelsaFen {
public sealed partial class MainForm : Form {
    /// <summary>
    /// Each pass runs deferred notices, the subscription refresh, the route catalog, access, boost
    /// recovery and a heartbeat, then waits 30 seconds; only cancellation of lifetime ends the
    /// loop.
    /// </summary>
    private async Task RecoveryLoopAsync() {
        // MinValue makes the first pass update the catalog at once; the next update is scheduled
        // 30 minutes out only after a successful one.
        DateTime nextRouteCatalog = DateTime.MinValue;
        while (!lifetime.IsCancellationRequested) {
            DeliverDeferredNotices();
            RefreshSubscriptionSilently();
            // The exit address is refreshed only while connected, when no refresh cycle is running
            // and at least 5 minutes have passed since exitAddressAt.
            if (phase == "connected" && exitAddressCycle == null && DateTime.UtcNow - exitAddressAt >= TimeSpan.FromMinutes(5)) UpdateExitAddress();
            if (DateTime.UtcNow >= nextRouteCatalog) {
                try {
                    await RouteCatalog.Update(lifetime.Token).ConfigureAwait(true);
                    nextRouteCatalog = DateTime.UtcNow.AddMinutes(30);
                } catch (OperationCanceledException) { break; }
            }
            string accessRevokedMessage = null;
            try {
                // A forced refresh is requested when access is offline or a profile refresh is
                // due.
                bool force = BotAccess.Shared.Offline || BotAccess.Shared.ProfileRefreshDue;
                bool accessRefreshed = await BotAccess.Shared.Refresh(force, lifetime.Token).ConfigureAwait(true);
                if (!accessRefreshed && serverCatalog != null) ClearUnavailableServers();
                // Losing access while a tunnel, a boost or a boost launch is active is turned into
                // an AccessRevokedException, so its message reaches accessRevokedMessage below.
                if (!accessRefreshed && (vpn.Active || vpn.BoostActive || boostLaunchCycle != null))
                    throw new AccessRevokedException(BotAccess.Shared.Message);
                if (force && accessRefreshed && !BotAccess.Shared.Offline) vpn.RefreshProfileSoon();
                // Boost recovery runs only when access is confirmed and no exit, stop, preference
                // change, boost stop or launch is under way; changingPreferences is held for its
                // duration and cleared in finally, which also pushes the new state.
                if (accessRefreshed && !exiting && !stopping && !changingPreferences && !boostStopping
                    && boostLaunchCycle == null && vpn.IdleBoostRecoveryNeeded) {
                    changingPreferences = true;
                    // Cancellation is rethrown only when the whole lifetime is cancelled; other
                    // cancellations and failures end recovery and the check is retried on a later
                    // pass.
                    try { await vpn.RecoverIdleBoost(lifetime.Token).ConfigureAwait(true); }
                    catch (OperationCanceledException) { if (lifetime.IsCancellationRequested) throw; }
                    catch { AppLog.Write("BOOST", "Не удалось восстановить игровой маршрутизатор. Повторим проверку."); ErrorReports.Record("connection"); }
                    finally { changingPreferences = false; WebSend("state", WebState()); }
                }
                // Reports the current phase to the server on every pass where no exception was
                // thrown earlier.
                await ServerClient.Shared.Heartbeat(phase, lifetime.Token).ConfigureAwait(true);
            } catch (AccessRevokedException ex) { accessRevokedMessage = ex.Message; }
            catch (OperationCanceledException) {
                // A cancellation that isn't from lifetime counts as a timeout, and the loop
                // carries on.
                if (lifetime.IsCancellationRequested) break;
                AppLog.Write("Сервис", "Истекло время ожидания. Повторим проверку доступа.");
            }
            catch { AppLog.Write("Сервис", "Временно не удалось проверить доступ или обновления. Повторим проверку."); }
            // Runs whatever happened above, so servers are cleared whenever access is not allowed.
            if (serverCatalog != null && !BotAccess.Shared.Allowed) ClearUnavailableServers();
            RefreshAccessCard();
            if (accountPage != null) accountPage.RefreshView();
            // The stop happens after the access card and account page are refreshed, and the error
            // state then carries the revocation message.
            if (accessRevokedMessage != null) {
                await StopForAccessChange().ConfigureAwait(true);
                UpdateState("error", accessRevokedMessage);
            }
            try { await Task.Delay(30000, lifetime.Token).ConfigureAwait(true); }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// Cancels pending preparation, server load, boost discovery and launch before stopping the
    /// tunnel, then forgets the boost game session and the active auto route.
    /// </summary>
    private async Task StopForAccessChange() {
        if (connectionPreparation != null) connectionPreparation.Cancel();
        if (serverLoadCycle != null) serverLoadCycle.Cancel();
        ClearUnavailableServers();
        if (boostDiscoveryCycle != null) boostDiscoveryCycle.Cancel();
        if (boostLaunchCycle != null) boostLaunchCycle.Cancel();
        await vpn.Stop(true).ConfigureAwait(true);
        boostGameSession.Clear(); activeAutoRoute = null;
    }
    /// <summary>
    /// A null release means the app is current, and portable copies are offered the installer
    /// instead. A busy session queues the update, a ready native view asks in a dialog, and
    /// otherwise the release goes to the web page.
    /// </summary>
    private async Task CheckForUpdateAsync() {
        if (downloading || previewMode) return;
        try {
            availableRelease = await ServerClient.Shared.CheckRelease(lifetime.Token).ConfigureAwait(true);
            if (availableRelease == null) {
                if (PortableInstallation) await UpdateClicked().ConfigureAwait(true);
                else WebNotice("У вас установлена последняя версия.");
            }
            else if (UpdateSessionBusy) QueueUpdate();
            else if (nativeReady) {
                if (MessageBox.Show(this, "Доступна версия " + availableRelease.Version + "\n\n" + availableRelease.Notes + "\n\nУстановить обновление?", "Обновление VELSAFEN", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) await DownloadUpdateFromButton().ConfigureAwait(true);
            }
            else WebSend("update", new { version = availableRelease.Version, notes = availableRelease.Notes, history = availableRelease.History });
        } catch (OperationCanceledException) { }
        catch { WebNotice("Не удалось проверить обновления. Проверьте интернет и повторите попытку."); }
    }
    /// <summary>
    /// The release is cached first and the session and games are checked again. Only then is
    /// downloading set, the installer prepared and checked once more, launched, and the app exited.
    /// </summary>
    private async Task DownloadUpdateFromButton() {
        if (downloading || availableRelease == null || previewMode) return;
        if (UpdateSessionBusy) { QueueUpdate(); return; }
        // The release is copied to a local so a later change to availableRelease does not change
        // what gets installed.
        ReleaseInfo release = availableRelease;
        try {
            await ServerClient.Shared.CacheRelease(release, ReportDownloadProgress, lifetime.Token).ConfigureAwait(true);
            // Another path may have started installing while the cache awaited.
            if (downloading) return;
            // Busy is tested before and after the game check because the session can become busy
            // during the await.
            bool blocked = UpdateSessionBusy || await AnyGameRunningAsync().ConfigureAwait(true);
            if (blocked || UpdateSessionBusy) { QueueUpdate(); return; }
        } catch (OperationCanceledException) { return; }
        catch { UpdateDownloadFailed(); return; }
        if (downloading || exiting) return;
        downloading = true;
        try {
            string installer = await UpdateInstaller.Prepare(release, false, ReportInstallProgress, lifetime.Token).ConfigureAwait(true);
            if (UpdateSessionBusy) { QueueUpdate(); return; }
            bool blocked = await AnyGameRunningAsync().ConfigureAwait(true);
            if (blocked || UpdateSessionBusy) { QueueUpdate(); return; }
            await UpdateInstaller.Launch(installer, lifetime.Token).ConfigureAwait(true);
            await Shutdown(true).ConfigureAwait(true);
        } catch (OperationCanceledException) {
        } catch {
            ErrorReports.Record("app_update");
            WebNotice("Не удалось установить обновление. Попробуйте ещё раз или скачайте программу заново.");
        }
        finally { downloading = false; if (!IsDisposed) updateLink.Text = availableRelease == null ? "Проверить обновления" : "Доступна версия " + availableRelease.Version; }
    }

    /// <summary>
    /// Exits only after two scans in a row find no running game. A scan error resets the count, and
    /// a result is dropped if exitRevision changed meanwhile.
    /// </summary>
    private async Task CheckDeferredExit() {
        if (!exitPending || exitChecking || exiting) return;
        exitChecking = true;
        int revision = exitRevision;
        try {
            // The scan uses the applied preferences when there are any, else the saved ones, and
            // passes the Clone result to the worker thread.
            var settings = (vpn.AppliedPreferences ?? preferences).Clone();
            bool running = await Task.Run(() => exitGames.HasRunningGame(settings)).ConfigureAwait(true);
            if (!IsDisposed && exitPending && revision == exitRevision) {
                // Two empty scans give 1 then 2 and trigger the exit; a running game resets the
                // count to 0.
                emptyGameScans = running ? 0 : emptyGameScans + 1;
                if (emptyGameScans >= 2) await Shutdown(true).ConfigureAwait(true);
            }
        } catch { emptyGameScans = 0; }
        finally { exitChecking = false; }
    }
}
}
