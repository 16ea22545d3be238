/*
 * Saves three report cases (sample, empty and many rows) through ExcelReport.Save. It then reopens
 * each package to check the totals, the chart series caches and the formula and text cells. Check
 * throws on the first mismatch, so the PASS file is written only if every case passes.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
internal static class ExcelTests{public static void Run(){var d=new DataTable();d.Columns.Add("Plaka");foreach(string c in new[]{"Gelir","Gider","Kâr / zarar","Tahsilat","Alacak"})d.Columns.Add(c,typeof(decimal));
d.Rows.Add("13AZH388",16244m,15000m,1244m,8244m,8000m);d.Rows.Add("12MG312",5000m,0m,5000m,3600m,1400m);
ExcelReport.Save("sample-report.xlsx",d,"Tüm makineler · Tüm tarihler · ÖRNEK RAPOR");Check("sample-report.xlsx",2,21244m,15000m);
var empty=d.Clone();ExcelReport.Save("empty-report.xlsx",empty,"Boş seçim");Check("empty-report.xlsx",0,0m,0m);
// Totals: income 16244+5000+1+12×10=21365, cost 15000+0+100+12×2=15124, over 15 rows. The "=1+1"
// plate tests that text is not turned into a formula.
d.Rows.Add("=1+1",1m,100m,-99m,0m,1m);for(int i=0;i<12;i++)d.Rows.Add("TEST "+i,10m,2m,8m,0m,10m);ExcelReport.Save("many-report.xlsx",d,"Filtreli örnek");Check("many-report.xlsx",15,21365m,15124m);
File.WriteAllText("excel-test-result.txt","PASS: örnek, boş ve çok satırlı rapor; gelir/gider toplamları; grafik seri sayıları; formüller; metin plaka");}
static void Check(string path,int count,decimal income,decimal cost){XNamespace x="http://schemas.openxmlformats.org/spreadsheetml/2006/main",c="http://schemas.openxmlformats.org/drawingml/2006/chart";
using(var p=Package.Open(path,FileMode.Open,FileAccess.Read)){XDocument doc;using(var s=p.GetPart(new Uri("/xl/worksheets/sheet1.xml",UriKind.Relative)).GetStream())doc=XDocument.Load(s);
// A8 and D8 hold the income and cost totals. G8 must equal their difference, for example
// 21244−15000=6244.
decimal n(string a){return decimal.Parse(doc.Descendants(x+"c").Single(e=>(string)e.Attribute("r")==a).Element(x+"v").Value,System.Globalization.CultureInfo.InvariantCulture);}if(n("A8")!=income||n("D8")!=cost||n("G8")!=income-cost)throw new Exception("Excel toplamları yanlış");
// The chart caps at 12 points, so 15 rows must still give ptCount 12 in both series.
using(var s=p.GetPart(new Uri("/xl/drawings/charts/chart1.xml",UriKind.Relative)).GetStream())doc=XDocument.Load(s);if(doc.Descendants(c+"ser").Count()!=2||doc.Descendants(c+"ptCount").Any(e=>(int)e.Attribute("val")!=Math.Min(count,12)))throw new Exception("Grafik önbelleği yanlış");
using(var s=p.GetPart(new Uri("/xl/worksheets/sheet2.xml",UriKind.Relative)).GetStream())doc=XDocument.Load(s);
// Checked only for the larger reports: A9 on sheet2 must be an inline string with no formula.
if(count>2){var txt=doc.Descendants(x+"c").Single(e=>(string)e.Attribute("r")=="A9");if((string)txt.Attribute("t")!="inlineStr"||txt.Element(x+"f")!=null)throw new Exception("Metin formüle dönüştü");}
if(doc.Descendants(x+"f").Any(f=>f.Value.Contains("#REF!")))throw new Exception("Geçersiz formül");}}}
