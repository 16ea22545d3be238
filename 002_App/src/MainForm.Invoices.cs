/*
 * Holds dialogs for wiping business data, print preview, job invoice tracking, customer invoices
 * and collections. Each screen builds its controls in code, styles them with Theme.Style and then
 * shows them modally or through ShowWorkspace. The invoice screens read the shared DataSet db:
 * InvoiceableJobs and CustomerInvoices build detached DataTables from it for display, and
 * InvoiceCollected sums the collection movements of one invoice. Writing actions call
 * OfflineLicense.RequireWrite first and hand the actual saving to scope objects or
 * AccountingService. After each write the grid is refreshed by rebuilding its source.
 */
using System;
using System.Data;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Wipes business data in two gates: a password dialog, then a Yes/No warning. Both must pass
    /// before anything is changed. The license and main user are not touched here; the only other
    /// thing removed is the operator users file.
    /// </summary>
    void ResetAllData(IWin32Window owner)
    {
        // Captured by the OK handler below. It becomes true only after the password checks out, so
        // closing the dialog any other way leaves it false.
        bool approved = false;
        using (Form verify = new Form { Text = "Tüm Verileri Sıfırla · Parola Onayı", ClientSize = new Size(480, 245), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font, BackColor = Theme.Bg })
        {
            TextBox password; Label error;
            verify.Controls.Add(new Label { Text = "Makine, iş, gider, cari hesap ve operatör kayıtlarını sıfırlamak için ana kullanıcı parolanızı girin.", Location = new Point(24, 22), Size = new Size(430, 55), Font = new Font("Segoe UI", 10, FontStyle.Bold) });
            password = new TextBox { Location = new Point(24, 91), Width = 430, UseSystemPasswordChar = true, MaxLength = 128 };
            error = new Label { Location = new Point(24, 128), Size = new Size(430, 28), ForeColor = Color.Firebrick };
            Button ok = Button("Parolayı Doğrula", delegate
            {
                // A wrong password keeps the dialog open and shows the error, so the user can try
                // again without reopening the form.
                if (!SecurityService.VerifyPassword(password.Text))
                {
                    error.Text = "Parola doğrulanmadı. Sıfırlama yapılmadı.";
                    return;
                }
                approved = true;
                verify.Close();
            });
            ok.SetBounds(24, 172, 190, 43);
            verify.Controls.AddRange(new Control[] { password, error, ok });
            verify.AcceptButton = ok;
            Theme.Style(verify);
            // Set again after Theme.Style so the error text keeps its red colour whatever the
            // styling applied.
            error.ForeColor = Color.Firebrick;
            // Focus is set once the dialog is shown, because a control cannot take focus before
            // its form is visible.
            verify.Shown += delegate { password.Focus(); };
            verify.ShowDialog(owner);
        }
        if (!approved) return;

        if (MessageBox.Show(owner,
            "TÜM İŞLETME VERİLERİ kalıcı olarak silinecek.\n\nLisansınız ve ana kullanıcı hesabınız korunacaktır. Bu işlem geri alınamaz. Devam edilsin mi?",
            "Son Sıfırlama Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // Write permission is checked only after both confirmations and before the DataSet is
        // touched. If it throws, nothing has been cleared.
        OfflineLicense.RequireWrite();
        // A full copy taken before clearing. It is passed to Commit along with the emptied set.
        DataSet before = db.Copy();
        db.Clear();
        // Clear also drops the rows of every table. Merging Store.Schema() brings back whatever
        // that schema supplies, so the DataSet is not left without its structure.
        db.Merge(Store.Schema());
        Commit(before);

        // Operator users live in their own XML file under the preferences folder, not in db, so
        // they have to be deleted separately. A missing file is simply skipped.
        string operatorsPath = Path.Combine(Preferences.Folder, "operator-kullanicilari.xml");
        if (File.Exists(operatorsPath)) File.Delete(operatorsPath);

        Audit.Event("Tüm Veriler Sıfırlandı", "Ana kullanıcı parolası doğrulandı. İşletme kayıtları ve operatör kullanıcıları temizlendi.");
        // Reload runs after the commit and the file deletion so that the screens show the emptied
        // state.
        Reload();
        MessageBox.Show(owner, "Tüm işletme verileri sıfırlandı. Lisans ve ana kullanıcı hesabı korundu.", "Sıfırlama Tamamlandı");
    }

    private void SetupOnlineSynchronization()
    {
        // Passes the form's path field to the sync dialog and disposes the dialog once it closes.
        using (OnlineSyncDialog dialog = new OnlineSyncDialog(path))
        {
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Print preview window with page navigation, zoom, a print button and optional extra buttons.
    /// pageCount may be null, which counts as one page. print is the caller's own printing routine.
    /// With asWorkspace the form goes to ShowWorkspace; otherwise it opens modally over this form.
    /// </summary>
    private void ShowPrintPreview(string title, PrintDocument doc, Func<int> pageCount, Action print, IList<Tuple<string, Action>> extras = null, bool asWorkspace = false)
    {
        using (Form f = new Form
        {
            Text = title,
            Size = new Size(1180, 860),
            MinimumSize = new Size(640, 460),
            StartPosition = FormStartPosition.CenterParent,
            Icon = Branding.Icon,
            BackColor = Color.White,
            KeyPreview = true
        })
        {
            // Dark backdrop behind the page. It is set again after Theme.Style so the styling does
            // not overwrite it.
            Color stage = Color.FromArgb(70, 72, 78);
            PrintPreviewControl preview = new PrintPreviewControl { Dock = DockStyle.Fill, Document = doc, AutoZoom = true, UseAntiAlias = true, BackColor = stage, Columns = 1, Rows = 1 };
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(16, 10, 16, 10), BackColor = Color.White };
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a one-pixel divider at y=60, just inside the 62-pixel bar height.
                using (Pen line = new Pen(Theme.Line)) e.Graphics.DrawLine(line, 0, 60, bar.Width, 60);
            };
            FlowLayoutPanel left = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, BackColor = Color.White };
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
            Label pageLabel = new Label
            {
                AutoSize = false,
                Size = new Size(118, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Theme.Ink,
                Margin = new Padding(2, 0, 2, 0)
            };
            Label zoomLabel = new Label
            {
                AutoSize = false,
                Size = new Size(66, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Theme.Muted,
                Margin = new Padding(2, 0, 2, 0)
            };
            // Fit mode is on at start. Any zoom step turns it off, and the Fit button or key 0
            // turns it back on.
            bool fit = true;
            // Guards against a missing page counter so that the label and the navigation always
            // have at least one page.
            Func<int> pages = pageCount ?? delegate { return 1; };
            // Shared by every toolbar action. It re-renders the preview, applies fit or manual
            // zoom and rewrites both labels.
            Action refresh = delegate
            {
                int total = Math.Max(1, pages());
                preview.InvalidatePreview();
                if (fit)
                {
                    // Zoom is reset to 1.0 before AutoZoom is turned back on, so automatic fitting
                    // starts from a neutral scale.
                    preview.Zoom = 1.0;
                    preview.AutoZoom = true;
                }
                else
                {
                    preview.AutoZoom = false;
                    // Manual zoom is kept between 25% and 400%. For example, 3.95 plus a 0.15 step
                    // gives 4.10, which is held at 4.0.
                    preview.Zoom = Math.Max(0.25, Math.Min(4.0, preview.Zoom));
                }
                // StartPage is zero-based, so page index 0 is shown as "Sayfa 1 / n".
                pageLabel.Text = "Sayfa " + (preview.StartPage + 1) + " / " + total;
                zoomLabel.Text = fit ? "Sığdır" : ((int)Math.Round(preview.Zoom * 100) + "%");
            };
            // Builds a small toolbar button. Any exception from its action is turned into an error
            // sound instead of reaching the caller.
            Func<string, Action, int, Button> tool = delegate(string text, Action action, int width)
            {
                Button b = Theme.ButtonText(new Button { Text = text, Size = new Size(width, 40), Margin = new Padding(2, 0, 2, 0), Padding = new Padding(0), FlatStyle = FlatStyle.Standard });
                b.Tag = "secondary";
                // Clears any clipping region so the button draws its full rectangle.
                b.Region = null;
                b.Click += delegate
                {
                    try { action(); }
                    catch { UISound.Error(); }
                };
                return b;
            };
            Action previous = delegate
            {
                preview.StartPage = Math.Max(0, preview.StartPage - 1);
                refresh();
            };
            Action next = delegate
            {
                // Stops at the last page. With 3 pages and StartPage 2, Math.Min(2, 3) keeps it at
                // 2.
                preview.StartPage = Math.Min(Math.Max(1, pages()) - 1, preview.StartPage + 1);
                refresh();
            };
            Action<double> zoomBy = delegate(double delta)
            {
                // Any zoom step leaves fit mode, because otherwise refresh would turn AutoZoom
                // back on and undo the step.
                fit = false;
                preview.AutoZoom = false;
                preview.Zoom = Math.Max(0.25, Math.Min(4.0, preview.Zoom + delta));
                refresh();
            };
            Action fitPage = delegate { fit = true; refresh(); };
            left.Controls.Add(tool("‹", previous, 40));
            left.Controls.Add(pageLabel);
            left.Controls.Add(tool("›", next, 40));
            left.Controls.Add(new Panel { Width = 10, Height = 40, BackColor = Color.White });
            left.Controls.Add(tool("−", delegate { zoomBy(-0.15); }, 40));
            left.Controls.Add(zoomLabel);
            left.Controls.Add(tool("+", delegate { zoomBy(0.15); }, 40));
            left.Controls.Add(tool("Sığdır", fitPage, 82));
            // Swaps in StandardPrintController only for this print call, which avoids WinForms'
            // default status dialog. The finally block puts back the document's own controller
            // even if print throws.
            Button printButton = Button("Yazdır", delegate { PrintController shown = doc.PrintController; doc.PrintController = new StandardPrintController(); try { print(); } finally { doc.PrintController = shown; } });
            printButton.AutoSize = false;
            printButton.Size = new Size(130, 40);
            printButton.Margin = new Padding(8, 0, 0, 0);
            right.Controls.Add(printButton);
            // Each extra is a caption plus an action. Its width is the measured caption in bold
            // 10pt Segoe UI plus 40 pixels of room.
            if (extras != null)
            {
                foreach (Tuple<string, Action> extra in extras)
                {
                    Button extraButton = Button(extra.Item1, extra.Item2);
                    extraButton.Tag = "secondary";
                    extraButton.AutoSize = false;
                    extraButton.Size = new Size(TextRenderer.MeasureText(extra.Item1, new Font("Segoe UI", 10, FontStyle.Bold)).Width + 40, 40);
                    extraButton.Margin = new Padding(8, 0, 0, 0);
                    right.Controls.Add(extraButton);
                }
            }
            bar.Controls.Add(left);
            bar.Controls.Add(right);
            // Paging done inside the preview control also updates the labels.
            preview.StartPageChanged += delegate { refresh(); };
            f.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Shared key handling runs first. Keys it has already handled are not treated as
                // navigation.
                UISound.HandleCommonKey(e, f, null);
                if (e.Handled) return;
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.PageUp) { previous(); e.Handled = true; }
                else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.PageDown) { next(); e.Handled = true; }
                else if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) { zoomBy(0.15); e.Handled = true; }
                else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) { zoomBy(-0.15); e.Handled = true; }
                else if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) { fitPage(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) { f.Close(); e.Handled = true; }
            };
            // The filled preview is added before the top bar. WinForms docks the last-added
            // control first, so the bar takes the top edge and the preview fills the rest.
            f.Controls.Add(preview);
            f.Controls.Add(bar);
            Theme.Style(f);
            // Theme.Style has already run. These colours are applied again so the toolbar stays
            // white with the intended label colours.
            bar.BackColor = left.BackColor = right.BackColor = Color.White;
            foreach (Control c in left.Controls)
                if (c is Label || c is Panel) c.BackColor = Color.White;
            pageLabel.ForeColor = Theme.Ink;
            zoomLabel.ForeColor = Theme.Muted;
            preview.BackColor = stage;
            foreach (Control c in right.Controls)
            {
                Button b = c as Button;
                // Only buttons tagged "secondary" get the outlined white look. The print button
                // keeps the styling Theme.Style gave it.
                if (b != null && Convert.ToString(b.Tag) == "secondary")
                {
                    b.BackColor = Color.White;
                    b.ForeColor = Theme.Accent;
                    b.FlatAppearance.BorderColor = Theme.Line;
                    b.FlatAppearance.BorderSize = 1;
                }
            }
            // Every 600 ms the page label is compared with the current page count. The label is
            // rewritten only when it differs, and this does not invalidate the preview.
            Timer tick = new Timer { Interval = 600 };
            tick.Tick += delegate
            {
                // The timer stops itself once the preview handle is gone or the form is being
                // disposed, so it never touches dead controls.
                if (!preview.IsHandleCreated || f.Disposing || f.IsDisposed)
                {
                    tick.Stop();
                    return;
                }
                try
                {
                    int total = Math.Max(1, pages());
                    int current = preview.StartPage + 1;
                    string expected = "Sayfa " + current + " / " + total;
                    if (pageLabel.Text != expected) pageLabel.Text = expected;
                }
                catch { }
            };
            tick.Start();
            // The timer belongs to this window and is stopped and disposed when the form closes.
            f.FormClosed += delegate { tick.Stop(); tick.Dispose(); };
            refresh();
            if (asWorkspace) ShowWorkspace(f); else f.ShowDialog(this);
        }
    }

    /// <summary>
    /// Adds invoice behaviour only to the jobs section grid. It moves the invoice column next to
    /// the first column, makes every column sortable, and adds the tracking button when advanced
    /// fleet mode is on.
    /// </summary>
    private void ConfigureInvoiceTracking(string section, FlowLayoutPanel bar, DataGridView grid)
    {
        if (section != "İşler") return;
        grid.DataBindingComplete += delegate
        {
            if (!grid.Columns.Contains("İş Faturası")) return;
            grid.Columns["İş Faturası"].DisplayIndex = 1;
            // Sort mode is applied after each binding, because rebinding can recreate the columns.
            for (int i = 0; i < grid.Columns.Count; i++) grid.Columns[i].SortMode = DataGridViewColumnSortMode.Automatic;
        };
        // The label is shown, not written: the bound value stays as it is.
        grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
        {
            // The ColumnIndex check skips header cells, which raise the event with index -1. Only
            // a value equal to "İnvoice" shows as "Invoice"; any other value, including null,
            // shows as "Uninvoice".
            if (e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "İş Faturası") { e.Value = Convert.ToString(e.Value) == "İnvoice" ? "Invoice" : "Uninvoice"; e.FormattingApplied = true; }
        };
        if (Preferences.AdvancedFleet)
            bar.Controls.Add(Button("Fatura Takibi", ShowInvoiceTracking));
    }

    /// <summary>
    /// Read-only style view of all jobs filtered by invoice status. It shows the job count and the
    /// income total for the current filter, and allows editing of unlocked jobs and CSV export.
    /// </summary>
    private void ShowInvoiceTracking()
    {
        // Runs before the view is built so the invoice columns used in the filters and sort are
        // present.
        Accounts.Migrate(db);
        Form f = new Form { Text = "İş Fatura Takibi", Size = new Size(1100, 720), MinimumSize = new Size(900, 600), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg };
        using (f)
        {
            ComboBox status = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            status.Items.Add("Tüm durumlar");
            status.Items.AddRange(InvoiceStatuses.Cast<object>().ToArray());
            status.SelectedIndex = 0;
            Label summary = new Label { AutoSize = true, Padding = new Padding(12, 9, 0, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Theme.Accent };
            FlowLayoutPanel filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12) };
            filters.Controls.Add(new Label { Text = "Fatura durumu", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
            filters.Controls.Add(status);
            filters.Controls.Add(summary);
            // A live view on the jobs table, newest date first and, within a date, newest record
            // time first.
            DataView table = new DataView(db.Tables["İşler"]) { Sort = "[Tarih] DESC, [Kayıt Zamanı] DESC" };
            DataGridView grid = Grid();
            grid.DataSource = table;
            Action refresh = delegate
            {
                string selected = Convert.ToString(status.SelectedItem);
                // Any item starting with "Tüm" clears the filter. Other status names are quoted as
                // literals, with single quotes doubled as DataColumn expression syntax requires.
                if (selected.StartsWith("Tüm")) table.RowFilter = "";
                else if (selected == "Faturalanmadı") table.RowFilter = "[Fatura Durumu] = 'Faturalanmadı'";
                else table.RowFilter = "[Fatura Durumu] = '" + selected.Replace("'", "''") + "'";
                decimal amount = 0;
                // Sums "Gelir" over the filtered rows only. Two rows of 1500 and 2500 give "2 iş"
                // and the money text for 4000.
                foreach (DataRowView view in table) amount += Accounts.Number(view, "Gelir");
                summary.Text = table.Count + " iş · " + Theme.Money(amount);
            };
            status.SelectedIndexChanged += delegate { refresh(); };
            grid.DataBindingComplete += delegate
            {
                if (grid.Columns.Contains("Fatura No")) grid.Columns["Fatura No"].DisplayIndex = 1;
                if (grid.Columns.Contains("Fatura Toplamı")) grid.Columns["Fatura Toplamı"].DefaultCellStyle.Format = "N2";
            };
            grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                if (grid.Columns[e.ColumnIndex].Name == "Fatura Toplamı" && e.Value != null && e.Value != DBNull.Value)
                    e.CellStyle.ForeColor = Theme.Accent;
            };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(12) };
            actions.Controls.Add(Button("Seçili İşi Düzenle", delegate
            {
                // Only a fully selected row counts. A selected cell alone gives no row, and the
                // user gets a prompt.
                DataRowView view = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].DataBoundItem as DataRowView : null;
                if (view == null) { MessageBox.Show(f, "Düzenlenecek iş seçilmedi."); return; }
                // Locked jobs are never opened for editing. An unlocked job is edited and the
                // summary is recalculated afterward.
                if (AccountingService.IsJobLocked(view.Row))
                    MessageBox.Show(f, "Bu işin faturası tanımlanmamıştır. Faturalama doğru yapılması için işi düzenlemeyebilirsiniz.", "İş Düzenlenemez", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                {
                    Edit("İşler", view.Row);
                    refresh();
                }
            }));
            actions.Controls.Add(Button("Excel / CSV", delegate { SaveCsv("İş Fatura Takibi", grid); }));
            f.Controls.Add(grid); f.Controls.Add(filters); f.Controls.Add(actions);
            Theme.Style(f);
            refresh();
            ShowWorkspace(f);
        }
    }

    /// <summary>
    /// Collected amount of one invoice: the "Tutar" sum over account movements whose FaturaKimlik
    /// equals the invoice Kimlik and whose type is the collection type. It returns 0 when none
    /// match.
    /// </summary>
    private decimal InvoiceCollected(DataRow invoice)
    {
        string id = Convert.ToString(invoice["Kimlik"]);
        return db.Tables["CariHareketler"].Rows.Cast<DataRow>()
            .Where(x => Convert.ToString(x["FaturaKimlik"]) == id &&
                        Convert.ToString(x["Tür"]) == Accounts.TransactionType.Collection)
            .Sum(x => Accounts.Number(x, "Tutar"));
    }

    /// <summary>
    /// Builds the pick list for a new invoice. It keeps the customer's jobs that are not marked
    /// "Faturalandı", have no invoice link and fall between from and to by calendar day, both ends
    /// included.
    /// </summary>
    private DataTable InvoiceableJobs(string customerId, DateTime from, DateTime to)
    {
        // The balance is calculated once, as of today. Its JobRemaining map gives each job's open
        // amount.
        AccountBalance balance = Accounts.Calculate(db, customerId, DateTime.Today);
        DataTable jobs = new DataTable("Faturalanacak İşler");
        jobs.Columns.Add("Seç", typeof(bool));
        jobs.Columns.Add("Kimlik");
        jobs.Columns.Add("Tarih", typeof(DateTime));
        jobs.Columns.Add("Makine");
        jobs.Columns.Add("İş");
        jobs.Columns.Add("Açık Tutar", typeof(decimal));
        IEnumerable<DataRow> rows = db.Tables["İşler"].Rows.Cast<DataRow>()
            .Where(x => Convert.ToString(x["Fatura Durumu"]) != "Faturalandı" &&
                        Convert.ToString(x["CariKimlik"]) == customerId &&
                        string.IsNullOrWhiteSpace(Convert.ToString(x["FaturaKimlik"])) &&
                        Convert.ToDateTime(x["Tarih"]).Date >= from.Date &&
                        Convert.ToDateTime(x["Tarih"]).Date <= to.Date);
        // Jobs are listed oldest first. A job missing from the balance map, or with zero or
        // negative open amount, is left out, so fully paid jobs never appear.
        foreach (DataRow job in rows.OrderBy(x => Convert.ToDateTime(x["Tarih"])))
        {
            decimal remaining;
            if (!balance.JobRemaining.TryGetValue(Convert.ToString(job["Kimlik"]), out remaining) || remaining <= 0) continue;
            // New rows start ticked. The "Makine" column is filled from the job's "Plaka" field.
            jobs.Rows.Add(true, job["Kimlik"], job["Tarih"], job["Plaka"], job["İş"], remaining);
        }
        return jobs;
    }

    /// <summary>
    /// Builds a display table of one customer's invoices, newest invoice date first, with
    /// collected, remaining and payment status worked out for each.
    /// </summary>
    private DataTable CustomerInvoices(string customerId)
    {
        DataTable invoices = new DataTable("Faturalar");
        invoices.Columns.Add("Kimlik");
        invoices.Columns.Add("Fatura No");
        invoices.Columns.Add("Dönem");
        invoices.Columns.Add("Fatura Tarihi", typeof(DateTime));
        invoices.Columns.Add("Net", typeof(decimal));
        invoices.Columns.Add("KDV", typeof(decimal));
        invoices.Columns.Add("Toplam", typeof(decimal));
        invoices.Columns.Add("Tahsil Edilen", typeof(decimal));
        invoices.Columns.Add("Kalan", typeof(decimal));
        invoices.Columns.Add("Ödeme Durumu");
        invoices.Columns.Add("Fatura Durumu");
        foreach (DataRow invoice in db.Tables["Faturalar"].Rows.Cast<DataRow>()
            .Where(x => Convert.ToString(x["CariKimlik"]) == customerId)
            .OrderByDescending(x => Convert.ToDateTime(x["Fatura Tarihi"])))
        {
            decimal total = Accounts.Number(invoice, "Toplam");
            decimal paid = InvoiceCollected(invoice);
            // Remaining never goes negative. A total of 1180 with 1200 collected shows 0
            // remaining.
            decimal remaining = Math.Max(0, total - paid);
            // Nothing collected gives "Ödenmedi", some left gives "Kısmi ödendi", and otherwise
            // "Ödendi". For example, total 1180 with 500 paid leaves 680 and shows as partially
            // paid.
            string paymentStatus = paid <= 0 ? "Ödenmedi" : remaining > 0 ? "Kısmi ödendi" : "Ödendi";
            invoices.Rows.Add(invoice["Kimlik"], invoice["Fatura Numarası"],
                Convert.ToDateTime(invoice["Başlangıç"]).ToString("dd.MM.yyyy") + " – " + Convert.ToDateTime(invoice["Bitiş"]).ToString("dd.MM.yyyy"),
                invoice["Fatura Tarihi"], invoice["Net Tutar"], invoice["KDV Tutarı"], total, paid, remaining,
                paymentStatus, invoice["Durum"]);
        }
        return invoices;
    }

    /// <summary>
    /// Invoice list window for one customer, with actions to create, collect and cancel. Each
    /// action rebuilds the list afterward.
    /// </summary>
    private void ShowCustomerInvoices(string customerId, IWin32Window owner)
    {
        Accounts.Migrate(db);
        // Rows.Find looks the customer up by primary key. An unknown id is reported as an
        // exception rather than opening an empty window.
        DataRow customer = db.Tables["Cariler"].Rows.Find(customerId);
        if (customer == null) throw new Exception("Müşteri kaydı bulunamadı.");
        using (Form f = new Form { Text = "Faturalar · " + Convert.ToString(customer["Müşteri"]), Size = new Size(1220, 720), MinimumSize = new Size(980, 600), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg })
        {
            Label header = new Label { Dock = DockStyle.Top, Height = 68, Padding = new Padding(14, 12, 0, 0), Text = "Faturalar\nSeçilen işler kapanır; KDV dâhil fatura toplamı tek alacak olarak cariye eklenir.", Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            DataGridView invoices = Grid();
            invoices.DataBindingComplete += delegate
            {
                if (invoices.Columns.Contains("Kimlik")) invoices.Columns["Kimlik"].Visible = false;
                foreach (DataGridViewColumn c in invoices.Columns) if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "N2";
            };
            Action refreshInvoices = delegate
            {
                // The grid is cleared before a freshly built table is assigned, so the columns
                // bind again and DataBindingComplete reapplies the hidden Kimlik column and the N2
                // formats.
                invoices.DataSource = null;
                invoices.DataSource = CustomerInvoices(customerId);
            };
            Func<DataRow> selected = delegate
            {
                DataGridViewSelectedRowCollection rows = invoices.SelectedRows;
                DataRowView view = rows.Count > 0 ? rows[0].DataBoundItem as DataRowView : null;
                // The grid shows a detached copy, so the selected row is mapped back to the live
                // Faturalar row through its Kimlik.
                return view == null ? null : db.Tables["Faturalar"].Rows.Find(view.Row["Kimlik"]);
            };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(10) };
            actions.Controls.Add(Button("+ Yeni Fatura", delegate
            {
                CreateCustomerInvoice(customerId, f);
                refreshInvoices();
            }));
            actions.Controls.Add(Button("Tahsilat Yap", delegate
            {
                DataRow invoice = selected();
                if (invoice == null) { MessageBox.Show(f, "Önce bir fatura seçin."); return; }
                CollectInvoice(invoice, f);
                refreshInvoices();
            }));
            actions.Controls.Add(Button("Faturayı İptal Et", delegate
            {
                DataRow invoice = selected();
                if (invoice == null) { MessageBox.Show(f, "Önce bir fatura seçin."); return; }
                AccountingService.CancelInvoice(Convert.ToString(invoice["Kimlik"]));
                UISound.Warning();
                refreshInvoices();
            }));
            // Added last so it docks first: the header takes the top edge, the action bar sits
            // under it, and the grid fills the rest.
            f.Controls.Add(invoices); f.Controls.Add(actions); f.Controls.Add(header);
            Theme.Style(f);
            refreshInvoices();
            f.ShowDialog(owner);
        }
    }

    /// <summary>
    /// New invoice dialog. It lists the customer's invoiceable jobs for a period, totals the ticked
    /// ones with VAT, and passes everything to InvoiceFormScope to save.
    /// </summary>
    private void CreateCustomerInvoice(string customerId, IWin32Window owner)
    {
        OfflineLicense.RequireWrite();
        // The period defaults to the first day of the current month through today.
        DateTime defaultStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        using (Form f = new Form { Text = "Yeni Fatura", ClientSize = new Size(960, 760), MinimumSize = new Size(850, 700), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg })
        {
            DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = defaultStart, Location = new Point(24, 46), Width = 190 };
            DateTimePicker to = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Location = new Point(250, 46), Width = 190 };
            DataGridView jobs = new DataGridView
            {
                Location = new Point(24, 106), Size = new Size(912, 300), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            Label selectedTotal = new Label { Location = new Point(24, 420), Size = new Size(460, 30), Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Theme.Accent };
            TextBox number = new TextBox { Location = new Point(24, 492), Width = 270, MaxLength = 80 };
            DateTimePicker invoiceDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Location = new Point(320, 492), Width = 190 };
            ComboBox vat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(536, 492), Width = 150 };
            vat.Items.AddRange(new object[] { "%0", "%1", "%10", "%20" }); vat.Text = "%20";
            Label total = new Label { Location = new Point(712, 492), Size = new Size(224, 32), Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Theme.Accent };
            TextBox note = new TextBox { Location = new Point(24, 575), Size = new Size(912, 70), Multiline = true, MaxLength = 500, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Recalculates the ticked net amount and the VAT-inclusive total. It throws when the
            // VAT text is not an allowed whole rate, so callers either catch the error or let it
            // stop them.
            Action calculate = delegate
            {
                decimal net = 0, rate;
                foreach (DataRow job in jobs.Rows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem as DataRowView).Where(v => v != null).Select(v => v.Row))
                    if (Convert.ToBoolean(job["Seç"])) net += Accounts.Number(job, "Açık Tutar");
                // Allowed rates come from the current policy, with 0, 1, 10 and 20 when the policy
                // gives none.
                var rates = AppPolicy.Current.VatRates ?? new[] { 0, 1, 10, 20 };
                string rawRate = (vat.Text ?? "").Trim().Trim('%').Trim();
                // "%20" is reduced to "20" and parsed as 20. Dots become commas for the tr-TR
                // culture, so "%1.5" becomes 1,5 and fails the whole-number check. A whole rate
                // that is not in the list fails too.
                if (!decimal.TryParse(rawRate.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out rate) || rate != decimal.Round(rate) || Array.IndexOf(rates, (int)rate) < 0)
                    throw new Exception("KDV oranı 0, 1, 10 veya 20 olmalıdır. Yaygın oranlardan biri yazılarak da seçilebilir.");
                // Rounded to cents with halves away from zero. A net of 10.05 at 10% gives 1.005,
                // which becomes 1.01; a net of 1000 at 20% gives 200.00.
                decimal tax = Math.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero);
                selectedTotal.Text = "Seçili iş tutarı: " + Theme.Money(net);
                total.Text = "Toplam: " + Theme.Money(net + tax);
            };
            // Reloads the job list for the chosen period and recalculates. It fills a default
            // invoice number only while the box is empty, and sets the invoice date to the period
            // end.
            Action load = delegate
            {
                AccountingService.Migrate(db);
                jobs.DataSource = null;
                jobs.DataSource = InvoiceableJobs(customerId, from.Value.Date, to.Value.Date);
                calculate();
                if (string.IsNullOrWhiteSpace(number.Text)) number.Text = "FTR-" + DateTime.Today.ToString("yyyyMMdd");
                invoiceDate.Value = to.Value.Date;
            };
            // A checkbox edit is committed at once, so CellValueChanged fires on the click rather
            // than when the cell is left, and the totals follow each tick.
            jobs.CurrentCellDirtyStateChanged += delegate { if (jobs.IsCurrentCellDirty) jobs.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            jobs.DataBindingComplete += delegate
            {
                if (jobs.Columns.Contains("Tarih")) jobs.Columns["Tarih"].DefaultCellStyle.Format = "dd.MM.yyyy";
                if (jobs.Columns.Contains("Açık Tutar")) jobs.Columns["Açık Tutar"].DefaultCellStyle.Format = "C2";
                if (jobs.Columns.Contains("Kimlik")) jobs.Columns["Kimlik"].Visible = false;
                jobs.ReadOnly = false;
                // Only the "Seç" checkbox column can be edited. Amounts and job details stay
                // read-only.
                foreach (DataGridViewColumn column in jobs.Columns) column.ReadOnly = column.Name != "Seç";
            };
            // Column 0 is "Seç", the first column added in InvoiceableJobs.
            jobs.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e) { if (e.ColumnIndex == 0) calculate(); };
            // The pickers got their starting values in their initializers, before these handlers
            // were attached, so load does not run early. It runs once, explicitly, before the
            // dialog is shown.
            from.ValueChanged += delegate { load(); };
            to.ValueChanged += delegate { load(); };
            // Errors are swallowed while the rate is being typed, because half-typed text is often
            // invalid. The check is enforced again at save time.
            vat.TextChanged += delegate { try { calculate(); } catch { } };
            f.Controls.AddRange(new Control[] {
                new Label { Text = "Dönem başlangıcı", Location = new Point(24, 20), AutoSize = true }, from,
                new Label { Text = "Dönem bitişi", Location = new Point(250, 20), AutoSize = true }, to,
                new Label { Text = "Faturaya aktarılacak işleri seçin", Location = new Point(24, 82), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, jobs, selectedTotal,
                new Label { Text = "Fatura numarası", Location = new Point(24, 466), AutoSize = true }, number,
                new Label { Text = "Fatura tarihi", Location = new Point(320, 466), AutoSize = true }, invoiceDate,
                new Label { Text = "KDV oranı", Location = new Point(536, 466), AutoSize = true }, vat, total,
                new Label { Text = "Fatura notu", Location = new Point(24, 549), AutoSize = true }, note });
            Button save = Button("Faturayı Kaydet", delegate
            {
                UISound.Confirm();
                // Run again here so an invalid VAT rate throws before any saving starts.
                calculate();
                AccountingService.Migrate(db);
                new InvoiceFormScope { dialog = new InvoiceDialogScope { f = f }, customer = new InvoiceCustomerScope { owner = this, customerId = customerId }, from = from, to = to, jobs = jobs, number = number, invoiceDate = invoiceDate, vat = vat, note = note, source = (DataTable)jobs.DataSource }.Save();
                UISound.Success();
                // Reached only if Save returns normally. If it throws, the dialog stays open with
                // the user's input.
                f.Close();
            });
            save.Location = new Point(24, 675);
            f.Controls.Add(save);
            Theme.Style(f);
            load();
            f.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Records a payment against one invoice. The amount is limited to what is still open on the
    /// invoice and to the customer's positive net debt, whichever is smaller.
    /// </summary>
    private void CollectInvoice(DataRow invoice, IWin32Window owner)
    {
        OfflineLicense.RequireWrite();
        // Cancelled invoices are refused before any dialog opens.
        if (Convert.ToString(invoice["Durum"]) == "İptal") throw new Exception("İptal edilmiş faturaya tahsilat girilemez.");
        decimal amount = Accounts.Number(invoice, "Toplam");
        decimal remaining = Math.Max(0, amount - InvoiceCollected(invoice));
        decimal cariDebt = Math.Max(0, Accounts.Calculate(db, Convert.ToString(invoice["CariKimlik"]), DateTime.Today).Net);
        // For example, a total of 1180 with 500 collected leaves 680. If the account's net is 400,
        // at most 400 can be collected.
        decimal maximum = Math.Min(remaining, cariDebt);
        if (maximum <= 0) throw new Exception("Bu faturanın tahsil edilecek açık tutarı bulunmuyor.");
        using (Form f = new Form { Text = "Fatura Tahsilatı", ClientSize = new Size(570, 410), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg })
        {
            Label info = new Label { Text = "Fatura: " + invoice["Fatura Numarası"] + "\nFatura toplamı: " + Theme.Money(amount) + " · Kalan: " + Theme.Money(remaining) +
                "\nTahsilat kaydedildiğinde cari alacak da aynı tutarda azalır.",
                Location = new Point(24, 20), Size = new Size(520, 70), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            DateTimePicker date = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Location = new Point(24, 132), Width = 220 };
            // Maximum is set before Value in the initializer. Properties are assigned in order,
            // and a Value above the default maximum of 100 would throw.
            NumericUpDown value = new NumericUpDown { Maximum = maximum, DecimalPlaces = 2, ThousandsSeparator = true, Value = maximum, Location = new Point(300, 132), Width = 230 };
            TextBox note = new TextBox { Location = new Point(24, 230), Width = 506, MaxLength = 250, Text = "Fatura " + invoice["Fatura Numarası"] + " tahsilatı" };
            f.Controls.AddRange(new Control[] { info,
                new Label { Text = "Tahsilat tarihi", Location = new Point(24, 105), AutoSize = true }, date,
                new Label { Text = "Alınan tutar", Location = new Point(300, 105), AutoSize = true }, value,
                new Label { Text = "Açıklama", Location = new Point(24, 203), AutoSize = true }, note });
            Button save = Button("Tahsilatı Kaydet", delegate
            {
                UISound.Confirm();
                // The maximum is passed to the scope along with the date, amount and note
                // controls.
                new CollectionFormScope { dialog = new CollectionDialogScope { f = f }, collection = new CollectionScope { owner = this, invoice = invoice, maximum = maximum }, date = date, amount = value, note = note }.Save();
                UISound.Success();
                f.Close();
            });
            save.Location = new Point(24, 315);
            f.Controls.Add(save);
            Theme.Style(f);
            f.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Quantity times unit price, with 0m given as the fallback argument for each. For example, 3 ×
    /// 250 gives 750.
    /// </summary>
    private decimal OfferLineTotal(DataRow x) { return OfferDecimal(x, "Miktar", 0m) * OfferDecimal(x, "Birim Fiyat", 0m); }
    private void OnReportChanged(object s, EventArgs e) { RefreshReport(); }
    /// <summary>
    /// Logs the session end when the application closes. A failure to log never stops shutdown.
    /// </summary>
    private static void OnApplicationClosed(object s, FormClosedEventArgs e) { try { Audit.Event("Oturum", "Uygulama kapatıldı"); } catch { } }
    /// <summary>
    /// Opens an external link through the shell, with the upgrade message URL-escaped into its
    /// query text.
    /// </summary>
    private static void OnUpgradeLinkClicked(object s, LinkLabelLinkClickedEventArgs e) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/905550000000?text=" + Uri.EscapeDataString("Full sürüme geçmek istiyorum.")) { UseShellExecute = true }); }
}
