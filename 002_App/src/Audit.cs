/*
 * Keeps an append-only, hash-chained event log under the preferences folder and builds readable
 * views of it. Each log line is a Base64 XML record, a pipe, then the SHA-256 of the previous
 * line's hash joined with that record. Read replays the whole chain and throws on any break.
 * Event, under Gate, checks the chain before it appends. Write brackets a file replacement with
 * prepared, failed and completed events that share one GUID, and Table merges those events back
 * into one row per operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
static class Audit{public static string Actor; static string FilePath{get{return Path.Combine(Preferences.Folder,"IslemKayitlari","gecmis.log");}}
public static string Hash(string text){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));}
static readonly object Gate=new object();
/// <summary>
/// The chain starts from an empty previous hash. The ".started" marker proves a log once existed,
/// so a missing log is an error only when the marker is present.
/// </summary>
static List<XElement> Read(){var result=new List<XElement>();var previous="";if(!File.Exists(FilePath)){if(File.Exists(FilePath+".started"))throw new Exception("İşlem geçmişi dosyası eksik. Verilerinizi koruyun ve destek alın.");return result;}
// Each hash covers the prior hash, so editing, reordering or dropping any line breaks every check
// after it. Base64 never contains '|', so a two-part split is guaranteed.
foreach(var line in File.ReadLines(FilePath)){var p=line.Split('|');if(p.Length!=2||Hash(previous+p[0])!=p[1])throw new Exception("İşlem geçmişinin bütünlüğü bozulmuş. Kayıt işlemi durduruldu; destek alın.");
result.Add(XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p[0]))));previous=p[1];}if(result.Count==0&&File.Exists(FilePath+".started"))throw new Exception("İşlem geçmişi boşaltılmış. Destek alın.");return result;}
/// <summary>
/// Read is called only for validation, so nothing is appended to a chain that is already broken.
/// </summary>
public static void Event(string action,string detail){lock(Gate){Read();
// The last line's hash becomes the link for the new line. An empty or missing log links from "".
var last=File.Exists(FilePath)?File.ReadLines(FilePath).LastOrDefault():null;last=string.IsNullOrEmpty(last)?"":last.Split('|')[1];
var xml=new XElement("Kayit",new XAttribute("Zaman",DateTimeOffset.Now.ToString("o")),new XAttribute("Kullanici",Actor??Preferences.Username),new XAttribute("Windows",Environment.UserName),
new XAttribute("Islem",action),new XElement("Detay",detail??"")).ToString(SaveOptions.DisableFormatting);
var encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
// Flush(true) pushes the line to disk before returning.
using(var stream=new FileStream(FilePath,FileMode.Append,FileAccess.Write,FileShare.Read)){var line=Encoding.UTF8.GetBytes(encoded+"|"+Hash(last+encoded)+Environment.NewLine);stream.Write(line,0,line.Length);stream.Flush(true);}
// The marker is created only after the first successful append, so a missing or empty log counts
// as damage from then on.
if(!File.Exists(FilePath+".started"))File.WriteAllText(FilePath+".started","Fenriren işlem geçmişi başladı");}}
/// <summary>
/// Image data in the Gorsel column is logged only as a hash. A null row renders as "—".
/// </summary>
public static string Row(DataRow row){if(row==null)return "—";return string.Join("; ",row.Table.Columns.Cast<DataColumn>().Select(c=>c.ColumnName+": "+(c.ColumnName=="Gorsel"?"Görsel SHA256: "+Hash(Convert.ToString(row[c])):Convert.ToString(row[c],CultureInfo.GetCultureInfo("tr-TR")))));}
/// <summary>
/// Rows are matched on their first column through Rows.Find, so every table in after needs a
/// primary key and a same-named table in before.
/// </summary>
public static string Diff(DataSet before,DataSet after){var text=new StringBuilder();foreach(DataTable t in after.Tables){var old=before.Tables[t.TableName];foreach(DataRow row in t.Rows){var o=old.Rows.Find(row[0]);if(o==null)text.AppendLine(t.TableName+" EKLENDİ\nYeni: "+Row(row));
else if(Row(o)!=Row(row))text.AppendLine(t.TableName+" DEĞİŞTİRİLDİ\nEski: "+Row(o)+"\nYeni: "+Row(row));}foreach(DataRow o in old.Rows)if(t.Rows.Find(o[0])==null)text.AppendLine(t.TableName+" SİLİNDİ\nEski: "+Row(o));}return text.ToString();}
/// <summary>
/// The prepared event is logged before anything is written. If logging fails, the destination is
/// left untouched.
/// </summary>
public static void Write(string destination,Action<string> writer,string action,string detail){var id=Guid.NewGuid().ToString("N");var temp=destination+".tmp";Event(action+" / Hazırlandı",id+"\n"+detail);
try{writer(temp);if(File.Exists(destination))File.Replace(temp,destination,destination+".bak");else File.Move(temp,destination);}catch(Exception ex){Event(action+" / Başarısız",id+"\n"+ex.Message);throw;}
// A failure to log completion is only shown to the user, so the operation stays "Sonuç Bekleniyor"
// in Table.
try{Event(action+" / Tamamlandı",id);}catch(Exception ex){MessageBox.Show("Veriler kaydedildi fakat işlem günlüğüne sonuç yazılamadı. Hazırlık kaydı korunuyor.\n"+ex.Message,"İşlem Kayıtları");}}
public static DataTable Table(){var table=new DataTable("İşlem Kayıtları");table.Columns.Add("Tarih",typeof(DateTime));foreach(string n in new[]{"Kullanıcı","Windows Kullanıcısı","İşlem","Durum","Detay"})table.Columns.Add(n);
// For Write events, the first detail line is the GUID.
lock(Gate){var records=new Dictionary<string,DataRow>();foreach(var entry in Read()){var action=(string)entry.Attribute("Islem");var detail=(string)entry.Element("Detay");var id=detail.Split('\n')[0].Trim();
// A result event updates its earlier prepared row. A result with no matching prepared row falls
// through as its own "Kaydedildi" row.
if((action.EndsWith(" / Tamamlandı")||action.EndsWith(" / Başarısız"))&&records.TryGetValue(id,out var existing)){existing["Durum"]=action.EndsWith(" / Tamamlandı")?"Tamamlandı":"Başarısız";continue;}
var status="Kaydedildi";
// For example, "abc\nDetail" gives id "abc" and detail "Detail".
if(action.EndsWith(" / Hazırlandı")){action=action.Replace(" / Hazırlandı","");status="Sonuç Bekleniyor";detail=detail.Substring(Math.Min(detail.Length,id.Length)).Trim();}
var row=table.Rows.Add(DateTimeOffset.Parse((string)entry.Attribute("Zaman")).LocalDateTime,(string)entry.Attribute("Kullanici"),(string)entry.Attribute("Windows"),action,status,detail);
if(status=="Sonuç Bekleniyor")records[id]=row;}}
// Reversing the rows puts the newest first.
var sorted=table.Clone();foreach(DataRow row in table.Rows.Cast<DataRow>().Reverse())sorted.ImportRow(row);return sorted;}
public static string SettingsDiff(string path,XElement next){var old=File.Exists(path)?XElement.Load(path):new XElement("Ayarlar");var text=new StringBuilder();
// Only elements present in next are compared, so a setting that was removed is not reported.
foreach(var value in next.Elements()){string before=(string)old.Element(value.Name)??"",after=value.Value;if(before==after)continue;var name=value.Name.LocalName;
if(new[]{"Salt","Hash","ResetRequest","ResetTime"}.Contains(name)){if(name=="Hash")text.AppendLine("Parola değiştirildi (parola içeriği kaydedilmez).");continue;}
if(name=="Photo"||name=="LoginBackground"){before=Hash(before);after=Hash(after);name+=" SHA256";}
text.AppendLine(name+" | Eski: "+before+" | Yeni: "+after);}return text.ToString();}
}
