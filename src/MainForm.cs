/*
 * Holds the main window's fields and a few helpers: update deferral, the VPN's external address,
 * subscription status, remembered game routes and portable-install detection. UpdateSessionBusy
 * gathers the connection, game-session, preparation, stop and preference flags into one answer,
 * and QueueUpdate marks an update offer as waiting for the session to end. UpdateExitAddress
 * resets the external-address state on every call, tied to the form-wide lifetime token, and
 * ShowExitAddress writes the result into the description label only while connected.
 * SubscriptionStatus and RouteMemory read shared state: RouteMemory is created lazily, and preview
 * mode swaps real paths and lookups for fixed values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        private const string WebOrigin = "https://app.velsafen.local/";
        /// <summary>
        /// The host part of WebOrigin; the web view navigates only to https on this host.
        /// </summary>
        private const string WebHost = "app.velsafen.local";


        // Проверка обновлений запускается отдельно, не мешая основной работе.
        private Task updateTask;
        /// <summary>
        /// Raised by QueueUpdate when an update offer has to wait for the VPN and game session to
        /// finish.
        /// </summary>
        private bool startupUpdatePending;
        private bool startupAccessSettled;
        private string preparedUpdate;
        private bool probingUpdateIdle;
        private DateTime nextUpdateGameCheck;


        // ---------------- Смена внешнего IP ---------------- //

        private string exitAddress;
        /// <summary>
        /// Holds "off", "loading" or "ready", as set by UpdateExitAddress.
        /// </summary>
        private string exitAddressStatus;
        private DateTime exitAddressAt;
        /// <summary>
        /// Linked to lifetime, so closing the form also cancels an address lookup that is still
        /// running; UpdateExitAddress replaces it on every call.
        /// </summary>
        private CancellationTokenSource exitAddressCycle;

        // ---------------- Обновление подписки ---------------- //

        private Task subscriptionRefresh;
        private CancellationTokenSource subscriptionCycle;
        /// <summary>
        /// Keys are compared ordinally, so two source strings that differ only in letter case get
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> subscriptionAttempts =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Passed unchanged to the result field of SubscriptionStatus.
        /// </summary>
        private string subscriptionResult;

        // ---------------- Автовыбор региона для игр ---------------- //

        private GameRouteMemory gameRouteMemory;
        private Timer boostLearningTimer;
        /// <summary>
        /// One-shot timer started from Shown; its tick runs StartupTimer_Tick, which stops it first.
        /// </summary>
        private Timer startupTimer;
        private bool boostLearning;
        private bool checkingBoostGame;
        private DateTime nextBoostLearning;
        private DateTime lastMonitorError;
        /// <summary>
        /// Read by PortableInstallation only in preview mode, in place of the real installation
        /// check.
        /// </summary>
        internal bool PreviewPortableInstallation;

        private Action layoutSidebar;
        private Panel sidebar;
        private Panel contentHost;
        private Panel connectionPage;
        private Label accessTitle, accessExpiry, routingHeading;
        private ActionButton homeLink, accountLink;
        private SettingsDialog currentPage;
        private SettingsForm settingsPage;
        private AccountForm accountPage;
        private LogsForm logsPage;
        private string section;
        private Label state, description, latency, tcpLatency, uptimeLabel, vpnCaption, directTitle;
        private ConnectionVisual visual;
        private SurfacePanel metrics, routes;
        private RouteBadge vpnBadge;
        private Control[] belowMetrics;
        private bool metricsRequested;
        private bool metricsDeferred;
        private bool applyingMetrics;
        private ActionButton logsLink;
        private NotifyIcon tray;
        private Icon statusIcon;
        private ToolStripMenuItem cancelExitItem, immediateExitItem;
        private readonly Timer exitTimer;
        private readonly GameDetector exitGames = new GameDetector();
        private bool exitPending, exitChecking;
        private int exitRevision;
        private int emptyGameScans;
        private readonly ToolTip tips = new ToolTip { ShowAlways = true, InitialDelay = 350 };
        private readonly Timer uptimeTimer;
        private readonly Stopwatch uptime = new Stopwatch();
        private VpnController vpn;
        private GameOverlay overlay;
        private int? lastDelay, lastTcpDelay;
        private bool exiting, stopping, warnedTray;
        private bool previewMode;
        /// <summary>
        /// Starts as "idle"; the exit-address code acts only when it equals "connected".
        /// </summary>
        private string phase = "idle";
        private CancellationTokenSource connectionPreparation;
        private Task<bool> initialAccess;
        private bool userConnectionIntent;
        private string failedStep, failedCode; // фактическая точка отказа
        /// <summary>
        /// Parent token for per-operation sources such as exitAddressCycle, so one cancellation
        /// reaches all of them.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        private LinkLabel updateLink;
        private ReleaseInfo availableRelease;
        private bool downloading;
        private bool changingPreferences;
        private Preferences preferences;
        /// <summary>
        /// Both icon and label maps use ordinal keys, so service names must match exactly, case
        /// included.
        /// </summary>
        private readonly Dictionary<string, ServiceIcon> serviceIcons = new Dictionary<string, ServiceIcon>(StringComparer.Ordinal);
        private readonly Dictionary<string, Label> serviceLabels = new Dictionary<string, Label>(StringComparer.Ordinal);
        private string deferredUpdate;
        private string lastNotifiedUpdate;
        private bool deferredTrayHint;
        private ActionButton settingsLink;
        private LinkLabel diagnosticsLink;
        private Task controlTask, reportsTask;
        private bool askingReports;
        private bool applyingWindowFrame;
        private bool limitNoticeShown;
        private bool forceNativeUi;

        private bool nativeReady;
        private NativeDiagnosticForm nativeDiagnostic;
        private ActionButton nativeConnectionHelp;
        private Action<object> nativeServerMeasurement;
        private ActionButton nativeModeButton;
        /// <summary>
        /// Internal hooks that let the interface startup and its timeout be replaced; 10000 ms is
        /// ten seconds.
        /// </summary>
        internal Func<Task<bool>> interfaceStartup;
        internal int interfaceTimeoutMs = 10000;
        private CancellationTokenSource routeDiagnosticCycle;
        private RouteDiagnosticResult lastRouteDiagnostic;
        private TargetDiagnosticForm targetDiagnosticForm;
        private readonly GameDetector homeGames = new GameDetector();
        private readonly GameDetector homeRoutes = new GameDetector();
        private HomeApplication[] homeApplications = Array.Empty<HomeApplication>();
        private bool homeGameScanning;
        private DateTime nextHomeGameScan;
        private BoostConfiguration previewBoost;
        private CancellationTokenSource boostDiscoveryCycle;
        private string boostDiscoveryId;
        private VerifiedBoostRoute verifiedBoostRoute;
        private CancellationTokenSource connectionPingCycle;
        private Node pingNode;
        /// <summary>
        /// Internal hook that can replace the ping measurement for a node; a null result is allowed
        /// by the int? return type.
        /// </summary>
        internal Func<Node, CancellationToken, Task<int?>> connectionPingMeasure;
        private Subscription serverCatalog;
        private CancellationTokenSource serverLoadCycle;
        private CancellationTokenSource serverPingCycle;
        private readonly Dictionary<string, int?> directPings = new Dictionary<string, int?>();
        private bool serverPingBusy;
        private CancellationTokenSource reserveCheck;




        // ---------------- Встроенный интерфейс ---------------- //

        private WebView2 web;
        private bool webReady;
        internal bool WebPreview;
        private Timer webTimer;
        private StartupSplash startupSplash;
        /// <summary>
        /// Both completion sources exist from construction, so code can await them before startup
        /// has finished or painted.
        /// </summary>
        private TaskCompletionSource<bool> startupReady = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> startupPainted = new TaskCompletionSource<bool>();
        private readonly List<object> pingHistory = new List<object>();
        private CancellationTokenSource loginCycle;
        private CancellationTokenSource diagnosticCycle;
        private string loginUrl;
        private TaskCompletionSource<bool> loginResult;
        /// <summary>
        /// Fixed set of command names compared with the default, case-sensitive string comparer.
        /// </summary>
        private readonly HashSet<string> webCommands = new HashSet<string>
        {
            "toggle",
            "stop",
            "cancelPreparation",
            "playContinue",
            "backHome",
            "openMonitor",
            "openDevices",
            "previousBoostRoute",
            "nextBoostRoute",
            "pickServer",
            "manage",
            "serverPingHistory",
            "pingHistory",
            "diagnostic",
            "diagnosticOpen",
            "diagnosticNetworks",
            "diagnosticObfuscation",
            "diagnosticRefreshDiagnostic",
            "diagnosticRestart",
            "diagnosticReset",
            "diagnosticRoutes",
            "diagnosticTargets",
            "diagnosticProvider",
            "diagnosticAddressCheck",
            "diagnosticRefresh",
            "diagnosticLogs",
            "diagnosticReview",
            "diagnosticError",
            "diagnosticInstall",
            "diagnosticUpdate",
            "diagnosticRollback",
            "diagnosticRepair",
            "diagnosticLanguage",
            "diagnosticTimezone",
            "diagnosticCountry",
            "diagnosticRegion",
            "diagnosticTime",
            "diagnosticSpeed",
            "diagnosticReport",
            "settingsCompression",
            "logs",
            "pickRoutedGame",
            "manageChange",
            "manageRegion",
            "manageAutomatic",
            "manageMinecraft",
            "manageMinecraftTcp",
            "manageMinecraftPorts",
            "manageDiscordVoice",
            "manageMicrosoftAccount",
            "manageExperimental",
            "manageUdpLimit",
            "manageTcpLimit",
            "manageSave",
            "manageClose",
            "testVpn",
            "testInternet",
            "answerConnectionFailurePreview",
            "pingServer",
            "copyDiagnostic",
            "showVpnHelp",
            "pickGame",
            "pickApp",
            "pickPreviousApp",
            "pickNextApp",
            "chooseServer",
            "updateSubscription",
            "toggleSubscription",
            "timezonePreference",
            "dnsPreference",
            "test",
            "browse",
            "scan",
            "addExcluded",
            "removeExcluded",
            "clearExcluded",
            "reset",
            "settingsMode",
            "startupPreference",
            "splitPreference",
            "boostLaunch",
            "fixConnection",
            "moreSettings",
            "languagePreference",
            "privateNetworkPreference",
            "toggleExits",
            "website",
            "showConfig",
            "changeProfile",
            "closeAccount",
            "prepareUpdate",
            "downloadUpdate",
            "cancelUpdate",
            "install",
            "exportConfig",
            "clearLogs",
            "clearPings",
            "clearServerPings",
            "copyLogs",
            "exit"
        };

        private DeveloperProxy previewDeveloper;
        private string diagnosticText;
        private SupportReport pendingSupportReport;
        private CancellationTokenSource boostLaunchCycle;
        private string boostLaunchingId;
        private string boostLaunchMessage;
        private string boostLaunchRequestId;
        private TaskCompletionSource<AutoRouteChoice> boostRegionChoice;
        private AutoRouteChoice[] boostRegionOptions;
        private readonly BoostGameSession boostGameSession = new BoostGameSession();
        private bool boostStopping;
        private AutoRouteChoice activeAutoRoute;
#if REPEAT
        private SteamLibraryState steamState = SteamLibraryState.Empty;
#endif
        private Dictionary<string, long> steamHistory = new Dictionary<string, long>();
        private DateTime steamHistoryAt;

        /// <summary>
        /// Returns an HRESULT, zero on success; the attribute value is passed by reference together
        /// with its byte size.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr handle);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Declared under a different managed name; EntryPoint still binds it to ReleaseCapture.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseWindowCapture();

        /// <summary>
        /// The explicit W entry point selects the Unicode variant of SendMessage.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendWindowMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// True while anything is holding the session: an active VPN that cannot retry, a reserved
        /// game session, a running boost launch, connection preparation, a stop in progress or a
        /// preference change. If the VPN is active but CanRetry is true, the first term is false,
        /// so that alone does not make the session busy.
        /// </summary>
        private bool UpdateSessionBusy
        {
            get
            {
                return (vpn.Active && !vpn.CanRetry)
                    || boostGameSession.Reserved
                    || boostLaunchCycle != null
                    || connectionPreparation != null
                    || stopping
                    || changingPreferences;
            }
        }

        /// <summary>
        /// Raises startupUpdatePending, changes the update link text and sends "updateDeferred"
        /// with the message to the web interface. The same text also appears as a notice, but only
        /// when nativeReady is set.
        /// </summary>
        private void QueueUpdate()
        {
            startupUpdatePending = true;
            string message = "Обновление будет предложено после отключения VPN и завершения игры.";
            updateLink.Text = "Обновление отложено";
            WebSend("updateDeferred", new { message });
            if (nativeReady)
                WebNotice(message);
        }

        /// <summary>
        /// Records the update step and a network code as the failure point in failedStep and
        /// failedCode, then asks the user to start the check again by hand.
        /// </summary>
        private void UpdateDownloadFailed()
        {
            failedStep = "update";
            failedCode = "network";
            WebNotice("Загрузка прервалась. Нажмите «Проверить обновления», чтобы продолжить.");
        }

        /// <summary>
        /// Cancels and drops any earlier lookup before clearing the address, so a token handed to
        /// an older lookup is cancelled before the new one starts.
        /// </summary>
        internal void UpdateExitAddress()
        {
            if (exitAddressCycle != null)
            {
                exitAddressCycle.Cancel();
                exitAddressCycle = null;
            }
            exitAddress = null;
            // If phase is "idle", for example, the status becomes "off" and the method returns
            // with exitAddress left null; only "connected" leads to "loading" and a lookup.
            exitAddressStatus = phase == "connected" ? "loading" : "off";
            if (phase != "connected")
                return;
            // Preview mode shows a fixed sample address at once instead of querying the network.
            if (previewMode)
            {
                exitAddress = "203.0.113.42";
                exitAddressStatus = "ready";
                ShowExitAddress();
                return;
            }
            // A new source linked to lifetime is created for each lookup and stored, so the next
            // call or closing the form can cancel it.
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            exitAddressCycle = cycle;
            LoadExitAddress(cycle);
        }

        /// <summary>
        /// Changes the description text only in the "connected" phase; a null address shows the
        /// "not yet available" wording instead of an IP.
        /// </summary>
        private void ShowExitAddress()
        {
            if (phase == "connected")
                description.Text = exitAddress == null
                    ? "VPN подключён · внешний IP пока недоступен"
                    : "Внешний IP VPN: " + exitAddress;
        }

        /// <summary>
        /// Builds an anonymous object with the source, a readable update time, a busy flag and the
        /// last result. Any timestamp with a year before 2000, such as DateTime.MinValue with year
        /// 1, is shown as never updated. Other times are converted to local time and shown as
        /// day.month hour:minute with no year. busy is true only while a refresh task exists and
        /// has not completed.
        /// </summary>
        private object SubscriptionStatus()
        {
            DateTime updated = SubscriptionSources.Updated(preferences.SubscriptionSource, null);
            return new
            {
                source = preferences.SubscriptionSource,
                updated = updated.Year < 2000 ? "Ещё не обновляли" : updated.ToLocalTime().ToString("dd.MM HH:mm"),
                busy = subscriptionRefresh != null && !subscriptionRefresh.IsCompleted,
                result = subscriptionResult
            };
        }

        /// <summary>
        /// Created on first access and reused afterwards; preview mode passes a null path so
        /// nothing is read from Storage.Folder.
        /// </summary>
        private GameRouteMemory RouteMemory
        {
            get
            {
                return gameRouteMemory ?? (gameRouteMemory = new GameRouteMemory(
                    previewMode ? null : Path.Combine(Storage.Folder, "game-routes.bin")));
            }
        }

        private bool PortableInstallation
        {
            get
            {
                // Outside preview, the installation counts as portable when InstallationStatus
                // does not recognize the running executable as installed.
                if (!previewMode)
                    return !InstallationStatus.IsInstalled(Application.ExecutablePath);
                return PreviewPortableInstallation;
            }
        }

    }
}
