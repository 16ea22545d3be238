/*
 * Checks that the monthly view preference persists, then opens the main form on prepared data to
 * test the month filter and the customer phone behaviour. The licence and preference folders are
 * fresh ones named with a GUID, so the defaults apply. Data with current and previous-month
 * records is written to a new folder, and MainForm is created on that folder and asked to validate
 * itself.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

internal static class MonthlyViewTests
{
    static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    public static void Run()
    {
        OfflineLicense.Folder = Path.Combine(Environment.CurrentDirectory, "v162-license-" + Guid.NewGuid().ToString("N"));
        OfflineLicense.Load();
        Preferences.Folder = Path.Combine(Environment.CurrentDirectory, "v162-settings-" + Guid.NewGuid().ToString("N"));
        Preferences.Load();
        // The default must be off; saving and then reloading shows that the setting was stored.
        Assert(!Preferences.MonthlyView, "Aylık görünüm varsayılanı");
        Preferences.SaveMonthlyView(true);
        Preferences.Load();
        Assert(Preferences.MonthlyView, "Aylık görünüm kalıcı değil");

        string folder = Path.Combine(Environment.CurrentDirectory, "v162-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        DataSet data = Store.Schema();
        data.Tables["Makineler"].Rows.Add("34 TEST 62", "TEST MODEL", "TEST OPERATÖR");
        // One job and one expense fall in the current month and one of each a month earlier, so a
        // month filter must keep them apart.
        data.Tables["İşler"].Rows.Add("current", DateTime.Today, "34 TEST 62", "BU AY MÜŞTERİ", "MERKEZ", "BU AY İŞ", "TEST OPERATÖR", 2M, 1000M, 250M);
        data.Tables["İşler"].Rows.Add("old", DateTime.Today.AddMonths(-1), "34 TEST 62", "ESKİ MÜŞTERİ", "MERKEZ", "ESKİ İŞ", "TEST OPERATÖR", 3M, 9000M, 0M);
        data.Tables["Giderler"].Rows.Add("current-cost", DateTime.Today, "34 TEST 62", "Yakıt", "Bu ay", 200M, "");
        data.Tables["Giderler"].Rows.Add("old-cost", DateTime.Today.AddMonths(-1), "34 TEST 62", "Bakım", "Eski", 5000M, "");
        // Migrate runs before FindName, and the phone is then set on the customer found.
        Accounts.Migrate(data);
        DataRow customer = Accounts.FindName(data, "BU AY MÜŞTERİ");
        customer["Telefon"] = "0555 111 22 33";
        // The data is saved as kayitlar.xml in the folder passed to MainForm.
        data.WriteXml(Path.Combine(folder, "kayitlar.xml"), XmlWriteMode.WriteSchema);

        MainForm form = new MainForm(folder);
        try
        {
            form.Show();
            // Processes the pending window messages so the shown form has handled them before
            // validation.
            Application.DoEvents();
            form.ValidateMonthlyViewAndPhone();
            form.Close();
        }
        finally
        {
            // Disposal runs even if the validation throws.
            form.Dispose();
        }
        // Reached only when no exception has occurred.
        File.WriteAllText("v162-test-result.txt",
            "PASS: aylık görünüm kalıcılığı ve tarih filtresi; müşteri telefonu otomatik atanmıyor, serbest giriş ve geçmiş numara önerisi çalışıyor.");
    }
}
