/*
 * Collects the executable paths of running processes through Win32 calls, marks those that own a
 * top-level application window and gives them display names, then shows them in a filterable
 * dialog that returns one chosen path. Read walks top-level windows first, then adds every process
 * whose image path can be queried, and FromPaths merges and sorts the result. The dialog loads
 * this list off the UI thread when it is shown or refreshed, keeps it in items, and Render
 * rebuilds the visible rows from it whenever the search text changes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen {
    internal static class RunningApplications {
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr window, WindowVisitor visitor, IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowStyle(IntPtr window, int index);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int size);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
        [DllImport("libc", EntryPoint = "readlink")]
        private static extern int ReadLink(string path, byte[] target, int size);

        /// <summary>
        /// Decides from already-read window facts whether a window counts as an application window.
        /// Hidden or cloaked windows and the listed shell host classes are rejected first. After
        /// that, the app-window style bit always wins; otherwise the window must be neither a tool
        /// window nor owned. For example, a visible, unowned window with extended style 0x80 is
        /// rejected, while 0x40080 is accepted.
        /// </summary>
        internal static bool IsApplicationWindow(bool visible, bool cloaked, long extendedStyle, bool owned, string windowClass) {
            if (!visible || cloaked) return false;
            string[] hiddenHosts = {
                "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
                "NotifyIconOverflowWindow"
            };
            if (hiddenHosts.Contains(windowClass)) return false;
            bool appWindow = (extendedStyle & 0x40000L) != 0;
            bool toolWindow = (extendedStyle & 0x80L) != 0;
            return appWindow || (!toolWindow && !owned);
        }

        /// <summary>
        /// Returns the paths of processes that own at least one application window, compared
        /// case-insensitively so duplicate windows of one program add one entry.
        /// </summary>
        private static HashSet<string> WindowApplications() {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Window ownership is read from the Windows desktop only; elsewhere no process counts as
            // having a window.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return paths;
            // The callback returns true on every path, so enumeration never stops early, and the
            // outer catch keeps any managed exception from escaping into the native enumeration.
            EnumWindows((window, parameter) => {
                try {
                    var classBuffer = new StringBuilder(128);
                    GetClassName(window, classBuffer, classBuffer.Capacity);
                    int cloakedValue = 0;
                    // The attribute read is wrapped separately so a failing call leaves
                    // cloakedValue at 0 and the window is treated as not cloaked.
                    try { DwmGetWindowAttribute(window, 14, out cloakedValue, sizeof(int)); }
                    catch { }
                    long style = GetWindowStyle(window, -20).ToInt64();
                    if (!IsApplicationWindow(IsWindowVisible(window), cloakedValue != 0, style,
                        GetWindow(window, 4) != IntPtr.Zero, classBuffer.ToString())) return true;
                    int id;
                    GetWindowThreadProcessId(window, out id);
                    string path = ProcessPath(id);
                    if (path == null) return true;
                    // Windows hosted by ApplicationFrameHost.exe belong to the host process, so
                    // their child windows are searched for a different owning process and that
                    // process's path is recorded instead of the host's.
                    if (Path.GetFileName(path).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
                        EnumChildWindows(window, (child, unused) => {
                            int childId;
                            GetWindowThreadProcessId(child, out childId);
                            if (childId != id) {
                                string childPath = ProcessPath(childId);
                                if (childPath != null) paths.Add(childPath);
                            }
                            return true;
                        }, IntPtr.Zero);
                    else paths.Add(path);
                } catch { }
                return true;
            }, IntPtr.Zero);
            return paths;
        }

        /// <summary>
        /// Maps a path to a grouping key so the launcher executable and its web helper share one
        /// family. For example, C:\L\steam.exe and C:\L\bin\cef\x\steamwebhelper.exe both yield
        /// "steam:C:\L". The helper needs the \bin\cef\ segment after position 0; other paths are
        /// returned unchanged.
        /// </summary>
        internal static string DesktopFamily(string path) {
            string name = Path.GetFileName(path);
            if (name.Equals("steam.exe", StringComparison.OrdinalIgnoreCase))
                return "steam:" + Path.GetDirectoryName(path);
            int helper = path.IndexOf("\\bin\\cef\\", StringComparison.OrdinalIgnoreCase);
            if (name.Equals("steamwebhelper.exe", StringComparison.OrdinalIgnoreCase) && helper > 0)
                return "steam:" + path.Substring(0, helper);
            return path;
        }

        /// <summary>
        /// Resolves a display name in three steps: a fixed table keyed by the lower-cased file
        /// name, then the file's version description passed through GameDetector.CleanTitle, then
        /// the file name without its extension. A blank description or any error while reading
        /// version info falls through to the last step.
        /// </summary>
        internal static string ApplicationName(string path) {
            string file = Path.GetFileName(path).ToLowerInvariant();
            switch (file) {
                case "chrome.exe": return "Google Chrome";
                case "msedge.exe": return "Microsoft Edge";
                case "firefox.exe": return "Firefox";
                case "codex.exe": return "Codex";
                case "explorer.exe": return "Проводник";
                case "steam.exe":
                case "steamwebhelper.exe": return "Steam";
                case "calculatorapp.exe":
                case "calc.exe": return "Калькулятор";
            }
            try {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(info.FileDescription)) return GameDetector.CleanTitle(info.FileDescription);
            } catch { }
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Normalizes each path through Preferences.NormalizeApplication and drops duplicates
        /// case-insensitively, so a program found both by window and by process appears once. Paths
        /// whose normalization throws one of the three caught exception types are skipped. Rows are
        /// sorted by Name with current-culture, case-insensitive order, and ties are broken by
        /// path.
        /// </summary>
        internal static List<RunningApplication> FromPaths(IEnumerable<string> paths) {
            var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths) {
                try { normalized.Add(Preferences.NormalizeApplication(path)); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (NotSupportedException) { }
            }
            return normalized.Select(p => new RunningApplication { Path = p })
                             .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                             .ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
                             .ToList();
        }

        internal static string ProcessPath(int id) { return ProcessPath(id, null); }

        /// <summary>
        /// An optional buffer lets callers reuse one 32768-character StringBuilder across many
        /// processes. It is cleared first because a reused buffer still holds the previous path.
        /// Any process that cannot be opened or queried yields null rather than an exception, and
        /// the handle is closed in finally whenever one was obtained.
        /// </summary>
        private static string ProcessPath(int id, StringBuilder buffer) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                // Off Windows the image path is the target of /proc/<id>/exe; kernel threads and
                // processes of other users have none readable.
                byte[] target = new byte[4096];
                int length = ReadLink("/proc/" + id + "/exe", target, target.Length);
                return length > 0 ? Encoding.UTF8.GetString(target, 0, length) : null;
            }
            IntPtr handle = IntPtr.Zero;
            try {
                handle = OpenProcess(0x1000, false, id);
                if (handle == IntPtr.Zero) return null;
                var name = buffer ?? new StringBuilder(32768);
                name.Clear();
                // The capacity is passed by reference as the buffer size and receives the written
                // length from the call.
                int size = name.Capacity;
                return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString() : null;
            } catch (InvalidOperationException) {
                return null;
            } catch (Win32Exception) {
                return null;
            } finally {
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }
        }

        /// <summary>
        /// Stops at the first process whose path satisfies matches and returns false if none does.
        /// All Process objects are disposed in finally, so an early return or an exception thrown
        /// by matches does not leak them.
        /// </summary>
        internal static bool AnyProcessPath(Func<string, bool> matches) {
            Process[] processes = Process.GetProcesses();
            var buffer = new StringBuilder(32768);
            try {
                foreach (Process process in processes) {
                    string path = ProcessPath(process.Id, buffer);
                    if (path != null && matches(path)) return true;
                }
                return false;
            } finally {
                foreach (Process process in processes) process.Dispose();
            }
        }

        /// <summary>
        /// Window paths are put into the list first, then the path of every queryable process is
        /// added; FromPaths removes the overlap.
        /// </summary>
        internal static List<RunningApplication> Read() {
            var windowed = WindowApplications();
            var paths = new List<string>(windowed);
            foreach (Process process in Process.GetProcesses()) {
                using (process) {
                    string path = ProcessPath(process.Id);
                    if (path != null) paths.Add(path);
                }
            }
            var result = FromPaths(paths);
            foreach (RunningApplication item in result) {
                // HasWindow is looked up in the window set using the normalized path; only rows
                // that have a window get a DisplayName from ApplicationName.
                item.HasWindow = windowed.Contains(item.Path);
                if (item.HasWindow) item.DisplayName = ApplicationName(item.Path);
            }
            return result;
        }
    }

    internal sealed class RunningApplicationPicker : Form {
        private readonly ListView list;
        private readonly TextBox search;
        private readonly Label status;
        private readonly Button refresh;
        private readonly Button select;
        /// <summary>
        /// The complete list from the last successful load; Render filters it on each search change
        /// without enumerating processes again.
        /// </summary>
        private List<RunningApplication> items = new List<RunningApplication>();
        /// <summary>
        /// Set only by Choose, just before the dialog closes with OK.
        /// </summary>
        internal string SelectedPath { get; private set; }

        internal RunningApplicationPicker() {
            Text = "Запущенные приложения · VELSAFEN";
            ClientSize = new Size(740, 470);
            MinimumSize = new Size(580, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            Padding = new Padding(20);

            // The rows are the hint label, the search row, the list, which takes the remaining
            // height, the status line and the buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            foreach (int height in new[] { 35, 42 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Поиск по названию или пути. Выберите приложение из списка.", Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 0);

            // This local shares its name with the text box field, so the field is reached through
            // this.search in the lines below.
            var search = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            this.search = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Поиск по названию или пути" };
            refresh = new Button { Text = "Обновить", Dock = DockStyle.Fill };
            search.Controls.Add(this.search, 0, 0);
            search.Controls.Add(refresh, 1, 0);
            layout.Controls.Add(search, 0, 1);

            list = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, BackColor = Theme.Surface, ForeColor = Theme.Text,
                AccessibleName = "Запущенные приложения"
            };
            list.Columns.Add("Приложение", 180);
            list.Columns.Add("Путь к файлу", 480);
            layout.Controls.Add(list, 0, 2);

            status = new Label { Dock = DockStyle.Fill, Text = "Загружаем список…", AutoEllipsis = true, ForeColor = Theme.Muted };
            layout.Controls.Add(status, 0, 3);

            // Right-to-left flow puts the first-added select button at the right edge with cancel
            // to its left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            select = new Button { Text = "Выбрать", AutoSize = true, Enabled = false };
            var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(select); actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 4);
            CancelButton = cancel; AcceptButton = select;

            this.search.TextChanged += (_, __) => Render();
            refresh.Click += async (_, __) => await Reload();
            // Loading starts on Shown rather than in the constructor, so the dialog is visible
            // while the slow enumeration runs.
            Shown += async (_, __) => await Reload();
            list.SelectedIndexChanged += (_, __) => select.Enabled = list.SelectedItems.Count == 1;
            select.Click += (_, __) => Choose();
            list.DoubleClick += (_, __) => Choose();
        }

        /// <summary>
        /// Both buttons are disabled while loading so a second reload cannot overlap and a stale
        /// row cannot be chosen. Read runs on the thread pool; the continuation returns to the UI
        /// thread. If the form was closed in the meantime, nothing is touched. On failure the
        /// previous items and rows remain and only the status text changes.
        /// </summary>
        private async Task Reload() {
            refresh.Enabled = false;
            select.Enabled = false;
            status.Text = "Загружаем список…";
            try {
                var loaded = await Task.Run(() => RunningApplications.Read());
                if (IsDisposed) return;
                items = loaded;
                Render();
            } catch {
                if (!IsDisposed) {
                    status.Text = "Не удалось прочитать процессы. Обновите список или выберите .exe вручную.";
                }
            } finally {
                if (!IsDisposed) refresh.Enabled = true;
            }
        }

        /// <summary>
        /// An empty query matches every row, because IndexOf with an empty string returns 0. Rows
        /// match on path or name case-insensitively, and a null Name counts as empty. Clearing the
        /// rows also drops the selection, so select is disabled again.
        /// </summary>
        private void Render() {
            string query = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (RunningApplication row in items.Where(p => p.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                || (p.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)) {
                // The path is stored in Tag so Choose can read it back without depending on the
                // displayed columns.
                var item = new ListViewItem(row.Name) { Tag = row.Path };
                item.SubItems.Add(row.Path);
                list.Items.Add(item);
            }
            list.EndUpdate();
            select.Enabled = false;
            status.Text = "Найдено: " + list.Items.Count + ". Процессы без доступного пути не показаны.";
        }

        private void Choose() {
            if (list.SelectedItems.Count != 1) return;
            // The path is normalized again here so the value returned matches the form used by the
            // settings; setting DialogResult closes the modal dialog.
            SelectedPath = Preferences.NormalizeApplication((string)list.SelectedItems[0].Tag);
            DialogResult = DialogResult.OK;
        }
    }
}
