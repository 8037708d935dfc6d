/*
 * Shows a modal server picker, runs a single route check and turns the last check into a routing
 * rule. ChooseServer builds the dialog in code and fills a combo box and a list view from the
 * server catalog. Ping results reach the rows through the nativeServerMeasurement callback. After
 * the dialog closes, it cancels pending cycles and applies the choice. DiagnoseRoute stores its
 * result in lastRouteDiagnostic, and SaveRouteDiagnostic needs that stored result, so a check must
 * come before a save. The save moves the target between paired VPN and direct lists on a cloned
 * Preferences.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen {
    public sealed partial class MainForm {
        /// <summary>
        /// Returns nothing; cancellations are swallowed and other failures are reported through
        /// WebNotice.
        /// </summary>
        async Task ChooseServer() {
            if (IsDisposed) return;
            try {
                using (var dialog = new Form { Text = "Выбор сервера · VELSAFEN", ClientSize = new Size(640, 500), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Theme.Background, ForeColor = Theme.Text, Font = Font }) {
                    Func<string> summary = ServerSummary;
                    Label hint = new Label { Text = "Загружаем список серверов…", Location = new Point(20, 16), Size = new Size(420, 44) };
                    ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 65), Size = new Size(480, 32) };
                    // Starts empty, so the finally block keeps measure and apply disabled until a
                    // load succeeds.
                    Node[] nodes = new Node[0];
                    choices.Width = 600;
                    ListView table = new ListView { Location = new Point(20, 110), Size = new Size(600, 222), View = View.Details, FullRowSelect = true, GridLines = false, BackColor = Theme.Surface, ForeColor = Theme.Text };
                    table.Columns.Add("Локация", 410);
                    table.Columns.Add("TCP до сервера", 160);
                    // Row i matches combo index i + 1, because index 0 is the automatic choice.
                    table.SelectedIndexChanged += (_, __) => { if (!dialog.IsDisposed && table.SelectedIndices.Count > 0) choices.SelectedIndex = table.SelectedIndices[0] + 1; };
                    // The callback may fire off the UI thread, so updates are marshalled with
                    // BeginInvoke.
                    nativeServerMeasurement = value => BeginInvoke(new MethodInvoker(() => {
                        // Each result carries the row key as id and the TCP time as ping; only
                        // the row whose Name is that id changes, and a null ping shows недоступен.
                        var result = Json.Read(Json.Write(value)); var it = table.IsDisposed ? null : table.Items[Convert.ToString(result["id"])];
                        if (it != null) it.SubItems[1].Text = result["ping"] == null ? "недоступен" : result["ping"] + " мс";
                        table.Columns[1].TextAlign = HorizontalAlignment.Center;
                    }));
                    Button measure = new Button { Text = "Проверить TCP-пинг", Location = new Point(20, 348), Size = new Size(200, 40) };
                    Button refresh = new Button { Text = "Обновить", Location = new Point(232, 348), Size = new Size(140, 40) };
                    Button apply = new Button { Text = "Выбрать", Location = new Point(450, 348), Size = new Size(170, 40), DialogResult = DialogResult.OK };
                    Button reserve = new Button { Text = "Резервное подключение", Location = new Point(20, 405), Size = new Size(172, 36), Enabled = vpn.CanUseReserve && !vpn.OnReserve };
                    // When already on reserve, the button stays visible but disabled.
                    reserve.Visible = reserve.Enabled || vpn.OnReserve;
                    // Clears the measurement callback before connecting. On success it closes with
                    // OK, so the selection step after ShowDialog still runs. On failure it
                    // restores the button and writes the message only to debug output.
                    reserve.Click += async (_, __) => { if (!await ConfirmOperation("Если VELSAFEN работает, его нужно полностью остановить. После установки резервного подключения запустится без пробного WireGuard-режима.")) return; reserve.Enabled = false; reserve.Text = "Подключаю резервный сервер…"; try { nativeServerMeasurement = null; UseVpnReserve(); dialog.DialogResult = DialogResult.OK; dialog.Close(); } catch (Exception ex) { reserve.Text = "Резервное подключение"; reserve.Enabled = vpn.CanUseReserve && !vpn.OnReserve; System.Diagnostics.Debug.WriteLine(ex.Message); } };
                    // Each load takes a new generation number, and a load finishing after a newer
                    // one has started leaves the controls alone.
                    int generation = 0;
                    async Task load(bool force) {
                        measure.Enabled = refresh.Enabled = apply.Enabled = false; hint.Text = "Обновляем список серверов…"; int current = ++generation;
                        try {
                            // A forced load calls RefreshServers; the first load uses LoadServers.
                            if (force) await RefreshServers(false); else await LoadServers(false, false);
                            if (dialog.IsDisposed || current != generation) return;
                            // Manually excluded names are filtered out, and both lists are rebuilt
                            // with the automatic entry first.
                            nodes = serverCatalog.Nodes.Where(n => !Subscription.IsManualExcluded(n.Name)).ToArray(); choices.Items.Clear(); choices.Items.Add("Автоматически"); table.Items.Clear();
                            foreach (Node node in nodes) {
                                choices.Items.Add(node.Name);
                                // The row name holds the same key that is compared with
                                // PreferredServer.
                                ListViewItem row = new ListViewItem(node.Name) { Name = ServerChoice.Key(node) };
                                row.SubItems.Add("—");
                                table.Items.Add(row);
                            }
                            // FindIndex returns -1 when nothing matches, which gives 0
                            // (automatic); a match at nodes[2] selects index 3.
                            choices.SelectedIndex = Array.FindIndex(nodes, n => ServerChoice.Key(n) == preferences.PreferredServer) + 1;
                            hint.Text = summary();
                        } catch (OperationCanceledException) { } catch (Exception ex) {
                            if (!dialog.IsDisposed && current == generation) {
                                // Clearing here leaves nodes empty, so the finally block disables
                                // measure and apply.
                                if (ex is AccessRevokedException || (!previewMode && !BotAccess.Shared.Allowed)) { nodes = new Node[0]; table.Items.Clear(); choices.Items.Clear(); }
                                // InvalidOperationException messages are shown as they are;
                                // anything else gets generic text.
                                hint.Text = ex is InvalidOperationException ? ex.Message : "Не удалось получить подписку.";
                            }
                        } finally { if (!dialog.IsDisposed && current == generation) { refresh.Enabled = true; measure.Enabled = apply.Enabled = nodes.Length > 0; } }
                    }
                    refresh.Click += async (_, __) => await load(true);
                    // Errors other than cancellation only change the hint, and the button is
                    // re-enabled unless disposed.
                    measure.Click += async (_, __) => { measure.Enabled = false; try { await MeasureServerPings(); } catch (OperationCanceledException) { } catch { if (!dialog.IsDisposed) hint.Text = "Проверка не завершена. Повторите попытку."; } finally { if (!measure.IsDisposed) measure.Enabled = true; } };
                    // The first load waits until the dialog is shown, and only Refresh forces a
                    // refresh.
                    dialog.Shown += async (_, __) => await load(false);
                    dialog.Controls.AddRange(new Control[] { hint, choices, table, measure, refresh, apply, reserve });
                    dialog.AcceptButton = apply;
                    // ShowDialog blocks until close; clearing the callback stops later
                    // measurements from touching this dialog's rows.
                    bool selected = dialog.ShowDialog(this) == DialogResult.OK; nativeServerMeasurement = null;
                    if (serverPingCycle != null) serverPingCycle.Cancel();
                    if (serverLoadCycle != null) serverLoadCycle.Cancel();
                    if (reserveCheck != null) reserveCheck.Cancel();
                    // An index of 0 or -1 sends an empty id (automatic); otherwise it sends the
                    // key of nodes[index - 1].
                    if (selected) await SelectServer(new { id = choices.SelectedIndex <= 0 ? "" : ServerChoice.Key(nodes[choices.SelectedIndex - 1]) });
                }
            } catch (OperationCanceledException) { } catch (Exception ex) { WebNotice(ex is InvalidOperationException ? ex.Message : "Не удалось загрузить список серверов. Проверьте доступ и повторите попытку."); }
        }
        /// <summary>
        /// The dialog hint: the chosen server, or automatic choice, and whether the reserve is in use.
        /// </summary>
        string ServerSummary() {
            return "Сейчас: " + (string.IsNullOrEmpty(preferences.PreferredServerName) ? "Автоматически" : preferences.PreferredServerName) + (vpn.OnReserve ? " · резервное подключение" : "");
        }
        /// <summary>
        /// Asks a yes/no question over the form; true only for Yes.
        /// </summary>
        Task<bool> ConfirmOperation(string question) {
            return Task.FromResult(MessageBox.Show(this, question, "VELSAFEN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        }
        async Task<RouteDiagnosticResult> DiagnoseRoute(object? payload) {
            // DPI mode is refused before any state changes.
            if (preferences.ConnectionMode == "dpi") throw new InvalidOperationException("В режиме DPI используйте «Проверить доступность» на странице подключения. Эта диагностика проверяет VPN-маршруты.");
            // Only one check may run at a time.
            if (routeDiagnosticCycle != null) throw new InvalidOperationException("Дождитесь проверки или остановите её.");
            // Round-tripping through Json turns any payload into a dictionary; a missing kind or
            // target key throws from the indexer.
            Dictionary<string, object?> request = Json.Read(Json.Write(payload));
            string kind = Convert.ToString(request["kind"])!;
            string target = RouteDiagnostics.Target(kind, Convert.ToString(request["target"])!);
            bool udp = request.ContainsKey("udp") && Convert.ToBoolean(request["udp"]);
            // Linked to lifetime, so shutting the form also cancels the check.
            CancellationTokenSource cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The finally block clears this field only if it still holds this cycle, then disposes
            // the source.
            routeDiagnosticCycle = cycle;
            // Cleared first, so a failed or cancelled check leaves nothing for SaveRouteDiagnostic
            // to save.
            lastRouteDiagnostic = null;
            try {
                RouteDiagnosticResult result;
                // Preview mode returns a fixed sample after a short delay without network calls.
                if (previewMode) {
                    await Task.Delay(30, cycle.Token);
                    RouteDiagnosticResult preview = new RouteDiagnosticResult { kind = kind, target = target, route = kind == "app" ? "depends" : "vpn", reason = "Общее правило · пример", note = "Демонстрационные результаты. Сетевые запросы не выполнялись.", created = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), server = "RUS → Finland · пример" };
                    preview.checks.Add(new RouteCheck("HTTPS", "ok", "Полный маршрут ответил за 142 мс · пример"));
                    if (udp) preview.checks.Add(new RouteCheck("UDP через VPN", "ok", "Контрольный пакет получил ответ · пример"));
                    result = preview;
                } else {
                    result = await vpn.DiagnoseTarget(kind, target, udp, cycle.Token);
                }
                // A result that arrives after cancellation is thrown away rather than stored.
                cycle.Token.ThrowIfCancellationRequested();
                lastRouteDiagnostic = result;
                return result;
            } finally { if (routeDiagnosticCycle == cycle) routeDiagnosticCycle = null; cycle.Dispose(); }
        }
        async Task<object?> SaveRouteDiagnostic(object? payload) {
            if (lastRouteDiagnostic == null) throw new InvalidOperationException("Сначала выполните проверку.");
            Dictionary<string, object?> request = Json.Read(Json.Write(payload));
            string route = Convert.ToString(request["route"])!;
            if (route != "direct" && route != "vpn") throw new InvalidOperationException("Выберите допустимый маршрут.");
            // Works on a clone, so the live preferences change only through the save.
            Preferences next = preferences.Clone();
            string target = lastRouteDiagnostic.target;
            bool app = lastRouteDiagnostic.kind == "app";
            // An app that BoostConfiguration matches is refused.
            if (app && BoostConfiguration.Matches(next, target)) throw new InvalidOperationException("Для этой игры выбран BOOST. Сначала отключите BOOST в игровом режиме, затем измените обычный маршрут.");
            // Only non-app targets are tested as addresses, and those that parse are normalized
            // before list lookups.
            bool ip = !app && IpRouting.TryAddress(target, out _);
            if (ip) target = IpRouting.Normalize(target);
            // Picks the list for the requested route from the pair that matches the target kind:
            // apps, IP ranges or domains.
            List<string> list = app
                ? route == "vpn" ? next.Applications : next.DirectApplications
                : ip ? route == "vpn" ? next.VpnIpRanges : next.DirectIpRanges
                : route == "vpn" ? next.VpnDomains : next.DirectDomains;
            // The opposite list of the same kind, which must not keep the target.
            List<string> other = app
                ? route == "vpn" ? next.DirectApplications : next.Applications
                : ip ? route == "vpn" ? next.DirectIpRanges : next.VpnIpRanges
                : route == "vpn" ? next.DirectDomains : next.VpnDomains;
            // A case-insensitive duplicate is not added again and skips the limit check.
            if (!list.Contains(target, StringComparer.OrdinalIgnoreCase)) {
                // Limits are 50 VPN apps, 100 direct apps and 200 for each IP or domain list;
                // adding a 201st domain throws.
                int limit = app ? (route == "vpn" ? 50 : 100) : 200;
                if (list.Count >= limit) throw new InvalidOperationException("В списке исключений достигнут лимит.");
                list.Add(target);
            }
            // Removing the target from the opposite list leaves it in exactly one list of its
            // kind.
            other.RemoveAll(v => v.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (app) next.DirectGames.RemoveAll(v => v.Equals(target, StringComparison.OrdinalIgnoreCase));
            // Preview mode assigns the preferences directly; otherwise SavePreferencesAsync is expected
            // to update them.
            if (previewMode) preferences = next; else await SavePreferencesAsync(next, false, false);
            // Comparing routing keys detects a save that did not take effect.
            if (preferences.RoutingKey() != next.RoutingKey()) throw new InvalidOperationException("Не удалось сохранить правило.");
            return preferences;
        }
    }
}
