/*
 * The round connect button at the top of the connection page. It paints one of five phases: off
 * (a muted ring), busy (an arc running round the ring), connected (a mint ring that breathes),
 * degraded (an amber ring that breathes) and error (a coral ring). The animation runs on a timer
 * only while motion is allowed, the control is shown and not Suspended, and the phase moves;
 * otherwise each phase is drawn still. PreviewFrame draws a phase at a fixed moment for previews.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class ConnectionVisual : Control
    {
        private readonly Timer timer = new Timer { Interval = 33 };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private string phase = "off";
        private bool motion = true, suspended, hover;
        /// <summary>
        /// Seconds of animation time fixed by PreviewFrame; null while the clock runs.
        /// </summary>
        private double? frozen;

        internal ConnectionVisual()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "Включить VPN";
            Cursor = Cursors.Hand;
            TabStop = true;
            timer.Tick += delegate { if (!IsDisposed) Invalidate(); };
        }

        /// <summary>
        /// The user's "animate controls and elements inside windows" setting on Windows; a
        /// failed query there means no motion. Other systems have no such switch, so motion is on.
        /// </summary>
        internal static bool SystemMotionEnabled()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
            try
            {
                bool enabled;
                return StartupSplash.SystemParametersInfo(0x1042, 0, out enabled, 0) && enabled;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// Cubic ease-in-out: 0 → 0, 0.5 → 0.5, 1 → 1; values outside 0..1 are clamped.
        /// </summary>
        internal static double Ease(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        internal bool MotionEnabled { get { return motion; } set { motion = value; UpdateTimer(); Invalidate(); } }
        internal bool Suspended { get { return suspended; } set { suspended = value; UpdateTimer(); } }
        internal bool TimerRunning { get { return timer.Enabled; } }

        /// <summary>
        /// off, busy, connected, degraded or error; anything else draws as off.
        /// </summary>
        internal void SetPhase(string next)
        {
            if (next != phase) clock.Restart();
            phase = next ?? "off";
            frozen = null;
            UpdateTimer();
            Invalidate();
        }

        /// <summary>
        /// Draws the phase as it looks elapsed seconds after it began, and holds that frame.
        /// </summary>
        internal void PreviewFrame(string next, double elapsed)
        {
            phase = next ?? "off";
            frozen = elapsed;
            UpdateTimer();
            Invalidate();
        }

        private bool Moving { get { return phase == "busy" || phase == "connected" || phase == "degraded"; } }

        private void UpdateTimer()
        {
            timer.Enabled = IsHandleCreated && Visible && Enabled && motion && !suspended && frozen == null && Moving;
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateTimer(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateTimer(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); UpdateTimer(); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// Space and Enter press the button, as they would a Button.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)) OnClick(EventArgs.Empty);
        }

        protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Enter || base.IsInputKey(keyData); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            double seconds = frozen ?? (motion ? clock.Elapsed.TotalSeconds : 0);
            Color accent = phase == "connected" ? Theme.Mint : phase == "degraded" ? Theme.Amber
                : phase == "error" ? BrandArtwork.Coral : phase == "busy" ? Theme.Mint : Theme.Muted;
            if (!Enabled) accent = Color.FromArgb(90, 104, 122);
            // A slow breath between 0 and 1, 3 s per cycle; still phases and no motion hold 1.
            double breath = (phase == "connected" || phase == "degraded") && (motion || frozen != null)
                ? Ease((Math.Sin(seconds * Math.PI * 2 / 3) + 1) / 2) : 1;

            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float size = Math.Min(Width, Height);
                RectangleF outer = new RectangleF((Width - size) / 2f + 6, (Height - size) / 2f + 6, size - 12, size - 12);
                if (phase != "off" && Enabled)
                {
                    // A soft halo behind the ring, stronger as the breath rises.
                    using (GraphicsPath halo = new GraphicsPath())
                    {
                        RectangleF glow = RectangleF.Inflate(outer, 6, 6);
                        halo.AddEllipse(glow);
                        using (PathGradientBrush brush = new PathGradientBrush(halo))
                        {
                            brush.CenterColor = Color.FromArgb((int)(30 + 40 * breath), accent);
                            brush.SurroundColors = new[] { Color.FromArgb(0, accent) };
                            g.FillPath(brush, halo);
                        }
                    }
                }
                RectangleF disc = RectangleF.Inflate(outer, -10, -10);
                using (SolidBrush fill = new SolidBrush(hover && Enabled ? Color.FromArgb(29, 36, 47) : Theme.Surface))
                    g.FillEllipse(fill, disc);
                using (Pen track = new Pen(Theme.Border, 6f))
                    g.DrawEllipse(track, RectangleF.Inflate(outer, -3, -3));
                using (Pen ring = new Pen(accent, 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    RectangleF arc = RectangleF.Inflate(outer, -3, -3);
                    if (phase == "busy")
                    {
                        // A 100° arc goes round once every 1.2 s, its length pulsing a little.
                        float start = (float)(seconds / 1.2 * 360 % 360) - 90;
                        float sweep = 100 + 40 * (float)Math.Sin(seconds * 2.5);
                        g.DrawArc(ring, arc, start, sweep);
                    }
                    else if (phase != "off")
                    {
                        ring.Color = Color.FromArgb((int)(170 + 85 * breath), accent);
                        g.DrawEllipse(ring, arc);
                    }
                }
                if (Focused && ShowFocusCues)
                    using (Pen focus = new Pen(Theme.Purple, 1.5f)) g.DrawEllipse(focus, RectangleF.Inflate(outer, 3, 3));
                float glyph = disc.Width * 0.42f;
                UiGlyph.Draw(g, "power", new RectangleF(disc.X + (disc.Width - glyph) / 2, disc.Y + (disc.Height - glyph) / 2, glyph, glyph),
                    phase == "off" ? (Enabled ? Theme.Text : accent) : accent, Theme.Surface);
            }
            finally { g.Restore(state); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
