/*
 * Holds the shared colour palette and drawing helpers. Use recolours the palette from a single
 * accent by blending it toward white, while Contrast and Dark are computed from the current accent
 * each time they are read. Style walks a control tree recursively and assigns colours by control
 * type and by the Tag values "brand" and "secondary". Text and DrawFitted draw single-line text,
 * shrinking the font until it fits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class Theme
{
    public static Color Surface = Color.White, Hover = Color.FromArgb(255,246,247), Selection = Color.FromArgb(250,219,223), Bg = Color.FromArgb(252,246,246), Ink = Color.FromArgb(57,29,33), Muted = Color.FromArgb(115,88,93), Line = Color.FromArgb(234,211,214), Accent = Color.FromArgb(190,32,46), Orange = Color.FromArgb(242,165,56), HeaderBg = Color.FromArgb(58,44,48);
    /// <summary>
    /// Perceived-brightness weights are used here; for the default accent (190,32,46) the sum is
    /// 56810+18784+5244, divided by 1000 gives 80, which is below 145, so white text is chosen.
    /// </summary>
    public static Color Contrast { get { return (Accent.R*299+Accent.G*587+Accent.B*114)/1000 >= 145 ? Color.FromArgb(35,25,27) : Color.White; } }
    /// <summary>
    /// Each channel is darkened by 55 and clamped at 0.
    /// </summary>
    public static Color Dark { get { return Color.FromArgb(Math.Max(0,Accent.R-55),Math.Max(0,Accent.G-55),Math.Max(0,Accent.B-55)); } }
    /// <summary>
    /// The amount is the weight of white; for example, Bg red with accent red 190 is
    /// 190*0.035+255*0.965, about 252.7, which truncates to 252.
    /// </summary>
    public static void Use(int argb) { Accent=Color.FromArgb(argb); Bg=Blend(Accent,Color.White,.965); Line=Blend(Accent,Color.White,.82); Hover=Blend(Accent,Color.White,.94); Selection=Blend(Accent,Color.White,.82); }
    static Color Blend(Color a,Color b,double amount){return Color.FromArgb((int)(a.R*(1-amount)+b.R*amount),(int)(a.G*(1-amount)+b.G*amount),(int)(a.B*(1-amount)+b.B*amount));}
    public static Color AccentText { get { return Accent; } }
    public static Color MutedInk { get { return Muted; } }
    public static Button ButtonText(Button b) { b.Font=new Font("Segoe UI",9.5f,FontStyle.Bold); b.ForeColor=Ink; b.TextAlign=ContentAlignment.MiddleCenter; b.UseMnemonic=false; return b; }
    /// <summary>
    /// Recurses through all descendants so nested sidebars are reached.
    /// </summary>
    public static void ApplyAnimated(Control root,bool on) { if(root is AnimatedSidebar) ((AnimatedSidebar)root).Animated=on; foreach(Control c in root.Controls) ApplyAnimated(c,on); }
    public static void Style(Control c)
    {
        bool brand = Convert.ToString(c.Tag)=="brand", secondary = Convert.ToString(c.Tag)=="secondary";
        if(c is Form) ((Form)c).Icon=Branding.Icon;
        if(c is PictureBox) return;
        if(c is Button)
        {
            Button b=(Button)c;
            // Buttons whose text starts with the support prefixes keep their own colours.
            if(!b.Text.StartsWith("WhatsApp") && !b.Text.StartsWith("DESTEK HATTI"))
            {
                b.BackColor=secondary?Color.White:Accent; b.ForeColor=secondary?Accent:Contrast;
                b.FlatAppearance.BorderColor=secondary?Line:Accent; b.FlatAppearance.BorderSize=1;
            }
        }
        else if(c is DataGridView)
        {
            DataGridView g=(DataGridView)c; g.BackgroundColor=Surface; g.GridColor=Line;
            g.DefaultCellStyle.BackColor=Surface; g.DefaultCellStyle.ForeColor=Ink; g.DefaultCellStyle.SelectionBackColor=Selection; g.DefaultCellStyle.SelectionForeColor=Ink;
            g.ColumnHeadersDefaultCellStyle.BackColor=HeaderBg; g.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
        }
        else if(c is TextBoxBase || c is ComboBox || c is NumericUpDown)
        {
            c.BackColor=Surface; c.ForeColor=Ink;
            if(c is NumericUpDown) NumberEntry.Attach((NumericUpDown)c);
        }
        else if(c is LinkLabel) ((LinkLabel)c).LinkColor=Accent;
        else if(c is Label) c.ForeColor=brand?Contrast:Ink;
        else { c.BackColor = brand ? Accent : Bg; c.ForeColor=Ink; }
        // Children are styled after their parent, so a child's own type rule overrides anything
        // inherited.
        foreach(Control ch in c.Controls) Style(ch); c.Invalidate();
    }
    public static string Money(decimal value) { return value.ToString("N2")+" TL"; }
    public static string Hours(double hours) { return hours.ToString("N1")+" saat"; }
    public static void Text(Graphics g,string text,Font font,Color color,Rectangle bounds) { DrawFitted(g,text,font,bounds,color,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter); }
    public static void DrawFitted(Graphics g,string text,Font font,Rectangle bounds,Color color,TextFormatFlags flags)
    {
        // Because of operator precedence, measuring keeps only the caller's NoPadding flag and
        // adds NoPrefix and SingleLine.
        text=text??""; TextFormatFlags m=flags&TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine;
        // Text that fits in the width minus 2 pixels, empty text or a non-positive width is drawn
        // at the original size.
        if(bounds.Width<=0 || text.Length==0 || TextRenderer.MeasureText(g,text,font,Size.Empty,m).Width<=bounds.Width-2) { TextRenderer.DrawText(g,text,font,bounds,color,flags); return; }
        // The minimum size is half the original but at least 6.5pt; a 16.5pt title may therefore
        // shrink to 8.25pt.
        float min=Math.Max(6.5f,font.SizeInPoints*.5f);
        // Steps down by 0.5pt, and on the last step it draws anyway, leaving truncation to the
        // caller's flags.
        for(float size=font.SizeInPoints-.5f;size>=min;size-=.5f)
        {
            using(Font f=new Font(font.FontFamily,size,font.Style,GraphicsUnit.Point))
                if(TextRenderer.MeasureText(g,text,f,Size.Empty,m).Width<=bounds.Width-2 || size-.5f<min) { TextRenderer.DrawText(g,text,f,bounds,color,flags); return; }
        }
        // Reached when the first step is already below the minimum, as with a 6.5pt font.
        TextRenderer.DrawText(g,text,font,bounds,color,flags);
    }
}
