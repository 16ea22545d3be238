/*
 * Runs an end-to-end self-check inside a new uniquely named folder. It throws an exception with a
 * Turkish label at the first failed expectation, and writes a PASS summary only when every step
 * succeeds. It covers audit diffs, failed writes, password hiding, background cropping and
 * persistence, Excel export, the main form UI and log tamper detection. The steps share one
 * DataSet and one audit log, so later checks build on entries and files written earlier.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

static class RevisionTests {
  public static void Run() {
    string folder=Path.Combine(Environment.CurrentDirectory,"revision-test-"+Guid.NewGuid().ToString("N"));
    // Both folders are redirected before loading, so the loads point at the fresh test folder.
    Directory.CreateDirectory(folder);Preferences.Folder=Path.Combine(folder,"Ayarlar");OfflineLicense.Folder=Path.Combine(folder,"Lisans");Preferences.Load();OfflineLicense.Load();
    DataSet set=Store.Schema();
    set.Tables["Makineler"].Rows.Add("34 TEST 01","Manitou MT 1840","Örnek Operatör","");
    // The snapshot is taken before the expense row is added, so the diff must report an added row
    // showing 1250.
    DataSet oldSet=set.Copy();set.Tables["Giderler"].Rows.Add("g1",DateTime.Today,"34 TEST 01","Yakıt","Örnek gider",1250m);
    string d=Audit.Diff(oldSet,set);if(!d.Contains("EKLENDİ")||!d.Contains("1250"))throw new Exception("Ekleme geçmişi");Audit.Event("Test",d);
    // Changing Tutar from 1250 to 1500 must produce a changed entry that contains both the old and
    // the new value.
    oldSet=set.Copy();set.Tables["Giderler"].Rows[0]["Tutar"]=1500m;d=Audit.Diff(oldSet,set);if(!d.Contains("1250")||!d.Contains("1500")||!d.Contains("DEĞİŞTİRİLDİ"))throw new Exception("Eski/yeni değerler");Audit.Event("Test",d);
    oldSet=set.Copy();set.Tables["Giderler"].Rows.Clear();if(!Audit.Diff(oldSet,set).Contains("SİLİNDİ"))throw new Exception("Silme geçmişi");
    string backup=Path.Combine(folder,"atomic.xml");File.WriteAllText(backup,"önce");
    bool failed=false;
    // The write delegate always throws. The check below requires the IOException to escape, the
    // file to still hold "önce", and a failed entry to be recorded.
    try { Audit.Write(backup,p=>{throw new IOException("test");},"Test","Başarısız kayıt"); }catch(IOException){failed=true;}
    if(!failed||File.ReadAllText(backup)!="önce"||!Audit.Table().Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["Durum"]).Contains("Başarısız")))throw new Exception("Başarısız işlem korunması");
    // After the password change, no audit detail may contain the new password text.
    Preferences.Change("1234","qa5678","qa5678");
    if(Audit.Table().Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["Detay"]).Contains("qa5678")))throw new Exception("Parola günlüğe yazıldı");
    using(var img=new Bitmap(1200,800)) {
      using(Graphics g=Graphics.FromImage(img)) { g.Clear(Color.FromArgb(65,35,40));using(var br=new LinearGradientBrush(new Rectangle(0,0,1200,800),Color.FromArgb(150,15,25),Color.FromArgb(25,35,55),35)) { g.FillRectangle(br,0,0,1200,800); } }
      using(var dialog=new BackgroundDialog(img)) {
        // Zooming to 1.6 and dragging far out of range must leave the crop inside the 1200×800
        // image. The 0.01 margin allows for float rounding.
        dialog.Canvas.SetZoom(1.6f); dialog.Canvas.MoveImage(5000f,-5000f);
        var crop=dialog.Canvas.CropBounds;if(crop.X<-.01||crop.Y<-.01||crop.Right>1200.01||crop.Bottom>800.01)throw new Exception("Kadraj sınırları");
        // The 1440×990 export is saved and reloaded, and must decode back at exactly that size.
        Preferences.SaveBackground(dialog.Canvas.Export(1440,990));Preferences.Load();
        using(var restored=UserImages.Decode(Preferences.LoginBackground))if(restored.Width!=1440||restored.Height!=990)throw new Exception("Arka plan ölçüsü");
        dialog.Show();Application.DoEvents();Capture(dialog,"background-crop-v17.png");dialog.Close();
      }
    }
    using(var login=new LoginForm()) {
      login.Show();Application.DoEvents();if(login.BackgroundImage==null)throw new Exception("Arka plan uygulanmadı");
      Capture(login,"login-background-v17.png");login.Close();
    }
    foreach(DataTable table in set.Tables) TableExport.Save(Path.Combine(folder,table.TableName+".xlsx"),table,table.TableName);
    var jobs=new DataTable("Günlük İşler");jobs.Columns.Add("Tarih",typeof(DateTime));jobs.Columns.Add("Plaka");jobs.Columns.Add("Müşteri");jobs.Columns.Add("İş");jobs.Columns.Add("Saat",typeof(decimal));jobs.Columns.Add("Gelir",typeof(decimal));
    // The plate "=1+1" looks like a formula, so it probes how formula-like text is exported.
    jobs.Rows.Add(DateTime.Today,"34 TEST 01","Örnek İnşaat","Yükleme",8m,15000m);jobs.Rows.Add(DateTime.Today.AddDays(-1),"=1+1","Örnek Yapı","Malzeme Taşıma",6m,12000m);
    TableExport.Save("all-sections-sample.xlsx",jobs,jobs.TableName);
    XNamespace ns="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    using(var p=Package.Open("all-sections-sample.xlsx",FileMode.Open,FileAccess.Read)) {
      XDocument sheet;using(Stream s=p.GetPart(new Uri("/xl/worksheets/sheet1.xml",UriKind.Relative)).GetStream()) {
        sheet=XDocument.Load(s);
        var cell=sheet.Descendants(ns+"c").First(c=>(string)c.Attribute("r")=="B8");
        // Cell B8 must be an inline string with no formula element.
        if((string)cell.Attribute("t")!="inlineStr"||cell.Element(ns+"f")!=null)throw new Exception("Excel metin güvenliği");
        if(!sheet.Descendants(ns+"autoFilter").Any())throw new Exception("Excel filtre");
      }
    }

    string dataDir=Path.Combine(folder,"Veriler");Directory.CreateDirectory(dataDir);
    // The schema is written with the data so that MainForm can load the tables from dataDir.
    set.WriteXml(Path.Combine(dataDir,"kayitlar.xml"),XmlWriteMode.WriteSchema);
    using(var main=new MainForm(dataDir)) { main.Show();Application.DoEvents();main.TestRevisionUi();main.Close(); }
    string log=Path.Combine(Preferences.Folder,"IslemKayitlari","gecmis.log");string valid=File.ReadAllText(log);
    // Inserting an x after every separator corrupts the log, so the next Event must throw.
    File.WriteAllText(log,valid.Replace("|","|x"));failed=false;try{Audit.Event("Test","Engellenmeli");}catch{failed=true;}if(!failed)throw new Exception("Bozuk geçmiş engellenmedi");
    // The valid content is restored first, then the log is hidden; logging must fail while it is
    // missing. The file is moved back before the result is checked.
    File.WriteAllText(log,valid);File.Move(log,log+".testcopy");failed=false;try{Audit.Event("Test","Eksik geçmiş");}catch{failed=true;}File.Move(log+".testcopy",log);
    if(!failed)throw new Exception("Eksik geçmiş algılanmadı");
    // Saving an empty background must clear it after a reload.
    Preferences.SaveBackground("");Preferences.Load();if(Preferences.LoginBackground!="")throw new Exception("Arka plan kaldırma");
    File.WriteAllText("revision-test-result.txt","PASS: eski/yeni/silinen kayıtlar; başarısız yazım; parola gizliliği; geçmiş bozulma ve kayıp algılama; arka plan kalıcılığı/kadraj/kaldırma; tüm veri tabloları ve boş Excel; formül metni; menü ve geçmiş UI");
  }
  public static void Capture(Form f,string path) {
    // Draws the form at its full outer size into a bitmap and saves the result to the given path.
    using(var img=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(img,new Rectangle(0,0,img.Width,img.Height));img.Save(path);}
  }
}
