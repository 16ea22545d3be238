/*
 * Lets the user choose a crop of an image by panning and zooming it inside a fixed-size control,
 * then renders that crop to a PNG and returns it as a Base64 string. CropCanvas keeps a pan offset
 * in control pixels and a zoom factor. ImageScale, Clamp and CropBounds turn these into the source
 * rectangle that both painting and export draw from. CropDialog hosts the canvas with a vertical
 * zoom track bar and centre, cancel and apply buttons, and its static Select checks file size and
 * pixel dimensions before showing it modally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class CropCanvas:Control{
    /// <summary>
    /// offsetX and offsetY shift the scaled image away from the centred position, in control
    /// pixels; positive values move it right or down. previous holds the last mouse position during
    /// a drag.
    /// </summary>
    public Image Source;private float offsetX,offsetY;private System.Drawing.Point previous;private bool dragging;
    public float Zoom=1f;
    public CropCanvas(Image source){Source=source;DoubleBuffered=true;Cursor=Cursors.SizeAll;Size=new Size(360,360);TabStop=true;AccessibleName="Kare kırpma alanı. Fotoğrafı sürükleyin veya ok tuşlarını kullanın.";}
    /// <summary>
    /// This is a cover scale: the larger of the width and height ratios makes the image fill the
    /// control on both axes at zoom 1, and Zoom multiplies it. For a 1200x800 image on the 360x360
    /// canvas this gives max(0.3, 0.45) = 0.45.
    /// </summary>
    float ImageScale{get{return Math.Max((float)Width/Source.Width,(float)Height/Source.Height)*Zoom;}}
    void Clamp(){
        // The allowed offset is half of how far the scaled image overhangs the control, so no
        // empty area shows. In the 1200x800 example the scaled size is 540x360, which gives maxX
        // 90 and maxY 0.
        float maxX=Math.Max(0,(Source.Width*ImageScale-Width)/2),maxY=Math.Max(0,(Source.Height*ImageScale-Height)/2);
        offsetX=Math.Max(-maxX,Math.Min(maxX,offsetX));offsetY=Math.Max(-maxY,Math.Min(maxY,offsetY));
    }
    public void SetZoom(float value){
        // Offsets are multiplied by the zoom ratio so the image point under the control's centre
        // stays there. Going from zoom 1 to 2 doubles them before clamping.
        float ratio=value/Zoom;offsetX*=ratio;offsetY*=ratio;Zoom=value;Clamp();Invalidate();
    }
    public void MoveImage(float x,float y){
        offsetX+=x;offsetY+=y;Clamp();Invalidate();
    }
    /// <summary>
    /// Zoom is left as it is; the dialogs reset the track bar before calling this.
    /// </summary>
    public void Center(){offsetX=offsetY=0;Invalidate();}
    public RectangleF CropBounds{get{
        // Clamping first keeps the rectangle inside the source image even if the offsets were
        // changed without it.
        Clamp();float scale=ImageScale;
        // Maps the control's window back into source pixels: half the overhang minus the offset,
        // divided by the scale. In the 1200x800 example with offset 0 this gives x 200, y 0 and
        // size 800x800, and offsetX 90 moves x to 0.
        return new RectangleF((Source.Width*scale-Width)/2/scale-offsetX/scale,
            (Source.Height*scale-Height)/2/scale-offsetY/scale,Width/scale,Height/scale);
    }}
    public string Export(){return Export(512,512);}
    /// <summary>
    /// Draws the current CropBounds into a transparent 32-bit bitmap of the requested size and
    /// returns the PNG bytes as Base64. The output takes the requested aspect ratio, so a size that
    /// does not match the canvas shape stretches the crop.
    /// </summary>
    public string Export(int width,int height){
        using(Bitmap crop=new Bitmap(width,height,System.Drawing.Imaging.PixelFormat.Format32bppArgb)){
            using(Graphics g=Graphics.FromImage(crop)){
                g.Clear(Color.Transparent);g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(Source,new RectangleF(0,0,width,height),CropBounds,GraphicsUnit.Pixel);
            }
            using(MemoryStream ms=new MemoryStream()){crop.Save(ms,System.Drawing.Imaging.ImageFormat.Png);return Convert.ToBase64String(ms.ToArray());}
        }
    }
    /// <summary>
    /// Focus lets the arrow keys work after a click. Capture keeps move events coming when the
    /// pointer leaves the control during a drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button!=MouseButtons.Left)return;Focus();dragging=true;previous=e.Location;Capture=true;}
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!dragging)return;
        // Each move adds only the distance since the previous event, then clamps.
        offsetX+=e.X-previous.X;offsetY+=e.Y-previous.Y;previous=e.Location;Clamp();Invalidate();}
    protected override void OnMouseUp(MouseEventArgs e){dragging=false;Capture=false;base.OnMouseUp(e);}
    /// <summary>
    /// Marking the arrows as input keys stops the form from using them for focus navigation, so
    /// OnKeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData){
        switch(keyData){case Keys.Left:case Keys.Right:case Keys.Up:case Keys.Down:return true;default:return base.IsInputKey(keyData);}
    }
    protected override void OnKeyDown(KeyEventArgs e){
        // Each arrow press nudges the image by 8 control pixels. Clamping afterwards means presses
        // at an edge have no effect.
        if(e.KeyCode==Keys.Left)offsetX-=8;if(e.KeyCode==Keys.Right)offsetX+=8;if(e.KeyCode==Keys.Up)offsetY-=8;if(e.KeyCode==Keys.Down)offsetY+=8;
        Clamp();Invalidate();base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.Clear(Color.White);
        // Paints a checkerboard of 16-pixel tiles, shaded where the tile's column index plus row
        // index is even.
        for(int y=0;y<Height;y+=16)for(int x=0;x<Width;x+=16)if((x/16+y/16)%2==0)using(SolidBrush b=new SolidBrush(Color.FromArgb(240,234,235)))g.FillRectangle(b,x,y,16,16);
        g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(Source,new RectangleF(0,0,Width,Height),CropBounds,GraphicsUnit.Pixel);
        // Two translucent white lines in each direction split the view into thirds.
        using(Pen p=new Pen(Color.FromArgb(150,255,255,255),1)){for(int i=1;i<3;i++){
            g.DrawLine(p,Width*i/3,0,Width*i/3,Height);g.DrawLine(p,0,Height*i/3,Width,Height*i/3);}}
        // The rectangle is inset so the 3-pixel pen stays inside the client area.
        using(Pen p=new Pen(Theme.Accent,3))g.DrawRectangle(p,1,1,Width-3,Height-3);
    }
}
internal class CropDialog:Form{
    public string Result;public CropCanvas Canvas;TrackBar zoom;
    public CropDialog(Image source){
        Text="Görseli Kare Kırp";Icon=Branding.Icon;ClientSize=new Size(590,565);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterParent;
        FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=Theme.Bg;
        Controls.Add(new Label{Text="Görseli Kare Kırp",AutoSize=true,Font=new Font("Segoe UI",20,FontStyle.Bold),Location=new Point(24,17)});
        Controls.Add(new Label{Text="Fotoğrafı sürükleyerek konumlandırın; yakınlaştırarak kadrajı seçin.",AutoSize=true,Location=new Point(26,63)});
        Canvas=new CropCanvas(source){Location=new Point(25,97)};Controls.Add(Canvas);
        Controls.Add(new Label{Text="Yakınlaştır",AutoSize=true,Location=new Point(406,106)});
        zoom=new TrackBar{Minimum=100,Maximum=400,Value=100,TickFrequency=50,Orientation=Orientation.Vertical,Location=new Point(438,135),Size=new Size(45,240)};
        // Track bar values 100 to 400 map to zoom 1.0 to 4.0.
        zoom.ValueChanged+=delegate{Canvas.SetZoom(zoom.Value/100f);};Controls.Add(zoom);
        // Setting the track bar fires ValueChanged and SetZoom(1) before Center zeroes the
        // offsets. If the value is already 100, no event fires.
        Button centre=MakeButton("Ortala",delegate{zoom.Value=100;Canvas.Center();});centre.SetBounds(403,401,154,42);Controls.Add(centre);
        Button cancel=MakeButton("Vazgeç",delegate{DialogResult=DialogResult.Cancel;Close();});
        cancel.SetBounds(252,491,126,43);cancel.DialogResult=DialogResult.Cancel;Controls.Add(cancel);CancelButton=cancel;
        // Result is set only here, so a cancelled dialog leaves it null.
        Button apply=MakeButton("Kırpmayı Uygula",delegate{Result=Canvas.Export();DialogResult=DialogResult.OK;Close();});
        apply.SetBounds(391,491,171,43);Controls.Add(apply);AcceptButton=apply;Theme.Style(this);
    }
    static Button MakeButton(string text,Action action){
        RoundedButton b=new RoundedButton{Text=text,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),BackColor=Theme.Accent,ForeColor=Color.White};
        // Any exception from the action, such as a failed export, is shown in a message box and
        // the dialog stays open.
        b.Click+=delegate{try{action();}catch(Exception x){MessageBox.Show(x.Message,"Görsel işlenemedi");}};return b;
    }
    public static string Select(IWin32Window owner,string file){
        // 20971520 bytes is 20 MiB. Both limit checks throw to the caller instead of showing a
        // message.
        if(new FileInfo(file).Length>20971520L)throw new Exception("En fazla 20 MB görsel seçebilirsiniz.");
        using(Image source=Image.FromFile(file)){
            if(source.Width>12000||source.Height>12000)throw new Exception("Görsel boyutu en fazla 12000 piksel olmalı.");
            // The source image is disposed after the dialog closes, and the returned Base64 string
            // does not depend on it. The method returns null unless the dialog ended with OK.
            using(CropDialog d=new CropDialog(source))return d.ShowDialog(owner)==DialogResult.OK?d.Result:null;
        }
    }
}
