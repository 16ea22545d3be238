/*
 * Counts the rows carrying the plate, ignoring case, in the jobs, expenses and both operator
 * tables. It returns null when there are none, or a refusal message with the counts otherwise. A
 * missing table or Plaka column counts as zero.
 */
using System;
using System.Data;
using System.Linq;

// Makine silme koruması: iş, gider veya operatör kaydı bağlı makine silinemez, yalnızca arşive alınır.
internal static class MachineRemoval {
  public static string BlockReason(DataSet db,string plate){
    Func<string,int> count=table=>!db.Tables.Contains(table)||!db.Tables[table].Columns.Contains("Plaka")?0:db.Tables[table].Rows.Cast<DataRow>().Count(r=>string.Equals(Convert.ToString(r["Plaka"]),plate,StringComparison.OrdinalIgnoreCase));
    int jobs=count("İşler"),costs=count("Giderler"),notices=count("OperatorBildirimleri")+count("OperatorGiderBildirimleri");
    if(jobs+costs+notices==0)return null;
    return plate+" plakalı makineye bağlı "+jobs+" iş, "+costs+" gider ve "+notices+" operatör kaydı var. Geçmiş korunması için makine silinemez; arşive alınabilir.";
  }
}
