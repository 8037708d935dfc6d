/*
 * Decides whether a Windows process is a game, where its traffic should go, and what an in-game
 * overlay shows and when. Identify is the shared test: user overlay lists first, then hard-coded
 * skip lists, a built-in catalogue, install folders found by RefreshLibraries, and finally window
 * hints. RefreshLibraries rebuilds a cached list of store installs at most every five minutes, and
 * every instance method that reads that list calls it first. RoutingRules and RoutedDirectly turn
 * the same lists into tunnel-bypass rules and a yes/no answer, and Detect inspects a window for
 * the overlay. OverlayStatus supplies the overlay texts and OverlaySchedule decides when to show
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VelsaFen {
    /// <summary>
    /// Holds the cached library list and its refresh time as instance state, while the list-based
    /// checks are static and take the libraries as a parameter.
    /// </summary>
    internal sealed class GameDetector {
        /// <summary>
        /// Compares only the file name, case-insensitively, so the same helper executable matches
        /// from any folder.
        /// </summary>
        internal static bool IsSupportingProcess(string path) {
            return SupportingProcesses.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Win32 imports used by Detect to map a window to its process, image path, client area,
        /// title and class.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] static extern IntPtr ForegroundWindow();
        /// <summary>
        /// Off Windows no desktop reader exists (Xvfb has no window manager), so no window is in the
        /// foreground and Detect finds none.
        /// </summary>
        internal static IntPtr GetForegroundWindow() { return Environment.OSVersion.Platform == PlatformID.Win32NT ? ForegroundWindow() : IntPtr.Zero; }
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder value, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder value, int size);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder value, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Catalogue keyed by executable file name, case-insensitive; both keys and values feed
        /// RoutingRules and Identify.
        /// </summary>
        static readonly Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase){
            {"TslGame.exe","PUBG: BATTLEGROUNDS"},{"cs2.exe","Counter-Strike 2"},{"dota2.exe","Dota 2"},
            {"overwatch.exe","Overwatch"},{"minecraft.windows.exe","Minecraft"},{"robloxplayerbeta.exe","Roblox"},
            {"league of legends.exe","League of Legends"},{"valorant-win64-shipping.exe","VALORANT"},
            {"fortniteclient-win64-shipping.exe","Fortnite"},{"gta5.exe","Grand Theft Auto V"},{"gta5_enhanced.exe","Grand Theft Auto V"},
            {"rdr2.exe","Red Dead Redemption 2"},{"rustclient.exe","Rust"},{"r5apex.exe","Apex Legends"},
            {"wow.exe","World of Warcraft"}};
        /// <summary>
        /// Helper processes that Identify never reports as games but that RoutedDirectly and
        /// RoutingRules still send past the tunnel.
        /// </summary>
        internal static readonly string[] SupportingProcesses = new[]{"ExecPubg.exe","TslGame_BE.exe","TslGame_ZK.exe"};
        /// <summary>
        /// Executables inside a game folder that must never count as games; RoutingRules also
        /// inverts a rule built from this set.
        /// </summary>
        static readonly HashSet<string> notGames = new HashSet<string>(new[]{
            "velsafen.exe","velsafen.check.exe","sing-box.exe","xray.exe","explorer.exe","chrome.exe","msedge.exe",
            "firefox.exe","opera.exe","browser.exe","discord.exe","discordptb.exe","discordcanary.exe",
            "telegram.exe","steam.exe","steamwebhelper.exe","epicgameslauncher.exe","epicwebhelper.exe",
            "riotclientservices.exe","riotclientux.exe","battle.net.exe","ubisoftconnect.exe","eadesktop.exe",
            "origin.exe","blender.exe","unity.exe","unrealeditor.exe","code.exe","obs64.exe","wallpaper64.exe",
            "wallpaper32.exe","cmd.exe","powershell.exe","pwsh.exe","python.exe","node.exe","vlc.exe","applicationframehost.exe"},StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt in place by RefreshLibraries; refreshed starts at DateTime.MinValue, so the
        /// first call always scans.
        /// </summary>
        readonly List<GameLibrary> libraries = new List<GameLibrary>();
        DateTime refreshed;

        /// <summary>
        /// A separator is appended after trimming, so a directory C:\G matches C:\G\x.exe but not
        /// C:\Games\x.exe.
        /// </summary>
        internal static bool IsWithin(string path, string directory) {
            return path.StartsWith(directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a display name or null; null means not a game. The first rule that decides wins,
        /// so user choices outrank every built-in list.
        /// </summary>
        internal static string Identify(string path, string windowTitle, string windowClass, Preferences settings,
                                        IEnumerable<GameLibrary> installed, bool engineFiles = false) {
            // Exclusion is checked before the overlay list, so a path in both is rejected.
            if (settings.OverlayExcluded.Contains(path, StringComparer.OrdinalIgnoreCase)) return null;
            if (settings.OverlayGames.Contains(path, StringComparer.OrdinalIgnoreCase)) {
                return Path.GetFileNameWithoutExtension(path);
            }
            string file = Path.GetFileName(path);
            // Launchers, crash reporters and uninstallers are rejected by name fragment even
            // inside a game folder.
            if (IsSupportingProcess(path) || notGames.Contains(file) || file.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) >= 0 ||
                file.IndexOf("crash", StringComparison.OrdinalIgnoreCase) >= 0 || file.StartsWith("unins", StringComparison.OrdinalIgnoreCase)) return null;
            string catalog; if (known.TryGetValue(file, out catalog)) return catalog;
            // The longest matching install folder wins, so an install nested inside another is
            // credited to the inner title.
            GameLibrary library = installed.Where(x => IsWithin(path, x.Directory))
                .OrderByDescending(x => x.Directory.Length).FirstOrDefault();
            if (library != null) return library.Title;
            // A java window counts only when both its title and its window class point to the
            // game, since that runtime hosts many programs.
            if (file.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase) && windowTitle.IndexOf("Minecraft", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (windowClass.StartsWith("GLFW", StringComparison.OrdinalIgnoreCase) || windowClass.IndexOf("LWJGL", StringComparison.OrdinalIgnoreCase) >= 0)) return "Minecraft";
            // Only reached for unknown executables; with engine markers it falls back to the
            // window title, or the file stem when the title is empty.
            return engineFiles ? CleanTitle(windowTitle.Length > 0 ? windowTitle : Path.GetFileNameWithoutExtension(path)) : null;
        }

        /// <summary>
        /// A null title becomes the default text; control characters are dropped and the result is
        /// cut to 70 characters.
        /// </summary>
        internal static string CleanTitle(string title) {
            return new string((title ?? "Игра").Where(c => !char.IsControl(c)).Take(70).ToArray());
        }

        /// <summary>
        /// Reads the first quoted value after a quoted key, allowing escaped characters; for a name
        /// value written as A \"B\" it returns A "B".
        /// </summary>
        internal static string VdfValue(string body, string key) {
            var m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"") : null;
        }

        /// <summary>
        /// Swallows every error per source and per file, so one unreadable manifest skips only that
        /// entry.
        /// </summary>
        void RefreshLibraries() {
            if (DateTime.UtcNow - refreshed < TimeSpan.FromMinutes(5)) return;
            refreshed = DateTime.UtcNow; libraries.Clear();
            var steamRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                // The registry root and the default Program Files folder may be the same path; the
                // case-insensitive set keeps one copy.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
                    string root = key == null ? null : key.GetValue("SteamPath") as string;
                    if (root != null) steamRoots.Add(root);
                }
            } catch {}
            steamRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            // Iterates a snapshot because newly found library paths are added to the same set
            // being read.
            foreach (string root in steamRoots.ToArray()) {
                try {
                    string file = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                    // Files of 1 MiB or more are skipped so an oversized file cannot stall the
                    // refresh.
                    if (File.Exists(file) && new FileInfo(file).Length < 1048576)
                        foreach (Match m in Regex.Matches(File.ReadAllText(file), "\"path\"\\s*\"([^\"]+)\"")) steamRoots.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                } catch {}
            }
            foreach (string root in steamRoots) {
                try {
                    string folder = Path.Combine(root, "steamapps"); if (!Directory.Exists(folder)) continue;
                    // At most 1000 manifests per library folder are read.
                    foreach (string file in Directory.EnumerateFiles(folder, "appmanifest_*.acf").Take(1000)) {
                        if (new FileInfo(file).Length > 1048576) continue;
                        string body = File.ReadAllText(file);
                        string install = VdfValue(body, "installdir"), name = VdfValue(body, "name");
                        // An install name containing a separator, a colon or equal to .. is
                        // rejected so the combined path stays inside the common folder.
                        if (install != null && name != null && install.IndexOfAny(new[] { '/', '\\', ':' }) < 0 && install != "..")
                            libraries.Add(new GameLibrary { Directory = Path.GetFullPath(Path.Combine(folder, "common", install)), Title = CleanTitle(name) });
                    }
                } catch {}
            }
            try {
                // Second store: each .item manifest is parsed as JSON, and only string
                // InstallLocation and DisplayName values are kept.
                string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (Directory.Exists(manifests)) foreach (string file in Directory.EnumerateFiles(manifests, "*.item").Take(1000)) {
                    try {
                        if (new FileInfo(file).Length > 1048576) continue;
                        Dictionary<string, object> item = Json.Read(File.ReadAllText(file));
                        object installValue, nameValue;
                        if (item.TryGetValue("InstallLocation", out installValue) && item.TryGetValue("DisplayName", out nameValue) && installValue is string && nameValue is string)
                            libraries.Add(new GameLibrary { Directory = Path.GetFullPath((string)installValue), Title = CleanTitle((string)nameValue) });
                    } catch {}
                }
            } catch {}
        }

        /// <summary>
        /// Rules are ordered: user direct games, the store client, catalogue and helper names, then
        /// library folders; auto detection off yields only the first.
        /// </summary>
        internal List<object> RoutingRules(Preferences settings) {
            RefreshLibraries(); var rules = new List<object>();
            if (settings.DirectGames.Count > 0) rules.Add(SmartRouting.ApplicationPaths(settings.DirectGames));
            if (!settings.AutoGames) return rules;
            rules.Add(Json.Obj("process_path_regex", new[] { SmartRouting.ExecutableNames(new[] { "steam.exe" }) }));
            rules.Add(Json.Obj("process_path_regex", new[] { SmartRouting.ExecutableNames(known.Keys.Concat(SupportingProcesses)) }));
            // Each library folder becomes an anchored, case-insensitive pattern for any .exe below
            // it; the folder text is passed through SmartRouting.RegexLiteral before use.
            var paths = libraries.Select(x => "(?i)^" + SmartRouting.RegexLiteral(x.Directory.TrimEnd('\\', '/')) + @"[\\/].*\.exe$").ToArray();
            // A logical and: inside a library folder, not a listed non-game, and not a launcher,
            // crash or uninstaller name, matching the checks in Identify.
            if (paths.Length > 0) rules.Add(Json.Obj("type", "logical", "mode", "and", "rules", new object[]{
                Json.Obj("process_path_regex", paths), Json.Obj("process_path_regex", new[] { SmartRouting.ExecutableNames(notGames) }, "invert", true),
                Json.Obj("process_path_regex", new[] { @"(?i)[\\/][^\\/]*(launcher|crash|unins)[^\\/]*\.exe$" }, "invert", true)}));
            return rules;
        }

        /// <summary>
        /// Precedence: a boost match or an explicit tunnel entry forces false, explicit direct
        /// entries force true, and only then does auto detection decide.
        /// </summary>
        internal bool RoutedDirectly(string path, Preferences settings) {
            if (BoostConfiguration.Matches(settings, path)) return false;
            if (settings.Applications.Contains(path, StringComparer.OrdinalIgnoreCase)) return false;
            if (settings.DirectApplications.Contains(path, StringComparer.OrdinalIgnoreCase) ||
                settings.DirectGames.Contains(path, StringComparer.OrdinalIgnoreCase)) return true;
            if (!settings.AutoGames) return false;
            if (IsSteamSession(path) || IsSupportingProcess(path)) return true;
            RefreshLibraries();
            // An empty Preferences is passed so the user's overlay lists cannot influence routing,
            // and engine markers are not consulted.
            return Identify(path, "", "", new Preferences(), libraries) != null;
        }

        internal static bool IsSteamSession(string path) {
            return Path.GetFileName(path).Equals("steam.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for explicit direct or overlay games or anything the built-in rules identify.
        /// </summary>
        internal static bool ProtectOnExit(string path, Preferences settings, IEnumerable<GameLibrary> installed) {
            return settings.DirectGames.Contains(path, StringComparer.OrdinalIgnoreCase) ||
                   settings.OverlayGames.Contains(path, StringComparer.OrdinalIgnoreCase) ||
                   Identify(path, "", "", new Preferences(), installed) != null;
        }

        internal GameTarget FindRunningGame(Preferences settings) {
            return FindRunningGame(settings, RunningApplications.Read());
        }

        internal GameTarget FindRunningGame(Preferences settings, IEnumerable<RunningApplication> applications) {
            return FindRunningGames(settings, applications).FirstOrDefault();
        }

        /// <summary>
        /// Titles fall back to the file stem, because a path kept only for being on a user list is
        /// not identified under empty Preferences.
        /// </summary>
        internal GameTarget[] FindRunningGames(Preferences settings, IEnumerable<RunningApplication> applications) {
            RefreshLibraries();
            return applications.Where(app => ProtectOnExit(app.Path, settings, libraries)).Select(app => new GameTarget {
                Path = app.Path, Title = CleanTitle(Identify(app.Path, "", "", new Preferences(), libraries) ?? Path.GetFileNameWithoutExtension(app.Path))
            }).ToArray();
        }

        /// <summary>
        /// Same test as FindRunningGames but stops at the first match.
        /// </summary>
        internal bool HasRunningGame(Preferences settings) {
            RefreshLibraries(); return RunningApplications.Read().Any(app => ProtectOnExit(app.Path, settings, libraries));
        }

        /// <summary>
        /// Returns null for a missing or minimised window, this process, an unreadable path, a
        /// client area under 260 by 140, an unidentified program, or an unreadable start time.
        /// </summary>
        public GameTarget Detect(IntPtr window, Preferences settings) {
            if (window == IntPtr.Zero || IsIconic(window)) return null;
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (pid == (uint)Process.GetCurrentProcess().Id) return null;
            // The handle is closed in the finally whether or not the path query succeeds.
            IntPtr process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero) return null;
            string path;
            try {
                int length = 32768; StringBuilder value = new StringBuilder(length);
                if (!QueryFullProcessImageName(process, 0, value, ref length)) return null;
                path = value.ToString();
            } finally { CloseHandle(process); }
            Rect bounds; Point topLeft = Point.Empty;
            // The client rectangle starts at 0,0, so Right and Bottom are its width and height;
            // ClientToScreen gives the screen position.
            if (!GetClientRect(window, out bounds) || !ClientToScreen(window, ref topLeft) ||
                bounds.Right < 260 || bounds.Bottom < 140) return null;
            StringBuilder title = new StringBuilder(256); GetWindowText(window, title, title.Capacity);
            StringBuilder className = new StringBuilder(128); GetClassName(window, className, className.Capacity);
            RefreshLibraries();
            string directory = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path);
            // Engine markers allow an unknown executable to be named from its window title: a
            // player DLL beside a stem_Data folder, or a -Win64-Shipping stem with a Content\Paks
            // folder two levels up.
            bool engine = File.Exists(Path.Combine(directory, "UnityPlayer.dll")) && Directory.Exists(Path.Combine(directory, stem + "_Data"));
            if (stem.EndsWith("-Win64-Shipping", StringComparison.OrdinalIgnoreCase)) try {
                engine |= Directory.Exists(Path.GetFullPath(Path.Combine(directory, @"..\..\Content\Paks")));
            } catch {}
            string name = Identify(path, title.ToString(), className.ToString(), settings, libraries, engine);
            if (name == null) return null;
            long started;
            // The start time makes the identity unique even when a process id is reused, for
            // example 4242 plus its start ticks.
            try { using (Process p = Process.GetProcessById((int)pid)) started = p.StartTime.ToUniversalTime().Ticks; }
            catch { return null; }
            return new GameTarget { Window = window, Path = path, Title = CleanTitle(name), Identity = Convert.ToString(pid) + ":" + started,
                Bounds = new Rectangle(topLeft.X, topLeft.Y, bounds.Right, bounds.Bottom) };
        }

        struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
    }

    /// <summary>
    /// Builds overlay texts from the current phase; any phase besides connected, busy, degraded and
    /// error reads as off.
    /// </summary>
    internal sealed class OverlayStatus {
        /// <summary>
        /// Shared instance so Route reuses one cached library list.
        /// </summary>
        static readonly GameDetector detector = new GameDetector();
        internal bool DpiMode { get { return Applied != null && Applied.ConnectionMode == "dpi"; } }
        public string NetworkState {
            get {
                if (DpiMode) {
                    return Phase == "connected" ? "Обход DPI активен" : Phase == "busy" ? "Проверяем DPI…" :
                        Phase == "degraded" ? "Проверяем доступность…" : Phase == "error" ? "DPI не подключён" : "DPI выключен";
                }
                return Phase == "connected" ? "VPN подключён" : Phase == "busy" ? "Инициализация подключения…" :
                    Phase == "degraded" ? "Проверяем соединение…" : Phase == "error" ? "Нет подключения к VPN" : "VPN выключен";
            }
        }
        public string Phase;
        public int? Delay;
        public TimeSpan Duration;
        public Preferences Applied;
        public bool BoostActive;
        /// <summary>
        /// Order matters: DPI mode and boost rules answer before the phase, and explicit tunnel
        /// apps before the routing check.
        /// </summary>
        public string Route(string gamePath) {
            if (DpiMode) return "Игра напрямую";
            if (Applied != null && BoostConfiguration.Matches(Applied, gamePath)) return BoostConfiguration.RouteStatus(Applied, BoostActive, Phase != "off");
            if (Phase == "off") return "VPN выключен";
            if (Phase == "error") return "Нет соединения";
            if (Phase == "busy") return "Подключаем VPN…";
            // The degraded phase, or any unknown one, lands here, as does a connected phase with
            // no applied settings.
            if (Phase != "connected" || Applied == null) return "Восстанавливаем связь…";
            if (Applied.Applications.Contains(gamePath, StringComparer.OrdinalIgnoreCase)) return "Игра через VPN";
            // Otherwise the route depends on RoutedDirectly, which may rescan libraries when its
            // five-minute cache has expired.
            return detector.RoutedDirectly(gamePath, Applied) ? "Игра напрямую" : "По общим правилам";
        }
        public string Detail { get {
            if (DpiMode) return NetworkState + "  ·  Игра напрямую  ·  " + (Phase == "connected" ? Duration.ToString(@"hh\:mm\:ss") : "00:00");
            string mode = Phase == "connected" ? "VPN включён" : Phase == "busy" ? "Подключаем VPN" : Phase == "degraded" ? "Проверяем VPN" : "VPN отключён";
            // Delay shows only while connected. Duration uses hours only from one hour up, so 90
            // seconds reads 01:30 and 75 minutes reads 01:15:00.
            return mode + "  ·  " + (Delay.HasValue && Phase == "connected" ? Delay + " мс" : "— мс") + "  ·  " +
                (Phase == "connected" ? Duration.ToString(Duration.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss") : "00:00");
        } }
    }

    /// <summary>
    /// Tracks each game identity so the overlay waits after first sight and repeats only when its
    /// content signature changes; times are in milliseconds.
    /// </summary>
    internal sealed class OverlaySchedule {
        internal const int InitialDelayMilliseconds = 10000;
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        /// <summary>
        /// Only the first sighting is stored. At 256 entries the oldest is evicted, and if it
        /// returns later its delay restarts.
        /// </summary>
        internal void Observe(string identity, long now) {
            if (entries.ContainsKey(identity)) return;
            if (entries.Count >= 256) entries.Remove(entries.OrderBy(x => x.Value.FirstSeen).First().Key);
            entries.Add(identity, new Entry { FirstSeen = now });
        }

        /// <summary>
        /// A keyboard request bypasses both the initial delay and the duplicate check.
        /// </summary>
        internal bool ShouldPresent(string identity, string signature, long now, bool keyboard) {
            Observe(identity, now);
            Entry entry = entries[identity];
            // Example: first seen at 0, a call at 5000 returns false; at 12000 with signature A it
            // returns true; at 13000 with A again it returns false.
            if (!keyboard && (now - entry.FirstSeen < InitialDelayMilliseconds || entry.Signature == signature)) return false;
            // Stored on every shown call, keyboard ones included, so a keyboard display also
            // suppresses an identical automatic one.
            entry.Signature = signature;
            return true;
        }

        internal void Clear() { entries.Clear(); }
        sealed class Entry { internal long FirstSeen; internal string Signature; }
    }
}
