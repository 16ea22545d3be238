/*
 * Upper-cases text using Turkish culture rules, trims and length-limits strings, and parses VAT
 * percentages. It also hooks text boxes and editable combo boxes so that typed text is upper-cased
 * in place.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

internal static class BusinessText {
  public static string Upper(string s){return s.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));}
  public static string Clean(string s,int max){s=(s??"").Trim();return s.Length<=max?s:s.Substring(0,max).TrimEnd();}
  /// <summary>
  /// Dots become commas for tr-TR parsing, so "18.5%" reads as 18.5. Unparsable values or values
  /// outside 0–100 return fallback.
  /// </summary>
  public static decimal ParseVatRate(string s,decimal fallback){decimal r;return decimal.TryParse((s??"").Trim().Trim('%').Trim().Replace(".",","),NumberStyles.Number,CultureInfo.GetCultureInfo("tr-TR"),out r)&&r>=0&&r<=100?r:fallback;}
  public static void Attach(Control c){
    if(c is TextBox box && !box.UseSystemPasswordChar)box.TextChanged+=delegate{
      // Returning when the text is already upper-case stops the Text assignment from firing this
      // handler again without end. The selection is then clamped to the new length.
      string v=Upper(box.Text);if(v==box.Text)return;int i=box.SelectionStart,l=box.SelectionLength;box.Text=v;box.Select(Math.Min(i,v.Length),Math.Min(l,Math.Max(0,v.Length-i)));
    };else if(c is ComboBox combo && combo.DropDownStyle==ComboBoxStyle.DropDown)combo.TextChanged+=delegate{
      string v=Upper(combo.Text);if(v==combo.Text)return;int i=combo.SelectionStart;combo.Text=v;combo.SelectionStart=Math.Min(i,v.Length);
    };
  }
}
