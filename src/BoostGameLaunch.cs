/*
 * Awaits each step in turn and checks the token before and after each one, so a cancelled run
 * throws OperationCanceledException and never reaches launch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    internal static class BoostGameLaunch
    {
        internal static Task Run(
            Func<CancellationToken, Task> prepare,
            Action launch,
            CancellationToken token)
        {
            // A null before-launch step is skipped.
            return Run(prepare, null, launch, token);
        }

        internal static async Task Run(
            Func<CancellationToken, Task> prepare,
            Func<CancellationToken, Task> beforeLaunch,
            Action launch,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            await prepare(token);
            token.ThrowIfCancellationRequested();

            if (beforeLaunch != null)
            {
                await beforeLaunch(token);
            }
            // Catches cancellation requested while beforeLaunch ran.
            token.ThrowIfCancellationRequested();

            // The launch action receives no token.
            launch();
        }
    }
}
