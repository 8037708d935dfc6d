// The main window's own wiring: the native layout's status label, the sidebar, the direct ping
// to the entry server and the route check reached from the connection page.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelsaFen.Tests
{
    public class MainWindowTests
    {
        static FieldInfo Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        [Fact]
        public void StatusLabelPressCancelsAPendingBoostLaunch()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                var launch = new CancellationTokenSource();
                form.ShowNativeInterface();
                Field("boostLaunchCycle").SetValue(form, launch);
                var state = (Label)Field("state").GetValue(form);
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
                var sidebar = form.Controls.Find("Sidebar", false).Single();
                var card = sidebar.Controls.OfType<SurfacePanel>().Single();
                var update = sidebar.Controls.OfType<LinkLabel>().Single();
                var version = sidebar.Controls.OfType<Label>().Single(c => c.Text.StartsWith("Версия"));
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
                form.connectionPingMeasure = (node, token) => { measured = node; return Task.FromResult<int?>(37); };
                var latency = (Label)Field("tcpLatency").GetValue(form);
                var server = new Node { Name = "Finland" };
                form.UpdateDirectPing(server);
                Assert.Same(server, measured);
                Assert.Equal("37 мс", latency.Text);
                form.UpdateDirectPing(null);
                Assert.Equal("— мс", latency.Text);
            }
        }

        [Fact]
        public void RouteCheckLinkExplainsTheSavedRuleWhileTheVpnIsOff()
        {
            using (var form = new MainForm(simpleUi: true))
            {
                var link = form.Controls.Find("ConnectionPage", true).Single().Controls.OfType<LinkLabel>().Single(c => c.Text == "Проверить сайт или приложение");
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(null) });
                var check = form.OwnedForms.OfType<TargetDiagnosticForm>().Single();
                // The window's check button runs this callback; it is called off the UI thread here
                // because the test thread runs no message loop for its awaits.
                var diagnose = (Func<object, Task<RouteDiagnosticResult>>)typeof(TargetDiagnosticForm)
                    .GetField("diagnose", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(check);
                var result = Task.Run(() => diagnose(new { kind = "site", target = "192.168.1.10", udp = false })).Result;
                Assert.Equal("direct", result.route);
                Assert.Contains("192.168.1.10", result.Text());
            }
        }
    }
}
