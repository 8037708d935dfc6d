// The maker's service as the program joins it, inside the world of stubs/run: sign-in and logout from the page's
// actions, the access check of an unpaid device, the update, the support report and the error reports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static VelsaFen.Tests.MainFormTests;

namespace VelsaFen.Tests
{
    [Collection("MainForm")]
    public class ServiceTests
    {
        [Fact]
        public void SignInCompletesWhenTheBotConfirmsAndLogoutUnlinks()
        {
            // This variable names the file in which the stub desktop opener records every link it
            // receives.
            string opened = Environment.GetEnvironmentVariable("STUBS_OPENED");
            OnWindow(async form =>
            {
                // The start has settled on its interface (showing it ends any sign-in begun before).
                Assert.True(await Until(() => form.NativeReady, 20));
                // The page's login action stays pending until the code is confirmed.
                Task<object> login = Web(form, "login");
                // Either a sign-in link appears or the action ends; an early end is caught on the
                // next line.
                Assert.True(await Until(() => Field<string>(form, "loginUrl") != null || login.IsCompleted, 40), "No sign-in code arrived.");
                Assert.False(login.IsCompleted, "The sign-in ended before its code was confirmed.");
                // The page's Telegram button: the link goes to the desktop's opener, which records it.
                await Web(form, "loginOpen");
                string url = Field<string>(form, "loginUrl");
                // The opener's record must hold the exact link, one per line.
                Assert.True(await Until(() => File.Exists(opened) && File.ReadAllLines(opened).Contains(url), 10), "xdg-open did not get " + url);
                Assert.StartsWith("https://t.me/example_login_helper?start=", url);
                // The bot's part: the code is confirmed for a paid account.
                WorldCalls.MarkPaid();
                // The code is everything after "start=", which is six characters long.
                WorldCalls.Confirm(url.Substring(url.IndexOf("start=") + 6));
                // Confirmation resolves the pending login action to true.
                Assert.Equal(true, await login);
                Assert.True(BotAccess.Shared.Allowed && BotAccess.Shared.Linked);

                await Web(form, "logout");
                Assert.False(BotAccess.Shared.Linked);
                Assert.NotEmpty(WorldCalls.Arrived("logout"));
                // After logout a forced refresh fails and the program asks for sign-in again.
                Assert.False(await BotAccess.Shared.Refresh(true, CancellationToken.None));
                Assert.True(BotAccess.Shared.LoginRequired);
                return true;
            });
        }

        [Fact]
        public void AccessCheckRefusesAnUnpaidDeviceUntilItIsPaid()
        {
            // The run returns "" when every step held, otherwise the failure text, which becomes
            // the assertion message.
            string result = FreshDevice.Run<UnpaidDeviceRun>();
            Assert.True(result == "", result);
        }

        [Fact]
        public void UpdateIsFoundResumedAfterACutAndItsInstallerStarted()
        {
            var token = new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token;
            // The release is published only for this check; finally withdraws it before anything
            // else runs.
            WorldCalls.Publish(true);
            ReleaseInfo release;
            try { release = ServerClient.Shared.CheckRelease(token).Result; }
            finally { WorldCalls.Publish(false); }
            Assert.Equal("2.6.0", release.Version);
            string cached = ServerClient.Shared.CacheRelease(release, null, token).Result;
            // A cut: only the first half reached the disk.
            byte[] whole = File.ReadAllBytes(cached);
            File.Delete(cached);
            // The whole file is replaced by a .part file holding its first half, as if the
            // download had broken off.
            File.WriteAllBytes(cached + ".part", whole.Take(whole.Length / 2).ToArray());
            // The second call must resume, not restart: the hash matches, and for a 1000-byte file
            // the last request asks "bytes=500-".
            Assert.Equal(cached, ServerClient.Shared.CacheRelease(release, null, token).Result);
            Assert.Equal(release.Hash, UpdateInstaller.Hash(cached));
            Assert.Equal("bytes=" + whole.Length / 2 + "-", WorldCalls.Arrived("downloads").Last()["range"]);

            int progress = 0;
            // The progress callback records the last value reported, which must reach 100.
            string installer = UpdateInstaller.Prepare(release, false, p => progress = p, token).Result;
            Assert.Equal("VELSAFEN-2.6.0-setup.exe", Path.GetFileName(installer));
            Assert.Equal(100, progress);
            string record = Path.Combine(Environment.GetEnvironmentVariable("STUBS_RUN"), "installer.txt");
            // An old record is removed so the wait below sees only this launch.
            if (File.Exists(record)) File.Delete(record);
            UpdateInstaller.Launch(installer, token).Wait();
            // The record is written by the stubbed installer; it is polled up to 300 times at 100
            // ms, i.e. 30 seconds.
            for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
            Assert.Equal("/SP- /SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTARGS=--updated-off", File.ReadAllText(record).Trim());
        }

        [Fact]
        public void SupportReportIsAcknowledgedAndRetriedAfterARefusal()
        {
            OnWindow(async form =>
            {
                Assert.True(await Until(() => form.NativeReady, 20));
                // The service refuses every attempt of the first send.
                WorldCalls.Refuse("diagnostic-reports", 2);
                await Web(form, "supportDiagnose");
                Assert.Contains("Отправка не подтверждена", Field<string>(form, "diagnosticText"));
                // With the count at 0 the stub accepts again.
                WorldCalls.Refuse("diagnostic-reports", 0);
                await Web(form, "retryDiagnosticReport");
                Assert.Contains("✓ Отчёт получен сервером", Field<string>(form, "diagnosticText"));
                string id = Field<SupportReport>(form, "pendingSupportReport").report_id;
                // Exactly one arrived request carries the pending report's id, so the retry sent
                // the same report once.
                Assert.Single(WorldCalls.Arrived("diagnostic-reports"), r => (string)r["report_id"] == id);
                return true;
            });
        }

        [Fact]
        public void ErrorReportIsDeliveredWhenItIsDue()
        {
            // Reporting counts as asked and enabled; finally resets to default preferences so
            // later tests start without it.
            ErrorReports.Configure(new Preferences { ErrorReportsAsked = true, ErrorReportsEnabled = true });
            try
            {
                ErrorReports.Record("app_update");
                // An hour has passed since the consent: the queue is due at the next 30-second check.
                var queue = typeof(ErrorReports).GetField("queue", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                ((ReportState)queue.GetType().GetField("State", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queue)).Next = DateTime.UtcNow.AddMinutes(-1);
                using (var lifetime = new CancellationTokenSource())
                {
                    // Run loops until the lifetime token is cancelled; delivery is polled once a
                    // second for up to a minute.
                    Task run = ErrorReports.Run(lifetime.Token);
                    Func<bool> delivered = () => WorldCalls.Arrived("error-reports").Any(r => ((IEnumerable)r["events"]).Cast<Dictionary<string, object>>().Any(e => (string)e["code"] == "app_update"));
                    for (int i = 0; i < 60 && !delivered(); i++) Thread.Sleep(1000);
                    lifetime.Cancel();
                    Assert.True(delivered(), "No error report arrived.");
                    Assert.Matches("^Последний отчёт", ErrorReports.Status);
                }
            }
            finally { ErrorReports.Configure(new Preferences()); }
        }
    }

    /// <summary>
    /// The program's access on a fresh device: refused while unpaid, passes once paid.
    /// Returns what went wrong, or "" when every step held.
    /// </summary>
    public class UnpaidDeviceRun : FreshDevice
    {
        /// <summary>
        /// Each check returns its failure text at the first step that breaks; "" means all held.
        /// </summary>
        protected override string Then(CancellationToken token)
        {
            // An unpaid but linked device is refused with the exact payment message.
            if (BotAccess.Shared.EnsureConnectionAccess(token).Result) return "an unpaid device was let in";
            if (!BotAccess.Shared.Linked || BotAccess.Shared.Message != "Доступ не оплачен. Оплатите подписку в Telegram.") return "refused with: " + BotAccess.Shared.Message;
            WorldCalls.MarkPaid();
            if (!BotAccess.Shared.EnsureConnectionAccess(token).Result) return "a paid device was refused: " + BotAccess.Shared.Message;
            // Once paid, the profile from the service must parse into the world's three nodes.
            if (Subscription.Parse(ServerClient.Shared.Profile(token, false).Result, true).Nodes.Count != 3) return "the profile lacks the world's nodes";
            return "";
        }
    }
}
