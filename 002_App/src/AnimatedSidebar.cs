/*
 * Paints a faint white band that sweeps from top to bottom over the sidebar and over the
 * non-button controls inside it. A timer advances a shared phase and repaints the whole control
 * tree. Each control draws the band shifted by its own offset from the sidebar, so the band looks
 * continuous across children.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The sidebar panel; when Animated (Preferences.AnimatedSidebar, Theme.ApplyAnimated) a soft light glides down behind its menu.
internal sealed class AnimatedSidebar : Panel
{
    readonly Timer timer = new Timer { Interval = 80 };
    float phase;
    bool animated;
    /// <summary>
    /// Each 80 ms tick moves the phase by 0.008, so one sweep takes 125 ticks, about 10 seconds.
    /// </summary>
    public AnimatedSidebar() { DoubleBuffered = true; timer.Tick += (s, e) => { phase = (phase + 0.008f) % 1f; Invalidate(true); }; Animated = Preferences.AnimatedSidebar; }
    public bool Animated { get { return animated; } set { animated = value; timer.Enabled = value; Invalidate(true); } }
    protected override void OnControlAdded(ControlEventArgs e) { base.OnControlAdded(e); Hook(e.Control); }
    void Hook(Control c)
    {
        // Buttons, and anything inside them, get no band.
        if (c is Button) return;
        c.Paint += (s, e) => Glow(e.Graphics, c);
        c.ControlAdded += (s, e) => Hook(e.Control);
        foreach (Control child in c.Controls) Hook(child);
    }
    protected override void OnPaintBackground(PaintEventArgs e) { base.OnPaintBackground(e); Glow(e.Graphics, this); }
    void Glow(Graphics g, Control c)
    {
        if (!animated || Width <= 0 || Height <= 0 || c.Width <= 0 || c.Height <= 0) return;
        Point offset = c == this ? Point.Empty : PointToClient(c.PointToScreen(Point.Empty));
        // The band is at least 160 px tall and travels from fully above to fully below: with
        // Height 900 the band is 300, and phase 0.5 puts its top at 300 in sidebar coordinates.
        int band = Math.Max(160, Height / 3), y = (int)(phase * (Height + band)) - band - offset.Y;
        if (y > c.Height || y + band < 0) return;
        var r = new Rectangle(-offset.X, y, Width, band);
        using (var brush = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), Color.Transparent, Color.Transparent, 90f))
        {
            brush.InterpolationColors = new ColorBlend { Positions = new[] { 0f, .5f, 1f }, Colors = new[] { Color.FromArgb(0, Color.White), Color.FromArgb(30, Color.White), Color.FromArgb(0, Color.White) } };
            g.FillRectangle(brush, r);
        }
    }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
