/*
 * Measures candidate relay endpoints and returns one only after its connectivity check reports
 * both TCP and UDP. Compare samples every endpoint with at most six measurements running at once
 * and keeps the usable ones. It then passes them to FirstConnected, which tries them from lowest
 * delay and returns the first that connects. Run either takes its candidates from AutoRoutePicker
 * or confirms one named endpoint with a longer sample, then checks the candidates in order.
 * Observe wraps the measuring delegate so each measurement reports progress before and after, and
 * turns a failed measurement into an empty sample unless cancellation was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    internal static class BoostRouteDiscovery
    {
        /// <summary>
        /// Returns one element when compareRegions is false. Otherwise it returns two: index 0 is
        /// the best endpoint that is not AutomaticEligible and index 1 is the best
        /// AutomaticEligible one. Any element is null when no candidate in its group connects.
        /// </summary>
        internal static async Task<AutoRouteChoice[]> Compare(
            BoostEndpoint[] endpoints,
            bool compareRegions,
            Func<BoostEndpoint, int, int, int, CancellationToken, Task<BoostPathSample>> measure,
            Func<BoostEndpoint, CancellationToken, Task<BoostConnectivity>> connectivity,
            Action<object> progress,
            CancellationToken token)
        {
            var observed = Observe(measure, progress);
            // Caps concurrent measurements at six, so twenty endpoints run as at most six in
            // flight. The semaphore is disposed only after Task.WhenAll has finished, when every
            // Release has already run.
            using (var gate = new SemaphoreSlim(6))
            {
                var measured = await Task.WhenAll(
                    endpoints.Select(async endpoint =>
                    {
                        // If the token is cancelled while waiting, this throws before the try
                        // block, so Release is never called for a slot that was never taken.
                        await gate.WaitAsync(token);
                        try
                        {
                            var choice = new AutoRouteChoice { Endpoint = endpoint };
                            // Takes a quick sample with count 5, timeout 700 and spacing 25.
                            // Because 5 is below 10, Observe reports these as the "measure" phase.
                            choice.Sample = await observed(
                                endpoint,
                                5,
                                700,
                                25,
                                token);
                            // Every choice records the total number of endpoints compared, not its
                            // own position.
                            choice.Tested = endpoints.Length;
                            return choice;
                        }
                        finally
                        {
                            gate.Release();
                        }
                    }));
                // Only filters out unusable samples here; FirstConnected does the ordering.
                var usable = measured.Where(choice => choice.Sample.Usable).ToArray();
                if (!compareRegions)
                {
                    // The single slot holds null when FirstConnected finds nothing.
                    var one = new AutoRouteChoice[1];
                    one[0] = await FirstConnected(
                        usable,
                        connectivity,
                        progress,
                        token);
                    return one;
                }
                // Both groups are checked concurrently. Task.WhenAll keeps the argument order,
                // which fixes the index meaning of the result.
                return await Task.WhenAll(
                    FirstConnected(
                        usable.Where(c => !c.Endpoint.AutomaticEligible),
                        connectivity,
                        progress,
                        token),
                    FirstConnected(
                        usable.Where(c => c.Endpoint.AutomaticEligible),
                        connectivity,
                        progress,
                        token));
            }
        }

        /// <summary>
        /// Orders candidates by Delay, then Cost, then ordinal Id, so ties always resolve the same
        /// way. Returns null for an empty input or when no candidate passes.
        /// </summary>
        private static async Task<AutoRouteChoice> FirstConnected(
            IEnumerable<AutoRouteChoice> choices,
            Func<BoostEndpoint, CancellationToken, Task<BoostConnectivity>> connectivity,
            Action<object> progress,
            CancellationToken token)
        {
            foreach (AutoRouteChoice choice in choices
                .OrderBy(c => c.Sample.Delay)
                .ThenBy(c => c.Sample.Cost)
                .ThenBy(c => c.Endpoint.Id, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                progress(new
                {
                    phase = "connectivity",
                    route = choice.Endpoint.Id,
                    status = "checking",
                    message = "Проверяем передачу данных…"
                });
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Gives each candidate its own 14000 ms limit. Because the source is linked,
                    // cancelling the caller's token also stops the attempt.
                    attempt.CancelAfter(14000);
                    try
                    {
                        var connection = await connectivity(
                            choice.Endpoint,
                            attempt.Token);
                        // A check can complete after the caller cancelled. This makes sure such a
                        // late result is not reported as ready.
                        token.ThrowIfCancellationRequested();
                        if (connection.tcp && connection.udp)
                        {
                            progress(new
                            {
                                phase = "connectivity",
                                route = choice.Endpoint.Id,
                                status = "ready",
                                sample = choice.Sample
                            });
                            return choice;
                        }
                    }
                    catch
                    {
                        // Swallows check failures, including the 14-second per-attempt timeout, so
                        // the loop moves on to the next candidate. Only the caller's own
                        // cancellation is rethrown.
                        token.ThrowIfCancellationRequested();
                    }
                }
                // Reached when the check threw or lacked TCP or UDP.
                progress(new
                {
                    phase = "connectivity",
                    route = choice.Endpoint.Id,
                    status = "unavailable"
                });
            }
            return null;
        }

        internal static async Task<BoostDiscoveryResult> Run(
            BoostConfiguration config,
            bool automatic,
            string route,
            string exit,
            bool multipath,
            Func<BoostEndpoint, int, int, int, CancellationToken, Task<BoostPathSample>> measure,
            Func<BoostEndpoint, CancellationToken, Task<BoostConnectivity>> connectivity,
            Action<object> progress,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var observed = Observe(measure, progress);
            AutoRouteChoice[] attempts;
            if (automatic)
            {
                // The game-target delegate never probes its address. It always returns a completed
                // sample with Loss set to 100. Status strings from the picker are forwarded as
                // "status" progress events.
                attempts = await AutoRoutePicker.Select(
                    config,
                    exit,
                    new string[] { },
                    null,
                    observed,
                    (e, address, cancel) => Task.FromResult(new GameTargetSample
                    {
                        Target = address,
                        Loss = 100
                    }),
                    status => progress(new { phase = "status", message = status }),
                    token,
                    multipath,
                    false);
            }
            else
            {
                // A manual route must match the Id exactly, be Ready and use probe port 19119.
                // Otherwise it is rejected before any measuring happens.
                BoostEndpoint selected = config.Endpoints
                    .FirstOrDefault(e => e.Id == route
                        && e.Ready
                        && e.ProbePort == 19119);
                if (selected == null)
                {
                    throw new InvalidOperationException(
                        "Выбранный маршрут недоступен. Обновите серверы.");
                }
                // The confirmation sample uses count 10, timeout 1000 and spacing 75. Because
                // count reaches 10, Observe labels it the "confirm" phase.
                BoostPathSample sample = await observed(
                    selected,
                    10,
                    1000,
                    75,
                    token);
                if (!sample.Usable)
                {
                    throw new InvalidOperationException(
                        "Маршрут не прошёл проверку. Попробуйте другой вход или выход.");
                }
                attempts = new[]
                {
                    new AutoRouteChoice
                    {
                        Endpoint = selected,
                        Sample = sample,
                        Tested = 1
                    }
                };
            }
            // Checks attempts in the order given, with the same 14-second limit per attempt as
            // FirstConnected. It returns the first that passes, and an empty array falls straight
            // through to the exception.
            foreach (AutoRouteChoice chosen in attempts)
            {
                token.ThrowIfCancellationRequested();
                progress(new
                {
                    phase = "connectivity",
                    route = chosen.Endpoint.Id,
                    status = "checking",
                    message = "Проверяем передачу данных…"
                });
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    attempt.CancelAfter(14000);
                    try
                    {
                        var connection = await connectivity(
                            chosen.Endpoint,
                            attempt.Token);
                        token.ThrowIfCancellationRequested();
                        if (connection.tcp && connection.udp)
                        {
                            return new BoostDiscoveryResult { Choice = chosen };
                        }
                    }
                    catch
                    {
                        // Only caller cancellation escapes; timeouts and check errors count as an
                        // unavailable path.
                        token.ThrowIfCancellationRequested();
                    }
                }
                progress(new
                {
                    phase = "connectivity",
                    route = chosen.Endpoint.Id,
                    status = "unavailable",
                    message = "Путь не прошёл проверку подключения. Проверяем следующий…"
                });
            }
            // Reached when every attempt failed the TCP and UDP check or none were given.
            throw new InvalidOperationException(
                "Маршруты не прошли проверку передачи данных. "
                + "Повторите попытку или выберите другой выход.");
        }

        /// <summary>
        /// Returns a delegate with the same signature as measure, so callers and AutoRoutePicker
        /// can use it in place of the raw measurement.
        /// </summary>
        internal static Func<BoostEndpoint, int, int, int, CancellationToken, Task<BoostPathSample>> Observe(
            Func<BoostEndpoint, int, int, int, CancellationToken, Task<BoostPathSample>> measure,
            Action<object> progress)
        {
            return async (BoostEndpoint e, int count, int timeout, int spacing, CancellationToken cancel) =>
            {
                // The phase follows count: Compare passes 5 and gets "measure", while the manual
                // path passes 10 and gets "confirm".
                progress(new
                {
                    phase = count >= 10 ? "confirm" : "measure",
                    route = e.Id,
                    status = "checking",
                    sample = (object)null
                });
                BoostPathSample sample;
                try
                {
                    sample = await measure(e, count, timeout, spacing, cancel);
                }
                catch
                {
                    // A failed measurement becomes a sample with no delay values instead of an
                    // exception. This keeps one bad endpoint from faulting the whole Task.WhenAll
                    // in Compare.
                    cancel.ThrowIfCancellationRequested();
                    sample = BoostPathSample.From(e.Id, new List<double>(), count);
                }
                // Even after a successful measurement, a cancelled token throws here, so no final
                // event is emitted after cancellation.
                cancel.ThrowIfCancellationRequested();
                // The closing event carries the sample itself, and its status comes from Usable.
                progress(new
                {
                    phase = count >= 10 ? "confirm" : "measure",
                    route = e.Id,
                    status = sample.Usable ? "ready" : "unavailable",
                    sample
                });
                return sample;
            };
        }
    }
}
