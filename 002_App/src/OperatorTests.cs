using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// --operator-test: operatörün çalışma formu ve gider bildirimi, yöneticinin bildirim kutusu (uyarı, aktarım, düzenleme, red, gider onayı) ve operatör hesabı; formlar üzerinden.
partial class MainForm{
 /// <summary>
 /// Drives the operator and admin forms through their real dialogs. Each captured message caption
 /// is checked with Said.
 /// </summary>
 internal static class OperatorTests{
  /// <summary>
  /// Clears the recorded captions, so every check sees only messages shown since the previous one.
  /// </summary>
  static bool Said(string caption){bool r=answered.Contains(caption);answered.Clear();return r;}
  /// <summary>
  /// Switches to the pending list and refreshes it before selecting, so newly added submissions are
  /// present.
  /// </summary>
  static void Pick(MainForm f,Func<DataRow,bool> which){f.operatorArchive=false;f.RefreshSubmissions();Choose(f.operatorGrid,x=>which(f.db.Tables["OperatorBildirimleri"].Rows.Find(x.Cells["Kimlik"].Value)));}
  /// <summary>
  /// Hands the action the transfer dialog's numeric inputs, its first check box and the dialog
  /// itself.
  /// </summary>
  static void Transfer(MainForm f,string work,Action<NumericUpDown[],CheckBox,Form> act){Pick(f,r=>(string)r["YapilanIs"]==work);Drive("Günlük İşlere Aktar",f.TransferSubmission,d=>act(AllControls(d).OfType<NumericUpDown>().ToArray(),AllControls(d).OfType<CheckBox>().First(),d));}
  public static void Run(){
   string root=Path.Combine(Environment.CurrentDirectory,"operator-test-"+Guid.NewGuid().ToString("N")),data=Path.Combine(root,"data");Directory.CreateDirectory(data);
   OfflineLicense.Folder=Path.Combine(root,"license");OfflineLicense.Load();Preferences.Folder=Path.Combine(root,"settings");Preferences.Load();OperatorData.Folder=data;
   DataSet seed=Store.Schema();seed.Tables["Makineler"].Rows.Add("34 OPR 01","Manitou MT 1840","ALİ YILMAZ");seed.WriteXml(Path.Combine(data,"kayitlar.xml"),XmlWriteMode.WriteSchema);
   // The top-left pixel is red so rotation checks can track where that corner ends up.
   string photo;using(var bmp=new Bitmap(64,32))using(var ms=new MemoryStream()){using(var g=Graphics.FromImage(bmp))g.Clear(Color.SteelBlue);bmp.SetPixel(0,0,Color.Red);bmp.Save(ms,ImageFormat.Png);photo=Convert.ToBase64String(ms.ToArray());}
   // Preset answer so the share prompt does not block the test.
   answers["WhatsApp Paylaş"]=DialogResult.No;
   using(Answering()){
   // Operatör: fotoğrafsız form reddedilir; iki form ve iki gider (biri bilinmeyen plakayla) gönderilir.
   Session.IsOperator=true;Session.Username="operator1";Session.OperatorName="ALİ YILMAZ";Session.Plate="34 OPR 01";
   using(var o=new OperatorForm()){o.Show();Application.DoEvents();
    TextBox[] boxes=AllControls(o).OfType<TextBox>().ToArray();DateTimePicker[] times=AllControls(o).OfType<DateTimePicker>().ToArray();ImagePicker image=AllControls(o).OfType<ImagePicker>().First();
    // Fields are addressed by position. The end time is minutes after midnight.
    Action<string,string,int> send=(work,picture,endMinutes)=>{boxes[0].Text="örnek inşaat";boxes[1].Text="merkez";boxes[2].Text=work;image.Data=picture;times[1].Value=DateTime.Today.AddMinutes(endMinutes);Click(o,"Bildirimi Gönder");};
    // The first send has no photo and must be refused.
    send("YÜKLEME","",17*60);Assert(Said("Bildirim Gönderilemedi"),"Fotoğrafsız çalışma formu kabul edildi");
    send("YÜKLEME",photo,17*60);Assert(Said("Bildirim Kaydedildi"),"Çalışma formu gönderilemedi");
    // This end time is 20 minutes earlier than the first form's, yet the stored hours must be 9
    // and 8.5, which shows rounding to half hours.
    send("TAŞIMA",photo,16*60+40);
    foreach(string plate in new[]{"34 OPR 01","99 YOK 99"})Drive("Gider Bildirimi",()=>Click(o,"Gider Bildir"),d=>{AllControls(d).OfType<TextBox>().First().Text=plate;AllControls(d).OfType<NumericUpDown>().First().Value=1250;AllControls(d).OfType<ImagePicker>().First().Data=photo;Click(d,"Gider Bildirimini Gönder");});
    o.Close();}
   DataSet sent=OperatorData.Load();DataTable forms=sent.Tables["OperatorBildirimleri"];
   // The company was typed in lower case and must be stored in Turkish upper case, with i becoming
   // İ.
   Assert(forms.Rows.Count==2&&forms.Rows.Cast<DataRow>().All(r=>(string)r["Durum"]=="Bekliyor"&&(string)r["Firma"]=="ÖRNEK İNŞAAT"&&(string)r["Gorsel"]==photo),"Operatör çalışma formları kaydedilmedi");
   Assert(forms.Rows.Cast<DataRow>().Select(r=>(decimal)r["Saat"]).OrderBy(x=>x).SequenceEqual(new[]{8.5M,9M}),"Bildirilen çalışma süresi yarım saate yuvarlanmadı");
   Assert(sent.Tables["OperatorGiderBildirimleri"].Rows.Count==2,"Operatör gider bildirimi kaydedilmedi");
   Session.Admin();
   using(MainForm f=new MainForm(data)){f.Show();Application.DoEvents();
    // Yeni bildirim uyarısı: başka sayfadayken ses çalınır, bildirim sayfasında okundu olarak kaydedilir.
    f.tabs.SelectedIndex=0;DateTime before=DateTime.Now;f.lastAlertSound=DateTime.MinValue;f.AlertTick();Assert(f.lastAlertSound>=before,"Yeni bildirim uyarısı çalmadı");
    f.tabs.SelectedIndex=7;f.AlertTick();Assert(OperatorData.Load().Tables["OperatorBildirimleri"].Rows.Cast<DataRow>().All(r=>true.Equals(r["Okundu"])),"Görülen bildirimler okundu kaydedilmedi");
    // Görsel: iki kez sola döndürülen yatay form ters döner.
    Pick(f,r=>(string)r["YapilanIs"]=="YÜKLEME");
    // After two left turns (180°) the image is still 64 wide and the red corner is at (63,31).
    Drive("Çalışma Formu · ALİ YILMAZ · "+DateTime.Today.ToString("dd.MM.yyyy"),f.ShowSubmissionImage,d=>{Click(d,"↶ Sola Döndür");Click(d,"↶ Sola Döndür");Bitmap shown=(Bitmap)AllControls(d).OfType<PictureBox>().First().Image;Assert(shown.Width==64&&shown.GetPixel(63,31).R==255,"Sola döndür ikinci basışta geri döndü");});
    // Aktarım: KDV dahil gelirden fazla tahsilat reddedilir; fiyatlı iş KDV dahil gelirle, diğeri sonra fiyatlandırılmak üzere aktarılır.
    Transfer(f,"YÜKLEME",(n,later,d)=>{n[0].Value=10000;n[1].Value=13000;Click(d,"Onayla ve Aktar");Assert(Said("Aktarım Yapılamadı")&&d.Visible,"Fazla tahsilat kabul edildi");n[1].Value=2000;Click(d,"Onayla ve Aktar");});
    Transfer(f,"TAŞIMA",(n,later,d)=>{later.Checked=true;Click(d,"Onayla ve Aktar");});
    // Sorted by hours, so the 9-hour job comes first.
    DataRow[] jobs=f.db.Tables["İşler"].Rows.Cast<DataRow>().OrderByDescending(r=>(decimal)r["Saat"]).ToArray();
    Assert(jobs.Length==2&&(decimal)jobs[0]["Gelir"]==12000M&&(decimal)jobs[0]["Tahsilat"]==2000M&&(decimal)jobs[0]["Saat"]==9M&&(string)jobs[0]["FiyatDurumu"]=="Fiyatlandırıldı","Fiyatlı aktarım yanlış");
    // Both jobs share one company, so only one account may exist.
    Assert((decimal)jobs[1]["Gelir"]==0M&&(string)jobs[1]["FiyatDurumu"]=="Fiyatlandırma Bekliyor"&&f.db.Tables["Cariler"].Rows.Count==1,"Sonra fiyatlandırılacak aktarım yanlış");
    Assert(f.db.Tables["OperatorBildirimleri"].Rows.Cast<DataRow>().All(r=>(string)r["Durum"]=="Aktarıldı"&&f.db.Tables["İşler"].Rows.Find(r["IsKimlik"])!=null),"Aktarılan bildirim işe bağlanmadı");
    // Düzenleme ve red: saatsiz bildirim açılır, geçersiz saat reddedilir, düzeltilen saat kaydedilir; sonra bildirim reddedilir.
    DataRow extra=f.db.Tables["OperatorBildirimleri"].Rows.Add(Guid.NewGuid().ToString(),"operator1","ALİ YILMAZ","34 OPR 01","ÖRNEK İNŞAAT","MERKEZ","KAZI","","Bekliyor","",DateTime.Today,8M,DateTime.Now);
    Pick(f,r=>r==extra);
    Drive("Operatör Bildirimini Düzenle",f.EditSelectedSubmission,d=>{Click(d,"Değişiklikleri Kaydet");Assert(Said("Düzenleme Yapılamadı"),"Geçersiz saat aralığı kaydedildi");DateTimePicker[] t=AllControls(d).OfType<DateTimePicker>().ToArray();t[1].Value=DateTime.Today.AddHours(8);t[2].Value=DateTime.Today.AddHours(12.5);Click(d,"Değişiklikleri Kaydet");});
    Assert((string)extra["Baslangic"]=="08:00"&&(decimal)extra["Saat"]==4.5M,"Bildirim düzenlemesi kaydedilmedi");
    Pick(f,r=>r==extra);f.RejectSubmission();Assert((string)extra["Durum"]=="Reddedildi","Bildirim reddedilemedi");
    // Gider onayı: makinesi olmayan plaka gidere dönmez ve reddedilir; doğru plaka Giderler'e aktarılır.
    Drive("Operatör Gider Onayları",f.ShowExpenseApprovals,d=>{Click(d,"Gideri Oluştur");Assert(Said("Gider Oluşturulamadı")&&f.db.Tables["Giderler"].Rows.Count==0,"Bilinmeyen plakalı gider oluşturuldu");Click(d,"Reddet");Click(d,"Gideri Oluştur");});
    DataTable costs=f.db.Tables["OperatorGiderBildirimleri"];
    Assert(costs.Select("Durum='Reddedildi'").Length==1&&(string)costs.Select("Durum='Reddedildi'")[0]["Plaka"]=="99 YOK 99"&&costs.Select("Durum='Onaylandı'").Length==1,"Gider onay durumları yanlış");
    Assert(f.db.Tables["Giderler"].Rows.Count==1&&(decimal)f.db.Tables["Giderler"].Rows[0]["Tutar"]==1250M&&(string)f.db.Tables["Giderler"].Rows[0]["Plaka"]=="34 OPR 01","Onaylanan gider Giderler'e aktarılmadı");
    // Operatör hesabı önce online sunucuya gider: bağlantı yoksa yerel hesap da açılmaz.
    f.tabs.SelectedIndex=8;Application.DoEvents();
    // No server is reachable here, so saving must fail and no local operator may be created.
    Drive("Operatör Hesabı Oluştur",()=>Click(f.tabs.TabPages[8],"Yeni Operatör"),d=>{TextBox[] t=AllControls(d).OfType<TextBox>().ToArray();t[0].Text="operator2";t[1].Text="VELİ KAYA";AllControls(d).OfType<ComboBox>().First().Text="34 OPR 01";t[2].Text="Parola1234";Click(d,"Kaydet");});
    Assert(Said("Operatör Kaydedilemedi")&&OperatorUsers.Load().Length==0,"Online bağlantı olmadan operatör oluşturuldu");
    f.Close();}
   // Süresi dolan deneme: operatör gider bildirimi yazılmaz.
   long now=OfflineLicense.Now;File.WriteAllText(Path.Combine(OfflineLicense.Folder,"offline.dat"),new JavaScriptSerializer().Serialize(new OfflineCache{highWater=now,trialStartedAt=now-8L*24*3600*1000,installationId=Guid.NewGuid().ToString("D"),installationSecret=Convert.ToBase64String(new byte[32])}));OfflineLicense.Load();
   Session.IsOperator=true;
   using(var o=new OperatorForm()){o.Show();Application.DoEvents();Drive("Gider Bildirimi",()=>Click(o,"Gider Bildir"),d=>{AllControls(d).OfType<NumericUpDown>().First().Value=500;AllControls(d).OfType<ImagePicker>().First().Data=photo;Click(d,"Gider Bildirimini Gönder");});o.Close();}
   // The count must stay at the two expenses sent earlier.
   Assert(Said("Gider Gönderilemedi")&&OperatorData.Load().Tables["OperatorGiderBildirimleri"].Rows.Count==2,"Lisanssız gider bildirimi yazıldı");
   }
   // Written only when every assertion passed.
   File.WriteAllText("operator-test-result.txt","PASS: operatör çalışma formu (fotoğraf zorunlu, yarım saat), gider bildirimi ve lisans kontrolü; yeni bildirim uyarısı ve okundu; fiyatlı ve sonra fiyatlandırılacak aktarım, fazla tahsilat reddi; saatsiz bildirim düzenleme ve red; gider onayı ve bilinmeyen plaka reddi; operatör hesabı online önce");
  }
 }
}
