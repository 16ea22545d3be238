using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// --fleet-test: makine, iş ve gider kayıt düzenleyicisi, makine paneli çalışma süresi, arşiv / Aktife Al ve makine birleştirme.
static class FleetTests {
  public static void Run() {
    string folder=Path.Combine(Environment.CurrentDirectory,"fleet-test-"+Guid.NewGuid().ToString("N"));
    // One fresh folder holds the settings, licence and data for each run.
    Preferences.Folder=Path.Combine(folder,"Ayarlar");OfflineLicense.Folder=Path.Combine(folder,"Lisans");Preferences.Load();OfflineLicense.Load();
    // A dialog that never closes would hang the run, so after 120 s this writes a failure and
    // exits with code 1. Leaving the block disposes the timer.
    using(new System.Threading.Timer(_=>{File.WriteAllText("fleet-failure.txt","Zaman aşımı: bir makine penceresi kapanmadı");Environment.Exit(1);},null,120000,System.Threading.Timeout.Infinite)) {
      string data=Path.Combine(folder,"Veriler");Directory.CreateDirectory(data);
      using(var main=new MainForm(data)) { main.Show();Application.DoEvents();main.TestFleetJobs(Path.Combine(data,"kayitlar.xml"));main.Close(); }
    }
    File.WriteAllText("fleet-test-result.txt","PASS: makine/iş/gider düzenleyicisi (model görseli, KDV dahil gelir, yeni cari, yarım saat kuralı), çalışma süresi, arşiv ve Aktife Al, makine birleştirme, kayıt dosyası");
  }
}

internal partial class MainForm : Form {
  public void TestFleetJobs(string file){
    string image;ModelCatalog.TryImage("MT 1840",out image);
    // The plates are typed in lower case but looked up in upper case. Their Sıra values follow the
    // entry order, 1 then 2.
    foreach(string plate in new[]{"34 flt 01","06 flt 02"}){
      Drive("Yeni kayıt • Makineler",()=>Edit("Makineler",null),f=>{Field(f,"Plaka").Text=plate;Field(f,"Model").Text="MT 1840";Field(f,"Operatör").Text="ALİ DEMİR";Click(f,"Kaydet");});
    }
    DataRow machine=db.Tables["Makineler"].Rows.Find("34 FLT 01");
    if(machine==null||Convert.ToInt32(machine["Sıra"])!=1||Convert.ToInt32(db.Tables["Makineler"].Rows.Find("06 FLT 02")["Sıra"])!=2||Convert.ToString(machine["Gorsel"])!=image)throw new Exception("Makine düzenleyicisi: plaka, sıra veya model görseli");
    Drive("Yeni kayıt • İşler",()=>Edit("İşler",null,"34 FLT 01"),f=>{
      Field(f,"Müşteri").Text="YENİ MÜŞTERİ";Field(f,"İş").Text="YÜKLEME";((NumericUpDown)Field(f,"Saat")).Value=7.3m;((NumericUpDown)Field(f,"Gelir (KDV hariç) (TL)")).Value=1000m;
      Field(f,"KDV oranı").Text="%20";Field(f,"Tahsilat (TL)").Text="600";Field(f,"Müşteri telefonu").Text="0555 000 00 01";
      // 7.3 hours is not a half-hour step, so the form must stay open and nothing may be saved.
      Drive("İşlem tamamlanamadı",()=>Click(f,"Kaydet"),m=>{});
      if(f.IsDisposed||db.Tables["İşler"].Rows.Count!=0)throw new Exception("0,5 saatlik adım kuralı uygulanmadı");
      ((NumericUpDown)Field(f,"Saat")).Value=7.5m;Click(f,"Kaydet");
    });
    DataRow job=db.Tables["İşler"].Rows.Cast<DataRow>().Single();DataRow customer=db.Tables["Cariler"].Rows.Find(job["CariKimlik"]);
    // 1000 excluding 20% VAT is stored as 1200, and the new customer must carry the phone number.
    if((decimal)job["Gelir"]!=1200m||(decimal)job["Tahsilat"]!=600m||(decimal)job["Saat"]!=7.5m||Convert.ToString(job["Operatör"])!="ALİ DEMİR"||customer==null||Convert.ToString(customer["Telefon"])!="0555 000 00 01")
      throw new Exception("İş düzenleyicisi: KDV dahil gelir, tahsilat, operatör veya yeni cari");
    Drive("Yeni kayıt • Giderler",()=>Edit("Giderler",null,"06 FLT 02"),f=>{((NumericUpDown)Field(f,"Tutar (TL)")).Value=400m;Field(f,"Tür").Text="Bakım";Click(f,"Kaydet");});
    // Counting from tomorrow must give 0 for a job dated today.
    if(MachineWorkHours("34 FLT 01",null,DateTime.MaxValue)!=7.5||MachineWorkHours("34 FLT 01",DateTime.Today.AddDays(1),DateTime.MaxValue)!=0)throw new Exception("Makine paneli çalışma süresi");
    // "Geçen ay" leaves out today's job, and the report title must end with the period text.
    ApplyPeriodPreset("Geçen ay");DataTable exported=MachineRows("İşler","34 FLT 01");
    if(exported.Rows.Count!=0||!Convert.ToString(exported.ExtendedProperties["ReportTitle"]).EndsWith(DisplayPeriodText()))throw new Exception("Makine dışa aktarımı seçili dönemin dışındaki işleri içeriyor");
    bool deleted=false;
    // Handlers for the dialogs opened by the click are registered before it, since the click
    // blocks until they close. The machine is archived, not removed.
    Drive("Makineyi Sil · Parola Onayı",()=>deleted=DeleteMachine(machine,this),f=>{AllControls(f).OfType<TextBox>().First().Text="1234";When("Makineyi Arşivle",m=>Click(m,"Yes"));Click(f,"Parolayı Doğrula");});
    if(!deleted||Convert.ToBoolean(machine["Aktif"])||fleet.Controls.OfType<MachineCard>().Any(c=>c.Plate=="34 FLT 01"))throw new Exception("Makine arşive alınmadı");
    Drive("Makine Arşivi",ShowMachineArchive,f=>Click(f,"Aktife Al"));
    if(!Convert.ToBoolean(machine["Aktif"])||!fleet.Controls.OfType<MachineCard>().Any(c=>c.Plate=="34 FLT 01"))throw new Exception("Aktife Al çalışmadı");
    Drive("Kopya Makineleri Birleştir",ShowMachineMerge,f=>{
      // The expense on 06 FLT 02 must end up on 34 FLT 01, which is left as the only machine.
      ComboBox[] boxes=AllControls(f).OfType<ComboBox>().ToArray();boxes[0].SelectedIndex=1;boxes[1].SelectedIndex=0;
      When("Makine Birleştirme",m=>Click(m,"Yes"));When("Birleştirme Tamamlandı",d=>{});Click(f,"Geçmişi Taşı ve Birleştir");
    });
    // The checks read the file back from disk, so they prove the changes were written and not just
    // held in memory.
    DataSet saved=Store.Schema();saved.ReadXml(file,XmlReadMode.IgnoreSchema);
    if(saved.Tables["Makineler"].Rows.Count!=1||saved.Tables["Giderler"].Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["Plaka"])!="34 FLT 01")||!Convert.ToBoolean(saved.Tables["Makineler"].Rows[0]["Aktif"]))
      throw new Exception("Birleştirme veya Aktife Al kayıt dosyasına yazılmadı");
  }
}
