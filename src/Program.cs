using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
#if !XBOOST_DRIVER_ORIGINAL
[assembly: AssemblyVersion("2.5.13.0")]
#endif

namespace VelsaFen
{
    internal sealed class AutoRoutePicker
    {
        internal static string Exit(BoostEndpoint e)
        {
            if (!string.IsNullOrEmpty(e.ExitId))
            {
                return e.ExitId;
            }
            return e.Id;
        }

        internal static bool MatchesExit(BoostEndpoint e, string exit)
        {
            if (!string.IsNullOrEmpty(exit))
            {
                return Exit(e) == exit;
            }
            return e.AutomaticEligible;
        }

        internal static bool Eligible(BoostEndpoint e, string exit)
        {
            return e.Ready && e.ProbePort == 19119 && MatchesExit(e, exit);
        }

        internal static bool IsExit(BoostEndpoint e, string exit)
        {
            return e.Id == exit && string.IsNullOrEmpty(e.EntryId) && Exit(e) == e.Id;
        }

        internal static AutoRouteChoice[] Rank(IEnumerable<AutoRouteChoice> choices, string previous)
        {
            List<AutoRouteChoice> sorted = choices.Where(
                c => c.Sample.Usable).OrderBy(
                c => c.Score).ThenBy(
                c => string.IsNullOrEmpty(c.Endpoint.EntryId) ? 0 : 1).ThenBy(
                c => c.Endpoint.Id, StringComparer.Ordinal).ToList();
            if (sorted.Count > 1)
            {
                AutoRouteChoice previousChoice = sorted.FirstOrDefault(
                    c => c.Endpoint.Id == previous && c.Score <=
                    sorted[0].Score + Math.Max(8.0, sorted[0].Score * 0.08));
                if (previousChoice != null)
                {
                    sorted.Remove(previousChoice);
                    sorted.Insert(0, previousChoice);
                }
            }
            return sorted.ToArray();
        }

        internal static async Task<AutoRouteChoice[]> Select(BoostConfiguration config, string exit,
            string[] targets, string previous, Func<BoostEndpoint, int, int, int, CancellationToken, Task<BoostPathSample>> measure,
            Func<BoostEndpoint, string, CancellationToken, Task<GameTargetSample>> targetProbe,
            Action<string> progress, CancellationToken token, bool multipath = false, bool quick = false)
        {
            BoostEndpoint[] eligible = config.Endpoints.Where(
                e => Eligible(e, exit)).ToArray();
            bool pinned = !string.IsNullOrEmpty(exit);
            if (pinned && !config.Endpoints.Any(e => IsExit(e, exit)))
            {
                throw new InvalidOperationException("Выбранный выход недоступен. Обновите серверы.");
            }
            if (eligible.Length == 0)
            {
                throw new InvalidOperationException(pinned
                    ? "Нет доступных маршрутов к выбранному выходу."
                    : "Нет доступных зарубежных маршрутов для автоподбора.");
            }
            BoostEndpoint[] direct = config.Endpoints.Where(
                e => e.Ready && e.ProbePort == 19119 && string.IsNullOrEmpty(e.EntryId)).ToArray();
            var measured = new ConcurrentDictionary<string, BoostPathSample>();
            int tested = 0;
            using (var gate = new SemaphoreSlim(4))
            {
                Func<BoostEndpoint, int, int, Task> probe = async delegate(BoostEndpoint e, int count, int spacing)
                {
                    await gate.WaitAsync(token);
                    try
                    {
                        BoostPathSample s;
                        try
                        {
                            s = await measure(e, count, quick && count < 10 ? 700 : 1000, spacing, token);
                        }
                        catch
                        {
                            token.ThrowIfCancellationRequested();
                            s = BoostPathSample.From(e.Id, new List<double>(), count);
                        }
                        measured[e.Id] = s;
                        Interlocked.Increment(ref tested);
                        progress("Сравниваем маршруты · проверено " + tested);
                    }
                    finally { gate.Release(); }
                };
                int initial = quick ? 4 : 5;
                progress(pinned ? "Сравниваем пути к выбранному выходу…" : "Проверяем ближайшие серверы…");
                await Task.WhenAll((pinned ? eligible : direct).Select(e => probe(e, initial, 0)));

                BoostEndpoint[] entryNodes = direct.Where(e => measured.ContainsKey(e.Id) && measured[e.Id].Usable).OrderBy(e => measured[e.Id].Cost).ToArray();
                if (!pinned && entryNodes.Length == 0)
                {
                    throw new InvalidOperationException("Серверы не ответили. Проверьте интернет и повторите автоподбор.");
                }
                var remaining = new List<BoostEndpoint>();
                foreach (var group in eligible.GroupBy(Exit))
                {
                    if (!group.Any(e => measured.ContainsKey(e.Id) && measured[e.Id].Usable))
                    {
                        BoostEndpoint n = entryNodes.Select(node => group.FirstOrDefault(e => e.EntryId == node.Id)).FirstOrDefault(e => e != null);
                        if (n != null)
                        {
                            remaining.Add(n);
                        }
                    }
                }
                await Task.WhenAll((quick ? remaining.Take(3) : remaining).Select(e => probe(e, initial, 0)));
                BoostEndpoint[] reachable = eligible.Where(e => measured.ContainsKey(e.Id) && measured[e.Id].Usable).ToArray();
                Dictionary<string, BoostEndpoint> exitPaths = reachable.GroupBy(Exit, StringComparer.Ordinal)
                    .Select(g => g.OrderBy(e => measured[e.Id].Cost).First()).ToDictionary(e => Exit(e), StringComparer.Ordinal);
                if (quick && !pinned)
                {
                    exitPaths = exitPaths.OrderBy(p => measured[p.Value.Id].Cost).Take(3).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                }
                if (exitPaths.Count == 0)
                {
                    throw new InvalidOperationException(pinned ? "Пути к выбранному выходу не ответили. Повторите проверку или выберите другой выход." : "Рабочий зарубежный маршрут не найден. Повторите проверку или выберите путь вручную.");
                }

                // Measure the destination leg of the same online services the
                // player will use, through the best endpoint of each exit.
                // Ping alone says nothing reliable about a game lobby leg.
                var legs = new Dictionary<string, ConcurrentDictionary<string, GameTargetSample>>();
                string[] validTargets = (targets ?? new string[0]).Where(GameRouteMemory.PublicAddress)
                    .Distinct().Take(3).ToArray();
                if (validTargets.Length > 0)
                {
                    progress("Проверяем направления этой игры…");
                    foreach (var path in exitPaths) legs[path.Key] = new ConcurrentDictionary<string, GameTargetSample>();
                    Func<KeyValuePair<string, BoostEndpoint>, string, Task> measureTarget = async delegate(KeyValuePair<string, BoostEndpoint> pair, string address)
                    {
                        await gate.WaitAsync(token);
                        try
                        {
                            GameTargetSample sample;
                            try { sample = await targetProbe(pair.Value, address, token); }
                            catch { token.ThrowIfCancellationRequested(); sample = new GameTargetSample { Target = address, Loss = 100 }; }
                            legs[pair.Key][address] = sample;
                        }
                        finally { gate.Release(); }
                    };
                    await Task.WhenAll(exitPaths.SelectMany(pair => validTargets.Select(address => measureTarget(pair, address))));
                }
                string common = validTargets.OrderByDescending(ip => legs.Count(p => p.Value.ContainsKey(ip) && p.Value[ip].Delay.HasValue && p.Value[ip].Loss <= 50)).FirstOrDefault();
                int commonHealthy = common == null ? 0 :
                    legs.Count(p => p.Value[common].Delay.HasValue && p.Value[common].Loss <= 50);
                if (commonHealthy < Math.Min(2, exitPaths.Count)) common = null;
                Func<BoostEndpoint, int?> leg = delegate(BoostEndpoint e)
                {
                    return common != null && legs.ContainsKey(Exit(e)) && legs[Exit(e)][common].Delay.HasValue && legs[Exit(e)][common].Loss <= 50 ? legs[Exit(e)][common].Delay : (int?)null;
                };
                Func<BoostEndpoint, bool> comparable = e => common == null || leg(e).HasValue;
                double incumbent = exitPaths.Values.Where(comparable).Min(e => measured[e.Id].Cost + (leg(e) ?? 0));
                var fastEntries = new HashSet<string>(entryNodes.Where(e => measured[e.Id].Delay <= incumbent + 40)
                    .Take(quick ? 2 : int.MaxValue).Select(e => e.Id));
                BoostEndpoint[] full = eligible.Where(
                    e => !quick || pinned || exitPaths.ContainsKey(Exit(e))).ToArray();
                full = full.Where(e => comparable(e) && (pinned ||
                    string.IsNullOrEmpty(e.EntryId) || fastEntries.Contains(e.EntryId) ||
                    e.Id == previous)).ToArray();
                await Task.WhenAll(full.Where(e => !measured.ContainsKey(e.Id)).Select(e => probe(e, initial, 0)));

                Func<BoostEndpoint, bool> hasPair = e => e.MultipathReady
                    && eligible.Where(other => other.MultipathReady
                        && other.MultipathKey == e.MultipathKey
                        && Exit(other) == Exit(e) && measured.ContainsKey(other.Id) && measured[other.Id].Usable)
                        .Select(other => other.Host)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2;
                if (multipath)
                {
                    BoostEndpoint[] dualProbes = eligible.Where(
                        e => e.MultipathReady && (!quick || pinned || exitPaths.ContainsKey(Exit(e))))
                        .GroupBy(Exit).Where(g => !hasPair(g.First()))
                        .SelectMany(g => entryNodes.Select(node => g.FirstOrDefault(e => e.EntryId == node.Id && !measured.ContainsKey(e.Id)))
                            .Where(e => e != null).Take(2)).ToArray();
                    await Task.WhenAll(dualProbes.Select(e => probe(e, initial, 0)));
                    full = full.Concat(dualProbes.Where(comparable)).Distinct().ToArray();
                }
                AutoRouteChoice[] first = full.Where(e => measured.ContainsKey(e.Id)).Select(e =>
                    new AutoRouteChoice { Endpoint = e, Sample = measured[e.Id], GameLeg = leg(e), Target = common, Tested = tested }).ToArray();
                AutoRouteChoice[] dual = multipath ? Rank(first.Where(c => hasPair(c.Endpoint)), previous) : new AutoRouteChoice[0];
                AutoRouteChoice[] ranked = dual.Length > 0 ? dual : Rank(first, previous);
                AutoRouteChoice[] finalists = ranked.Take(3).ToArray();
                if (finalists.Length == 0)
                {
                    throw new InvalidOperationException("Не найден достаточно стабильный маршрут. Повторите проверку или выберите сервер вручную.");
                }
                progress("Повторно проверяем лучшие маршруты…");
                await Task.WhenAll(finalists.Select(c => probe(c.Endpoint, 10, 75)));
                AutoRouteChoice[] confirmed = Rank(finalists.Select(c => new AutoRouteChoice
                {
                    Endpoint = c.Endpoint,
                    Sample = measured[c.Endpoint.Id],
                    GameLeg = leg(c.Endpoint),
                    Target = common,
                    Tested = tested
                }), previous);
                if (confirmed.Length == 0)
                {
                    throw new InvalidOperationException("Лучшие маршруты не прошли повторную проверку. Попробуйте ещё раз.");
                }
                token.ThrowIfCancellationRequested();
                return confirmed;
            }
        }
    }

}

namespace VelsaFen
{
    /// <summary>
    /// The start: WebBootstrap.Setup before anything resolves WebView2, then the switches, one
    /// running instance (a loopback port held open; a second start asks the first to show its
    /// window), the crash hooks and the main window.
    /// </summary>
    internal static class Program
    {
        private const int InstancePort = 48171;

        [STAThread]
        private static void Main(string[] args)
        {
            WebBootstrap.Setup();
            Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args)
        {
            bool preview = args.Contains("--preview");
            bool startup = args.Contains("--startup"), resume = args.Contains("--resume");
            bool updatedOff = args.Contains("--updated-off");
            // WebView2 exists only on Windows; elsewhere the native interface runs at once.
            bool simpleUi = args.Contains("--simple-ui") || Environment.OSVersion.Platform != PlatformID.Win32NT;
            TcpListener instance = null;
            if (!preview)
            {
                instance = new TcpListener(IPAddress.Loopback, InstancePort);
                try { instance.Start(); }
                catch (SocketException)
                {
                    try
                    {
                        using (TcpClient first = new TcpClient())
                        {
                            first.Connect(IPAddress.Loopback, InstancePort);
                            first.GetStream().Write(new byte[] { (byte)'s' }, 0, 1);
                        }
                    }
                    catch (SocketException) { }
                    return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (sender, e) => Crashed(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Crashed(e.ExceptionObject as Exception);
            using (MainForm form = new MainForm(preview, startup, resume, updatedOff, simpleUi))
            {
                if (instance != null)
                    ListenForSecondStart(instance, form);
                Application.Run(form);
            }
            if (instance != null)
                instance.Stop();
        }

        /// <summary>
        /// Each connection from a later start brings the running window forward.
        /// </summary>
        private static async void ListenForSecondStart(TcpListener instance, MainForm form)
        {
            while (true)
            {
                try
                {
                    using (TcpClient next = await instance.AcceptTcpClientAsync())
                        if (!form.IsDisposed && form.IsHandleCreated)
                            form.BeginInvoke(new Action(form.ShowWindow));
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                catch (InvalidOperationException) { return; }
            }
        }

        private static void Crashed(Exception exception)
        {
            if (exception == null)
                return;
            try { AppLog.WriteException("Программа", exception); } catch { }
            try { ErrorReports.Record("app_crash"); } catch { }
        }
    }
}
