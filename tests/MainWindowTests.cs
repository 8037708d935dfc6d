// The main window's own wiring: the native layout's status label, the sidebar, the direct ping
// to the entry server and the route check reached from the connection page.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static VelsaFen.Tests.MainFormTests;

namespace VelsaFen.Tests
{
    // Mono's WinForms is not thread-safe: these windows are built only while no other test runs.
    [Collection("MainForm")]
    public class MainWindowTests
    {
        /// <summary>
        /// The pending launch is planted by hand and the status label is clicked; the test passes
        /// only if that click cancels the token source the form holds.
        /// </summary>
        [Fact]
        public void StatusLabelPressCancelsAPendingBoostLaunch()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                var launch = new CancellationTokenSource();
                // The native interface is shown first, before the pending launch is planted and
                // the label is clicked.
                form.ShowNativeInterface();
                // The field is private, so reflection stores the token source in it as though a
                // boost launch were waiting; the test keeps its own reference so it can check that
                // source afterwards.
                typeof(MainForm).GetField("boostLaunchCycle", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, launch);
                var state = Field<Label>(form, "state");
                // OnClick is protected on Control, so reflection calls it to raise Click as a
                // press would, with no message loop.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(state, new object[] { EventArgs.Empty });
                Assert.True(launch.IsCancellationRequested);
            }
        }

        [Fact]
        public void SidebarKeepsAccessCardUpdateLinkAndVersionInView()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                form.ShowNativeInterface();
                // Find with false searches only the form's direct children, and Single requires
                // exactly one sidebar there.
                var sidebar = form.Controls.Find("Sidebar", false).Single();
                var card = sidebar.Controls.OfType<SurfacePanel>().Single();
                var update = sidebar.Controls.OfType<LinkLabel>().Single();
                // Other labels may sit in the sidebar; only one may start with "Версия".
                var version = sidebar.Controls.OfType<Label>().Single(c => c.Text.StartsWith("Версия"));
                // Card above link, link above version, version inside the client height; the
                // message prints every box so an overlap shows its numbers.
                Assert.True(card.Bottom <= update.Top && update.Bottom <= version.Top && version.Bottom <= sidebar.ClientSize.Height,
                    card.Bounds + " " + update.Bounds + " " + version.Bounds + " " + sidebar.ClientSize);
            }
        }

        [Fact]
        public void DirectPingIsMeasuredThroughTheHookUntilTheNodeGoes()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                Node measured = null;
                // The hook takes the place of the real measurement: it records which node it was
                // given and answers 37, so the label must read "37 мс".
                form.connectionPingMeasure = (node, token) => { measured = node; return Task.FromResult<int?>(37); };
                var latency = Field<Label>(form, "tcpLatency");
                var server = new Node { Name = "Finland" };
                form.UpdateDirectPing(server);
                Assert.Same(server, measured);
                Assert.Equal("37 мс", latency.Text);
                // With no node the label falls back to the dash, not the last measured value.
                form.UpdateDirectPing(null);
                Assert.Equal("— мс", latency.Text);
            }
        }

        [Fact]
        public void RouteCheckLinkExplainsTheSavedRuleWhileTheVpnIsOff()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                // Find with true searches the whole control tree; the link is picked by its exact
                // text.
                var link = form.Controls.Find("ConnectionPage", true).Single().Controls.OfType<LinkLabel>().Single(c => c.Text == "Проверить сайт или приложение");
                // OnLinkClicked is protected, so reflection raises it with arguments carrying no
                // link, as a click on the label would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(null) });
                // The check window opens as a form owned by the main window, and exactly one such
                // window must exist.
                var check = form.OwnedForms.OfType<TargetDiagnosticForm>().Single();
                // The window's check button runs this callback; it is called off the UI thread here
                // because the test thread runs no message loop for its awaits.
                var diagnose = Field<Func<object, Task<RouteDiagnosticResult>>>(check, "diagnose");
                // The request is an anonymous object with kind, target and udp; with the VPN off
                // the private address must come back routed "direct", and the report text must
                // name it.
                var result = Task.Run(() => diagnose(new { kind = "site", target = "192.168.1.10", udp = false })).Result;
                Assert.Equal("direct", result.route);
                Assert.Contains("192.168.1.10", result.Text());
            }
        }

        [Fact]
        public void ReserveIsRefusedInDpiMode()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                // The live preferences object is changed directly, so the mode applies without
                // saving.
                Field<Preferences>(form, "preferences").ConnectionMode = "dpi";
                // Reflection wraps what the method throws in TargetInvocationException, so the
                // refusal itself is read from InnerException.
                var refusal = Assert.Throws<TargetInvocationException>(() => typeof(MainForm)
                    .GetMethod("UseVpnReserve", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null));
                Assert.IsType<InvalidOperationException>(refusal.InnerException);
                Assert.Contains("режим VPN", refusal.InnerException.Message);
            }
        }

        [Fact]
        public void HomeListGetsACardForARunningProgramNamedInTheSettings()
        {
            // A fresh name per run keeps leftovers of earlier runs out of the way.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velsafen-home-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            string image = System.IO.Path.Combine(folder, "Editor.exe");
            // A copy of sleep under the name Editor.exe gives a running process with exactly that
            // image path; chmod marks the copy executable before it starts.
            System.IO.File.Copy("/bin/sleep", image);
            System.Diagnostics.Process.Start("chmod", "+x \"" + image + "\"").WaitForExit();
            // The argument 30 keeps the process alive for 30 seconds, longer than the refresh is
            // given.
            using (var program = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(image, "30") { UseShellExecute = false }))
            using (var form = new MainForm(simpleUi: true))
            {
                // Whatever the outcome, the finally block kills the process and removes the
                // folder.
                try
                {
                    Field<Preferences>(form, "preferences").Applications.Add(image);
                    var refresh = typeof(MainForm).GetMethod("RefreshHomeGame", BindingFlags.Instance | BindingFlags.NonPublic);
                    // RefreshHomeGame returns a Task; it runs on the thread pool and is waited for
                    // up to 20 seconds, and the assertion below decides the result.
                    Task.Run(() => (Task)refresh.Invoke(form, null)).Wait(20000);
                    var cards = Field<HomeApplication[]>(form, "homeApplications");
                    // A card must list the image among its paths and carry a title.
                    Assert.Contains(cards, card => card.Paths.Contains(image) && card.Title != null);
                }
                finally { program.Kill(); program.WaitForExit(); System.IO.Directory.Delete(folder, true); }
            }
        }
    }
}
