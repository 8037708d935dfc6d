// The VPN jobs inside the world (stubs/run), through the main window as the program joins it: connect, disconnect,
// reconnect after a save, the servers, a node going down, the route check, the connection check and the support
// report's tunnel checks, and the refusal of an unpaid device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static VelsaFen.Tests.MainFormTests;

namespace VelsaFen.Tests
{
    [Collection("MainForm")]
    public class ConnectTests
    {
        static readonly Dictionary<string, object> world = Json.Read(File.ReadAllText(Environment.GetEnvironmentVariable("STUBS_WORLD") ?? "world.json"));

        /// <summary>
        /// MainFormTests.OnWindow with this run's device signed in (the test confirms the code as the bot) and paid,
        /// default settings, and the start settled on its interface.
        /// </summary>
        static void OnWindow(Func<MainForm, Task> body)
        {
            if (!BotAccess.Shared.Allowed)
            {
                var token = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
                Storage.Prepare();
                Assert.Equal("complete", WorldCalls.SignIn(token));
                WorldCalls.MarkPaid();
                Assert.True(BotAccess.Shared.EnsureConnectionAccess(token).Result, BotAccess.Shared.Message);
            }
            // Each job starts from the program's default settings (other tests leave theirs, e.g. auto-recovery off).
            new Preferences().Save();
            MainFormTests.OnWindow(async form =>
            {
                Assert.True(await Until(() => form.NativeReady, 20));
                await body(form);
                return true;
            });
        }

        static async Task<Dictionary<string, object>> WebJson(MainForm form, string action, object payload = null) => Json.Read(Json.Write(await Web(form, action, payload)));

        // The world's address of a server name, and the world's country of an address.
        static string Address(string name) => Items(world["nodes"]).Where(n => (string)n["name"] == name).Select(n => (string)n["address"]).FirstOrDefault();

        static string Country(string address) => ((Dictionary<string, object>)world["countries"]).TryGetValue(address ?? "", out var c) ? (string)c : "";

        static string Phase(MainForm form) => Field<string>(form, "phase");

        // Waits for "connected" with the exit address looked up, which must be the current server's address.
        static async Task<VpnController> Connected(MainForm form, int seconds = 30)
        {
            Assert.True(await Until(() => Phase(form) == "connected" && Field<string>(form, "exitAddress") != null, seconds), "phase " + Phase(form) + ": " + Field<Label>(form, "description").Text);
            var vpn = Field<VpnController>(form, "vpn");
            Assert.Equal(Address(vpn.CurrentServerName), Field<string>(form, "exitAddress"));
            return vpn;
        }

        static async Task<VpnController> Connect(MainForm form)
        {
            await Web(form, "toggle");
            return await Connected(form);
        }

        // A reconnect the program asked for: the phase leaves "connected" and comes back with a fresh exit lookup.
        static async Task<VpnController> Reconnected(MainForm form)
        {
            Assert.True(await Until(() => Phase(form) != "connected", 20), "no reconnect");
            return await Connected(form);
        }

        static async Task Disconnect(MainForm form)
        {
            await Web(form, "toggle");
            Assert.True(await Until(() => Phase(form) == "off" && !Field<bool>(form, "stopping"), 20), "phase " + Phase(form));
        }

        [Fact]
        public void ConnectReachesTheChosenNodesExitAndDisconnectKeepsTheRouterOnDirect()
        {
            OnWindow(async form =>
            {
                var vpn = await Connect(form);
                string exit = Field<string>(form, "exitAddress");
                Assert.Equal(ServerChoice.ExitCountry(vpn.CurrentServerName), Country(exit));
                var router = Field<RoutingGuard>(vpn, "guard");
                await Disconnect(form);
                Assert.Same(router, Field<RoutingGuard>(vpn, "guard"));
                Assert.True(router.Alive && !router.VpnEnabled);
                // The router's traffic now leaves from the user's own address.
                Assert.Equal((string)((Dictionary<string, object>)world["adapter"])["address"], await router.ExitAddress(CancellationToken.None));
            });
        }

        [Fact]
        public void SavedSettingsReconnect()
        {
            OnWindow(async form =>
            {
                await Connect(form);
                var next = await WebJson(form, "preferences");
                next["VpnDomains"] = new[] { "example.com" };
                await Web(form, "save", next);
                await Reconnected(form);
                Assert.Contains("example.com", Field<Preferences>(form, "preferences").VpnDomains);
            });
        }

        [Fact]
        public void ServersArePingedAndAnotherChoiceMovesTheExit()
        {
            OnWindow(async form =>
            {
                var vpn = await Connect(form);
                var servers = Items((await WebJson(form, "servers"))["nodes"]).ToList();
                Assert.Equal(Items(world["nodes"]).Select(n => (string)n["name"]).OrderBy(n => n), servers.Select(s => (string)s["name"]).OrderBy(n => n));
                await Web(form, "pingServers");
                var pings = Field<Dictionary<string, int?>>(form, "directPings");
                Assert.All(servers, s => Assert.True(pings[(string)s["id"]] > 0, (string)s["name"] + " has no TCP ping"));
                var other = servers.First(s => (string)s["name"] != vpn.CurrentServerName);
                await Web(form, "selectServer", new Dictionary<string, object> { ["id"] = other["id"] });
                vpn = await Reconnected(form);
                Assert.Equal((string)other["name"], vpn.CurrentServerName);
            });
        }

        static void Ip(string args)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false })) ip.WaitForExit();
        }

        [Fact]
        public void ANodeTakenDownIsLeftForAnother()
        {
            OnWindow(async form =>
            {
                await Connect(form);
                string down = Field<string>(form, "exitAddress");
                await WithNodeDown(down, async () =>
                {
                    Assert.True(await Until(() => Phase(form) == "connected" && Field<string>(form, "exitAddress") != null && Field<string>(form, "exitAddress") != down, 40), "phase " + Phase(form) + ": " + Field<Label>(form, "description").Text);
                    var vpn = Field<VpnController>(form, "vpn");
                    Assert.True(vpn.OnReserve || Field<string>(form, "exitAddress") == Address(vpn.CurrentServerName));
                });
            });
        }

        [Fact]
        public void AServerThatDoesNotAnswerHasNoPingAndTheProcessLivesOn()
        {
            var node = Items(world["nodes"]).First();
            WithNodeDown((string)node["address"], async () =>
            {
                // A process of its own: the test host lives through an exception on a pool thread, the program does not.
                using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + new Uri(typeof(ConnectTests).Assembly.CodeBase).LocalPath + "\" " + node["address"] + " " + node["port"]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var error = run.StandardError.ReadToEndAsync();
                    string output = await run.StandardOutput.ReadToEndAsync();
                    run.WaitForExit();
                    Assert.True(run.ExitCode == 0, await error);
                    Assert.Equal("none", output.Trim());
                }
            }).Wait();
        }

        // The test above's process: measures the node's direct TCP ping, then lives on while the unanswered connects,
        // still pending when their waits ended, end after their sockets close. Prints "none" when there is no sample.
        public static int Main(string[] args)
        {
            var node = new Node { Name = args[0], Outbound = new Dictionary<string, object> { ["server"] = args[0], ["server_port"] = int.Parse(args[1]) } };
            int? ms = DirectLatency.Measure(node, DirectLatency.Adapters(), CancellationToken.None);
            Thread.Sleep(5000);
            Console.WriteLine(ms?.ToString() ?? "none");
            return 0;
        }

        // Runs body with the node's address taken out of the world (its SYNs go unanswered), then puts it back.
        // The world keeps a local route for every address (its source the user's own); it goes with the address.
        static async Task WithNodeDown(string address, Func<Task> body)
        {
            Ip("addr del " + address + "/32 dev eth0");
            Ip("route del local " + address + " table local");
            try { await body(); }
            finally
            {
                Ip("addr add " + address + "/32 dev eth0");
                Ip("route replace local " + address + " dev eth0 table local proto kernel scope host src " + ((Dictionary<string, object>)world["adapter"])["address"]);
            }
        }

        // Opens a connection to host:443 through the router's route-check inbound and keeps it open.
        static TcpClient Hold(RoutingGuard router, string host)
        {
            var client = new TcpClient("127.0.0.1", router.DiagnosticPort);
            var s = client.GetStream();
            byte[] user = Encoding.ASCII.GetBytes("velsafen"), pass = Encoding.ASCII.GetBytes(router.Password), name = Encoding.ASCII.GetBytes(host);
            s.Write(new byte[] { 5, 1, 2 }, 0, 3);
            s.Read(new byte[2], 0, 2);
            var auth = new byte[] { 1, (byte)user.Length }.Concat(user).Concat(new[] { (byte)pass.Length }).Concat(pass).ToArray();
            s.Write(auth, 0, auth.Length);
            s.Read(new byte[2], 0, 2);
            var connect = new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name).Concat(new byte[] { 1, 187 }).ToArray();
            s.Write(connect, 0, connect.Length);
            var reply = new byte[10];
            s.Read(reply, 0, 10);
            Assert.Equal(0, reply[1]);
            return client;
        }

        static async Task<Dictionary<string, object>> LiveRoute(MainForm form, string site)
        {
            using (var held = Hold(Field<RoutingGuard>(Field<VpnController>(form, "vpn"), "guard"), site))
            {
                var result = await WebJson(form, "targetDiagnose", new Dictionary<string, object> { ["kind"] = "site", ["target"] = site, ["udp"] = true });
                Assert.All(Items(result["checks"]), c => Assert.True((string)c["status"] == "ok", c["title"] + ": " + c["detail"]));
                // The check's own probes may show up beside it: the held connection is the one from its source.
                return Items(result["connections"]).Single(c => (string)c["host"] == site && (string)c["source"] == held.Client.LocalEndPoint.ToString());
            }
        }

        [Fact]
        public void RouteCheckShowsTheLiveRouteAndAppliesARule()
        {
            OnWindow(async form =>
            {
                await Connect(form);
                var live = await LiveRoute(form, "telegram.org");
                Assert.Equal("vpn", live["route"]);
                await Web(form, "applyDiagnosticRoute", new Dictionary<string, object> { ["route"] = "direct" });
                await Reconnected(form);
                live = await LiveRoute(form, "telegram.org");
                Assert.Equal("direct", live["route"]);
                Assert.Contains("user-direct", (string)live["rule"]);
            });
        }

        [Fact]
        public void ConnectionCheckAndSupportReportTunnelsPass()
        {
            OnWindow(async form =>
            {
                await Connect(form);
                await Web(form, "diagnose");
                Assert.Contains("Проверка завершена. Соединение и зарубежные сайты отвечают.", Field<string>(form, "diagnosticText"));
                await Web(form, "supportDiagnose");
                Assert.Contains("✓ Отчёт получен сервером", Field<string>(form, "diagnosticText"));
                var tunnels = Field<SupportReport>(form, "pendingSupportReport").checks.Where(c => c.kind == "tunnel" || c.kind == "live_path").ToList();
                Assert.Equal(4, tunnels.Count);
                Assert.All(tunnels, c => Assert.True(c.status == "ok", c.target + ": " + c.status));
            });
        }

        [Fact]
        public void AnUnpaidDeviceIsRefusedBeforeAnyEngineStarts()
        {
            string result = FreshDevice.Run<UnpaidConnect>();
            Assert.True(result == "", result);
        }
    }

    /// <summary>
    /// Connects a fresh, unpaid device through VpnController as the program does; returns what went wrong, or "" when the
    /// connect ended in the access refusal while no engine process was ever started.
    /// </summary>
    public class UnpaidConnect : FreshDevice
    {
        protected override string Then(CancellationToken token)
        {
            var reports = new List<string>();
            var vpn = new VpnController(() => new Preferences());
            vpn.Changed += (phase, detail, delay) => { lock (reports) reports.Add(phase + ": " + detail); };
            bool engine = false;
            vpn.Connect();
            for (int i = 0; i < 600 && !reports.ToArray().Any(r => r.StartsWith("error")); i++) { engine |= EngineStarted(); Thread.Sleep(50); }
            vpn.Stop(true).Wait();
            if (engine) return "an engine was started";
            return reports.Contains("error: Доступ не оплачен. Оплатите подписку в Telegram.") ? "" : string.Join("; ", reports);
        }

        // A child of this process running a VPN engine: the router, a VPN worker or a node probe. The access requests'
        // own cores through the account relays (outbounds account-boost-*) are how the access check is reached.
        static bool EngineStarted()
        {
            string self = Process.GetCurrentProcess().Id.ToString();
            return Directory.GetDirectories("/proc").Any(d =>
            {
                try
                {
                    string stat = File.ReadAllText(d + "/stat");
                    if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] != self) return false;
                    string[] argv = File.ReadAllText(d + "/cmdline").Split('\0');
                    int config = Array.IndexOf(argv, "-c") + 1;
                    return argv.Any(a => a.EndsWith("core/xray.exe")) || argv.Any(a => a.EndsWith("core/sing-box.exe")) && config > 0 && !File.ReadAllText(argv[config]).Contains("\"account-boost-");
                }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            });
        }
    }
}
