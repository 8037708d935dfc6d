// The start: one running instance with the hand-over of a second start, the startup routine and the
// tray's immediate exit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelsaFen.Tests
{
    // Alone: the program's own window loop runs on a thread of this test while no other test
    // touches windows or the log.
    [CollectionDefinition("Start", DisableParallelization = true)]
    public class StartCollection { }

    [Collection("Start")]
    public class StartTests
    {
        [Fact]
        public void SecondStartShowsTheFirstWindowAndTheTrayExitEndsTheProgram()
        {
            // Mono's WinForms posts every await continuation to the thread that made the first
            // control of an AppDomain, so the program runs in a domain of its own, as in its process.
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                StartRun program = (StartRun)domain.CreateInstanceAndUnwrap(typeof(StartRun).Assembly.FullName, typeof(StartRun).FullName);
                string result = program.HandOverAndExit(); Assert.True(result == "", result);
            }
            finally { AppDomain.Unload(domain); }
        }
    }

    /// <summary>
    /// Runs the program in the domain it is created in: the first start, a second start, the
    /// tray's immediate exit. Returns what went wrong, or "" when every step held.
    /// </summary>
    public class StartRun : MarshalByRefObject
    {
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static bool Until(Func<bool> done, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public string HandOverAndExit()
        {
            MethodInfo run = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            AppLog.Clear();
            Exception failed = null;
            // The first start, launched at logon: the startup routine runs and hides the window.
            Thread ui = new Thread(() =>
            {
                try { run.Invoke(null, new object[] { new[] { "--simple-ui", "--startup" } }); }
                catch (Exception error) { failed = error; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            MainForm first = null;
            if (!Until(() => (first = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null || !ui.IsAlive, 30) || failed != null)
                return "no window: " + failed;
            // The startup routine runs through the access check to the recovery loop.
            if (!Until(() => Field<bool>(first, "startupAccessSettled") || !ui.IsAlive, 60) || failed != null)
                return "startup did not settle: " + failed + AppLog.Snapshot();
            Func<bool> visible = () => (bool)first.Invoke(new Func<bool>(() => first.Visible));
            if (visible() || !Field<NotifyIcon>(first, "tray").Visible) return "a startup launch shows the window or no tray icon";

            // The second start hands over to the first and returns without a window of its own.
            Stopwatch second = Stopwatch.StartNew();
            run.Invoke(null, new object[] { new[] { "--simple-ui" } });
            if (second.Elapsed.TotalSeconds > 10 || !Until(visible, 20) || Application.OpenForms.OfType<MainForm>().Count() != 1)
                return "the second start did not hand over";
            // Showing the window asks about error reports once; the user closes the question.
            if (!Field<Preferences>(first, "preferences").ErrorReportsAsked)
            {
                if (!Until(() => Application.OpenForms.OfType<ReportSettingsForm>().Any(), 20)) return "no question about error reports";
                first.Invoke(new Action(() => Application.OpenForms.OfType<ReportSettingsForm>().Single().Close()));
            }

            // «Выйти сейчас» in the tray menu closes the window and ends the run.
            ToolStripMenuItem exitNow = Field<ToolStripMenuItem>(first, "immediateExitItem");
            if (exitNow.Text != "Выйти сейчас") return "tray item " + exitNow.Text;
            first.BeginInvoke(new Action(exitNow.PerformClick));
            if (!ui.Join(TimeSpan.FromSeconds(30)) || failed != null || !first.IsDisposed) return "no clean exit: " + failed;
            string log = AppLog.Snapshot();
            if (log.Contains("Программа · Ошибка") || !log.Contains("Программа · Запуск версии 2.5.13.")) return log;
            // The instance port is free again for the next start.
            TcpListener next = new TcpListener(IPAddress.Loopback, 48171);
            next.Start();
            next.Stop();
            return "";
        }
    }
}
