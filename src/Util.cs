/*
 * Gathers supporting pieces of the client. DpiSelection records, for each required host, the first
 * strategy whose checks all passed. It then groups every configured host by the strategy it
 * inherits and writes each group to a host-list file that becomes one profile in the launch
 * arguments. DpiSettingsForm edits a copy of the preferences and accepts it only after a
 * serialize-and-parse round trip; Storage locks down the data folder, reads embedded resources and
 * fetches the subscription, mapping most failures to one message. ChildJob binds a helper process
 * to a kill-on-close job, SelectionPolicy picks servers from Measurement scores with hysteresis,
 * and NetworkSnapshot condenses outward-facing adapters into one sorted key.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaFen
{
    /// <summary>Records the DPI strategy that passed the checks for each required host and builds the launch arguments from it.</summary>
    internal sealed class DpiSelection
    {
        private readonly Preferences settings;
        /// <summary>
        /// Distinct host names of the check targets. Complete needs a choice for every one of them,
        /// and index 0 is the last fallback in ForHost.
        /// </summary>
        private readonly string[] required;
        /// <summary>
        /// Maps each host to its strategy, ignoring case. The first strategy recorded for a host
        /// stays until RejectFailed removes it.
        /// </summary>
        private readonly Dictionary<string, string> choices =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal DpiSelection(Preferences settings)
        {
            this.settings = settings.Clone();
            this.required = DpiConfiguration.Targets(settings)
                .Select(u => new Uri(u).Host).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Called once per tested strategy. A host takes this strategy only if it has at least one
        /// check and every one of them succeeded, and a host that already has a choice keeps it.
        /// For example, a host with checks [ok, fail] gets nothing from this call.
        /// </summary>
        internal void Record(string strategy, DpiCheck[] checks)
        {
            foreach (string host in required)
            {
                DpiCheck[] attempts = checks.Where(c => c.Host.Equals(host, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (attempts.Length > 0 && attempts.All(c => c.Success) && !choices.ContainsKey(host))
                {
                    choices.Add(host, strategy);
                }
            }
        }

        /// <summary>
        /// Re-validation pass. A host loses its choice when the checks contain no entry for it or
        /// any failing entry, which turns Complete false again.
        /// </summary>
        internal void RejectFailed(DpiCheck[] checks)
        {
            foreach (string host in required)
            {
                if (!checks.Any(c => c.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) ||
                    checks.Any(c => c.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && !c.Success))
                {
                    choices.Remove(host);
                }
            }
        }

        /// <summary>
        /// Also false when there are no targets at all. This keeps Groups, and through it ForHost,
        /// from reading required[0] of an empty array.
        /// </summary>
        internal bool Complete { get { return required.Length > 0 && required.All(choices.ContainsKey); } }
        internal string Summary
        {
            get
            {
                // Lists only hosts that have a choice, in target order, as "host — strategy name"
                // joined by semicolons.
                return string.Join("; ", required.Where(choices.ContainsKey)
                                                 .Select(h => h + " — " + DpiConfiguration.Name(choices[h])));
            }
        }

        /// <summary>
        /// True for the host itself or any of its subdomains. The leading dot stops
        /// "notexample.com" from matching "example.com".
        /// </summary>
        private static bool Under(string host, string parent)
        {
            return host.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolution order is the exact choice, then the shared YouTube and Discord hosts, then
        /// the most specific required parent domain, and finally the first target's choice. For
        /// example, with choices for example.com and a.example.com, b.a.example.com takes the
        /// strategy of a.example.com.
        /// </summary>
        private string ForHost(string host)
        {
            string strategy;
            if (choices.TryGetValue(host, out strategy))
            {
                return strategy;
            }

            // YouTube pages depend on several Google subdomains, so they share the
            // strategy chosen for the main YouTube host; Discord hosts likewise.
            if (settings.DpiYouTube && DpiConfiguration.GoogleHosts.Any(g => Under(host, g)) &&
                choices.TryGetValue("www.youtube.com", out strategy))
            {
                return strategy;
            }
            if (settings.DpiDiscord && DpiConfiguration.DiscordHosts.Any(g => Under(host, g)) &&
                choices.TryGetValue("discord.com", out strategy))
            {
                return strategy;
            }

            // Ordering by length picks the longest, and so most specific, matching parent.
            string inherited = required.Where(h => Under(host, h) && choices.ContainsKey(h))
                                       .OrderByDescending(h => h.Length)
                                       .FirstOrDefault();
            // required[0] always has a choice here, because Groups checks Complete before calling
            // this method.
            return inherited != null ? choices[inherited] : choices[required[0]];
        }

        /// <summary>
        /// Hosts sharing both strategy and label count form one group. Deeper names come first,
        /// then strategies in ordinal order, so the file numbering in Arguments is stable. For
        /// example, a.example.com (3 labels) precedes example.com (2 labels) even when both use the
        /// same strategy.
        /// </summary>
        internal Group[] Groups()
        {
            if (!Complete)
            {
                throw new InvalidOperationException("Подбор DPI ещё не завершён.");
            }

            return DpiConfiguration.Hosts(settings)
                .GroupBy(h => new { Strategy = ForHost(h), Depth = h.Split('.').Length })
                .OrderByDescending(g => g.Key.Depth)
                .ThenBy(g => g.Key.Strategy, StringComparer.Ordinal)
                .Select(g => new Group { Strategy = g.Key.Strategy, Hosts = g.ToArray() })
                .ToArray();
        }

        /// <summary>
        /// Each group's hosts go to selected-N.txt in folder, as UTF-8 without BOM, and that file's
        /// profile is appended to the capture filter. The path is added to ownedFiles before the
        /// write, so it is listed even if the write throws.
        /// </summary>
        internal string Arguments(string folder, string excludes, string runtime, ICollection<string> ownedFiles)
        {
            string arguments = DpiConfiguration.CaptureFilter(settings.DpiDiscord);
            int index = 0;
            foreach (Group group in Groups())
            {
                string path = Path.Combine(folder, "selected-" + index + ".txt");
                ownedFiles.Add(path);
                File.WriteAllLines(path, group.Hosts, new UTF8Encoding(false));
                // The post-increment compares the old value. So the first profile gets no
                // separator, every later one is preceded by --new, and index also numbers the
                // files.
                if (index++ > 0)
                {
                    arguments += " --new";
                }
                arguments += DpiConfiguration.ProfileArguments(group.Strategy, path, excludes, runtime);
            }
            // The voice profile is always appended last as its own profile, after all host groups.
            if (settings.DpiDiscord)
            {
                arguments += " --new" + DpiConfiguration.VoiceArguments(runtime);
            }
            return arguments;
        }

        internal sealed class Group { internal string Strategy; internal string[] Hosts; }
    }

    /// <summary>Dialog for choosing between VPN and a direct connection with DPI bypass.</summary>
    internal sealed class DpiSettingsForm : SettingsDialog
    {
        /// <summary>
        /// Starts as a clone of the given preferences. It is replaced only when the edited copy
        /// survives the Serialize/Parse round trip in the Apply handler.
        /// </summary>
        internal Preferences Result;

        internal DpiSettingsForm(Preferences preferences)
            : base("Режим подключения", "VPN через сервер или прямое подключение с обходом DPI.", "НАСТРОЙКИ")
        {
            Result = preferences.Clone();
            Caption("Режим", 28, 128, 180, 24, 10f, Theme.Text, true);
            ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(236, 125), Size = new Size(296, 30) };
            mode.Items.AddRange(new object[] { "VPN", "Обход DPI" });
            // Only the stored value "dpi" selects the second item; any other value shows VPN.
            mode.SelectedIndex = Result.ConnectionMode == "dpi" ? 1 : 0;
            Controls.Add(mode);

            Caption("Стратегия DPI", 28, 178, 190, 24, 10f, Theme.Text, true);
            ComboBox strategy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(236, 175), Size = new Size(296, 30) };
            // Items follow the order of Strategies, so the selected index maps straight back to a
            // strategy in the Apply handler.
            strategy.Items.AddRange(DpiConfiguration.Strategies.Select(DpiConfiguration.Name).Cast<object>().ToArray());
            strategy.SelectedIndex = Array.IndexOf(DpiConfiguration.Strategies, Result.DpiStrategy);
            Controls.Add(strategy);

            ToggleRow youtube = Toggle("YouTube", "Сайт, изображения и видеосерверы", 222, Result.DpiYouTube);
            ToggleRow discord = Toggle("Discord", "Сайт и UDP для звонков", 292, Result.DpiDiscord);

            Caption("Дополнительные домены (по одному в строке)", 28, 365, 504, 24, 9f, Theme.Text, false);
            TextBox domains = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(28, 392),
                Size = new Size(244, 100),
                Text = string.Join(Environment.NewLine, Result.DpiDomains)
            };
            Controls.Add(domains);
            TextBox excluded = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(288, 392),
                Size = new Size(244, 100),
                Text = string.Join(Environment.NewLine, Result.DpiExcludedDomains)
            };
            Controls.Add(excluded);
            domains.AccessibleName = "Дополнительные домены DPI";
            excluded.AccessibleName = "Исключения доменов DPI";
            Caption("Обрабатывать", 28, 499, 244, 22, 9f, Theme.Muted, false);
            Caption("Исключать из HTTPS / QUIC", 288, 499, 244, 22, 9f, Theme.Muted, false);

            Caption("DPI не меняет ваш IP. VPN-правила игр и приложений здесь не действуют. При подмене DNS включите безопасный DNS в Windows или браузере. Проверка HTTPS не проверяет голос и видео.", 28, 533, 504, 90, 9f, Theme.Muted, false);
            // Builds a fresh copy from the controls on every press, so a failed attempt leaves
            // Result untouched.
            Footer("Применить", delegate
            {
                try
                {
                    Preferences next = Result.Clone();
                    next.ConnectionMode = mode.SelectedIndex == 1 ? "dpi" : "vpn";
                    next.DpiStrategy = DpiConfiguration.Strategies[strategy.SelectedIndex];
                    next.DpiYouTube = youtube.Checked;
                    next.DpiDiscord = discord.Checked;
                    // Blank and whitespace-only lines are dropped. Other lines are kept as typed
                    // for Parse to check.
                    next.DpiDomains = domains.Lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    next.DpiExcludedDomains = excluded.Lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    // The round trip runs the preference validation. If it throws
                    // InvalidOperationException, the message is shown, DialogResult stays unset
                    // and Result keeps its earlier value.
                    Result = Preferences.Parse(next.Serialize(), false);
                    DialogResult = DialogResult.OK;
                }
                catch (InvalidOperationException error)
                {
                    MessageBox.Show(this, error.Message, "Настройки DPI");
                }
            });
        }
    }

    /// <summary>
    /// Per-user data folder, embedded text resources and subscription loading.
    /// </summary>
    public static class Storage
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELSAFEN");

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Creates the folder if needed, then replaces its ACL. Inheritance from the parent is
        /// switched off and inherited rules are discarded, leaving full control, inherited by
        /// subfolders and files, only for the current user, Administrators and SYSTEM.
        /// </summary>
        public static void Prepare()
        {
            Directory.CreateDirectory(Folder);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // No Windows ACLs here: the owner alone keeps access, as with chmod 700.
                if (chmod(Folder, 0x1C0) != 0) throw new IOException("Не удалось закрыть доступ к папке " + Folder + ".");
                return;
            }
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            SecurityIdentifier[] owners = { WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) };
            foreach (SecurityIdentifier sid in owners)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }

            Directory.SetAccessControl(Folder, security);
        }

        /// <summary>
        /// Reads an embedded resource as UTF-8 and trims surrounding whitespace. The name must be
        /// the full manifest resource name; an unknown name gives a null stream, which the
        /// StreamReader constructor rejects.
        /// </summary>
        public static string Resource(string name)
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(source, Encoding.UTF8))
            {
                return reader.ReadToEnd().Trim();
            }
        }

        /// <summary>
        /// Cancellation and revoked access propagate unchanged. Any other failure becomes one
        /// generic InvalidOperationException, unless the token was cancelled meanwhile.
        /// </summary>
        public static async Task<Subscription> LoadSubscription(CancellationToken token, Action<string> status, Preferences preferences = null, bool force = false)
        {
            try
            {
                string raw = await ServerClient.Shared.Profile(token, force);
                Subscription result = Subscription.Parse(raw, true);
                // The offline flag is taken from the shared bot-access state after a successful
                // parse.
                result.Offline = BotAccess.Shared.Offline;
                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AccessRevokedException)
            {
                throw;
            }
            catch (Exception)
            {
                // A failure caused by cancellation surfaces as OperationCanceledException rather
                // than the generic connection message.
                token.ThrowIfCancellationRequested();
                throw new InvalidOperationException("Не удалось подключиться. Проверьте интернет и попробуйте ещё раз.");
            }
        }
    }
/// <summary>Ties helper processes to a kill-on-close Windows Job object.</summary>
    internal sealed class ChildJob : IDisposable
    {
        /// <summary>
        /// Zero when no job is open, so Dispose can be called more than once.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// These layouts mirror the native extended-limit structure field by field.
        /// Marshal.SizeOf(limits) is passed as its size, so fields must keep their order and types.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long ProcessTime, JobTime;
            public uint Flags;
            public UIntPtr MinWorkingSet, MaxWorkingSet;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            /// <summary>
            /// The native IO_COUNTERS block; only its size and position matter here.
            /// </summary>
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(
            IntPtr job, int infoClass, ref ExtendedLimits limits, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// If creating the job, setting its limits or assigning the process fails, the handle is
        /// closed and the constructor throws. So every constructed instance holds a job containing
        /// the process. With the kill-on-close flag, Windows ends the job's processes once its last
        /// handle closes, which Dispose does for the handle held here.
        /// </summary>
        public ChildJob(Process process)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // No job objects here: the process is kept and killed on Dispose or when this
                // program exits, as closing the job would do.
                child = process;
                AppDomain.CurrentDomain.ProcessExit += KillChild;
                return;
            }
            handle = CreateJobObject(IntPtr.Zero, null);
            ExtendedLimits limits = new ExtendedLimits();
            limits.Basic.Flags = (uint)0x2000; // JOB_OBJECT_KILL_ON_JOB_CLOSE
            if (handle == IntPtr.Zero ||
                !SetInformationJobObject(handle, 9 /* ExtendedLimitInformation */,
                    ref limits, (uint)Marshal.SizeOf(limits)) ||
                !AssignProcessToJobObject(handle, process.Handle))
            {
                // Closes a handle that CreateJobObject may already have opened before the failure
                // is thrown.
                Dispose();
                throw new InvalidOperationException("Не удалось включить защиту от зависшего VPN-процесса.");
            }
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
                handle = IntPtr.Zero;
            }
            if (child != null)
            {
                AppDomain.CurrentDomain.ProcessExit -= KillChild;
                KillChild(null, EventArgs.Empty);
                child = null;
            }
        }

        /// <summary>
        /// Off Windows only: the process this instance stands for; null once disposed.
        /// </summary>
        private Process child;

        private void KillChild(object sender, EventArgs e)
        {
            try { if (!child.HasExited) child.Kill(); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    public sealed class Measurement
    {
        public string Tag;
        internal string Country;
        public int Milliseconds;
        public int Jitter;
        public int Failed;
        public int LoadPenalty;
        public int HistoryPenalty;
        /// <summary>
        /// Lower is better. For example, 120 ms with jitter 30, one failure and no penalties gives
        /// 120 + 15 + 1000 = 1135, so one failure outweighs most latency gaps.
        /// </summary>
        public int Score { get { return Milliseconds + Jitter / 2 + Failed * 1000 + LoadPenalty + HistoryPenalty; } }
    }

    /// <summary>Pure server selector: short tests and hysteresis prevent flapping between similar endpoints.</summary>
    public sealed class SelectionPolicy
    {
        private DateTime lastSwitch = DateTime.MinValue; // First dial is not a switch.
        /// <summary>
        /// Tag of the server that last beat the current one by the margin, and how many consecutive
        /// Choose calls it has done so.
        /// </summary>
        private string challenger;
        private int confirmations;

        internal string Challenger { get { return challenger; } }

        /// <summary>
        /// Marks the time of a connect so that the next switch has to wait five minutes from now.
        /// </summary>
        public void Connected(DateTime now) { lastSwitch = now; challenger = null; confirmations = 0; }

        /// <summary>
        /// Ties in score are broken by tag, so equal inputs give the same pick. If the current
        /// server is absent from the samples, the best one is returned at once and counted as a
        /// switch.
        /// </summary>
        public Measurement Choose(IList<Measurement> samples, string current, DateTime now)
        {
            Measurement best = samples.OrderBy(m => m.Score).ThenBy(m => m.Tag).FirstOrDefault();
            // Empty samples give null and leave the state unchanged.
            if (best == null) { return null; }
            Measurement selected = samples.FirstOrDefault(m => m.Tag == current);
            if (selected == null)
            {
                challenger = null;
                confirmations = 0;
                lastSwitch = now;
                return best;
            }
            // A switch needs a gain of at least max(40 ms, a fifth of the current score). For
            // example, current 300 and best 250: the margin is 60, the gain is 50, so the current
            // server is kept.
            if (best.Tag == current || selected.Score - best.Score < Math.Max(40, selected.Score / 5))
            {
                challenger = null;
                confirmations = 0;
                return selected;
            }
            // A different best server restarts the count at 1 rather than continuing the old
            // challenger's count.
            confirmations = challenger == best.Tag ? confirmations + 1 : 1;
            challenger = best.Tag;
            // The switch needs two consecutive wins by the same challenger and at least five
            // minutes since the last switch or connect. For example, current 300 and best 200 win
            // twice, but the current server is still kept if it connected three minutes ago.
            if (confirmations < 2 || now - lastSwitch < TimeSpan.FromMinutes(5))
            {
                return selected;
            }
            lastSwitch = now;
            challenger = null;
            confirmations = 0;
            return best;
        }
    }

    internal static class NetworkSnapshot
    {
        /// <summary>
        /// Joins one key per adapter that is up, not loopback, and has a real gateway. Sorting
        /// makes the result independent of the order in which adapters are enumerated.
        /// </summary>
        public static string Read()
        {
            List<string> rows = new List<string>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The adapter with this fixed name is skipped along with down and loopback
                // adapters, so it never enters the snapshot.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    adapter.Name == "VELSAFEN")
                {
                    continue;
                }
                IPInterfaceProperties properties = adapter.GetIPProperties();
                if (!properties.GatewayAddresses.Any(g =>
                        !g.Address.Equals(IPAddress.Any) &&
                        !g.Address.Equals(IPAddress.IPv6Any)))
                {
                    continue; // No gateway means it cannot reach the outside world.
                }
                rows.Add(ConnectionStability.InterfaceKey(
                    adapter.Id,
                    properties.UnicastAddresses.Select(a => a.Address),
                    properties.GatewayAddresses.Select(a => a.Address),
                    properties.DnsAddresses));
            }
            return string.Join("|", rows.OrderBy(v => v));
        }
    }
}
