// VELSAFEN VPN — connection orchestrator.

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    public sealed partial class VpnController : IDisposable {
        async Task ConnectLoop(CancellationToken token) {
            int fails = 0; bool wasConnected = false;
            try {
                while (!token.IsCancellationRequested) {
                    // Remembers whether any earlier pass reached a connection before connectedAt
                    // is cleared, so a later RoutesUnavailable stops the loop only if no pass in
                    // this run ever connected.
                    wasConnected |= connectedAt.HasValue;
                    connectedAt = null;
                    string reason=null; bool lastRevoked=false; bool lastUnavailable=false;
                    restarting = false;
                    // The attempt source is linked to the loop token and kept in a field, so
                    // cancelling it ends only the current attempt, while cancelling the loop token
                    // ends the whole loop.
                    using (attempt = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                        try {
                            if (guard!=null&&!guard.VpnEnabled) {
                                // If the guard cannot be re-enabled, it is discarded and
                                // AppliedPreferences cleared before rethrowing, so the exception
                                // reaches the catch clauses below like any other failed attempt.
                                try { await guard.SetVpnEnabled(true, attempt.Token); }
                                catch { guard.Dispose(); guard=null; AppliedPreferences=null; throw; }
                            }
                            await connectSession.Invoke(preferences().Clone(), attempt.Token);
                        } catch(OperationCanceledException) { token.ThrowIfCancellationRequested();
                        } catch(RoutesUnavailable ex) { reason=ex.Message; lastUnavailable=true;
                        } catch(AccessRevokedException ex) { reason=ex.Message; lastRevoked=true;
                        } catch(Exception ex) {
                            // A session that lasted over two minutes restarts the recovery count
                            // at 1; otherwise each generic failure adds one.
                            recoveryFailures = connectedAt.HasValue && (DateTime.UtcNow-connectedAt.Value)>TimeSpan.FromMinutes(2) ? 1 : recoveryFailures+1;
                            string message="Не удалось восстановить связь. Проверьте интернет.";
                            // InvalidOperationException messages are shown to the user as they
                            // are, which is how the repair messages in ConnectSessionRepair and
                            // CoreRestored reach the status line; other exceptions get the generic
                            // text.
                            if(ex is InvalidOperationException) message=ex.Message;
                            // Core and dpi are released after every attempt, whether it succeeded,
                            // failed or was cancelled.
                            reason=message; } finally { OnReserve=false; if(core!=null) { core.Dispose(); core=null; } if(dpi!=null) { dpi.Dispose(); dpi=null; } }
                    }
                    attempt=null;
                    token.ThrowIfCancellationRequested();
                    // A guard that is no longer alive is dropped, so the next pass starts without
                    // it.
                    if(guard!=null && !guard.Alive) { guard.Dispose(); guard=null; AppliedPreferences=null; }
                    // Losing routes ends the loop only when this run never connected, for example
                    // when WaitForConnectivity gives up before the first connection.
                    if(lastUnavailable && !wasConnected && !connectedAt.HasValue) {
                        CurrentServer=null; CurrentServerName=null;
                        Notify("error", reason); break;
                    }
                    // Revoked access always ends the loop and drops the guard, whatever the
                    // auto-recover setting.
                    if(lastRevoked) {
                        if(guard!=null) { guard.Dispose(); guard=null; } AppliedPreferences=null;
                        Notify("error", reason); break;
                    }
                    // With auto-recover off, any fault ends the loop; only a settings restart goes
                    // on.
                    if(!preferences().AutoRecover && !restarting) {
                        Notify("error", (reason??"Соединение потеряно.") +
                            " Автовосстановление выключено. Включите «Восстанавливать соединение» в настройках или переподключитесь вручную.");
                        break;
                    }
                    // A connection that survived two minutes is healthy; a new fault
                    // starts a new ladder.
                    if(connectedAt.HasValue && (DateTime.UtcNow-connectedAt.Value)>TimeSpan.FromMinutes(2)) fails=0;
                    // Settings-triggered restart is not a fault: it rejoins after
                    // a one-second pause without counting a failure.
                    if(!restarting) fails=Math.Min(fails+1,6);
                    // The pause doubles per fault: fails 1 gives 2<<0 = 2 s, then 4, 8, 16 and 32
                    // s; fails 6 gives 2<<5 = 64, capped to 60 s. Because fails stops at 6, the
                    // shift never passes 5.
                    int delay = restarting ? 1 : Math.Min(60, 2 << Math.Min(Math.Max(0, fails-1), 5));
                    Notify("degraded", restarting ? "Применяем изменения и восстанавливаем связь…" : (reason??"Соединение потеряно.") + " Повтор через " + delay + " с.");
                    using (attempt=CancellationTokenSource.CreateLinkedTokenSource(token)) {
                        // Cancelling only the attempt source cuts the pause short and starts the
                        // next pass at once; the loop ends only if the outer token is cancelled.
                        try { await wait(delay * 1000, attempt.Token); }
                        catch(OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                    }
                    attempt=null;
                }
            } catch(OperationCanceledException) {
                // Every cancellation, during an attempt or a pause, ends here with the "off"
                // status.
                Notify("off","Подключайтесь, когда нужно");
            } finally {
                attempt=null;
                if(core!=null) { core.Dispose(); core=null; }
                // The server is cleared only on cancellation; a break keeps it, except in the
                // unavailable case, which clears it itself.
                if(token.IsCancellationRequested) { CurrentServer=null; CurrentServerName=null; }
            }
        }

        /// <summary>
        /// Waits until the OS reports a network connection again, checking
        /// every 1.5 seconds up to eight times before giving up.
        /// </summary>
        async Task WaitForConnectivity(CancellationToken token) {
            // Returns at once without any status change when a network is already reported.
            if (!string.IsNullOrEmpty(NetworkSnapshot.Read())) return;
            Notify("degraded","Нет сетевого подключения. Ждём Wi-Fi или кабель…");
            // At most eight checks 1.5 s apart, so it waits about 12 seconds before giving up; the
            // delay throws if the token is cancelled.
            for (int i = 0; i < 8; i++) {
                await System.Threading.Tasks.Task.Delay(1500, token);
                if (!string.IsNullOrEmpty(NetworkSnapshot.Read())) return;
            }
            // ConnectLoop handles this exception as routes unavailable.
            throw new RoutesUnavailable("Нет подключения к интернету. Проверьте Wi-Fi или кабель и повторите попытку.");
        }

        /// <summary>
        /// Same-instance repair: rebuilds the routing guard on the same port
        /// and password, re-applies the boost route and measures the delay.
        /// </summary>
        async Task<int?> ConnectSessionRepair(Preferences settings, CancellationToken token) {
            // Both refusals are InvalidOperationException, so ConnectLoop shows their text as is.
            if(!preferences().AutoRecover) throw new InvalidOperationException("Сетевое ядро не отвечает. Автовосстановление выключено.");
            if(!repairs.TryRepair(DateTime.UtcNow)) throw new InvalidOperationException("Сетевое ядро повторно теряет связь. Автовосстановление временно ограничено.");
            Notify("degraded","Восстанавливаем маршруты и DNS…");
            // Port, password and tunnel mode are read before disposal because the guard is
            // replaced with a new one that must reuse them.
            int port=guard.Port; string password=guard.Password; bool useTun=guard.UseTun;
            guard.Dispose(); guard=new RoutingGuard(port,password);
            // Any failure that is not a cancellation returns null instead of throwing, and a null
            // delay means the repair did not restore traffic.
            try { await guard.Start(settings,token,useTun,0); await SetCurrentBoostRoute(settings,token);
                return await guard.Delay(token);
            } catch { token.ThrowIfCancellationRequested(); return null; }
        }

        /// <summary>
        /// Returns true when traffic now runs through the selected node and false when it stays on
        /// the previous one; switchedDelay holds the delay measured for the route that was switched
        /// to.
        /// </summary>
        async Task<bool> CoreRestored(Subscription sub,Measurement selected,Measurement previous,Preferences settings,string dns,bool xray,CancellationToken token) {
            switchedDelay=null;
            if(settings.Developer.Mode!="http") {
                // First throws if the subscription has no node with the selected tag.
                Node node=sub.Nodes.First(n=>n.Tag==selected.Tag);
                var measured=await BoostReserve.Measure(node,settings,xray,dns,token,expectedExit);
                if(measured==null) return false;
            }
            // Without xray, a different tag is switched on the running core; if there is no delay
            // or the exit does not match, the previous tag is selected again.
            if(!xray && selected.Tag!=previous.Tag) {
                await core.Select(selected.Tag,token,"vpn"); switchedDelay=await guard.Delay(token);
                bool matched=switchedDelay!=null;
                if(matched && settings.Developer.Mode!="http") {
                    string country=await ExitAddressProbe.Country(guard.Port,guard.Password,token);
                    matched=BoostReserve.MatchesExit(country,expectedExit);
                }
                if(matched) return true;
                await core.Select(previous.Tag,token,"vpn"); return false;
            }
            Notify("degraded",selected.Tag==previous.Tag?"Восстанавливаем VPN-соединение…":"Подключаем проверенный сервер…");
            // The core is rebuilt with the selected tag, and a missing delay or a wrong exit
            // throws into the catch below, which falls back to the previous tag.
            core.Dispose(); core=new Core("vpn",xray);
            try { await core.Start(sub,selected.Tag,false,dns,token,guard.Port,settings,guard.Password); switchedDelay=await guard.Delay(token);
                if(switchedDelay==null) throw new InvalidOperationException("Новый маршрут не ответил."); if(settings.Developer.Mode!="http") {
                    string country=await ExitAddressProbe.Country(guard.Port,guard.Password,token);
                    if(!BoostReserve.MatchesExit(country,expectedExit)) throw new InvalidOperationException("Новый маршрут не ответил.");}
                    CatalogTransport.Set(core,guard.Port,guard.Password);return true;
            } catch { token.ThrowIfCancellationRequested(); }
            // The fallback starts the previous tag on a fresh core and throws if it also gives no
            // delay, so a false result means the previous route answered.
            core.Dispose(); core=new Core("vpn",xray);
            await core.Start(sub,previous.Tag,false,dns,token,guard.Port,settings,guard.Password);
            int? delay=await guard.Delay(token);
            if(delay==null) throw new InvalidOperationException("VPN-серверы не ответили.");
            CatalogTransport.Set(core,guard.Port,guard.Password);return false;
        }
    }
}
