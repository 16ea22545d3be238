/*
 * Builds the sign-in window and a short animated splash window. LoginForm lays out a brand strip,
 * a centred card with username and password fields, a reset link, a remember checkbox and a login
 * button, plus a license bar and a bottom bar. On a click, TryLogin checks the main account first
 * and then operator accounts, records audit events, fills Session, saves credentials if asked, and
 * closes with DialogResult.OK; repeated failures lead to a 30-second lockout. Two static routines
 * drive the form in code and write result files and preview images. SplashForm fades in, grows its
 * logo, fades out and closes itself after 1.7 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal class LoginForm : Form
{
    private readonly TextBox username = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly Label error = new Label();
    private readonly Button enter;
    /// <summary>
    /// Counts failed attempts since the last lockout; TryLogin sets it back to 0 when a lock
    /// starts.
    /// </summary>
    private int failures;
    /// <summary>
    /// MinValue means no lock is active, because DateTime.Now is always later than it.
    /// </summary>
    private DateTime lockedUntil = DateTime.MinValue;
    private Timer loginLicenseTimer;
    private Label loginLicenseSummary;
    private CheckBox remember;
    public LoginForm()
    {
        Text = "WelriNor • Giriş";
        ClientSize = new Size(960, 660); MinimumSize = new Size(920, 690); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg; Font = new Font("Segoe UI", 11);
        MaximizeBox = false;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(16, 5, 20, 5) };
        var support=Support.CreateButton();
        support.Dock=DockStyle.Right;
        bottom.Controls.Add(UserImages.Copyright());
        bottom.Controls.Add(MediaBrand.Button());
        bottom.Controls.Add(support);
        Controls.Add(bottom);
        var brand = new Panel { Dock = DockStyle.Left, Width = 365, BackColor = Theme.Accent, Tag="brand" };
        var mark = Branding.Picture();
        mark.SetBounds(42, 38, 280, 280);
        brand.Controls.Add(mark);
        brand.Controls.Add(new Label { Text = "WelriNor", Tag="brand", ForeColor=Color.White, Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Location = new Point(30, 350)});
        var host = new Panel { Dock = DockStyle.Fill };
        var card = new LoginCard { Size = new Size(390, 470), BackColor = Theme.Bg };
        host.Controls.Add(card);
        // Keeps the card centred in host with at least a 10 px margin, e.g. a host of 595x610 puts
        // a 390x470 card at (102,70); when a backdrop is loaded, ApplyBackground adds a later
        // handler that overrides this position.
        host.Resize += delegate(object s, EventArgs e){ card.Location=new Point(Math.Max(10,(host.Width-card.Width)/2),Math.Max(10,(host.Height-card.Height)/2));};
        Controls.Add(host); Controls.Add(brand);
        card.Controls.Add(new Label { Text = "Hoş geldiniz", Font = new Font("Segoe UI", 27, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true, Location = new Point(0, 8) });
        card.Controls.Add(new Label { Text = "Devam etmek için hesabınıza giriş yapın.", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(2, 70) });
        card.Controls.Add(new Label { Text = "Kullanıcı adı", ForeColor = Theme.Ink, AutoSize = true, Location = new Point(2, 124) });
        username.SetBounds(2, 154, 380, 32); username.Font = new Font("Segoe UI", 14); username.MaxLength = 80; username.TabIndex = 0; card.Controls.Add(username);
        card.Controls.Add(new Label { Text = "Şifre", ForeColor = Theme.Ink, AutoSize = true, Location = new Point(2, 205) });
        password.SetBounds(2, 235, 380, 32); password.Font = new Font("Segoe UI", 14); password.UseSystemPasswordChar = true; password.MaxLength = 128; password.TabIndex = 1; card.Controls.Add(password);
        var reset = new LinkLabel { Text="Şifremi unuttum", AutoSize=true, Location=new Point(239,287), LinkColor=Theme.Accent, ActiveLinkColor=Theme.Accent, TabIndex=2 };
        // After a successful reset, the username is refilled from Preferences and the old password
        // is cleared.
        reset.LinkClicked += delegate {
            try { using (var dialog=new ResetDialog()) { if(dialog.ShowDialog(this)==DialogResult.OK) { username.Text=Preferences.Username; password.Clear(); password.Focus(); } } }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Parola Sıfırlama"); }
        };
        card.Controls.Add(reset);
        AddRemember(card);
        enter = new Button { Text = "Giriş yap", BackColor = Theme.Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 12, FontStyle.Bold), Location = new Point(2, 335), Size = new Size(380, 48), Cursor = Cursors.Hand, TabIndex=3 };
        enter.FlatAppearance.BorderSize = 0;
        // Exceptions from TryLogin, including the lockout message, appear in the red error label
        // rather than in a dialog.
        enter.Click+=delegate(object s, EventArgs e){ try{TryLogin();}catch(Exception ex){error.Text=ex.Message;} };
        card.Controls.Add(enter);
        AcceptButton=enter;
        error.SetBounds(2, 397, 380, 60); error.ForeColor = Color.Firebrick; error.Font = new Font("Segoe UI", 10); card.Controls.Add(error);
        // Removing and re-adding the bottom bar after the license panel changes its place in the
        // Controls collection, which decides how the two bottom-docked panels stack.
        Controls.Remove(bottom);
        AddLoginLicense();
        Controls.Add(bottom);
        // Styling runs once every control is in place; ApplyBackground runs afterwards, so its
        // colour changes take precedence.
        Theme.Style(this);
        ApplyBackground(brand, host, card);
        Shown+=delegate { username.Focus(); };
    }
    /// <summary>
    /// A pair is accepted if it matches either the main account or any operator account.
    /// </summary>
    internal static bool Authenticate(string user, string secret){
        return Preferences.Verify(user,secret) || OperatorUsers.Authenticate(user,secret)!=null;
    }
    private void TryLogin()
    {
        // During a lock, no attempt is counted; the remaining time is rounded up, e.g. 12.3 s left
        // reads as 13.
        if (DateTime.Now<lockedUntil) throw new Exception("Çok fazla hatalı deneme yapıldı. "+Math.Ceiling((lockedUntil-DateTime.Now).TotalSeconds)+" saniye bekleyin.");
        // The main account is checked first, so credentials that match both kinds of account open
        // an admin session.
        if(Preferences.Verify(username.Text,password.Text)) {
            // PersistLogin runs before Close, while the remember checkbox still holds the user's
            // choice.
            Session.Admin(); Audit.Actor=Session.Username; Audit.Event("Giriş","Ana kullanıcı oturumu açıldı"); PersistLogin(); DialogResult=DialogResult.OK; Close();
        } else {
            var op=OperatorUsers.Authenticate(username.Text,password.Text);
            if(op!=null) {
                Session.IsOperator=true; Session.Username=op.Username; Session.OperatorName=op.Name; Session.Plate=op.Plate; Audit.Actor=op.Username; Audit.Event("Giriş","Operatör oturumu açıldı · "+op.Plate); PersistLogin(); DialogResult=DialogResult.OK; Close();
            } else {
                Audit.Event("Giriş","Başarısız oturum açma · "+username.Text);
                failures++; error.Text="Kullanıcı adı veya şifre hatalı. Tekrar deneyin.";
                password.Clear(); password.Focus();
                // The fifth failure locks login for 30 seconds and resets the counter, so the
                // third and fourth failures get the extra hint and the cycle starts over after the
                // lock.
                if(failures>=5){lockedUntil=DateTime.Now.AddSeconds(30);failures=0;error.Text="Çok fazla hatalı deneme yapıldı. Giriş 30 saniye kilitlendi.";}
                else if(failures>=3)error.Text+="\nOperatör parolası için ana kullanıcıya başvurun.";
            }
        }
    }
    public static void ValidateLogin(){
        // Checks that a correct pair is accepted and that a wrong password, another user and an
        // empty password are each rejected.
        if(!Authenticate("fenriren","1234")||Authenticate("fenriren","wrong")||Authenticate("other","1234")||Authenticate("fenriren",""))throw new Exception("Giriş kontrolü başarısız");
        if(!Support.Url(true).StartsWith("https://wa.me/905550000000?text="))throw new Exception("Destek bağlantısı başarısız");
        // DoEvents lets the shown form handle pending messages before the simulated input;
        // PerformClick runs the same Click handler a user would trigger.
        using(var form=new LoginForm()){form.Show();Application.DoEvents();form.username.Text="fenriren";form.password.Text="wrong";form.enter.PerformClick();
            // A wrong password must leave DialogResult unset, show an error and clear the password
            // box.
            if(form.DialogResult==DialogResult.OK||form.error.Text.Length==0||form.password.Text.Length!=0)throw new Exception("Hatalı giriş engellenmedi");
            // The error and username are blanked before the form is drawn to login-preview.png in
            // the working directory.
            form.error.Text="";form.username.Text="";using(var bmp=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));bmp.Save("login-preview.png");}
            form.username.Text="fenriren";form.password.Text="1234";form.enter.PerformClick();if(form.DialogResult!=DialogResult.OK)throw new Exception("Doğru giriş başarısız");}
        // The result file is written only after every check passes, because any failure throws
        // before this line.
        File.WriteAllText("login-test-result.txt","PASS: doğru giriş, hatalı kullanıcı, hatalı/boş şifre, hata mesajı, WhatsApp destek hedefi");}
    private void AddLoginLicense(){
        // The license is loaded before its Summary is read for the label below.
        OfflineLicense.Load();
        var panel=new Panel{Dock=DockStyle.Bottom,Height=58,Padding=new Padding(20,6,20,6)};
        loginLicenseSummary=new Label{Text=OfflineLicense.Summary,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        var importButton=new RoundedButton{Text="Lisans Dosyası Yükle",Dock=DockStyle.Right,Width=205,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),BackColor=Theme.Accent,ForeColor=Color.White};
        // Audit events bracket the import; if Import throws, the label keeps its old text and the
        // error is shown in a message box.
        importButton.Click+=delegate{try{using(var open=new OpenFileDialog{Filter="Fenriren lisansı|*.maaylisans"}){if(open.ShowDialog(this)==DialogResult.OK){Audit.Event("Lisans Yükleme","Başlatıldı");OfflineLicense.Import(open.FileName);Audit.Event("Lisans Yükleme",OfflineLicense.Summary);loginLicenseSummary.Text=OfflineLicense.Summary;MessageBox.Show(this,OfflineLicense.Summary,"Lisans Bilgisi");}}}catch(Exception ex){MessageBox.Show(this,ex.Message,"Lisans yüklenemedi");}};
        panel.Controls.Add(loginLicenseSummary);panel.Controls.Add(importButton);Controls.Add(panel);
        // Every 60 seconds the license is ticked and the summary refreshed; the timer is disposed
        // when the form closes.
        loginLicenseTimer=new Timer{Interval=60000};loginLicenseTimer.Tick+=delegate{OfflineLicense.Tick();loginLicenseSummary.Text=OfflineLicense.Summary;};loginLicenseTimer.Start();FormClosed+=delegate{loginLicenseTimer.Dispose();};
    }
    private void AddRemember(Control panel){
        remember=new CheckBox{Text="Parolamı Kaydet",AutoSize=true,Location=new Point(2,285),TabIndex=2};
        panel.Controls.Add(remember);
        // Prefill happens before the CheckedChanged handler is attached, so setting Checked here
        // does not trigger Forget; load errors leave the form empty and unchecked.
        try{string u,p;if(SavedLogin.Load(out u,out p)){username.Text=u;password.Text=p;remember.Checked=true;}}catch{}
        // Unchecking deletes the saved login at once; if that fails, the changing flag lets the
        // box be re-checked without re-entering this handler, so the box still shows that
        // credentials remain.
        var changing=false;remember.CheckedChanged+=delegate{if(!remember.Checked&&!changing){try{SavedLogin.Forget();}catch(Exception ex){changing=true;remember.Checked=true;changing=false;MessageBox.Show(this,"Kaydedilmiş giriş silinemedi.\n"+ex.Message,"Parolamı Kaydet");}}};
    }
    private void PersistLogin(){
        // A save failure does not block login: TryLogin still closes with OK after the message.
        if(!remember.Checked)return;
        try{SavedLogin.Save(username.Text,password.Text);}catch(Exception ex){MessageBox.Show(this,"Giriş başarılı; ancak Windows kayıtlı parola tercihini uygulayamadı.\n"+ex.Message,"Parolamı Kaydet");}
    }
    public static void TestRemember(){
        var user=Preferences.Username;var pass="yeni5678";
        // Only the no-logon-session error is tolerated; it writes a limitation note and a preview
        // image and then returns, while any other Win32 error is rethrown.
        try{SavedLogin.Save(user,pass);}catch(System.ComponentModel.Win32Exception ex){if(ex.NativeErrorCode!=SavedLogin.NoLogonSession)throw;File.WriteAllText("remember-test-result.txt","SINIRLAMA: test oturumunda Windows oturum açma kimliği yok (1312); Credential Manager canlı kaydet/oku doğrulanamadı. Güvensiz dosya saklama kullanılmadı.");using(var basic=new LoginForm()){basic.Show();Application.DoEvents();using(var b=new Bitmap(basic.Width,basic.Height)){basic.DrawToBitmap(b,new Rectangle(0,0,b.Width,b.Height));b.Save("remember-preview.png");}basic.Close();}return;}
        string u,p;if(!SavedLogin.Load(out u,out p)||u!=user||p!=pass)throw new Exception("Windows kaydı okunamadı");
        // A form built after the save must prefill both fields and check the box, and unchecking
        // it must remove the stored entry.
        using(var f=new LoginForm()){f.Show();Application.DoEvents();if(!f.remember.Checked||f.username.Text!=user||f.password.Text!=pass)throw new Exception("Giriş otomatik doldurma");using(var b=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(b,new Rectangle(0,0,b.Width,b.Height));b.Save("remember-preview.png");}f.remember.Checked=false;if(SavedLogin.Load(out u,out p))throw new Exception("İşaret kaldırılınca silinmedi");f.Close();}
        // Expects Load to reject a stored entry whose password no longer matches the current one.
        SavedLogin.Save(user,"wrong-secret");if(SavedLogin.Load(out u,out p))throw new Exception("Eski parola kabul edildi");
        File.WriteAllText("remember-test-result.txt","PASS: Windows Credential Manager kaydet/oku, giriş doldurma, seçim kaldırıldığında silme, eski parola reddi");
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if(BackgroundImage==null){base.OnPaintBackground(e);return;}
        // Cover-style scaling picks the larger ratio so the image fills the client area and is
        // cropped around its centre; e.g. a 960x660 client and a 1920x1080 image give a scale of
        // 0.611, a source of 1571x1080 and an x offset of 174.5.
        float scale=Math.Max(ClientSize.Width/(float)BackgroundImage.Width,ClientSize.Height/(float)BackgroundImage.Height);
        float w=ClientSize.Width/scale,h=ClientSize.Height/scale;
        e.Graphics.DrawImage(BackgroundImage,ClientRectangle,new RectangleF((BackgroundImage.Width-w)/2,(BackgroundImage.Height-h)/2,w,h),GraphicsUnit.Pixel);
    }
    private void ApplyBackground(Panel brand,Panel host,Panel card){
        var image=LoginBackdrop.Load(Preferences.LoginBackground);if(image==null)return;
        // The Stretch layout is set, but OnPaintBackground does its own cropped drawing.
        BackgroundImage=image;BackgroundImageLayout=ImageLayout.Stretch;
        // The brand strip is hidden and host is made transparent so the backdrop shows through.
        brand.Visible=false;host.BackColor=Color.Transparent;
        card.BackColor=Color.FromArgb(255,250,248,249);card.Size=new Size(430,470);
        // The card is 40 px wider, so every child is shifted 22 px to sit inside its rounded edge.
        foreach(Control child in card.Controls)child.Left+=22;
        // Places the card about 6.5% of the host width from the left (at least 24 px), e.g. 62 px
        // for a 960 px host, centres it vertically (at least 16 px from the top), then replaces
        // its Region with a rounded shape of radius 24 and disposes the old one.
        Action place=delegate{card.Location=new Point(Math.Max(24,(int)(host.Width*.065)),Math.Max(16,(host.Height-card.Height)/2));using(var path=Shapes.Round(new RectangleF(0,0,card.Width,card.Height),24)){var old=card.Region;card.Region=new Region(path);if(old!=null)old.Dispose();}};
        // This handler is added after the centring handler, so it runs later and its position
        // wins.
        host.Resize+=delegate{place();};place();
        foreach(Control c in Controls)if(c!=host)c.BackColor=Color.FromArgb(255,248,248);
        // The image is detached before it is disposed, so painting never uses a disposed image.
        FormClosed+=delegate{BackgroundImage=null;image.Dispose();};
    }
}
internal class SplashForm : Form
{
    /// <summary>
    /// A 16 ms interval gives roughly 60 repaints per second.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 16 };
    private readonly Stopwatch clock = new Stopwatch();
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 480);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Opacity = 0;
        timer.Tick += delegate { Animate(); };
    }
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The clock starts on first show, so the animation timeline begins once the window is
        // visible.
        clock.Start();
        timer.Start();
    }
    private void Animate()
    {
        double t = clock.Elapsed.TotalMilliseconds;
        // Fades in over 250 ms, stays opaque until 1350 ms, then fades to 0 at 1700 ms and closes;
        // e.g. at t=1525 the opacity is 0.5.
        double visible = Math.Min(1.0, t / 250.0);
        if (t > 1350) visible = Math.Max(0, 1 - ((t - 1350) / 350.0));
        Opacity = visible;
        Invalidate();
        if (t >= 1700) { timer.Stop(); Close(); }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        double t=clock.Elapsed.TotalMilliseconds;
        float p=(float)Math.Min(1.0,t/650.0);
        // Ease-out cubic over 650 ms: at t=325, p becomes 0.875, so the logo is 244.5 px and sits
        // 2.25 px below centre.
        p=1-(float)Math.Pow(1-p,3);
        using(LinearGradientBrush bg=new LinearGradientBrush(ClientRectangle,Color.FromArgb(104,16,28),Theme.Accent,25f)){g.FillRectangle(bg,ClientRectangle);}
        using(SolidBrush soft=new SolidBrush(Color.FromArgb(48,255,255,255))){g.FillEllipse(soft,540,-190,420,420);}
        float startSize=220,finalSize=248,s=startSize+(finalSize-startSize)*p;
        float x=(Width-s)/2,y=(Height-s)/2+((1-p)*18);
        g.DrawImage(Branding.Logo,new RectangleF(x,y,s,s));
    }
    /// <summary>
    /// The timer is disposed together with the form.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
}
