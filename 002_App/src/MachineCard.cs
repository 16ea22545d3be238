/*
 * Draws a clickable machine summary card. Callers fill the public fields, and OnPaint reads them
 * on each repaint to draw the model image, a sequence-and-operator heading, plate and model,
 * income, profit or loss, the amount still to collect and the job count. The fields are plain
 * fields, so changing them after the card is shown has no visible effect until it is invalidated.
 * Mouse enter and leave set the hover flag, and together with focus this picks the fill and border
 * colours. Theme supplies the palette and the fitted text drawing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

internal class MachineCard : Button
{
    public Image ModelImage; public string Plate, Model, Operator, Recent; public decimal Income, Cost, Paid; public int Jobs, Sequence;
    bool hover;
    /// <summary>
    /// Positive values are green, negative values red and zero uses ink colour; for example, Income
    /// 500 minus Cost 700 gives -200, which is drawn red.
    /// </summary>
    public static Color ProfitColor(decimal value) { return value>0 ? Color.FromArgb(21,128,61) : value<0 ? Color.Firebrick : Theme.Ink; }
    public MachineCard()
    {
        // UserPaint with double buffering lets OnPaint draw the whole face without flicker, and
        // ResizeRedraw repaints it whenever the size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(330,270); Margin=new Padding(0,0,16,16); Cursor=Cursors.Hand; FlatStyle=FlatStyle.Flat; BackColor=Color.White;
    }
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// The card disposes ModelImage with itself, so an image shared with another control would be
    /// disposed here too.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing && ModelImage!=null) { ModelImage.Dispose(); ModelImage=null; } base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the parent's colour first paints the strip outside the inset rectangle, so
        // the card edges blend into the container.
        Graphics g=e.Graphics; g.Clear(Parent==null?Theme.Bg:Parent.BackColor); g.SmoothingMode=SmoothingMode.AntiAlias;
        // Insetting by 1 pixel and shrinking by 3 keeps the 2-pixel hover or focus border inside
        // the client area.
        Rectangle rect=new Rectangle(1,1,Width-3,Height-3);
        using(SolidBrush b=new SolidBrush(hover ? Theme.Hover : Theme.Surface)) g.FillRectangle(b,rect);
        using(Pen p=new Pen((hover||Focused)?Theme.Accent:Theme.Line,(hover||Focused)?2:1)) g.DrawRectangle(p,rect);
        using(SolidBrush b=new SolidBrush(Theme.Accent)) g.FillRectangle(b,1,1,4,68);
        using(Font title=new Font("Segoe UI",16.5f,FontStyle.Bold)) using(Font small=new Font("Segoe UI",10.5f)) using(Font tiny=new Font("Segoe UI",9.5f)) using(Font value=new Font("Segoe UI",13,FontStyle.Bold))
        {
            UserImages.Draw(g,ModelImage,new Rectangle(Width-94,12,76,76),0);
            // An empty or blank Operator shows a fixed placeholder instead of a bare sequence
            // number.
            string label="#"+Sequence+"  "+(String.IsNullOrWhiteSpace(Operator)?"OPERATÖR ATANMADI":Operator);
            Theme.Text(g,label,title,Theme.Ink,new Rectangle(20,16,Width-124,34));
            Theme.Text(g,Plate+"  ·  "+Model,small,Theme.Muted,new Rectangle(20,51,Width-124,25));
            using(Pen p=new Pen(Theme.Line)) g.DrawLine(p,20,100,Width-20,100);
            Theme.Text(g,"GELİR",tiny,Theme.Muted,new Rectangle(20,110,Width/2-20,20));
            Theme.Text(g,"KÂR / ZARAR",tiny,Theme.Muted,new Rectangle(Width/2,110,Width/2-20,20));
            Theme.Text(g,Theme.Money(Income),value,Theme.Ink,new Rectangle(20,133,Width/2-20,29));
            // Profit is Income minus Cost, and ProfitColor gives it the same sign colouring.
            Theme.Text(g,Theme.Money(Income-Cost),value,ProfitColor(Income-Cost),new Rectangle(Width/2,133,Width/2-20,29));
            // The amount to collect is Income minus Paid, so an overpayment shows as a negative
            // amount.
            Theme.Text(g,"Tahsil Edilecek  "+Theme.Money(Income-Paid),tiny,Theme.Muted,new Rectangle(20,177,Width-40,22));
            // Recent is only shown when Jobs is nonzero.
            Theme.Text(g,Jobs==0?"Henüz iş kaydı yok":Jobs.ToString()+" iş  ·  Son iş: "+Recent,tiny,Theme.Muted,new Rectangle(20,231,Width-85,22));
            Theme.Text(g,"Aç  →",small,Theme.AccentText,new Rectangle(Width-66,230,60,25));
        }
    }
}
