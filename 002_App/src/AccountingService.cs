using System;using System.Data;using System.Windows.Forms;
// Invoices of the cari module, bound to this form's data: a job is locked while its invoice stands; cancelling runs the closure he.azg
// (creating and collecting run hi.baa and hl.baj from the invoice dialogs).
partial class MainForm {
 hd AccountingService { get { return new hd { ayz = this }; } }
 void SaveCsv(string title, DataGridView grid) { DataView view = grid.DataSource as DataView; Export(view != null ? view.ToTable(title) : ((DataTable)grid.DataSource).Copy()); }
 sealed partial class he { public hd azb; public Func<DataRow> selected; public Action refresh = delegate { }; }
 sealed class hd { public MainForm ayz;
  DataSet db { get { return ayz.db; } }
  public void Migrate(DataSet d) { Accounts.Migrate(d); }
  public bool IsJobLocked(DataRow job) { DataRow invoice = db.Tables["Faturalar"].Rows.Find(Convert.ToString(job["FaturaKimlik"])); return invoice != null && Convert.ToString(invoice["Durum"]) != "İptal"; }
  public void CancelInvoice(string id) { new he { azb = this, selected = () => db.Tables["Faturalar"].Rows.Find(id) }.azg(); }
 }
}
