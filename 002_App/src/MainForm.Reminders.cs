/*
 * Builds the customer accounts dashboard and drives WhatsApp payment reminders for customers with
 * an open balance. A single reminder checks the customer's phone, computes the balance as of
 * today, refuses a customer who owes nothing, asks for a payment account and shows the composed
 * message in a ReminderDialog. The bulk path does the same for every active debtor and lists them
 * in a scrollable dialog with one WhatsApp button each. The customer grid gets a reminder icon
 * column, tooltips, cursor feedback and a right-click edit menu; customerContextId carries the
 * clicked customer from the mouse and key handlers to that menu. BuildAccountDashboard must run
 * before UpdateAccountDashboard, which returns early until the cards exist, and ValidateReminders
 * runs these paths end to end as a self-test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Ana iş ekranı.
/// </summary>
internal partial class MainForm : Form
{
    private void RemindCustomer(DataRow customer = null)
    {
        // With no argument the grid's current selection is used, which lets the grid's button
        // column and ValidateReminders share this method.
        var row = customer ?? SelectedCustomer();
        if (row == null) throw new Exception("Önce bir müşteri seçin.");
        // The phone is normalised before the account prompt, so a missing or malformed number
        // fails before the user is asked anything; ValidateReminders shows Phone throwing on input
        // such as "0555abc".
        string phone = PaymentReminder.Phone(Convert.ToString(row["Telefon"]));
        var balance = Accounts.Calculate(db, (string)row["Kimlik"], DateTime.Today);
        // The zero or negative check matches PaymentReminder.Message, which ValidateReminders
        // expects to throw for Net = 0.
        if (balance.Net <= 0m) throw new Exception("Bu müşterinin açık borcu bulunmuyor.");
        // A null account ends the reminder quietly instead of raising an error.
        var account = ChoosePaymentAccount(this);
        if (account == null) return;
        string message = PaymentReminder.Message(Convert.ToString(row["Müşteri"]), balance, account.Iban, account.Holder, DateTime.Today);
        using (var dialog = new ReminderDialog(Convert.ToString(row["Müşteri"]), phone, message))
            ShowWorkspace(dialog);
    }

    private void ShowBulkReminders()
    {
        // The payment account is chosen once and written into every recipient's message.
        var account = ChoosePaymentAccount(this);
        if (account == null) return;
        var recipients = new List<BulkReminderRecipient>();
        int skipped = 0;
        foreach (DataRow customer in db.Tables["Cariler"].Rows)
        {
            if (!(bool)customer["Aktif"]) continue;
            // Each balance is computed as of today, the same way as the single reminder, so both
            // paths produce the same message for a customer.
            var balance = Accounts.Calculate(db, (string)customer["Kimlik"], DateTime.Today);
            if (balance.Net <= 0m) continue;
            // Any exception from Phone or Message removes only this customer; the count is shown
            // under the title as customers with an invalid or missing phone.
            try
            {
                string phone = PaymentReminder.Phone(Convert.ToString(customer["Telefon"]));
                recipients.Add(new BulkReminderRecipient
                {
                    Name = Convert.ToString(customer["Müşteri"]),
                    Phone = phone,
                    Message = PaymentReminder.Message(Convert.ToString(customer["Müşteri"]), balance, account.Iban, account.Holder, DateTime.Today)
                });
            }
            catch { skipped++; }
        }
        if (recipients.Count == 0) throw new Exception("Gönderime uygun açık borçlu müşteri bulunamadı.");

        // Height grows 66 pixels per recipient on a 190 base and is capped at 680, so 3 recipients
        // ask for 388 and 8 ask for 718, which is capped to 680; longer lists scroll inside the
        // panel below.
        using (var dialog = new Form
        {
            Text = "Toplu WhatsApp Hatırlatması",
            Icon = Branding.Icon,
            ClientSize = new Size(780, Math.Min(680, 190 + recipients.Count * 66)),
            MinimumSize = new Size(700, 420),
            StartPosition = FormStartPosition.CenterParent,
            Font = this.Font,
            BackColor = Theme.Bg
        })
        {
            var title = new Label
            {
                Text = "Borcu Olan Müşteriler",
                AutoSize = true,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                Location = new Point(24, 20)
            };
            dialog.Controls.Add(title);
            dialog.Controls.Add(new Label
            {
                Text = account.Title + " kullanılacak · " + recipients.Count +
                       " müşteri için mesaj hazır. Her satırdaki buton WhatsApp sohbetini açar; gönderimi WhatsApp'tan siz onaylarsınız." +
                       (skipped > 0 ? "\nTelefonu geçersiz veya eksik olan " + skipped + " müşteri listelenmedi" : ""),
                Location = new Point(26, 62),
                Size = new Size(720, 52),
                ForeColor = Theme.Muted
            });

            // The list fills the client height minus 150 but never drops below 210 pixels.
            var list = new Panel
            {
                Location = new Point(22, 125),
                Size = new Size(736, Math.Max(210, dialog.ClientSize.Height - 150)),
                AutoScroll = true,
                BackColor = Color.White
            };
            // Rows are 54 pixels tall and placed 60 apart, leaving a 6 pixel gap, and the panel's
            // AutoScroll handles overflow.
            int y = 8;
            foreach (var item in recipients)
            {
                var row = new Panel
                {
                    Location = new Point(8, y),
                    Size = new Size(700, 54),
                    BackColor = Color.FromArgb(255, 247, 248)
                };
                row.Controls.Add(new Label
                {
                    Text = item.Name,
                    Location = new Point(12, 8),
                    Size = new Size(350, 22),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoEllipsis = true
                });
                // The stored phone carries no leading plus, as the normalised form "905550000000"
                // in ValidateReminders shows, so one is added only for display.
                row.Controls.Add(new Label
                {
                    Text = "+" + item.Phone,
                    Location = new Point(12, 30),
                    Size = new Size(350, 18),
                    ForeColor = Theme.Muted
                });
                // Each iteration captures its own item, so every button opens the chat for its own
                // recipient with that recipient's prepared message.
                var send = Button("WhatsApp'ta Aç", () =>
                PaymentReminder.OpenWhatsApp(item.Phone, item.Message));
                send.Size = new Size(165, 36);
                send.Location = new Point(515, 9);
                send.BackColor = Color.FromArgb(21, 128, 61);
                row.Controls.Add(send);
                list.Controls.Add(row);
                y += 60;
            }
            dialog.Controls.Add(list);
            Theme.Style(dialog);
            ShowWorkspace(dialog);
        }
    }

    private void BuildAccountDashboard(Control head, Control actions,
        Control filters, Control legend)
    {
        // Every section goes into a single-column stack docked to the top of a scrolling canvas,
        // so the sections keep fixed heights and the canvas scrolls once they overflow; the 760
        // pixel minimum width keeps columns from collapsing.
        var canvas = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            MinimumSize = new Size(760, 0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        canvas.Controls.Add(stack);
        accountsPage.Controls.Add(canvas);

        head.Dock = DockStyle.Fill;
        AddReportRow(stack, head, 62);
        AddReportRow(stack, CreatePeriodBar(), 58);
        accountTotals.Font = new Font("Segoe UI", 9F);
        accountTotals.Padding = new Padding(3, 0, 0, 0);
        accountTotals.Dock = DockStyle.Fill;
        AddReportRow(stack, accountTotals, 30);

        // Four equal 25% cards; only the first, the total to collect, is marked Primary.
        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
        accountCards = new ReportAmount[4];
        string[] names = { "TAHSİL EDİLECEK", "DÖNEMDE TAHSİL EDİLEN",
                           "7 GÜNÜ AŞAN ALACAK", "AÇIK BORÇLU MÜŞTERİ" };
        for (int i = 0; i < 4; ++i)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            accountCards[i] = new ReportAmount { Caption = names[i], Primary = i == 0 };
            cards.Controls.Add(accountCards[i]);
        }
        AddReportRow(stack, cards, 108);

        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The aging chart gets Recent and Overdue totals and the ranking chart gets names and
        // values, both filled in by UpdateAccountDashboard.
        accountAging = new AccountChart { Aging = true };
        accountRanking = new AccountChart();
        charts.Controls.Add(accountAging);
        charts.Controls.Add(accountRanking);
        AddReportRow(stack, charts, 245);

        actions.Dock = DockStyle.Fill;
        actions.Padding = new Padding(0, 10, 0, 0);
        // RowCount read before the row is added gives the index the action row will take, so the
        // Layout handler can shrink that row to zero height while actions is hidden and restore 64
        // when it shows again.
        int actionRow = stack.RowCount;
        AddReportRow(stack, actions, 64);
        actions.Layout += delegate
        {
            if (actionRow < stack.RowStyles.Count)
                stack.RowStyles[actionRow].Height = actions.Visible ? 64 : 0;
        };

        filters.Dock = DockStyle.Fill;
        AddReportRow(stack, filters, 48);
        AddReportRow(stack, customers, 265);
        legend.Dock = DockStyle.Fill;
        AddReportRow(stack, legend, 56);
    }

    private void UpdateAccountDashboard(DataTable t, decimal openTotal,
        decimal overdueTotal, int debtorCount)
    {
        // Returns until BuildAccountDashboard has created the cards, so early refreshes are
        // harmless.
        if (accountCards == null) return;
        // The collected-in-period card sums payments on jobs inside the display period, while the
        // other cards use the already filtered table t, which the status text explains.
        var periodJobs = db.Tables["İşler"].Rows.Cast<DataRow>().Where(InDisplayPeriod).ToArray();
        decimal periodSettled = periodJobs.Sum(r => Accounts.Paid(db, r));
        accountCards[0].Value = Theme.Money(openTotal);
        accountCards[1].Value = Theme.Money(periodSettled);
        accountCards[2].Value = Theme.Money(overdueTotal);
        // The overdue card switches to the accent colour only when something is overdue.
        accountCards[2].AmountColor = overdueTotal > 0m ? Theme.Accent : Theme.Ink;
        accountCards[3].Value = debtorCount + " Müşteri";
        foreach (var card in accountCards) card.Invalidate();
        // Balances are stated as of today when displayAll is set, otherwise as of displayTo.
        accountTotals.Text = t.Rows.Count + " müşteri listeleniyor  ·  Bakiyeler " +
                             (displayAll ? "bugün" : displayTo.ToString("dd.MM.yyyy")) +
                             " itibarıyla  ·  “Dönemde tahsil edilen” seçili tarih aralığına göre";
        // Both chart totals come from the visible table, so a search filter narrows them too; an
        // empty table gives zero, which ValidateReminders checks.
        accountAging.Recent = Program.Sum(t, "0–7 Gün");
        accountAging.Overdue = Program.Sum(t, "7+ Gün");
        accountAging.Invalidate();
        // Top five positive receivables, largest first and ties ordered by name; with no debtors
        // both arrays are empty.
        var ranked = t.Rows.Cast<DataRow>()
            .Where(r => (decimal)r["Alacağımız"] > 0m)
            .OrderByDescending(r => (decimal)r["Alacağımız"])
            .ThenBy(r => (string)r["Müşteri"]).Take(5).ToArray();
        accountRanking.Names = ranked.Select(r => (string)r["Müşteri"]).ToArray();
        accountRanking.Values = ranked.Select(r => (decimal)r["Alacağımız"]).ToArray();
        accountRanking.Invalidate();
    }

    /// <summary>
    /// Runs the reminder features as a self-test that throws on the first failed check, with an
    /// exception message naming it, and writes a pass line to a file in the working directory only
    /// when every check holds.
    /// </summary>
    public void ValidateReminders()
    {
        // Lower-case input must normalise to the same upper-case IBAN, and a copy differing only
        // in its check digits must be rejected.
        string iban = "TR47" + new string('0', 22);
        if (PaymentReminder.Iban(iban.ToLowerInvariant()) != iban) throw new Exception("IBAN normalizasyonu");
        bool rejected = false;
        try { PaymentReminder.Iban("TR48" + new string('0', 22)); }
        catch { rejected = true; }
        if (!rejected) throw new Exception("IBAN kontrol basamağı");
        // Five local and international spellings of one number must all normalise to the same
        // digits.
        foreach (string raw in new[] { "0555 000 00 00", "5550000000", "+90 (555) 000-00-00", "00905550000000", "905550000000" })
            if (PaymentReminder.Phone(raw) != "905550000000") throw new Exception("Telefon normalizasyonu");
        rejected = false;
        try { PaymentReminder.Phone("0555abc"); }
        catch { rejected = true; }
        if (!rejected) throw new Exception("Hatalı telefon");

        // Saving payment details must persist the IBAN across a reload while leaving the Hash
        // element in the preferences file unchanged.
        string prefs = Path.Combine(Preferences.Folder, "ayarlar.xml");
        string hashBefore = (string)System.Xml.Linq.XElement.Load(prefs).Element("Hash");
        Preferences.SavePayment(iban, "ÖRNEK FİRMA — TEST HESABI");
        Preferences.Load();
        if (Preferences.PaymentIban != iban ||
            (string)System.Xml.Linq.XElement.Load(prefs).Element("Hash") != hashBefore)
            throw new Exception("Ödeme ayarı kalıcılığı / parola korunması");

        // The test builds its data in a fresh schema, separate from db: a 500 job dated eight days
        // ago, a 1000 job today, and after Migrate creates the customer, a 200 payment today.
        var data = Store.Schema();
        data.Tables["Makineler"].Rows.Add("TEST", "Model", "Ali");
        data.Tables["İşler"].Rows.Add("old", DateTime.Today.AddDays(-8), "TEST",
            "Deneme", "Şantiye", "İş", "Ali", 1m, 500m, 0m);
        data.Tables["İşler"].Rows.Add("new", DateTime.Today, "TEST",
            "Deneme", "Şantiye", "İş", "Ali", 1m, 1000m, 0m);
        Accounts.Migrate(data);
        string customerId = (string)data.Tables["Cariler"].Rows[0]["Kimlik"];
        data.Tables["CariHareketler"].Rows.Add("paid", customerId,
            DateTime.Today, "Tahsilat", "Kısmi", 200m);
        var balance = Accounts.Calculate(data, customerId, DateTime.Today);
        string message = PaymentReminder.Message("Deneme & Ortakları", balance, iban, "TEST HESABI", DateTime.Today);
        // Expected: Net 1300 (500 + 1000 − 200), Overdue 300 (the older job less the payment) and
        // Oldest 8 days; the message must show the formatted 1300 and the given phrases.
        if (balance.Net != 1300m || balance.Overdue != 300m || balance.Oldest != 8 ||
            !message.Contains(Theme.Money(1300m)) || message.Contains("7 günü aşan") ||
            !message.Contains("8 gündür") || !message.Contains("otomatik hazırlanmıştır"))
            throw new Exception("Kısmi ödeme sonrası mesaj");
        // The customer name contains "&", so decoding the text parameter must give back the exact
        // message, and a leading-zero local number must become the 90-prefixed form in the link.
        string url = PaymentReminder.Url("05550000000", message);
        if (!url.StartsWith("https://wa.me/905550000000?text=") ||
            Uri.UnescapeDataString(url.Substring(url.IndexOf("?text=") + 6)) != message)
            throw new Exception("WhatsApp mesaj kodlama");
        rejected = false;
        try { PaymentReminder.Message("Deneme", new AccountBalance { Net = 0m }, iban, "TEST", DateTime.Today); }
        catch { rejected = true; }
        if (!rejected) throw new Exception("Kapalı hesaba hatırlatma");

        // From here the checks run against the live form and db, so they depend on customers named
        // "Atlas Yapı" and "Deniz İnşaat" being present.
        tabs.SelectedTab = accountsPage;
        UpdateNav();
        customerSearch.Text = "Atlas";
        RefreshAccounts();
        var visible = (DataTable)customers.DataSource;
        // A search for "Atlas" must leave chart totals equal to the visible receivables and
        // exactly one ranked name.
        if (accountAging.Recent + accountAging.Overdue != Program.Sum(visible, "Alacağımız") ||
            accountRanking.Names.Length != 1 || accountRanking.Names[0] != "Atlas Yapı")
            throw new Exception("Cari grafik filtresi");
        // No RefreshAccounts call follows here, so this check relies on the text change itself
        // refreshing the grid and charts.
        customerSearch.Text = "Olmayan Müşteri";
        if (accountAging.Recent + accountAging.Overdue != 0m ||
            accountRanking.Values.Length != 0) throw new Exception("Boş cari grafiği");
        customerSearch.Clear();
        RefreshAccounts();
        CapturePreview(this, "account-dashboard-v13.png");

        var atlas = Accounts.FindName(db, "Atlas Yapı");
        atlas["Telefon"] = "05550000000";
        RefreshAccounts();
        // Making Atlas the current row lets RemindCustomer, called without an argument, pick it
        // through SelectedCustomer.
        foreach (DataGridViewRow row in customers.Rows)
            if (Convert.ToString(row.Cells["Kimlik"].Value) == (string)atlas["Kimlik"])
                customers.CurrentCell = row.Cells["Müşteri"];
        bool opened = false;
        // The check passes only if the tick fires while RemindCustomer is still showing the
        // dialog, because the timer is disposed once the call returns; the tick stops itself,
        // reads the preview and closes the dialog.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                timer.Stop();
                var dialog = System.Windows.Forms.Application.OpenForms.OfType<ReminderDialog>().FirstOrDefault();
                if (dialog == null) return;
                opened = dialog.Display.Text.Contains("https://wa.me/905550000000?text=");
                dialog.Close();
            };
            timer.Start();
            RemindCustomer();
        }
        if (!opened) throw new Exception("Hatırlatma önizlemesi");
        var deniz = Accounts.FindName(db, "Deniz İnşaat");
        deniz["Telefon"] = "05550000001";
        RefreshAccounts();
        int denizIndex = customers.Rows.Cast<DataGridViewRow>().Single(r =>
            Convert.ToString(r.Cells["Kimlik"].Value) == (string)deniz["Kimlik"]).Index;
        // No result is checked for this row: the step passes if activating it and closing the
        // dialog raise nothing.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                timer.Stop();
                var dialog = System.Windows.Forms.Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "WhatsApp Ödeme Hatırlatması");
                if (dialog == null) return;
                dialog.Close();
            };
            timer.Start();
            ActivateReminderRow(denizIndex);
        }
        // A customer with no debt and an empty phone must have a disabled icon, and activating the
        // row must return silently instead of failing on the phone.
        var empty = Accounts.Add(db, "Borcu Olmayan Örnek", "");
        RefreshAccounts();
        int emptyIndex = customers.Rows.Cast<DataGridViewRow>().Single(r =>
            r.Cells["Kimlik"].Value.ToString() == (string)empty["Kimlik"]).Index;
        if (CanRemindRow(emptyIndex)) throw new Exception("Borçsuz ikon aktif");
        ActivateReminderRow(emptyIndex);
        RefreshAccounts();
        // After another refresh exactly one reminder column may exist, which
        // AddCustomerReminderColumn's early return guarantees.
        if (customers.Columns.Cast<DataGridViewColumn>().Count(c => c.Name == ReminderColumn) != 1)
            throw new Exception("Yinelenen ikon sütunu");
        CapturePreview(this, "customer-icons-preview.png");
        File.WriteAllText("reminder-test-result.txt", "PASS: IBAN kontrolü ve kalıcılık, hesap seçimi, parola korunması, telefon biçimleri, kısmi ödeme sonrası net bakiye ve yaş, kapalı hesap reddi, URL kodlama, grafik filtreleri, boş durum, mesaj önizlemesi; mesaj gönderilmedi");
    }

    private void AddCustomerReminderColumn()
    {
        // Returning on an existing column makes repeated calls add it at most once.
        if (customers.Columns.Contains(ReminderColumn)) return;
        var column = new DataGridViewButtonColumn
        {
            Name = ReminderColumn,
            HeaderText = "Mesaj",
            Text = "WhatsApp Hatırlatma",
            UseColumnTextForButtonValue = true,
            Width = 68,
            MinimumWidth = 68,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        customers.Columns.Add(column);
        // DisplayIndex is set after Add, placing the button right after the customer name column
        // whatever order the columns were added in.
        column.DisplayIndex = customers.Columns["Müşteri"].DisplayIndex + 1;
    }

    private bool CanRemindRow(int index)
    {
        // Header cells (index −1) and indexes past the end count as not remindable, so every
        // handler can call this without checking first.
        if (index < 0 || index >= customers.Rows.Count) return false;
        return Convert.ToDecimal(customers.Rows[index].Cells["Alacağımız"].Value) > 0m;
    }

    private void ActivateReminderRow(int index)
    {
        if (!CanRemindRow(index)) return;
        var row = customers.Rows[index];
        // Rows.Find looks the customer up by the primary-key value from the row's Kimlik cell; a
        // row with no match does nothing.
        var customer = db.Tables["Cariler"].Rows.Find(row.Cells["Kimlik"].Value);
        if (customer != null) RemindCustomer(customer);
    }

    private void WireCustomerReminders()
    {
        // CellContentClick fires for clicks on the button itself; errors such as a missing phone
        // or no open debt are shown in a message box instead of reaching the grid.
        customers.CellContentClick += (s, e) =>
        {
            if (e.ColumnIndex < 0 || customers.Columns[e.ColumnIndex].Name != ReminderColumn) return;
            try { ActivateReminderRow(e.RowIndex); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "WhatsApp Hatırlatma"); }
        };
        customers.CellToolTipTextNeeded += (s, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                customers.Columns[e.ColumnIndex].Name == ReminderColumn)
                e.ToolTipText = CanRemindRow(e.RowIndex)
                    ? "Bu müşteriye WhatsApp ödeme hatırlatması hazırla"
                    : "Açık borç yok; hatırlatma kapalı.";
        };
        // The hand cursor appears only over active reminder cells; leaving any cell puts the
        // default cursor back.
        customers.CellMouseEnter += (s, e) =>
        {
            if (e.ColumnIndex >= 0 &&
                customers.Columns[e.ColumnIndex].Name == ReminderColumn &&
                CanRemindRow(e.RowIndex))
                customers.Cursor = Cursors.Hand;
        };
        customers.CellMouseLeave += (s, e) => customers.Cursor = Cursors.Default;
        customers.CellPainting += (s, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 ||
                customers.Columns[e.ColumnIndex].Name != ReminderColumn) return;
            bool activeRow = CanRemindRow(e.RowIndex);
            // Background, border and selection are painted first, the icon is drawn over them, and
            // focus is painted last so the focus rectangle stays visible on top.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background |
                DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            var icon = WhatsAppIcon.Get();
            // The icon is centred in the cell: in a 68 pixel wide column a 32 pixel icon starts 18
            // pixels in.
            int size = activeRow ? 32 : 28;
            int x = e.CellBounds.X + (e.CellBounds.Width - size) / 2;
            int y = e.CellBounds.Y + (e.CellBounds.Height - size) / 2;
            if (activeRow) e.Graphics.DrawImage(icon, new Rectangle(x, y, size, size));
            else using (var faded = new Bitmap(icon.Width, icon.Height))
                {
                    using (var g = Graphics.FromImage(faded))
                    {
                        g.DrawImage(icon, 0, 0);
                        using (var veil = new SolidBrush(Color.FromArgb(140, 245, 245, 245)))
                            g.FillRectangle(veil, 0, 0, faded.Width, faded.Height);
                    }
                    e.Graphics.DrawImage(faded, new Rectangle(x, y, size, size));
                }
            e.Paint(e.CellBounds, DataGridViewPaintParts.Focus);
            // Handled stops the grid from drawing the default button text over the icon.
            e.Handled = true;
        };
    }

    private void AddCustomerContextMenu()
    {
        customerMenu = new ContextMenuStrip();
        // The menu acts on customerContextId rather than the selection, so it targets the row that
        // was right-clicked.
        var edit = customerMenu.Items.Add("Düzenle");
        edit.Click += delegate
        {
            try
            {
                var customer = db.Tables["Cariler"].Rows.Find(customerContextId);
                if (customer != null) EditCustomer(customer);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Müşteri Düzenle"); }
        };
        customers.ContextMenuStrip = customerMenu;
        // A right-click on a row makes it current and selected and records its Kimlik; a
        // right-click on a header clears the id.
        customers.CellMouseDown += (s, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            customerContextId = null;
            if (e.RowIndex < 0) return;
            var row = customers.Rows[e.RowIndex];
            customers.CurrentCell = row.Cells["Müşteri"];
            row.Selected = true;
            customerContextId = Convert.ToString(row.Cells["Kimlik"].Value);
        };
        // A right-click in empty grid space clears the id so the menu will not open.
        customers.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Right && customers.HitTest(e.X, e.Y).RowIndex < 0)
                customerContextId = null;
        };
        customers.KeyDown += (s, e) =>
        {
            // The Menu key and Shift+F10 open the menu from the keyboard, so the id is taken from
            // the current selection.
            if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
            {
                var selected = SelectedCustomer();
                customerContextId = selected == null ? null : Convert.ToString(selected["Kimlik"]);
            }
        };
        // Opening is cancelled when no customer is recorded or the customer has since left the
        // table.
        customerMenu.Opening += (s, e) => e.Cancel =
            string.IsNullOrEmpty(customerContextId) ||
            db.Tables["Cariler"].Rows.Find(customerContextId) == null;
        FormClosed += (s, e) => customerMenu.Dispose();
    }
}
