// The main window as the start runs it: the startup routine, and the page's bridge and dispatcher.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace VelsaFen.Tests
{
    /// <summary>
    /// The windows of these tests share one message loop and run while no other test does.
    /// </summary>
    [CollectionDefinition("MainForm", DisableParallelization = true)]
    public class MainFormCollection { }

    /// <summary>
    /// Besides its own tests, the class supplies the helpers ConnectTests imports statically:
    /// OnWindow hosts a MainForm on the shared loop thread, Web calls the form's private
    /// dispatcher, Field reads private fields, Items casts parsed JSON lists and Until polls a
    /// condition. The collection keeps every window of these tests on that one thread, one test at
    /// a time.
    /// </summary>
    [Collection("MainForm")]
    public class MainFormTests
    {
        /// <summary>
        /// One STA thread runs a message loop for every window of these tests, as Application.Run
        /// does for the program; each test's body runs on it and is awaited from the test thread.
        /// </summary>
        static readonly Control loop = StartLoop();

        /// <summary>
        /// Blocks until the loop thread has made its marshalling control, so the static field is
        /// never read as null; the event is disposed only after Wait returns, when the thread has
        /// already set it.
        /// </summary>
        static Control StartLoop()
        {
            // Written on the loop thread; the Wait below orders that write before the return reads
            // it.
            Control marshal = null;
            using (var ready = new ManualResetEventSlim())
            {
                // A background thread, so the Application.Run that never ends does not keep the
                // test process alive.
                var thread = new Thread(() =>
                {
                    marshal = new Control();
                    // Reading Handle creates the window here, so invokes are queued to this thread.
                    IntPtr window = marshal.Handle;
                    // Mono's WinForms context posts every await's continuation through one static
                    // control, made by the first thread that touched WinForms (maybe another
                    // test's, which runs no loop); it is pointed at this loop.
                    new WindowsFormsSynchronizationContext().Dispose();
                    // invoke_control is a private field of Mono's WinForms; where it is absent
                    // GetField returns null and the redirect is skipped.
                    FieldInfo shared = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
                    if (shared != null) shared.SetValue(null, marshal);
                    // Set only once the handle exists and the redirect is done, so no BeginInvoke
                    // from OnWindow can reach a control without a window.
                    ready.Set();
                    // Run with no form has no window to close, so it keeps pumping the invokes
                    // queued by OnWindow and the await continuations for the whole run.
                    Application.Run();
                }) { IsBackground = true };
                // The apartment can only be chosen before Start; WinForms windows and the
                // clipboard used by the tests need STA.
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
        internal static T OnWindow<T>(Func<MainForm, Task<T>> body, int seconds = 60)
        {
            // Carries the body's result or exception from the loop thread back to the test thread
            // waiting below.
            var done = new TaskCompletionSource<T>();
            // BeginInvoke only queues the lambda: it starts on the loop thread and each await
            // resumes there through the redirected context, while the calling thread goes on to
            // the Wait.
            loop.BeginInvoke(new Action(async () =>
            {
                try
                {
                    Storage.Prepare();
                    // The stored preferences are marked as having asked about error reports before
                    // the form is built, so the window starts past that question.
                    Preferences answered = Preferences.Load();
                    answered.ErrorReportsAsked = true;
                    answered.Save();
                    // The form is disposed after the body's result is set, or when the body
                    // throws, before the catch records the exception.
                    using (var form = new MainForm(simpleUi: true))
                    {
                        form.Show();
                        done.SetResult(await body(form));
                    }
                }
                catch (Exception e) { done.SetException(e); }
            }));
            // A body still running after seconds (60 by default) fails the test here; a faulted
            // body makes Wait throw an AggregateException holding its exception.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(seconds)), "The window thread did not finish.");
            // Read only after a completed Wait, so it does not block.
            return done.Task.Result;
        }

        /// <summary>
        /// Reaches the same dispatcher the page's messages reach, without the WebView2 transport; a
        /// throw before the method hands back its task arrives wrapped in TargetInvocationException
        /// rather than through the task.
        /// </summary>
        internal static Task<object> Web(MainForm form, string action, object payload = null)
        {
            // Looked up on each call; the cast below throws if the private method does not return
            // Task<object>.
            MethodInfo dispatch = typeof(MainForm).GetMethod("ExecuteWebAction", BindingFlags.Instance | BindingFlags.NonPublic);
            return (Task<object>)dispatch.Invoke(form, new[] { action, payload });
        }

        internal static IEnumerable<Control> All(Control parent)
        {
            // Depth-first, each control ahead of its children, so OfType finds a control at any
            // nesting depth.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        internal static T Field<T>(object owner, string name)
        {
            // GetField looks only at the owner's runtime type, not private fields of its base
            // classes; a name not found makes GetValue fail with a NullReferenceException, a wrong
            // T with an InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Every element of the parsed list must be a Dictionary&lt;string, object&gt;; enumeration
        /// throws at the first that is not.
        /// </summary>
        internal static IEnumerable<Dictionary<string, object>> Items(object list) => ((IEnumerable)list).Cast<Dictionary<string, object>>();

        /// <summary>
        /// Waits on the window thread, looking every 100 ms, until done holds or the seconds pass; says whether it holds.
        /// </summary>
        internal static async Task<bool> Until(Func<bool> done, int seconds)
        {
            // With seconds = 10 that is 100 checks 100 ms apart; Task.Delay resumes on the loop
            // thread, so the window keeps handling messages between checks.
            for (int i = 0; i < seconds * 10; i++) { if (done()) return true; await Task.Delay(100); }
            // One last look after the final delay, so a condition met during it still counts.
            return done();
        }

        [Fact]
        public void ShownRunsTheStartupRoutineIntoTheNativeInterface()
        {
            // The start runs after Show without blocking it, so NativeReady is polled for up to 10
            // seconds.
            bool ready = OnWindow(async form =>
            {
                return await Until(() => form.NativeReady, 10);
            });
            Assert.True(ready);
        }

        [Fact]
        public void ClosingWithTheVpnOffShutsTheProgramDown()
        {
            bool closed = OnWindow(async form =>
            {
                form.Close();
                // IsDisposed turning true shows the close ran the whole shutdown with the VPN off.
                return await Until(() => form.IsDisposed, 10);
            });
            Assert.True(closed);
        }

        [Fact]
        public void PageProtectionActionsSaveAndReadTheBoostProtection()
        {
            object read = OnWindow(async form =>
            {
                // An empty adapter name; the mode and limit are checked afterwards both in the
                // action's reply and in the stored preferences.
                await Web(form, "saveBoostQuality", new Dictionary<string, object> { { "adapter", "" }, { "mode", "duplicate" }, { "limit", 128 } });
                return await Web(form, "boostQuality", null);
            });
            // A JSON round trip turns any reply object into a dictionary read by name; the limit
            // goes through Convert because the parser's numeric type is not relied on.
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
                // With no route check run before, the action throws InvalidOperationException
                // whose message is what the page shows.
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
                await Until(() => form.NativeReady, 10);
                form.SelectSection("settings");
                // Single fails if there is no settings page or more than one, and the same for the
                // save button below.
                SettingsForm page = All(form).OfType<SettingsForm>().Single();
                All(page).OfType<ActionButton>().Single(b => b.Text == "Сохранить").PerformClick();
                // The save completes after the click, so success is the confirmation label
                // appearing within 10 seconds.
                return await Until(() => All(page).OfType<Label>().Any(l => l.Text == "Настройки сохранены"), 10);
            });
            Assert.True(saved);
        }

        [Fact]
        public void SettingsPageSavesAChangeMadeElsewhereSinceItWasShown()
        {
            int limit = OnWindow(async form =>
            {
                await Until(() => form.NativeReady, 10);
                form.SelectSection("settings");
                // The settings page is shown and left before the limit is changed to 333
                // elsewhere, so its second showing must pick up that change rather than save back
                // what it first held.
                form.SelectSection("connection");
                await Web(form, "saveBoostQuality", new Dictionary<string, object> { { "adapter", "" }, { "mode", "adaptive" }, { "limit", 333 } });
                form.SelectSection("settings");
                SettingsForm page = All(form).OfType<SettingsForm>().Single();
                All(page).OfType<ActionButton>().Single(b => b.Text == "Сохранить").PerformClick();
                await Until(() => All(page).OfType<Label>().Any(l => l.Text == "Настройки сохранены"), 10);
                // 333 here shows the page's save kept the change made through the other action.
                return Preferences.Load().BoostReserveMiB;
            });
            Assert.Equal(333, limit);
        }

        static Dictionary<string, object> Read(object value)
        {
            // Serialising and parsing again turns any reply into a Dictionary<string, object>
            // keyed by its JSON names.
            return Json.Read(Json.Write(value));
        }

        internal static async Task<string> RefusalOf(Task<object> action)
        {
            // Returns the refusal's message, or an empty string when the action completes; other
            // exception types still propagate.
            try { await action; return ""; }
            catch (InvalidOperationException e) { return e.Message; }
        }

        /// <summary>
        /// Hands WebCommandReceived a page message as WebView2 does: its raw interface is embedded
        /// in the WebView2 assembly, so the message's class is made at run time.
        /// </summary>
        static void Post(MainForm form, string source, string json)
        {
            // The raw interface is not public, so it is fetched from the WebView2 assembly by its
            // full name.
            Type raw = typeof(CoreWebView2).Assembly.GetType("Microsoft.Web.WebView2.Core.Raw.ICoreWebView2WebMessageReceivedEventArgs");
            // The built type is kept in the static field, so the dynamic assembly is made once per
            // process and reused by every later Post.
            if (message == null)
            {
                var module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PageMessages"), System.Reflection.Emit.AssemblyBuilderAccess.Run).DefineDynamicModule("PageMessages");
                // A public class implementing the raw interface, holding the message's two values
                // in public fields that the method bodies read.
                var type = module.DefineType("PageMessage", TypeAttributes.Public | TypeAttributes.Class, typeof(object), new[] { raw });
                var fields = new[] { type.DefineField("source", typeof(string), FieldAttributes.Public), type.DefineField("json", typeof(string), FieldAttributes.Public) };
                foreach (MethodInfo method in raw.GetMethods())
                {
                    // Each interface method gets a parameterless body returning a string:
                    // get_Source returns the source field, every other method the json field.
                    var body = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final, typeof(string), Type.EmptyTypes);
                    var code = body.GetILGenerator();
                    code.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                    code.Emit(System.Reflection.Emit.OpCodes.Ldfld, method.Name == "get_Source" ? fields[0] : fields[1]);
                    code.Emit(System.Reflection.Emit.OpCodes.Ret);
                    // Bound by override rather than by name, so the body fills the interface's
                    // slot whatever its own name.
                    type.DefineMethodOverride(body, method);
                }
                message = type.CreateType();
            }
            // A fresh instance for each post, so one message's values never carry into the next.
            object args = Activator.CreateInstance(message);
            message.GetField("source").SetValue(args, source);
            message.GetField("json").SetValue(args, json);
            // The event-args type is built through its non-public constructor, given the made-up
            // message as its raw interface.
            var received = (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args }, null);
            // Calls the handler directly on the current thread, the loop thread when reached from
            // OnWindow, as the event would.
            typeof(MainForm).GetMethod("WebCommandReceived", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { received });
        }

        /// <summary>
        /// Null until the first Post builds the type.
        /// </summary>
        static Type message;

        [Fact]
        public void LogActionsShowCopyAndClearTheProgramLog()
        {
            // Written before the window exists, so the log already holds the line when the page
            // asks for it.
            AppLog.Write("Программа", "Запись для журнала страницы.");
            string[] texts = OnWindow(async form =>
            {
                string shown = Convert.ToString(Read(await Web(form, "logs", null))["text"]);
                await Web(form, "copyLogs", null);
                // The clipboard read happens on the STA loop thread, where the body runs.
                string copied = Clipboard.GetText();
                string cleared = Convert.ToString(Read(await Web(form, "clearLogs", null))["text"]);
                return new[] { shown, copied, cleared };
            });
            Assert.Contains("Программа · Запись для журнала страницы.", texts[0]);
            Assert.Contains("Программа · Запись для журнала страницы.", texts[1]);
            // After clearLogs the line is gone from the action's reply and from the program's log
            // itself.
            Assert.DoesNotContain("Запись для журнала страницы.", texts[2]);
            Assert.DoesNotContain("Запись для журнала страницы.", AppLog.Snapshot());
        }

        [Fact]
        public void SavedSettingIsStoredAndReadBackThroughThePage()
        {
            // The stored value is flipped, so the setting changes whichever way earlier tests left
            // it.
            bool stored = Preferences.Load().AutoRecover;
            object read = OnWindow(async form =>
            {
                var next = Read(await Web(form, "preferences", null));
                next["AutoRecover"] = !stored;
                await Web(form, "save", next);
                return await Web(form, "preferences", null);
            });
            Assert.Equal(!stored, Read(read)["AutoRecover"]);
            Assert.Equal(!stored, Preferences.Load().AutoRecover);
            // The change is also logged, with the message for the new state.
            Assert.Contains(stored ? "Автовосстановление выключено." : "Автовосстановление включено.", AppLog.Snapshot());
        }

        [Fact]
        public void DeveloperProxyKeepsTheStoredPasswordUntilTheClearIsAsked()
        {
            // The first save stores a password; the second sends an empty one, which must keep the
            // stored one, and only the third, with ClearPassword, removes it.
            var proxy = new Dictionary<string, object> { { "Mode", "http" }, { "Protocol", "http" }, { "Host", "127.0.0.1" }, { "Port", 3128 }, { "Username", "user" }, { "Password", "secret" } };
            try
            {
                object[] views = OnWindow(async form =>
                {
                    await Web(form, "saveDeveloper", proxy);
                    proxy["Password"] = "";
                    object kept = await Web(form, "saveDeveloper", proxy);
                    string keptPassword = DeveloperProxy.Load().Password;
                    proxy["ClearPassword"] = true;
                    await Web(form, "saveDeveloper", proxy);
                    return new[] { kept, keptPassword, await Web(form, "developer", null) };
                });
                // HasPassword reports that a password is stored without returning it.
                Assert.Equal(true, Read(views[0])["HasPassword"]);
                Assert.Equal("secret", views[1]);
                var cleared = Read(views[2]);
                Assert.Equal(new object[] { "http", "127.0.0.1", false }, new[] { cleared["Mode"], cleared["Host"], cleared["HasPassword"] });
                // The finally below saves a default proxy, so the next tests start without this
                // one.
                Assert.Equal("", DeveloperProxy.Load().Password);
            }
            finally { new DeveloperProxy().Save(); }
        }

        [Fact]
        public void SubscriptionRefreshCancelledFromThePageIsReportedInItsStatus()
        {
            object status = OnWindow(async form =>
            {
                // Left pending so the cancel arrives while the refresh runs; it is awaited
                // afterwards so the status read is final.
                Task<object> refresh = Web(form, "refreshSubscription", null);
                await Web(form, "cancelSubscriptionRefresh", null);
                await refresh;
                return await Web(form, "subscriptionStatus", null);
            });
            var values = Read(status);
            Assert.Equal(Preferences.Load().SubscriptionSource, values["source"]);
            Assert.Equal(false, values["busy"]);
            Assert.Equal("Обновление отменено", values["result"]);
        }

        [Fact]
        public void PageBridgeRunsOnlyItsOwnMessagesWithinTheLimits()
        {
            // No await in this body: each post and each check runs in order on the loop thread
            // before it returns.
            bool[] kept = OnWindow(form =>
            {
                // The line's presence shows whether a clearLogs message was carried out.
                Func<bool> present = () => AppLog.Snapshot().Contains("Запись до очистки.");
                AppLog.Write("Программа", "Запись до очистки.");
                // A message from another origin must be ignored, so the line stays.
                Post(form, "https://elsewhere.example/", "{\"id\":\"1\",\"action\":\"clearLogs\"}");
                bool foreign = present();
                // From the page's own origin but with a 100000-character payload, the message must
                // be dropped for its size.
                Post(form, "https://app.velsafen.local/", "{\"id\":\"2\",\"action\":\"clearLogs\",\"payload\":\"" + new string('x', 100000) + "\"}");
                bool large = present();
                // An 81-character id must get the message dropped, though the rest is valid.
                Post(form, "https://app.velsafen.local/", "{\"id\":\"" + new string('3', 81) + "\",\"action\":\"clearLogs\"}");
                bool longId = present();
                // Only this message, own origin, small and with a short id, clears the log, so the
                // last flag is false.
                Post(form, "https://app.velsafen.local/index.html", "{\"id\":\"4\",\"action\":\"clearLogs\"}");
                return Task.FromResult(new[] { foreign, large, longId, present() });
            });
            Assert.Equal(new[] { true, true, true, false }, kept);
        }

        [Fact]
        public void ChangingActionsAreRefusedWhileALaunchRunsAndItsCancelPasses()
        {
            string[] messages = OnWindow(async form =>
            {
                // Not awaited: the next line checks that the launch is still pending right after
                // the call.
                Task<object> launch = Web(form, "launchBoostGame", new Dictionary<string, object> { { "id", "570" } });
                string running = launch.IsCompleted ? "finished at once" : "";
                // While the launch runs, a save is refused with the message asking to wait for or
                // cancel the launch.
                string save = await RefusalOf(Web(form, "save", Read(await Web(form, "preferences", null))));
                await Web(form, "cancelBoostLaunch", null);
                // Cancelling makes the pending launch end with its own refusal, collected last.
                return new[] { running, save, await RefusalOf(launch) };
            });
            Assert.Equal("", messages[0]);
            Assert.Equal("Сначала дождитесь запуска игры или отмените его.", messages[1]);
            Assert.Equal("Запуск остановлен. Игра не запускалась.", messages[2]);
        }

        [Fact]
        public void UnknownActionAndWindowEdgeAreRefused()
        {
            // An unknown action name and a windowResize edge outside the known sides are each
            // refused with their own message.
            string[] refused = OnWindow(async form => new[]
            {
                await RefusalOf(Web(form, "noSuchAction", null)),
                await RefusalOf(Web(form, "windowResize", new Dictionary<string, object> { { "edge", "x" } }))
            });
            Assert.Equal(new[] { "Неизвестное действие.", "Неизвестная сторона окна." }, refused);
        }

        [Fact]
        public void RouteCatalogShowsItsLists()
        {
            var catalog = Read(OnWindow(form => Web(form, "catalog", null)));
            // Both lists of the route catalog must be non-empty.
            Assert.True(Convert.ToInt32(catalog["domains"]) > 0 && Convert.ToInt32(catalog["addresses"]) > 0);
            Assert.Equal(12, Convert.ToString(catalog["domainVersion"]).Length);
        }

        [Fact]
        public void RunningProgramIsFoundBySearchAndPickedForThePage()
        {
            // A new temporary folder per run, so the two copied programs have image paths no other
            // process shares.
            string folder = Path.Combine(Path.GetTempPath(), "velsafen-pick-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string[] images = { Path.Combine(folder, "RallyRacer.exe"), Path.Combine(folder, "Launcher.exe") };
            var programs = images.Select(image =>
            {
                File.Copy("/bin/sleep", image);
                // The copy is made executable before it is started with an argument of 60, so each
                // program stays running for the picker to list.
                System.Diagnostics.Process.Start("chmod", "+x \"" + image + "\"").WaitForExit();
                return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(image, "60") { UseShellExecute = false });
            }).ToArray();
            try
            {
                // Filled by the driving task with the picker's rows after the search.
                string[] rows = null;
                object picked = OnWindow(async form =>
                {
                    // The picker is modal: its own loop runs this while the page's action waits on it.
                    Func<Task> choose = async () =>
                    {
                        // The picker opens from inside pickRunningApp; the driving task waits for
                        // it, then for its list to fill.
                        await Until(() => Application.OpenForms.OfType<RunningApplicationPicker>().Any(), 10);
                        var picker = Application.OpenForms.OfType<RunningApplicationPicker>().Single();
                        var list = Field<ListView>(picker, "list");
                        await Until(() => list.Items.Count > 0, 20);
                        Field<TextBox>(picker, "search").Text = "racer";
                        // The rows are read right after the search text is set and must include
                        // only the first image, so the filter applies on the text change and
                        // matches regardless of case.
                        rows = list.Items.Cast<ListViewItem>().Select(item => (string)item.Tag).ToArray();
                        ListViewItem row = list.Items.Cast<ListViewItem>().FirstOrDefault(item => (string)item.Tag == images[0]);
                        // Without the wanted row the picker is closed, so the action returns and
                        // the assertions below fail instead of the window waiting.
                        if (row == null) { picker.Close(); return; }
                        row.Selected = true;
                        Field<Button>(picker, "select").PerformClick();
                    };
                    // Started before the action so it runs inside the picker's modal loop; awaited
                    // after it so its failures reach the test.
                    Task driving = choose();
                    object reply = await Web(form, "pickRunningApp");
                    await driving;
                    return reply;
                });
                Assert.Contains(images[0], rows);
                Assert.DoesNotContain(images[1], rows);
                Assert.Equal(images[0], picked);
            }
            finally
            {
                // Both programs are killed and waited for before the folder holding their images
                // is deleted.
                foreach (var program in programs) { program.Kill(); program.WaitForExit(); }
                Directory.Delete(folder, true);
            }
        }
    }
}
