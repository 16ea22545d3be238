/*
 * Handles adding and editing records in the main form, and committing and saving them. Edit builds
 * a two-column dialog from the named table's columns. Each visible column gets an input stored in
 * a dictionary keyed by column name, and the save, pricing, VAT and autofill helpers read that
 * dictionary. Commit compares the data set with a snapshot taken before the change. It stamps
 * update times and logs deletions, then writes the file with an audit entry. If any step fails, it
 * restores the snapshot. Reload rebuilds the machine filter and refreshes every view after a
 * commit or rollback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Opens the editor for table name; row is null for a new record. preset picks the initial
    /// plate for a new job or expense. presetCustomerId, when set, fixes the customer and disables
    /// the customer box.
    /// </summary>
    void Edit(string name, DataRow row, string preset = null, string presetCustomerId = null)
    {
        OfflineLicense.RequireWrite();
        // For jobs, accounts are migrated first. The preset customer id must still exist after
        // that, otherwise the dialog aborts with an exception instead of opening.
        if (name == "İşler") { Accounts.Migrate(db); if (!string.IsNullOrWhiteSpace(presetCustomerId) && db.Tables["Cariler"].Rows.Find(presetCustomerId) == null) throw new Exception("Müşteri kaydı eşitleme sırasında değişti. Cari Hesap listesini yenileyip yeniden deneyin."); }
        // A new record needs at least one machine whose Aktif is not false; a DBNull Aktif counts
        // as active. An existing row only needs some machine to exist. This also makes sure the
        // plate list below has an item 0 for new records.
        if (name != "Makineler" && !db.Tables["Makineler"].Rows.Cast<DataRow>().Any(m => row != null || !false.Equals(m["Aktif"]))) { MessageBox.Show("Önce Makineler sekmesinden bir makine ekleyin."); return; }
        // Machines are keyed by plate and every other table by Kimlik. SaveRecord gets this key
        // captured before any edits.
        string rowKey = row == null ? null : name == "Makineler" ? Convert.ToString(row["Plaka"]) : Convert.ToString(row["Kimlik"]);
        using (Form f = new Form { Text = (row == null ? "Yeni kayıt • " : "Düzenle • ") + name, Width = 600, Height = name == "Makineler" ? 540 : 820, StartPosition = FormStartPosition.CenterParent, Font=Font, BackColor=Theme.Bg, MinimizeBox=false, MaximizeBox=false }) {
        // Column one holds labels at a fixed 130 px and column two holds inputs. Every block below
        // therefore adds controls in label/input pairs, using an empty Label when there is no
        // caption.
        TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(18) }; p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); f.Controls.Add(p);
        var inputs = new Dictionary<string, Control>(); Action calculate = null, fill = null, deleteRow = null; CheckBox automaticPricing = null; Label pricingHint = null;
        var columns = db.Tables[name].Columns.Cast<DataColumn>().ToList();
        if (name == "İşler" && Preferences.AdvancedFleet) {
            DataColumn price = columns.FirstOrDefault(x => x.ColumnName == "Birim Fiyat");
            int quantity = columns.FindIndex(x => x.ColumnName == "Saat");
            // Birim Fiyat is removed and reinserted at the index just after where Saat was found,
            // so price follows quantity in the advanced layout.
            if (price != null && quantity >= 0) { columns.Remove(price); columns.Insert(quantity + 1, price); }
        }
        foreach (DataColumn col in columns)
        {
            // These columns are internal or have their own editors further down (VAT, image,
            // pricing flag), so they get no generic input.
            if (col.ColumnName == "Kimlik" || col.ColumnName == "CariKimlik" || col.ColumnName == "Gorsel" || col.ColumnName == "FiyatDurumu" || col.ColumnName == "Fiyat Otomatik" || col.ColumnName == "KDV Oranı" || col.ColumnName == "Kayıt Zamanı" || col.ColumnName == "Güncelleme Zamanı" || col.ColumnName == "Aktif" || col.ColumnName == "ArşivTarihi") continue;
            if (name == "İşler" && Preferences.AdvancedFleet && ((col.ColumnName == "İş" && !Preferences.JobFieldWork) || (col.ColumnName == "Operatör" && !Preferences.JobFieldOperator) || (col.ColumnName == "Şantiye" && !Preferences.JobFieldSite))) continue;
            if (!Preferences.AdvancedFleet && ((name == "Makineler" && (col.ColumnName == "Araç Türü" || col.ColumnName == "Saatlik Bedel" || col.ColumnName == "Fiyat Birimi")) || (name == "İşler" && (col.ColumnName == "Birim Fiyat" || col.ColumnName == "Birim" || col.ColumnName.StartsWith("Fatura")))))
                continue;
            Control c;
            // Only the four listed invoice states are allowed; an unknown stored value falls back
            // to "Belirtilmedi".
            if (name == "İşler" && col.ColumnName == "Fatura Durumu") { var state = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; state.Items.AddRange(new object[] { "Belirtilmedi", "Fatura bekliyor", "Faturalandı", "Fatura gerekmiyor" }); state.SelectedItem = row == null ? "Belirtilmedi" : Convert.ToString(row[col]); if (state.SelectedIndex < 0) state.SelectedItem = "Belirtilmedi"; c = state; }
            else if (col.DataType == typeof(DateTime)) { DateTime value = row != null && !row.IsNull(col) ? Convert.ToDateTime(row[col]) : DateTime.Today; if (value < DateTimePicker.MinimumDateTime || value > DateTimePicker.MaximumDateTime) value = DateTime.Today; c = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = value }; }
            else if (col.DataType == typeof(decimal) || col.DataType == typeof(int)) { decimal value = row != null && !row.IsNull(col) ? Convert.ToDecimal(row[col], System.Globalization.CultureInfo.InvariantCulture) : 0; if (name == "İşler" && col.ColumnName == "Tahsilat") c = new TextBox { Text = NumberEntry.MoneyText(value), MaxLength = 24 }; else c = new NumericUpDown { Maximum = 1000000000, DecimalPlaces = col.DataType == typeof(int) ? 0 : 2, Increment = col.DataType == typeof(int) ? 1 : 0.01M, ThousandsSeparator = true, Value = Math.Max(0, Math.Min(1000000000, value)) }; }
            else if (col.ColumnName == "Plaka" && name != "Makineler")
            { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; foreach (DataRow r in db.Tables["Makineler"].Rows) if (!false.Equals(r["Aktif"]) || row != null && Equals(r["Plaka"], row[col])) combo.Items.Add(r["Plaka"]); combo.SelectedItem = row == null ? preset == null ? combo.Items[0] : preset : row[col]; c = combo; }
            else if (col.ColumnName == "Müşteri")
            { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }; foreach (DataRow r in db.Tables["Cariler"].Rows) if ((bool)r["Aktif"]) combo.Items.Add(r["Müşteri"]); combo.Text = row == null ? "" : (string)row[col]; if (row == null && !string.IsNullOrWhiteSpace(presetCustomerId)) { DataRow presetCustomer=db.Tables["Cariler"].Rows.Find(presetCustomerId); if(presetCustomer!=null) { combo.Text=Convert.ToString(presetCustomer["Müşteri"]); combo.Enabled=false; } } c = combo; }
            else if (col.ColumnName == "Tür") { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; combo.Items.AddRange(new object[] { "Yakıt", "Bakım", "Tamir", "Operatör ücreti", "Sigorta", "Nakliye", "Diğer" }); combo.SelectedItem = row == null ? "Yakıt" : row[col]; c = combo; }
            else if (Preferences.AdvancedFleet && ((name == "Makineler" && col.ColumnName == "Fiyat Birimi") || (name == "İşler" && col.ColumnName == "Birim"))) { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; combo.Items.AddRange(new object[] { "Saat", "Gün", "Hafta", "Ay", "Yıl", "Adet", "Kilometre", "Kilogram", "Ton" }); combo.SelectedItem = row == null ? "Saat" : Convert.ToString(row[col]); if(combo.SelectedIndex < 0) combo.SelectedItem = "Saat"; c = combo; }
            else if (name == "Makineler" && col.ColumnName == "Araç Türü") { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, MaxLength = 80 }; combo.Items.AddRange(new object[] { "Manitou / Teleskopik Yükleyici", "JCB / Kazıcı Yükleyici", "Kepçe", "Ekskavatör", "Kamyon", "Vinç", "Forklift", "Silindir", "Loader", "Diğer" }); combo.Text = row == null ? "Manitou / Teleskopik Yükleyici" : Convert.ToString(row[col]); c = combo; }
            else if (name == "Makineler" && col.ColumnName == "Model") { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, MaxLength = 120 }; combo.Items.AddRange(ModelCatalog.Names); combo.Text = row == null ? "" : Convert.ToString(row[col]); c = combo; }
            else c = new TextBox { Text = row == null ? "" : Convert.ToString(row[col]), MaxLength = 250 };
            // Gelir is shown without VAT when a rate is stored. For example, 1200 at rate 20 shows
            // 1200 / 1.20 = 1000.00.
            if (col.ColumnName == "Gelir" && name == "İşler" && row != null && db.Tables["İşler"].Columns.Contains("KDV Oranı")) { decimal rate = row.IsNull("KDV Oranı") ? 0 : Convert.ToDecimal(row["KDV Oranı"]); if (rate > 0) ((NumericUpDown)c).Value = decimal.Round((decimal)row[col] / (1 + rate / 100M), 2); }
            // Hours (quantity) use one decimal place and step by 0.5.
            if (col.ColumnName == "Saat" && c is NumericUpDown) { var n = (NumericUpDown)c; n.DecimalPlaces = 1; n.Increment = .5M; }
            if (col.ColumnName == "Saatlik Bedel" || col.ColumnName == "Birim Fiyat") ((NumericUpDown)c).Increment = 50;
            BusinessText.Attach(c);
            // Control names derive from the column ordinal, so they stay stable across column
            // reordering.
            c.Dock = DockStyle.Top; c.Margin = new Padding(3, 6, 3, 6); inputs[col.ColumnName] = c; c.Name = "gfield" + col.Ordinal;
            // The label depends on the mode: advanced jobs relabel Plaka with the configured
            // machine label and Saat as Miktar, and Gelir is always marked as excluding VAT.
            string label = Preferences.AdvancedFleet && name == "İşler" && col.ColumnName == "Plaka" ? Preferences.JobMachineLabel : name == "İşler" && col.ColumnName == "Gelir" ? "Gelir (KDV hariç) (TL)" : Preferences.AdvancedFleet && name == "İşler" && col.ColumnName == "Saat" ? "Miktar" : Preferences.AdvancedFleet && name == "Makineler" && col.ColumnName == "Saatlik Bedel" ? "Birim Bedel (TL)" : col.ColumnName + (col.ColumnName == "Tutar" || col.ColumnName == "Tahsilat" ? " (TL)" : "");
            p.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 9, 0, 0) });
            p.Controls.Add(c);
            // The VAT editor sits right after Gelir. It appears in simple mode, or in advanced
            // mode when the VAT field is enabled.
            if (col.ColumnName == "Gelir" && name == "İşler" && (!Preferences.AdvancedFleet || Preferences.JobFieldVat)) {
                ComboBox vat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Top, Margin = new Padding(3, 6, 3, 6), MaxLength = 6 };
                vat.Items.AddRange(new object[] { "%0", "%1", "%10", "%20" });
                decimal rate = row != null && !row.IsNull("KDV Oranı") ? Convert.ToDecimal(row["KDV Oranı"]) : 0;
                // The stored rate is formatted as a whole percent, so 20 selects "%20". A rate not
                // in the list, such as 18, ends up as "%0".
                vat.SelectedItem = "%" + rate.ToString("N0"); if (vat.SelectedIndex < 0) vat.SelectedItem = "%0";
                // This entry is stored under the KDV Oranı key even though that column was skipped
                // in the loop, so the save code finds it there.
                inputs["KDV Oranı"] = vat;
                p.Controls.Add(new Label { Text = "KDV oranı", AutoSize = true, Padding = new Padding(0, 9, 0, 0) });
                p.Controls.Add(vat);
                Label vatTotal = new Label { AutoSize = true, ForeColor = Theme.Accent, Padding = new Padding(0, 7, 0, 0) };
                // The VAT-inclusive total is recomputed from both the rate text and the net Gelir
                // value.
                Action updateVat = delegate { UpdateVatTotal(inputs, vat, vatTotal); };
                vat.TextChanged += delegate(object sender,EventArgs eventArgs) { updateVat(); };
                ((NumericUpDown)inputs["Gelir"]).ValueChanged += delegate(object sender,EventArgs eventArgs) { updateVat(); };
                // Runs once so the total is shown before the user changes anything.
                updateVat();
                p.Controls.Add(new Label { Text = "", AutoSize = true });
                p.Controls.Add(vatTotal);
            }
        }
        ImagePicker machineImage=null;
        if(name=="Makineler") {
          // The image is taken from the Gorsel column; a new machine starts with an empty string.
          machineImage=new ImagePicker { Data=row==null?"":Convert.ToString(row["Gorsel"]), Dock=DockStyle.Top, Name="gimg" };
          ComboBox modelBox=(ComboBox)inputs["Model"];
          // Choosing a catalog model updates the image picker.
          modelBox.SelectedIndexChanged+=delegate { ApplyModelImage(modelBox, machineImage); };
          p.Controls.Add(new Label { Text="Model Görseli", AutoSize=true, Padding=new Padding(0,10,0,0) });
          p.Controls.Add(machineImage);
        }
        if (name == "İşler" && Preferences.AdvancedFleet) {
            // New jobs default to automatic pricing. Existing jobs use their stored Fiyat Otomatik
            // flag, and a missing column or null counts as off.
            automaticPricing = new CheckBox { Text = "Miktar × birim fiyat ile otomatik hesapla", Checked = row == null || (db.Tables["İşler"].Columns.Contains("Fiyat Otomatik") && !row.IsNull("Fiyat Otomatik") && Convert.ToBoolean(row["Fiyat Otomatik"])), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Theme.Accent, Margin = new Padding(3, 10, 3, 10) };
            p.Controls.Add(new Label { Text = "Fiyatlandırma", AutoSize = true, Padding = new Padding(0, 12, 0, 0) }); p.Controls.Add(automaticPricing);
            pricingHint = new Label { AutoSize = true, MaximumSize = new Size(390, 0), Margin = new Padding(3, 0, 3, 8), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            p.Controls.Add(new Label()); p.Controls.Add(pricingHint);
            // calculate is shared with ToggleAutomaticPricing so that toggling also refreshes the
            // hint.
            calculate = delegate { UpdatePricingHint(inputs, automaticPricing, pricingHint); };
            EventHandler recalculate = delegate { calculate(); };
            ((NumericUpDown)inputs["Saat"]).ValueChanged += recalculate; ((NumericUpDown)inputs["Birim Fiyat"]).ValueChanged += recalculate; automaticPricing.CheckedChanged += delegate { ToggleAutomaticPricing(inputs, automaticPricing, calculate); };
            // The unit price is only editable while automatic pricing is on.
            inputs["Birim Fiyat"].Enabled = automaticPricing.Checked;
            calculate();
        }
        ComboBox customerPhone = null;
        if (name == "İşler") {
            customerPhone = new ComboBox { Dock = DockStyle.Top, Margin = new Padding(3, 6, 3, 6), MaxLength = 50, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
            // Suggests every non-blank customer phone once, ignoring case, in sorted order.
            foreach (string phone in db.Tables["Cariler"].Rows.Cast<DataRow>().Select(c => Convert.ToString(c["Telefon"]).Trim()).Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) customerPhone.Items.Add(phone);
            // For an existing job, the phone is taken from the customer linked by CariKimlik, not
            // from the job row.
            if(row != null) { DataRow customer=db.Tables["Cariler"].Rows.Find(Convert.ToString(row["CariKimlik"])); if(customer!=null) customerPhone.Text=Convert.ToString(customer["Telefon"]); }
            p.Controls.Add(new Label { Text = "Müşteri telefonu", AutoSize = true, Padding = new Padding(0, 9, 0, 0) }); p.Controls.Add(customerPhone);
            p.Controls.Add(new Label()); p.Controls.Add(new Label { Text="Numara otomatik atanmaz. Yazdıkça daha önce kullanılan numaralar önerilir; yeni bir numarayı da elle girebilirsiniz.", AutoSize=true, MaximumSize=new Size(390,0), ForeColor=Theme.Muted, Margin=new Padding(3,0,3,8) });
        }
        if (name == "İşler") {
            // automaticPricing is null here when advanced fleet mode is off.
            fill = delegate { FillFromMachine(inputs, automaticPricing, row); };
            EventHandler selectionChanged = delegate { fill(); };
            ((ComboBox)inputs["Plaka"]).SelectedIndexChanged += selectionChanged;
            ((ComboBox)inputs["Müşteri"]).SelectedIndexChanged += selectionChanged;
            ((ComboBox)inputs["Müşteri"]).TextChanged += selectionChanged;
            // Autofill runs right away only for new jobs, so opening an existing job does not
            // overwrite its stored values.
            if (row == null) fill();
        }
        if (name == "İşler") {
            Label note = new Label { Text = "Cari Hesap bölümünde girilen tahsilatları burada tekrar eklemeyin.", AutoSize = true, Margin = new Padding(3, 8, 3, 8) };
            p.Controls.Add(note); p.SetColumnSpan(note, 2);
        }
        // SaveRecord receives every piece of dialog state, including the original key and row, the
        // pricing flag, the image and the phone.
        Button save = Button("Kaydet", delegate { SaveRecord(name, rowKey, row, f, inputs, automaticPricing, machineImage, customerPhone); });
        save.Name = "save"; p.Controls.Add(new Label()); p.Controls.Add(save); Button delete = null;
        // Deletion is offered only when editing an existing machine.
        if (name == "Makineler" && row != null) { deleteRow = delegate { DeleteMachineAndClose(row, f); }; delete = Button("Makineyi Sil", deleteRow); p.Controls.Add(new Label()); p.Controls.Add(delete); }
        // The delete colors are set after Theme.Style so the theme does not override them.
        Theme.Style(f); if(delete != null) { delete.BackColor = Color.Firebrick; delete.ForeColor = Color.White; }
        ShowWorkspace(f);
        }
    }
    /// <summary>
    /// snapshot is the data set as it was before the change. Audit.Diff uses it for the log detail,
    /// and the catch block uses it to restore.
    /// </summary>
    void Commit(DataSet snapshot)
    {
        try {
            OfflineLicense.RequireWrite();
            // Deletions are recorded first so that the Silinenler rows are part of the saved file
            // and the diff.
            TrackDeletions(snapshot);
            TrackUpdates(snapshot);
            Save(Audit.Diff(snapshot, db));
        } catch { db.Clear(); db.Merge(snapshot); Reload(); throw; }
        Reload();
    }
    /// <summary>
    /// Stamps Güncelleme Zamanı on rows that are new or differ from the snapshot in any other
    /// column.
    /// </summary>
    void TrackUpdates(DataSet snapshot)
    {
        // Without a snapshot, there is nothing to compare against.
        if (snapshot == null) return;
        // A single UTC time is shared by every row changed in this commit.
        DateTime now = DateTime.UtcNow;
        foreach (string table in new[] { "Makineler", "İşler", "Giderler", "Cariler", "CariHareketler", "OperatorBildirimleri", "OperatorGiderBildirimleri", "Teklifler", "TeklifKalemleri" })
        {
            if (!snapshot.Tables.Contains(table) || !db.Tables.Contains(table)) continue;
            DataTable before = snapshot.Tables[table], current = db.Tables[table];
            // Tables without the timestamp column are skipped.
            if (!current.Columns.Contains("Güncelleme Zamanı")) continue;
            foreach (DataRow r in current.Rows)
            {
                // Rows are matched on the first primary key column only; a missing match means the
                // row was added.
                DataRow old = before.Rows.Find(r[current.PrimaryKey[0]]);
                // The timestamp column itself is excluded, otherwise an earlier stamp would always
                // count as a change. DBNull equals DBNull here, so two nulls are unchanged.
                bool changed = old == null || current.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Güncelleme Zamanı").Any(c => !Equals(old[c.ColumnName], r[c]));
                if (changed) r["Güncelleme Zamanı"] = now;
            }
        }
    }
    /// <summary>
    /// Records in Silinenler each snapshot key that no longer exists in the current table.
    /// </summary>
    void TrackDeletions(DataSet snapshot)
    {
        // Nothing is tracked without a snapshot or when the data set has no Silinenler table.
        if (snapshot == null || !db.Tables.Contains("Silinenler")) return;
        DataTable deletions = db.Tables["Silinenler"];
        foreach (string table in new[] { "İşler", "Giderler", "CariHareketler", "OperatorBildirimleri", "OperatorGiderBildirimleri", "Cariler", "Makineler", "Teklifler", "TeklifKalemleri" })
        {
            if (!snapshot.Tables.Contains(table) || !db.Tables.Contains(table)) continue;
            DataTable before = snapshot.Tables[table], current = db.Tables[table];
            foreach (DataRow r in before.Rows)
            {
                string key = Convert.ToString(r[before.PrimaryKey[0]]);
                // Blank keys, keys still present, and keys already logged in Silinenler are
                // skipped. Because the lookup is by key alone, a key logged from any table is not
                // added again.
                if (string.IsNullOrWhiteSpace(key) || current.Rows.Find(key) != null || deletions.Rows.Find(key) != null) continue;
                // Stores the key, the source table name and the local deletion time.
                deletions.Rows.Add(key, table, DateTime.Now);
            }
        }
    }
    /// <summary>
    /// The default detail text applies when no diff is given, as for a first save or migration.
    /// </summary>
    void Save(string detail = "İlk kayıt / veri geçişi")
    {
        // The data set is written with its schema through Audit.Write, which gets the target path
        // and a callback that writes to the file it supplies.
        Audit.Write(path, tmp => db.WriteXml(tmp, XmlWriteMode.WriteSchema), "Veri Kaydı", detail);
        // The saved file is queued for the online sync push after it has been written.
        OnlineLiveSync.QueuePush(path);
    }
    void Reload()
    {
        // The current filter choice is kept so it can be restored once the list is rebuilt.
        object selected = plate.SelectedItem;
        plate.Items.Clear();
        plate.Items.Add("Tüm makineler");
        // All machines are listed, including inactive ones, after the "Tüm makineler" entry.
        foreach (DataRow r in db.Tables["Makineler"].Rows) plate.Items.Add(r["Plaka"]);
        plate.SelectedItem = selected;
        // If the previous plate no longer exists, the filter falls back to "Tüm makineler".
        if (plate.SelectedIndex < 0) plate.SelectedIndex = 0;
        // The views are refreshed only after the filter is set, since they may depend on the
        // selected plate.
        FilterPeriodViews();
        RefreshReport();
        RefreshFleet();
        RefreshAccounts();
        RefreshSections();
        UpdateNav();
    }
}
