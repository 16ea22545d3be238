using System;using System.Data;using System.Windows.Forms;
// Invoices of the cari module, bound to this form's data: a job is locked while its invoice stands; cancelling runs the closure InvoiceCancelScope.Cancel
// (creating and collecting run InvoiceFormScope.Save and CollectionFormScope.Save from the invoice dialogs).
partial class MainForm {
 /// <summary>
 /// Each read builds a new scope that holds only the owner form, so no state carries from one call
 /// to the next.
 /// </summary>
 AccountingScope AccountingService { get { return new AccountingScope { owner = this }; } }
 /// <summary>
 /// A DataView is flattened with ToTable, which keeps its filter and sort and names the table after
 /// the title. Any other source must be a DataTable, and it is exported as a copy.
 /// </summary>
 void SaveCsv(string title, DataGridView grid) { DataView view = grid.DataSource as DataView; Export(view != null ? view.ToTable(title) : ((DataTable)grid.DataSource).Copy()); }
 sealed partial class InvoiceCancelScope { public AccountingScope accounting; public Func<DataRow> selected; public Action refresh = delegate { }; }
 sealed class AccountingScope { public MainForm owner;
  DataSet db { get { return owner.db; } }
  public void Migrate(DataSet d) { Accounts.Migrate(d); }
  /// <summary>
  /// A missing invoice or one marked "İptal" leaves the job free; any other status locks it.
  /// </summary>
  public bool IsJobLocked(DataRow job) { DataRow invoice = db.Tables["Faturalar"].Rows.Find(Convert.ToString(job["FaturaKimlik"])); return invoice != null && Convert.ToString(invoice["Durum"]) != "İptal"; }
  /// <summary>
  /// The row is looked up each time the delegate runs, not when the scope is built.
  /// </summary>
  public void CancelInvoice(string id) { new InvoiceCancelScope { accounting = this, selected = () => db.Tables["Faturalar"].Rows.Find(id) }.Cancel(); }
 }
}
