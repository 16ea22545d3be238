/*
 * Builds a WhatsApp chat link with a prefilled, URL-escaped message, using one text for password
 * help and another for general support. Open launches the link through the shell and shows the
 * number in a message box if that fails. CreateButton wires a button to the general message and
 * ties the tooltip's lifetime to the button.
 */
using System;
using System.Windows.Forms;

internal static class Support
{
    public static string Url(bool password) { return "https://wa.me/905550000000?text="+Uri.EscapeDataString(password?"Merhaba, WelriNor şifremi unuttum. Parola sıfırlama desteği almak istiyorum.":"Merhaba, WelriNor için destek almak istiyorum."); }
    public static void Open(bool password) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Url(password)){UseShellExecute=true}); } catch(Exception) { MessageBox.Show("WhatsApp açılamadı. Destek numarası: +90 555 000 00 00","WhatsApp Destek"); } }
    public static Button CreateButton()
    {
        Button b = new SupportButton();
        b.Width = 232; b.Height = 46; b.Click += delegate{ Open(false); };
        ToolTip tip = new ToolTip(); tip.SetToolTip(b,"WhatsApp üzerinden destek ekibimize yazın"); b.Disposed += delegate{ tip.Dispose(); };
        return b;
    }
}
