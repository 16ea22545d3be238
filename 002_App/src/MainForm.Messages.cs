/*
 * These are the operator-facing admin screens of the main form: editing pending operator
 * submissions, showing expense photos, sharing a submission through a WhatsApp link and the
 * clipboard, sending announcements and messages, archiving machines behind a password, and a
 * polling alert for unread pending submissions. Most changes follow one order: take db.Copy(),
 * change rows, pass the snapshot to Commit, then write an Audit.Event. A 700 ms timer drives
 * AlertTick, which either marks pending submissions read while the inbox tab is open or plays a
 * tone at most every 30 seconds. The two public Validate methods drive the real UI and throw when
 * what it shows does not match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class MainForm:Form{

  /// <summary>
  /// Adds one pending and one transferred test row, each with its own Guid key, so that the pending
  /// view and the archive view should each show exactly one of them.
  /// </summary>
  public void ValidateOperatorInboxUi(){var t=db.Tables["OperatorBildirimleri"]; string a=Guid.NewGuid().ToString(),b=Guid.NewGuid().ToString();
    t.Rows.Add(a,"test","TEST OPERATÖR","34 MNT 204","TEST FİRMA","TEST YER","TEST İŞ","","Bekliyor","",DateTime.Today,8m,DateTime.Now);
    t.Rows.Add(b,"test","TEST OPERATÖR","34 MNT 204","TEST FİRMA","TEST YER","TEST İŞ","","Aktarıldı","job",DateTime.Today,8m,DateTime.Now.AddMinutes(-1));
    // Index 7 is the tab that AlertTick also treats as the operator inbox.
    tabs.SelectedIndex=7;operatorArchive=false;RefreshSubmissions();
    var pending=(DataTable)operatorGrid.DataSource;
    if(pending.Rows.Count!=1||Convert.ToString(pending.Rows[0]["Bildirim"])!="YENİ")throw new Exception("Bekleyen bildirim veya zil görünümü");
    operatorArchive=true;RefreshSubmissions();
    var archived=(DataTable)operatorGrid.DataSource;
    if(archived.Rows.Count!=1||Convert.ToString(archived.Rows[0]["Durum"])!="Aktarıldı")throw new Exception("Bildirim arşivi filtresi");
    // Only controls placed directly on the tab page are checked, not controls nested inside them.
    if(tabs.TabPages[7].Controls.Cast<Control>().Any(c=>c is PictureBox))throw new Exception("Eski sabit görsel paneli kaldırılmadı");
    if(operatorGrid.ContextMenuStrip==null || operatorGrid.ContextMenuStrip.Items.Cast<ToolStripItem>().All(x=>x.Text!="Görseli Bilgisayara Kaydet"))throw new Exception("Görsel kaydetme sağ tık menüsü bulunamadı");
    // Renders the whole form into a bitmap and saves it under a relative file name, so it lands in
    // the process's current directory.
    using(var shot=new Bitmap(Width,Height)){DrawToBitmap(shot,new Rectangle(0,0,shot.Width,shot.Height));
    shot.Save("operator-inbox-v22.png");}
    // Rows.Find looks rows up by primary key, so this removal depends on the table having its key
    // column set.
    t.Rows.Remove(t.Rows.Find(a));t.Rows.Remove(t.Rows.Find(b));operatorArchive=false;RefreshSubmissions();tabs.SelectedIndex=0;UpdateNav();
  }
  /// <summary>
  /// With nothing selected this returns quietly; a row whose Durum is not Bekliyor is refused by
  /// throwing before any dialog opens.
  /// </summary>
  private void EditSelectedSubmission(){var r=SelectedSubmission();if(r==null)return;
    if(Convert.ToString(r["Durum"])!="Bekliyor")throw new Exception("Yalnızca bekleyen bildirim düzenlenebilir.");
    var f=new Form{Text="Operatör Bildirimini Düzenle",ClientSize=new Size(620,580),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Theme.Bg};
    using(f){
    var date=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=Convert.ToDateTime(r["Tarih"])};
    var plateBox=new TextBox{Text=Convert.ToString(r["Plaka"])};
    var company=new TextBox{Text=Convert.ToString(r["Firma"])};
    var place=new TextBox{Text=Convert.ToString(r["Yer"])};
    var work=new TextBox{Text=Convert.ToString(r["YapilanIs"]),Multiline=true,Height=65};
    // The pickers show only HH:mm, so the stored time from OperatorWork.Time is added to today's
    // date just to give the control a full DateTime.
    var startBox=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=DateTime.Today.Add(OperatorWork.Time(r["Baslangic"]))};
    var endBox=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=DateTime.Today.Add(OperatorWork.Time(r["Bitis"]))};
    var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(22),AutoScroll=true};
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // With two columns the panel fills row by row, so each call puts its label in the 160-pixel
    // column and its control in the stretching column.
    Action<string,Control> add=(l,c)=>{panel.Controls.Add(new Label{Text=l,AutoSize=true});c.Dock=DockStyle.Top;panel.Controls.Add(c);};
    add("Tarih",date);add("Plaka",plateBox);add("Müşteri / Firma",company);add("Şantiye / Yer",place);add("Yapılan İş",work);add("Başlangıç",startBox);add("Bitiş",endBox);
    // If SubmissionRules.Update or Commit throws, the message is shown and the dialog stays open
    // for correction; the audit entry, closing and refresh happen only on success.
    var b=Button("Değişiklikleri Kaydet",()=>{var before=db.Copy();try{SubmissionRules.Update(r,date.Value,plateBox.Text,company.Text,place.Text,work.Text,startBox.Value,endBox.Value);Commit(before);}catch(Exception x){MessageBox.Show(x.Message,"Düzenleme Yapılamadı");return;}Audit.Event("Operatör bildirimi düzenlendi",(string)r["OperatorAd"]+" · "+plateBox.Text+" · "+company.Text);f.Close();RefreshSubmissions();});
    // The empty label takes the left cell, so the save button lines up under the input column.
    panel.Controls.Add(new Label());panel.Controls.Add(b);f.Controls.Add(panel);Theme.Style(f);f.ShowDialog(this);
    }
  }
  /// <summary>
  /// Rows from tables without a Gorsel column are ignored; a missing or undecodable image gets a
  /// message instead of a viewer.
  /// </summary>
  private void ShowExpenseImage(DataRow r){
    if(r==null||!r.Table.Columns.Contains("Gorsel"))return;
    using(var image=UserImages.Decode(Convert.ToString(r["Gorsel"]))){
      if(image==null){MessageBox.Show("Bu gider kaydına fotoğraf eklenmemiş.","Görsel Bulunamadı");return;}
      var f=new Form{Text="Gider Fişi · "+Convert.ToString(r["Plaka"]),ClientSize=new Size(900,700),StartPosition=FormStartPosition.CenterParent,BackColor=Color.Black};
      // The PictureBox shows a separate Bitmap copy, and both the copy and the decoded image are
      // disposed once the dialog closes.
      using(f)using(var copy=new Bitmap(image)){f.Controls.Add(new PictureBox{Dock=DockStyle.Fill,Image=copy,SizeMode=PictureBoxSizeMode.Zoom});f.ShowDialog(this);}
    }
  }
  private void WhatsAppSelectedSubmission(){var r=SelectedSubmission();if(r!=null)WhatsAppSubmission(r);}
  /// <summary>
  /// The image goes on the clipboard first, because a wa.me link can carry only text; the operator
  /// pastes the picture by hand.
  /// </summary>
  private void WhatsAppSubmission(DataRow r,string extra=null){
    using(var image=UserImages.Decode(Convert.ToString(r["Gorsel"]))){
      // A new Bitmap is handed to the clipboard because the decoded image is disposed when this
      // using block ends.
      if(image!=null)Clipboard.SetImage(new Bitmap(image));
    }
    string body="WelriNor Çalışma Formu\n"+
      "Operatör: "+r["OperatorAd"]+"\n"+
      "Tarih: "+Convert.ToDateTime(r["Tarih"]).ToString("dd.MM.yyyy")+"\n"+
      "Plaka: "+r["Plaka"]+"\n"+
      "Müşteri: "+r["Firma"]+"\n"+
      "Yer: "+r["Yer"]+"\n"+
      "Yapılan iş: "+r["YapilanIs"]+"\n"+
      "Çalışma: "+r["Baslangic"]+" - "+r["Bitis"]+" ("+Convert.ToDecimal(r["Saat"]).ToString("N2")+" saat)"+(extra==null?"":"\n"+extra);
    // EscapeDataString encodes the line breaks and Turkish letters so the whole form fits in the
    // text query parameter; UseShellExecute lets the system open the https link with its default
    // handler.
    var info=new ProcessStartInfo("https://wa.me/?text="+Uri.EscapeDataString(body)){UseShellExecute=true};
    Process.Start(info);
    if(!string.IsNullOrWhiteSpace(Convert.ToString(r["Gorsel"])))
      MessageBox.Show("Çalışma formu görseli panoya kopyalandı. WhatsApp sohbetinde Ctrl+V ile ekleyebilirsiniz.","WhatsApp Formu");
  }
  /// <summary>
  /// Title is capped at 120 characters and message at 1000; both must be non-blank after trimming
  /// or the send action throws.
  /// </summary>
  private void ShowAnnouncementComposer(){
    var f=new Form{Text="Operatörlere Duyuru Gönder",ClientSize=new Size(620,390),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Theme.Bg};
    using(f){
    var title=new TextBox{Location=new Point(25,63),Width=565,MaxLength=120};
    var message=new TextBox{Location=new Point(25,135),Width=565,Height=145,Multiline=true,MaxLength=1000};
    // The announcement row stores a new Guid, the trimmed texts and the send time, and is saved
    // through Save with a label rather than through a Commit snapshot.
    var send=Button("Duyuruyu Gönder",()=>{if(title.Text.Trim().Length==0||message.Text.Trim().Length==0)throw new Exception("Duyuru başlığı ve mesajı zorunludur.");db.Tables["Duyurular"].Rows.Add(Guid.NewGuid().ToString(),title.Text.Trim(),message.Text.Trim(),DateTime.Now);Save("Operatör duyurusu gönderildi");f.Close();});
    send.SetBounds(25,305,210,45);
    f.Controls.AddRange(new Control[]{new Label{Text="Duyuru başlığı",Location=new Point(25,30),AutoSize=true},title,new Label{Text="Mesaj",Location=new Point(25,106),AutoSize=true},message,send});
    Theme.Style(f);f.ShowDialog(this);
    }
  }
  private void ShowExpenseApprovals(){
    using(var f=Modal("Operatör Gider Onayları")){f.Controls.Add(ExpenseNotifications());f.ShowDialog(this);}
  }
  /// <summary>
  /// Returns true only when the password check succeeded; closing the window any other way leaves
  /// approved false.
  /// </summary>
  private bool ConfirmMachinePassword(IWin32Window owner,string plate){
    bool approved=false;
    using(var f=new Form{Text="Makineyi Sil · Parola Onayı",ClientSize=new Size(470,245),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=Font,BackColor=Theme.Bg}){
      f.Controls.Add(new Label{Text=plate+" plakalı makineyi silmek için ana kullanıcı parolasını girin.",Location=new Point(24,24),Size=new Size(420,48),Font=new Font("Segoe UI",10,FontStyle.Bold)});
      var password=new TextBox{Location=new Point(24,91),Width=420,UseSystemPasswordChar=true,MaxLength=128};
      var error=new Label{Location=new Point(24,128),Size=new Size(420,28),ForeColor=Color.Firebrick};
      // A wrong password keeps the dialog open with an error text, so the user can retry as many
      // times as they like.
      var confirm=Button("Parolayı Doğrula",()=>{if(!Preferences.Verify(Preferences.Username,password.Text)){error.ForeColor=Color.Firebrick;error.Text="Parola hatalı.";return;}approved=true;f.Close();});
      confirm.SetBounds(24,170,190,43);
      f.Controls.AddRange(new Control[]{password,error,confirm});
      // Enter triggers the verify button, and the red error colour is set again after Theme.Style
      // has run over the form.
      f.AcceptButton=confirm;Theme.Style(f);error.ForeColor=Color.Firebrick;
      // Focus is set on Shown because a control cannot take focus before its form is visible.
      f.Shown+=delegate{password.Focus();};
      f.ShowDialog(owner);
    }
    return approved;
  }
  /// <summary>
  /// Two gates come first, the password and then a Yes/No warning; the row is not removed but
  /// marked inactive with an archive time, so job and expense history that refer to the plate
  /// remain.
  /// </summary>
  private bool DeleteMachine(DataRow machine,IWin32Window owner){
    string plate=Convert.ToString(machine["Plaka"]);
    if(!ConfirmMachinePassword(owner,plate))
      return false;
    if(MessageBox.Show(owner,plate+" plakalı makine arşive taşınacak. İş ve gider geçmişi korunacak.","Makineyi Arşivle",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
      return false;
    var backup=db.Copy();
    machine["Aktif"]=false;
    machine["ArşivTarihi"]=DateTime.Now;
    Commit(backup);
    Audit.Event("Makine Arşivlendi","Plaka: "+plate+" · Geçmiş kayıtlar korundu");
    return true;
  }
  /// <summary>
  /// Edit opens a modal editor, so the timer, which keeps ticking inside the modal loop every 220
  /// ms, finds that window by title, checks for the delete button and closes it.
  /// </summary>
  public void ValidateMachineDeleteUi(){
    var target=db.Tables["Makineler"].Rows.Cast<DataRow>().First();
    bool found=false;
    using(var timer=new Timer{Interval=220}){
      timer.Tick+=(s,e)=>{
      var editor=Application.OpenForms.OfType<Form>().FirstOrDefault(f=>f.Text=="Düzenle • Makineler");if(editor==null)return;timer.Stop();var button=AllControls(editor).OfType<Button>().FirstOrDefault(b=>b.Text=="Makineyi Sil");found=button!=null;editor.Close();
    };
      timer.Start();
      Edit("Makineler",target,null,null);
    }
    // The second check expects the first machine row to have linked records, so that
    // MachineRemoval.BlockReason returns a reason.
    if(!found)throw new Exception("Makine düzenleme penceresinde silme düğmesi bulunamadı");
    if(MachineRemoval.BlockReason(db,Convert.ToString(target["Plaka"]))==null)throw new Exception("Bağlantılı makine silme koruması çalışmadı");
  }

  private void BuildMessages(){
    messagesPage=new TabPage("Operatör Mesajları"){BackColor=Theme.Bg};
    tabs.TabPages.Add(messagesPage);
    var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=65,Padding=new Padding(12)};
    top.Controls.Add(new Label{Text="Operatör",AutoSize=true,Margin=new Padding(3,9,8,0)});
    messageOperator=new ComboBox{Width=260,DropDownStyle=ComboBoxStyle.DropDownList};
    // Only active operators are listed, loaded once when the tab is built.
    foreach(var o in OperatorUsers.Load().Where(x=>x.Active))
      messageOperator.Items.Add(new AdminOperator(o.Username,o.Name));
    messageOperator.SelectedIndexChanged+=delegate{RefreshMessageView(true);};
    top.Controls.Add(messageOperator);
    top.Controls.Add(Button("Yenile",()=>RefreshMessageView(true)));
    messageList=new ListBox{Dock=DockStyle.Fill,Font=new Font("Segoe UI",10F),HorizontalScrollbar=true};
    var form=new Panel{Dock=DockStyle.Bottom,Height=185,Padding=new Padding(16)};
    form.Controls.Add(new Label{Text="İlgili Bildirim (isteğe bağlı)",Location=new Point(16,8),AutoSize=true});
    messageLink=new ComboBox{Location=new Point(16,34),Width=650,DropDownStyle=ComboBoxStyle.DropDownList};
    form.Controls.Add(messageLink);
    messageText=new TextBox{Location=new Point(16,77),Width=650,Height=72,Multiline=true,MaxLength=1000};
    form.Controls.Add(messageText);
    var send=Button("Mesaj Gönder",SendAdminMessage);send.SetBounds(685,77,160,46);form.Controls.Add(send);
    // Docking is laid out from the last added control backwards, so the top bar and bottom form
    // take their space first and the list fills what remains.
    messagesPage.Controls.Add(messageList);messagesPage.Controls.Add(form);messagesPage.Controls.Add(top);
    tabs.SelectedIndexChanged+=delegate{if(tabs.SelectedTab==messagesPage)RefreshMessageView(true);};
    // Selecting the first operator raises SelectedIndexChanged, which already refreshes the view
    // and marks that operator's messages read.
    if(messageOperator.Items.Count>0)messageOperator.SelectedIndex=0;
  }

  /// <summary>
  /// The null check covers calls made before BuildMessages has created the controls.
  /// </summary>
  private void RefreshMessageView(bool markRead){
    if(messageList==null || messageOperator.SelectedItem==null)return;
    string user=((AdminOperator)messageOperator.SelectedItem).Username;
    // The snapshot is taken only when marking is requested, and Commit runs only if at least one
    // operator message actually changed.
    bool changed=false;var before=markRead?db.Copy():null;
    if(markRead){
      foreach(DataRow row in db.Tables["Mesajlar"].Rows)
        if(Convert.ToString(row["OperatorKullanici"])==user && Convert.ToString(row["Gonderen"])=="Operatör" && !(bool)row["Okundu"]){row["Okundu"]=true;changed=true;}
    }
    if(changed)Commit(before);
    messageList.Items.Clear();
    // Messages are shown oldest first; with 3 messages TopIndex becomes 2, scrolling the newest
    // into view.
    foreach(var row in db.Tables["Mesajlar"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["OperatorKullanici"])==user).OrderBy(r=>(DateTime)r["Zaman"]))
      messageList.Items.Add(Messages.Line(row));
    messageLink.Items.Clear();
    // The first choice carries an empty Id, which is what gets stored when no submission is
    // linked.
    messageLink.Items.Add(new AdminLink("Bağlantısız",""));
    // Only the 20 most recently recorded submissions of the selected operator can be linked.
    foreach(var row in db.Tables["OperatorBildirimleri"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["OperatorKullanici"])==user).OrderByDescending(r=>(DateTime)r["KayitZamani"]).Take(20))
      messageLink.Items.Add(new AdminLink(Convert.ToDateTime(row["Tarih"]).ToString("dd.MM.yyyy")+" · "+row["Firma"]+" · "+row["YapilanIs"],Convert.ToString(row["Kimlik"])));
    messageLink.SelectedIndex=0;
    if(messageList.Items.Count>0)messageList.TopIndex=messageList.Items.Count-1;
  }

  private void SendAdminMessage(){
    if(messageOperator.SelectedItem==null)throw new Exception("Operatör seçin.");
    if(string.IsNullOrWhiteSpace(messageText.Text))throw new Exception("Mesajınızı yazın.");
    string user=((AdminOperator)messageOperator.SelectedItem).Username;
    var link=(AdminLink)messageLink.SelectedItem;
    var backup=db.Copy();
    // New admin messages start unread, with the linked submission Id or an empty string.
    db.Tables["Mesajlar"].Rows.Add(Guid.NewGuid().ToString(),user,"Yönetici",messageText.Text.Trim(),link.Id,DateTime.Now,false);
    Commit(backup);Audit.Event("Operatör Mesajı","Yönetici mesaj gönderdi · "+user);
    // Refreshing with false skips a second snapshot and commit, since only operator-sent messages
    // get marked read.
    messageText.Clear();RefreshMessageView(false);
  }

  private void StartAlerts(){
    alertTimer=new Timer{Interval=700};
    alertTimer.Tick+=delegate{AlertTick();};
    alertTimer.Start();
    // The timer and the cached sound player are disposed when the form closes.
    FormClosed+=delegate{if(alertTimer!=null)alertTimer.Dispose();if(messageSound!=null)messageSound.Dispose();};
    // The first check runs at once instead of waiting 700 ms.
    AlertTick();
  }

  private void AlertTick(){
    if(tabs==null||!db.Tables.Contains("OperatorBildirimleri"))return;
    // true.Equals treats DBNull or false in Okundu as unread, so only pending rows not yet seen
    // raise an alert.
    if(!db.Tables["OperatorBildirimleri"].Rows.Cast<DataRow>().Any(r=>Convert.ToString(r["Durum"])=="Bekliyor"&&!true.Equals(r["Okundu"])))return;
    // While the inbox tab is open and writing is allowed, unread rows are marked read instead of
    // sounding; errors are logged so the timer keeps running.
    if(tabs.SelectedIndex==7&&OfflineLicense.CanWrite){try{MarkOperatorNotificationsRead();RefreshSubmissions();}catch(Exception x){CrashLog.Write(x);}return;}
    // Limits the tone to once per 30 seconds: after a tone at 10:00:00, a tick at 10:00:20 is
    // skipped and one at 10:00:31 plays.
    if((DateTime.Now-lastAlertSound).TotalSeconds<30)return;
    lastAlertSound=DateTime.Now;
    try{PlayTwoSecondAlert();}catch(Exception x){CrashLog.Write(x);}
  }

  private void PlayTwoSecondAlert(){
    // The player is built once from MessageTone's bytes and reused on later alerts.
    if(messageSound==null){
      messageSound=new SoundPlayer(new MemoryStream(MessageTone.Create()));
      messageSound.Load();
    }
    messageSound.Play();
  }

  private void MarkOperatorNotificationsRead(){
    // The rows are gathered into an array before being changed, so the row collection is not
    // modified while it is being enumerated.
    var rows=db.Tables["OperatorBildirimleri"].Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["Durum"])=="Bekliyor" && !true.Equals(r["Okundu"])).ToArray();
    if(rows.Length==0)return;
    var before=db.Copy();
    foreach(var row in rows)row["Okundu"]=true;
    Commit(before);Audit.Event("Operatör Bildirimi","Operatör bildirimleri okundu · "+rows.Length+" kayıt");
    // Resetting lastAlertSound delays the next tone by 30 seconds; the following AlertTick finds
    // no unread pending rows and returns at once.
    lastAlertSound=DateTime.Now;AlertTick();
  }
}
