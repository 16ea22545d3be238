/*
 * Records an operator's daily work reports and expense reports in a local XML data set, and
 * provides the form operators use to submit them. OperatorForm gathers company, place, work text,
 * start and end times and a photo. It turns the time range into billed hours through OperatorWork,
 * reloads the data set through OperatorData, appends a row and saves it. Each save goes through
 * Audit.Write and is then queued for online push. While the form is open, a timer pulls the latest
 * online data every five seconds.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class OperatorData
{
    /// <summary>
    /// Adds the work-report and expense-report tables. Columns added without a type are strings.
    /// Baslangic and Bitis default to "" and Okundu to false, and Kimlik is the primary key of each
    /// table, so duplicate ids are rejected on add.
    /// </summary>
    public static void Schema(DataSet d)
    {
        var r = d.Tables.Add("OperatorBildirimleri");
        string[] fields = { "Kimlik", "OperatorKullanici", "OperatorAd", "Plaka", "Firma", "Yer", "YapilanIs", "Gorsel", "Durum", "IsKimlik" };
        foreach (var f in fields) r.Columns.Add(f);
        r.Columns.Add("Tarih", typeof(DateTime)); r.Columns.Add("Saat", typeof(decimal)); r.Columns.Add("KayitZamani", typeof(DateTime)); r.Columns.Add("Baslangic").DefaultValue = "";
        r.Columns.Add("Bitis").DefaultValue = ""; r.Columns.Add("Okundu", typeof(bool)).DefaultValue=false; r.PrimaryKey = new[] { r.Columns["Kimlik"] };
        var e = d.Tables.Add("OperatorGiderBildirimleri"); fields = new[] { "Kimlik", "OperatorKullanici", "OperatorAd", "Plaka", "Tür", "Açıklama", "Gorsel", "Durum" };
        foreach (var f in fields) e.Columns.Add(f); e.Columns.Add("Tarih", typeof(DateTime)); e.Columns.Add("Tutar", typeof(decimal)); e.Columns.Add("KayitZamani", typeof(DateTime)); e.PrimaryKey = new[] { e.Columns["Kimlik"] };
    }

    static string folder;
    /// <summary>
    /// Returns AppMode.DataFolder while no folder has been set, and again after it is set back to
    /// null.
    /// </summary>
    public static string Folder
    {
        get { return folder ?? AppMode.DataFolder; }
        set { folder = value; }
    }

    public static DataSet Load()
    {
        // The folder is created before reading, so the later save has somewhere to write.
        // IgnoreSchema reads the file into the tables that Store.Schema defines, and XML data that
        // does not fit them is dropped. A missing file gives an empty data set, and
        // Accounts.Migrate still runs on it.
        Directory.CreateDirectory(Folder); var d = Store.Schema(); var path = Path.Combine(Folder, "kayitlar.xml");
        if (File.Exists(path)) d.ReadXml(path, XmlReadMode.IgnoreSchema);
        Accounts.Migrate(d); return d;
    }

    public static void Save(DataSet d, string detail)
    {
        // The whole data set is written with its schema, through the audit wrapper that hands the
        // delegate a path to write to. The push is queued only after that call returns.
        var path = Path.Combine(Folder, "kayitlar.xml"); Audit.Write(path,tmp=>d.WriteXml(tmp,XmlWriteMode.WriteSchema),"Operatör Bildirimi",detail); OnlineLiveSync.QueuePush(path);
    }
}

internal static class OperatorWork
{
    /// <summary>
    /// Takes "HH:mm" text within one day, so an overnight range such as 22:00 to 06:00, or equal
    /// times, throws instead of wrapping past midnight.
    /// </summary>
    public static decimal Hours(string start, string finish)
    {
        var s = TimeSpan.Parse(start); var f = TimeSpan.Parse(finish);
        if (f <= s) throw new Exception("Bitiş saati başlangıç saatinden sonra olmalı.");
        return (decimal)(f - s).TotalHours;
    }

    public static decimal Billing(decimal exact)
    {
        // Rounds to the nearest half hour, with a floor of half an hour. For example, 7.25 h
        // becomes 14.5, which rounds away from zero to 15 and gives 7.5. 7.1 h becomes 14.2, which
        // rounds to 14 and gives 7.0. 0.2 h rounds to 0 and is raised to 0.5.
        return Math.Max(0.5M, Math.Round(exact * 2M, MidpointRounding.AwayFromZero) / 2M);
    }

    public static TimeSpan Time(object value)
    {
        // Text that is null or cannot be parsed yields TimeSpan.Zero instead of throwing.
        TimeSpan t; return TimeSpan.TryParse(Convert.ToString(value), out t) ? t : TimeSpan.Zero;
    }

    public static string TimeText(object value)
    {
        // Text that cannot be parsed shows as "--:--".
        TimeSpan t; return TimeSpan.TryParse(Convert.ToString(value), out t) ? t.ToString(@"hh\:mm") : "--:--";
    }
}

/// <summary>
/// The report form. Its fields are reset after each successful submission, so one window can send
/// several reports.
/// </summary>
internal class OperatorForm : Form
{
    TextBox company, place, work; DateTimePicker startTime, endTime; Label duration; ImagePicker image;

    public OperatorForm()
    {
        company = new TextBox(); place = new TextBox(); work = new TextBox(); startTime = new DateTimePicker(); endTime = new DateTimePicker(); duration = new Label(); image = new ImagePicker();
        Text = "Günlük Çalışma Bildirimi · WelriNor"; Size = new Size(850, 810); MinimumSize = new Size(760,720); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 11F); BackColor = Theme.Bg;
        var head = new Panel { Dock = DockStyle.Top, Height = 110, Tag = "brand", Padding = new Padding(28, 18, 20, 10) };
        head.Controls.Add(new Label { Text = "Günlük Çalışma Bildirimi", Tag = "brand", ForeColor = Theme.Contrast, Font = new Font("Segoe UI", 23F, FontStyle.Bold), Dock = DockStyle.Top, Height = 43 });
        head.Controls.Add(new Label { Text = Session.OperatorName + "  ·  " + Session.Plate + "  ·  " + DateTime.Today.ToString("dd.MM.yyyy"), Tag = "brand", ForeColor = Theme.Contrast, Dock = DockStyle.Bottom, Height = 32 });

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(34, 25, 34, 20), AutoScroll = true };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The panel has two columns and fills cell by cell. Each call adds a bold label on the
        // left and the docked input on the right, so the order of calls sets the row order.
        Action<string, Control> add = (label, input) => { panel.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 11, 0, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold) }); input.Dock = DockStyle.Top; input.Margin = new Padding(0, 7, 0, 9); panel.Controls.Add(input); };
        company.MaxLength=160; place.MaxLength=180; work.MaxLength=250; work.Multiline=true; work.Height=70; BusinessText.Attach(company); BusinessText.Attach(place); BusinessText.Attach(work);
        foreach (var p in new[] { startTime, endTime }) { p.Format=DateTimePickerFormat.Custom; p.CustomFormat="HH:mm"; p.ShowUpDown=true; }
        // Only the time of day is used later, so the date part of these defaults does not matter.
        startTime.Value=DateTime.Today.AddHours(8); endTime.Value=DateTime.Today.AddHours(17);
        startTime.ValueChanged += (s, e) => UpdateDuration(); endTime.ValueChanged += (s, e) => UpdateDuration(); duration.AutoSize=true; duration.Font=new Font("Segoe UI", 10, FontStyle.Bold); duration.ForeColor=Theme.Accent; duration.Padding=new Padding(0,8,0,8);
        // The duration row is added by hand rather than through add, so the label keeps its auto
        // size instead of being docked.
        add("Çalışılan Firma", company); add("Çalışma Yeri", place); add("Yapılan İş", work); add("Başlangıç Saati", startTime); add("Bitiş Saati", endTime); panel.Controls.Add(new Label{Text="Toplam Çalışma",AutoSize=true,Padding=new Padding(0,9,0,0),Font=new Font("Segoe UI",10,FontStyle.Bold)}); panel.Controls.Add(duration); add("Çalışma Formu Fotoğrafı", image);

        var send=new RoundedButton{Text="Bildirimi Gönder",MenuIcon=11,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(12,0,0,0),AutoSize=false,Height=48,Dock=DockStyle.Top,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",11,FontStyle.Bold)};
        // The empty Label fills the left cell, so the button sits in the input column. Any
        // exception from Submit, including a validation or time-range error, is shown as a
        // message.
        send.Click+=(s,e)=>{try{Submit();}catch(Exception ex){MessageBox.Show(ex.Message,"Bildirim Gönderilemedi");}}; panel.Controls.Add(new Label()); panel.Controls.Add(send);
        var expense=new RoundedButton{Text="Gider Bildir",MenuIcon=14,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(12,0,0,0),AutoSize=false,Height=46,Dock=DockStyle.Top,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold)}; expense.Click+=(s,e)=>ShowExpenseSubmission(); panel.Controls.Add(new Label()); panel.Controls.Add(expense);
        Controls.Add(panel); Controls.Add(head); Theme.Style(this);UpdateDuration();
        // The timer starts only once the form is shown. On close it is stopped and disposed, and a
        // failure while writing the closing audit event is ignored so closing still completes.
        syncTimer=new System.Windows.Forms.Timer{Interval=5000};syncTimer.Tick+=(s,e)=>OnlineLiveSync.FetchLatest(null);Shown+=(s,e)=>syncTimer.Start();FormClosed+=(s,e)=>{syncTimer.Stop();syncTimer.Dispose();try{Audit.Event("Oturum","Operatör uygulaması kapatıldı");}catch{}};}
    System.Windows.Forms.Timer syncTimer;

    decimal Hours()
    {
        // Billed hours for the chosen times, built from their "HH:mm" text. An invalid range
        // throws from OperatorWork.Hours.
        return OperatorWork.Billing(OperatorWork.Hours(startTime.Value.ToString("HH:mm"),endTime.Value.ToString("HH:mm")));
    }

    void UpdateDuration()
    {
        // Shows the billed time as hours and minutes. For example, 08:00 to 12:20 is 4.33 h,
        // billed as 4.5, which is 270 minutes and reads "4 Saat 30 Dakika". When finish is not
        // after start, the catch shows a red prompt instead.
        try{var h=Hours();var minutes=(int)Math.Round(h*60m);duration.Text=(minutes/60)+" Saat"+(minutes%60==0?"":" "+(minutes%60)+" Dakika");duration.ForeColor=Theme.Accent;}
        catch{duration.Text="Geçerli saat aralığı seçin";duration.ForeColor=Color.Firebrick;}
    }

    void Submit()
    {
        // Checked before any validation or loading, so without write permission nothing is read or
        // written.
        OfflineLicense.RequireWrite();
        if (string.IsNullOrWhiteSpace(company.Text) || string.IsNullOrWhiteSpace(place.Text) || string.IsNullOrWhiteSpace(work.Text) || string.IsNullOrWhiteSpace(image.Data)) throw new Exception("Firma, çalışma yeri, yapılan iş ve çalışma formu fotoğrafını doldurun.");
        // Data is reloaded from disk on each submission, so the new row is added to the latest
        // saved state. The operator's plate must exist as a key in the Makineler table.
        var h = Hours(); var d = OperatorData.Load(); if (d.Tables["Makineler"].Rows.Find(Session.Plate)==null) throw new Exception("Hesabınıza bağlı makine bulunamadı. Yöneticiye başvurun."); var r = d.Tables["OperatorBildirimleri"].NewRow();
        // New reports start as "Bekliyor", unread and with an empty IsKimlik. Saat holds the
        // billed hours, not the exact span.
        r["Kimlik"] = Guid.NewGuid().ToString(); r["OperatorKullanici"]=Session.Username; r["OperatorAd"]=Session.OperatorName; r["Plaka"]=Session.Plate; r["Firma"]=BusinessText.Upper(company.Text.Trim()); r["Yer"]=BusinessText.Upper(place.Text.Trim()); r["YapilanIs"]=BusinessText.Upper(work.Text.Trim()); r["Gorsel"]=image.Data; r["Durum"]="Bekliyor"; r["IsKimlik"]=""; r["Tarih"] = DateTime.Today; r["Saat"] = h; r["KayitZamani"] = DateTime.Now; r["Baslangic"]=startTime.Value.ToString("HH:mm"); r["Bitis"]=endTime.Value.ToString("HH:mm"); r["Okundu"]=false; r["Güncelleme Zamanı"] = DateTime.UtcNow;
        d.Tables["OperatorBildirimleri"].Rows.Add(r); OperatorData.Save(d,"Yeni bildirim: "+r["Kimlik"]+" · "+Session.Username+" · "+Session.Plate+" · "+startTime.Value.ToString("HH:mm")+"-"+endTime.Value.ToString("HH:mm"));
        // Reset only after the save, so a failed submission keeps what the operator typed.
        company.Clear(); place.Clear(); work.Clear(); startTime.Value=DateTime.Today.AddHours(8); endTime.Value=DateTime.Today.AddHours(17); image.Data = "";
        MessageBox.Show("Çalışma bildiriminiz yöneticiye gönderildi.", "Bildirim Kaydedildi");
    }

    void ShowExpenseSubmission()
    {
        using (var f = new Form { Text="Gider Bildirimi", ClientSize=new Size(640,690), StartPosition=FormStartPosition.CenterParent, Font=Font, BackColor=Theme.Bg })
        {
        // The DropDown style lets the operator type an expense type that is not in the list.
        // Amount accepts up to one billion with two decimals.
        var date=new DateTimePicker{Format=DateTimePickerFormat.Short};var plate=new TextBox{Text=Session.Plate};var type=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown};type.Items.AddRange(new object[]{"Yakıt","Bakım","Tamir","Yol","Diğer"});type.Text="Yakıt";var amount=new NumericUpDown{Maximum=1000000000,DecimalPlaces=2,ThousandsSeparator=true};var description=new TextBox{Multiline=true,Height=65};var receipt=new ImagePicker{Dock=DockStyle.Top,Height=130};
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(24),AutoScroll=true};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,155));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));Action<string,Control>add=(label,c)=>{panel.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new Padding(0,9,0,0),Font=new Font("Segoe UI",10,FontStyle.Bold)});c.Dock=DockStyle.Top;c.Margin=new Padding(0,4,0,10);panel.Controls.Add(c);};
        // A zero amount is rejected, as is any blank plate, type or receipt. The plate is
        // uppercased with Turkish culture, so "i" becomes "İ". The dialog closes only after a
        // successful save and otherwise stays open with the error shown.
        add("Tarih",date);add("Plaka (serbest)",plate);add("Gider türü",type);add("Tutar",amount);add("Açıklama",description);add("Fiş / belge fotoğrafı",receipt);var send=new RoundedButton{Text="Gider Bildirimini Gönder",Height=48,Dock=DockStyle.Top,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold)};send.Click+=(s,e)=>{try{OfflineLicense.RequireWrite();if(string.IsNullOrWhiteSpace(plate.Text)||string.IsNullOrWhiteSpace(type.Text)||amount.Value<=0||string.IsNullOrWhiteSpace(receipt.Data))throw new Exception("Plaka, gider türü, tutar ve fiş fotoğrafını doldurun.");var d=OperatorData.Load();var r=d.Tables["OperatorGiderBildirimleri"].NewRow();r["Kimlik"]=Guid.NewGuid().ToString();r["Tarih"]=date.Value.Date;r["Plaka"]=plate.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"));r["Tür"]=type.Text.Trim();r["OperatorKullanici"]=Session.Username;r["OperatorAd"]=Session.OperatorName;r["Açıklama"]=description.Text.Trim();r["Tutar"]=amount.Value;r["Gorsel"]=receipt.Data;r["Durum"]="Bekliyor";r["KayitZamani"]=DateTime.Now;r["Güncelleme Zamanı"]=DateTime.UtcNow;d.Tables["OperatorGiderBildirimleri"].Rows.Add(r);OperatorData.Save(d,"Operatör gider bildirimi · "+Session.Username+" · "+r["Plaka"]);MessageBox.Show("Fotoğraflı gider bildirimi firma yöneticisine gönderildi.");f.Close();}catch(Exception ex){MessageBox.Show(ex.Message,"Gider Gönderilemedi");}};
        panel.Controls.Add(new Label());panel.Controls.Add(send);f.Controls.Add(panel);Theme.Style(f);f.ShowDialog(this);
        }
    }
}
