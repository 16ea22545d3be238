/*
 * Blocks startup until the administrator sets a new password. The save button hands both entries
 * to Preferences.Change together with the fixed default password, and the dialog closes with OK
 * only when that call succeeds. The exit button, also bound to Esc through CancelButton, closes
 * with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// First start (or after a remote reset): the admin must replace the default password before the main window opens.
internal class InitialPasswordForm : Form
{
    /// <summary>
    /// MaxLength caps typed input at 128 characters, the upper bound stated on the form.
    /// </summary>
    readonly TextBox next = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 }, confirm = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
    readonly Label error = new Label { ForeColor = Color.Firebrick, AutoSize = false };
    public InitialPasswordForm()
    {
        Text = "WelriNor • Yeni Parola"; ClientSize = new Size(500, 400); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 11); BackColor = Theme.Bg;
        Controls.Add(new Label { Text = "Yeni parolanızı belirleyin", Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20) });
        Controls.Add(new Label { Text = "İlk girişte varsayılan parola kullanıldı. Devam etmek için\n" + Preferences.Username + " kullanıcısına yeni bir parola verin (4–128 karakter).", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(28, 64) });
        Controls.Add(new Label { Text = "Yeni parola", AutoSize = true, Location = new Point(28, 128) });
        next.SetBounds(28, 154, 440, 32); Controls.Add(next);
        Controls.Add(new Label { Text = "Yeni parola (tekrar)", AutoSize = true, Location = new Point(28, 200) });
        confirm.SetBounds(28, 226, 440, 32); Controls.Add(confirm);
        error.SetBounds(28, 266, 440, 44); Controls.Add(error);
        var save = new RoundedButton { Text = "Parolayı Kaydet ve Devam Et", Location = new Point(28, 320), Size = new Size(290, 46), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        var cancel = new RoundedButton { Text = "Çıkış", Tag = "secondary", Location = new Point(332, 320), Size = new Size(136, 46), DialogResult = DialogResult.Cancel };
        save.Click += delegate
        {
            // The audit event and the OK result follow only a successful Change. On an exception
            // the message is shown, the confirmation box is cleared and the first box is selected
            // for retyping.
            try { Preferences.Change("1234", next.Text, confirm.Text); Audit.Event("Parola", "İlk giriş parolası belirlendi"); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { error.Text = ex.Message; confirm.Clear(); next.Focus(); next.SelectAll(); }
        };
        Controls.Add(save); Controls.Add(cancel); AcceptButton = save; CancelButton = cancel;
        Theme.Style(this);
        // Focus is set once the form is shown, because a control cannot take focus before its form
        // is visible.
        Shown += delegate { next.Focus(); };
    }
}
