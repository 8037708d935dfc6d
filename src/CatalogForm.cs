/*
 * Shows the state of the two downloaded routing lists with their entry counts, short version
 * fingerprints, last result and dates, and lets the user start a check. RefreshStatus reloads the
 * catalog and its status from RouteCatalog each time. It runs at startup, after a manual check,
 * and through CatalogChanged whenever RouteCatalog reports a status change. Closing the form
 * unsubscribes the handler and cancels the token passed to any running check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class CatalogForm : SettingsDialog
    {
        readonly Label domains;
        readonly Label addresses;
        readonly Label result;
        readonly Label checkedAt;
        readonly Label changedAt;
        readonly ActionButton check;
        readonly System.Threading.CancellationTokenSource lifetime;
        internal CatalogForm(bool preview = false)
            : base("Списки адресов", "Помогают российским сервисам открываться напрямую.", "МАРШРУТЫ")
        {
            // Cancelled only on FormClosed outside preview, so a check started here stops when the
            // window closes.
            lifetime = new System.Threading.CancellationTokenSource();
            domains = Card("ДОМЕНЫ И СЕРВИСЫ", "geosite · category-ru.json", 132);
            addresses = Card("РОССИЙСКИЕ IP", "geoip · ru.json", 254);
            result = Caption("", 28, 390, 504, 44, 12f, Theme.Mint, true);
            checkedAt = Caption("", 28, 444, 504, 26, 9.5f, Theme.Text, false);
            changedAt = Caption("", 28, 474, 504, 40, 9f, Theme.Muted, false);
            Caption("Источник: GitHub / MetaCubeX\nНовые списки применяются без отключения VPN — в течение 5 минут.",
                28, 520, 504, 42, 9f, Theme.Muted, false);
            check = ButtonAt("Проверить сейчас", 28, 579, 504, false);
            check.Click += async delegate
            {
                // The button stays disabled during the await, and cancellation caused by closing
                // the form is ignored. RefreshStatus in finally re-enables the button only once
                // RouteCatalog.Checking is false.
                check.Enabled = false;
                try
                {
                    await RouteCatalog.Update(lifetime.Token, true);
                }
                catch (OperationCanceledException) { }
                finally { if (!IsDisposed) RefreshStatus(); }
            };
            Caption("Автоматически — раз в сутки.\nПосле ошибки — повтор через 30 минут.", 28, 650, 346, 44, 8.5f, Theme.Muted, false);
            ActionButton close = ButtonAt("Готово", 402, 651, 130, true);
            close.DialogResult = DialogResult.OK;
            CancelButton = close;
            RefreshStatus();
            // In preview, the result and date labels filled by RefreshStatus are overwritten with
            // sample text below, but the two count lines still show the real catalog.
            if (!preview)
            {
                RouteCatalog.StatusChanged += CatalogChanged;
                FormClosed += delegate
                {
                    RouteCatalog.StatusChanged -= CatalogChanged;
                    lifetime.Cancel();
                };
                return;
            }
            result.Text = "Списки актуальны — изменений нет";
            checkedAt.Text = "Последняя проверка: сегодня, 12:30";
            changedAt.Text = "Файлы изменились: 17.09.2026, 10:00";
        }

        /// <summary>
        /// Builds a 504 by 110 card at height y with a title, a file name and an empty bottom
        /// label. That label is returned so RefreshStatus can write the counts into it. Cards at
        /// 132 and 254 leave a 12 px gap.
        /// </summary>
        Label Card(string title, string filename, int y)
        {
            SurfacePanel panel = new SurfacePanel { Location = new Point(28, y), Size = new Size(504, 110) };
            Controls.Add(panel);
            Label caption = new Label
            {
                Text = title,
                Location = new Point(18, 14),
                Size = new Size(468, 19),
                Font = new System.Drawing.Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Theme.Purple,
                BackColor = Theme.Surface
            };
            panel.Controls.Add(caption);
            Label name = new Label
            {
                Text = filename,
                Location = new Point(18, 39),
                Size = new Size(468, 24),
                Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Theme.Surface
            };
            panel.Controls.Add(name);
            Label count = new Label
            {
                Location = new Point(18, 75),
                Size = new Size(468, 22),
                Font = new System.Drawing.Font("Segoe UI", 9f),
                ForeColor = Theme.Muted,
                BackColor = Theme.Surface
            };
            panel.Controls.Add(count);
            return count;
        }

        static string Date(DateTime date)
        {
            // DateTime.MinValue means the event never happened. Any other value is converted to
            // local time and shown as day.month.year, hours:minutes.
            return date == DateTime.MinValue ? "ещё не было" :
                date.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");
        }

        void CatalogChanged()
        {
            // Same pattern as the log window: the refresh is posted to the UI thread with
            // BeginInvoke and skipped once the form is disposed.
            if (IsDisposed || !IsHandleCreated)
                return;
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) RefreshStatus(); })); }
            catch (InvalidOperationException) { }
        }

        void RefreshStatus()
        {
            RouteCatalog catalog = RouteCatalog.Load();
            Dictionary<string, object> status = RouteCatalog.Status();
            // The status dictionary must contain a result key, because the indexer throws
            // otherwise. Both fingerprints must be at least 10 characters long for the Substring
            // calls.
            string result = Convert.ToString(status["result"]);
            domains.Text = RouteCatalog.EntryCount(catalog.Domains).ToString("N0") +
                " записей  ·  версия " + RouteCatalog.Fingerprint(catalog.Domains).Substring(0, 10);
            addresses.Text = RouteCatalog.EntryCount(catalog.Addresses).ToString("N0") +
                " подсетей  ·  версия " + RouteCatalog.Fingerprint(catalog.Addresses).Substring(0, 10);
            // The checks go in priority order: an active check, a failed result, a never-updated
            // (built-in) catalog, an overdue check, and only then updated or current. For example,
            // a result of current with Due true shows the awaiting-check text.
            this.result.Text = RouteCatalog.Checking ? "Проверяем оба списка…" :
                result == "error" ? "Проверка не удалась. Исправные списки сохранены." :
                catalog.Updated == DateTime.MinValue ? "Используется встроенный набор" :
                RouteCatalog.Due(catalog, status, DateTime.UtcNow) ? "Ожидает новой проверки" :
                result == "updated" ? "Новые списки загружены" :
                result == "current" ? "Списки актуальны — изменений нет" : "Используется сохранённый набор";
            // The colour follows only the stored result, so it stays amber while a new check runs
            // after an error.
            this.result.ForeColor = result == "error" ? Theme.Amber : Theme.Mint;
            check.Enabled = !RouteCatalog.Checking;
            DateTime attempt = RouteCatalog.ReadDate(status, "attempt");
            // When no attempt is recorded, the last successful update stands in as the last check
            // date.
            if (attempt == DateTime.MinValue)
                attempt = catalog.Updated;
            checkedAt.Text = "Последняя проверка: " + Date(attempt);
            changedAt.Text = "Последняя успешная: " + Date(catalog.Updated) +
                "\nФайлы изменились: " + (catalog.ContentChanged == DateTime.MinValue ?
                    "встроенная версия" : Date(catalog.ContentChanged));
        }
    }
}
