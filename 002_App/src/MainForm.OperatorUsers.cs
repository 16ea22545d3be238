/*
 * Provides the operator-facing panels and dialogs: operator accounts, pending expense
 * notifications, edits to operator work submissions, announcements and a read-only grid factory.
 * Account data is read and written through OperatorUsers and OnlineLiveSync, not db. Expense and
 * submission edits change db rows between db.Copy() and Commit. Each panel rebuilds its grid
 * through a refresh lambda after an action.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
    internal partial class MainForm
    {
        Control OperatorUsersGrid()
        {
            var g=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,EnableHeadersVisualStyles=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None};
            FormatGrid(g);
            // Rebuilt from OperatorUsers.Load on every refresh, with four string columns. Active
            // is shown as "Aktif" or "Pasif".
            Action refresh=()=>{var t=new DataTable("Operatör Kullanıcıları");foreach(string c in new[]{"Kullanıcı Adı","İsim Soyisim","Makine","Durum"})t.Columns.Add(c);foreach(var u in OperatorUsers.Load())t.Rows.Add(u.Username,u.Name,u.Plate,u.Active?"Aktif":"Pasif");g.DataSource=t;};
            refresh();
            Button @new=Button("Yeni Operatör",()=>{EditOperatorUser(null);refresh();});
            // The username cell is the key passed to the editor. With no current row, nothing
            // happens.
            Button modify=Button("Seçileni Düzenle",()=>{if(g.CurrentRow!=null){EditOperatorUser(Convert.ToString(g.CurrentRow.Cells["Kullanıcı Adı"].Value));refresh();}});
            var panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,0,0,10)};
            panel.Controls.Add(@new);panel.Controls.Add(modify);
            var container=new Panel{Dock=DockStyle.Fill};
            container.Controls.Add(g);container.Controls.Add(panel);
            return container;
        }

 Control ExpenseNotifications() {
 var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, EnableHeadersVisualStyles = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
 FormatGrid(g);
 // The grid shows a schema clone holding only "Bekliyor" rows, newest KayitZamani first. Its rows
 // are copies, so actions must find the real row in db by Kimlik (see selected).
 Action refresh=()=>{var t=db.Tables["OperatorGiderBildirimleri"].Clone();foreach(DataRow row in db.Tables["OperatorGiderBildirimleri"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["Durum"])=="Bekliyor").OrderByDescending(r=>Convert.ToDateTime(r["KayitZamani"])))t.ImportRow(row);g.DataSource=t;};g.DataBindingComplete+=(s,e)=>{foreach(string x in new[]{"Kimlik","Gorsel","Güncelleme Zamanı"})if(g.Columns.Contains(x))g.Columns[x].Visible=false;};
 Func<DataRow> selected=()=>g.CurrentRow==null?null:db.Tables["OperatorGiderBildirimleri"].Rows.Find(g.CurrentRow.Cells["Kimlik"].Value);
 Button image=Button("Fotoğrafa Bak",()=>{var item=selected();if(item!=null)ShowExpenseImage(item);});
 // The plate must match a machine row whose Aktif is not false; a null or DBNull Aktif counts as
 // active. The expense keeps the notification's Kimlik, image and amount, and its description is
 // prefixed with the operator name. Setting Durum to "Onaylandı" drops the notification from the
 // next refresh.
 Button approve=Button("Gideri Oluştur",()=>{var item=selected();if(item==null)return;var machine=db.Tables["Makineler"].Rows.Find(item["Plaka"]);if(machine==null||false.Equals(machine["Aktif"])){MessageBox.Show("Harcama plakası makine listesinde bulunamadı. Önce plakayı Makineler bölümüne ekleyin.","Gider Oluşturulamadı");return;}var before=db.Copy();var r=db.Tables["Giderler"].NewRow();r["Kimlik"]=item["Kimlik"];r["Tarih"]=item["Tarih"];r["Plaka"]=machine["Plaka"];r["Tür"]=item["Tür"];r["Açıklama"]="OPERATÖR: "+item["OperatorAd"]+" · "+item["Açıklama"];r["Tutar"]=item["Tutar"];r["Gorsel"]=item["Gorsel"];db.Tables["Giderler"].Rows.Add(r);item["Durum"]="Onaylandı";Commit(before);refresh();});
 // Rejection only changes Durum; no expense row is created.
 Button reject=Button("Reddet",()=>{var item=selected();if(item==null)return;var before=db.Copy();item["Durum"]="Reddedildi";Commit(before);refresh();});
 var panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,0,0,10)};
 panel.Controls.Add(image);panel.Controls.Add(approve);panel.Controls.Add(reject);
 var container=new Panel{Dock=DockStyle.Fill};
 container.Controls.Add(g);container.Controls.Add(panel);
 refresh();
 return container;
    }
 /// <summary>
 /// A null or unknown original opens a blank create form; the lookup ignores case. On save, the
 /// write check, the online save and the local Put run in that order, so a failure at one step
 /// skips the later steps. Any exception is shown, and the dialog stays open. The plate list offers
 /// machines whose Aktif is not false, but DropDown style also allows free text. The online call
 /// receives no plate.
 /// </summary>
 void EditOperatorUser(string original){var found=OperatorUsers.Load().FirstOrDefault(x=>string.Equals(x.Username,original,StringComparison.OrdinalIgnoreCase));using(var f=Modal(found==null?"Operatör Hesabı Oluştur":"Operatör Hesabını Düzenle"))using(var panel=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(30)})using(var user=new TextBox{Text=found==null?"":found.Username})using(var name=new TextBox{Text=found==null?"":found.Name})using(var plateBox=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,Text=found==null?"":found.Plate})using(var pass=new TextBox{UseSystemPasswordChar=true})using(var active=new CheckBox{Text="Hesap aktif",Checked=found==null||found.Active})using(var save=Button("Kaydet",()=>{try{OfflineLicense.RequireWrite();OnlineLiveSync.SaveOperator(original,user.Text,name.Text,pass.Text,active.Checked);OperatorUsers.Put(original,user.Text,name.Text,plateBox.Text,pass.Text,active.Checked);Audit.Event("Operatör Kullanıcısı",(found==null?"Eklendi: ":"Güncellendi: ")+user.Text);f.Close();}catch(Exception x){MessageBox.Show(x.Message,"Operatör Kaydedilemedi");}}))using(var passwordNote=new Label{Text=found==null?"":"Mevcut parola korunur. Değiştirmek istemiyorsanız yeni parola alanını boş bırakın.",AutoSize=true,Margin=new Padding(0,0,0,12),ForeColor=Color.FromArgb(100,108,122)}){void row(string label,Control c){panel.Controls.Add(new Label{Text=label,AutoSize=true});c.Width=450;c.Margin=new Padding(0,4,0,12);panel.Controls.Add(c);}plateBox.Items.AddRange(db.Tables["Makineler"].Rows.Cast<DataRow>().Where(m=>!false.Equals(m["Aktif"])).Select(m=>m["Plaka"]).ToArray());row("Kullanıcı Adı",user);row("İsim Soyisim",name);row("Atanan Plaka",plateBox);row("Operatör Parolası",pass);panel.Controls.Add(passwordNote);panel.Controls.Add(active);save.Width=185;panel.Controls.Add(save);f.Controls.Add(panel);f.ClientSize=panel.PreferredSize;f.ShowDialog(this);} }

 void EditSubmission(DataRow r){
 // Parses a stored time string onto today's date; an unparsable value becomes midnight. Only the
 // time of day is used later.
 DateTime Time(object v)=>DateTime.Today.Add(TimeSpan.TryParse(Convert.ToString(v),out var t)?t:TimeSpan.Zero);
 using(var f=Modal("Operatör Bildirimini Düzenle"))
 using(var panel=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(24)})
 using(var date=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=Convert.ToDateTime(r["Tarih"])})
 using(var plateBox=new TextBox{Text=Convert.ToString(r["Plaka"])})
 using(var company=new TextBox{Text=Convert.ToString(r["Firma"])})
 using(var place=new TextBox{Text=Convert.ToString(r["Yer"])})
 using(var work=new TextBox{Text=Convert.ToString(r["YapilanIs"])})
 using(var startBox=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=Time(r["Baslangic"])})
 using(var endBox=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=Time(r["Bitis"])})
 {
 void row(string label,Control c){panel.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new Padding(0,9,0,0),Font=new Font("Segoe UI",10,FontStyle.Bold)});c.Dock=DockStyle.Top;c.Margin=new Padding(0,4,0,10);panel.Controls.Add(c);}
 row("Tarih",date);row("Plaka",plateBox);row("Müşteri",company);row("Şantiye",place);row("Yapılan İş",work);row("Başlangıç",startBox);row("Bitiş",endBox);
 // End must be after start on the same day, so shifts past midnight are rejected. Saat is the
 // difference in hours: 08:00 to 17:30 gives 9.5. The plate is trimmed and upper-cased with
 // Turkish rules, so "i" becomes "İ". The submissions list is refreshed after the dialog closes.
 Button save=Button("Kaydet",()=>{if(string.IsNullOrWhiteSpace(plateBox.Text)||string.IsNullOrWhiteSpace(company.Text)||endBox.Value<=startBox.Value)throw new Exception("Plaka, müşteri ve çalışma saatlerini kontrol edin.");var before=db.Copy();r["Tarih"]=date.Value.Date;r["Plaka"]=plateBox.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"));r["Firma"]=company.Text.Trim();r["Yer"]=place.Text.Trim();r["YapilanIs"]=work.Text.Trim();r["Baslangic"]=startBox.Value.ToString("HH:mm");r["Bitis"]=endBox.Value.ToString("HH:mm");r["Saat"]=Convert.ToDecimal((endBox.Value-startBox.Value).TotalHours);Commit(before);f.Close();RefreshSubmissions();});
 panel.Controls.Add(save);f.Controls.Add(panel);f.ShowDialog(this);}}

        /// <summary>
        /// Both fields need at least 3 characters after trimming. A failed check or send shows the
        /// message and keeps the dialog open. Only a successful send shows the confirmation and
        /// closes it.
        /// </summary>
        void NewAnnouncement(){using(var f=Modal("Yeni Duyuru"))using(var title=In(new TextBox()))using(var message=In(new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical}))using(var send=Button("Duyuruyu Gönder",()=>{try{if(title.Text.Trim().Length<3||message.Text.Trim().Length<3)throw new Exception("Başlık ve mesaj en az 3 karakter olmalı.");OnlineLiveSync.SendAnnouncement(title.Text,message.Text);}catch(Exception x){MessageBox.Show(x.Message,"Duyuru Gönderilemedi");return;}MessageBox.Show("Duyuru online ve mobil operatörlere gönderildi.");f.Close();},200)){f.Controls.Add(new Label{Text="Operatörlere gönderilecek duyuru",AutoSize=true,Padding=new Padding(0,0,0,12),Font=new Font("Segoe UI",13,FontStyle.Bold)});f.Controls.Add(new Label{Text="Başlık",AutoSize=true});title.Width=520;title.Margin=new Padding(0,5,0,12);f.Controls.Add(title);f.Controls.Add(new Label{Text="Mesaj",AutoSize=true});message.Width=520;message.Height=150;message.Margin=new Padding(0,5,0,12);f.Controls.Add(message);f.Controls.Add(send);f.ShowDialog(this);}}

 DataGridView Grid(DataView v){var g=new DataGridView{Dock=DockStyle.Fill,DataSource=v,AllowUserToAddRows=false,ReadOnly=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,EnableHeadersVisualStyles=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None};
 FormatGrid(g);
 // Fatura Tarihi and Fatura Notu are always hidden. Fatura Durumu and Fatura Numarası are shown
 // only when Preferences.AdvancedFleet is on. Columns are re-checked after every binding.
 g.DataBindingComplete+=delegate{foreach(string x in new[]{"Fatura Durumu","Fatura Numarası","Fatura Tarihi","Fatura Notu"})if(g.Columns.Contains(x))g.Columns[x].Visible=Preferences.AdvancedFleet&&(x=="Fatura Durumu"||x=="Fatura Numarası");};
 return g;}
    }
