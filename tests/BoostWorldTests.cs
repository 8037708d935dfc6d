// BOOST, the Steam library and game launch, Мультисвап, DPI, Discord repair and the home cards, run inside the world
// (stubs/run): the BOOST nodes at their addresses, the engine stand-in, xdg-open playing Steam, winws recording its
// arguments. The page's actions go through the dispatcher that WebCommandReceived runs (its replies reach no page
// here), the native BOOST dialog and the tray's «Выйти после закрытия игры» through their own controls. Each test
// makes its inputs: a Steam folder with games that are copies of /bin/sleep named *.exe, the Mono registry's
// SteamPath, a Discord install.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static VelsaFen.Tests.MainFormTests;

namespace VelsaFen.Tests
{
    /// <summary>
    /// Runs in xUnit's "MainForm" collection, so these tests never run in parallel with the others
    /// in it. They share the user profile, registry, preferences and process list.
    /// </summary>
    [Collection("MainForm")]
    public class BoostWorldTests
    {
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Casts the reply to a map, so this helper suits actions that answer with an object; list
        /// replies go through Reply.
        /// </summary>
        static async Task<Dictionary<string, object>> Web(MainForm form, string action, object payload = null) => (Dictionary<string, object>)await Reply(form, action, payload);

        /// <summary>
        /// The reply to a page message as the page would read it (JSON).
        /// </summary>
        static async Task<object> Reply(MainForm form, string action, object payload)
        {
            // Wrapping the reply in an object lets any value, lists and strings included, pass
            // through Json.Write and through Json.Read, which returns a map. Anonymous types
            // become dictionaries, as the page would see them.
            return Json.Read(Json.Write(new { reply = await MainFormTests.Web(form, action, payload) }))["reply"];
        }

        /// <summary>
        /// Calls the private WebState by reflection and round-trips it through JSON, giving the
        /// page's state without a page request.
        /// </summary>
        static Dictionary<string, object> State(MainForm form) => Json.Read(Json.Write(typeof(MainForm).GetMethod("WebState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null)));

        static Dictionary<string, object> Map(params object[] pairs)
        {
            var map = new Dictionary<string, object>();
            // Arguments alternate key and value: Map("id", "4130", "auto", false) gives two
            // entries, and a repeated key overwrites the earlier value.
            for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }

        /// <summary>
        /// The world offers a newer release: its question, a modal box that disables the other windows (a hidden one
        /// included, which Mono then will not close), is answered «Нет».
        /// </summary>
        static void DeclineUpdate()
        {
            // Copied to a list first because setting DialogResult closes the modal box, which
            // changes Application.OpenForms during enumeration. Callers run this on every poll
            // because the box can appear at any time.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Обновление VELSAFEN").ToList()) box.DialogResult = DialogResult.No;
        }

        /// <summary>
        /// A Steam folder (its library list, a manifest, the game folder with its executable, a copy of /bin/sleep,
        /// the game's launch options in the user's config) recorded as SteamPath in the user's registry, as Steam
        /// does. Returns the game's executable.
        /// </summary>
        static string SteamGame(string id, string title, string options)
        {
            string root = Path.Combine(Home, "Steam");
            string folder = Path.Combine(root, "steamapps", "common", title);
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(root, "userdata", "1", "config"));
            // libraryfolders.vdf names root as the only library, so the manifest and game folder
            // below are looked up there.
            File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + root + "\"\n\t}\n}\n");
            // The manifest ties the app id to its title and to installdir, the folder created
            // above.
            File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_" + id + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + title + "\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"" + title + "\"\n}\n");
            // The name is the title without spaces ("Launch Test Game" gives LaunchTestGame.exe);
            // Running later finds the process by this name.
            string exe = Path.Combine(folder, title.Replace(" ", "") + ".exe");
            // Copied only once per name and made executable. As a copy of /bin/sleep it runs for
            // the number of seconds it is given, so options such as 15 or 600 set how long the
            // game stays up.
            if (!File.Exists(exe)) { File.Copy("/bin/sleep", exe); Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit(); }
            // launchOptions is static and keeps every game added so far, so each rewrite of
            // localconfig.vdf below also keeps the options of earlier games.
            launchOptions[id] = options;
            File.WriteAllText(Path.Combine(root, "userdata", "1", "config", "localconfig.vdf"), "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n\t\t\t\t\"apps\"\n\t\t\t\t{\n"
                + string.Concat(launchOptions.Select(a => "\t\t\t\t\t\"" + a.Key + "\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"" + a.Value + "\"\n\t\t\t\t\t}\n"))
                + "\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
            // SteamPath in the current user's registry points the library reader at root.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam")) key.SetValue("SteamPath", root);
            // The library is read again now that the files exist, so the window sees the new game.
            SteamLibrary.Read(true);
            return exe;
        }

        static readonly Dictionary<string, string> launchOptions = new Dictionary<string, string>();

        static Process[] Running(string exe) => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));

        /// <summary>
        /// Kills each match and waits up to 2 s; errors are swallowed because the process may
        /// already be gone.
        /// </summary>
        static void Stop(string exe) { foreach (var p in Running(exe)) try { p.Kill(); p.WaitForExit(2000); } catch { } }

        /// <summary>
        /// A device signed in (the test confirms the code as the bot would) and paid, and preferences without a
        /// BOOST game.
        /// </summary>
        static void Ready()
        {
            // Sign-in is bounded to 60 seconds.
            var token = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
            // Sign-in happens only while the device is not linked; the paid mark and storage
            // preparation are repeated on every call.
            if (!BotAccess.Shared.Linked) WorldCalls.SignIn(token);
            WorldCalls.MarkPaid();
            Storage.Prepare();
            var preferences = Preferences.Load();
            // Clears the games and route and turns automatic selection on, so each test begins
            // with no BOOST game, whatever an earlier test saved.
            preferences.BoostApplications.Clear(); preferences.BoostSteamGames.Clear(); preferences.BoostRoute = ""; preferences.BoostAutoSelect = true;
            preferences.Save();
        }

        [Fact]
        public void BoostProfileListsTheRoutesAndOneIsMeasuredAndChecked()
        {
            Ready();
            // Refresh, then a probe of one direct route, then a check of one two-leg route, in
            // that order in one window.
            var results = OnWindow(async form => new[]
            {
                await Web(form, "refreshBoost"),
                await Web(form, "probeBoostRoute", Map("route", "fra")),
                await Web(form, "checkBoost", Map("route", "ams-fra"))
            }, 120);
            // Endpoints come in the world's order, with the direct routes before the two-leg ones.
            Assert.Equal(new[] { "fra", "ams", "ams-fra", "fra-ams" }, Items(results[0]["Endpoints"]).Select(e => (string)e["Id"]));
            Assert.Equal("ready", results[0]["Status"]);
            Assert.Equal(true, results[1]["udp"]);
            Assert.Equal(0, results[1]["loss"]);
            Assert.Equal(new object[] { true, true }, new[] { results[2]["tcp"], results[2]["udp"] });
            // A two-leg route is named entry then exit, so ams-fra reads Амстердам → Франкфурт.
            Assert.Equal("Амстердам → Франкфурт", results[2]["route"]);
        }

        [Fact]
        public void DiscoveredRouteIsReadyWithItsLinkHistoryAndIsApplied()
        {
            Ready();
            // All three calls share the id check-1, so readiness and apply act on the result of
            // that discovery.
            var results = OnWindow(async form => new[]
            {
                await Web(form, "discoverBoostRoute", Map("id", "check-1", "route", "ams-fra", "auto", false, "multipath", false)),
                await Web(form, "boostReadiness", Map("id", "check-1", "route", "ams-fra")),
                await Web(form, "applyBoostDiscovery", Map("id", "check-1", "route", "ams-fra"))
            }, 240);
            // With auto and multipath off, discovery stays on the named route; it reports entry
            // ams and exit fra, with tcp and udp both open.
            Assert.Equal(new object[] { "ams-fra", "ams", "fra", true, true }, new[] { "route", "entry", "exit", "tcp", "udp" }.Select(k => results[0][k]));
            Assert.Equal(true, results[1]["available"]);
            Assert.Equal(40, results[1]["received"]);
            Assert.NotNull(results[1]["history"]);
            Assert.NotEmpty((IEnumerable)results[1]["timeline"]);
            Assert.Equal("ams-fra", results[2]["route"]);
            // Applying stores the route in the saved preferences, not only in the reply.
            Assert.Equal("ams-fra", Preferences.Load().BoostRoute);
        }

        [Fact]
        public void NativeBoostDialogSavesTheChosenLocationAndTheConnectionAppliesIt()
        {
            Ready();
            // Launch options of 600 keep the game running for the whole test; the finally block
            // stops it.
            string game = SteamGame("4110", "Dialog Test Game", "600");
            try
            {
                string[] applied = OnWindow(async form =>
                {
                    await Until(() => form.NativeReady, 20);
                    // Clicked from the loop, as a user's click is (the dialog runs modally inside it), once the window
                    // takes clicks.
                    var open = All(form).OfType<ActionButton>().First(b => b.Text == "Boost для игр");
                    DateTime clicked = DateTime.MinValue;
                    Assert.True(await Until(() =>
                    {
                        DeclineUpdate();
                        // Clicks at most every 5 s, and only while the button and window are
                        // enabled. BeginInvoke runs the click from the message loop, where the
                        // modal dialog can run without blocking this poll; the loop ends once a
                        // BoostSettingsForm is open.
                        if (open.Enabled && form.Enabled && DateTime.UtcNow - clicked > TimeSpan.FromSeconds(5)) { clicked = DateTime.UtcNow; form.BeginInvoke(new Action(open.PerformClick)); }
                        return Application.OpenForms.OfType<BoostSettingsForm>().Any();
                    }, 30), "The BOOST dialog did not open.");
                    var dialog = Application.OpenForms.OfType<BoostSettingsForm>().Single();
                    // The game and the location are chosen in one save (the game as «Выбрать игру» adds it to Result).
                    dialog.Result.BoostApplications.Add(game);
                    // The location is picked in the dialog's only combo box.
                    All(dialog).OfType<ComboBox>().Single().SelectedItem = "Нидерланды · Амстердам";
                    var save = All(dialog).OfType<ActionButton>().Single(b => b.Text == "Сохранить");
                    // Save is clicked on each poll while the dialog is enabled, since the update
                    // box can disable it, until the dialog is disposed or hidden.
                    await Until(() => { DeclineUpdate(); if (dialog.Enabled) save.PerformClick(); return dialog.IsDisposed || !dialog.Visible; }, 20);
                    // Waits for the saved route ams before connecting, so the connection reads the
                    // new choice.
                    await Until(() => Preferences.Load().BoostRoute == "ams", 30);
                    await Web(form, "toggle");
                    // The private vpn field is read by reflection to see what the connection
                    // actually applied.
                    var vpn = (VpnController)typeof(MainForm).GetField("vpn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    // Both conditions must hold: the phase alone would not show that BOOST is
                    // active.
                    await Until(() => (string)State(form)["phase"] == "connected" && vpn.BoostActive, 90);
                    // Captures the saved route, auto-select, phase, applied route and BoostActive;
                    // auto-select is expected to be False after a location is chosen by hand.
                    string[] result = { Preferences.Load().BoostRoute, Preferences.Load().BoostAutoSelect.ToString(), (string)State(form)["phase"], vpn.AppliedPreferences?.BoostRoute, vpn.BoostActive.ToString() };
                    // Disconnects and waits until the connection is inactive, so the next test
                    // starts disconnected.
                    await Web(form, "toggle");
                    await Until(() => !vpn.Active, 30);
                    return result;
                }, 200);
                Assert.Equal(new[] { "ams", "False", "connected", "ams", "True" }, applied);
            }
            finally { Stop(game); }
        }

        [Fact]
        public void SteamLibraryIsReadWithAFavouriteAndItsCover()
        {
            Ready();
            SteamGame("4120", "Library Test Game", "1");
            // object[] because the replies differ in shape: steamCovers answers with a list and
            // goes through Reply, and the last entry is a refusal text.
            var results = OnWindow(async form => new object[]
            {
                await Web(form, "refreshSteamGames"),
                await Web(form, "steamFavorite", Map("id", "4120", "favorite", true)),
                await Web(form, "steamGames"),
                await Reply(form, "steamCovers", Map("ids", new[] { "4120" })),
                await RefusalOf(MainFormTests.Web(form, "steamFavorite", Map("id", "730", "favorite", true)))
            }, 60);
            Assert.Contains("Library Test Game", Items(((Dictionary<string, object>)results[0])["games"]).Select(g => g["title"]));
            Assert.Equal(true, Items(((Dictionary<string, object>)results[2])["games"]).Single(g => (string)g["id"] == "4120")["favorite"]);
            Assert.Equal("4120", Items(results[3]).Single()["id"]);
            // The cover is stored on disk as steam-covers/4120.jpg under Storage.Folder.
            Assert.True(File.Exists(Path.Combine(Storage.Folder, "steam-covers", "4120.jpg")));
            Assert.Equal("Игра больше не установлена. Обновите библиотеку Steam.", results[4]);
        }

        [Fact]
        public void LaunchedGameRunsWithBoostWhichStopsTenSecondsAfterItExits()
        {
            Ready();
            // Options of 15 make the game exit on its own after about 15 seconds.
            string game = SteamGame("4130", "Launch Test Game", "15");
            try
            {
                var seen = OnWindow(async form =>
                {
                    var launched = await Web(form, "launchBoostGame", Map("id", "4130", "route", "fra", "auto", false, "multipath", false));
                    bool started = await Until(() => Running(game).Length > 0, 10);
                    // boostGame is read while the game runs, and is expected to show starting
                    // false and route fra.
                    var session = (Dictionary<string, object>)(await Web(form, "state"))["boostGame"];
                    await Until(() => Running(game).Length == 0, 30);
                    // The exit time is taken once the process is gone; the stop delay is measured
                    // from here.
                    var exited = DateTime.UtcNow;
                    bool stopped = await Until(() => State(form)["boostGame"] == null, 40);
                    return new object[] { launched["launched"], started, session, stopped, (DateTime.UtcNow - exited).TotalSeconds };
                }, 240);
                Assert.Equal(true, seen[0]);
                Assert.True((bool)seen[1], "Steam did not start the game.");
                var state = (Dictionary<string, object>)seen[2];
                Assert.Equal(new object[] { "4130", "Launch Test Game", false, "fra" }, new[] { state["id"], state["title"], state["starting"], state["route"] });
                Assert.True((bool)seen[3], "BOOST did not stop after the game exited.");
                // The stop must come 9 to 22 s after the exit, around the ten-second absence rule.
                Assert.InRange((double)seen[4], 9, 22);
                // The file named by STUBS_OPENED records what xdg-open was asked to open, which
                // must include the game's launch URL.
                Assert.Contains("steam://rungameid/4130", File.ReadAllText(Environment.GetEnvironmentVariable("STUBS_OPENED")));
                Assert.Contains("Игра «Launch Test Game» закрыта. BOOST отключён автоматически.", AppLog.Snapshot());
                // After the stop, the launched game is not kept in the saved preferences.
                Assert.Empty(Preferences.Load().BoostSteamGames);
            }
            finally { Stop(game); }
        }

        [Fact]
        public void ExitAfterTheGameEndsTheProgramOnceTheGameHasClosed()
        {
            Ready();
            // Options of 20 keep the game alive past the 5-second wait below.
            string game = SteamGame("4140", "Exit Test Game", "20");
            try
            {
                bool[] seen = OnWindow(async form =>
                {
                    await Until(() => form.NativeReady, 20);
                    await Web(form, "launchBoostGame", Map("id", "4140", "route", "fra", "auto", false, "multipath", false));
                    await Until(() => Running(game).Length > 0, 10);
                    var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Выйти после закрытия игры").PerformClick();
                    await Task.Delay(5000);
                    // After 5 s the window must still be open while the game still runs.
                    bool waited = !form.IsDisposed && Running(game).Length > 0;
                    // Then the form must be disposed once the game has ended; the update box is
                    // declined on each poll, since it would otherwise keep a window blocked.
                    bool ended = await Until(() => { DeclineUpdate(); return form.IsDisposed; }, 60);
                    return new[] { waited, Running(game).Length == 0, ended };
                }, 200);
                Assert.Equal(new[] { true, true, true }, seen);
            }
            finally { Stop(game); }
        }

        [Fact]
        public void MultipathWorkerStartsOnTwoPathsForTheLaunchedGame()
        {
            Ready();
            string game = SteamGame("4150", "Multipath Test Game", "600");
            try
            {
                var launched = OnWindow(async form =>
                {
                    // With multipath on, the reply's multipath section is kept, and the game is
                    // stopped before returning.
                    var result = await Web(form, "launchBoostGame", Map("id", "4150", "route", "fra", "auto", false, "multipath", true));
                    await Web(form, "stopBoostGame", Map("id", "4150"));
                    return result;
                }, 240);
                var multipath = (Dictionary<string, object>)launched["multipath"];
                // Two healthy paths: the primary is the chosen fra, and the secondary is ams-fra,
                // which enters at ams and exits at fra.
                Assert.Equal(new object[] { true, 2, "fra", "ams-fra" }, new[] { multipath["enabled"], multipath["healthy"], multipath["primary"], multipath["secondary"] });
            }
            finally { Stop(game); }
        }

        [Fact]
        public void DpiModeSavedThroughThePageStartsWinwsAndPassesTheChecks()
        {
            Ready();
            // winws.txt under STUBS_RUN collects the arguments that winws was started with.
            string record = Path.Combine(Environment.GetEnvironmentVariable("STUBS_RUN"), "winws.txt");
            var phases = OnWindow(async form =>
            {
                await Until(() => form.NativeReady, 20);
                // The page's own preferences reply is edited and saved back, as the page does.
                var next = await Web(form, "preferences");
                // DPI mode with the Discord option off, which the arguments check below reflects.
                next["ConnectionMode"] = "dpi"; next["DpiDiscord"] = false;
                await Web(form, "save", next);
                await Web(form, "toggle");
                await Until(() => (string)State(form)["phase"] == "connected", 120);
                string connected = (string)(await Web(form, "state"))["phase"];
                await Web(form, "toggle");
                // Disconnects and waits for the off phase before the process-list check.
                await Until(() => (string)State(form)["phase"] == "off", 30);
                return new[] { connected, (string)(await Web(form, "preferences"))["ConnectionMode"] };
            }, 240);
            Assert.Equal(new[] { "connected", "dpi" }, phases);
            string arguments = File.ReadAllText(record);
            // The TCP and UDP port filters, and a host list under Storage.Folder.
            Assert.Contains("--wf-tcp=80,443,2053,2083,2087,2096,8443 --wf-udp=443 ", arguments);
            Assert.Contains("--hostlist=" + Storage.Folder, arguments);
            Assert.DoesNotContain("--filter-l7=discord", arguments);
            // Reads each /proc entry's cmdline, counting unreadable ones as empty; no process may
            // still be running core/dpi/winws.exe.
            Assert.DoesNotContain(Directory.GetDirectories("/proc").Select(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")); } catch { return ""; } }), c => c.Contains("core/dpi/winws.exe"));
        }

        [Fact]
        public void DiscordRepairMovesTheCachesAndRestartsDiscord()
        {
            // A Discord install in an app-<version> folder under LocalApplicationData, with its
            // data under ApplicationData.
            string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord", "app-1.0.9200");
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "discord");
            Directory.CreateDirectory(app);
            string exe = Path.Combine(app, "Discord.exe");
            if (!File.Exists(exe)) { File.Copy("/bin/sleep", exe); Process.Start("chmod", "+x " + exe).WaitForExit(); }
            // Three cache folders, each holding one file, that the repair must move.
            foreach (string cache in new[] { "Cache", "Code Cache", "GPUCache" }) { Directory.CreateDirectory(Path.Combine(data, cache)); File.WriteAllText(Path.Combine(data, cache, "data_0"), "x"); }
            // A running Discord, a sleep of 300 s, that the repair must close.
            var old = Process.Start(new ProcessStartInfo(exe, "300") { UseShellExecute = false });
            try
            {
                var results = OnWindow(async form => new[]
                {
                    await Web(form, "discordRepairInfo", Map("channel", "stable")),
                    await Web(form, "discordRepair", Map("channel", "stable"))
                }, 60);
                Assert.Equal(true, results[0]["installed"]);
                Assert.True(old.HasExited, "The running Discord was not closed.");
                Assert.Equal(true, results[1]["restarted"]);
                string backup = (string)results[1]["backup"];
                // The backup holds exactly the three cache folders, sorted ordinally for
                // comparison, and the original Cache folder is gone.
                Assert.Equal(new[] { "Cache", "Code Cache", "GPUCache" }, Directory.GetDirectories(backup).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.False(Directory.Exists(Path.Combine(data, "Cache")));
            }
            finally { if (!old.HasExited) old.Kill(); }
        }

        [Fact]
        public void HomeCardsListARunningGame()
        {
            // No Ready() here: only a Steam game, started directly with 60 seconds rather than
            // through Steam.
            string game = SteamGame("4160", "Home Test Game", "1");
            var running = Process.Start(new ProcessStartInfo(game, "60") { UseShellExecute = false });
            try
            {
                var apps = OnWindow(async form =>
                {
                    // The page's timer tick (PushWebState) scans the running applications; here no page runs it.
                    typeof(MainForm).GetMethod("PushWebState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    object cards = null;
                    // Polls the state until homeApps has an entry, keeping the last cards read.
                    await Until(() => Items(cards = State(form)["homeApps"]).Any(), 15);
                    return cards;
                }, 60);
                var card = Items(apps).Single();
                // The single card links the process to Steam id 4160, flags it as a game and uses
                // the executable path as its id.
                Assert.Equal(new object[] { "4160", true, game }, new[] { card["steamId"], card["game"], card["id"] });
            }
            finally { running.Kill(); }
        }
    }
}
