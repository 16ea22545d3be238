/*
 * Drives the offers workflow end to end against a throwaway folder, acting through the real forms
 * and menus as a user would. Drive and When (from MainForm) open each dialog and act inside it,
 * while Answering auto-confirms message boxes and feeds file names to file dialogs. Results are
 * checked against the offer tables and against files written to disk, and a final reopen of the
 * same data folder proves persistence. Any failed Assert throws, so the PASS file is written only
 * when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// --offer-test: Şirket Bilgilerim, Tekliflerim (yeni/düzelt/sil, liste toplamı), baskı önizleme, PDF ve PNG; bir kullanıcı gibi formlar üzerinden.
partial class MainForm{
 internal static class OfferTests{
  /// <summary>
  /// Clearing CurrentCell ends any cell edit in progress before the bound table is read or filled.
  /// </summary>
  static DataTable Lines(Form d){DataGridView g=AllControls(d).OfType<DataGridView>().First();g.CurrentCell=null;return (DataTable)g.DataSource;}
  static void Line(DataRow r,string text,decimal qty,string unit,decimal price){r["Açıklama"]=text;r["Miktar"]=qty;r["Birim"]=unit;r["Birim Fiyat"]=price;}
  static void Pick(MainForm f,string type){Choose(f.offerGrid,x=>Convert.ToString(x.Cells["Tür"].Value)==type);}
  static void Menu(MainForm f,string type,string item){Pick(f,type);f.offerGrid.ContextMenuStrip.Items.Cast<ToolStripItem>().First(x=>x.Text==item).PerformClick();}
  /// <summary>
  /// The last rendered page is turned into BMP bytes so two renders can be compared byte for byte.
  /// Every page bitmap is disposed, even when saving fails.
  /// </summary>
  static byte[] LastPage(MainForm f,DataRow r){var pages=f.RenderOffer(r);try{using(var ms=new MemoryStream()){pages.Last().Save(ms,ImageFormat.Bmp);return ms.ToArray();}}finally{pages.ForEach(x=>x.Dispose());}}
  /// <summary>
  /// This finds the first offer of the given type and returns its lines ordered by Sıra, the order
  /// they were entered.
  /// </summary>
  static DataRow[] Items(MainForm f,string type){string id=Convert.ToString(f.db.Tables["Teklifler"].Select("Tür='"+type+"'")[0]["Kimlik"]);return f.db.Tables["TeklifKalemleri"].Rows.Cast<DataRow>().Where(x=>Convert.ToString(x["TeklifKimlik"])==id).OrderBy(x=>(int)x["Sıra"]).ToArray();}
  static decimal Sum(IEnumerable<DataRow> rows){return rows.Sum(x=>(decimal)x["Miktar"]*(decimal)x["Birim Fiyat"]);}
  /// <summary>
  /// Single requires exactly one listed row of that type, so a duplicate in the list also fails the
  /// test.
  /// </summary>
  static decimal Listed(MainForm f,string type){return ((DataTable)f.offerGrid.DataSource).Rows.Cast<DataRow>().Where(x=>(string)x["Tür"]==type).Select(x=>(decimal)x["Toplam"]).Single();}
  public static void Run(){
   // A GUID-named root keeps each run's data, license and settings apart from real user files.
   string root=Path.Combine(Environment.CurrentDirectory,"offer-test-"+Guid.NewGuid().ToString("N")),data=Path.Combine(root,"data"),logo=Path.Combine(root,"logo.jpg");Directory.CreateDirectory(root);
   // License and preference folders are redirected and loaded before any MainForm is created.
   OfflineLicense.Folder=Path.Combine(root,"license");OfflineLicense.Load();Preferences.Folder=Path.Combine(root,"settings");Preferences.Load();
   using(var bmp=new Bitmap(120,60)){using(var g=Graphics.FromImage(bmp))g.Clear(Color.SteelBlue);bmp.Save(logo,ImageFormat.Jpeg);}
   // The Answering timer must stay alive for the whole run. Its recorded titles are what the
   // asserts below inspect.
   using(Answering()){
   using(MainForm f=new MainForm(data)){f.Show();f.tabs.SelectedTab=f.tabs.TabPages.Cast<TabPage>().First(x=>x.Text=="Tekliflerim");Application.DoEvents();
    // Şirket Bilgilerim: aralık dışı süre reddedilir; firma, banka, süre ve logo belgelere kaydedilir.
    Drive("Şirket Bilgilerim",f.EditCompanyInformation,d=>{Field(d,"Belge geçerlilik süresi (gün)").Text="400";Click(d,"Şirket Bilgilerini Kaydet");
     // A validity period of 400 days must be refused: an error box appears and no settings file is
     // written.
     Assert(answered.Contains("Şirket bilgileri kaydedilemedi")&&!File.Exists(f.CompanySettingsPath),"Geçersiz geçerlilik süresi kaydedildi");
     Field(d,"Belge geçerlilik süresi (gün)").Text="30";Field(d,"Firma adı").Text="TEST MAKİNE A.Ş.";Field(d,"Banka").Text="Ziraat Bankası";file=logo;Click(d,"Firma Logosu Seç");Click(d,"Şirket Bilgilerini Kaydet");});
    CompanyDocumentSettings s=CompanyDocumentSettings.Load(f.CompanySettingsPath);
    Assert(s.Name=="TEST MAKİNE A.Ş."&&s.Bank=="Ziraat Bankası"&&s.ValidityDays==30,"Şirket bilgileri kaydedilmedi");
    using(var img=Image.FromFile(f.BrandLogoPath))Assert(img.RawFormat.Equals(ImageFormat.Png)&&img.Width==120,"Firma logosu belgelerin okuduğu yere PNG olarak kaydedilmedi");
    // Yeni proforma (5 kalem, tr-TR kuruşlu değerler) ve tek kalemli fiyat teklifi.
    Drive("Proforma Hazırla",()=>Click(f,"+ Proforma Hazırla"),d=>{Field(d,"Müşteri / Firma *").Text="ÖRNEK İNŞAAT";Field(d,"Ödeme Koşulu").Text="Peşin ödeme";for(int i=0;i<4;i++)Click(d,"+  Yeni Kalem");DataTable t=Lines(d);
     // The lines add up to 10004 + 3000 + 4500 + 5130 + 5000 = 27634. With 20% KDV the listed
     // total is 27634 · 1.2 = 33160.80.
     Line(t.Rows[0],"Ekskavatör kiralama",8m,"Saat",1250.50m);Line(t.Rows[1],"Nakliye",1m,"Adet",3000m);Line(t.Rows[2],"Operatör",2.5m,"Gün",1800m);Line(t.Rows[3],"Yakıt",120m,"Litre",42.75m);Line(t.Rows[4],"Mobilizasyon",1m,"Takım",5000m);Click(d,"Belgeyi Kaydet");});
    // The first numeric box is set to 10, and the listed total of 3 · 7500 = 22500 is expected as
    // 24750, which is 22500 plus 10%.
    Drive("Fiyat Teklifi Hazırla",()=>Click(f,"+ Fiyat Teklifi"),d=>{Field(d,"Müşteri / Firma *").Text="DENİZ YAPI";AllControls(d).OfType<NumericUpDown>().First().Value=10m;Line(Lines(d).Rows[0],"Vinç hizmeti",3m,"Gün",7500m);Click(d,"Belgeyi Kaydet");});
    DataRow p=f.db.Tables["Teklifler"].Select("Tür='Proforma'")[0];
    Assert(f.db.Tables["Teklifler"].Rows.Count==2&&Items(f,"Proforma").Length==5&&Sum(Items(f,"Proforma"))==27634m&&(decimal)p["KDV Oranı"]==20m,"Proforma kalemleri doğru kaydedilmedi");
    Assert((DateTime)p["Geçerlilik Tarihi"]==((DateTime)p["Tarih"]).AddDays(30)&&(string)p["Ödeme Koşulu"]=="Peşin ödeme","Belge geçerliliği/ödeme koşulu şirket ayarından gelmedi");
    Assert(Listed(f,"Proforma")==33160.80m&&Listed(f,"Fiyat Teklifi")==24750m,"Tekliflerim listesindeki toplamlar hatalı");
    // Düzelt: aynı değerlerle açılır; sıralı tabloda seçili kalem silinir, yeni kalem eklenir, kayıt güncellenir.
    Drive("Proforma Düzelt",()=>Menu(f,"Proforma","Düzelt"),d=>{Assert(Field(d,"Müşteri / Firma *").Text=="ÖRNEK İNŞAAT"&&Field(d,"Ödeme Koşulu").Text=="Peşin ödeme"&&Lines(d).Rows.Count==5,"Proforma aynı değerlerle açılmadı");
     // Sorting changes the grid order away from the table order. The row to delete is therefore
     // picked through its DataBoundItem, not by index.
     DataGridView g=AllControls(d).OfType<DataGridView>().First();g.Sort(g.Columns["Açıklama"],ListSortDirection.Ascending);
     g.CurrentCell=g.Rows.Cast<DataGridViewRow>().First(x=>Convert.ToString(((DataRowView)x.DataBoundItem)["Açıklama"])=="Nakliye").Cells["Açıklama"];Click(d,"Seçili Kalemi Sil");
     Click(d,"+  Yeni Kalem");DataTable t=Lines(d);Line(t.Rows[t.Rows.Count-1],"Beton pompası",1m,"Gün",6500m);Click(d,"Değişiklikleri Kaydet");});
    // Removing Nakliye (3000) and adding Beton pompası (6500) gives 27634 − 3000 + 6500 = 31134,
    // still with five lines.
    Assert(f.db.Tables["Teklifler"].Rows.Count==2&&Items(f,"Proforma").Length==5&&!Items(f,"Proforma").Any(x=>(string)x["Açıklama"]=="Nakliye")&&Sum(Items(f,"Proforma"))==31134m,"Düzeltilen proforma yanlış kaydedildi");
    // Baskı önizleme: iki sayfa, sayfa sayısı belgeninki; yazdırma iki A4 sayfa üretir.
    Pick(f,"Proforma");
    // PreviewPrintController renders the print job into page images, so the number of pages can be
    // counted without a printer.
    Drive("Belge Önizleme · Proforma "+p["Numara"],()=>Click(f,"Baskı Önizleme"),d=>{PrintDocument doc=AllControls(d).OfType<PrintPreviewControl>().First().Document;var pc=new PreviewPrintController();doc.PrintController=pc;doc.Print();
     Assert(pc.GetPreviewPageInfo().Length==2&&AllControls(d).OfType<Label>().Any(x=>x.Text=="Sayfa 1 / 2"),"Önizleme sayfa sayısı hatalı");
     // Sağ ok sonraki sayfayı açar, Esc (UISound.HandleCommonKey) önizlemeyi kapatır.
     Action<Keys> key=k=>typeof(Control).GetMethod("OnKeyDown",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Invoke(d,new object[]{new KeyEventArgs(k)});
     key(Keys.Right);Assert(AllControls(d).OfType<Label>().Any(x=>x.Text=="Sayfa 2 / 2"),"Önizleme ok tuşuyla sayfa değiştirmedi");
     key(Keys.Escape);Assert(!d.Visible||d.DialogResult==DialogResult.Cancel,"Esc önizlemeyi kapatmadı");});
    // PDF ve PNG: iki sayfa; belgeye teklifin kendi ödeme koşulu basılır.
    string pdf=Path.Combine(root,"proforma.pdf"),png=Path.Combine(root,"proforma.png");
    file=pdf;Menu(f,"Proforma","PDF olarak kaydet");Application.DoEvents();
    // The PDF is read as ASCII and checked for its version header, a page count of 2 and the
    // closing %%EOF marker.
    string head=File.ReadAllText(pdf,System.Text.Encoding.ASCII);Assert(head.StartsWith("%PDF-1.4")&&head.Contains("/Count 2 ")&&head.TrimEnd().EndsWith("%%EOF"),"PDF iki sayfalı yazılmadı");
    file=png;Menu(f,"Proforma","Resim olarak kaydet");
    // Each page is 1240×1754 pixels, which is A4 at 150 dpi.
    foreach(int n in new[]{1,2})using(var img=Image.FromFile(Path.Combine(root,"proforma-sayfa-"+n+".png")))Assert(img.Width==1240&&img.Height==1754,"PNG sayfası yazılmadı");
    // Blanking the offer's Ödeme Koşulu must change the rendered last page. The value is put back
    // afterwards so later checks still see it.
    byte[] own=LastPage(f,p);p["Ödeme Koşulu"]="";bool same=own.SequenceEqual(LastPage(f,p));p["Ödeme Koşulu"]="Peşin ödeme";Assert(!same,"Teklifin ödeme koşulu belgeye basılmadı");
    // Sil: onaydan sonra belge ve kalemleri gider.
    string quote=Convert.ToString(f.db.Tables["Teklifler"].Select("Tür='Fiyat Teklifi'")[0]["Kimlik"]);
    // The Sil confirmation box is answered Yes by the Answering timer.
    Menu(f,"Fiyat Teklifi","Sil");
    Assert(f.db.Tables["Teklifler"].Rows.Count==1&&!f.db.Tables["TeklifKalemleri"].Rows.Cast<DataRow>().Any(x=>(string)x["TeklifKimlik"]==quote),"Silinen teklif kaldı");
   }
   // Yeniden açılış: düzeltilen proforma kalır, silinen teklif dönmez.
   using(MainForm f=new MainForm(data))
    Assert(f.db.Tables["Teklifler"].Rows.Count==1&&Items(f,"Proforma").Length==5&&Sum(Items(f,"Proforma"))==31134m&&f.db.Tables["TeklifKalemleri"].Rows.Count==5,"Teklifler yeniden açılışta korunmadı");
   }
   // Checked after all forms are closed: no message box with this title may have been answered
   // during the run.
   Assert(!answered.Contains("WelriNor"),"Beklenmeyen hata: "+CrashLog.LastError);
   File.WriteAllText("offer-test-result.txt","PASS: şirket bilgileri ve logo, 5 kalemli proforma ve tek kalemli teklif, liste toplamları, düzeltme, önizleme/yazdırma sayfaları, PDF, PNG, ödeme koşulu, silme, yeniden açılış");
  }
 }
}
