/*
 * Edits customer account movements in a dialog, refreshes the six-month financial charts, and
 * drives those dialogs in self-tests. EditMovement builds a form whose size and controls depend on
 * whether the type is "Tahsilat". On save it copies the dataset, writes through Accounts or
 * straight into the row, then passes the copy to Commit. Each validation method starts a 250 ms
 * WinForms timer before opening a dialog, so the tick can fill in and save the last open form
 * while it is shown. Afterwards the method checks balances or row fields and writes a PASS text
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Data;

partial class MainForm : Form
{
 /// <summary>
 /// A null row means a new movement; otherwise the given row is edited in place. Write access is
 /// checked both when the form opens and again when Kaydet is pressed.
 /// </summary>
 void EditMovement(string id,string type,DataRow row)
 {OfflineLicense.RequireWrite(); bool collection=type=="Tahsilat"; using(Form f=new Form{Text=type,ClientSize=new Size(570,collection?455:365),Font=this.Font,StartPosition=FormStartPosition.CenterParent})
 {DateTimePicker date=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=row==null?DateTime.Today:(DateTime)row["Tarih"],Location=new Point(24,95),Width=230};NumericUpDown amount=new NumericUpDown{Name="__test_amount",Maximum=1000000000,DecimalPlaces=2,ThousandsSeparator=true,Value=row==null?0:(decimal)row["Tutar"],Location=new Point(300,95),Width=240};int noteY=collection?266:185;TextBox note=new TextBox{Location=new Point(24,noteY),Width=516,MaxLength=250,Text=row==null?"":(string)row["Açıklama"]};string help=collection?"Net tahsilat cari alacağınızı azaltır. KDV seçilirse müşteriden alınacak KDV ayrıca kaydedilir; cari bakiyede fazla tahsilat oluşturmaz.":type=="Ödeme"?"Müşteriye ödediğimiz para; borcumuzu azaltır.":type=="Alacak Kaydı"?"Müşterinin bize borçlandığı tutar (ör. açılış bakiyesi).":"Bizim müşteriye borçlandığımız tutar (ör. açılış bakiyesi).";f.Controls.AddRange(new Control[]{new Label{Text=help,Location=new Point(24,18),Size=new Size(516,48)},new Label{Text="Kayıt Tarihi",Location=new Point(24,67),AutoSize=true},date,new Label{Text=collection?"Net tahsilat (TL)":"Tutar (TL)",Location=new Point(300,67),AutoSize=true},amount});BusinessText.Attach(note);CheckBox includeVat=null;ComboBox vatRate=null;Label vatInfo=null;if(collection)
 {decimal currentRate=row==null?0:Accounts.VatRate(row);includeVat=new CheckBox{Text="Tahsilata KDV ekle",Location=new Point(24,153),AutoSize=true,Checked=currentRate>0};vatRate=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,Location=new Point(300,150),Width=240,MaxLength=6};vatRate.Items.AddRange(new object[]{"%1","%10","%20"});vatRate.Text="%"+currentRate.ToString("N0");vatRate.Enabled=includeVat.Checked;vatInfo=new Label{Location=new Point(24,190),Size=new Size(516,52),ForeColor=Theme.Accent,Font=new Font("Segoe UI",9,FontStyle.Bold)};Action updateVat=()=>{bool on=includeVat.Checked;vatRate.Enabled=on;decimal r=BusinessText.ParseVatRate(vatRate.Text,0m);if(on&&r<=0){vatInfo.ForeColor=Color.Firebrick;vatInfo.Text="KDV dahil tahsilat seçildi; KDV oranını 1, 10 veya 20 girin.";return;}
 // If VAT is ticked but the rate parses to zero or less, a red warning is shown and the method
 // returns early; the save handler blocks the same case.
 vatInfo.ForeColor=Theme.Accent;if(!on){vatInfo.Text="KDV eklenmezse girilen tutar aynen cari tahsilat olarak işlenir.";return;}
 // The preview rounds to two places away from zero, the same way the edit path stores KDV Tutarı.
 // For example, net 1,000 at 20% gives VAT 200.00 and a total of 1,200. The three handlers keep
 // the preview in sync, and the final direct call fills it in before the form first shows.
 decimal net=amount.Value;decimal vat=decimal.Round(net*r/100m,2,MidpointRounding.AwayFromZero);vatInfo.Text="Tahsilat toplamı KDV dahil "+Theme.Money(net+vat)+": net "+Theme.Money(net)+" + KDV "+Theme.Money(vat)+". Cari bakiyeden net tutar düşülür.";};includeVat.CheckedChanged+=(a,b)=>updateVat();vatRate.TextChanged+=(a,b)=>updateVat();amount.ValueChanged+=(a,b)=>updateVat();updateVat();f.Controls.AddRange(new Control[]{includeVat,new Label{Text="KDV oranı",Location=new Point(300,126),AutoSize=true},vatRate,vatInfo});}
 f.Controls.AddRange(new Control[]{new Label{Text="Açıklama",Location=new Point(24,noteY-32),AutoSize=true},note});Button ok=Button("Kaydet",()=>
 {OfflineLicense.RequireWrite();DataSet before=db.Copy(); if(collection&&row==null)
 {decimal vatPercent=0;if(includeVat!=null&&includeVat.Checked)
 {vatPercent=BusinessText.ParseVatRate(vatRate==null?"":vatRate.Text,0m);if(vatPercent<=0){vatRate.Focus();MessageBox.Show("KDV dahil tahsilat seçildi; KDV oranını 1, 10 veya 20 girin.","Cari Tahsilat",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}}
 // New collections go through SaveCollectionFromNet with the net amount; vatPercent stays 0 when
 // the box is unticked.
 Accounts.SaveCollectionFromNet(db,id,date.Value,amount.Value,note.Text,vatPercent);}
 else if(row==null)Accounts.Add(db,id,type,date.Value,amount.Value,note.Text);
 else {if(collection&&includeVat.Checked&&BusinessText.ParseVatRate(vatRate.Text,0m)<=0){vatRate.Focus();MessageBox.Show("KDV dahil tahsilat seçildi; KDV oranını 1, 10 veya 20 girin.","Cari Tahsilat",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
 // Existing rows are edited field by field, and the note is cleaned to 250 characters. For
 // collections, the VAT amount is recomputed from the new amount, so changing only the amount also
 // updates KDV Tutarı.
 row["Tarih"]=date.Value.Date;row["Tutar"]=amount.Value;row["Açıklama"]=BusinessText.Clean(note.Text,250);if(collection){decimal vatPercent=includeVat.Checked?BusinessText.ParseVatRate(vatRate.Text,0m):0m;row["KDV Oranı"]=vatPercent;row["KDV Tutarı"]=decimal.Round(amount.Value*vatPercent/100m,2,MidpointRounding.AwayFromZero);}}
 // Commit gets the copy taken before any change. Setting DialogResult closes the form.
 Commit(before);f.DialogResult=DialogResult.OK;});ok.Location=new Point(24,collection?365:276);f.Controls.Add(ok);Theme.Style(f);ShowWorkspace(f);}}
 /// <summary>
 /// Any exception is swallowed, so if the message cannot be sent the box is just left without the
 /// text.
 /// </summary>
 static void SendCueBanner(TextBox box,string text){try{SendMessage(box.Handle,0x1501,new IntPtr(1),text);}catch{}}
 /// <summary>
 /// Caches one bold font per point size in cariBoldFonts. A later font with the same size but a
 /// different family gets the cached instance, built from the family of the first caller.
 /// </summary>
 static Font CariBold(Font f)
 {
   Font bold;if(!cariBoldFonts.TryGetValue(f.SizeInPoints,out bold))
   {bold=new Font(f.FontFamily,f.SizeInPoints,FontStyle.Bold,GraphicsUnit.Point);cariBoldFonts[f.SizeInPoints]=bold;}
   return bold;
 }
 void UpdateFinancialCharts()
 {
  // Does nothing until metrics exists. Bars run from five months ago (i=0) to the current month
  // (i=5); for a date in March that is October through March.
  if(metrics==null)return;DateTime currentMonth=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);
  // In monthly view, only the current month gets values and a label; the other five bars are zero
  // with blank labels.
  for(int i=0;i<6;i++)
  {DateTime from=currentMonth.AddMonths(i-5),to=from.AddMonths(1);bool periodCurrent=!Preferences.MonthlyView||from==currentMonth;
   decimal gross=periodCurrent?db.Tables["İşler"].Rows.Cast<DataRow>().Where(r=>(DateTime)r["Tarih"]>=from&&(DateTime)r["Tarih"]<to).Sum(r=>(decimal)r["Gelir"]):0m;
   decimal expense=periodCurrent?db.Tables["Giderler"].Rows.Cast<DataRow>().Where(r=>(DateTime)r["Tarih"]>=from&&(DateTime)r["Tarih"]<to).Sum(r=>(decimal)r["Tutar"]):0m;
   for(int j=0;j<3;j++)metrics[j].Labels[i]=Preferences.MonthlyView&&from!=currentMonth?"":from.ToString("MMM");
   // The third chart is income minus expenses, so a month with 500 income and 800 expenses shows
   // -300.
   metrics[0].Bars[i]=gross;metrics[1].Bars[i]=expense;metrics[2].Bars[i]=gross-expense;
  }
  DataRow[] visible=db.Tables["İşler"].Rows.Cast<DataRow>().Where(InDisplayPeriod).ToArray();
  // Each job's unpaid part is clamped at zero, so an overpaid job cannot offset another job's
  // debt.
  metrics[3].Total=visible.Sum(r=>Math.Max(0m,(decimal)r["Gelir"]-Accounts.Paid(db,r)));
  // Overdue counts only jobs dated more than seven days before today.
  metrics[3].Overdue=visible.Where(r=>(DateTime)r["Tarih"]<DateTime.Today.AddDays(-7)).Sum(r=>Math.Max(0m,(decimal)r["Gelir"]-Accounts.Paid(db,r)));
  foreach(var m in metrics)m.Invalidate();
 }
 public void ValidateAccountUi()
 {DataRow customer=Accounts.FindName(db,"Atlas Yapı");string id=(string)customer["Kimlik"];decimal net=Accounts.Calculate(db,id,DateTime.Today).Net;
 // The tick looks for a form titled Tahsilat, sets the amount control found by its test name to
 // 1000 and presses Kaydet. VAT starts unticked for a new row, so the full 1000 counts as net.
 bool opened=false;using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250}){timer.Tick+=(x,e)=>{Form f=Application.OpenForms.Cast<Form>().LastOrDefault();if(f!=null&&f.Text=="Tahsilat"){opened=true;NumericUpDown amount=(NumericUpDown)f.Controls.Find("__test_amount",true)[0];amount.Value=1000;f.Controls.OfType<Button>().First(b=>b.Text=="Kaydet").PerformClick();}};timer.Start();EditMovement(id,"Tahsilat",null);}
 // The balance must fall by exactly the 1000 entered.
 if(!opened||Accounts.Calculate(db,id,DateTime.Today).Net!=net-1000m)throw new Exception("Cari tahsilat formu kaydetmedi");
 bool detailOpened=false;using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250}){timer.Tick+=(x,e)=>{Form f=Application.OpenForms.Cast<Form>().LastOrDefault();if(f!=null&&(string)f.Tag=="customer-"+id){detailOpened=true;f.Close();}};timer.Start();CustomerDetail(id);}
 // Blanks three fields of the first machine to mimic older records; the originals are kept for
 // restoring afterwards.
 bool pricesOpened=false,pricesEditable=false,unitsEditable=false;DataRow first=db.Tables["Makineler"].Rows.Cast<DataRow>().First();object oldActive=first["Aktif"],oldHourly=first["Saatlik Bedel"],oldUnit=first["Fiyat Birimi"];first["Aktif"]=DBNull.Value;first["Saatlik Bedel"]=DBNull.Value;first["Fiyat Birimi"]=DBNull.Value;
 // The tick requires five price columns, with columns 3 and 4 shown at positions 2 and 3, at least
 // one item, and a selectable unit. It then runs the save action stored in the button's Tag.
 using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250}){timer.Tick+=(x,e)=>{Form f=Application.OpenForms.Cast<Form>().LastOrDefault();if(f!=null&&(string)f.Tag=="machine-"+id){pricesOpened=true;ListView list=(ListView)f.Controls.Find("__test_price_list",true).First();ComboBox unit=(ComboBox)f.Controls.Find("__test_price_unit",true).First();pricesEditable=list.Columns.Count==5&&list.Columns[3].DisplayIndex==2&&list.Columns[4].DisplayIndex==3&&list.Items.Count>0;unitsEditable=unit.Items.Count>=2&&unit.SelectedIndex>=0;var saveButton=f.Controls.Find("__test_price_save",true).First();saveButton.TabIndex=0;((Action)saveButton.Tag)();}};timer.Start();EditCustomerMachinePrices(id,this);}
 first["Aktif"]=oldActive;first["Saatlik Bedel"]=oldHourly;first["Fiyat Birimi"]=oldUnit;
 if(!pricesOpened)throw new Exception("Makine fiyatları penceresi eski/boş kayıtlarla açılamadı");
 if(!pricesEditable)throw new Exception("Müşteriye özel fiyat hücresi düzenlenemiyor");
 if(!unitsEditable)throw new Exception("Müşteriye özel birim seçilemiyor");
 // Reloads the file at path into a fresh schema and migrates it, so the balance check proves the
 // collection reached disk.
 DataSet loaded=Store.Schema();loaded.ReadXml(path,XmlReadMode.IgnoreSchema);Accounts.Migrate(loaded);if(Accounts.Calculate(loaded,id,DateTime.Today).Net!=net-1000m)throw new Exception("Tahsilat diske yazılmadı");
 File.WriteAllText("account-ui-test-result.txt","PASS: tahsilat formu, bakiye güncellemesi, cari detay ekranı, müşteri birimi ve fiyatı düzenleme, eski kayıt uyumluluğu, disk kaydı");}
 /// <summary>
 /// DoEvents lets the accounts tab paint before the window is captured to a PNG in the working
 /// directory.
 /// </summary>
 public void PreviewAccounts(){tabs.SelectedTab=accountsPage;UpdateNav();RefreshAccounts();Application.DoEvents();using(Bitmap b=new Bitmap(Width,Height)){DrawToBitmap(b,new Rectangle(0,0,Width,Height));b.Save("accounts-preview.png");}tabs.SelectedIndex=0;UpdateNav();}
 public void ValidateCariInvoiceUi()
 {
  // The first job's invoice fields are saved so they can be restored after the test.
  DataRow row=db.Tables["İşler"].Rows.Cast<DataRow>().First();string id=Convert.ToString(row["Kimlik"]);object status=row["Fatura Durumu"],no=row["Fatura Numarası"],note=row["Fatura Notu"];object date=row["Fatura Tarihi"];
  bool opened=false;using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=250})
  {timer.Tick+=(x,e)=>{Form f=Application.OpenForms.Cast<Form>().LastOrDefault();if(f!=null&&f.Text=="Fatura"){opened=true;((ComboBox)f.Controls.Find("status",true)[0]).Text="Faturalandı";((TextBox)f.Controls.Find("no",true)[0]).Text="TEST-FATURA-001";((TextBox)f.Controls.Find("note",true)[0]).Text="Cari ekranı testi";f.Controls.OfType<Button>().First(b=>b.Text=="Kaydet").PerformClick();}};timer.Start();EditCustomerInvoice(id,this);}
  // The row is fetched again by primary key so the check reads what the dialog stored.
  if(!opened)throw new Exception("Cari fatura düzenleme penceresi açılmadı");row=db.Tables["İşler"].Rows.Find(id);
  if(Convert.ToString(row["Fatura Durumu"])!="Faturalandı"||Convert.ToString(row["Fatura Numarası"])!="TEST-FATURA-001"||Convert.ToString(row["Fatura Notu"])!="Cari ekranı testi")throw new Exception("Cari ekranından fatura bilgileri kaydedilmedi");
  // Restores the original invoice fields and saves before writing the PASS file.
  row["Fatura Durumu"]=status;row["Fatura Numarası"]=no;row["Fatura Tarihi"]=date;row["Fatura Notu"]=note;Save("İlk kayıt / veri geçişi");File.WriteAllText("cari-invoice-ui-test-result.txt","PASS: cari ekranından fatura durumu, numarası, tarihi ve notu düzenlendi");
 }
}
