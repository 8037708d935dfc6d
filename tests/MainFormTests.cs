// The main window as the start runs it: the startup routine, the page's dispatcher and the phase display.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelsaFen.Tests
{
    /// <summary>
    /// The windows of these tests share one message loop and run while no other test does.
    /// </summary>
    [CollectionDefinition("MainForm", DisableParallelization = true)]
    public class MainFormCollection { }

    [Collection("MainForm")]
    public class MainFormTests
    {
        /// <summary>
        /// One STA thread runs a message loop for every window of these tests, as Application.Run
        /// does for the program; each test's body runs on it and is awaited from the test thread.
        /// </summary>
        static readonly Control loop = StartLoop();

        static Control StartLoop()
        {
            Control marshal = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    marshal = new Control();
                    // Reading Handle creates the window here, so invokes are queued to this thread.
                    IntPtr window = marshal.Handle;
                    // Mono's WinForms context posts every await's continuation through one static
                    // control, made by the first thread that touched WinForms (maybe another
                    // test's, which runs no loop); it is pointed at this loop.
                    new WindowsFormsSynchronizationContext().Dispose();
                    FieldInfo shared = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
                    if (shared != null) shared.SetValue(null, marshal);
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return marshal;
        }

        /// <summary>
        /// Builds the window as Program.Run does on this host, with the error-report question
        /// already answered, shows it and runs the body against it on the window thread.
        /// </summary>
        static T OnWindow<T>(Func<MainForm, Task<T>> body)
        {
            var done = new TaskCompletionSource<T>();
            loop.BeginInvoke(new Action(async () =>
            {
                try
                {
                    Storage.Prepare();
                    Preferences answered = Preferences.Load();
                    answered.ErrorReportsAsked = true;
                    answered.Save();
                    using (var form = new MainForm(simpleUi: true))
                    {
                        form.Show();
                        done.SetResult(await body(form));
                    }
                }
                catch (Exception e) { done.SetException(e); }
            }));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "The window thread did not finish.");
            return done.Task.Result;
        }

        static Task<object> Web(MainForm form, string action, object payload)
        {
            MethodInfo dispatch = typeof(MainForm).GetMethod("ExecuteWebAction", BindingFlags.Instance | BindingFlags.NonPublic);
            return (Task<object>)dispatch.Invoke(form, new[] { action, payload });
        }

        static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void ShownRunsTheStartupRoutineIntoTheNativeInterface()
        {
            bool ready = OnWindow(async form =>
            {
                for (int i = 0; i < 500 && !form.NativeReady; i++) await Task.Delay(20);
                return form.NativeReady;
            });
            Assert.True(ready);
        }

        [Fact]
        public void ClosingWithTheVpnOffShutsTheProgramDown()
        {
            bool closed = OnWindow(async form =>
            {
                form.Close();
                for (int i = 0; i < 500 && !form.IsDisposed; i++) await Task.Delay(20);
                return form.IsDisposed;
            });
            Assert.True(closed);
        }

        [Fact]
        public void PageProtectionActionsSaveAndReadTheBoostProtection()
        {
            object read = OnWindow(async form =>
            {
                await Web(form, "saveBoostQuality", new Dictionary<string, object> { { "adapter", "" }, { "mode", "duplicate" }, { "limit", 128 } });
                return await Web(form, "boostQuality", null);
            });
            var values = Json.Read(Json.Write(read));
            Assert.Equal("duplicate", values["mode"]);
            Assert.Equal(128, Convert.ToInt32(values["limit"]));
            Assert.Equal("duplicate", Preferences.Load().BoostProtection);
        }

        [Fact]
        public void RuleWithoutARouteCheckIsRefused()
        {
            string refused = OnWindow(async form =>
            {
                try { await Web(form, "applyDiagnosticRoute", new Dictionary<string, object> { { "route", "direct" } }); return ""; }
                catch (InvalidOperationException e) { return e.Message; }
            });
            Assert.Equal("Сначала выполните проверку.", refused);
        }

        [Fact]
        public void AcceptedSettingsPageIsSavedAndSaysSo()
        {
            bool saved = OnWindow(async form =>
            {
                for (int i = 0; i < 500 && !form.NativeReady; i++) await Task.Delay(20);
                form.SelectSection("settings");
                SettingsForm page = All(form).OfType<SettingsForm>().Single();
                All(page).OfType<ActionButton>().Single(b => b.Text == "Сохранить").PerformClick();
                for (int i = 0; i < 500 && !All(page).OfType<Label>().Any(l => l.Text == "Настройки сохранены"); i++) await Task.Delay(20);
                return All(page).OfType<Label>().Any(l => l.Text == "Настройки сохранены");
            });
            Assert.True(saved);
        }

        [Fact]
        public void PhaseShownFromOneArgumentAndRedrawnFromNone()
        {
            string[] texts = OnWindow(form =>
            {
                form.UpdateState("error");
                string first = All(form).OfType<Label>().Any(l => l.Text == "Нет соединения") ? "error" : "";
                form.UpdateState("busy", "Проверяем");
                form.UpdateState();
                string second = All(form).OfType<Label>().Any(l => l.Text == "Проверяем") ? "busy" : "";
                return Task.FromResult(new[] { first, second });
            });
            Assert.Equal(new[] { "error", "busy" }, texts);
        }
    }
}
