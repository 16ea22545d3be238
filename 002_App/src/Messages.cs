/*
 * Schema adds the Mesajlar table, keyed by Kimlik, with a DateTime Zaman and an Okundu flag that
 * defaults to false. Line formats one row as display text.
 */
using System;
using System.Data;

internal static class Messages
{
    public static void Schema(DataSet d)
    {
        var t = d.Tables.Add("Mesajlar");
        foreach (var f in new[] { "Kimlik", "OperatorKullanici", "Gonderen", "Mesaj", "BildirimKimlik" }) t.Columns.Add(f);
        t.Columns.Add("Zaman", typeof(DateTime)); t.Columns.Add("Okundu", typeof(bool)).DefaultValue = false; t.PrimaryKey = new[] { t.Columns["Kimlik"] };
    }

    public static string Line(DataRow r)
    {
        // Line breaks in the message become spaces, so each message always shows on a single text
        // line.
        return Convert.ToDateTime(r["Zaman"]).ToString("dd.MM.yyyy HH:mm") + "  ·  " + r["Gonderen"] + "  ·  " + Convert.ToString(r["Mesaj"]).Replace("\r", " ").Replace("\n", " ");
    }
}
