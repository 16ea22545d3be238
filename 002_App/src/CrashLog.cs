using System;
using System.IO;
using System.Windows.Forms;

// Unhandled errors: Handle (UI thread) records and shows them and the program keeps running; Write (fatal) only records.
internal static class CrashLog
{
    public static string LastError = "";
    public static void Handle(Exception ex)
    {
        Write(ex);
        try { MessageBox.Show("Beklenmeyen bir hata oluştu; işlem tamamlanamadı.\n" + (ex == null ? "" : ex.Message) + "\n\nVerileriniz korunuyor. Sorun sürerse WhatsApp destek hattına yazın.", "WelriNor", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
    }
    public static void Write(Exception ex)
    {
        LastError = ex == null ? "Bilinmeyen hata" : ex.ToString();
        try { Directory.CreateDirectory(Preferences.Folder); File.AppendAllText(Path.Combine(Preferences.Folder, "hata-kaydi.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + LastError + Environment.NewLine + Environment.NewLine); } catch { }
    }
}
