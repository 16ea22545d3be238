using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

// Makineler, günlük işler ve giderler: makine paneli ve aylık görünüm testi.
partial class MainForm:Form{
 /// <summary>
 /// Tables without a FiyatDurumu column always count as billed.
 /// </summary>
 bool IsBilled(DataRow r){return !r.Table.Columns.Contains("FiyatDurumu")||Convert.ToString(r["FiyatDurumu"])!="Fiyatlandırma Bekliyor";}
 bool MatchesQuery(DataRow r,string column,string query){return Convert.ToString(r[column]).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0;}
 /// <summary>
 /// The plate match ignores case and both date bounds are inclusive; a null from means no lower
 /// bound. Only rows whose Birim is missing, empty or "Saat" count, and a null Saat counts as 0.
 /// </summary>
 double MachineWorkHours(string plate,DateTime? from,DateTime to){
  DataTable jobs=db.Tables["İşler"];
  return (double)jobs.Rows.Cast<DataRow>().Where(r=>string.Equals(Convert.ToString(r["Plaka"]),plate,StringComparison.OrdinalIgnoreCase)&&!r.IsNull("Tarih")&&(from==null||(DateTime)r["Tarih"]>=from.Value)&&(DateTime)r["Tarih"]<=to
   &&(!jobs.Columns.Contains("Birim")||r.IsNull("Birim")||Convert.ToString(r["Birim"])==""||Convert.ToString(r["Birim"])=="Saat")).Sum(r=>r.IsNull("Saat")?0m:Convert.ToDecimal(r["Saat"]));
 }
 string MachineTitle(DataRow machine,string plate){
  if(machine==null)return plate;
  string op=Convert.ToString(machine["Operatör"]).Trim();
  return "#"+machine["Sıra"]+"  "+plate+" · "+Convert.ToString(machine["Model"])+" · "+(op.Length==0?"OPERATÖR ATANMADI":op);
 }
 /// <summary>
 /// DateTime.MaxValue with no start covers every job.
 /// </summary>
 string TotalHoursText(string plate){return "Toplam çalışma "+Theme.Hours(MachineWorkHours(plate,null,DateTime.MaxValue));}
 /// <summary>
 /// The bound row is only used for its key. The returned row is the live one in db, and an
 /// exception is thrown if it is gone.
 /// </summary>
 DataRow SelectedRow(DataGridView g){
  if(g.CurrentRow==null||!(g.CurrentRow.DataBoundItem is DataRowView))throw new Exception("Düzenlemek için listeden bir kayıt seçin.");
  DataRow copy=((DataRowView)g.CurrentRow.DataBoundItem).Row;
  DataRow live=db.Tables[copy.Table.TableName].Rows.Find(copy["Kimlik"]);
  if(live==null)throw new Exception("Kayıt online eşitleme sırasında değişti. Paneli kapatıp yeniden açın.");
  return live;
 }
 void ExportCurrent(string name,string plate){
  // For Makineler, only that machine's row is exported, with its own report title.
  if(name!="Makineler"){Export(MachineRows(name,plate));return;}
  DataTable t=db.Tables[name].Clone();DataRow machine=db.Tables[name].Rows.Find(plate);if(machine!=null)t.ImportRow(machine);
  t.ExtendedProperties["ReportTitle"]="Makine Hakkında · "+plate;
  Export(t);
 }
 /// <summary>
 /// Self-check that expects a data set with exactly one in-month job and cost, totalling 1000 and
 /// 200.
 /// </summary>
 public void ValidateMonthlyViewAndPhone(){
  if(displayAll)throw new Exception("Aylık görünüm açılışta uygulanmadı");
  DataTable jobs=FilteredJobs(),costs=FilteredCosts();
  if(jobs.Rows.Count!=1||Convert.ToString(jobs.Rows[0]["Kimlik"])!="current"||costs.Rows.Count!=1||Convert.ToString(costs.Rows[0]["Kimlik"])!="current-cost")throw new Exception("Aylık görünüm tarih filtresi");
  if(metrics[0].Value!=Theme.Money(1000m)||metrics[1].Value!=Theme.Money(200m))throw new Exception("Aylık görünüm özet tutarları");
  bool opened=false,empty=false,offered=false,free=false;
  using(var timer=new System.Windows.Forms.Timer{Interval=250}){
   // Polls every 250 ms until the new-job editor appears. Edit must run a message loop for this to
   // fire.
   timer.Tick+=delegate{
    Form editor=Application.OpenForms.Cast<Form>().FirstOrDefault(x=>x!=this&&x.Text=="Yeni kayıt • İşler");if(editor==null)return;timer.Stop();opened=true;
    Label label=AllControls(editor).OfType<Label>().FirstOrDefault(x=>x.Text=="Müşteri telefonu");
    // The phone box is taken as the control right after its label in the parent's child order.
    ComboBox phone=label==null?null:label.Parent.Controls[label.Parent.Controls.GetChildIndex(label)+1] as ComboBox;
    if(phone!=null){empty=phone.Text=="";offered=phone.Items.Contains("0555 111 22 33");phone.Text="0532 000 00 00";free=phone.Text=="0532 000 00 00";}
    editor.Close();
   };
   timer.Start();
   Edit("İşler",null);
  }
  if(!opened)throw new Exception("Yeni iş formu açılmadı");
  if(!empty)throw new Exception("Müşteri telefonu otomatik atandı");
  if(!offered)throw new Exception("Geçmiş telefon numarası önerilmiyor");
  if(!free)throw new Exception("Telefon serbest girilemiyor");
 }
}
