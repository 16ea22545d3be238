/*
 * Builds the customer accounts tab of the main window and the dialogs that add, edit, deactivate
 * and restore customers, plus the password-change dialog and the offline-license notice.
 * RefreshAccounts rebuilds the grid's table from the "Cariler" table whenever the search box,
 * either checkbox or the sort list changes, and passes portfolio totals to UpdateAccountDashboard.
 * Every data change first takes db.Copy() as a snapshot, then mutates rows, then hands the
 * snapshot to Commit. Each dialog is shown through ShowWorkspace and disposed in a finally block.
 * CustomerDetail pauses onlineSyncTimer while the detail view is open and restarts it afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Linq;

internal partial class MainForm : Form {
    /// <summary>
    /// Builds three password boxes stacked 82 pixels apart: label i sits at y = 20 + i*82 and box i
    /// at y = 48 + i*82, so the third box lands at y = 212, above the save button at 295.
    /// </summary>
    void ChangePassword() {
        Form dialog = new Form {
            Text = "Parola değiştir", Icon = Branding.Icon, ClientSize = new Size(470, 380),
            StartPosition = FormStartPosition.CenterParent, Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false
        };
        // The finally disposes the dialog however ShowWorkspace returns, including when it throws.
        try {
            TextBox[] fields = new TextBox[3];
            string[] labels = { "Mevcut parola", "Yeni parola", "Yeni parola (tekrar)" };
            for (int i = 0; i < 3; i++) {
                dialog.Controls.Add(new Label { Text = labels[i], Location = new Point(24, 20 + i * 82), AutoSize = true });
                fields[i] = new TextBox {
                    UseSystemPasswordChar = true, MaxLength = 128,
                    Location = new Point(24, 48 + i * 82), Width = 420
                };
                dialog.Controls.Add(fields[i]);
            }
            // The texts go to Preferences.Change in the order current, new, repeat. If Change
            // throws, the DialogResult and Close on the next line are skipped, so the dialog stays
            // open with the typed values.
            Button saveButton = Button("Parolayı güncelle", () => {
                Preferences.Change(fields[0].Text, fields[1].Text, fields[2].Text);
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            });
            saveButton.Location = new Point(24, 295);
            dialog.Controls.Add(saveButton);
            // Setting AcceptButton lets Enter in any of the three boxes run the save handler.
            dialog.AcceptButton = saveButton;
            Theme.Style(dialog);
            ShowWorkspace(dialog);
        } finally { dialog.Dispose(); }
    }
    /// <summary>
    /// Loads the offline license state before building the notice, so the first UpdateLicenseNotice
    /// call below works on loaded data. The notice panel starts hidden.
    /// </summary>
    void AddOfflineLicense() {
        OfflineLicense.Load();
        noticeHost = new Panel {
            Dock = DockStyle.Bottom, Height = 126, Padding = new Padding(0, 0, 8, 4),
            Visible = false
        };
        licenseBubble = new LicenseBubble { Dock = DockStyle.Right };
        // Dismissing stores the message shown at that moment in dismissedNotice and hides the
        // whole host panel, not just the bubble.
        licenseBubble.Dismiss = delegate {
            dismissedNotice = licenseBubble.Message; noticeHost.Hide();
        };
        noticeHost.Controls.Add(licenseBubble);
        mainContent.Controls.Add(noticeHost);
        // Moves the panel to index 1 in mainContent's child order. WinForms uses child order to
        // decide docking layout, so this index sets where the bottom-docked panel sits relative to
        // its docked siblings.
        mainContent.Controls.SetChildIndex(noticeHost, 1);
        UpdateLicenseNotice();
        // At 60000 ms the timer ticks once a minute. Each tick advances OfflineLicense before
        // refreshing the notice, so the notice reflects the updated state.
        licenseTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        licenseTimer.Tick += delegate { OfflineLicense.Tick(); UpdateLicenseNotice(); };
        licenseTimer.Start();
        // Disposing the timer on FormClosed stops further ticks from touching controls of a closed
        // form.
        FormClosed += delegate { licenseTimer.Dispose(); };
    }
    void BuildAccounts() {
        accountsPage = new TabPage("Cari Hesap") { BackColor = Theme.Bg, Padding = new Padding(10) };
        tabs.TabPages.Add(accountsPage);
        Label heading = new Label {
            Text = "Cari Hesap", Dock = DockStyle.Top, Height = 62,
            Font = new Font("Segoe UI", 25, FontStyle.Bold), ForeColor = Theme.Ink
        };
        accountTotals = new Label {
            Dock = DockStyle.Top, Height = 75,
            Font = new Font("Segoe UI", 13, FontStyle.Bold), Padding = new Padding(4, 8, 0, 0)
        };
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58 };
        // Passing null makes EditCustomer open in add mode.
        actions.Controls.Add(Button("+ Müşteri Ekle", () => EditCustomer(null)));
        actions.Controls.Add(Button("Hesabı Aç", () => {
            DataRow row = SelectedCustomer();
            if (row != null) CustomerDetail((string)row["Kimlik"]);
        }));
        actions.Controls.Add(Button("Düzenle", () => {
            DataRow row = SelectedCustomer(); if (row != null) EditCustomer(row);
        }));
        ContextMenuStrip whatsappMenu = new ContextMenuStrip {
            Font = new Font("Segoe UI", 10), ShowImageMargin = false
        };
        whatsappMenu.Items.Add("Toplu Ödeme Hatırlatması", null, (s, e) => {
            try { ShowBulkReminders(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        });
        whatsappMenu.Items.Add("Ödeme Bilgileri (IBAN)", null, (s, e) => {
            try { EditPaymentDetails(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        });
        ContextMenuStrip moreMenu = new ContextMenuStrip {
            Font = new Font("Segoe UI", 10), ShowImageMargin = false
        };
        moreMenu.Items.Add("Excel / CSV Aktar", null, (s, e) => {
            try { Export((DataTable)customers.DataSource); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        });
        moreMenu.Items.Add("Yazdır", null, (s, e) => {
            try { PrintTable((DataTable)customers.DataSource, "Cari Hesap",
                onlyDebtors.Checked ? "Sadece Borçlu Müşteriler" : showArchived.Checked ? "Aktif ve Arşiv Hesapları" : "Aktif Hesaplar"); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        });
        moreMenu.Items.Add(new ToolStripSeparator());
        moreMenu.Items.Add("Listeden Çıkar (pasife al)", null, (s, e) => {
            try { RemoveCustomer(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "İşlem tamamlanamadı"); }
        });
        // The variable is declared before the button exists so the click lambda can capture it. By
        // the time a click runs, it holds the button, and the menu opens directly under it.
        Button whatsappButton = null;
        whatsappButton = Button("Ödeme Hatırlatma  ▾", () => {
            whatsappMenu.Show(whatsappButton, 0, whatsappButton.Height);
        });
        actions.Controls.Add(whatsappButton);
        Button moreButton = null;
        moreButton = Button("Diğer  ▾", () => moreMenu.Show(moreButton, 0, moreButton.Height));
        actions.Controls.Add(moreButton);
        // Every button except the first one added ("+ Müşteri Ekle") is tagged "secondary"; the
        // check uses Controls[0], so reordering the Add calls changes which button stays untagged.
        foreach (Control control in actions.Controls)
            if (control is Button && control != actions.Controls[0]) control.Tag = "secondary";
        FlowLayoutPanel search = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52 };
        search.Controls.Add(new Label {
            Text = "Müşteri Ara", AutoSize = true, Padding = new Padding(0, 6, 0, 0)
        });
        customerSearch = new TextBox { Width = 260 };
        // The cue banner is sent from HandleCreated so the text box already has a window handle
        // when SendCueBanner runs.
        customerSearch.HandleCreated += delegate {
            SendCueBanner(customerSearch, "Müşteri adı yazın…");
        };
        // Each keystroke triggers a full RefreshAccounts, which recomputes balances for every
        // customer.
        customerSearch.TextChanged += delegate { RefreshAccounts(); };
        search.Controls.Add(customerSearch);
        showArchived = new CheckBox {
            Text = "Arşivdekileri Göster", AutoSize = true, Padding = new Padding(8, 4, 0, 0)
        };
        showArchived.CheckedChanged += delegate { RefreshAccounts(); };
        search.Controls.Add(showArchived);
        onlyDebtors = new CheckBox {
            Text = "Sadece borçlular", AutoSize = true, Padding = new Padding(8, 4, 0, 0)
        };
        onlyDebtors.CheckedChanged += delegate { RefreshAccounts(); };
        search.Controls.Add(onlyDebtors);
        search.Controls.Add(new Label {
            Text = "Sıralama", AutoSize = true, Padding = new Padding(12, 6, 0, 0)
        });
        customerSort = new ComboBox {
            Width = 205, DropDownStyle = ComboBoxStyle.DropDownList
        };
        customerSort.Items.AddRange(new object[] {
            "Borç yaşı ve bakiye", "Müşteri adı A-Z", "Bakiye yüksekten düşüğe",
            "Bakiye düşükten yükseğe", "En eski borç önce", "Aktif hesaplar önce"
        });
        // SelectedIndex is set before SelectedIndexChanged is subscribed, so the initial selection
        // does not trigger a refresh.
        customerSort.SelectedIndex = 0;
        customerSort.SelectedIndexChanged += delegate { RefreshAccounts(); };
        search.Controls.Add(customerSort);
        Label guide = new Label {
            Dock = DockStyle.Bottom, Height = 49,
            Text = "Durum: turuncu 0–7 günlük, kırmızı 7 günü aşan alacak. Yaşlandırma kayıt tarihinden yapılır; tahsilatlar en eski açık borçtan düşülür. Satıra çift tıklayınca hesap ekstresi açılır.",
            Font = new Font("Segoe UI", 9), ForeColor = Theme.Muted,
            Padding = new Padding(3, 4, 0, 0)
        };
        customers = Grid();
        // Returns early while no "Kimlik" column is bound. Otherwise it adds the reminder column,
        // places it right after "Müşteri", hides the id column and formats every decimal column
        // with "N2" (two decimal places with group separators).
        customers.DataBindingComplete += delegate {
            // Mono regenerates the columns when the grid is first shown: style them after every binding.
            if (!customers.Columns.Contains("Kimlik")) return;
            AddCustomerReminderColumn();
            customers.Columns[ReminderColumn].DisplayIndex = customers.Columns["Müşteri"].DisplayIndex + 1;
            customers.Columns["Kimlik"].Visible = false;
            foreach (DataGridViewColumn c in customers.Columns)
                if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "N2";
        };
        WireCustomerReminders();
        AddCustomerContextMenu();
        // Indices of -1 mean a header was clicked, so those are ignored. Clicks on the reminder
        // column are also excluded so they do not open the statement.
        customers.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                customers.Columns[e.ColumnIndex].Name != ReminderColumn) {
                DataRow row = SelectedCustomer();
                if (row != null) CustomerDetail((string)row["Kimlik"]);
            }
        };
        // Runs for each painted cell. Colours are driven by the row's "Durum" text: it counts as
        // overdue when the text ends with "Günü Aştı" and as current when it starts with "0–".
        customers.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewRow r = customers.Rows[e.RowIndex];
            if (!customers.Columns.Contains("Durum") || r.Cells["Durum"].Value == null) return;
            string status = Convert.ToString(r.Cells["Durum"].Value);
            string col = customers.Columns[e.ColumnIndex].Name;
            bool overdue = status.EndsWith("Günü Aştı");
            bool current = status.StartsWith("0–");
            Color risk = Color.FromArgb(185, 28, 28);
            Color waiting = Color.FromArgb(161, 98, 7);
            Color accruing = Color.FromArgb(21, 128, 61);
            // Back and fore colours are reset on every call so a cell never keeps a colour from an
            // earlier format pass.
            e.CellStyle.BackColor = Color.White;
            e.CellStyle.ForeColor = Theme.Ink;
            if (col == "Durum") {
                // Colour order: overdue is red, current is amber, text starting with "Müşteriye"
                // is muted, and anything else is green. For example, "0–7 Gün" fails
                // EndsWith("Günü Aştı") and passes StartsWith("0–"), so it gets amber.
                e.CellStyle.ForeColor = overdue ? risk : current ? waiting
                    : status.StartsWith("Müşteriye") ? Theme.Muted : accruing;
                e.CellStyle.Font = CariBold(
                    e.CellStyle.Font ?? customers.DefaultCellStyle.Font ?? customers.Font);
                // Only overdue or current statuses get the bullet prefix. FormattingApplied tells
                // the grid the replaced value is final.
                e.Value = (overdue ? "● " : current ? "● " : "") + status;
                e.FormattingApplied = true;
            } else if (col == "7+ Gün" && r.Cells[col].Value is decimal
                && (decimal)r.Cells[col].Value > 0) {
                e.CellStyle.ForeColor = risk;
            } else if (col == "0–7 Gün" && r.Cells[col].Value is decimal
                && (decimal)r.Cells[col].Value > 0) {
                e.CellStyle.ForeColor = waiting;
            } else if (col == "Alacağımız" && r.Cells[col].Value is decimal
                && (decimal)r.Cells[col].Value > 0) {
                e.CellStyle.Font = CariBold(
                    e.CellStyle.Font ?? customers.DefaultCellStyle.Font ?? customers.Font);
            } else if (col == "Liste" && Convert.ToString(r.Cells[col].Value) == "Arşiv") {
                e.CellStyle.ForeColor = Theme.Muted;
            }
            // The selection back colour is a fixed pink, and the selection fore colour copies the
            // colour computed above, so red, amber or muted text stays visible on a selected row.
            e.CellStyle.SelectionBackColor = Color.FromArgb(252, 226, 230);
            e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
        };
        BuildAccountDashboard(heading, actions, search, guide);
    }
    /// <summary>
    /// Returns null when the grid has no current row or the id is not found. Rows.Find requires
    /// "Cariler" to have a primary key, and it looks the row up by the hidden "Kimlik" cell.
    /// </summary>
    DataRow SelectedCustomer() {
        if (customers.CurrentRow == null) return null;
        return db.Tables["Cariler"].Rows.Find(customers.CurrentRow.Cells["Kimlik"].Value);
    }
    /// <summary>
    /// In "all" mode the balance is taken as of today. Otherwise it is taken as of displayTo's
    /// date, over a window from DateTime.MinValue to the start of the day after that date, so
    /// entries at any time on the displayTo day fall inside.
    /// </summary>
    AccountBalance DisplayBalance(string id) {
        return displayAll ? Accounts.Calculate(db, id, DateTime.Today)
            : Accounts.Calculate(db, id, displayTo.Date, DateTime.MinValue, displayTo.Date.AddDays(1));
    }
    /// <summary>
    /// Unlike DisplayBalance, this passes displayFrom and displayTo plus one day without taking
    /// .Date, so any time-of-day in those values carries into the statement range.
    /// </summary>
    DataTable DisplayStatement(string id) {
        return displayAll ? Accounts.Statement(db, id)
            : Accounts.Statement(db, id, displayFrom, displayTo.AddDays(1));
    }
    void RefreshAccounts() {
        if (customers == null) return;
        // Remembers the current customer's id so the same row can be reselected after the grid is
        // rebound.
        string selectedId = customers.CurrentRow == null ? null
            : Convert.ToString(customers.CurrentRow.Cells["Kimlik"].Value);
        DataTable result = new DataTable("Cari Hesap");
        foreach (string c in new[] { "Kimlik", "Müşteri", "Şirket Adı", "Telefon" }) result.Columns.Add(c);
        foreach (string c in new[] { "Alacağımız", "Borcumuz", "0–7 Gün", "7+ Gün" }) result.Columns.Add(c, typeof(decimal));
        result.Columns.Add("En Eski Borç"); result.Columns.Add("Durum"); result.Columns.Add("Liste"); result.Columns.Add("Borç Günü", typeof(int));
        // The totals are accumulated before the archive, debtor and search filters are applied, so
        // dashboard figures cover every row in "Cariler" whatever the list shows.
        decimal receivable = 0, payable = 0, overdue = 0; int debtors = 0;
        foreach (DataRow row in db.Tables["Cariler"].Rows) {
            AccountBalance b = DisplayBalance((string)row["Kimlik"]);
            // A positive Net adds to the receivable and a negative one to the payable. For
            // example, Net = -250 adds 0 to receivable and 250 to payable, and does not count as a
            // debtor.
            receivable += Math.Max(0m, b.Net); payable += Math.Max(0m, -b.Net);
            overdue += b.Overdue; if (b.Net > 0) debtors++;
            if (!showArchived.Checked && !(bool)row["Aktif"]) continue;
            if (onlyDebtors.Checked && b.Net <= 0) continue;
            // Both the customer name and the search text pass through BusinessText.Upper, then an
            // ordinal substring match is done. A customer is skipped when the text does not occur
            // in the name.
            if (customerSearch.Text.Length > 0 && BusinessText.Upper(Convert.ToString(row["Müşteri"])).IndexOf(BusinessText.Upper(customerSearch.Text), StringComparison.Ordinal) < 0) continue;
            // Rows with Net ≤ 0 get "—" as their oldest debt and -1 as "Borç Günü". Under the
            // "oldest debt first" descending sort they therefore fall below every debtor.
            result.Rows.Add(row["Kimlik"], row["Müşteri"], row["Şirket Adı"], row["Telefon"],
                Math.Max(0m, b.Net), Math.Max(0m, -b.Net), b.Recent, b.Overdue,
                b.Net > 0 ? b.Oldest + " Gün" : "—", b.Status, (bool)row["Aktif"] ? "Aktif" : "Arşiv", b.Net > 0 ? b.Oldest : -1);
        }
        // Sort index mapping: 0 puts the largest 7+ day amount first; 1 sorts by name; 2 and 3
        // sort by receivable down or up, with name as the tie-break; 4 sorts by debt age; 5 sorts
        // by list status so "Aktif" comes before "Arşiv". A null combo also falls back to the
        // default order.
        string sort = customerSort != null && customerSort.SelectedIndex != 0
            ? (customerSort.SelectedIndex == 1 ? "[Müşteri] ASC"
                : customerSort.SelectedIndex == 2 ? "[Alacağımız] DESC, [Müşteri] ASC"
                : customerSort.SelectedIndex == 3 ? "[Alacağımız] ASC, [Müşteri] ASC"
                : customerSort.SelectedIndex == 4 ? "[Borç Günü] DESC, [Alacağımız] DESC"
                : "[Liste] ASC, [Müşteri] ASC")
            : "[7+ Gün] DESC, [Alacağımız] DESC, [Müşteri] ASC";
        result.DefaultView.Sort = sort;
        // ToTable copies the rows in view order. "Borç Günü" exists only as a sort key, so it is
        // dropped before binding.
        result = result.DefaultView.ToTable(); result.Columns.Remove("Borç Günü");
        customers.DataSource = result;
        // Reselects the remembered customer by id. If filtering removed that row, the loop finds
        // nothing and the grid keeps its default current cell.
        foreach (DataGridViewRow r in customers.Rows) {
            if (Convert.ToString(r.Cells["Kimlik"].Value) != selectedId) continue;
            customers.CurrentCell = r.Cells["Müşteri"]; break;
        }
        UpdateAccountDashboard(result, receivable, overdue, debtors);
    }
    void EditCustomer(DataRow c) {
        // The license write check runs before any dialog is built, so a refusal throws before the
        // user types anything.
        OfflineLicense.RequireWrite();
        // A null customerId is what tells Customers.Record to treat the save as an add; otherwise
        // it identifies the edited row.
        string customerId = c == null ? null : Convert.ToString(c["Kimlik"]);
        Form dialog = new AccountForm {
            Text = c == null ? "Müşteri Ekle" : "Müşteri Düzenle",
            ClientSize = new Size(510, 390), StartPosition = FormStartPosition.CenterParent, Font = Font
        };
        try {
            TextBox name = new TextBox {
                Text = c == null ? "" : Convert.ToString(c["Müşteri"]),
                Location = new Point(24, 51), Width = 455, MaxLength = 150
            };
            TextBox company = new TextBox {
                Text = c == null ? "" : Convert.ToString(c["Şirket Adı"]),
                Location = new Point(24, 131), Width = 455, MaxLength = 180
            };
            TextBox phone = new TextBox {
                Text = c == null ? "" : Convert.ToString(c["Telefon"]),
                Location = new Point(24, 211), Width = 455, MaxLength = 50
            };
            CheckBox active = new CheckBox {
                Text = "Aktif Müşteri", Checked = c == null || Convert.ToBoolean(c["Aktif"]),
                Location = new Point(24, 262), AutoSize = true
            };
            dialog.Controls.AddRange(new Control[] {
                new Label { Text = "Müşteri Adı", Location = new Point(24, 22), AutoSize = true }, name,
                new Label { Text = "Şirket Adı", Location = new Point(24, 102), AutoSize = true }, company,
                new Label { Text = "Telefon", Location = new Point(24, 182), AutoSize = true }, phone, active });
            // BusinessText.Attach is applied to the name and company boxes only, not to the phone
            // box.
            BusinessText.Attach(name); BusinessText.Attach(company);
            Button button = Button("Kaydet", () => {
                // The snapshot must be taken before Record changes any row, because Commit
                // receives it as the state before the edit.
                DataSet before = db.Copy();
                Customers.Record(db, customerId, name.Text, company.Text, phone.Text, active.Checked, Guid.NewGuid().ToString());
                Commit(before);
                dialog.DialogResult = DialogResult.OK;
            });
            button.Location = new Point(24, 318);
            dialog.Controls.Add(button);
            Theme.Style(dialog);
            ShowWorkspace(dialog);
        } finally { dialog.Dispose(); }
    }
    void RemoveCustomer() {
        // Deactivation marks the row rather than deleting it. Nothing changes unless a row is
        // selected and the user answers Yes.
        OfflineLicense.RequireWrite();
        DataRow c = SelectedCustomer(); if (c == null) return;
        if (MessageBox.Show("Müşteri aktif listeden çıkarılsın mı? Cari hesabı ile birlikte Pasif Müşteriler alanında 30 gün boyunca korunacak.", "Müşteriyi Pasife Al", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        DataSet before = db.Copy();
        // PasifTarihi set to today starts the 30-day countdown that ShowInactiveCustomers
        // displays.
        c["Aktif"] = false; c["PasifTarihi"] = DateTime.Today;
        Commit(before);
    }
    void ShowInactiveCustomers() {
        // Inactive customers are listed by deactivation date, newest first.
        DataRow[] inactive = db.Tables["Cariler"].Rows.Cast<DataRow>()
            .Where(r => !(bool)r["Aktif"]).OrderByDescending(r => (DateTime)r["PasifTarihi"]).ToArray();
        Form dialog = new Form {
            Text = "Pasif Müşteriler", Icon = Branding.Icon,
            ClientSize = new Size(800, Math.Max(360, Math.Min(680, 170 + inactive.Length * 68))),
            MinimumSize = new Size(700, 360), StartPosition = FormStartPosition.CenterParent, Font = Font,
            BackColor = Theme.Bg
        };
        try {
            dialog.Controls.Add(new Label {
                Text = "Pasif Müşteriler", AutoSize = true, Location = new Point(24, 18),
                Font = new Font("Segoe UI", 20, FontStyle.Bold)
            });
            dialog.Controls.Add(new Label {
                Text = "Pasife alınan müşteriler ve cari hesapları burada korunur. 30 gün içinde tekrar aktifleştirebilirsiniz.",
                Location = new Point(26, 60), Size = new Size(735, 40), ForeColor = Theme.Muted
            });
            // The list fills the dialog below the header, leaving 135 pixels, and is at least 190
            // tall. AutoScroll handles customers that do not fit.
            Panel list = new Panel {
                Location = new Point(22, 112), Size = new Size(756, Math.Max(190, dialog.ClientSize.Height - 135)),
                AutoScroll = true, BackColor = Color.White
            };
            int y = 8;
            if (inactive.Length == 0) list.Controls.Add(new Label {
                Text = "Pasif müşteri bulunmuyor.", Location = new Point(18, 18), AutoSize = true,
                ForeColor = Theme.Muted
            });
            foreach (DataRow c in inactive) {
                DateTime deactivated = (DateTime)c["PasifTarihi"];
                // Restoring writes DateTime.MinValue, so a MinValue date is shown as today rather
                // than as an ancient date.
                if (deactivated == DateTime.MinValue) deactivated = DateTime.Today;
                AccountBalance b = Accounts.Calculate(db, (string)c["Kimlik"], DateTime.Today);
                // Days left is 30 minus whole days since deactivation, floored at 0. For example,
                // 12 days ago gives 18, and 45 days ago gives 0.
                int left = Math.Max(0, 30 - (DateTime.Today - deactivated.Date).Days);
                Panel row = new Panel {
                    Location = new Point(8, y), Size = new Size(720, 58),
                    BackColor = Color.FromArgb(255, 247, 248)
                };
                row.Controls.Add(new Label {
                    Text = Convert.ToString(c["Müşteri"]), Location = new Point(12, 8),
                    Size = new Size(300, 20), Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoEllipsis = true
                });
                row.Controls.Add(new Label {
                    Text = "Cari bakiye: " + Theme.Money(b.Net) + " · Pasif: " +
                        deactivated.ToString("dd.MM.yyyy") + " · " + left + " gün",
                    Location = new Point(12, 31), Size = new Size(440, 18), ForeColor = Theme.Muted
                });
                // Each button's lambda captures that iteration's row c, so every button restores
                // its own customer. Restoring clears PasifTarihi back to MinValue.
                Button restore = Button("Aktife Al", () => {
                    DataSet before = db.Copy();
                    c["Aktif"] = true; c["PasifTarihi"] = DateTime.MinValue;
                    Commit(before);
                    dialog.DialogResult = DialogResult.OK;
                });
                restore.Size = new Size(128, 36); restore.Location = new Point(574, 10);
                row.Controls.Add(restore);
                // Rows are 58 pixels tall and placed 64 apart, leaving a 6-pixel gap.
                list.Controls.Add(row); y += 64;
            }
            dialog.Controls.Add(list);
            Theme.Style(dialog);
            ShowWorkspace(dialog);
        } finally { dialog.Dispose(); }
    }
    void CustomerDetail(string id) {
        // Throws with a user-facing message when the id is blank, the table is missing, or the row
        // no longer exists. Callers on menu items catch it and show the message.
        if (string.IsNullOrWhiteSpace(id) || !db.Tables.Contains("Cariler") ||
            db.Tables["Cariler"].Rows.Find(id) == null)
            throw new Exception("Müşteri kaydı bulunamadı. Cari Hesap listesini yenileyip yeniden deneyin.");
        // The timer is stopped only if it was running, and it is restarted only in that case and
        // only while the form is not disposed. A timer that was already stopped stays stopped.
        bool suspendedSync = onlineSyncTimer != null && onlineSyncTimer.Enabled;
        if (suspendedSync) onlineSyncTimer.Stop();
        try { ShowCustomerDetail(id); }
        finally { if (suspendedSync && !IsDisposed) onlineSyncTimer.Start(); }
    }
}
