/*
 * Builds two logo marks as filled vector paths and hosts the settings window with its self-painted
 * switch rows. Each mark method creates one Winding GraphicsPath and adds its shapes one figure at
 * a time through the nested Outline helper. Outline keeps the current pen point, so each chained
 * Line or Curve starts where the previous segment ended. SettingsForm keeps its working
 * preferences in Result, passes them to each sub-dialog and takes back whatever that sub-dialog
 * accepts; the four switch states are copied into Result only when Save runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelsaFen
{
    internal static class ServiceMarks
    {
        /// <summary>
        /// Coordinates fall roughly in a 24-unit square, with a few control points slightly outside
        /// it (as low as -0.3404341 and as high as 24.3368). The path is returned unscaled, so the
        /// caller must apply its own transform to fit it to a target size.
        /// </summary>
        internal static GraphicsPath openai()
        {
            // With the Winding fill mode, a figure nested inside another becomes a hole only if it
            // is traced in the opposite direction. Reversing a figure's point order can therefore
            // turn a hole into a filled area.
            GraphicsPath path = new GraphicsPath(FillMode.Winding);

            // The final Line returns exactly to the starting point (22.2819, 9.8211), so Close
            // adds no extra edge here. The start and end of each figure are kept as written.
            new Outline(path, 22.2819f, 9.8211f)
                .Curve(22.82478f, 8.186235f, 22.63685f, 6.396725f, 21.7662f, 4.9103f)
                .Curve(20.45709f, 2.631633f, 17.82598f, 1.459521f, 15.2564f, 2.0103f)
                .Curve(13.80833f, 0.3995277f, 11.61117f, -0.3167557f, 9.491981f, 0.1310784f)
                .Curve(7.372797f, 0.5789124f, 5.653279f, 2.122884f, 4.9807f, 4.1818f)
                .Curve(3.292803f, 4.527919f, 1.835975f, 5.584727f, 0.983f, 7.0818f)
                .Curve(-0.3404341f, 9.356841f, -0.04009063f, 12.22666f, 1.7257f, 14.1784f)
                .Curve(1.180815f, 15.8125f, 1.367049f, 17.6022f, 2.2367f, 19.0891f)
                .Curve(3.547453f, 21.36858f, 6.180305f, 22.54065f, 8.7513f, 21.9892f)
                .Curve(9.894838f, 23.27696f, 11.53772f, 24.00967f, 13.2599f, 24f)
                .Curve(15.89374f, 24.00242f, 18.22711f, 22.30214f, 19.0317f, 19.7942f)
                .Curve(20.71936f, 19.44748f, 22.17598f, 18.39079f, 23.0294f, 16.8941f)
                .Curve(24.3368f, 14.62307f, 24.03515f, 11.76877f, 22.2819f, 9.8212f)
                .Line(22.2819f, 9.8211f)
                .Close();

            new Outline(path, 13.2599f, 22.4292f)
                .Curve(12.20862f, 22.43086f, 11.1903f, 22.0624f, 10.3835f, 21.3884f)
                .Line(10.5254f, 21.308f)
                .Line(15.3037f, 18.5498f)
                .Curve(15.54565f, 18.4079f, 15.69489f, 18.14898f, 15.6964f, 17.8685f)
                .Line(15.6964f, 11.1316f)
                .Line(17.7164f, 12.3002f)
                .Curve(17.73665f, 12.31046f, 17.75078f, 12.32979f, 17.7544f, 12.3522f)
                .Line(17.7544f, 17.9348f)
                .Curve(17.74912f, 20.41484f, 15.73994f, 22.42397f, 13.2599f, 22.4292f)
                .Close();

            new Outline(path, 3.5992f, 18.3038f)
                .Curve(3.071972f, 17.39342f, 2.882672f, 16.32628f, 3.0646f, 15.2901f)
                .Line(3.2066f, 15.3753f)
                .Line(7.9896f, 18.1335f)
                .Curve(8.230587f, 18.27491f, 8.529213f, 18.27491f, 8.7702f, 18.1335f)
                .Line(14.613f, 14.765f)
                .Line(14.613f, 17.0974f)
                .Curve(14.61189f, 17.12189f, 14.59966f, 17.14453f, 14.5798f, 17.1589f)
                .Line(9.74f, 19.9502f)
                .Curve(7.589341f, 21.18914f, 4.841618f, 20.45245f, 3.5992f, 18.3038f)
                .Close();

            new Outline(path, 2.3408f, 7.8956f)
                .Curve(2.871683f, 6.979369f, 3.709632f, 6.280529f, 4.7063f, 5.9228f)
                .Line(4.7063f, 11.6f)
                .Curve(4.702637f, 11.87934f, 4.851265f, 12.13855f, 5.0942f, 12.2765f)
                .Line(10.9086f, 15.6308f)
                .Line(8.8885f, 16.7993f)
                .Curve(8.866301f, 16.81109f, 8.839699f, 16.81109f, 8.8175f, 16.7993f)
                .Line(3.9872f, 14.0128f)
                .Curve(1.840816f, 12.76864f, 1.104693f, 10.02303f, 2.3408f, 7.872f)
                .Line(2.3408f, 7.8956f)
                .Close();

            new Outline(path, 18.9371f, 11.7514f)
                .Line(13.1038f, 8.364f)
                .Line(15.1192f, 7.2f)
                .Curve(15.1414f, 7.188213f, 15.168f, 7.188213f, 15.1902f, 7.2f)
                .Line(20.0205f, 9.9913f)
                .Curve(21.52812f, 10.86122f, 22.3979f, 12.52344f, 22.25311f, 14.258f)
                .Curve(22.10831f, 15.99257f, 20.97499f, 17.48758f, 19.344f, 18.0955f)
                .Line(19.344f, 12.4183f)
                .Curve(19.33548f, 12.13974f, 19.18082f, 11.88628f, 18.937f, 11.7513f)
                .Line(18.9371f, 11.7514f)
                .Close();

            new Outline(path, 20.9478f, 8.7283f)
                .Line(20.8058f, 8.6431f)
                .Line(16.0323f, 5.8613f)
                .Curve(15.78983f, 5.719012f, 15.48937f, 5.719012f, 15.2469f, 5.8613f)
                .Line(9.409f, 9.2297f)
                .Line(9.409f, 6.8974f)
                .Curve(9.406467f, 6.873242f, 9.417367f, 6.849637f, 9.4374f, 6.8359f)
                .Line(14.2677f, 4.0493f)
                .Curve(15.77898f, 3.178674f, 17.65728f, 3.259917f, 19.08774f, 4.257782f)
                .Curve(20.5182f, 5.255648f, 21.24308f, 6.990341f, 20.9479f, 8.7093f)
                .Line(20.9478f, 8.7283f)
                .Close();

            new Outline(path, 8.3065f, 12.863f)
                .Line(6.2865f, 11.6992f)
                .Curve(6.266041f, 11.68688f, 6.252117f, 11.66611f, 6.2485f, 11.6425f)
                .Line(6.2485f, 6.0742f)
                .Curve(6.25077f, 4.330388f, 7.260488f, 2.74493f, 8.839741f, 2.005438f)
                .Curve(10.41899f, 1.265947f, 12.28333f, 1.505616f, 13.6242f, 2.6205f)
                .Line(13.4822f, 2.701f)
                .Line(8.704f, 5.459f)
                .Curve(8.462054f, 5.600898f, 8.312814f, 5.859817f, 8.3113f, 6.1403f)
                .Line(8.3065f, 12.863f)
                .Close();

            // This six-sided figure uses only straight Line segments. Its last point equals its
            // start, so Close only marks the figure as closed.
            new Outline(path, 9.4041f, 10.4976f)
                .Line(12.0061f, 8.9978f)
                .Line(14.613f, 10.4976f)
                .Line(14.613f, 13.497f)
                .Line(12.0156f, 14.9967f)
                .Line(9.4089f, 13.497f)
                .Line(9.4041f, 10.4976f)
                .Close();

            return path;
        }

        /// <summary>
        /// The second mark uses straight lines only. It spans x from 1.714 to 22.286 and y from 0
        /// to 24 in the same unscaled units as the first mark.
        /// </summary>
        internal static GraphicsPath twitch()
        {
            GraphicsPath path = new GraphicsPath(FillMode.Winding);

            // The two small rectangles lie inside the region traced at the fourth figure, and that
            // region lies inside the outline traced next. Under Winding, whether each appears
            // filled or as a hole depends on its direction, so point order must be kept when
            // editing.
            new Outline(path, 11.571f, 4.714f)
                .Line(13.286f, 4.714f)
                .Line(13.286f, 9.857f)
                .Line(11.57f, 9.857f)
                .Line(11.571f, 4.714f)
                .Close();

            new Outline(path, 16.286f, 4.714f)
                .Line(18f, 4.714f)
                .Line(18f, 9.857f)
                .Line(16.286f, 9.857f)
                .Line(16.286f, 4.714f)
                .Close();

            new Outline(path, 6f, 0f)
                .Line(1.714f, 4.286f)
                .Line(1.714f, 19.714f)
                .Line(6.857f, 19.714f)
                .Line(6.857f, 24f)
                .Line(11.143f, 19.714f)
                .Line(14.571f, 19.714f)
                .Line(22.286f, 12f)
                .Line(22.286f, 0f)
                .Line(6f, 0f)
                .Close();

            new Outline(path, 20.571f, 11.143f)
                .Line(17.143f, 14.571f)
                .Line(13.714f, 14.571f)
                .Line(10.714f, 17.571f)
                .Line(10.714f, 14.571f)
                .Line(6.857f, 14.571f)
                .Line(6.857f, 1.714f)
                .Line(20.571f, 1.714f)
                .Line(20.571f, 11.143f)
                .Close();

            return path;
        }

        /// <summary>
        /// Write cursor over a GraphicsPath that it does not own: the path is never disposed here
        /// and stays with the method that created it. One instance traces one figure, from its
        /// constructor through Close.
        /// </summary>
        private sealed class Outline
        {
            public Outline(GraphicsPath path, float x, float y)
            {
                this.path = path;
                // StartFigure stops the first segment from being joined to the last point of the
                // previous figure in the same path.
                path.StartFigure();
                current = new PointF(x, y);
            }

            /// <summary>
            /// Returns this so segments can be chained. Moving current to the end point is what
            /// lets the next call continue from here.
            /// </summary>
            public Outline Line(float x, float y)
            {
                PointF next = new PointF(x, y);
                path.AddLine(current, next);
                current = next;
                return this;
            }

            public Outline Curve(float x1, float y1, float x2, float y2, float x, float y)
            {
                PointF next = new PointF(x, y);
                // GraphicsPath.AddBezier takes the start, first control, second control and end
                // points in that order. The start is always the previous end point, so only the
                // controls and end are passed in.
                path.AddBezier(current, new PointF(x1, y1), new PointF(x2, y2), next);
                current = next;
                return this;
            }

            public void Close()
            {
                // CloseFigure adds a straight edge back to the figure's first point when the last
                // point differs from it.
                path.CloseFigure();
            }

            private readonly GraphicsPath path;
            /// <summary>
            /// Advanced by every Line and Curve call. Its only other assignment is the start point
            /// given to the constructor.
            /// </summary>
            private PointF current;
        }
    }

    internal sealed class SettingsForm : SettingsDialog
    {
        public SettingsForm(Preferences preferences)
            : base("Настройки", "Подключение, приложения и комфорт во время игры.", "НАСТРОЙКИ")
        {
            // All edits in this dialog go to Result, never to the preferences argument itself.
            // Result is what callers read back.
            Result = preferences.Clone();

            ActionButton diagnostics = ButtonAt("Диагностика", 364, 47, 168, true);
            // The title label spans this row; on top of it the button gets its own clicks.
            diagnostics.BringToFront();
            // If no handler is attached, the event is null and the click does nothing.
            diagnostics.Click += delegate {
                if (SupportRequested != null)
                {
                    SupportRequested();
                }
            };

            // Rows are placed at y = 132, 188, 244 and 300, which is 56 pixels apart. Each switch
            // starts from the matching value in Result at construction.
            autoStart = Toggle("Запускать вместе с Windows", "Программа откроется в трее и не будет мешать", 132, Result.AutoStart);
            autoConnect = Toggle("Подключаться при запуске", "Включать VPN сразу после открытия VELSAFEN", 188, Result.AutoConnect);
            autoRecover = Toggle("Восстанавливать соединение", "При обрыве, остановке ядра или смене сети", 244, Result.AutoRecover);
            quiet = Toggle("Тихий режим", "Откладывать уведомления, пока вы играете", 300, Result.QuietMode);
            ToggleRow[] toggles = new[] { autoStart, autoConnect, autoRecover, quiet };
            foreach (ToggleRow toggle in toggles)
            {
                // At height 50 the rows leave 6-pixel gaps. ToggleRow also scales its drawing by
                // 50 / 60 ≈ 0.833.
                toggle.Height = 50;
            }

            Caption("Игровой оверлей", 30, 365, 270, 26, 11.0f, Theme.Text, true);
            Caption("Статус подключения поверх игры", 30, 391, 304, 24, 9.0f, Theme.Muted, false);
            ActionButton overlay = ButtonAt("Настроить  →", 368, 371, 164, true);
            // Each sub-dialog gets the current Result. Result is replaced by that dialog's Result
            // only on OK, so a cancelled sub-dialog leaves it unchanged. Sub-dialogs opened later
            // see changes accepted earlier.
            overlay.Click += delegate {
                using (OverlaySettingsForm dialog = new OverlaySettingsForm(Result))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Result = dialog.Result;
                    }
                }
            };

            ActionButton refreshSubscription = ButtonAt("Обновить текущую подписку", 28, 437, 504, true);
            refreshSubscription.Click += delegate {
                if (RefreshSubscriptionRequested != null)
                {
                    RefreshSubscriptionRequested();
                }
            };

            ActionButton subscriptionsAndDns = ButtonAt("Подписки и DNS  →", 28, 482, 504, true);
            subscriptionsAndDns.Click += delegate {
                using (NetworkSettingsForm dialog = new NetworkSettingsForm(Result))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Result = dialog.Result;
                    }
                }
            };

            ActionButton gamesAndExceptions = ButtonAt("Игры и исключения  →", 28, 526, 504, true);
            gamesAndExceptions.Click += delegate {
                using (RoutingSettingsForm dialog = new RoutingSettingsForm(Result))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Result = dialog.Result;
                    }
                }
            };

            ActionButton catalogs = ButtonAt("Списки адресов", 28, 579, 242, true);
            // The catalog dialog's outcome is ignored and Result is never touched here.
            catalogs.Click += delegate {
                using (CatalogForm dialog = new CatalogForm(false))
                {
                    dialog.ShowDialog(this);
                }
            };
            ActionButton reports = ButtonAt("Отчёты об ошибках", 282, 579, 250, true);
            reports.Click += delegate {
                using (ReportSettingsForm dialog = new ReportSettingsForm(Result, false))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Result = dialog.Result;
                    }
                }
            };

            // The switches are written after any sub-dialog has replaced Result, so these four
            // fields always take their values from the switches. Result can already hold accepted
            // sub-dialog changes even if this dialog is closed without saving, so callers should
            // check DialogResult.
            Footer("Сохранить", delegate {
                Result.AutoStart = autoStart.Checked;
                Result.AutoConnect = autoConnect.Checked;
                Result.AutoRecover = autoRecover.Checked;
                Result.QuietMode = quiet.Checked;
                // Setting DialogResult on a form shown modally closes it with OK.
                DialogResult = DialogResult.OK;
            });
        }

        internal event Action RefreshSubscriptionRequested;

        internal event Action SupportRequested;

        /// <summary>
        /// Only this class can replace Result. That happens in the constructor, after an accepted
        /// sub-dialog, or when Save writes into it.
        /// </summary>
        public Preferences Result
        {
            get;
            private set;
        }
        private readonly ToggleRow autoStart;
        private readonly ToggleRow autoConnect;
        private readonly ToggleRow autoRecover;
        private readonly ToggleRow quiet;
    }

    /// <summary>
    /// Checkbox that draws its own rounded card, two text lines and a sliding switch. Its layout
    /// scales from its own Height and Width.
    /// </summary>
    internal sealed class ToggleRow : CheckBox
    {
        public ToggleRow()
        {
            // UserPaint with Opaque and AllPaintingInWmPaint makes OnPaint the only painter, and
            // OnPaint clears the full area itself. ResizeRedraw is needed because every size and
            // position depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            BackColor = Theme.Background;
            // Screen readers report the row as a check button even though nothing standard is
            // drawn.
            AccessibleRole = AccessibleRole.CheckButton;
            UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Second, muted line of text under Text. It is drawn with the same width limit and
        /// ellipsis as the title.
        /// </summary>
        public string Detail
        {
            get;
            set;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // The hover flag only changes the card fill colour. Invalidate is needed so the new
            // colour is painted.
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            // Repaints so the switch track and thumb follow the new Checked value.
            Invalidate();
            base.OnCheckedChanged(e);
        }

        /// <summary>
        /// Left empty so no separate background pass runs before OnPaint. That pass would cause
        /// flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // The Graphics state is saved so the SmoothingMode change is undone in finally, even
            // if drawing throws.
            GraphicsState state = graphics.Save();

            try
            {
                graphics.Clear(BackColor);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Every dimension is designed for a 60-pixel row and multiplied by this factor. At
                // the 50-pixel height used by SettingsForm, scale is about 0.833.
                float scale = Height / 60.0f;
                // Insetting by 0.5 and shrinking by 1 keeps the 1-pixel border on pixel centres
                // inside the control.
                using (GraphicsPath path = Theme.Round(
                    new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12.0f * scale))
                using (SolidBrush background = new SolidBrush(
                    hover ? Color.FromArgb(29, 36, 47) : Theme.Surface))
                using (Pen border = new Pen(Focused && ShowFocusCues ? Theme.Purple : Theme.Border))
                {
                    graphics.FillPath(background, path);
                    graphics.DrawPath(border, path);
                }

                using (Font title = new Font(Font, FontStyle.Bold))
                using (Font detail = new Font(Font.FontFamily, Font.Size * 0.84f))
                {
                    // At scale 0.833 the title box starts at (13, 8) and is 18 pixels high. Its
                    // width is Width minus 78, which stops the text before the switch begins at
                    // Width minus 50. NoPrefix shows ampersands literally.
                    TextRenderer.DrawText(graphics, Text, title,
                        new Rectangle((int)(16 * scale), (int)(10 * scale), Width - (int)(94 * scale), (int)(22 * scale)),
                        Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(graphics, Detail, detail,
                        new Rectangle((int)(16 * scale), (int)(34 * scale), Width - (int)(94 * scale), (int)(20 * scale)),
                        Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }

                // At scale 0.833 the track is about 35 by 19.2 pixels. It starts 50 pixels from
                // the right edge, at y about 15.8.
                RectangleF switchRect = new RectangleF(Width - 60 * scale, 19 * scale, 42 * scale, 23 * scale);
                using (GraphicsPath switchPath = Theme.Round(switchRect, 11.5f * scale))
                using (SolidBrush track = new SolidBrush(
                    Enabled && Checked ? Theme.Mint : Color.FromArgb(64, 75, 91)))
                {
                    graphics.FillPath(track, switchPath);
                }
                using (SolidBrush thumb = new SolidBrush(Checked ? Theme.Background : Theme.Text))
                {
                    // At scale 0.833 the thumb is 14.2 pixels wide. It sits 2.5 pixels from the
                    // left when unchecked and 18.3 pixels from the left when checked, so its right
                    // edge is at 32.5 and a 2.5-pixel margin is left on either side.
                    graphics.FillEllipse(thumb, switchRect.X + (Checked ? 22 : 3) * scale,
                        switchRect.Y + 3 * scale, 17 * scale, 17 * scale);
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Set on mouse enter and cleared on mouse leave. It is read only by OnPaint.
        /// </summary>
        private bool hover;
    }
}
