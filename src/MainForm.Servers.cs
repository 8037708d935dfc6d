/*
 * Runs the main window's server and route actions: loading the server catalog, choosing a server,
 * checking the ordinary route, probing a game boost route and polling connection ping. Each long
 * action creates a CancellationTokenSource linked to the form's lifetime token and stores it in a
 * field (serverLoadCycle, reserveCheck, boostDiscoveryCycle, connectionPingCycle), so other
 * actions can see that it is busy or cancel it. Each finally block clears its field only while the
 * field still holds its own source, which leaves a newer action's source in place. RefreshServers
 * goes through LoadServers, and SelectServer and CheckOrdinaryRoute depend on the serverCatalog it
 * leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        private async Task<object> DiscoverBoostRoute(object payload)
        {
            string route;
            // Discovery needs a route that was already verified. It refuses while a game session
            // is reserved or while another launch or discovery cycle is running, so only one boost
            // operation owns the shared fields at a time.
            if (verifiedBoostRoute == null || boostGameSession.Reserved || boostLaunchCycle != null || boostDiscoveryCycle != null)
            {
                throw new InvalidOperationException("Сначала проверьте маршрут без запуска игры.");
            }

            // Sending the payload through Json.Write and Json.Read turns any incoming object into
            // a string-keyed dictionary. A missing "route" or "id" key throws
            // KeyNotFoundException.
            Dictionary<string, object> values = Json.Read(Json.Write(payload));
            route = Convert.ToString(values["route"]);
            if (WebPreview)
            {
                // In web preview nothing is probed and the caller only gets available = false.
                return new { available = false };
            }

            using (CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                string id = Convert.ToString(values["id"]);
                // Storing the id and the cycle lets other code see which discovery is active and
                // cancel it through boostDiscoveryCycle.
                boostDiscoveryId = id;
                boostDiscoveryCycle = cycle;
                try
                {
                    // The 18-second limit covers the profile fetch and the probe together. Ending
                    // the form's lifetime also cancels it through the link.
                    cycle.CancelAfter(18000);
                    BoostConfiguration configuration = await BotAccess.Shared.BoostProfile(false, cycle.Token);
                    // The verified route gets this id, route and fresh configuration before any
                    // endpoint is probed.
                    verifiedBoostRoute.Apply(id, route, configuration, preferences, false);
                    // First throws when no endpoint has the route's id, and discovery ends with
                    // that exception.
                    BoostEndpoint endpoint = configuration.Endpoints.First(e => e.Id == route);
                    // Only the one chosen endpoint is opened. A reserve adapter is passed only
                    // when multipath is on; otherwise the argument is null.
                    using (AutoRouteProbes probes = await AutoRouteProbes.OpenSelection(configuration, new BoostEndpoint[] { endpoint }, cycle.Token, preferences.BoostMultipath ? preferences.BoostReserveAdapter : null))
                    {
                        return await probes.Readiness(endpoint, cycle.Token);
                    }
                }
                finally
                {
                    if (boostDiscoveryCycle == cycle)
                    {
                        boostDiscoveryCycle = null;
                        boostDiscoveryId = "";
                    }
                }
            }
        }

        /// <summary>
        /// Re-measures the node's ping until the cycle is cancelled or replaced. The method owns
        /// the cycle and disposes it when it exits.
        /// </summary>
        private async void WatchConnectionPing(Node node, CancellationTokenSource cycle)
        {
            try
            {
                while (!cycle.IsCancellationRequested)
                {
                    int? ping = null;
                    try
                    {
                        // Any failure other than cancellation is swallowed, so the ping stays null
                        // and null is still reported to SetDirectPing.
                        ping = await connectionPingMeasure.Invoke(node, cycle.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                    }

                    // After each await the loop stops if it was cancelled, if another watcher
                    // replaced connectionPingCycle, or if the form was disposed. This keeps an old
                    // loop from overwriting a newer reading.
                    if (cycle.IsCancellationRequested || connectionPingCycle != cycle || IsDisposed)
                    {
                        return;
                    }

                    SetDirectPing(ping);
                    // If cancellation comes during the 15-second wait, the exception is caught
                    // below and the loop ends quietly.
                    await Task.Delay(15000, cycle.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (connectionPingCycle == cycle)
                {
                    connectionPingCycle = null;
                }

                // The source is disposed even when the field has moved on, because only this
                // watcher holds it.
                cycle.Dispose();
            }
        }

        private async Task<object> RefreshServers(bool extra)
        {
            if (extra && subscriptionCycle != null)
            {
                subscriptionCycle.Cancel();
            }

            // force is true, so a running server ping is cancelled and waited out instead of
            // causing a failure.
            object result = await LoadServers(true, extra);
            if (!previewMode)
            {
                // For the "meltenor" source while BotAccess is offline, or when the catalog is
                // missing or offline, the list is returned without refreshing the profile, access
                // card, account page or web state.
                if (preferences.SubscriptionSource == "meltenor" && BotAccess.Shared.Offline)
                {
                    return result;
                }

                if (serverCatalog == null || serverCatalog.Offline)
                {
                    return result;
                }

                vpn.RefreshProfileSoon();
                RefreshAccessCard();
                if (accountPage != null)
                {
                    accountPage.RefreshView();
                }

                WebSend("state", WebState());
                AppLog.Write("Серверы", "Список серверов обновлён.");
            }

            return result;
        }

        private async Task<object> CheckOrdinaryRoute()
        {
            // reserveCheck serves as the busy flag, so a second call throws while a check is
            // running.
            if (reserveCheck != null)
            {
                throw new InvalidOperationException("Проверка уже идёт.");
            }

            if (serverCatalog == null)
            {
                throw new InvalidOperationException("Сначала загрузите список серверов.");
            }

            using (CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                reserveCheck = cycle;
                try
                {
                    // In preview mode the short-circuit gives ordinary = true without calling vpn.
                    // The only limit is the form's lifetime; there is no timeout.
                    bool ordinary = previewMode || await vpn.CheckOrdinary(serverCatalog, preferences.Clone(), cycle.Token);
                    return new { ordinary, selection = ServerState() };
                }
                finally
                {
                    if (reserveCheck == cycle)
                    {
                        reserveCheck = null;
                    }
                }
            }
        }

        private async Task<object> LoadServers(bool force, bool extra)
        {
            // Without force, a running ping makes the load fail at once. With force, the ping is
            // cancelled and the load waits for it.
            if (serverPingBusy && !force)
            {
                throw new InvalidOperationException("Дождитесь завершения проверки.");
            }

            // The snapshot records the source at the start so that a change during the awaits can
            // be detected.
            Preferences snapshot = preferences.Clone();
            if (serverLoadCycle != null)
            {
                // The previous load is cancelled so that only the newest one writes serverCatalog.
                // The old load's finally then finds serverLoadCycle changed and leaves it alone.
                serverLoadCycle.Cancel();
            }

            using (CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                serverLoadCycle = cycle;
                cycle.CancelAfter(55000);
                try
                {
                    try
                    {
                        if (force && serverPingCycle != null)
                        {
                            serverPingCycle.Cancel();
                        }

                        // Checks every 25 ms until the ping loop clears serverPingBusy. The delay
                        // uses this load's token, so the 55-second timeout also covers the wait.
                        while (serverPingBusy)
                        {
                            await Task.Delay(25, cycle.Token);
                        }

                        Subscription catalog;
                        if (previewMode)
                        {
                            catalog = new Subscription();
                            int number = 0;
                            string[] names = new string[] { "🇳🇱 AMS1", "🇳🇱 AMS2", "🇫🇮 FIN1", "🇩🇪 Frankfurt", "🇷🇺 RUS-FIN" };
                            foreach (string name in names)
                            {
                                catalog.Nodes.Add(new Node
                                {
                                    Name = name,
                                    Tag = "node-" + (++number),
                                    Outbound = Json.Obj(new object[]
                                    {
                                        "server",
                                        "192.0.2." + number,
                                        "server_port",
                                        443
                                    })
                                });
                            }
                        }
                        else
                        {
                            string profile = await BotAccess.Shared.ProfileForSelection(force, cycle.Token, extra);
                            catalog = Subscription.Parse(profile, true);
                        }

                        cycle.Token.ThrowIfCancellationRequested();
                        // If the source was switched during the load, the result is thrown away
                        // instead of being stored under the wrong source.
                        if (snapshot.SubscriptionSource != preferences.SubscriptionSource)
                        {
                            throw new InvalidOperationException("Источник подписки изменён. Откройте список серверов снова.");
                        }

                        if (!previewMode && snapshot.SubscriptionSource == "meltenor")
                        {
                            // Only the "meltenor" source gets the Offline flag, and an extra load
                            // is never marked offline. For example, extra false with BotAccess
                            // offline gives Offline = true.
                            catalog.Offline = !extra && BotAccess.Shared.Offline;
                        }

                        serverCatalog = catalog;
                    }
                    catch (AccessRevokedException)
                    {
                        ClearUnavailableServers();

                        throw;
                    }
                    catch (InvalidOperationException)
                    {
                        // The list is cleared only when access is no longer allowed; this also
                        // covers the source-change error thrown above.
                        if (!previewMode && !BotAccess.Shared.Allowed)
                        {
                            ClearUnavailableServers();
                        }

                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // If the form's lifetime ended, that cancellation goes up unchanged. A
                        // timeout or a cancel by a newer load becomes a message for the user.
                        lifetime.Token.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("Не удалось дождаться списка серверов. Проверьте соединение и повторите загрузку.");
                    }
                }
                finally
                {
                    if (serverLoadCycle == cycle)
                    {
                        serverLoadCycle = null;
                    }
                }
            }

            // Ping results are cleared after the catalog is replaced, because they belonged to the
            // previous list.
            directPings.Clear();
            // Nodes use the same exclusion filter and ServerChoice.Key that SelectServer uses, so
            // every id returned here can be selected.
            return new
            {
                selection = ServerState(),
                source = SubscriptionSources.Get(preferences.SubscriptionSource).Name,
                unsupported = serverCatalog.Unsupported,
                nodes = serverCatalog.Nodes
                    .Where(n => !Subscription.IsManualExcluded(n.Name))
                    .Select(n => new { id = ServerChoice.Key(n), name = n.Name })
                    .ToArray(),
                offline = !previewMode && serverCatalog.Offline,
                savedAt = previewMode ? "" : BotAccess.Shared.ProfileDate,
                viaBoost = extra && (previewMode || BotAccess.Shared.LastProfileViaBoost),
                proxy = !previewMode && DeveloperProxy.Load().Mode == "http"
            };
        }

        private async Task<object> SelectServer(object payload)
        {
            if (stopping || changingPreferences || downloading)
            {
                throw new InvalidOperationException("Дождитесь завершения текущего действия.");
            }

            Dictionary<string, object> values = Json.Read(Json.Write(payload));
            // A missing id counts as empty, and an empty id clears the preferred server.
            string id = values.ContainsKey("id") ? Convert.ToString(values["id"]) : "";
            if (serverPingCycle != null)
            {
                serverPingCycle.Cancel();
            }

            // With no catalog loaded, any non-empty id fails the check below.
            Node node = serverCatalog == null ? null : serverCatalog.Nodes.FirstOrDefault(n => ServerChoice.Key(n) == id && !Subscription.IsManualExcluded(n.Name));
            if (id != "" && node == null)
            {
                throw new InvalidOperationException("Список изменился. Откройте выбор сервера ещё раз.");
            }

            Preferences updated = preferences.Clone();
            updated.PreferredServer = id;
            updated.PreferredServerName = node == null ? "" : node.Name;
            // Preview assigns the preferences directly; otherwise SavePreferencesAsync decides whether
            // the update is applied.
            if (previewMode)
            {
                preferences = updated;
            }
            else
            {
                await SavePreferencesAsync(updated, false, false);
            }

            // Reading preferences again confirms the choice took effect. A null PreferredServer is
            // treated as empty, so clearing the choice passes this check.
            if ((preferences.PreferredServer ?? "") != id)
            {
                throw new InvalidOperationException("Не удалось сохранить выбор сервера.");
            }

            return WebState();
        }
    }
}
