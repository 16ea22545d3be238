using System;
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
    using(new System.Threading.Timer(_=>{File.WriteAllText("settings-failure.txt","Zaman aşımı: bir ayar penceresi kapanmadı");Environment.Exit(1);},null,240000,System.Threading.Timeout.Infinite)) {
      DataSet set=Store.Schema();
      set.Tables["Makineler"].Rows.Add("34 AYR 01","MT 1840","ALİ YILMAZ");
      DataRow c=Accounts.Add(set,"ÖRNEK İNŞAAT","05550000000");
      DataRow job=set.Tables["İşler"].NewRow();job["Kimlik"]="ayar-is-1";job["Tarih"]=DateTime.Today;job["Plaka"]="34 AYR 01";job["Müşteri"]=c["Müşteri"];job["CariKimlik"]=c["Kimlik"];job["Saat"]=8m;job["Gelir"]=9000m;job["Tahsilat"]=0m;set.Tables["İşler"].Rows.Add(job);
      string data=Path.Combine(folder,"Veriler");Directory.CreateDirectory(data);set.WriteXml(Path.Combine(data,"kayitlar.xml"),XmlWriteMode.WriteSchema);
      OperatorUsers.Put(null,"operator1","ALİ YILMAZ","34 AYR 01","Op5678!x",true);
      using(var main=new MainForm(data)) { main.Show();Application.DoEvents();main.TestSettingsUi(folder);main.Close(); }
    }
    File.WriteAllText("settings-ui-test-result.txt","PASS: ayar anahtarları ve kalıcılık, iş kaydı alanları, parola değiştirme sayfası, giriş görselini sıfırlama, tam yedek içeriği/bozulma/geri yükleme, tüm verileri sıfırlama, işlem kayıtları yenileme ve arama");
  }
}

internal partial class MainForm : Form {
  Exception settingsFailure;
  Form OpenPage(string title){foreach(Form f in Application.OpenForms)if(f.Visible&&f.Text==title)return f;return AllControls(mainContent).OfType<Form>().FirstOrDefault(f=>f.Visible&&f.Text==title);}
  static T Named<T>(Control root,string text) where T:Control{return AllControls(root).OfType<T>().First(c=>c.Text==text);}
  // Acts once on the page or dialog with this title as soon as it is shown; a failure closes it and is rethrown by Check().
  void When(string title,Action<Form> act){int ticks=0;Timer t=new Timer{Interval=200};t.Tick+=delegate{Form f=OpenPage(title);if(f==null&&++ticks<50)return;t.Dispose();try{if(f==null)throw new Exception("Açılmadı: "+title);act(f);}catch(Exception ex){if(settingsFailure==null)settingsFailure=ex;if(f!=null&&!f.IsDisposed)f.Close();}};t.Start();}
  void Check(){if(settingsFailure!=null)throw new Exception(settingsFailure.Message,settingsFailure);}
  public void TestSettingsUi(string folder){
    workspacePages=true;
    bool monthly=Preferences.MonthlyView,advanced=Preferences.AdvancedFleet,motion=Preferences.AnimatedSidebar;
    When("Ayarlar",page=>{
      Func<string,SettingRow> row=t=>Named<SettingRow>(page,t);AllControls(page).OfType<TabControl>().First().SelectedIndex=1;
      row("Aylık Görünüm").PerformClick();
      if(Preferences.MonthlyView==monthly||displayAll==Preferences.MonthlyView||!row("Aylık Görünüm").Checked==Preferences.MonthlyView)throw new Exception("Aylık görünüm anahtarı");
      row("Gelişmiş Filo Modu").PerformClick();
      if(Preferences.AdvancedFleet==advanced||row("İş Kaydı Alanları").Visible!=Preferences.AdvancedFleet)throw new Exception("Gelişmiş filo anahtarı");
      row("Hareketli Menü Arka Planı").PerformClick();
      if(Preferences.AnimatedSidebar==motion||row("Hareketli Menü Arka Planı").Checked==motion)throw new Exception("Hareketli menü anahtarı");
      When("İş Kaydı Alanları",f=>{Named<CheckBox>(f,"Operatör alanını göster").Checked=false;AllControls(f).OfType<ComboBox>().First().SelectedItem="Plaka";Named<Button>(f,"Kaydet").PerformClick();});
      row("İş Kaydı Alanları").PerformClick();
      row("İşlem Kayıtları").PerformClick();
    });
    ShowProfile();Check();
    if(OpenPage("Ayarlar")!=null||tabs.SelectedIndex!=6)throw new Exception("İşlem Kayıtları sayfası açılmadı");
    Preferences.Load();
    if(Preferences.MonthlyView==monthly||Preferences.AdvancedFleet==advanced||Preferences.AnimatedSidebar==motion||Preferences.JobFieldOperator||Preferences.JobMachineLabel!="Plaka")throw new Exception("Görünüm ve iş alanı ayarları kalıcı değil");

    When("Parola değiştir",f=>{
      TextBox[] boxes=AllControls(f).OfType<TextBox>().ToArray();boxes[0].Text="yanlis";boxes[1].Text=boxes[2].Text="yeni7788";
      bool rejected=false;When("İşlem tamamlanamadı",m=>{rejected=true;m.Close();});Named<Button>(f,"Parolayı güncelle").PerformClick();
      if(!rejected||f.IsDisposed)throw new Exception("Yanlış mevcut parola kabul edildi");
      boxes[0].Text="1234";Named<Button>(f,"Parolayı güncelle").PerformClick();});
    ChangePassword();Check();
    Preferences.Load();if(!Preferences.Verify(Preferences.Username,"yeni7788"))throw new Exception("Yeni parola kalıcı değil");

    using(var image=new Bitmap(1440,990))using(var png=new MemoryStream()){image.Save(png,ImageFormat.Png);Preferences.SaveBackground(Convert.ToBase64String(png.ToArray()));}
    When("Giriş Arka Plan Resmini Değiştir",f=>{Named<Button>(f,"Varsayılanı Kullan").PerformClick();Named<Button>(f,"Kaydet").PerformClick();});
    BackgroundSettings();Check();
    Preferences.Load();if(Preferences.LoginBackground!="")throw new Exception("Giriş görseli varsayılana dönmedi");

    Preferences.SaveProfile(Preferences.Username,"YEDEK SAHİBİ","","","","");
    string backup=Path.Combine(folder,"ayar-testi.maayyedek"),extracted=Path.Combine(folder,"geri-yukleme");
    FullBackup.Create(backup,db);
    using(var zip=ZipFile.OpenRead(backup))if(zip.Entries.Any(e=>e.Name=="offline.dat")||zip.GetEntry("operator-kullanicilari.xml")==null||zip.GetEntry("IslemKayitlari/gecmis.log")==null)throw new Exception("Tam yedek içeriği");
    string tampered=Path.Combine(folder,"bozuk.maayyedek");File.Copy(backup,tampered);
    using(var zip=ZipFile.Open(tampered,ZipArchiveMode.Update)){zip.GetEntry("kayitlar.xml").Delete();using(var w=new StreamWriter(zip.CreateEntry("kayitlar.xml").Open()))w.Write("<MakineDefteri/>");}
    bool refused=false;try{FullBackup.ValidateAndExtract(tampered,Path.Combine(folder,"bozuk"));}catch{refused=true;}
    if(!refused)throw new Exception("Bozuk yedek kabul edildi");

    When("Tüm Verileri Sıfırla · Parola Onayı",f=>{AllControls(f).OfType<TextBox>().First().Text="yeni7788";When("Son Sıfırlama Onayı",m=>Named<Button>(m,"Yes").PerformClick());When("Sıfırlama Tamamlandı",m=>m.Close());Named<Button>(f,"Parolayı Doğrula").PerformClick();});
    ResetAllData(this);Check();
    if(db.Tables["Makineler"].Rows.Count!=0||db.Tables["İşler"].Rows.Count!=0||OperatorUsers.Load().Length!=0)throw new Exception("Tüm veriler sıfırlanmadı");
    Preferences.SaveProfile(Preferences.Username,"BAŞKA AD","","","","");
    DataSet restored=FullBackup.ValidateAndExtract(backup,extracted);FullBackup.RestoreAuxiliary(extracted);Preferences.Load();
    if(restored.Tables["İşler"].Rows.Find("ayar-is-1")==null||restored.Tables["Cariler"].Rows.Count!=1||Preferences.FullName!="YEDEK SAHİBİ"||OperatorUsers.Authenticate("operator1","Op5678!x")==null)throw new Exception("Tam yedek geri yüklenemedi");

    OpenTab(6);Audit.Event("Ayar Testi","aranacak-ozel-kayit");
    TabPage history=tabs.TabPages[6];DataGridView grid=AllControls(history).OfType<DataGridView>().First();TextBox query=AllControls(history).OfType<TextBox>().First();
    query.Text="aranacak-ozel-kayit";Named<Button>(history,"Yenile").PerformClick();
    if(grid.Rows.Count!=1)throw new Exception("İşlem Kayıtları yenilenmedi veya arama bulmadı");
    query.Text=Environment.UserName;int mine=grid.Rows.Count;query.Text="";
    if(mine==0||mine!=grid.Rows.Count||!Audit.Table().Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["İşlem"])=="Tüm Veriler Sıfırlandı"))throw new Exception("İşlem Kayıtları listesi");
  }
}
