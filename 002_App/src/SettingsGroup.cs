/*
 * SettingsGroup stacks its visible rows below a fixed header, resizes itself to fit them, and
 * paints the title and a divider under each visible row.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// A titled white card holding SettingRows; its height follows the visible rows (it sits in a top-down FlowLayoutPanel).
internal class SettingsGroup : SettingsCard
{
    const int Head = 54;
    readonly string title;
    /// <summary>
    /// laying blocks re-entry: setting Height raises OnResize, which calls Relayout again.
    /// </summary>
    bool laying;
    public SettingsGroup(string title)
    {
        this.title = title; Padding = new Padding(12, Head, 12, 10); Margin = new Padding(0, 0, 0, 16); Height = Head + 10;
    }
    public SettingRow Add(int icon, string title, string description, Action run)
    {
        SettingRow row = new SettingRow(icon, title, description, run);
        Controls.Add(row); Relayout(); return row;
    }
    public void Relayout()
    {
        if (laying) return; laying = true;
        try
        {
            int y = Head;
            foreach (SettingRow row in Controls.OfType<SettingRow>())
            {
                if (!row.Shown) continue;
                // Rows take the full inner width and are spaced 2 px apart; OnPaint draws the
                // divider line in that gap.
                row.SetBounds(Padding.Left, y, Math.Max(0, Width - Padding.Horizontal), row.Height); y += row.Height + 2;
            }
            // With two visible rows 40 px high: y = 54 + 42 + 42 = 138, and Height = 138 + 10 =
            // 148.
            Height = y + Padding.Bottom;
        }
        finally { laying = false; }
        Invalidate();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Font f = new Font("Segoe UI", 12.5f, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, title, f, new Point(22, 18), Theme.Ink, TextFormatFlags.NoPrefix);
        using (Pen p = new Pen(Theme.Line)) foreach (SettingRow row in Controls.OfType<SettingRow>().Where(r => r.Shown)) e.Graphics.DrawLine(p, row.Left + 8, row.Bottom + 1, row.Right - 8, row.Bottom + 1);
    }
}
