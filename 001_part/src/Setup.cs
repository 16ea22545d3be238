/*
 * Installs and uninstalls a per-user desktop application without administrator rights. Files go
 * under the user's local application data folder, shortcuts go on the desktop and in the Start
 * menu, and an uninstall entry is written under the current user's registry hive. Main picks a
 * mode from the first argument: "--uninstall" removes the program files, shortcuts and registry
 * key; "--preview" renders the setup window to a PNG; anything else shows the window.
 * SetupPage.Build lays out that window and returns its start button, and Main attaches the install
 * steps to it. Install and uninstall both first call CloseRunningApplications, so the executables
 * are not locked when they are overwritten or deleted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

class Setup
{
    /// <summary>
    /// The install step creates this key and the uninstall step deletes it with all its values. Its
    /// UninstallString runs the copied setup executable with --uninstall, so removing the program
    /// through Windows comes back into Main's uninstall branch.
    /// </summary>
    const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MakineDefteri";

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MakineDefteri");
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WelriNor.lnk");
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WelriNor.lnk");
        // This second pair of shortcut names is never created; install and uninstall both delete
        // these shortcuts if they exist.
        string oldShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fenriren Makine Defterim.lnk");
        string oldMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Fenriren Makine Defterim.lnk");
        try
        {
            // Only the first argument is checked, with an exact, case-sensitive match; any further
            // arguments are ignored.
            if (args.Length > 0 && args[0] == "--uninstall")
            {
                // Answering No returns before anything is closed or deleted. Only the files named
                // below are removed, so the install folder, the icon file, Kaldir.exe and any
                // other files in it stay on disk.
                if (MessageBox.Show("WelriNor kaldırılsın mı? İş ve makine kayıtlarınız korunacak.", "Kaldır", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                CloseRunningApplications();
                string exe = Path.Combine(dir, "WelriNor.exe");
                // Each delete is guarded by File.Exists, so a missing file is skipped. A locked
                // file still throws, which jumps to the outer catch and skips every later removal
                // step.
                if (File.Exists(exe)) File.Delete(exe);
                string oldExe = Path.Combine(dir, "MakineDefteri.exe");
                if (File.Exists(oldExe)) File.Delete(oldExe);
                if (File.Exists(shortcut)) File.Delete(shortcut);
                if (File.Exists(menu)) File.Delete(menu);
                if (File.Exists(oldShortcut)) File.Delete(oldShortcut);
                if (File.Exists(oldMenu)) File.Delete(oldMenu);
                // Passing false means a key that is already gone is not treated as an error.
                Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
                MessageBox.Show("Program kaldırıldı. Verileriniz korunuyor.");
                return;
            }
            // This ClientSize is temporary, because SetupPage.Build resets it to 800 by 610.
            Form form = new Form
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = "WelriNor • Kurulum", ClientSize = new Size(540, 300), StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new Font("Segoe UI", 10)
            };
            // The install steps run in order on the UI thread. An exception stops them where it
            // occurs, leaves the earlier steps in place and is shown by the catch below.
            Button install = SetupPage.Build(form); install.Click += delegate
            {
                try
                {
                    // Running copies are closed first, because File.Create cannot overwrite an
                    // executable that is in use.
                    CloseRunningApplications();
                    Directory.CreateDirectory(dir);
                    string exe = Path.Combine(dir, "WelriNor.exe");
                    // The embedded executable is streamed out byte for byte, and File.Create
                    // truncates any existing file, so reinstalling overwrites the previous copy.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelriNor.exe"))
                    using (FileStream f = File.Create(exe)) s.CopyTo(f);
                    string iconFile = Path.Combine(dir, "WelriNor.ico");
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.ico"))
                    using (FileStream f = File.Create(iconFile)) s.CopyTo(f);
                    string uninstall = Path.Combine(dir, "Kaldir.exe");
                    // When setup itself runs as the installed Kaldir.exe, copying the file onto
                    // itself would fail, so the copy is skipped. The comparison ignores case, as
                    // Windows paths do.
                    if (!string.Equals(Application.ExecutablePath, uninstall, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, uninstall, true);
                    if (File.Exists(oldShortcut)) File.Delete(oldShortcut);
                    if (File.Exists(oldMenu)) File.Delete(oldMenu);
                    Link(shortcut, exe, dir, iconFile); Link(menu, exe, dir, iconFile);
                    // These values make up the entry in Windows' installed-programs list. NoModify
                    // and NoRepair are stored as DWORD 1, which hides those options.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                    {
                        key.SetValue("DisplayName", "WelriNor"); key.SetValue("DisplayVersion", "2.03.0"); key.SetValue("Publisher", "WelriNor");
                        // The quotes keep a space in the user's folder path from splitting the
                        // command line.
                        key.SetValue("InstallLocation", dir); key.SetValue("DisplayIcon", exe); key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall");
                        key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
                    }
                    MessageBox.Show("Güncelleme tamamlandı. Eski program kapatıldı ve yeni sürüm şimdi açılacak.", "WelriNor Güncellendi");
                    // Closing the form ends Application.Run before the installed program is
                    // started through the shell.
                    form.Close();
                    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true });
                }
                catch (Exception ex) { MessageBox.Show("Kurulum tamamlanamadı. Program açıksa kapatıp tekrar deneyin.\n" + ex.Message); }
            };
            // Preview mode shows the form without a message loop and pumps messages once so the
            // controls paint. It then captures the whole window, frame included, into
            // setup-preview.png in the current working directory. The install handler is attached
            // but never runs.
            if (args.Length > 0 && args[0] == "--preview")
            {
                form.Show();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    bmp.Save("setup-preview.png");
                }
                form.Close();
                return;
            }
            // This call blocks until the form closes.
            Application.Run(form);
        }
        catch (Exception ex)
        {
            // This catch handles errors from uninstall and from building the window; errors during
            // install are caught by the handler's own catch.
            MessageBox.Show(ex.Message, "WelriNor");
        }
    }
    /// <summary>
    /// Ends every process whose name is in the list, except this setup process. Each one is asked
    /// to close its main window, then killed if it has not exited within 2.5 seconds, then waited
    /// on for up to 2.5 more seconds. A stubborn process can therefore delay setup by about 5
    /// seconds.
    /// </summary>
    static void CloseRunningApplications()
    {
        int current = Process.GetCurrentProcess().Id;
        // GetProcessesByName matches names without the .exe extension.
        string[] names = new[] { "WelriNor", "WelriNor-v182", "WelriNor-v181", "WelriNor-v180", "WelriNor-v179", "WelriNor-v178", "WelriNor-v177", "WelriNor-v176", "WelriNor-v175", "WelriNor-v174", "WelriNor-v173", "WelriNor-v172", "WelriNor-v171", "WelriNor-v170", "WelriNor-v169", "WelriNor-v168", "WelriNor-v167", "WelriNor-v166", "WelriNor-v165", "WelriNor-v164", "WelriNor-v163", "WelriNor-v162", "WelriNor-v161", "WelriNor-v160", "MakineDefteri" };
        foreach (string name in names)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                // The try is per process, so a process that has already exited or refuses access
                // is skipped and the loop continues with the rest.
                try
                {
                    // This skip matters when the setup executable's own process name matches an
                    // entry in the list.
                    if (p.Id == current) continue;
                    p.CloseMainWindow();
                    if (!p.WaitForExit(2500)) p.Kill();
                    p.WaitForExit(2500);
                }
                catch { }
            }
        }
    }
    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object using late binding, so no interop
    /// assembly is referenced. Save writes the shortcut to path.
    /// </summary>
    static void Link(string path, string target, string dir, string iconFile) {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { dir });
        // The ",0" suffix selects the first icon in the .ico file.
        linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { iconFile + ",0" });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        // Both COM objects are released immediately instead of waiting for finalization.
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
}
/// <summary>
/// Places the setup window's controls on the given form at fixed pixel positions. The primary
/// button is returned without a click handler, so the caller decides what it does.
/// </summary>
static class SetupPage
{
    /// <summary>
    /// Each label gets its own Segoe UI font at the given size and weight.
    /// </summary>
    static Label Label(string text, int x, int y, int width, int height, float size, bool bold = false)
    {
        return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
    }
    public static Button Build(Form f)
    {
        // Every coordinate below assumes this 800 by 610 client area.
        f.ClientSize = new Size(800, 610); f.BackColor = Color.FromArgb(252, 246, 246);
        // The title and subtitle are children of the header, so their positions are relative to
        // this panel.
        Panel header = new Panel { Location = new Point(0, 0), Size = new Size(800, 94), BackColor = Color.FromArgb(190, 32, 46) };
        Label title = Label("WelriNor", 24, 17, 750, 45, 24, true); title.ForeColor = Color.White;
        header.Controls.Add(title);
        Label subtitle = Label("İş makinesi kiralama işletmeleri için gelir, gider ve cari hesap yönetimi", 27, 64, 750, 25, 10); subtitle.ForeColor = Color.White;
        header.Controls.Add(subtitle);
        f.Controls.Add(header);
        f.Controls.Add(Label("İşinizin Kontrolü Tek Ekranda", 26, 116, 470, 40, 17, true));
        f.Controls.Add(Label("• Plaka, model, görsel ve operatörle makine takibi\n\n• Operatör hesapları ve fotoğraflı çalışma bildirimleri\n\n• Günlük işler, gelirler, giderler ve kâr / zarar grafikleri\n\n• Müşteri cari hesapları ve WhatsApp hatırlatmaları\n\n• XML yedekleme, grafikli Excel ve CSV raporları\n\n• Operatör arşivi, cari PDF ve işlem geçmişi", 28, 165, 470, 285, 11));
        // Child positions inside this side panel are relative to the panel, not to the form.
        Panel storyPanel = new Panel { Location = new Point(515, 116), Size = new Size(259, 324), BackColor = Color.White };
        Label medya = Label("Fenriren Medya", 17, 18, 230, 50, 21, true); medya.ForeColor = Color.FromArgb(190, 32, 46); storyPanel.Controls.Add(medya);
        storyPanel.Controls.Add(Label("Fenriren Medya Yazılım ve Reklam Hizmetleri", 19, 76, 220, 55, 11, true));
        storyPanel.Controls.Add(Label("Yazılım • Tasarım • Reklam\n\nDestek ve İletişim\n+90 555 000 00 00", 19, 137, 220, 105, 11));
        Button wa = new Button { Text = "WhatsApp İletişim", Location = new Point(19, 260), Size = new Size(221, 42), BackColor = Color.FromArgb(21, 128, 61), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // The link is opened through the shell; if that fails, a message box is shown instead of
        // an exception.
        wa.Click += delegate { try { Process.Start(new ProcessStartInfo("https://wa.me/905550000000") { UseShellExecute = true }); } catch { MessageBox.Show("WhatsApp açılamadı. İletişim: +90 555 000 00 00"); } }; storyPanel.Controls.Add(wa);
        f.Controls.Add(storyPanel);
        f.Controls.Add(Label("7 Gün Ücretsiz Deneme", 28, 460, 600, 28, 12, true));
        f.Controls.Add(Label("Canlı sunucu bağlantısı açıldığında oturum güvenli biçimde hatırlanır ve veriler çift yönlü eşitlenir.\nGüncellemede mevcut kayıtlar ve lisans korunur. Masaüstü ve Başlat menüsüne kısayollar oluşturulur.", 28, 490, 744, 62, 9));
        Button ok = new Button { Text = "Kurulumu Başlat", Location = new Point(587, 557), Size = new Size(187, 39), BackColor = Color.FromArgb(190, 32, 46), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        Button cancel = new Button { Text = "Vazgeç", Location = new Point(474, 557), Size = new Size(101, 39) };
        // Cancel only closes the form, which makes Application.Run return in Main.
        cancel.Click += delegate { f.Close(); };
        f.Controls.Add(cancel);
        // The year is taken from the current date when the window is built.
        f.Controls.Add(Label("© " + DateTime.Today.Year + " Fenriren Medya Yazılım ve Reklam Hizmetleri", 28, 570, 435, 25, 9));
        f.Controls.Add(ok);
        // The button is not set as the form's AcceptButton, so pressing Enter does not start the
        // install.
        return ok;
    }
}
