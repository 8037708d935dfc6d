// Settings, storage and the dialogs built on the UI kit: their rules and the states they show.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelsaFen.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void UnknownSubscriptionSourceIsResetAndForgetsItsServer()
        {
            // An unknown source falls back to "meltenor" and clears the preferred server, though
            // it is 64 characters long; the other keys stay as given.
            var parsed = Preferences.Parse("{\"SubscriptionSource\":\"gone\",\"PreferredServer\":\"" + new string('A', 64) + "\",\"Discord\":false}");
            Assert.Equal("meltenor", parsed.SubscriptionSource);
            Assert.Equal("", parsed.PreferredServer);
            Assert.False(parsed.Discord);
        }

        [Fact]
        public void SoftFaultsAreRepairedAndHardFaultsRejected()
        {
            // Soft faults are repaired: "abc" is cleared, key 0 becomes O, modifiers 0 become 2|4,
            // 5000 MiB drops to 1024, and the route list loses "bad id" and the duplicate.
            var parsed = Preferences.Parse("{\"PreferredServer\":\"abc\",\"OverlayKey\":0,\"OverlayModifiers\":0,\"BoostReserveMiB\":5000,\"SavedBoostRoutes\":[\"nl-1\",\"bad id\",\"nl-1\"]}");
            Assert.Equal("", parsed.PreferredServer);
            Assert.Equal((int)Keys.O, parsed.OverlayKey);
            Assert.Equal(2 | 4, parsed.OverlayModifiers);
            Assert.Equal(1024, parsed.BoostReserveMiB);
            Assert.Equal(new[] { "nl-1" }, parsed.SavedBoostRoutes);
            // An unknown connection mode or DPI strategy cannot be repaired and throws.
            Assert.Throws<InvalidOperationException>(() => Preferences.Parse("{\"ConnectionMode\":\"proxy\"}"));
            Assert.Throws<InvalidOperationException>(() => Preferences.Parse("{\"DpiStrategy\":\"nope\"}"));
        }

        [Fact]
        public void VpnWinsOverlapsUnlessConflictsAreRejected()
        {
            // The two lists overlap only when case is ignored.
            string json = "{\"VpnDomains\":[\"Discord.com\"],\"DirectDomains\":[\"discord.com\",\"ya.ru\"]}";
            var parsed = Preferences.Parse(json);
            // The VPN list keeps the domain lower-cased, and the direct list loses it.
            Assert.Equal(new[] { "discord.com" }, parsed.VpnDomains);
            Assert.Equal(new[] { "ya.ru" }, parsed.DirectDomains);
            // With the second argument true the same overlap is refused instead.
            Assert.Throws<InvalidOperationException>(() => Preferences.Parse(json, true));
        }

        [Theory]
        [InlineData("*.Example.COM.", "example.com")]
        [InlineData("пример.рф", "xn--e1afmkfd.xn--p1ai")]
        public void DomainsAreNormalized(string input, string expected)
        {
            // Wildcard prefix, upper case and trailing dot go; a Cyrillic name becomes its
            // punycode form.
            Assert.Equal(expected, Preferences.NormalizeDomain(input));
        }

        [Theory]
        [InlineData("https://example.com/")]
        [InlineData("localhost")]
        [InlineData("10.0.0.1")]
        [InlineData("-bad.example")]
        public void NonDomainsAreRefused(string input)
        {
            // A URL, a single label, an IP address and a leading hyphen are all refused.
            Assert.Throws<InvalidOperationException>(() => Preferences.NormalizeDomain(input));
        }

        [Theory]
        [InlineData("game.exe")]
        [InlineData("/opt/games/readme.txt")]
        [InlineData("/opt/velsafen/VELSAFEN.exe")]
        [InlineData("/opt/velsafen/core/sing-box.exe")]
        public void OnlyForeignRootedExecutablesAreApplications(string path)
        {
            // Refused: a relative path, a file that is not an .exe, and the program's own
            // executable and its bundled core.
            Assert.Throws<InvalidOperationException>(() => Preferences.NormalizeApplication(path));
        }
    }

    public class StorageTests
    {
        [Fact]
        public void PrepareLeavesTheFolderToItsOwnerAlone()
        {
            Storage.Prepare();
            var stat = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + Storage.Folder + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            // stat -c %a prints the octal mode; 700 leaves read, write and entry to the owner
            // alone.
            Assert.Equal("700", stat.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void ChildJobEndsItsProcessOnDispose()
        {
            var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            // Disposing the job must end the 30-second sleep within 5 seconds.
            new ChildJob(child).Dispose();
            Assert.True(child.WaitForExit(5000));
        }
    }

    public class DialogTests
    {
        [Fact]
        public void SettingsDiagnosticsButtonTakesItsOwnClicks()
        {
            using (var settings = new SettingsForm(new Preferences()))
            {
                settings.Show();
                bool requested = false;
                settings.SupportRequested += () => requested = true;
                // The point lies on the diagnostics button, which must be the child found there.
                var hit = settings.GetChildAtPoint(new System.Drawing.Point(400, 60)) as ActionButton;
                Assert.NotNull(hit);
                Assert.Equal("Диагностика", hit.Text);
                hit.PerformClick();
                Assert.True(requested);
            }
        }

        [Fact]
        public void LogWindowShowsTheLogAndFollowsIt()
        {
            // A fresh entry makes sure the log is not empty; the window's text box must match the
            // whole snapshot.
            AppLog.Write("Программа", "Окно журнала открыто.");
            using (var logs = new LogsForm())
            {
                var output = logs.Controls.OfType<SurfacePanel>().Single().Controls.OfType<TextBox>().Single();
                Assert.Equal(AppLog.Snapshot(), output.Text);
            }
        }

        [Fact]
        public void ConnectionVisualAnimatesOnlyMovingPhasesWhileShown()
        {
            using (var form = new Form())
            {
                var visual = new ConnectionVisual { MotionEnabled = true };
                form.Controls.Add(visual);
                form.Show();
                // With motion on and the form shown, "busy" starts the timer; suspending stops it.
                visual.SetPhase("busy");
                Assert.True(visual.TimerRunning);
                visual.Suspended = true;
                Assert.False(visual.TimerRunning);
                visual.Suspended = false;
                // "error" does not run the timer, and a preview draws one frame without starting
                // it.
                visual.SetPhase("error");
                Assert.False(visual.TimerRunning);
                visual.PreviewFrame("connected", 1.5);
                Assert.False(visual.TimerRunning);
                // Ease clamps its input: −1 gives 0, 0.5 stays 0.5, 1 and 2 both give 1.
                Assert.Equal(new[] { 0.0, 0.5, 1.0, 1.0 }, new[] { -1, 0.5, 1, 2 }.Select(ConnectionVisual.Ease));
            }
        }

        [Fact]
        public void RouteCheckSendsTheTargetShowsTheResultAndAppliesARoute()
        {
            object asked = null, applied = null;
            var result = new RouteDiagnosticResult { kind = "site", target = "discord.com", route = "vpn", reason = "Общее правило", created = "15.12.2026 12:00:00" };
            result.checks.Add(new RouteCheck("HTTPS", "ok", "ответил за 142 мс"));
            using (var form = new TargetDiagnosticForm(p => { asked = p; return Task.FromResult(result); },
                p => { applied = p; return Task.FromResult<object>(true); }, () => true, () => { }, false))
            {
                form.Show();
                // The target is typed with spaces, and the UDP box is ticked.
                form.Controls.OfType<TextBox>().Single().Text = " discord.com ";
                form.Controls.OfType<CheckBox>().Single().Checked = true;
                ((Button)form.AcceptButton).PerformClick();
                // The request carries the trimmed target and udp true, once the accept button has
                // been pressed.
                Assert.Equal("{\"kind\":\"site\",\"target\":\"discord.com\",\"udp\":true}", Json.Write(asked));
                var report = form.Controls.OfType<SurfacePanel>().Single().Controls.OfType<TextBox>().Single();
                // The report box shows exactly the result's text.
                Assert.Equal(result.Text(), report.Text);
                var direct = form.Controls.OfType<ActionButton>().Single(b => b.Text == "Всегда напрямую");
                Assert.True(direct.Enabled);
                // Pressing "Всегда напрямую" passes the route "direct" to the apply callback.
                direct.PerformClick();
                Assert.Equal("{\"route\":\"direct\"}", Json.Write(applied));
            }
        }

        [Fact]
        public void RouteCheckShowsTheProgramsRefusal()
        {
            // The check callback fails with this message, and the apply callback is never reached.
            using (var form = new TargetDiagnosticForm(p => Task.FromException<RouteDiagnosticResult>(new InvalidOperationException("Дождитесь проверки или остановите её.")),
                p => Task.FromResult<object>(true), () => true, () => { }, false))
            {
                form.Show();
                form.Controls.OfType<TextBox>().Single().Text = "discord.com";
                ((Button)form.AcceptButton).PerformClick();
                // The failure's message appears as a label, and with no result the VPN button
                // stays disabled.
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Дождитесь проверки или остановите её.");
                Assert.False(form.Controls.OfType<ActionButton>().Single(b => b.Text == "Всегда через VPN").Enabled);
            }
        }
    }
}
