/*
 * Probes the public exit address and country by running curl.exe through the local tunnel port,
 * and holds the optional upstream proxy settings that the connection code applies.
 * ExitAddressProbe tries each trace URL in turn and returns the first reply that passes the given
 * parser. DeveloperProxy validates its fields, then either rewrites the subscription (proxy
 * instead of the tunnel, or proxy chained before every node) or adds per-browser routing rules.
 * Its settings are stored per user with DPAPI. DeviceLimitForm is a fixed informational dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelsaFen
{
    internal static class ExitAddressProbe
    {
        /// <summary>
        /// Turns a trace or plain-text reply into a public IP string, or null. A multi-line body is
        /// scanned for "ip=" lines and the last one wins; a single-line body is taken as the
        /// address itself. Oversized input over 4096 characters is rejected before any parsing.
        /// </summary>
        internal static string Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 4096) return null;
            string value = text.Trim();
            if (value.Contains("\n"))
            {
                value = null;
                foreach (string line in text.Split('\n'))
                    if (line.StartsWith("ip=", StringComparison.Ordinal))
                        value = line.Substring(3).Trim();
            }
            System.Net.IPAddress address;
            if (value == null || !System.Net.IPAddress.TryParse(value, out address)
                || System.Net.IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal
                || address.IsIPv6Multicast || address.IsIPv6SiteLocal)
                return null;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            byte[] bytes = address.GetAddressBytes();
            // Rejects this-network, private (10/8, 172.16/12, 192.168/16), loopback, link-local
            // 169.254/16, shared 100.64/10, and everything from 224 upward. None of these can be a
            // real public exit address.
            if (bytes.Length == 4 && (bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127
                || bytes[0] >= 224 || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
                || SyntheticAddresses.Contains(address.ToString()))) return null;
            // For IPv6, the unspecified address and the fc00::/7 unique-local block are rejected.
            // The 0xfe mask keeps the top seven bits, so both fc and fd match.
            if (bytes.Length == 16 && (address.Equals(System.Net.IPAddress.IPv6Any)
                || (bytes[0] & 0xfe) == 0xfc || SyntheticAddresses.Contains(address.ToString())))
                return null;
            return address.ToString();
        }

        /// <summary>
        /// Address lookup; the first URL that yields a parseable public address wins, otherwise
        /// null.
        /// </summary>
        internal static Task<string> Fetch(int port, string password, CancellationToken token)
        {
            return Fetch(port, password, token, new[] {
                "https://www.cloudflare.com/cdn-cgi/trace", "https://api.ipify.org"}, Parse);
        }
        /// <summary>
        /// Country lookup uses the same loop with a different parser on trace endpoints.
        /// </summary>
        internal static Task<string> Country(int port, string password, CancellationToken token)
        {
            return Fetch(port, password, token, new[] {
                "https://1.1.1.1/cdn-cgi/trace", "https://www.cloudflare.com/cdn-cgi/trace"},
                BoostReserve.TraceCountry);
        }

        /// <summary>
        /// Carries the body out of the probe callback alongside the attempt result.
        /// </summary>
        private sealed class Reply { internal string Body; internal HttpsProbe.Attempt Attempt; }
        /// <summary>
        /// Tries URLs in order, giving each an HttpsProbe.Run budget of 5000. The callback stores
        /// the body in a captured local, so after Run returns the local holds the body of the last
        /// attempt made. Only a successful 2xx reply is parsed. Any failure moves on to the next
        /// URL, except cancellation, which is rethrown from the catch.
        /// </summary>
        private static async Task<string> Fetch(int port, string password, CancellationToken token,
            string[] urls, Func<string, string> parse)
        {
            foreach (string candidate in urls)
            {
                string body = null;
                try
                {
                    HttpsProbe.Attempt attempt = await HttpsProbe.Run(async (bestEffort, remaining, ct) =>
                    {
                        Reply reply = await Read(port, password, candidate, bestEffort, remaining, ct);
                        body = reply.Body;
                        return reply.Attempt;
                    }, 5000, token);
                    token.ThrowIfCancellationRequested();
                    if (attempt.Success && attempt.HttpCode.StartsWith("2"))
                    {
                        string value = parse(body);
                        if (value != null) return value;
                    }
                }
                catch { token.ThrowIfCancellationRequested(); }
            }
            return null;
        }

        /// <summary>
        /// Runs curl on a pool thread so the blocking WaitForExit polling does not tie up the
        /// caller.
        /// </summary>
        private static Task<Reply> Read(int port, string password, string url, bool bestEffort, int ms,
            CancellationToken token)
        {
            return Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                // Swaps the discard-output arguments for ones that print the body, capped at 4096
                // bytes, followed by a newline and the status line. This relies on Arguments
                // emitting that exact fragment; otherwise the string is left unchanged.
                string args = HttpsProbe.Arguments(port, password, url, bestEffort, ms, false)
                    .Replace("-o " + HttpsProbe.Discard + " -w \"%{http_code}|%{time_total}\"",
                        "--max-filesize 4096 -w \"\\n%{http_code}|%{time_total}\"");
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(HttpsProbe.Curl, args)
                    { UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true };
                    process.Start();
                    // Both pipes are drained asynchronously before waiting. This prevents curl
                    // from blocking on a full output buffer while this code waits for it to exit.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> errors = process.StandardError.ReadToEndAsync();
                    try
                    {
                        while (!process.WaitForExit(50)) token.ThrowIfCancellationRequested();
                        token.ThrowIfCancellationRequested();
                        string raw = await output;
                        int splitIndex = raw.LastIndexOf('\n');
                        Reply reply = new Reply
                        {
                            Body = splitIndex < 0 ? null : raw.Substring(0, splitIndex)
                        };
                        int code = process.ExitCode;
                        string status = splitIndex < 0 ? raw : raw.Substring(splitIndex + 1);
                        string errorText = await errors;
                        reply.Attempt = HttpsProbe.ParseOutput(code, status, errorText);
                        return reply;
                    }
                    finally
                    {
                        // Reached while curl is still running, only when cancellation threw above.
                        // The process is killed so it does not outlive the probe, and kill errors
                        // are ignored.
                        if (!process.HasExited)
                            try { process.Kill(); process.WaitForExit(1000); }
                            catch { }
                    }
                }
            }, token);
        }
    }

    /// <summary>
    /// Upstream proxy settings. Mode is one of vless, http, chain or browsers, and only vless means
    /// the proxy is off. The public setters let JavaScriptSerializer and Json.Write round-trip the
    /// object.
    /// </summary>
    internal sealed class DeveloperProxy
    {
        public string Mode { get; set; }
        public string Protocol { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string[] Browsers { get; set; }
        public Dictionary<string, ProxyEndpoint> Endpoints { get; set; }
        /// <summary>
        /// Defaults are proxy off, HTTP on port 8080, and a preset list of browser executables.
        /// </summary>
        public DeveloperProxy()
        {
            Mode = "vless";
            Protocol = "http";
            Host = "";
            Port = 8080;
            Username = Password = "";
            Browsers = new[] { "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe",
                "browser.exe", "vivaldi.exe", "thorium.exe", "librewolf.exe" };
        }
        internal bool Enabled { get { return Mode != "vless"; } }
        internal string ProtocolName { get { return Protocol == "socks5" ? "SOCKS5" : "HTTP"; } }
        internal string Label
        {
            get
            {
                if (Mode == "http") return ProtocolName + "-прокси вместо VLESS";
                if (Mode == "chain") return ProtocolName + "-прокси → VLESS";
                if (Mode == "browsers") return "Браузеры — " + ProtocolName + ", приложения — VLESS";
                return "Обычный VLESS";
            }
        }
        /// <summary>
        /// Normalises fields in place as well as checking them: it trims Host, turns null
        /// credentials into empty strings, and lowercases and deduplicates Browsers. Prepare and
        /// Save rely on this. Host and port are only enforced when a proxy mode is active.
        /// </summary>
        internal void Validate()
        {
            if (!new[] { "vless", "http", "chain", "browsers" }.Contains(Mode))
                throw new InvalidOperationException("Выберите режим подключения.");
            if (Protocol != "http" && Protocol != "socks5")
                throw new InvalidOperationException("Выберите протокол HTTP или SOCKS5.");
            Host = (Host ?? "").Trim();
            Username = Username ?? ""; Password = Password ?? "";
            if (Enabled && (Uri.CheckHostName(Host) == UriHostNameType.Unknown || Host.Length > 253
                || Port < 1 || Port > 65535))
                throw new InvalidOperationException("Укажите адрес прокси без http:// и порт от 1 до 65535.");
            // A colon in the username is refused, since it would split a user:password pair.
            if (Username.Length > 256 || Password.Length > 1024 || Username.Contains(":")
                || Username.Any(char.IsControl) || Password.Any(char.IsControl))
                throw new InvalidOperationException("Проверьте логин и пароль прокси.");
            // SOCKS5 username/password authentication stores each length in one byte. Hence the
            // 255-byte UTF-8 limit, and both fields must be given or both left empty.
            if (Protocol == "socks5" && (Encoding.UTF8.GetByteCount(Username) > 255
                || Encoding.UTF8.GetByteCount(Password) > 255
                || (string.IsNullOrEmpty(Username) != string.IsNullOrEmpty(Password))))
                throw new InvalidOperationException(
                    "Для SOCKS5 укажите логин и пароль вместе (до 255 байт каждый) либо оставьте оба пустыми.");
            Browsers = (Browsers ?? new string[0]).Select(x => (x ?? "").Trim().ToLowerInvariant())
                .Where(x => x.Length > 0).Distinct().ToArray();
            // Entries must be bare .exe names; a path fails the regex. The client's own and core
            // executables are refused, so their traffic can never be routed to the browser proxy.
            if (Browsers.Length > 30 || Browsers.Any(x =>
                !Regex.IsMatch(x, @"^[a-z0-9_.-]+\.exe$") || x == "sing-box.exe" || x == "xray.exe"
                || x == "velsafen.exe"))
                throw new InvalidOperationException("Укажите имена браузеров, например chrome.exe, без пути.");
            if (Mode == "browsers" && Browsers.Length == 0)
                throw new InvalidOperationException("Добавьте хотя бы один браузер.");
        }
        /// <summary>
        /// Builds the proxy outbound as a JSON-style map under the given tag. SOCKS5 maps to type
        /// "socks" plus an explicit version "5".
        /// </summary>
        internal Dictionary<string, object> Outbound(string tag)
        {
            var value = Json.Obj("type", Protocol == "socks5" ? "socks" : "http", "tag", tag,
                "server", Host, "server_port", Port, "username", Username, "password", Password,
                "connect_timeout", "10s");
            if (Protocol == "socks5") value["version"] = "5";
            return value;
        }
        /// <summary>
        /// Mode http discards the subscription and returns a single node tagged "dev-proxy". Mode
        /// chain deep-copies every node and sets detour to "dev-proxy", so the tunnel connection
        /// goes out through the proxy. Other modes return the source unchanged.
        /// </summary>
        internal Subscription Prepare(Subscription source)
        {
            Validate();
            if (Mode == "http") return new Subscription { Nodes = new List<Node> { new Node {
                Name = ProtocolName + "-прокси", Tag = "dev-proxy", Outbound = Outbound("dev-proxy") } } };
            if (Mode != "chain") return source;
            Subscription result = new Subscription { Excluded = source.Excluded, Unsupported = source.Unsupported };
            foreach (Node node in source.Nodes)
            {
                // The JSON round-trip makes an independent copy, so setting detour never alters
                // the caller's nodes.
                var outbound = Json.Read(Json.Write(node.Outbound));
                outbound["detour"] = "dev-proxy";
                result.Nodes.Add(new Node { Name = node.Name, Tag = node.Tag, Outbound = outbound });
            }
            return result;
        }
        /// <summary>
        /// Only acts in browsers mode. Matching browser processes are routed to the
        /// "dev-browser-proxy" outbound.
        /// </summary>
        internal void AddBrowserRoutes(List<object> rules)
        {
            if (Mode != "browsers") return;
            string processes = SmartRouting.ExecutableNames(Browsers);
            // An HTTP proxy carries only TCP, so for HTTP a UDP reject rule for the browsers is
            // added ahead of the route rule.
            if (Protocol == "http")
                rules.Add(Json.Obj("process_path_regex", new[] { processes },
                    "network", "udp", "action", "reject"));
            rules.Add(Json.Obj("process_path_regex", new[] { processes },
                "action", "route", "outbound", "dev-browser-proxy"));
        }

        /// <summary>
        /// Keeps the current endpoint under its protocol key, so switching between HTTP and SOCKS5
        /// keeps each one's last host and credentials.
        /// </summary>
        internal void Remember()
        {
            if (Endpoints == null) Endpoints = new Dictionary<string, ProxyEndpoint>();
            Endpoints[Protocol] = new ProxyEndpoint { Host = Host, Port = Port, Username = Username, Password = Password };
        }
        /// <summary>
        /// Settings for display with every password blanked and replaced by a HasPassword flag. It
        /// calls Remember first, so the current endpoint is included and Endpoints is never null.
        /// </summary>
        internal object PublicView()
        {
            Remember();
            return new { Mode, Protocol, Host, Port, Username, Password = "", HasPassword = !string.IsNullOrEmpty(Password), Browsers, Endpoints = Endpoints.Where(x => x.Key == "http" || x.Key == "socks5").ToDictionary(x => x.Key, x => x.Value.PublicView()) };
        }
        internal static DeveloperProxy Parse(string json)
        {
            // A null result, for example from JSON "null", is turned into a settings error;
            // otherwise the result is validated before return.
            var value = new JavaScriptSerializer().Deserialize<DeveloperProxy>(json);
            if (value == null) throw new InvalidOperationException("Проверьте настройки прокси.");
            value.Validate(); return value;
        }

        private static string FilePath { get { return Path.Combine(Storage.Folder, "developer-proxy.bin"); } }
        /// <summary>
        /// With no file the defaults are returned, meaning proxy off. Any failure to decrypt,
        /// decode or validate becomes one generic error.
        /// </summary>
        internal static DeveloperProxy Load()
        {
            if (!File.Exists(FilePath)) return new DeveloperProxy();
            try { return Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))); }
            catch { throw new InvalidOperationException("Не удалось прочитать настройки режима разработчика. Сохраните их заново при выключенном VPN."); }
        }
        /// <summary>
        /// Writes the encrypted JSON, passwords included, to a uniquely named temporary file. It
        /// then replaces or moves it into place, so a failed write leaves the previous file intact.
        /// The finally block removes the temporary file if it is still there.
        /// </summary>
        internal void Save()
        {
            Validate(); Remember(); Storage.Prepare();
            string temporary = FilePath + "." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(this)), null, DataProtectionScope.CurrentUser));
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null); else File.Move(temporary, FilePath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// One remembered host, port and credentials set per protocol.
    /// </summary>
    internal sealed class ProxyEndpoint
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        internal object PublicView()
        {
            return new { Host, Port, Username, Password = "", HasPassword = !string.IsNullOrEmpty(Password) };
        }
    }

    internal sealed class DeviceLimitForm : SettingsDialog
    {
        /// <summary>
        /// With preview set, a fixed sample line replaces the live device text; an empty live text
        /// falls back to a prompt.
        /// </summary>
        internal DeviceLimitForm(bool preview = false)
            : base("Лимит устройств", "Сервер временно ограничил подключения из вашей сети.", "ПОДКЛЮЧЕНИЕ")
        {
            ClientSize = new Size(560, 420);
            string devices = preview ? "До 4 устройств · +1 бесплатно за VELSAFEN"
                : BotAccess.Shared.DeviceText;
            Caption(devices.Length > 0 ? devices : "Проверьте доступ в Telegram", 28, 142, 504,
                38, 12f, Theme.Mint, true);
            Caption("Отключите VPN на одном из других устройств.\nЕсли нужны " +
                "дополнительные места, откройте Telegram.", 28, 192, 504, 58, 10f, Theme.Text, false);
            Caption("Ограничение может сохраняться до 30 минут, даже после\nосвобождения места. " +
                "VELSAFEN автоматически повторит подключение.\n\nЛимит учитывается по сетевым " +
                "адресам: это не всегда\nсовпадает с количеством физических устройств.",
                28, 258, 504, 90, 9f, Theme.Muted, false);
            ActionButton open = ButtonAt("Открыть Telegram", 28, 364, 310, false);
            // Errors while opening the link are shown in a message box rather than escaping the
            // click handler.
            open.Click += (_, __) => {
                try { TelegramLink.Open(BotAccess.Shared.BotUrl); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "VELSAFEN"); }
            };
            ActionButton ok = ButtonAt("Понятно", 352, 364, 180, true);
            // The same button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with OK.
            ok.DialogResult = DialogResult.OK; CancelButton = ok; AcceptButton = ok;
        }
    }
}
