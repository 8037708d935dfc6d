/*
 * Decides, before a deferred exit, whether the game's route has to outlive the VPN: true when a
 * game that the settings route (BOOST, direct games or a detected Steam game) is running now, so
 * the VPN stops but the router stays until the game closes.
 */
using System.Threading;

namespace VelsaFen
{
    internal static class NetworkReserve
    {
        /// <summary>
        /// Runs the process scan with the given settings; force keeps the route without a scan.
        /// </summary>
        internal static bool Enable(Preferences settings, bool force, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return force || new GameDetector().HasRunningGame(settings);
        }
    }
}
