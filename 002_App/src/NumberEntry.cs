/*
 * NumericUpDown behaviour and tr-TR money parsing and formatting shared by the forms.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

// Sayısal alanlar: odaklanınca tüm değeri seçer, ayrılırken yazılan değeri kesinleştirir; tahsilat tutarını yerel (tr-TR) biçimde yazar ve okur.
internal static class NumberEntry {
  const string Marker="FenrirenNumberSelect";
  static readonly CultureInfo Turkish=CultureInfo.GetCultureInfo("tr-TR");
  public static void Attach(NumericUpDown n){
    // The Tag marker stops a second Attach from adding the handlers again. A Tag that is already
    // set to something else is left alone.
    if(Convert.ToString(n.Tag)==Marker)return;
    if(n.Tag==null)n.Tag=Marker;
    // BeginInvoke delays the selection until focus handling has finished; selecting during Enter
    // itself would not keep the selection.
    n.Enter+=delegate{if(n.IsHandleCreated)n.BeginInvoke((Action)(()=>n.Select(0,n.Text.Length)));};
    // Typed text is parsed in the current culture and clamped to Minimum..Maximum. Text that does
    // not parse leaves Value unchanged.
    n.Leave+=delegate{decimal v;if(decimal.TryParse(n.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out v)){v=Math.Max(n.Minimum,Math.Min(n.Maximum,v));if(v!=n.Value)n.Value=v;}};
  }
  public static string MoneyText(decimal value){return value.ToString("0.##",Turkish);}
  public static decimal ParseMoney(string text,string field){
    // "1.250,50 TL" becomes "1.250,50" and parses as 1250.50. Blank text counts as zero, while
    // negative or unparsable text throws an error that names the field.
    text=(text??"").Trim().Replace("TL","").Replace("₺","").Trim();
    if(text.Length==0)return 0;
    decimal value;
    if(!decimal.TryParse(text,NumberStyles.Number,Turkish,out value)||value<0)throw new Exception(field+" geçerli bir tutar olmalı.");
    return value;
  }
  /// <summary>
  /// The value is true for multiples of 0.5: 2.5·2 = 5 is whole, but 2.3·2 = 4.6 is not.
  /// </summary>
  public static bool HalfHour(decimal value){return decimal.Truncate(value*2)==value*2;}
}
