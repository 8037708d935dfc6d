/*
 * Runs a staged connection check and passes each result line to a callback as soon as it is known.
 * The stages are: the network snapshot, a direct request that bypasses the system proxy, loading
 * the subscription and applying developer-proxy settings, and measuring a route through a
 * temporary probe core. Three sites are then fetched through that core's local authenticated
 * proxy. DiagnosticsForm starts the run once it is shown, writes every line to a read-only text
 * box and the log, and cancels the shared token when it closes or is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaFen {
    internal static class Diagnostics {
        /// <summary>
        /// Only response headers are awaited, so no body is downloaded, and any 2xx status counts
        /// as success. Every other exception, including a timeout, yields false. The exception is
        /// that a cancelled token is rethrown from the catch, which lets the caller stop the whole
        /// run.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> Reachable(System.Net.Http.HttpClient client, string url,
                                                                          System.Threading.CancellationToken token) {
            try {
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                using (var response = await client.SendAsync(
                           request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token))
                    return response.IsSuccessStatusCode;
            } catch { token.ThrowIfCancellationRequested(); return false; }
        }

        /// <summary>
        /// Each stage returns early on a blocking failure, so later stages run only after earlier
        /// ones pass.
        /// </summary>
        public static async System.Threading.Tasks.Task Run(Preferences settings, Action<string> report,
                                                            System.Threading.CancellationToken token) {
            report("Проверяем интернет и доступность сервисов…");
            // An empty snapshot ends the check before any request is sent.
            if (string.IsNullOrEmpty(NetworkSnapshot.Read())) {
                report("Нет подключения к сети. Подключитесь к Wi-Fi или проверьте кабель.");
                return;
            }
            bool directReachable;
            // UseProxy is false so the probe measures the direct path, with an 8 second limit. A
            // failure here only warns, and the checks continue.
            using (var directHandler = new System.Net.Http.HttpClientHandler { UseProxy = false })
            using (var directClient = new System.Net.Http.HttpClient(directHandler) {
                       Timeout = TimeSpan.FromSeconds(8) })
                directReachable = await Reachable(directClient, "https://www.microsoft.com/favicon.ico", token);
            report(directReachable
                ? "✓ Интернет отвечает."
                : "! Проверочный сайт не ответил. Возможны ограничения сети; продолжаем проверку VPN.");

            report("Проверяем доступ к VELSAFEN…");
            // The subscription loads with a no-op progress callback. Developer is then replaced
            // with freshly loaded settings, which overwrites the value in settings; the form
            // passes a clone for this reason.
            var sub = await Storage.LoadSubscription(token, _ => { }, settings, false);
            settings.Developer = DeveloperProxy.Load();
            // Fallback servers are added for every mode except "http".
            if (settings.Developer.Mode != "http") {
                sub = ServerChoice.WithFallbacks(sub, settings.PreferredServer);
            }
            sub = settings.Developer.Prepare(sub);
            if (settings.Developer.Enabled) {
                report("Режим разработчика: " + settings.Developer.Label);
            }
            // A copy of the proxy settings with Mode forced to "http" is prepared and started on
            // port 0 with no settings or password. The delay of tag "dev-proxy" is only reported,
            // so a silent proxy does not stop the run.
            if (settings.Developer.Mode == "browsers") {
                // Прокси для браузеров проверяется как обычный HTTP-прокси.
                using (var probe = new Core("probe", false)) {
                    var probeProxy = new DeveloperProxy {
                        Mode = "http",
                        Protocol = settings.Developer.Protocol,
                        Host = settings.Developer.Host,
                        Port = settings.Developer.Port,
                        Username = settings.Developer.Username,
                        Password = settings.Developer.Password
                    };
                    await probe.Start(probeProxy.Prepare(sub), null, false,
                                      Core.GetLocalDns(), token, 0, null, null);
                    var ms = await probe.Delay("dev-proxy", token);
                    report(ms.HasValue ? "✓ Прокси для браузеров отвечает: " + ms.Value + " мс."
                                       : "! Прокси для браузеров не отвечает.");
                }
            }
            // This line is reported whenever the steps above finished without throwing.
            report("✓ Доступ к VELSAFEN работает.");

            await CheckVpn(sub, settings, report, token);
        }

        internal static async System.Threading.Tasks.Task CheckVpn(Subscription sub, Preferences settings,
                                                                   Action<string> report,
                                                                   System.Threading.CancellationToken token) {
            // When vpnFirst is true, a route is chosen before the core starts and its tag is
            // passed to Start. Otherwise the core starts without a tag, measures a route itself,
            // and selects it under "vpn".
            bool vpnFirst = settings.Developer == null || settings.Developer.Mode == "vless";
            string localDns = Core.GetLocalDns();
            report("Проверяем соединение через VPN…");
            Measurement measured;
            if (vpnFirst) {
                measured = await XrayStartupSelection.Choose(sub, localDns, token);
                // A null choice ends the check here, before any core is started.
                if (measured == null) {
                    report("! Проверка VPN не нашла рабочего маршрута. Повторите проверку позже или попробуйте другой сервер.");
                    return;
                }
            } else {
                measured = null;
            }

            using (var core = new Core("probe", vpnFirst)) {
                // A fresh port and a 32-character hex password are created per run. The same pair
                // goes to Start and to the WebProxy below, so the local proxy is reached with the
                // credentials the core was started with.
                int port = Core.FreePort();
                string probePassword = Guid.NewGuid().ToString("N");
                await core.Start(sub, measured == null ? null : measured.Tag, false, localDns, token,
                                 port, settings, probePassword);

                if (!vpnFirst) {
                    measured = await core.Measure(sub, token);
                    if (measured != null) {
                        await core.Select(measured.Tag, token, "vpn");
                    }
                }

                // vpnDelay stays null when no route was measured, so a missing route and a silent
                // route both end with the same message.
                int? vpnDelay = null;
                if (measured != null) {
                    vpnDelay = await core.Delay(measured.Tag, token);
                }
                if (!vpnDelay.HasValue) {
                    report("! Проверочный VPN-маршрут не ответил. Попробуйте другой сервер.");
                    return;
                }
                report("✓ VPN отвечает.");

                // The loopback proxy uses the port chosen above, a fixed user name and a 10 second
                // limit.
                var proxy = new System.Net.WebProxy("http://127.0.0.1:" + port) {
                    Credentials = new System.Net.NetworkCredential("velsafen", probePassword) };
                using (var viaHandler = new System.Net.Http.HttpClientHandler {
                            UseProxy = true, Proxy = proxy })
                using (var viaClient = new System.Net.Http.HttpClient(viaHandler) {
                           Timeout = TimeSpan.FromSeconds(10) }) {
                    // probeServices and servicePaths are parallel arrays, so each name must stay
                    // at the same index as its URL.
                    string[] probeServices = { "Discord", "Telegram", "YouTube" };
                    string[] servicePaths = {
                        "https://discord.com/api/v10/gateway",
                        "https://telegram.org/",
                        "https://www.youtube.com/generate_204"
                    };
                    int passed = 0;
                    int attempted = 0;
                    // Requests run one after another, so each result appears as soon as it
                    // arrives. attempted always ends equal to the array length.
                    for (int index=0;index<probeServices.Length;index++) {
                        attempted++;
                        bool ok = await Reachable(
                            viaClient, servicePaths[index], token);
                        if (ok) passed++;
                        report((ok ? "✓ " : "! ") + probeServices[index] +
                               (ok ? " доступен через VPN." : " не ответил. Попробуйте повторить проверку позже."));
                    }
                    // For example, 2 of 3 passing gives the partial-failure summary.
                    report(passed == attempted
                        ? "Проверка завершена. Соединение и зарубежные сайты отвечают."
                        : "Проверка завершена. Часть сервисов недоступна.");
                    report("Проверка сайтов не проверяет голосовые звонки и трафик добавленных приложений.");
                }
            }
        }
    }

    internal sealed class DiagnosticsForm : Form {
        /// <summary>
        /// One token source serves the whole run and is cancelled by both closing and disposal.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancellation =
            new System.Threading.CancellationTokenSource();
        private readonly TextBox output;

        public DiagnosticsForm(Preferences settings) {
            Text = "Проверка соединения · VELSAFEN";
            ClientSize = new Size(530, 500);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(450, 400);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            output = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None,
                Font = Font
            };
            Padding = new Padding(20);
            Controls.Add(output);
            var closeButton = new ActionButton { Text = "Закрыть", Dock = DockStyle.Bottom,
                                                 Height = 40, Secondary = true };
            Controls.Add(closeButton);
            closeButton.Click += delegate { Close(); };
            // Exceptions are handled by type. Cancellation is silent, an InvalidOperationException
            // shows its own message, and any other exception shows a generic message.
            Shown += async delegate {
                try { await Diagnostics.Run(settings.Clone(), Append, cancellation.Token); }
                catch (OperationCanceledException) { }
                catch (AccessRevokedException) { Append("Доступ к VELSAFEN отключён. Обратитесь к владельцу сервиса."); }
                catch (Exception error) {
                    Append(error is InvalidOperationException
                        ? error.Message
                        : "Не удалось завершить проверку. Проверьте интернет и повторите попытку.");
                }
            };
            // Cancelling on close makes pending requests in Reachable throw instead of returning
            // false, so the run stops.
            FormClosing += delegate { cancellation.Cancel(); };
        }

        /// <summary>
        /// Every line is always logged. The text box is skipped once the form is disposing, because
        /// lines can still arrive after closing while cancellation takes effect.
        /// </summary>
        private void Append(string text) {
            AppLog.Write("Диагностика", text);
            if (!IsDisposed && !Disposing)
                output.AppendText(text + Environment.NewLine + Environment.NewLine);
        }

        protected override void Dispose(bool disposing) {
            // Cancelling here also covers a form that is disposed without going through
            // FormClosing.
            if (disposing) cancellation.Cancel();
            base.Dispose(disposing);
        }
    }
}
