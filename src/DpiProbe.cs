/*
 * Probes each target URL over every adapter in turn and stops at the first adapter whose HTTP/1.1
 * request over TLS 1.2 returns a 2xx or 3xx status line. Each attempt runs the DNS, TCP, TLS and
 * HTTP stages under one shared 12-second limit. The stage variable records where an attempt
 * failed, so the DpiCheck detail names that stage. The settings-level Check runs all native probes
 * in parallel with an optional browser probe and joins their results.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
internal static class DpiProbe {
    /// <summary>
    /// Attaches a continuation that reads the exception of an abandoned task, so its fault counts
    /// as observed.
    /// </summary>
    static void ObserveFault(Task task) { task.ContinueWith(t => { var ignore = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
	internal static async Task<IPAddress> Resolve(string host, CancellationToken token) {
        var task = Dns.GetHostAddressesAsync(host);
        var cancelled = new TaskCompletionSource<bool>();
        // The DNS lookup takes no token here, so cancellation is raced against it through a
        // completion source, and the lookup itself keeps running.
        using(token.Register(() => cancelled.TrySetResult(true))) {
            var done = await Task.WhenAny(task, cancelled.Task);
            if(done != task) { ObserveFault(task); token.ThrowIfCancellationRequested(); }
            var addresses = await task; token.ThrowIfCancellationRequested();
            // Takes the first IPv4 address that is not in SyntheticAddresses, not loopback and not
            // 0.0.0.0. An empty or fully filtered list throws InvalidOperationException, which
            // Check records as a DNS-stage failure.
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !SyntheticAddresses.Contains(a.ToString()) && !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any)) ?? throw new InvalidOperationException("Нет обычного IPv4-адреса. Проверьте DNS Windows и завершение предыдущего VPN");
        }
    }
	/// <summary>
	/// Accepts only an HTTP/1.0 or HTTP/1.1 status line with a code from 200 to 399. For example,
	/// "HTTP/1.1 301 Moved" passes, while "HTTP/1.1 403 Forbidden" and null fail.
	/// </summary>
	internal static bool HttpSuccess(string line) { var parts = (line ?? "").Split(' '); if(parts.Length < 2 || (parts[0] != "HTTP/1.1" && parts[0] != "HTTP/1.0")) return false; int code; return int.TryParse(parts[1], out code) && code >= 200 && code < 400; }
	internal static async Task<DpiCheck> Check(Uri uri, DirectLatency.Adapter[] adapters, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // This default detail survives only when the adapter list is empty; otherwise each failed
        // adapter overwrites it, so the last failure is reported.
        var check = new DpiCheck { Host = uri.Host, Detail = "Сеть: нет физического IPv4-адаптера с шлюзом" };
        foreach(var adapter in adapters) {
            var stage = "DNS"; var source = "";
            using(var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                // One 12-second budget covers all four stages for this adapter, and cancelling the
                // outer token also cancels it.
                timeout.CancelAfter(12000);
                try {
                    var ip = await Resolve(uri.Host, timeout.Token); source = " (" + ip + ")"; stage = "TCP";
                    using(var socket = DirectLatency.Bound(adapter, SocketType.Stream, ProtocolType.Tcp))
                    using(timeout.Token.Register(delegate { socket.Close(); })) {
                        await Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, ip, uri.Port, null);
                        stage = "TLS";
                        using(var stream = new NetworkStream(socket, false))
                        using(var tls = new SslStream(stream, false)) {
                            // Sends no client certificates, allows only TLS 1.2 and checks
                            // certificate revocation.
                            await tls.AuthenticateAsClientAsync(uri.Host, new System.Security.Cryptography.X509Certificates.X509CertificateCollection(), SslProtocols.Tls12, true);
                            stage = "HTTP";
                            var request = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nConnection: close\r\nUser-Agent: VELSAFEN-DPI-check\r\n\r\n");
                            await tls.WriteAsync(request, 0, request.Length, timeout.Token);
                            var response = new StringBuilder(); var one = new byte[1]; int count;
                            // Reads one byte at a time up to the first line feed, capped at 1024
                            // characters, so only the status line is consumed.
                            while(response.Length < 1024) {
                                count = await tls.ReadAsync(one, 0, 1, timeout.Token);
                                if(count == 0) throw new IOException("Сервер закрыл соединение до HTTP-ответа");
                                if(one[0] == 10) break;
                                response.Append((char)one[0]);
                            }
                            // A non-success status is recorded, but the loop moves on to the next
                            // adapter; only a success returns early.
                            var line = response.ToString().TrimEnd('\r'); check.Success = HttpSuccess(line); check.Detail = line + source; if(check.Success) return check;
                        }
                    }
                }
                catch(Exception e) {
                    // Cancelling the outer token escapes as OperationCanceledException instead of
                    // being recorded as a failure.
                    token.ThrowIfCancellationRequested();
                    // Only network, TLS, address-selection and cancellation-type errors are
                    // recorded; any other exception propagates.
                    if(!(e is IOException || e is SocketException || e is AuthenticationException || e is InvalidOperationException || e is OperationCanceledException || e is ObjectDisposedException)) throw;
                    // When the linked source has fired, a timeout message replaces the exception
                    // text, since closing the socket raises an unrelated error.
                    check.Detail = stage + source + ": " + (timeout.IsCancellationRequested ? "тайм-аут (12 с)" : e.GetBaseException().Message);
                }
            }
        }
        return check;
    }
	internal static async Task<DpiCheck[]> Check(Preferences settings, CancellationToken token, bool browser = true) {
        token.ThrowIfCancellationRequested();
        var adapters = await Task.Run(() => DirectLatency.Adapters(), token);
        // When DpiDiscord is on, hosts handled by DpiBrowserProbe are removed from the native
        // list.
        var urls = DpiConfiguration.Targets(settings).Where(url => !settings.DpiDiscord || !DpiBrowserProbe.Hosts.Contains(new Uri(url).Host)).ToList();
        // When browser probing is off, a Discord gateway URL is checked natively instead, unless
        // discord.com is excluded.
        if(settings.DpiDiscord && !browser && !DpiConfiguration.Excluded("discord.com", settings)) urls.Add("https://discord.com/api/v10/gateway");
        var native = Task.WhenAll(urls.Select(url => Check(new Uri(url), adapters, token)));
        var browsers = settings.DpiDiscord && browser ? DpiBrowserProbe.Check(settings, token, false) : Task.FromResult(new DpiCheck[0]);
        // Native results come first, followed by the browser results.
        await Task.WhenAll(native, browsers); return native.Result.Concat(browsers.Result).ToArray();
    }
}}
