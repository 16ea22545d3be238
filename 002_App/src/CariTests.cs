using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// --cari-test: the cari jobs that the other self-tests leave out, driven through the program's own dialogs.
internal static class CariTests
{
    public static void Run()
    {
        OfflineLicense.Folder = Path.Combine(Environment.CurrentDirectory, "cari-license-" + Guid.NewGuid().ToString("N"));
        Preferences.Folder = Path.Combine(Environment.CurrentDirectory, "cari-settings-" + Guid.NewGuid().ToString("N")); Preferences.Load();
        Preferences.SavePayment("TR47" + new string('0', 22), "ÖRNEK FİRMA");
        DataSet d = Store.Schema();
        d.Tables["Makineler"].Rows.Add("34 CAR 01", "Manitou", "Ali");
        Action<string, int, string, decimal, decimal> job = (id, age, customer, income, paid) => d.Tables["İşler"].Rows.Add(id, DateTime.Today.AddDays(-age), "34 CAR 01", customer, "Şantiye", "Yükleme", "Ali", 8m, income, paid);
        job("a1", 20, "ATLAS YAPI", 10000m, 2000m); job("a2", 10, "Atlas Yapı", 6000m, 0m); job("a3", 3, "ATLAS YAPI", 4000m, 0m); job("d1", 30, "deniz inşaat", 8000m, 0m);
        string folder = Path.Combine(Environment.CurrentDirectory, "cari-data"); Directory.CreateDirectory(folder);
        d.WriteXml(Path.Combine(folder, "kayitlar.xml"), XmlWriteMode.WriteSchema);
        using (MainForm f = new MainForm(folder)) { f.Show(); Application.DoEvents(); f.ValidateCariJobs(); f.Close(); }
        File.WriteAllText("cari-test-result.txt", "PASS: iki işten fatura, kısmi fatura tahsilatı, fatura iptali, iş fatura takibi, tahsilat düzenleme, dönem ekstresi devri, müşteri ekleme/pasife alma/aktife alma, toplu hatırlatma");
    }
}

internal partial class MainForm
{
    static void Check(bool ok, string error) { if (!ok) throw new Exception(error); }
    // Opens a dialog with `open` while a timer hands the newest open form titled `title` to `step` once.
    static void Drive(string title, Action<Form> step, Action open)
    {
        using (Timer timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate { Form f = Application.OpenForms.Cast<Form>().LastOrDefault(); if (f == null || f.Text != title) return; timer.Stop(); step(f); };
            timer.Start(); open();
        }
    }
    static void Click(Control root, string text) { AllControls(root).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick(); }
    static void Yes(Form box) { Click(box, box.Controls.OfType<Button>().Any(b => b.Text == "Evet") ? "Evet" : "Yes"); }

    public void ValidateCariJobs()
    {
        Check(db.Tables["Cariler"].Rows.Count == 2, "Eski işlerden müşteri birleştirilmedi");
        string atlas = (string)Accounts.FindName(db, "Atlas Yapı")["Kimlik"], deniz = (string)Accounts.FindName(db, "DENİZ İNŞAAT")["Kimlik"];
        Check(Accounts.Calculate(db, atlas, DateTime.Today).Net == 18000m, "Açılış bakiyesi");

        // Invoice from two ticked jobs: a3 stays open, the invoice adds only its VAT to the account.
        Drive("Yeni Fatura", f =>
        {
            f.Controls.OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(-60);
            DataTable jobs = (DataTable)f.Controls.OfType<DataGridView>().First().DataSource;
            jobs.Rows.Cast<DataRow>().First(r => (string)r["Kimlik"] == "a3")["Seç"] = false;
            Click(f, "Faturayı Kaydet");
        }, () => CreateCustomerInvoice(atlas, this));
        DataRow invoice = db.Tables["Faturalar"].Rows.Cast<DataRow>().Single();
        Check((decimal)invoice["Net Tutar"] == 14000m && (decimal)invoice["Toplam"] == 16800m, "Fatura tutarı seçili işlerden hesaplanmadı");
        Check(db.Tables["İşler"].Rows.Cast<DataRow>().Count(r => (string)r["FaturaKimlik"] == (string)invoice["Kimlik"] && (string)r["Fatura Durumu"] == "Faturalandı") == 2 && (string)db.Tables["İşler"].Rows.Find("a3")["FaturaKimlik"] == "", "Seçili işler faturaya bağlanmadı");
        Check(Accounts.Calculate(db, atlas, DateTime.Today).Net == 20800m, "Fatura KDV'si cariye eklenmedi");

        // Partial collection on the invoice.
        Drive("Fatura Tahsilatı", f => { f.Controls.OfType<NumericUpDown>().First().Value = 5000m; Click(f, "Tahsilatı Kaydet"); }, () => CollectInvoice(invoice, this));
        DataRow listed = CustomerInvoices(atlas).Rows[0];
        Check(Accounts.Calculate(db, atlas, DateTime.Today).Net == 15800m && (decimal)listed["Kalan"] == 11800m && (string)listed["Ödeme Durumu"] == "Kısmi ödendi", "Kısmi fatura tahsilatı");

        // A second invoice is cancelled; the collected one cannot be.
        Drive("Yeni Fatura", f => { f.Controls.OfType<TextBox>().First().Text = "FTR-IKINCI"; Click(f, "Faturayı Kaydet"); }, () => CreateCustomerInvoice(atlas, this));
        DataRow second = db.Tables["Faturalar"].Rows.Cast<DataRow>().Single(r => r != invoice);
        Drive("Fatura İptali", Yes, () => AccountingService.CancelInvoice((string)second["Kimlik"]));
        Check((string)second["Durum"] == "İptal" && (string)db.Tables["İşler"].Rows.Find("a3")["Fatura Durumu"] == "Belirtilmedi" && Accounts.Calculate(db, atlas, DateTime.Today).Net == 15800m, "Fatura iptali");
        bool refused = false; try { AccountingService.CancelInvoice((string)invoice["Kimlik"]); } catch { refused = true; }
        Check(refused, "Tahsilatlı fatura iptal edildi");

        // İş Fatura Takibi lists the invoiced jobs with their amount.
        string summary = null;
        Drive("İş Fatura Takibi", f => { AllControls(f).OfType<ComboBox>().First().SelectedItem = "Faturalandı"; summary = AllControls(f).OfType<Label>().First(l => l.Text.Contains(" iş · ")).Text; f.Close(); }, ShowInvoiceTracking);
        Check(summary == "2 iş · " + Theme.Money(16000m), "İş fatura takibi filtresi: " + summary);

        // Editing a collection changes it in place.
        DataRow collection = db.Tables["CariHareketler"].Rows.Cast<DataRow>().Single(r => (string)r["Tür"] == "Tahsilat");
        Drive("Tahsilat", f => { ((NumericUpDown)f.Controls.Find("__test_amount", true)[0]).Value = 6000m; Click(f, "Kaydet"); }, () => EditMovement(atlas, "Tahsilat", collection));
        Check(db.Tables["CariHareketler"].Rows.Cast<DataRow>().Count(r => (string)r["Tür"] == "Tahsilat") == 1 && Accounts.Calculate(db, atlas, DateTime.Today).Net == 14800m, "Tahsilat düzenlenince ikinci hareket eklendi");

        // A period statement starts with the carried-over balance and ends at the period balance.
        DateTime from = DateTime.Today.AddDays(-15), to = DateTime.Today.AddDays(-2);
        DataTable statement = Accounts.Statement(db, atlas, from, to);
        Check((string)statement.Rows[0]["İşlem"] == "Devir" && (decimal)statement.Rows[0]["Bakiye"] == 8000m && (decimal)statement.Rows[statement.Rows.Count - 1]["Bakiye"] == Accounts.Calculate(db, atlas, to, DateTime.MinValue, to).Net, "Dönem ekstresi devri");

        // Add a customer, take it off the list and back.
        Drive("Müşteri Ekle", f => { TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray(); boxes[0].Text = "Kuzey Lojistik"; boxes[2].Text = "0555 000 00 09"; Click(f, "Kaydet"); }, () => EditCustomer(null));
        DataRow added = Accounts.FindName(db, "KUZEY LOJİSTİK");
        Check(added != null && (string)added["Telefon"] == "0555 000 00 09", "Müşteri eklenmedi");
        refused = false; try { Customers.Record(db, null, "kuzey lojistik", "", "", true, Guid.NewGuid().ToString()); } catch { refused = true; }
        Check(refused, "Aynı isimde ikinci müşteri eklendi");
        string kuzey = (string)added["Kimlik"];
        tabs.SelectedTab = accountsPage; RefreshAccounts();
        customers.CurrentCell = customers.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Kimlik"].Value == kuzey).Cells["Müşteri"];
        Drive("Müşteriyi Pasife Al", Yes, RemoveCustomer);
        Check(!(bool)db.Tables["Cariler"].Rows.Find(kuzey)["Aktif"] && customers.Rows.Cast<DataGridViewRow>().All(r => (string)r.Cells["Kimlik"].Value != kuzey), "Müşteri pasife alınmadı");
        Drive("Pasif Müşteriler", f => Click(f, "Aktife Al"), ShowInactiveCustomers);
        DataRow restored = db.Tables["Cariler"].Rows.Find(kuzey);
        Check((bool)restored["Aktif"] && (DateTime)restored["PasifTarihi"] == DateTime.MinValue, "Aktife alınamadı");

        // Bulk reminder: debtors with a phone are listed, the others counted.
        db.Tables["Cariler"].Rows.Find(deniz)["Telefon"] = "05550000001";
        string note = null;
        Drive("Toplu WhatsApp Hatırlatması", f => { note = f.Controls.OfType<Label>().First(l => l.Text.Contains("mesaj hazır")).Text; f.Close(); }, ShowBulkReminders);
        Check(note.Contains("1 müşteri için") && note.Contains("1 müşteri listelenmedi"), "Toplu hatırlatma listesi: " + note);
    }
}
