/*
 * Keeps the application's user settings in static fields and persists them as one XML file under
 * the local application data folder. Load first resets every field to its default and then
 * overlays whatever elements the file holds. Each public Save method changes fields in memory,
 * calls the private Save to rewrite the whole file, and on failure mostly restores the previous
 * values before rethrowing. The login password is kept as a PBKDF2 salt and hash, and when both
 * are absent a built-in default applies. Branding loads the embedded logo and icon once, and three
 * plain property classes follow.
 */
using System;

internal static class Preferences
{
    /// <summary>
    /// The settings folder sits under the per-user local application data folder; Save creates it
    /// on demand, so nothing needs to exist beforehand.
    /// </summary>
    public static string Folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MakineDefteri", "Ayarlar");
    /// <summary>
    /// Base64 strings that are either both null or both set. Load throws if the file holds only one
    /// of them, and Save writes them only when hash is non-null.
    /// </summary>
    private static string salt, hash;
    public static int ThemeArgb = System.Drawing.Color.FromArgb(190, 32, 46).ToArgb();
    public static bool AnimatedSidebar = true;
    public static bool MonthlyView = false;
    public static bool AdvancedFleet = false;
    public static bool JobFieldWork = true;
    public static bool JobFieldOperator = true;
    public static bool JobFieldSite = true;
    public static bool JobFieldVat = true;
    public static string JobMachineLabel = "Makine / Plaka";
    /// <summary>
    /// Assigns before Save so the file gets the new colour, then applies it with Theme.Use. On any
    /// failure the old value is restored and re-applied, so the field, the file and the visible
    /// theme stay in step.
    /// </summary>
    public static void SaveTheme(System.Drawing.Color color) { int old = ThemeArgb; ThemeArgb = color.ToArgb(); try { Save(); Theme.Use(ThemeArgb); } catch { ThemeArgb = old; Theme.Use(old); throw; } }
    public static string LoginBackground = "";
    public static void SaveBackground(string image) { string old = LoginBackground; LoginBackground = image; try { Save(); } catch { LoginBackground = old; throw; } }
    public static string PaymentIban { get { return OfficialPaymentIban; } }
    public static string PaymentHolder { get { return OfficialPaymentHolder; } }
    public static void SaveMonthlyView(bool value) { bool old = MonthlyView; MonthlyView = value; try { Save(); } catch { MonthlyView = old; throw; } }
    public static void SaveAnimatedSidebar(bool value) { bool old = AnimatedSidebar; AnimatedSidebar = value; try { Save(); } catch { AnimatedSidebar = old; throw; } }
    public static void SaveAdvancedFleet(bool value) { bool old = AdvancedFleet; AdvancedFleet = value; try { Save(); } catch { AdvancedFleet = old; throw; } }
    public static void SaveJobFields(bool work, bool op, bool site, bool vat, string machineLabel)
    {
        JobFieldWork = work;
        JobFieldOperator = op;
        JobFieldSite = site;
        JobFieldVat = vat;
        JobMachineLabel = string.IsNullOrWhiteSpace(machineLabel) ? "Makine / Plaka" : machineLabel;
        Save();
    }
    public static string OnlineUrl = "https://app.fleet-ledger.example";
    public static string OnlineCompanyId = "";
    public static string OnlineCompanyName = "";
    public static string OnlineUsername = "";
    public static string OnlinePasswordCipher = "";
    public static string OfficialPaymentIban = "";
    public static string OfficialPaymentHolder = "";
    public static string PersonalPaymentIban = "";
    public static string PersonalPaymentHolder = "";
    public static string ReminderTemplate = "Sayın {MUSTERI},\r\n\r\n{TARIH} tarihli kayıtlarımıza göre toplam açık bakiyeniz {BAKIYE} tutarındadır.\r\nEn eski açık borç kaydınız {GUN} gündür açıktır.\r\n\r\nÖdeme için IBAN: {IBAN}\r\nHesap Sahibi: {HESAP_SAHIBI}\r\n\r\nÖdeme yaptıysanız lütfen bu hatırlatmayı dikkate almayınız. Teşekkür ederiz.\r\n\r\nBu mesaj WelriNor tarafından otomatik hazırlanmıştır.";
    public static string Username = "fenriren";
    public static string FullName = "";
    public static string Phone = "";
    public static string Email = "";
    public static string Photo = "";
    /// <summary>
    /// Compared against OfflineLicense.Now by RequestReset and ResetPassword to decide whether the
    /// pending reset request is still usable.
    /// </summary>
    private static long resetTime;
    private static string resetRequest;
    /// <summary>
    /// No stored hash means the built-in default password is in effect, as Verify shows.
    /// </summary>
    public static bool UsesDefaultPassword { get { return hash == null; } }

    public static void Load()
    {
        // Everything is reset to defaults before the file is read, so a missing file or a missing
        // element yields the default rather than a value left over from an earlier Load.
        salt = null; hash = null; resetRequest = null; resetTime = 0; Username = "fenriren"; ThemeArgb = System.Drawing.Color.FromArgb(190, 32, 46).ToArgb(); MonthlyView = false; AdvancedFleet = false; AnimatedSidebar = true;
        JobFieldVat = JobFieldSite = JobFieldOperator = JobFieldWork = true; JobMachineLabel = "Makine / Plaka";
        LoginBackground = PersonalPaymentHolder = PersonalPaymentIban = OfficialPaymentHolder = OfficialPaymentIban = Photo = Email = Phone = FullName = "";
        OnlineUrl = "https://app.fleet-ledger.example"; OnlinePasswordCipher = OnlineUsername = OnlineCompanyName = OnlineCompanyId = "";
        ReminderTemplate = "Sayın {MUSTERI},\r\n\r\n{TARIH} tarihli kayıtlarımıza göre toplam açık bakiyeniz {BAKIYE} tutarındadır.\r\nEn eski açık borç kaydınız {GUN} gündür açıktır.\r\n\r\nÖdeme için IBAN: {IBAN}\r\nHesap Sahibi: {HESAP_SAHIBI}\r\n\r\nÖdeme yaptıysanız lütfen bu hatırlatmayı dikkate almayınız. Teşekkür ederiz.\r\n\r\nBu mesaj WelriNor tarafından otomatik hazırlanmıştır.";
        string path = System.IO.Path.Combine(Folder, "ayarlar.xml");
        if (!System.IO.File.Exists(path)) return;
        var root = System.Xml.Linq.XElement.Load(path);
        salt = (string)root.Element("Salt"); hash = (string)root.Element("Hash");
        // Exactly one of salt and hash being present is treated as corrupt, because Verify needs
        // both or neither.
        if ((salt == null) != (hash == null)) throw new Exception("Parola ayarları okunamadı. WhatsApp desteğine başvurun.");
        // The explicit casts on XElement return null for a missing element, so the ?? fallbacks
        // apply; an element with unparsable content makes the cast throw instead.
        Username = (string)root.Element("Username") ?? "fenriren"; ThemeArgb = (int?)root.Element("ThemeArgb") ?? System.Drawing.Color.FromArgb(190, 32, 46).ToArgb(); FullName = (string)root.Element("FullName") ?? ""; Phone = (string)root.Element("Phone") ?? ""; Email = (string)root.Element("Email") ?? ""; Photo = (string)root.Element("Photo") ?? ""; LoginBackground = (string)root.Element("LoginBackground") ?? "";
        OnlineUrl = (string)root.Element("OnlineUrl") ?? "https://app.fleet-ledger.example"; OnlineCompanyId = (string)root.Element("OnlineCompanyId") ?? ""; OnlineCompanyName = (string)root.Element("OnlineCompanyName") ?? ""; OnlineUsername = (string)root.Element("OnlineUsername") ?? ""; OnlinePasswordCipher = (string)root.Element("OnlinePasswordCipher") ?? "";
        // Save writes ResetRequest as an empty element when there is no request, so after a reload
        // this reads back as "" rather than null; the callers test with IsNullOrEmpty, which
        // treats both alike.
        resetRequest = (string)root.Element("ResetRequest"); resetTime = (long?)root.Element("ResetTime") ?? 0;
        // Falls back to a PaymentIban element when OfficialPaymentIban is absent, and the holder
        // line below follows the same pattern.
        OfficialPaymentIban = (string)root.Element("OfficialPaymentIban") ?? (string)root.Element("PaymentIban") ?? "";
        OfficialPaymentHolder = (string)root.Element("OfficialPaymentHolder") ?? (string)root.Element("PaymentHolder") ?? "";
        PersonalPaymentIban = (string)root.Element("PersonalPaymentIban") ?? "";
        PersonalPaymentHolder = (string)root.Element("PersonalPaymentHolder") ?? "";
        MonthlyView = (bool?)root.Element("MonthlyView") ?? false;
        AdvancedFleet = (bool?)root.Element("AdvancedFleet") ?? false;
        AnimatedSidebar = (bool?)root.Element("AnimatedSidebar") ?? true;
        JobFieldWork = (bool?)root.Element("JobFieldWork") ?? true;
        JobFieldOperator = (bool?)root.Element("JobFieldOperator") ?? true;
        JobFieldSite = (bool?)root.Element("JobFieldSite") ?? true;
        JobFieldVat = (bool?)root.Element("JobFieldVat") ?? true;
        JobMachineLabel = (string)root.Element("JobMachineLabel") ?? "Makine / Plaka";
        // Fixed substrings in the stored template are rewritten on every load, so the in-memory
        // text can differ from the file until the next Save.
        ReminderTemplate = ((string)root.Element("ReminderTemplate") ?? ReminderTemplate).Replace("Fenriren Filo-X", "WelriNor").Replace("FENRIREN FİLO-X", "TORLEVO");
    }
    private static void Save()
    {
        System.IO.Directory.CreateDirectory(Folder);
        // The document is rebuilt from the current static state on each call, so any field changed
        // in memory but not yet saved is written too.
        var root = new System.Xml.Linq.XElement("Ayarlar",
            new System.Xml.Linq.XElement("Username", Username), new System.Xml.Linq.XElement("ThemeArgb", ThemeArgb), new System.Xml.Linq.XElement("MonthlyView", MonthlyView), new System.Xml.Linq.XElement("AdvancedFleet", AdvancedFleet), new System.Xml.Linq.XElement("AnimatedSidebar", AnimatedSidebar), new System.Xml.Linq.XElement("JobFieldWork", JobFieldWork), new System.Xml.Linq.XElement("JobFieldOperator", JobFieldOperator), new System.Xml.Linq.XElement("JobFieldSite", JobFieldSite), new System.Xml.Linq.XElement("JobFieldVat", JobFieldVat), new System.Xml.Linq.XElement("JobMachineLabel", JobMachineLabel),
            new System.Xml.Linq.XElement("FullName", FullName), new System.Xml.Linq.XElement("Phone", Phone), new System.Xml.Linq.XElement("Email", Email), new System.Xml.Linq.XElement("Photo", Photo), new System.Xml.Linq.XElement("LoginBackground", LoginBackground), new System.Xml.Linq.XElement("OnlineUrl", OnlineUrl), new System.Xml.Linq.XElement("OnlineCompanyId", OnlineCompanyId), new System.Xml.Linq.XElement("OnlineCompanyName", OnlineCompanyName), new System.Xml.Linq.XElement("OnlineUsername", OnlineUsername), new System.Xml.Linq.XElement("OnlinePasswordCipher", OnlinePasswordCipher), new System.Xml.Linq.XElement("ResetRequest", resetRequest ?? ""), new System.Xml.Linq.XElement("ResetTime", resetTime),
            new System.Xml.Linq.XElement("OfficialPaymentIban", OfficialPaymentIban), new System.Xml.Linq.XElement("OfficialPaymentHolder", OfficialPaymentHolder),
            new System.Xml.Linq.XElement("PersonalPaymentIban", PersonalPaymentIban), new System.Xml.Linq.XElement("PersonalPaymentHolder", PersonalPaymentHolder),
            new System.Xml.Linq.XElement("ReminderTemplate", ReminderTemplate)
        );
        // Leaving Salt and Hash out when no hash is set is how the default-password state
        // persists; Load reads their absence back as null.
        if (hash != null) { root.Add(new System.Xml.Linq.XElement("Salt", salt)); root.Add(new System.Xml.Linq.XElement("Hash", hash)); }
        string final = System.IO.Path.Combine(Folder, "ayarlar.xml");
        // SettingsDiff is evaluated as an argument before Audit.Write runs, so it compares the
        // file as it was against the new root; the actual write happens through the callback that
        // saves root to the path Audit.Write supplies.
        Audit.Write(final, q => root.Save(q), "Ayar Değişikliği", Audit.SettingsDiff(final, root));
    }
    public static void SaveProfile(string user, string name, string phone, string email, string photo, string current)
    {
        user = user.Trim(); email = email.Trim();
        if (user.Length == 0 || user.Length > 80) throw new Exception("Kullanıcı adı 1–80 karakter olmalı.");
        foreach (char c in user) if (char.IsControl(c)) throw new Exception("Kullanıcı adında geçersiz karakter var.");
        // Renaming requires the current password, checked against the old Username because the
        // field has not been reassigned yet.
        if (user != Username && !Verify(Username, current)) throw new Exception("Kullanıcı adını değiştirmek için mevcut parolanızı girin.");
        // The parsed Address must equal the input exactly, which rejects forms such as a display
        // name with the address in angle brackets. The inner throw is caught by the same catch and
        // turned into the user-facing message.
        if (email.Length > 0) { try { var a = new System.Net.Mail.MailAddress(email); if (a.Address != email) throw new Exception(); } catch { throw new Exception("Geçerli bir e-posta adresi girin."); } }
        var old=new[]{Username,FullName,Phone,Email,Photo}; Username=user;FullName=name.Trim();Phone=phone.Trim();Email=email;Photo=photo;
        // If Save or either queue call throws, all five profile fields revert to their previous
        // values and the exception propagates.
        try { Save(); OnlineLiveSync.QueueCompanySettings(); OfflineTelemetry.Queue(true); } catch { Username=old[0];FullName=old[1];Phone=old[2];Email=old[3];Photo=old[4]; throw; }
    }
    public static void SavePayments(string officialIban, string officialHolder, string personalIban, string personalHolder)
    {
        officialIban = PaymentReminder.OptionalIban(officialIban); personalIban = PaymentReminder.OptionalIban(personalIban);
        officialHolder = officialHolder.Trim(); personalHolder = personalHolder.Trim();
        // == and != share precedence and are left-associative, so this compares two booleans: an
        // IBAN and a holder must be both empty or both filled.
        if (officialIban.Length == 0 != (officialHolder.Length == 0)) throw new Exception("Resmî hesap adı ve IBAN birlikte girilmeli.");
        if (personalIban.Length == 0 != (personalHolder.Length == 0)) throw new Exception("Şahsi hesap adı ve IBAN birlikte girilmeli.");
        var old=new []{OfficialPaymentIban,OfficialPaymentHolder,PersonalPaymentIban,PersonalPaymentHolder};
        OfficialPaymentIban=officialIban;OfficialPaymentHolder=officialHolder;PersonalPaymentIban=personalIban;PersonalPaymentHolder=personalHolder;
        try { Save(); OnlineLiveSync.QueueCompanySettings(); } catch { OfficialPaymentIban=old[0];OfficialPaymentHolder=old[1];PersonalPaymentIban=old[2];PersonalPaymentHolder=old[3]; throw; }
    }
    public static void SaveOnline(string url, string companyId, string companyName)
    { OnlineUrl = (url ?? "").Trim().TrimEnd('/'); OnlineCompanyId = companyId ?? ""; OnlineCompanyName = companyName ?? ""; Save(); }
    public static void SaveOnlineCredentials(string username, string password)
    { OnlineUsername = (username ?? "").Trim(); OnlinePasswordCipher = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password ?? ""), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); Save(); }
    public static string OnlinePassword()
    { try { return string.IsNullOrEmpty(OnlinePasswordCipher) ? "" : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(OnlinePasswordCipher), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); } catch { return ""; } }
    /// <summary>
    /// Changes only the official account and passes the personal pair through unchanged, so both go
    /// through the same validation and rollback in SavePayments.
    /// </summary>
    public static void SavePayment(string iban, string holder) { SavePayments(iban, holder, PersonalPaymentIban, PersonalPaymentHolder); }
    public static void SaveReminderTemplate(string text)
    { text = (text ?? "").Trim(); if (text.Length < 20 || text.Length > 4000) throw new Exception("Mesaj şablonu 20–4000 karakter olmalı."); if (!text.Contains("{MUSTERI}") || !text.Contains("{BAKIYE}")) throw new Exception("Şablonda {MUSTERI} ve {BAKIYE} alanları bulunmalı."); string old = ReminderTemplate; ReminderTemplate = text; try { Save(); OnlineLiveSync.QueueCompanySettings(); } catch { ReminderTemplate = old; throw; } }

    private static byte[] Derive(string password, byte[] s)
    {
        // PBKDF2 through Rfc2898DeriveBytes with 100000 iterations, producing 32 bytes. This
        // constructor uses HMAC-SHA1, so SetPassword and Verify must keep deriving with the same
        // settings.
        using (var k = new System.Security.Cryptography.Rfc2898DeriveBytes(password, s, 100000)) return k.GetBytes(32);
    }
    public static bool Verify(string user, string password)
    {
        // The user name is trimmed and compared ordinally with the stored one. Without a hash, the
        // password is compared with the built-in default.
        if (user.Trim() != Username) return false; if (hash == null) return password == "1234";
        byte[] a = Derive(password, Convert.FromBase64String(salt)), b = Convert.FromBase64String(hash);
        // diff starts as the length XOR, so arrays of different length never match, and every byte
        // of the shorter array is checked instead of stopping at the first mismatch.
        int diff = a.Length ^ b.Length; for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i]; return diff == 0;
    }
    /// <summary>
    /// Reuses a pending request if it is non-empty, not dated in the future, and less than
    /// 172800000 units of OfflineLicense.Now old. Otherwise 32 random bytes become 44 base64
    /// characters; dropping the single '=' leaves 43 URL-safe characters after the prefix. Time and
    /// request are rolled back if Save fails.
    /// </summary>
    public static string RequestReset() { if (!string.IsNullOrEmpty(resetRequest) && OfflineLicense.Now >= resetTime && OfflineLicense.Now - resetTime < 172800000) return resetRequest; string oldRequest = resetRequest; long oldTime = resetTime; var raw = new byte[32]; using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(raw); resetRequest = "FENRIREN-R1-" + Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_'); resetTime = OfflineLicense.Now; try { Save(); return resetRequest; } catch { resetRequest = oldRequest; resetTime = oldTime; throw; } }
    public static void ResetPassword(string code, string next, string confirm)
    { if (string.IsNullOrEmpty(resetRequest) || OfflineLicense.Now < resetTime || OfflineLicense.Now - resetTime >= 172800000) throw new Exception("Sıfırlama talebi geçersiz veya süresi dolmuş. Bu pencereyi kapatıp yeniden açarak yeni talep oluşturun."); if (!ResetCodes.Verify(resetRequest, code)) throw new Exception("Sıfırlama kodu hatalı veya bu talebe ait değil."); SetPassword(next, confirm); }
    /// <summary>
    /// Requires the current password before delegating, so it works from both the default and a
    /// stored password.
    /// </summary>
    public static void Change(string old, string next, string confirm) { if (!Verify(Username, old)) throw new Exception("Mevcut parola hatalı."); SetPassword(next, confirm); }
    public static void ApplyRemotePasswordReset()
    {
        string oldSalt = salt, oldHash = hash, oldRequest = resetRequest;
        long oldTime = resetTime;
        // Clearing salt and hash returns the account to the default password, and the pending
        // reset request is dropped as well.
        salt = null; hash = null; resetRequest = null; resetTime = 0;
        // Saved logins are invalidated only after the file write succeeds; if either step throws,
        // all four password fields revert.
        try { Save(); SavedLogin.Invalidate(); }
        catch { salt = oldSalt; hash = oldHash; resetRequest = oldRequest; resetTime = oldTime; throw; }
    }
    private static void SetPassword(string next, string confirm)
    {
        // Length is checked on the raw string with no trimming, so leading and trailing spaces
        // count toward the 4–128 range.
        if (next.Length < 4 || next.Length > 128) throw new Exception("Yeni parola 4–128 karakter olmalı.");
        if (next != confirm) throw new Exception("Yeni parolalar eşleşmiyor.");
        string oldSalt=salt,oldHash=hash,oldRequest=resetRequest;long oldTime=resetTime;
        // A fresh 16-byte salt is drawn on each change, so the same password produces a different
        // hash each time.
        var s = new byte[16];
        using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(s);
        salt = Convert.ToBase64String(s); hash = Convert.ToBase64String(Derive(next, s)); resetRequest = null; resetTime = 0;
        try { Save(); SavedLogin.Invalidate(); } catch { salt=oldSalt;hash=oldHash;resetRequest=oldRequest;resetTime=oldTime; throw; }
    }
}
internal static class Branding
{
    /// <summary>
    /// Both static readonly fields are loaded once, at type initialisation, and shared by every
    /// caller.
    /// </summary>
    public static readonly System.Drawing.Image Logo = LoadLogo();
    public static readonly System.Drawing.Icon Icon = LoadIcon();
    private static System.Drawing.Image LoadLogo()
    {
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png")) using (System.Drawing.Image img = System.Drawing.Image.FromStream(s))
        {
            var raw = new System.Drawing.Bitmap(img);
            int left=raw.Width,top=raw.Height,right=-1,bottom=-1;
            // Finds the bounding box of the pixels whose alpha is above 12, so nearly transparent
            // fringe pixels do not widen the crop.
            for(int y=0;y<raw.Height;y++)for(int x=0;x<raw.Width;x++)if(raw.GetPixel(x,y).A>12){left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x);bottom=Math.Max(bottom,y);}
            // If no pixel passes, right stays -1 below left and the uncropped bitmap is returned.
            if(right<left||bottom<top) return raw;
            // The margin is a fiftieth of the shorter side, but at least 4 pixels, clamped to the
            // image edges. For a 500×300 logo, m = max(4, 300/50) = 6.
            int m=Math.Max(4,Math.Min(raw.Width,raw.Height)/50); var r=System.Drawing.Rectangle.FromLTRB(Math.Max(0,left-m),Math.Max(0,top-m),Math.Min(raw.Width,right+m+1),Math.Min(raw.Height,bottom+m+1));
            var cropped=new System.Drawing.Bitmap(r.Width,r.Height);
            using(var g=System.Drawing.Graphics.FromImage(cropped)){ g.Clear(System.Drawing.Color.Transparent); g.DrawImage(raw,new System.Drawing.Rectangle(0,0,cropped.Width,cropped.Height),r,System.Drawing.GraphicsUnit.Pixel);}
            // Only the intermediate copy is disposed; the cropped bitmap is handed out as the
            // shared Logo.
            raw.Dispose(); return cropped;
        }
    }
    private static System.Drawing.Icon LoadIcon()
    {
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("App.ico"))
            return new System.Drawing.Icon(s);
    }
    /// <summary>
    /// Each call creates a new PictureBox, but all of them share the single Logo instance. Zoom
    /// keeps its aspect ratio.
    /// </summary>
    public static System.Windows.Forms.PictureBox Picture() { return new System.Windows.Forms.PictureBox { Image = Logo, SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.Transparent, AccessibleName = "Fenriren logosu" }; }
}
/// <summary>
/// Plain settable property bag with no logic; any checks on these values happen in the code that
/// fills or reads them.
/// </summary>
public class OfflinePolicy
{
    public int version { get; set; }
    public string product { get; set; }
    public string companyId { get; set; }
    public string companyName { get; set; }
    public long startsAt { get; set; }
    public long expiresAt { get; set; }
}
/// <summary>
/// Pairs a payload string with a signature string and does no checking of its own.
/// </summary>
public class OfflineEnvelope
{
    public string payload { get; set; }
    public string signature { get; set; }
}
/// <summary>
/// Plain settable property bag; its members are auto-properties with no behaviour, so meaning and
/// validation belong to the code that uses it.
/// </summary>
public class OfflineCache
{
    public string license { get; set; }
    public long highWater { get; set; }
    public long trialStartedAt { get; set; }
    public string installationId { get; set; }
    public string installationSecret { get; set; }
    public bool remoteFrozen { get; set; }
    public bool remoteLicense { get; set; }
    public bool remotePerpetual { get; set; }
    public long remoteExpiresAt { get; set; }
    public long remoteUpdatedAt { get; set; }
    public long remotePasswordResetAt { get; set; }
}
