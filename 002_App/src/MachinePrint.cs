/*
 * Prints one machine's jobs, expenses or both as a single landscape document. Each chosen table is
 * copied with only that plate's rows, newest first, into a TablePrinter. The PrintPage handler
 * drains the printers one after another and moves on when one reports it has no more pages. All
 * printers are disposed at the end, also when the user cancels the dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

// Bir makinenin seçilen kayıtlarını (PrintPicker) tek bir belge olarak yazıcıya gönderir.
internal class MachinePrint {
  public MachinePrint(DataSet db,PrintPicker.Selection request,string plate){
    var printers=new List<TablePrinter>();
    try{
      foreach(string name in new[]{"İşler","Giderler"}){
        if(name=="İşler"?!request.Jobs:!request.Costs)continue;
        DataTable t=db.Tables[name].Clone();
        // Plates match ignoring case; From is optional and To is inclusive.
        foreach(DataRow r in db.Tables[name].Rows.Cast<DataRow>().Where(r=>string.Equals(Convert.ToString(r["Plaka"]),plate,StringComparison.OrdinalIgnoreCase)&&(request.From==null||(DateTime)r["Tarih"]>=request.From.Value)&&(DateTime)r["Tarih"]<=request.To).OrderByDescending(r=>(DateTime)r["Tarih"]))t.ImportRow(r);
        printers.Add(new TablePrinter(t,(name=="İşler"?"Günlük İşler":"Giderler")+" · "+plate,request.From==null?"Tüm tarihler":request.From.Value.ToString("dd.MM.yyyy")+" – "+request.To.ToString("dd.MM.yyyy")));
      }
      if(printers.Count==0)return;
      using(var doc=new PrintDocument{DocumentName="Fenriren - "+plate}){
        if(!doc.PrinterSettings.IsValid)throw new Exception("Yazdırmak için Windows'a bir yazıcı veya Microsoft Print to PDF ekleyin.");
        doc.DefaultPageSettings.Landscape=true;doc.DefaultPageSettings.Margins=new Margins(35,35,35,35);TablePrinter.KeepUpright(doc);
        int index=0,pages=0;
        // The counters reset at every print start, so the document prints again from its first
        // page.
        doc.BeginPrint+=(s,e)=>{index=0;pages=0;foreach(TablePrinter p in printers)p.Reset();};
        doc.PrintPage+=(s,e)=>{pages++;if(!printers[index].DrawPage(e,true))index++;e.HasMorePages=index<printers.Count;};
        using(var dialog=new PrintDialog{Document=doc,UseEXDialog=true})if(dialog.ShowDialog()!=DialogResult.OK)return;
        // StandardPrintController prints without the progress window.
        doc.PrintController=new StandardPrintController();doc.Print();
        Audit.Event("Yazdırma",plate+" · makine kayıtları · "+pages+" sayfa");
      }
    }finally{foreach(TablePrinter p in printers)p.Dispose();}
  }
}
