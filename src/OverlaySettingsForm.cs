/*
 * Lets the user edit the game-overlay part of a preferences object through a copy exposed as
 * Result. The constructor builds two toggles and a read-only box that records key presses as the
 * shortcut. It also builds two stacked application lists that share one add button and one remove
 * button. selectedList decides which list those buttons act on, and SelectList, RefreshLists and
 * UpdateRemove keep the visible frame, the tab highlight and the remove button's state in step
 * with it. List edits go into Result at once, while the toggles and shortcut are copied in only
 * when the footer button is pressed, which also sets DialogResult to OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class OverlaySettingsForm : SettingsDialog
    {
        private readonly ToggleRow enabled;
        private readonly ToggleRow useKey;
        private readonly TextBox shortcut;
        private readonly ListBox games;
        private readonly ListBox excluded;
        private readonly ActionButton gamesTab;
        private readonly ActionButton excludedTab;
        private readonly ActionButton remove;
        private readonly ApplicationList gamesFrame;
        private readonly ApplicationList excludedFrame;
        /// <summary>
        /// 0 means the added-games list and 1 the excluded list; the add and remove handlers and
        /// UpdateRemove all branch on it.
        /// </summary>
        private int selectedList;
        /// <summary>
        /// Bit flags built in the key handler: Ctrl is 2, Alt is 1, Shift is 4.
        /// </summary>
        private int modifiers;
        private int key;
        public Preferences Result { get; private set; }

        public OverlaySettingsForm(Preferences preferences)
            : base("Статус поверх игры", "Самое важное о подключении — всегда под рукой.", "НАСТРОЙКИ")
        {
            // All later edits target this copy rather than the passed object.
            Result = preferences.Clone();
            modifiers = Result.OverlayModifiers;
            key = Result.OverlayKey;
            enabled = Toggle("Показывать оверлей", "Через 10 секунд после обнаружения игры · на 3,5 секунды", 132,
                Result.OverlayEnabled);
            Caption("Работает в окне и в полноэкранном режиме без рамки.", 30, 202, 502, 24, 9F, Theme.Muted, false);
            useKey = Toggle(
                "Быстрый вызов",
                "Показывать карточку по сочетанию клавиш",
                222,
                Result.OverlayHotkeyEnabled);
            SurfacePanel shortcutBox = new SurfacePanel
            {
                Location = new Point(28, 295),
                Size = new Size(220, 40),
                BackColor = Theme.Background,
                Padding = new Padding(12, 8, 12, 4),
            };
            shortcut = new TextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Theme.Surface,
                ForeColor = Theme.Purple,
                BorderStyle = BorderStyle.None,
                Text = GameOverlay.ShortcutText(modifiers, key),
                AccessibleName = "Сочетание клавиш оверлея",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
            };
            shortcutBox.Controls.Add(shortcut);
            Controls.Add(shortcutBox);
            Caption("Нажмите на поле и введите\nсочетание с Ctrl или Alt", 264, 296, 268, 40, 9F, Theme.Muted,
                false);
            shortcut.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Marking the press handled and suppressed stops it from going any further, so
                // every key press is taken only as a shortcut attempt.
                e.SuppressKeyPress = e.Handled = true;
                // For example, Ctrl+Shift+F gives 2 | 4 = 6 as the modifiers, with F as the key.
                int next = (e.Control ? 2 : 0) | (e.Alt ? 1 : 0) | (e.Shift ? 4 : 0);
                // A rejected combination leaves the stored shortcut and the shown text unchanged.
                if (GameOverlay.ValidShortcut(next, (int) e.KeyCode))
                {
                    modifiers = next;
                    key = (int) e.KeyCode;
                    shortcut.Text = GameOverlay.ShortcutText(modifiers, key);
                }
            };
            useKey.CheckedChanged += delegate { shortcut.Enabled = useKey.Checked; };
            // Sets the starting state, because the handler above runs only on later changes.
            shortcut.Enabled = useKey.Checked;

            Caption("Ваши игры", 28, 352, 504, 28, 13F, Theme.Text, true);
            Caption("Игры определяются сами. Здесь — ваши дополнения.", 28, 385, 504, 25, 9F, Theme.Muted, false);
            gamesTab = ButtonAt("Добавленные игры", 28, 416, 246, true);
            excludedTab = ButtonAt("Без оверлея", 286, 416, 246, true);
            gamesFrame = new ApplicationList("Всё готово для игры",
                "Добавьте игру, только если она не определилась сама")
            {
                Location = new Point(28, 466),
                Size = new Size(504, 102),
            };
            excludedFrame = new ApplicationList("Исключений пока нет",
                "Для добавленных сюда игр карточка появляться не будет")
            {
                Location = gamesFrame.Location,
                Size = gamesFrame.Size,
            };
            Controls.Add(gamesFrame);
            Controls.Add(excludedFrame);
            // These boxes belong to the frames; the handlers and RefreshLists use them through
            // these fields.
            games = gamesFrame.ItemsList;
            excluded = excludedFrame.ItemsList;
            gamesTab.Click += delegate { SelectList(0); };
            excludedTab.Click += delegate { SelectList(1); };
            ActionButton add = ButtonAt("+  Добавить игру", 28, 580, 288, true);
            Explain(add, "Этот список меняет только показ оверлея. Маршрут трафика игры останется прежним.");
            remove = ButtonAt("Убрать", 328, 580, 204, true);
            games.SelectedIndexChanged += delegate { UpdateRemove(); };
            excluded.SelectedIndexChanged += delegate { UpdateRemove(); };
            // Both boxes are filled from Result before SelectList(0) shows the games frame and
            // sets the remove button.
            RefreshLists();
            SelectList(0);
            add.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = selectedList == 0 ? "Добавить игру" : "Не показывать оверлей для игры",
                    Filter = "Приложение (*.exe)|*.exe",
                    CheckFileExists = true,
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    try
                    {
                        string app = Preferences.NormalizeApplication(dialog.FileName);
                        // The added path goes straight into the list in Result that matches the
                        // visible tab.
                        List<string> list = selectedList == 0 ? Result.OverlayGames : Result.OverlayExcluded;
                        // The size check runs before the duplicate check, so a full list refuses
                        // even a file it already holds.
                        if (list.Count >= 100)
                            throw new InvalidOperationException("В одном списке может быть до 100 игр.");
                        // A path already present, ignoring case, is skipped without any message.
                        if (!list.Contains(app, StringComparer.OrdinalIgnoreCase))
                            list.Add(app);
                        RefreshLists();
                    }
                    catch (Exception exception)
                    {
                        // Only the list-limit error shows its own text; any other failure, such as
                        // one from NormalizeApplication, shows a general message.
                        MessageBox.Show(this, exception is InvalidOperationException
                            ? exception.Message
                            : "Не удалось добавить файл.", "VELSAFEN");
                    }
                }
            };
            remove.Click += delegate
            {
                ListBox source = selectedList == 0 ? games : excluded;
                List<string> list = selectedList == 0 ? Result.OverlayGames : Result.OverlayExcluded;
                if (source.SelectedIndex < 0)
                    return;
                // Removing by SelectedIndex works because RefreshLists rebuilds each box from
                // Result in the same order, so box positions match list positions.
                list.RemoveAt(source.SelectedIndex);
                // Rebuilding clears the selection, and the UpdateRemove call at the end of
                // RefreshLists then disables the remove button.
                RefreshLists();
            };
            Footer("Готово", delegate
            {
                // Toggle states and the captured shortcut reach Result only here; closing the
                // dialog any other way leaves them unwritten.
                Result.OverlayEnabled = enabled.Checked;
                Result.OverlayHotkeyEnabled = useKey.Checked;
                Result.OverlayModifiers = modifiers;
                Result.OverlayKey = key;
                DialogResult = DialogResult.OK;
            });
        }

        /// <summary>
        /// Shows only the chosen frame, highlights its tab and rechecks the remove button for the
        /// newly visible box.
        /// </summary>
        private void SelectList(int index)
        {
            selectedList = index;
            gamesFrame.Visible = index == 0;
            excludedFrame.Visible = index == 1;
            gamesTab.Selected = index == 0;
            excludedTab.Selected = index == 1;
            UpdateRemove();
        }

        private void UpdateRemove()
        {
            // The remove button is enabled only when the visible box has a selected item.
            remove.Enabled = (selectedList == 0 ? games : excluded).SelectedIndex >= 0;
        }

        private void RefreshLists()
        {
            games.Items.Clear();
            excluded.Items.Clear();
            foreach (string item in Result.OverlayGames)
                games.Items.Add(item);
            foreach (string item in Result.OverlayExcluded)
                excluded.Items.Add(item);
            // Called after both boxes are refilled, so each frame sees its final item count.
            gamesFrame.RefreshEmpty();
            excludedFrame.RefreshEmpty();
            UpdateRemove();
        }
    }
}
