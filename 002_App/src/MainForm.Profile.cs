/*
 * Builds the modal settings window with profile, management and data-safety tabs, plus a small
 * dialog for choosing which fields the new-job form shows, and a self-test that drives those
 * windows through timers. ShowProfile creates every control and hands each button's action to
 * other MainForm methods. It wires each tab's list to a resize delegate that widens its cards.
 * ValidateProfiles calls Preferences directly, then opens the profile and machine forms while a
 * timer finds their controls by Name ("gfield4", "pass", "save", "gfield2", "gimg"). So those
 * names and the order of calls are part of what the test needs.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Lays the tabs out with fixed pixel positions and keeps the window in a using block, so the
    /// form is disposed when ShowWorkspace returns. Every row's action closes over local variables
    /// declared at the top of the method.
    /// </summary>
    void ShowProfile()
    {
        FlowLayoutPanel manageList;
        FlowLayoutPanel profileList;
        FlowLayoutPanel dataList;
        SettingsCard profileCard;
        SettingsGroup[] manageGroups;
        Control[] dataItems;
        ImagePicker image;
        Action sizeProfile;
        Action sizeGroups;
        Action sizeData;
        TableLayoutPanel fieldPanel;
        TextBox[] fields;
        CheckBox monthlyView;
        CheckBox advancedFleet;
        Label profileStatus;
        SettingsGroup securityGroup;
        SettingsBanner banner = new SettingsBanner();
        using (Form f = new Form {
            Text = "Ayarlar",
            Icon = Branding.Icon,
            ClientSize = new Size(820, 790), MinimumSize = new Size(760, 740),
            StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg
        })
        {
            TabControl tabsControl = new TabControl {
                Dock = DockStyle.Fill,
                Padding = new Point(22, 10),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            TabPage profileTab = new TabPage("Profil ve Görünüm") { BackColor = Theme.Bg, Padding = new Padding(22), AutoScroll = true };
            TabPage manageTab = new TabPage("Yönetim") { BackColor = Theme.Bg, Padding = new Padding(22), AutoScroll = true };
            TabPage dataTab = new TabPage("Veri Güvenliği") { BackColor = Theme.Bg, Padding = new Padding(22) };
            tabsControl.TabPages.AddRange(new TabPage[] { profileTab, manageTab, dataTab });
            // Builds a fixed-size 210x44 left-aligned button with a menu icon index. The cast
            // requires that the Button helper return a RoundedButton; any other type throws
            // InvalidCastException here.
            Func<string,Action,int,Button> makeMenuItem = (text, run, icon) => {
                Button item = Button(text, run);
                item.AutoSize = false;
                item.Size = new Size(210, 44);
                item.TextAlign = ContentAlignment.MiddleLeft;
                item.Padding = new Padding(10, 3, 2, 3);
                ((RoundedButton)item).MenuIcon = icon;
                return item;
            };

            profileList = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Bg
            };
            profileTab.Controls.Add(profileList);
            // The card's height is fixed at 360 and sizeProfile sets it to 360 again, so content
            // placed below that line (for example y 501 or 558) lies outside the card's visible
            // area.
            profileCard = new SettingsCard { Height = 360, Margin = new Padding(0, 0, 0, 16) };
            profileList.Controls.Add(profileCard);
            profileCard.Controls.Add(new Label { Text = "Profil Bilgileri", Location = new Point(24, 20), AutoSize = true,
                Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Theme.Ink });
            profileCard.Controls.Add(new Label { Text = "Hesap bilgileriniz ve giriş ekranında görünen adınız.",
                Location = new Point(26, 54), AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = Theme.Muted });
            image = new ImagePicker { Data = Preferences.Photo, Location = new Point(24, 96), Size = new Size(325, 158) };
            profileCard.Controls.Add(image);
            fieldPanel = new TableLayoutPanel {
                Location = new Point(378, 90), Size = new Size(420, 200), ColumnCount = 2, RowCount = 3,
                BackColor = Color.White
            };
            fieldPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fieldPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Three rows of 66 pixels hold five fields and one hint. Row i/2 and column i%2 place
            // fields 0 to 4 at (0,0), (1,0), (0,1), (1,1) and (0,2), which leaves cell (1,2) for
            // the hint label.
            for (int row = 0; row < 3; row++) fieldPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            string[] labels = { "İsim Soyisim", "Telefon Numarası", "E-posta Adresi", "Kullanıcı Adı", "Mevcut Parola" };
            // The last entry starts empty, so the current password is never pre-filled.
            string[] values = { Preferences.FullName, Preferences.Phone, Preferences.Email, Preferences.Username, "" };
            int[] limits = { 160, 160, 160, 80, 128 };
            fields = new TextBox[5];
            for (int i = 0; i < fields.Length; i++) {
                Panel cell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 0), BackColor = Color.White };
                // Field 0 is named "gfield4", field 4 is named "pass" and fields 1 to 3 become
                // "profile1" to "profile3". ValidateProfiles finds the name field and the password
                // field by these names.
                fields[i] = new TextBox { Text = values[i], Dock = DockStyle.Top, MaxLength = limits[i],
                    UseSystemPasswordChar = i == 4, Font = new Font("Segoe UI", 10), Name = i == 0 ? "gfield4" : i == 4 ? "pass" : "profile" + i };
                // The TextBox is added before the Label, and both are docked Top. Docking
                // processes the later-added control first, so the label ends up above the text
                // box.
                cell.Controls.Add(fields[i]);
                cell.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Top, Height = 24,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Theme.Ink, TextAlign = ContentAlignment.BottomLeft });
                fieldPanel.Controls.Add(cell, i % 2, i / 2);
            }
            fieldPanel.Controls.Add(new Label {
                Text = "Kullanıcı adını değiştirecekseniz mevcut parolanızı da girin.",
                Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 20, 0, 0)
            }, 1, 2);
            profileCard.Controls.Add(fieldPanel);
            // BusinessText.Attach is applied only to the name field.
            BusinessText.Attach(fields[0]);
            monthlyView = new CheckBox {
                Text = "Gelir ve gider özetlerini yalnızca içinde bulunulan ay için göster", Checked = Preferences.MonthlyView,
                AutoSize = true, Location = new Point(28, 501), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Theme.Ink
            };
            // Both checkboxes are created with the saved values but are hidden and never added to
            // a container. They reach SaveProfile only as values; the visible toggles are the rows
            // on the management tab.
            monthlyView.Visible = false;
            advancedFleet = new CheckBox {
                Text = "Gelişmiş Filo Modu", Checked = Preferences.AdvancedFleet,
                AutoSize = true, Location = new Point(28, 558), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Theme.Accent
            };
            advancedFleet.Visible = false;
            profileStatus = new Label {
                AutoSize = false, Location = new Point(606, 305), Size = new Size(420, 26), ForeColor = Color.FromArgb(21, 128, 61),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            profileCard.Controls.Add(profileStatus);
            // The save action receives the same field array, image picker and hidden checkboxes
            // that were built above, so SaveProfile reads them in this order.
            Action profileSaveRun = delegate { SaveProfile(fields, image, monthlyView, advancedFleet, profileStatus); };
            Button profileSave = makeMenuItem("Profili Kaydet", profileSaveRun, 5);
            // Named "save" so the self-test can find this button with Controls.Find and click it.
            profileSave.Name = "save"; profileSave.Location = new Point(378, 296);
            profileCard.Controls.Add(profileSave);

            securityGroup = new SettingsGroup("Güvenlik ve giriş");
            securityGroup.Add(13, "Parola Değiştir", "Programa girişte kullandığınız parolayı değiştirin", () => ChangePassword());
            securityGroup.Add(12, "Giriş Görselini Değiştir", "Giriş ekranında görünen arka plan görselini seçin", () => BackgroundSettings());
            profileList.Controls.Add(securityGroup);
            // Width is the list's client width minus 62, but never below 1080. A client width of
            // 1200 gives 1138, and 800 gives 1080; in the smaller case the list's AutoScroll
            // supplies a horizontal scrollbar.
            sizeProfile = delegate {
                int width = Math.Max(1080, profileList.ClientSize.Width - 62);
                profileCard.Width = width;
                profileCard.Left = 0;
                securityGroup.Width = width;
                securityGroup.Left = 0;
                profileCard.Height = 360;
                securityGroup.Top = profileCard.Height + 16;
            };
            profileList.Resize += delegate { sizeProfile(); };
            // Called once directly, because Resize does not fire until the window is first laid
            // out.
            sizeProfile();

            manageList = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Bg
            };
            manageTab.Controls.Add(manageList);

            SettingsGroup viewGroup = new SettingsGroup("Görünüm");
            // Declared as null first because the advanced-mode lambda below needs this row, while
            // the row is only created further down. It is assigned before the window is shown, so
            // a click always finds it set.
            SettingRow jobFieldsRow = null;
            SettingRow monthlyRow = viewGroup.Add(3, "Aylık Görünüm", "Özet ve raporlarda yalnızca içinde bulunulan ayı göster", delegate { ToggleMonthlyOverview(); });
            monthlyRow.IsToggle = true; monthlyRow.Checked = Preferences.MonthlyView;
            // After the toggle, the job-fields row's visibility follows the saved advanced-fleet
            // preference, and Relayout recomputes the group because a row has been shown or
            // hidden.
            SettingRow advancedRow = viewGroup.Add(0, "Gelişmiş Filo Modu", "Araç türü, fiyat birimi ve miktara göre otomatik fiyatlandırma", delegate { ToggleAdvancedFleetFeatures(); jobFieldsRow.Visible = Preferences.AdvancedFleet; viewGroup.Relayout(); });
            advancedRow.IsToggle = true; advancedRow.Checked = Preferences.AdvancedFleet;
            SettingRow motionRow = null;
            // The lambda refers to motionRow, so the variable is declared beforehand. The guard
            // protects the lambda from being called before the assignment has finished.
            motionRow = viewGroup.Add(10, "Hareketli Menü Arka Planı", "Sol menüde yavaşça süzülen ışık efekti", delegate {
                // Flips the stored flag first, then applies the new value to both the main form
                // and this settings window so the two stay in step.
                Preferences.SaveAnimatedSidebar(!Preferences.AnimatedSidebar);
                Theme.ApplyAnimated(this, Preferences.AnimatedSidebar);
                Theme.ApplyAnimated(f, Preferences.AnimatedSidebar);
                if (motionRow != null) motionRow.Checked = Preferences.AnimatedSidebar;
            });
            motionRow.IsToggle = true; motionRow.Checked = Preferences.AnimatedSidebar;
            jobFieldsRow = viewGroup.Add(13, "İş Kaydı Alanları", "Yeni iş formunda görünecek alanları seçin", EditJobFieldSettings);
            // Hidden unless advanced fleet mode is on. Relayout then sizes the group to the rows
            // that are visible.
            jobFieldsRow.Visible = Preferences.AdvancedFleet;
            viewGroup.Relayout();

            SettingsGroup work = new SettingsGroup("Müşteriler ve ödemeler");
            work.Add(9, "Hatırlatma Mesajı", "WhatsApp ödeme hatırlatmasının metnini düzenleyin", EditReminderTemplate);
            work.Add(14, "IBAN’larım", "Hatırlatmalarda gönderilen resmî ve şahsi hesaplar", EditPaymentDetails);
            work.Add(2, "Pasif Müşteriler", "Listeden çıkarılan müşterileri görün ve geri alın", () => ShowInactiveCustomers());

            SettingsGroup workspace = new SettingsGroup("Şirket ve ekip");
            workspace.Add(5, "Şirket Bilgilerim", "Teklif ve belgelerde görünen firma bilgileri ve logo", EditCompanyInformation);
            workspace.Add(8, "Operatör Kullanıcıları", "Sahadan bildirim gönderen operatör hesapları", ShowOperatorAccounts);
            workspace.Add(6, "İşlem Kayıtları", "Kimin, ne zaman, hangi kaydı değiştirdiğini görün", ShowChangeHistory);

            SettingsGroup system = new SettingsGroup("Sistem");
            SettingRow onlineRow = null;
            // The status text is computed once when the row is built and again after each setup
            // run, so it reflects whether OnlineLiveSync.Ready() holds after the dialog closes.
            onlineRow = system.Add(15, "Online Senkronizasyonu", "Masaüstü program ile online paneli eşitleyin", delegate { SetupOnlineSynchronization(); onlineRow.Value = OnlineLiveSync.Ready() ? "Bağlı" : "Bağlı değil"; });
            onlineRow.Value = OnlineLiveSync.Ready() ? "Bağlı" : "Bağlı değil";
            system.Add(18, "Sürüm Güncelle", "Yeni sürüm olup olmadığını kontrol edin", () => CheckAppUpdate(true)).Value = "v" + DesktopUpdater.CurrentVersion;

            manageGroups = new[] { viewGroup, work, workspace, system };
            foreach (SettingsGroup group in manageGroups) manageList.Controls.Add(group);
            // Uses the same minimum width of 1080 as the profile tab, but subtracts 70 for the
            // scrollbar and margins.
            sizeGroups = delegate {
                int width = Math.Max(1080, manageList.ClientSize.Width - 70);
                viewGroup.Width = width;
                work.Width = workspace.Width = system.Width = width;
                work.Left = workspace.Left = system.Left = 0;
            };
            manageList.Resize += delegate { sizeGroups(); };
            sizeGroups();

            dataList = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Bg
            };
            dataTab.Controls.Add(dataList);
            SettingsGroup backupGroup = new SettingsGroup("Yedekleme");
            backupGroup.Add(6, "Tam Yedek Al", "Tüm kayıtları, ayarları ve operatör hesaplarını tek bir yedek dosyasına kaydedin", () => Backup());
            backupGroup.Add(18, "Yedeği Geri Yükle", "Daha önce aldığınız bir yedek dosyasını geri yükleyin", () => Restore());
            SettingsGroup dangerGroup = new SettingsGroup("Tehlikeli işlem");
            // The reset action receives the settings window f, so ResetAllData can use it as its
            // owner.
            SettingRow resetRow = dangerGroup.Add(17, "Tüm Verileri Sıfırla", "Makine, iş, gider, cari ve operatör kayıtlarını kalıcı olarak siler; geri alınamaz", () => ResetAllData(f));
            resetRow.Danger = true;
            Label backupInfo = new Label {
                Text = "Öneri: Her hafta sonu bir tam yedek alın ve yedek dosyasını bilgisayar dışında (USB bellek, bulut) saklayın.",
                AutoSize = false, Height = 40, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(4, 0, 0, 12)
            };
            dataItems = new Control[] { backupGroup, backupInfo, dangerGroup };
            foreach (Control item in dataItems) dataList.Controls.Add(item);
            sizeData = delegate {
                int width = Math.Max(1080, dataList.ClientSize.Width - 70);
                backupGroup.Width = width;
                dangerGroup.Width = width;
                backupInfo.Width = width;
            };
            dataList.Resize += delegate { sizeData(); };
            sizeData();

            // Theme.Style runs over the whole window after every control has been added. The white
            // colours are set again afterwards so that the card, grid and each grid cell end up
            // white whatever the style assigned.
            f.Controls.Add(tabsControl);
            f.Controls.Add(banner);
            Theme.Style(f);
            profileCard.BackColor = fieldPanel.BackColor = Color.White;
            foreach (Control cell in fieldPanel.Controls) cell.BackColor = Color.White;
            ShowWorkspace(f);
        }
    }

    /// <summary>
    /// Edits the four field-visibility flags and the caption of the vehicle selector, then saves
    /// them all in one SaveJobFields call.
    /// </summary>
    void EditJobFieldSettings()
    {
        using (Form f = new Form { Text = "İş Kaydı Alanları", ClientSize = new Size(520, 430), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Bg })
        {
            Label title = new Label { Text = "Yeni İş Kaydı Alanları", Location = new Point(24, 22), AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
            Label sub = new Label { Text = "Gelişmiş filo modunda formda kullanılacak alanları seçin.", Location = new Point(26, 62), AutoSize = true, ForeColor = Theme.Muted };
            CheckBox work = new CheckBox { Text = "İş alanını göster", Checked = Preferences.JobFieldWork, Location = new Point(28, 108), AutoSize = true };
            CheckBox op = new CheckBox { Text = "Operatör alanını göster", Checked = Preferences.JobFieldOperator, Location = new Point(28, 148), AutoSize = true };
            CheckBox site = new CheckBox { Text = "Şantiye / çalışma yeri alanını göster", Checked = Preferences.JobFieldSite, Location = new Point(28, 188), AutoSize = true };
            CheckBox vat = new CheckBox { Text = "KDV alanını göster", Checked = Preferences.JobFieldVat, Location = new Point(28, 228), AutoSize = true };
            Label why = new Label { Text = "Araç seçim başlığı", Location = new Point(28, 277), AutoSize = true };
            ComboBox machineLabel = new ComboBox { Location = new Point(220, 272), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            machineLabel.Items.AddRange(new object[] { "Makine", "Plaka", "Makine / Plaka" });
            machineLabel.SelectedItem = Preferences.JobMachineLabel;
            // Setting SelectedItem to a value that is not in the list leaves SelectedIndex at -1,
            // so a missing or unknown stored caption falls back to "Makine / Plaka".
            if (machineLabel.SelectedIndex < 0) machineLabel.SelectedItem = "Makine / Plaka";
            Button save = Button("Kaydet", delegate {
                Preferences.SaveJobFields(work.Checked, op.Checked, site.Checked, vat.Checked,
                    machineLabel.SelectedItem == null ? "Makine / Plaka" : machineLabel.SelectedItem.ToString());
                // Refreshes only while the main tab control is on index 3.
                if (tabs.SelectedIndex == 3) Refresh();
                f.Close();
            }); save.Location = new Point(28, 340);
            f.Controls.AddRange(new Control[] { title, sub, work, op, site, vat, why, machineLabel, save });
            Theme.Style(f);
            ShowWorkspace(f);
        }
    }

    /// <summary>
    /// Yields every control below c in depth-first pre-order, so a parent always comes before its
    /// children. For example, a form holding a panel that holds a text box yields the panel, then
    /// the text box. The iterator is lazy, so changing Controls while enumerating affects what
    /// follows.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
    {
        for (int i = 0; i < c.Controls.Count; i++) {
            Control child = c.Controls[i];
            yield return child;
            foreach (Control nested in Descendants(child)) yield return nested;
        }
    }

    static void CapturePreview(Form f, string name)
    {
        // Processes pending messages so that recent changes are painted before the form is drawn
        // into the bitmap.
        Application.DoEvents();
        // The bitmap takes the form's outer size, so the frame is captured along with the client
        // area.
        using (Bitmap bitmap = new Bitmap(f.Width, f.Height)) {
            f.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            bitmap.Save(name);
        }
    }

    /// <summary>
    /// Runs the checks in sequence and throws an Exception whose message names the failing step.
    /// The checks change stored preferences, the profile name and a machine record, and they write
    /// image and text files into the working directory.
    /// </summary>
    public void ValidateProfiles()
    {
        // Encodes a sample image and decodes it again; the result must come back as a 512x512
        // square.
        string sample = UserImages.Encode("Logo.png");
        using (Image image = UserImages.Decode(sample))
            if (image == null || image.Width != 512 || image.Height != 512) throw new Exception("Kare görsel dönüştürme");
        bool wrongAccepted = false;
        // Saving with a new username and a wrong current password must throw. Here a throw counts
        // as success.
        try { Preferences.SaveProfile("yeni", "", "", "", sample, "wrong"); }
        catch { wrongAccepted = true; }
        if (!wrongAccepted) throw new Exception("Kullanıcı adı parola kontrolü");
        Preferences.SaveProfile("demo.test", "Deniz Kaya", "0500 000 00 00", "demo@example.com", sample, "test5678");
        Preferences.Load();
        // After the data is reloaded, the old username must be rejected, the new one accepted, and
        // the name and photo must persist.
        if (Preferences.Verify("demo", "test5678") || !Preferences.Verify("demo.test", "test5678")
            || Preferences.FullName != "Deniz Kaya" || Preferences.Photo != sample) throw new Exception("Profil kalıcılığı ve yeni giriş");
        Preferences.Change("test5678", "yeni5678", "yeni5678");
        Preferences.Load();
        if (!Preferences.Verify("demo.test", "yeni5678")) throw new Exception("Yeni kullanıcı adı ile parola değişimi");
        sidebarUsername.Text = Preferences.Username;
        bool seen = false;
        // A WinForms Timer ticks on the UI thread. Each tick looks for a visible form other than
        // this one that contains "gfield4", fills in the password and the new name, then clicks
        // "save". The check after ShowProfile relies on the settings window being open and the
        // timer ticking before the call returns.
        Timer profileClose = new Timer { Interval = 250 };
        profileClose.Tick += delegate {
            foreach (Form form in Application.OpenForms) {
                if (form == this || !form.Visible) continue;
                TextBox[] texts = form.Controls.Find("gfield4", true).OfType<TextBox>().ToArray();
                if (texts.Length == 0) continue;
                foreach (TextBox text in form.Controls.Find("pass", true).OfType<TextBox>()) text.Text = "test5678";
                // seen is shared with the second timer. Once the first test has set it, it stays
                // true, so the later check of the machine form does not depend on it.
                texts[0].Text = "DENİZ KAYA GÜNCEL"; seen = true;
                form.Controls.Find("save", true).OfType<Button>().First().PerformClick(); return;
            }
        };
        try { profileClose.Start(); ShowProfile(); } finally { profileClose.Dispose(); }
        if (!seen || Preferences.FullName != "DENİZ KAYA GÜNCEL") throw new Exception("Profil formu kayıt");
        Timer machineClose = new Timer { Interval = 250 };
        machineClose.Tick += delegate {
            foreach (Form form in Application.OpenForms) {
                if (form == this || !form.Visible) continue;
                TextBox[] text = form.Controls.Find("gfield2", true).OfType<TextBox>().ToArray(); if (text.Length == 0) continue;
                ImagePicker picker = form.Controls.Find("gimg", true).OfType<ImagePicker>().First();
                picker.Data = sample; text[0].Text = "W200"; seen = true;
                form.Controls.Find("save", true).OfType<Button>().First().PerformClick(); return;
            }
        };
        // Rows.Find needs a primary key on the Makineler table, and the "34 MNT 204" row must
        // exist, or the indexer passed to Edit receives null.
        try { machineClose.Start(); Edit("Makineler", db.Tables["Makineler"].Rows.Find(new object[]{"34 MNT 204"}), null, null); }
        finally { machineClose.Dispose(); }
        // Reads the saved file into a fresh schema with IgnoreSchema, which keeps the Schema()
        // columns and drops any that are not in it. The image column must then still hold the
        // sample.
        DataSet restored = Store.Schema(); restored.ReadXml(path, XmlReadMode.IgnoreSchema);
        if (Convert.ToString(restored.Tables["Makineler"].Rows.Find(new object[]{"34 MNT 204"})["Gorsel"]) != sample) throw new Exception("Görsel XML yedeği kalıcı değil");
        // Positive profit must be the green used for profileStatus, negative must be Firebrick,
        // and zero must be Theme.Ink.
        if (MachineCard.ProfitColor(1) != Color.FromArgb(21, 128, 61) || MachineCard.ProfitColor(-1) != Color.Firebrick || MachineCard.ProfitColor(0) != Theme.Ink) throw new Exception("Kâr zarar renkleri");

        // Copies the live data without the Gorsel column and writes it with its schema, producing
        // a file in an older format for the compatibility check.
        DataSet v18 = db.Copy(); v18.Tables["Makineler"].Columns.Remove("Gorsel");
        string legacy = Path.Combine(folder, "v18-compat-test.xml");
        v18.WriteXml(legacy, XmlWriteMode.WriteSchema);
        DataSet loadedLegacy = Store.Schema(); loadedLegacy.ReadXml(legacy, XmlReadMode.IgnoreSchema);
        // Reading that file into the current schema must keep every row. Gorsel is then DBNull,
        // and Convert.ToString turns it into "", which is why the comparison is against the empty
        // string.
        if (loadedLegacy.Tables["Makineler"].Rows.Count != db.Tables["Makineler"].Rows.Count || Convert.ToString(loadedLegacy.Tables["Makineler"].Rows[0]["Gorsel"]) != "") throw new Exception("v1.8 kayıt uyumluluğu");
        // Switches back to the first tab and updates the navigation before the main window is
        // captured to an image.
        tabs.SelectedIndex = 0; UpdateNav();
        CapturePreview(this, "profile-fleet-preview.png");
        // This file is written only when every earlier check passed, because any failure throws
        // first.
        File.WriteAllText("profile-test-result.txt", "PASS: kare PNG, mevcut parola doğrulama, yeni kullanıcı adı ile giriş, eski kullanıcı reddi, profil kalıcılığı, yeni kullanıcı ile parola değişimi, profil formu kaydı, makine formu görsel kaydı, XML yedek görseli, kar/zarar/sıfır renkleri");
    }
}
