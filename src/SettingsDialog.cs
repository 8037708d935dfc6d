/*
 * Base form for the settings pages: it sets up a fixed 560×710 dark layout with a header, and
 * subclasses add rows, tooltips and the footer through protected helpers. The page can run as a
 * top-level dialog, where DialogResult closes it, or be embedded, where it raises PageAccepted and
 * PageCancelled.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelsaFen;

internal class SettingsDialog : Form
{
    /// <summary>
    /// Stays null until Footer runs, so ShowSaved does nothing on pages without a footer.
    /// </summary>
    private Label footerNote;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr handle, int attribute, ref int value, int size);

    internal event EventHandler PageAccepted;
    internal event EventHandler PageCancelled;
    internal void ShowSaved(bool success)
    {
        if (footerNote != null)
        {
            footerNote.Text = success
                ? "Настройки сохранены"
                : "Изменения не сохранены";
            footerNote.ForeColor = success ? Theme.Mint : Theme.Amber;
        }
    }
    private readonly ToolTip tips = new ToolTip { AutoPopDelay = 9000 };
    /// <summary>
    /// All coordinates assume 96 DPI and are scaled by AutoScaleMode.Dpi; the 1-pixel separator at
    /// y=635 sits just above the footer row at y=651.
    /// </summary>
    protected SettingsDialog(
        string title, string subtitle, string section = "НАСТРОЙКИ")
    {
        Text = title + " · VELSAFEN";
        ClientSize = new Size(560, 710);
        BackColor = Theme.Background; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        DoubleBuffered = true;
        Caption("VELSAFEN  /  " + section, 28, 21, 504, 18, 8F, Theme.Purple, true);
        Caption(title, 28, 47, 504, 36, 21F, Theme.Text, true);
        Caption(subtitle, 28, 91, 504, 25, 9.5F, Theme.Muted, false);
        Panel line = new Panel { BackColor = Theme.Border,
            Location = new Point(28, 635), Size = new Size(504, 1) };
        Controls.Add(line);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int on = 1;
            // Sets window attribute 20 to 1; a missing dwmapi.dll or entry point is ignored, so
            // the window still opens.
            DwmSetWindowAttribute(Handle, 20, ref on, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    protected Label Caption(string text, int x, int y, int w, int h,
        float size, Color color, bool bold = false)
    {
        Label label = new Label { Text = text, Location = new Point(x, y),
            Size = new Size(w, h), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : 0),
            ForeColor = color, BackColor = Theme.Background };
        Controls.Add(label);
        return label;
    }

    protected ActionButton ButtonAt(string text, int x, int y, int width, bool secondary = false)
    {
        ActionButton button = new ActionButton { Text = text,
            Location = new Point(x, y), Size = new Size(width, 40), Secondary = secondary };
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Embedded pages return early, so only a top-level dialog is resized against the screen.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!TopLevel)
        {
            return;
        }
        Rectangle area = Screen.FromControl(this).WorkingArea;
        if (Height > area.Height - 16)
        {
            // This is set before Height shrinks, so it keeps the full 710-pixel layout scrollable;
            // on a 700-pixel working area the window becomes 676 high and sits 12 pixels below the
            // top.
            AutoScrollMinSize = new Size(0, ClientSize.Height);
            AutoScroll = true;
            // Keep vertical space bounded on small or scaled monitors.
            Height = Math.Max(300, area.Height - 24);
            // Make room for the vertical scroll bar.
            Width += SystemInformation.VerticalScrollBarWidth;
            Top = area.Top + 12;
        }
    }

    /// <summary>
    /// The text goes to both the tooltip and AccessibleDescription, so screen readers get the same
    /// help.
    /// </summary>
    protected void Explain(Control control, string text)
    {
        control.AccessibleDescription = text;
        tips.SetToolTip(control, text);
    }

    /// <summary>
    /// The ToolTip is a component, not a child control, so it must be disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Call this once per page, after the content, because it fills footerNote and sets
    /// AcceptButton and CancelButton.
    /// </summary>
    protected void Footer(string saveText, EventHandler save)
    {
        footerNote = Caption("Изменения применятся после сохранения",
            28, 651, 230, 40, 8.5F, Theme.Muted, false);

        ActionButton cancel = ButtonAt("Отмена", 276, 651, 112, true);
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
        cancel.Click += delegate
        {
            if (!TopLevel && PageCancelled != null)
            {
                PageCancelled(this, EventArgs.Empty);
            }
        };

        ActionButton ok = ButtonAt(saveText, 400, 651, 132, false);
        ok.Click += save;
        // This runs after the save handler because it was subscribed later, so PageAccepted fires
        // only if save left DialogResult at OK.
        ok.Click += delegate
        {
            if (!TopLevel && DialogResult == DialogResult.OK && PageAccepted != null)
            {
                PageAccepted(this, EventArgs.Empty);
            }
        };
        AcceptButton = ok;
    }

    /// <summary>
    /// Each row spans the 504-pixel content column at x=28 and is 60 pixels tall, so callers space
    /// their y values by at least 60.
    /// </summary>
    protected ToggleRow Toggle(string title, string detail, int y, bool value)
    {
        ToggleRow row = new ToggleRow { Text = title, Detail = detail,
            Checked = value, Location = new Point(28, y), Size = new Size(504, 60) };
        Controls.Add(row);
        return row;
    }
}
