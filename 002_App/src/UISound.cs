using System.Media;using System.Windows.Forms;
// Feedback sounds of the dialogs (silent where the system has none).
internal static class UISound {
 static void Play(SystemSound s) { try { s.Play(); } catch { } }
 public static void Error() { Play(SystemSounds.Hand); }
 public static void Warning() { Play(SystemSounds.Exclamation); }
 public static void Confirm() { Play(SystemSounds.Question); }
 public static void Success() { Play(SystemSounds.Asterisk); }
 public static void HandleCommonKey(KeyEventArgs e, Form f, object extra) { if (e.KeyCode == Keys.Escape) { f.Close(); e.Handled = true; } }
}
