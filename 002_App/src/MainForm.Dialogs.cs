/*
 * Builds the main form's dialogs and panels over the shared DataSet db. They cover turning a
 * pending operator notification into a job row, a print preview with paging and zoom, main-user
 * password prompts, invoice tracking and a per-customer invoice list. Code that changes db takes a
 * db.Copy() before its first change and passes it to Commit afterwards. Each panel keeps a refresh
 * lambda that re-reads db and is called again after every button action or child dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
    internal partial class MainForm : Form {
        void TransferNotification(string notificationId,Form f,NumericUpDown income,NumericUpDown paid,NumericUpDown vat,NumericUpDown billedHours,CheckBox later,Func<decimal> grossIncome){
 // The amount checks below apply only when pricing is not deferred; with later checked, income and
 // payment are neither checked nor stored. Example: gross 1200 and paid 1500 fails the second
 // check.
 decimal gross=grossIncome();
 if(!later.Checked&&income.Value<=0)throw new Exception("Gelir sıfırdan büyük olmalı.");
 if(!later.Checked&&paid.Value>gross)throw new Exception("Tahsilat KDV dahil gelirden fazla olamaz.");
 // The notification is looked up again by id, because the caller's list can be stale. A row that
 // is missing, deleted, detached or no longer "Bekliyor" stops the transfer before anything is
 // changed.
 DataRow n=db.Tables["OperatorBildirimleri"].Rows.Find(notificationId);
 if(n==null||n.RowState==DataRowState.Deleted||n.RowState==DataRowState.Detached)throw new Exception("Bildirim eşitleme sırasında yenilendi. Listeyi yenileyip tekrar deneyin.");
 if(Convert.ToString(n["Durum"])!="Bekliyor")throw new Exception("Bu bildirim daha önce işleme alınmış.");
 // The snapshot is taken after validation but before the customer lookup-or-add, so a newly
 // created customer is part of the same change as the job row.
 var before=db.Copy();
 DataRow customer=Accounts.FindName(db,Convert.ToString(n["Firma"]))??Accounts.Add(db,Convert.ToString(n["Firma"]),"");
 string id=Guid.NewGuid().ToString();
 var r=db.Tables["İşler"].NewRow();
 r["Kimlik"]=id;r["Tarih"]=n["Tarih"];r["Plaka"]=n["Plaka"];r["Müşteri"]=customer["Müşteri"];r["Şantiye"]=n["Yer"];r["İş"]=n["YapilanIs"];r["Operatör"]=n["OperatorAd"];
 // Deferred pricing stores zero for Gelir, Tahsilat and KDV Oranı and marks the row "Fiyatlandırma
 // Bekliyor", so the job can be priced later.
 r["Saat"]=billedHours.Value;r["Gelir"]=later.Checked?0m:gross;r["Kayıt Zamanı"]=DateTime.Now;r["Tahsilat"]=later.Checked?0m:paid.Value;r["KDV Oranı"]=later.Checked?0m:vat.Value;r["CariKimlik"]=customer["Kimlik"];r["FiyatDurumu"]=later.Checked?"Fiyatlandırma Bekliyor":"Fiyatlandırıldı";
 db.Tables["İşler"].Rows.Add(r);
 // The notification records the new job's Kimlik in IsKimlik and leaves the "Bekliyor" state,
 // which blocks a second transfer through the check above.
 n["Durum"]="Aktarıldı";n["IsKimlik"]=id;
 Commit(before);
 Audit.Event("Operatör Bildirimi Aktarıldı","Bildirim: "+notificationId+" · İş: "+id+" · "+r["FiyatDurumu"]);
 f.Close();}

        void ShowPrintPreview(string title,PrintDocument document,Func<int> pageCount){
 using(var f=Modal(title)){
 // Wraps the caller's page count so the label and the next-page limit always see at least 1, even
 // when the count is zero, negative or throws.
 Func<int> pages=()=>{try{return Math.Max(1,pageCount());}catch{return 1;}};
 var bar=new Panel{Dock=DockStyle.Top,Height=52,BackColor=Color.White,Padding=new Padding(12,7,12,7)};
 var preview=new PrintPreviewControl{Dock=DockStyle.Fill,Document=document,AutoZoom=true,UseAntiAlias=true};
 var pageLabel=new Label{AutoSize=true,Margin=new Padding(12,10,12,0)};var zoomLabel=new Label{AutoSize=true,Margin=new Padding(0,10,0,0)};
 bool fit=true;
 bar.Paint+=(s,e)=>{using(Pen p=new Pen(Color.FromArgb(232,222,224)))e.Graphics.DrawLine(p,0,bar.Height-1,bar.Width,bar.Height-1);};
 // StartPage is zero-based, so it is shown plus one. Zoom is a factor, shown as a rounded
 // percentage.
 Action refresh=()=>{pageLabel.Text="Sayfa "+(preview.StartPage+1)+" / "+pages();zoomLabel.Text="%"+Math.Round(preview.Zoom*100);};
 Button PreviewButton(string text,Action run,int width){Button b=Button(text,()=>{run();refresh();});b.Tag="secondary";b.AutoSize=false;b.Size=new Size(width,38);b.Margin=new Padding(0,1,6,0);b.Font=new Font("Segoe UI",10,FontStyle.Bold);return b;}
 Action previous=()=>preview.StartPage=Math.Max(0,preview.StartPage-1);
 // Clamped to the last page: with 3 pages, StartPage stops at 2.
 Action next=()=>preview.StartPage=Math.Min(pages()-1,preview.StartPage+1);
 // Each step multiplies by 1.2, or divides by 1.2, and clamps to 25%–300%. Example: zoom 2.9
 // becomes 3.48, which is cut to 3. AutoZoom is turned off, or the control would override the
 // manual value.
 Action<double> zoomBy=factor=>{double current=preview.Zoom;fit=false;preview.AutoZoom=false;preview.Zoom=Math.Max(.25,Math.Min(3,current*factor));};
 Action fitPage=()=>{fit=true;preview.AutoZoom=true;};
 var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
 buttons.Controls.AddRange(new Control[]{PreviewButton("‹",previous,44),PreviewButton("›",next,44),PreviewButton("−",()=>zoomBy(1/1.2),44),PreviewButton("+",()=>zoomBy(1.2),44),PreviewButton("Sığdır",fitPage,90),pageLabel,zoomLabel});
 bar.Controls.Add(buttons);
 // Re-reads page and zoom every 500 ms, so the labels also follow changes that come from neither
 // the buttons nor the keys.
 var tick=new System.Windows.Forms.Timer{Interval=500};
 preview.StartPageChanged+=(s,e)=>refresh();
 f.KeyPreview=true;
 // PageDown or Ctrl+Right goes forward, PageUp or Ctrl+Left goes back, Ctrl+Plus and Ctrl+Minus
 // zoom, and Ctrl+0 returns to fit-to-page.
 f.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Next||(e.KeyCode==Keys.Right&&e.Control)){next();refresh();e.Handled=true;}else if(e.KeyCode==Keys.Prior||(e.KeyCode==Keys.Left&&e.Control)){previous();refresh();e.Handled=true;}else if(e.Control&&(e.KeyCode==Keys.Oemplus||e.KeyCode==Keys.Add)){zoomBy(1.2);refresh();e.Handled=true;}else if(e.Control&&(e.KeyCode==Keys.OemMinus||e.KeyCode==Keys.Subtract)){zoomBy(1/1.2);refresh();e.Handled=true;}else if(e.Control&&e.KeyCode==Keys.D0){fitPage();refresh();e.Handled=true;}};
 tick.Tick+=(s,e)=>refresh();
 f.FormClosed+=(s,e)=>tick.Dispose();
 // The Fill preview is added before the Top bar, so the bar is laid out first and the preview
 // takes the remaining space.
 f.Controls.Add(preview);f.Controls.Add(bar);refresh();tick.Start();f.ShowDialog(this);}}

        /// <summary>
        /// Returns true only after a correct main-user password. A wrong one clears the box and
        /// keeps the dialog open, and closing the dialog any other way returns false.
        /// </summary>
        bool VerifyMainUser(){bool approved=false;
 using(var f=Modal("Ana Kullanıcı Doğrulaması"))using(var password=new TextBox{UseSystemPasswordChar=true,Width=320})using(var error=new Label{AutoSize=true,ForeColor=Color.FromArgb(200,40,40)}){
 Button ok=Button("Doğrula",()=>{if(!Preferences.Verify(Preferences.Username,password.Text)){error.Text="Ana kullanıcı parolası hatalı.";password.Clear();password.Focus();}else{approved=true;f.Close();}});
 f.AcceptButton=ok;f.Shown+=(s,e)=>password.Focus();
 f.Controls.Add(new Label{Text="Ana kullanıcı parolası",AutoSize=true});f.Controls.Add(password);f.Controls.Add(error);f.Controls.Add(ok);f.ShowDialog(this);}
 return approved;}

        /// <summary>
        /// Same prompt and result rules as VerifyMainUser.
        /// </summary>
        bool ConfirmMainUser(){bool approved=false;
 using(var verify=Modal("Ana Kullanıcı Doğrulaması"))using(var password=new TextBox{UseSystemPasswordChar=true,Width=320})using(var error=new Label{AutoSize=true,ForeColor=Color.FromArgb(200,40,40)}){
 Button ok=Button("Doğrula",()=>{if(!Preferences.Verify(Preferences.Username,password.Text)){error.Text="Ana kullanıcı parolası hatalı.";password.Clear();password.Focus();}else{approved=true;verify.Close();}});
 verify.AcceptButton=ok;verify.Shown+=(s,e)=>password.Focus();
 verify.Controls.Add(new Label{Text="Ana kullanıcı parolası",AutoSize=true});verify.Controls.Add(password);verify.Controls.Add(error);verify.Controls.Add(ok);verify.ShowDialog(this);}
 return approved;}

        /// <summary>
        /// Reports whether the machines window shows a "Makineyi Sil" button. The 300 ms timer is
        /// started before open runs, so its tick can still fire while open holds its own dialog
        /// loop. The tick stops the timer, takes the first other open form whose title contains
        /// "Makineler", searches every nested control and then closes that form. If no such form
        /// exists at that moment, the result stays false.
        /// </summary>
        bool MachineDeleteVisible(Action open){bool found=false;
 using(var timer=new System.Windows.Forms.Timer{Interval=300}){
 timer.Tick+=(s,e)=>{timer.Stop();Form machines=Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x!=this&&x.Text.Contains("Makineler"));if(machines!=null){found=machines.Controls.Cast<Control>().SelectMany(AllControls).OfType<Button>().Any(b=>b.Text=="Makineyi Sil");machines.Close();}};
 timer.Start();open();}
 return found;}

        /// <summary>
        /// Depth-first and pre-order: yields the control itself, then each child subtree in
        /// Controls order.
        /// </summary>
        static IEnumerable<Control> AllControls(Control c){yield return c;foreach(Control child in c.Controls)foreach(Control x in AllControls(child))yield return x;}

        Control InvoiceTracking(){
 var table=new DataView(db.Tables["İşler"]);
 var status=new ComboBox{Width=230,DropDownStyle=ComboBoxStyle.DropDownList};status.Items.AddRange(new object[]{"Tümü","Fatura bekliyor","Faturalandı"});
 var summary=new Label{AutoSize=true,Padding=new Padding(12,8,0,8)};
 var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=table,ReadOnly=true,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None};
 FormatGrid(grid);
 // Index 0 ("Tümü") clears the filter. Other choices filter on Fatura Durumu, with single quotes
 // doubled for the RowFilter expression. Both totals sum Gelir over the whole table, not the
 // filtered view, so the summary stays the same whichever status is chosen.
 Action refresh=()=>{string selected=Convert.ToString(status.SelectedItem);table.RowFilter=status.SelectedIndex<=0?"":"[Fatura Durumu] = '"+selected.Replace("'","''")+"'";decimal waiting=db.Tables["İşler"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["Fatura Durumu"])=="Fatura bekliyor").Sum(r=>Convert.ToDecimal(r["Gelir"]));decimal billed=db.Tables["İşler"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["Fatura Durumu"])=="Faturalandı").Sum(r=>Convert.ToDecimal(r["Gelir"]));summary.Text="Bekleyen: "+Theme.Money(waiting)+"   •   Faturalanan: "+Theme.Money(billed);};
 status.SelectedIndexChanged+=(s,e)=>refresh();
 grid.DataBindingComplete+=(s,e)=>{foreach(string x in new[]{"Kimlik","CariKimlik","Gorsel","Kayıt Zamanı","Güncelleme Zamanı","Fiyat Otomatik","Fatura Notu"})if(grid.Columns.Contains(x))grid.Columns[x].Visible=false;foreach(DataGridViewColumn c in grid.Columns){if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N2";if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="dd.MM.yyyy";}};
 // DateTime.MinValue marks a job with no invoice date and is shown as a dash.
 grid.CellFormatting+=(s,e)=>{if(e.RowIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Fatura Tarihi"&&e.Value is DateTime&&(DateTime)e.Value==DateTime.MinValue){e.Value="—";e.FormattingApplied=true;}};
 Button edit=Button("Seçileni Düzenle",()=>{if(grid.CurrentRow==null)return;Edit("İşler",((DataRowView)grid.CurrentRow.DataBoundItem).Row,null,null);refresh();});
 // Exports only the rows passing the current status filter.
 Button export=Button("Dışa Aktar",()=>Export(table.ToTable()));
 var panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,0,0,10)};
 panel.Controls.Add(status);panel.Controls.Add(edit);panel.Controls.Add(export);panel.Controls.Add(summary);
 var container=new Panel{Dock=DockStyle.Fill};
 container.Controls.Add(grid);container.Controls.Add(panel);
 // Setting the index raises SelectedIndexChanged, which already refreshes. The explicit call
 // covers the case where the index was already 0.
 status.SelectedIndex=0;refresh();
 return container;}

        void CustomerInvoicesDialog(string customerId){
 using(var f=Modal("Cari Faturaları")){
 var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None};
 FormatGrid(grid);
 // The grid is rebound to a fresh CustomerInvoices result each time, so column formatting and
 // hiding Kimlik are applied again after every rebind.
 Action refresh=()=>{grid.DataSource=CustomerInvoices(customerId);if(grid.Columns.Contains("Kimlik"))grid.Columns["Kimlik"].Visible=false;foreach(DataGridViewColumn c in grid.Columns)if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N2";};
 // The hidden Kimlik cell is the key back to the Faturalar row. With no current row this yields
 // null.
 Func<DataRow> selected=()=>grid.CurrentRow==null?null:db.Tables["Faturalar"].Rows.Find(Convert.ToString(grid.CurrentRow.Cells["Kimlik"].Value));
 Button create=Button("Fatura Oluştur",()=>{CreateCustomerInvoice(customerId,f);refresh();});
 Button collect=Button("Tahsilat Al",()=>{var invoice=selected();if(invoice==null)throw new Exception("Önce bir fatura seçin.");CollectInvoice(invoice,f);refresh();});
 var panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,0,0,10)};
 panel.Controls.Add(create);panel.Controls.Add(collect);
 f.Controls.Add(grid);f.Controls.Add(panel);refresh();f.ShowDialog(this);}}
    }
