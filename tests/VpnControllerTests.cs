// Rules of the VPN session life cycle in VpnController: the connect loop with its back-off and its
// ends, reconnect and stop, and the answers the interface gets while no router runs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelsaFen.Tests
{
    public class VpnControllerTests
    {
        // The session and the pauses are handed in, so the loop runs without the engine.
        sealed class Loop
        {
            /// <summary>
            /// Holds "phase: detail" strings from Changed. It is locked because the handler runs on
            /// the loop's thread while a test reads it through Saw.
            /// </summary>
            internal readonly List<string> Reports = new List<string>();
            /// <summary>
            /// Holds each delay the controller asked for, in milliseconds and in order, so a test
            /// can compare the whole back-off sequence.
            /// </summary>
            internal readonly List<int> Pauses = new List<int>();
            internal readonly Preferences Settings = new Preferences();
            /// <summary>
            /// Raised in Run with Interlocked.Increment and handed to the session delegate as its
            /// pass number, so the first pass sees 1.
            /// </summary>
            internal int Sessions;
            /// <summary>
            /// Holds the Preferences object the controller gave to the last session, kept so a test
            /// can compare it with Settings.
            /// </summary>
            internal Preferences Passed;
            internal VpnController Vpn;
            readonly Func<int, CancellationToken, Task> session;
            /// <summary>
            /// Once this many pauses are recorded, Pause waits on its token instead of finishing at
            /// once, so a failing loop parks until Stop. The default int.MaxValue never holds.
            /// </summary>
            readonly int pausesBeforeHold;

            internal Loop(Func<int, CancellationToken, Task> session, int pausesBeforeHold = int.MaxValue)
            {
                this.session = session;
                this.pausesBeforeHold = pausesBeforeHold;
                // The controller reads Settings through the first delegate and uses Run and Pause
                // in place of the engine and real delays.
                Vpn = new VpnController(() => Settings, Run, Pause);
                Vpn.Changed += (phase, detail, delay) => { lock (Reports) Reports.Add(phase + ": " + detail); };
            }

            Task Run(Preferences settings, CancellationToken token)
            {
                Passed = settings;
                return session(Interlocked.Increment(ref Sessions), token);
            }

            Task Pause(int milliseconds, CancellationToken token)
            {
                lock (Pauses) Pauses.Add(milliseconds);
                // With pausesBeforeHold 7, pauses one to six complete at once and the seventh
                // waits with no time limit until the token is cancelled.
                return Pauses.Count >= pausesBeforeHold ? Task.Delay(-1, token) : Task.CompletedTask;
            }

            internal bool Saw(string report)
            {
                lock (Reports) return Reports.Contains(report);
            }
        }

        static void Until(Func<bool> condition)
        {
            // SpinUntil gives false after 10000 ms, so a condition that never holds fails the test
            // instead of hanging it.
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }

        [Fact]
        public async Task ConnectRunsTheSessionOnACopyAndStopTurnsItOff()
        {
            // The session only ends when its token is cancelled, so it stays up until Stop.
            var loop = new Loop((pass, token) => Task.Delay(-1, token));
            loop.Vpn.Connect();
            Until(() => loop.Sessions == 1);
            Assert.NotSame(loop.Settings, loop.Passed);
            Assert.True(loop.Vpn.Active);
            await loop.Vpn.Stop();
            Assert.False(loop.Vpn.Active);
            Assert.True(loop.Saw("off: Подключайтесь, когда нужно"));
        }

        [Fact]
        public async Task FailedPassesPauseTwoSecondsDoublingUpToSixty()
        {
            // Every pass fails after one yield. The seventh pause holds, so exactly seven pauses
            // are recorded: 2000 doubles on each failure until the doubling of 32000 is capped at
            // 60000, which then repeats.
            var loop = new Loop(async (pass, token) => { await Task.Yield(); throw new InvalidOperationException("Сервер не ответил."); }, 7);
            loop.Vpn.Connect();
            Until(() => loop.Pauses.Count == 7);
            Assert.Equal(new[] { 2000, 4000, 8000, 16000, 32000, 60000, 60000 }, loop.Pauses);
            Assert.True(loop.Saw("degraded: Сервер не ответил. Повтор через 2 с."));
            await loop.Vpn.Stop();
        }

        [Fact]
        public async Task OnlyInvalidOperationMessagesReachTheStatusLine()
        {
            // The IOException's own text must not appear; a fixed message is reported in its
            // place.
            var loop = new Loop(async (pass, token) => { await Task.Yield(); throw new System.IO.IOException("socket 10054"); }, 1);
            loop.Vpn.Connect();
            Until(() => loop.Pauses.Count == 1);
            Assert.True(loop.Saw("degraded: Не удалось восстановить связь. Проверьте интернет. Повтор через 2 с."));
            await loop.Vpn.Stop();
        }

        [Fact]
        public void RevokedAccessEndsTheLoopWithAnError()
        {
            // No hold count is needed, since a revoked access ends the loop without any pause;
            // CanRetry turning true marks that end.
            var loop = new Loop(async (pass, token) => { await Task.Yield(); throw new AccessRevokedException(); });
            loop.Vpn.Connect();
            Until(() => loop.Vpn.CanRetry);
            Assert.Equal(1, loop.Sessions);
            Assert.Empty(loop.Pauses);
            // Comparing against a fresh instance's Message keeps the test independent of the
            // message text.
            Assert.True(loop.Saw("error: " + new AccessRevokedException().Message));
        }

        [Fact]
        public void WithoutAutoRecoveryAFaultEndsTheLoop()
        {
            var loop = new Loop(async (pass, token) => { await Task.Yield(); throw new InvalidOperationException("Сеть изменилась."); });
            loop.Settings.AutoRecover = false;
            loop.Vpn.Connect();
            Until(() => loop.Vpn.CanRetry);
            Assert.Empty(loop.Pauses);
            Assert.Contains(loop.Reports, r => r.StartsWith("error: Сеть изменилась. Автовосстановление выключено."));
        }

        [Fact]
        public async Task ReconnectRestartsTheSessionAfterOneSecondWithoutAFault()
        {
            var loop = new Loop((pass, token) => Task.Delay(-1, token));
            loop.Vpn.Connect();
            Until(() => loop.Sessions == 1);
            // The reconnect cancels the running session and pauses 1000 ms before pass 2. No 2000
            // ms fault pause is taken.
            loop.Vpn.RequestReconnect();
            Until(() => loop.Sessions == 2);
            Assert.Equal(new[] { 1000 }, loop.Pauses);
            Assert.True(loop.Saw("degraded: Применяем изменения и восстанавливаем связь…"));
            await loop.Vpn.Stop();
        }

        [Fact]
        public async Task WithoutARouterCallsRefuseOrAnswerUnavailable()
        {
            // Built with only the settings delegate and never connected, so no router runs.
            var vpn = new VpnController(() => new Preferences());
            var apply = await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.ApplyBoostInPlace(new Preferences(), CancellationToken.None, new BoostConfiguration()));
            Assert.Equal("Сначала обновите подключение.", apply.Message);
            var dpi = await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.CheckDpi(CancellationToken.None));
            Assert.Equal("Сначала включите режим «Обход DPI».", dpi.Message);
            // These queries answer null without a router, while the two calls above throw.
            Assert.Null(await vpn.ExitAddress(CancellationToken.None));
            Assert.Null(await vpn.DiagnoseLivePath(CancellationToken.None));
            Assert.Null(await vpn.BoostConnections(CancellationToken.None));
        }
    }
}
