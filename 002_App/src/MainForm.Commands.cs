/*
 * Implements the main window's commands: saving company document settings, acting on the selected
 * grid row, exporting and printing tables, pricing helpers for the record editor, and validation
 * and saving of job, expense and machine records. Every change to the shared DataSet db follows
 * the same order: validate, take db.Copy() as a backup, change rows, then pass the backup to
 * Commit. Validation failures throw an Exception carrying a user-facing message, and Safe turns an
 * exception from a wrapped action into a message box. The remaining helpers size the sidebar and
 * the fleet title bar to the space available.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

partial class MainForm:Form{
 /// <summary>
 /// Both numeric fields are checked before s is touched, so a bad entry such as "0" days leaves the
 /// settings unchanged. The settings are saved before the logo is converted, so a failing image
 /// load leaves the saved settings in place and the form open.
 /// </summary>
 void SaveCompanySettings(Form f,CompanyDocumentSettings s,Dictionary<string,TextBox> d,CheckBox watermark,string image){
  int v,o;
  if(!int.TryParse(d["Belge geçerlilik süresi (gün)"].Text,out v)||v<1||v>365)throw new Exception("Geçerlilik süresi 1–365 gün olmalıdır.");
  if(!int.TryParse(d["Filigran saydamlığı (%)"].Text,out o)||o<2||o>40)throw new Exception("Filigran saydamlığı %2–%40 arasında olmalıdır.");
  s.Name=d["Firma adı"].Text.Trim();s.Address=d["Adres"].Text.Trim();s.Phone=d["Telefon"].Text.Trim();s.Email=d["E-posta"].Text.Trim();s.TaxOffice=d["Vergi dairesi"].Text.Trim();s.TaxNumber=d["Vergi numarası"].Text.Trim();s.Bank=d["Banka"].Text.Trim();s.Holder=d["Hesap sahibi"].Text.Trim();s.Iban=d["IBAN"].Text.Trim();s.Swift=d["SWIFT"].Text.Trim();s.Payment=d["Ödeme şekli"].Text.Trim();
  s.ValidityDays=v;s.Watermark=watermark.Checked;s.WatermarkOpacity=o;s.ProformaNote=d["Proforma varsayılan notu"].Text.Trim();s.QuoteNote=d["Fiyat teklifi varsayılan notu"].Text.Trim();
  s.Save(CompanySettingsPath);
  // An empty path keeps the current logo; any other image is written to BrandLogoPath as PNG
  // whatever its source format.
  if(image.Length>0){using(Image source=Image.FromFile(image))source.Save(BrandLogoPath,ImageFormat.Png);}
  f.Close();
 }
 /// <summary>
 /// The timer is stopped first so the capture runs once. Returns false, with the timer still
 /// stopped, when no other open form has the title type+" Hazırla"; otherwise it saves that form as
 /// a PNG named by whether type is "Proforma" and closes it.
 /// </summary>
 bool CaptureEditorPreview(System.Windows.Forms.Timer timer,string type){
  timer.Stop();
  Form top=Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x!=this&&x.Text==type+" Hazırla");
  if(top==null)return false;
  using(var bitmap=new Bitmap(top.Width,top.Height)){top.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));bitmap.Save(type=="Proforma"?"proforma-editor-preview.png":"quote-editor-preview.png");}
  top.Close();
  return true;
 }
 void ResumeOnlineSync(Action fetchOnline){UpdateNav();UpdateOnlineStatus(false);onlineSyncTimer.Start();fetchOnline();}
 /// <summary>
 /// Wraps an action as an event handler whose exceptions appear as a message box instead of
 /// propagating.
 /// </summary>
 static EventHandler Safe(Action action){return (s,e)=>{try{action();}catch(Exception x){MessageBox.Show(x.Message,"İşlem tamamlanamadı");}};}
 /// <summary>
 /// Checks each column name with Contains first, so the same call works for any table's grid. Fleet
 /// pricing and invoice columns are shown only when AdvancedFleet is on.
 /// </summary>
 void FormatGrid(DataGridView g){
  foreach(string hidden in new[]{"Kimlik","Gorsel","CariKimlik","Kayıt Zamanı","Güncelleme Zamanı","Fiyat Otomatik","ArşivTarihi"})if(g.Columns.Contains(hidden))g.Columns[hidden].Visible=false;
  if(!Preferences.AdvancedFleet){foreach(string hidden in new[]{"Araç Türü","Saatlik Bedel","Fiyat Birimi","Birim Fiyat","Birim","Fatura Durumu","Fatura Numarası","Fatura Tarihi","Fatura Notu"})if(g.Columns.Contains(hidden))g.Columns[hidden].Visible=false;}
  foreach(DataGridViewColumn column in g.Columns){if(column.ValueType==typeof(decimal))column.DefaultCellStyle.Format="N2";if(column.ValueType==typeof(DateTime))column.DefaultCellStyle.Format="dd.MM.yyyy";}
 }
 void EditCurrent(DataGridView g,string name){if(g.CurrentRow!=null)Edit(name,((DataRowView)g.CurrentRow.DataBoundItem).Row,null,null);}
 void DeleteCurrent(DataGridView g,string name){
  if(g.CurrentRow==null)return;
  DataRow row=((DataRowView)g.CurrentRow.DataBoundItem).Row;
  // Machine rows go to DeleteMachine and skip this confirmation. Other tables take the backup
  // before Remove so Commit receives the state before the deletion.
  if(name=="Makineler")DeleteMachine(row,this);
  else if(MessageBox.Show("Seçili kayıt silinsin mi?","Kaydı sil",MessageBoxButtons.YesNo)==DialogResult.Yes){DataSet backup=db.Copy();db.Tables[name].Rows.Remove(row);Commit(backup);}
 }
 void ShowCurrentExpenseImage(DataGridView g){if(g.CurrentRow!=null)ShowExpenseImage(((DataRowView)g.CurrentRow.DataBoundItem).Row);}
 /// <summary>
 /// Jobs and expenses are exported as currently filtered; every other table is exported whole.
 /// </summary>
 void ExportTable(string name){Export(name=="İşler"?FilteredJobs():name=="Giderler"?FilteredCosts():db.Tables[name]);}
 void PrintNamedTable(string name){PrintTable(name=="İşler"?FilteredJobs():name=="Giderler"?FilteredCosts():db.Tables[name],name=="İşler"?"Günlük İşler":name=="Makineler"?"Makine Kayıtları":name,Preferences.MonthlyView?DateTime.Today.ToString("MMMM yyyy",new CultureInfo("tr-TR")):"Tüm Kayıtlar");}
 /// <summary>
 /// The editor closes only when DeleteMachine reports success.
 /// </summary>
 void DeleteMachineAndClose(DataRow row,Form f){if(DeleteMachine(row,f))f.Close();}
 /// <summary>
 /// With automatic pricing on, Gelir is overwritten with FleetPricing.Calculate(amount,price),
 /// capped at the control's Maximum, and the hint shows the formula; a price of zero or less turns
 /// the hint red instead.
 /// </summary>
 void UpdatePricingHint(Dictionary<string,Control> inputs,CheckBox automaticPricing,Label pricingHint){
  if(!automaticPricing.Checked){pricingHint.Text="Otomatik hesaplama kapalı; geliri elle girebilirsiniz.";pricingHint.ForeColor=Theme.Muted;return;}
  decimal amount=((NumericUpDown)inputs["Saat"]).Value,price=((NumericUpDown)inputs["Birim Fiyat"]).Value;
  var income=(NumericUpDown)inputs["Gelir"];
  income.Value=Math.Min(income.Maximum,FleetPricing.Calculate(amount,price));
  string unit=inputs.ContainsKey("Birim")?inputs["Birim"].Text:"Saat";
  pricingHint.Text=price<=0?"Bu makinenin birim bedeli tanımlı değil. Birim Fiyat alanına bedeli girin.":amount.ToString("N2")+" "+unit.ToLower(new CultureInfo("tr-TR"))+" × "+Theme.Money(price)+" = "+Theme.Money(FleetPricing.Calculate(amount,price));
  pricingHint.ForeColor=price<=0?Color.Firebrick:Color.FromArgb(21,128,61);
 }
 /// <summary>
 /// Looks the machine up by its Plaka key and does nothing for an unknown plate. The operator is
 /// filled only for new records; unit and price are filled only in AdvancedFleet mode.
 /// </summary>
 void FillFromMachine(Dictionary<string,Control> inputs,CheckBox automaticPricing,DataRow editedRow){
  DataRow machine=db.Tables["Makineler"].Rows.Find(inputs["Plaka"].Text);
  if(machine==null)return;
  if(editedRow==null&&inputs.ContainsKey("Operatör"))inputs["Operatör"].Text=Convert.ToString(machine["Operatör"]);
  if(!Preferences.AdvancedFleet)return;
  string unit=machine.IsNull("Fiyat Birimi")?"Saat":Convert.ToString(machine["Fiyat Birimi"]);
  decimal price=machine.IsNull("Saatlik Bedel")?0m:Convert.ToDecimal(machine["Saatlik Bedel"]);
  DataRow customer=Accounts.FindName(db,inputs["Müşteri"].Text);
  if(customer!=null&&db.Tables.Contains("MüşteriFiyatları")){
   // Customer prices are keyed as customer Kimlik, "|", plate; a row applies only with a price
   // above zero, and its unit applies only when not blank.
   DataRow custom=db.Tables["MüşteriFiyatları"].Rows.Find(Convert.ToString(customer["Kimlik"])+"|"+Convert.ToString(machine["Plaka"]));
   if(custom!=null&&!custom.IsNull("Birim Fiyat")&&Convert.ToDecimal(custom["Birim Fiyat"])>0){
    price=Convert.ToDecimal(custom["Birim Fiyat"]);
    if(custom.Table.Columns.Contains("Birim")&&!custom.IsNull("Birim")&&!string.IsNullOrWhiteSpace(Convert.ToString(custom["Birim"])))unit=Convert.ToString(custom["Birim"]);
   }
  }
  if(inputs.ContainsKey("Birim"))inputs["Birim"].Text=unit;
  // The unit price field is written only under automatic pricing and is clamped to the range from
  // 0 to its Maximum.
  if(automaticPricing!=null&&automaticPricing.Checked){var unitPrice=(NumericUpDown)inputs["Birim Fiyat"];unitPrice.Value=Math.Max(0m,Math.Min(unitPrice.Maximum,price));}
 }
 void SaveRecord(string name,object rowKey,DataRow row,Form f,Dictionary<string,Control> inputs,CheckBox automaticPricing,ImagePicker machineImage,ComboBox customerPhone){
  // The row is looked up again by rowKey because online sync may have replaced it; an edited row
  // that no longer exists is rejected.
  DataRow currentRow=row==null?null:db.Tables[name].Rows.Find(rowKey);
  if(row!=null&&currentRow==null)throw new Exception("Kayıt online eşitleme sırasında değişti. Pencereyi kapatıp kaydı yeniden açın.");
  var values=new Dictionary<string,object>();
  foreach(KeyValuePair<string,Control> input in inputs){
   // Numeric inputs give decimals, date pickers give the date without time, and every other
   // control gives trimmed text.
   object value=input.Value is NumericUpDown?(object)((NumericUpDown)input.Value).Value:input.Value is DateTimePicker?(object)((DateTimePicker)input.Value).Value.Date:input.Value.Text.Trim();
   if(name=="İşler"&&input.Key=="Tahsilat")value=NumberEntry.ParseMoney(Convert.ToString(value),"Tahsilat");
   values[input.Key]=value;
  }
  if(name=="İşler"){
   // Fields missing from a simplified job form get defaults so the later casts and lookups find a
   // key.
   if(!values.ContainsKey("İş"))values["İş"]="";
   if(!values.ContainsKey("Operatör"))values["Operatör"]="";
   if(!values.ContainsKey("Şantiye"))values["Şantiye"]="";
   if(!values.ContainsKey("KDV Oranı"))values["KDV Oranı"]="0";
   if(Preferences.AdvancedFleet&&automaticPricing!=null){
    values["Fiyat Otomatik"]=automaticPricing.Checked;
    if(automaticPricing.Checked&&(decimal)values["Birim Fiyat"]<=0)throw new Exception("Seçilen makinenin birim bedeli tanımlı değil. Birim Fiyat alanına bedeli girin veya otomatik hesaplamayı kapatın.");
   }
   decimal vat;
   // Parsed with the Turkish culture after removing "%", so "%20" gives 20 and "20,5" gives 20.5;
   // anything outside 0–100 is rejected.
   if(!decimal.TryParse(Convert.ToString(values["KDV Oranı"]).Replace("%",""),NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out vat)||vat<0||vat>100)throw new Exception("KDV oranını kontrol edin.");
   values["KDV Oranı"]=vat;
   // Gelir is stored including VAT: 1000 at 20 becomes 1000 × 1.20 = 1200.00. UpdateVatTotal shows
   // the same figure as a preview.
   values["Gelir"]=decimal.Round((decimal)values["Gelir"]*(vat/100+1),2);
   if(values.ContainsKey("Fatura Durumu")){
    string status=Convert.ToString(values["Fatura Durumu"]);
    if(status=="Faturalandı"&&string.IsNullOrWhiteSpace(Convert.ToString(values["Fatura Numarası"])))throw new Exception("Faturalandı olarak işaretlenen iş için fatura numarasını girin.");
    // Jobs not marked "Faturalandı" lose their invoice number, and their invoice date is set to
    // DateTime.MinValue.
    if(status!="Faturalandı"){values["Fatura Numarası"]="";values["Fatura Tarihi"]=DateTime.MinValue;}
   }
  }
  if(machineImage!=null)values["Gorsel"]=machineImage.Data;
  // Required fields depend on the table, and for jobs on whether AdvancedFleet is on.
  string[] required=name=="Makineler"?new[]{"Plaka","Model"}:name!="İşler"?new[]{"Plaka","Tür"}:!Preferences.AdvancedFleet?new[]{"Plaka","Müşteri","İş","Operatör"}:new[]{"Plaka","Müşteri"};
  foreach(string field in required)if(string.IsNullOrWhiteSpace(Convert.ToString(values[field])))throw new Exception(field+" alanını doldurun.");
  // Turkish upper-casing turns "i" into "İ", so plates compare consistently later.
  values["Plaka"]=Convert.ToString(values["Plaka"]).ToUpper(new CultureInfo("tr-TR"));
  // The half-hour step rule applies whenever the unit is "Saat" or advanced fleet mode is off.
  if(name=="İşler"&&(!Preferences.AdvancedFleet||Convert.ToString(values["Birim"])=="Saat")&&!NumberEntry.HalfHour((decimal)values["Saat"]))throw new Exception("Saat miktarı 0,5 saatlik adımlarla girilmeli.");
  // Runs after the VAT step, so the collection is compared with the gross income.
  if(name=="İşler"&&(decimal)values["Tahsilat"]>(decimal)values["Gelir"])throw new Exception("Tahsilat gelirden fazla olamaz.");
  if(name=="Giderler"&&(decimal)values["Tutar"]<=0)throw new Exception("Gider tutarı sıfırdan büyük olmalı.");
  // A new machine without a valid order gets the highest existing Sıra plus one, or 1 in an empty
  // table.
  if(name=="Makineler"&&row==null&&Convert.ToInt32(values["Sıra"])<1)values["Sıra"]=db.Tables["Makineler"].Rows.Cast<DataRow>().Select(r=>Convert.ToInt32(r["Sıra"])).DefaultIfEmpty(0).Max()+1;
  // The edited row is excluded so keeping the same plate is allowed; the comparison is exact,
  // after upper-casing.
  if(name=="Makineler"&&db.Tables[name].Rows.Cast<DataRow>().Any(r=>r!=currentRow&&(string)r["Plaka"]==(string)values["Plaka"]))throw new Exception("Bu plaka zaten kayıtlı.");
  // The backup is taken after validation but before any customer is added or row changed, so
  // Commit gets the earlier state.
  DataSet backup=db.Copy();
  if(name=="İşler"){
   string customerName=Convert.ToString(values["Müşteri"]);
   DataRow customer=Accounts.FindName(db,customerName);
   // An unknown customer name creates a new account and needs a phone number; a known customer's
   // phone is updated only when one is entered.
   if(customer==null){
    if(customerPhone==null||string.IsNullOrWhiteSpace(customerPhone.Text))throw new Exception("Yeni müşteri için telefon numarasını girin.");
    customer=Accounts.Add(db,customerName,customerPhone.Text.Trim());
   }else if(customerPhone!=null&&!string.IsNullOrWhiteSpace(customerPhone.Text))customer["Telefon"]=customerPhone.Text.Trim();
   values["CariKimlik"]=customer["Kimlik"];
   values["Müşteri"]=customer["Müşteri"];
  }
  DataRow target=currentRow??db.Tables[name].NewRow();
  string old=currentRow==null?null:Convert.ToString(currentRow["Plaka"]);
  foreach(KeyValuePair<string,object> value in values)target[value.Key]=value.Value;
  if(name=="İşler"){
   target["FiyatDurumu"]="Fiyatlandırıldı";
   // An edit keeps the original creation time; a new job, or one without a stored time, gets the
   // current time.
   target["Kayıt Zamanı"]=currentRow!=null&&!currentRow.IsNull("Kayıt Zamanı")?Convert.ToDateTime(currentRow["Kayıt Zamanı"]):DateTime.Now;
  }
  // Machines are keyed by Plaka, so only other tables get a GUID Kimlik.
  if(currentRow==null){if(name!="Makineler")target["Kimlik"]=Guid.NewGuid().ToString();db.Tables[name].Rows.Add(target);}
  // Editing a machine copies the plate to related tables by case-insensitive match. Operator
  // accounts are moved only when the plate changed by more than letter case.
  if(name=="Makineler"&&old!=null){
   string plate=Convert.ToString(values["Plaka"]);
   foreach(string table in new[]{"İşler","Giderler","OperatorBildirimleri","OperatorGiderBildirimleri"})if(db.Tables.Contains(table)&&db.Tables[table].Columns.Contains("Plaka")){
    foreach(DataRow r in db.Tables[table].Rows)if(string.Equals(Convert.ToString(r["Plaka"]),old,StringComparison.OrdinalIgnoreCase))r["Plaka"]=plate;
   }
   if(!string.Equals(old,plate,StringComparison.OrdinalIgnoreCase)){
    foreach(OperatorAccount account in OperatorUsers.Load().Where(x=>string.Equals(x.Plate,old,StringComparison.OrdinalIgnoreCase)).ToArray())OperatorUsers.Put(account.Username,account.Username,account.Name,plate,"",account.Active);
   }
  }
  Commit(backup);
  f.DialogResult=DialogResult.OK;
  f.Close();
 }
 void UpdateVatTotal(Dictionary<string,Control> inputs,ComboBox vat,Label vatTotal){
  decimal income=((NumericUpDown)inputs["Gelir"]).Value,rate;
  if(!decimal.TryParse(vat.Text.Replace("%",""),NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out rate)||rate<0||rate>100)vatTotal.Text="KDV oranını % olarak girin.";
  else vatTotal.Text="KDV dahil toplam: "+Theme.Money(decimal.Round(income*(rate/100+1),2));
 }
 void ApplyModelImage(ComboBox modelBox,ImagePicker machineImage){string data;if(ModelCatalog.TryImage(modelBox.Text,out data))machineImage.Data=data;}
 void ToggleAutomaticPricing(Dictionary<string,Control> inputs,CheckBox automaticPricing,Action calculate){inputs["Birim Fiyat"].Enabled=automaticPricing.Checked;calculate();}
 /// <summary>
 /// The old value is read by column name, so old may belong to a different copy of the table, such
 /// as a backup.
 /// </summary>
 static bool ColumnChanged(DataRow row,DataRow old,DataColumn c){return !object.Equals(row[c],old[c.ColumnName]);}
 /// <summary>
 /// The date range includes both ends, and the "all" checkbox ignores dates.
 /// </summary>
 bool JobInRange(DataRow r,string plate){return (string)r["Plaka"]==plate&&(all.Checked||(DateTime)r["Tarih"]>=start.Value.Date&&(DateTime)r["Tarih"]<=end.Value.Date);}
 static IEnumerable<string> QuotedHeaders(IEnumerable<DataColumn> columns,Func<object,string> q){return columns.Select(c=>q(c.ColumnName));}
 static IEnumerable<string> QuotedCells(IEnumerable<DataColumn> columns,DataRow r,Func<object,string> q){return columns.Select(c=>q(r[c]));}
 void FitSidebar(AnimatedSidebar side,PictureBox brand,FlowLayoutPanel nav,Panel foot,Panel userPanel,Panel settingsPanel){
  // Below 790 pixels of height, the brand, panels and buttons shrink.
  bool compact=side.ClientSize.Height<790;
  brand.Height=compact?105:150;userPanel.Height=compact?32:38;settingsPanel.Height=compact?46:54;foot.Height=compact?72:88;
  nav.Padding=new Padding(0,compact?4:8,0,0);
  // Buttons fill the sidebar width but stay at least 150 pixels wide.
  foreach(Button button in navButtons){button.Width=Math.Max(150,side.ClientSize.Width-side.Padding.Horizontal-2);button.Height=compact?38:44;button.Margin=new Padding(0,0,0,compact?4:7);}
 }
 void OpenTab(int index){CloseWorkspace();tabs.SelectedIndex=index;UpdateNav();}
 static void ShowMoreMenu(ContextMenuStrip moreMenu,Button more){moreMenu.Show(more,new Point(0,more.Height));}
 /// <summary>
 /// Four buttons at 120 pixels need 4×120 + 3×10 = 510 pixels. With that much room right of the
 /// title label they share one row at y=22; otherwise they wrap from y=88 and the panel height
 /// grows to fit.
 /// </summary>
 void LayoutFleetTitle(Panel title,Button add,Button exportFleet,Button printFleet,Button more){
  Button[] buttons={printFleet,exportFleet,more,add};
  int left=fleetTitleLabel.Right+24;
  int needed=buttons.Sum(b=>b.Width)+10*(buttons.Length-1);
  if(title.Width-left>=needed){
   int x=title.Width;
   // Placed from the right edge in reverse, so print, export, more and add read left to right in
   // both layouts.
   foreach(Button button in buttons.Reverse()){x-=button.Width;button.Location=new Point(x,22);x-=10;}
   title.Height=90;
  }else{
   int x=0,y=88;
   foreach(Button button in buttons){if(x>0&&x+button.Width>title.Width){x=0;y+=button.Height+7;}button.Location=new Point(x,y);x+=button.Width+9;}
   title.Height=y+buttons.Max(b=>b.Height)+10;
  }
 }
 static void PlaceSearchBox(Panel filters,Panel searchBox){searchBox.Location=new Point(filters.Width-310,5);}
 /// <summary>
 /// An empty search always matches, because IndexOf of an empty string returns 0.
 /// </summary>
 bool MatchesSearch(DataRow r,string column){return Convert.ToString(r[column]).IndexOf(search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)>=0;}
 /// <summary>
 /// Inactive rows never match; an empty query matches every active row.
 /// </summary>
 bool IsActiveMatch(DataRow r,string query){return Convert.ToBoolean(r["Aktif"])&&(query.Length==0||new[]{"Plaka","Model","Operatör"}.Any(c=>MatchesQuery(r,c,query)));}
}
