/*
 * Builds the left sidebar and the fleet tab, summarises income, expense and collections per plate,
 * and moves the DataSet `db` in and out through backup, restore, Excel and CSV export. Sidebar
 * buttons map to tab indexes through a targets array that BuildNavigation and UpdateNav each
 * declare, so the two arrays must stay in the same order as `navButtons`. RefreshReport assigns a
 * new summary table to `report.DataSource`, and Export compares a table's reference with that
 * value to choose the Excel report layout over the generic table export. The fleet tab's search
 * box feeds RefreshFleet and also filters which machines the export and print buttons send.
 */
using System;
using System.IO.Compression;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
partial class MainForm:Form{
 /// <summary>
 /// Builds one summary row per machine, or only the chosen plate when a plate other than index 0 is
 /// selected. Jobs and expenses share one filter: same plate, IsBilled, and inside the display
 /// period. Profit is income minus expense, and the receivable is income minus the amount paid.
 /// Example: income 1000, expense 300, paid 400 gives profit 700 and receivable 600.
 /// </summary>
 void RefreshReport(){if(db==null||plate.SelectedIndex<0)return;DataTable summary=new DataTable();summary.Columns.Add("Plaka");foreach(string c in new[]{"Gelir","Gider","Kâr / zarar","Tahsilat","Alacak"})summary.Columns.Add(c,typeof(decimal));foreach(DataRow m in db.Tables["Makineler"].Rows){string p=(string)m["Plaka"];if(plate.SelectedIndex>0&&plate.Text!=p)continue;Func<DataRow,bool> match=r=>(string)r["Plaka"]==p&&IsBilled(r)&&InDisplayPeriod(r);var work=db.Tables["İşler"].Rows.Cast<DataRow>().Where(match);var income=work.Sum(r=>(decimal)r["Gelir"]);var paid=work.Sum(r=>Accounts.Paid(db,r));var expense=db.Tables["Giderler"].Rows.Cast<DataRow>().Where(match).Sum(r=>(decimal)r["Tutar"]);summary.Rows.Add(p,income,expense,income-expense,paid,income-paid);}report.DataSource=summary;
 // Runs after the DataSource assignment because the grid creates its columns only then; every
 // decimal column is shown with two decimals.
 report.Columns["Tahsilat"].HeaderText="Tahsil Edilen";foreach(DataGridViewColumn c in report.Columns)if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N2";
 // The footer totals add up the summary columns, so they follow the same plate and period filter
 // as the grid rows.
 UpdateReportDashboard(summary);totals.Text=string.Format("Gelir  {0:N2} ₺     Gider  {1:N2} ₺     Kâr / zarar  {2:N2} ₺\nTahsil Edilen  {3:N2} ₺     Tahsil Edilecek  {4:N2} ₺",Program.Sum(summary,"Gelir"),Program.Sum(summary,"Gider"),Program.Sum(summary,"Kâr / zarar"),Program.Sum(summary,"Tahsilat"),Program.Sum(summary,"Alacak"));}
 /// <summary>
 /// The start event is logged before FullBackup.Create, so if Create throws, only that event
 /// remains and the completion log and message are skipped.
 /// </summary>
 void Backup(){using(SaveFileDialog sv=new SaveFileDialog{Filter="Fenriren tam yedeği|*.maayyedek",DefaultExt="maayyedek",FileName="Fenriren-Filom-Tam-Yedek-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".maayyedek"})if(sv.ShowDialog()==DialogResult.OK){Audit.Event("Tam Yedekleme","Yedek alma başlatıldı: "+sv.FileName);FullBackup.Create(sv.FileName,db,folder);Audit.Event("Tam Yedekleme","Veriler, ayarlar, operatör hesapları ve işlem geçmişi yedeklendi: "+sv.FileName);MessageBox.Show("Tam yedek kaydedildi.\n\nLisans dosyası güvenlik nedeniyle yedeğe eklenmedi.","Yedekleme Tamamlandı");}}
 /// <summary>
 /// A full backup is validated and extracted into a fresh temp folder; a legacy XML file is read
 /// into the current schema and then migrated. Every job and expense row must find its Plaka among
 /// the machine keys, otherwise the temp folder is removed and the restore stops before `db` is
 /// touched.
 /// </summary>
 void Restore(){using(OpenFileDialog o=new OpenFileDialog{Filter="Fenriren tam yedeği|*.maayyedek|Eski XML yedeği|*.xml"})if(o.ShowDialog()==DialogResult.OK){string directory=null;DataSet src;if(string.Equals(Path.GetExtension(o.FileName),".maayyedek",StringComparison.OrdinalIgnoreCase)){directory=Path.Combine(Path.GetTempPath(),"fenriren-restore-"+Guid.NewGuid().ToString("N"));src=FullBackup.ValidateAndExtract(o.FileName,directory);}else{src=Store.Schema();src.ReadXml(o.FileName,XmlReadMode.IgnoreSchema);Accounts.Migrate(src);}foreach(string t in new[]{"İşler","Giderler"})foreach(DataRow r in src.Tables[t].Rows)if(src.Tables["Makineler"].Rows.Find(r["Plaka"])==null){if(directory!=null)Directory.Delete(directory,true);throw new Exception("Yedekte geçersiz plaka bağlantısı var.");}
 // After the user confirms, a schema-bearing XML snapshot is written first. The data is then
 // swapped through Clear and Merge, with a prior Copy handed to Commit. Auxiliary files and
 // preferences are restored only for full backups, and only after the data has been committed.
 if(MessageBox.Show("Doğrulanan yedek mevcut kayıtların yerine geri yüklenecek. Önce otomatik güvenlik kopyası alınacak.","Tam Yedeği Geri Yükle",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes){if(directory!=null)Directory.Delete(directory,true);return;}db.WriteXml(Path.Combine(folder,"geri-yukleme-oncesi-"+DateTime.Now.ToString("yyyyMMddHHmmss")+".xml"),XmlWriteMode.WriteSchema);var backup=db.Copy();db.Clear();db.Merge(src);MigrateMachines();Commit(backup);if(directory!=null){FullBackup.RestoreAuxiliary(directory,folder);Directory.Delete(directory,true);Preferences.Load();}MessageBox.Show("Yedek başarıyla geri yüklendi. Ayarların tamamının uygulanması için programı kapatıp yeniden açın.","Geri Yükleme Tamamlandı");}}
 void Export(DataTable t){
  // Reference equality rather than content decides report mode, so only the live summary table set
  // by RefreshReport gets the dated report layout.
  bool reportMode=ReferenceEquals(t,report.DataSource);
  using(SaveFileDialog s=new SaveFileDialog{Filter="Excel Raporu|*.xlsx|CSV dosyası|*.csv",DefaultExt="xlsx",FileName=reportMode?"Fenriren-Gelir-Gider-"+DateTime.Today.ToString("yyyyMMdd")+".xlsx":(string.IsNullOrEmpty(t.TableName)?"Fenriren-Rapor":t.TableName)+".xlsx"})
  if(s.ShowDialog()==DialogResult.OK){
   Audit.Event("Dışa Aktarma","Başlatıldı: "+s.FileName+" · "+t.Rows.Count+" kayıt");
   // FilterIndex is 1-based, so 1 is the xlsx entry and anything else falls through to CSV.
   if(s.FilterIndex==1){
    // The title is the ReportTitle extended property when it is non-empty, otherwise the table
    // name, otherwise a fixed label. A missing property converts to an empty string and falls
    // through.
    if(!reportMode){TableExport.Save(s.FileName,t,Convert.ToString(t.ExtendedProperties["ReportTitle"])!=""?Convert.ToString(t.ExtendedProperties["ReportTitle"]):(string.IsNullOrEmpty(t.TableName)?"Seçili Kayıtlar":t.TableName));Audit.Event("Dışa Aktarma","Tamamlandı: "+s.FileName);return;}
    // The date check applies only to the report path, and only when "all dates" is unchecked.
    if(!all.Checked&&start.Value.Date>end.Value.Date)throw new Exception("Başlangıç tarihi bitişten sonra olamaz.");
    ExcelReport.Save(s.FileName,t,plate.Text+" · "+(all.Checked?"Tüm tarihler":start.Value.ToString("dd.MM.yyyy")+" – "+end.Value.ToString("dd.MM.yyyy")));
    Audit.Event("Dışa Aktarma","Tamamlandı: "+s.FileName);return;
   }
   // Values starting with =, +, - or @ get a leading apostrophe so spreadsheet programs treat them
   // as text, not formulas. Embedded quotes are doubled. Example: -150 becomes "'-150", and a"b
   // becomes "a""b".
   Func<object,string> cell=v=>{string text=Convert.ToString(v);if(text.Length>0&&"=+-@".Contains(text[0]))text="'"+text;return "\""+text.Replace("\"","\"\"")+"\"";};
   // Internal id and image columns are left out of the CSV.
   var cols=t.Columns.Cast<DataColumn>().Where(c=>c.ColumnName!="Kimlik"&&c.ColumnName!="CariKimlik"&&c.ColumnName!="Gorsel").ToArray();
   // Semicolons separate the fields, and the header row goes through the same quoting as the data.
   var csv=new StringBuilder();csv.AppendLine(string.Join(";",cols.Select(c=>cell(c.ColumnName))));
   // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect UTF-8 for
   // characters such as ş and ₺.
   foreach(DataRow r in t.Rows)csv.AppendLine(string.Join(";",cols.Select(c=>cell(r[c]))));File.WriteAllText(s.FileName,csv.ToString(),new UTF8Encoding(true));
   Audit.Event("Dışa Aktarma","Tamamlandı: "+s.FileName);
  }
 }
 /// <summary>
 /// Tables without a Tarih column always pass. Otherwise both ends of the range are inclusive.
 /// </summary>
 bool InDisplayPeriod(DataRow row){if(displayAll||!row.Table.Columns.Contains("Tarih"))return true;var date=Convert.ToDateTime(row["Tarih"]);return date>=displayFrom&&date<=displayTo;}
 void BuildNavigation(){AnimatedSidebar side=new AnimatedSidebar{Dock=DockStyle.Left,Width=235,BackColor=Theme.Accent,Tag="brand",Padding=new Padding(18)};
  navigationSide=side;
  PictureBox brand=Branding.Picture();brand.Dock=DockStyle.Top;brand.Height=170;brand.Margin=Padding.Empty;
  FlowLayoutPanel nav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,8,0,0),Tag="brand",AutoScroll=false};
  // Each label's tab index sits at the same position in targets. UpdateNav repeats this array and
  // relies on the same order.
  string[]labels={"Makinelerim","Günlük İşler","Giderler","Cari Hesap","Gelir / Gider Özeti","Bildirimler","Tekliflerim"};int[]targets={0,3,4,5,1,7,9};
  // The target is copied into a local because the for loop's single `i` variable would otherwise
  // be captured with its final value. The cast needs Button to return a RoundedButton.
  for(int i=0;i<labels.Length;i++){int target=targets[i];Button b=Button(labels[i],()=>OpenTab(target));b.AutoSize=false;b.Size=new Size(197,44);b.Margin=new Padding(0,0,0,8);b.TextAlign=ContentAlignment.MiddleLeft;b.FlatAppearance.BorderSize=0;((RoundedButton)b).MenuIcon=targets[i];b.Font=new Font("Segoe UI",9.5f,FontStyle.Bold);b.Padding=new Padding(10,5,2,5);navButtons.Add(b);nav.Controls.Add(b);}
  Panel foot=new Panel{Dock=DockStyle.Bottom,Height=92,Tag="brand"};
  Panel connectionBar=new Panel{Dock=DockStyle.Top,Height=38,Tag="brand"};
  // The starting text and colours match the disconnected state that UpdateOnlineStatus(false)
  // sets.
  onlineStatus=new RoundedButton{Text="YEREL ÇALIŞMA",ForeColor=Color.FromArgb(255,226,229),BackColor=Color.FromArgb(150,24,38),Size=new Size(132,31),FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Cursor=Cursors.Default};
  onlineStatus.FlatAppearance.BorderSize=0;
  connectionBar.Controls.Add(onlineStatus);
  connectionBar.Resize+=(s,e)=>onlineStatus.Location=new Point(0,2);
  // The Fill label is added before the Top bar because WinForms docks controls in reverse order of
  // addition. The bar takes the top strip and the label fills what remains.
  foot.Controls.Add(new Label{Tag="brand",Text="Bu bilgisayarda kayıtlı\nv"+DesktopUpdater.CurrentVersion+"  ·  Güvenli çift yönlü eşitleme",ForeColor=Color.FromArgb(255,222,225),Dock=DockStyle.Fill,Padding=new Padding(3,5,0,0),Font=new Font("Segoe UI",8.5f)});
  foot.Controls.Add(connectionBar);
  Panel userPanel=new Panel{Dock=DockStyle.Top,Height=38,Tag="brand"};
  sidebarUsername=new Label{Text=Preferences.Username,ForeColor=Color.White,Tag="brand",Font=new Font("Segoe UI",12f,FontStyle.Bold),Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleCenter};userPanel.Controls.Add(sidebarUsername);
  // The settings button is not added to navButtons, so UpdateNav never highlights it.
  Panel settingsPanel=new Panel{Dock=DockStyle.Bottom,Height=54,Tag="brand",Padding=new Padding(0,5,0,5)};Button settings=Button("Ayarlar",()=>ShowProfile());settings.Dock=DockStyle.Fill;settings.AutoSize=false;settings.FlatAppearance.BorderSize=0;settings.TextAlign=ContentAlignment.MiddleLeft;settings.Padding=new Padding(10,4,2,4);((RoundedButton)settings).MenuIcon=10;settingsPanel.Controls.Add(settings);
  // Following the reverse docking order, brand and userPanel stack at the top, settingsPanel sits
  // at the very bottom with foot above it, and nav fills the middle. UpdateNav reads
  // tabs.SelectedIndex, so the tabs must already exist.
  side.Controls.Add(nav);side.Controls.Add(foot);side.Controls.Add(settingsPanel);side.Controls.Add(userPanel);side.Controls.Add(brand);Action fit=()=>FitSidebar(side,brand,nav,foot,userPanel,settingsPanel);side.Resize+=(s,e)=>fit();fit();Controls.Add(side);UpdateNav();
 }
 /// <summary>
 /// Example: with tab 5 selected, only "Cari Hesap" (position 3) gets the dark colour.
 /// </summary>
 void UpdateNav(){int[]targets={0,3,4,5,1,7,9};for(int i=0;i<navButtons.Count;i++){navButtons[i].BackColor=targets[i]==tabs.SelectedIndex?Theme.Dark:Theme.Accent;navButtons[i].ForeColor=Color.White;}}
 /// <summary>
 /// The null check covers calls made before BuildNavigation has created the badge. The border takes
 /// the fill colour so no outline shows.
 /// </summary>
 void UpdateOnlineStatus(bool connected){if(onlineStatus==null)return;onlineStatus.Text=connected?"● ÇEVRİMİÇİ":"YEREL ÇALIŞMA";onlineStatus.BackColor=connected?Color.FromArgb(22,163,74):Color.FromArgb(150,24,38);onlineStatus.ForeColor=connected?Color.White:Color.FromArgb(255,226,229);onlineStatus.FlatAppearance.BorderColor=onlineStatus.BackColor;onlineStatus.Refresh();}
 /// <summary>
 /// The null checks allow calls before BuildFleet has created these controls.
 /// </summary>
 void ApplyAdvancedFleetMode(){if(fleetTitleLabel!=null)fleetTitleLabel.Text=Preferences.AdvancedFleet?"Araçlar ve Makineler":"Makinelerim";
  if(fleetAddButton!=null)fleetAddButton.Text=Preferences.AdvancedFleet?"+  Araç / Makine Ekle":"+  Makine Ekle";
  // This walks every grid on the form. The extra fleet columns follow the preference, and "Fiyat
  // Otomatik" is hidden in both modes.
  foreach(DataGridView g in AllControls(this).OfType<DataGridView>()){foreach(string c in new[]{"Araç Türü","Saatlik Bedel","Fiyat Birimi","Birim Fiyat","Birim"})if(g.Columns.Contains(c))g.Columns[c].Visible=Preferences.AdvancedFleet;if(g.Columns.Contains("Fiyat Otomatik"))g.Columns["Fiyat Otomatik"].Visible=false;
   // In advanced mode the hour columns become generic quantity and unit-price headers.
   if(g.Columns.Contains("Saat"))g.Columns["Saat"].HeaderText=Preferences.AdvancedFleet?"Miktar":"Saat";if(g.Columns.Contains("Saatlik Bedel"))g.Columns["Saatlik Bedel"].HeaderText=Preferences.AdvancedFleet?"Birim Bedel":"Saatlik Bedel";}
  RefreshFleet();}
 /// <summary>
 /// Passing nulls to Edit opens it with no existing machine row.
 /// </summary>
 void BuildFleet(){fleetPage=new TabPage("Makinelerim"){BackColor=Theme.Bg,Padding=new Padding(8)};tabs.TabPages.Add(fleetPage);Panel title=new Panel{Dock=DockStyle.Top,Height=90};fleetTitleLabel=new Label{Text=Preferences.AdvancedFleet?"Araçlar ve Makineler":"Makinelerim",Font=new Font("Segoe UI",25,FontStyle.Bold),ForeColor=Theme.Ink,Location=new Point(0,7),AutoSize=true};title.Controls.Add(fleetTitleLabel);title.Controls.Add(new Label{Text="Filonuzun işi, kazancı ve gideri bir arada.",ForeColor=Theme.Muted,Location=new Point(3,56),AutoSize=true});Button add=Button(Preferences.AdvancedFleet?"+  Araç / Makine Ekle":"+  Makine Ekle",()=>Edit("Makineler",null,null,null));fleetAddButton=add;add.BackColor=Theme.Accent;add.ForeColor=Color.White;add.Anchor=AnchorStyles.Top|AnchorStyles.Right;title.Controls.Add(add);
 Button archive=Button("Makine Arşivi",()=>{ShowMachineArchive();RefreshFleet();});
 Button merge=Button("Kopyaları Birleştir",()=>{ShowMachineMerge();RefreshFleet();});
 // Tab 2 is not among the sidebar targets, so after UpdateNav no sidebar button is highlighted.
 Button order=Button("Sıralama ve Kayıtlar",()=>{tabs.SelectedIndex=2;UpdateNav();});
  // Clone copies only the schema and table name. Active machines that match the search text in
  // plate, model or operator, ignoring case, are then imported. This table is never the report
  // source, so Export saves it through the generic path as Makineler.xlsx.
  Button exportFleet=Button("Excel / CSV",()=>{DataTable v=db.Tables["Makineler"].Clone();foreach(DataRow r in db.Tables["Makineler"].Rows)if(Convert.ToBoolean(r["Aktif"])&&(search.Text.Trim().Length==0||new[]{"Plaka","Model","Operatör"}.Any(c=>Convert.ToString(r[c]).ToLowerInvariant().Contains(search.Text.Trim().ToLowerInvariant()))))v.ImportRow(r);Export(v);});title.Controls.Add(exportFleet);
  Button printFleet=Button("Yazdır",()=>{DataTable v=db.Tables["Makineler"].Clone();foreach(DataRow r in db.Tables["Makineler"].Rows)if(Convert.ToBoolean(r["Aktif"])&&(search.Text.Trim().Length==0||new[]{"Plaka","Model","Operatör"}.Any(c=>Convert.ToString(r[c]).ToLowerInvariant().Contains(search.Text.Trim().ToLowerInvariant()))))v.ImportRow(r);PrintTable(v,"Makinelerim",null);});title.Controls.Add(printFleet);
  // `more` is first assigned null so its own click lambda can refer to it and open the menu just
  // below the button. The metric row has four equal 25% columns, with the first one primary and
  // the last one drawn as a ring.
  ContextMenuStrip moreMenu=new ContextMenuStrip{Font=new Font("Segoe UI",10),ShowImageMargin=false};moreMenu.Items.Add("Makine Arşivi",null,(s,e)=>{ShowMachineArchive();RefreshFleet();});moreMenu.Items.Add("Sıralama ve Kayıtlar",null,(s,e)=>{tabs.SelectedIndex=2;UpdateNav();});moreMenu.Items.Add("Kopyaları Birleştir",null,(s,e)=>{ShowMachineMerge();RefreshFleet();});Button more=null;more=Button("Diğer  ▾",()=>moreMenu.Show(more,new Point(0,more.Height)));title.Controls.Add(more);printFleet.Tag="secondary";exportFleet.Tag="secondary";more.Tag="secondary";title.Resize+=(s,e)=>LayoutFleetTitle(title,add,exportFleet,printFleet,more);var metricsGrid=new TableLayoutPanel{Dock=DockStyle.Top,Height=220,ColumnCount=4,Padding=new Padding(0,10,0,14)};metrics=new FinancialMetric[4];for(int i=0;i<4;i++){metricsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));metrics[i]=new FinancialMetric{Primary=i==0,Ring=i==3,Note=i==3?"Gelirden tahsilatlar düşüldü":"Gelir ve gider özeti"};metricsGrid.Controls.Add(metrics[i]);}
  var periodBar=CreatePeriodBar();periodBar.Dock=DockStyle.Top;periodBar.Height=58;
  Panel filters=new Panel{Dock=DockStyle.Top,Height=79};fleetCount=new Label{AutoSize=true,Location=new Point(2,34),Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=Theme.Ink};filters.Controls.Add(fleetCount);
  // The search box is re-pinned to the right edge on every resize. Each keystroke rebuilds the
  // fleet view.
  Panel searchBox=new Panel{Width=310,Height=62,Anchor=AnchorStyles.Top|AnchorStyles.Right};searchBox.Controls.Add(new Label{Text="Plaka, model veya operatör ara",AutoSize=true,ForeColor=Theme.Muted,Font=new Font("Segoe UI",9),Location=new Point(0,0)});search=new TextBox{Location=new Point(0,25),Width=306,Font=new Font("Segoe UI",12)};search.TextChanged+=(s,e)=>RefreshFleet();searchBox.Controls.Add(search);filters.Controls.Add(searchBox);filters.Resize+=(s,e)=>searchBox.Location=new Point(filters.ClientSize.Width-searchBox.Width,14);
  // The Fill panel is added first so the Top panels dock above it in reverse order: title, period
  // bar, metrics, then filters.
  fleet=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Theme.Bg};fleet.Resize+=(s,e)=>SizeCards();fleetPage.Controls.Add(fleet);fleetPage.Controls.Add(filters);fleetPage.Controls.Add(metricsGrid);fleetPage.Controls.Add(periodBar);fleetPage.Controls.Add(title);}
 /// <summary>
 /// The column count is floor(available/325), at least 1, and each card is at least 290 wide.
 /// Example: client width 1000 gives available 978, 3 columns and cards 310 wide; width 300 gives 1
 /// column at 290.
 /// </summary>
 void SizeCards(){int available=fleet.ClientSize.Width-22;int columns=Math.Max(1,available/325);int width=Math.Max(290,available/columns-16);foreach(Control c in fleet.Controls)if(c is MachineCard)c.Width=width;}
}
