/*
 * Runs the sign-in exchange: it requests a code, shows its QR image and link, polls every two
 * seconds until the code is confirmed, rejected or expired, and then loads the personal settings.
 * Each run of Begin owns its own CancellationTokenSource, which is published in cycle. A newer run
 * or closing the form cancels the older run. A run touches the form only while it is still the
 * current cycle. Preview mode shows a saved image and never contacts the service.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class LoginForm : SettingsDialog
    {
        readonly PictureBox qr;
        readonly Label status;
        readonly ActionButton open, copy, renew;
        /// <summary>
        /// Token source of the run in progress, or null when no run is active; Begin and FormClosed
        /// both cancel through it.
        /// </summary>
        CancellationTokenSource cycle;
        string code;
        string url;
        /// <summary>
        /// Set only once the settings have loaded, so FormClosed knows not to cancel a code that
        /// was already used.
        /// </summary>
        bool completed;

        internal LoginForm(bool preview = false) : base("Войти в VELSAFEN", "Сканируйте QR-код и подтвердите вход в Telegram.", "ВХОД")
        {
            Caption("Если Telegram на телефоне не открывается, заранее включите на нём VPN.",
                28, 118, 504, 24, 9.0F, Theme.Muted);

            qr = new PictureBox
            {
                Location = new Point(120, 148), Size = new Size(320, 300),
                BackColor = Color.White, SizeMode = PictureBoxSizeMode.CenterImage,
                Visible = false
            };
            Controls.Add(qr);

            status = Caption("Готовим код входа…", 28, 460, 504, 60, 10.0F, Theme.Muted);
            status.TextAlign = ContentAlignment.TopCenter;

            open = ButtonAt("Открыть Telegram", 28, 534, 244, false);
            open.Enabled = false;
            open.Click += delegate { try { TelegramLink.Open(url); } catch (Exception e) { status.Text = e.Message; } };
            copy = ButtonAt("Скопировать ссылку", 288, 534, 244, true);
            copy.Enabled = false;
            copy.Click += delegate
            {
                try { Clipboard.SetText(url); status.Text = "Ссылка скопирована. Откройте её в Telegram."; }
                catch { status.Text = "Буфер обмена занят. Попробуйте ещё раз."; }
            };
            renew = ButtonAt("Новый QR-код", 28, 584, 504, true);
            // Starting a new run cancels the old one, whose pending delay or poll then ends in a
            // swallowed OperationCanceledException.
            renew.Click += async delegate { await Begin(); };

            Caption("Имя компьютера будет показано в боте.\nВыберите доступ и нажмите «Войти в VELSAFEN».",
                28, 649, 330, 45, 8.5F, Theme.Muted);
            ActionButton later = ButtonAt("Позже", 382, 651, 150, true);
            later.DialogResult = DialogResult.Cancel;
            CancelButton = later;

            Shown += async delegate { if (!preview) await Begin(); };
            // The handler cancels the running loop, frees the QR bitmap and, if sign-in never
            // finished, asks the service to drop the outstanding code, ignoring any failure.
            FormClosed += async delegate
            {
                if (cycle != null) cycle.Cancel();
                if (qr.Image != null)
                {
                    qr.Image.Dispose();
                    qr.Image = null;
                }
                if (!completed && code != null)
                {
                    try { await BotAccess.Shared.Cancel(code); } catch { }
                }
            };
        }

        internal void PreparePreview(string imageFile)
        {
            // Copying into a new Bitmap lets the source image be disposed at once instead of
            // keeping the file locked while it is shown.
            using (Image source = Image.FromFile(imageFile)) qr.Image = new Bitmap(source);
            qr.Visible = true;
            status.Text = "Пример экрана входа\nПодтверждение происходит в Telegram";
            renew.Enabled = true;
        }

        async Task Begin()
        {
            if (cycle != null) cycle.Cancel();
            CancellationTokenSource local = new CancellationTokenSource();
            cycle = local;
            open.Enabled = copy.Enabled = false;
            renew.Enabled = false;
            qr.Visible = false;
            status.Text = "Готовим код входа…";
            try
            {
                AppLog.Write("Вход", "Запрашиваем код для подтверждения в Telegram.");
                var grant = await BotAccess.Shared.Begin(local.Token);
                // Covers a cancellation that arrives just as Begin returns, so a replaced run
                // never overwrites code and url.
                local.Token.ThrowIfCancellationRequested();
                code = (string)grant["code"];
                url = (string)grant["url"];
                using (var stream = new MemoryStream(Convert.FromBase64String((string)grant["qr_png"])))
                using (var image = Image.FromStream(stream))
                {
                    if (qr.Image != null) qr.Image.Dispose();
                    // GDI+ needs the stream to stay open for an image read from it, so the picture
                    // is copied before the stream is disposed.
                    qr.Image = new Bitmap(image);
                }
                qr.Visible = true;
                open.Enabled = copy.Enabled = renew.Enabled = true;
                long expires = Convert.ToInt64(grant["expires"]);
                string baseStatus = "Ждём подтверждения в Telegram";
                while (!local.IsCancellationRequested)
                {
                    // The remainder is shown as minutes and seconds, so 125 displays as 2:05; the
                    // display refreshes about every two seconds plus the time a poll takes.
                    long remain = expires - BotAccess.Now;
                    if (remain <= 0)
                    {
                        status.Text = "Код устарел. Нажмите «Новый QR-код».";
                        open.Enabled = copy.Enabled = false;
                        break;
                    }
                    status.Text = baseStatus + "\nКод действует ещё " + (remain / 60) + ":" + (remain % 60).ToString("D2");
                    await Task.Delay(2000, local.Token);
                    var result = await BotAccess.Shared.Poll(code, local.Token);
                    local.Token.ThrowIfCancellationRequested();
                    // A temporary outage keeps polling and only changes the first status line,
                    // until the code expires.
                    if ((string)result["state"] == "unavailable")
                    {
                        baseStatus = "Восстанавливаем связь с сервисом входа…";
                        continue;
                    }
                    baseStatus = "Ждём подтверждения в Telegram";
                    if ((string)result["state"] == "complete")
                    {
                        // A failed settings load is raised as InvalidOperationException, so its
                        // message is shown as is by the handler below.
                        if (!await BotAccess.Shared.Refresh(true, local.Token)) throw new InvalidOperationException(BotAccess.Shared.Message);
                        AppLog.Write("Вход", "Вход подтверждён, личные настройки получены.");
                        completed = true;
                        DialogResult = DialogResult.OK;
                        break;
                    }
                    // Any state other than pending, complete or unavailable ends the loop and asks
                    // for a new code.
                    if ((string)result["state"] != "pending")
                    {
                        status.Text = "Получите новый код для входа.";
                        open.Enabled = copy.Enabled = false;
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // A superseded or closed run must not overwrite the status that belongs to the
                // newer run.
                if (!IsDisposed && cycle == local)
                    status.Text = e is InvalidOperationException ? e.Message : "Не удалось подготовить вход. Проверьте интернет и попробуйте снова.";
            }
            finally
            {
                if (!IsDisposed && cycle == local) renew.Enabled = true;
                // cycle is cleared only if it still points to this run, so a newer run's source
                // stays reachable for cancellation.
                if (cycle == local) cycle = null;
                local.Dispose();
            }
        }
    }
}
