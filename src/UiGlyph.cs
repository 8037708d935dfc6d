/*
 * The line icons of the interface, drawn as vectors on a 24-unit grid scaled to any rectangle:
 * power, account, settings, logs, telegram (the sidebar), crown, refresh, ping, clock, shield and
 * pulse (cards and the overlay). UiIcon is a small control that shows one of them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelsaFen
{
    /// <summary>
    /// Draw is the only entry point; each icon is coded as drawing calls in a 24 by 24 grid, and
    /// the Graphics transform maps that grid onto the target rectangle.
    /// </summary>
    internal static class UiGlyph
    {
        /// <summary>
        /// Strokes in fore; back is the colour under the icon, used for the cut-outs of filled
        /// shapes (the shield's tick). An unknown name draws nothing.
        /// </summary>
        internal static void Draw(Graphics g, string name, RectangleF bounds, Color fore, Color back)
        {
            // An empty or negative rectangle returns before Save, so there is no saved state to
            // restore.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            // The smaller side sets the scale so the icon stays square: a 48 by 32 rectangle gives
            // 32 / 24 ≈ 1.33.
            float scale = Math.Min(bounds.Width, bounds.Height) / 24f;
            // The transform and smoothing changes are undone in the finally block, so the caller's
            // later drawing is unaffected even if a call throws.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // This centres the scaled square on the longer side: for 48 by 32 at the origin,
                // 24 × 1.33 = 32, so x moves by (48 − 32) / 2 = 8 and y by 0.
                g.TranslateTransform(bounds.X + (bounds.Width - 24 * scale) / 2f, bounds.Y + (bounds.Height - 24 * scale) / 2f);
                // Coordinates and pen widths below are in grid units, so strokes thicken with the
                // icon: a 2-unit pen is about 2.7 px at scale 1.33.
                g.ScaleTransform(scale, scale);
                using (Pen pen = new Pen(fore, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (SolidBrush brush = new SolidBrush(fore))
                using (Pen cut = new Pen(back, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    // A string switch compares case-sensitively and has no default, so a null or
                    // unmatched name leaves the area untouched.
                    switch (name)
                    {
                        case "power":
                            // The 300° sweep from −60° leaves a gap from −120° to −60°, centred on
                            // the top (GDI+ angles run clockwise with y down), and the stem passes
                            // through it.
                            g.DrawArc(pen, 4, 4.5f, 16, 16, -60, 300);
                            g.DrawLine(pen, 12, 2.5f, 12, 11);
                            break;
                        case "account":
                            g.DrawEllipse(pen, 8, 3, 8, 8);
                            // Only the upper half of a 16 by 14 ellipse is drawn, from 180°
                            // through 270°, giving shoulders that end at y 21.
                            g.DrawArc(pen, 4, 14, 16, 14, 180, 180);
                            break;
                        case "settings":
                            // These are eight teeth at 45° steps, each a radial stroke from radius
                            // 7.5 to 10 around (12, 12), just outside the radius-7 rim drawn next.
                            for (int i = 0; i < 8; i++)
                            {
                                double a = i * Math.PI / 4;
                                g.DrawLine(pen, 12 + 7.5f * (float)Math.Cos(a), 12 + 7.5f * (float)Math.Sin(a),
                                    12 + 10f * (float)Math.Cos(a), 12 + 10f * (float)Math.Sin(a));
                            }
                            g.DrawEllipse(pen, 5, 5, 14, 14);
                            g.DrawEllipse(pen, 9, 9, 6, 6);
                            break;
                        case "logs":
                            // The outline path is disposed as soon as it has been stroked.
                            using (GraphicsPath page = Theme.Round(new RectangleF(4, 2.5f, 16, 19), 2.5f)) g.DrawPath(pen, page);
                            g.DrawLine(pen, 8, 8, 16, 8);
                            g.DrawLine(pen, 8, 12, 16, 12);
                            g.DrawLine(pen, 8, 16, 13, 16);
                            break;
                        case "telegram":
                            g.DrawPolygon(pen, new[] { new PointF(2.5f, 11), new PointF(21, 3.5f), new PointF(17.5f, 20.5f), new PointF(10.5f, 15) });
                            g.DrawLine(pen, 10.5f, 15, 21, 3.5f);
                            g.DrawLine(pen, 10.5f, 15, 9.5f, 20);
                            break;
                        case "crown":
                            g.FillPolygon(brush, new[] { new PointF(3, 7), new PointF(8, 12), new PointF(12, 4.5f), new PointF(16, 12),
                                new PointF(21, 7), new PointF(19, 18), new PointF(5, 18) });
                            // This is a 2-unit bar under the crown, 1.5 units below the crown's
                            // base at y 18.
                            g.FillRectangle(brush, 5, 19.5f, 14, 2);
                            break;
                        case "refresh":
                            g.DrawArc(pen, 4, 4, 16, 16, -40, 280);
                            g.FillPolygon(brush, new[] { new PointF(14.5f, 2), new PointF(20.5f, 6.5f), new PointF(14, 9.5f) });
                            break;
                        case "ping":
                            // Four bars share the baseline at y 20 and rise 4 units more each, to
                            // heights of 4, 8, 12 and 16.
                            g.DrawLine(pen, 5, 20, 5, 16);
                            g.DrawLine(pen, 10, 20, 10, 12);
                            g.DrawLine(pen, 15, 20, 15, 8);
                            g.DrawLine(pen, 20, 20, 20, 4);
                            break;
                        case "clock":
                            g.DrawEllipse(pen, 3, 3, 18, 18);
                            // Both hands start at the centre; the polyline runs from twelve
                            // o'clock to the centre and then out toward about four o'clock.
                            g.DrawLines(pen, new[] { new PointF(12, 7), new PointF(12, 12), new PointF(15.5f, 14.5f) });
                            break;
                        case "shield":
                            using (GraphicsPath shield = new GraphicsPath())
                            {
                                // The outline runs from the top point down the right edge to y 11.
                                // Two Béziers then meet at the bottom tip (12, 22.5), and
                                // CloseFigure joins (3, 5) back to the top.
                                shield.AddLines(new[] { new PointF(12, 1.5f), new PointF(21, 5), new PointF(21, 11) });
                                shield.AddBezier(21, 11, 21, 17, 17, 20.5f, 12, 22.5f);
                                shield.AddBezier(12, 22.5f, 7, 20.5f, 3, 17, 3, 11);
                                shield.AddLines(new[] { new PointF(3, 11), new PointF(3, 5) });
                                shield.CloseFigure();
                                g.FillPath(brush, shield);
                            }
                            // The tick is stroked in the back colour over the fill, so it reads as
                            // a cut-out only when back matches what lies under the icon.
                            g.DrawLines(cut, new[] { new PointF(8, 12), new PointF(11, 15), new PointF(16.5f, 9) });
                            break;
                        case "pulse":
                            g.DrawLines(pen, new[] { new PointF(2, 12), new PointF(7, 12), new PointF(9.5f, 6), new PointF(14, 19),
                                new PointF(16.5f, 12), new PointF(22, 12) });
                            break;
                    }
                }
            }
            finally { g.Restore(state); }
        }
    }

    /// <summary>
    /// Shows one glyph in ForeColor (mint unless set), inset from its bounds, on its BackColor,
    /// which follows the parent unless set.
    /// </summary>
    internal sealed class UiIcon : Control
    {
        /// <summary>
        /// The glyph name is fixed for the control's lifetime; there is no way to change it.
        /// </summary>
        private readonly string glyph;

        internal UiIcon(string glyph)
        {
            this.glyph = glyph;
            // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, double
            // buffering avoids flicker, and ResizeRedraw repaints whenever the size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Size = new Size(28, 28);
            ForeColor = Theme.Mint;
            AccessibleRole = AccessibleRole.Graphic;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // BackColor both fills the control and is passed to Draw as the cut-out colour, so the
            // shield's tick always matches the background.
            e.Graphics.Clear(BackColor);
            // The 10% inset on each side leaves 22.4 units of a 28-pixel control, a scale of about
            // 0.93.
            float inset = Math.Min(Width, Height) * 0.1f;
            UiGlyph.Draw(e.Graphics, glyph, new RectangleF(inset, inset, Width - 2 * inset, Height - 2 * inset), ForeColor, BackColor);
        }
    }
}
