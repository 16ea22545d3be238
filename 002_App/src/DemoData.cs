/*
 * Fills the tables with linked sample data: machines first, customers through Accounts.Add, then
 * jobs that copy both the customer's name and Kimlik, so Migrate has nothing to relink, and
 * finally expenses against the machine plates. Dates count back from today, so the seeded jobs
 * spread over both aging buckets.
 */
using System;
using System.Data;

// Sample records for the demo edition's first start (AppMode.Demo): 4 machines, 4 customers, 10 jobs, 7 expenses.
internal static class DemoData
{
    public static void Seed(DataSet db)
    {
        string[][] machines = { new[] { "34 DMO 101", "MT 1840", "MEHMET YILMAZ" }, new[] { "06 DMO 202", "MRT 2260", "ALİ DEMİR" }, new[] { "35 DMO 303", "MT 732", "HASAN KAYA" }, new[] { "16 DMO 404", "MRT 3060", "MUSTAFA AYDIN" } };
        foreach (string[] m in machines) { DataRow r = db.Tables["Makineler"].NewRow(); r["Plaka"] = m[0]; r["Model"] = m[1]; r["Operatör"] = m[2]; db.Tables["Makineler"].Rows.Add(r); }
        string[][] customers = { new[] { "ÖRNEK İNŞAAT", "05320000001" }, new[] { "ATLAS YAPI", "05320000002" }, new[] { "DENİZ İNŞAAT", "05320000003" }, new[] { "KUZEY LOJİSTİK", "05320000004" } };
        DataRow[] cari = new DataRow[4];
        for (int i = 0; i < 4; i++) cari[i] = Accounts.Add(db, customers[i][0], customers[i][1]);
        string[] sites = { "MERKEZ ŞANTİYE", "KONUT PROJESİ", "LİMAN DEPOSU", "FABRİKA SAHASI" }, work = { "MALZEME TAŞIMA", "YÜKLEME", "PALET İNDİRME", "İSKELE KURULUMU" };
        for (int i = 0; i < 10; i++)
        {
            DataRow j = db.Tables["İşler"].NewRow(); DataRow c = cari[i % 4]; string[] m = machines[i % 4];
            j["Kimlik"] = Guid.NewGuid().ToString(); j["Tarih"] = DateTime.Today.AddDays(-3 * i); j["Plaka"] = m[0]; j["Müşteri"] = c["Müşteri"]; j["CariKimlik"] = c["Kimlik"];
            // Job i falls 3·i days back with Gelir 12000 + 1500·i, and every third job (i = 0, 3,
            // 6, 9) has 12000 collected. Example: i = 3 is 9 days back with Gelir 16500, leaving
            // 4500 open, which counts as overdue.
            j["Şantiye"] = sites[i % 4]; j["İş"] = work[(i + 1) % 4]; j["Operatör"] = m[2]; j["Saat"] = 6m + i % 4; j["Gelir"] = 12000m + 1500m * i; j["Tahsilat"] = i % 3 == 0 ? 12000m : 0m;
            db.Tables["İşler"].Rows.Add(j);
        }
        string[] types = { "Yakıt", "Bakım", "Yakıt", "Tamir", "Yakıt", "Sigorta", "Nakliye" };
        for (int i = 0; i < 7; i++)
        {
            DataRow g = db.Tables["Giderler"].NewRow();
            // Expense i is 4·i days old and costs 1500 + 350·i, so the last, a Nakliye cost, is
            // 3600 from 24 days ago.
            g["Kimlik"] = Guid.NewGuid().ToString(); g["Tarih"] = DateTime.Today.AddDays(-4 * i); g["Plaka"] = machines[i % 4][0]; g["Tür"] = types[i]; g["Açıklama"] = types[i].ToUpper(new System.Globalization.CultureInfo("tr-TR")) + " GİDERİ"; g["Tutar"] = 1500m + 350m * i; g["Gorsel"] = "";
            db.Tables["Giderler"].Rows.Add(g);
        }
    }
}
