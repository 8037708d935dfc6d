/*
 * Runs the VPN session life cycle. Connect or RequestReconnect start a background ConnectLoop
 * (VpnController.ConnectLoop.cs). Each pass runs the session, which connects and then supervises the link
 * until it fails or its attempt is cancelled; the loop retries with a growing pause or ends with
 * an error. The names the interface calls lead to the bodies in VpnController.*.cs; the variants
 * written here for another engine stay out of the build (#if REPEAT). The loop shares mutable
 * state (guard, core, dpi, AppliedPreferences, the recovery fields, reportPhase) with status
 * properties and boost helpers the interface calls, and Stop waits for the loop through
 * DisconnectAsync and resets that state.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace VelsaFen {
    public sealed partial class VpnController : IDisposable {
        volatile bool updatingBoost;
        /// <summary>
        /// Cancellation source for the current pass of ConnectLoop only. RequestReconnect cancels it to
        /// restart one attempt without ending the loop. ConnectLoop disposes it and sets it back to null at
        /// the end of every pass, so the field is null between passes.
        /// </summary>
        CancellationTokenSource attempt;
        /// <summary>
        /// Linked source for the single idle boost recovery in flight, limited to 45 seconds.
        /// RunIdleBoostRecovery clears it only while it still refers to that run's source.
        /// </summary>
        CancellationTokenSource idleRecovery;
        /// <summary>
        /// Lets RecoverIdleBoost hand back the running recovery instead of starting a second one.
        /// CancelIdleRecovery awaits it so Stop never overlaps a recovery that is still using
        /// guard.
        /// </summary>
        Task<bool> idleRecoveryTask;
        /// <summary>
        /// Backing delegates for the Changed and PingMeasured events. The event accessors update
        /// them without locks using compare-and-swap loops.
        /// </summary>
        Action<string, string, int?> changed;
        Action<int> pingMeasured;
        readonly Func<Preferences> preferences;
        /// <summary>
        /// Session started by each non-reserve pass of ConnectLoop. The public constructor makes it
        /// RunConnection. Likewise wait defaults to Task.Delay and paces every poll, settle delay
        /// and back-off in this class.
        /// </summary>
        readonly Func<Preferences, CancellationToken, Task> connectSession;
        readonly Func<int, CancellationToken, Task> wait;
        public string CurrentServerName { get; private set; }
        internal Node CurrentServer { get; private set; }
        public Preferences AppliedPreferences { get; private set; }
        /// <summary>
        /// Boost can be changed in place only while the router is alive and the applied preferences
        /// match the new settings on network, connection mode, DPI key and reserve adapter. The
        /// guard's boost key must also equal the configuration key and report ready. Any mismatch
        /// means the whole connection has to be re-applied first, which ApplyBoostInPlace reports
        /// as an error.
        /// </summary>
        internal bool CanApplyBoost(Preferences settings, BoostConfiguration config) {
            return RouterAlive && AppliedPreferences != null
                && AppliedPreferences.NetworkKey() == settings.NetworkKey()
                && AppliedPreferences.ConnectionMode == settings.ConnectionMode
                && AppliedPreferences.DpiKey() == settings.DpiKey()
                && guard.BoostKey == config.Key()
                && guard.BoostReady
                && config.ReadyFor(settings.BoostRoute)
                && AppliedPreferences.BoostReserveAdapter == settings.BoostReserveAdapter;
        }
        internal async Task ApplyBoostInPlace(Preferences settings, CancellationToken token, BoostConfiguration configuration = null) {
            // A configuration passed in by the caller is used as is. Otherwise it is loaded fresh
            // for this call.
            var config = configuration ?? BoostConfiguration.LoadForRouting();
            if (!CanApplyBoost(settings, config))
                throw new InvalidOperationException("Сначала обновите подключение.");
            if (!config.ReadyFor(settings.BoostRoute))
                throw new InvalidOperationException("Выбранный маршрут недоступен на этот момент.");
            await ApplyBoostAsync(settings, config, token).ConfigureAwait(false);
#if REPEAT
            var ready = await guard.ApplyBoostLive(settings.BoostRoute, config.RoutesFor(settings.BoostRoute), settings.CloudflareIps, token, settings).ConfigureAwait(false);
            // The awaited apply can outlast a network change or a later apply. The reference
            // comparison on ready.Key detects that a newer apply replaced this one, and then
            // AppliedPreferences is left untouched.
            if (AppliedPreferences == null || AppliedPreferences.NetworkKey() != settings.NetworkKey()
                    || !ReferenceEquals(guard.BoostKey, ready.Key))
                throw new InvalidOperationException("Сеть изменилась во время проверки.");
            // Stores a clone, so later edits to the caller's settings object cannot change the
            // record of what is applied.
            AppliedPreferences = settings.Clone();
            AppliedPreferences.BoostRoute = ready.Route;
#endif
        }
        readonly RecoveryBudget repairs = new RecoveryBudget();
        /// <summary>
        /// Keyed by the network-and-binding string from ReserveNetwork. It gates manual use of the
        /// reserve servers per network.
        /// </summary>
        readonly ReserveAvailability reserveAvailability = new ReserveAvailability();
        /// <summary>
        /// Last state passed to Notify, such as "off", "busy", "connected" or "error". Worker tasks
        /// write it while CanRetry, ReportStatus and CheckDpi read it from other threads.
        /// </summary>
        volatile string reportPhase = "off";
        /// <summary>
        /// Cancels the whole ConnectLoop. Connect and RequestReconnect recreate it when they start a
        /// worker, and Stop replaces it with a fresh one when it finishes.
        /// </summary>
        CancellationTokenSource cancellation;
        Task worker;
        Core core;
        DpiEngine dpi;
        RoutingGuard guard;
        /// <summary>
        /// boostDisabled is set by DisableBoost and cleared by AllowBoost, and it blocks
        /// BoostActive and idle recovery. restarting is set by RequestReconnect so that ConnectLoop's
        /// cancellation handler tears the session down and starts again instead of treating the
        /// cancellation as a lost link.
        /// </summary>
        bool boostDisabled, restarting;
        string expectedExit;
        /// <summary>
        /// UTC time the session last reported "connected". ConnectLoop clears it at each pass and
        /// uses it to tell a session that lasted over two minutes from a failing one. Connect
        /// clears it.
        /// </summary>
        DateTime? connectedAt;
        /// <summary>
        /// Delay of the route SwitchWorker most recently switched to. It is shown with the
        /// "connected" notice for ordinary sessions.
        /// </summary>
        int? switchedDelay;
        int recoveryFailures;
        /// <summary>
        /// Key of the server Selected last chose. Run uses it to avoid going back to a server that
        /// has since been hidden.
        /// </summary>
        string recoveryServer;
        /// <summary>
        /// Network key recorded when the user explicitly asks for the reserve channel through
        /// ConnectReserve.
        /// </summary>
        string manualReserveNetwork;
        /// <summary>
        /// Set from any thread by RefreshProfileSoon.
        /// </summary>
        volatile bool profileRefreshRequested;

        /// <summary>
        /// Public entry point. A null settings source falls back to default Preferences, and
        /// session and delay use their defaults.
        /// </summary>
        public VpnController(Func<Preferences> settings = null) : this(settings, null, null) { }
        /// <summary>
        /// The session and delay delegates can be replaced here. Each null argument falls back to
        /// RunConnection, Task.Delay, or a factory that creates new Preferences.
        /// </summary>
        internal VpnController(Func<Preferences> settings, Func<Preferences, CancellationToken, Task> session, Func<int, CancellationToken, Task> delay) {
            preferences = settings ?? (() => new Preferences());
            connectSession = session ?? RunConnection;
            wait = delay ?? Task.Delay;
        }
        /// <summary>
        /// Retrying is offered only after an "error" report and only when no worker is still
        /// running.
        /// </summary>
        internal bool CanRetry { get { return reportPhase == "error" && (worker == null || worker.IsCompleted); } }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true when the guard has the VPN
        /// enabled, or when a worker is still running, even before a guard exists.
        /// </summary>
        public bool Active { get { return guard != null && guard.VpnEnabled || worker != null && !worker.IsCompleted; } }
        internal bool RouterAlive { get { return guard != null && guard.Alive; } }
        /// <summary>
        /// Boost counts as active only when it is not disabled by the user, the router is alive,
        /// the guard reports boost ready and enabled, and the applied preferences contain boost
        /// games.
        /// </summary>
        internal bool BoostActive { get { return !boostDisabled && RouterAlive && guard.BoostReady && guard.BoostEnabled && AppliedPreferences != null && AppliedPreferences.HasBoostGames; } }
        internal object BoostMultipathState { get { return guard == null ? null : guard.MultipathState; } }
        internal bool HasBoostWorker { get { return guard != null && guard.HasMultipathWorker; } }
        internal void BeginGameReport(string title) { if (guard != null) guard.BeginGameReport(title); }
        internal void FinishGameReport() { if (guard != null) guard.FinishGameReport(); }
#if REPEAT
        /// <summary>
        /// Builds the boost connection status. Connections are read from the guard's adapters on
        /// the thread pool and parsed. If more than one route is chosen, the status is multipath.
        /// If the route check kind is not "fallback1", the status is single. Otherwise
        /// BoostOptimizer.Select decides and loadDelta adjusts the result. Example: Select returns
        /// "multipath" with delta 75, so the mode becomes "candidates" and chooseCandidates is
        /// true. With delta 30 the mode becomes "single" and chooseCandidates is false.
        /// </summary>
        internal async Task<Dictionary<string, object>> BoostConnections(CancellationToken token) {
            // Copied to a local because Stop can set guard to null while this method is awaiting.
            var guardRef = guard;
            if (guardRef == null) return null;
            var items = await Task.Run(() => MultipathVerifier.Connections(guardRef.Adapters().ToArray()), token).ConfigureAwait(false);
            try {
                var s = JsonMini.Parse(items);
                var check = BotAccess.Shared.PreviewBoostRoutes(items, token);
                if (s.arr("chosen").Count > 1) { s["routeKind"] = "multipath"; s["optimizer"] = BoostOptimizer.MultipathStatus("Прямой и обходной варианты работают одновременно."); return s; }
                s["check"] = check;
                if ((string)check["kind"] != "fallback1") { s["optimizer"] = BoostOptimizer.SingleStatus((string)check["bestLabel"]); return s; }
                var report = BoostOptimizer.Select(s["current"] as Dictionary<string, object>, s.arr("candidates"), (string)s["fallback1"]);
                var delta = Json.num(check["loadDelta"], 0);
                report["mode"] = report.str("mode") == "multipath" && delta >= 60 ? "candidates" : "single";
                report["reason"] = report.str("mode") == "multipath" && delta >= 60 ? "Резервный выход сильно занят, используем обычный обходной вариант." : (string)report["reason"];
                report["chooseCandidates"] = delta >= 60 || (report.str("mode") == "multipath" && s.arr("candidates").Count == 0);
                report["routeKind"] = "fallback1";
                report["optimizer"] = report.str("mode") == "candidates" ? BoostOptimizer.CandidatesStatus() : BoostOptimizer.SingleStatus("Обходной вариант.");
                return report;
            } catch { return null; }
        }
#endif
        internal void AllowBoost() { boostDisabled = false; }
        internal async Task DisableBoost(Preferences settings, CancellationToken token) {
            await DisableBoostAsync(settings, token).ConfigureAwait(false);
#if REPEAT
            // Set before the router call, so BoostActive and idle recovery are switched off even
            // when the router is not alive or StopBoost fails.
            boostDisabled = true;
            if (RouterAlive)
                await guard.StopBoost(settings, token).ConfigureAwait(false);
#endif
        }
        async Task SetCurrentBoostRoute(Preferences settings, CancellationToken token) {
            await RefreshBoostSelectionForPreferences(settings, token).ConfigureAwait(false);
#if REPEAT
            // Refuses when boost is not currently active, before any router work is done.
            if (!BoostActive) throw new InvalidOperationException("Сервис сейчас выключен.");
            await ApplyBoostInPlace(settings, token).ConfigureAwait(false);
#endif
        }
        internal bool IdleBoostRecoveryNeeded { get {
            // Recovery is needed only while no VPN session is active, boost is allowed,
            // auto-recovery and boost games are enabled, boost was applied earlier, and the guard
            // still exists but its router is not alive.
            return !Active && !boostDisabled && preferences().AutoRecover && preferences().HasBoostGames
                && AppliedPreferences != null && guard != null && !guard.Alive;
        } }
        internal Task<bool> RecoverIdleBoost(CancellationToken token) {
            // Concurrent callers share the running recovery task.
            if (idleRecoveryTask != null && !idleRecoveryTask.IsCompleted) return idleRecoveryTask;
            // No recovery without a network snapshot. The result is then an already completed
            // false task.
            if (!IdleBoostRecoveryNeeded || string.IsNullOrEmpty(NetworkSnapshot.Read()))
                return Task.FromResult(false);
            idleRecovery = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Caps one recovery at 45 seconds, on top of the caller's token.
            idleRecovery.CancelAfter(45000);
            // If the run completes synchronously, its finally block clears the task before this
            // assignment stores a completed task. The IsCompleted check above then ignores that
            // task.
            return idleRecoveryTask = RunIdleBoostRecovery(idleRecovery);
        }
        async Task<bool> RunIdleBoostRecovery(CancellationTokenSource cycle) {
            return await ReplaceGuardForRoutingAsync(cycle).ConfigureAwait(false);
#if REPEAT
            var token = cycle.Token;
            var settings = AppliedPreferences ?? preferences();
            if (settings == null || !settings.HasBoostGames) return false;
            var configuration = BoostConfiguration.Load();
            // "fallback1" is used only when it was chosen and the configuration reports the
            // fallback ready. Every other case uses "primary".
            var selected = settings.BoostRoute == "fallback1" && configuration.FallbackReady ? "fallback1" : "primary";
            try {
                // A null result from ApplyBoostLive means the route could not be applied, and the
                // stored preferences stay unchanged.
                if (await guard.ApplyBoostLive(selected, configuration.RoutesFor(selected), settings.CloudflareIps, token, settings)
                        .ConfigureAwait(false) == null) return false;
                AppliedPreferences = settings.Clone();
                AppliedPreferences.BoostRoute = selected;
                Notify("idle", "Сервис восстановлен", null);
                return true;
            } catch {
                return false;
            } finally {
                // Clears the field only when it still holds this run's source, so a newer run's
                // source is not wiped. The source is always disposed.
                if (ReferenceEquals(idleRecovery, cycle)) idleRecovery = null;
                idleRecoveryTask = null;
                cycle.Dispose();
            }
#endif
        }
        /// <summary>
        /// Cancels and then awaits the recovery, swallowing its outcome, so the caller continues
        /// only after the recovery has stopped using the guard.
        /// </summary>
        async Task CancelIdleRecovery() {
            if (idleRecovery != null) idleRecovery.Cancel();
            var task = idleRecoveryTask;
            if (task != null)
                try { await task.ConfigureAwait(false); } catch { }
        }
        internal bool BoostNeedsApply(Preferences settings, BoostConfiguration configuration) {
            // A re-apply is needed when the router is alive, boost games are set, and the guard's
            // boost key, readiness or rules key differs from what the current configuration and
            // settings give.
            return RouterAlive && settings.HasBoostGames
                && (guard.BoostKey != configuration.Key()
                    || guard.BoostReady != configuration.ReadyFor(settings.BoostRoute)
                    || guard.BoostRulesKey != BoostConfiguration.RulesKey(settings));
        }
        internal async Task ApplyIdleRoutes(Preferences settings, CancellationToken token) {
            await ApplyWarmRoutingAsync(settings, token).ConfigureAwait(false);
#if REPEAT
            // Staleness is measured before ApplyEnabled runs. Boost is applied in place afterwards
            // only when it was stale at that point.
            var needed = BoostNeedsApply(settings, BoostConfiguration.Load());
            await guard.ApplyEnabled(settings, token).ConfigureAwait(false);
            if (needed) await ApplyBoostInPlace(settings, token).ConfigureAwait(false);
#endif
        }
        internal async Task PrepareBoost(Preferences settings, CancellationToken token) {
            await WarmInitialRoutingAsync(settings, token).ConfigureAwait(false);
#if REPEAT
            // Shows the busy notice before the check starts, because ApplyBoostInPlace can take a
            // while.
            ShowBusy("Проверяем выбранный игровой канал…");
            await ApplyBoostInPlace(settings, token).ConfigureAwait(false);
#endif
        }
        /// <summary>
        /// Snapshot for status reports. Each probe has its own try, so reading this property never
        /// throws and shows "stopped" on error.
        /// </summary>
        internal ReportContext ReportStatus { get {
            var report = new ReportContext { Phase = reportPhase };
            try { report.Router = guard != null && guard.Alive ? "running" : "stopped"; } catch { report.Router = "stopped"; }
            try { report.Worker = DpiActive || core != null && core.Alive ? "running" : "stopped"; } catch { report.Worker = "stopped"; }
            return report;
        } }
        internal void RefreshProfileSoon() { profileRefreshRequested = true; }
#if REPEAT
        /// <summary>
        /// Asks the router how it routes the target as if the traffic came from the tunnel address
        /// on the bridge, optionally for UDP. It then takes the device name after "dev" (tun0 or a
        /// meta- device) and combines the outcome of the direct checks with a connection probe
        /// through that device.
        /// </summary>
        internal async Task<RouteDiagnosticResult> DiagnoseTarget(string kind, string target, bool udp, CancellationToken token) {
            var guardRef = guard;
            if (guardRef == null || !guardRef.Alive) throw new InvalidOperationException("VPN сейчас выключен.");
            var result = default(RouteDiagnosticResult);
            // Target and tunnel address go through Server.ShellWord before being joined into the
            // command line.
            var command = "ip route get " + Server.ShellWord(target) + (udp ? " ipproto udp" : "")
                + " from " + Server.ShellWord(Addr.TunIp) + " iif bridge 2>/dev/null";
            var route = await guardRef.T(command, token).ConfigureAwait(false);
            await Task.Run(async () => {
                var node = Server.List(route, @"(?<=dev\s)(meta-[^\s]+|tun0)\b")[0];
                // Ordinal comparison: only the exact device name "tun0" sets the awg flag.
                var awg = string.Equals(node, "tun0", StringComparison.Ordinal);
                result = RouteDiagnostics.Count(node == "meta-" + Addr.PbrTable, awg, Server.Checks(target, null, "", kind == "DNS" ? target : "").Count(c => c.ok),
                    await guardRef.ConnectionVia(node, target, udp, awg, token).ConfigureAwait(false), udp);
            }, token).ConfigureAwait(false);
            return result;
        }
#endif
        internal Task<RouteDiagnosticResult> DiagnoseTarget(string kind, string target, bool udp, CancellationToken token) {
            return RunRouteDiagnostic(kind, target, udp, token);
        }
#if REPEAT
        /// <summary>
        /// Both this method and ExitAddress throw instead of returning a value when the router is
        /// absent or down.
        /// </summary>
        internal async Task<int?> DiagnoseLivePath(CancellationToken token) {
            var guardRef = guard;
            if (guardRef == null || !guardRef.Alive) throw new InvalidOperationException("VPN сейчас выключен.");
            return RouteDiagnostics.PathSafe(await guardRef.ConnectionLeaksToRemote(token).ConfigureAwait(false));
        }
#endif
        internal Task<int?> DiagnoseLivePath(CancellationToken token) {
            return RunExitPathAsync(token);
        }
#if REPEAT
        internal async Task<string> ExitAddress(CancellationToken token) {
            var guardRef = guard;
            if (guardRef == null || !guardRef.Alive) throw new InvalidOperationException("VPN сейчас выключен.");
            return await guardRef.ExitAddress(token).ConfigureAwait(false);
        }
#endif
        internal Task<string> ExitAddress(CancellationToken token) {
            return ExitAddressAsync(token);
        }
        /// <summary>
        /// Each accessor reads the delegate, builds the combined or reduced delegate, and retries
        /// the compare-exchange until no other thread changed the field in between.
        /// </summary>
        public event Action<string, string, int?> Changed { add { var handler = changed; Action<string, string, int?> observed; do { observed = handler; handler = Interlocked.CompareExchange(ref changed, (Action<string, string, int?>)Delegate.Combine(observed, value), observed); } while (!ReferenceEquals(handler, observed)); } remove { var handler = changed; Action<string, string, int?> observed; do { observed = handler; handler = Interlocked.CompareExchange(ref changed, (Action<string, string, int?>)Delegate.Remove(observed, value), observed); } while (!ReferenceEquals(handler, observed)); } }
        void Notify(string state, string detail, int? delay = null) {
            // The phase is stored before handlers run, so handlers that read CanRetry or
            // ReportStatus see the new state.
            reportPhase = state;
            // Copied to a local so a handler removed on another thread cannot turn the field null
            // between the check and the call.
            var handler = changed;
            if (handler != null) handler(state, detail, delay);
        }
        public event Action<int> PingMeasured { add { var handler = pingMeasured; Action<int> observed; do { observed = handler; handler = Interlocked.CompareExchange(ref pingMeasured, (Action<int>)Delegate.Combine(observed, value), observed); } while (!ReferenceEquals(handler, observed)); } remove { var handler = pingMeasured; Action<int> observed; do { observed = handler; handler = Interlocked.CompareExchange(ref pingMeasured, (Action<int>)Delegate.Remove(observed, value), observed); } while (!ReferenceEquals(handler, observed)); } }
        /// <summary>
        /// A restored link is announced as "connected" with its delay. A routine health check only
        /// raises PingMeasured.
        /// </summary>
        void Healthy(int delay, bool restored) {
            if (restored) Notify("connected", "Связь восстановлена", delay);
            else { var handler = pingMeasured; if (handler != null) handler(delay); }
        }
        internal string DpiStrategy { get { return dpi == null ? null : dpi.Strategy; } }
        internal bool DpiActive { get { return dpi != null && dpi.Alive; } }
        internal string ConnectionStep { get; private set; }
        internal bool OnReserve { get; private set; }
        internal string ReserveMessage { get {
            return "Обычные серверы недоступны. VPN подключён через " + CurrentServerName + ".";
        } }
        /// <summary>
        /// Yields "network|binding", or an empty string when either part is missing. Example:
        /// network "A" and binding "B" give "A|B".
        /// </summary>
        static string ReserveNetwork() {
            var network = NetworkSnapshot.Read();
            var binding = BotAccess.Shared.ReserveBinding;
            return string.IsNullOrEmpty(network) || string.IsNullOrEmpty(binding) ? "" : network + "|" + binding;
        }
        internal bool CanUseReserve { get { return reserveAvailability.Available(ReserveNetwork()); } }
        internal void ConnectReserve() {
            var network = ReserveNetwork();
            // Manual reserve use is refused until availability has been recorded for this exact
            // network and binding.
            if (!reserveAvailability.Available(network))
                throw new InvalidOperationException("Сначала проверьте доступность обычных серверов в этой сети.");
            manualReserveNetwork = network;
            // An active session is restarted so the next pass picks up the request. Otherwise a
            // new connection starts.
            if (Active) RequestReconnect();
            else Connect();
        }
        internal async Task<bool> CheckOrdinary(Subscription sub, Preferences settings, CancellationToken token) {
            // When connected, the check is wrapped in a game report that is always finished. Any
            // failure counts as "no ordinary server available".
            if (reportPhase == "connected" && guard != null) guard.BeginGameReport("Ежечасная проверка");
            try { return await RefreshReserveAsync(sub, settings, token).ConfigureAwait(false); }
            catch { return false; }
            finally { if (guard != null) guard.FinishGameReport(); }
        }
        static Subscription AutomaticPool(Subscription sub) {
            // Drops manually excluded nodes. OrderBy is stable and sorts false before true, so
            // nodes that are not excluded come first and keep their order.
            return new Subscription { Nodes = sub.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name)).OrderBy(n => Subscription.IsExcluded(n.Name)).ToList() };
        }

        // ---- Connect/disconnect ---------------------------------------------

        public void Connect() {
            // Ignored while a worker is running, so repeated clicks cannot start a second loop.
            if (worker != null && !worker.IsCompleted) return;
            connectedAt = null;
            // The previous source is disposed and replaced. The recovery fields are reset so a new
            // connection starts with a clean failure count.
            if (cancellation != null) cancellation.Dispose();
            recoveryFailures = 0; recoveryServer = null;
            cancellation = new CancellationTokenSource();
            worker = ConnectLoop(cancellation.Token);
        }
        internal async Task<DpiCheck[]> CheckDpi(CancellationToken token) {
            return await CheckDpiAsync(token).ConfigureAwait(false);
#if REPEAT
            // Refuses while a connect or reconnect is still running.
            if (worker != null && !worker.IsCompleted) throw new InvalidOperationException("Дождитесь окончания текущей операции.");
            // A using block with a null resource is legal and disposes nothing, so the report
            // wraps the probe only when connected.
            using (reportPhase == "connected" ? guard.GameReport("Ручная проверка обхода DPI") : null) return await DpiProbe.Check(preferences(), token).ConfigureAwait(false);
#endif
        }
        public void RequestReconnect() {
            // Does nothing when nothing is connected or running.
            if (!Active) return;
            recoveryFailures = 0; recoveryServer = null;
            // If the loop has ended while the router is still up, a fresh ConnectLoop is started instead
            // of restarting an attempt.
            if (worker == null || worker.IsCompleted) {
                if (cancellation != null) cancellation.Dispose();
                cancellation = new CancellationTokenSource();
                worker = ConnectLoop(cancellation.Token); return;
            }
            // Marks the cancellation as a restart before cancelling the attempt, so ConnectLoop's handler
            // tears down and restarts without a lost-link report.
            restarting = true;
            Notify("busy", "Применяем настройки подключения…");
            if (attempt != null) attempt.Cancel();
        }

#if REPEAT
        async Task Run(CancellationToken token) {
            bool stopping = false;
            CancellationTokenSource failure = null;
            Task<string> heartbeat = null;
            try {
                while (!token.IsCancellationRequested) {
                    // The reserve flag is read once per pass, so a change during the pass takes
                    // effect on the next one. Reserve passes use ReserveProfile.Apply on fresh
                    // preferences.
                    var cycle = OnReserve;
                    var settings = cycle ? ReserveProfile.Apply(preferences()) : preferences();
                    restarting = false;
                    heartbeat = null;
                    attempt = new CancellationTokenSource();
                    // The session ends when either the whole loop or only this attempt is
                    // cancelled.
                    var linked = CancellationTokenSource.CreateLinkedTokenSource(token, attempt.Token);
                    try {
                        Task session;
                        if (cycle) {
                            var reserveSettings = settings;
                            session = Task.Run(() => RunReserve(reserveSettings, Server.Dns, linked.Token), linked.Token);
                        } else {
                            session = connectSession(settings, linked.Token);
                        }
                        while (!session.IsCompleted) await wait(4000, linked.Token).ConfigureAwait(false);
                        // Rethrows the session's own failure, if any, into the handlers below.
                        await session.ConfigureAwait(false);
                        // Decides whether to go back to the main server. This needs a non-reserve
                        // pass, a recorded reserve start time, automatic switching, and at least
                        // FallbackWaitSeconds since that time. The last recovered server must not
                        // have been hidden since, and the worker must be alive. Example: 300
                        // seconds configured and 400 seconds elapsed with a live worker gives
                        // another pass.
                        var willReturn = !cycle && connectedAt != null && settings.AutoSwitch != "manual"
                            && (DateTime.UtcNow - connectedAt.Value).TotalSeconds >= settings.FallbackWaitSeconds
                            && (recoveryServer == null || Server.Key(CurrentServer) != recoveryServer || !BotAccess.Shared.HiddenServers.Contains(recoveryServer))
                            && WorkerAlive();
                        if (!willReturn) {
                            recoveryFailures = 0;
                            recoveryServer = null;
                        }
                        // Reserve passes show ReserveMessage with no delay. Ordinary passes show
                        // server/DNS, plus "/TCP" when Encrypted, and the switched delay.
                        Notify("connected", cycle ? ReserveMessage : Server.Current + "/" + Server.Dns.ToUpperInvariant() + (settings.Encrypted ? "/TCP" : ""), cycle ? (int?)null : switchedDelay);
                        if (willReturn) {
                            connectedAt = null;
                            Notify("busy", "Возвращаем основной сервер…");
                            continue;
                        }
                        // CheckLoop runs until the link fails. Its string result becomes the
                        // reason shown when the attempt is cancelled.
                        heartbeat = Task.Run(() => CheckLoop(settings, linked.Token), linked.Token);
                        while (!linked.IsCancellationRequested) await wait(Server.HealthIntervalMs, linked.Token).ConfigureAwait(false);
                    } catch (OperationCanceledException) {
                        // A whole-loop cancellation, from Stop or Dispose, ends Run quietly.
                        if (token.IsCancellationRequested) return;
                        stopping = false;
                        // Restart path: wait 1.2 seconds, stop the guard if it has work, dispose
                        // the worker and DPI engine, then start a new pass with fresh preferences.
                        if (restarting) {
                            restarting = false;
                            await wait(1200, token).ConfigureAwait(false);
                            if (guard != null && guard.HasWork) {
                                Notify("busy", "Применяем обновлённые настройки…");
                                await guard.StopAsync(preferences(), CancellationToken.None).ConfigureAwait(false);
                            }
                            if (core != null) { core.Dispose(); core = null; }
                            if (dpi != null) { dpi.Dispose(); dpi = null; }
                            recoveryFailures = 0; recoveryServer = null;
                            continue;
                        }
                        string suffix;
                        // Wait rethrows if the heartbeat faulted. Otherwise its result explains
                        // the break. Without a result, a dead worker or the 75-second connection
                        // limit is given as the reason.
                        if (heartbeat != null && heartbeat.IsCompleted) {
                            heartbeat.Wait(); suffix = heartbeat.Result;
                        } else if (!WorkerAlive()) {
                            suffix = "VPN-процесс завершился";
                        } else {
                            suffix = "подключение заняло больше 75 сек.";
                        }
                        var reason = "Связь прервалась: " + suffix + ".";
                        // With a live router, an in-place restore is tried first. A returned delay
                        // means the link came back without reconnecting.
                        if (RouterAlive) {
                            Notify("busy", "Восстанавливаем соединение…");
                            int? recovered = null;
                            try { recovered = await RestoreRouter(settings, token).ConfigureAwait(false); }
                            catch { if (token.IsCancellationRequested) return; }
                            if (recovered != null) { Healthy(recovered.Value, true); continue; }
                        }
                        Notify("reconnecting", "Переподключаемся…");
                        // A reconnect requested during the restore skips the 2.5-second back-off.
                        if (restarting) continue;
                        await wait(2500, token).ConfigureAwait(false);
                    } catch (Exception e) {
                        stopping = false;
                        if (token.IsCancellationRequested) return;
                        var wrapper = e as AggregateException;
                        // A single inner exception is unwrapped so the checks below see the real
                        // error.
                        if (wrapper != null && wrapper.InnerExceptions.Count == 1) e = wrapper.InnerExceptions[0];
                        // Aggregate failures while current("vpn") holds under automatic switching.
                        // Bot internet access is checked for up to 8 seconds, then
                        // BotAccess.Shared.Any is tried. If either succeeds, reserve mode is
                        // cleared and the loop retries. Otherwise the connection is cancelled,
                        // route checks stop, the phase becomes "error" and Exit runs.
                        if (wrapper != null && current("vpn") && settings.AutoSwitch != "manual") {
                            recoveryFailures = 0; recoveryServer = null;
                            Notify("busy", "VPN недоступен, возвращаем интернет в Telegram…");
                            var botReady = await BotAccess.Shared.HasInternet(token, 8000).ConfigureAwait(false);
                            if (!botReady) botReady = await BotAccess.Shared.Any(true, token).ConfigureAwait(false);
                            if (botReady) {
                                OnReserve = false;
                                Notify("reconnecting", "VPN недоступен, переходим в Telegram…");
                            } else {
                                await CancelConnection(settings).ConfigureAwait(false);
                                if (guard != null) guard.StopRouteCheck();
                                stopping = true;
                                reportPhase = "error";
                                // Source for Exit's token. The outer finally disposes it only when
                                // the loop did not end on this stopping path.
                                failure = CancellationTokenSource.CreateLinkedTokenSource(token);
                                await Exit(false, failure.Token).ConfigureAwait(false);
                                linked.Cancel();
                            }
                            linked.Dispose();
                            continue;
                        }
                        if (settings.AutoSwitch != "manual") {
                            recoveryFailures++;
                            if (recoveryFailures >= 2) { BotAccess.Shared.Hide(current("vpn") ? Server.Current : Server.Dns, current("vpn") ? Server.Dns : null); recoveryFailures = 0; }
                            recoveryServer = null;
                            Notify("busy", "Телефон недоступен. Ищем исправный канал…");
                            var routes = await ConnectionFailure(settings, token).ConfigureAwait(false);
                            // A route description starting with the reserve-channel server prefix
                            // means only the reserve servers are left. The next pass then runs in
                            // reserve mode.
                            OnReserve = routes.StartsWith("Сервер запасного канала:", StringComparison.Ordinal);
                            if (OnReserve) {
                                Notify("reconnecting", "Обычные серверы недоступны, подключаем запасной…");
                                // Linked to the token from ObtainingFailure, so Exit is also
                                // cancelled when that token fires.
                                var reserveFailure = settings.AutoSwitch == "manual"
                                    ? CancellationTokenSource.CreateLinkedTokenSource(token)
                                    : CancellationTokenSource.CreateLinkedTokenSource(token, await BotAccess.Shared.ObtainingFailure(settings, token).ConfigureAwait(false));
                                await CancelConnection(settings).ConfigureAwait(false);
                                if (guard != null) guard.StopRouteCheck();
                                stopping = true;
                                reportPhase = "error";
                                failure = reserveFailure;
                                await Exit(false, failure.Token).ConfigureAwait(false);
                                linked.Cancel();
                                linked.Dispose();
                                continue;
                            }
                            Notify("reconnecting", "Телефон недоступен, ищем исправный канал…");
                        } else {
                            recoveryFailures = 0; recoveryServer = null;
                            Notify("reconnecting", "Переподключаемся…");
                        }
                        await wait(2500, token).ConfigureAwait(false);
                    } finally {
                        // Disposes this pass's sources and clears attempt, so RequestReconnect
                        // never cancels a disposed source.
                        linked.Dispose();
                        attempt.Dispose();
                        attempt = null;
                    }
                }
            } finally {
                if (!stopping && failure != null) failure.Dispose();
                // Whichever way Run ends, the worker and DPI engine it left behind are disposed.
                if (core != null) core.Dispose();
                if (dpi != null) dpi.Dispose();
            }
        }
#endif
        /// <summary>
        /// Reports "waiting", polls every 1.5 seconds until a network snapshot exists, then waits
        /// 0.9 seconds more before returning.
        /// </summary>
        async Task WaitForNetwork(CancellationToken token) {
            Notify("waiting", "");
            while (string.IsNullOrEmpty(NetworkSnapshot.Read())) await wait(1500, token).ConfigureAwait(false);
            await wait(900, token).ConfigureAwait(false);
        }

        internal void EnsureWorkerAlive() {
            // Guard used between every slow step of connecting, so a dead worker process stops the
            // attempt at once.
            if (core == null || !core.Alive)
                throw new InvalidOperationException("VPN-процесс остановился.");
        }
#if REPEAT
        /// <summary>
        /// Refreshes the router, then probes the test URL through the tunnel with a 7-second limit.
        /// The worker is checked before and after each step. A probe cancelled only by its own
        /// limit becomes a TimeoutException, and a negative delay counts as failure.
        /// </summary>
        async Task<int?> RestoreRouter(Preferences settings, CancellationToken token) {
            EnsureWorkerAlive();
            await guard.Refresh(token).ConfigureAwait(false);
            EnsureWorkerAlive();
            int delay;
            try { delay = await guard.DelayOk(Server.TunnelTargetPath(settings.TestUrl), 7000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); throw new TimeoutException("подключение не дало рабочего ответа"); }
            if (delay < 0) throw new InvalidOperationException("нет рабочего ответа");
            EnsureWorkerAlive();
            return delay;
        }
#endif
        Task<int?> RestoreRouter(Preferences settings, CancellationToken token) {
            return ConnectSessionRepair(settings, token);
        }

#if REPEAT
        /// <summary>
        /// Starts the chosen node in a separate Core, points the guard at that core's tunnel and
        /// probes it. On success the new core replaces the old one. The result is true when the new
        /// delay equals the previous one, or lies within max(40, 20%) of a positive previous delay.
        /// Example: previous 150 gives a tolerance of max(40, 30) = 40, so 185 is true and 200 is
        /// false.
        /// </summary>
        async Task<bool> SwitchWorker(Subscription sub, Measurement selected, Measurement previous, Preferences settings,
                string dns, bool xray, CancellationToken token) {
            var switchSession = new Core(Addr.VkTun);
            try {
                Notify(ConnectionStage.Starting, "Запускаем " + sub.Nodes.First(n => n.Tag == selected.Tag).Name);
                if (xray) await switchSession.StartXray(sub, selected.Tag, null, settings.Encrypted, token, Server.NodeConfig).ConfigureAwait(false);
                else await switchSession.StartSingbox(sub, selected.Tag, null, settings.Encrypted, token, Server.NodeConfig).ConfigureAwait(false);
                await guard.Restart(settings, dns, switchSession.TunName, token).ConfigureAwait(false);
                Notify(ConnectionStage.Verifying, "Проверяем " + sub.Nodes.First(n => n.Tag == selected.Tag).Name);
                var newDelay = await guard.DelayOk(Server.TunnelTargetPath(settings.TestUrl), 7000, token).ConfigureAwait(false);
                if (newDelay < 0) throw new InvalidOperationException("новый сервер не ответил");
                if (core != null) core.Dispose(); core = switchSession;
                return newDelay == previous.Delay || previous.Delay > 0
                    && Math.Abs(newDelay - previous.Delay) <= Math.Max(40, (int)(previous.Delay * .2));
            } catch { switchSession.Dispose(); throw; }
        }
#endif
        Task<bool> SwitchWorker(Subscription sub, Measurement selected, Measurement previous, Preferences settings,
                string dns, bool xray, CancellationToken token) {
            return CoreRestored(sub, selected, previous, settings, dns, xray, token);
        }

        /// <summary>
        /// Makes the node the current server, remembers its key for recovery checks, and saves the
        /// successful measurement to history.
        /// </summary>
        void Selected(Subscription sub, Measurement best, NodeHistory history) {
            CurrentServer = sub.Nodes.First(n => n.Tag == best.Tag);
            CurrentServerName = CurrentServer.Name;
            recoveryServer = ServerChoice.Key(CurrentServer);
            history.Record(best.Tag, best, DateTime.UtcNow, true);
            history.Save();
        }
        static Task<string> ConnectionFailure(Preferences settings, CancellationToken token) {
            return BotAccess.Shared.ConnectionFailure(token);
        }
#if REPEAT
        /// <summary>
        /// Makes one ranking pass, then a second after 2.5 seconds if the first found nothing.
        /// Without a session, a running worker is required from the start.
        /// </summary>
        async Task<Measurement> StartVerified(Subscription candidates, Preferences settings, bool xray,
                string dns, NodeHistory history, CancellationToken token, Subscription session = null) {
            if (session == null) EnsureWorkerAlive();
            var best = await TryVerified(candidates, settings, xray, dns, history, token, session ?? candidates).ConfigureAwait(false);
            if (best != null) return best;
            EnsureWorkerAlive();
            await wait(2500, token).ConfigureAwait(false);
            return await TryVerified(candidates, settings, xray, dns, history, token, session ?? candidates).ConfigureAwait(false);
        }
#endif
        Task<Measurement> StartVerified(Subscription candidates, Preferences settings, bool xray,
                string dns, NodeHistory history, CancellationToken token, Subscription session = null) {
            return Establish(candidates, settings, xray, dns, history, token, session);
        }

#if REPEAT
        /// <summary>
        /// Ranks the candidates and prefers those outside cooldown. If every alive candidate is in
        /// cooldown, the session is ranked again without node config. At most four are tried. Each
        /// one is started, the guard is restarted on it, it is probed, and the method waits for the
        /// route to be obtained. Routes are then reported and applied, history and runs are
        /// recorded, and SwitchWorker decides whether to keep the current server. The session
        /// reordered by history is returned.
        /// </summary>
        async Task<Measurement> TryVerified(Subscription candidates, Preferences settings, bool xray,
                string dns, NodeHistory history, CancellationToken token, Subscription session) {
            var alive = await Rank(candidates, Server.NodeConfig, dns, history, token).ConfigureAwait(false);
            // Returns null when no candidate is alive, so StartVerified can try once more.
            if (alive.Count == 0) return null;
            var queue = alive.Where(item => item.OutsideCooldown).ToArray();
            if (queue.Length == 0) {
                Notify(ConnectionStage.TrustedProxies, "");
                alive = await Rank(session, null, dns, history, token).ConfigureAwait(false);
            } else {
                alive = queue.Cast<Measurement>().ToList();
            }
            var checks = 0;
            foreach (var item in alive.Take(4)) {
                EnsureWorkerAlive();
                token.ThrowIfCancellationRequested();
                Measurement route;
                int delay;
                try {
                    if (xray) await core.StartXray(candidates, item.Tag, null, settings.Encrypted, token, Server.NodeConfig).ConfigureAwait(false);
                    else await core.StartSingbox(candidates, item.Tag, null, settings.Encrypted, token, Server.NodeConfig).ConfigureAwait(false);
                    EnsureWorkerAlive();
                    Notify(ConnectionStage.Starting, "Запускаем " + candidates.Nodes.First(n => n.Tag == item.Tag).Name);
                    await guard.Restart(settings, dns, core.TunName, token).ConfigureAwait(false);
                    Notify(ConnectionStage.Verifying, "Проверяем " + candidates.Nodes.First(n => n.Tag == item.Tag).Name);
                    delay = await guard.DelayOk(Server.TunnelTargetPath(settings.TestUrl), 7000, token).ConfigureAwait(false);
                    if (delay < 0) throw new InvalidOperationException("не отвечает через VPN");
                    var ready = BotAccess.Shared.ObtainRouteReady(settings, token);
                    // Refreshes the router every 3 seconds while waiting for route data.
                    while (!ready.IsCompleted) {
                        await guard.Refresh(token).ConfigureAwait(false);
                        await wait(3000, token).ConfigureAwait(false);
                    }
                    await ready.ConfigureAwait(false);
                    route = BotAccess.Shared.ConsumeObtainedRoute();
                } catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; continue; } catch { continue; }
                var known = new HashSet<string>(session.Nodes.Select(n => n.Tag));
                var reported = BotAccess.Shared.ReportRoutes(session.Nodes.Where(n => known.Contains(n.Tag)).ToList(),
                    settings.Encrypted, token, route);
                int listed = Json.arr(reported, "discovered").Count;
                string applied = null, applyError = null;
                if (route != null && route.Ready == true) {
                    try { applied = BotAccess.Shared.ApplyRoutes(session.Nodes, settings.Encrypted, token, route); }
                    catch (Exception e) { applyError = e.Message; }
                } else {
                    // When the route was not accepted, the result is still recorded as this
                    // message, so found below counts as true.
                    applied = "Данные обхода получены, но прошивка их не приняла.";
                }
                var sent = Json.num(Json.obj(reported, "report"), "sent", 0);
                var discovered = Json.num(Json.obj(reported, "report"), "discovered", 0);
                var found = applied != null;
                history.Record(item.Tag, new Measurement(item.Tag, delay), DateTime.UtcNow, found);
                BotAccess.Shared.RecordRun(settings.Encrypted, listed, item.Delay, true);
                // Computed before the switch, while CurrentServer still refers to the previous
                // choice.
                var sameLastServer = current("vpn") && recoveryServer != null && ServerChoice.Key(CurrentServer) == recoveryServer;
                Notify(ConnectionStage.Verifying, candidates.Nodes.First(n => n.Tag == item.Tag).Name);
                // The first candidate is compared against the preference delay. Later candidates
                // are compared against their own ranked delay.
                var keepCurrent = await SwitchWorker(candidates, item, checks == 0 ? new Measurement(item.Tag, settings.Delay) : item, settings, dns, xray, token).ConfigureAwait(false);
                checks++;
                // When the server is the same as the last recovered one, progress is reported and
                // the next candidate is tried after 1.2 seconds without selecting anything.
                if (sameLastServer) {
                    recoveryFailures = 0; recoveryServer = null;
                    Notify(applyError == null ? "connected" : "busy", participation(sent > 0 || discovered > 0, applied, applyError));
                    await wait(1200, token).ConfigureAwait(false);
                    continue;
                }
                if (keepCurrent) {
                    recoveryFailures = 0; recoveryServer = null;
                    Notify(applyError == null ? "connected" : "busy", participation(sent > 0 || discovered > 0, applied, applyError));
                    break;
                }
                // With boost enabled and DNS mode "server", the current route is reported before
                // the new server is selected.
                if (guard.BoostEnabled && settings.DnsMode == "server") {
                    await BotAccess.Shared.ReportCurrent(settings.Encrypted, token).ConfigureAwait(false);
                }
                Selected(candidates, item, history);
                recoveryFailures = 0; recoveryServer = null;
                switchedDelay = item.Delay;
                Notify(applyError == null ? "connected" : "busy", participation(sent > 0 || discovered > 0, applied, applyError));
                break;
            }
            // Whatever was chosen, the returned order comes from the session ordered by history
            // and reordered as "historical_proven".
            return BotAccess.Shared.Reorder(Subscription.Ordered(session, history), settings.Encrypted, "historical_proven");
        }
#endif
        Task<Measurement> TryVerified(Subscription candidates, Preferences settings, bool xray,
                string dns, NodeHistory history, CancellationToken token, Subscription session) {
            return ConnectCheapestVerified(candidates, settings, xray, dns, history, token, session);
        }
        async Task RunReserve(Preferences settings, string dns, CancellationToken token) {
            await RestoreReserveRoutes(settings, dns, token).ConfigureAwait(false);
#if REPEAT
            // When connected, the switch is wrapped in a game report that is always finished.
            if (reportPhase == "connected" && guard != null) guard.BeginGameReport("Переключение на резервный сервер");
            try {
            var reserve = new Subscription { Nodes = BotAccess.Shared.ReserveNodes(settings.Encrypted) };
            // The reserve core lives only for this verification. connectedAt is set only on the
            // first success, so the time until going back to the main server is counted from the
            // first reserve connection.
            using (core = new Core(Addr.VkTun)) {
                await StartVerified(reserve, settings, false, dns, new NodeHistory(), token, reserve).ConfigureAwait(false);
                core.Dispose(); core = null;
                if (connectedAt == null) connectedAt = DateTime.UtcNow;
            }
            } finally { if (guard != null) guard.FinishGameReport(); }
#endif
        }
        /// <summary>
        /// Wraps the session, Connect, in a reconnect game report that is always
        /// finished.
        /// </summary>
        async Task RunConnection(Preferences settings, CancellationToken token) {
            if (guard != null) guard.BeginGameReport("Переподключение");
            try { await Connect(settings, token); } finally { if (guard != null) guard.FinishGameReport(); }
        }

#if REPEAT
        /// <summary>
        /// Cancels the loop, then under the assignment lock stops idle recovery, waits for the
        /// worker, exits the router, disposes the worker and DPI engine, and resets all session
        /// state before reporting "off". The lock is always released and a fresh cancellation
        /// source is left for the next start.
        /// </summary>
        public async Task Stop(bool releaseRouter = false) {
            if (cancellation != null) cancellation.Cancel();
            await assignment.WaitAsync().ConfigureAwait(false);
            try {
                await CancelIdleRecovery().ConfigureAwait(false);
                if (!("tun" + Server.UplinkIfName.Replace("pbr", "") == Addr.UplinkIfName)) throw new InvalidOperationException("Выбран служебный сетевой интерфейс.");
                // The worker's own failure is ignored. Only its completion matters here.
                if (worker != null) { try { await worker.ConfigureAwait(false); } catch { } }
                var exit = guard;
                // Cleared before exiting, so status reads and diagnostics see the router as gone
                // while it shuts down.
                guard = null;
                if (exit != null) {
                    // Exit gets an 8-second token and an 8.5-second wall-clock limit. If it still
                    // runs, up to 3 more seconds are allowed before the guard is disposed anyway.
                    using (var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(8))) {
                        var exiting = exit.Exit(releaseRouter, bounded.Token);
                        var finished = await Task.WhenAny(exiting, Task.Delay(TimeSpan.FromSeconds(8.5))).ConfigureAwait(false);
                        if (finished == exiting) { try { await exiting.ConfigureAwait(false); } catch (OperationCanceledException) when (bounded.IsCancellationRequested) { } }
                        else await Task.WhenAny(exiting, Task.Delay(3000)).ConfigureAwait(false);
                    }
                    exit.Dispose();
                }
                if (core != null) core.Dispose();
                if (dpi != null) dpi.Dispose();
                core = null; dpi = null; AppliedPreferences = null; updatingBoost = false; CurrentServer = null;
                connectedAt = null; switchedDelay = null; CurrentServerName = null;
                ConnectionStep = ""; OnReserve = false;
                Notify("off", "");
                if (cancellation != null) cancellation.Cancel();
            } finally {
                assignment.Release();
                cancellation = new CancellationTokenSource();
            }
        }
#endif
        /// <summary>
        /// Turns the VPN off through DisconnectAsync, then clears the step and reserve flags and
        /// leaves a fresh cancellation source for the next start.
        /// </summary>
        public async Task Stop(bool releaseRouter = false) {
            try { await DisconnectAsync(releaseRouter).ConfigureAwait(false); }
            finally { ConnectionStep = ""; OnReserve = false; cancellation = new CancellationTokenSource(); }
        }
        /// <summary>
        /// Cancels recovery and the loop without awaiting either, then disposes the worker, DPI
        /// engine and guard.
        /// </summary>
        public void Dispose() {
            if (idleRecovery != null) idleRecovery.Cancel();
            if (cancellation != null) cancellation.Cancel();
            if (core != null) core.Dispose();
            if (dpi != null) dpi.Dispose();
            if (guard != null) { guard.Dispose(); guard = null; }
        }
        /// <summary>
        /// Nested private exception type, so only this class can raise it and handlers can tell it
        /// apart by type.
        /// </summary>
        sealed class RoutesUnavailable : InvalidOperationException {
            internal RoutesUnavailable(string message) : base(message) { }
        }
        void ShowBusy(string s) {
            Notify("busy", s);
        }
        /// <summary>
        /// Adapter for filtering DpiCheck results.
        /// </summary>
        static bool Succeeded(DpiCheck c) {
            return c.Success;
        }
        /// <summary>
        /// Compares by ServerChoice.Key, not by reference.
        /// </summary>
        bool IsCurrent(Node n) {
            return ServerChoice.Key(n) == ServerChoice.Key(CurrentServer);
        }
        /// <summary>
        /// Same busy notice as ShowBusy.
        /// </summary>
        void ReportBusy(string s) {
            Notify("busy", s);
        }
    }
}
