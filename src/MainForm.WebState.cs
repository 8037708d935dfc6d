/*
 * Measures latency to the catalog's servers and streams each result to the embedded page, pushes
 * page state while the window is visible, and runs commands posted by the page, answering each
 * with a reply that carries its id. Only one ping cycle runs at a time, guarded by serverPingBusy,
 * and its cancellation source sits in serverPingCycle while it runs.
 */
using System;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        async Task MeasureServerPings()
        {
            if (serverCatalog == null)
                throw new InvalidOperationException("Сначала загрузите список серверов.");
            // A call during a running cycle returns at once rather than starting a second one over
            // the same directPings.
            if (serverPingBusy)
                return;
            serverPingBusy = true;
            // Linked to lifetime, so closing the form also cancels the cycle.
            var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            serverPingCycle = cycle;
            try
            {
                var nodes = serverCatalog.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name)).ToArray();
                // Cleared first, so entries for servers no longer listed do not survive.
                directPings.Clear();
                DirectLatency.Adapter[] adapters = new DirectLatency.Adapter[0];
                // A failed adapter lookup is ignored and measuring goes on with the empty array;
                // only cancellation escapes.
                if (!previewMode)
                    try { adapters = await Task.Run(() => DirectLatency.Adapters(), cycle.Token); }
                    catch { cycle.Token.ThrowIfCancellationRequested(); }
                // At most four measurements run at once.
                using (var gate = new SemaphoreSlim(4))
                    await Task.WhenAll(nodes.Select(async n =>
                    {
                        await gate.WaitAsync(cycle.Token);
                        try
                        {
                            // Preview mode fabricates spaced values, e.g. the node at index 2 gets
                            // 25 + 2 × 17 = 59 ms; outside preview a failed measurement leaves ms
                            // null, which is still sent.
                            int? ms = previewMode ? 25 + Array.IndexOf(nodes, n) * 17 : default(int?);
                            if (!previewMode)
                                try { ms = await Task.Run(() => DirectLatency.Measure(n, adapters, cycle.Token), cycle.Token); }
                                catch { cycle.Token.ThrowIfCancellationRequested(); }
                            // A cancelled cycle posts no late result.
                            cycle.Token.ThrowIfCancellationRequested();
                            var key = ServerChoice.Key(n);
                            directPings[key] = ms;
                            WebSend("serverPing", new { id = key, ping = ms, complete = true });
                        }
                        finally { gate.Release(); }
                    }));
            }
            finally
            {
                serverPingBusy = false;
                // Cleared only if the field still holds this cycle's source, so one stored later
                // is kept.
                if (ReferenceEquals(serverPingCycle, cycle))
                    serverPingCycle = null;
                cycle.Dispose();
            }
        }
        async void PushWebState()
        {
            if (!Visible || WindowState == FormWindowState.Minimized)
                return;
            await RefreshHomeGame();
            // The form may close during the await above.
            if (!IsDisposed)
                WebSend("state", WebState());
        }
        async void WebCommandReceived(CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any other source are dropped without a reply.
            if (e.Source!=WebOrigin && e.Source!=WebOrigin + "index.html") return;
            string id=null; string action=null;
            // Only InvalidOperationException messages reach the page; other failures get a generic
            // message, and id stays null if parsing fails before it is read.
            try
            {
                var raw=e.WebMessageAsJson;
                if (raw.Length>100000) return;
                var m=Json.Read(raw); id=Convert.ToString(m["id"]); action=Convert.ToString(m["action"]);
                if (id.Length>80) return;
                // A repeat of a running action is rejected, not queued; the finally below frees
                // the name even when the command fails.
                if (!webCommands.Add(action)) throw new InvalidOperationException("Действие уже выполняется.");
                object result;
                try { result=await ExecuteWebAction(action, m.ContainsKey("payload")?m["payload"]:null); }
                finally { webCommands.Remove(action); }
                WebSend("reply", new { id=id, result=result });
            }
            catch(OperationCanceledException) { WebSend("reply", new { id=id, error="Действие отменено." }); }
            catch(Exception x) { WebSend("reply", new { id=id, error=x is InvalidOperationException?x.Message:"Не удалось выполнить действие. Попробуйте ещё раз." }); }
        }
    }
}
