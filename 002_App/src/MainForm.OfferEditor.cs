/*
 * Builds the editor dialog for a price offer or proforma, plus the actions on a saved document:
 * delete, render, save as PDF or PNG, share through WhatsApp and print. EditOffer fills its
 * controls from an existing row or from company defaults and binds the line-item table to a grid.
 * It recomputes the subtotal, VAT and grand total on every edit, checks the input on save, and
 * hands the controls to a scope object whose Save call writes the document. RenderOffer is the
 * shared drawing path for PDF, image and WhatsApp output, and each caller disposes the bitmaps it
 * gets back. PrintOffer instead drives a PrintDocument through event handlers on a scope object,
 * and its preview exposes the other output actions.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
internal partial class MainForm
{
    void EditOffer(string type, DataRow existing)
    {
        // Runs before the company settings are loaded or any control is built.
        OfflineLicense.RequireWrite();
        // An empty id marks a new document. The same value is written into the parent-id field of
        // every line row added below.
        string editingId = existing == null ? "" : Convert.ToString(existing["Kimlik"]);
        var settings = CompanyDocumentSettings.Load(CompanySettingsPath);
        // The dialog title reads "... Hazırla" for a new document and "... Düzelt" when editing.
        Form f = new Form
        {
            Text = existing == null ? type + " Hazırla" : type + " Düzelt",
            ClientSize = new Size(1050, 850),
            MinimumSize = new Size(640, 460),
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 10F),
            BackColor = Color.FromArgb(249, 246, 247),
            Icon = Branding.Icon
        };
        // The dialog and everything on it are disposed when this block ends, which is after
        // ShowWorkspace returns.
        using (f)
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 74,
                BackColor = Theme.Accent,
                Tag = "brand",
                Padding = new Padding(28, 12, 28, 10)
            };
            // Upper-casing with the tr-TR culture keeps Turkish dotted and dotless i correct in
            // the title, for example "i" becomes "İ".
            header.Controls.Add(new Label
            {
                Text = existing == null
                    ? type.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " OLUŞTUR"
                    : type.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " DÜZENLE",
                Dock = DockStyle.Top,
                Height = 32,
                Font = new Font("Segoe UI", 17F, FontStyle.Bold),
                ForeColor = Color.White,
                Tag = "brand"
            });
            header.Controls.Add(new Label
            {
                Text = "Belge ve müşteri bilgilerini girin, kalemleri ekleyin; toplamlar otomatik hesaplanır.",
                Dock = DockStyle.Bottom,
                Height = 22,
                ForeColor = Color.FromArgb(255, 225, 229),
                Tag = "brand"
            });

            // A new document gets a prefix chosen by type followed by a minute-resolution
            // timestamp. Two documents started in the same minute therefore get the same default
            // number.
            var no = new TextBox { Text = existing == null ? (type == "Proforma" ? "PRF-" : "TKL-") + DateTime.Now.ToString("yyyyMMdd-HHmm") : Convert.ToString(existing["Numara"]) };
            var date = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = OfferDate(existing, "Tarih", DateTime.Today) };
            // The default validity date is the document date plus the configured number of
            // validity days. A saved date that lies outside the picker's supported range is
            // replaced by that default, because assigning it to Value would throw.
            var savedValidDate = OfferDate(existing, "Geçerlilik Tarihi", date.Value.AddDays(settings.ValidityDays));
            if (savedValidDate < DateTimePicker.MinimumDateTime || savedValidDate > DateTimePicker.MaximumDateTime)
                savedValidDate = date.Value.AddDays(settings.ValidityDays);
            var valid = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = savedValidDate };
            // NumericUpDown throws when Value falls outside Minimum (0) to Maximum (100), so a
            // stored rate outside that range falls back to 20.
            var savedVat = OfferDecimal(existing, "KDV Oranı", 20);
            if (savedVat < 0 || savedVat > 100) savedVat = 20;
            var vat = new NumericUpDown { Maximum = 100, DecimalPlaces = 2, Value = savedVat, ThousandsSeparator = true };
            var customer = new TextBox { Text = existing == null ? "" : Convert.ToString(existing["Müşteri"]) };
            var phone = new TextBox { Text = existing == null ? "" : Convert.ToString(existing["Telefon"]) };
            var email = new TextBox { Text = existing == null ? "" : Convert.ToString(existing["Müşteri E-posta"]) };
            var payment = new TextBox { Text = existing == null ? settings.Payment : Convert.ToString(existing["Ödeme Koşulu"]) };
            var address = new TextBox { Text = existing == null ? "" : Convert.ToString(existing["Müşteri Adresi"]), Multiline = true, ScrollBars = ScrollBars.Vertical };
            var notes = new TextBox { Text = existing == null ? "" : Convert.ToString(existing["Notlar"]), Multiline = true, ScrollBars = ScrollBars.Vertical };
            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(249, 246, 247) };
            var page = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(249, 246, 247),
                Padding = new Padding(0, 18, 0, 10),
                Location = new Point(24, 0)
            };
            body.Controls.Add(page);
            // Wraps a control with a bold caption. The label is added after the control, so
            // WinForms docks it first at the top and the control takes the space below it. This
            // ordering is why Controls[0] is the control and Controls[1] is the label. A nonzero
            // min makes the control fill the panel, for multi-line fields. Otherwise it docks to
            // the top, and a NumericUpDown gets a fixed height of 38.
            Control field(string text, Control c, int min = 0)
            {
                var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, min == 0 ? 0 : 4, 0, 8) };
                var l = new Label { Text = text, Dock = DockStyle.Top, Height = 28, ForeColor = Theme.MutedInk, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
                if (min > 0) c.Dock = DockStyle.Fill;
                else { c.Dock = DockStyle.Top; if (c is NumericUpDown) c.Height = 38; }
                p.Controls.Add(c); p.Controls.Add(l); return p;
            }
            // tints records control and colour pairs. After theming and whitening, the recorded
            // colour is reapplied to each control as its ForeColor.
            var tints = new System.Collections.Generic.List<Tuple<Control, Color>>();
            var cards = new System.Collections.Generic.List<SettingsCard>();
            var editor = new OfferEditorScope { editingId = editingId, owner = this, type = type };
            // All the editor controls and collections are handed to one scope object. Its AddCard,
            // RemoveItem, Save and WhitenChildren methods are called later and work on these same
            // instances.
            var form = new OfferFormScope { dialog = new OfferDialogScope { editor = editor, f = f }, editor = editor, no = no, date = date, valid = valid, vat = vat, customer = customer, phone = phone, email = email, payment = payment, address = address, notes = notes, body = body, page = page, tints = tints, cards = cards };
            Func<string, string, int, SettingsCard> section = form.AddCard;
            // Card fields are field() wrappers set to fill their table cell on a white background.
            // The wrapper and its label are recorded in tints so their colours survive the later
            // theming pass.
            Func<string, Control, int, Control> cardField = (text, c, min) =>
            {
                var outer = field(text, c, min);
                outer.Dock = DockStyle.Fill;
                outer.Margin = new Padding(0);
                outer.BackColor = Color.White;
                tints.Add(Tuple.Create(outer, outer.BackColor));
                tints.Add(Tuple.Create((Control)outer.Controls[1], ((Label)outer.Controls[1]).ForeColor));
                return outer;
            };
            var belge = section("Belge bilgileri", "", 124);
            var belgeGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            // The four percentages add up to 100. The number field gets the widest column and the
            // other three share the rest equally.
            foreach (float pct in new[] { 34F, 22F, 22F, 22F }) belgeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, pct));
            belgeGrid.Controls.Add(cardField(type == "Proforma" ? "Proforma No" : "Teklif No", no, 0), 0, 0);
            belgeGrid.Controls.Add(cardField("Belge Tarihi", date, 0), 1, 0);
            belgeGrid.Controls.Add(cardField("Geçerlilik Tarihi", valid, 0), 2, 0);
            belgeGrid.Controls.Add(cardField("KDV Oranı (%)", vat, 0), 3, 0);
            // BringToFront puts the grid at the front of the z-order, so it is docked last and
            // fills only the space left after the card's other docked children.
            belge.Controls.Add(belgeGrid); belgeGrid.BringToFront();
            var customerCard = section("Müşteri", "* işaretli alan zorunludur", 214);
            var customerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
            for (int i = 0; i < 4; i++) customerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // Row one is fixed at 64 px for single-line fields, and row two takes the remaining
            // height for the multi-line address.
            customerGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            customerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var customerControl = cardField("Müşteri / Firma *", customer, 0);
            customerGrid.Controls.Add(customerControl, 0, 0);
            // The customer name spans two of the four 25% columns, so the name, phone and email
            // fields take 50%, 25% and 25%.
            customerGrid.SetColumnSpan(customerControl, 2); customerGrid.Controls.Add(cardField("Telefon", phone, 0), 2, 0);
            customerGrid.Controls.Add(cardField("E-posta", email, 0), 3, 0);
            var addressControl = cardField("Adres", address, 56);
            customerGrid.Controls.Add(addressControl, 0, 1);
            // The address spans three columns and the payment terms field takes the last one.
            customerGrid.SetColumnSpan(addressControl, 3); customerGrid.Controls.Add(cardField("Ödeme Koşulu", payment, 0), 3, 1);
            customerCard.Controls.Add(customerGrid); customerGrid.BringToFront();
            var items = form.items = OfferItems(existing);
            // An empty document is seeded with one line so the table never opens blank. The values
            // are a fresh GUID id, the document id, sequence 1, an empty description, quantity 1,
            // unit "Adet" and price 0, in the table's column order.
            if (items.Rows.Count == 0) items.Rows.Add(Guid.NewGuid().ToString(), editingId, 1, "", 1M, "Adet", 0M);
            var grid = form.grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                DataSource = items,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowTemplate = { Height = 43 },
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 46,
                EditMode = DataGridViewEditMode.EditOnEnter,
                GridColor = Color.FromArgb(236, 219, 222),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };
            grid.BindingContext = new BindingContext();
            grid.DataSource = null;
            grid.DataSource = items;
            grid.CreateControl(); // Mono rebinds (and drops the column setup below) when the handle is created later.
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.HeaderBg, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Padding = new Padding(8) };
            grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 10F), BackColor = Color.White, ForeColor = Theme.Ink, SelectionBackColor = Color.FromArgb(252, 226, 230), SelectionForeColor = Theme.Ink, Padding = new Padding(8) };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(253, 249, 250);
            // These are internal id, order and timestamp columns. Each one is hidden only if the
            // bound table has it.
            foreach (string hidden in new[] { "Kimlik", "TeklifKimlik", "Sıra", "Güncelleme Zamanı" })
                if (grid.Columns.Contains(hidden)) grid.Columns[hidden].Visible = false;
            if (grid.Columns.Contains("Açıklama"))
            {
                grid.Columns["Açıklama"].HeaderText = "ÜRÜN / HİZMET AÇIKLAMASI";
                grid.Columns["Açıklama"].FillWeight = 240;
            }
            if (grid.Columns.Contains("Miktar"))
            {
                grid.Columns["Miktar"].HeaderText = "MİKTAR";
                grid.Columns["Miktar"].DefaultCellStyle.Format = "N2";
                grid.Columns["Miktar"].FillWeight = 60;
            }
            // The text column for the unit is swapped for a combo column at the same index, bound
            // to the same field, so the user picks from a fixed list.
            if (grid.Columns.Contains("Birim"))
            {
                int unitIndex = grid.Columns["Birim"].Index;
                grid.Columns.Remove("Birim");
                var unit = new DataGridViewComboBoxColumn
                {
                    Name = "Birim",
                    HeaderText = "BİRİM",
                    DataPropertyName = "Birim",
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    FillWeight = 75,
                    DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
                };
                unit.Items.AddRange("Adet", "Saat", "Gün", "Hafta", "Ay", "Yıl", "Kilo", "Ton", "Metre", "Metrekare", "Metreküp", "Litre", "Paket", "Takım");
                grid.Columns.Insert(unitIndex, unit);
            }
            if (grid.Columns.Contains("Birim Fiyat"))
            {
                grid.Columns["Birim Fiyat"].HeaderText = "BİRİM FİYAT (TL)";
                grid.Columns["Birim Fiyat"].DefaultCellStyle.Format = "N2";
                grid.Columns["Birim Fiyat"].FillWeight = 100;
            }
            // A combo cell whose stored value is not in its Items list raises DataError, for
            // example a saved unit that is not in the list above. Turning off ThrowException stops
            // such values from raising exceptions.
            grid.DataError += (s, e) => e.ThrowException = false;
            foreach (string aligned in new[] { "Miktar", "Birim Fiyat" })
                if (grid.Columns.Contains(aligned))
                {
                    grid.Columns[aligned].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    grid.Columns[aligned].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            // The amount column is unbound and read-only. Its value is computed only in
            // CellFormatting, so it must be repainted whenever an input changes.
            var amountColumn = new DataGridViewTextBoxColumn
            {
                Name = "TutarHesap",
                HeaderText = "TUTAR (TL)",
                ReadOnly = true,
                FillWeight = 95,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            amountColumn.DefaultCellStyle.Format = "N2";
            amountColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            amountColumn.DefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            amountColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(amountColumn);
            grid.CurrentCell = null; // else Mono opens the hidden Kimlik cell's editor over the first visible column
            grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                // Computes each line amount as quantity times price, rounded to 2 places with
                // .NET's default to-even rounding. For example, 2.5 × 19.99 = 49.975 becomes
                // 49.98. A field that does not parse counts as 0.
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "TutarHesap")
                {
                    var row = grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
                    decimal miktar = 0;
                    decimal fiyat = 0;
                    if (row != null)
                    {
                        decimal.TryParse(Convert.ToString(row.Row["Miktar"]), out miktar);
                        decimal.TryParse(Convert.ToString(row.Row["Birim Fiyat"]), out fiyat);
                    }
                    e.Value = Math.Round(miktar * fiyat, 2);
                    // Leaving FormattingApplied false lets the column's N2 format still turn the
                    // decimal into display text.
                    e.FormattingApplied = false;
                }
            };
            var itemsCard = section("Kalemler", "", 260);
            // The card returned by AddCard keeps its header panel in Tag. The add and remove
            // buttons are placed there, right-aligned.
            var headerTools = (Panel)itemsCard.Tag;
            var tools = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0) };
            headerTools.Controls.Add(tools);
            var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            gridPanel.Controls.Add(grid); itemsCard.Controls.Add(gridPanel); gridPanel.BringToFront();
            Action sizeItems = () =>
            {
                // Keep around seven rows visible; remaining lines stay inside the table's scroll area.
                itemsCard.Height = 34 + 46 + 7 * 43 + 6;
                page.PerformLayout();
            };
            var notesCard = section("Belgeye özel not", "Boş bırakılırsa Şirket Bilgilerim’deki varsayılan not kullanılır", 150);
            notes.Dock = DockStyle.Fill; notes.Font = new Font("Segoe UI", 10.5F);
            var notesFull = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            notesFull.Controls.Add(notes); notesCard.Controls.Add(notesFull); notesFull.BringToFront();

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 86,
                Padding = new Padding(28, 12, 28, 12)
            };
            // Draws a one-pixel separator along the footer's top edge.
            footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Line))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            var subValue = new Label();
            var vatValue = new Label();
            var grandValue = new Label();
            var subCaption = new Label { Text = "ARA TOPLAM" };
            var vatCaption = new Label { Text = "KDV" };
            var grandCaption = new Label { Text = "GENEL TOPLAM" };
            var totalsFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            // Each total is a box holding a caption and a value label. The value is added last, so
            // it docks first to the right and the caption fills the rest. strong makes the box
            // larger, uses the accent colour and sets white text.
            Action<Label, Label, bool> addTotal = (l, v, strong) =>
            {
                var w = new Panel
                {
                    Width = strong ? 260 : 220,
                    Height = strong ? 52 : 46,
                    Margin = new Padding(8, 0, 8, 0),
                    Padding = new Padding(10, 7, 10, 7),
                    BackColor = strong ? Theme.Accent : Color.White
                };
                w.Paint += (s, e) =>
                {
                    using (var pen = new Pen(strong ? Theme.Accent : Theme.Line))
                        e.Graphics.DrawRectangle(pen, 0, 0, w.Width - 1, w.Height - 1);
                };
                v.Dock = DockStyle.Right;
                v.Width = strong ? 120 : 100;
                v.TextAlign = ContentAlignment.MiddleRight;
                v.Font = new Font("Segoe UI", strong ? 12F : 10F, FontStyle.Bold);
                v.ForeColor = strong ? Color.White : Theme.Ink;
                l.Dock = DockStyle.Fill;
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                l.ForeColor = strong ? Color.FromArgb(255, 218, 226) : Theme.MutedInk;
                w.Controls.Add(l);
                w.Controls.Add(v);
                totalsFlow.Controls.Add(w);
            };
            addTotal(subCaption, subValue, false);
            addTotal(vatCaption, vatValue, false);
            addTotal(grandCaption, grandValue, true);
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            footer.Controls.Add(right);
            footer.Controls.Add(totalsFlow);
            totalsFlow.BringToFront();
            // Rounds each line to 2 places before summing, the same way the amount column rounds,
            // so the visible line amounts add up to the subtotal. VAT is rounded on the sum. For
            // example, 10 × 12.345 = 123.45 at 20% gives VAT 24.69 and a grand total of 148.14.
            Action total = () =>
            {
                decimal s = 0;
                foreach (DataRow row in items.Rows)
                    s += Math.Round(OfferDecimal(row, "Miktar", 0) * OfferDecimal(row, "Birim Fiyat", 0), 2);
                decimal r = Math.Round(s * vat.Value / 100, 2);
                subValue.Text = s.ToString("N2") + " TL";
                vatValue.Text = r.ToString("N2") + " TL";
                grandValue.Text = (s + r).ToString("N2") + " TL";
            };
            // Every edit and every VAT change recomputes the totals. The grid is invalidated so
            // the unbound amount column is formatted again.
            grid.CellValueChanged += delegate { total(); grid.Invalidate(); };
            grid.CellEndEdit += delegate { total(); grid.Invalidate(); };
            vat.ValueChanged += delegate { total(); grid.Invalidate(); };
            // A new line gets sequence Count + 1 and the same defaults as the seeded line. The
            // table height is then reset and the totals recomputed.
            Button add = Button("+  Yeni Kalem", delegate { items.Rows.Add(Guid.NewGuid().ToString(), editingId, items.Rows.Count + 1, "", 1M, "Adet", 0M); sizeItems(); total(); });
            form.total = total;
            Button remove = Button("Seçili Kalemi Sil", delegate { form.RemoveItem(); sizeItems(); });
            add.Tag = "secondary"; remove.Tag = "secondary";
            tools.Controls.Add(add); tools.Controls.Add(remove);
            foreach (Button b in new[] { add, remove }) { b.Margin = new Padding(8, 0, 0, 0); b.Height = 34; }
            // Checks the input in a fixed order: customer, number, date order, then each line's
            // description, quantity, price and unit. The first failure shows a message and
            // returns, so nothing is saved and the dialog stays open.
            Button save = Button(existing == null ? "Belgeyi Kaydet" : "Değişiklikleri Kaydet", delegate
            {
                grid.EndEdit(); grid.BindingContext[items].EndCurrentEdit(); // the row being typed in is still an open edit
                if (string.IsNullOrWhiteSpace(customer.Text)) { MessageBox.Show("Müşteri adını girin."); return; }
                if (string.IsNullOrWhiteSpace(no.Text)) { MessageBox.Show("Teklif veya proforma numarasını girin."); return; }
                if (valid.Value < date.Value) { MessageBox.Show("Geçerlilik tarihi teklif tarihinden önce olamaz."); return; }
                foreach (DataRow row in items.Rows)
                {
                    if (Convert.ToString(row["Açıklama"]).Trim() == "")
                    {
                        MessageBox.Show("Boş kalemleri silin veya her kalem için açıklama yazın.");
                        return;
                    }
                    decimal quantity;
                    decimal price;
                    // The quantity must parse and be strictly positive. The price on the next
                    // check may be zero but not negative.
                    if (!decimal.TryParse(Convert.ToString(row["Miktar"]), out quantity) || quantity <= 0)
                    {
                        MessageBox.Show("Her kalem için geçerli bir miktar girin.");
                        return;
                    }
                    if (!decimal.TryParse(Convert.ToString(row["Birim Fiyat"]), out price) || price < 0)
                    {
                        MessageBox.Show("Her kalem için geçerli bir birim fiyat girin.");
                        return;
                    }
                    foreach (string required in new[] { "Birim" })
                        if (Convert.ToString(row[required]).Trim() == "")
                        {
                            MessageBox.Show("Her kalem için " + required.ToLower() + " bilgisini girin.");
                            return;
                        }
                }
                // An exception from Save is reported with its message and the dialog stays open.
                // Any closing of the dialog after a successful save happens inside the scope.
                try { form.Save(); } catch (Exception x) { MessageBox.Show(x.Message, "Belge kaydedilemedi"); }
            });
            save.MinimumSize = new Size(210, 46);
            Button cancel = Button("Vazgeç", delegate { f.Close(); });
            cancel.Tag = "secondary";
            cancel.MinimumSize = new Size(120, 46);
            right.Controls.Add(save); right.Controls.Add(cancel);
            Action sizePage = () =>
            {
                // 48 is the 24 px left offset of the page plus the same amount on the right. The
                // width never drops below 620, and a narrower body scrolls sideways through
                // AutoScroll. For example, a 1000 px body gives cards 952 px wide.
                int usable = Math.Max(620, body.ClientSize.Width - 48);
                foreach (Control c in page.Controls)
                {
                    c.Width = usable;
                    c.Margin = new Padding(0, 0, 0, 12);
                }
                notes.Margin = new Padding(0);
                page.PerformLayout();
            };
            body.Resize += delegate { sizePage(); };
            // Docking runs in reverse z-order, so the footer and header take their edges first and
            // body, added first, fills what is left.
            f.Controls.Add(body); f.Controls.Add(header); f.Controls.Add(footer);
            Theme.Style(f);
            // Match the document dialog palette with the rest of the app.
            header.BackColor = Theme.Accent;
            foreach (Control headerChild in header.Controls)
                headerChild.ForeColor = headerChild.Font.Size > 15
                    ? Color.White
                    : Color.FromArgb(255, 225, 229);
            // Cards and the footer are forced white after theming. The recorded tints are then
            // reapplied over the result.
            Action<Control> whiten = form.whiten = form.WhitenChildren;
            foreach (SettingsCard outerCard in cards)
            {
                outerCard.BackColor = Color.White;
                whiten(outerCard);
            }
            footer.BackColor = Color.White;
            whiten(footer);
            foreach (var tint in tints) tint.Item1.ForeColor = tint.Item2;
            // Totals and sizes are computed once before showing the dialog, because no change
            // event has fired yet.
            total();
            sizeItems();
            sizePage();
            ShowWorkspace(f);
        }
    }
    void DeleteSelectedOffer()
    {
        // Does nothing without a selection or without a Yes answer.
        DataRow r = SelectedOffer(); if (r == null) return;
        if (MessageBox.Show("Seçili belge silinsin mi?", "Tekliflerim", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // d is a copy of db taken before any row is removed, and it is passed to Commit after the
        // removals.
        var d = db.Copy(); string id = Convert.ToString(r["Kimlik"]);
        // ToArray materialises the matching line rows first, so rows are not removed from the
        // collection while it is still being enumerated.
        foreach (DataRow k in db.Tables["TeklifKalemleri"].Rows.Cast<DataRow>().Where(x => Convert.ToString(x["TeklifKimlik"]) == id).ToArray()) db.Tables["TeklifKalemleri"].Rows.Remove(k);
        db.Tables["Teklifler"].Rows.Remove(r); Commit(d); RefreshOffers();
    }
    System.Collections.Generic.List<Bitmap> RenderOffer(DataRow r)
    {
        DataTable items = OfferItems(r);
        CompanyDocumentSettings settings = CompanyDocumentSettings.Load(CompanySettingsPath);
        var pages = new System.Collections.Generic.List<Bitmap>();
        // One bitmap is produced per page reported by CorporateOfferPage for these line items.
        int pageCount = CorporateOfferPage.PageCount(items);
        float previewScale = 1.5F;
        for (int p = 0; p < pageCount; p++)
        {
            // Render directly from the vector layout at preview resolution. This preserves
            // product-name wrapping and prevents enlarged screenshots of an A4 print page.
            var page = new Bitmap(1240, 1754, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            page.SetResolution(150F, 150F);
            using (var g = Graphics.FromImage(page))
            {
                g.ScaleTransform(previewScale, previewScale);
                CorporateOfferPage.Render(
                    g, new RectangleF(0, 0, 827, 1169), r, items,
                    settings, BrandLogoPath, p);
            }
            // The caller owns the returned bitmaps and must dispose them, as each output method
            // below does in a finally block.
            pages.Add(page);
        }
        return pages;
    }
    string SafeFile(DataRow r)
    {
        // Every invalid file-name character becomes a hyphen. For example, type "Teklif" and
        // number "TKL/5" give "Teklif-TKL-5".
        string t = Convert.ToString(r["Tür"]) + "-" + Convert.ToString(r["Numara"]);
        return string.Join("-", t.Split(System.IO.Path.GetInvalidFileNameChars()));
    }
    void SaveSelectedOfferPdf()
    {
        DataRow r = SelectedOffer();
        if (r == null)
            return;
        // Pages are rendered only after the user confirms a path. Bitmaps are disposed even if
        // writing the PDF throws, and in that case the success message is not shown.
        using (var d = new SaveFileDialog
        {
            Filter = "PDF belgesi|*.pdf",
            FileName = SafeFile(r) + ".pdf"
        })
        {
            if (d.ShowDialog(this) != DialogResult.OK)
                return;
            var pages = RenderOffer(r);
            try
            {
                OfferPdf.Save(d.FileName, pages);
            }
            finally
            {
                foreach (var page in pages)
                    page.Dispose();
            }
            MessageBox.Show("PDF kaydedildi.", "Belge hazır");
        }
    }
    void ShareSelectedOfferWhatsApp()
    {
        DataRow r = SelectedOffer();
        if (r == null)
            return;
        // Windows cannot attach a file to WhatsApp Web through a method that always works.
        // The file is first prepared in an easy-to-find folder, placed on the clipboard,
        // and WhatsApp is opened with the message already written.
        string folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "WelriNor",
            "WhatsApp Paylaşım");
        // CreateDirectory does nothing if the folder already exists. The file name comes from
        // SafeFile, so sharing the same document again targets the same path.
        System.IO.Directory.CreateDirectory(folder);
        string path = System.IO.Path.Combine(folder, SafeFile(r) + ".pdf");
        var pages = RenderOffer(r);
        try
        {
            OfferPdf.Save(path, pages);
        }
        finally
        {
            foreach (var page in pages)
                page.Dispose();
        }
        var files = new System.Collections.Specialized.StringCollection();
        files.Add(path);
        // Places the PDF on the clipboard as a file-drop list, which lets it be pasted into a chat
        // with Ctrl+V.
        Clipboard.SetFileDropList(files);

        // Keeps only the digits and swaps a leading 0 for 90. For example, "0 (532) 123 45 67"
        // becomes "905321234567". The phone parameter is added only when at least 10 digits
        // remain.
        string phone = new string(Convert.ToString(r["Telefon"]).Where(char.IsDigit).ToArray());
        if (phone.StartsWith("0"))
            phone = "90" + phone.Substring(1);
        string text = Uri.EscapeDataString(
            Convert.ToString(r["Tür"]) + " " + Convert.ToString(r["Numara"]) +
            " PDF belgesi");
        string uri = "whatsapp://send?text=" + text +
            (phone.Length >= 10 ? "&phone=" + phone : "");
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch
        {
            Process.Start(new ProcessStartInfo("https://web.whatsapp.com/") { UseShellExecute = true });
        }

        MessageBox.Show(
            "PDF oluşturuldu ve panoya kopyalandı. WhatsApp sohbetinde Ctrl+V tuşlarına basarak belgeyi ekleyin.\n\n" +
            path, "WhatsApp paylaşımı");
    }
    void SaveSelectedOfferImages()
    {
        DataRow r = SelectedOffer();
        if (r == null)
            return;
        using (var d = new SaveFileDialog { Filter = "PNG görsel|*.png", FileName = SafeFile(r) + ".png" })
        {
            if (d.ShowDialog(this) != DialogResult.OK)
                return;
            var pages = RenderOffer(r);
            try
            {
                var folder = System.IO.Path.GetDirectoryName(d.FileName);
                var baseName = System.IO.Path.GetFileNameWithoutExtension(d.FileName);
                // A single page is saved under the chosen name. With several pages, each one gets
                // a "-sayfa-N" suffix and the exact chosen file name is not written. For example,
                // "Teklif-TKL-1.png" with 3 pages becomes "Teklif-TKL-1-sayfa-1.png" to
                // "-sayfa-3.png".
                for (int i = 0; i < pages.Count; i++)
                    pages[i].Save(
                        System.IO.Path.Combine(folder,
                            baseName + (pages.Count > 1 ? "-sayfa-" + (i + 1) : "") + ".png"),
                        System.Drawing.Imaging.ImageFormat.Png);
            }
            finally
            {
                foreach (var page in pages)
                    page.Dispose();
            }
            MessageBox.Show("Belge görseli kaydedildi.", "Belge hazır");
        }
    }
    void PrintSelectedOffer()
    {
        DataRow r = SelectedOffer();
        // Unlike the other output actions, printing tells the user when no document is selected.
        if (r == null) { MessageBox.Show("Önce bir fiyat teklifi veya proforma seçin."); return; }
        PrintOffer(r);
    }
    void PrintOffer(DataRow r)
    {
        // The scope keeps the row, its line items, the settings and the PrintDocument so its event
        // handlers and page-count callback can share them.
        var scope = new OfferPrintScope { owner = this, r = r, items = OfferItems(r), settings = CompanyDocumentSettings.Load(CompanySettingsPath) };
        var doc = scope.doc = new System.Drawing.Printing.PrintDocument();
        doc.DocumentName = Convert.ToString(r["Tür"]) + " " + Convert.ToString(r["Numara"]);
        // A4 in hundredths of an inch with zero margins, so the renderer owns the whole sheet, the
        // same 827 × 1169 area RenderOffer draws into.
        doc.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);
        doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
        doc.BeginPrint += scope.OnBeginPrint;
        doc.PrintPage += scope.OnPrintPage;
        // The extra preview buttons call the selected-offer actions, so they act on the current
        // selection rather than on r.
        ShowPrintPreview("Belge Önizleme · " + doc.DocumentName, doc, scope.GetPageCount, scope.ShowPrintDialog,
            new System.Collections.Generic.List<Tuple<string, Action>>
            {
                Tuple.Create<string, Action>("PDF Kaydet", SaveSelectedOfferPdf),
                Tuple.Create<string, Action>("Resim Kaydet", SaveSelectedOfferImages),
                Tuple.Create<string, Action>("WhatsApp", ShareSelectedOfferWhatsApp)
            }, true);
    }
}
