/*
 * Builds the main window entirely in code: state fields are set first, then a fixed-size form with
 * a left sidebar of navigation buttons and a scrolling content host holding the connection page.
 * The VPN controller is created once the labels it updates exist, and its Changed and PingMeasured
 * events feed the page. A tray icon with a context menu offers open, toggle, news and three exit
 * choices, one of which hands off to a two-second timer whose ticks run CheckDeferredExit. In
 * preview mode, default preferences are used and the tray, error-report context, splash, power
 * events and external links are all skipped, so the window can be shown without side effects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The startup, resume and updatedOff flags are handed unchanged to the startup routine
        /// that the Shown handler starts, and simpleUi is stored unchanged as forceNativeUi.
        /// </summary>
        public MainForm(bool preview = false, bool startup = false, bool resume = false, bool updatedOff = false, bool simpleUi = false)
        {
            // Both status strings start at "off", which matches the "VPN выключен" text the state
            // label is given below.
            exitAddressStatus = "off";
            subscriptionAttempts = new Dictionary<string, DateTime>();
            subscriptionResult = "";
            section = "connection";
            // The tick handler wired further down calls CheckDeferredExit every 2000 ms while the
            // timer runs.
            exitTimer = new Timer { Interval = 2000 };
            exitGames = new GameDetector();
            tips.AutoPopDelay = 8000;
            // Ticks once per second to run UpdateUptime, which displays the elapsed time of the
            // uptime stopwatch.
            uptimeTimer = new Timer { Interval = 1000 };
            uptime = new Stopwatch();
            phase = "off";
            lifetime = new CancellationTokenSource();
            serviceIcons = new Dictionary<string, ServiceIcon>();
            serviceLabels = new Dictionary<string, Label>();
            // 20000 ms, so twenty seconds.
            interfaceTimeoutMs = 20000;
            homeGames = new GameDetector();
            homeRoutes = new GameDetector();
            homeApplications = new HomeApplication[0];
            previewBoost = PreviewBoostRoutes();
            boostDiscoveryId = "";
            // Stored as a delegate rather than called directly, so latency is always measured
            // through this field. Task.Run moves the blocking measurement off the UI thread, and
            // the token is passed to both Task.Run and Measure, so a cancel before the task starts
            // means it never runs.
            connectionPingMeasure = (node, token) => Task.Run(
                () => DirectLatency.Measure(node, DirectLatency.Adapters(), token), token);
            directPings = new Dictionary<string, int?>();
            pingHistory = new List<object>();
            webCommands = new HashSet<string>();
            previewDeveloper = new DeveloperProxy();
            diagnosticText = "";
            boostLaunchingId = "";
            boostLaunchMessage = "";
            boostLaunchRequestId = "";
            boostGameSession = new BoostGameSession();
            steamHistory = new Dictionary<string, long>();
            // DateTime.MinValue makes any "has enough time passed since" comparison true on the
            // first check.
            steamHistoryAt = DateTime.MinValue;
nextBoostLearning = DateTime.MinValue;
lastMonitorError = DateTime.MinValue;
        previewMode = preview;
            WebPreview = preview;
            forceNativeUi = simpleUi;
            // Preview never reads stored preferences and always starts from defaults.
            preferences = preview ? new Preferences() : Preferences.Load();
            Text = "VELSAFEN";
            ClientSize = new Size(980, 740); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Theme.Background; ForeColor = Theme.Text;
            // The coordinates in this constructor are designed at 96 DPI; with AutoScaleMode.Dpi
            // they scale by the current DPI over 96, so at 144 DPI the 980×740 client area becomes
            // 1470×1110.
            Font = new Font("Segoe UI", 10f); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f); DoubleBuffered = true; Icon = MakeIcon(Theme.Mint);

            // The Fill panel is added before the Left-docked sidebar on purpose. WinForms docks
            // controls from the end of the collection first, so the sidebar claims its 220 px and
            // contentHost fills what remains; reversing the two Add calls would let contentHost
            // cover the sidebar.
            contentHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, TabIndex = 1 };
            Controls.Add(contentHost);

            sidebar = new Panel { Name = "Sidebar", AccessibleName = "Боковое меню", AutoScroll = true, Dock = DockStyle.Left, Width = 220, Height = 740, BackColor = Color.FromArgb(18, 23, 32), TabIndex = 0 };
            // A 1 px panel docked right inside the sidebar draws its border line.
            Controls.Add(sidebar); sidebar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border });
            sidebar.Controls.Add(new BrandTitle { Location = new Point(26, 31), Size = new Size(174, 36), Font = new Font("Segoe UI", 21f, FontStyle.Bold), BackColor = sidebar.BackColor });
            Label tagline = AddLabel(sidebar, "VPN там, где нужен.\nИгры — напрямую.", 28, 78, 172, 46, 9.5f, Theme.Muted, FontStyle.Regular); tagline.BackColor = sidebar.BackColor;
            // The menu buttons sit 58 px apart, at 154, 212, 270 and 328, and the news button
            // continues the spacing at 386.
            homeLink = MenuButton("Подключение", "power", 154); homeLink.Selected = true; accountLink = MenuButton("Мой доступ", "account", 212); settingsLink = MenuButton("Настройки", "settings", 270); logsLink = MenuButton("Логи", "logs", 328);
            foreach (ActionButton b in new[] { homeLink, accountLink, settingsLink, logsLink }) sidebar.Controls.Add(b);
            homeLink.TabIndex = 0; accountLink.TabIndex = 1; settingsLink.TabIndex = 2; logsLink.TabIndex = 3;
            homeLink.Click += (_, __) => SelectSection("connection"); accountLink.Click += (_, __) => SelectSection("account");
            settingsLink.Click += (_, __) => SelectSection("settings"); logsLink.Click += (_, __) => SelectSection("logs");
            ActionButton newsLink = MenuButton("Новости VELSAFEN", "telegram", 386); newsLink.TabIndex = 4; sidebar.Controls.Add(newsLink);
            // Outside preview the link opens the news channel; in preview, clicks do nothing.
            newsLink.Click += (_, __) => { if (!previewMode) TelegramLink.Open("https://t.me/velsafen"); }; tips.SetToolTip(newsLink, "Обновления и объявления · @velsafen");
            SurfacePanel accessCard = new SurfacePanel { Location = new Point(16, 576), Size = new Size(188, 84), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, BackColor = sidebar.BackColor }; sidebar.Controls.Add(accessCard);
            accessCard.Controls.Add(new UiIcon("crown") { Location = new Point(12, 24), Size = new Size(24, 24), AccessibleName = "Доступ" });
            accessTitle = AddLabel(accessCard, "Проверяем доступ", 46, 14, 134, 30, 9f, Theme.Mint, FontStyle.Bold);
            accessExpiry = AddLabel(accessCard, "", 46, 43, 134, 34, 8.5f, Theme.Muted, FontStyle.Regular);

            UiIcon updateIcon = new UiIcon("refresh") { Location = new Point(26, 679), Size = new Size(19, 19), BackColor = sidebar.BackColor, AccessibleName = "Обновления" }; sidebar.Controls.Add(updateIcon);
            updateLink = new LinkLabel { Text = "Проверить обновления", Location = new Point(52, 677), Size = new Size(154, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, LinkColor = Theme.Mint, ActiveLinkColor = Theme.Text, LinkBehavior = LinkBehavior.HoverUnderline, Font = new Font("Segoe UI", 8.5f), TabIndex = 4 }; sidebar.Controls.Add(updateLink); updateLink.LinkClicked += async (_, __) => await (availableRelease == null ? CheckForUpdateAsync() : DownloadUpdateFromButton());
            Label version = AddLabel(sidebar, "Версия 2.5.13", 26, 709, 170, 20, 8.5f, Theme.Muted, FontStyle.Regular);
            version.BackColor = sidebar.BackColor; version.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            accessCard.Anchor = updateLink.Anchor = version.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            layoutSidebar = () => LayoutSidebar(newsLink, accessCard, updateIcon, version);
#if REPEAT
            // Starts at the news button's Bottom + 54, and every ActionButton with Top ≥ 300 and
            // Bottom > 308 that is not on the same surface raises linksBottom to its Bottom + 54.
            // The 198 px block holding version, card and update link is then centred in the space
            // left, with the gap clamped to 12–60, so at the normal 740 px height the block sits
            // below the menu within the visible sidebar.
            layoutSidebar = () => {
                int linksBottom = newsLink.Bottom + 54;
                foreach (Control c in sidebar.Controls)
                    if (c is ActionButton && c.Top >= 300 && c.Bottom > 308
                        && !TouchPoints.SameSurface(sidebar, c)) linksBottom = Math.Max(linksBottom, c.Bottom + 54);
                int available = Math.Max(0, sidebar.ClientSize.Height - linksBottom);
                int blockHeight = 198;
                int offset = Math.Max(12, Math.Min(60, (available - blockHeight) / 2));
                version.Location = new Point(26, linksBottom + offset);
                accessCard.Location = new Point(16, linksBottom + 42 + offset);
                updateIcon.Location = new Point(26, linksBottom + 145 + offset); updateIcon.BackColor = sidebar.BackColor;
                updateLink.Location = new Point(52, linksBottom + 143 + offset);
            };
#endif
            // BeginInvoke runs the layout after the current resize has finished, not inside it.
            // The guard is needed because BeginInvoke throws before the handle exists or after
            // disposal.
            sidebar.SizeChanged += (_, __) => { if (IsHandleCreated && !IsDisposed) BeginInvoke(layoutSidebar); };

            connectionPage = new Panel { Name = "ConnectionPage", Size = new Size(760, 740), BackColor = Theme.Background };
            contentHost.Controls.Add(connectionPage);

            AddLabel(connectionPage, "Подключение", 32, 24, 696, 42, 24f, Theme.Text, FontStyle.Bold);
            AddLabel(connectionPage, "VPN там, где нужен. Игры — напрямую.", 32, 73, 696, 27, 11f, Theme.Muted, FontStyle.Regular);

            // Clicking the hero graphic toggles the VPN.
            visual = new ConnectionVisual { Location = new Point(304, 106), Size = new Size(152, 152), TabIndex = 0 }; connectionPage.Controls.Add(visual); visual.Click += async (_, __) => await ConnectionButtonAsync(true);
            ApplyMotionPreference();
            state = AddLabel(connectionPage, "VPN выключен", 24, 265, 712, 44, 25f, Theme.Text, FontStyle.Bold); state.TextAlign = ContentAlignment.MiddleCenter;
            description = AddLabel(connectionPage, "Нажмите на значок, чтобы включить VPN", 44, 314, 672, 32, 10f, Theme.Muted, FontStyle.Regular); description.TextAlign = ContentAlignment.TopCenter;

            metrics = new SurfacePanel { Location = new Point(82, 356), Size = new Size(596, 74), AccessibleName = "Пинг и время соединения" };
            connectionPage.Controls.Add(metrics);

            metrics.Controls.Add(new UiIcon("ping") { Location = new Point(16, 23), AccessibleName = "TCP до сервера" });
            metrics.Controls.Add(new UiIcon("clock") { Location = new Point(322, 23), ForeColor = Theme.Muted, AccessibleName = "Время соединения" });
            AddLabel(metrics, "TCP ДО СЕРВЕРА", 50, 12, 144, 17, 7.5f, Theme.Muted, FontStyle.Bold);
            tcpLatency = AddLabel(metrics, "— мс", 50, 34, 144, 29, 17f, Theme.Text, FontStyle.Bold);
            latency = new Label { Visible = false }; metrics.Controls.Add(latency);
            AddLabel(metrics, "ВРЕМЯ СОЕДИНЕНИЯ", 356, 12, 222, 17, 7f, Theme.Muted, FontStyle.Bold);
            uptimeLabel = AddLabel(metrics, "00:00", 356, 34, 222, 29, 17f, Theme.Text, FontStyle.Bold);
            // A single-element loop that draws one 1 px divider at x = 298, between the latency
            // half and the uptime half.
            foreach (int x in new[] { 298 })
                metrics.Controls.Add(new Panel { BackColor = Theme.Border, Location = new Point(x, 17), Size = new Size(1, 40) });
            tips.SetToolTip(tcpLatency, "TCP-соединение от компьютера напрямую до входного VPN-сервера. Для RUS → Finland это российский вход.");

            routingHeading = AddLabel(connectionPage, "Маршрутизация", 32, 446, 696, 30, 16f, Theme.Text, FontStyle.Bold);
            Label routingHint = AddLabel(connectionPage, "Какие сервисы идут через VPN, а какие — напрямую.", 32, 479, 696, 24, 9.5f, Theme.Muted, FontStyle.Regular);
            routes = new SurfacePanel { Location = new Point(32, 515), Size = new Size(696, 82), AccessibleName = "Зарубежные сервисы через VPN" }; connectionPage.Controls.Add(routes);
            routes.Controls.Add(new UiIcon("shield") { Location = new Point(14, 24), Size = new Size(32, 32), AccessibleName = "Через VPN" });
            vpnCaption = AddLabel(routes, "Через VPN", 56, 14, 99, 24, 11f, Theme.Text, FontStyle.Bold); vpnBadge = new RouteBadge { Text = "Выключен", Location = new Point(157, 14), Size = new Size(98, 24) }; routes.Controls.Add(vpnBadge);
            AddLabel(routes, "Зарубежные сервисы", 56, 45, 204, 22, 9f, Theme.Muted, FontStyle.Regular);
            routes.Controls.Add(new Panel { BackColor = Theme.Border, Location = new Point(267, 14), Size = new Size(1, 54) });
            string[] services = { "Discord", "Telegram", "YouTube", "Twitch", "ChatGPT" };
            // Each service takes an 80 px column from x = 280. The 30 px icon is offset 23 px,
            // which centres it over the 76 px label because (76 − 30) / 2 = 23. For ChatGPT, index
            // 4 gives x = 600, the icon at 623 and the label ending at 676, inside the 696 px
            // panel.
            for (int index = 0; index < services.Length; index++)
            {
                int x = 280 + index * 80; string service = services[index];
                ServiceIcon icon = new ServiceIcon(service) { Location = new Point(x + 23, 12), Size = new Size(30, 30), TabStop = false, AccessibleRole = AccessibleRole.Graphic };
                routes.Controls.Add(icon);
                Label title = AddLabel(routes, service, x, 48, 76, 22, 9f, Theme.Text, FontStyle.Bold); title.TextAlign = ContentAlignment.MiddleCenter;
                // Dictionary.Add throws on a repeated key, so service names in the services list
                // must stay unique.
                serviceIcons.Add(service, icon); serviceLabels.Add(service, title);
            }
            SurfacePanel directCard = new SurfacePanel { Location = new Point(32, 609), Size = new Size(696, 70), AccessibleName = "Российские адреса и игры напрямую" }; connectionPage.Controls.Add(directCard);
            directCard.Controls.Add(new ServiceIcon("Игры") { Location = new Point(20, 19), Size = new Size(32, 32) });
            directTitle = AddLabel(directCard, "Российские адреса и игры", 72, 12, 592, 25, 11f, Theme.Text, FontStyle.Bold);
            AddLabel(directCard, "Напрямую · без удалённого VPN-сервера", 72, 40, 592, 22, 9f, Theme.Muted, FontStyle.Regular);
            UiIcon pulse = new UiIcon("pulse") { Location = new Point(34, 697), Size = new Size(24, 24), BackColor = Theme.Background, AccessibleName = "Диагностика" }; connectionPage.Controls.Add(pulse);
            diagnosticsLink = new LinkLabel { Text = "Проверить сайт или приложение", Location = new Point(70, 698), Size = new Size(650, 24), LinkColor = Theme.Mint, ActiveLinkColor = Theme.Text, LinkBehavior = LinkBehavior.HoverUnderline, Font = new Font("Segoe UI", 9.5f) }; connectionPage.Controls.Add(diagnosticsLink); diagnosticsLink.LinkClicked += (_, __) => ShowNativeTargetDiagnostics();
            // Gathers the routing and diagnostics controls below the metrics panel so
            // ShowConnectionMetrics can handle them as a group. The call with false starts the
            // page with metrics hidden.
            belowMetrics = new Control[] { routingHeading, routingHint, routes, directCard, diagnosticsLink, pulse };
            ShowConnectionMetrics(false);
            RefreshAccessCard();

            // The controller receives a lambda rather than the object, so it reads the preferences
            // field each time and sees a replacement instance.
            vpn = new VpnController(() => preferences);
            if (!previewMode) ErrorReports.ContextProvider = () => vpn.ReportStatus;
            // The handlers are subscribed before RefreshServices, so changes raised from then on
            // reach UpdateState and UpdateTunnelPing.
            vpn.Changed += UpdateState; vpn.PingMeasured += UpdateTunnelPing; RefreshServices();

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Открыть VELSAFEN", null, (_, __) => ShowWindow());
            menu.Items.Add("Подключить / отключить", null, async (_, __) => await ConnectionButtonAsync(true));
            menu.Items.Add("Новости VELSAFEN", null, (_, __) => { if (!previewMode) TelegramLink.Open("https://t.me/velsafen"); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выйти после закрытия игры", null, async (_, __) => await Shutdown(false));
            // Starts hidden; cancelling a deferred exit is only offered once one is pending.
            cancelExitItem = new ToolStripMenuItem("Отменить отложенный выход", null, (_, __) => CancelDeferredExit()) { Visible = false };
            immediateExitItem = new ToolStripMenuItem("Выйти сейчас", null, async (_, __) => await Shutdown(true));
            menu.Items.Add(cancelExitItem); menu.Items.Add(immediateExitItem);
            exitTimer.Tick += async (_, __) => await CheckDeferredExit();
            statusIcon = MakeIcon(Theme.Muted);
            // The tray icon starts with the muted status icon and the disconnected tooltip, and it
            // is only shown outside preview.
            tray = new NotifyIcon { Icon = statusIcon, Text = "VELSAFEN · отключено", Visible = !previewMode, ContextMenuStrip = menu };
            // Once the window is shown, a one-shot timer runs StartupTimer_Tick with the start
            // flags; the tick stops the timer, so the startup routine runs once.
            tray.DoubleClick += (_, __) => ShowWindow(); Shown += (_, __) => { startupTimer = new Timer { Interval = 1 }; startupTimer.Tick += (s, e) => StartupTimer_Tick(startup, resume, updatedOff); startupTimer.Start(); };
            if (!previewMode) PrepareStartupSplash();
            // SystemEvents.PowerModeChanged is static, so the subscription keeps this form
            // referenced until the handler is removed.
            if (!previewMode) SystemEvents.PowerModeChanged += PowerChanged;
            uptimeTimer.Tick += (_, __) => UpdateUptime();
VisibleChanged += (_, __) => UpdateTimers();
                        Resize += (_, __) => {
                // Minimizing hides the window, leaving only the tray icon. When metrics were
                // deferred, they are re-applied via BeginInvoke, and the callback re-checks
                // metricsDeferred and disposal because either may change before it runs.
                if (WindowState == FormWindowState.Minimized) Hide();
                else if (metricsDeferred && IsHandleCreated) BeginInvoke(new Action(() => { if (!IsDisposed && metricsDeferred) ShowConnectionMetrics(metricsRequested); }));
                // Runs on every resize as well as on visibility changes, so the timers follow both
                // hiding and restoring.
                UpdateTimers();
            };
#if REPEAT
            FormClosing += Closing;
#endif
        }
    }
}
