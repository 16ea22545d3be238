/*
 * Builds and runs the main rental-management window. The constructor loads the records XML into a
 * DataSet built by Store.Schema, brings its tables and columns up to date, builds the tabs, grids
 * and filters, and then reloads the display. When not in test mode, it polls OnlineLiveSync every
 * 5 seconds and replaces the local data with the incoming XML on the UI thread. The grids for jobs
 * and costs are bound to stored DataViews, whose RowFilter is rebuilt from the shared display
 * period and the customer search box. The file also holds the company-settings dialog and a
 * self-check that opens both offer editors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class MainForm : Form
{
 /// <summary>
 /// Loads the settings, shows one label and text box row per setting, and hands every box to
 /// SaveCompanySettings together with the watermark box and the chosen logo path; the dialog is
 /// disposed once ShowWorkspace returns.
 /// </summary>
 private void EditCompanyInformation()
 {
     CompanyDocumentSettings settings = CompanyDocumentSettings.Load(CompanySettingsPath);
     var dialog = new Form
     {
         Text = "Şirket Bilgilerim",
         ClientSize = new Size(780, 780),
         StartPosition = FormStartPosition.CenterParent,
         Font = Font,
         BackColor = Theme.Bg
     };
     try
     {
         var panel = new TableLayoutPanel
         {
             Dock = DockStyle.Fill,
             ColumnCount = 2,
             Padding = new Padding(24),
             AutoScroll = true
         };
         panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
         panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
         // The boxes are keyed by their label text, so the strings passed to add are the keys
         // SaveCompanySettings receives, and renaming a label changes the key.
         var fields = new Dictionary<string, TextBox>();
         // The panel has two columns and fills them in order, so each label and box pair takes one
         // row; a null setting is shown as an empty box.
         Action<string,string,bool> add = delegate(string label, string value, bool multi)
         {
             panel.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 0, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
             var text = new TextBox { Text = value ?? "", Multiline = multi, Height = multi ? 78 : 36, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 6, 0, 10) };
             fields[label] = text;
             panel.Controls.Add(text);
         };
         add("Firma adı", settings.Name, false);
         add("Adres", settings.Address, true);
         add("Telefon", settings.Phone, false);
         add("E-posta", settings.Email, false);
         add("Vergi dairesi", settings.TaxOffice, false);
         add("Vergi numarası", settings.TaxNumber, false);
         add("Banka", settings.Bank, false);
         add("Hesap sahibi", settings.Holder, false);
         add("IBAN", settings.Iban, false);
         add("SWIFT", settings.Swift, false);
         add("Ödeme şekli", settings.Payment, false);
         // Numbers are shown as text here; turning them back into numbers is left to
         // SaveCompanySettings.
         add("Belge geçerlilik süresi (gün)", settings.ValidityDays.ToString(), false);
         add("Filigran saydamlığı (%)", settings.WatermarkOpacity.ToString(), false);
         add("Proforma varsayılan notu", settings.ProformaNote, true);
         add("Fiyat teklifi varsayılan notu", settings.QuoteNote, true);
         var watermark = new CheckBox { Text = "Sayfa ortasında logo filigranı göster", Checked = settings.Watermark, AutoSize = true, Padding = new Padding(0, 8, 0, 8) };
         panel.Controls.Add(new Label { Text = "Filigran", AutoSize = true, Padding = new Padding(0, 8, 0, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
         panel.Controls.Add(watermark);
         // Both button delegates capture this variable, so Save sees the most recent logo pick,
         // and it stays empty if no file was chosen.
         string image = "";
         Button logo = Button("Firma Logosu Seç", delegate()
         {
             using (var open = new OpenFileDialog { Filter = "Resim dosyaları|*.png;*.jpg;*.jpeg|Tüm dosyalar|*.*" })
             {
                 if (open.ShowDialog(this) == DialogResult.OK) image = open.FileName;
             }
         });
         Button save = Button("Şirket Bilgilerini Kaydet", delegate()
         {
             // If saving throws, the warning is shown and the return skips both the audit entry
             // and the success message.
             try { SaveCompanySettings(dialog, settings, fields, watermark, image); }
             catch (Exception x) { MessageBox.Show(x.Message, "Şirket bilgileri kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
             Audit.Event("Ayarlar", "Şirket bilgileri ve belge ayarları güncellendi · " + settings.Name);
             MessageBox.Show("Şirket bilgileri kaydedildi.", "Tamam", MessageBoxButtons.OK, MessageBoxIcon.Information);
         });
         // This empty label fills the left column so that the button row lands in the wide right
         // column.
         panel.Controls.Add(new Label());
         var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
         buttons.Controls.Add(logo);
         buttons.Controls.Add(save);
         panel.Controls.Add(buttons);
         dialog.Controls.Add(panel);
         Theme.Style(dialog);
         ShowWorkspace(dialog);
     }
     finally { dialog.Dispose(); }
 }

 /// <summary>
 /// Runs a self-check that throws on the first failure and writes a PASS file only when every step
 /// succeeds. The steps are: blank offer fields read back as their fallbacks; a row survives the
 /// Clear and Merge round trip that ApplyOnlineXml uses; and each offer type's editor opens while a
 /// timer probes it.
 /// </summary>
 public void ValidateOfferEditorForms()
 {
     DataRow schemaRow = Store.Schema().Tables["Teklifler"].NewRow();
     // On a new row every column is null, so these reads must return the given fallbacks of 20 and
     // today's date.
     if (OfferDecimal(schemaRow, "KDV Oranı", 20M) != 20M || OfferDate(schemaRow, "Geçerlilik Tarihi", DateTime.Today) != DateTime.Today)
         throw new Exception("Eski boş belge alanları güvenli okunamadı.");
     DataSet merged = Store.Schema();
     DataRow existing = merged.Tables["Teklifler"].NewRow();
     existing["Kimlik"] = "sync-test";
     merged.Tables["Teklifler"].Rows.Add(existing);
     // Copy, Clear and then Merge is the same sequence ApplyOnlineXml applies to db. Rows.Find
     // relies on the primary key that the schema defines on Teklifler.
     DataSet mergedCopy = merged.Copy();
     merged.Clear();
     merged.Merge(mergedCopy);
     DataRow mergedRow = merged.Tables["Teklifler"].Rows.Find("sync-test");
     if (mergedRow == null) throw new Exception("Eşitleme sonrası teklif kimlikle yeniden bulunamadı.");
     // Writing to the row after it is found shows it is still a live, editable row of the merged
     // table.
     mergedRow["Müşteri"] = "Güncel kayıt";
     foreach (string type in new[] { "Proforma", "Fiyat Teklifi" })
     {
         bool opened = false, separate = false;
         // The Tick handler runs while EditOffer is on screen. It records whether MainForm owns
         // any forms at that moment and what CaptureEditorPreview reports, and both flags are
         // checked after EditOffer returns.
         var timer = new System.Windows.Forms.Timer { Interval = 120 };
         try
         {
             timer.Tick += delegate(object sender, EventArgs e)
             {
                 separate = OwnedForms.Length != 0;
                 opened = CaptureEditorPreview(timer, type);
             };
             timer.Start();
             EditOffer(type, null);
         }
         finally { timer.Dispose(); }
         if (separate) throw new Exception(type + " düzenleyicisi araçtan ayrı/sahipsiz açıldı.");
         if (!opened) throw new Exception(type + " formu açılamadı.");
     }
     // The path is relative, so the file lands in the process's current directory.
     File.WriteAllText("offer-editor-test-result.txt", "PASS: çevrimiçi eşitlemede kopan satır kimlikle yeniden bulundu; eski boş kayıtlar ve belge formları doğrulandı");
 }

 /// <summary>
 /// A non-null testFolder replaces the data folder and turns off workspace pages, online sync and
 /// first-run seeding.
 /// </summary>
 public MainForm(string testFolder = null)
 {
  workspacePages = testFolder == null;
  if (testFolder != null) folder = testFolder;
  this.AutoScaleMode = AutoScaleMode.Dpi;
  this.Text = AppMode.ProductName + " • Kiralama yönetimi";
  this.Width = 1380;
  this.Height = 880;
  this.MinimumSize = new Size(920,600);
  this.StartPosition = FormStartPosition.CenterScreen;
  this.WindowState = FormWindowState.Maximized;
  this.Font = new Font("Segoe UI",10F);
  this.BackColor = Theme.Bg;
  Directory.CreateDirectory(folder);
  path = Path.Combine(folder, "kayitlar.xml");
  if (testFolder == null) OnlineLiveSync.Initialize(path);
  // This is computed before anything is saved, because Save creates the file that the check looks
  // for.
  bool firstRun = testFolder == null && !File.Exists(path);
  db = Store.Schema();
  // IgnoreSchema skips any schema inside the file and reads data only into the tables and columns
  // that Store.Schema already defines.
  if (File.Exists(path)) db.ReadXml(path, XmlReadMode.IgnoreSchema);
  MigrateMachines();
  if (firstRun)
  {
   if (AppMode.Demo) DemoData.Seed(db);
   Save(AppMode.Demo ? "Demo kayıtları oluşturuldu." : "İlk kurulum boş veri dosyası oluşturuldu.");
  }
  // When the account migration changed data, the old file is first copied beside itself with a
  // yyyyMMddHHmmss suffix, overwriting any copy of the same name, and then the migrated data is
  // saved.
  if (Accounts.Migrate(db))
  {
   if (File.Exists(path)) File.Copy(path, path + ".cari-oncesi-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
   Save("İlk kayıt / veri geçişi");
  }
  // The default period is the current calendar month: the 1st, then one month later minus one day,
  // for example the 30th in a 30-day month.
  displayFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
  displayTo = displayFrom.AddMonths(1).AddDays(-1);
  displayAll = !Preferences.MonthlyView;
  tabs.Dock = DockStyle.Fill;
  tabs.Appearance = TabAppearance.FlatButtons;
  // Fixed sizing with a height of 1 all but hides the tab headers, so pages are switched through
  // the navigation built by BuildNavigation.
  tabs.ItemSize = new Size(0,1);
  tabs.SizeMode = TabSizeMode.Fixed;
  tabs.Multiline = true;
  var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 12) };
  mainContent = content;
  content.Controls.Add(tabs);
  this.Controls.Add(content);
  this.Resize += (s,e) => ApplyResponsiveLayout();
  BuildFleet();
  BuildNavigation();
  var overview = new TabPage("Genel bakış"){BackColor=Theme.Bg};
  tabs.TabPages.Add(overview);
  var filters = new FlowLayoutPanel{Dock=DockStyle.Top,Height=56,Padding=new Padding(10)};
  plate.DropDownStyle=ComboBoxStyle.DropDownList; plate.Width=170;
  // The pickers start on the same month as displayFrom and displayTo.
  start.Format=end.Format=DateTimePickerFormat.Short; start.Width=end.Width=125; start.Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1); end.Value=start.Value.AddMonths(1).AddDays(-1); all.Text="Tüm tarihler"; all.Width=120;
  all.Checked = !Preferences.MonthlyView;
  filters.Controls.AddRange(new Control[]{plate,start,end,all});
  totals.Dock=DockStyle.Top;totals.Height=110;totals.Font=new Font("Segoe UI",16,FontStyle.Bold);totals.Padding=new Padding(20);
  report=Grid();
  BuildReportDashboard(overview,filters);
  RegisterPeriodSelector(start,end,all);
  plate.SelectedIndexChanged+=(s,e)=>RefreshReport();
  foreach(string name in new[]{"Makineler","İşler","Giderler"}) BuildTab(name);
  BuildAccounts(); BuildAudit(); BuildOperatorSubmissions(); BuildOperatorUsers();
  BuildOffers();
  StartAlerts();
  this.FormClosed += (s,e) => { try { Audit.Event("Oturum", "Uygulama kapatıldı"); } catch {} };
  var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10, 8, 10, 8), BackColor = Theme.Bg };
  Button support = Support.CreateButton();
  support.Dock = DockStyle.Right;
  Label copyright = UserImages.Copyright();
  copyright.Dock = DockStyle.Left;
  copyright.Width = 340;
  footer.Controls.Add(copyright);
  if (OfflineLicense.IsTrial)
  {
   var upgrade = new LinkLabel { Text = "7 Günlük Ücretsiz Deneme Sürümü – Avantajlı Pro Sürüme Hemen Geçin", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
   upgrade.LinkClicked += (s,e) => Process.Start(new ProcessStartInfo("https://wa.me/905550000000?text=" + Uri.EscapeDataString("Full sürüme geçmek istiyorum.")) { UseShellExecute = true });
   footer.Controls.Add(upgrade);
  }
  footer.Controls.Add(MediaBrand.Button());
  footer.Controls.Add(support);
  content.Controls.Add(footer);
  // This is set only after every tab and filter control exists, just before the first Reload.
  periodReady = true;
  Reload();
  Theme.Style(this);
  UpdateNav();
  AddOfflineLicense();
  if (testFolder == null)
  {
   OnlineLiveSync.ConnectionChanged += OnOnlineConnectionChanged;
   // BeginInvoke moves the apply onto the form's thread. The generation is checked again there
   // because it can change between the fetch and the invoke.
   Action fetchOnline = delegate
   {
    OnlineLiveSync.FetchLatest(delegate(string xml, long generation)
    {
     if (IsDisposed || !IsHandleCreated) return;
     BeginInvoke(new Action(delegate
     {
      if (!OnlineLiveSync.CanApplyIncoming(generation)) return;
      ApplyOnlineXml(xml, generation);
     }));
    });
   };
   onlineSyncTimer = new System.Windows.Forms.Timer { Interval = 5000 };
   onlineSyncTimer.Tick += delegate { fetchOnline(); };
   // The first fetch waits for Shown, so the window handle exists when BeginInvoke is called;
   // after that the timer fetches every 5000 ms.
   Shown += delegate { fetchOnline(); onlineSyncTimer.Start(); };
   // Unsubscribing from the static ConnectionChanged event stops it from calling back into the
   // closed form.
   FormClosed += delegate { onlineSyncTimer.Stop(); onlineSyncTimer.Dispose(); OnlineLiveSync.ConnectionChanged -= OnOnlineConnectionChanged; };
  }
  else Shown += delegate { UpdateNav(); };
  Shown += delegate { ApplyResponsiveLayout(); };
 }
 /// <summary>
 /// Adds any missing price table or column and fills nulls in existing rows. It can run repeatedly,
 /// and it runs after every load and merge, because DefaultValue only applies to rows created
 /// afterwards.
 /// </summary>
 private void MigrateMachines()
 {
  if (!db.Tables.Contains("MüşteriFiyatları")) { var table=db.Tables.Add("MüşteriFiyatları"); table.Columns.Add("Kimlik"); table.Columns.Add("CariKimlik"); table.Columns.Add("Plaka"); table.Columns.Add("Birim").DefaultValue=""; table.Columns.Add("Birim Fiyat",typeof(decimal)).DefaultValue=0M; table.Columns.Add("Güncelleme Zamanı",typeof(DateTime)).DefaultValue=DateTime.MinValue; table.PrimaryKey=new[]{table.Columns["Kimlik"]}; }
  DataTable prices=db.Tables["MüşteriFiyatları"]; if(!prices.Columns.Contains("Birim")) prices.Columns.Add("Birim").DefaultValue="";
  DataTable t=db.Tables["Makineler"];
  if(!t.Columns.Contains("Araç Türü")) t.Columns.Add("Araç Türü",typeof(string)).DefaultValue="İş Makinesi";
  if(!t.Columns.Contains("Saatlik Bedel")) t.Columns.Add("Saatlik Bedel",typeof(decimal)).DefaultValue=0M;
  if(!t.Columns.Contains("Fiyat Birimi")) t.Columns.Add("Fiyat Birimi",typeof(string)).DefaultValue="Saat";
  DataTable jobs=db.Tables["İşler"]; if(!jobs.Columns.Contains("Birim Fiyat")) jobs.Columns.Add("Birim Fiyat",typeof(decimal)).DefaultValue=0M; if(!jobs.Columns.Contains("Fiyat Otomatik")) jobs.Columns.Add("Fiyat Otomatik",typeof(bool)).DefaultValue=false;
  if(!jobs.Columns.Contains("Birim")) jobs.Columns.Add("Birim",typeof(string)).DefaultValue="Saat";
  if(!t.Columns.Contains("Sıra")) t.Columns.Add("Sıra",typeof(int)).DefaultValue=0;
  if(!t.Columns.Contains("Aktif")) t.Columns.Add("Aktif",typeof(bool)).DefaultValue=true;
  if(!t.Columns.Contains("ArşivTarihi")) t.Columns.Add("ArşivTarihi",typeof(DateTime)).DefaultValue=DateTime.MinValue;
  foreach(DataRow r in t.Rows){if(r.IsNull("Araç Türü")||string.IsNullOrWhiteSpace(Convert.ToString(r["Araç Türü"]))) r["Araç Türü"]="İş Makinesi"; if(r.IsNull("Saatlik Bedel")) r["Saatlik Bedel"]=0M; if(r.IsNull("Fiyat Birimi")||string.IsNullOrWhiteSpace(Convert.ToString(r["Fiyat Birimi"]))) r["Fiyat Birimi"]="Saat";}
  foreach(DataRow jr in jobs.Rows){if(jr.IsNull("Birim Fiyat")) jr["Birim Fiyat"]=0M; if(jr.IsNull("Fiyat Otomatik")) jr["Fiyat Otomatik"]=false; if(jr.IsNull("Birim")||string.IsNullOrWhiteSpace(Convert.ToString(jr["Birim"]))) jr["Birim"]="Saat";}
  // n counts every row, so a row whose order value is null or below 1 gets its 1-based position;
  // for example, the third row with 0 gets 3, while valid values are left as they are.
  int n=1;foreach(DataRow r in t.Rows){if(r.IsNull("Sıra")||Convert.ToInt32(r["Sıra"])<1) r["Sıra"]=n; if(r.IsNull("Aktif")) r["Aktif"]=true; n++;}
 }

 /// <summary>
 /// The event may be raised off the UI thread, so the status update is marshalled through
 /// BeginInvoke.
 /// </summary>
 private void OnOnlineConnectionChanged(bool connected)
 {
  if (IsDisposed || !IsHandleCreated) return;
  BeginInvoke(new Action(delegate { UpdateOnlineStatus(connected); }));
 }

 /// <summary>
 /// applyingOnline blocks re-entry. The generation is rechecked after parsing and migration so that
 /// data already superseded never replaces db.
 /// </summary>
 private void ApplyOnlineXml(string xml, long generation)
 {
  if (applyingOnline || string.IsNullOrWhiteSpace(xml) || !OnlineLiveSync.CanApplyIncoming(generation)) return;
  applyingOnline = true;
  try
  {
   if (!OnlineLiveSync.CanApplyIncoming(generation)) return;
   DataSet incoming = Store.Schema();
   using (StringReader reader = new StringReader(xml)) incoming.ReadXml(reader, XmlReadMode.IgnoreSchema);
   Accounts.Migrate(incoming);
   if (!OnlineLiveSync.CanApplyIncoming(generation)) return;
   // Clear and Merge refill the existing tables instead of swapping the DataSet, so the DataViews
   // and grids bound to db stay attached.
   db.Clear();
   db.Merge(incoming);
   MigrateMachines();
   Audit.Write(path, delegate(string tmp){ db.WriteXml(tmp, XmlWriteMode.WriteSchema); }, "Canlı Senkronizasyon", "Sunucudaki değişiklikler masaüstüne uygulandı.");
   Reload();
  }
  catch (Exception ex)
  {
   // Only the latest error message is kept, because each failure overwrites the log file.
   try { File.WriteAllText(Path.Combine(Preferences.Folder, "online-sync-error.log"), DateTime.Now + " " + ex.Message); } catch {}
  }
  finally { applyingOnline = false; }
 }
 /// <summary>
 /// Every button's click runs its action through Safe.
 /// </summary>
 private Button Button(string text, Action action)
 {
  var b = new RoundedButton { Text=text, AutoSize=true, Height=42, FlatStyle=FlatStyle.Flat, BackColor=Theme.Accent, ForeColor=Color.White, Cursor=Cursors.Hand, Font=new Font("Segoe UI",10F,FontStyle.Bold), Padding=new Padding(12,5,12,5), Margin=new Padding(0, 0, 10, 0)};
  b.FlatAppearance.BorderColor=Theme.Line;b.Click+=Safe(action);return b;
 }
 /// <summary>
 /// Each grid is registered for responsive layout. After binding, an unbound grid drops its cached
 /// widths, and right-aligned columns get the bold font returned by CariBold.
 /// </summary>
 private DataGridView Grid()
 {
  var g=new DataGridView{Dock=DockStyle.Fill,
   ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
   AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
   SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,
   BackgroundColor=Color.White,BorderStyle=BorderStyle.None,RowHeadersVisible=false,
   AutoGenerateColumns=true,RowTemplate={Height=40},EnableHeadersVisualStyles=false,
   ColumnHeadersHeight=42,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
   CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Theme.Line};
  g.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Theme.HeaderBg,ForeColor=Color.White,Font=new Font("Segoe UI",9,FontStyle.Bold),Padding=new Padding(6)};
  g.DefaultCellStyle=new DataGridViewCellStyle{ForeColor=Theme.Ink,SelectionBackColor=Color.FromArgb(250,219,223),SelectionForeColor=Theme.Ink,Padding=new Padding(6)};
  responsiveGrids.Add(g);
  g.DataBindingComplete += delegate(object sender, DataGridViewBindingCompleteEventArgs e)
  {
   DataGridView grid = sender as DataGridView;
   if (grid == null) return;
   if (grid.DataSource != null) ApplyResponsiveGrid(grid); else gridWidthCache.Remove(grid);
   RefreshResponsiveGrid(grid);
   grid.Columns.OfType<DataGridViewColumn>().Where(c=>c.DefaultCellStyle.Alignment==DataGridViewContentAlignment.MiddleRight).ToList().ForEach(c=>c.DefaultCellStyle.Font=CariBold(grid.DefaultCellStyle.Font??grid.Font));
  };
  return g;
 }
 /// <summary>
 /// Makineler shows only active machines sorted by Sıra, while İşler and Giderler are bound to
 /// jobView and costView so the period filters can reach them; each of these replaces the plain
 /// table binding.
 /// </summary>
 private void BuildTab(string name)
 {
  var page=new TabPage(name=="İşler" ? "Günlük işler" : name){BackColor=Theme.Bg};tabs.TabPages.Add(page);
  var g=Grid();g.DataSource=db.Tables[name];
  if(name=="Makineler") g.DataSource=new DataView(db.Tables[name]){RowFilter="Aktif = true", Sort="Sıra ASC"};
  if(name=="İşler")
  {
   jobView=new DataView(db.Tables[name]){Sort="[Tarih] DESC, [Kayıt Zamanı] DESC"};
   g.DataSource=jobView;
  }
  if(name=="Giderler")
  {
   costView=new DataView(db.Tables[name]){Sort="[Tarih] DESC"};
   g.DataSource=costView;
  }
  // On each binding, jobs and costs gain the invoice checkbox column once, at index 5 or at the
  // end when fewer columns exist (with 3 columns it goes at index 3). The mode-dependent main
  // column is set to fill, and the period and search filters are reapplied.
  g.DataBindingComplete += delegate { if (!AppMode.IsGrader && (name=="İşler" || name=="Giderler") && !g.Columns.Contains("Fatura Kesildi")) { var invoice=new DataGridViewCheckBoxColumn{Name="Fatura Kesildi",HeaderText="Fatura Kesildi",DataPropertyName="Fatura Kesildi",FalseValue=false,TrueValue=true,Width=115}; g.Columns.Insert(g.Columns.Count < 5 ? g.Columns.Count : 5, invoice); } FormatGrid(g);Theme.Style(g);if(g.Columns.Contains(name=="İşler"?(AppMode.IsTractor ? "Tutar" : AppMode.AmountHeader):(name=="Makineler" ? (AppMode.IsEarthworks ? "Araç Türü" : "Makine Türü") : "Açıklama")))g.Columns[name=="İşler"?(AppMode.IsTractor ? "Tutar" : AppMode.AmountHeader):(name=="Makineler" ? (AppMode.IsEarthworks ? "Araç Türü" : "Makine Türü") : "Açıklama")].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;if(name=="İşler")FilterJobs();else if(name=="Giderler")FilterPeriodViews();};
  var actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=70,Padding=new Padding(10)};
  actions.Controls.Add(Button("+ Yeni kayıt",()=>Edit(name,null)));
  ConfigureInvoiceTracking(name, actions, g);
  actions.Controls.Add(Button("Düzenle",()=>EditCurrent(g,name)));
  actions.Controls.Add(Button(name=="Makineler" ? "Arşivle" : "Sil",()=>DeleteCurrent(g,name)));
  if(name=="Makineler") actions.Controls.Add(Button("Makine Arşivi",()=>ShowMachineArchive()));
  if(name=="Giderler") actions.Controls.Add(Button("Fişi / Belgeyi Gör",()=>ShowCurrentExpenseImage(g)));
  actions.Controls.Add(Button("Excel / CSV Aktar",()=>ExportTable(name)));
  actions.Controls.Add(Button("Yazdır",()=>PrintNamedTable(name)));
  if(name=="İşler")
  {
   actions.Controls.Add(new Label{Text="Müşteri Ara",AutoSize=true,Padding=new Padding(8,11,0,0)});
   jobCustomerSearch=new TextBox{Width=185};
   jobCustomerSearch.TextChanged+=(s,e)=>FilterJobs();
   actions.Controls.Add(jobCustomerSearch);
  }
  // Every button after the first one added, "+ Yeni kayıt", is tagged as secondary.
  foreach(Button b in actions.Controls.OfType<Button>().Skip(1))b.Tag="secondary";
  BuildSectionDashboard(page,g,actions,name);
 }
 /// <summary>
 /// Returns an empty filter when all dates are shown. Otherwise the range is half-open, up to the
 /// day after displayTo, so rows on the last day that carry a time are still included; for March it
 /// gives &gt;= #03/01/…# and &lt; #04/01/…# in the invariant MM/dd/yyyy form.
 /// </summary>
 private string MonthlyRowFilter()
 {
  if (displayAll) return "";
  var next=displayTo.AddDays(1);
  return "[Tarih] >= #"+displayFrom.ToString("MM/dd/yyyy",CultureInfo.InvariantCulture)+"# AND [Tarih] < #"+next.ToString("MM/dd/yyyy",CultureInfo.InvariantCulture)+"#";
 }
 /// <summary>
 /// Brackets the LIKE wildcards and doubles single quotes for the filter's string literal, so "50%"
 /// becomes "50[%]" and "a'b" becomes "a''b".
 /// </summary>
 private static string EscapeLike(string value)
 {
  var sb = new StringBuilder();
  foreach (char ch in value)
  {
   if (ch == '*' || ch == '%' || ch == '[' || ch == ']') sb.Append('[').Append(ch).Append(']');
   else if (ch == '\'') sb.Append("''");
   else sb.Append(ch);
  }
  return sb.ToString();
 }
 private void FilterJobs()
 {
  if(jobView == null) return;
  string customer = EscapeLike((jobCustomerSearch == null ? "" : jobCustomerSearch.Text).Trim());
  string period = MonthlyRowFilter();
  string customerFilter = customer.Length == 0 ? "" : "[Müşteri] LIKE '%" + customer + "%'";
  // AND is used only when both parts exist; otherwise concatenation yields whichever part is
  // non-empty, or an empty filter that shows every row.
  jobView.RowFilter = period.Length > 0 && customerFilter.Length > 0 ? period + " AND " + customerFilter : period + customerFilter;
 }
 private void FilterPeriodViews()
 {
  FilterJobs();
  if(costView != null) costView.RowFilter = MonthlyRowFilter();
 }
 private DataTable FilteredJobs()
 {
  // Returns a snapshot copy of the rows currently visible, or the whole table before the İşler tab
  // has created jobView.
  return jobView == null ? db.Tables["İşler"] : jobView.ToTable();
 }
 private DataTable FilteredCosts()
 {
  // Same as FilteredJobs, for costs and costView.
  return costView == null ? db.Tables["Giderler"] : costView.ToTable();
 }

}
