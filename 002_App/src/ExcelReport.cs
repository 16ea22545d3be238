/*
 * Builds an .xlsx report by copying an embedded workbook template to a temporary file beside the
 * target, editing its package parts as XML, then moving the result onto the target path. Save
 * drives the whole run: it rebuilds the detail sheet's rows from the DataTable, then updates the
 * table range, the summary sheet's figures, both charts' series and caches, print names and
 * calculation flags. Read and Write load and replace one part at a time, Cell and Value fill
 * single cells, CleanMerges empties cells covered by merges, and Page installs a fixed page
 * layout. Every edited part is written back before the package is disposed, and the temporary file
 * is removed in every outcome.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

internal static class ExcelReport
{
    /// <summary>
    /// SpreadsheetML namespace, used for the worksheet, table and workbook parts; the next one is
    /// the DrawingML chart namespace.
    /// </summary>
    static XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    /// <summary>
    /// Numbers are written with the invariant culture so decimals always use '.', as the XML
    /// formats require.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static XDocument Read(Package p, string path)
    {
        // GetPart throws when the part is absent, so each path below must exist in the template.
        using (var s = p.GetPart(new Uri(path, UriKind.Relative)).GetStream()) return XDocument.Load(s);
    }
    static void Write(Package p, string path, XDocument doc)
    {
        // FileMode.Create truncates the part stream, so the saved XML fully replaces the old
        // content.
        using (var s = p.GetPart(new Uri(path, UriKind.Relative)).GetStream(FileMode.Create, FileAccess.Write))
            doc.Save(s);
    }
    static XElement Cell(XDocument doc, string address)
    {
        // First throws if no cell has this address, so the template must already contain every
        // cell targeted here.
        return doc.Descendants(x + "c").First(e => (string)e.Attribute("r") == address);
    }
    static void Value(XElement cell, object value, string formula = null)
    {
        // Clearing children and the type attribute first keeps a cell that held a shared string or
        // formula from carrying a stale type into the new value.
        cell.RemoveNodes();
        RemoveIfPresent(cell.Attribute("t"));
        // A formula cell also gets its computed value as the cached v, so readers that don't
        // recalculate still show a number; strings go inline with xml:space preserved, and
        // everything else becomes a plain numeric value.
        if (formula != null) cell.Add(new XElement(x + "f", formula), new XElement(x + "v", Convert.ToString(value, Inv)));
        else if (value is string) { cell.SetAttributeValue("t", "inlineStr"); cell.Add(new XElement(x + "is", new XElement(x + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), (string)value))); }
        else cell.Add(new XElement(x + "v", Convert.ToString(value, Inv)));
    }
    static void RemoveIfPresent(this XAttribute att)
    {
        if (att != null) att.Remove();
    }
    /// <summary>
    /// Inside each two-corner merge, every cell except the top-left one loses its content. For ref
    /// "A1:C2", rows 1–2 and columns 1–3 are covered, so B1, C1, A2, B2 and C2 are emptied and A1
    /// keeps its value.
    /// </summary>
    static void CleanMerges(XDocument doc)
    {
        foreach (var merge in doc.Descendants(x + "mergeCell"))
        {
            var parts = ((string)merge.Attribute("ref")).Split(':');
            if (parts.Length != 2) continue;
            var r1 = int.Parse(new string(parts[0].Where(char.IsDigit).ToArray()));
            var r2 = int.Parse(new string(parts[1].Where(char.IsDigit).ToArray()));
            var c1 = Column(parts[0]);
            var c2 = Column(parts[1]);
            // ToArray takes a snapshot, so the cells can be edited while they are being iterated.
            foreach (var cell in doc.Descendants(x + "c").ToArray())
            {
                var addr = (string)cell.Attribute("r");
                var row = int.Parse(new string(addr.Where(char.IsDigit).ToArray()));
                var col = Column(addr);
                if (row >= r1 && row <= r2 && col >= c1 && col <= c2 && addr != parts[0])
                { 
                    cell.RemoveNodes();
                    RemoveIfPresent(cell.Attribute("t"));
                }
            }
        }
    }
    /// <summary>
    /// Reads the leading letters in base 26 with A=1, expecting uppercase letters. For example,
    /// "AB12" gives 1*26+2 = 28.
    /// </summary>
    static int Column(string address)
    {
        int n = 0;
        foreach (var ch in address.TakeWhile(char.IsLetter)) n = n * 26 + ch - 'A' + 1;
        return n;
    }
    static void Page(XDocument doc)
    {
        var root = doc.Root;
        root.Element(x + "pageMargins")?.Remove(); root.Element(x + "pageSetup")?.Remove(); root.Element(x + "headerFooter")?.Remove();
        // The worksheet schema puts pageMargins, pageSetup and headerFooter before these elements,
        // so the new nodes go in front of the first one found. They are appended only when none
        // exists.
        var anchor = root.Elements().FirstOrDefault(e => new[] { "drawing", "legacyDrawing", "tableParts", "extLst" }.Contains(e.Name.LocalName));
        var nodes = new[] {
            new XElement(x + "pageMargins", new XAttribute("left", 0.25), new XAttribute("right", 0.25), new XAttribute("top", 0.35), new XAttribute("bottom", 0.35), new XAttribute("header", 0.15), new XAttribute("footer", 0.15)),
            new XElement(x + "pageSetup", new XAttribute("paperSize", 9), new XAttribute("orientation", "landscape"), new XAttribute("fitToWidth", 1), new XAttribute("fitToHeight", 0)),
            new XElement(x + "headerFooter", new XElement(x + "oddFooter", "&LFenriren Filo One&R&P / &N"))
        };
        if (anchor == null) root.Add(nodes);
        else anchor.AddBeforeSelf(nodes);
        var properties = root.Element(x + "sheetPr");
        // sheetPr has to be the first child of the worksheet, hence AddFirst.
        if (properties == null) { properties = new XElement(x + "sheetPr"); root.AddFirst(properties); }
        properties.Element(x + "pageSetUpPr")?.Remove();
        // fitToPage is what makes the fitToWidth and fitToHeight values in pageSetup take effect.
        properties.Add(new XElement(x + "pageSetUpPr", new XAttribute("fitToPage", 1)));
    }
    static void RemoveIfPresent(this XElement el)
    {
        if (el != null) el.Remove();
    }
    public static void Save(string file, DataTable data, string period)
    {
        // Data starts at row 7 and one totals row follows, so 1048568 rows end at row 1048575,
        // inside the sheet's 1048576-row limit.
        if (data.Rows.Count > 1048568) throw new Exception("Excel satır sınırı aşıldı.");
        // The temporary file sits in the target's directory so the final Replace or Move stays on
        // the same volume. The GUID keeps parallel runs from colliding.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), ".fenriren-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReportTemplate.xlsx"))
            using (var f = File.Create(temp)) s.CopyTo(f);
            using (var p = Package.Open(temp, FileMode.Open, FileAccess.ReadWrite))
            {
                var sheet = Read(p, "/xl/worksheets/sheet2.xml");
                var sheetData = sheet.Root.Element(x + "sheetData");
                // Copies of template rows 7, 8 and 9 are taken before every row from 7 on is
                // removed. They serve as patterns for even-indexed rows, odd-indexed rows and
                // totals.
                var even = new XElement(sheetData.Elements(x + "row").First(r => (int)r.Attribute("r") == 7));
                var odd = new XElement(sheetData.Elements(x + "row").First(r => (int)r.Attribute("r") == 8));
                var totals = new XElement(sheetData.Elements(x + "row").First(r => (int)r.Attribute("r") == 9));
                sheetData.Elements(x + "row").Where(r => (int)r.Attribute("r") >= 7).Remove();
                // With no data, one blank row is still emitted so the ranges stay valid. Size 0
                // gives last 7 and totalRow 8, while size 3 gives last 9 and totalRow 10.
                int size = data.Rows.Count, last = 6 + Math.Max(1, size), totalRow = last + 1;
                var values = new decimal[size, 8];
                for (int i = 0; i < Math.Max(1, size); i++)
                {
                    int r = i + 7;
                    var row = new XElement(i % 2 == 0 ? even : odd);
                    row.SetAttributeValue("r", r);
                    var cells = row.Elements(x + "c").ToArray();
                    // Renumbers cells A–H to the new row and blanks them, which relies on each
                    // pattern row having at least eight cells.
                    for (int c = 0; c < 8; c++) { cells[c].SetAttributeValue("r", ((char)('A' + c)).ToString() + r); cells[c].RemoveNodes(); RemoveIfPresent(cells[c].Attribute("t")); }
                    if (i < size)
                    {
                        var d = data.Rows[i];
                        decimal gelir = (decimal)d["Gelir"], gider = (decimal)d["Gider"], tahsilat = (decimal)d["Tahsilat"];
                        // Columns are the label, "Gelir", "Gider", their difference, "Tahsilat",
                        // "Gelir" minus "Tahsilat", and the positive and negative parts of the
                        // difference. For 100, 130 and 80 this gives D=-30, F=20, G=0 and H=-30.
                        var v = new[] { 0m, gelir, gider, gelir - gider, tahsilat, gelir - tahsilat, Math.Max(0, gelir - gider), Math.Min(0, gelir - gider) };
                        for (int c = 0; c < 8; c++) values[i, c] = v[c];
                        Value(cells[0], Convert.ToString(d["Plaka"]));
                        // D, F, G and H get live formulas with the computed value cached, while B,
                        // C and E hold plain values.
                        for (int c = 1; c < 8; c++) Value(cells[c], v[c], c == 3 ? "B" + r + "-C" + r : c == 5 ? "B" + r + "-E" + r : c == 6 ? "MAX(D" + r + ",0)" : c == 7 ? "MIN(D" + r + ",0)" : null);
                    }
                    sheetData.Add(row);
                }
                totals.SetAttributeValue("r", totalRow);
                var sums = new decimal[8];
                for (int c = 0; c < 8; c++)
                {
                    var cell = totals.Elements(x + "c").ElementAt(c);
                    var letter = ((char)('A' + c)).ToString();
                    cell.SetAttributeValue("r", letter + totalRow);
                    // Sums come from the stored values and become each total's cached value.
                    // Column 0 stays zero and is labelled instead.
                    for (int i = 0; i < size; i++) sums[c] += values[i, c];
                    if (c == 0) Value(cell, "TOPLAM");
                    else Value(cell, sums[c], "SUBTOTAL(109," + letter + "7:" + letter + last + ")");
                }
                sheetData.Add(totals);
                Value(Cell(sheet, "A3"), period);
                Value(Cell(sheet, "A4"), "Kaynak: WelriNor · Oluşturma: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                // Every conditional format is retargeted to column D from row 7 through the totals
                // row.
                foreach (var cf in sheet.Descendants(x + "conditionalFormatting")) cf.SetAttributeValue("sqref", "D7:D" + totalRow);
                var dim = sheet.Root.Element(x + "dimension");
                // The dimension never shrinks below A1:H14.
                if (dim != null) dim.SetAttributeValue("ref", "A1:H" + Math.Max(totalRow, 14));
                CleanMerges(sheet); Page(sheet); Write(p, "/xl/worksheets/sheet2.xml", sheet);
                var table = Read(p, "/xl/tables/table1.xml");
                // The table covers header row 6 through the last data row in columns A–F, leaving
                // the totals row outside it.
                table.Root.SetAttributeValue("ref", "A6:F" + last);
                var filter = table.Root.Element(x + "autoFilter");
                if (filter == null) { filter = new XElement(x + "autoFilter"); table.Root.AddFirst(filter); }
                filter.SetAttributeValue("ref", "A6:F" + last);
                Write(p, "/xl/tables/table1.xml", table);
                var sheet1 = Read(p, "/xl/worksheets/sheet1.xml");
                Value(Cell(sheet1, "A5"), period);
                var kpis = new[] { "A8", "D8", "G8", "J8", "M8" };
                // Summary cells link to totals columns B–F. For example, i=1 writes sums[1] with
                // formula 'Makine Detayı'!B{totalRow}.
                for (int i = 1; i <= 5; i++) Value(Cell(sheet1, kpis[i - 1]), sums[i], "'Makine Detayı'!" + (char)('A' + i) + totalRow);
                Value(Cell(sheet1, "A29"), size == 0 ? "Bu seçimde makine kaydı bulunmuyor." : size > 12 ? "Grafikler ilk 12 makineyi gösterir. Tüm " + size + " makine ve toplamları Makine Detayı sayfasındadır." : size + " makine · Grafikler seçili makineleri karşılaştırır. Ayrıntılar Makine Detayı sayfasındadır.");
                // This must run after Page, which rebuilds pageSetup with fitToHeight 0. It then
                // limits the summary to one page high.
                CleanMerges(sheet1); Page(sheet1); sheet1.Root.Element(x + "pageSetup").SetAttributeValue("fitToHeight", 1); Write(p, "/xl/worksheets/sheet1.xml", sheet1);
                for (int k = 1; k <= 2; k++)
                {
                    var path = "/xl/drawings/charts/chart" + k + ".xml";
                    var chart = Read(p, path);
                    int seriesIndex = 0;
                    foreach (var ser in chart.Descendants(c + "ser"))
                    {
                        // Chart 1 series map to columns B, C, D and onward, and chart 2 series
                        // start at G. Only the first 12 rows are plotted, for example $H$7:$H$18
                        // for chart 2's second series when there are at least 12 rows.
                        int col = k == 1 ? seriesIndex + 1 : seriesIndex + 6; int plot = Math.Min(size, 12);
                        var cat = ser.Element(c + "cat").Element(c + "strRef"); var val = ser.Element(c + "val").Element(c + "numRef");
                        // References always span at least row 7, even with no data, while the
                        // caches below hold exactly plot points.
                        cat.Element(c + "f").Value = "'Makine Detayı'!$A$7:$A$" + (6 + Math.Max(plot, 1));
                        val.Element(c + "f").Value = "'Makine Detayı'!$" + (char)('A' + col) + "$7:$" + (char)('A' + col) + "$" + (6 + Math.Max(plot, 1));
                        var names = new XElement(c + "strCache", new XElement(c + "ptCount", new XAttribute("val", plot)));
                        var nums = new XElement(c + "numCache", new XElement(c + "formatCode", "#,##0.00"), new XElement(c + "ptCount", new XAttribute("val", plot)));
                        for (int i = 0; i < plot; i++)
                        {
                            names.Add(new XElement(c + "pt", new XAttribute("idx", i), new XElement(c + "v", Convert.ToString(data.Rows[i]["Plaka"]))));
                            nums.Add(new XElement(c + "pt", new XAttribute("idx", i), new XElement(c + "v", values[i, col].ToString(Inv))));
                        }
                        cat.Element(c + "strCache").ReplaceWith(names); val.Element(c + "numCache").ReplaceWith(nums); seriesIndex++;
                    }
                    Write(p, path, chart);
                }
                var wb = Read(p, "/xl/workbook.xml");
                var defs = wb.Root.Element(x + "definedNames");
                // definedNames has to follow sheets in the workbook schema, so a new one is
                // inserted right after it.
                if (defs == null) { defs = new XElement(x + "definedNames"); wb.Root.Element(x + "sheets").AddAfterSelf(defs); }
                // Existing print names are dropped first so the new entries don't duplicate them.
                defs.Elements(x + "definedName").Where(e => ((string)e.Attribute("name")).StartsWith("_xlnm.Print")).Remove();
                // localSheetId is the sheet's position, 0 for the summary and 1 for the detail
                // sheet. The detail print area ends at the totals row, and row 6 repeats on every
                // page.
                defs.Add(new XElement(x + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", 0), "'Özet'!$A$1:$O$34"),
                    new XElement(x + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", 1), "'Makine Detayı'!$A$1:$F$" + totalRow),
                    new XElement(x + "definedName", new XAttribute("name", "_xlnm.Print_Titles"), new XAttribute("localSheetId", 1), "'Makine Detayı'!$6:$6"));
                var calc = wb.Root.Element(x + "calcPr");
                if (calc == null) { calc = new XElement(x + "calcPr"); wb.Root.Add(calc); }
                // fullCalcOnLoad forces every formula to recalculate on open, replacing the cached
                // values written above.
                calc.SetAttributeValue("fullCalcOnLoad", 1); Write(p, "/xl/workbook.xml", wb);
            }
            // After a successful Replace or Move the temporary file is gone, so the finally block
            // deletes only what a failed run leaves behind.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
