/*
 * A modal dialog that asks which records to print and over which dates, and returns the answer in
 * Request. Request is set only when Yazdır passes validation and the result is OK; after Vazgeç it
 * stays null.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Makine panelinden yazdırılacak kayıtları (günlük işler, giderler) ve tarih aralığını seçtirir.
internal class PrintPicker : Form {
  /// <summary>
  /// From set to null means no lower bound. To defaults to DateTime.MaxValue, meaning no upper
  /// bound.
  /// </summary>
  public sealed class Selection { public bool Jobs, Costs; public DateTime? From; public DateTime To = DateTime.MaxValue; }
  public Selection Request { get; private set; }
  public PrintPicker(DataSet db){
    Text="Makine Çıktısı";ClientSize=new Size(460,330);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;BackColor=Theme.Bg;Font=new Font("Segoe UI",10);
    var jobs=new RadioButton{Text="Günlük işler",Checked=true,Location=new Point(24,56),AutoSize=true};
    var costs=new RadioButton{Text="Giderler",Location=new Point(24,86),AutoSize=true};
    var both=new RadioButton{Text="Günlük işler ve giderler",Location=new Point(24,116),AutoSize=true};
    // The dates come from whichever of İşler and Giderler exist, skipping rows without Tarih. The
    // earliest one becomes the default start, or today when there are none.
    DateTime[] dates=new[]{"İşler","Giderler"}.Where(db.Tables.Contains).SelectMany(t=>db.Tables[t].Rows.Cast<DataRow>()).Where(r=>!r.IsNull("Tarih")).Select(r=>((DateTime)r["Tarih"]).Date).ToArray();
    var all=new CheckBox{Text="Tüm tarihler",Checked=true,Location=new Point(24,160),AutoSize=true};
    var from=new DateTimePicker{Format=DateTimePickerFormat.Short,Location=new Point(24,196),Width=150,Value=dates.Length==0?DateTime.Today:dates.Min(),Enabled=false};
    var to=new DateTimePicker{Format=DateTimePickerFormat.Short,Location=new Point(200,196),Width=150,Value=DateTime.Today,Enabled=false};
    all.CheckedChanged+=delegate{from.Enabled=to.Enabled=!all.Checked;};
    var error=new Label{Location=new Point(24,232),Size=new Size(410,24),ForeColor=Color.Firebrick};
    var print=new Button{Text="Yazdır",Location=new Point(24,266),Size=new Size(150,42),FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold)};
    var cancel=new Button{Text="Vazgeç",Tag="secondary",Location=new Point(186,266),Size=new Size(120,42),FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Cancel};
    print.Click+=delegate{
      // The range is validated only when "Tüm tarihler" is unchecked, and the error is shown in
      // place without closing the dialog.
      if(!all.Checked&&from.Value.Date>to.Value.Date){error.Text="Başlangıç tarihi bitişten sonra olamaz.";return;}
      // Jobs is true unless "Giderler" is chosen, and Costs is true unless "Günlük işler" is
      // chosen, so "both" sets both. To becomes the last tick of the end day: 5 March gives 5
      // March 23:59:59.9999999.
      Request=new Selection{Jobs=!costs.Checked,Costs=!jobs.Checked,From=all.Checked?(DateTime?)null:from.Value.Date,To=all.Checked?DateTime.MaxValue:to.Value.Date.AddDays(1).AddTicks(-1)};
      DialogResult=DialogResult.OK;Close();
    };
    Controls.AddRange(new Control[]{new Label{Text="Yazdırılacak kayıtlar",Location=new Point(22,18),AutoSize=true,Font=new Font("Segoe UI",12,FontStyle.Bold)},jobs,costs,both,all,from,to,error,print,cancel});
    AcceptButton=print;CancelButton=cancel;Theme.Style(this);
  }
}
