/*
 * Starts the desktop application. If the first command-line argument names a self-test or layout
 * preview, it runs that routine instead, and on an exception writes the exception text to a named
 * file and exits with code 1. A normal start takes a per-user named mutex and loads the license,
 * preferences and theme. It then shows the login dialog and, for non-operator users still on the
 * default password, a password setup dialog, pulls the latest synced records and opens the
 * operator or main window. FleetPricing computes time-based charges, AppMode derives folders and
 * the product name from the Demo flag, and Store.Schema builds the DataSet that the forms and
 * tests fill. Several test and preview modes point Preferences.Folder (and sometimes
 * OfflineLicense.Folder) at folders under the working or temp directory before loading anything.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;

static class FleetPricing
{
 /// <summary>
 /// Multiplies hours by rate and rounds to two decimals. decimal.Round without a mode uses banker's
 /// rounding, so 7.5 × 2500 gives 18750.00, but 0.5 × 0.25 = 0.125 rounds to 0.12, not 0.13.
 /// </summary>
 public static decimal Calculate(decimal hours,decimal hourlyRate)
 {
  // Zero is allowed for either argument and yields 0. Only negative values throw.
  if(hours<0||hourlyRate<0)throw new Exception("Saat ve saatlik bedel negatif olamaz.");
  return decimal.Round(hours*hourlyRate,2);
 }
}

class Program
{
 [STAThread]
 public static void Main(string[]args)
 {
  // Sets the default culture for threads in the app domain, so decimal and date text use Turkish
  // separators unless a thread sets its own culture.
  CultureInfo.DefaultThreadCurrentCulture=CultureInfo.GetCultureInfo("tr-TR");
  // SetCompatibleTextRenderingDefault and SetUnhandledExceptionMode must run before any window or
  // control is created, which is why they come first.
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
  // With CatchException mode, exceptions on the UI message loop reach this handler instead of
  // ending the process. Exceptions from other threads go only to the AppDomain handler below,
  // which just writes a log.
  Application.ThreadException+=delegate(object s,ThreadExceptionEventArgs e){CrashLog.Handle(e.Exception);};
  AppDomain.CurrentDomain.UnhandledException+=delegate(object s,UnhandledExceptionEventArgs e){CrashLog.Write(e.ExceptionObject as Exception);};
  // Each switch compares only args[0] and returns after its routine. A successful run therefore
  // exits with code 0 without ever creating the mutex or showing the login.
  if(args.Length>0&&args[0]=="--polish-test")
  {
   try{PolishTests.Run();}
   catch(Exception ex){File.WriteAllText("polish-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--revision-test")
  {
   try{RevisionTests.Run();}
   catch(Exception ex){File.WriteAllText("revision-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--settings-test")
  {
   try{SettingsTests.Run();}
   catch(Exception ex){File.WriteAllText("settings-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--fleet-test")
  {
   try{FleetTests.Run();}
   catch(Exception ex){File.WriteAllText("fleet-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--excel-test")
  {
   try{ExcelTests.Run();}
   catch(Exception ex){File.WriteAllText("excel-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--final-test")
  {
   try{FinalTests.Run();}
   catch(Exception ex){File.WriteAllText("final-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--offer-template-test")
  {
   try{OfferTemplateTests.Run();}
   catch(Exception ex){File.WriteAllText("offer-template-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--offer-test")
  {
   try{MainForm.OfferTests.Run();}
   catch(Exception ex){File.WriteAllText("offer-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--operator-test")
  {
   try{MainForm.OperatorTests.Run();}
   catch(Exception ex){File.WriteAllText("operator-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--v162-test")
  {
   try{MonthlyViewTests.Run();}
   catch(Exception ex){File.WriteAllText("v162-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--workspace-test")
  {
   try
   {
    // The workspace preview uses its own folder and settings with advanced fleet turned off. The
    // laptop and layout previews below share test-data with advanced fleet turned on.
    string root=Path.Combine(Environment.CurrentDirectory,"workspace-layout-test");
    Directory.CreateDirectory(root);
    Preferences.Folder=Path.Combine(root,"settings");Preferences.Load();Preferences.SaveAdvancedFleet(false);
    using(MainForm f=new MainForm(root))f.RunWorkspacePreview();
   }catch(Exception ex){File.WriteAllText("workspace-layout-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--laptop-preview")
  {
   try
   {
    string root=Path.Combine(Environment.CurrentDirectory,"test-data");
    Directory.CreateDirectory(root);
    Preferences.Folder=Path.Combine(Environment.CurrentDirectory,"laptop-layout-test","settings");Preferences.Load();Preferences.SaveAdvancedFleet(true);
    using(MainForm f=new MainForm(root))f.RunLaptopPreview();
   }catch(Exception ex){File.WriteAllText("laptop-layout-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  // Requires at least five arguments: the switch, three integers and a final string. A non-numeric
  // integer argument throws FormatException inside the try and lands in
  // layout-preview-failure.txt.
  if(args.Length>4&&args[0]=="--layout-preview")
  {
   try
   {
    string root=Path.Combine(Environment.CurrentDirectory,"test-data");Directory.CreateDirectory(root);Preferences.Folder=Path.Combine(Environment.CurrentDirectory,"laptop-layout-test","settings");Preferences.Load();Preferences.SaveAdvancedFleet(true);using(MainForm f=new MainForm(root))f.RunLayoutPreview(int.Parse(args[1]),int.Parse(args[2]),int.Parse(args[3]),args[4]);
   }catch(Exception ex){File.WriteAllText("layout-preview-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--cari-test")
  {
   try{CariTests.Run();}
   catch(Exception ex){File.WriteAllText("cari-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--remote-license-test")
  {
   try{RemoteLicenseTest();}
   catch(Exception ex){File.WriteAllText("remote-license-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--account-test")
  {
   try{AccountTests.Run();}
   catch(Exception ex){File.WriteAllText("account-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  if(args.Length>0&&args[0]=="--online-test")
  {
   try{OnlineTests.Run();}
   catch(Exception ex){File.WriteAllText("online-failure.txt",ex.ToString());Environment.Exit(1);}
   return;
  }
  // Tests() is the broad UI suite; the other switches each run one narrower suite.
  if(args.Length>0&&args[0]=="--test"){try{Tests();}catch(Exception ex){File.WriteAllText("test-failure.txt",ex.ToString());Environment.Exit(1);}return;}
  bool first;
  // The mutex name is per user and, through the Local\ prefix, per session, with a different
  // prefix in Demo mode. The constructor asks for initial ownership, and first reports whether
  // this call created the mutex.
  using(Mutex mutex=new Mutex(true, "Local\\" + (AppMode.Demo?"FiloOneDemo-":"MakineDefteri-") + Environment.UserName,out first))
  {
   // When another instance already holds the mutex, startup continues only if the user agrees to
   // close it and ownership is then obtained.
   if(!first&&!RecoverExistingInstance(mutex))return;
   try
   {
    // License and preferences are loaded before the login form, and the theme is applied before
    // any form is shown, so the login already uses the saved colors.
    OfflineLicense.Load();
    Preferences.Load();OfflineTelemetry.Queue(true);Theme.Use(Preferences.ThemeArgb);
    using(LoginForm login=new LoginForm()){if(login.ShowDialog()!=DialogResult.OK)return;}
    // Operators skip the initial password prompt. Cancelling either dialog ends the program
    // without opening a main window.
    if(!Session.IsOperator&&Preferences.UsesDefaultPassword)
    using(InitialPasswordForm setup=new InitialPasswordForm()){if(setup.ShowDialog()!=DialogResult.OK)return;}
    // Pulls synced data into kayitlar.xml in the data folder before either window opens and reads
    // it.
    OnlineLiveSync.PullLatest(Path.Combine(AppMode.DataFolder,"kayitlar.xml"));
    if(Session.IsOperator)Application.Run(new OperatorForm());else Application.Run(new MainForm(null));
   }catch(Exception ex){MessageBox.Show("Program açılamadı. Verilerinizi silmeyin.\n"+ex.Message,"WelriNor");}
  }
 }
 /// <summary>
 /// Checks that an expired trial blocks writing, that a remote license reply enables writing and
 /// survives a reload, and that a frozen reply blocks writing, survives a reload and shows the
 /// frozen notice in Summary.
 /// </summary>
 static void RemoteLicenseTest()
 {
  // A GUID-named temp folder keeps runs separate. The finally block deletes it and ignores any
  // delete errors.
  string root=Path.Combine(Path.GetTempPath(),"fenriren-remote-license-"+Guid.NewGuid().ToString("N"));
  try
  {
   string licenseFolder=Path.Combine(root,"license"),settingsFolder=Path.Combine(root,"settings");
   Directory.CreateDirectory(licenseFolder);Preferences.Folder=settingsFolder;Preferences.Load();
   OfflineLicense.Folder=licenseFolder;
   long now=OfflineLicense.Now;
   // OfflineLicense.Now is in milliseconds, and 7×24×3600×1000 = 604,800,000 ms is seven days. The
   // trial start is therefore set one second more than seven days back, and the check below
   // expects that to leave CanWrite false.
   OfflineCache cache=new OfflineCache{highWater=now,trialStartedAt=now-7L*24*3600*1000-1000,
    installationId=Guid.NewGuid().ToString("D"),installationSecret=Convert.ToBase64String(new byte[32])};
   // The hand-built cache is written as JSON to offline.dat before Load, so Load reads exactly
   // this state.
   File.WriteAllText(Path.Combine(licenseFolder,"offline.dat"),new JavaScriptSerializer().Serialize(cache));
   OfflineLicense.Load();
   if(OfflineLicense.CanWrite)throw new Exception("Süresi dolan deneme açık kaldı");
   // The remote expiry is 30 days (2,592,000,000 ms) after now. The Load that follows checks that
   // ApplyRemote saved the state rather than only changing it in memory.
   OfflineLicense.ApplyRemote(new OfflineHeartbeatReply{ok=true,hasRemoteLicense=true,remoteExpiresAt=now+30L*24*3600*1000,updatedAt=now});
   if(!OfflineLicense.CanWrite)throw new Exception("Merkez lisansı uygulanmadı");
   OfflineLicense.Load();
   if(!OfflineLicense.CanWrite)throw new Exception("Merkez lisansı kalıcı olmadı");
   // Same reply with frozen set. Writing must then be refused even though the remote license has
   // not expired.
   OfflineLicense.ApplyRemote(new OfflineHeartbeatReply{ok=true,frozen=true,hasRemoteLicense=true,remoteExpiresAt=now+30L*24*3600*1000,updatedAt=now});
   if(OfflineLicense.CanWrite)throw new Exception("Dondurulan hesap yazabiliyor");
   OfflineLicense.Load();
   if(OfflineLicense.CanWrite||!OfflineLicense.Summary.Contains("donduruldu"))throw new Exception("Dondurma kalıcı olmadı");
  }
  finally{try{if(Directory.Exists(root))Directory.Delete(root,true);}catch{}}
 }
 /// <summary>
 /// Asks the user and, on consent, closes other processes with this executable's name, then tries
 /// to take over the mutex. It returns false if the user declines or ownership cannot be obtained.
 /// </summary>
 static bool RecoverExistingInstance(Mutex mutex)
 {
  Process current=Process.GetCurrentProcess();
  // The process list is taken before the dialog, so a process started while the message box is
  // open is not closed.
  Process[] old=Process.GetProcessesByName(current.ProcessName).Where(p=>p.Id!=current.Id).ToArray();
  DialogResult r=MessageBox.Show(AppMode.ProductName+" arka planda açık veya önceki açılıştan takılı kalmış görünüyor.\n\nAçık kalan program kapatılıp yeniden başlatılsın mı?\n\nKaydedilmiş veriler silinmez.","Program zaten açık",MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk);
  if(r!=DialogResult.Yes)return false;
  foreach(Process p in old)
  {
   // Each process first gets a close request to its main window and 2.5 seconds to exit before it
   // is killed. Errors per process, such as one that exits or denies access meanwhile, are ignored
   // so the rest are still handled.
   try{if(!p.HasExited){p.CloseMainWindow();if(!p.WaitForExit(2500))p.Kill();}}catch{}
  }
  // Waits up to 5 seconds. AbandonedMutexException means the previous owner ended while holding
  // the mutex, and the wait still grants ownership, so it counts as success.
  try{return mutex.WaitOne(5000,false);}catch(AbandonedMutexException){return true;}catch{return false;}
 }
 /// <summary>
 /// Adds a decimal column over all rows, counting DBNull as 0. An empty table gives 0.
 /// </summary>
 public static decimal Sum(DataTable t,string col){return t.Rows.Cast<DataRow>().Sum(r=>r.IsNull(col)?0:Convert.ToDecimal(r[col]));}
 /// <summary>
 /// Runs the account suite, then builds a schema with sample rows and checks totals, an XML round
 /// trip and the main form's validation steps. It writes the result files into the working
 /// directory.
 /// </summary>
 static void Tests()
 {
  AccountTests.Run();
  // GUID-named folders give each run fresh license and settings files.
  OfflineLicense.Folder=Path.Combine(Environment.CurrentDirectory,"ui-license-test-"+Guid.NewGuid().ToString("N"));
  Preferences.Folder=Path.Combine(Environment.CurrentDirectory,"settings-test-"+Guid.NewGuid().ToString("N"));Preferences.Load();
  Preferences.SaveAdvancedFleet(true);LoginForm.ValidateLogin();
  DataSet d=Store.Schema();
  if(!d.Tables["Makineler"].Columns.Contains("Saatlik Bedel")||!d.Tables["İşler"].Columns.Contains("Birim Fiyat"))
   throw new Exception("Gelişmiş filo alanları eksik");
  if(FleetPricing.Calculate(7.5m,2500m)!=18750m)throw new Exception("Saatlik fiyat hesabı");
  d.Tables["Makineler"].Rows.Add("34 ABC 123","Manitou","Ahmet");
  // Rows.Add fills columns by position, here Kimlik through Tahsilat. The columns appended later
  // in Schema take their default values.
  d.Tables["İşler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today,"34 ABC 123","Müşteri","Şantiye","Yükleme","Ahmet",8m,12500m,5000m);
  d.Tables["Giderler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today,"34 ABC 123","Yakıt","Dizel",2500m);
  // Profit is income minus expenses: 12500 − 2500 = 10000.
  if(Sum(d.Tables["İşler"],"Gelir")-Sum(d.Tables["Giderler"],"Tutar")!=10000m)throw new Exception("Kâr");
  // Receivable is income minus collections: 12500 − 5000 = 7500.
  if(Sum(d.Tables["İşler"],"Gelir")-Sum(d.Tables["İşler"],"Tahsilat")!=7500m)throw new Exception("Alacak");
  // WriteSchema stores column types, so the reloaded table keeps its decimal and date columns
  // instead of plain strings.
  string file=Path.GetTempFileName();d.WriteXml(file,XmlWriteMode.WriteSchema);DataSet loaded=new DataSet();loaded.ReadXml(file);File.Delete(file);
  if(loaded.Tables["İşler"].Rows.Count!=1)throw new Exception("Kayıt");
  string dataFolder=Path.Combine(Environment.CurrentDirectory,"test-data");Directory.CreateDirectory(dataFolder);
  d.Tables["Makineler"].Rows.Add("34 MNT 204","Manitou MT 1840","Mehmet Yılmaz");
  d.Tables["Makineler"].Rows.Add("06 MNT 318","Manitou MRT 2150","Ali Demir");
  d.Tables["Makineler"].Rows.Add("35 MNT 412","Manitou MT 1440","Hasan Kaya");
  d.Tables["Makineler"].Rows.Add("16 MNT 526","Manitou MT 932","Mustafa Aydın");
  // Rows.Find works because Plaka is the primary key of Makineler. Clearing these two fields gives
  // the form a machine with null type and rate to display.
  d.Tables["Makineler"].Rows.Find("34 MNT 204")["Araç Türü"]=DBNull.Value;
  d.Tables["Makineler"].Rows.Find("34 MNT 204")["Saatlik Bedel"]=DBNull.Value;
  d.Tables["İşler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today,"34 MNT 204","Örnek İnşaat","Merkez şantiye","Malzeme taşıma","Mehmet Yılmaz",7m,18000m,12000m);
  d.Tables["Giderler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today,"34 MNT 204","Yakıt","Dizel",3200m);
  d.Tables["İşler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today.AddDays(-42),"06 MNT 318","Atlas Yapı","Konut Projesi","Yükleme","Ali Demir",8m,24000m,6000m);
  d.Tables["İşler"].Rows.Add(System.Guid.NewGuid().ToString(),System.DateTime.Today.AddDays(-18),"35 MNT 412","Deniz İnşaat","Merkez","Taşıma","Hasan Kaya",6m,12500m,0m);
  // The main form below loads this file from dataFolder, so it opens with the sample machines,
  // jobs and expense.
  d.WriteXml(Path.Combine(dataFolder,"kayitlar.xml"),XmlWriteMode.WriteSchema);
  using(MainForm f=new MainForm(dataFolder))
  {
   f.Show();Application.DoEvents();
   // Saves a screenshot of the first layout as preview.png after one DoEvents pass has let the
   // form paint.
   using(Bitmap bmp=new Bitmap(f.Width,f.Height))
   {
    f.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));
    bmp.Save("preview.png");
   }
   // A step name is appended before each validation, so after a crash the last line in
   // ui-test-progress.txt names the step that failed.
   File.AppendAllText("ui-test-progress.txt","ValidateDesign\r\n");f.ValidateDesign();f.ValidateAdvancedMachineEdit();
   File.AppendAllText("ui-test-progress.txt","PreviewAccounts\r\n");f.PreviewAccounts();
   File.AppendAllText("ui-test-progress.txt","ValidateOperatorInboxUi\r\n");f.ValidateOperatorInboxUi();
   File.AppendAllText("ui-test-progress.txt","ValidateMachineDeleteUi\r\n");f.ValidateMachineDeleteUi();
   File.AppendAllText("ui-test-progress.txt","ValidateAccountUi\r\n");f.ValidateAccountUi();
   File.AppendAllText("ui-test-progress.txt","ValidateCariInvoiceUi\r\n");f.ValidateCariInvoiceUi();
   // Change takes the current password, the new one and its repeat. Reloading afterwards checks
   // that the new password was saved, not just held in memory.
   Preferences.Change("1234","test5678","test5678");Preferences.Load();
   if(Preferences.Verify("fenriren","1234")||!Preferences.Verify("fenriren","test5678"))throw new Exception("Parola kalıcı değil");
   // Each rejected case must throw: first a wrong current password, then a repeat that does not
   // match.
   bool rejected=false;try{Preferences.Change("wrong","abcd","abcd");}catch{rejected=true;}
   if(!rejected)throw new Exception("Eski parola doğrulanmadı");rejected=false;
   try{Preferences.Change("test5678","abcd","xxxx");}catch{rejected=true;}
   if(!rejected)throw new Exception("Parola tekrarı doğrulanmadı");
   File.WriteAllText("settings-test-result.txt","PASS: parola değiştirme, eski parola reddi, yanlış mevcut parola, eşleşmeyen tekrar, yeniden yükleme");
   File.AppendAllText("ui-test-progress.txt","ValidateProfiles\r\n");f.ValidateProfiles();
   File.AppendAllText("ui-test-progress.txt","ValidateReportDashboard\r\n");f.ValidateReportDashboard();
   File.AppendAllText("ui-test-progress.txt","ValidateLicenseNotice\r\n");f.ValidateLicenseNotice();
   File.AppendAllText("ui-test-progress.txt","ValidateReminders\r\n");f.ValidateReminders();
   File.AppendAllText("ui-test-progress.txt","TestConvenience\r\n");f.TestConvenience();
   File.AppendAllText("ui-test-progress.txt","ValidateOfferEditorForms\r\n");f.ValidateOfferEditorForms();
   f.Close();
  }
  File.WriteAllText("test-result.txt","PASS: gelir, gider, kar, alacak, XML kaydetme ve okuma");
 }
}
/// <summary>
/// Static switches read by the rest of the program. Demo selects the folder root, the product name
/// and the mutex prefix, so the demo and full editions keep separate data.
/// </summary>
static class AppMode
{
 public static bool Demo=false;
 /// <summary>
 /// All data, settings and license folders sit under the per-user LocalApplicationData folder.
 /// </summary>
 public static string Root{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Demo?"FiloOneDemo":"MakineDefteri");}}
 public static string DataFolder{get{return Path.Combine(Root,"Veriler");}}
 public static string SettingsFolder{get{return Path.Combine(Root,"Ayarlar");}}
 public static string LicenseFolder{get{return Path.Combine(Root,"Lisans");}}
 public static string ProductName{get{return Demo?"FiloOne Demo":"WelriNor";}}
 public static bool IsTractor=false,IsGrader=true,IsEarthworks=false; // IsGrader: WelriNor keeps invoice state in "Fatura Durumu"; no "Fatura Kesildi" column exists to bind
 public static string AmountHeader{get{return "Gelir";}}
}

/// <summary>
/// Defines the in-memory schema that records are loaded into and saved from.
/// </summary>
class Store
{
 /// <summary>
 /// Column order matters. Positional Rows.Add calls elsewhere fill the leading columns, so new
 /// columns must be appended after the existing ones.
 /// </summary>
 public static DataSet Schema()
 {
  DataSet d=new DataSet("MakineDefteri");
  Add(d,"Makineler",new[]{"Plaka","Model","Operatör"},new[]{typeof(string),typeof(string),typeof(string)});
  Add(d,"İşler",new[]{"Kimlik","Tarih","Plaka","Müşteri","Şantiye","İş","Operatör","Saat","Gelir","Tahsilat"},
   new[]{typeof(string),typeof(DateTime),typeof(string),typeof(string),typeof(string),typeof(string),typeof(string),typeof(decimal),typeof(decimal),typeof(decimal)});
  Add(d,"Giderler",new[]{"Kimlik","Tarih","Plaka","Tür","Açıklama","Tutar","Gorsel"},
   new[]{typeof(string),typeof(DateTime),typeof(string),typeof(string),typeof(string),typeof(decimal),typeof(string)});
  Add(d,"Teklifler",new[]{"Kimlik","Tür","Numara","Tarih","Müşteri","Telefon","Müşteri Adresi","Müşteri E-posta","Geçerlilik Tarihi","Ödeme Koşulu","Açıklama","Miktar","Birim Fiyat","KDV Oranı","Notlar"},
   new[]{typeof(string),typeof(string),typeof(string),typeof(DateTime),typeof(string),typeof(string),typeof(string),typeof(string),typeof(DateTime),typeof(string),typeof(string),typeof(decimal),typeof(decimal),typeof(decimal),typeof(string)});
  Add(d,"TeklifKalemleri",new[]{"Kimlik","TeklifKimlik","Sıra","Açıklama","Miktar","Birim","Birim Fiyat"},
   new[]{typeof(string),typeof(string),typeof(int),typeof(string),typeof(decimal),typeof(string),typeof(decimal)});
  // Item rows added without a unit get this default.
  d.Tables["TeklifKalemleri"].Columns["Birim"].DefaultValue="Adet";
  Accounts.Schema(d);
  // These İşler columns come after Tahsilat, so a ten-value Rows.Add still lines up and they take
  // their defaults.
  d.Tables["İşler"].Columns.Add("FiyatDurumu").DefaultValue="Fiyatlandırıldı";
  d.Tables["İşler"].Columns.Add("KDV Oranı",typeof(decimal)).DefaultValue=0m;
  d.Tables["İşler"].Columns.Add("Kayıt Zamanı",typeof(DateTime)).DefaultValue=DateTime.MinValue;
  OperatorData.Schema(d);
  Messages.Schema(d);
  d.Tables["Makineler"].Columns.Add("Gorsel",typeof(string)).DefaultValue="";
  d.Tables["Makineler"].Columns.Add("Sıra",typeof(int)).DefaultValue=0;
  d.Tables["Makineler"].Columns.Add("Aktif",typeof(bool)).DefaultValue=true;d.Tables["Makineler"].Columns.Add("ArşivTarihi",typeof(DateTime)).DefaultValue=DateTime.MinValue;
  d.Tables["Makineler"].Columns.Add("Araç Türü",typeof(string)).DefaultValue="İş Makinesi";
  d.Tables["Makineler"].Columns.Add("Saatlik Bedel",typeof(decimal)).DefaultValue=0m;
  d.Tables["Makineler"].Columns.Add("Fiyat Birimi",typeof(string)).DefaultValue="Saat";
  d.Tables["İşler"].Columns.Add("Birim Fiyat",typeof(decimal)).DefaultValue=0m;
  d.Tables["İşler"].Columns.Add("Fiyat Otomatik",typeof(bool)).DefaultValue=false;
  d.Tables["İşler"].Columns.Add("Birim",typeof(string)).DefaultValue="Saat";
  // Cariler, CariHareketler and the two operator tables are not created in this method. This loop
  // must therefore stay after the Accounts, OperatorData and Messages schema calls, or
  // d.Tables[key] is null.
  foreach(string key in new[]{"Makineler","İşler","Giderler","Cariler","CariHareketler","OperatorBildirimleri","OperatorGiderBildirimleri","Teklifler","TeklifKalemleri"})
   d.Tables[key].Columns.Add("Güncelleme Zamanı",typeof(DateTime)).DefaultValue=DateTime.MinValue;
  Add(d,"MüşteriFiyatları",new[]{"Kimlik","CariKimlik","Plaka","Birim","Birim Fiyat","Güncelleme Zamanı"},
   new[]{typeof(string),typeof(string),typeof(string),typeof(string),typeof(decimal),typeof(DateTime)});
  // Rows added without a unit get an empty string here, not DBNull.
  d.Tables["MüşteriFiyatları"].Columns["Birim"].DefaultValue="";
  d.Tables["MüşteriFiyatları"].PrimaryKey=new[]{d.Tables["MüşteriFiyatları"].Columns["Kimlik"]};
  Add(d,"Silinenler",new[]{"Kimlik","Tür","SilinmeZamani"},new[]{typeof(string),typeof(string),typeof(DateTime)});
  return d;
 }
 /// <summary>
 /// Creates a table with the given names and types. cols and types must be the same length, and the
 /// first column becomes the primary key, so Kimlik or Plaka values must be unique within each
 /// table.
 /// </summary>
 static void Add(DataSet d,string n,string[]cols,Type[]types)
 {
  DataTable t=d.Tables.Add(n);for(int i=0;i<cols.Length;i++)t.Columns.Add(cols[i],types[i]);
  t.PrimaryKey=new[]{t.Columns[0]};
 }
}
