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
        // Fresh GUID folders keep licence and settings from other runs or real use out of the
        // test.
        OfflineLicense.Folder = Path.Combine(Environment.CurrentDirectory, "cari-license-" + Guid.NewGuid().ToString("N"));
        Preferences.Folder = Path.Combine(Environment.CurrentDirectory, "cari-settings-" + Guid.NewGuid().ToString("N")); Preferences.Load();
        Preferences.SavePayment("TR47" + new string('0', 22), "ÖRNEK FİRMA");
        DataSet d = Store.Schema();
        d.Tables["Makineler"].Rows.Add("34 CAR 01", "Manitou", "Ali");
        // Rows.Add is positional, so the value order must follow the İşler column order. The date
        // is age days before today.
        Action<string, int, string, decimal, decimal> job = (id, age, customer, income, paid) => d.Tables["İşler"].Rows.Add(id, DateTime.Today.AddDays(-age), "34 CAR 01", customer, "Şantiye", "Yükleme", "Ali", 8m, income, paid);
        // "ATLAS YAPI" and "Atlas Yapı" differ only in Turkish casing and must land on one
        // account. Atlas opens at 10000 + 6000 + 4000 − 2000 = 18000.
        job("a1", 20, "ATLAS YAPI", 10000m, 2000m); job("a2", 10, "Atlas Yapı", 6000m, 0m); job("a3", 3, "ATLAS YAPI", 4000m, 0m); job("d1", 30, "deniz inşaat", 8000m, 0m);
        string folder = Path.Combine(Environment.CurrentDirectory, "cari-data"); Directory.CreateDirectory(folder);
        d.WriteXml(Path.Combine(folder, "kayitlar.xml"), XmlWriteMode.WriteSchema);
        // DoEvents lets the form's load and show handlers run before the checks start.
        using (MainForm f = new MainForm(folder)) { f.Show(); Application.DoEvents(); f.ValidateCariJobs(); f.Close(); }
        // This line is reached only if nothing above threw.
        File.WriteAllText("cari-test-result.txt", "PASS: iki işten fatura, kısmi fatura tahsilatı, fatura iptali, iş fatura takibi, tahsilat düzenleme, dönem ekstresi devri, müşteri ekleme/pasife alma/aktife alma, toplu hatırlatma");
    }
}

internal partial class MainForm
{
    public void ValidateCariJobs()
    {
        // Four jobs under three spellings must merge into exactly two accounts.
        Assert(db.Tables["Cariler"].Rows.Count == 2, "Eski işlerden müşteri birleştirilmedi");
        string atlas = (string)Accounts.FindName(db, "Atlas Yapı")["Kimlik"], deniz = (string)Accounts.FindName(db, "DENİZ İNŞAAT")["Kimlik"];
        Assert(Accounts.Calculate(db, atlas, DateTime.Today).Net == 18000m, "Açılış bakiyesi");

        // A job invoiced meanwhile: the invoice is refused and nothing of it is kept.
        Drive("Yeni Fatura", () => CreateCustomerInvoice(atlas, this), f =>
        {
            f.Controls.OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(-60);
            DataTable jobs = (DataTable)f.Controls.OfType<DataGridView>().First().DataSource;
            string taken = (string)jobs.Rows[jobs.Rows.Count - 1]["Kimlik"];
            // The job is taken by another invoice after the dialog has listed it, so the save runs
            // into a conflict.
            db.Tables["İşler"].Rows.Find(taken)["FaturaKimlik"] = "başka";
            Drive("İşlem tamamlanamadı", () => Click(f, "Faturayı Kaydet"), m => { });
            // Only the job marked by the test may still carry a FaturaKimlik; any job linked
            // before the failure must have been rolled back.
            Assert(db.Tables["Faturalar"].Rows.Count == 0 && db.Tables["İşler"].Rows.Cast<DataRow>().Count(r => (string)r["FaturaKimlik"] != "") == 1, "Yarım kalan fatura geri alınmadı");
            // The mark is cleared so the next invoice can take this job.
            db.Tables["İşler"].Rows.Find(taken)["FaturaKimlik"] = "";
        });

        // Invoice from two ticked jobs: a3 stays open, the invoice adds only its VAT to the account.
        Drive("Yeni Fatura", () => CreateCustomerInvoice(atlas, this), f =>
        {
            f.Controls.OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(-60);
            DataTable jobs = (DataTable)f.Controls.OfType<DataGridView>().First().DataSource;
            // Only a1 and a2 stay ticked.
            jobs.Rows.Cast<DataRow>().First(r => (string)r["Kimlik"] == "a3")["Seç"] = false;
            Click(f, "Faturayı Kaydet");
        });
        DataRow invoice = db.Tables["Faturalar"].Rows.Cast<DataRow>().Single();
        Assert((decimal)invoice["Net Tutar"] == 14000m && (decimal)invoice["Toplam"] == 16800m, "Fatura tutarı seçili işlerden hesaplanmadı");
        Assert(db.Tables["İşler"].Rows.Cast<DataRow>().Count(r => (string)r["FaturaKimlik"] == (string)invoice["Kimlik"] && (string)r["Fatura Durumu"] == "Faturalandı") == 2 && (string)db.Tables["İşler"].Rows.Find("a3")["FaturaKimlik"] == "", "Seçili işler faturaya bağlanmadı");
        // The balance goes from 18000 to 20800, a rise of 2800, which is 20% of 14000. Only the
        // VAT is added, because the job incomes were already counted.
        Assert(Accounts.Calculate(db, atlas, DateTime.Today).Net == 20800m, "Fatura KDV'si cariye eklenmedi");

        // Partial collection on the invoice.
        Drive("Fatura Tahsilatı", () => CollectInvoice(invoice, this), f => { f.Controls.OfType<NumericUpDown>().First().Value = 5000m; Click(f, "Tahsilatı Kaydet"); });
        DataRow listed = CustomerInvoices(atlas).Rows[0];
        // 20800 − 5000 = 15800 on the account, and 16800 − 5000 = 11800 left on the invoice.
        Assert(Accounts.Calculate(db, atlas, DateTime.Today).Net == 15800m && (decimal)listed["Kalan"] == 11800m && (string)listed["Ödeme Durumu"] == "Kısmi ödendi", "Kısmi fatura tahsilatı");

        // A second invoice is cancelled; the collected one cannot be.
        Drive("Yeni Fatura", () => CreateCustomerInvoice(atlas, this), f => { f.Controls.OfType<TextBox>().First().Text = "FTR-IKINCI"; Click(f, "Faturayı Kaydet"); });
        DataRow second = db.Tables["Faturalar"].Rows.Cast<DataRow>().Single(r => r != invoice);
        Drive("Fatura İptali", () => AccountingService.CancelInvoice((string)second["Kimlik"]), f => Click(f, "Yes"));
        // Cancelling must set a3 back to "Belirtilmedi" and bring the balance back to 15800.
        Assert((string)second["Durum"] == "İptal" && (string)db.Tables["İşler"].Rows.Find("a3")["Fatura Durumu"] == "Belirtilmedi" && Accounts.Calculate(db, atlas, DateTime.Today).Net == 15800m, "Fatura iptali");
        // Any exception counts as a refusal.
        bool refused = false; try { AccountingService.CancelInvoice((string)invoice["Kimlik"]); } catch { refused = true; }
        Assert(refused, "Tahsilatlı fatura iptal edildi");

        // İş Fatura Takibi lists the invoiced jobs with their amount.
        string summary = null;
        Drive("İş Fatura Takibi", ShowInvoiceTracking, f => { AllControls(f).OfType<ComboBox>().First().SelectedItem = "Faturalandı"; summary = AllControls(f).OfType<Label>().First(l => l.Text.Contains(" iş · ")).Text; });
        // The invoiced jobs a1 and a2 carry 10000 + 6000 = 16000.
        Assert(summary == "2 iş · " + Theme.Money(16000m), "İş fatura takibi filtresi: " + summary);

        // Editing a collection changes it in place.
        DataRow collection = db.Tables["CariHareketler"].Rows.Cast<DataRow>().Single(r => (string)r["Tür"] == "Tahsilat");
        // The collection goes from 5000 to 6000, so the balance drops by 1000 to 14800 and there
        // is still one movement.
        Drive("Tahsilat", () => EditMovement(atlas, "Tahsilat", collection), f => { ((NumericUpDown)f.Controls.Find("__test_amount", true)[0]).Value = 6000m; Click(f, "Kaydet"); });
        Assert(db.Tables["CariHareketler"].Rows.Cast<DataRow>().Count(r => (string)r["Tür"] == "Tahsilat") == 1 && Accounts.Calculate(db, atlas, DateTime.Today).Net == 14800m, "Tahsilat düzenlenince ikinci hareket eklendi");

        // A period statement starts with the carried-over balance and ends at the period balance.
        DateTime from = DateTime.Today.AddDays(-15), to = DateTime.Today.AddDays(-2);
        // a1, at 20 days old, falls before the period and goes into the carried-over row. The last
        // row must equal the balance computed up to the end of the period.
        DataTable statement = Accounts.Statement(db, atlas, from, to);
        Assert((string)statement.Rows[0]["İşlem"] == "Devir" && (decimal)statement.Rows[0]["Bakiye"] == 8000m && (decimal)statement.Rows[statement.Rows.Count - 1]["Bakiye"] == Accounts.Calculate(db, atlas, to, DateTime.MinValue, to).Net, "Dönem ekstresi devri");

        // Add a customer, take it off the list and back.
        Drive("Müşteri Ekle", () => EditCustomer(null), f => { TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray(); boxes[0].Text = "Kuzey Lojistik"; boxes[2].Text = "0555 000 00 09"; Click(f, "Kaydet"); });
        DataRow added = Accounts.FindName(db, "KUZEY LOJİSTİK");
        Assert(added != null && (string)added["Telefon"] == "0555 000 00 09", "Müşteri eklenmedi");
        // A name that differs only in case must be refused.
        refused = false; try { Customers.Record(db, null, "kuzey lojistik", "", "", true, Guid.NewGuid().ToString()); } catch { refused = true; }
        Assert(refused, "Aynı isimde ikinci müşteri eklendi");
        string kuzey = (string)added["Kimlik"];
        // The page is selected and refreshed so that the customers grid holds kuzey before a row
        // is chosen from it.
        tabs.SelectedTab = accountsPage; RefreshAccounts();
        Choose(customers, r => (string)r.Cells["Kimlik"].Value == kuzey);
        Drive("Müşteriyi Pasife Al", RemoveCustomer, f => Click(f, "Yes"));
        // A passive customer stays in the table with Aktif false but drops out of the grid.
        Assert(!(bool)db.Tables["Cariler"].Rows.Find(kuzey)["Aktif"] && customers.Rows.Cast<DataGridViewRow>().All(r => (string)r.Cells["Kimlik"].Value != kuzey), "Müşteri pasife alınmadı");
        Drive("Pasif Müşteriler", ShowInactiveCustomers, f => Click(f, "Aktife Al"));
        DataRow restored = db.Tables["Cariler"].Rows.Find(kuzey);
        // Reactivation resets PasifTarihi to DateTime.MinValue.
        Assert((bool)restored["Aktif"] && (DateTime)restored["PasifTarihi"] == DateTime.MinValue, "Aktife alınamadı");

        // Bulk reminder: debtors with a phone are listed, the others counted.
        db.Tables["Cariler"].Rows.Find(deniz)["Telefon"] = "05550000001";
        string note = null;
        // Deniz now has a phone and atlas has none, so one debtor is listed and one is counted.
        // Kuzey owes nothing yet.
        Drive("Toplu WhatsApp Hatırlatması", ShowBulkReminders, f => note = f.Controls.OfType<Label>().First(l => l.Text.Contains("mesaj hazır")).Text);
        Assert(note.Contains("1 müşteri için") && note.Contains("1 müşteri listelenmedi"), "Toplu hatırlatma listesi: " + note);

        // Oldest debt first: 30 days before 20 before 5, not in text order.
        Accounts.Add(db, kuzey, "Alacak Kaydı", DateTime.Today.AddDays(-5), 1000m, "Açılış");
        // The test relies on index 4 being the oldest-debt sort, so reordering the sort items
        // breaks it.
        customerSort.SelectedIndex = 4;
        Assert(customers.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Kimlik"].Value).SequenceEqual(new[] { deniz, atlas, kuzey }), "En eski borç önce sıralaması");
    }
}
