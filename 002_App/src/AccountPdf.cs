/*
 * Renders an account statement as A4 raster pages and wraps them in a small hand-written PDF. Save
 * splits the statement rows into page slices of 21 rows on the first page and 27 on later pages.
 * It calls Page for each slice, encodes each bitmap to JPEG bytes, and then writes the PDF objects
 * one by one, recording each object's byte offset for the cross-reference table. Page draws a
 * header, four summary cards, a balance chart on page 1 only, the slice of table rows and a
 * footer. The only state shared between methods is the Latin1 encoding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
internal static class AccountPdf
{
    /// <summary>
    /// Code page 28591 turns each character from 0 to 255 into exactly one byte, so a string's
    /// length equals the number of bytes written. The stream positions recorded for the xref table
    /// depend on that, so PDF syntax written through this encoding must stay within those
    /// characters.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// The PDF image object declares /DCTDecode, so these JPEG bytes are embedded as they are, with
    /// no further conversion.
    /// </summary>
    static byte[] Jpeg(Bitmap image)
    {
        using (MemoryStream s = new MemoryStream())
        {
            image.Save(s, ImageFormat.Jpeg);
            return s.ToArray();
        }
    }
    /// <summary>
    /// Keeps length-1 characters and adds an ellipsis, so the result never exceeds length
    /// characters; for example, "ABCDEFGHIJ" with length 5 gives "ABCD…". A null value converts to
    /// an empty string, which is returned as it is.
    /// </summary>
    static string Short(object value, int length)
    {
        string s = Convert.ToString(value);
        return s.Length <= length ? s : s.Substring(0, length - 1) + "…";
    }
    /// <summary>
    /// Draws one page as 1240×1754 pixels at 150 dpi, which is A4 size, so Save can stretch it over
    /// a 595×842-point PDF page. The start and count arguments pick the slice of statement rows to
    /// draw. The page argument decides whether the chart appears and feeds the footer together with
    /// pages.
    /// </summary>
    static Bitmap Page(DataRow customer, DataTable statement, AccountBalance balance, int start, int count, int page, int pages)
    {
        Bitmap bmp = new Bitmap(1240, 1754); bmp.SetResolution(150, 150);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; g.Clear(Color.White);
            using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, 0, 1240, 20);
            using (Font f = new Font("Segoe UI", 27, FontStyle.Bold)) using (SolidBrush b = new SolidBrush(Theme.Accent)) g.DrawString("TORLEVO", f, b, 60, 55);
            using (Bitmap logo = new Bitmap(Branding.Logo)) g.DrawImage(logo, 1060, 40, 115, 115);
            using (Font f = new Font("Segoe UI", 19, FontStyle.Bold)) g.DrawString("CARİ HESAP EKSTRESİ", f, Brushes.Black, 60, 125);
            using (Font f = new Font("Segoe UI", 11))
            {
                g.DrawString("Düzenlenme: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"), f, Brushes.DimGray, 60, 172);
                g.DrawString("Müşteri: " + customer["Müşteri"], f, Brushes.Black, 60, 218);
                g.DrawString("Şirket: " + (string.IsNullOrWhiteSpace(Convert.ToString(customer["Şirket Adı"])) ? "-" : customer["Şirket Adı"]), f, Brushes.Black, 60, 246);
                g.DrawString("Telefon: " + (string.IsNullOrWhiteSpace(Convert.ToString(customer["Telefon"])) ? "-" : customer["Telefon"]), f, Brushes.Black, 60, 274);
            }
            // A positive Net goes in the first card as the amount owed and a negative Net goes in
            // the second card as credit; Math.Max sets the other card to zero, so a Net of -300
            // shows 0 and 300. The oldest open age appears only when Net is positive.
            int y = 325; string[] labels = new[] { "ÖDENECEK TUTAR", "ALACAK BAKİYESİ", "7 GÜNÜ AŞAN", "EN ESKİ AÇIK KAYIT" }, values = new[] { Theme.Money(Math.Max(0, balance.Net)), Theme.Money(Math.Max(0, -balance.Net)), Theme.Money(balance.Overdue), balance.Net > 0 ? balance.Oldest + " Gün" : "-" };
            for (int i = 0; i < 4; i++)
            {
                // Each card is 265 pixels wide and placed every 285 pixels, which leaves 20-pixel
                // gaps; the four cards span x 60 to 1180, the same span as the table.
                Rectangle r = new Rectangle(60 + i * 285, y, 265, 115);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(252, 243, 244))) g.FillRectangle(b, r);
                using (Font f = new Font("Segoe UI", 9, FontStyle.Bold)) g.DrawString(labels[i], f, Brushes.DimGray, r.X + 15, r.Y + 15);
                using (Font f = new Font("Segoe UI", 16, FontStyle.Bold)) g.DrawString(values[i], f, i == 2 && balance.Overdue > 0 ? Brushes.Firebrick : Brushes.Black, r.X + 15, r.Y + 54);
            }
            if (page == 1)
            {
                // The chart uses the Bakiye value of every row in the statement, not just this
                // page's slice.
                decimal[] balances = statement.Rows.Cast<DataRow>().Select(r => (decimal)r["Bakiye"]).ToArray();
                Rectangle chart = new Rectangle(60, 475, 1120, 220);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(252, 248, 248))) g.FillRectangle(b, chart);
                using (Font f = new Font("Segoe UI", 12, FontStyle.Bold)) g.DrawString("BAKİYE HAREKETİ", f, Brushes.Black, chart.X + 18, chart.Y + 15);
                if (balances.Length > 0)
                {
                    // Values are scaled by the largest absolute balance, with a floor of 1 so
                    // all-zero balances do not divide by zero. The zero line sits halfway down,
                    // between top 530 and bottom 670 at y 600. A balance equal to max plots at y
                    // 530 and its negative plots at y 670.
                    decimal max = Math.Max(1, balances.Select(Math.Abs).Max()); int left = chart.X + 50, right = chart.Right - 25, top = chart.Y + 55, bottom = chart.Bottom - 25, zero = (top + bottom) / 2;
                    g.DrawLine(Pens.LightGray, left, zero, right, zero);
                    List<PointF> points = new List<PointF>();
                    // Points are spaced evenly from left to right; Math.Max lets a single balance
                    // plot at the left edge without dividing by zero.
                    for (int i = 0; i < balances.Length; i++) points.Add(new PointF(left + (right - left) * i / (float)Math.Max(1, balances.Length - 1), zero - (float)(balances[i] / max) * (bottom - top) / 2f));
                    // DrawLines needs at least two points, so a single balance is shown only as a
                    // dot.
                    if (points.Count > 1) using (Pen pen = new Pen(Theme.Accent, 4)) g.DrawLines(pen, points.ToArray());
                    foreach (PointF p in points) g.FillEllipse(Brushes.Firebrick, p.X - 5, p.Y - 5, 10, 10);
                }
                // These starting heights fit Save's row counts: 730+48+21×42 = 1660 and
                // 475+48+27×42 = 1657, both above the footer rule at y 1682.
                y = 730;
            }
            else y = 475;
            string[] headers = new[] { "Tarih", "İşlem", "Açıklama", "Çalışma Yeri", "Alacak Artışı", "Alacak Azalışı", "Bakiye" };
            // The widths add up to 1120, matching the row stripe width and running from x 60 to
            // 1180.
            int[] widths = new[] { 115, 165, 245, 150, 150, 150, 145 }; int x = 60;
            using (SolidBrush b = new SolidBrush(Theme.Accent), text = new SolidBrush(Theme.Contrast))
                for (int i = 0; i < headers.Length; i++)
                {
                    g.FillRectangle(b, x, y, widths[i], 48);
                    using (Font f = new Font("Segoe UI", 9, FontStyle.Bold)) g.DrawString(headers[i], f, text, x + 8, y + 14);
                    x += widths[i];
                }
            y += 48;
            using (Font f = new Font("Segoe UI", 9))
                for (int row = 0; row < count; row++)
                {
                    // start+row indexes the whole table, so the caller must keep start+count
                    // within the row count, as Save does.
                    DataRow r = statement.Rows[start + row]; x = 60;
                    if (row % 2 == 0) using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 245, 246))) g.FillRectangle(b, x, y, 1120, 42);
                    // The cells are cast directly, so each row needs a DateTime in Tarih and
                    // decimals in the three amount columns; a DBNull in any of them throws
                    // InvalidCastException. Text columns are shortened to fixed character counts.
                    string[] cells = new[] { ((DateTime)r["Tarih"]).ToString("dd.MM.yyyy"), Short(r["İşlem"], 27), Short(r["Açıklama"], 32), Short(r["Çalışma Yeri"], 20), ((decimal)r["Alacak Artışı"]).ToString("N2"), ((decimal)r["Alacak Azalışı"]).ToString("N2"), ((decimal)r["Bakiye"]).ToString("N2") };
                    for (int i = 0; i < cells.Length; i++)
                    {
                        // Drawing into a rectangle keeps the text inside its column: it starts 7
                        // pixels in and is 12 pixels narrower than the column.
                        g.DrawString(cells[i], f, Brushes.Black, new RectangleF(x + 7, y + 10, widths[i] - 12, 25));
                        x += widths[i];
                    }
                    y += 42;
                }
            using (Pen p = new Pen(Theme.Accent, 2)) g.DrawLine(p, 60, 1682, 1180, 1682);
            using (Font f = new Font("Segoe UI", 9))
            {
                g.DrawString("Fenriren Medya Yazılım ve Reklam Hizmetleri", f, Brushes.DimGray, 60, 1695); g.DrawString("Sayfa " + page + " / " + pages, f, Brushes.DimGray, 1090, 1695);
            }
        }
        return bmp;
    }
    /// <summary>
    /// Writes the statement as a PDF at path, replacing any file already there; the customer row
    /// must contain the Müşteri, Şirket Adı and Telefon columns.
    /// </summary>
    public static void Save(string path, DataRow customer, DataTable statement, AccountBalance balance)
    {
        // For example, 34 rows give 1 + ceil(13/27) = 2 pages; 0 rows give one page with an empty
        // table.
        int first = 21, next = 27, total = statement.Rows.Count, pages = total <= first ? 1 : 1 + (int)Math.Ceiling((total - first) / (double)next);
        List<byte[]> images = new List<byte[]>(); int cursor = 0;
        for (int page = 1; page <= pages; page++)
        {
            // The last page takes whatever is left over; 34 rows give 21 and then 13.
            int count = Math.Min(page == 1 ? first : next, total - cursor);
            // Each bitmap is disposed right after encoding, so only the compressed bytes stay in
            // memory.
            using (Bitmap b = Page(customer, statement, balance, cursor, count, page, pages)) images.Add(Jpeg(b));
            cursor += count;
        }
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            Action<string> write = v => { byte[] bytes = Latin1.GetBytes(v); stream.Write(bytes, 0, bytes.Length); };
            List<long> offsets = new List<long>();
            // Stores the start offset of object id at offsets[id-1], padding with zeros so ids can
            // be written in any order; every id up to the highest one must be written, or a zero
            // offset remains in the xref table.
            Action<int, string> obj = (id, value) => { while (offsets.Count < id) offsets.Add(0); offsets[id - 1] = stream.Position; write(id + " 0 obj\n" + value + "\nendobj\n"); };
            // The second header line is a comment with bytes above 127, the PDF convention for
            // marking a file as binary.
            write("%PDF-1.4\n%âãÏÓ\n");
            obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
            // Each page uses three objects: image 3+3i, content 4+3i and page 5+3i; the Kids list
            // therefore names 5, 8, 11 and so on.
            obj(2, "<< /Type /Pages /Count " + pages + " /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (5 + i * 3) + " 0 R")) + "] >>");
            for (int i = 0; i < pages; i++)
            {
                int image = 3 + i * 3, content = image + 1, page = image + 2;
                while (offsets.Count < image) offsets.Add(0);
                // The image object is written by hand rather than through obj, because its JPEG
                // bytes must go straight to the stream and not through string encoding.
                offsets[image - 1] = stream.Position;
                write(image + " 0 obj\n<< /Type /XObject /Subtype /Image /Width 1240 /Height 1754 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + images[i].Length + " >>\nstream\n"); stream.Write(images[i], 0, images[i].Length); write("\nendstream\nendobj\n");
                // The matrix stretches the image's unit square to 595×842 points, filling the
                // page; /Length counts characters, which equals bytes under Latin1.
                string cmd = "q 595 0 0 842 0 0 cm /Im0 Do Q"; obj(content, "<< /Length " + cmd.Length + " >>\nstream\n" + cmd + "\nendstream");
                obj(page, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 " + image + " 0 R >> >> /Contents " + content + " 0 R >>");
            }
            // startxref must hold the byte offset of the "xref" keyword.
            long startxref = stream.Position;
            // After the free entry 0, each object gets a 20-byte line with a 10-digit offset, in
            // id order.
            write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n"); foreach (long off in offsets) write(off.ToString("0000000000") + " 00000 n \n");
            // /Size counts entry 0 plus every object.
            write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + startxref + "\n%%EOF");
        }
    }
}
