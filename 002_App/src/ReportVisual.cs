/*
 * Two owner-drawn report cards. ReportVisual paints either a donut of cost shares with a legend,
 * or paired income and cost bars on a grid. ReportAmount paints a caption above a value string
 * that is already formatted. Both controls fill their parent, use double buffering, clear to
 * Theme.Bg and draw a rounded, outlined card with Shapes.Round. Their public fields are read only
 * during painting, and Labels, Income and Costs are indexed together.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

internal class ReportVisual : Control {
    public string Title; public string Subtitle; public bool Distribution;
    public string[] Labels=new string[0]; public decimal[] Income=new decimal[0]; public decimal[] Costs=new decimal[0];
    /// <summary>
    /// Colors are picked by i % 5, so a sixth slice reuses the first color.
    /// </summary>
    public static Color[] Palette={Color.FromArgb(190,32,46),Color.FromArgb(222,100,113),Color.FromArgb(131,44,65),Color.FromArgb(235,164,109),Color.FromArgb(148,129,135)};
    public ReportVisual(){DoubleBuffered=true;Dock=DockStyle.Fill;Margin=new Padding(0,0,12,0);}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Theme.Bg);
        using(GraphicsPath p=Shapes.Round(new RectangleF(1,1,Width-3,Height-3),14))using(SolidBrush b=new SolidBrush(Color.White))g.FillPath(b,p);
        using(GraphicsPath p=Shapes.Round(new RectangleF(1,1,Width-3,Height-3),14))using(Pen pen=new Pen(Theme.Line))g.DrawPath(pen,p);
        using(Font f=new Font("Segoe UI",12,FontStyle.Bold),f2=new Font("Segoe UI",9)){
            Theme.Text(g,Title,f,Theme.Ink,new Rectangle(18,12,Width-36,28));Theme.Text(g,Subtitle,f2,Theme.Muted,new Rectangle(18,40,Width-36,24));
            // When income and costs both sum to zero, a placeholder replaces the chart.
            if(Income.Sum()+Costs.Sum()==0){Theme.Text(g,"Bu seçimde kayıt bulunmuyor.",f2,Theme.Muted,new Rectangle(24,110,Width-48,40));return;}
            if(Distribution){
                // The diameter is capped at 124 px. The start angle of −90° begins the ring at the
                // top, and DrawArc sweeps clockwise from there.
                float d=Math.Min(124,Height-100),x=25,y=83,a=-90;decimal total=Costs.Sum();
                // The donut shows only costs, so data with income but no costs also gets the
                // placeholder.
                if(total==0){Theme.Text(g,"Bu seçimde kayıt bulunmuyor.",f2,Theme.Muted,new Rectangle(24,110,Width-48,40));return;}
                for(int i=0;i<Costs.Length;i++){
                    // Each slice sweeps its share of 360°; a cost of 30 out of 120 sweeps 90°. The
                    // 19 px pen turns the arc into a ring segment.
                    float sweep=(float)(Costs[i]/total)*360;using(Pen pen=new Pen(Palette[i%Palette.Length],19))g.DrawArc(pen,x,y,d,d,a,sweep);a+=sweep;
                    int yy=76+i*29;using(SolidBrush b=new SolidBrush(Palette[i%Palette.Length]))g.FillEllipse(b,x+d+30,yy+8,9,9);
                    Theme.Text(g,Labels[i]+"  ·  "+(Costs[i]/total).ToString("P0")+"  ·  "+Theme.Money(Costs[i]),f2,Theme.Ink,new Rectangle((int)(x+d+48),yy,Width-(int)(x+d+60),28));
                }
                Theme.Text(g,"GİDER",f2,Theme.Muted,new Rectangle((int)x+28,(int)y+46,90,26));
            }else{
                // A floor of 1 for max keeps the height divisions below from dividing by zero.
                int left=68,right=Width-24,bottom=Height-38,top=89;decimal max=Math.Max(1,Income.Concat(Costs).Max());
                for(int i=0;i<=3;i++){
                    // Draws four gridlines at 0, ⅓, ⅔ and all of max. With max 4500, the second
                    // line reads 1500 and is labeled as 1.5 thousand with the "bin" suffix.
                    int yy=bottom-(bottom-top)*i/3;using(Pen pen=new Pen(Theme.Line))g.DrawLine(pen,left,yy,right,yy);decimal v=max*i/3;
                    Theme.Text(g,v>=1000?(v/1000).ToString("0.#")+" bin":v.ToString("0"),f2,Theme.Muted,new Rectangle(8,yy-11,57,22));
                }
                float group=(float)(right-left)/Math.Max(1,Labels.Length);
                for(int i=0;i<Labels.Length;i++){
                    // With Width 600 and 4 labels, each group is (576−68)/4 = 127 px wide, and the
                    // bar width is min(25, 34.3) = 25.
                    float bar=Math.Min(25,group*.27f),x=left+i*group+group/2,h=(float)(Income[i]/max)*(bottom-top);
                    // Income is drawn left of the group center and costs to the right, with a 2 px
                    // gap. Zero or negative heights are not drawn.
                    using(SolidBrush b=new SolidBrush(Color.FromArgb(21,128,61)))if(h>0)g.FillRectangle(b,x-bar-2,bottom-h,bar,h);
                    h=(float)(Costs[i]/max)*(bottom-top);using(SolidBrush b=new SolidBrush(Color.Firebrick))if(h>0)g.FillRectangle(b,x+2,bottom-h,bar,h);
                    Theme.Text(g,Labels[i],f2,Theme.Muted,new Rectangle((int)(left+i*group),bottom+5,(int)group,26));
                }
                Theme.Text(g,"● Gelir",f2,Color.FromArgb(21,128,61),new Rectangle(Width-176,15,80,24));Theme.Text(g,"● Gider",f2,Color.Firebrick,new Rectangle(Width-94,15,85,24));
            }
        }
    }
}
/// <summary>
/// Primary fills the card with Theme.Accent and switches both texts to white; otherwise the amount
/// uses AmountColor.
/// </summary>
internal class ReportAmount : Control {
    public string Caption;public string Value;public bool Primary;public Color AmountColor=Theme.Ink;
    public ReportAmount(){DoubleBuffered=true;Dock=DockStyle.Fill;Margin=new Padding(0,0,12,0);}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Theme.Bg);
        using(GraphicsPath p=Shapes.Round(new RectangleF(1,1,Width-3,Height-3),12)){
            using(SolidBrush b=new SolidBrush(Primary?Theme.Accent:Color.White))g.FillPath(b,p);
            using(Pen pen=new Pen(Theme.Line))g.DrawPath(pen,p);
        }
        using(Font f=new Font("Segoe UI",9,FontStyle.Bold),f2=new Font("Segoe UI",18,FontStyle.Bold)){
            Theme.Text(g,Caption,f,Primary?Color.White:Theme.Muted,new Rectangle(15,12,Width-28,24));Theme.Text(g,Value,f2,Primary?Color.White:AmountColor,new Rectangle(12,43,Width-23,40));
        }
    }
}
