/*
 * Chooses a server at startup and draws the splash shown while that runs. Choose probes the
 * preferred tag alone, then probes the rest concurrently and returns the lowest-scoring result.
 * StartupSplash fills its parent and paints a cached backdrop, scaled text and a sliding
 * indicator. It repaints on a timer only while motion is allowed and no error is shown, and
 * SetStatus is how callers change its text or switch it to the error state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelsaFen {
    internal static class StartupSelection {
        /// <summary>
        /// Returns null when no probe yields a result, including for an empty tag list, because
        /// WhenAll over no tasks completes at once.
        /// </summary>
        internal static async Task<Measurement> Choose(IEnumerable<string> tags, string preferred, Func<string, CancellationToken, Task<Measurement>> probe, CancellationToken token, int settleMs = 450) {
            var ordered = tags.Distinct().ToArray();
            // A preferred tag missing from the list is ignored. If its probe returns null, that
            // tag is left out of the concurrent round below and is not retried.
            if (preferred != null && ordered.Contains(preferred)) {
                var locked = await probe(preferred, token);
                if (locked != null) return locked;
            }
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var slots = new SemaphoreSlim(8)) {
                // Completed by the first non-null result. TrySetResult tolerates the later
                // successes that also call it.
                var first = new TaskCompletionSource<bool>();
                var results = new List<Measurement>();
                var sync = new object();
                async Task One(string tag) {
                    await slots.WaitAsync(stop.Token);
                    try {
                        var m = await probe(tag, stop.Token);
                        if (m != null) {
                            lock (sync) results.Add(m);
                            first.TrySetResult(true);
                        }
                    } finally { slots.Release(); }
                }
                var tasks = ordered.Where(t => t != preferred).Select(One).ToArray();
                var all = Task.WhenAll(tasks);
                // With no success the code waits for every probe. After the first success it waits
                // at most settleMs more, so with the default 450, a success at 200 ms means probes
                // still running at 650 ms are cancelled.
                if (await Task.WhenAny(first.Task, all) == first.Task) {
                    await Task.WhenAny(all, Task.Delay(settleMs, token));
                }
                // Cancels only the linked source, so probes still running or queued stop while the
                // caller's token stays untouched.
                stop.Cancel();
                // Waiting here means results is no longer written to when it is read below.
                // Cancellation from the stop above is expected and swallowed.
                try { await all; } catch (OperationCanceledException) {}
                token.ThrowIfCancellationRequested();
                // The lowest Score wins, and Tag breaks ties so the same set of results always
                // gives the same choice.
                return results.OrderBy(m => m.Score).ThenBy(m => m.Tag).FirstOrDefault();
            }
        }
    }
    internal sealed class StartupSplash : Control {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        internal static extern bool SystemParametersInfo(uint action, uint parameter, out bool value, uint flags);
        /// <summary>
        /// A tick every 33 ms only invalidates the control, which gives about 30 frames per second.
        /// The drawing itself happens in OnPaint.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 33 };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private string status = "Запускаем VELSAFEN…";
        private Bitmap backdrop;
        internal int RemainingDisplayMilliseconds {
            // Counts from the first paint, not from construction, so it stays at 3000 until the
            // splash is drawn. A paint 1200 ms ago leaves 1800.
            get { return Math.Max(0, 3000 - (int)visibleClock.ElapsedMilliseconds); }
        }
        internal bool MotionEnabled { get; set; }
        internal bool Animating { get { return timer.Enabled; } }
        private readonly Stopwatch visibleClock = new Stopwatch();
        private bool failed;
        internal StartupSplash() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            AccessibleName = "Запуск VELSAFEN";
            AccessibleRole = AccessibleRole.StaticText;
            // Motion is on only if the call succeeds and also reports true, so a failed call
            // leaves the splash static; off Windows it is on.
            MotionEnabled = ConnectionVisual.SystemMotionEnabled();
            timer.Tick += delegate { if (!IsDisposed) Invalidate(); };
        }
        internal void SetStatus(string text, bool error = false) {
            status = text;
            failed = error;
            AccessibleDescription = text;
            UpdateMotion();
            Invalidate();
        }
        private void UpdateMotion() {
            // Re-evaluated on every state change. An error or a minimized form stops the timer, so
            // nothing repaints in the background.
            timer.Enabled = IsHandleCreated && Visible && MotionEnabled && !failed && FindForm() != null && FindForm().WindowState != FormWindowState.Minimized;
        }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateMotion(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateMotion(); }
        /// <summary>
        /// Drops the cached backdrop so the next paint rebuilds it at the new size.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (backdrop != null) { backdrop.Dispose(); backdrop = null; } UpdateMotion(); }
        /// <summary>
        /// Fills an ellipse that fades from the given colour at its centre to fully transparent at
        /// its edge.
        /// </summary>
        private static void Glow(Graphics g, RectangleF bounds, Color color) {
            using (GraphicsPath p = new GraphicsPath()) {
                p.AddEllipse(bounds);
                using (PathGradientBrush b = new PathGradientBrush(p)) {
                    b.CenterColor = color;
                    b.SurroundColors = new[] { Color.FromArgb(0, color) };
                    g.FillPath(b, p);
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            if (!visibleClock.IsRunning) visibleClock.Start();
            if (Width < 1 || Height < 1) return;
            // The background and glows are rendered once into a bitmap and reused on every
            // animation frame.
            if (backdrop == null) {
                backdrop = new Bitmap(Width, Height);
                using (Graphics bg = Graphics.FromImage(backdrop)) {
                    bg.Clear(Theme.Background);
                    Glow(bg, new RectangleF(Width * 0.5f - 330, Height * 0.5f - 340, 470, 480), Color.FromArgb(44, BrandArtwork.Coral));
                    Glow(bg, new RectangleF(Width * 0.5f - 120, Height * 0.5f - 220, 450, 420), Color.FromArgb(28, BrandArtwork.Turquoise));
                }
            }
            Graphics g = e.Graphics;
            g.DrawImageUnscaled(backdrop, 0, 0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Layout is designed for 800×600 and the scale is clamped. For example, 1000×600 gives
            // 1.0, and 400×300 gives 0.5, which is raised to 0.55.
            float scale = Math.Min(Width / 800f, Height / 600f);
            scale = Math.Max(0.55f, Math.Min(1.5f, scale));
            GraphicsState state = g.Save();
            g.TranslateTransform(Width / 2f, Height / 2f - 32f * scale);
            g.ScaleTransform(scale, scale);
            BrandArtwork.DrawWordmark(g, new RectangleF(-230f, -70f, 460f, 96f));
            Center(g, "VPN там, где нужен. Игры через BOOST.", 52f, 13f, Color.FromArgb(172, 184, 203));
            using (Pen rail = new Pen(Theme.Border, 3f)) {
                rail.StartCap = LineCap.Round; rail.EndCap = LineCap.Round;
                g.DrawLine(rail, -84, 110, 84, 110);
            }
            if (!failed) {
                // A sine of elapsed time swings between 0 and 1, with a period of about 2.4 s.
                // With motion off it stays at 0.5.
                float phase = MotionEnabled ? (float)((Math.Sin(clock.Elapsed.TotalSeconds * 2.6) + 1) / 2) : 0.5f;
                using (Pen pen = new Pen(Theme.Mint, 3f)) {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    // The 42-unit segment slides along the 168-unit rail. At phase 0 it spans -84
                    // to -42, at 1 it spans 42 to 84, and at 0.5 it is centred.
                    float x = -84 + phase * 126f;
                    g.DrawLine(pen, x, 110, x + 42, 110);
                }
            }
            Center(g, status, 135f, 12f, failed ? Theme.Amber : Theme.Muted);
            // The version badge below is drawn after the restore, in unscaled pixels, 42 px above
            // the bottom edge.
            g.Restore(state);
            using (Font badge = new Font("Segoe UI", 9f))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(102, 119, 140)))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString("VELSAFEN  ·  2.5.13", badge, brush, new RectangleF(0, Height - 42, Width, 25), center);
        }
        private static void Center(Graphics g, string text, float y, float size, Color color) {
            // The pixel-unit font is scaled by the current transform, so text grows with the
            // layout. The 620-wide box is centred on x = 0.
            using (Font font = new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(text, font, brush, new RectangleF(-310, y, 620, 100), center);
        }
        protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); if (backdrop != null) backdrop.Dispose(); } base.Dispose(disposing); }
    }
}
