/*
 * Builds the Boost settings dialog around Result, a clone of the given preferences taken at
 * construction. A route drop-down lists the configuration's endpoints after an "Automatic" entry,
 * and a single-game application list is edited through three buttons. Every edit goes to Result,
 * and the visible list is redrawn from it after each change. Only the Save handler copies the
 * chosen route into Result and sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VelsaFen
{
    sealed class BoostSettingsForm : SettingsDialog
    {
        internal Preferences Result { get; private set; }
        internal BoostSettingsForm(Preferences preferences, BoostConfiguration configuration)
            : base("Boost для игр", "Выберите игру и локацию. Остальное — по вашим правилам.", "НАСТРОЙКИ")
        {
            Result = preferences.Clone(); Caption("Локация Boost", 28, 132, 504, 25, 10, Theme.Text, true);
            var nodes = configuration.Endpoints.ToArray();
            var route = new ComboBox { Location=new Point(28,164), Width=504, DropDownStyle=ComboBoxStyle.DropDownList };
            route.Items.Add("Автоматически");
            route.Items.AddRange(nodes.Select(e => e.Name).ToArray());
            // Index 0 is "Automatic", so endpoint i sits at i+1; automatic choice, or an unknown or
            // empty BoostRoute (FindIndex returns -1), maps to 0.
            route.SelectedIndex = Result.BoostAutoSelect ? 0 : Math.Max(0, Array.FindIndex(nodes, e => e.Id == Result.BoostRoute) + 1);
            Controls.Add(route);
            // Маршруты только задаёт сервис Boost; предупреждение — строго при реально пустом списке.
            Caption(nodes.Length > 0 ? "Локации предоставлены сервисом VELSAFEN."
                : configuration.Status == "unavailable" ? "Не удалось получить локации Boost. Повторите открытие раздела."
                : "Локации Boost пока не настроены в сервисе.",
                28, 209, 504, 43, 10, Theme.Muted, false);
            var list = new ApplicationList("Выберите игру для Boost", "Добавьте любую игру из запущенных или выберите её .exe")
            { Location = new Point(28,270), Size = new Size(504,230) };
            Controls.Add(list);
            // Redraws the list from Result.BoostApplications, so the list mirrors that collection
            // after every edit.
            var refresh = new Action(() => { list.ItemsList.Items.Clear(); foreach (var a in Result.BoostApplications) list.ItemsList.Items.Add(a); list.RefreshEmpty(); });
            var add = new Action<String>(path => {
                // Normalization runs before anything is cleared, so if it throws, Result is left
                // unchanged. Adding then replaces both Steam games and applications, which keeps
                // exactly one game selected.
                path = Preferences.NormalizeApplication(path);
                Result.BoostSteamGames.Clear();
                Result.BoostApplications.Clear(); Result.BoostApplications.Add(path); refresh();
            });
            ButtonAt("Из запущенных", 28, 516, 164, true).Click += (s,e) => {
                using (var picker = new RunningApplicationPicker())
                    if (picker.ShowDialog(this) == DialogResult.OK)
                        try { add(picker.SelectedPath); } catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Boost"); }
            };
            ButtonAt("Выбрать игру", 204, 516, 164, true).Click += (s,e) => {
                using (var files = new OpenFileDialog { Filter = "Приложение (*.exe)|*.exe", CheckFileExists = true })
                    if (files.ShowDialog(this) == DialogResult.OK) try { add(files.FileName); } catch (InvalidOperationException x) { MessageBox.Show(this, x.Message, "Boost"); }
            };
            ButtonAt("Убрать", 380, 516, 152, true).Click += (s,e) => {
                // Removes only from BoostApplications, and does nothing when no row is selected.
                var selected = list.ItemsList.SelectedItem as String; if (selected != null) { Result.BoostApplications.Remove(selected); refresh(); }
            };
            Caption("Одновременно Boost работает для одной игры.\nОтключить Boost можно на главном экране.", 28, 572, 504, 48, 9, Theme.Muted, false);
            Footer("Сохранить", delegate {
                // "Automatic" stores an empty id and name and turns automatic choice on; any other
                // index is shifted back by one to reach its endpoint and turns it off.
                Result.BoostRoute = route.SelectedIndex > 0 ? nodes[route.SelectedIndex - 1].Id : "";
                Result.BoostRouteName = route.SelectedIndex > 0 ? nodes[route.SelectedIndex - 1].Name : "";
                Result.BoostAutoSelect = route.SelectedIndex <= 0;
                DialogResult = DialogResult.OK;
            });
            // Fills the list once from the cloned preferences before the dialog is shown.
            refresh();
        }
    }
}
