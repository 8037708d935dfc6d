/*
 * Tries a download directly first, then through the tunnel's local HTTP proxy, which is published
 * here for other code to read. Set and Clear hold a lock and tie the proxy to the instance that
 * registered it. An earlier instance clearing late therefore cannot remove a newer proxy.
 * WithFallback reports each attempt's outcome through the callback.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    internal static class CatalogTransport {
        private static readonly object sync = new object();
        private static object owner;
        private static WebProxy proxy;
        internal static void Set(object instance, int port, string password) {
            lock (sync) {
                owner = instance;
                proxy = new WebProxy("http://127.0.0.1:" + port) { Credentials = new NetworkCredential("velsafen", password) };
            }
        }
        internal static void Clear(object instance) {
            lock (sync) if (ReferenceEquals(owner, instance)) { owner = null; proxy = null; }
        }
        internal static WebProxy Current { get { lock (sync) return proxy; } }

        /// <summary>
        /// Cancellation is checked after each failure, so a cancelled download rethrows without
        /// trying the tunnel or reporting a reason. When vpn is null, the direct error is rethrown
        /// unchanged.
        /// </summary>
        internal static async Task<string> WithFallback(Func<Task<string>> direct, Func<Task<string>> vpn, CancellationToken token, Action<string> report) {
            try {
                var result = await direct();
                report("напрямую: загружено");
                return result;
            } catch (Exception first) {
                token.ThrowIfCancellationRequested();
                report("напрямую: " + Reason(first));
                if (vpn == null) throw;
            }
            token.ThrowIfCancellationRequested();
            try {
                var result = await vpn();
                report("через VPN: загружено");
                return result;
            } catch (Exception fallback) {
                token.ThrowIfCancellationRequested();
                report("через VPN: " + Reason(fallback));
                throw;
            }
        }

        /// <summary>
        /// An HttpClient timeout surfaces as TaskCanceledException, hence the timeout text. Other
        /// unknown errors fall back to the exception type name.
        /// </summary>
        internal static string Reason(Exception ex) {
            if (ex is TaskCanceledException) return "тайм-аут";
            if (ex is HttpRequestException) return "ошибка HTTP, DNS или TLS";
            return ex.GetType().Name;
        }
    }
}
