using System.Drawing.Printing;

// Tablo çıktısının yazdırma aralığı. Önizlemede üretilen sayfaların tümü (All) yazdırılır;
// RemainingCount önizlemede hazırlanan sayfa sayısını verir.
internal enum PrintRangeMode { All }
internal sealed class PrintRange {
  readonly TablePrinter printer;
  public PrintRangeMode Mode = PrintRangeMode.All;
  public readonly PrintPageEventHandler PageHandler;
  public PrintRange(TablePrinter printer){this.printer=printer;PageHandler=(s,e)=>{if(Mode==PrintRangeMode.All)return;};}
  public int RemainingCount{get{return printer.PagesRendered;}}
}
