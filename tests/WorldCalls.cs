// The tests' side of the service stand-in's test-only calls (stubs/Service.cs; they exist only in the world that
// stubs/run makes): mark the program's device paid, confirm a sign-in code as the Telegram bot would, read what
// reached the service, make it refuse the next requests of a kind, and publish its release; and a fresh device,
// signed in and never paid, in a domain of its own.
using System;
using System.Collections.Generic;
using System.IO;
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
        /// Signs the program's device in, confirming the code as the bot would; a code that does not come is asked for
        /// again, as «Новый QR-код» does. Returns the poll's last state.
        /// </summary>
        public static string SignIn(CancellationToken token)
        {
            for (int attempt = 0; ; attempt++)
                try
                {
                    var start = BotAccess.Shared.Begin(token).Result;
                    Confirm((string)start["code"]);
                    return (string)BotAccess.Shared.Poll((string)start["code"], token).Result["state"];
                }
                catch (AggregateException) when (attempt < 2) { Thread.Sleep(1000); }
        }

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

    /// <summary>
    /// A device of its own: the program's statics and data folder in an AppDomain of their own, signed in (the test
    /// confirms the code as the bot would) and never paid. Then runs on it and returns what went wrong, or "".
    /// </summary>
    public abstract class FreshDevice : MarshalByRefObject
    {
        public static string Run<T>() where T : FreshDevice
        {
            string data = Path.Combine(Environment.GetEnvironmentVariable("STUBS_RUN") ?? Path.GetTempPath(), "unpaid-" + Guid.NewGuid().ToString("N"));
            AppDomain domain = AppDomain.CreateDomain(typeof(T).Name, null, AppDomain.CurrentDomain.SetupInformation);
            try { return ((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName)).Run(data); }
            finally { AppDomain.Unload(domain); }
        }

        public string Run(string dataHome)
        {
            // Storage.Folder is fixed when code that uses it is first compiled in this domain, so the variable is
            // set here and the work runs in a method of its own.
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try { return SignIn(dataHome); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        string SignIn(string dataHome)
        {
            if (!Storage.Folder.StartsWith(dataHome)) return "the data folder is " + Storage.Folder;
            Storage.Prepare();
            var token = new CancellationTokenSource(TimeSpan.FromSeconds(120)).Token;
            // The domain's first TLS work (its code compiled again here) is done before the program's 3-second budgets.
            WorldCalls.Arrived("logout");
            string state = WorldCalls.SignIn(token);
            return state != "complete" ? "poll said " + state : Then(token);
        }

        protected abstract string Then(CancellationToken token);
    }
}
