/*
 * Supplies the login screen's background image and the pieces used to choose it. Load prefers the
 * user's saved image and falls back to an embedded default, and LoginCard paints a rounded light
 * panel. BackgroundDialog reuses CropCanvas at a wide 640x440 size to crop a chosen file. Its
 * Select applies the same size and dimension limits as the square crop dialog and returns the crop
 * as a Base64 PNG, or null when cancelled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
static class LoginBackdrop
{
    public static Image Load(string custom)
    {
        // A non-null result from UserImages.Decode is used directly; otherwise the embedded
        // default is loaded.
        Image saved = UserImages.Decode(custom);
        if (saved != null) return saved;
        // GDI+ requires the stream behind Image.FromStream to stay open for the image's lifetime,
        // so the image is copied into a new Bitmap that remains valid after both are disposed.
        using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DefaultBackground.jpg"))
        using (Image image = Image.FromStream(s))
            return new Bitmap(image);
    }
}
class LoginCard : Panel
{
    public LoginCard()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(255, 250, 248, 249);
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is inset by one pixel and shrunk by three so the 1.2-pixel border is not
        // clipped at the right and bottom edges.
        RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
        using (GraphicsPath path = Shapes.Round(r, 24))
        {
            // The fill repeats the panel's BackColor inside the rounded path, drawn over the base
            // background.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 250, 248, 249))) g.FillPath(b, path);
            using (Pen pen = new Pen(Color.FromArgb(242, 222, 225), 1.2f)) g.DrawPath(pen, path);
        }
    }
}
class BackgroundDialog : Form
{
    public string Result;
    public CropCanvas Canvas;
    public BackgroundDialog(Image source)
    {
        Text = "Giriş Arka Planını Ayarla"; Icon = Branding.Icon; ClientSize = new Size(760, 600); StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new Font("Segoe UI", 10);
        BackColor = Theme.Bg;
        Controls.Add(new Label { Text = "Resmi sürükleyin, yakınlaştırın ve giriş ekranına uygun kadrajı seçin.", AutoSize = true, Location = new Point(25, 20) });
        Canvas = new CropCanvas(source) { Location = new Point(25, 58), Size = new Size(640, 440), AccessibleName = "Giriş arka planı kadrajı" };
        Controls.Add(Canvas);
        TrackBar zoom = new TrackBar { Minimum = 100, Maximum = 400, Value = 100, Orientation = Orientation.Vertical, Location = new Point(690, 60), Size = new Size(45, 370) };
        zoom.ValueChanged += delegate { Canvas.SetZoom(zoom.Value / 100f); };
        Controls.Add(zoom);
        Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(430, 530), Size = new Size(115, 40) };
        Button center = new Button { Text = "Ortala", Location = new Point(25, 530), Size = new Size(110, 40) };
        // Resetting the track bar triggers SetZoom(1) through ValueChanged before the offsets are
        // zeroed.
        center.Click += delegate { zoom.Value = 100; Canvas.Center(); };
        Button ok = new Button { Text = "Kadrajı Kaydet", Location = new Point(560, 530), Size = new Size(170, 40) };
        // 1440x990 has the same 16:11 ratio as the 640x440 canvas, so the export is scaled up
        // without stretching. Assigning DialogResult on a modal form closes it.
        ok.Click += delegate { Result = Canvas.Export(1440, 990); DialogResult = DialogResult.OK; };
        Controls.AddRange(new Control[] { center, cancel, ok });
        CancelButton = cancel; AcceptButton = ok; Theme.Style(this);
    }
    public static string Select(IWin32Window owner, string file)
    {
        // Uses the same 20 MiB and 12000-pixel limits as CropDialog.Select, and failures throw to
        // the caller.
        if (new FileInfo(file).Length > 20971520) throw new Exception("En fazla 20 MB görsel seçin.");
        using (Image image = Image.FromFile(file))
        {
            if (image.Width > 12000 || image.Height > 12000) throw new Exception("Görsel en fazla 12000 piksel olmalı.");
            using (BackgroundDialog dialog = new BackgroundDialog(image))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null;
        }
    }
}
