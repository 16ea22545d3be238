/*
 * Runs a self-check of the business features, where each step builds data, calls the feature and
 * raises an exception on the first mismatch. It covers account balances and the overdue status,
 * the statement PDF, the XML round trip of the company name, the theme colour, operator login,
 * hour and billing calculations, number entry formatting and parsing, pending pricing rows,
 * operator notices, demo seeding, model images, and full backups of a filled and an empty data
 * set. A result file is written at the end.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
internal static class FinalTests
{
    /// <summary>
    /// A failed check throws with its message, which stops Run before the result file is written.
    /// </summary>
    static void Assert(bool ok,string message){if(!ok)throw new Exception(message);} 
    public static void Run()
    {
        DataSet s=Store.Schema();
        s.Tables["Makineler"].Rows.Add("34 PDF 019","Manitou MT 1840","ALİ YILMAZ");
        DataRow c=Accounts.Add(s,"KEMAL ARSLAN","05550000000"); c["Şirket Adı"]="ARSLAN YAPI A.Ş."; string id=(string)c["Kimlik"];
        // Adds 34 jobs dated from 40 to 7 days before today, with amounts starting at 1200 and
        // rising by 75; every third job has 450 paid. All jobs are linked to the account's id, so
        // a balance is left open and older entries pass the seven-day mark.
        for(int i=0;i<34;i++){DateTime when=DateTime.Today.AddDays(-40+i); decimal amount=1200+i*75,paid=i%3==0?450:0; s.Tables["İşler"].Rows.Add("pdf-job-"+i,when,"34 PDF 019",c["Müşteri"],"MERKEZ ŞANTİYE","YÜKLEME","ALİ YILMAZ",8M,amount,paid,id);}    
        AccountBalance b=Accounts.Calculate(s,id,DateTime.Today);
        Assert(b.Overdue>0 && b.Status=="7 Günü Aştı","7 günlük cari eşiği çalışmadı");
        string pdf=Path.Combine(Environment.CurrentDirectory,"account-statement-v19.pdf");
        AccountPdf.Save(pdf,c,Accounts.Statement(s,id),b);
        // With 34 rows the statement has two pages; the 100000-byte minimum is evidence that the
        // page images were embedded.
        Assert(File.Exists(pdf)&&new FileInfo(pdf).Length>100000,"Cari PDF üretilemedi");
        string cari=Path.Combine(Environment.CurrentDirectory,"company-v19.xml"); s.WriteXml(cari,XmlWriteMode.WriteSchema);
        // The file is read into a fresh schema, ignoring its saved schema, and Migrate runs before
        // the row is looked up by id.
        DataSet open=Store.Schema(); open.ReadXml(cari,XmlReadMode.IgnoreSchema); Accounts.Migrate(open);
        Assert(Convert.ToString(open.Tables["Cariler"].Rows.Find(id)["Şirket Adı"])=="ARSLAN YAPI A.Ş.","Şirket adı kalıcı değil");
        // A new unique folder makes Load start without any saved preferences.
        Preferences.Folder=Path.Combine(Environment.CurrentDirectory,"operator-test-v21-"+Guid.NewGuid().ToString("N")); Preferences.Load();
        Theme.Use(Preferences.ThemeArgb);
        Assert(Theme.Accent.ToArgb()==Color.FromArgb(190,32,46).ToArgb(),"Fenriren kırmızısı sabit tema değil");
        OperatorUsers.Put(null,"operator1","ALİ YILMAZ","34 PDF 019","Test5678!",true);
        OperatorAccount op=OperatorUsers.Authenticate("operator1","Test5678!");
        Assert(op!=null && op.Name=="ALİ YILMAZ" && op.Plate=="34 PDF 019","Operatör girişi veya makine ataması çalışmadı");
        Assert(OperatorUsers.Authenticate("operator1","yanlis")==null,"Hatalı operatör parolası kabul edildi");
        // From 08:17 to 17:02 is 8 hours 45 minutes, which is 8.75.
        Assert(OperatorWork.Hours("08:17","17:02")==8.75M,"Başlangıç/bitiş saat hesabı");
        using(NumericUpDown n=new NumericUpDown()){ NumberEntry.Attach(n); Assert(Convert.ToString(n.Tag)=="FenrirenNumberSelect","Sayısal alan seçme davranışı eklenmedi"); }
        Assert(NumberEntry.MoneyText(7000M)=="7000" && NumberEntry.MoneyText(7000.50M)=="7000,5","Tahsilat alanı gereksiz ,00 gösteriyor");
        // A dot is read as a thousands separator and a comma as the decimal separator.
        Assert(NumberEntry.ParseMoney("7.000","Tahsilat")==7000M && NumberEntry.ParseMoney("7000,50","Tahsilat")==7000.50M,"Tahsilat tutarı yerel biçimde okunamadı");
        // The row is filled column by column and marked as awaiting pricing, then read back by its
        // key.
        DataRow pending=s.Tables["İşler"].NewRow(); pending["Kimlik"]="pending-price"; pending["Tarih"]=DateTime.Today; pending["Plaka"]="34 PDF 019"; pending["Müşteri"]=c["Müşteri"]; pending["Şantiye"]="TEST"; pending["İş"]="TEST"; pending["Operatör"]="ALİ YILMAZ"; pending["Saat"]=8.5M; pending["Gelir"]=0M; pending["Tahsilat"]=0M; pending["CariKimlik"]=id; pending["FiyatDurumu"]="Fiyatlandırma Bekliyor"; s.Tables["İşler"].Rows.Add(pending);
        Assert(Convert.ToString(s.Tables["İşler"].Rows.Find("pending-price")["FiyatDurumu"])=="Fiyatlandırma Bekliyor","Sonradan fiyatlandırma durumu");
        // A reversed time range must throw; any exception counts as a rejection.
        bool invalidRejected=false; try{ OperatorWork.Hours("17:00","08:30"); }catch{ invalidRejected=true; }
        Assert(invalidRejected,"Geçersiz saat aralığı kabul edildi");
        Assert(OperatorWork.Billing(8.75M)==9M && OperatorWork.Billing(8.2M)==8M,"Yönetici yarım/tam saat fiyatlandırması");
        DataTable notices=s.Tables["OperatorBildirimleri"];
        notices.Rows.Add("notice-1","operator1",op.Name,op.Plate,"ÖRNEK İNŞAAT","MERKEZ","YÜKLEME","fotoğraf","Bekliyor","",DateTime.Today,8M,DateTime.Now);
        Assert(notices.Rows.Count==1 && Convert.ToString(notices.Rows[0]["Durum"])=="Bekliyor","Operatör bildirimi kaydedilemedi");
        Theme.Use(Color.FromArgb(190,32,46).ToArgb());
        DataSet demo=Store.Schema();
        DemoData.Seed(demo);
        // Seeding a fresh schema must produce exactly these row counts.
        Assert(demo.Tables["Makineler"].Rows.Count==4 && demo.Tables["Cariler"].Rows.Count==4 && demo.Tables["İşler"].Rows.Count==10 && demo.Tables["Giderler"].Rows.Count==7,"İlk kurulum demo verileri");
        foreach(string name in ModelCatalog.Names)
        {
            string encoded; Assert(ModelCatalog.TryImage(name,out encoded)&&UserImages.Decode(encoded)!=null,"Hazır model görseli: "+name);
        }
        string backup=Path.Combine(Environment.CurrentDirectory,"full-backup-v130.maayyedek");
        string extracted=Path.Combine(Environment.CurrentDirectory,"full-backup-check-"+Guid.NewGuid().ToString("N"));
        // The full backup is created, validated and extracted, and its machine and job counts are
        // compared with the source; the extraction folder is deleted afterwards.
        FullBackup.Create(backup,s);
        DataSet restored=FullBackup.ValidateAndExtract(backup,extracted);
        Assert(restored.Tables["Makineler"].Rows.Count==s.Tables["Makineler"].Rows.Count&&restored.Tables["İşler"].Rows.Count==s.Tables["İşler"].Rows.Count,"Tam yedek doğrulaması");
        Directory.Delete(extracted,true);
        DataSet empty=Store.Schema();
        string emptyBackup=Path.Combine(Environment.CurrentDirectory,"empty-backup-v160.maayyedek");
        string emptyExtracted=Path.Combine(Environment.CurrentDirectory,"empty-backup-check-"+Guid.NewGuid().ToString("N"));
        // The same round trip with an empty data set must restore empty tables.
        FullBackup.Create(emptyBackup,empty);
        DataSet restoredEmpty=FullBackup.ValidateAndExtract(emptyBackup,emptyExtracted);
        Assert(restoredEmpty.Tables["Makineler"].Rows.Count==0&&restoredEmpty.Tables["İşler"].Rows.Count==0,"Boş firma yedeği geri yüklenemedi");
        Directory.Delete(emptyExtracted,true);
        // Reached only when every check has passed.
        File.WriteAllText("final-test-result.txt","PASS: şirket adı, 7 günlük eşik, cari PDF, sabit Fenriren teması, operatör hesabı, parola, makine ataması, yarım saatli çalışma süresi, bildirim şeması, dolu ve boş firma tam yedeği");
    }
}
