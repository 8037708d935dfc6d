/*
 * Shows account status from the shared BotAccess object in a title and a detail label, drawn in
 * the constructor and again whenever RefreshView is called. The refresh, sign-in and sign-out
 * buttons all go through Run, which allows one action at a time, disables those buttons, redraws
 * the status afterwards and raises StatusChanged. Each of these actions awaits the stop callback
 * before it changes access or after a failed refresh. A cancellation source cancelled on close is
 * passed to the access calls.
 */
using System;
using System.Windows.Forms;

namespace VelsaFen {
    sealed class AccountForm : SettingsDialog {
        readonly bool previewMode;
        internal event Action StatusChanged;
        /// <summary>
        /// In preview mode the sample text is kept, and after disposal the labels are not touched.
        /// </summary>
        internal void RefreshView() { if (!previewMode && !IsDisposed) ShowStatus(); }
        readonly Label title, detail;
        readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        readonly Func<System.Threading.Tasks.Task> stop; readonly Action changed;
        readonly ActionButton refresh, change, logout; bool busy;

        internal AccountForm(Func<System.Threading.Tasks.Task> stopConnection, Action configurationChanged, bool preview = false)
            : base("Мой доступ", "Вход, срок действия и ваши компьютеры.", "АККАУНТ") {
            previewMode = preview; stop = stopConnection; changed = configurationChanged;
            title = Caption("", 28, 154, 504, 42, 19, Theme.Text, true); detail = Caption("", 28, 210, 504, 95, 10, Theme.Muted, false);
            // A false result from Refresh awaits the stop callback instead of calling changed.
            refresh = ButtonAt("Обновить", 28, 325, 504); refresh.Click += async delegate { await Run(async delegate { if (!await BotAccess.Shared.Refresh(true, lifetime.Token)) await stop(); else changed(); }); };
            // The stop callback is awaited before the login dialog opens, and changed runs only
            // when the dialog returns OK.
            change = ButtonAt("Войти / выбрать другой доступ", 28, 383, 504, true); change.Click += async delegate { await Run(async delegate { await stop(); using (LoginForm f = new LoginForm(false)) { if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) changed(); } }); };
            ActionButton pc = ButtonAt("Компьютеры в Telegram", 28, 441, 504, true); pc.Click += delegate { OpenBot(true); };
            ActionButton plan = ButtonAt("Оформить / продлить в Telegram", 28, 499, 504, true); plan.Click += delegate { OpenBot(false); };
            logout = ButtonAt("Выйти на этом компьютере", 28, 557, 504, true); logout.Click += async delegate { await Run(async delegate { await stop(); await BotAccess.Shared.Logout(lifetime.Token); }); };
            Caption("Если проверка временно недоступна, доступ сохраняется\nдо окончания подтверждённого оплаченного срока.", 28, 649, 350, 45, 8.5f, Theme.Muted, false);
            ActionButton ok = ButtonAt("Готово", 402, 651, 130, true); ok.DialogResult = System.Windows.Forms.DialogResult.OK; CancelButton = ok;
            // Cancels the token given to Refresh and Logout, and Run swallows any
            // OperationCanceledException that comes from them.
            FormClosed += delegate { lifetime.Cancel(); };
            if (preview) { title.Text = "Мой VPN · пример"; detail.Text = "Доступ до 31.12.2026\nДо 4 устройств · +1 бесплатно за VELSAFEN\nНастройки обновляются автоматически при подключении и раз в час."; } else ShowStatus();
        }
        void OpenBot(bool devices) {
            // With devices true, a start parameter is added to the bot URL, and any failure is
            // shown in the detail label.
            try { TelegramLink.Open(BotAccess.Shared.BotUrl + (devices ? "?start=velsafen_devices" : "")); }
            catch (Exception ex) { detail.Text = ex.Message; }
        }
        void ShowStatus() {
            BotAccess a = BotAccess.Shared;
            // Allowed is checked first, so an allowed but offline account still shows its title,
            // and the detail line then reports the saved profile date.
            title.Text = a.Allowed ? a.Title : a.Checking ? "Проверяем доступ…" : a.Offline ? "Нет связи с сервисом" : a.HasExpired ? "Подписка закончилась" : a.LoginRequired ? "Нужен вход" : "Проверяем подписку";
            detail.Text = a.Allowed ? a.ExpiryText + "\n" + a.DeviceText + (a.Offline ? "\nИспользуем сохранённую подписку " + a.ProfileDate : "\nНастройки обновляются автоматически при подключении и раз в час.")
                : a.Message.Length > 0 ? a.Message : "Войдите через Telegram, чтобы выбрать доступ.";
            logout.Enabled = a.Linked && !busy;
        }
        async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> action) {
            // While busy, further clicks are ignored, not queued.
            if (busy) return; busy = true; refresh.Enabled = change.Enabled = logout.Enabled = false;
            try { await action(); if (!IsDisposed) ShowStatus(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) detail.Text = ex is InvalidOperationException ? ex.Message : "Не удалось выполнить действие. Попробуйте ещё раз."; }
            finally { busy = false; if (!IsDisposed) { refresh.Enabled = change.Enabled = true; logout.Enabled = BotAccess.Shared.Linked; StatusChanged?.Invoke(); } }
        }
    }
}
