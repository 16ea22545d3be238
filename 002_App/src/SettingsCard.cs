/*
 * A white card panel with rounded corners. Each resize clips the panel to a rounded shape of
 * radius 14, and painting clears to Theme.Bg, then fills and outlines a slightly inset rounded
 * path.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class SettingsCard : Panel
{
    public SettingsCard()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        Padding = new Padding(20);
        Margin = new Padding(0, 0, 0, 14);
        Resize += (s, e) => UpdateShape();
    }

    void UpdateShape()
    {
        // Below 4 pixels in either dimension, the old region is kept.
        if (Width < 4 || Height < 4) return;
        using (GraphicsPath p = Shapes.Round(new RectangleF(0, 0, Width, Height), 14))
            Region = new Region(p);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Theme.Bg);
        // Inset so the outline stays inside the clipped region.
        using (GraphicsPath path = Shapes.Round(new RectangleF(1, 1, Width - 3, Height - 3), 14))
        {
            using (SolidBrush b = new SolidBrush(Color.White)) e.Graphics.FillPath(b, path);
            using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawPath(p, path);
        }
        base.OnPaint(e);
    }
}
