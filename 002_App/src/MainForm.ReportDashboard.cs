/*
 * Builds and refreshes a report tab that totals income, expenses, profit, collected and
 * outstanding amounts and draws a trend chart and an expense-type breakdown, then adds self-check
 * routines and payment dialogs. BuildReportDashboard creates the layout once and stores the
 * summary cards, period label and both charts in fields. UpdateReportDashboard does nothing until
 * those fields exist, then fills them from a summary table and from the work and expense tables,
 * filtered by the plate and date controls. The Validate methods drive the real controls, compare
 * chart totals with table totals, throw on any mismatch and write PASS text files and preview
 * images. The payment dialogs read and save Preferences, and ChoosePaymentAccount builds its
 * choices from those saved values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

partial class MainForm:Form{
  void BuildReportDashboard(TabPage page,Control filters){
    Panel outer=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
    // The 760-pixel minimum width keeps the stacked rows from shrinking on a narrow tab, and the
    // AutoScroll panel around the layout lets the user scroll to see them.
    TableLayoutPanel layout=new TableLayoutPanel{
      Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(10),
      MinimumSize=new Size(760,0)};
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    outer.Controls.Add(layout);page.Controls.Add(outer);
    Panel title=new Panel{Dock=DockStyle.Fill};
    title.Controls.Add(new Label{Text="Gelir / Gider Özeti",
      Font=new Font("Segoe UI",23,FontStyle.Bold),AutoSize=true,Location=new Point(0,0)});
    reportPeriod=new Label{AutoSize=true,Location=new Point(3,45),Font=new Font("Segoe UI",9)};
    title.Controls.Add(reportPeriod);
    // Rows are stacked top to bottom in the order AddReportRow is called, each with a fixed height
    // in pixels.
    AddReportRow(layout,title,78);
    filters.Dock=DockStyle.Fill;AddReportRow(layout,filters,62);

    TableLayoutPanel summary=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5};
    // The five cards follow the same order as the column names in UpdateReportDashboard, which
    // fills card i from column i, so both lists must be reordered together.
    reportAmounts=new ReportAmount[5];
    string[]names={"TOPLAM GELİR","TOPLAM GİDER","KÂR / ZARAR","TAHSİL EDİLEN","TAHSİL EDİLECEK"};
    for(int i=0;i<5;i++){
      summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
      reportAmounts[i]=new ReportAmount{Caption=names[i],Primary=i==0};
      summary.Controls.Add(reportAmounts[i]);
    }
    AddReportRow(layout,summary,112);

    TableLayoutPanel charts=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
    charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));
    charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
    trend=new ReportVisual{Title="Gelir ve Gider Eğilimi"};
    distribution=new ReportVisual{Title="Gider Dağılımı",
      Subtitle="Gider türlerine göre seçili dönem",Distribution=true};
    charts.Controls.Add(trend);charts.Controls.Add(distribution);
    AddReportRow(layout,charts,265);

    Panel sectionPanel=new Panel{Dock=DockStyle.Fill};
    Label section=new Label{Text="Makine Bazında Finansal Durum",Font=new Font("Segoe UI",12,FontStyle.Bold),
      AutoSize=true,Location=new Point(2,16)};
    // Both buttons read report.DataSource when clicked, not when built, so they always export or
    // print the table currently bound to the grid.
    Button export=Button("Raporu Dışa Aktar",()=>Export((DataTable)report.DataSource));
    export.Dock=DockStyle.Right;
    Button print=Button("Yazdır",()=>PrintTable((DataTable)report.DataSource,"Gelir / Gider Özeti",
      reportPeriod.Text));
    print.Dock=DockStyle.Right;
    sectionPanel.Controls.Add(section);sectionPanel.Controls.Add(export);sectionPanel.Controls.Add(print);
    AddReportRow(layout,sectionPanel,56);AddReportRow(layout,report,240);
    Label note=new Label{Text="Gelir, gider, kâr, tahsil edilen ve tahsil edilecek tutarlar tüm ekranlarda aynı tarih aralığı ve aynı hesaplama yöntemiyle gösterilir.",
      Dock=DockStyle.Fill,Font=new Font("Segoe UI",9),Padding=new Padding(2,8,0,0)};
    AddReportRow(layout,note,42);
    // Runs after every rebind, so the renamed header and the N2 number format are applied again
    // whenever the grid regenerates its columns.
    report.DataBindingComplete+=delegate{
      if(report.Columns.Contains("Tahsilat"))report.Columns["Tahsilat"].HeaderText="Tahsil Edilen";
      foreach(DataGridViewColumn c in report.Columns)if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N2";
    };
    report.CellFormatting+=delegate(object s,DataGridViewCellFormattingEventArgs e){
      // A RowIndex of -1 is the header row; other columns and cells that do not hold a decimal,
      // such as empty ones, keep their default style.
      if(e.RowIndex<0 || report.Columns[e.ColumnIndex].Name!="Kâr / zarar" || !(e.Value is decimal))return;
      e.CellStyle.ForeColor=MachineCard.ProfitColor((decimal)e.Value);
      // Matching the selection colour keeps the profit or loss colour visible while a row is
      // selected.
      e.CellStyle.SelectionForeColor=e.CellStyle.ForeColor;
    };
  }
  static void AddReportRow(TableLayoutPanel layout,Control c,int height){
    // RowCount++ returns the old count, which is the zero-based index of the row being appended,
    // so each call adds exactly one new row at the bottom.
    int row=layout.RowCount++;layout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
    layout.Controls.Add(c,0,row);
  }
  void UpdateReportDashboard(DataTable table){
    // Returns early if the dashboard has not been built yet, because the cards and charts are
    // created only in BuildReportDashboard.
    if(reportAmounts==null)return;
    string[]labels={"Gelir","Gider","Kâr / zarar","Tahsilat","Alacak"};
    for(int i=0;i<5;i++){
      decimal value=Program.Sum(table,labels[i]);
      reportAmounts[i].Value=Theme.Money(value);
      // Only the profit card, index 2, is coloured by its sign; the others use the normal ink
      // colour.
      reportAmounts[i].AmountColor=i==2?MachineCard.ProfitColor(value):Theme.Ink;
      reportAmounts[i].Invalidate();
    }
    // When the range is reversed, the period text is replaced by a warning. The charts are still
    // rebuilt, and the date filter below then matches no rows.
    bool impossible=!all.Checked && start.Value.Date>end.Value.Date;
    reportPeriod.Text=impossible
      ? "Başlangıç tarihi bitiş tarihinden sonra olamaz."
      : plate.Text+"  ·  "+(all.Checked
      ? "Tüm Tarihler"
      : start.Value.ToString("dd.MM.yyyy")+" – "+end.Value.ToString("dd.MM.yyyy"));
    reportPeriod.ForeColor=impossible?Color.Firebrick:Theme.Muted;
    // Plate index 0 means all machines. The dates are compared against the date parts of the
    // pickers, with both ends included.
    Func<DataRow,bool>include=r=>(plate.SelectedIndex==0||(string)r["Plaka"]==plate.Text)
      && (all.Checked||((DateTime)r["Tarih"]>=start.Value.Date && (DateTime)r["Tarih"]<=end.Value.Date));
    DataRow[]worksRows=db.Tables["\u0130\u015fler"].Rows.Cast<DataRow>().Where(include).ToArray();
    DataRow[]expenseRows=db.Tables["Giderler"].Rows.Cast<DataRow>().Where(include).ToArray();
    DateTime[] dates=worksRows.Concat(expenseRows).Select(r=>(DateTime)r["Tarih"]).ToArray();
    // With all dates selected, the chart spans the first to the last matching row, or only today
    // when nothing matches.
    DateTime first=all.Checked? dates.Length==0?DateTime.Today:dates.Min():start.Value.Date;
    DateTime last=all.Checked? dates.Length==0?DateTime.Today:dates.Max():end.Value.Date;
    // Only the start is moved to the first of its month, so the month count below includes both
    // end months.
    first=new DateTime(first.Year,first.Month,1);
    // Example: first 1 Jan 2023 and last 10 Mar 2024 give 12+3-1+1 = 15 months. Math.Max keeps at
    // least one month when last falls before first, as in a reversed range.
    int months=Math.Max(1,(last.Year-first.Year)*12+last.Month-first.Month+1);
    // per is the number of months in each bucket, which keeps the chart at six buckets or fewer.
    // For 15 months, per = ceil(2.5) = 3 and buckets = ceil(15/3) = 5; for 4 months, per = 1 and
    // buckets = 4.
    int per=(int)Math.Ceiling(months/6.0),buckets=(int)Math.Ceiling((double)months/per);
    trend.Labels=new string[buckets];trend.Income=new decimal[buckets];trend.Costs=new decimal[buckets];
    for(int i=0;i<buckets;i++){
      DateTime from=first.AddMonths(i*per);
      // The left side is the zero-based month index of from plus per. Once it reaches year 10000,
      // AddMonths would throw, so DateTime.MaxValue serves as an open upper bound instead.
      DateTime to=(from.Year-1)*12+from.Month-1+per>=9999*12?DateTime.MaxValue:from.AddMonths(per);
      trend.Labels[i]=per==1?from.ToString("MMM yy"):from.ToString("MM/yy");
      // Buckets are half-open, from inclusive and to exclusive, so a row dated on a bucket
      // boundary is counted only once.
      trend.Income[i]=worksRows.Where(r=>(DateTime)r["Tarih"]>=from && (DateTime)r["Tarih"]<to)
        .Sum(r=>(decimal)r["Gelir"]);
      trend.Costs[i]=expenseRows.Where(r=>(DateTime)r["Tarih"]>=from && (DateTime)r["Tarih"]<to)
        .Sum(r=>(decimal)r["Tutar"]);
    }
    trend.Subtitle=per==1?"Aylık toplamlar · TL":per+" aylık dönem toplamları · TL";
    // Groups expenses by type, drops types whose total is zero or negative, and sorts the rest
    // from largest to smallest.
    var groups=expenseRows.GroupBy(r=>(string)r["Tür"])
      .Select(g=>new { Label=g.Key,Value=g.Sum(r=>(decimal)r["Tutar"])})
      .Where(g=>g.Value>0).OrderByDescending(g=>g.Value).ToArray();
    // Keeps the four largest types. With six types, the last two are summed into one "Diğer
    // Türler" slice, giving five slices.
    distribution.Labels=groups.Take(4).Select(g=>g.Label).ToArray();
    distribution.Costs=groups.Take(4).Select(g=>g.Value).ToArray();
    if(groups.Length>4){
      distribution.Labels=distribution.Labels.Concat(new[]{"Diğer Türler"}).ToArray();
      distribution.Costs=distribution.Costs.Concat(new[]{groups.Skip(4).Sum(g=>g.Value)}).ToArray();
    }
    trend.Invalidate();distribution.Invalidate();
  }
  /// <summary>
  /// Runs the crop check first, then drives the report tab through three filter states and throws
  /// if the chart totals do not match what is expected for each.
  /// </summary>
  public void ValidateReportDashboard(){
    ValidateCrop();
    tabs.SelectedIndex=1;UpdateNav();all.Checked=true;plate.SelectedIndex=0;RefreshReport();
    // With all dates and all plates selected, every income and expense row must appear in the
    // charts, so the chart sums must equal the raw table sums.
    if(trend.Income.Sum()!=Program.Sum(db.Tables["İşler"],"Gelir") || distribution.Costs.Sum()!=Program.Sum(db.Tables["Giderler"],"Tutar"))
      throw new Exception("Rapor grafik toplamları");
    plate.SelectedItem="34 MNT 204";
    // The expected 18000 and 3200 are fixed figures for that plate in the data set this check runs
    // against.
    if(trend.Income.Sum()!=18000m || trend.Costs.Sum()!=3200m)throw new Exception("Grafik plaka filtresi");
    // A one-day range two years back is expected to hold no rows, so both charts must sum to zero.
    all.Checked=false;start.Value=DateTime.Today.AddYears(-2);end.Value=start.Value.AddDays(1);
    if(trend.Income.Sum()!=0m || distribution.Costs.Sum()!=0m)throw new Exception("Grafik boş dönem");
    // Puts the filters back to all dates and all plates before the preview image is captured,
    // leaving the current month in the date pickers.
    all.Checked=true;start.Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);end.Value=DateTime.Today;plate.SelectedIndex=0;
    CapturePreview(this,"report-dashboard-preview.png");
    File.WriteAllText("report-dashboard-test.txt","PASS: grafik toplamları, gider dağılımı, makine filtresi, boş tarih aralığı");
  }

  /// <summary>
  /// Uses a 1000x500 image whose left half is red and right half is blue, so the centre pixel of an
  /// exported crop shows which half was selected.
  /// </summary>
  void ValidateCrop(){
    using(Bitmap source=new Bitmap(1000,500)){
      using(Graphics g=Graphics.FromImage(source)){g.Clear(Color.Red);using(SolidBrush blue=new SolidBrush(Color.Blue)){g.FillRectangle(blue,500,0,500,500);}}
      using(CropCanvas canvas=new CropCanvas(source)){
        RectangleF initial=canvas.CropBounds;
        // The default crop is expected to be a centred square the height of the image: X about 250
        // and width about 500.
        if(Math.Abs(initial.X-250)>1 || Math.Abs(initial.Width-500)>1)throw new Exception("Kare merkez kadrajı");
        // Zooming and then moving far beyond the image checks that the crop is clamped inside the
        // bitmap and stays square.
        canvas.SetZoom(2);canvas.MoveImage(10000,10000);
        RectangleF clamped=canvas.CropBounds;
        if(clamped.X<0 || clamped.Y<0 || clamped.Right>1000 || clamped.Bottom>500 || Math.Abs(clamped.Width-clamped.Height)>.01)
          throw new Exception("Kırpma sınırları");
        using(Image exported=UserImages.Decode(canvas.Export())){
          // The export is expected to be a 512x512 PNG whose centre pixel is red after the move
          // above and blue after the move in the other direction.
          if(exported.Width!=512 || exported.Height!=512)throw new Exception("Kırpma PNG boyutu");
          if(((Bitmap)exported).GetPixel(256,256).R<240)throw new Exception("Seçilen kadraj çıktısı");
        }
        canvas.MoveImage(-20000,0);
        using(Image exported=UserImages.Decode(canvas.Export())){
          if(((Bitmap)exported).GetPixel(256,256).B<240)throw new Exception("Kaydırılan kadraj çıktısı");
        }
      }
      // ShowDialog blocks this method, so a WinForms Timer, which ticks on the UI thread during
      // the modal loop, finds the apply button and clicks it. The dialog is expected to return OK
      // with a non-empty result.
      using(CropDialog dialog=new CropDialog(source))using(Timer timer=new Timer{Interval=250}){
        timer.Tick+=delegate{foreach(Button b in AllControls(dialog).OfType<Button>())if(b.Text=="Kırpmayı Uygula")b.PerformClick();};
        timer.Start();
        if(dialog.ShowDialog(this)!=DialogResult.OK || string.IsNullOrEmpty(dialog.Result))throw new Exception("Kırpma uygulama penceresi");
      }
      // The same approach clicks the cancel button instead, and the dialog is expected to return
      // Cancel with a null result.
      using(CropDialog dialog=new CropDialog(source))using(Timer timer=new Timer{Interval=100}){
        timer.Tick+=delegate{foreach(Button b in AllControls(dialog).OfType<Button>())if(b.Text=="Vazgeç")b.PerformClick();};
        timer.Start();
        if(dialog.ShowDialog(this)!=DialogResult.Cancel || dialog.Result!=null)throw new Exception("Kırpmadan vazgeçme");
      }
    }
    File.WriteAllText("crop-test-result.txt","PASS: kare merkez kadrajı, yakınlaştırma, kaydırma sınırları, seçilen pikseller, 512x512 PNG, uygula, vazgeç");
  }
  /// <summary>
  /// The notice stays hidden when there is no message or when it equals the one the user already
  /// dismissed.
  /// </summary>
  void UpdateLicenseNotice(){
    string message=OfflineLicense.Notice;licenseBubble.Message=message;
    noticeHost.Visible=message!=null && message!=dismissedNotice;licenseBubble.Invalidate();
  }
  /// <summary>
  /// Checks the notice boundaries around a fixed test instant, with times in milliseconds (86400000
  /// per day): expiry exactly 30 days ahead warns, one millisecond later does not, expiry already
  /// reached warns, and a null policy with these trial arguments stays silent.
  /// </summary>
  public void ValidateLicenseNotice(){
    const long day=1800000000000L;
    OfflinePolicy policy=new OfflinePolicy{startsAt=day-1,expiresAt=day+30*86400000L};
    if(LicenseNotices.For(policy,0,day,day,false)==null)throw new Exception("30 gün uyarısı");
    policy.expiresAt+=1;
    if(LicenseNotices.For(policy,0,day,day,false)!=null)throw new Exception("30 günden erken uyarı");
    policy.expiresAt=day;
    if(LicenseNotices.For(policy,0,day,day,false)==null)throw new Exception("Dolmuş lisans uyarısı");
    if(LicenseNotices.For(null,day,day,day,false)!=null)throw new Exception("Aktif deneme uyarısı");
    // Forces a sample bubble onto the first tab, saves a screenshot of the whole form, then calls
    // UpdateLicenseNotice so the real notice state is shown again.
    tabs.SelectedIndex=0;UpdateNav();Application.DoEvents();
    licenseBubble.Message="Lisansınızın bitmesine 30 gün kaldı. Yenileme için destek alabilirsiniz.";
    noticeHost.Visible=true;noticeHost.PerformLayout();
    using(Bitmap bmp=new Bitmap(Width,Height)){DrawToBitmap(bmp,new Rectangle(0,0,Width,Height));bmp.Save("license-bubble-preview.png");}
    UpdateLicenseNotice();
    File.WriteAllText("notice-test-result.txt","PASS: 30 gün sınırı, 30 gün öncesi gizli, süresi dolmuş lisans, aktif deneme sessiz");
  }
  /// <summary>
  /// The template is limited to 4000 characters. Reset changes only the text box, and nothing is
  /// stored unless the save button is pressed; closing the dialog any other way discards the edits.
  /// </summary>
  void EditReminderTemplate(){
    using(Form dialog=new Form{Text="Hatırlatma Mesajını Düzenle",ClientSize=new Size(710,590),
      StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Theme.Bg,
      MaximizeBox=false,MinimizeBox=false}){
      dialog.Controls.Add(new Label{Text="WhatsApp Ödeme Hatırlatma Mesajı",AutoSize=true,
        Font=new Font("Segoe UI",18,FontStyle.Bold),Location=new Point(24,22)});
      dialog.Controls.Add(new Label{Text="Alanlar: {MUSTERI}, {TARIH}, {BAKIYE}, {GUN}, {IBAN}, {HESAP_SAHIBI}",
        AutoSize=true,Location=new Point(26,64),ForeColor=Theme.Muted});
      TextBox body=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,
        Text=Preferences.ReminderTemplate,MaxLength=4000,Location=new Point(24,96),Size=new Size(662,370)};
      dialog.Controls.Add(body);
      Button reset=Button("Varsayılana Dön",()=>body.Text=PaymentReminder.DefaultMessageTemplate);
      reset.Location=new Point(24,495);dialog.Controls.Add(reset);
      Button save=Button("Mesajı Kaydet",()=>{Preferences.SaveReminderTemplate(body.Text);dialog.DialogResult=DialogResult.OK;dialog.Close();});
      save.Location=new Point(192,495);dialog.Controls.Add(save);
      Theme.Style(dialog);ShowWorkspace(dialog);
    }
  }
  /// <summary>
  /// Saving writes all four fields together in one SavePayments call; closing without saving leaves
  /// the stored values as they were.
  /// </summary>
  void EditPaymentDetails(){
    using(Form dialog=new Form{Text="Ödeme Bilgileri",ClientSize=new Size(650,545),StartPosition=FormStartPosition.CenterParent,
      Font=Font,BackColor=Theme.Bg,MaximizeBox=false,MinimizeBox=false}){
      dialog.Controls.Add(new Label{Text="WhatsApp Ödeme Hesapları",AutoSize=true,
        Font=new Font("Segoe UI",16,FontStyle.Bold),Location=new Point(24,22)});
      dialog.Controls.Add(new Label{Text="Müşteriye gönderilecek mesajda Resmî veya Şahsi hesabınızı seçebilirsiniz.",
        Location=new Point(26,56),Size=new Size(580,30),ForeColor=Theme.Muted});
      dialog.Controls.Add(new Label{Text="RESMÎ HESAP",Location=new Point(24,100),AutoSize=true,
        Font=new Font("Segoe UI",11,FontStyle.Bold)});
      dialog.Controls.Add(new Label{Text="Hesap Adı",Location=new Point(24,134),AutoSize=true});
      TextBox officialHolder=new TextBox{Text=Preferences.OfficialPaymentHolder,MaxLength=150,Location=new Point(24,158),Width=596};
      dialog.Controls.Add(officialHolder);
      dialog.Controls.Add(new Label{Text="Resmî IBAN",Location=new Point(24,197),AutoSize=true});
      TextBox officialIban=new TextBox{Text=Preferences.OfficialPaymentIban,MaxLength=45,Location=new Point(24,221),Width=596};
      dialog.Controls.Add(officialIban);
      dialog.Controls.Add(new Label{Text="ŞAHSİ HESAP",Location=new Point(24,270),AutoSize=true,
        Font=new Font("Segoe UI",11,FontStyle.Bold)});
      dialog.Controls.Add(new Label{Text="Hesap Adı",Location=new Point(24,304),AutoSize=true});
      TextBox personalHolder=new TextBox{Text=Preferences.PersonalPaymentHolder,MaxLength=150,Location=new Point(24,328),Width=596};
      dialog.Controls.Add(personalHolder);
      dialog.Controls.Add(new Label{Text="Şahsi IBAN",Location=new Point(24,367),AutoSize=true});
      TextBox personalIban=new TextBox{Text=Preferences.PersonalPaymentIban,MaxLength=45,Location=new Point(24,391),Width=596};
      dialog.Controls.Add(personalIban);
      BusinessText.Attach(officialHolder);BusinessText.Attach(personalHolder);
      Button save=Button("Hesapları Kaydet",()=>{
        Preferences.SavePayments(officialIban.Text,officialHolder.Text,personalIban.Text,personalHolder.Text);
        dialog.DialogResult=DialogResult.OK;dialog.Close();});
      save.Location=new Point(24,455);dialog.Controls.Add(save);Theme.Style(dialog);ShowWorkspace(dialog);
    }
  }
  /// <summary>
  /// An account is offered only when both its IBAN and its holder name are non-blank. With none,
  /// the edit dialog opens and the list is rebuilt from the newly saved values. With zero or one
  /// account the method returns null or that account without asking; with two it shows a picker.
  /// </summary>
  PaymentAccount ChoosePaymentAccount(IWin32Window owner){
    List<PaymentAccount>accounts=new List<PaymentAccount>();
    if(!string.IsNullOrWhiteSpace(Preferences.OfficialPaymentIban) && !string.IsNullOrWhiteSpace(Preferences.OfficialPaymentHolder))
      accounts.Add(new PaymentAccount{Title="Resmî Hesap",Iban=Preferences.OfficialPaymentIban,
        Holder=Preferences.OfficialPaymentHolder});
    if(!string.IsNullOrWhiteSpace(Preferences.PersonalPaymentIban) && !string.IsNullOrWhiteSpace(Preferences.PersonalPaymentHolder))
      accounts.Add(new PaymentAccount{Title="Şahsi Hesap",Iban=Preferences.PersonalPaymentIban,
        Holder=Preferences.PersonalPaymentHolder});
    if(accounts.Count==0){
      EditPaymentDetails();
      if(!string.IsNullOrWhiteSpace(Preferences.OfficialPaymentIban) && !string.IsNullOrWhiteSpace(Preferences.OfficialPaymentHolder))
        accounts.Add(new PaymentAccount{Title="Resmî Hesap",Iban=Preferences.OfficialPaymentIban,
          Holder=Preferences.OfficialPaymentHolder});
      if(!string.IsNullOrWhiteSpace(Preferences.PersonalPaymentIban) && !string.IsNullOrWhiteSpace(Preferences.PersonalPaymentHolder))
        accounts.Add(new PaymentAccount{Title="Şahsi Hesap",Iban=Preferences.PersonalPaymentIban,
          Holder=Preferences.PersonalPaymentHolder});
    }
    if(accounts.Count<2)return accounts.FirstOrDefault();
    PaymentAccount chosen=null;
    using(Form picker=new Form{Text="Ödeme Hesabı Seç",ClientSize=new Size(500,245),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Theme.Bg,MinimizeBox=false,MaximizeBox=false}){
      picker.Controls.Add(new Label{Text="Hangi IBAN gönderilsin?",Location=new Point(24,22),AutoSize=true,Font=new Font("Segoe UI",16,FontStyle.Bold)});
      picker.Controls.Add(new Label{Text="WhatsApp mesajında seçtiğiniz hesap adı ve IBAN yer alacak.",Location=new Point(26,58),Size=new Size(440,34),ForeColor=Theme.Muted});
      int y=110;
      foreach(PaymentAccount account in accounts){
        // In C# 5 and later, each foreach pass has its own account variable, so every button
        // captures its own account. Setting DialogResult closes the modal picker.
        Button option=Button(account.Title+" · "+account.Holder,()=>{chosen=account;picker.DialogResult=DialogResult.OK;});
        option.Location=new Point(24,y);option.Size=new Size(440,42);picker.Controls.Add(option);y+=50;
      }
      Theme.Style(picker);picker.ShowDialog(owner);
    }
    // Stays null if the picker is closed without pressing an account button.
    return chosen;
  }
}
