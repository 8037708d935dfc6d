/*
 * Routes each command string from the built-in web interface to its handler and returns an object
 * to the caller. Game, launch and boost-preference actions are checked first. A guard then rejects
 * actions that change settings, servers, accounts or connection state while a game launch or boost
 * stop is running. Everything else goes through one switch. Many branches check previewMode and
 * return fixed sample values instead of touching the VPN, clipboard, files or external links.
 * Payloads are turned into keyed objects with a Json write-then-read round trip before their
 * fields are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace VelsaFen {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// The order of the checks matters. Everything tested before the guard at the launch check
        /// stays callable during a launch, so cancelBoostLaunch and stopBoostGame can still reach
        /// their handlers while boostLaunchCycle is set. Rejections and bad input reach the page as
        /// InvalidOperationException messages.
        /// </summary>
        private async Task<object> ExecuteWebAction(string action, object payload)
        {
            if (action == "boostQuality")
                return await BoostProtectionSettings();
            if (action == "saveBoostQuality")
                return await SaveBoostProtection(payload);
            if (action == "boostReadiness")
                return await DiscoverBoostRoute(payload);
            // Both actions share one handler, and the flag is true only for refreshSteamGames. A
            // plain steamGames call passes false.
            if (action == "steamGames" || action == "refreshSteamGames")
                return await SteamGames(action == "refreshSteamGames");
            if (action == "launchBoostGame")
                return await EnterBoostLaunch(payload);
            if (action == "chooseBoostLaunchRegion")
                return ChooseBoostLaunchRegion(payload);
            if (action == "saveBoostRoutePreference")
                return await SaveBoostRoutePreference(payload);
            if (action == "stopBoostGame")
                return await StopBoostGame(payload);
            if (action == "steamFavorite")
                return await SetSteamGameFavorite(payload);
            if (action == "steamCovers")
                return await SteamCoversAsync(payload);
            if (action == "cancelBoostLaunch")
                return CancelBoostLaunch(payload);
            // Only the listed actions are refused while boostLaunchCycle is non-null or
            // boostStopping is set. Actions such as boost, checkBoost or state still pass through,
            // and so do all the read-only and cancel actions.
            if (boostLaunchCycle != null || boostStopping)
            {
                string[] changingActions = { "save", "saveDeveloper", "selectServer", "logout", "login", "accountRefresh", "toggle", "refreshBoost" };
                if (changingActions.Contains(action))
                    throw new InvalidOperationException("Сначала дождитесь запуска игры или отмените его.");
            }
            // One handler serves all five actions and receives the action name to tell them apart.
            // refreshBoost can only get here when no launch or stop is in progress.
            if (new string[] { "boost", "refreshBoost", "checkBoost", "probeBoostRoute", "saveBoostRoute" }.Contains(action))
                return await BoostRequest(action, payload);
            if (action == "discoverBoostRoute")
                return await CheckBoostRoute(payload);
            if (action == "cancelBoostDiscovery")
                return CancelBoostDiscovery(payload);
            if (action == "applyBoostDiscovery")
                return await ApplyVerifiedBoostRoute(payload);
            switch (action)
            {
                case "news":
                    // The link is returned even in preview so the page can show it, but it is
                    // opened only outside preview.
                    if (!previewMode) TelegramLink.Open("https://t.me/velsafen");
                    return "https://t.me/velsafen";
                case "windowMinimize":
                    // Minimizing hides the form rather than shrinking it to the taskbar.
                    if (!previewMode) Hide();
                    return true;
                case "windowClose":
                    if (!previewMode) Close();
                    return true;
                case "windowDrag":
                    // Dragging and resizing share BeginWindowMove. A drag passes 2, and each
                    // resize edge passes its own number from the table below.
                    BeginWindowMove(2);
                    return true;
                case "windowResize":
                    // The round trip gives a keyed object whatever the runtime type of payload. A
                    // null edge becomes an empty string through Convert.ToString, which has no
                    // entry, so the error below is thrown.
                    var resizeRequest = Json.Read(Json.Write(payload));
                    string requestedEdge = Convert.ToString(resizeRequest["edge"]);
                    // For example, edge "se" starts a move with 17, while an edge such as "x"
                    // throws.
                    var edges = new Dictionary<string, int> { { "w", 10 }, { "e", 11 }, { "n", 12 }, { "nw", 13 }, { "ne", 14 }, { "s", 15 }, { "sw", 16 }, { "se", 17 } };
                    if (!edges.ContainsKey(requestedEdge))
                        throw new InvalidOperationException("Неизвестная сторона окна.");
                    BeginWindowMove(edges[requestedEdge]);
                    return true;
                case "subscriptionStatus":
                    return SubscriptionStatus();
                case "refreshSubscription":
                    return await RefreshSubscription(true);
                case "cancelSubscriptionRefresh":
                    // This only signals the refresh cycle and returns true whether or not a
                    // refresh was running.
                    if (subscriptionCycle != null)
                        subscriptionCycle.Cancel();
                    return true;
                case "clearLogs":
                    if (!previewMode)
                        AppLog.Clear();
                    // Outside preview the log is cleared and the new, now short, snapshot is
                    // returned. In preview the log is untouched and a sample line is returned.
                    return new { text = previewMode ? "Журнал очищен." : AppLog.Snapshot(), status = ErrorReports.Status };
                case "dpiCheck":
                    if (previewMode)
                        return new DpiCheck[] {
                            new DpiCheck { Host = "www.youtube.com", Success = true, Detail = "HTTP 204 · пример" },
                            new DpiCheck { Host = "discord.com", Success = true, Detail = "HTTP 200 · пример" }
                        };
                    // The real check uses the form's lifetime token, so it stops when that token
                    // is cancelled.
                    return await vpn.CheckDpi(lifetime.Token);
                case "uiPainted":
                    // TrySetResult lets repeated uiPainted or uiReady messages arrive without
                    // throwing after the first one has completed the task. The field is null when
                    // nothing waits for it.
                    if (startupPainted != null)
                        startupPainted.TrySetResult(true);
                    return true;
                case "uiReady":
                    if (startupReady != null)
                        startupReady.TrySetResult(true);
                    return true;
                case "servers":
                    // refreshServers and extraServers share RefreshServers and differ only in the
                    // flag they pass.
                    return await LoadServers(false, false);
                case "refreshServers":
                    return await RefreshServers(false);
                case "extraServers":
                    return await RefreshServers(true);
                case "selectServer":
                    return await SelectServer(payload);
                case "pingServers":
                    await MeasureServerPings();
                    return true;
                case "checkVpnReserve":
                    return await CheckVpnReserve();
                case "useVpnReserve":
                    return UseVpnReserve();
                case "cancelServerPing":
                    // Three independent cycles are cancelled: ping, server load and reserve check.
                    // Each one is null when idle, and true is returned either way.
                    if (serverPingCycle != null)
                        serverPingCycle.Cancel();
                    if (serverLoadCycle != null)
                        serverLoadCycle.Cancel();
                    if (reserveCheck != null)
                        reserveCheck.Cancel();
                    return true;
                case "targetDiagnose":
                    return await DiagnoseRoute(payload);
                case "cancelTargetDiagnostics":
                    CancelTargetDiagnostics();
                    return true;
                case "applyDiagnosticRoute":
                    return await SaveRouteDiagnostic(payload);
                case "exportTargetDiagnostics":
                    return ExportTargetDiagnostics();
                case "developer":
                    return WebDeveloper();
                case "saveDeveloper":
                    // Outside preview, proxy settings are refused while the VPN is active or
                    // stopping, preferences are changing, or a download is running.
                    if (!previewMode && (vpn.Active || stopping || changingPreferences || downloading))
                        throw new InvalidOperationException("Сначала выключите VPN, затем сохраните режим подключения.");
                    // The payload is read twice: as a keyed object for the ClearPassword flag, and
                    // as a typed DeveloperProxy for everything else.
                    var developerValues = Json.Read(Json.Write(payload));
                    var submittedDeveloper = new JavaScriptSerializer().Deserialize<DeveloperProxy>(Json.Write(payload));
                    if (submittedDeveloper == null)
                        throw new InvalidOperationException("Проверьте настройки прокси.");
                    DeveloperProxy protectedDeveloper = null;
                    // Any failure while loading or remembering the stored settings is swallowed.
                    // If the load itself throws, protectedDeveloper stays null and the new
                    // settings get no stored endpoints. In preview a null previewDeveloper ends up
                    // the same way.
                    try
                    {
                        protectedDeveloper = previewMode
                            ? previewDeveloper
                            : DeveloperProxy.Load();
                        protectedDeveloper.Remember();
                    }
                    catch
                    {
                    }
                    // Endpoints always come from the stored settings, never from the page.
                    submittedDeveloper.Endpoints = protectedDeveloper == null ? null : protectedDeveloper.Endpoints;
                    // An empty password keeps the stored one unless the page asks to clear it. For
                    // example, with Protocol "socks", an empty Password and no ClearPassword, the
                    // stored "socks" endpoint's password is copied in. With ClearPassword true,
                    // the password stays empty.
                    if (string.IsNullOrEmpty(submittedDeveloper.Password)
                        && (!developerValues.ContainsKey("ClearPassword") || !Convert.ToBoolean(developerValues["ClearPassword"]))
                        && submittedDeveloper.Endpoints != null && submittedDeveloper.Protocol != null)
                    {
                        ProxyEndpoint existingEndpoint;
                        if (submittedDeveloper.Endpoints.TryGetValue(submittedDeveloper.Protocol, out existingEndpoint))
                            submittedDeveloper.Password = existingEndpoint.Password;
                    }
                    // Validation runs after the merge so that a kept password counts. If it
                    // throws, nothing is saved.
                    submittedDeveloper.Validate();
                    if (previewMode)
                        previewDeveloper = submittedDeveloper;
                    else
                        submittedDeveloper.Save();
                    // The page receives the settings as they now stand, not the raw payload.
                    return WebDeveloper();
                case "discordRepairInfo":
                    var repairRequest = Json.Read(Json.Write(payload));
                    // The channel from the payload chooses which installation Discover looks for.
                    // installed is true only when an executable path was found.
                    string repairChannel = Convert.ToString(repairRequest["channel"]);
                    if (previewMode)
                        return new { title = "Discord", installed = true };
                    var repair = DiscordRecovery.Discover(repairChannel);
                    return new { title = repair.Title, installed = !string.IsNullOrEmpty(repair.Executable) };
                case "discordRepair":
                    var repairRunRequest = Json.Read(Json.Write(payload));
                    string repairRunChannel = Convert.ToString(repairRunRequest["channel"]);
                    if (previewMode)
                        return new { title = "Discord", backup = "preview", restarted = true };
                    return await DiscordRecovery.Run(repairRunChannel);
                case "state":
                    return WebState();
                case "preferences":
                    return preferences;
                case "toggle":
                    BeginToggle();
                    return WebState();
                case "save":
                    // The whole payload is parsed as a new Preferences object rather than merged
                    // field by field.
                    Preferences next = Preferences.Parse(Json.Write(payload), true);
                    if (previewMode)
                    {
                        // Preview only validates the boost edit and keeps the result in memory.
                        // The boost game session is cleared once no boost games remain.
                        ValidateBoostEdit(next, false);
                        preferences = next;
                        if (!next.HasBoostGames)
                            boostGameSession.Clear();
                    }
                    else
                    {
                        await SavePreferencesAsync(next, true, false);
                        // The serialized forms are compared so that a save which did not adopt the
                        // new values is reported as an error, even though SavePreferencesAsync returned
                        // normally.
                        if (preferences.Serialize() != next.Serialize())
                            throw new InvalidOperationException("Настройки не сохранены.");
                    }
                    // The report prompt is reset only after a save has succeeded.
                    askingReports = false;
                    return preferences;
                case "pickRunningApp":
                    if (WebPreview)
                        return "C:\\Games\\Example\\running-game.exe";
                    using (RunningApplicationPicker picker = new RunningApplicationPicker())
                    {
                        // The picker is disposed by the using block. null is returned when the
                        // user cancels.
                        return picker.ShowDialog(this) == DialogResult.OK ? picker.SelectedPath : null;
                    }
                case "pickApp":
                    using (OpenFileDialog dialog = new OpenFileDialog
                    {
                        Title = "Выберите приложение или игру",
                        Filter = "Приложение (*.exe)|*.exe",
                        CheckFileExists = true
                    })
                    {
                        // The dialog is created before the preview check but is disposed on both
                        // paths.
                        if (WebPreview)
                            return "C:\\Games\\Example\\game.exe";
                        // The chosen path is normalized the same way preferences store
                        // applications. null is returned on cancel.
                        return dialog.ShowDialog(this) == DialogResult.OK
                            ? Preferences.NormalizeApplication(dialog.FileName) : null;
                    }
                case "catalog":
                    return WebCatalog();
                case "catalogUpdate":
                    if (!previewMode)
                        await RouteCatalog.Update(lifetime.Token, true);
                    return WebCatalog();
                case "logs":
                    return new { text = WebPreview ? "12:48  Подключение: VPN подключён.\n12:46  Списки адресов: проверка завершена.\n12:45  Сетевое ядро: истекло время ожидания." : AppLog.Snapshot(), status = ErrorReports.Status };
                case "copyLogs":
                    if (!previewMode)
                        Clipboard.SetText(AppLog.Snapshot());
                    return true;
                case "copyDiagnostics":
                    // Copies the text of the most recent diagnostic run.
                    if (!previewMode)
                        Clipboard.SetText(diagnosticText);
                    return true;
                case "diagnose":
                    await RunDiagnosticsAsync();
                    return true;
                case "cancelDiagnostics":
                    if (diagnosticCycle != null)
                        diagnosticCycle.Cancel();
                    return true;
                case "supportDiagnose":
                    // supportDiagnose and retryDiagnosticReport share one routine and differ only
                    // in the flag.
                    await RunSupportDiagnosticsAsync(false);
                    return true;
                case "retryDiagnosticReport":
                    await RunSupportDiagnosticsAsync(true);
                    return true;
                case "accountRefresh":
                    // When the refresh returns false, access-dependent work is stopped and the
                    // current state is returned. On success with an active VPN, a reconnect is
                    // requested.
                    if (!previewMode && !await BotAccess.Shared.Refresh(true, lifetime.Token))
                    {
                        await StopForAccessChange();
                        return WebState();
                    }
                    if (!previewMode && vpn.Active)
                        vpn.RequestReconnect();
                    return WebState();
                case "login":
                    if (previewMode)
                    {
                        // Preview sends a sample login event with an empty QR code. login returns
                        // false here, while loginRenew returns true.
                        WebSend("login", new { qr = "", remaining = 300, message = "Демонстрация входа", computer = "DESKTOP-GAMER" });
                        return false;
                    }
                    // Access-dependent work is stopped before a new login is awaited.
                    await StopForAccessChange();
                    return await WaitLogin();
                case "loginRenew":
                    if (previewMode)
                    {
                        WebSend("login", new { qr = "", remaining = 300, message = "Демонстрация входа", computer = "DESKTOP-GAMER" });
                        return true;
                    }
                    // Renewing cancels the current login cycle. If a login result is still
                    // pending, RunWebLogin restarts the flow without awaiting it; otherwise a new
                    // WebLogin is awaited.
                    if (loginCycle != null)
                        loginCycle.Cancel();
                    if (loginResult != null)
                    {
                        RunWebLogin();
                        return true;
                    }
                    return await WaitLogin();
                case "loginCancel":
                    if (loginCycle != null)
                        loginCycle.Cancel();
                    // A pending login completes with false, and the page is told to close its
                    // login view, in preview too.
                    if (loginResult != null)
                        loginResult.TrySetResult(false);
                    WebSend("loginClose", new { });
                    return true;
                case "loginOpen":
                    if (!previewMode) TelegramLink.Open(loginUrl);
                    return true;
                case "loginCopy":
                    // The copy needs a non-empty loginUrl, while loginOpen passes loginUrl without
                    // that check.
                    if (!previewMode && !String.IsNullOrEmpty(loginUrl)) Clipboard.SetText(loginUrl);
                    return true;
                case "logout":
                    if (!previewMode)
                    {
                        // Access-dependent work is stopped before the account is logged out.
                        await StopForAccessChange();
                        await BotAccess.Shared.Logout(lifetime.Token);
                    }
                    return WebState();
                case "devices":
                    if (!previewMode)
                        TelegramLink.Open(BotAccess.Shared.BotUrl + "?start=velsafen_devices");
                    return true;
                case "renew":
                    if (!previewMode)
                        TelegramLink.Open(BotAccess.Shared.BotUrl);
                    return true;
                case "checkUpdate":
                    // Preview shows a notice instead of checking for an update.
                    if (!previewMode)
                        await CheckForUpdateAsync();
                    else
                        WebNotice("Это предварительный просмотр интерфейса.");
                    return true;
                case "downloadInstaller":
                    // This branch has no preview check of its own and always calls
                    // DownloadInstaller.
                    return await DownloadInstaller();
                case "installUpdate":
                    if (!previewMode)
                        await DownloadUpdateFromButton();
                    return true;
                default:
                    // Any action not matched above ends here.
                    throw new InvalidOperationException("Неизвестное действие.");
            }
        }
    }
}
