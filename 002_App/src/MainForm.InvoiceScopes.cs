/*
 * Handles invoice work on the shared in-memory DataSet `db` held by `MainForm`: cancelling an
 * invoice, building a new one from a customer's uninvoiced jobs in a date range, and recording a
 * collection against an invoice. Each change first snapshots `db` with `Copy()` and passes that
 * snapshot to the owner's `Commit` once the edits are done. The same file also checks the online
 * service for a newer desktop release and downloads and verifies the installer. It stores company
 * document settings as XML with fallback defaults, and writes a minimal PDF that shows one JPEG
 * image per page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Markup;

partial class MainForm : Form {
 sealed partial class InvoiceCancelScope{
/// <summary>
/// The snapshot is taken only after both guards and the confirmation pass, so a refusal or a "No"
/// leaves `db` untouched and nothing is committed.
/// </summary>
public void Cancel(){DataRow invoice=selected();if(invoice==null)throw new Exception("Önce bir fatura seçin.");if(accounting.owner.InvoiceCollected(invoice)>0m)throw new Exception("Tahsilatı bulunan fatura iptal edilemez. Önce bağlı tahsilatı cari hareketlerden silin.");if(MessageBox.Show("Fatura iptal edilsin mi? İşlerin açık alacakları yeniden açılacak.","Fatura İptali",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;DataSet before=accounting.owner.db.Copy();string invoiceId=Convert.ToString(invoice["Kimlik"]);
// `ToList()` materialises the matches before any removal, because removing rows from `Rows` while
// it is being enumerated would throw. Only this invoice's receivable rows (`Alacak Kaydı`) are
// removed.
foreach(DataRow movement in accounting.owner.db.Tables["CariHareketler"].Rows.Cast<DataRow>().Where(x=>Convert.ToString(x["FaturaKimlik"])==invoiceId&&Convert.ToString(x["Tür"])=="Alacak Kaydı").ToList())accounting.owner.db.Tables["CariHareketler"].Rows.Remove(movement);
// The fields are only overwritten here and no rows are removed, so no `ToList` is needed. Clearing
// `FaturaKimlik` to an empty string is what lets `Save` treat the job as uninvoiced again.
foreach(DataRow job in accounting.owner.db.Tables["İşler"].Rows.Cast<DataRow>().Where(x=>Convert.ToString(x["FaturaKimlik"])==invoiceId)){job["FaturaKimlik"]="";job["Fatura Durumu"]="Belirtilmedi";job["Fatura Numarası"]="";job["Fatura Tarihi"]=DateTime.MinValue;job["Fatura Notu"]="";}
// The invoice row is kept with the status `İptal` rather than deleted. `Save`'s duplicate-number
// check skips `İptal` rows, so the number can be reused.
invoice["Durum"]="İptal";invoice["Güncelleme Zamanı"]=DateTime.Now;accounting.owner.Commit(before);refresh();}}
/// <summary>
/// Holds the state shared by the invoice dialog's event handlers: the owning form and the customer
/// whose jobs are listed.
/// </summary>
sealed class InvoiceCustomerScope{public MainForm owner;public string customerId;}
sealed class InvoiceDialogScope{public Form f;}
/// <summary>
/// `calculate` and `load` are delegates, and the handlers below call them rather than the methods
/// directly. They must be assigned before any handler fires.
/// </summary>
sealed class InvoiceFormScope{public InvoiceDialogScope dialog;public InvoiceCustomerScope customer;public DateTimePicker from,to;public DataGridView jobs;public Label selectedTotal;public TextBox number;public DateTimePicker invoiceDate;public ComboBox vat;public Label total;public TextBox note;public DataTable source;public Action calculate;public Action load;
/// <summary>
/// Gives a preview only. An unparsable VAT text counts as 0 here, while `Save` rejects it. For
/// example, a net of 1000 with the text "%20" gives a rate of 20 and "Toplam" 1200.00. When `Load`
/// has not run yet, `source` is null and nothing is shown.
/// </summary>
public void Calculate(){if(source==null)return;decimal net=source.Rows.Cast<DataRow>().Where(x=>Convert.ToBoolean(x["Seç"])).Sum(x=>Accounts.Number(x,"Açık Tutar"));decimal rate;if(!decimal.TryParse(vat.Text.Replace("%",""),out rate))rate=0;selectedTotal.Text="Seçilen işlerin net açık alacağı: "+Theme.Money(net);total.Text="Toplam: "+Theme.Money(decimal.Round(net*(1+rate/100),2));}
/// <summary>
/// Rebinds the grid to a new job table for the chosen dates and hides the id column. It leaves only
/// the `Seç` tick column editable, then recalculates so the labels match the new list.
/// </summary>
public void Load(){source=customer.owner.InvoiceableJobs(customer.customerId,from.Value.Date,to.Value.Date);jobs.DataSource=source;if(jobs.Columns.Contains("Kimlik"))jobs.Columns["Kimlik"].Visible=false;foreach(DataGridViewColumn column in jobs.Columns)column.ReadOnly=column.Name!="Seç";if(jobs.Columns.Contains("Açık Tutar"))jobs.Columns["Açık Tutar"].DefaultCellStyle.Format="N2";calculate();}
/// <summary>
/// A checkbox cell raises `CellValueChanged` only after its edit is committed. Committing as soon
/// as the cell turns dirty makes the totals update on each tick rather than when the cell loses
/// focus.
/// </summary>
public void OnJobsDirtyStateChanged(object s,EventArgs e){if(jobs.IsCurrentCellDirty)jobs.CommitEdit(DataGridViewDataErrorContexts.Commit);}
public void OnJobsCellValueChanged(object s,DataGridViewCellEventArgs e){calculate();}
public void OnFromChanged(object s,EventArgs e){load();}
public void OnToChanged(object s,EventArgs e){load();}
public void OnVatChanged(object s,EventArgs e){calculate();}
/// <summary>
/// Checks are made in this order: at least one ticked job, a number, a number not used by a
/// non-cancelled invoice (compared ignoring case), a rate from 0 to 100, and a positive net. VAT is
/// rounded on its own and then added. For example, a net of 1000 at 18 gives a VAT of 180.00 and a
/// gross of 1180.00.
/// </summary>
public void Save(){jobs.EndEdit();var ticked=source.Rows.Cast<DataRow>().Where(x=>Convert.ToBoolean(x["Seç"])).ToList();if(ticked.Count==0)throw new Exception("Faturaya aktarılacak en az bir iş seçin.");if(string.IsNullOrWhiteSpace(number.Text))throw new Exception("Fatura numarasını girin.");if(customer.owner.db.Tables["Faturalar"].Rows.Cast<DataRow>().Any(x=>Convert.ToString(x["Durum"])!="İptal"&&string.Equals(Convert.ToString(x["Fatura Numarası"]),number.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)))throw new Exception("Bu fatura numarası zaten kayıtlı.");decimal rate;if(!decimal.TryParse(vat.Text.Replace("%",""),out rate)||rate<0||rate>100)throw new Exception("KDV oranını kontrol edin.");decimal net=ticked.Sum(x=>Accounts.Number(x,"Açık Tutar")),vatAmount=decimal.Round(net*rate/100,2),gross=net+vatAmount;if(net<=0)throw new Exception("Seçilen işlerin açık alacağı bulunmuyor.");
// One new GUID links the invoice, its jobs and its receivable movement, and `Cancel` later finds
// all of them through this id.
var before=customer.owner.db.Copy();string id=Guid.NewGuid().ToString();var inv=customer.owner.db.Tables["Faturalar"].NewRow();inv["Kimlik"]=id;inv["CariKimlik"]=customer.customerId;inv["Fatura Numarası"]=number.Text.Trim();inv["Başlangıç"]=from.Value.Date;inv["Bitiş"]=to.Value.Date;inv["Fatura Tarihi"]=invoiceDate.Value.Date;inv["Net Tutar"]=net;inv["KDV Oranı"]=rate;inv["KDV Tutarı"]=vatAmount;inv["Toplam"]=gross;inv["Durum"]="Kesildi";inv["Not"]=note.Text.Trim();inv["Güncelleme Zamanı"]=DateTime.Now;customer.owner.db.Tables["Faturalar"].Rows.Add(inv);
// `Rows.Find` needs a primary key on `İşler`. Each ticked job is checked again against the live
// table, because the grid list may be stale. On a conflict, `db` is rebuilt from the snapshot with
// `Clear` and `Merge`, which also drops the invoice row just added, and the form reloads before
// the exception is thrown.
foreach(var x in ticked){DataRow job=customer.owner.db.Tables["İşler"].Rows.Find(Convert.ToString(x["Kimlik"]));if(job==null||Convert.ToString(job["FaturaKimlik"]).Length>0){customer.owner.db.Clear();customer.owner.db.Merge(before);customer.owner.Reload();throw new Exception("Seçilen işlerden biri başka bir faturaya aktarılmış. Listeyi yenileyin.");}job["FaturaKimlik"]=id;job["Fatura Durumu"]="Faturalandı";job["Fatura Numarası"]=number.Text.Trim();job["Fatura Tarihi"]=invoiceDate.Value.Date;job["Fatura Notu"]=note.Text.Trim();}
// A single receivable movement is booked for the gross amount, and its `FaturaKimlik` is how
// `Cancel` finds it and removes it.
var row=customer.owner.db.Tables["CariHareketler"].NewRow();row["Kimlik"]=Guid.NewGuid().ToString();row["CariKimlik"]=customer.customerId;row["Tarih"]=invoiceDate.Value.Date;row["Tür"]="Alacak Kaydı";row["Açıklama"]="Fatura "+number.Text.Trim()+" · "+ticked.Count+" iş";row["Tutar"]=gross;row["KDV Oranı"]=rate;row["KDV Tutarı"]=vatAmount;row["FaturaKimlik"]=id;customer.owner.db.Tables["CariHareketler"].Rows.Add(row);
// The dialog closes only after `Commit`. Any exception thrown earlier leaves the dialog open.
customer.owner.Commit(before);dialog.f.Close();}}
/// <summary>
/// `maximum` is the upper limit for a collection amount and is enforced by
/// `CollectionFormScope.Save`.
/// </summary>
sealed class CollectionScope{public decimal maximum;public MainForm owner;public DataRow invoice;}
sealed class CollectionDialogScope{public Form f;}
sealed class CollectionFormScope{public CollectionDialogScope dialog;public CollectionScope collection;public DateTimePicker date;public NumericUpDown amount;public TextBox note;
/// <summary>
/// The amount must be above 0 and no more than `maximum`. The snapshot is taken after this check,
/// so a rejected amount changes nothing.
/// </summary>
public void Save(){if(amount.Value<=0||amount.Value>collection.maximum)throw new Exception("Tahsilat tutarı kalan fatura ve cari alacağını aşamaz.");var before=collection.owner.db.Copy();
// The collection carries zero VAT. It takes the customer id from the invoice row and stores the
// invoice's id in `FaturaKimlik`.
var row=collection.owner.db.Tables["CariHareketler"].NewRow();row["Kimlik"]=Guid.NewGuid().ToString();row["CariKimlik"]=collection.invoice["CariKimlik"];row["Tarih"]=date.Value.Date;row["Tür"]="Tahsilat";row["Açıklama"]=note.Text.Trim();row["Tutar"]=amount.Value;row["KDV Oranı"]=0m;row["KDV Tutarı"]=0m;row["FaturaKimlik"]=collection.invoice["Kimlik"];collection.owner.db.Tables["CariHareketler"].Rows.Add(row);
collection.owner.Commit(before);dialog.f.Close();}}
}

static class DesktopUpdater {
 public const string CurrentVersion="2.03";
 /// <summary>
 /// Posts the username and password as JSON to the login endpoint and returns the `token` field. It
 /// throws when the reply is not a JSON object or has no token.
 /// </summary>
 static string Token(){string login=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string,string>{{"username",Preferences.OnlineUsername},{"password",Preferences.OnlinePassword()}});var result=new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(OnlineSyncDialog.PostJson(Preferences.OnlineUrl+"/auth/login",login,null))as Dictionary<string,object>;if(result==null||!result.ContainsKey("token"))throw new Exception("Online oturum açılamadı.");return Convert.ToString(result["token"]);}
 /// <summary>
 /// Trims the text and strips leading `v` or `V` characters, and text that cannot be parsed becomes
 /// 0.0, which counts as older than any release. The compare is numeric per part, so "2.10" is
 /// newer than "2.9".
 /// </summary>
 static Version Parse(string value){Version v;return Version.TryParse((value??"").Trim().TrimStart('v','V'),out v)?v:new Version(0,0);}
 public static void CheckAndDownload(IWin32Window owner){if(!OnlineLiveSync.Ready())throw new Exception("Güncelleme kontrolü için önce Ayarlar > Online Senkronizasyonu bölümünden online hesabınıza bağlanın.");
// This sets TLS 1.2 for all later connections in the process, including the download below.
System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
string json=OnlineSyncDialog.Get(Preferences.OnlineUrl+"/api/desktop-release",Token());
var result=new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json)as Dictionary<string,object>;
if(result==null||!result.ContainsKey("available")||!Convert.ToBoolean(result["available"]))throw new Exception("Sunucuda yayınlanmış bir masaüstü sürümü bulunmuyor.");
// `sha256` and `size` are optional. When they are missing, the hash is empty and the size is 0,
// and the matching checks below are skipped.
string version=Convert.ToString(result["version"]),url=Convert.ToString(result["downloadUrl"]),expectedHash=Convert.ToString(result.ContainsKey("sha256")?result["sha256"]:"");long size=result.ContainsKey("size")?Convert.ToInt64(result["size"]):0;
// A server version that is equal or lower only shows an "up to date" message.
if(Parse(version)<=Parse(CurrentVersion)){MessageBox.Show(owner,"Program güncel.\n\nYüklü sürüm: v"+CurrentVersion,"Güncelleme Kontrolü",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
if(MessageBox.Show(owner,"Yeni sürüm hazır: v"+version+"\nYüklü sürüm: v"+CurrentVersion+"\n\nKurulum dosyası indirilsin mi?","Yeni Güncelleme",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;
// The installer goes to the temp folder with the version in its name, so an earlier file with the
// same name is overwritten.
string path=Path.Combine(Path.GetTempPath(),"WelriNor-Kurulum-v"+version+".exe");
// Adding a trailing slash to the base and trimming the leading slash from `url` makes the relative
// link resolve under the service path rather than replace its last segment.
using(var w=new System.Net.WebClient()){w.DownloadFile(new Uri(new Uri(Preferences.OnlineUrl.TrimEnd('/')+"/"),url.TrimStart('/')),path);}
// A missing file or one under 2 bytes counts as a failed download.
if(!File.Exists(path)||new FileInfo(path).Length<2)throw new Exception("Güncelleme dosyası indirilemedi.");
// The error is thrown even if deleting the incomplete file fails.
if(size>0&&new FileInfo(path).Length!=size){try{File.Delete(path);}catch{}throw new Exception("Güncelleme dosyası eksik indi. Lütfen yeniden deneyin.");}
// The hash is hex-encoded in lowercase and compared ignoring case, so the server may send either
// case. On a mismatch the file is deleted and the installer is never started.
if(expectedHash.Length>0){string actual;using(var fs=File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())actual=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();if(!string.Equals(actual,expectedHash,StringComparison.OrdinalIgnoreCase)){try{File.Delete(path);}catch{}throw new Exception("Güncelleme dosyası doğrulanamadı. Kurulum güvenlik nedeniyle açılmadı.");}}
// `UseShellExecute` launches the installer through the shell, the same as opening it from
// Explorer.
if(MessageBox.Show(owner,"Güncelleme indirildi. Kurulum şimdi açılsın mı?\n\nAçık kayıtlarınızı kaydedin; kurulum programı yeniden başlatabilir.","İndirme Tamamlandı",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true});}
}

/// <summary>
/// Holds the company details and the note texts for proforma and quote documents, and reads and
/// writes them as a flat XML file.
/// </summary>
class CompanyDocumentSettings {
 static int Int(string value,int fallback){int v;return int.TryParse(value,out v)?v:fallback;}
 /// <summary>
 /// A missing file or element yields an empty string. `ValidityDays` is clamped to the range 1 to
 /// 365 with a default of 15, so "500" becomes 365 and "abc" becomes 15. `Watermark` is true only
 /// for "true" in any case, and the opacity is clamped to the range 2 to 40.
 /// </summary>
 public static CompanyDocumentSettings Load(string path){var s=new CompanyDocumentSettings();if(System.IO.File.Exists(path)){var x=System.Xml.Linq.XElement.Load(path);Func<string,string> g=n=>(string)x.Element(n)??"";s.Name=g("Name");s.Address=g("Address");s.Phone=g("Phone");s.Email=g("Email");s.TaxOffice=g("TaxOffice");s.TaxNumber=g("TaxNumber");s.Bank=g("Bank");s.Iban=g("Iban");s.Holder=g("Holder");s.Swift=g("Swift");s.Payment=g("Payment");s.ProformaNote=g("ProformaNote");s.QuoteNote=g("QuoteNote");s.ValidityDays=Math.Max(1,Math.Min(365,Int(g("ValidityDays"),15)));s.Watermark=string.Equals(g("Watermark"),"true",StringComparison.OrdinalIgnoreCase);s.WatermarkOpacity=Math.Max(2,Math.Min(40,Int(g("WatermarkOpacity"),10)));}
 // The fallbacks below fill any empty field from `Preferences` or fixed text, whether or not the
 // file existed.
 if(s.Name.Length==0)s.Name=Preferences.FullName.Length>0?Preferences.FullName:Preferences.Username;
 if(s.Phone.Length==0)s.Phone=Preferences.Phone; if(s.Email.Length==0)s.Email=Preferences.Email;
 if(s.Iban.Length==0)s.Iban=Preferences.OfficialPaymentIban; if(s.Holder.Length==0)s.Holder=Preferences.OfficialPaymentHolder; if(s.Payment.Length==0)s.Payment="Banka Havalesi";
 if(s.ProformaNote.Length==0)s.ProformaNote="Bu proforma fatura teklif amaçlı hazırlanmış olup herhangi bir bağlayıcılık taşımamaktadır. Tüm detaylar resmî sözleşme ve müşteri onayı ile kesinleşecektir."; if(s.QuoteNote.Length==0)s.QuoteNote="Bu fiyat teklifi belirtilen geçerlilik tarihi boyunca geçerlidir. İşin kapsamı ve ödeme koşulları karşılıklı onay ile kesinleşecektir.";
return s;}
 /// <summary>
 /// Writes every field as its own element. A bool is written as "true" or "false", which is the
 /// form `Load` reads back.
 /// </summary>
 public void Save(string path){new System.Xml.Linq.XElement("Company",new System.Xml.Linq.XElement("Name",Name),new System.Xml.Linq.XElement("Address",Address),new System.Xml.Linq.XElement("Phone",Phone),new System.Xml.Linq.XElement("Email",Email),new System.Xml.Linq.XElement("TaxOffice",TaxOffice),new System.Xml.Linq.XElement("TaxNumber",TaxNumber),new System.Xml.Linq.XElement("Bank",Bank),new System.Xml.Linq.XElement("Iban",Iban),new System.Xml.Linq.XElement("Holder",Holder),new System.Xml.Linq.XElement("Swift",Swift),new System.Xml.Linq.XElement("Payment",Payment),new System.Xml.Linq.XElement("ValidityDays",ValidityDays),new System.Xml.Linq.XElement("Watermark",Watermark),new System.Xml.Linq.XElement("WatermarkOpacity",WatermarkOpacity),new System.Xml.Linq.XElement("ProformaNote",ProformaNote),new System.Xml.Linq.XElement("QuoteNote",QuoteNote)).Save(path);}
 /// <summary>
 /// These initial values apply only until `Load` fills the fields.
 /// </summary>
 public string Name="",Address="",Phone="",Email="",TaxOffice="",TaxNumber="",Bank="",Iban="",Holder="",Swift="",Payment="Banka Havalesi",ProformaNote="",QuoteNote="";
 public int ValidityDays=15,WatermarkOpacity=10;
 public bool Watermark;
}

/// <summary>
/// Builds a PDF 1.4 file by hand, with each bitmap stored as a JPEG that fills one A4 page of 595
/// by 842 points.
/// </summary>
static class OfferPdf {
static byte[] Jpeg(Bitmap bmp){using(var ms=new MemoryStream()){bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Jpeg);return ms.ToArray();}}
 /// <summary>
 /// `obj` writes one numbered object and records its byte offset at index `id-1`, filling any gaps
 /// with zeros. The cross-reference table is built from these offsets.
 /// </summary>
 public static void Save(string path,IList<Bitmap> pages){var imgs=pages.Select(Jpeg).ToList();using(var s=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None)){var ascii=System.Text.Encoding.ASCII;Action<string> write=v=>{var b=ascii.GetBytes(v);s.Write(b,0,b.Length);};var offsets=new List<long>();Action<int,string> obj=(id,v)=>{while(offsets.Count<id)offsets.Add(0);offsets[id-1]=s.Position;write(id+" 0 obj\n"+v+"\nendobj\n");};
write("%PDF-1.4\n");
// Objects are numbered as follows: 1 is the catalog and 2 is the page tree, and page `i` uses 3+3i
// for its image, 4+3i for its content and 5+3i for the page itself. For example, page 0 uses 3, 4
// and 5, and page 1 uses 6, 7 and 8.
obj(1,"<< /Type /Catalog /Pages 2 0 R >>");obj(2,"<< /Type /Pages /Count "+pages.Count+" /Kids ["+string.Join(" ",Enumerable.Range(0,pages.Count).Select(i=>(5+i*3)+" 0 R"))+"] >>");
// The image object is written inline and not through `obj`, because the JPEG bytes cannot pass
// through the ASCII string writer. Its header declares a fixed size of 1240 by 1754 pixels, so the
// page bitmaps need to have that size.
for(int i=0;i<imgs.Count;i++){int imgId=3+i*3,cntId=4+i*3,pageId=5+i*3;
while(offsets.Count<imgId)offsets.Add(0);offsets[imgId-1]=s.Position;write(imgId+" 0 obj\n<< /Type /XObject /Subtype /Image /Width 1240 /Height 1754 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+imgs[i].Length+" >>\nstream\n");s.Write(imgs[i],0,imgs[i].Length);write("\nendstream\nendobj\n");
// The matrix scales the unit-square image to 595 by 842, which covers the whole page. Because the
// content is ASCII, its character count equals its byte count.
string content="q 595 0 0 842 0 0 cm /Im0 Do Q";obj(cntId,"<< /Length "+content.Length+" >>\nstream\n"+content+"\nendstream");
obj(pageId,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 "+imgId+" 0 R >> >> /Contents "+cntId+" 0 R >>");}
// Entry 0 is the free-list head, followed by one 20-byte line per object with a 10-digit offset,
// so `/Size` is the object count plus one.
long xref=s.Position;write("xref\n0 "+(offsets.Count+1)+"\n0000000000 65535 f \n");foreach(var o in offsets)write(o.ToString("0000000000")+" 00000 n \n");write("trailer\n<< /Size "+(offsets.Count+1)+" /Root 1 0 R >>\nstartxref\n"+xref+"\n%%EOF");}}
}
