/*
 * Provides a license-reminder speech-bubble control, a password reset flow checked against
 * RSA-signed response codes, a branding logo button and image dialog, and WhatsApp payment
 * reminders with phone and IBAN validation. ResetCodes.Button is the shared button factory: it
 * turns exceptions thrown by Preferences and PaymentReminder into message boxes, so validation
 * failures reach the user as text. ResetDialog asks Preferences for a request code when it opens
 * and hands the entered response to Preferences.ResetPassword. MediaBrand loads its logo and
 * trimmed bounds once, and MediaButton paints through it. ReminderDialog rebuilds its WhatsApp
 * link preview with PaymentReminder.Url on every edit of the message.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Rounded speech-bubble control whose tail points down near the right edge; clicking the × corner
/// calls Dismiss.
/// </summary>
class LicenseBubble : Control
{
    public string Message;
    public Action Dismiss;
    public LicenseBubble() { DoubleBuffered = true; Size = new Size(355, 122); Cursor = Cursors.Default; AccessibleName = "Lisans süresi uyarısı"; }
    /// <summary>
    /// The hit area is the top-right 38×38 px square where the × is drawn; a null Dismiss is
    /// ignored, and base still runs so Click handlers fire.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) { if (e.X >= Width - 38 && e.Y < 38 && Dismiss != null) Dismiss(); base.OnMouseClick(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the rounded path and the strip
        // under the body blend in.
        g.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
        // The body leaves the bottom 12 px for the tail; at height 122 it spans y 1–111, while the
        // tail starts at y 108, so the tail fill overlaps and hides the border there.
        using (var path = Shapes.Round(new RectangleF(1, 1, Width - 3, Height - 12), 14))
        {
            using (var b = new SolidBrush(Color.FromArgb(255, 247, 229))) g.FillPath(b, path);
            using (var pen = new Pen(Color.FromArgb(228, 184, 103))) g.DrawPath(pen, path);
        }
        using (var b = new SolidBrush(Color.FromArgb(255, 247, 229))) g.FillPolygon(b, new[] { new Point(Width - 49, Height - 14), new Point(Width - 29, Height - 14), new Point(Width - 29, Height - 2) });
        using (var title = new Font("Segoe UI", 10, FontStyle.Bold)) using (var body = new Font("Segoe UI", 10))
        {
            Theme.Text(g, "Lisans Hatırlatması", title, Color.FromArgb(125, 78, 15), new Rectangle(17, 11, Width - 65, 25));
            Theme.Text(g, "×", title, Theme.Muted, new Rectangle(Width - 30, 8, 24, 25));
            // NoPrefix keeps '&' literal; WordBreak wraps Message inside a 64 px high box, and
            // text beyond that is cut.
            TextRenderer.DrawText(g, Message, body, new Rectangle(17, 41, Width - 35, 64), Theme.Ink, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
static class ResetCodes
{
    /// <summary>
    /// Removes every whitespace character, including inner ones, and maps null to an empty string.
    /// </summary>
    public static string Clean(string value) { return new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()); }
    /// <summary>
    /// Accepts only a cleaned request of exactly 55 characters: the 12-character prefix plus 43
    /// characters that are letters, digits, '-' or '_'. It returns the UTF-8 bytes of a fixed label
    /// joined to the request with '|', which are the bytes the signature must cover.
    /// </summary>
    public static byte[] Message(string request)
    {
        request = Clean(request);
        if (!request.StartsWith("FENRIREN-R1-") || request.Length != 55 || request.Substring(12).Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) throw new Exception("Geçerli bir kullanıcı talep kodu girin.");
        return System.Text.Encoding.UTF8.GetBytes("Fenriren-password-reset-v1|" + request);
    }
    /// <summary>
    /// True only when response carries the S1 prefix and its Base64 tail is a SHA-256 RSA signature
    /// over Message(request) under the embedded public key; any exception (bad request, bad Base64,
    /// missing resource) yields false.
    /// </summary>
    public static bool Verify(string request, string response)
    {
        try
        {
            var message = Message(request); response = Clean(response); if (!response.StartsWith("FENRIREN-S1-")) return false;
            var signature = Convert.FromBase64String(response.Substring(12));
            // PersistKeyInCsp = false keeps the imported public key out of the machine's key
            // container store.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("license-public.xml")) using (var reader = new System.IO.StreamReader(stream)) using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd()); return rsa.VerifyData(message, "SHA256", signature); }
        }
        catch { return false; }
    }
    /// <summary>
    /// Makes the shared accent button; whatever action throws is shown as its Message in a box, so
    /// callers signal validation errors by throwing.
    /// </summary>
    public static Button Button(string text, Action action)
    {
        var button = new RoundedButton { Text = text, AutoSize = true, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(12, 5, 12, 5), Margin = new Padding(0, 0, 10, 0) };
        button.Click += (s, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem Tamamlanamadı"); } };
        return button;
    }
}
/// <summary>
/// Every opening calls Preferences.RequestReset, so each dialog shows the code returned by that
/// call.
/// </summary>
class ResetDialog : Form
{
    public ResetDialog()
    {
        Text = "Şifremi Unuttum"; Icon = Branding.Icon; ClientSize = new Size(680, 650); Font = new Font("Segoe UI", 10); BackColor = Theme.Bg;
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        // The single request value feeds both the read-only box and the WhatsApp text, so copying
        // and sending give the same code.
        string request = Preferences.RequestReset();
        Controls.Add(new Label { Text = "Parolanızı Yenileyin", Font = new Font("Segoe UI", 23, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) });
        Controls.Add(new Label { Text = "1. Talep kodunu WhatsApp ile desteğe gönderin.\n2. Size iletilen sıfırlama kodunu girip yeni parolanızı belirleyin.", AutoSize = true, Location = new Point(27, 73) });
        Controls.Add(new Label { Text = "Kullanıcı Talep Kodu · 48 Saat Geçerli", AutoSize = true, Location = new Point(27, 134) });
        var code = new TextBox { Text = request, ReadOnly = true, Location = new Point(27, 160), Size = new Size(625, 30), Font = new Font("Consolas", 10) }; Controls.Add(code);
        var row = new FlowLayoutPanel { Location = new Point(27, 203), Size = new Size(625, 45) };
        row.Controls.Add(ResetCodes.Button("Kodu Kopyala", () => Clipboard.SetText(code.Text)));
        row.Controls.Add(ResetCodes.Button("WhatsApp'tan Destek Al", () =>
        {
            string message = "Merhaba, WelriNor parola sıfırlama talebim var.\nKullanıcı talep kodu: " + request;
            // Shell execution lets the system open the link; EscapeDataString keeps the newline
            // and Turkish characters intact in the query.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/905550000000?text=" + Uri.EscapeDataString(message)) { UseShellExecute = true });
        })); Controls.Add(row);
        Controls.Add(new Label { Text = "Size Gönderilen Sıfırlama Kodu", AutoSize = true, Location = new Point(27, 267) });
        var response = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000, Location = new Point(27, 294), Size = new Size(625, 96) }; Controls.Add(response);
        Controls.Add(new Label { Text = "Yeni Parola", AutoSize = true, Location = new Point(27, 412) });
        var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 128, Location = new Point(27, 440), Width = 297 }; Controls.Add(password);
        Controls.Add(new Label { Text = "Yeni Parola (Tekrar)", AutoSize = true, Location = new Point(351, 412) });
        var confirm = new TextBox { UseSystemPasswordChar = true, MaxLength = 128, Location = new Point(351, 440), Width = 301 }; Controls.Add(confirm);
        var reset = ResetCodes.Button("Parolayı Yenile", () =>
        {
            // If ResetPassword throws, the button wrapper shows the error and the dialog stays
            // open; the success box and close run only after it returns.
            Preferences.ResetPassword(response.Text, password.Text, confirm.Text);
            // Username is read after the reset so the box shows the value current at that point.
            MessageBox.Show(this, "Parolanız yenilendi.\nKullanıcı adınız: " + Preferences.Username, "İşlem Başarılı");
            DialogResult = DialogResult.OK; Close();
        }); reset.Location = new Point(27, 504); Controls.Add(reset);
        Controls.Add(new Label { Text = "Sıfırlama kodu bu talebe özeldir ve yalnızca bir kez kullanılabilir.\nWhatsApp mesajını açılan ekranda sizin göndermeniz gerekir.", AutoSize = true, Location = new Point(27, 573), Font = new Font("Segoe UI", 9) });
        Theme.Style(this);
    }
}
static class MediaBrand
{
    /// <summary>
    /// Logo is declared before Bounds so it is set first; FindBounds reads it during type
    /// initialisation.
    /// </summary>
    public static readonly Image Logo = Load();
    public static readonly Rectangle Bounds = FindBounds();

    private static Image Load()
    {
        // Copying into a new Bitmap lets the image outlive the resource stream, which GDI+
        // otherwise needs kept open.
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MediaLogo.png"))
        using (var image = Image.FromStream(stream)) return new Bitmap(image);
    }

    /// <summary>
    /// Scans every pixel and treats alpha above 8 as visible, returning the tight box around them;
    /// visible x from 10 to 89 gives left 10, right + 1 = 90, width 80.
    /// </summary>
    private static Rectangle FindBounds()
    {
        var bitmap = (Bitmap)Logo;
        int left = bitmap.Width, top = bitmap.Height, right = 0, bottom = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).A > 8) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }
    public static void Draw(Graphics g, Rectangle area)
    {
        // Uniform fit: bounds 200×100 in a 116×92 area gives scale min(0.58, 0.92) = 0.58, so
        // 116×58, centred with a y offset of (92−58)/2 = 17.
        float scale = Math.Min(area.Width / (float)Bounds.Width, area.Height / (float)Bounds.Height);
        float width = Bounds.Width * scale, height = Bounds.Height * scale;
        // This sets the interpolation mode on the caller's Graphics and leaves it set after
        // drawing.
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Only the Bounds part of the source is drawn, which crops the transparent margin.
        g.DrawImage(Logo, new RectangleF(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height), Bounds, GraphicsUnit.Pixel);
    }

    public static Button Button()
    {
        var button = new MediaButton { Dock = DockStyle.Right, Width = 140, AccessibleName = "Fenriren Medya web sitesini aç: maaymedya.example", Cursor = Cursors.Hand };
        // The tooltip is disposed together with the button that owns it.
        ToolTip tip = new ToolTip(); tip.SetToolTip(button, "maaymedya.example"); button.Disposed += (s, e) => tip.Dispose();
        button.Click += (s, e) =>
        {
            // If the browser cannot be started, the address is shown in a message box instead.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://maaymedya.example") { UseShellExecute = true }); }
            catch { MessageBox.Show(button.FindForm(), "Tarayıcı açılamadı. Adres: maaymedya.example", "Fenriren Medya"); }
        };
        return button;
    }
}
class MediaButton : Button
{
    public MediaButton()
    {
        // UserPaint with double buffering makes OnPaint replace the system button drawing
        // entirely.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
        // Pads the logo by 12 px on each side and 4 px top and bottom; at width 140 the logo area
        // is 116 px wide.
        MediaBrand.Draw(e.Graphics, new Rectangle(12, 4, Width - 24, Height - 8));
        // Default painting is off, so the focus cue must be drawn here.
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }
}
class MediaDialog : Form
{
    Image page;
    public MediaDialog()
    {
        Text = "Fenriren Medya"; Icon = Branding.Icon; ClientSize = new Size(840, 700); MinimumSize = new Size(620, 540);
        // KeyPreview lets the form see Escape before the PictureBox does.
        StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(177, 24, 27); KeyPreview = true;
        // The image is copied so the stream can close; the dialog owns page and releases it in
        // Dispose.
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FenrirenMediaPage.jpg")) using (var source = Image.FromStream(stream)) page = new Bitmap(source);
        var picture = new PictureBox { Dock = DockStyle.Fill, Image = page, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(177, 24, 27), AccessibleName = "Fenriren Medya hizmetleri ve iletişim bilgileri" };
        Controls.Add(picture);
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }
    /// <summary>
    /// Setting page to null keeps a repeated Dispose call from disposing the bitmap twice.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && page != null) { page.Dispose(); page = null; } base.Dispose(disposing); }
}
static class PaymentReminder
{
	/// <summary>
	/// Message replaces the brace tokens; a template may leave any of them out.
	/// </summary>
	public const string DefaultMessageTemplate = "Sayın {MUSTERI},\r\n\r\n{TARIH} tarihli kayıtlarımıza göre toplam açık bakiyeniz {BAKIYE} tutarındadır.\r\nEn eski açık borç kaydınız {GUN} gündür açıktır.\r\n\r\nÖdeme için IBAN: {IBAN}\r\nHesap Sahibi: {HESAP_SAHIBI}\r\n\r\nÖdeme yaptıysanız lütfen bu hatırlatmayı dikkate almayınız. Teşekkür ederiz.\r\n\r\nBu mesaj WelriNor tarafından otomatik hazırlanmıştır.";
    /// <summary>
    /// Returns digits only, with the country code and no '+'. "0532 123 45 67" gives 11 digits
    /// starting with 0, which become 905321234567. Ten digits get 90 prefixed. With '+' or 00 the
    /// number is taken as international and kept after the 00 is stripped.
    /// </summary>
    public static string Phone(string value)
    {
        string raw = (value ?? "").Trim();
        if (raw.Length == 0) throw new Exception("Müşteri Düzenle bölümünden telefon numarası ekleyin.");
        if (raw.Any(c => (c < '0' || c > '9') && !"+ ()-.".Contains(c))) throw new Exception("Telefon numarasını kontrol edin.");
        bool international = raw.StartsWith("+") || raw.StartsWith("00");
        string r = new string(raw.Where(c => c >= '0' && c <= '9').ToArray());
        if (raw.StartsWith("00")) r = r.Substring(2);
        if (!international)
        {
            if (r.Length == 11 && r[0] == '0') r = "90" + r.Substring(1);
            else if (r.Length == 10) r = "90" + r;
            else if (!r.StartsWith("90")) throw new Exception("Yurt dışı numaraları +ülke koduyla girin.");
        }
        // Final rules: 8 to 15 digits, no leading zero, and any number starting with 90 must be
        // exactly 12 digits, even when entered with '+'.
        if (r.Length < 8 || r.Length > 15 || r[0] == '0' || (r.StartsWith("90") && r.Length != 12)) throw new Exception("Telefon numarasını ülke koduyla kontrol edin.");
        return r;
    }
	public static string OptionalIban(string value)
	{
		// Blank means no account; anything else must pass the full IBAN check.
		return string.IsNullOrWhiteSpace(value) ? "" : Iban(value);
	}

    public static string Iban(string value)
    {
        string r = new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Shape check: 15 to 34 alphanumerics, two letters, then two digits; a TR IBAN must be
        // exactly 26 characters with only digits after TR.
        bool formatOk = r.Length >= 15 && r.Length <= 34 && r[0] >= 'A' && r[0] <= 'Z' && r[1] >= 'A' && r[1] <= 'Z' && r[2] >= '0' && r[2] <= '9' && r[3] >= '0' && r[3] <= '9' && r.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) && (!r.StartsWith("TR") || (r.Length == 26 && r.Substring(2).All(c => c >= '0' && c <= '9')));
        if (!formatOk) throw new Exception("Geçerli bir IBAN girin. Türkiye IBAN'ı TR ile başlar ve 26 karakterdir.");
        // Mod-97 check: the first four characters move to the end and letters map to 10–35. A
        // letter adds two decimal digits, hence ×100. For remainder 5 and 'T' (29): 529 % 97 = 44.
        // The running value stays below 9700.
        string moved = r.Substring(4) + r.Substring(0, 4); int remainder = 0;
        foreach (char c in moved)
        {
            int digit = c >= 'A' && c <= 'Z' ? c - 'A' + 10 : c - '0';
            if (digit >= 10) remainder = (remainder * 100 + digit) % 97; else remainder = (remainder * 10 + digit) % 97;
        }
        if (remainder != 1) throw new Exception("IBAN kontrolü başarısız. Numarayı kontrol edin.");
        return r;
    }
	public static string Message(string name, AccountBalance balance, string iban, string holder, DateTime today)
	{
		// Requires a positive net balance, a valid IBAN and a non-blank holder, in that order.
		if (balance.Net <= 0) throw new Exception("Bu müşterinin açık borcu bulunmuyor.");
		iban = Iban(iban);
		if (string.IsNullOrWhiteSpace(holder)) throw new Exception("Ödeme Bilgileri bölümünden hesap sahibini kaydedin.");
		// Only a null template falls back to the default; an empty stored template yields an empty
		// message, which Url later rejects.
		string message = Preferences.ReminderTemplate ?? DefaultMessageTemplate;
		// The name goes in untrimmed and the holder trimmed; {GUN} takes balance.Oldest and the
		// date uses literal dots.
		return message.Replace("{MUSTERI}", name).Replace("{TARIH}", today.ToString("dd.MM.yyyy")).Replace("{BAKIYE}", Theme.Money(balance.Net)).Replace("{GUN}", balance.Oldest.ToString()).Replace("{IBAN}", iban).Replace("{HESAP_SAHIBI}", holder.Trim());
	}
	/// <summary>
	/// phone is expected in the form Phone returns; adding '+' makes Phone treat it as
	/// international and skip the local rewrite.
	/// </summary>
	public static void OpenWhatsApp(string phone, string message)
	{
		// The URL is built before logging, so a rejected phone or message throws before any audit
		// entry.
		string url = Url("+" + phone, message);
		Audit.Event("WhatsApp Hatırlatma", "Alıcı: +" + phone + "\nMesaj WhatsApp’ta açılıyor; gönderim kullanıcıya aittir.\n" + message);
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
	}
	public static string Url(string phone, string message)
	{
		if (string.IsNullOrWhiteSpace(message)) throw new Exception("Mesaj boş olamaz.");
		// Phone throws on invalid numbers, so a returned link always carries a normalised number.
		return "https://wa.me/" + Phone(phone) + "?text=" + Uri.EscapeDataString(message);
	}
}
class ReminderDialog : Form
{
	/// <summary>
	/// Read-only preview of the link that will open, or the reason it can't be built.
	/// </summary>
	public readonly TextBox Display;
	public ReminderDialog(string name, string phone, string message)
	{
		Text = "WhatsApp Ödeme Hatırlatması"; Icon = Branding.Icon; ClientSize = new Size(720, 625); StartPosition = FormStartPosition.CenterParent;
		Font = new Font("Segoe UI", 10); BackColor = Theme.Bg; MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
		Controls.Add(new Label { Text = "Ödeme Hatırlatması", AutoSize = true, Font = new Font("Segoe UI", 23, FontStyle.Bold), Location = new Point(24, 20) });
		Controls.Add(new Label { Text = "Alıcı: " + name + "  ·  +" + phone, AutoEllipsis = true, Location = new Point(27, 78), Size = new Size(665, 32) });
		Controls.Add(new Label { Text = "Mesajı kontrol edip düzenleyebilirsiniz.", AutoSize = true, Location = new Point(27, 121) });
		var input = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Text = message, MaxLength = 4000, Location = new Point(27, 151), Size = new Size(665, 338) };
		Controls.Add(input);
		Display = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, Location = new Point(27, 492), Width = 665, Font = new Font("Segoe UI", 8), ForeColor = Theme.Muted };
		// A rejection from Url on each edit (empty message, bad phone) is shown in the preview
		// rather than thrown.
		input.TextChanged += (s, e) => { try { Display.Text = PaymentReminder.Url("+" + phone, input.Text); } catch (Exception ex) { Display.Text = ex.Message; } };
		// This first call has no try, so a phone or message that Url rejects makes the constructor
		// throw.
		Display.Text = PaymentReminder.Url("+" + phone, message); Controls.Add(Display);
		// The audit entry is written before Url runs, so it is recorded even when Url then rejects
		// the text; edits made up to the click are used.
		var open = ResetCodes.Button("WhatsApp'ta Aç", () => { Audit.Event("WhatsApp Hatırlatma", "Alıcı: " + name + " · " + phone + "\nMesaj WhatsApp’ta açılıyor; gönderim kullanıcıya aittir.\n" + input.Text); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PaymentReminder.Url("+" + phone, input.Text)) { UseShellExecute = true }); });
		open.BackColor = Color.FromArgb(21, 128, 61); open.Location = new Point(27, 510); Controls.Add(open);
		// The guard skips empty text, which Clipboard.SetText does not accept.
		var copy = ResetCodes.Button("Mesajı Kopyala", () => { if (input.Text.Length > 0) Clipboard.SetText(input.Text); }); copy.Location = new Point(216, 510); Controls.Add(copy);
		Controls.Add(new Label { Text = "Mesaj WhatsApp'ta hazır açılır. Gönder düğmesine siz basarsınız.\nBorç yaşı kayıt tarihinden hesaplanır; vade gecikmesi değildir.", AutoSize = true, Location = new Point(27, 570), Font = new Font("Segoe UI", 9) });
		// Moves the caret to the start, with nothing selected, when the form first shows.
		Theme.Style(this); Shown += (s, e) => input.Select(0, 0);
	}
}
/// <summary>
/// Holds one payment account's title, IBAN and holder name.
/// </summary>
class PaymentAccount { public string Title, Iban, Holder; }
/// <summary>
/// Holds one recipient's name, phone and message text.
/// </summary>
class BulkReminderRecipient { public string Name, Phone, Message; }
