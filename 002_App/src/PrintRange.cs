using System.Drawing.Printing;

// Tablo çıktısının yazdırma aralığı. Önizlemede üretilen sayfaların tümü (All) yazdırılır: sayfaları TablePrinter çizer,
// PageHandler bu kipte sayfaya dokunmaz. RemainingCount önizlemede hazırlanan sayfa sayısını verir.
internal enum PrintRangeMode { All }
internal sealed class PrintRange {
  readonly TablePrinter printer;
  public PrintRangeMode Mode = PrintRangeMode.All;
  public readonly PrintPageEventHandler PageHandler=delegate{};
  public PrintRange(TablePrinter printer){this.printer=printer;}
  public int RemainingCount{get{return printer.PagesRendered;}}
}
