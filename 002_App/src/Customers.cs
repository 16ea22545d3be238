/*
 * Validates and writes a customer row from the editor. A blank or duplicate name, or an id that no
 * longer exists, throws a message meant for the user, and a new customer takes the caller's newId
 * in place of the GUID from Accounts.Add.
 */
using System;using System.Data;using System.Linq;using System.Windows.Forms;
// The customer editor's form ("Müşteri Ekle / Düzenle") and its save: one customer per name, found again by id after a live sync.
internal class AccountForm : Form { }
internal static class Customers {
 public static DataRow Record(DataSet d, string id, string name, string company, string phone, bool active, string newId) {
  name = BusinessText.Clean(name, 150); if (name.Length == 0) throw new Exception("Müşteri adını girin.");
  DataRow c = id == null ? null : d.Tables["Cariler"].Rows.Find(id), same = Accounts.FindName(d, name);
  if (id != null && c == null) throw new Exception("Müşteri kaydı eşitleme sırasında silinmiş. Cari Hesap listesini yenileyin.");
  if (same != null && same != c) throw new Exception("Bu isimde bir müşteri zaten kayıtlı.");
  if (c == null) { c = Accounts.Add(d, name, phone); c["Kimlik"] = newId; }
  c["Müşteri"] = name; c["Şirket Adı"] = BusinessText.Clean(company, 180); c["Telefon"] = (phone ?? "").Trim();
  // PasifTarihi changes only when the active flag flips: today on deactivation, MinValue on
  // reactivation.
  if (!Equals(c["Aktif"], active)) { c["Aktif"] = active; c["PasifTarihi"] = active ? DateTime.MinValue : DateTime.Today; }
  // A rename is copied into the Müşteri text of every linked job.
  foreach (DataRow job in d.Tables["İşler"].Rows.Cast<DataRow>().Where(j => Convert.ToString(j["CariKimlik"]) == Convert.ToString(c["Kimlik"]))) job["Müşteri"] = name;
  return c; }
}
