/*
 * A service's round badge on the connection page: Discord, Telegram, YouTube, Twitch, ChatGPT or
 * «Игры». A Routed service shows its brand colour with a white mark; otherwise the badge is a
 * muted outline. ChatGPT and Twitch use the vector marks of ServiceMarks, the others simple
 * shapes drawn here on the same 24-unit grid.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class ServiceIcon : Control
    {
        private readonly string service;

        internal ServiceIcon(string service)
        {
            this.service = service;
            // The style flags make OnPaint do all of the drawing into a double buffer, and
            // ResizeRedraw repaints on every resize so the badge stays centred in the new bounds.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Size = new Size(30, 30);
            AccessibleName = service;
            AccessibleRole = AccessibleRole.Graphic;
        }

        /// <summary>
        /// Setting Routed does not repaint the control, so a change shows only at the next paint.
        /// </summary>
        internal bool Routed { get; set; }

        /// <summary>
        /// Any name not listed here falls to Theme.Mint, including «Игры».
        /// </summary>
        private Color Brand
        {
            get
            {
                switch (service)
                {
                    case "Discord": return Color.FromArgb(88, 101, 242);
                    case "Telegram": return Color.FromArgb(34, 158, 217);
                    case "YouTube": return Color.FromArgb(255, 0, 0);
                    case "Twitch": return Color.FromArgb(145, 70, 255);
                    case "ChatGPT": return Color.FromArgb(16, 163, 127);
                    default: return Theme.Mint;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The clear paints BackColor into the corners outside the circle. That colour is also
            // what the mark's holes show when the badge is not routed.
            g.Clear(BackColor);
            // Smoothing and the transforms below are undone in finally, so the Graphics goes back
            // to the paint event as it came.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // One pixel is taken off so the anti-aliased edge stays inside the control. On
                // 30×30 the size is 29 and the circle sits at 0.5, 0.5.
                float size = Math.Min(Width, Height) - 1;
                RectangleF circle = new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
                Color mark = Routed ? Color.White : Theme.Muted;
                if (Routed)
                    using (SolidBrush fill = new SolidBrush(Brand)) g.FillEllipse(fill, circle);
                else
                    using (Pen ring = new Pen(Theme.Border, 1.5f)) g.DrawEllipse(ring, circle);
                // The mark takes the middle 60 % of the badge.
                float scale = size * 0.6f / 24f;
                // With size 29, scale is 29 × 0.6 / 24 = 0.725 and the offset is 0.5 + 5.8 = 6.3.
                // The 24-unit mark then spans 17.4 px and centres at 15, the middle of the circle.
                g.TranslateTransform(circle.X + size * 0.2f, circle.Y + size * 0.2f);
                g.ScaleTransform(scale, scale);
                // The pen width is in grid units and scales with the transform, so 2.2 draws at
                // about 1.6 px on a 30-pixel badge.
                using (SolidBrush brush = new SolidBrush(mark))
                using (Pen pen = new Pen(mark, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    DrawMark(g, brush, pen, Routed ? Brand : BackColor);
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// `under` is the colour behind the mark. It paints the YouTube play triangle and the
        /// Discord eyes, so they read as holes cut in the filled mark.
        /// </summary>
        private void DrawMark(Graphics g, Brush brush, Pen pen, Color under)
        {
            switch (service)
            {
                case "ChatGPT":
                    using (GraphicsPath path = ServiceMarks.openai()) g.FillPath(brush, path);
                    break;
                case "Twitch":
                    using (GraphicsPath path = ServiceMarks.twitch()) g.FillPath(brush, path);
                    break;
                case "YouTube":
                    // The 16-unit frame starts at y 4, so it is centred on the 24-unit grid, and
                    // the triangle below is centred on y 12.
                    using (GraphicsPath frame = Theme.Round(new RectangleF(0, 4, 24, 16), 5)) g.FillPath(brush, frame);
                    using (SolidBrush play = new SolidBrush(under))
                        g.FillPolygon(play, new[] { new PointF(9.5f, 8), new PointF(16.5f, 12), new PointF(9.5f, 16) });
                    break;
                case "Telegram":
                    g.FillPolygon(brush, new[] { new PointF(1, 11.5f), new PointF(22.5f, 3), new PointF(18.5f, 21), new PointF(11, 15.5f), new PointF(8.5f, 19.5f), new PointF(7.5f, 14) });
                    break;
                case "Discord":
                    // Five curves and one line trace the face outline, and CloseFigure joins the
                    // last point back to the first.
                    using (GraphicsPath face = new GraphicsPath())
                    {
                        face.AddBezier(4, 6, 8, 3.5f, 16, 3.5f, 20, 6);
                        face.AddBezier(20, 6, 23, 11, 23.5f, 15, 22.5f, 18);
                        face.AddBezier(22.5f, 18, 19, 20.5f, 15.5f, 20, 14.5f, 18.5f);
                        face.AddLine(14.5f, 18.5f, 9.5f, 18.5f);
                        face.AddBezier(9.5f, 18.5f, 8.5f, 20, 5, 20.5f, 1.5f, 18);
                        face.AddBezier(1.5f, 18, 0.5f, 15, 1, 11, 4, 6);
                        face.CloseFigure();
                        g.FillPath(brush, face);
                    }
                    using (SolidBrush eyes = new SolidBrush(under))
                    {
                        g.FillEllipse(eyes, 6.5f, 10.5f, 3.6f, 4);
                        g.FillEllipse(eyes, 13.9f, 10.5f, 3.6f, 4);
                    }
                    break;
                // Any service not matched above lands here. This mark is stroked with the pen,
                // while the other marks are filled.
                default:
                    // «Игры»: a gamepad.
                    using (GraphicsPath pad = Theme.Round(new RectangleF(1, 6, 22, 13), 6.5f)) g.DrawPath(pen, pad);
                    g.DrawLine(pen, 6, 12.5f, 10, 12.5f);
                    g.DrawLine(pen, 8, 10.5f, 8, 14.5f);
                    g.FillEllipse(brush, 15, 10, 2.4f, 2.4f);
                    g.FillEllipse(brush, 17.5f, 12.6f, 2.4f, 2.4f);
                    break;
            }
        }
    }
}
