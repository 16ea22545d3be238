/*
 * Keeps the customer ledger in the shared DataSet. Extend and Migrate add the tables and columns
 * it needs and link jobs to customer rows, Add and SaveCollectionFromNet record movements, and
 * Calculate turns jobs plus movements into a balance. Calculate, Paid and Statement all read the
 * same two sources, jobs matched by CariKimlik and movements in CariHareketler, and weigh each
 * movement through Effect. A change to Effect therefore moves the balance, the aging, each job's
 * paid amount and the statement together. Deleted rows are skipped, and amounts are read through
 * Number, so a missing or unreadable cell counts as zero.
 */
using System;using System.Collections.Generic;using System.Data;using System.Globalization;using System.Linq;
// Customer accounts (cari): tables, migration of old jobs, FIFO balance and aging, statements, movements and their VAT.
// Debts: a job's open amount (Gelir − Tahsilat), "Alacak Kaydı" and "Ödeme" (a refund to the customer). Credits: "Tahsilat" (net, its VAT aside) and "Borç Kaydı".
// An invoice's "Alacak Kaydı" adds only its VAT: the invoiced jobs stay debts until they are collected.
internal static class Accounts {
 /// <summary>
 /// Stored in the Tür column and compared by exact text in Effect and Statement; a movement with
 /// any other type text has no effect on the balance.
 /// </summary>
 public static class TransactionType { public const string Collection = "Tahsilat", Payment = "Ödeme", Receivable = "Alacak Kaydı", Debt = "Borç Kaydı"; }
 static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
 /// <summary>
 /// Adds the column only when it is missing and reports whether it did; an existing column keeps
 /// its type.
 /// </summary>
 static bool Column(DataTable t, string name, Type type, object value) { if (t.Columns.Contains(name)) return false; t.Columns.Add(name, type).DefaultValue = value; return true; }
 /// <summary>
 /// The first listed column becomes the primary key, which the Rows.Find lookups by Kimlik rely on.
 /// </summary>
 static bool Table(DataSet d, string name, string[] cols, Type[] types) { if (d.Tables.Contains(name)) return false; DataTable t = d.Tables.Add(name); for (int i = 0; i < cols.Length; i++) t.Columns.Add(cols[i], types[i]); t.PrimaryKey = new[] { t.Columns[0] }; return true; }
 public static void Schema(DataSet d) { Extend(d); }
 /// <summary>
 /// Returns true when any table or column was added, so callers know the data changed. The İşler
 /// table must already exist.
 /// </summary>
 static bool Extend(DataSet d) {
  Type s = typeof(string), m = typeof(decimal), t = typeof(DateTime); bool changed = false; DataTable jobs = d.Tables["İşler"];
  changed |= Column(jobs, "CariKimlik", s, ""); changed |= Column(jobs, "Fatura Durumu", s, "Belirtilmedi"); changed |= Column(jobs, "Fatura Numarası", s, ""); changed |= Column(jobs, "Fatura Tarihi", t, DateTime.MinValue); changed |= Column(jobs, "Fatura Notu", s, ""); changed |= Column(jobs, "FaturaKimlik", s, "");
  changed |= Table(d, "Cariler", new[] { "Kimlik", "Müşteri", "Telefon", "Aktif", "Şirket Adı", "PasifTarihi" }, new[] { s, s, s, typeof(bool), s, t });
  changed |= Table(d, "CariHareketler", new[] { "Kimlik", "CariKimlik", "Tarih", "Tür", "Açıklama", "Tutar", "KDV Oranı", "KDV Tutarı", "FaturaKimlik" }, new[] { s, s, t, s, s, m, m, m, s });
  changed |= Table(d, "Faturalar", new[] { "Kimlik", "CariKimlik", "Fatura Numarası", "Başlangıç", "Bitiş", "Fatura Tarihi", "Net Tutar", "KDV Oranı", "KDV Tutarı", "Toplam", "Durum", "Not", "Güncelleme Zamanı" }, new[] { s, s, s, t, t, t, m, m, m, m, s, s, t });
  DataTable c = d.Tables["Cariler"], h = d.Tables["CariHareketler"], f = d.Tables["Faturalar"];
  changed |= Column(c, "Telefon", s, ""); changed |= Column(c, "Aktif", typeof(bool), true); changed |= Column(c, "Şirket Adı", s, ""); changed |= Column(c, "PasifTarihi", t, DateTime.MinValue);
  changed |= Column(h, "KDV Oranı", m, 0m); changed |= Column(h, "KDV Tutarı", m, 0m); changed |= Column(h, "FaturaKimlik", s, "");
  // Defaults are set again on every call, also on columns that already existed, so rows created
  // later get these values whatever the loaded schema said.
  c.Columns["Telefon"].DefaultValue = ""; c.Columns["Aktif"].DefaultValue = true; c.Columns["Şirket Adı"].DefaultValue = ""; c.Columns["PasifTarihi"].DefaultValue = DateTime.MinValue;
  h.Columns["KDV Oranı"].DefaultValue = 0m; h.Columns["KDV Tutarı"].DefaultValue = 0m; h.Columns["FaturaKimlik"].DefaultValue = "";
  f.Columns["Durum"].DefaultValue = "Kesildi"; f.Columns["Not"].DefaultValue = ""; f.Columns["Güncelleme Zamanı"].DefaultValue = DateTime.MinValue;
  return changed; }
 /// <summary>
 /// Replaces only DBNull cells of live rows; stored values, empty strings included, stay as they
 /// are.
 /// </summary>
 static bool Fill(DataTable t, string column, object value) { bool changed = false; foreach (DataRow r in t.Rows) if (r.RowState != DataRowState.Deleted && r[column] == DBNull.Value) { r[column] = value; changed = true; } return changed; }
 // Completes old data: missing tables and columns, empty defaults, and one customer per job customer name. True when anything changed.
 public static bool Migrate(DataSet d) {
  bool changed = Extend(d); DataTable jobs = d.Tables["İşler"], c = d.Tables["Cariler"], h = d.Tables["CariHareketler"];
  foreach (var x in new[] { Tuple.Create(jobs, "Fatura Durumu", (object)"Belirtilmedi"), Tuple.Create(jobs, "Fatura Numarası", (object)""), Tuple.Create(jobs, "Fatura Notu", (object)""), Tuple.Create(jobs, "FaturaKimlik", (object)""), Tuple.Create(jobs, "Fatura Tarihi", (object)DateTime.MinValue),
   Tuple.Create(c, "Aktif", (object)true), Tuple.Create(c, "PasifTarihi", (object)DateTime.MinValue), Tuple.Create(c, "Telefon", (object)""), Tuple.Create(c, "Şirket Adı", (object)""),
   Tuple.Create(h, "KDV Oranı", (object)0m), Tuple.Create(h, "KDV Tutarı", (object)0m), Tuple.Create(h, "FaturaKimlik", (object)"") }) changed |= Fill(x.Item1, x.Item2, x.Item3);
  // A job keeps its link when CariKimlik names an existing customer; otherwise it is matched by
  // name or gets a new customer. Because Add puts the new row into Cariler at once, a second job
  // with the same name (compared after trimming and BusinessText.Upper) finds that row instead of
  // creating another. Jobs with a blank name stay unlinked.
  foreach (DataRow job in jobs.Rows) {
   if (job.RowState == DataRowState.Deleted) continue;
   string id = Convert.ToString(job["CariKimlik"]), name = Convert.ToString(job["Müşteri"]).Trim();
   if ((id.Length > 0 && c.Rows.Find(id) != null) || name.Length == 0) continue;
   job["CariKimlik"] = (FindName(d, name) ?? Add(d, name, ""))["Kimlik"]; changed = true;
  }
  return changed; }
 public static DataRow FindName(DataSet d, string name) {
  // Returns null for a blank name or when the Cariler table does not exist yet.
  string n = BusinessText.Upper((name ?? "").Trim()); if (n.Length == 0 || !d.Tables.Contains("Cariler")) return null;
  return d.Tables["Cariler"].Rows.Cast<DataRow>().FirstOrDefault(r => r.RowState != DataRowState.Deleted && BusinessText.Upper(Convert.ToString(r["Müşteri"]).Trim()) == n); }
 public static DataRow Add(DataSet d, string name, string phone) {
  // A new customer gets a fresh GUID as Kimlik; Customers.Record may overwrite it afterwards.
  DataRow r = d.Tables["Cariler"].NewRow(); r["Kimlik"] = Guid.NewGuid().ToString(); r["Müşteri"] = (name ?? "").Trim(); r["Telefon"] = (phone ?? "").Trim(); r["Aktif"] = true; r["Şirket Adı"] = ""; r["PasifTarihi"] = DateTime.MinValue;
  d.Tables["Cariler"].Rows.Add(r); return r; }
 /// <summary>
 /// Movement amounts must be positive, and the type alone decides the sign in Effect. The date is
 /// cut to midnight, and VAT starts at zero.
 /// </summary>
 public static DataRow Add(DataSet d, string customerId, string type, DateTime date, decimal amount, string note) {
  if (amount <= 0) throw new Exception("Tutar sıfırdan büyük olmalıdır.");
  DataRow r = d.Tables["CariHareketler"].NewRow(); r["Kimlik"] = Guid.NewGuid().ToString(); r["CariKimlik"] = customerId; r["Tarih"] = date.Date; r["Tür"] = type; r["Açıklama"] = BusinessText.Clean(note, 250); r["Tutar"] = amount; r["KDV Oranı"] = 0m; r["KDV Tutarı"] = 0m; r["FaturaKimlik"] = "";
  d.Tables["CariHareketler"].Rows.Add(r); return r; }
 public static void SaveCollectionFromNet(DataSet d, string customerId, DateTime date, decimal net, string note, decimal vatPercent) {
  // Tutar holds the net sum and the VAT is stored beside it, rounded to cents away from zero: net
  // 333.33 at 18% gives 59.9994, stored as 60.00. Only the net reduces the balance.
  DataRow r = Add(d, customerId, TransactionType.Collection, date, net, note); r["KDV Oranı"] = vatPercent; r["KDV Tutarı"] = decimal.Round(net * vatPercent / 100m, 2, MidpointRounding.AwayFromZero); }
 public static decimal Number(DataRow r, string column) {
  // A null row, a missing column or DBNull all read as 0; values convert with Turkish culture, and
  // any conversion failure also yields 0.
  if (r == null || !r.Table.Columns.Contains(column) || r[column] == DBNull.Value) return 0m;
  try { return Convert.ToDecimal(r[column], Tr); } catch { return 0m; } }
 public static decimal Number(DataRowView v, string column) { return v == null ? 0m : Number(v.Row, column); }
 public static decimal VatRate(DataRow m) { return Number(m, "KDV Oranı"); }
 /// <summary>
 /// Prefers the stored VAT amount; only when the column is missing or the cell is null is it
 /// recomputed from Tutar and the rate, rounded as in SaveCollectionFromNet.
 /// </summary>
 public static decimal VatAmount(DataRow m) { return m.Table.Columns.Contains("KDV Tutarı") && m["KDV Tutarı"] != DBNull.Value ? Number(m, "KDV Tutarı") : decimal.Round(Number(m, "Tutar") * VatRate(m) / 100m, 2, MidpointRounding.AwayFromZero); }
 public static decimal GrossAmount(DataRow m) { return Number(m, "Tutar") + VatAmount(m); }
 /// <summary>
 /// Half-open range: from is included, to is not. Rows without a date never match, so undated jobs
 /// and movements are left out of Calculate.
 /// </summary>
 static bool In(DataRow r, DateTime from, DateTime to) { if (r["Tarih"] == DBNull.Value) return false; DateTime t = (DateTime)r["Tarih"]; return t >= from && t < to; }
 static IEnumerable<DataRow> Jobs(DataSet d, string id) { return d.Tables["İşler"].Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && Convert.ToString(r["CariKimlik"]) == id); }
 static IEnumerable<DataRow> Movements(DataSet d, string id) { return d.Tables.Contains("CariHareketler") ? d.Tables["CariHareketler"].Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && Convert.ToString(r["CariKimlik"]) == id) : new DataRow[0]; }
 // The signed effect of a movement on what the customer owes us (positive = more debt).
 static decimal Effect(DataRow m) {
  string type = Convert.ToString(m["Tür"]); decimal amount = Number(m, "Tutar");
  // With an invoice id only the VAT counts, since the invoiced jobs already stand as debts of
  // their own.
  if (type == TransactionType.Receivable) return Convert.ToString(m["FaturaKimlik"]).Length > 0 ? VatAmount(m) : amount;
  if (type == TransactionType.Payment) return amount;
  if (type == TransactionType.Collection || type == TransactionType.Debt) return -amount;
  return 0m; }
 public static AccountBalance Calculate(DataSet d, string id, DateTime today) { return Calculate(d, id, today, DateTime.MinValue, DateTime.MaxValue); }
 public static AccountBalance Calculate(DataSet d, string id, DateTime today, DateTime from, DateTime to) {
  var debts = new List<Debt>(); decimal credit = 0m;
  // An overpaid job (Tahsilat above Gelir) adds its surplus to the credit pool and stays in the
  // list with nothing remaining, so it still gets an entry in JobRemaining.
  foreach (DataRow j in Jobs(d, id).Where(r => In(r, from, to))) { decimal open = Number(j, "Gelir") - Number(j, "Tahsilat"); if (open < 0) credit -= open; debts.Add(new Debt { Id = Convert.ToString(j["Kimlik"]), Date = (DateTime)j["Tarih"], Remaining = Math.Max(0m, open), Job = true }); }
  foreach (DataRow m in Movements(d, id).Where(r => In(r, from, to))) { decimal e = Effect(m); if (e < 0) credit -= e; else if (e > 0) debts.Add(new Debt { Id = Convert.ToString(m["Kimlik"]), Date = (DateTime)m["Tarih"], Remaining = e }); }
  // Net is taken before allocation; the FIFO pass below only distributes the credit and does not
  // change the total. Net is negative when credit exceeds all debts.
  var b = new AccountBalance { Net = debts.Sum(x => x.Remaining) - credit };
  // Credit pays off debts oldest first; OrderBy is stable, so on the same day jobs come before
  // movements. Example: a job 10 days old with 6000 open, one 2 days old with 3000, and a 5000
  // collection: the old job keeps 1000 (overdue, age 10), the new one 3000 (recent), Net 4000,
  // Oldest 10.
  foreach (Debt x in debts.OrderBy(x => x.Date.Date)) {
   decimal used = Math.Min(credit, x.Remaining); x.Remaining -= used; credit -= used;
   if (x.Job) b.JobRemaining[x.Id] = x.Remaining;
   if (x.Remaining <= 0) continue;
   // Age counts whole calendar days: exactly 7 days is still recent, 8 is overdue. Only debts with
   // something left affect Oldest.
   int age = (today.Date - x.Date.Date).Days;
   if (age > 7) b.Overdue += x.Remaining; else b.Recent += x.Remaining;
   b.Oldest = Math.Max(b.Oldest, age);
  }
  return b; }
 // What was collected for a job: its own payment plus its FIFO share of the customer's collections.
 public static decimal Paid(DataSet d, DataRow job) {
  // Calculate runs over all dates with today's date, so each Paid call costs a full balance pass
  // for that customer.
  decimal remaining; string id = d.Tables["İşler"].Columns.Contains("CariKimlik") ? Convert.ToString(job["CariKimlik"]) : "";
  // Falls back to the job's own Tahsilat when it has no customer or Calculate did not list it, for
  // example because its date is empty.
  if (id.Length == 0 || !Calculate(d, id, DateTime.Today).JobRemaining.TryGetValue(Convert.ToString(job["Kimlik"]), out remaining)) return Number(job, "Tahsilat");
  // Example: Gelir 10000 with 1000 still open after FIFO gives 9000 paid, even if the job's own
  // Tahsilat was smaller.
  return Number(job, "Gelir") - remaining; }
 public static DataTable Statement(DataSet d, string id) { return Statement(d, id, DateTime.MinValue, DateTime.MaxValue); }
 // Chronological statement with a running balance; a period starts with the balance carried over ("Devir").
 public static DataTable Statement(DataSet d, string id, DateTime from, DateTime to) {
  DataTable t = new DataTable("Hesap Ekstresi");
  t.Columns.Add("Tarih", typeof(DateTime)); foreach (string c in new[] { "İşlem", "Açıklama", "Çalışma Yeri" }) t.Columns.Add(c); foreach (string c in new[] { "Alacak Artışı", "Alacak Azalışı", "Bakiye" }) t.Columns.Add(c, typeof(decimal)); t.Columns.Add("Kimlik"); t.Columns.Add("Kaynak");
  var rows = new List<object[]>();
  // Job rows show Gelir as the increase and their own Tahsilat as the decrease; the Bakiye cell is
  // filled in later.
  foreach (DataRow j in Jobs(d, id).Where(r => r["Tarih"] != DBNull.Value)) rows.Add(new object[] { j["Tarih"], "İş · " + j["Plaka"], Convert.ToString(j["İş"]), Convert.ToString(j["Şantiye"]), Number(j, "Gelir"), Number(j, "Tahsilat"), 0m, j["Kimlik"], "İşler" });
  foreach (DataRow m in Movements(d, id).Where(r => r["Tarih"] != DBNull.Value)) {
   decimal e = Effect(m), vat = VatAmount(m); string type = Convert.ToString(m["Tür"]), note = Convert.ToString(m["Açıklama"]);
   // A collection's VAT does not enter the balance; it only appears in the note next to the gross
   // sum.
   if (type == TransactionType.Collection && vat > 0) { type = "Tahsilat (KDV dahil)"; note = (note.Length > 0 ? note + " · " : "") + "Tahsil edilen " + Theme.Money(GrossAmount(m)) + " (KDV %" + VatRate(m).ToString("0.##", Tr) + " " + Theme.Money(vat) + ")"; }
   else if (type == TransactionType.Receivable && Convert.ToString(m["FaturaKimlik"]).Length > 0) { type = "Fatura KDV"; note = (note.Length > 0 ? note + " · " : "") + "Fatura toplamı " + Theme.Money(Number(m, "Tutar")); }
   // Effect's sign picks the column: positive goes to the increase, negative to the decrease, zero
   // to neither.
   rows.Add(new object[] { m["Tarih"], type, note, "", Math.Max(0m, e), Math.Max(0m, -e), 0m, m["Kimlik"], "CariHareketler" });
  }
  // Everything dated before from is summed into the opening balance.
  var ordered = rows.OrderBy(r => ((DateTime)r[0]).Date).ToList(); decimal balance = ordered.Where(r => (DateTime)r[0] < from).Sum(r => (decimal)r[4] - (decimal)r[5]);
  // The carry-over row appears only when that sum is non-zero; with the default range, from is
  // MinValue, nothing lies before it and no Devir row is made.
  if (balance != 0m) t.Rows.Add(from.Date, "Devir", "Önceki dönemden devreden bakiye", "", Math.Max(0m, balance), Math.Max(0m, -balance), balance, "", "");
  // The running balance is written into each row's array before it is added, so Bakiye shows the
  // total up to and including that row.
  foreach (object[] r in ordered.Where(r => (DateTime)r[0] >= from && (DateTime)r[0] < to)) { balance += (decimal)r[4] - (decimal)r[5]; r[6] = balance; t.Rows.Add(r); }
  return t; }
}
