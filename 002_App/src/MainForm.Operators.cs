/*
 * Builds controls for the operator page: fixed-width buttons, actions whose errors become message
 * boxes, and a modal form that lays out its undocked controls on load.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm
{
    Button Button(string text, Action action, int width)
    {
        Button b = Button(text, action); b.AutoSize = false; b.Width = width; return b;
    }

    Button OperatorAction(string text, int menuIcon, Action run, int width)
    {
        // Any exception from the action is shown as an information box titled with the button
        // text, so it never leaves the click handler. The cast expects the two-argument Button to
        // return a RoundedButton.
        Button b = Button(text, () => { try { run(); } catch (Exception x) { MessageBox.Show(this, x.Message, text, MessageBoxButtons.OK, MessageBoxIcon.Information); } }, width);
        b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(10, 3, 2, 3); ((RoundedButton)b).MenuIcon = menuIcon; return b;
    }

    T In<T>(T c) where T : Control { Theme.Style(c); return c; }

    // Dialog host: docked children lay out as usual; undocked children flow top to bottom by their Margin and the dialog fits them.
    new Form Modal(string title)
    {
        var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg, Icon = Branding.Icon, ShowInTaskbar = false, MinimizeBox = false, Padding = new Padding(20), Size = new Size(1180, 860) };
        Size initial = f.Size;
        f.Load += (s, e) =>
        {
            var flow = f.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.None).ToList();
            int y = f.Padding.Top;
            foreach (Control c in flow) { c.Location = new Point(f.Padding.Left + c.Margin.Left, y + c.Margin.Top); y = c.Bottom + c.Margin.Bottom; }
            // Fitting happens only when every child is undocked. Example: with Padding 20, a
            // control with Margin 3 and height 40 lands at (23, 23) and leaves y at 66.
            if (flow.Count == 0 || flow.Count < f.Controls.Count) return;
            var need = new Size(flow.Max(c => c.Right + c.Margin.Right) + f.Padding.Right, y + f.Padding.Bottom);
            // A form still at its initial size takes exactly the needed client size; one resized
            // beforehand only grows.
            f.ClientSize = f.Size == initial ? need : new Size(Math.Max(need.Width, f.ClientSize.Width), Math.Max(need.Height, f.ClientSize.Height));
        };
        return f;
    }
}
