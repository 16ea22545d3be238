/*
 * Builds the main window's fleet view, the per-machine panel, the grid sizing that adapts to
 * window width, and self-test and screenshot hooks that drive these from code. RefreshFleet reads
 * the shared `db` tables, sums the rows inside the display period into four metric tiles, and
 * rebuilds one card per matching machine. Clicking a card calls ShowMachine. That panel's closures
 * re-read the tables after every edit, so its header, grids and hour charts stay current. The grid
 * code measures column text once per grid and caches it. It then bisects for the largest font
 * scale at which all visible columns fit, or falls back to fixed widths with scrolling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class MainForm : Form {
    /// <summary>
    /// Returns early until the fleet panel exists. Otherwise it recomputes the summary tiles and
    /// then throws away and rebuilds every machine card, so it can be called after any data change.
    /// </summary>
    void RefreshFleet() {
        if (fleet == null) return;

        var filteredJobs = db.Tables["İşler"].Rows.Cast<DataRow>().Where(InDisplayPeriod).ToArray();
        var filteredCosts = db.Tables["Giderler"].Rows.Cast<DataRow>().Where(InDisplayPeriod).ToArray();
        decimal income = filteredJobs.Sum(r => Convert.ToDecimal(r["Gelir"]));
        decimal cost = filteredCosts.Sum(r => Convert.ToDecimal(r["Tutar"]));
        // Each job's unpaid part is clamped at zero, so an overpaid job cannot cancel another
        // job's debt. For example, a job with income 1000 and paid 1200 adds 0, and a job with 500
        // and paid 200 adds 300, giving 300 rather than 100.
        decimal receivables = filteredJobs.Sum(r =>
            Math.Max(0m, Convert.ToDecimal(r["Gelir"]) - Accounts.Paid(db, r)));
        string[] titles = { "TOPLAM GELİR", "TOPLAM GİDER", "KÂR / ZARAR", "TAHSİL EDİLECEK" };
        decimal[] values = { income, cost, income - cost, receivables };
        string note = displayAll ? "Tüm zamanlar" : DisplayPeriodText();
        // Only tile 2, profit/loss, gets a colour from its sign. The other tiles get null, which
        // clears any colour left from an earlier call.
        for (int metricIndex = 0; metricIndex < 4; metricIndex++) {
            metrics[metricIndex].Caption = titles[metricIndex];
            metrics[metricIndex].Value = Theme.Money(values[metricIndex]);
            metrics[metricIndex].Note = note;
            metrics[metricIndex].AmountColor = metricIndex == 2 ? MachineCard.ProfitColor(values[metricIndex]) : (Color?)null;
            metrics[metricIndex].Invalidate();
        }
        UpdateFinancialCharts();
        fleet.SuspendLayout();
        // The array snapshot is needed because disposing a control removes it from its parent's
        // collection during the loop. Disposing also frees the old cards' handles, which Clear
        // alone would not.
        foreach (Control c in fleet.Controls.Cast<Control>().ToArray()) c.Dispose();
        fleet.Controls.Clear();
        string query = search.Text.Trim();
        // Only rows passing IsActiveMatch against the trimmed search text are kept, ordered by the
        // user's Sıra number and then by plate.
        var rows = db.Tables["Makineler"].Rows.Cast<DataRow>()
            .Where(r => IsActiveMatch(r, query))
            .OrderBy(r => Convert.ToInt32(r["Sıra"])).ThenBy(r => (string)r["Plaka"]).ToArray();
        fleetCount.Text = rows.Length + " makine  ·  Sıralamanıza göre";
        foreach (var r in rows) {
            string p = (string)r["Plaka"];
            // Card totals use all of the plate's jobs and costs with no display-period filter,
            // unlike the tiles above, so a card can show more than the tiles do.
            var jobs = db.Tables["İşler"].Rows.Cast<DataRow>().Where(x => x["Plaka"].Equals(p)).ToArray();
            var card = new MachineCard {
                Sequence = Convert.ToInt32(r["Sıra"]),
                ModelImage = UserImages.Decode(Convert.ToString(r["Gorsel"])),
                Plate = p,
                Model = (Preferences.AdvancedFleet && !string.IsNullOrWhiteSpace(Convert.ToString(r["Araç Türü"])) ? Convert.ToString(r["Araç Türü"]) + " · " : "") + (string)r["Model"],
                Operator = (string)r["Operatör"],
                Income = jobs.Sum(x => (decimal)x["Gelir"]), Paid = jobs.Sum(x => Accounts.Paid(db, x)),
                Cost = db.Tables["Giderler"].Rows.Cast<DataRow>().Where(x => x["Plaka"].Equals(p)).Sum(x => (decimal)x["Tutar"]),
                Jobs = jobs.Length,
                Recent = jobs.Length == 0 ? "" : jobs.Max(x => (DateTime)x["Tarih"]).ToString("dd.MM.yyyy"),
                AccessibleName = p + " makine detayını aç"
            };
            // `p` is declared inside the loop, so each card's handler captures its own plate.
            card.Click += (s, e) => ShowMachine(p);
            fleet.Controls.Add(card);
        }
        // The empty-state text tells "no machines at all" apart from "search matched nothing" by
        // checking the unfiltered table's row count.
        if (rows.Length == 0) {
            fleet.Controls.Add(new Label {
                Text = db.Tables["Makineler"].Rows.Count == 0
                    ? "İlk makinenizi ekleyin\n\nPlaka, model ve operatör bilgileriyle başlayın.\nMakinenizin günlük işlerini ve giderlerini kartından takip edin."
                    : "Aramanızla eşleşen makine bulunamadı.",
                ForeColor = Theme.Muted, Font = new Font("Segoe UI", 13f), AutoSize = false, Size = new Size(700, 160),
                Padding = new Padding(22, 28, 10, 10)
            });
        }
        SizeCards();
        fleet.ResumeLayout();
    }
    /// <summary>
    /// Builds the machine window for plate `p`. Its contents are filled by `refresh` when the
    /// window is shown and again after each edit action. The `using` block disposes the form once
    /// ShowWorkspace returns.
    /// </summary>
    void ShowMachine(string p) {
        using (var f = new Form {
            Text = p + " • Makine paneli", Size = new Size(1180, 790), MinimumSize = new Size(980, 680),
            StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg, Font = this.Font
        }) {
            var heading = new Label { Dock = DockStyle.Top, Height = 104, Padding = new Padding(22, 19, 0, 0), Font = new Font("Segoe UI", 17f, FontStyle.Bold), ForeColor = Theme.Ink };
            var stats = new Label { Dock = DockStyle.Fill, Padding = new Padding(22, 4, 0, 0), ForeColor = Theme.Accent, Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
            var hoursChart = new SectionBars {
                Dock = DockStyle.Right, Width = 405, Margin = new Padding(0, 10, 20, 10),
                Title = "Çalışma Süresi", Note = "Makinenin güncel saat özeti", Unit = " Saat",
                BarColor = Theme.Accent
            };
            // Docked controls are laid out from the last-added one backwards. The right-docked
            // chart, added last, therefore takes its width first, and machineLeft fills the rest.
            // Likewise, inside machineLeft the heading docks to the top before stats fills the
            // remainder.
            var machineHeader = new Panel { Dock = DockStyle.Top, Height = 182, Padding = new Padding(0, 0, 14, 0) };
            var machineLeft = new Panel { Dock = DockStyle.Fill };
            machineLeft.Controls.Add(stats); machineLeft.Controls.Add(heading);
            machineHeader.Controls.Add(machineLeft); machineHeader.Controls.Add(hoursChart);
            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 68, Padding = new Padding(22, 10, 0, 0) };
            var tabs = new TabControl { Dock = DockStyle.Fill, Font = this.Font };
            var jobs = Grid(); var costs = Grid();
            var jobsPage = new TabPage("Günlük işler"); jobsPage.Controls.Add(jobs);
            var costsPage = new TabPage("Giderler"); costsPage.Controls.Add(costs);
            var reportPage = new TabPage("Makine Hakkında");
            tabs.TabPages.Add(jobsPage); tabs.TabPages.Add(costsPage); tabs.TabPages.Add(reportPage);
            var reportBox = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28), BackColor = Theme.Bg };
            var reportTitle = new Label { Text = "Makine Hakkında", AutoSize = true, Font = new Font("Segoe UI", 18f, FontStyle.Bold), Location = new Point(28, 24) };
            var reportNote = new Label { Text = "Tarih aralığını seçin; makinenin toplam çalışma süresi seçtiğiniz kayıtlardan hesaplanır.", AutoSize = true, Location = new Point(30, 62), ForeColor = Theme.Muted };
            var rangeBar = new FlowLayoutPanel { Location = new Point(28, 102), Size = new Size(700, 54) };
            // The range defaults to the first day of the current month through today.
            var rangeFrom = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 160, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
            var rangeTo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 160, Value = DateTime.Today };
            rangeBar.Controls.Add(new Label { Text = "Başlangıç", AutoSize = true, Padding = new Padding(0, 8, 5, 0) });
            rangeBar.Controls.Add(rangeFrom);
            rangeBar.Controls.Add(new Label { Text = "Bitiş", AutoSize = true, Padding = new Padding(18, 8, 5, 0) });
            rangeBar.Controls.Add(rangeTo);
            var rangeHours = new Label { Location = new Point(28, 184), Size = new Size(710, 54), Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Theme.Accent };
            var rangeInfo = new Label { Location = new Point(31, 244), Size = new Size(710, 48), Font = new Font("Segoe UI", 11f), ForeColor = Theme.Muted };
            reportBox.Controls.AddRange(new Control[] { reportTitle, reportNote, rangeBar, rangeHours, rangeInfo });
            reportPage.Controls.Add(reportBox);
            // Turns the two picked days into bounds from 00:00:00 on the first day to 23:59:59 on
            // the last. The bounds are built from the calendar fields and marked UTC, with no
            // time-zone conversion. If the start is after the end, for example 5 March to 3 March,
            // it shows zero hours and a warning and skips the calculation.
            Action refreshRange = () => {
                var rangeStart = rangeFrom.Value.Date <= rangeTo.Value.Date
                    ? new DateTime?(new DateTime(rangeFrom.Value.Year, rangeFrom.Value.Month, rangeFrom.Value.Day, 0, 0, 0, DateTimeKind.Utc))
                    : null;
                var rangeEnd = new DateTime(rangeTo.Value.Year, rangeTo.Value.Month, rangeTo.Value.Day, 23, 59, 59, DateTimeKind.Utc);
                if (rangeFrom.Value.Date > rangeTo.Value.Date) {
                    rangeHours.Text = "0,0 saat";
                    rangeInfo.Text = "Başlangıç tarihi bitişten sonra olamaz.";
                    return;
                }
                double hours = MachineWorkHours(p, rangeStart, rangeEnd);
                rangeHours.Text = Theme.Hours(hours);
                rangeInfo.Text = rangeFrom.Value.ToString("dd.MM.yyyy") + " – " + rangeTo.Value.ToString("dd.MM.yyyy")
                    + "  ·  En geç bir iş kaydına kadar hesaplanmıştır.";
            };
            rangeFrom.ValueChanged += (s, e) => refreshRange();
            rangeTo.ValueChanged += (s, e) => refreshRange();
            // Re-reads everything for the plate on each call. The header counts and sums all of
            // the plate's jobs and costs, while the two grids come from MachineRows and are
            // limited to the display period.
            Action refresh = () => {
                heading.Text = MachineTitle(db.Tables["Makineler"].Rows.Find(p), p);
                var jobRows = db.Tables["İşler"].Rows.Cast<DataRow>().Where(r => r["Plaka"].Equals(p)).ToArray();
                stats.Text = "  " + jobRows.Length + " iş  ·  Gelir " + Theme.Money(jobRows.Sum(r => (decimal)r["Gelir"])) + "  ·  Tahsil "
                    + Theme.Money(jobRows.Sum(r => Accounts.Paid(db, r))) + "  ·  Gider " + Theme.Money(db.Tables["Giderler"].Rows.Cast<DataRow>().Where(r => r["Plaka"].Equals(p)).Sum(r => (decimal)r["Tutar"])) + "  ·  ";
                stats.Text += TotalHoursText(p);
                jobs.DataSource = MachineRows("İşler", p);
                costs.DataSource = MachineRows("Giderler", p);
                FormatGrid(jobs); FormatGrid(costs);
                // The first bar runs from the first of this month with no upper bound. The second
                // bar passes a null start to cover every record.
                hoursChart.SetLabels(new[] { "Bu ay", "Tüm kayıtlar" }, new[] { MachineWorkHours(p, new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.MaxValue), MachineWorkHours(p, null, DateTime.MaxValue) });
                refreshRange();
            };
            Action export = () => {
                // A MachinePrint is created only when the picker is confirmed, and it is used
                // solely through its constructor.
                using (var picker = new PrintPicker(db)) if (picker.ShowDialog(f) == DialogResult.OK)
                    new MachinePrint(db, picker.Request, p);
            };
            tools.Controls.Add(Button("Yazdır", export));
            // The exported table follows the open tab: Giderler for the costs tab, Makineler for
            // the report tab, and İşler otherwise.
            tools.Controls.Add(Button("Excel / CSV", () => ExportCurrent(tabs.SelectedTab == costsPage ? "Giderler" : tabs.SelectedTab == reportPage ? "Makineler" : "İşler", p)));
            // The machine row is looked up again after Edit because the edit may delete it, change
            // its plate key or clear Aktif. In any of those cases the panel closes instead of
            // refreshing a plate that no longer resolves.
            Action editMachine = () => { DataRow edited = db.Tables["Makineler"].Rows.Find(p); if (edited != null) Edit("Makineler", edited); DataRow machine = db.Tables["Makineler"].Rows.Find(p); if (machine == null || !Convert.ToBoolean(machine["Aktif"])) f.Close(); else refresh(); };
            var jobButton = Button("+  İş ekle", () => { Edit("İşler", null, p); refresh(); }); jobButton.BackColor = Theme.Accent; jobButton.ForeColor = Color.White;
            tools.Controls.Add(jobButton);
            tools.Controls.Add(Button("+  Gider ekle", () => { Edit("Giderler", null, p); refresh(); }));
            tools.Controls.Add(Button("Makineyi düzenle", editMachine));
            // On the report tab this delegates to editMachine and returns, because editMachine
            // already refreshes or closes the window itself.
            tools.Controls.Add(Button("Seçili kaydı düzenle", () => { if (tabs.SelectedTab == jobsPage) Edit("İşler", SelectedRow(jobs)); else if (tabs.SelectedTab == costsPage) Edit("Giderler", SelectedRow(costs)); else { editMachine(); return; } refresh(); }));
            // Adding order sets the docking: machineHeader docks to the top first, tools goes
            // below it, and tabs fills what is left.
            f.Controls.Add(tabs); f.Controls.Add(tools); f.Controls.Add(machineHeader);
            // The first fill waits for Shown, so the grids are bound while visible and sized at
            // their real width.
            f.Shown += (s, e) => refresh();
            Theme.Style(f);
            ShowWorkspace(f);
        }
    }
    /// <summary>
    /// Returns a new table with the source schema, holding copies of the plate's rows inside the
    /// display period, newest date first. The ReportTitle property carries the table name, plate
    /// and period for later export or printing. The bound grid therefore shows a snapshot, and
    /// refresh rebinds a fresh one after edits.
    /// </summary>
    DataTable MachineRows(string name, string p) {
        var t = db.Tables[name].Clone();
        t.ExtendedProperties["ReportTitle"] = name + " · " + p + (displayAll ? "" : " · " + DisplayPeriodText());
        foreach (DataRow r in db.Tables[name].Rows.Cast<DataRow>().Where(r => r["Plaka"].Equals(p) && InDisplayPeriod(r)).OrderByDescending(r => (DateTime)r["Tarih"]))
            t.ImportRow(r);
        return t;
    }
    /// <summary>
    /// Self-test against sample data. It expects the search "34 MNT" to leave exactly one card,
    /// with income 18000 and cost 3200. Any failed check throws, and only a full pass writes the
    /// result file.
    /// </summary>
    public void ValidateDesign() {
        search.Text = "34 MNT";
        if (fleet.Controls.OfType<MachineCard>().Count() != 1) throw new Exception("Kart araması başarısız");
        var card = fleet.Controls.OfType<MachineCard>().Single();
        if (card.Income != 18000 || card.Cost != 3200) throw new Exception("Kart hesapları başarısız");
        bool opened = false;
        // Clicking the card opens the panel, which does not return until that window closes. The
        // timer's tick runs while the panel is up, closes every form other than this one, sets
        // `opened`, and stops itself after one tick.
        using (var timer = new Timer { Interval = 300 }) {
            timer.Tick += (s, e) => {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f != this) { opened = true; f.Close(); }
                timer.Stop();
            };
            timer.Start();
            card.PerformClick();
        }
        if (!opened) throw new Exception("Makine paneli açılmadı");
        search.Text = "";
        // With the search cleared, the plate must yield exactly one job row inside the current
        // display period.
        if (MachineRows("İşler", "34 MNT 204").Rows.Count != 1) throw new Exception("Makine iş filtresi başarısız");
        File.WriteAllText("design-test-result.txt", "PASS: kart araması, kart hesapları, kart tıklama, makine paneli, plaka filtresi");
    }
    /// <summary>
    /// Same timer pattern: opening the edit dialog for the sample machine must show a second form,
    /// which the tick then closes.
    /// </summary>
    public void ValidateAdvancedMachineEdit() {
        bool opened = false;
        using (var timer = new Timer { Interval = 250 }) {
            timer.Tick += (sender, eventArgs) => {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    if (form != this) { opened = true; form.Close(); }
                timer.Stop();
            };
            timer.Start();
            Edit("Makineler", db.Tables["Makineler"].Rows.Find("34 MNT 204"));
        }
        if (!opened) throw new Exception("Boş gelişmiş alanlara sahip mevcut makine düzenlenemedi.");
    }
public void RunLaptopPreview() { RunLayoutPreview(1366, 768, 3, "laptop-layout-preview.png"); }
    /// <summary>
    /// Renders the window at a fixed size for a screenshot. It places the window at the origin,
    /// shows it, selects the given tab and applies the responsive layout. DoEvents lets the pending
    /// layout and paint run before DrawToBitmap captures the window and saves it to the file. The
    /// window is then closed.
    /// </summary>
    public void RunLayoutPreview(int width, int height, int tab, string file) {
        this.WindowState = FormWindowState.Normal;
        this.StartPosition = FormStartPosition.Manual;
        this.Location = new Point(0, 0); this.Size = new Size(width, height); this.Show(); tabs.SelectedIndex = tab; this.UpdateNav();
        this.ApplyResponsiveLayout(); Application.DoEvents();
        using (var image = new Bitmap(this.Width, this.Height)) { this.DrawToBitmap(image, new Rectangle(0, 0, this.Width, this.Height)); image.Save(file); }
        this.Close();
    }

    /// <summary>
    /// Two width breakpoints apply. At 1300 pixels, for example, the layout is compact but not
    /// tight: content padding 10/8, navigation 205 wide with padding 18. Below 1180 the navigation
    /// shrinks to 176 with padding 10.
    /// </summary>
    void ApplyResponsiveLayout() {
        if (mainContent == null) return;
        bool compact = ClientSize.Width < 1500;
        bool tight = ClientSize.Width < 1180;
        mainContent.Padding = compact ? new Padding(10, 8, 10, 8) : new Padding(20, 12, 20, 12);
        if (navigationSide != null) {
            navigationSide.Width = tight ? 176 : compact ? 205 : 235;
            navigationSide.Padding = tight ? new Padding(10) : new Padding(18);
        }
        // Iterates over a snapshot and skips grids that have been disposed since they were
        // registered.
        foreach (var grid in responsiveGrids.ToArray())
            if (grid != null && !grid.IsDisposed) ApplyResponsiveGrid(grid);
        if (fleet != null) SizeCards();
    }

    /// <summary>
    /// Called after a grid's data changes. Dropping its cached measurements forces
    /// ApplyResponsiveGrid to re-measure the new contents.
    /// </summary>
    void RefreshResponsiveGrid(DataGridView grid) {
        if (grid == null) return;
        PolishGridColumns(grid);
        gridWidthCache.Remove(grid);
        ApplyResponsiveGrid(grid);
    }

    void PolishGridColumns(DataGridView grid) {
        foreach (DataGridViewColumn column in grid.Columns) {
            string name = column.Name ?? "";
            // Hides visible columns whose name ends in "Kimlik" and is longer than that suffix, so
            // a column named exactly "Kimlik" stays visible.
            if (name.Length > 6 && name.EndsWith("Kimlik") && column.Visible) { column.Visible = false; continue; }
            string header = column.HeaderText ?? "";
            // Only headers without a space are rewritten, with each CamelBreak match replaced by a
            // space.
            if (header.Length > 0 && header.IndexOf(' ') < 0 && CamelBreak.IsMatch(header)) column.HeaderText = CamelBreak.Replace(header, " ");
            var valueType = column.ValueType;
            // Numeric columns and their headers are right-aligned.
            if (valueType == typeof(decimal) || valueType == typeof(double) || valueType == typeof(float)
                || valueType == typeof(int) || valueType == typeof(long)) {
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }
    }

    /// <summary>
    /// Columns named here get a width cap of 320 instead of 230 in MeasureGridColumns.
    /// </summary>
    static bool IsLongTextColumn(string name) {
        return name == "İş" || name == "Açıklama" || name == "Detay" || name == "Not" || name == "Müşteri" || name == "Şantiye" || name.Contains("Adres") || name.Contains("Mesaj");
    }

    /// <summary>
    /// The key falls back from Name to HeaderText to the column index. The same key is used for
    /// writing and reading the measurement dictionary.
    /// </summary>
    static string ColumnKey(DataGridViewColumn column) { return column.Name ?? column.HeaderText ?? column.Index.ToString(); }

    /// <summary>
    /// Records the grid's fonts and heights the first time it is seen, with the row height at least
    /// 22 and the header at least 24. Every later scale is applied to these originals, so repeated
    /// resizing never compounds.
    /// </summary>
    GridBase BaseOf(DataGridView grid) {
        GridBase b;
        if (!gridBases.TryGetValue(grid, out b)) {
            b = new GridBase { Cell = grid.DefaultCellStyle.Font ?? grid.Font, Header = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font, RowHeight = Math.Max(22, grid.RowTemplate.Height), HeaderHeight = Math.Max(24, grid.ColumnHeadersHeight) };
            gridBases[grid] = b;
        }
        return b;
    }

    /// <summary>
    /// Measures, per visible column, the header width and the widest formatted value among the
    /// first 80 rows. Image columns are measured by header only. Cells whose formatted value throws
    /// are skipped.
    /// </summary>
    Dictionary<string, ColumnNeed> MeasureGridColumns(DataGridView grid, GridBase b) {
        var result = new Dictionary<string, ColumnNeed>();
        int rows = Math.Min(grid.Rows.Count, 80);
        foreach (DataGridViewColumn column in grid.Columns) {
            if (!column.Visible) continue;
            string key = ColumnKey(column);
            int header = TextRenderer.MeasureText(column.HeaderText ?? "", b.Header).Width;
            int widest = 0;
            if (!(column is DataGridViewImageColumn)) {
                for (int r = 0; r < rows; r++) {
                    DataGridViewRow row = grid.Rows[r]; if (row.IsNewRow) continue;
                    object val; try { val = row.Cells[column.Index].FormattedValue; } catch { continue; }
                    string text = val == null ? "" : Convert.ToString(val);
                    if (text.Length == 0) continue;
                    int w = TextRenderer.MeasureText(text, b.Cell).Width; if (w > widest) widest = w;
                }
            }
            // Gives 30 pixels of padding when the header is nearly the widest content, otherwise
            // 24. For example, header 100 and widest 90 gives 130 ≥ 114, so 30; header 60 and
            // widest 150 gives 90 < 174, so 24.
            int sort = header + 30 >= widest + 24 ? 30 : 24;
            result[key] = new ColumnNeed { Text = Math.Max(header, widest), Pad = sort, Cap = IsLongTextColumn(key) ? 320 : 230 };
        }
        return result;
    }

    /// <summary>
    /// Width is text × scale × 1.02 rounded up, plus padding, capped at Cap × max(scale, 0.85), and
    /// never under 40. For example, Text 100, Pad 30, Cap 230 at scale 0.8 gives 82 + 30 = 112,
    /// under the cap of 195.
    /// </summary>
    static int WidthAt(ColumnNeed n, float scale) { return Math.Max(40, Math.Min((int)Math.Ceiling(n.Text * scale * 1.02f) + n.Pad, (int)(n.Cap * Math.Max(scale, 0.85f)))); }

    void SetGridScale(DataGridView grid, GridBase b, float scale) {
        // Snaps the scale down to steps of 1/40 with MinGridScale as the floor, so 0.9137 becomes
        // 0.9. An unchanged scale returns early, so fonts are not rebuilt on every resize.
        scale = Math.Max(MinGridScale, (float)Math.Floor(scale * 40f) / 40f);
        if (Math.Abs(b.CurrentScale - scale) < 0.001f) return;
        b.CurrentScale = scale;
        // The previous scaled fonts are disposed only after the grid has switched to the new ones.
        // On the first call both are null.
        Font oldCell = b.CellNow, oldHeader = b.HeaderNow;
        b.CellNow = new Font(b.Cell.FontFamily, Math.Max(7f, b.Cell.SizeInPoints * scale), b.Cell.Style, GraphicsUnit.Point);
        b.HeaderNow = new Font(b.Header.FontFamily, Math.Max(7f, b.Header.SizeInPoints * scale), b.Header.Style, GraphicsUnit.Point);
        grid.SuspendLayout();
        grid.DefaultCellStyle = new DataGridViewCellStyle(grid.DefaultCellStyle) { Font = b.CellNow };
        // Columns with their own font get the scaled size while keeping their own style.
        foreach (DataGridViewColumn c in grid.Columns) if (c.DefaultCellStyle.Font != null) c.DefaultCellStyle.Font = new Font(b.CellNow, c.DefaultCellStyle.Font.Style);
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle(grid.ColumnHeadersDefaultCellStyle) { Font = b.HeaderNow };
        int rowHeight = Math.Max(22, (int)Math.Round(b.RowHeight * scale));
        grid.RowTemplate.Height = rowHeight;
        if (grid.ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.AutoSize)
            grid.ColumnHeadersHeight = Math.Max(24, (int)Math.Round(b.HeaderHeight * scale));
        // Existing rows are resized by hand only when row auto-sizing is off. The row template
        // only affects rows added later.
        if (grid.AutoSizeRowsMode == DataGridViewAutoSizeRowsMode.None)
            foreach (DataGridViewRow row in grid.Rows) row.Height = rowHeight;
        grid.ResumeLayout();
        if (oldCell != null) oldCell.Dispose();
        if (oldHeader != null) oldHeader.Dispose();
    }

    /// <summary>
    /// Hooks resize, visibility and dispose events once per grid, tracked in gridResizeHooked, so
    /// later size changes re-run this method. Grids narrower than 50 pixels are left alone.
    /// </summary>
    void ApplyResponsiveGrid(DataGridView grid) {
        if (grid == null || grid.IsDisposed || grid.Columns.Count == 0) return;
        if (!gridResizeHooked.Contains(grid)) {
            gridResizeHooked.Add(grid);
            grid.SizeChanged += (sender, eventArgs) => { var target = sender as DataGridView; if (target != null) ApplyResponsiveGrid(target); };
            grid.VisibleChanged += (sender, eventArgs) => { var target = sender as DataGridView; if (target != null && target.Visible) ApplyResponsiveGrid(target); };
            grid.Disposed += (sender, eventArgs) => { var target = sender as DataGridView; if (target != null) gridResizeHooked.Remove(target); };
        }
        if (grid.ClientSize.Width < 50) return;
        var b = BaseOf(grid);
        Dictionary<string, ColumnNeed> need;
        if (!gridWidthCache.TryGetValue(grid, out need)) { need = MeasureGridColumns(grid, b); gridWidthCache[grid] = need; }

        var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        if (cols.Count == 0) return;
        foreach (DataGridViewColumn column in cols) {
            string key = ColumnKey(column);
            // Visible columns missing from the cache, such as ones shown after measuring, get a
            // default need of 80 text, 24 padding and a 230 cap.
            if (!need.ContainsKey(key)) need[key] = new ColumnNeed { Text = 80, Pad = 24, Cap = 230 };
        }
        // A vertical scrollbar's width is always reserved, plus 4 pixels, whether or not a
        // scrollbar is showing.
        int available = grid.ClientSize.Width - (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0) - SystemInformation.VerticalScrollBarWidth - 4;
        float lo = MinGridScale, hi = MaxGridScale, best = -1;
        // If the columns fit even at the minimum scale, 14 bisection steps find the largest scale
        // between the minimum and maximum that still fits. This works because WidthAt never
        // shrinks as the scale grows. If they do not fit at the minimum, best stays -1 and the
        // fixed-width branch runs.
        if (cols.Sum(c => WidthAt(need[ColumnKey(c)], MinGridScale)) <= available) {
            for (int i = 0; i < 14; i++) {
                float mid = (lo + hi) / 2f;
                if (cols.Sum(c => WidthAt(need[ColumnKey(c)], mid)) <= available) { best = mid; lo = mid; } else hi = mid;
            }
            if (best < 0) best = MinGridScale;
        }
        if (best > 0) {
            SetGridScale(grid, b, best);
            // In fill mode the ideal width serves as both the minimum and the fill weight. Spare
            // space is then shared in proportion to need, and no column drops below its ideal. The
            // snapped CurrentScale is used so the widths match the fonts actually applied.
            foreach (DataGridViewColumn column in cols) {
                int ideal = WidthAt(need[ColumnKey(column)], b.CurrentScale);
                column.MinimumWidth = ideal;
                column.FillWeight = ideal;
            }
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        } else {
            SetGridScale(grid, b, MinGridScale);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn column in cols) {
                int width = WidthAt(need[ColumnKey(column)], b.CurrentScale);
                column.MinimumWidth = Math.Min(width, 40);
                column.Width = width;
            }
        }
        grid.ScrollBars = ScrollBars.Both;
    }
}
