/*
 * Builds three parts of the main window: a dialog listing inactive machines, each with a button
 * that restores it; a dialog for choosing two active machines to merge; and the offers tab. The
 * offers tab has a grid, a context menu, and helpers that read offer items and compute totals. All
 * of them read and write tables in the shared `db` data set. The offers grid is held in the
 * `offerGrid` field. `BuildOffers` migrates old offer data before the first `RefreshOffers`, and
 * the grid is rebuilt again each time its tab is selected.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    private void ShowMachineArchive()
    {
        // Only rows whose "Aktif" is false are listed, ascending by "Sıra".
        DataRow[] passive = db.Tables["Makineler"].Rows.Cast<DataRow>()
            .Where(r => !(bool)r["Aktif"])
            .OrderBy(r => Convert.ToInt32(r["Sıra"])).ToArray();
        // The window grows with the list but is never shorter than 360 pixels: 0 machines gives
        // max(360, 160) = 360, and 5 machines give 160 + 5 × 64 = 480.
        using (Form f = new Form
        {
            Text = "Makine Arşivi",
            Icon = Branding.Icon,
            ClientSize = new Size(760, Math.Max(360, 160 + passive.Length * 64)),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            BackColor = Theme.Bg
        })
        {
            f.Controls.Add(new Label
            {
                Text = "Makine Arşivi",
                Location = new Point(22, 18),
                AutoSize = true,
                Font = new Font("Segoe UI", 20, FontStyle.Bold)
            });

            Panel body = new Panel
            {
                Location = new Point(20, 62),
                Size = new Size(720, f.ClientSize.Height - 82),
                AutoScroll = true,
                BackColor = Color.White
            };
            // Each item panel is 52 pixels tall and placed 58 pixels below the previous one,
            // leaving a 6-pixel gap; the scrolling body handles overflow.
            int y = 8;
            foreach (DataRow machine in passive)
            {
                Panel item = new Panel
                {
                    Location = new Point(8, y),
                    Size = new Size(684, 52),
                    BackColor = Color.FromArgb(255, 247, 248)
                };
                item.Controls.Add(new Label
                {
                    Text = "#" + machine["Sıra"] + "  " + machine["Plaka"] + " · " + machine["Model"],
                    Location = new Point(12, 15),
                    Size = new Size(460, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                });
                // The delegate captures this iteration's `machine`. C# gives each foreach
                // iteration its own variable, so each button acts on its own row.
                Button activate = Button("Aktife Al", delegate
                {
                    // The restore scope gets the dialog, the row to restore and this form.
                    new MachineRestoreScope { dialog = new ArchivedMachineDialogScope { f = f }, machine = machine, owner = this }.Restore();
                });
                activate.Location = new Point(535, 8);
                activate.Size = new Size(130, 36);
                item.Controls.Add(activate);
                body.Controls.Add(item);
                y += 58;
            }
            // With an empty list, only this placeholder label is shown.
            if (passive.Length == 0)
                body.Controls.Add(new Label
                {
                    Text = "Arşivlenmiş makine bulunmuyor.",
                    Location = new Point(18, 18),
                    AutoSize = true
                });
            f.Controls.Add(body);
            Theme.Style(f);
            // The `using` disposes the dialog once `ShowWorkspace` returns.
            ShowWorkspace(f);
        }
    }

    private void ShowMachineMerge()
    {
        DataRow[] active = db.Tables["Makineler"].Rows.Cast<DataRow>()
            .Where(r => Convert.ToBoolean(r["Aktif"]))
            .OrderBy(r => Convert.ToInt32(r["Sıra"])).ToArray();
        // A merge needs a separate source and target, so fewer than two active machines ends here
        // with a message.
        if (active.Length < 2)
        {
            MessageBox.Show("Birleştirmek için en az iki aktif makine bulunmalı.", "Makine Birleştirme");
            return;
        }
        using (Form f = new Form
        {
            Text = "Kopya Makineleri Birleştir",
            Icon = Branding.Icon,
            ClientSize = new Size(600, 360),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            BackColor = Theme.Bg
        })
        {
            ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(28, 125), Width = 540 };
            ComboBox target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(28, 205), Width = 540 };
            // Both boxes list the machines in the same order as `active`. That array is handed to
            // the merge scope along with the boxes, so a box index lines up with an `active`
            // index.
            foreach (DataRow row in active)
            {
                string label = row["Plaka"] + " · " + row["Model"] + " · " + row["Operatör"];
                source.Items.Add(label);
                target.Items.Add(label);
            }
            source.SelectedIndex = 0;
            // With at least two entries this is always 1, so the two boxes start on different
            // machines.
            target.SelectedIndex = Math.Min(1, target.Items.Count - 1);
            f.Controls.AddRange(new Control[]
            {
                new Label
                {
                    Text = "Kopya Makineleri Birleştir",
                    Location = new Point(26, 20),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 20, FontStyle.Bold)
                },
                new Label
                {
                    Text = "Eski makinenin bütün iş, gider ve bildirim geçmişi yeni makineye taşınır. Eski kart kaldırılır.",
                    Location = new Point(29, 61),
                    Size = new Size(530, 40),
                    ForeColor = Theme.Muted
                },
                new Label
                {
                    Text = "Kaldırılacak eski makine",
                    Location = new Point(28, 104),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                },
                source,
                new Label
                {
                    Text = "Kayıtların taşınacağı yeni makine",
                    Location = new Point(28, 184),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                },
                target
            });
            Button combine = Button("Geçmişi Taşı ve Birleştir", delegate
            {
                OfflineLicense.RequireWrite(); // the merge rewrites operator accounts before its Commit
                new MachineMergeScope { dialog = new MachineMergeDialogScope { f = f }, data = new MachineMergeData { active = active, owner = this }, source = source, target = target }.Merge();
            });
            combine.SetBounds(28, 282, 250, 46);
            f.Controls.Add(combine);
            Theme.Style(f);
            ShowWorkspace(f);
        }
    }

    /// <summary>
    /// Both paths sit in the program's data `folder`.
    /// </summary>
    private string CompanySettingsPath { get { return Path.Combine(folder, "sirket-bilgileri.xml"); } }
    private string BrandLogoPath { get { return Path.Combine(folder, "sirket-logo.png"); } }

    /// <summary>
    /// Returns `fallback` when the row is null, the column is absent or the value is DBNull.
    /// Otherwise the text is parsed first with the current culture and only then with the invariant
    /// culture. A value that parses under the current culture is therefore never reread, and text
    /// that fails both yields `fallback`.
    /// </summary>
    private decimal OfferDecimal(DataRow row, string column, decimal fallback)
    {
        if (row == null || !row.Table.Columns.Contains(column) || row.IsNull(column)) return fallback;
        decimal parsed;
        return decimal.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.CurrentCulture, out parsed)
               || decimal.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)
               ? parsed : fallback;
    }
    /// <summary>
    /// Returns `fallback` for a missing or unparsable value. It also does so for a date outside the
    /// range a DateTimePicker accepts, so the result can be assigned to a picker without throwing.
    /// </summary>
    private DateTime OfferDate(DataRow row, string column, DateTime fallback)
    {
        if (row == null || !row.Table.Columns.Contains(column) || row.IsNull(column)) return fallback;
        DateTime parsed;
        return DateTime.TryParse(Convert.ToString(row[column]), out parsed)
            && parsed >= DateTimePicker.MinimumDateTime && parsed <= DateTimePicker.MaximumDateTime
            ? parsed : fallback;
    }

    /// <summary>
    /// Adds the "Tekliflerim" tab. The context menu, double-click and toolbar all route to the
    /// offer actions, which work on the row returned by `SelectedOffer`.
    /// </summary>
    private void BuildOffers()
    {
        TabPage page = new TabPage("Tekliflerim") { BackColor = Theme.Bg };
        tabs.TabPages.Add(page);
        offerGrid = Grid();
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Düzelt", null, delegate { EditSelectedOffer(); });
        menu.Items.Add("PDF olarak kaydet", null, delegate { SaveSelectedOfferPdf(); });
        menu.Items.Add("PDF'yi WhatsApp'tan Gönder", null, delegate { ShareSelectedOfferWhatsApp(); });
        menu.Items.Add("Resim olarak kaydet", null, delegate { SaveSelectedOfferImages(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sil", null, delegate { DeleteSelectedOffer(); });
        offerGrid.ContextMenuStrip = menu;
        // A right-click first makes the clicked row current, so menu items act on the row under
        // the cursor. `CurrentCell` must be a visible cell because WinForms rejects a hidden one,
        // and `SelectedOffer` reads `CurrentRow` from it.
        offerGrid.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            offerGrid.ClearSelection();
            offerGrid.Rows[e.RowIndex].Selected = true;
            offerGrid.CurrentCell = offerGrid.Rows[e.RowIndex].Cells.Cast<DataGridViewCell>()
                .First(c => c.Visible);
        };
        offerGrid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
        { if (e.RowIndex >= 0) EditSelectedOffer(); };
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(10) };
        bar.Controls.Add(Button("+ Fiyat Teklifi", delegate { EditOffer("Fiyat Teklifi", null); }));
        bar.Controls.Add(Button("+ Proforma Hazırla", delegate { EditOffer("Proforma", null); }));
        bar.Controls.Add(Button("Baskı Önizleme", PrintSelectedOffer));
        page.Controls.Add(offerGrid);
        page.Controls.Add(bar);
        // The grid is rebuilt on every switch to this tab, so totals follow edits made elsewhere.
        tabs.SelectedIndexChanged += delegate { if (tabs.SelectedTab == page) RefreshOffers(); };
        // Migration runs before the first refresh so the totals already include migrated items.
        MigrateOfferItems();
        RefreshOffers();
    }

    /// <summary>
    /// Fills a blank "Birim" with "Adet" on every item row. Any offer with no item rows but a
    /// non-blank "Açıklama" gets one item with a new Guid key, built from the offer's own
    /// "Açıklama", "Miktar" and "Birim Fiyat". Once an offer has items it is skipped, so running
    /// this again adds nothing.
    /// </summary>
    private void MigrateOfferItems()
    {
        DataTable items = db.Tables["TeklifKalemleri"];
        foreach (DataRow row in items.Rows)
            if (row.IsNull("Birim") || string.IsNullOrWhiteSpace(Convert.ToString(row["Birim"])))
                row["Birim"] = "Adet";
        foreach (DataRow offer in db.Tables["Teklifler"].Rows)
        {
            bool has = items.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["TeklifKimlik"]) == Convert.ToString(offer["Kimlik"]));
            if (!has && !string.IsNullOrWhiteSpace(Convert.ToString(offer["Açıklama"])))
                items.Rows.Add(Guid.NewGuid().ToString(), offer["Kimlik"], 1,
                    offer["Açıklama"], offer["Miktar"], "Adet", offer["Birim Fiyat"]);
        }
    }

    /// <summary>
    /// `Clone` copies only the schema, so the result is a detached copy and edits to it leave `db`
    /// untouched. A null offer gives an empty table with the item columns. The rows are ordered by
    /// "Sıra", and blank units default to "Adet" in the copy only.
    /// </summary>
    private DataTable OfferItems(DataRow offer)
    {
        DataTable result = db.Tables["TeklifKalemleri"].Clone();
        if (offer != null)
            foreach (DataRow row in db.Tables["TeklifKalemleri"].Rows.Cast<DataRow>()
                .Where(x => Convert.ToString(x["TeklifKimlik"]) == Convert.ToString(offer["Kimlik"]))
                .OrderBy(x => Convert.ToInt32(x["Sıra"]))) result.ImportRow(row);
        foreach (DataRow row in result.Rows)
            if (row.IsNull("Birim") || string.IsNullOrWhiteSpace(Convert.ToString(row["Birim"]))) row["Birim"] = "Adet";
        return result;
    }

    /// <summary>
    /// Sums quantity × unit price over the items, then adds VAT as a percentage; missing values
    /// count as 0. For items 2 × 100 and 1 × 50 at a "KDV Oranı" of 18, the subtotal is 250 and the
    /// result is 250 × 1.18 = 295.
    /// </summary>
    private decimal OfferTotal(DataRow r)
    {
        decimal sub = OfferItems(r).Rows.Cast<DataRow>()
            .Sum(x => OfferDecimal(x, "Miktar", 0) * OfferDecimal(x, "Birim Fiyat", 0));
        return sub * (1 + OfferDecimal(r, "KDV Oranı", 0) / 100);
    }
    private void RefreshOffers()
    {
        if (offerGrid == null) return;
        DataTable source = db.Tables["Teklifler"];
        // The grid shows a copy so that the added "Toplam" column never enters the stored table.
        DataTable output = source.Clone();
        // Newest "Tarih" first.
        foreach (DataRow row in source.Rows.Cast<DataRow>().OrderByDescending(r => Convert.ToDateTime(r["Tarih"])))
        {
            output.ImportRow(row);
        }
        output.Columns.Add("Toplam", typeof(decimal));
        foreach (DataRow row in output.Rows)
            row["Toplam"] = OfferTotal(source.Rows.Find(row["Kimlik"]));
        offerGrid.DataSource = output;
        // "Kimlik" is only hidden, not removed, because `SelectedOffer` reads it from the current
        // row.
        string[] hidden = { "Kimlik", "Müşteri Adresi", "Müşteri E-posta", "Ödeme Koşulu", "Açıklama", "Miktar",
                            "Birim Fiyat", "Notlar", "Güncelleme Zamanı" };
        foreach (string h in hidden)
            if (offerGrid.Columns.Contains(h)) offerGrid.Columns[h].Visible = false;
        // Every decimal column, including "Toplam", is shown with two decimals.
        foreach (DataGridViewColumn col in offerGrid.Columns)
            if (col.ValueType == typeof(decimal)) col.DefaultCellStyle.Format = "N2";
    }
    /// <summary>
    /// Returns the live row in `db`, not the grid's copy, so edits reach stored data. The result is
    /// null when the grid isn't built or no row is current.
    /// </summary>
    private DataRow SelectedOffer()
    {
        if (offerGrid == null || offerGrid.CurrentRow == null) return null;
        return db.Tables["Teklifler"].Rows.Find(offerGrid.CurrentRow.Cells["Kimlik"].Value);
    }
    private void EditSelectedOffer()
    {
        DataRow r = SelectedOffer();
        // The offer's stored "Tür" is passed as the type, the same argument the toolbar buttons
        // pass when creating a new offer.
        if (r != null) EditOffer(Convert.ToString(r["Tür"]), r);
    }
}
