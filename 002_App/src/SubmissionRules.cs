/*
 * Checks and writes one work entry into a DataRow: it cuts plate, customer, place and work text
 * down to size, stores the times as HH:mm strings and stores the billed hours that OperatorWork
 * computes from them.
 */
using System;
using System.Data;

internal static class SubmissionRules
{
    public static void Update(DataRow r, DateTime date, string plate, string company, string place, string work, DateTime start, DateTime end)
    {
        // Throws before any column is written, so a rejected entry leaves the row unchanged.
        if (string.IsNullOrWhiteSpace(plate) || string.IsNullOrWhiteSpace(company) || end <= start) throw new Exception("Plaka, müşteri ve çalışma saatlerini kontrol edin.");
        r["Tarih"] = date.Date; r["Plaka"] = plate.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR")); r["Firma"] = company.Trim(); r["Yer"] = place.Trim(); r["YapilanIs"] = work.Trim();
        // The billing uses the same HH:mm strings that are stored, so seconds are dropped before
        // the hours are computed.
        r["Baslangic"] = start.ToString("HH:mm"); r["Bitis"] = end.ToString("HH:mm"); r["Saat"] = OperatorWork.Billing(OperatorWork.Hours(start.ToString("HH:mm"), end.ToString("HH:mm")));
    }
}
