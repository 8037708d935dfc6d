/*
 * Keeps a click-through status card that never takes focus over the foreground game. GameOverlay
 * owns a hidden message-only window. That window receives the registered shortcut and
 * foreground-change messages posted from a WinEvent hook. Both sources, plus a 900 ms timer, lead
 * into Poll, which detects the game off the UI thread, drops stale results and asks
 * OverlaySchedule whether to present. OverlayWindow then picks the compact or full layout, places
 * itself at the top right of the game's visible area and fades on a timer until its display time
 * ends. Apply must run on every preference change so the hotkey registration and revision counter
 * stay current.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace VelsaFen
{
    internal sealed class OverlayWindow : Form
    {
        /// <summary>
        /// How long a presentation lasts: 3.5 s for the compact automatic card and 10 s for the
        /// full shortcut card. Advance dismisses once the clock passes the chosen value.
        /// </summary>
        internal const int CompactMilliseconds = 3500, DisplayMilliseconds = 10000;
        /// <summary>
        /// FullOpacity is the resting opacity. The fade lasts 180 ms when
        /// ConnectionVisual.SystemMotionEnabled returns true and 125 ms otherwise.
        /// </summary>
        private const double FullOpacity = 0.60, FadeMilliseconds = 180;
        /// <summary>
        /// Extended styles added in CreateParams make the card click-through, keep it off the
        /// taskbar as a tool window, make it layered so Opacity works, and stop it from ever
        /// activating.
        /// </summary>
        private const int WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x8000000;
        /// <summary>
        /// Answering hit tests with HTTRANSPARENT sends mouse input to the window underneath, and
        /// MA_NOACTIVATE stops a click from taking focus from the game.
        /// </summary>
        private const int WmNcHitTest = 0x84, HtTransparent = -1, WmMouseActivate = 0x21, MaNoActivate = 3;
        /// <summary>
        /// A 16 ms interval is used only while fading; Advance drops it to 100 ms while opacity
        /// holds steady.
        /// </summary>
        private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 16 };
        /// <summary>
        /// Measures the time since the last Present; Advance compares it with VisibleMilliseconds.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        private string game = "Игра", route = "По общим правилам", network = "VPN выключен", latency = "— мс", duration = "00:00";
        private Color accent = Theme.Muted;
        private readonly Font brandFont = new Font("Segoe UI Semibold", 9), titleFont = new Font("Segoe UI Semibold", 14), routeFont = new Font("Segoe UI Semibold", 11), bodyFont = new Font("Segoe UI", 9), metricFont = new Font("Segoe UI Semibold", 9);
        /// <summary>
        /// animate is false for shortcut presentations, so they appear at full opacity at once and
        /// never fade out. compact selects both the layout and the timeout.
        /// </summary>
        private bool animate, compact;
        /// <summary>
        /// Captures the opacity at Present time. Re-presenting a card that is already visible then
        /// fades up from its current level instead of flashing from zero.
        /// </summary>
        private double startOpacity;

        private int VisibleMilliseconds
        {
            get { return compact ? CompactMilliseconds : DisplayMilliseconds; }
        }

        public OverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(396, 204);
            BackColor = Color.FromArgb(16, 23, 32);
            DoubleBuffered = true;
            AccessibleName = "Игровой статус VELSAFEN";
            // Clips the window to a rounded rectangle with radius 16. SetCompact later replaces
            // this region whenever the layout changes.
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width, Height), 16)) Region = new Region(path);
            animation.Tick += delegate { Advance(); };
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE, this lets Show() display the card without taking focus
        /// from the game.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams result = base.CreateParams;
                result.ExStyle |= WsExNoActivate | WsExLayered | WsExToolWindow | WsExTransparent;
                return result;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNcHitTest) { m.Result = new IntPtr(HtTransparent); return; }
            if (m.Msg == WmMouseActivate) { m.Result = new IntPtr(MaNoActivate); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Places the card 20 px in from the right and top of the part of the game window that lies
        /// on its monitor, clamped to that monitor. Example: a 1920×1080 monitor covered by the
        /// game and a 396×204 card give X = 1920−396−20 = 1504 and Y = min(20, 1080−204) = 20. A
        /// game entirely off the monitor falls back to the whole monitor.
        /// </summary>
        internal static Point Position(Rectangle gameBounds, Rectangle monitor, Size size)
        {
            Rectangle visible = Rectangle.Intersect(gameBounds, monitor);
            if (visible.Width <= 0 || visible.Height <= 0) visible = monitor;
            return new Point(Math.Max(monitor.Left, visible.Right - size.Width - 20), Math.Max(monitor.Top, Math.Min(visible.Top + 20, monitor.Bottom - size.Height)));
        }

        public void Present(GameTarget target, OverlayStatus status, bool keyboard)
        {
            // SetCompact must run before Position because it changes Size, which the placement
            // uses.
            SetCompact(!keyboard);
            UpdateContent(target, status);
            Location = Position(target.Bounds, Screen.FromHandle(target.Window).Bounds, Size);
            animate = !keyboard;
            // A hidden window restarts from zero, while a visible one continues from its current
            // opacity.
            startOpacity = Visible ? Opacity : 0;
            // An animated start never begins below 0.01; a shortcut presentation shows at
            // FullOpacity at once.
            Opacity = animate ? Math.Max(0.01, startOpacity) : FullOpacity;
            clock.Restart();
            animation.Interval = animate ? 16 : 100;
            Show();
            animation.Start();
        }

        public void UpdateContent(GameTarget target, OverlayStatus status)
        {
            // Only a visible card is moved here; Present sets the location itself before showing.
            if (Visible) Location = Position(target.Bounds, Screen.FromHandle(target.Window).Bounds, Size);
            SetContent(target.Title, target.Path, status);
            Invalidate();
        }

        /// <summary>
        /// Stops both timers and hides the card. Calling it again on a hidden card changes nothing
        /// further.
        /// </summary>
        public void Dismiss()
        {
            animation.Stop();
            clock.Stop();
            Hide();
        }

        /// <summary>
        /// Runs on each timer tick. With motion on and the compact timeout: 0–180 ms eases from
        /// startOpacity to 0.60; 180–3320 ms holds at 0.60 with 100 ms ticks; 3320–3500 ms eases
        /// down to 0; at 3500 ms the card is dismissed.
        /// </summary>
        private void Advance()
        {
            double elapsed = clock.Elapsed.TotalMilliseconds;
            if (elapsed >= VisibleMilliseconds) { Dismiss(); return; }
            double fade = ConnectionVisual.SystemMotionEnabled() ? FadeMilliseconds : 125;
            if (animate && elapsed < fade)
            {
                Opacity = startOpacity + (FullOpacity - startOpacity) * ConnectionVisual.Ease(elapsed / fade);
                animation.Interval = 16;
            }
            else if (animate && elapsed > VisibleMilliseconds - fade)
            {
                // The fade-out always starts from FullOpacity, whatever opacity the fade-in began
                // at.
                Opacity = FullOpacity * (1 - ConnectionVisual.Ease((elapsed - (VisibleMilliseconds - fade)) / fade));
                animation.Interval = 16;
            }
            else { Opacity = FullOpacity; animation.Interval = 100; }
        }

        private void SetContent(string title, string path, OverlayStatus status)
        {
            game = title;
            route = status.Route(path);
            network = status.NetworkState;
            bool active = status.Phase == "connected";
            // DPI mode shows a fixed "IP does not change" text. Otherwise the delay appears only
            // when connected and has a value; every other case shows a dash.
            latency = status.DpiMode ? "IP не меняется" : active && status.Delay.HasValue ? "TCP: " + status.Delay + " мс" : "TCP: — мс";
            // The duration gains an hours field from one hour on: 1 h 5 min 3 s gives "01:05:03",
            // and 5 min 3 s gives "05:03". Any phase other than connected shows "00:00".
            duration = active ? status.Duration.ToString(status.Duration.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss") : "00:00";
            // Green when connected, amber for "busy" or "degraded", and muted for every other
            // phase.
            accent = active ? Color.FromArgb(134, 222, 195) : status.Phase == "busy" || status.Phase == "degraded" ? Color.FromArgb(232, 190, 126) : Theme.Muted;
            AccessibleDescription = game + ". " + route + ". " + network + ". " + latency;
        }

        internal void SetCompact(bool value)
        {
            // The compact card is 408×58 with corner radius 12; the full card is 396×204 with
            // radius 16.
            compact = value;
            ClientSize = compact ? new Size(408, 58) : new Size(396, 204);
            Region old = Region;
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width, Height), compact ? 12 : 16)) Region = new Region(path);
            // The old region is disposed only after the new one is assigned, so the window never
            // points at a disposed region.
            if (old != null) old.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Fills the content with a fixed sample path and leaves location, visibility and timers
        /// unchanged.
        /// </summary>
        internal void SetPreview(string title, OverlayStatus status)
        {
            SetContent(title, @"C:\Games\cs2.exe", status);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The graphics state is saved and restored so the smoothing mode set here does not
            // leak into later painting.
            var state = e.Graphics.Save();
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen border = new Pen(Color.FromArgb(51, 65, 80)))
                using (GraphicsPath path = Theme.Round(new RectangleF(.5F, .5F, Width - 1, Height - 1), 16)) e.Graphics.DrawPath(border, path);
                if (compact)
                {
                    UiGlyph.Draw(e.Graphics, "shield", new RectangleF(14, 19, 17, 19), accent, BackColor);
                    TextAt(e.Graphics, game, 43, 9, 235, 21, metricFont, Theme.Text);
                    TextAt(e.Graphics, route, 43, 31, 235, 19, bodyFont, accent);
                    TextAt(e.Graphics, latency, 286, 20, 108, 22, metricFont, Theme.Text);
                }
                else
                {
                    UiGlyph.Draw(e.Graphics, "shield", new RectangleF(21, 18, 17, 19), accent, BackColor);
                    TextAt(e.Graphics, "VELSAFEN", 47, 18, 110, 20, brandFont, Theme.Text);
                    TextAt(e.Graphics, "СТАТУС ИГРЫ", 267, 19, 108, 18, bodyFont, Theme.Muted);
                    TextAt(e.Graphics, game, 21, 51, 354, 29, titleFont, Theme.Text);
                    using (GraphicsPath pill = Theme.Round(new RectangleF(21, 91, 354, 34), 8)) using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, accent))) e.Graphics.FillPath(fill, pill);
                    using (SolidBrush dot = new SolidBrush(accent)) e.Graphics.FillEllipse(dot, 33, 105, 6, 6);
                    TextAt(e.Graphics, route, 48, 96, 316, 24, routeFont, accent);
                    TextAt(e.Graphics, network, 21, 136, 354, 21, bodyFont, Theme.Muted);
                    using (Pen divider = new Pen(Color.FromArgb(36, 48, 62))) e.Graphics.DrawLine(divider, 21, 165, 375, 165);
                    UiGlyph.Draw(e.Graphics, "ping", new RectangleF(21, 179, 13, 13), Theme.Muted, BackColor);
                    TextAt(e.Graphics, latency, 42, 176, 160, 20, metricFont, Theme.Text);
                    UiGlyph.Draw(e.Graphics, "clock", new RectangleF(280, 179, 13, 13), Theme.Muted, BackColor);
                    TextAt(e.Graphics, duration, 301, 176, 74, 20, metricFont, Theme.Text);
                }
            }
            finally { e.Graphics.Restore(state); }
        }

        private static void TextAt(Graphics g, string text, int x, int y, int w, int h, Font font, Color color)
        {
            // Draws a single line cut off with an ellipsis. NoPrefix keeps an "&" in a game title
            // from being read as a mnemonic marker.
            TextRenderer.DrawText(g, text, font, new Rectangle(x, y, w, h), color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { animation.Dispose(); brandFont.Dispose(); titleFont.Dispose(); routeFont.Dispose(); bodyFont.Dispose(); metricFont.Dispose(); }
            base.Dispose(disposing);
        }
    }

    internal sealed class GameOverlay : NativeWindow, IDisposable
    {
        /// <summary>
        /// WmForegroundChanged is an application message posted by the hook callback, so the
        /// handling runs through this window's message loop on the UI thread.
        /// </summary>
        private const int HwndMessage = -3, WmHotKey = 0x312, WmForegroundChanged = 0x8001, OverlayHotKeyId = 1;
        /// <summary>
        /// The flags match RegisterHotKey's Alt, Control and Shift bits. NoRepeat keeps a held key
        /// from firing repeatedly.
        /// </summary>
        private const int ModifierAlt = 1, ModifierControl = 2, ModifierShift = 4, ModifierMask = 7, ModifierNoRepeat = 0x4000;
        private const uint EventSystemForeground = 3;
        private readonly Func<Preferences> settings;
        private readonly Func<OverlayStatus> status;
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 900 };
        private readonly GameDetector detector = new GameDetector();
        private readonly OverlaySchedule schedule = new OverlaySchedule();
        /// <summary>
        /// Supplies monotonic milliseconds to OverlaySchedule.
        /// </summary>
        private readonly Stopwatch lifetime = Stopwatch.StartNew();
        private readonly OverlayWindow window = new OverlayWindow();
        private GameTarget active;
        /// <summary>
        /// detecting makes Poll run one detection at a time, and pendingKeyboard carries a shortcut
        /// press that arrives while a detection is running.
        /// </summary>
        private bool detecting, disposed, hotkey, pendingKeyboard;
        /// <summary>
        /// modifiers and key hold the currently registered shortcut. revision is raised by every
        /// Apply so in-flight detections can tell that their settings are outdated.
        /// </summary>
        private int modifiers, key, revision;
        private IntPtr foregroundHook;
        /// <summary>
        /// Kept in a field so the garbage collector cannot collect the delegate while the native
        /// hook still calls it.
        /// </summary>
        private readonly WinEventCallback foregroundChanged;
        /// <summary>
        /// The message-only window, the foreground hook and the hotkey are Windows desktop
        /// facilities; elsewhere the overlay has only its poll.
        /// </summary>
        private static readonly bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        public bool HotkeyAvailable { get { return hotkey; } }

        private delegate void WinEventCallback(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint thread, uint time);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventCallback callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr window, int id);

        public GameOverlay(Func<Preferences> preferences, Func<OverlayStatus> snapshot)
        {
            settings = preferences; status = snapshot;
            // The HWND_MESSAGE parent makes this an invisible message-only window that can still
            // receive hotkeys and posted messages; nothing else needs it.
            if (windows) CreateHandle(new CreateParams { Caption = "VELSAFEN overlay keys", Parent = new IntPtr(HwndMessage) });
            foregroundChanged = delegate
            {
                if (!disposed) PostMessage(Handle, WmForegroundChanged, IntPtr.Zero, IntPtr.Zero);
            };
            // Process and thread 0 watch every process; flags 0 deliver callbacks out of context
            // on this thread through its message loop.
            if (windows) foregroundHook = SetWinEventHook(EventSystemForeground, EventSystemForeground, IntPtr.Zero, foregroundChanged, 0, 0, 0);
            poll.Tick += async delegate { await Poll(false); };
            Apply(preferences());
        }

        internal static bool ValidShortcut(int modifiers, int key)
        {
            // The shortcut must include Ctrl or Alt, use no other modifier bits, and end in A–Z,
            // 0–9 or F1–F24. Shift+F5 (4) is rejected, while Ctrl+Shift+O (6) is accepted.
            return ((modifiers & ~ModifierMask) == 0 && (modifiers & (ModifierAlt | ModifierControl)) != 0 && ((key >= (int)Keys.A && key <= (int)Keys.Z) || (key >= (int)Keys.D0 && key <= (int)Keys.D9) || (key >= (int)Keys.F1 && key <= (int)Keys.F24)));
        }

        internal static string ShortcutText(int modifiers, int key)
        {
            // Lists modifiers in the order Ctrl, Alt, Shift, then the Keys name: modifiers 3 with
            // Keys.D1 give "Ctrl + Alt + D1".
            return ((modifiers & ModifierControl) != 0 ? "Ctrl + " : "") + ((modifiers & ModifierAlt) != 0 ? "Alt + " : "") + ((modifiers & ModifierShift) != 0 ? "Shift + " : "") + ((Keys)key).ToString();
        }

        /// <summary>
        /// Returns false only when the requested shortcut cannot be registered. In that case any
        /// previous shortcut is registered again, and modifiers and key keep their old values. An
        /// unchanged, already registered shortcut returns early.
        /// </summary>
        public bool Apply(Preferences next)
        {
            // A settings revision invalidates detection that started under an older
            // shortcut, exclusion list, or visibility choice.
            revision++;
            poll.Enabled = next.OverlayEnabled;
            if (!next.OverlayEnabled) schedule.Clear();
            // Hides the card when the overlay is turned off or the current game is on the
            // exclusion list, compared without regard to case.
            if (!next.OverlayEnabled || (active != null && next.OverlayExcluded.Contains(active.Path, StringComparer.OrdinalIgnoreCase))) window.Dismiss();
            // Off Windows there is no global hotkey to hold, so none is wanted.
            bool want = next.OverlayEnabled && next.OverlayHotkeyEnabled && windows;
            if (hotkey && want && modifiers == next.OverlayModifiers && key == next.OverlayKey) return true;
            bool previous = hotkey;
            int oldModifiers = modifiers, oldKey = key, newModifiers = next.OverlayModifiers, newKey = next.OverlayKey;
            if (hotkey) UnregisterHotKey(Handle, OverlayHotKeyId);
            hotkey = false;
            if (want)
            {
                // RegisterHotKey fails when another program already holds the combination.
                hotkey = ValidShortcut(newModifiers, newKey) && windows && RegisterHotKey(Handle, OverlayHotKeyId, (uint)(newModifiers | ModifierNoRepeat), (uint)newKey);
                if (!hotkey)
                {
                    if (previous) hotkey = RegisterHotKey(Handle, OverlayHotKeyId, (uint)(oldModifiers | ModifierNoRepeat), (uint)oldKey);
                    return false;
                }
                modifiers = newModifiers;
                key = newKey;
            }
            if (!next.OverlayEnabled) window.Dismiss();
            return true;
        }

        private async Task Poll(bool keyboard)
        {
            if (disposed) return;
            // Only one detection runs at a time; a keyboard press during it is
            // folded into the result of that detection.
            if (detecting) { pendingKeyboard |= keyboard; return; }
            keyboard |= pendingKeyboard;
            pendingKeyboard = false;
            var snapshot = settings();
            if (!snapshot.OverlayEnabled) { active = null; window.Dismiss(); return; }
            IntPtr foreground = GameDetector.GetForegroundWindow();
            // The foreground moved away from the tracked game, so the card goes away before
            // detection starts.
            if (active != null && active.Window != foreground) { active = null; window.Dismiss(); }
            detecting = true;
            int expected = revision;
            try
            {
                // The worker thread gets a clone so that detection does not read a preferences
                // object the UI thread may change.
                Preferences copy = snapshot.Clone();
                GameTarget target = await Task.Run(delegate { return detector.Detect(foreground, copy); });
                // Drops the result if the overlay was disposed, settings changed, or the
                // foreground window changed during detection.
                if (disposed || expected != revision || GameDetector.GetForegroundWindow() != foreground) return;
                keyboard |= pendingKeyboard; pendingKeyboard = false;
                active = target;
                if (target == null) { window.Dismiss(); return; }
                schedule.Observe(target.Identity, lifetime.ElapsedMilliseconds);
                // The overlay stays hidden while a window owns the display exclusively.
                if (WindowsIntegration.ExclusiveFullscreen()) { window.Dismiss(); return; }
                OverlayStatus current = status();
                // The phase and the route for this game path together form the state passed to the
                // schedule.
                string state = current.Phase + "|" + current.Route(target.Path);
                // When the schedule declines, a visible card still refreshes its text and
                // position.
                if (schedule.ShouldPresent(target.Identity, state, lifetime.ElapsedMilliseconds, keyboard)) window.Present(target, current, keyboard);
                else if (window.Visible) window.UpdateContent(target, current);
            }
            catch { if (!disposed) window.Dismiss(); }
            finally { detecting = false; }
        }

        private async void ShowFromHotkey()
        {
            if (!disposed) await Poll(true);
        }

        protected override void WndProc(ref Message m)
        {
            // Only the overlay's own hotkey id is handled; other messages go to the default
            // handler.
            if (m.Msg == WmHotKey && m.WParam.ToInt32() == OverlayHotKeyId) { ShowFromHotkey(); return; }
            if (m.Msg == WmForegroundChanged) { if (!disposed) ForegroundChanged(); return; }
            base.WndProc(ref m);
        }

        private async void ForegroundChanged()
        {
            // Hides the card at once when focus leaves the tracked game, without waiting for
            // detection to finish.
            if (active == null || active.Window != GameDetector.GetForegroundWindow()) { window.Dismiss(); active = null; }
            await Poll(false);
        }

        public void Dispose()
        {
            // Set first so posted messages and continuations of a Poll still in progress do
            // nothing.
            disposed = true;
            if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
            poll.Dispose(); window.Dispose();
            // Unregistered before DestroyHandle because it needs the handle.
            if (hotkey) UnregisterHotKey(Handle, OverlayHotKeyId);
            DestroyHandle();
        }
    }
}
