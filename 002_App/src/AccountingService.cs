using System;using System.Collections.Generic;using System.Data;using System.Linq;using System.Windows.Forms;
// Invoices of the cari module: create from ticked open jobs, collect on them, cancel them (the bodies of the decompiled closures hi.baa, hl.baj and he.azg).
// `AccountingService` is bound to this form's data; `GetSale()` is the snapshot that Commit records the change against.
partial class MainForm {
 hd AccountingService { get { return new hd { ayz = this }; } }
 DataSet GetSale() { return db.Copy(); }
 void SaveCsv(string title, DataGridView grid) { DataView view = grid.DataSource as DataView; Export(view != null ? view.ToTable(title) : ((DataTable)grid.DataSource).Copy()); }
 sealed partial class he { public hd azb; public Func<DataRow> selected; public Action refresh = delegate { }; }
 sealed class hd { public MainForm ayz;
  DataSet db { get { return ayz.db; } }
  public void Migrate(DataSet d) { Accounts.Migrate(d); }
  // The invoice period and the grid of invoiceable jobs ("Seç", "Açık Tutar").
  public object CreateSource(DateTime from, DateTime to, DataTable jobs = null) { return Tuple.Create(from.Date, to.Date, jobs); }
  public bool IsJobLocked(DataRow job) { DataRow invoice = db.Tables["Faturalar"].Rows.Find(Convert.ToString(job["FaturaKimlik"])); return invoice != null && Convert.ToString(invoice["Durum"]) != "İptal"; }
  public void CancelInvoice(string id) { new he { azb = this, selected = () => db.Tables["Faturalar"].Rows.Find(id) }.azg(); }
  public void CreateInvoice(string number, DateTime date, string customerId, object source, string vat, string note, DataSet before) {
   var period = (Tuple<DateTime, DateTime, DataTable>)source; number = (number ?? "").Trim(); note = (note ?? "").Trim();
   var picked = period.Item3 == null ? new List<DataRow>() : period.Item3.Rows.Cast<DataRow>().Where(x => Convert.ToBoolean(x["Seç"])).ToList();
   if (picked.Count == 0) throw new Exception("Faturaya aktarılacak en az bir iş seçin.");
   if (number.Length == 0) throw new Exception("Fatura numarasını girin.");
   if (db.Tables["Faturalar"].Rows.Cast<DataRow>().Any(x => Convert.ToString(x["Durum"]) != "İptal" && string.Equals(Convert.ToString(x["Fatura Numarası"]), number, StringComparison.CurrentCultureIgnoreCase))) throw new Exception("Bu fatura numarası zaten kayıtlı.");
   decimal r = BusinessText.ParseVatRate(vat, -1m); if (r < 0) throw new Exception("KDV oranını kontrol edin.");
   decimal net = picked.Sum(x => Accounts.Number(x, "Açık Tutar")), k = decimal.Round(net * r / 100, 2), t = net + k;
   if (net <= 0) throw new Exception("Seçilen işlerin açık alacağı bulunmuyor.");
   var jobs = picked.Select(x => db.Tables["İşler"].Rows.Find(Convert.ToString(x["Kimlik"]))).ToList();
   if (jobs.Any(j => j == null || Convert.ToString(j["FaturaKimlik"]).Length > 0)) throw new Exception("Seçilen işlerden biri başka bir faturaya aktarılmış. Listeyi yenileyin.");
   string id = Guid.NewGuid().ToString();
   db.Tables["Faturalar"].Rows.Add(id, customerId, number, period.Item1, period.Item2, date.Date, net, r, k, t, "Kesildi", note, DateTime.Now);
   foreach (DataRow j in jobs) { j["FaturaKimlik"] = id; j["Fatura Durumu"] = "Faturalandı"; j["Fatura Numarası"] = number; j["Fatura Tarihi"] = date.Date; j["Fatura Notu"] = note; }
   DataRow row = Accounts.Add(db, customerId, Accounts.TransactionType.Receivable, date, t, "Fatura " + number + " · " + jobs.Count + " iş"); row["KDV Oranı"] = r; row["KDV Tutarı"] = k; row["FaturaKimlik"] = id;
   ayz.Commit(before); }
  public void CreateCollection(DateTime date, string customerId, string invoiceId, decimal amount, string note, DataSet before) {
   DataRow invoice = db.Tables["Faturalar"].Rows.Find(invoiceId);
   decimal maximum = Math.Min(Math.Max(0, Accounts.Number(invoice, "Toplam") - ayz.InvoiceCollected(invoice)), Math.Max(0, Accounts.Calculate(db, customerId, DateTime.Today).Net));
   if (amount <= 0 || amount > maximum) throw new Exception("Tahsilat tutarı kalan fatura ve cari alacağını aşamaz.");
   Accounts.Add(db, customerId, Accounts.TransactionType.Collection, date, amount, note)["FaturaKimlik"] = invoiceId;
   ayz.Commit(before); }
 }
}
