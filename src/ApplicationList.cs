/*
 * A rounded, themed panel that lists application paths and website domains, with a title and
 * detail placeholder shown when the list is empty. Each row is owner-drawn on two lines. An entry
 * ending in ".exe" shows its file name on top and the full path below. Any other entry shows its
 * value on top and a fixed caption below. Callers change ItemsList.Items and then call
 * RefreshEmpty to switch between the list and the placeholder, and a tooltip follows the mouse
 * with the full text of the hovered item.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace VelsaFen
{
    internal sealed class ApplicationList : Panel
    {
        internal readonly ListBox ItemsList;
        private readonly Label emptyTitle;
        private readonly Label emptyDetail;
        private readonly Panel Empty;
        private readonly ToolTip pathTip = new ToolTip();

        public ApplicationList(string title, string detail)
        {
            BackColor = Theme.Background;
            DoubleBuffered = true;
            // The list fills the area inside the 12-pixel panel padding. Fixed 42-pixel
            // owner-drawn rows leave room for the two text lines painted in DrawItem.
            ItemsList = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 42, BackColor = Theme.Surface, ForeColor = Theme.Text, AccessibleName = title };
            Padding = new Padding(12);
            Controls.Add(ItemsList);
            emptyTitle = new Label { Text = title, Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Text, BackColor = Theme.Surface, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            emptyDetail = new Label { Text = detail, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopCenter, ForeColor = Theme.Muted, BackColor = Theme.Surface, Font = new Font("Segoe UI", 9) };
            var empty = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(8, 3, 8, 0) };
            // Detail is added before the title because docking lays out later-added controls
            // first, so the title claims the top strip and the detail fills what remains.
            empty.Controls.Add(emptyDetail);
            empty.Controls.Add(emptyTitle);
            // The placeholder and the list both fill the same area, so z-order decides which one
            // shows; RefreshEmpty brings the placeholder forward when needed.
            Controls.Add(empty);
            Empty = empty;
            ItemsList.DrawItem += DrawItem;
            ItemsList.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                int index = ItemsList.IndexFromPoint(e.Location);
                // Over no item the value is empty, which clears the tooltip; comparing before
                // setting avoids resetting the tooltip on every mouse move.
                string value = index < 0 ? "" : Convert.ToString(ItemsList.Items[index]);
                if (pathTip.GetToolTip(ItemsList) != value) pathTip.SetToolTip(ItemsList, value);
            };
        }

        /// <summary>
        /// Must be called after the items change; the placeholder shows only while the list holds
        /// no items.
        /// </summary>
        internal void RefreshEmpty()
        {
            Empty.Visible = ItemsList.Items.Count == 0;
            // Visible reads false while the form is not yet shown, so the count decides.
            if (ItemsList.Items.Count == 0) Empty.BringToFront();
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Setting Padding and adding controls in the constructor raise layout before Empty is
            // assigned, hence the null check.
            if (Empty != null)
            {
                // Centers the title plus one detail line vertically, never below 3; e.g. client
                // height 100, title 24, detail font height 15 gives (100-24-15-5)/2 = 28.
                int center = Math.Max(3, (Empty.ClientSize.Height - emptyTitle.Height - emptyDetail.Font.Height - 5) / 2);
                if (Empty.Padding.Top != center) Empty.Padding = new Padding(8, center, 8, 0);
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Rows grow with the font but never below 42; e.g. Font.Height 20 and size 12 give 40
            // + 7 = 47.
            if (ItemsList != null) ItemsList.ItemHeight = Math.Max(42, Font.Height * 2 + (int)(Font.Size * 0.6f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Saving and restoring keeps the antialiasing setting from affecting later painting on
            // the same Graphics.
            GraphicsState state = e.Graphics.Save();
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel offset and the size minus one keep the one-pixel border inside
                // the client area.
                using (GraphicsPath path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
                using (SolidBrush fill = new SolidBrush(Theme.Surface))
                using (Pen border = new Pen(Theme.Border))
                {
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(border, path);
                }
            }
            finally { e.Graphics.Restore(state); }
        }

        private void DrawItem(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when there is nothing to draw.
            if (e.Index < 0) return;
            string value = Convert.ToString(ItemsList.Items[e.Index]);
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush background = new SolidBrush(selected ? Color.FromArgb(49, 41, 66) : Theme.Surface))
                e.Graphics.FillRectangle(background, e.Bounds);
            Rectangle titleBounds = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 4, e.Bounds.Width - 20, e.Bounds.Height / 2);
            using (Font strong = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(value) : value, strong, titleBounds, selected ? Theme.Purple : Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            Rectangle detailBounds = new Rectangle(titleBounds.X, e.Bounds.Y + e.Bounds.Height / 2, titleBounds.Width, e.Bounds.Height / 2 - 2);
            using (Font small = new Font(Font.FontFamily, Font.Size * .8f))
                TextRenderer.DrawText(e.Graphics, value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value : "Сайт и его поддомены", small, detailBounds, Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not in Controls, so the panel disposes it here.
            if (disposing) pathTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
