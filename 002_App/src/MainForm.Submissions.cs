/*
 * Builds and drives the tab where operators' work-form submissions are reviewed, and adds the
 * operator users tab. BuildOperatorSubmissions lays out the header, counters, action bar and grid
 * once. Every later change (search text, pending/archive toggle, tab switch, delete, reject,
 * transfer) goes back through RefreshSubmissions, which rebuilds the grid's table from
 * db.Tables["OperatorBildirimleri"] and updates the counters. Row actions find their submission
 * through SelectedSubmission, which depends on the grid's current row carrying the "Kimlik" key.
 * Delete, reject and transfer call OfflineLicense.RequireWrite first, and delete and reject pass a
 * db.Copy() snapshot to Commit before writing an Audit event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class MainForm : Form
{
    /// <summary>
    /// Builds the submissions tab and fills the shared fields that RefreshSubmissions writes to:
    /// operatorSearch, the three stat labels, pendingButton, archiveButton, operatorGrid and
    /// operatorEmpty. It ends with a first refresh so the tab opens already filled.
    /// </summary>
    void BuildOperatorSubmissions()
    {
        var page = new TabPage("Operatör Bildirimleri") { BackColor = Theme.Bg, Padding = new Padding(18) };
        tabs.TabPages.Add(page);
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Bg };
        header.Controls.Add(new Label { Text = "Operatör Bildirimleri", Location = new Point(2, 4), AutoSize = true, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Theme.Ink });
        header.Controls.Add(new Label { Text = "Sahadan gelen çalışma formlarını inceleyin, fiyatlandırın ve günlük işlere aktarın.", Location = new Point(5, 47), AutoSize = true, Font = new Font("Segoe UI", 9), ForeColor = Theme.Muted });
        // The box sits 320 px from the page's right edge but never left of x=620. A 1200 px wide
        // page puts it at 880; an 800 px page would give 480, which is clamped to 620.
        operatorSearch = new TextBox { Anchor = AnchorStyles.Top | AnchorStyles.Right, Width = 285, Location = new Point(Math.Max(620, page.ClientSize.Width - 320), 20), Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle };
        // Each keystroke rebuilds the grid, so filtering is live.
        operatorSearch.TextChanged += (s, e) => RefreshSubmissions();
        header.Controls.Add(operatorSearch);
        header.Controls.Add(new Label { Text = "Ara", Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(Math.Max(585, page.ClientSize.Width - 355), 24), AutoSize = true, ForeColor = Theme.Muted });
        // Reapplies the same clamp on resize. Only the search box is moved here; the "Ara" label
        // relies on its right anchor alone.
        header.Resize += (s, e) => { operatorSearch.Left = Math.Max(620, page.ClientSize.Width - 320); };

        var stats = new TableLayoutPanel { Dock = DockStyle.Top, Height = 88, ColumnCount = 3, Padding = new Padding(0, 0, 0, 12), BackColor = Theme.Bg };
        for (int i = 0; i < 3; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        // Builds one white stat card with a 5 px coloured strip on its left. The value label is
        // passed in rather than created, so the caller keeps a reference that RefreshSubmissions
        // later fills.
        Func<string, Color, Label, Panel> statCard = (title, color, value) =>
        {
            var c = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), BackColor = Color.White };
            c.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = color });
            c.Controls.Add(new Label { Text = title, Location = new Point(20, 14), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Theme.Muted });
            value.Location = new Point(20, 37); value.AutoSize = true; value.Font = new Font("Segoe UI", 17, FontStyle.Bold); value.ForeColor = color;
            c.Controls.Add(value); return c;
        };
        // These three labels stay empty until RefreshSubmissions sets their text.
        operatorWaitingStat = new Label(); operatorArchiveStat = new Label(); operatorHoursStat = new Label();
        stats.Controls.Add(statCard("BEKLEYEN ONAY", Theme.Accent, operatorWaitingStat), 0, 0);
        stats.Controls.Add(statCard("TAMAMLANAN / ARŞİV", Color.FromArgb(40, 104, 86), operatorArchiveStat), 1, 0);
        stats.Controls.Add(statCard("BEKLEYEN ÇALIŞMA", Theme.Dark, operatorHoursStat), 2, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(0, 10, 0, 8), WrapContents = true, AutoScroll = true, BackColor = Color.White };
        // The two filter buttons only flip operatorArchive and refresh. Their caption and colour
        // are rewritten on every refresh to show counts and which filter is active.
        pendingButton = OperatorAction("Bekleyenler", 7, () => { operatorArchive = false; RefreshSubmissions(); }, 145);
        archiveButton = OperatorAction("Arşiv", 6, () => { operatorArchive = true; RefreshSubmissions(); }, 125);
        actions.Controls.Add(pendingButton);
        actions.Controls.Add(archiveButton);
        actions.Controls.Add(OperatorAction("WhatsApp Formu", 15, WhatsAppSelectedSubmission, 165));
        actions.Controls.Add(OperatorAction("Bildirimi Reddet", 17, RejectSubmission, 165));
        actions.Controls.Add(OperatorAction("Gider Onayları", 4, ShowExpenseApprovals, 150));
        actions.Controls.Add(OperatorAction("Duyuru Gönder", 16, NewAnnouncement, 150));
        actions.Controls.Add(OperatorAction("Yenile", 18, RefreshSubmissions, 115));

        var table = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Bg };
        operatorGrid = Grid();
        operatorGrid.BackgroundColor = Color.White;
        operatorGrid.RowTemplate.Height = 52;
        operatorGrid.ColumnHeadersHeight = 48;
        operatorGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(255, 248, 249);
        operatorGrid.DefaultCellStyle.Font = new Font("Segoe UI", 9F);
        operatorGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        table.Controls.Add(operatorGrid);
        // The empty-state label fills the same panel as the grid and is brought in front.
        // RefreshSubmissions toggles its visibility and z-order depending on whether the filtered
        // view has rows.
        operatorEmpty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Theme.Muted, BackColor = Color.White, Visible = false };
        table.Controls.Add(operatorEmpty);
        operatorEmpty.BringToFront();

        var rowMenu = new ContextMenuStrip { Font = new Font("Segoe UI", 10), ShowImageMargin = false, Padding = new Padding(6) };
        // Each menu action catches its own exception and shows the message, so the methods below
        // can report a problem simply by throwing.
        rowMenu.Items.Add("Fiyatlandır / Günlük İşlere Aktar", null, (s, e) => { try { TransferSubmission(); } catch (Exception x) { MessageBox.Show(x.Message, "Aktarım Yapılamadı"); } });
        rowMenu.Items.Add("Görseli Gör", null, (s, e) => { try { ShowSubmissionImage(); } catch (Exception x) { MessageBox.Show(x.Message, "Görsel Açılamadı"); } });
        rowMenu.Items.Add("Bildirimi Düzenle", null, (s, e) => { try { EditSelectedSubmission(); } catch (Exception x) { MessageBox.Show(x.Message, "Düzenleme Yapılamadı"); } });
        rowMenu.Items.Add(new ToolStripSeparator());
        rowMenu.Items.Add("Görseli Bilgisayara Kaydet", null, (s, e) => { try { SaveSubmissionImage(); } catch (Exception x) { MessageBox.Show(x.Message, "Görsel Kaydedilemedi"); } });
        rowMenu.Items.Add(new ToolStripSeparator());
        var deleteMenu = rowMenu.Items.Add("Bildirimi Sil", null, (s, e) => { try { DeleteSelectedSubmission(); } catch (Exception x) { MessageBox.Show(x.Message, "Bildirim Silinemedi"); } });
        deleteMenu.ForeColor = Color.Firebrick;
        operatorGrid.ContextMenuStrip = rowMenu;
        // Any mouse press on a data row makes it both the selected row and the current cell,
        // because SelectedSubmission reads CurrentRow. Without this, a right-click would open the
        // menu for whichever row was current before. Math.Max(0, ...) covers presses on the row
        // header, where the column index is -1.
        operatorGrid.MouseDown += (s, e) =>
        {
            var hit = operatorGrid.HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0)
            {
                operatorGrid.ClearSelection();
                operatorGrid.Rows[hit.RowIndex].Selected = true;
                operatorGrid.CurrentCell = operatorGrid.Rows[hit.RowIndex].Cells[Math.Max(0, hit.ColumnIndex)];
            }
        };
        operatorGrid.CellDoubleClick += (s, e) =>
        {
            // Double-clicks on the column header (row index -1) are ignored.
            if (e.RowIndex < 0) return;
            try { ShowSubmissionImage(); }
            catch (Exception x) { MessageBox.Show(this, x.Message, "Görsel Açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };

        // Docked controls are laid out in reverse order of adding. Header is placed at the top
        // first, then stats and actions beneath it, and table fills what remains.
        page.Controls.Add(table); page.Controls.Add(actions); page.Controls.Add(stats); page.Controls.Add(header);
        // Switching to this tab refreshes it, picking up submissions that changed while another
        // tab was shown.
        tabs.SelectedIndexChanged += (s, e) => { if (tabs.SelectedTab == page) RefreshSubmissions(); };
        RefreshSubmissions();
    }

    /// <summary>
    /// Rebuilds the bound view from scratch on each call. It clones the source schema and adds a
    /// display-only "Bildirim" column. It then imports the rows that match the search text and the
    /// current mode ("Bekliyor" for pending, any other Durum for archive), newest KayitZamani
    /// first, and binds that copy to the grid.
    /// </summary>
    void RefreshSubmissions()
    {
        // Called from event handlers that may fire before the tab is built, so it returns quietly
        // until the grid exists.
        if (operatorGrid == null) return;
        DataTable source = db.Tables["OperatorBildirimleri"];
        string query = operatorSearch == null ? "" : operatorSearch.Text.Trim();
        // These columns are both hidden in the grid and skipped by the search, so a query never
        // matches the image data or internal ids.
        string[] hidden = { "Kimlik", "Gorsel", "IsKimlik", "Okundu", "Güncelleme Zamanı" };
        // An empty query matches every row. Otherwise a row matches when the text of any other
        // column contains the query, ignoring case under the current culture; for example "ank"
        // matches a Yer of "Ankara".
        Func<DataRow, bool> matches = row => query.Length == 0 || row.Table.Columns.Cast<DataColumn>().Where(c => !hidden.Contains(c.ColumnName)).Any(c => Convert.ToString(row[c]).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        DataTable view = source.Clone();
        view.TableName = operatorArchive ? "Arşiv" : "Bekleyen Bildirimler";
        view.Columns.Add("Bildirim");
        foreach (DataRow row in source.Rows.Cast<DataRow>().Where(r => (operatorArchive ? Convert.ToString(r["Durum"]) != "Bekliyor" : Convert.ToString(r["Durum"]) == "Bekliyor") && matches(r)).OrderByDescending(r => (DateTime)r["KayitZamani"]))
        {
            view.ImportRow(row);
            // ImportRow appends at the end, so the last row is the one just imported. Pending rows
            // get the "YENİ" marker and archived rows an empty one.
            view.Rows[view.Rows.Count - 1]["Bildirim"] = operatorArchive ? "" : "YENİ";
        }
        operatorGrid.DataSource = view;
        // Visibility, header texts and fill weights are reapplied after every binding because a
        // new DataSource rebinds the grid columns. Each renamed column must exist in the source
        // table, since the lookups are by name.
        foreach (var name in hidden) if (operatorGrid.Columns.Contains(name)) operatorGrid.Columns[name].Visible = false;
        operatorGrid.Columns["OperatorKullanici"].HeaderText = "KULLANICI";
        operatorGrid.Columns["OperatorAd"].HeaderText = "OPERATÖR";
        operatorGrid.Columns["Plaka"].HeaderText = "MAKİNE";
        operatorGrid.Columns["Firma"].HeaderText = "MÜŞTERİ / FİRMA"; operatorGrid.Columns["Yer"].HeaderText = "ÇALIŞMA YERİ";
        operatorGrid.Columns["YapilanIs"].HeaderText = "YAPILAN İŞ";
        operatorGrid.Columns["Durum"].HeaderText = "DURUM";
        operatorGrid.Columns["Tarih"].HeaderText = "TARİH";
        operatorGrid.Columns["KayitZamani"].HeaderText = "GÖNDERİM";
        operatorGrid.Columns["Baslangic"].HeaderText = "BAŞLANGIÇ";
        operatorGrid.Columns["Bitis"].HeaderText = "BİTİŞ";
        operatorGrid.Columns["Saat"].HeaderText = "SAAT";
        // Moves the marker column to the far left. With a fill weight of 34 against 120 for Firma
        // and YapilanIs, it takes a narrow share of the width.
        operatorGrid.Columns["Bildirim"].DisplayIndex = 0;
        operatorGrid.Columns["Bildirim"].HeaderText = "";
        operatorGrid.Columns["Bildirim"].FillWeight = 34;
        operatorGrid.Columns["Firma"].FillWeight = 120; operatorGrid.Columns["YapilanIs"].FillWeight = 120;
        // Counters always cover the whole source table, independent of the search text and current
        // mode. Archive counts every row whose Durum is not "Bekliyor", including rejected and
        // transferred ones.
        int pending = source.Rows.Cast<DataRow>().Count(r => Convert.ToString(r["Durum"]) == "Bekliyor");
        int archive = source.Rows.Count - pending;
        // Adds up Saat over pending rows; for example 7.5 and 4 give 11.5, shown with one decimal
        // as "11.5 saat" under a culture that uses a dot.
        decimal pendingHours = source.Rows.Cast<DataRow>().Where(r => Convert.ToString(r["Durum"]) == "Bekliyor").Sum(r => Convert.ToDecimal(r["Saat"]));
        pendingButton.Text = "Bekleyenler  " + pending;
        archiveButton.Text = "Arşiv  " + archive;
        // The button for the active mode gets Theme.Dark and the other gets Theme.Accent.
        pendingButton.BackColor = operatorArchive ? Theme.Accent : Theme.Dark;
        archiveButton.BackColor = operatorArchive ? Theme.Dark : Theme.Accent;
        if (operatorWaitingStat != null) operatorWaitingStat.Text = pending.ToString("N0");
        if (operatorArchiveStat != null) operatorArchiveStat.Text = archive.ToString("N0");
        if (operatorHoursStat != null) operatorHoursStat.Text = pendingHours.ToString("N1") + " saat";
        if (operatorEmpty != null)
        {
            // The message distinguishes an empty mode from a search with no hits.
            operatorEmpty.Text = string.IsNullOrWhiteSpace(query) ? (operatorArchive ? "Arşivde henüz bildirim bulunmuyor." : "Onay bekleyen bildirim bulunmuyor.") : "Aramanızla eşleşen bildirim bulunamadı.";
            operatorEmpty.Visible = view.Rows.Count == 0;
            if (operatorEmpty.Visible) operatorEmpty.BringToFront(); else operatorGrid.BringToFront();
        }
    }

    /// <summary>
    /// Maps the grid's current row back to the live DataRow by its "Kimlik" value through
    /// Rows.Find, which needs the table's primary key. Returns null when no row is current or the
    /// key is no longer in the table.
    /// </summary>
    DataRow SelectedSubmission()
    {
        if (operatorGrid.CurrentRow == null) return null;
        return db.Tables["OperatorBildirimleri"].Rows.Find(operatorGrid.CurrentRow.Cells["Kimlik"].Value);
    }

    /// <summary>
    /// Permanently removes the selected submission after a yes/no prompt. Throwing with no
    /// selection relies on the calling menu handler to show the message.
    /// </summary>
    void DeleteSelectedSubmission()
    {
        OfflineLicense.RequireWrite();
        DataRow row = SelectedSubmission(); if (row == null) throw new Exception("Silmek için bir bildirim seçin.");
        string id = Convert.ToString(row["Kimlik"]);
        // The prompt names the submission as operator · machine · date, for example "A B · plate ·
        // 01.02.2025" in dd.MM.yyyy form.
        string name = Convert.ToString(row["OperatorAd"]) + " · " + Convert.ToString(row["Plaka"]) + " · " + Convert.ToDateTime(row["Tarih"]).ToString("dd.MM.yyyy");
        // For a submission in the "Aktarıldı" state, the prompt adds a note. Only the submission
        // row is removed here, not the daily job created from it.
        string warning = Convert.ToString(row["Durum"]) == "Aktarıldı" ? "\n\nBu bildirimin günlük işlere aktarılmış kaydı korunacaktır." : "";
        if (MessageBox.Show(this, name + " bildirimi kalıcı olarak silinsin mi?" + warning, "Bildirimi Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The snapshot is taken before the change and handed to Commit together with it.
        DataSet before = db.Copy();
        // The row is looked up again by the id captured before the prompt. The method stops with
        // an error if the row disappeared while the prompt was open.
        DataRow actual = db.Tables["OperatorBildirimleri"].Rows.Find(id); if (actual == null) throw new Exception("Bildirim eşitleme sırasında kaldırılmış. Listeyi yenileyin.");
        db.Tables["OperatorBildirimleri"].Rows.Remove(actual); Commit(before);
        Audit.Event("Operatör Bildirimi Silindi", name + " · " + id); RefreshSubmissions();
    }

    /// <summary>
    /// Shows the submission's image in a modal viewer with rotate buttons. UserImages.Decode
    /// returning null is the single signal for "no image", covering both an empty field and an
    /// image that can no longer be loaded.
    /// </summary>
    void ShowSubmissionImage()
    {
        DataRow row = SelectedSubmission();
        if (row == null) { MessageBox.Show(this, "Önce bir bildirim seçin.", "Görsel Açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        Image original = UserImages.Decode(Convert.ToString(row["Gorsel"]));
        if (original == null) { MessageBox.Show(this, "Bu bildirime görsel eklenmemiş veya sunucudaki görsel dosyası artık bulunamıyor.", "Görsel Bulunamadı", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // original is disposed when the viewer closes. Rotation changes only this in-memory copy,
        // and the viewer's save menu decodes the stored image again, so rotations do not reach the
        // saved file.
        using (original)
        using (var form = new Form
        {
            Text = "Çalışma Formu · " + row["OperatorAd"] + " · " + Convert.ToDateTime(row["Tarih"]).ToString("dd.MM.yyyy"),
            Size = new Size(900, 760), MinimumSize = new Size(650, 550), StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(35, 35, 38), Icon = Branding.Icon
        })
        {
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(35, 35, 38), Image = original };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Görseli Bilgisayara Kaydet", null, (s, e) => { try { SaveSubmissionImage(); } catch (Exception x) { MessageBox.Show(x.Message, "Görsel Kaydedilemedi"); } });
            picture.ContextMenuStrip = menu;
            var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 52, ColumnCount = 3, RowCount = 1, Padding = new Padding(0), BackColor = Theme.Accent };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            Func<string, Button> makeAction = text => new Button
            {
                Text = text, Dock = DockStyle.Fill, Margin = new Padding(1, 0, 1, 0), BackColor = Theme.Accent, ForeColor = Theme.Contrast,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            var left = makeAction("↶ Sola Döndür"); var right = makeAction("Sağa Döndür ↷"); var close = makeAction("Kapat");
            bottom.Controls.Add(left, 0, 0); bottom.Controls.Add(right, 1, 0); bottom.Controls.Add(close, 2, 0);
            // RotateFlip changes the bitmap in place. Clearing and resetting Image makes the
            // PictureBox redraw with the new dimensions.
            left.Click += (s, e) => { original.RotateFlip(RotateFlipType.Rotate270FlipNone); picture.Image = null; picture.Image = original; };
            right.Click += (s, e) => { original.RotateFlip(RotateFlipType.Rotate90FlipNone); picture.Image = null; picture.Image = original; };
            close.Click += (s, e) => form.Close();
            // ShowDialog blocks until the viewer closes. The picture is then detached from the
            // image before the using blocks dispose original, and the context menu is disposed
            // directly.
            form.Controls.Add(picture); form.Controls.Add(bottom); form.ShowDialog(this); picture.Image = null; menu.Dispose();
        }
    }

    /// <summary>
    /// Exports the selected submission's image as PNG through a save dialog, then audits the chosen
    /// path. Cancelling the dialog writes nothing and logs nothing.
    /// </summary>
    void SaveSubmissionImage()
    {
        DataRow row = SelectedSubmission(); if (row == null) throw new Exception("Önce bir bildirim seçin.");
        using (var image = UserImages.Decode(Convert.ToString(row["Gorsel"]))) {
            if (image == null) throw new Exception("Bu bildirime ait görsel bulunamadı.");
            // The default name joins "Calisma-Formu-", the operator name with spaces turned into
            // hyphens ("A B" becomes "A-B"), a dash, Tarih as yyyyMMdd, and ".png".
            string fileName = "Calisma-Formu-" + Convert.ToString(row["OperatorAd"]).Replace(" ", "-") + "-" + Convert.ToDateTime(row["Tarih"]).ToString("yyyyMMdd") + ".png";
            using (var save = new SaveFileDialog { Filter = "PNG Görseli|*.png", DefaultExt = "png", FileName = fileName })
            if (save.ShowDialog(this) == DialogResult.OK) { image.Save(save.FileName, System.Drawing.Imaging.ImageFormat.Png); Audit.Event("Çalışma Formu Görseli Kaydedildi", "Bildirim: " + row["Kimlik"] + " · " + save.FileName); MessageBox.Show("Çalışma formu görseli bilgisayara kaydedildi.", "Görsel Kaydedildi"); }
        }
    }

    /// <summary>
    /// Opens the pricing dialog for a pending submission and, on confirm, hands the entered values
    /// to TransferNotification. It returns silently with no selection and throws for any status
    /// other than "Bekliyor". The grid is refreshed once the dialog closes, whatever the outcome.
    /// </summary>
    void TransferSubmission()
    {
        OfflineLicense.RequireWrite();
        DataRow row = SelectedSubmission(); if (row == null) return;
        string notificationId = Convert.ToString(row["Kimlik"]);
        if (Convert.ToString(row["Durum"]) != "Bekliyor") throw new Exception("Yalnızca bekleyen bildirim aktarılabilir.");
        // The reported Saat is passed through OperatorWork.Billing to seed the hours box. That
        // value must lie within the box's 0.5–24 range, because NumericUpDown rejects a Value
        // outside Minimum and Maximum.
        decimal hours = OperatorWork.Billing(Convert.ToDecimal(row["Saat"]));
        using (var form = new Form { Text = "Günlük İşlere Aktar", ClientSize = new Size(500, 535), StartPosition = FormStartPosition.CenterParent, Font = Font })
        {
            var gross = new NumericUpDown { Maximum = 1000000000, DecimalPlaces = 2, ThousandsSeparator = true, Location = new Point(25, 55), Width = 445 };
            var paid = new NumericUpDown { Maximum = 1000000000, DecimalPlaces = 2, ThousandsSeparator = true, Location = new Point(25, 125), Width = 445 };
            var vat = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 2, Value = 20, Location = new Point(25, 195), Width = 445 };
            var billedHours = new NumericUpDown { Minimum = 0.5M, Maximum = 24, DecimalPlaces = 1, Increment = 0.5M, Value = hours, Location = new Point(25, 265), Width = 445 };
            var vatTotal = new Label { Location = new Point(25, 305), Size = new Size(445, 42), ForeColor = Theme.Accent, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            var later = new CheckBox { Text = "Daha Sonra Fiyatlandır", AutoSize = true, Location = new Point(25, 357), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            // Gross income is the net amount plus VAT, rounded to two places. 1000 at 20 % gives
            // 1000 × 1.2 = 1200.00, and 1234.56 at 20 % gives 1481.472, which rounds to 1481.47.
            Func<decimal> grossIncome = () => Math.Round(gross.Value * (1 + vat.Value / 100), 2);
            // With "price later" checked, the total reads 0.00 whatever is typed. paid has no
            // handler because it does not enter the total.
            Action updateVat = () => vatTotal.Text = "KDV Dahil Toplam: " + (later.Checked ? "0.00" : grossIncome().ToString("N2")) + " TL";
            // "Price later" disables all four amount inputs. state() also runs once before the
            // dialog opens, so the label and enabled flags start consistent.
            Action state = () => { var enabled = !later.Checked; gross.Enabled = enabled; paid.Enabled = enabled; vat.Enabled = enabled; billedHours.Enabled = enabled; updateVat(); };
            later.CheckedChanged += (s, e) => state();
            gross.ValueChanged += (s, e) => updateVat(); vat.ValueChanged += (s, e) => updateVat();
            NumberEntry.Attach(gross); NumberEntry.Attach(paid); NumberEntry.Attach(vat); NumberEntry.Attach(billedHours);
            form.Controls.AddRange(new Control[] { new Label { Text = "Gelir (KDV hariç) (TL)", Location = new Point(25,25), AutoSize=true }, gross, new Label { Text = "Tahsilat (TL)", Location = new Point(25,95), AutoSize=true }, paid, new Label { Text = "KDV Oranı (%)", Location = new Point(25,165), AutoSize=true }, vat, new Label { Text = "Fiyatlandırılacak Süre (yarım / tam saat)", Location = new Point(25,235), AutoSize=true }, billedHours, vatTotal, later, new Label { Text="Bu seçenek işaretlenirse kayıt Günlük İşler'e aktarılır ve fiyatlandırma bekleyen olarak görünür.", Location=new Point(25,390), Size=new Size(445,45) } });
            var save = Button("Onayla ve Aktar", () =>
            {
                try {
                // When pricing now, the hours are run through OperatorWork.Billing again. If that
                // changes them, the corrected value is written back and announced before the
                // transfer, so the transfer uses the corrected hours.
                if (!later.Checked && OperatorWork.Billing(billedHours.Value) != billedHours.Value) { billedHours.Value = OperatorWork.Billing(billedHours.Value); MessageBox.Show(this, "Fiyatlandırılacak süre " + billedHours.Value + " saat olarak düzeltildi. Yarım-tam saat kuralı uygulandı.", "Operatör Çalışma Süresi Düzeltildi", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                // TransferNotification receives the live controls and the grossIncome delegate and
                // reads the values itself.
                TransferNotification(notificationId, form, gross, paid, vat, billedHours, later, grossIncome);
                decimal paidAmount = later.Checked ? 0 : paid.Value;
                // After the transfer, the submission's IsKimlik is expected to name a row in
                // İşler. The summary is built from that row, and a missing row raises an error.
                var service = db.Tables["İşler"].Rows.Find(row["IsKimlik"]);
                if (service == null) throw new Exception("Oluşturulan günlük iş kaydı okunamadı.");
                string summary = Convert.ToDateTime(service["Tarih"]).ToString("dd.MM.yyyy") + " tarihinde " + OperatorWork.TimeText(row["Baslangic"]) + "-" + OperatorWork.TimeText(row["Bitis"]) + " arasında " + Convert.ToString(service["İş"]);
                // The WhatsApp text includes the collected amount, while the confirmation box
                // below shows only the gross income.
                string body = "İş özeti: " + summary
                    + "\nKDV Oranı: %" + vat.Value
                    + (later.Checked ? "\nFiyat: Daha sonra fiyatlandırılacak" : "\nGelir: " + grossIncome().ToString("N2") + " TL\nTahsilat: " + paidAmount.ToString("N2") + " TL");
                MessageBox.Show(this, "İş günlük çalışmalara aktarıldı.\n\n" + summary + (later.Checked ? "\nFiyat: Daha sonra fiyatlandırılacak" : "\nGelir: " + grossIncome().ToString("N2") + " TL"), "Aktarım Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog is closed before the WhatsApp question. Any exception before this
                // point is caught below and leaves the dialog open with the message shown.
                form.Close();
                if (MessageBox.Show(this, "Müşteriye paylaşmak için WhatsApp açılsın mı?", "WhatsApp Paylaş", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    WhatsAppSubmission(row, body);
                } catch (Exception x) { MessageBox.Show(this, x.Message, "Aktarım Yapılamadı"); }
            });
            save.SetBounds(25, 465, 200, 43);
            var share = Button("WhatsApp Paylaş", () =>
            {
                // Shares the submission without any pricing text, whether or not it has been
                // transferred.
                try { WhatsAppSubmission(row); }
                catch (Exception x) { MessageBox.Show(this, x.Message, "WhatsApp Açılamadı"); }
            });
            share.SetBounds(240, 465, 230, 43); share.BackColor = Color.FromArgb(21,128,61);
            form.Controls.Add(save);
            form.Controls.Add(share);
            // The green colour is assigned again after Theme.Style so it is the last value set on
            // the share button.
            Theme.Style(form); share.BackColor = Color.FromArgb(21,128,61); state(); form.ShowDialog(this);
        }
        RefreshSubmissions();
    }

    /// <summary>
    /// Marks a pending submission "Reddedildi" after a yes/no prompt, returning silently with no
    /// selection. Since its Durum is no longer "Bekliyor", it moves to the archive view on the
    /// refresh that follows.
    /// </summary>
    void RejectSubmission()
    {
        OfflineLicense.RequireWrite();
        DataRow row = SelectedSubmission();
        if (row == null) return;
        if (Convert.ToString(row["Durum"]) != "Bekliyor") throw new Exception("Yalnızca bekleyen bildirim reddedilebilir.");
        if (MessageBox.Show("Seçili bildirim reddedilsin mi?", "Bildirimi Reddet", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        DataSet before = db.Copy(); row["Durum"] = "Reddedildi"; Commit(before);
        Audit.Event("Operatör Bildirimi Reddedildi", "Bildirim: " + row["Kimlik"]);
        RefreshSubmissions();
    }

    /// <summary>
    /// Adds the operator users tab. The title label is added last, so it docks to the top before
    /// the control from OperatorUsersGrid is laid out.
    /// </summary>
    void BuildOperatorUsers()
    {
        var page = new TabPage("Operatör Kullanıcıları") { BackColor = Theme.Bg, Padding = new Padding(18) };
        tabs.TabPages.Add(page);
        page.Controls.Add(OperatorUsersGrid());
        page.Controls.Add(new Label { Text = "Operatör Kullanıcıları", Dock = DockStyle.Top, Height = 58, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Theme.Ink });
    }
}
