/*
 * Runs an integration test against a live sync server using the settings taken from the
 * environment. It has three stages in order: a two-folder sync round trip, creating and editing an
 * operator account on the server, and the update download with its SHA-256 check. Each stage adds
 * a PASS line to online-test-result.txt only after it returns, so the file shows how far the run
 * got. Server state is read directly over HTTP with a fresh token and compared with what the
 * desktop side wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Against the server stand-in (stubs/online_server.py), started by the test command:
// WELRINOR_ONLINE_URL (or the argument after --online-test), WELRINOR_ONLINE_USER/PASSWORD (its company admin), WELRINOR_RELEASE_DIR (its --releases folder).
static class OnlineTests
{
    public static void Run()
    {
        string[] args = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(args, "--online-test");
        // The URL is chosen in this order: the WELRINOR_ONLINE_URL variable, then the argument
        // after --online-test, then the local default on port 8765.
        string url = Environment.GetEnvironmentVariable("WELRINOR_ONLINE_URL") ?? (at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:8765");
        string user = Environment.GetEnvironmentVariable("WELRINOR_ONLINE_USER") ?? "yonetici", password = Environment.GetEnvironmentVariable("WELRINOR_ONLINE_PASSWORD") ?? "Parola123";
        string root = Path.Combine(Environment.CurrentDirectory, "online-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Preference and license folders move into the test root before any online settings are
        // saved, so the real configuration is never touched.
        Preferences.Folder = Path.Combine(root, "Ayarlar"); OfflineLicense.Folder = Path.Combine(root, "Lisans"); Preferences.Load(); OfflineLicense.Load();
        // Message boxes raised during sync and update are answered automatically, and their titles
        // are recorded in MainForm.answered.
        using (MainForm.Answering())
        {
            SyncRoundTrip(root, url, user, password);
            File.WriteAllText("online-test-result.txt", "PASS: bağlan ve aktar, kayıt gönderimi, ikinci klasörden değişiklik alma\r\n");
            OperatorAccount();
            File.AppendAllText("online-test-result.txt", "PASS: operatör sunucuda oluşturuldu, giriş yaptı, düzenlendi\r\n");
            UpdateCheck(Environment.GetEnvironmentVariable("WELRINOR_RELEASE_DIR"));
            File.AppendAllText("online-test-result.txt", "PASS: güncelleme bulundu, indirildi, doğrulandı; yanlış SHA-256 reddedildi\r\n");
        }
    }

    static string Token(string user, string password)
    {
        var ser = new JavaScriptSerializer();
        // The login call is made with a null token. The reply must be a JSON object with a token
        // field, otherwise the lookup throws.
        var reply = ser.DeserializeObject(OnlineSyncDialog.PostJson(Preferences.OnlineUrl + "/auth/login", ser.Serialize(new Dictionary<string, string> { { "username", user }, { "password", password } }), null)) as Dictionary<string, object>;
        return Convert.ToString(reply["token"]);
    }
    /// <summary>
    /// This fetches the company's desktop-sync XML for the company chosen in the dialog, as stored
    /// in Preferences.
    /// </summary>
    static string ServerXml(string token) { return OnlineSyncDialog.Get(Preferences.OnlineUrl + "/api/company/desktop-sync?companyId=" + Preferences.OnlineCompanyId, token); }
    static void Wait(string what, Func<bool> done, Action retry)
    {
        // Wait polls every 100 ms for up to 15 s and throws `what` on timeout. DoEvents lets the
        // form's own timers and sync work run between checks.
        for (DateTime end = DateTime.Now.AddSeconds(15); !done(); Thread.Sleep(100))
        {
            if (DateTime.Now > end) throw new Exception(what);
            if (retry != null) retry();
            Application.DoEvents();
        }
    }

    static void SyncRoundTrip(string root, string url, string user, string password)
    {
        string a = Path.Combine(root, "a"), pathA = Path.Combine(a, "kayitlar.xml"), first = Guid.NewGuid().ToString(), added = Guid.NewGuid().ToString();
        Directory.CreateDirectory(a);
        DataSet d = Store.Schema();
        // One machine row and one job are seeded, and `first` is the job's key. It is later looked
        // up on the server and changed remotely.
        d.Tables["Makineler"].Rows.Add("34 SYN 01", "Manitou MT 1840", "Ali Demir");
        d.Tables["İşler"].Rows.Add(first, DateTime.Today, "34 SYN 01", "İlk Müşteri", "Merkez", "Yükleme", "Ali Demir", 8m, 16000m, 0m);
        d.WriteXml(pathA, XmlWriteMode.WriteSchema);
        using (var dialog = new OnlineSyncDialog(pathA))
        {
            dialog.Show(); Application.DoEvents();
            // The text boxes are assumed to be in URL, user, password order, and the last label is
            // taken as the status line.
            TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
            Label state = dialog.Controls.OfType<Label>().Last();
            boxes[0].Text = url; boxes[1].Text = user; boxes[2].Text = password + "-yanlış";
            MainForm.Click(dialog, "Giriş yap ve firmaları getir");
            // A wrong password must produce a failure status and must leave the transfer button
            // disabled.
            if (!state.Text.Contains("Online işlem başarısız") || MainForm.Named<Button>(dialog, "Seçili firmaya aktar").Enabled) throw new Exception("Yanlış online parola kabul edildi: " + state.Text);
            boxes[2].Text = password;
            MainForm.Click(dialog, "Giriş yap ve firmaları getir");
            if (dialog.Controls.OfType<ComboBox>().Single().Items.Count == 0) throw new Exception("Online firma listelenmedi: " + state.Text);
            MainForm.Click(dialog, "Seçili firmaya aktar");
            if (!state.Text.StartsWith("Canlı bağlantı etkin")) throw new Exception("Aktarım yapılmadı: " + state.Text);
        }
        // After the transfer, the dialog must have saved the connection settings that live sync
        // uses.
        if (!OnlineLiveSync.Ready()) throw new Exception("Online bağlantı ayarları kaydedilmedi");
        string token = Token(user, password);
        if (!ServerXml(token).Contains(first)) throw new Exception("İlk aktarım sunucuda yok");
        using (MainForm f = new MainForm(a))
        {
            f.Show(); Application.DoEvents();
            // db and Save are private to MainForm and are reached through reflection, so the new
            // job goes through the form's normal save path.
            DataSet db = (DataSet)typeof(MainForm).GetField("db", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            db.Tables["İşler"].Rows.Add(added, DateTime.Today, "34 SYN 01", "Yeni Müşteri", "Liman", "Taşıma", "Ali Demir", 5m, 9000m, 0m);
            typeof(MainForm).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null).Invoke(f, new object[] { "Online test işi" });
            // Saving must push the new job to the server on its own, so the test waits until the
            // server XML contains `added`.
            Wait("Yeni iş sunucuya gönderilmedi", () => ServerXml(token).Contains(added), null);
            // The second data folder (another PC on the same company) changes the first job and sends its records.
            string b = Path.Combine(root, "b"), pathB = Path.Combine(b, "kayitlar.xml");
            Directory.CreateDirectory(b);
            DataSet remote = Store.Schema();
            // The server snapshot is read into the Store schema while ignoring any inline schema,
            // so Rows.Find on the Kimlik key works.
            using (var reader = new StringReader(ServerXml(token))) remote.ReadXml(reader, XmlReadMode.IgnoreSchema);
            remote.Tables["İşler"].Rows.Find(first)["Müşteri"] = "Uzak Değişiklik";
            remote.WriteXml(pathB, XmlWriteMode.WriteSchema);
            // The upload with live=true stands for another PC changing the same company's data.
            OnlineSyncDialog.Upload(Preferences.OnlineUrl + "/api/admin/companies/" + Preferences.OnlineCompanyId + "/import-desktop?live=true", token, pathB);
            MethodInfo fetch = typeof(MainForm).GetMethod("FetchOnlineSnapshot", BindingFlags.NonPublic | BindingFlags.Instance);
            DateTime next = DateTime.MinValue;
            Wait("Sunucudaki değişiklik alınmadı", () => Convert.ToString(db.Tables["İşler"].Rows.Find(first)["Müşteri"]) == "Uzak Değişiklik",
                delegate { if (DateTime.Now > next) { next = DateTime.Now.AddSeconds(1); fetch.Invoke(f, null); } });
            // The pulled change must keep the locally added job, reach kayitlar.xml on disk and
            // leave the live connection marked as connected.
            if (db.Tables["İşler"].Rows.Find(added) == null || !File.ReadAllText(pathA).Contains("Uzak Değişiklik") || !OnlineLiveSync.Connected) throw new Exception("Alınan veri kaydedilmedi veya bağlantı görünmüyor");
            f.Close();
        }
    }

    static Dictionary<string, object> ServerUser(string username)
    {
        // The user list is read with the saved admin login. Exactly one match for the given name
        // is required.
        var users = (object[])new JavaScriptSerializer().DeserializeObject(OnlineSyncDialog.Get(Preferences.OnlineUrl + "/api/company/users", Token(Preferences.OnlineUsername, Preferences.OnlinePassword())));
        var found = users.Cast<Dictionary<string, object>>().Where(u => Convert.ToString(u["username"]) == username).ToArray();
        if (found.Length != 1) throw new Exception("Sunucuda " + found.Length + " adet " + username + " var");
        return found[0];
    }
    static void OperatorAccount()
    {
        // The ticks suffix makes the username differ between runs on the same server.
        string username = "saha" + DateTime.Now.Ticks % 100000;
        // The name is sent uppercased while the lookup uses lowercase, so the test expects the
        // server to store it lowercased.
        OnlineLiveSync.SaveOperator(null, username.ToUpperInvariant(), "Saha Operatörü", "Saha1234", true);
        Dictionary<string, object> created = ServerUser(username);
        if (Convert.ToString(created["role"]) != "Operator" || !Convert.ToBoolean(created["isActive"])) throw new Exception("Operatör hesabı oluşmadı");
        // Logging in as the new operator must return a token, which proves the password was set.
        Token(username, "Saha1234");
        // Editing updates the same server account and can close it.
        OnlineLiveSync.SaveOperator(username, username, "Saha Operatörü İki", "", false);
        Dictionary<string, object> edited = ServerUser(username);
        if (Convert.ToString(edited["id"]) != Convert.ToString(created["id"]) || Convert.ToString(edited["fullName"]) != "Saha Operatörü İki" || Convert.ToBoolean(edited["isActive"])) throw new Exception("Operatör düzenlemesi sunucuya yazılmadı");
    }

    static void UpdateCheck(string releases)
    {
        if (string.IsNullOrEmpty(releases)) throw new Exception("WELRINOR_RELEASE_DIR verilmedi");
        // One installer carries the current version and the other carries v2.04. Both hold the
        // same random bytes so the download can be compared.
        string same = Path.Combine(releases, "WelriNor-Kurulum-v" + DesktopUpdater.CurrentVersion + ".exe"), newer = Path.Combine(releases, "WelriNor-Kurulum-v2.04.exe");
        string downloaded = Path.Combine(Path.GetTempPath(), "WelriNor-Kurulum-v2.04.exe");
        byte[] setup = new byte[4096]; new Random().NextBytes(setup);
        try
        {
            File.WriteAllBytes(same, setup);
            MainForm.answered.Clear(); DesktopUpdater.CheckAndDownload(null);
            // When only the current version exists, the check must show just the "Güncelleme
            // Kontrolü" box.
            if (!MainForm.answered.SequenceEqual(new[] { "Güncelleme Kontrolü" })) throw new Exception("Yüklü sürüm yeni sürüm sanıldı: " + string.Join(", ", MainForm.answered));
            File.WriteAllBytes(newer, setup);
            // Answering No to "İndirme Tamamlandı" ends the flow after the download, which must
            // then match the random bytes exactly.
            MainForm.answers["İndirme Tamamlandı"] = DialogResult.No;
            MainForm.answered.Clear(); DesktopUpdater.CheckAndDownload(null);
            if (!MainForm.answered.SequenceEqual(new[] { "Yeni Güncelleme", "İndirme Tamamlandı" }) || !File.ReadAllBytes(downloaded).SequenceEqual(setup)) throw new Exception("Yeni sürüm indirilmedi: " + string.Join(", ", MainForm.answered));
            // A .sha256 file of 64 zeros cannot match the installer. The download must fail with a
            // "doğrulanamadı" message and the downloaded file must be removed.
            File.WriteAllText(newer + ".sha256", new string('0', 64));
            string refused = "";
            try { DesktopUpdater.CheckAndDownload(null); } catch (Exception ex) { refused = ex.Message; }
            if (!refused.Contains("doğrulanamadı") || File.Exists(downloaded)) throw new Exception("Yanlış SHA-256 ile kurulum kabul edildi");
        }
        finally { foreach (string file in new[] { same, newer, newer + ".sha256", downloaded }) try { File.Delete(file); } catch { } }
    }
}
