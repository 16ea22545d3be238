/*
 * Adds the section dashboards for machines, daily jobs and expenses, a read-only audit log tab, a
 * print preview helper, and dialogs for the login background image and the theme colour, along
 * with self-test methods that drive these screens. BuildSectionDashboard lays out each section and
 * registers a SectionUi in sectionUis. RefreshSections later reads the table of the same name from
 * db, fills four summary cards, and feeds two top-5 bar charts through Bind. ApplyTheme restyles
 * the form, resets the chart colours and reruns the refresh methods. The test methods use
 * reflection, timers and DoEvents to act like a user, and throw an Exception when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;

    internal partial class MainForm : Form
    {
        /// <summary>
        /// Simulates a right-click on one customer row and checks that customerContextId then holds
        /// that customer's id. It opens the edit form from the first context-menu item and replaces
        /// every db row while the form is open. It then renames and saves the customer and checks
        /// that the live "Cariler" row carries the new name.
        /// </summary>
        public void TestConvenience()
        {
            LoginForm.TestRemember();
            var customer = Accounts.FindName(this.db, "Deniz İnşaat");
            string customerId = Convert.ToString(customer["Kimlik"]);
            string originalName = Convert.ToString(customer["Müşteri"]);
            // Single throws unless exactly one grid row carries the id; the comparison uses the
            // current culture and ignores case.
            int row = customers.Rows.Cast<DataGridViewRow>().Single(r => string.Equals(Convert.ToString(r.Cells["Kimlik"].Value), customerId, StringComparison.CurrentCultureIgnoreCase)).Index;
            // OnCellMouseDown is protected, so it is reached through reflection to run the same
            // path a real mouse press takes; the event targets the "Müşteri" column of that row at
            // cell offset 4,4 with the right button.
            var cellMouse = typeof(DataGridView).GetMethod("OnCellMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(DataGridViewCellMouseEventArgs) }, null);
            cellMouse.Invoke(customers, new object[] { new DataGridViewCellMouseEventArgs(customers.Columns["Müşteri"].Index, row, 4, 4, new MouseEventArgs(MouseButtons.Right, 1, 4, 4, 0)) });
            if (customerContextId != customerId)
                throw new Exception("Sağ tık satırı seçilmedi");
            bool opened = false;
            // opened is read only after PerformClick returns, so the test passes only if this Tick
            // fired while that click was still running, inside the edit form's own message loop.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f is AccountForm && f.Text == "Müşteri Düzenle")
                        {
                            opened = true;
                            if (!string.IsNullOrWhiteSpace(CrashLog.LastError))
                                throw new Exception(CrashLog.LastError);
                            timer.Stop();
                            // Copy, Clear and Merge rebuild every row of db while the editor is
                            // open; the later Rows.Find check shows whether the save still reached
                            // the customer by its id.
                            DataSet synced = this.db.Copy(); this.db.Clear(); this.db.Merge(synced);
                            // f.Controls holds only the form's direct children, so the first
                            // top-level TextBox is taken to be the name field.
                            f.Controls.OfType<TextBox>().First().Text = originalName + " GÜNCEL";
                            f.Controls.OfType<Button>().First(b => b.Text == "Kaydet").PerformClick();
                            f.Close();
                            timer.Stop();
                            break;
                        }
                    }
                };
                timer.Start();
                customerMenu.Items[0].PerformClick();
            }
            if (!opened) throw new Exception("Düzenle açılmadı");
            // Rows.Find looks up the primary key of "Cariler" and returns null when no row has
            // that id, which also fails the check.
            DataRow live = this.db.Tables["Cariler"].Rows.Find(customerId);
            // Both sides go through BusinessText.Upper, so a save that changes letter case still
            // counts as a match.
            if (live == null || BusinessText.Upper(Convert.ToString(live["Müşteri"])) != BusinessText.Upper(originalName + " GÜNCEL"))
                throw new Exception("Canlı eşitleme sırasında müşteri düzenleme kaydedilemedi");
            File.WriteAllText("context-test-result.txt", "PASS: sağ tık satır seçimi, güncel müşteri ve canlı eşitleme sırasında güvenli düzenleme");
        }

        /// <summary>
        /// Builds the read-only audit tab. The DataView over Audit.Table() is created lazily,
        /// newest first. It is dropped and rebuilt when Yenile is pressed or the tab is selected,
        /// so each rebuild reads a fresh Audit.Table().
        /// </summary>
        private void BuildAudit()
        {
            var page = new TabPage("İşlem Kayıtları") { BackColor = Theme.Bg };
            this.tabs.TabPages.Add(page);
            var grid = Grid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(12) };
            var query = new TextBox { Width = 230 };
            DataView data = null;
            Action refresh = () =>
            {
                // A null view means a rebuild; only current rows are kept, sorted by Tarih
                // descending.
                if (data == null)
                    grid.DataSource = data = new DataView(Audit.Table(), "", "Tarih DESC", DataViewRowState.CurrentRows);
                // The escaped text goes inside a quoted LIKE pattern that is ORed over four
                // columns. Typing ab gives Kullanıcı LIKE '%ab%' OR İşlem LIKE '%ab%' and so on.
                // Whitespace-only text clears the filter.
                string q = EscapeLike(query.Text);
                data.RowFilter = string.IsNullOrWhiteSpace(q) ? "" : "Kullanıcı LIKE '%" + q + "%' OR İşlem LIKE '%" + q + "%' OR Detay LIKE '%" + q + "%' OR [Windows Kullanıcısı] LIKE '%" + q + "%'";
                FormatGrid(grid);
                // The "g" format shows Tarih as a short date with time; this line needs the audit
                // table to have a Tarih column.
                grid.Columns["Tarih"].DefaultCellStyle.Format = "g";
            };
            top.Controls.Add(new Label { Text = "İşlem Kayıtları · Salt okunur", AutoSize = true, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(3, 8, 20, 0) });
            top.Controls.Add(query);
            // PrintTable gets null before the first refresh or when the filter leaves no rows, and
            // it returns at once on null. Otherwise it gets a copy of the filtered, sorted rows.
            top.Controls.Add(Button("Yazdır", () => PrintTable(data != null ? data.ToTable().Rows.Count == 0 ? null : data.ToTable() : null)));
            top.Controls.Add(Button("Yenile", () => { data = null; refresh(); }));
            // Export also receives the filtered, sorted copy; the button does nothing until the
            // view exists.
            top.Controls.Add(Button("Excel / CSV Aktar", () => { if (data != null) Export(data.ToTable()); }));
            top.Controls.Add(new Label { Text = "Detay için satıra çift tıklayın. Sonuç Bekleniyor: kesinti nedeniyle işlemin sonucu teyit edilmelidir.", AutoSize = true, Margin = new Padding(3, 12, 3, 0) });
            query.TextChanged += delegate { refresh(); };
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // A double-click on the header gives RowIndex -1 and is ignored; DataBoundItem is
                // a DataRowView because the source is a DataView.
                if (e.RowIndex >= 0)
                {
                    DataRowView view = (DataRowView)grid.Rows[e.RowIndex].DataBoundItem;
                    MessageBox.Show("Zaman: " + view["Tarih"] + "\nKullanıcı: " + view["Kullanıcı"] + "\nBilgisayar: " + view["Windows Kullanıcısı"] + "\nDurum: " + view["Durum"] + "\nİşlem: " + view["İşlem"] + "\n\n" + view["Detay"], "İşlem Detayı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            page.Controls.Add(grid);
            page.Controls.Add(top);
            // Selecting this tab discards the view, so reopening the tab always shows entries
            // added since the last visit.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedTab == page) { data = null; refresh(); } };
        }

        /// <summary>
        /// chosen holds the pending image path, and the empty string means the default image. Only
        /// Kaydet writes it through Preferences.SaveBackground, so closing the dialog any other way
        /// discards the choice.
        /// </summary>
        private void BackgroundSettings()
        {
            using (var f = new Form { Text = "Giriş Arka Plan Resmini Değiştir", Size = new Size(760, 570), StartPosition = FormStartPosition.CenterParent, Font = this.Font })
            {
                var chosen = Preferences.LoginBackground;
                var preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg };
                // The previous preview image is disposed before the next one is loaded, so each
                // change releases the old bitmap.
                Action update = delegate { if (preview.Image != null) preview.Image.Dispose(); preview.Image = LoginBackdrop.Load(chosen); };
                update();
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 105, Padding = new Padding(12) };
                // A null result from BackgroundDialog.Select keeps the earlier choice through ??.
                // An exception is reported and leaves chosen unchanged. update runs after the file
                // dialog whatever its result.
                bottom.Controls.Add(Button("Resim Seç / Kadrajla", delegate { using (var d = new OpenFileDialog { Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp" }) if (d.ShowDialog(this) == DialogResult.OK) try { chosen = BackgroundDialog.Select(this, d.FileName) ?? chosen; } catch (Exception ex) { Failure("Resim seçilemedi", ex); } update(); }));
                bottom.Controls.Add(Button("Varsayılanı Kullan", delegate { chosen = ""; update(); }));
                bottom.Controls.Add(Button("Kaydet", delegate
                {
                    // The audit entry and the Close happen only after the save succeeds, so a
                    // failed save leaves the dialog open for another try.
                    try { Preferences.SaveBackground(chosen); Audit.Event("Giriş Resmi", "Resim değiştirildi"); f.Close(); }
                    catch (Exception ex) { Failure("Resim kaydedilemedi", ex); }
                }));
                bottom.Controls.Add(new Label { Text = "Kaydedilen resim sonraki girişte görünür. Kaydetmeden kapatırsanız değişiklik uygulanmaz.", AutoSize = true });
                f.Controls.Add(preview);
                f.Controls.Add(bottom);
    Theme.Style(f);
                ShowWorkspace(f);
                // The last preview image is disposed after ShowWorkspace returns, before the using
                // block disposes the form itself.
                if (preview.Image != null) preview.Image.Dispose();
            }
        }

        /// <summary>
        /// Checks the menu counts (10 tab pages, 7 nav buttons) and captures tab 6. It edits the
        /// first Makineler row and commits against the earlier snapshot. The test fails unless an
        /// audit entry's Detay contains the new model text.
        /// </summary>
        public void TestRevisionUi()
        {
            if (tabs.TabPages.Count != 10 || navButtons.Count != 7)
                throw new Exception("Menü eksik");
            tabs.SelectedIndex = 6;
            Application.DoEvents();
            RevisionTests.Capture(this, "audit-v17.png");
            var before = db.Copy();
            db.Tables["Makineler"].Rows[0]["Model"] = "Değişen model";
            // Commit receives the pre-edit copy, which it can compare with the edited db when
            // writing the audit entry.
            Commit(before);
            if (!Audit.Table().Rows.Cast<DataRow>().Any(r => Convert.ToString(r["Detay"]).Contains("Değişen model")))
                throw new Exception("Commit günlüğü");
        }

        /// <summary>
        /// Lays out one section page as a scrolling single-column table. The rows are the header, a
        /// subtitle, a period bar (all sections but Makineler), four cards, two charts, the actions
        /// and the grid. name must match a db table name, because RefreshSections uses it as the
        /// table key.
        /// </summary>
        private void BuildSectionDashboard(TabPage page, DataGridView grid, Control actions, string name)
        {
            var ui = new SectionUi { Name = name, Cards = new ReportAmount[4], Left = new SectionBars(), Right = new SectionBars() };
            this.sectionUis.Add(ui);
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(12), MinimumSize = new Size(700, 0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(layout);
            page.Controls.Add(scroll);

            // Header
            AddReportRow(layout, new Label { Text = name == "Makineler" ? "Makine Kayıtları" : name == "İşler" ? "Günlük İşler" : "Giderler", Font = new Font("Segoe UI", 22, FontStyle.Bold), Dock = DockStyle.Fill }, 52);
            AddReportRow(layout, new Label { Text = "Özetler ve listeler seçilen tarih aralığına göre güncellenir.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9) }, 30);
            if (name != "Makineler") AddReportRow(layout, CreatePeriodBar(), 56);

            // Four report cards
            var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            for (int i = 0; i < 4; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                ui.Cards[i] = new ReportAmount(); cards.Controls.Add(ui.Cards[i]);
            }
            // RowCount is read before AddReportRow, so the saved index is the row being added; the
            // chart, action and grid rows use this to resize their own RowStyles later.
            int cardRow = layout.RowCount; AddReportRow(layout, cards, 100);
            var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            charts.Controls.Add(ui.Left); charts.Controls.Add(ui.Right);
            int chartRow = layout.RowCount; AddReportRow(layout, charts, 230);
            actions.Dock = DockStyle.Fill; int actionRow = layout.RowCount; AddReportRow(layout, actions, 64);
            // Sizes the action row in 64-pixel steps, with one step per line of visible buttons at
            // about 136 px each. At width 400, 410/136 ≈ 3.01 buttons fit on a line, so 7 buttons
            // need 3 lines and a height of 192. The height is written only when it changes.
            actions.Layout += delegate { double count = actions.Controls.OfType<Control>().Count(c => c.Visible); if (count == 0) return; int height = (int)(64 * (1 + Math.Max(0, Math.Ceiling(count / Math.Max(1, (actions.Width + 10) / 136.0)) - 1))); if (layout.RowStyles[actionRow].Height != height) layout.RowStyles[actionRow].Height = height; };
            int gridRow = layout.RowCount; AddReportRow(layout, grid, 330);

            // Below 980 px of client width, the two charts stack in one column and their row grows
            // from 230 to 470; wider pages show them side by side.
            Action adapt = delegate
            {
                bool single = scroll.ClientSize.Width < 980;
                charts.ColumnCount = single ? 1 : 2; charts.RowCount = single ? 2 : 1;
                layout.RowStyles[chartRow].Height = single ? 470 : 230;
            };
            scroll.Resize += delegate { adapt(); };
            adapt();
        }

        /// <summary>
        /// For each registered section, keeps the rows that pass InDisplayPeriod, plus Aktif for
        /// Makineler. It then sets the card captions and values and binds both charts. The right
        /// chart is bound inside each branch, and the left chart after the branches with that
        /// branch's key and amount.
        /// </summary>
        private void RefreshSections()
        {
            foreach (var ui in sectionUis)
            {
                var rows = db.Tables[ui.Name].Rows.Cast<DataRow>().Where(r => InDisplayPeriod(r) && (ui.Name != "Makineler" || Convert.ToBoolean(r["Aktif"]))).ToArray();
                Func<DataRow, string> key; Func<DataRow, decimal> amount;
                string[] labels; string[] values;
                if (ui.Name == "Makineler")
                {
                    labels = new[] { "TOPLAM MAKİNE", "MODEL ÇEŞİDİ", "OPERATÖR", "İŞ KAYDI OLAN MAKİNE" };
                    // Models and operators are counted distinct after BusinessText.Upper, and
                    // empty operator names are skipped. The last card counts distinct Plaka values
                    // across all İşler rows, without the period or Aktif filter.
                    values = new[] { rows.Length.ToString(), rows.Select(r => BusinessText.Upper(Convert.ToString(r["Model"]))).Distinct().Count().ToString(), rows.Select(r => BusinessText.Upper(Convert.ToString(r["Operatör"]))).Where(s => s.Length > 0).Distinct().Count().ToString(), db.Tables["İşler"].Rows.Cast<DataRow>().Select(r => Convert.ToString(r["Plaka"])).Distinct().Count().ToString() };
                    // An amount of 1 per row makes both machine charts count machines instead of
                    // summing money.
                    key = r => BusinessText.Upper(Convert.ToString(r["Model"])); amount = r => 1;
                    ui.Left.Title = "Model Dağılımı"; ui.Left.Note = "İlk 5 model · Makine adedi";
                    ui.Right.Title = "Operatörlere Göre Makineler"; ui.Right.Note = "İlk 5 operatör · Makine adedi";
                    Bind(ui.Right, rows, r => BusinessText.Upper(Convert.ToString(r["Operatör"])), amount);
                }
                else if (ui.Name == "İşler")
                {
                    // The (decimal) casts need decimal, non-null Gelir and Saat values. The
                    // collectable card is income minus Accounts.Paid summed per job; for example,
                    // 10000 of income with 4000 paid shows 6000.
                    decimal income = rows.Sum(r => (decimal)r["Gelir"]); decimal paid = rows.Sum(r => Accounts.Paid(db, r));
                    labels = new[] { "İŞ KAYDI", "TOPLAM GELİR", "TOPLAM ÇALIŞMA", "TAHSİL EDİLECEK" };
                    values = new[] { rows.Length.ToString(), Theme.Money(income), rows.Sum(r => (decimal)r["Saat"]).ToString("N2") + " Saat", Theme.Money(income - paid) };
                    key = r => Convert.ToString(r["Plaka"]); amount = r => (decimal)r["Gelir"];
                    ui.Left.Title = "Makine Bazında Gelir"; ui.Left.Note = "En yüksek 5 makine · TL";
                    ui.Right.Title = "Müşteri Bazında Gelir"; ui.Right.Note = "En yüksek 5 müşteri · TL"; ui.Left.Money = ui.Right.Money = true; ui.Left.BarColor = ui.Right.BarColor = Color.FromArgb(21, 128, 61);
                    Bind(ui.Right, rows, r => BusinessText.Upper(Convert.ToString(r["Müşteri"])), amount);
                }
                else
                {
                    ui.Left.BarColor = ui.Right.BarColor = Color.Firebrick;
                    decimal total = rows.Sum(r => (decimal)r["Tutar"]);
                    labels = new[] { "GİDER KAYDI", "TOPLAM GİDER", "BU AY GİDER", "GİDERİ OLAN MAKİNE" };
                    // "BU AY" sums only rows in today's calendar month that also passed the period
                    // filter, so a period outside this month shows zero.
                    values = new[] { rows.Length.ToString(), Theme.Money(total), Theme.Money(rows.Where(r => ((DateTime)r["Tarih"]).Year == DateTime.Today.Year && ((DateTime)r["Tarih"]).Month == DateTime.Today.Month).Sum(r => (decimal)r["Tutar"])), rows.Select(r => Convert.ToString(r["Plaka"])).Distinct().Count().ToString() };
                    key = r => BusinessText.Upper(Convert.ToString(r["Tür"])); amount = r => (decimal)r["Tutar"];
                    ui.Left.Title = "Türüne Göre Giderler"; ui.Left.Note = "En yüksek 5 gider türü · TL";
                    ui.Right.Title = "Makine Bazında Gider"; ui.Right.Note = "En yüksek 5 makine · TL"; ui.Left.Money = ui.Right.Money = true;
                    Bind(ui.Right, rows, r => Convert.ToString(r["Plaka"]), amount);
                }
                Bind(ui.Left, rows, key, amount);
                // Colours the Giderler money cards 1 and 2 with the accent, the İşler income card
                // green, and every other card with Ink, then repaints each card.
                for (int i = 0; i < 4; i++) { ui.Cards[i].Caption = labels[i]; ui.Cards[i].Value = values[i]; ui.Cards[i].AmountColor = ui.Name == "Giderler" && i > 0 && i < 3 ? Theme.Accent : ui.Name == "İşler" && i == 1 ? Color.FromArgb(21, 128, 61) : Theme.Ink; ui.Cards[i].Invalidate(); }
            }
        }

        /// <summary>
        /// Groups rows by key and sums amount per group. Groups are sorted by total, highest first,
        /// with ties broken by label, and the first five are kept. Totals A=3, B=3, C=1 plot in the
        /// order A, B, C. Blank labels display as "Belirtilmedi". No rows give empty arrays.
        /// </summary>
        private static void Bind(SectionBars chart, DataRow[] rows, Func<DataRow, string> key, Func<DataRow, decimal> amount)
        {
            var data = rows.GroupBy(key).Select(g => new { Label = g.Key, Value = g.Sum(amount) }).OrderByDescending(g => g.Value).ThenBy(g => g.Label).Take(5).ToArray();
            chart.Names = data.Select(g => string.IsNullOrWhiteSpace(g.Label) ? "Belirtilmedi" : g.Label).ToArray();
            chart.Values = data.Select(g => g.Value).ToArray();
            chart.Invalidate();
        }

        private void PrintTable(DataTable table, string title = null, string context = null)
        {
            if (table == null) return;
            // The title comes first from the argument, then from a non-empty ReportTitle extended
            // property, and otherwise from TableName. Convert.ToString turns a missing property
            // into "", so it falls through to TableName.
            title = title ?? (Convert.ToString(table.ExtendedProperties["ReportTitle"]) != "" ? Convert.ToString(table.ExtendedProperties["ReportTitle"]) : table.TableName);
            using (var printer = new TablePrinter(table, title, context ?? "Seçili kayıtlar"))
            {
                // Throws when no printer is installed, before any audit entry is written.
                if (!printer.Document.PrinterSettings.IsValid) throw new Exception("Yazdırma önizlemesi için Windows'a bir yazıcı veya Microsoft Print to PDF ekleyin.");
                Audit.Event("Yazdırma Önizleme", title + " · " + table.Rows.Count + " kayıt");
                // Before the print dialog, the range is reset to All and PageHandler is removed,
                // then added again, so it stays attached only once however often Print is pressed.
                // The print audit entry is written only after Print runs, and records
                // PagesRendered.
                ShowPrintPreview("Yazdırma Önizlemesi · " + title, printer.Document, () => Math.Max(0, printer.Range.RemainingCount), () => { printer.Range.Mode = PrintRangeMode.All; printer.Document.PrintPage -= printer.Range.PageHandler; printer.Document.PrintPage += printer.Range.PageHandler; using (var dialog = new PrintDialog { Document = printer.Document, UseEXDialog = true }) if (dialog.ShowDialog(this) == DialogResult.OK) { printer.Document.Print(); Audit.Event("Yazdırma", title + " · " + table.Rows.Count + " kayıt · " + printer.PagesRendered + " sayfa"); } });
            }
        }

        /// <summary>
        /// Checks the three sections against known chart totals from the test data (27000, 4000 and
        /// 2, each the sum of at most five bars). It captures tabs 2 to 4. It then clears db to
        /// confirm every left chart is empty, and merges the snapshot back.
        /// </summary>
        public void TestSectionPages()
        {
            RefreshSections();
            if (sectionUis.Count != 3) throw new Exception("Bölümler");
            // Only real source data is summarized; empty data shows zero values and empty charts.
            if (sectionUis.First(u => u.Name == "İşler").Left.Values.Sum() != 27000 || sectionUis.First(u => u.Name == "Giderler").Left.Values.Sum() != 4000 || sectionUis.First(u => u.Name == "Makineler").Left.Values.Sum() != 2)
                throw new Exception("Grafik toplamları");
            foreach (int index in new[] { 2, 3, 4 })
            {
                tabs.SelectedIndex = index; UpdateNav(); Application.DoEvents();
                RevisionTests.Capture(this, "section-" + index + "-v18.png");
            }
            var before = db.Copy();
            // With empty tables every filter yields no rows, so Bind leaves zero-length Values
            // arrays.
            db.Clear(); RefreshSections();
            if (sectionUis.Any(u => u.Left.Values.Length != 0)) throw new Exception("Boş grafik");
            db.Merge(before); RefreshSections();
        }

        /// <summary>
        /// Dialog with four colour swatches in a 2×2 grid. selected starts from
        /// Preferences.ThemeArgb and changes on each click. Only "Temayı Uygula" saves it, writes
        /// an audit entry and calls ApplyTheme.
        /// </summary>
        private void ThemeSettings(IWin32Window owner)
        {
            var selected = Color.FromArgb(Preferences.ThemeArgb);
            using (var f = new Form { Text = "Tema Rengini Değiştir", ClientSize = new Size(500, 390), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = this.Font, BackColor = Theme.Bg })
            {
                var title = new Label { Text = "Tema Renginizi Seçin", Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Location = new Point(28, 24) };
                var info = new Label { Text = "Menüler ve düğmeler seçtiğiniz kurumsal renkle yenilenir.", AutoSize = true, Location = new Point(30, 67), ForeColor = Theme.Muted };
                var colors = new[] { Color.FromArgb(190, 32, 46), Color.FromArgb(28, 28, 31), Color.FromArgb(30, 105, 180), Color.FromArgb(117, 23, 43) };
                var labels = new[] { "Fenriren Kırmızısı", "Siyah", "Mavi", "Bordo" };
                var choices = new RoundedButton[4];
                Action refresh = null;
                for (int i = 0; i < 4; i++)
                {
                    // index copies i because a for loop shares one variable across iterations,
                    // which every click handler would capture. For i=3 the swatch sits at x 263, y
                    // 204.
                    int index = i; choices[i] = new RoundedButton { AutoSize = false, Size = new Size(205, 72), Location = new Point(28 + (i % 2) * 235, 112 + (i / 2) * 92), FlatStyle = FlatStyle.Flat, BackColor = colors[i], Font = new Font("Segoe UI", 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
                    // refresh is still null here, but it is assigned below before the dialog is
                    // shown, which is the only time a click can arrive.
                    choices[i].Click += delegate { selected = colors[index]; refresh(); };
                    f.Controls.Add(choices[i]);
                }
                refresh = delegate
                {
                    for (int i = 0; i < choices.Length; i++)
                    {
                        // Matching by ToArgb compares colour values; the selected swatch gets a
                        // check-mark prefix.
                        choices[i].BackColor = colors[i]; choices[i].Text = (colors[i].ToArgb() == selected.ToArgb() ? "✓ " : "") + labels[i];
                        // Uses the standard luma weights 299/587/114, and luma 145 or higher gets
                        // dark text. Blue (30,105,180) gives 91125/1000 = 91, so its text is
                        // white.
                        choices[i].ForeColor = ((colors[i].R * 299 + colors[i].G * 587 + colors[i].B * 114) / 1000 >= 145) ? Color.FromArgb(35, 25, 27) : Color.White;
                    }
                    // The cancel button is found by its text and restored to its light grey look
                    // each time the swatches are redrawn.
                    var backButton = f.Controls.OfType<Control>().FirstOrDefault(c => c.Text == "Vazgeç") as RoundedButton;
                    if (backButton != null) { backButton.BackColor = Color.FromArgb(235, 235, 237); backButton.ForeColor = Theme.Ink; }
                };
                var apply = Button("Temayı Uygula", delegate
                {
                    try
                    {
                        Preferences.SaveTheme(selected);
                        Audit.Event("Tema", "Tema rengi değiştirildi");
                        ApplyTheme();
                        f.Close();
                    }
                    catch (Exception ex) { Failure("Tema kaydedilemedi", ex); }
                });
                apply.AutoSize = false; apply.SetBounds(263, 316, 200, 46);
                var cancel = new RoundedButton { Text = "Vazgeç", AutoSize = false, Size = new Size(200, 46), Location = new Point(28, 316), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(235, 235, 237), ForeColor = Theme.Ink, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
                cancel.Click += delegate { f.Close(); };
                f.Controls.AddRange(new Control[] { title, info, cancel, apply });
                f.AcceptButton = apply;
                Theme.Style(f);
                // Runs after Theme.Style(f), so these swatch and cancel colours win over whatever
                // it assigned.
                for (int i = 0; i < choices.Length; i++) { choices[i].BackColor = colors[i]; choices[i].ForeColor = ((colors[i].R * 299 + colors[i].G * 587 + colors[i].B * 114) / 1000 >= 145) ? Color.FromArgb(35, 25, 27) : Color.White; }
                cancel.BackColor = Color.FromArgb(235, 235, 237); cancel.ForeColor = Theme.Ink; refresh();
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Restyles the whole form, then resets bar colours: Makineler follows the new accent,
        /// Giderler stays firebrick, and İşler keeps the green from RefreshSections. The refresh
        /// calls rebuild nav, sections, report and accounts, and Invalidate(true) repaints all
        /// child controls.
        /// </summary>
        private void ApplyTheme()
        {
            Theme.Style(this);
            // Keep chart series in the operational colors while syncing accents/backgrounds.
            foreach (var ui in this.sectionUis)
            {
                if (ui.Name == "Makineler") ui.Left.BarColor = ui.Right.BarColor = Theme.Accent;
                else if (ui.Name == "Giderler") ui.Left.BarColor = ui.Right.BarColor = Color.Firebrick;
                ui.Left.Invalidate(); ui.Right.Invalidate();
            }
            UpdateNav(); RefreshSections(); RefreshReport(); RefreshAccounts(); this.Invalidate(true);
        }
    }
