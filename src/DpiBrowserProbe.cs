/*
 * Checks whether the chat service's web app and its real-time gateway are reachable by running
 * them in a hidden WebView2 browser on its own STA thread, with its own message loop. Run keeps
 * only the hosts that are not excluded, refuses to probe while the tunnel interface is up (unless
 * told to allow it), and creates one browser environment in a throwaway profile folder. It then
 * opens one view per host and probes them at the same time. Site watches DevTools network events
 * while polling the page for the login form; Gateway evaluates a WebSocket script. Every failure
 * path still yields one DpiCheck per host, and the profile folder is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen
{
    internal static class DpiBrowserProbe
    {
        /// <summary>
        /// Site and Gateway pick their probe by these exact strings, so a new host here also needs
        /// a branch where the tasks are built in Run.
        /// </summary>
        internal static readonly string[] Hosts = new[] { "discord.com", "gateway.discord.gg" };

        /// <summary>
        /// Hosts the WebView2 controls; ShowWithoutActivation plus the extra style bit let the form
        /// be shown off-screen without taking focus from the user.
        /// </summary>
        private sealed class ProbeWindow : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    var p = base.CreateParams; p.ExStyle |= 0x08000000; return p;
                }
            }
        }

        /// <summary>
        /// Every negative result goes through here, so each detail starts with the same "Chromium:
        /// " prefix that successful results build by hand.
        /// </summary>
        private static DpiCheck Failure(string host, string reason)
        {
            return new DpiCheck { Host = host, Detail = "Chromium: " + reason };
        }

        /// <summary>
        /// True when any interface named VELSAFEN (case-insensitive) is Up; an interface that exists
        /// but is down does not count.
        /// </summary>
        internal static bool TunnelActive()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.Name.Equals("VELSAFEN", StringComparison.OrdinalIgnoreCase)
                && n.OperationalStatus == OperationalStatus.Up);
        }

        /// <summary>
        /// Races a task against the token, because the WebView2 async calls take no token of their
        /// own. If cancellation wins, the abandoned task is left running but is observed, and
        /// OperationCanceledException is thrown. A token that is already cancelled fires the
        /// callback at once, so the call returns immediately.
        /// </summary>
        private static async Task<T> Wait<T>(Task<T> task, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                var first = await Task.WhenAny(task, cancelled.Task);
                if (!ReferenceEquals(first, task))
                {
                    Observe(task);
                    token.ThrowIfCancellationRequested();
                }
                // Reached only when the task finished first, so this await returns its result or
                // rethrows its own exception.
                return await task;
            }
        }

        /// <summary>
        /// Reading Exception marks a late fault as observed, so an abandoned task does not later
        /// raise an unobserved-task exception.
        /// </summary>
        private static void Observe(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Normal entry: uses the user's exclusions, blocks while the tunnel is up unless allowVpn,
        /// and gives the page probe 20 s.
        /// </summary>
        internal static Task<DpiCheck[]> Check(Preferences settings, CancellationToken token,
            bool allowVpn = false)
        {
            return Run(settings, token, allowVpn, null, 20000);
        }

        /// <summary>
        /// Test entry: default preferences, the tunnel check skipped, and a hook that can set up
        /// each view before probing; the page probe gets only 1.8 s.
        /// </summary>
        internal static Task<DpiCheck[]> Fixture(
            Func<CoreWebView2, CoreWebView2Environment, string, Task> configure,
            CancellationToken token)
        {
            return Run(new Preferences(), token, true, configure, 1800);
        }

        private static Task<DpiCheck[]> Run(Preferences settings, CancellationToken token,
            bool allowVpn, Func<CoreWebView2, CoreWebView2Environment, string, Task> configure,
            int siteTimeoutMs)
        {
            // Cancellation before any work throws synchronously instead of returning a cancelled
            // task.
            token.ThrowIfCancellationRequested();
            var targets = Hosts.Where(h => !DpiConfiguration.Excluded(h, settings)).ToArray();
            if (targets.Length == 0)
                return Task.FromResult(new DpiCheck[0]);
            // With the tunnel up, traffic would not show what the direct path does, so each host
            // gets an explanatory failure and no browser is started.
            if (!allowVpn && TunnelActive())
            {
                return Task.FromResult(targets.Select(h =>
                    Failure(h, "проверка DPI недоступна при активном VPN VELSAFEN")).ToArray());
            }
            // RunContinuationsAsynchronously keeps the caller's continuations from running inline
            // on the probe thread while it completes the task in its finally block.
            var done = new TaskCompletionSource<DpiCheck[]>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // WebView2 Windows Forms controls need an STA thread that pumps messages, so the whole
            // probe runs on its own thread inside Application.Run.
            var thread = new Thread(() =>
            {
                DpiCheck[] results = null;
                var parent = Path.GetFullPath(Path.Combine(Storage.Folder, "dpi-browser-probes"));
                // A fresh GUID folder per run keeps parallel or leftover runs from sharing browser
                // state; Cleanup deletes only a direct child of parent.
                var profile = Path.Combine(parent, Guid.NewGuid().ToString("N"));
                try
                {
                    WebBootstrap.Prepare();
                    UpdateInstaller.NoReparsePoints(profile);
                    using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        using (var form = new ProbeWindow
                        {
                            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
                            Location = new Point(-16000, -16000), ClientSize = new Size(900, 650)
                        })
                        {
                            // The overall 35 s budget covers browser startup, view setup and both
                            // probes. It is linked to the caller's token, so either one cancels
                            // the work.
                            budget.CancelAfter(35000);
                            // The work starts from Shown because the form's handle and message
                            // loop must exist before WebView2 can initialise. Closing the form in
                            // finally ends Application.Run.
                            EventHandler runStarted = async (sender, arguments) =>
                            {
                                EventHandler<CoreWebView2BrowserProcessExitedEventArgs> exited = null;
                                Exception failure = null;
                                try
                                {
                                    var options = new CoreWebView2EnvironmentOptions(
                                        null, null, null, false, null);
                                    // The browser connects directly and ignores the system proxy,
                                    // so the result reflects the raw network path.
                                    options.AdditionalBrowserArguments = "--no-proxy-server";
                                    options.IsCustomCrashReportingEnabled = true;
                                    var environment = await Wait(CoreWebView2Environment.CreateAsync(
                                        null, profile, options), budget.Token);
                                    // Views are disposed before the profile is deleted; this
                                    // signal lets the code wait for the browser process to release
                                    // its files.
                                    var processExited = new TaskCompletionSource<bool>();
                                    exited = (s, e) => processExited.TrySetResult(true);
                                    environment.BrowserProcessExited += exited;
                                    var views = new List<WebView2>();
                                    try
                                    {
                                        // Views are created in target order, so views[i] belongs
                                        // to targets[i] when the probe tasks are built below.
                                        foreach (var host in targets)
                                        {
                                            var view = new WebView2 { Dock = DockStyle.Fill };
                                            views.Add(view);
                                            form.Controls.Add(view);
                                            await Wait(Initialize(view, environment),
                                                budget.Token);
                                            if (configure != null)
                                                await Wait(Configure(configure, view.CoreWebView2,
                                                    environment, host), budget.Token);
                                        }
                                        // Short pause after all views are ready before any
                                        // navigation starts.
                                        await Task.Delay(1500, budget.Token);
                                        // discord.com gets the page-load probe; any other target
                                        // gets the WebSocket probe. With the default list that is
                                        // discord.com → Site and gateway.discord.gg → Gateway.
                                        var tasks = targets.Select((h, i) => h == "discord.com"
                                            ? Site(views[i].CoreWebView2, budget.Token, siteTimeoutMs)
                                            : Gateway(views[i].CoreWebView2, budget.Token));
                                        results = await Task.WhenAll(tasks);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error is held rather than thrown so the views are
                                        // disposed and the process-exit wait runs first.
                                        failure = ex;
                                    }
                                    finally
                                    {
                                        foreach (var view in views)
                                            view.Dispose();
                                    }
                                    // Wait (bounded) for the browser process to be gone
                                    // so the profile folder is not locked on delete
                                    await Task.WhenAny(processExited.Task, Task.Delay(2500));
                                    environment.BrowserProcessExited -= exited;
                                    // Rethrowing here sends a probe error to the handler below,
                                    // which turns it into one failure per host.
                                    if (failure != null) throw failure;
                                }
                                catch (Exception ex)
                                {
                                    // Any cancellation of the budget, whether the 35 s limit or
                                    // the caller's token, is reported as a timeout; other errors
                                    // give the exception type and message.
                                    results = targets.Select(h => Failure(h,
                                        budget.IsCancellationRequested
                                        ? "тайм-аут проверки"
                                        : ex.GetType().Name + ": " + ex.Message)).ToArray();
                                }
                                finally
                                {
                                    form.Close();
                                }
                            };
                            form.Shown += runStarted;
                            Application.Run(form);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when setup before the message loop fails, for example in Prepare or
                    // NoReparsePoints.
                    results = targets.Select(h => Failure(h,
                        ex.GetType().Name + ": " + ex.Message)).ToArray();
                }
                finally
                {
                    Cleanup(parent, profile);
                    // Caller cancellation always wins over partial results. Results are null only
                    // if the form closed before the Shown handler set them; that is reported as an
                    // interrupted check.
                    if (token.IsCancellationRequested) done.TrySetCanceled();
                    else done.TrySetResult(results ?? targets.Select(h =>
                        Failure(h, "проверка прервана")).ToArray());
                }
            });
            thread.IsBackground = true;
            thread.Name = "VELSAFEN DPI browser probe";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }

        /// <summary>
        /// Wraps the hook's plain Task as Task&lt;bool&gt; so it can go through Wait.
        /// </summary>
        private static async Task<bool> Configure(
            Func<CoreWebView2, CoreWebView2Environment, string, Task> configure,
            CoreWebView2 core, CoreWebView2Environment environment, string host)
        {
            await configure(core, environment, host);
            return true;
        }

        /// <summary>
        /// Best effort: the path must be an existing direct child of parent, and I/O, access or
        /// invalid-operation errors are swallowed, so a locked folder never turns a probe result
        /// into an error.
        /// </summary>
        private static void Cleanup(string parent, string profile)
        {
            try
            {
                var full = Path.GetFullPath(profile);
                if (!string.Equals(Path.GetDirectoryName(full), parent,
                    StringComparison.OrdinalIgnoreCase) || !Directory.Exists(full)) return;
                UpdateInstaller.NoReparsePoints(full);
                DeleteOwned(full);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
        }

        // Delete only regular files and directories; never follow junctions.
        private static void DeleteOwned(string folder)
        {
            // Checks the attributes of each entry before recursing, so a reparse point stops the
            // whole delete with an IOException, which Cleanup then swallows.
            foreach (var entry in Directory.GetFileSystemEntries(folder))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unexpected profile reparse point");
                if ((attributes & FileAttributes.Directory) != 0) DeleteOwned(entry);
                else File.Delete(entry);
            }
            // Runs only after every child has been removed; Directory.Delete without recursion
            // fails on a folder that still has entries.
            Directory.Delete(folder);
        }

        /// <summary>
        /// Turns off host objects, web messages, autofill and DevTools, blocks popups, denies every
        /// permission prompt and cancels downloads, so the loaded page can do nothing beyond
        /// loading.
        /// </summary>
        private static async Task<bool> Initialize(WebView2 view, CoreWebView2Environment environment)
        {
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.PermissionRequested += (s, e) => e.State =
                CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (s, e) => e.Cancel = true;
            return true;
        }

        /// <summary>
        /// A missing key gives "" rather than throwing, unlike the direct indexing in the other
        /// handlers.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// DevTools events and this polling loop both run on the probe window's UI thread, so the
        /// shared sets and maps need no locks.
        /// </summary>
        private static async Task<DpiCheck> Site(CoreWebView2 core, CancellationToken token,
            int timeoutMs)
        {
            var scripts = new HashSet<string>();
            var pending = new HashSet<string>();
            var errors = new Dictionary<string, string>();
            var resources = new Dictionary<string, string>();
            var urls = new Dictionary<string, string>();
            var codes = new Dictionary<string, int>();
            int documentCode = 0;
            var navigation = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();

            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationHandler =
                (s, e) => navigation.TrySetResult(e);
            core.NavigationCompleted += navigationHandler;

            // These Network.* events arrive only after Network.enable is called below; the
            // handlers are attached first so that no early request is missed.
            var requestWillBeSent = core.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
            var responseReceived = core.GetDevToolsProtocolEventReceiver("Network.responseReceived");
            var loadingFailed = core.GetDevToolsProtocolEventReceiver("Network.loadingFailed");
            var loadingFinished = core.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> onRequest = (s, e) =>
            {
                var data = Json.Read(e.ParameterObjectAsJson);
                var type = Text(data, "type");
                var id = Text(data, "requestId");
                var request = (Dictionary<string, object>)data["request"];
                Uri uri;
                // Only documents, scripts and stylesheets from the service's own hosts (exact name
                // or a subdomain) are tracked; third-party requests are ignored.
                if (!Uri.TryCreate(Convert.ToString(request["url"]), UriKind.Absolute, out uri) ||
                    !DpiConfiguration.DiscordHosts.Any(h => uri.Host == h || uri.Host.EndsWith(
                        "." + h, StringComparison.OrdinalIgnoreCase))) return;
                if (type == "Document" || type == "Script" || type == "Stylesheet")
                {
                    resources[id] = uri.Host + " / " + type;
                    urls[id] = uri.AbsoluteUri;
                    pending.Add(id);
                }
            };
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> onResponse = (s, e) =>
            {
                var data = Json.Read(e.ParameterObjectAsJson);
                var id = Convert.ToString(data["requestId"]);
                var type = Convert.ToString(data["type"]);
                // Responses to requests that are not tracked are skipped, so resources and urls
                // always hold this id when indexed below.
                if (!resources.ContainsKey(id)) return;
                var response = (Dictionary<string, object>)data["response"];
                int status = Convert.ToInt32(response["status"]);
                codes[id] = status;
                if (type == "Document") documentCode = status;
                // Errors are keyed by URL, so a repeat of the same URL replaces the old entry.
                // Status 200–399 adds no error, but only 2xx is counted later in onFinish.
                if (status < 200 || status >= 400) errors[urls[id]] = resources[id] + ": HTTP " + status;
            };
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> onFailure = (s, e) =>
            {
                var data = Json.Read(e.ParameterObjectAsJson);
                var id = Convert.ToString(data["requestId"]);
                if (resources.ContainsKey(id)) { pending.Remove(id); errors[urls[id]] = resources[id] + ": " +
                    Convert.ToString(data["errorText"]); }
            };
            // A finished load with a 2xx status clears any earlier error for its URL and, if it is
            // a script, counts toward success. A 304, for example, adds no error but does not
            // count as a loaded script.
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> onFinish = (s, e) =>
            {
                var data = Json.Read(e.ParameterObjectAsJson);
                var id = Convert.ToString(data["requestId"]);
                if (!resources.ContainsKey(id)) return;
                pending.Remove(id);
                int status;
                if (codes.TryGetValue(id, out status) && status >= 200 && status < 300)
                {
                    errors.Remove(urls[id]);
                    if (resources[id].EndsWith(" / Script", StringComparison.Ordinal)) scripts.Add(id);
                }
            };
            requestWillBeSent.DevToolsProtocolEventReceived += onRequest;
            responseReceived.DevToolsProtocolEventReceived += onResponse;
            loadingFailed.DevToolsProtocolEventReceived += onFailure;
            loadingFinished.DevToolsProtocolEventReceived += onFinish;
            try
            {
                await Wait(core.CallDevToolsProtocolMethodAsync("Network.enable", "{}"), token);
                core.Navigate("https://discord.com/app");
                using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    budget.CancelAfter(timeoutMs);
                    try
                    {
                        bool reloaded = false;
                        while (true)
                        {
                            var raw = await Wait(core.ExecuteScriptAsync(
                                "(()=>{const p=document.querySelector('input[type=password]')," +
                                "e=document.querySelector('input[name=email]');return !!(p&&e&&" +
                                "p.getClientRects().length&&e.getClientRects().length)})()"),
                                budget.Token);
                            // Success needs all four: visible email and password fields, a 2xx
                            // document, at least one script loaded with 2xx, and no recorded
                            // errors.
                            if (raw == "true" && documentCode >= 200 && documentCode < 300 && scripts.Count > 0 && errors.Count == 0)
                                return new DpiCheck { Host = "discord.com", Success = true,
                                    Detail = "Chromium /app: HTTP " + documentCode + ", scripts=" + scripts.Count +
                                    "; форма входа отрисована" };
                            // The retry happens only once; reloaded stops a second reset even if
                            // the error comes back.
                            if (!reloaded && errors.Values.Any(e =>
                                e.Contains("ERR_CERT_VERIFIER_CHANGED")))
                            {
                                // A certificate-verifier change aborts the load; retry once.
                                await Task.Delay(1500, budget.Token);
                                reloaded = true;
                                // All tracking state is reset so errors and scripts from the
                                // aborted load cannot affect the reloaded page; documentCode is
                                // left as it was.
                                errors.Clear(); pending.Clear(); resources.Clear(); urls.Clear();
                                codes.Clear(); scripts.Clear();
                                navigation = new TaskCompletionSource<
                                    CoreWebView2NavigationCompletedEventArgs>();
                                core.Reload();
                            }
                            // A failed navigation ends the probe early with the browser's error
                            // status and up to four resource errors.
                            if (navigation.Task.IsCompleted && !navigation.Task.Result.IsSuccess)
                                return Failure("discord.com", "/app: " + navigation.Task.Result.WebErrorStatus +
                                    "; " + string.Join("; ", errors.Values.Take(4)));
                            // Polls every 300 ms until success, failure or the per-site budget (20
                            // s from Check, 1.8 s from Fixture) runs out.
                            await Task.Delay(300, budget.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled caller token propagates as cancellation; only the per-site
                        // or overall budget running out gives the diagnostic timeout below.
                        token.ThrowIfCancellationRequested();
                        return Failure("discord.com", "/app: тайм-аут; HTTP " + documentCode + ", scripts=" + scripts.Count +
                            ", pending=" + pending.Count + "; " + string.Join("; ", errors.Values.Take(4)));
                    }
                }
            }
            finally
            {
                // Handlers are removed on every exit path so events from a later navigation in
                // this view cannot touch this call's collections.
                core.NavigationCompleted -= navigationHandler;
                requestWillBeSent.DevToolsProtocolEventReceived -= onRequest;
                responseReceived.DevToolsProtocolEventReceived -= onResponse;
                loadingFailed.DevToolsProtocolEventReceived -= onFailure;
                loadingFinished.DevToolsProtocolEventReceived -= onFinish;
            }
        }

        /// <summary>
        /// The promise settles exactly once: done guards finish, which clears the 12 s timer and
        /// closes the socket. It succeeds only if the first message is op 10 with a positive
        /// heartbeat_interval; errors, closes, bad JSON or the timer all resolve with success
        /// false.
        /// </summary>
        internal static string GatewayScript
        {
            get
            {
                return @"new Promise(resolve=>{
            let done=false, socket; const finish=(success,detail)=>{if(done)return;done=true;clearTimeout(timer);if(socket)socket.close();resolve({success,detail});};
            const timer=setTimeout(()=>finish(false,'WebSocket: timeout'),12000);
            try{socket=new WebSocket('wss://gateway.discord.gg/?v=10&encoding=json');
              socket.onmessage=e=>{try{const m=JSON.parse(e.data);finish(!!(m.op===10&&m.d&&m.d.heartbeat_interval>0),'WebSocket: Hello opcode '+m.op);}catch(_){finish(false,'WebSocket: invalid Hello');}};
              socket.onerror=()=>finish(false,'WebSocket: connection error');socket.onclose=e=>finish(false,'WebSocket: closed '+e.code);
            }catch(_){finish(false,'WebSocket: unavailable');}
        })";
            }
        }

        private static async Task<DpiCheck> Gateway(CoreWebView2 core, CancellationToken token)
        {
            // awaitPromise makes Runtime.evaluate wait for the promise, and returnByValue returns
            // the {success, detail} object as JSON instead of a remote object reference.
            var parameters = Json.Write(new {
                expression = DpiBrowserProbe.GatewayScript,
                awaitPromise = true, returnByValue = true });
            // No per-site timeout is applied here; the script's own 12 s timer and the overall
            // budget bound the wait.
            var raw = await Wait(core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", parameters), token);
            var message = Json.Read(raw);
            var result = (Dictionary<string, object>)message["result"];
            // If the evaluation throws or returns nothing, result has no value field, and the host
            // is reported as a failure instead of being indexed.
            if (!result.ContainsKey("value"))
                return Failure("gateway.discord.gg", "WebSocket: не получен результат");
            var value = (Dictionary<string, object>)result["value"];
            return new DpiCheck {
                Host = "gateway.discord.gg",
                Success = Convert.ToBoolean(value["success"]),
                Detail = "Chromium / " + Convert.ToString(value["detail"]) };
        }
    }
}
