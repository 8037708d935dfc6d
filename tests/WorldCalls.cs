// The tests' side of the service stand-in's test-only calls (stubs/Service.cs; they exist only in the world that
// stubs/run makes): mark the program's device paid, confirm a sign-in code as the Telegram bot would, read what
// reached the service, make it refuse the next requests of a kind, and publish its release.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelsaFen.Tests
{
    static class WorldCalls
    {
        static readonly HttpClient service = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("https://service.example"), Timeout = TimeSpan.FromSeconds(15) };

        // Runs on the thread pool, so a caller on a window thread does not wait on its own context.
        static object Call(HttpMethod method, string path, object body = null)
        {
            return Task.Run(async () =>
            {
                using (var request = new HttpRequestMessage(method, path))
                {
                    if (body != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                    using (var response = await service.SendAsync(request))
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(path + ": " + (int)response.StatusCode + " " + text);
                        return new JavaScriptSerializer().DeserializeObject(text);
                    }
                }
            }).Result;
        }

        /// <summary>
        /// Marks the device paid: the program's own (enrolled first when it has none yet), or the one named.
        /// </summary>
        public static void MarkPaid(string device = null)
        {
            if (device == null && ServerClient.Shared.DeviceId.Length == 0) ServerClient.Shared.EnsureIdentity(CancellationToken.None).Wait();
            Call(HttpMethod.Post, "/_world/paid", new { device = device ?? ServerClient.Shared.DeviceId });
        }

        public static void Confirm(string code) { Call(HttpMethod.Post, "/_world/confirm", new { code }); }

        /// <summary>
        /// What arrived, oldest first: heartbeat, diagnostics, error-reports (the unpacked archives),
        /// diagnostic-reports, auth-cancel, logout, downloads (path and Range of each request).
        /// </summary>
        public static List<Dictionary<string, object>> Arrived(string kind)
        {
            return ((object[])Call(HttpMethod.Get, "/_world/arrived?kind=" + Uri.EscapeDataString(kind))).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// The next count requests of that kind (diagnostic-reports or error-reports) answer 503; 0 ends a refusal.
        /// </summary>
        public static void Refuse(string kind, int count) { Call(HttpMethod.Post, "/_world/refuse", new { kind, count }); }

        /// <summary>
        /// Publishes the world's release, or takes it back (then the service has none, and no window offers it).
        /// </summary>
        public static void Publish(bool published) { Call(HttpMethod.Post, "/_world/release", new { published }); }
    }
}
