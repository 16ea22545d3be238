/*
 * Writes a DataTable to an .xlsx file by copying an embedded workbook template to a temporary file
 * beside the target, rewriting its first worksheet's XML and then putting the result in place of
 * the target. The template sheet's rows act as style prototypes: rows 1, 3 and 4 for the banner
 * lines, row 6 for header cells, rows 7 and 8 for alternating data cells and row 9 for total
 * cells. Save rebuilds sheetData from clones of those rows, then sets column widths, merges, the
 * filter range, the dimension and page setup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

static class TableExport {
  static readonly XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

  /// <summary>
  /// Turns a zero-based index into bijective base-26 letters: 0 → A, 25 → Z, 26 → AA (n=27 gives
  /// 'A', then n=1 gives 'A').
  /// </summary>
  static string Col(int n) {
    string r = "";
    for (n++;n > 0;n = (n - 1) / 26)r = (char)('A' + (n - 1) % 26) + r;
    return r;
  }
  /// <summary>
  /// Clears the content and type of a cloned prototype so only its style survives. Null or DBNull
  /// leaves an empty styled cell.
  /// </summary>
  static void Set(XElement cell,object value) {
    cell.RemoveNodes();
    cell.Attribute("t").RemoveSafe();
    if (value == null || value == DBNull.Value)return;
    if (value is decimal || value is int || value is double || value is DateTime) {
      cell.SetAttributeValue("t","n");
      // Dates are written as OLE Automation serial numbers, so they show as dates only through the
      // cell's style.
      cell.Add(new XElement(x+"v",value is DateTime?((DateTime)value).ToOADate().ToString(CultureInfo.InvariantCulture):Convert.ToString(value,CultureInfo.InvariantCulture)));
    } else {
      string s=value is bool?((bool)value?"Evet":"Hayır"):Convert.ToString(value);
      // 32767 is Excel's per-cell character limit.
      if(s.Length>32767)throw new Exception("Bir hücre Excel'in 32767 karakter sınırını aşıyor. Daha dar bir seçim yapın veya CSV kullanın.");
      cell.SetAttributeValue("t","inlineStr");
      // xml:space preserve keeps leading and trailing spaces of the text.
      cell.Add(new XElement(x+"is",new XElement(x+"t",new XAttribute(XNamespace.Xml+"space","preserve"),s)));
    }
  }
  static void RemoveSafe(this XAttribute a) { if (a!=null)a.Remove(); }
  public static void Save(string file,DataTable data,string title) {
    // Columns with these names are left out of the export.
    DataColumn[] cols=data.Columns.Cast<DataColumn>().Where(c=>!new[]{"Kimlik","CariKimlik","Gorsel","Kaynak"}.Contains(c.ColumnName)).ToArray();
    if(cols.Length==0||data.Rows.Count>1048567)throw new Exception("Rapor sütun veya satır sayısı uygun değil.");
    // The temporary file sits in the target's directory so the final replace or move stays in one
    // place.
    string tmp=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)),Guid.NewGuid()+".tmp");
    try {
      using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("TableTemplate.xlsx"))using(var f=File.Create(tmp))s.CopyTo(f);
      using(Package p=Package.Open(tmp,FileMode.Open,FileAccess.ReadWrite)) {
        PackagePart part=p.GetPart(new Uri("/xl/worksheets/sheet1.xml",UriKind.Relative));XDocument doc;
        using(Stream s=part.GetStream())doc=XDocument.Load(s);
        XElement sheet=doc.Root.Element(x+"sheetData");
        // Prototype rows are cloned by their r number before sheetData is emptied. A template
        // lacking any row used below makes a later lookup throw.
        Dictionary<int,XElement> rows=sheet.Elements(x+"row").ToDictionary(r=>(int)r.Attribute("r"),r=>new XElement(r));
        sheet.RemoveNodes();
        string end=Col(cols.Length-1);
        foreach(int r in new[]{1,3,4}) {
          // Only the first cell is kept because merges span each banner line across all exported
          // columns.
          XElement row=new XElement(rows[r]);row.Elements(x+"c").Skip(1).Remove();XElement c=row.Element(x+"c");
          Set(c,r==1?"TORLEVO":r==3?title:"Oluşturma: "+DateTime.Now.ToString("dd.MM.yyyy HH:mm")+" · "+data.Rows.Count+" kayıt");
          sheet.Add(row);
        }
        XElement head=new XElement(x+"row",new XAttribute("r",6),new XAttribute("ht",36),new XAttribute("customHeight",1));
        for(int i=0;i<cols.Length;i++){XElement c=new XElement(rows[6].Element(x+"c"));c.SetAttributeValue("r",Col(i)+"6");Set(c,cols[i].ColumnName);head.Add(c);}
        sheet.Add(head);
        // An empty table still gets one blank data row, so header, filter and SUBTOTAL ranges stay
        // valid: 0 rows gives last=7 and totals on row 8.
        int last=6+Math.Max(1,data.Rows.Count);
        for(int i=0;i<Math.Max(1,data.Rows.Count);i++) {
          XElement row=new XElement(x+"row",new XAttribute("r",i+7),new XAttribute("ht",40),new XAttribute("customHeight",1));
          for(int j=0;j<cols.Length;j++) {
            DataColumn column=cols[j];bool money=column.DataType==typeof(decimal)&&column.ColumnName!="Saat";
            // The number is the position of the prototype cell to clone within the data row.
            int style=column.DataType==typeof(DateTime)?3:money?(column.ColumnName=="Gelir"||column.ColumnName=="Alacak Artışı"?4:(column.ColumnName=="Gider"||(column.ColumnName=="Tutar"&&data.TableName=="Giderler")?5:2)):column.DataType==typeof(decimal)?1:0;
            // i%2 alternates between template rows 7 and 8, banding the data rows.
            XElement c=new XElement(rows[7+i%2].Elements(x+"c").ElementAt(style));c.SetAttributeValue("r",Col(j)+(i+7));
            Set(c,i<data.Rows.Count?data.Rows[i][column]:null);row.Add(c);
          }
          sheet.Add(row);
        }
        XElement total=new XElement(x+"row",new XAttribute("r",last+1),new XAttribute("ht",32),new XAttribute("customHeight",1));
        for(int i=0;i<cols.Length;i++) {
          // Total cells past the sixth column reuse the sixth prototype.
          XElement c=new XElement(rows[9].Elements(x+"c").ElementAt(Math.Min(i,5)));c.SetAttributeValue("r",Col(i)+(last+1));Set(c,null);
          if(i==0)Set(c,"TOPLAM"); else if(cols[i].DataType==typeof(decimal)&&cols[i].ColumnName!="Bakiye") {
            Set(c,data.Rows.Cast<DataRow>().Sum(r=>r[cols[i]]==DBNull.Value?0m:Convert.ToDecimal(r[cols[i]])));
            // SUBTOTAL 109 sums only visible rows, so the total follows the autofilter, while the
            // sum computed in code is stored as the cell's value.
            c.AddFirst(new XElement(x+"f","SUBTOTAL(109,"+Col(i)+"7:"+Col(i)+last+")"));
            if(cols[i].ColumnName=="Saat")c.SetAttributeValue("s",rows[9].Elements(x+"c").ElementAt(6).Attribute("s").Value);
          }
          total.Add(c);
        }
        sheet.Add(total);
        XElement colsNode=doc.Root.Element(x+"cols");colsNode.RemoveNodes();
        for(int i=0;i<cols.Length;i++)colsNode.Add(new XElement(x+"col",new XAttribute("min",i+1),new XAttribute("max",i+1),new XAttribute("width",cols[i].ColumnName=="Detay"?85:cols[i].ColumnName=="Açıklama"?40:24),new XAttribute("customWidth",1)));
        XElement merges=doc.Root.Element(x+"mergeCells");
        // Merges rows 1–2, 3 and 4 from A to the last exported column.
        merges.ReplaceWith(new XElement(x+"mergeCells",new XAttribute("count",3),new[]{"1:"+end+"2","3:"+end+"3","4:"+end+"4"}.Select(s=>new XElement(x+"mergeCell",new XAttribute("ref","A"+s)))));
        // The filter covers the header and data rows but not the total row.
        sheet.AddAfterSelf(new XElement(x+"autoFilter",new XAttribute("ref","A6:"+end+last)));
        XElement dim=doc.Root.Element(x+"dimension");if(dim!=null)dim.SetAttributeValue("ref","A1:"+end+(last+1));
        doc.Root.Elements(x+"pageMargins").Remove();doc.Root.AddFirst(new XElement(x+"sheetPr",new XElement(x+"pageSetUpPr",new XAttribute("fitToPage",1))));
        // Paper size 9 is A4. fitToHeight 0 fits the width to one page and lets the height run
        // over as many pages as needed.
        doc.Root.Add(new XElement(x+"pageMargins",new XAttribute("left",.25),new XAttribute("right",.25),new XAttribute("top",.4),new XAttribute("bottom",.4),new XAttribute("header",.2),new XAttribute("footer",.2)),new XElement(x+"pageSetup",new XAttribute("paperSize",9),new XAttribute("orientation","landscape"),new XAttribute("fitToWidth",1),new XAttribute("fitToHeight",0)));
        using(Stream s=part.GetStream(FileMode.Create,FileAccess.Write))doc.Save(s);
      }
      // In both branches the temporary file is consumed on success; the finally block removes it
      // only when something failed.
      if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
    } finally { if(File.Exists(tmp))File.Delete(tmp); }
  }
}
