/*
 * Builds a small data folder with one machine, one account, one job and one operator, then opens
 * MainForm on it and hands over to TestSettingsUi. That method drives each settings page through
 * the shared Drive/When helpers. After each page, Preferences.Load rereads the saved state from
 * disk to prove it was stored. A four-minute watchdog ends the process if a window never closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

// --settings-test: the Ayarlar jobs no other test covers, driven through the settings pages as the program shows them.
static class SettingsTests {
  public static void Run() {
    string folder=Path.Combine(Environment.CurrentDirectory,"settings-ui-test-"+Guid.NewGuid().ToString("N"));
    Preferences.Folder=Path.Combine(folder,"Ayarlar");OfflineLicense.Folder=Path.Combine(folder,"Lisans");Preferences.Load();OfflineLicense.Load();
    // After 240000 ms (4 minutes) the timer writes a failure file and exits with code 1. Disposing
    // it when the using block ends cancels it.
    using(new System.Threading.Timer(_=>{File.WriteAllText("settings-failure.txt","Zaman aşımı: bir ayar penceresi kapanmadı");Environment.Exit(1);},null,240000,System.Threading.Timeout.Infinite)) {
      DataSet set=Store.Schema();
      set.Tables["Makineler"].Rows.Add("34 AYR 01","MT 1840","ALİ YILMAZ");
      DataRow c=Accounts.Add(set,"ÖRNEK İNŞAAT","05550000000");
      // The job is linked to the account through CariKimlik. Its key, ayar-is-1, is later looked
      // for in the restored backup.
      DataRow job=set.Tables["İşler"].NewRow();job["Kimlik"]="ayar-is-1";job["Tarih"]=DateTime.Today;job["Plaka"]="34 AYR 01";job["Müşteri"]=c["Müşteri"];job["CariKimlik"]=c["Kimlik"];job["Saat"]=8m;job["Gelir"]=9000m;job["Tahsilat"]=0m;set.Tables["İşler"].Rows.Add(job);
      string data=Path.Combine(folder,"Veriler");Directory.CreateDirectory(data);set.WriteXml(Path.Combine(data,"kayitlar.xml"),XmlWriteMode.WriteSchema);
      // The operator is created before the backup is made, so the restore can later be checked by
      // logging that operator in.
      OperatorUsers.Put(null,"operator1","ALİ YILMAZ","34 AYR 01","Op5678!x",true);
      using(var main=new MainForm(data)) { main.Show();Application.DoEvents();main.TestSettingsUi(folder);main.Close(); }
    }
    File.WriteAllText("settings-ui-test-result.txt","PASS: ayar anahtarları ve kalıcılık, iş kaydı alanları, parola değiştirme sayfası, giriş görselini sıfırlama, tam yedek içeriği/bozulma/geri yükleme, tüm verileri sıfırlama, işlem kayıtları yenileme ve arama");
  }
}

internal partial class MainForm : Form {
  // UI-driving helpers of the *Tests files.
  internal static void Assert(bool ok,string message){if(!ok)throw new Exception(message);}
  /// <summary>
  /// First throws when no control of type T has that exact text, which fails the calling test step.
  /// </summary>
  internal static T Named<T>(Control root,string text) where T:Control{return AllControls(root).OfType<T>().First(c=>c.Text==text);}
  internal static void Click(Control root,string text){Named<Button>(root,text).PerformClick();Application.DoEvents();}
  // The box of a labelled field: the next cell of a table, else the panel's text box.
  internal static Control Field(Control root,string label){Label l=Named<Label>(root,label);Control p=l.Parent;return p is TableLayoutPanel?p.Controls[p.Controls.GetChildIndex(l)+1]:p.Controls.OfType<TextBox>().First();}
  /// <summary>
  /// The first visible cell is selected, because hidden columns cannot take CurrentCell.
  /// </summary>
  internal static void Choose(DataGridView grid,Func<DataGridViewRow,bool> which){grid.CurrentCell=grid.Rows.Cast<DataGridViewRow>().First(which).Cells.Cast<DataGridViewCell>().First(c=>c.Visible);}
  /// <summary>
  /// failure keeps only the first exception from any When. Each When registers an id in waiting and
  /// removes it when its timer finishes.
  /// </summary>
  static Exception failure;static int windows;static readonly List<int> waiting=new List<int>();
  // Acts once on the window or page titled `title` as soon as it is shown, then closes it; a failure, or no such window in 10 s, is rethrown by Drive.
  internal static void When(string title,Action<Form> act){int id=++windows,ticks=0;waiting.Add(id);Timer t=new Timer{Interval=200};t.Tick+=delegate{Form f=Application.OpenForms.Cast<Form>().SelectMany(AllControls).OfType<Form>().FirstOrDefault(x=>x.Visible&&x.Text==title);if(f==null&&++ticks<50)return;t.Dispose();
   try{if(f==null)throw new Exception(title+" açılmadı");act(f);}catch(Exception ex){if(failure==null)failure=ex;}finally{if(f!=null&&!f.IsDisposed&&f.Visible)f.Close();waiting.Remove(id);}};t.Start();}
  // Runs `open` with When(title,act), waits for that window and those awaited inside it, and rethrows what failed.
  internal static void Drive(string title,Action open,Action<Form> act){int id=windows+1;When(title,act);open();while(waiting.Any(x=>x>=id)){Application.DoEvents();System.Threading.Thread.Sleep(20);}Exception e=failure;failure=null;if(e!=null)throw new Exception(e.Message,e);}
  internal static readonly List<string> answered=new List<string>();internal static readonly Dictionary<string,DialogResult> answers=new Dictionary<string,DialogResult>();internal static string file;static int waited;
  // A timer that answers message boxes (Yes unless `answers` says otherwise) and records their titles; with `file` set, the next file dialog gets it (after 1,5 s, so that Mono's thumbnail thread ends).
  internal static Timer Answering(){Timer t=new Timer{Interval=100};t.Tick+=delegate{foreach(Form d in Application.OpenForms.Cast<Form>().ToArray()){DialogResult r;
   if(d.GetType().Name=="MessageBoxForm"&&d.Visible){answered.Add(d.Text);d.DialogResult=answers.TryGetValue(d.Text,out r)?r:DialogResult.Yes;}
   else if(d.GetType().Name=="DialogForm"&&file!=null&&d.AcceptButton!=null&&++waited>15){waited=0;AllControls(d).OfType<ComboBox>().First(c=>c.GetType()==typeof(ComboBox)&&c.DropDownStyle==ComboBoxStyle.DropDown).Text=file;file=null;((Button)d.AcceptButton).PerformClick();}}};t.Start();return t;}
  public void TestSettingsUi(string folder){
    workspacePages=true;
    // The starting values are saved so each toggle can be checked as a flip, whatever its initial
    // state.
    bool monthly=Preferences.MonthlyView,advanced=Preferences.AdvancedFleet,motion=Preferences.AnimatedSidebar;
    Drive("Ayarlar",ShowProfile,page=>{
      Func<string,SettingRow> row=t=>Named<SettingRow>(page,t);AllControls(page).OfType<TabControl>().First().SelectedIndex=1;
      row("Aylık Görünüm").PerformClick();
      // The monthly switch must change the preference, the row's check mark and displayAll
      // together.
      if(Preferences.MonthlyView==monthly||displayAll==Preferences.MonthlyView||!row("Aylık Görünüm").Checked==Preferences.MonthlyView)throw new Exception("Aylık görünüm anahtarı");
      row("Gelişmiş Filo Modu").PerformClick();
      // The "İş Kaydı Alanları" row is visible only in advanced fleet mode.
      if(Preferences.AdvancedFleet==advanced||row("İş Kaydı Alanları").Visible!=Preferences.AdvancedFleet)throw new Exception("Gelişmiş filo anahtarı");
      row("Hareketli Menü Arka Planı").PerformClick();
      if(Preferences.AnimatedSidebar==motion||row("Hareketli Menü Arka Planı").Checked==motion)throw new Exception("Hareketli menü anahtarı");
      Drive("İş Kaydı Alanları",row("İş Kaydı Alanları").PerformClick,f=>{Named<CheckBox>(f,"Operatör alanını göster").Checked=false;AllControls(f).OfType<ComboBox>().First().SelectedItem="Plaka";Click(f,"Kaydet");});
      row("İşlem Kayıtları").PerformClick();
      // Opening İşlem Kayıtları must dispose the settings page and switch the main tabs to index
      // 6.
      if(!page.IsDisposed||tabs.SelectedIndex!=6)throw new Exception("İşlem Kayıtları sayfası açılmadı");
    });
    Preferences.Load();
    // After a reload from disk, all three switches must stay flipped, and the field choices from
    // the dialog must also persist.
    if(Preferences.MonthlyView==monthly||Preferences.AdvancedFleet==advanced||Preferences.AnimatedSidebar==motion||Preferences.JobFieldOperator||Preferences.JobMachineLabel!="Plaka")throw new Exception("Görünüm ve iş alanı ayarları kalıcı değil");

    Drive("Parola değiştir",ChangePassword,f=>{
      TextBox[] boxes=AllControls(f).OfType<TextBox>().ToArray();boxes[0].Text="yanlis";boxes[1].Text=boxes[2].Text="yeni7788";
      // A wrong current password must raise the error box and keep the password window open.
      Drive("İşlem tamamlanamadı",()=>Click(f,"Parolayı güncelle"),m=>{});
      if(f.IsDisposed)throw new Exception("Yanlış mevcut parola kabul edildi");
      boxes[0].Text="1234";Click(f,"Parolayı güncelle");});
    Preferences.Load();if(!Preferences.Verify(Preferences.Username,"yeni7788"))throw new Exception("Yeni parola kalıcı değil");

    // A custom login background is stored first, so that "Varsayılanı Kullan" has something to
    // clear.
    using(var image=new Bitmap(1440,990))using(var png=new MemoryStream()){image.Save(png,ImageFormat.Png);Preferences.SaveBackground(Convert.ToBase64String(png.ToArray()));}
    Drive("Giriş Arka Plan Resmini Değiştir",BackgroundSettings,f=>{Click(f,"Varsayılanı Kullan");Click(f,"Kaydet");});
    Preferences.Load();if(Preferences.LoginBackground!="")throw new Exception("Giriş görseli varsayılana dönmedi");
    Drive("Tema Rengini Değiştir",()=>ThemeSettings(this),f=>{Click(f,"Mavi");Click(f,"Temayı Uygula");});
    // "Mavi" must be saved as ARGB 30,105,180. A different color is then saved so later steps do
    // not depend on it.
    Preferences.Load();if(Preferences.ThemeArgb!=Color.FromArgb(30,105,180).ToArgb())throw new Exception("Seçilen tema rengi yeniden açılışta okunmadı");
    Preferences.SaveTheme(Color.FromArgb(190,32,46));

    Preferences.SaveProfile(Preferences.Username,"YEDEK SAHİBİ","","","","");
    string backup=Path.Combine(folder,"ayar-testi.maayyedek"),extracted=Path.Combine(folder,"geri-yukleme");
    // Company settings and a profile name are written before the backup, so the restore can be
    // checked against them.
    new CompanyDocumentSettings{Name="YEDEK FİRMA"}.Save(CompanySettingsPath);FullBackup.Create(backup,db,this.folder);
    // The backup must leave out offline.dat and must include the operator list and the history
    // log.
    using(var zip=ZipFile.OpenRead(backup))if(zip.Entries.Any(e=>e.Name=="offline.dat")||zip.GetEntry("operator-kullanicilari.xml")==null||zip.GetEntry("IslemKayitlari/gecmis.log")==null)throw new Exception("Tam yedek içeriği");
    string tampered=Path.Combine(folder,"bozuk.maayyedek");File.Copy(backup,tampered);
    // kayitlar.xml is replaced by a bare root element; validation must then throw rather than
    // extract it.
    using(var zip=ZipFile.Open(tampered,ZipArchiveMode.Update)){zip.GetEntry("kayitlar.xml").Delete();using(var w=new StreamWriter(zip.CreateEntry("kayitlar.xml").Open()))w.Write("<MakineDefteri/>");}
    bool refused=false;try{FullBackup.ValidateAndExtract(tampered,Path.Combine(folder,"bozuk"));}catch{refused=true;}
    if(!refused)throw new Exception("Bozuk yedek kabul edildi");

    // The two confirmation Whens are registered inside the password step, so the outer Drive waits
    // for them as well.
    Drive("Tüm Verileri Sıfırla · Parola Onayı",()=>ResetAllData(this),f=>{AllControls(f).OfType<TextBox>().First().Text="yeni7788";When("Son Sıfırlama Onayı",m=>Click(m,"Yes"));When("Sıfırlama Tamamlandı",m=>{});Click(f,"Parolayı Doğrula");});
    if(db.Tables["Makineler"].Rows.Count!=0||db.Tables["İşler"].Rows.Count!=0||OperatorUsers.Load().Length!=0)throw new Exception("Tüm veriler sıfırlanmadı");
    // The profile name and company settings are changed after the reset, so restoring must bring
    // back the backup's values.
    Preferences.SaveProfile(Preferences.Username,"BAŞKA AD","","","","");
    File.Delete(CompanySettingsPath);
    DataSet restored=FullBackup.ValidateAndExtract(backup,extracted);FullBackup.RestoreAuxiliary(extracted,this.folder);Preferences.Load();
    if(restored.Tables["İşler"].Rows.Find("ayar-is-1")==null||CompanyDocumentSettings.Load(CompanySettingsPath).Name!="YEDEK FİRMA"||restored.Tables["Cariler"].Rows.Count!=1||Preferences.FullName!="YEDEK SAHİBİ"||OperatorUsers.Authenticate("operator1","Op5678!x")==null)throw new Exception("Tam yedek geri yüklenemedi");

    // The text includes LIKE-style wildcard characters to check that the search treats them as
    // plain text.
    OpenTab(6);Audit.Event("Ayar Testi","aranacak-ozel-kayit [%50*]");
    TabPage history=tabs.TabPages[6];DataGridView grid=AllControls(history).OfType<DataGridView>().First();TextBox query=AllControls(history).OfType<TextBox>().First();
    query.Text="aranacak-ozel-kayit";Click(history,"Yenile");
    if(grid.Rows.Count!=1)throw new Exception("İşlem Kayıtları yenilenmedi veya arama bulmadı");
    // Changing the query filters the grid at once, without pressing Yenile again.
    query.Text="[%50*]";if(grid.Rows.Count!=1)throw new Exception("İşlem Kayıtları araması * % [ ] içeren metni bulmadı");
    query.Text=Environment.UserName;int mine=grid.Rows.Count;query.Text="";
    // Filtering by the current user must give the same count as the unfiltered list, and the reset
    // must appear in the audit table.
    if(mine==0||mine!=grid.Rows.Count||!Audit.Table().Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["İşlem"])=="Tüm Veriler Sıfırlandı"))throw new Exception("İşlem Kayıtları listesi");
  }
}
