/*
 * The owner-drawn button of every window. It stays a Button, so DialogResult, AcceptButton,
 * CancelButton, Click and keyboard activation behave as usual; only the painting is replaced.
 * A primary button is filled mint, a Secondary one is a bordered surface, Selected marks the
 * current tab or menu entry, and a Navigation button is a sidebar entry with a leading Glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelsaFen
{
    internal class ActionButton : Button
    {
        private bool secondary, selected, navigation, hover, pressed;
        private string glyph;

        internal ActionButton()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes OnPaint draw the
            // whole control off-screen, and ResizeRedraw repaints on every size change so the
            // rounded shape follows the new bounds.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        }

        internal bool Secondary { get { return secondary; } set { secondary = value; Invalidate(); } }
        /// <summary>
        /// While selected, AccessibleDescription carries a marker for assistive tools; deselecting
        /// sets it back to null.
        /// </summary>
        internal bool Selected { get { return selected; } set { selected = value; AccessibleDescription = value ? "Выбрано" : null; Invalidate(); } }
        internal bool Navigation { get { return navigation; } set { navigation = value; Invalidate(); } }
        /// <summary>
        /// A UiGlyph name drawn before the text; null draws text only.
        /// </summary>
        internal string Glyph { get { return glyph; } set { glyph = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only a left-button press shows the pressed colours; any mouse-up or leaving the control
        /// clears them.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's background colour makes the corners outside the rounded
            // shape match what surrounds the button; with no parent, Theme.Background is used.
            Color outside = Parent != null ? Parent.BackColor : Theme.Background;
            g.Clear(outside);
            Color fill, border, text;
            // Navigation is checked first, so it wins over Secondary and Selected; a
            // non-navigation Selected button takes the bordered look with mint border and text
            // even when Secondary is false.
            if (navigation)
            {
                // Sidebar entries blend into the sidebar until hovered or selected.
                fill = selected ? Theme.Surface : hover ? Color.FromArgb(26, 33, 44) : outside;
                border = selected ? Theme.Border : fill;
                text = selected ? Theme.Text : Theme.Muted;
            }
            else if (secondary || selected)
            {
                // Pressed beats hover, and hover beats the resting colour.
                fill = pressed ? Theme.Border : hover ? Color.FromArgb(29, 36, 47) : Theme.Surface;
                border = selected ? Theme.Mint : Theme.Border;
                text = selected ? Theme.Mint : Theme.Text;
            }
            else
            {
                fill = pressed ? Color.FromArgb(104, 192, 165) : hover ? Color.FromArgb(160, 234, 211) : Theme.Mint;
                border = fill;
                text = Theme.Background;
            }
            // The disabled colours are applied after the style branches and replace their fill,
            // border and text; a disabled navigation entry blends into the parent background.
            if (!Enabled)
            {
                fill = navigation ? outside : Theme.Surface;
                border = navigation ? outside : Theme.Border;
                text = Color.FromArgb(90, 104, 122);
            }
            // This runs last, so the focus border replaces every earlier border choice.
            if (Focused && ShowFocusCues) border = Theme.Purple;

            // Saving and restoring the state keeps the antialiasing scoped to the shapes.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel offset and the size reduced by one keep the one-pixel outline
                // inside the client area, so it is not clipped on the right and bottom edges.
                using (GraphicsPath path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), navigation ? 12f : 10f))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(border))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                if (navigation && selected)
                {
                    // A short mint bar at the left edge marks the current section.
                    using (SolidBrush mark = new SolidBrush(Theme.Mint))
                    using (GraphicsPath bar = Theme.Round(new RectangleF(0, Height * 0.3f, 3, Height * 0.4f), 1.5f))
                        g.FillPath(mark, bar);
                }
            }
            finally { g.Restore(state); }

            Rectangle area = ClientRectangle;
            // NoPrefix draws an ampersand literally instead of as a mnemonic underline, and
            // EndEllipsis cuts text that does not fit on its single line.
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            if (!string.IsNullOrEmpty(glyph))
            {
                // The glyph is at most 20 pixels and leaves 8 pixels above and below: a height of
                // 40 gives 20, a height of 30 gives 14.
                float size = Math.Min(20f, Height - 16f);
                float left = navigation ? 16f : 12f;
                UiGlyph.Draw(g, glyph, new RectangleF(left, (Height - size) / 2f, size, size),
                    navigation && selected && Enabled ? Theme.Mint : text, fill);
                // Text starts 12 pixels after the glyph with an 8-pixel right margin; for
                // navigation with size 20 it starts at x = 48 and is Width − 56 wide, never
                // negative.
                area = new Rectangle((int)(left + size + 12), 0, Math.Max(0, Width - (int)(left + size + 12) - 8), Height);
            }
            if (navigation) flags |= TextFormatFlags.Left;
            else
            {
                flags |= TextFormatFlags.HorizontalCenter;
                // A centred label without a glyph gets 8 pixels of padding on both sides.
                if (string.IsNullOrEmpty(glyph)) area.Inflate(-8, 0);
            }
            TextRenderer.DrawText(g, Text, Font, area, text, flags);
        }
    }
}
