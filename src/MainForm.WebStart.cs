/*
 * Starts the built-in web interface and starts connection toggles. TryShowWebUi keeps a splash
 * over a hidden WebView2 and shuts the browser down to one https host. It serves that host's files
 * from WebBootstrap and waits for page load, a boot signal and a paint signal. It then swaps the
 * splash for the browser and pushes state every second. Any failure during startup switches to the
 * native interface. After every await it stops if the form was disposed, the lifetime token was
 * cancelled or the native interface already took over. BeginToggle runs Toggle without awaiting it
 * and turns its failures into an error state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns false only when the attempt is abandoned. It returns true when either the web
        /// interface or the native fallback is showing.
        /// </summary>
        async Task<bool> TryShowWebUi()
        {
            webReady = false;
            // Disposing an earlier timer keeps a repeated attempt from stacking a second
            // one-second state push.
            if (webTimer != null) { webTimer.Dispose(); webTimer = null; }
            PrepareStartupSplash();
            var splash = startupSplash;
            // New completion sources for each attempt, so signals left from an earlier try cannot
            // satisfy this one.
            startupReady = new TaskCompletionSource<bool>();
            startupPainted = new TaskCompletionSource<bool>();
            try
            {
                WebBootstrap.Prepare();
                // Throws when no WebView2 Runtime is installed, which sends control to the native
                // fallback before any control is created.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                web = new WebView2 {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Theme.Background,
                    Visible = false
                };
                Controls.Add(web);
                // The browser stays hidden under the splash until its page has booted and painted.
                splash.BringToFront();

                // Preview and normal runs use separate browser profiles under local application
                // data.
                string profilePath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VELSAFEN",
                    WebPreview ? "web-preview" : "web-profile");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profilePath);
                // Each await can outlive the form or lose the race to the native interface, so the
                // state is checked again afterwards.
                if (IsDisposed || lifetime.IsCancellationRequested || nativeReady) return false;
                await web.EnsureCoreWebView2Async(environment);
                if (IsDisposed || lifetime.IsCancellationRequested || nativeReady) return false;

                CoreWebView2 core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    // Allows only https on WebHost. Any other http or https link is cancelled here
                    // and opened in the default browser. All other schemes, and URIs that fail to
                    // parse, are only cancelled.
                    bool trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) &&
                        uri.Scheme == "https" &&
                        uri.Host.Equals(WebHost, StringComparison.OrdinalIgnoreCase);
                    e.Cancel = !trusted;
                    if (!trusted && uri != null &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        WindowsIntegration.OpenAddress(uri.AbsoluteUri);
                };
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
                    e.State = CoreWebView2PermissionState.Deny;
                    e.Handled = true;
                };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) {
                    e.Cancel = true;
                    e.Handled = true;
                };
                core.ProcessFailed += WebProcessFailed;
                // Requests to this origin never reach the network. The handler below answers them
                // from the bundled resources.
                core.AddWebResourceRequestedFilter(WebOrigin + "*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                    string path = new Uri(e.Request.Uri).AbsolutePath;
                    // Maps the root to index.html, and the trim turns "/app.js" into the resource
                    // key "app.js", which is served as JavaScript.
                    if (path == "/") path = "/index.html";
                    byte[] data = WebBootstrap.Bytes(path.Trim('/'));
                    string type =
                        path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "text/html; charset=utf-8" :
                        path.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ? "application/javascript; charset=utf-8" :
                        path.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? "text/css; charset=utf-8" :
                        path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml" :
                        path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? "image/x-icon" :
                        "application/octet-stream";
                    MemoryStream content = new MemoryStream(data);
                    e.Response = environment.CreateWebResourceResponse(content, 200, "OK",
                        "Content-Type: " + type + "\r\n" +
                        "Cache-Control: no-store\r\n" +
                        "X-Content-Type-Options: nosniff\r\n" +
                        "Content-Security-Policy: default-src 'self'; img-src 'self' data:; object-src 'none'; base-uri 'none'\r\n");
                };
                core.WebMessageReceived += (s, e) => WebCommandReceived(e);

                TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
                core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                    if (e.IsSuccess) ready.TrySetResult(true);
                    else ready.TrySetException(new IOException("UI navigation failed"));
                };
                core.Navigate(WebOrigin);
                // Page load gets 20 seconds. A timeout or a failed navigation both throw and end
                // in the fallback.
                if (await Task.WhenAny(ready.Task, Task.Delay(20000)) != ready.Task || !await ready.Task)
                    throw new IOException("UI load failed");
                // Something else must complete startupReady with true within another 20 seconds.
                // If the lifetime token is cancelled, the delay task wins the race, this throws,
                // and the catch returns false.
                if (await Task.WhenAny(startupReady.Task, Task.Delay(20000, lifetime.Token)) != startupReady.Task ||
                    !await startupReady.Task) throw new IOException("UI boot failed");

                if (IsDisposed || lifetime.IsCancellationRequested || nativeReady) return false;
                web.Show();
                splash.BringToFront();
                // Two animation frames pass before the page reports that it painted. The wait
                // below caps this at 750 ms, so a missing signal only delays startup.
                await core.ExecuteScriptAsync("requestAnimationFrame(()=>requestAnimationFrame(()=>rpc('uiPainted')))");
                await Task.WhenAny(startupPainted.Task, Task.Delay(750, lifetime.Token));
                // Keeps the splash up for its remaining minimum time. Cancellation throws here and
                // ends in the catch with false.
                await Task.Delay(splash.RemainingDisplayMilliseconds, lifetime.Token);
                if (IsDisposed || lifetime.IsCancellationRequested || nativeReady) return false;
                splash.Dispose();
                startupSplash = null;
                web.BringToFront();
                webReady = true;
                using (MemoryStream icon = new MemoryStream(WebBootstrap.Bytes("app.ico"))) Icon = new Icon(icon);
                webTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                // Each tick rescans the home applications and pushes the state while the window shows.
                webTimer.Tick += delegate { PushWebState(); };
                webTimer.Start();
                // Sends the state once at once, so the page does not wait for the first tick.
                WebSend("state", WebState());
                UpdateTimers();
                return true;
            }
            catch (Exception ex)
            {
                // A failure after shutdown or after the native takeover is dropped rather than
                // logged as a fallback.
                if (IsDisposed || lifetime.IsCancellationRequested || nativeReady) return false;
                AppLog.Write("Интерфейс", "Не удалось открыть интерфейс: " + ex.GetType().Name);
                ShowNativeInterface();
                return true;
            }
        }

        /// <summary>
        /// Async void with catches, so a failed toggle cannot escape as an unhandled exception.
        /// Cancellation is silent, and any other error shows a retry message.
        /// </summary>
        async void BeginToggle()
        {
            try
            {
                await Toggle();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // The form may already be closed when Toggle fails, so the state is updated only
                // on a live form.
                if (!IsDisposed) UpdateState("error", "Не удалось подключиться. Попробуйте ещё раз.");
            }
        }
    }
}
