/*
 * A Windows Forms dialog that links the desktop data file to an online company. The user enters
 * the server address and credentials, and Login fetches a token and the companies the account can
 * target. Sync then uploads the whole XML file to the chosen company and passes the address,
 * company and credentials to Preferences for OnlineLiveSync. Sync works only after a successful
 * Login, because it needs the token and the selection that Login fills in. The class also holds
 * the static HTTP helpers used by OnlineLiveSync; each goes through Response, which turns HTTP
 * errors into exceptions carrying the server's message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// ToString returns Name, which is what the companies ComboBox displays.
/// </summary>
class OnlineCompany
{
    public string Id; public string Name;
    public override string ToString() { return Name; }
}

class OnlineSyncDialog : Form
{
    TextBox url = new TextBox(), user = new TextBox(), pass = new TextBox();
    ComboBox companies = new ComboBox();
    Label state = new Label();
    Button login, sync;
    List<OnlineCompany> list = new List<OnlineCompany>();
    /// <summary>
    /// token is null until Login succeeds and is then used by Sync.
    /// </summary>
    string dataPath, token;

    public OnlineSyncDialog(string xmlPath)
    {
        dataPath = xmlPath;
        Text = "Online'a Senkronize Et";
        Icon = Branding.Icon;
        ClientSize = new Size(560, 430);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Bg;
        MinimizeBox = MaximizeBox = false;

        Add("Online adresi", url, 24); url.Text = Preferences.OnlineUrl;
        Add("Online kullanıcı adı", user, 92);
        Add("Online kullanıcı parolası", pass, 160); pass.UseSystemPasswordChar = true;
        Add("Hedef firma", companies, 228); companies.DropDownStyle = ComboBoxStyle.DropDownList; companies.Enabled = false;
        login = Make("Giriş yap ve firmaları getir", Login, 24, 282);
        sync = Make("Seçili firmaya aktar", Sync, 276, 282); sync.Enabled = false;
        state.Location = new Point(24, 345); state.Size = new Size(510, 62); state.ForeColor = Theme.Muted;
        state.Text = "Şifre kaydedilmez. Aktarım, seçili online firmanın kayıtlarını masaüstündeki kayitlar.xml ile günceller. Sunucuda önce güvenlik yedeği alınır.";
        Controls.Add(state);
        Theme.Style(this);
    }

    /// <summary>
    /// The caption label goes at top and the control 22 pixels below it, both at the same left
    /// edge.
    /// </summary>
    void Add(string caption, Control c, int top)
    {
        Controls.Add(new Label { Text = caption, Location = new Point(24, top), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
        c.Location = new Point(24, top + 22); c.Size = new Size(510, 28); Controls.Add(c);
    }
    /// <summary>
    /// Any exception thrown by run is caught, and its message is shown in the status label instead
    /// of reaching the UI loop.
    /// </summary>
    Button Make(string text, Action run, int left, int top)
    {
        Button b = new Button { Text = text, Location = new Point(left, top), Size = new Size(235, 40), BackColor = Theme.Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        b.Click += delegate { try { run(); } catch (Exception ex) { state.Text = ex.Message; } };
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Trailing slashes are removed so that paths such as "/auth/login" can be appended without
    /// doubling the slash; anything that is not an absolute URI is rejected.
    /// </summary>
    string BaseUrl()
    {
        string value = (url.Text ?? "").Trim().TrimEnd('/');
        if (!Uri.IsWellFormedUriString(value, UriKind.Absolute)) throw new Exception("Geçerli bir online adres girin.");
        return value;
    }
    void Login()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // DoEvents lets the label repaint before the blocking request, which runs on the UI
        // thread.
        login.Enabled = false; state.Text = "Giriş yapılıyor…"; Application.DoEvents();
        try
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string,object> response = ser.DeserializeObject(PostJson(BaseUrl() + "/auth/login", ser.Serialize(new Dictionary<string,string>{{"username",user.Text.Trim()},{"password",pass.Text}}), null)) as Dictionary<string,object>;
            if (response == null || !response.ContainsKey("token")) throw new Exception("Online giriş yanıtı alınamadı.");
            token = Convert.ToString(response["token"]);
            Dictionary<string,object> loginUser = response["user"] as Dictionary<string,object>;
            string role = loginUser == null ? "" : Convert.ToString(loginUser["role"]);
            list.Clear();
            System.Collections.IList arr = null;
            // A PlatformAdmin gets every company. Any other role gets only its own company, whose
            // id comes from the token's "company" claim and whose name comes from settings, or
            // "Kendi firmam" if that response is not an object.
            if (role == "PlatformAdmin") arr = ser.DeserializeObject(Get(BaseUrl() + "/api/admin/companies", token)) as System.Collections.IList;
            else
            {
                Dictionary<string,object> company = ser.DeserializeObject(Get(BaseUrl() + "/api/company/settings", token)) as Dictionary<string,object>;
                list.Add(new OnlineCompany { Id = CompanyIdFromToken(token), Name = company == null ? "Kendi firmam" : Convert.ToString(company["name"]) });
            }
            if (arr != null) foreach (object o in arr) { Dictionary<string,object> c = o as Dictionary<string,object>; if (c != null) list.Add(new OnlineCompany { Id = Convert.ToString(c["id"]), Name = Convert.ToString(c["name"]) }); }
            // Setting DataSource to null first makes the ComboBox rebind, because the same list
            // instance is reused with new contents.
            companies.DataSource = null; companies.DataSource = list; companies.Enabled = list.Count > 0;
            // The throw comes after binding, so an empty list leaves the combo disabled and sync
            // is never enabled by this call.
            if (list.Count == 0) throw new Exception("Bu hesapta aktarılacak firma bulunamadı.");
            // The company saved in Preferences is preselected when it is present; otherwise the
            // first one is chosen.
            int saved = list.FindIndex(delegate(OnlineCompany x) { return x.Id == Preferences.OnlineCompanyId; });
            companies.SelectedIndex = saved >= 0 ? saved : 0;
            sync.Enabled = true; state.Text = list.Count + " firma bulundu. Hedef firmayı kontrol edip aktarımı başlatın.";
        }
        finally { login.Enabled = true; }
    }
    /// <summary>
    /// After confirmation, the file is uploaded without the live flag. Preferences are saved only
    /// after the upload returns, so a failed upload leaves the earlier settings in place.
    /// </summary>
    void Sync()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (string.IsNullOrEmpty(token) || companies.SelectedItem == null) throw new Exception("Önce online giriş yapın ve firma seçin.");
        if (!File.Exists(dataPath)) throw new Exception("Masaüstü kayıt dosyası bulunamadı: " + dataPath);
        OnlineCompany target = (OnlineCompany)companies.SelectedItem;
        if (MessageBox.Show(this, "'" + target.Name + "' firması canlı sunucuya bağlanacak. Mevcut masaüstü verisi ilk sunucu kaydı olacak. Devam edilsin mi?", "Canlı sunucu bağlantısı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        sync.Enabled = false; state.Text = "Veriler sunucuya aktarılıyor…"; Application.DoEvents();
        try
        {
            string result = Upload(BaseUrl() + "/api/admin/companies/" + target.Id + "/import-desktop", token, dataPath);
            Preferences.SaveOnline(BaseUrl(), target.Id, target.Name); Preferences.SaveOnlineCredentials(user.Text, pass.Text); OnlineLiveSync.UseTls12();
            state.Text = "Canlı bağlantı etkin. " + result;
            MessageBox.Show(this, "Canlı bağlantı etkinleştirildi.\n\nProgram açılışta sunucudaki veriyi alacak ve değişiklikleri sunucuya yazacak.", "Bağlantı tamamlandı");
        }
        finally { sync.Enabled = true; }
    }

    /// <summary>
    /// The JSON body is encoded as UTF-8, with 20-second timeouts. The bearer header is added only
    /// when bearer is non-null, and login passes null.
    /// </summary>
    internal static string PostJson(string target, string json, string bearer)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = data.Length; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
        return Response(request);
    }
    internal static string PutJson(string target, string json, string bearer)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        request.Method = "PUT"; request.ContentType = "application/json"; request.ContentLength = data.Length; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
        return Response(request);
    }
    /// <summary>
    /// The Authorization header is always set, so callers must pass a token.
    /// </summary>
    internal static string Get(string target, string bearer)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        request.Method = "GET"; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        return Response(request);
    }
    /// <summary>
    /// Builds a multipart/form-data body by hand, with a single "desktopData" part named
    /// kayitlar.xml whose file bytes are streamed between the part header and the closing boundary.
    /// A GUID in the boundary keeps it from matching file content, and the timeout is 180 seconds.
    /// </summary>
    internal static string Upload(string target, string bearer, string file)
    {
        string boundary = "----Fenriren" + Guid.NewGuid().ToString("N");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        request.Method = "POST"; request.Timeout = 180000; request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        request.ContentType = "multipart/form-data; boundary=" + boundary;
        using (Stream s = request.GetRequestStream())
        {
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"desktopData\"; filename=\"kayitlar.xml\"\r\nContent-Type: application/xml\r\n\r\n");
            s.Write(head, 0, head.Length);
            using (FileStream f = File.OpenRead(file)) f.CopyTo(s);
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            s.Write(tail, 0, tail.Length);
        }
        return Response(request);
    }
    /// <summary>
    /// Reads the middle, payload segment of the JWT and maps its base64url characters to standard
    /// base64. It then pads the text to a multiple of four; for example, length 10 gets two "=".
    /// The "company" claim must parse as a GUID, and any failure is rethrown with a prefixed
    /// message.
    /// </summary>
    static string CompanyIdFromToken(string jwt)
    {
        try
        {
            string payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            while (payload.Length % 4 != 0) payload += "=";
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            Dictionary<string,object> claims = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string,object>;
            string value = claims == null ? "" : Convert.ToString(claims["company"]);
            Guid parsed; if (!Guid.TryParse(value, out parsed)) throw new Exception("Bu hesap için firma bilgisi bulunamadı.");
            return value;
        }
        catch (Exception ex) { throw new Exception("Online firma bilgisi okunamadı. " + ex.Message); }
    }
    /// <summary>
    /// On a WebException, it reads the error body; if that body is JSON with an "error" field, that
    /// text is used, otherwise the raw body, or the exception message when the body is empty.
    /// </summary>
    static string Response(HttpWebRequest request)
    {
        try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd(); }
        catch (WebException ex)
        {
            string detail = "";
            if (ex.Response != null) using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) detail = reader.ReadToEnd();
            try { Dictionary<string,object> json = new JavaScriptSerializer().DeserializeObject(detail) as Dictionary<string,object>; if (json != null && json.ContainsKey("error")) detail = Convert.ToString(json["error"]); } catch {}
            throw new Exception("Online işlem başarısız. " + (string.IsNullOrEmpty(detail) ? ex.Message : detail));
        }
    }
}
