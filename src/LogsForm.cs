/*
 * Shows the application log in a read-only text box that the user can copy or clear, with an
 * optional connection check button. Outside preview it reads AppLog.Snapshot once, then re-reads
 * it on the UI thread after each AppLog.Changed. It unsubscribes when the form closes. Preview
 * mode shows sample text and never touches AppLog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelsaFen
{

    internal sealed class LogsForm : SettingsDialog
    {
        readonly TextBox output;
        readonly Label feedback;
        internal LogsForm(bool preview = false, Action diagnose = null)
            : base("Журнал событий", "Подключение, обновления и ошибки в одном месте.", "ПОМОЩЬ")
        {
            output = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                Location = new Point(42, 243),
                Size = new Size(476, 444),
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                Font = new System.Drawing.Font("Consolas", 9.5f),
                AccessibleName = "Логи программы"
            };
            SurfacePanel panel = new SurfacePanel { Location = new Point(28, 132), Size = new Size(504, 474) };
            Controls.Add(panel);
            // The text box is 28 px narrower and 30 px shorter than the panel (476 by 444 inside
            // 504 by 474), which leaves margins of 14 px at the sides and 15 px at the top and
            // bottom.
            output.Location = new Point(14, 15);
            panel.Controls.Add(output);
            if (diagnose != null)
            {
                ActionButton checkConnection = ButtonAt("Проверить соединение", 28, 132, 504, true);
                checkConnection.Click += delegate { diagnose(); };
                // The check button takes the panel's old top at 132. The panel therefore moves
                // down to 184 and shrinks to 422, so its bottom stays at 606, and the text box
                // keeps its 30 px vertical margin at 392.
                panel.Top = 184;
                panel.Height = 422;
                output.Height = 392;
            }
            feedback = Caption(preview ? "Автоотчёты — в настройках программы." : ErrorReports.Status, 28, 613, 504, 18, 8.5f, Theme.Muted, false);
            ActionButton copy = ButtonAt("Скопировать логи", 28, 651, 230, false);
            AcceptButton = copy;
            Shown += delegate
            {
                // Posted with BeginInvoke so the caret reset runs after showing and focusing have
                // finished, leaving no text selected.
                BeginInvoke(new Action(delegate
                {
                    if (!IsDisposed) output.Select(0, 0);
                }));
            };
            copy.Click += delegate
            {
                try { Clipboard.SetText(output.Text); feedback.Text = "Логи скопированы."; }
                catch { feedback.Text = "Буфер обмена занят. Попробуйте ещё раз."; }
            };
            ActionButton close = ButtonAt("Готово", 402, 651, 130, true);
            close.DialogResult = DialogResult.OK;
            CancelButton = close;
            ActionButton clear = ButtonAt("Очистить", 270, 651, 120, true);
            clear.Click += delegate
            {
                try
                {
                    // In preview only the visible text is emptied; the shared log is left alone.
                    if (!preview) AppLog.Clear();
                    output.Clear();
                    feedback.Text = "Журнал очищен.";
                }
                catch { feedback.Text = "Не удалось очистить журнал."; }
            };
            if (preview)
            {
                output.Text = "VELSAFEN 2.5.13\r\nЖурнал событий приложения\r\n\r\n" +
                    "12:30:00  Программа · Запуск приложения.\r\n" +
                    "12:30:01  Списки адресов · Проверка завершена: изменений нет.\r\n" +
                    "12:30:05  Подключение · Проверяем доступ…\r\n" +
                    "12:30:08  Подключение · Подключено. Пинг VPN: 42 мс.";
                return;
            }
            RefreshLog();
            AppLog.Changed += LogChanged;
            FormClosed += delegate { AppLog.Changed -= LogChanged; };
        }

        void LogChanged()
        {
            // The refresh is posted to the UI thread with BeginInvoke. A form without a handle has
            // nowhere to post to, and the caught exception covers a handle destroyed between this
            // check and the call.
            if (IsDisposed || !IsHandleCreated)
                return;
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) RefreshLog(); })); }
            catch (InvalidOperationException) { }
        }

        void RefreshLog()
        {
            string text = AppLog.Snapshot();
            // Skipping identical text keeps the caret and scroll position from being reset when a
            // change leaves the snapshot the same.
            if (output.Text == text)
                return;
            output.Text = text;
            output.Select(0, 0);
            output.ScrollToCaret();
        }
    }
}
