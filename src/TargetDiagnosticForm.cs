/*
 * The route-check window: the user picks a site (domain or IP) or an application, optionally asks
 * for a UDP check, and sees how VELSAFEN routes it, with the checks and connections of the run.
 * All work goes through the callbacks the owner hands in: diagnose ({kind, target, udp}), apply
 * ({route: "vpn" | "direct"}) for the last result, export, and cancel for a running check.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen
{
    /// <summary>
    /// The running and haveResult flags drive UpdateButtons. Check, Apply and the stop button test
    /// them, so a second check cannot start while one runs, and a rule or report is offered only
    /// after a result.
    /// </summary>
    internal sealed class TargetDiagnosticForm : SettingsDialog
    {
        private readonly Func<object, Task<RouteDiagnosticResult>> diagnose;
        private readonly Func<object, Task<object>> apply;
        private readonly Func<object> export;
        private readonly Action cancel;
        /// <summary>
        /// Only Browse reads this flag.
        /// </summary>
        private readonly bool preview;
        private readonly ActionButton site, app, browse, check, stop, viaVpn, direct, save;
        private readonly TextBox target, output;
        private readonly CheckBox udp;
        private readonly Label status;
        /// <summary>
        /// Passed as-is to diagnose as "site" or "app".
        /// </summary>
        private string kind = "site";
        private bool running, haveResult;

        internal TargetDiagnosticForm(Func<object, Task<RouteDiagnosticResult>> diagnose, Func<object, Task<object>> apply,
            Func<object> export, Action cancel, bool preview)
            : base("Проверка маршрута", "Как VELSAFEN направляет сайт или приложение.", "ДИАГНОСТИКА")
        {
            this.diagnose = diagnose; this.apply = apply; this.export = export; this.cancel = cancel; this.preview = preview;
            site = ButtonAt("Сайт или IP-адрес", 28, 132, 246, true);
            app = ButtonAt("Приложение", 286, 132, 246, true);
            site.Click += delegate { SelectKind("site"); };
            app.Click += delegate { SelectKind("app"); };
            // SelectKind narrows the box to 372 in app mode, so it ends at x 400 and leaves room
            // for the browse button at x 412.
            target = new TextBox { Location = new Point(28, 190), Size = new Size(504, 28), BackColor = Theme.Surface, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11F), AccessibleName = "Что проверить" };
            Controls.Add(target);
            browse = ButtonAt("Обзор…", 412, 184, 120, true);
            browse.Click += delegate { Browse(); };
            udp = new CheckBox { Text = "Проверить UDP через VPN (голос, игры)", Location = new Point(28, 228), Size = new Size(504, 26),
                ForeColor = Theme.Text, BackColor = Theme.Background, AccessibleName = "Проверить UDP" };
            Controls.Add(udp);
            check = ButtonAt("Проверить", 28, 262, 246);
            stop = ButtonAt("Остановить", 286, 262, 246, true);
            // Check catches its own failures and cancellation, so awaiting it here surfaces
            // nothing to the click handler.
            check.Click += async delegate { await Check(); };
            // The "stopped" text appears only if the check then ends with
            // OperationCanceledException.
            stop.Click += delegate { if (running) { cancel(); status.Text = "Останавливаем проверку…"; } };
            status = Caption("Введите домен, IP-адрес или путь к программе.", 28, 312, 504, 22, 9.5F, Theme.Muted);
            SurfacePanel panel = new SurfacePanel { Location = new Point(28, 340), Size = new Size(504, 234) };
            output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, BorderStyle = BorderStyle.None,
                Location = new Point(14, 12), Size = new Size(476, 210), BackColor = Theme.Surface, ForeColor = Theme.Text,
                Font = new Font("Consolas", 9F), AccessibleName = "Результат проверки" };
            panel.Controls.Add(output);
            Controls.Add(panel);
            viaVpn = ButtonAt("Всегда через VPN", 28, 584, 160, true);
            direct = ButtonAt("Всегда напрямую", 200, 584, 160, true);
            save = ButtonAt("Сохранить отчёт", 372, 584, 160, true);
            viaVpn.Click += async delegate { await Apply("vpn"); };
            direct.Click += async delegate { await Apply("direct"); };
            save.Click += delegate { Export(); };
            Explain(viaVpn, "Добавить проверенную цель в исключения «Через VPN».");
            Explain(direct, "Добавить проверенную цель в исключения «Напрямую».");
            ActionButton close = ButtonAt("Закрыть", 402, 651, 130, true);
            close.Click += delegate { Close(); };
            CancelButton = close;
            // With this, Enter in the dialog starts a check.
            AcceptButton = check;
            // Closing the window stops a check that is still running.
            FormClosing += delegate { if (running) cancel(); };
            SelectKind("site");
            UpdateButtons();
        }

        private void SelectKind(string next)
        {
            kind = next;
            site.Selected = kind == "site";
            app.Selected = kind == "app";
            browse.Visible = kind == "app";
            target.Width = kind == "app" ? 372 : 504;
            // UDP applies only to sites. Switching to an application unchecks it, so a hidden tick
            // is never sent.
            udp.Enabled = kind == "site" && !running;
            if (kind != "site") udp.Checked = false;
        }

        /// <summary>
        /// Preview mode opens no file dialog.
        /// </summary>
        private void Browse()
        {
            if (preview) return;
            using (OpenFileDialog pick = new OpenFileDialog { Title = "Выберите программу", Filter = "Программы (*.exe)|*.exe|Все файлы|*.*" })
                if (pick.ShowDialog(this) == DialogResult.OK) target.Text = pick.FileName;
        }

        private async Task Check()
        {
            // The guard stops a second run while one is in progress, for example when Enter is
            // pressed during a check.
            if (running) return;
            if (target.Text.Trim().Length == 0) { status.Text = "Введите, что проверить."; return; }
            // The old result is dropped first, so the rule and report buttons stay disabled until
            // this run succeeds.
            running = true; haveResult = false;
            output.Clear();
            status.ForeColor = Theme.Muted;
            status.Text = "Проверяем маршрут…";
            UpdateButtons();
            try
            {
                RouteDiagnosticResult result = await diagnose(new { kind = kind, target = target.Text.Trim(), udp = udp.Checked });
                // The window may have been closed while awaiting. Its controls are then not
                // touched.
                if (IsDisposed) return;
                output.Text = result.Text();
                haveResult = true;
                status.ForeColor = Theme.Mint;
                status.Text = "По правилам: " + RouteDiagnostics.RouteName(result.route) + (string.IsNullOrEmpty(result.server) ? "" : " · " + result.server);
            }
            catch (OperationCanceledException) { if (!IsDisposed) status.Text = "Проверка остановлена."; }
            catch (Exception ex) { if (!IsDisposed) Fail(ex, "Не удалось выполнить проверку."); }
            finally
            {
                // Runs after success, failure and cancellation alike, so the form never stays
                // stuck in the running state.
                running = false;
                if (!IsDisposed) UpdateButtons();
            }
        }

        private async Task Apply(string route)
        {
            // A rule applies to the last result only, so nothing happens without one or during a
            // run.
            if (running || !haveResult) return;
            try
            {
                // The returned value is ignored. Success means only that no exception was thrown.
                await apply(new { route = route });
                if (IsDisposed) return;
                status.ForeColor = Theme.Mint;
                status.Text = route == "vpn" ? "Правило сохранено: всегда через VPN." : "Правило сохранено: всегда напрямую.";
            }
            catch (Exception ex) { if (!IsDisposed) Fail(ex, "Не удалось сохранить правило."); }
        }

        private void Export()
        {
            try
            {
                // Only a boolean true counts as saved. False, null or any other value leaves the
                // status text unchanged.
                if (export() is bool saved && saved) { status.ForeColor = Theme.Mint; status.Text = "Отчёт сохранён."; }
            }
            catch (Exception ex) { Fail(ex, "Не удалось сохранить отчёт."); }
        }

        /// <summary>
        /// The program's own refusals (InvalidOperationException) are shown as written; anything
        /// else gets the general text.
        /// </summary>
        private void Fail(Exception ex, string general)
        {
            status.ForeColor = Theme.Amber;
            status.Text = ex is InvalidOperationException ? ex.Message : general;
        }

        private void UpdateButtons()
        {
            check.Enabled = site.Enabled = app.Enabled = target.Enabled = browse.Enabled = !running;
            // This repeats SelectKind's UDP rule because the running state has just changed.
            udp.Enabled = !running && kind == "site";
            stop.Enabled = running;
            viaVpn.Enabled = direct.Enabled = save.Enabled = !running && haveResult;
        }
    }
}
