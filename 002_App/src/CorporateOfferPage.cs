/*
 * Draws one page of a multi-page quote or proforma invoice onto a GDI+ Graphics surface. It reads
 * a header DataRow, an item DataTable and company settings. PageCount and Render both rely on
 * ItemsPerPage, so the page slice, the item numbering and the "Sayfa x/y" counter stay consistent.
 * Every page gets the optional watermark, logo or company name, title, sender and document data,
 * the customer block and its slice of the item table. Only the last page adds VAT, grand total,
 * payment, notes and signature boxes. A caller renders pageIndex 0 through PageCount-1, one call
 * per page.
 */
using System.Linq;

/// <summary>
/// Kurumsal fatura düzeni. Satır sayısı arttığında kalemler 4'er satırlık parçalara bölünür, çok sayfalı teklif üretilir.
/// </summary>
internal static class CorporateOfferPage{
 /// <summary>
 /// Sets both the slice size and the page count; item numbering on page 2 starts at 5.
 /// </summary>
 public const int ItemsPerPage = 4;

/// <summary>
/// Returns "" for a missing column or a DBNull value, so callers can test Length without null
/// checks.
/// </summary>
static string Field(System.Data.DataRow r,string n){return (r.Table.Columns.Contains(n)&&!r.IsNull(n))?System.Convert.ToString(r[n]):"";}
/// <summary>
/// Parses with the current culture; empty or unparsable text gives 0, so a missing price yields a 0
/// line total instead of an error.
/// </summary>
static decimal Number(System.Data.DataRow r,string n){decimal x;return decimal.TryParse(Field(r,n),out x)?x:0;}
/// <summary>
/// Uses Turkish grouping and decimal separators, e.g. 1234.5 becomes "1.234,50 TL".
/// </summary>
static string Money(decimal x){return x.ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))+" TL";}

/// <summary>
/// Null text draws as empty, and overflowing text is cut at a word boundary with an ellipsis.
/// </summary>
static void DrawText(System.Drawing.Graphics g,string s,System.Drawing.Font f,System.Drawing.Brush b,System.Drawing.RectangleF r,System.Drawing.StringAlignment a=System.Drawing.StringAlignment.Near){using(var sf=new System.Drawing.StringFormat{Alignment=a,Trimming=System.Drawing.StringTrimming.EllipsisWord})g.DrawString(s??"",f,b,r,sf);}
/// <summary>
/// The fill is painted first so the border and text land on top; the text is inset 6 on the left
/// and top.
/// </summary>
static void DrawCell(System.Drawing.Graphics g,System.Drawing.Pen p,System.Drawing.Font f,System.Drawing.Brush b,string s,System.Drawing.RectangleF r,System.Drawing.StringAlignment a=System.Drawing.StringAlignment.Near,bool fill=false){if(fill)using(var h=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255,242,243)))g.FillRectangle(h,r);g.DrawRectangle(p,r.X,r.Y,r.Width,r.Height);DrawText(g,s,f,b,new System.Drawing.RectangleF(r.X+6,r.Y+6,r.Width-12,r.Height-10),a);}
/// <summary>
/// Does nothing when the logo file is absent. The image is scaled to fit 56% of page width and 32%
/// of height, keeping its aspect ratio, and centred. Opacity is a percentage turned into alpha,
/// e.g. 30 gives Matrix33 0.3. A 400x200 logo on an 827x1169 page gets min(463.1/400, 374.1/200) =
/// 1.158, so it draws about 463x232.
/// </summary>
static void Watermark(System.Drawing.Graphics g,System.Drawing.RectangleF page,string logo,int opacity)
{if(!System.IO.File.Exists(logo))return;using(var file=System.Drawing.Image.FromFile(logo))using(var img=new System.Drawing.Bitmap(file))using(var a=new System.Drawing.Imaging.ImageAttributes()){/* 32bpp copy: libgdiplus blackens 24bpp images under an alpha ColorMatrix */var m=new System.Drawing.Imaging.ColorMatrix{Matrix33=opacity/100f};a.SetColorMatrix(m);float max=page.Width*.56f,maxH=page.Height*.32f,s=System.Math.Min(max/img.Width,maxH/img.Height),w=img.Width*s,h=img.Height*s;var area=System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(page.Left+(page.Width-w)/2,page.Top+(page.Height-h)/2,w,h));
g.DrawImage(img,area,0,0,img.Width,img.Height,System.Drawing.GraphicsUnit.Pixel,a);}}

/// <summary>
/// Never returns less than 1, so an empty table still renders one page; 10 items give ceil(2.5) =
/// 3.
/// </summary>
public static int PageCount(System.Data.DataTable items){return System.Math.Max(1,(int)System.Math.Ceiling(items.Rows.Count/(double)ItemsPerPage));}

public static void Render(System.Drawing.Graphics g,System.Drawing.RectangleF page,System.Data.DataRow r,System.Data.DataTable items,CompanyDocumentSettings s,string logo,int pageIndex)
{
 // The clear runs before the watermark, which runs before all content, so later text is drawn over
 // the faint logo.
 g.Clear(System.Drawing.Color.White); g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
 if(s.Watermark)Watermark(g,page,logo,s.WatermarkOpacity);
 var red=System.Drawing.Color.FromArgb(190,32,46); var dark=System.Drawing.Color.FromArgb(43,31,33); var ash=System.Drawing.Color.FromArgb(104,87,90);
 // y is a running cursor; each block below draws at y and then advances it by a fixed height.
 float left=page.Left+45,right=page.Right-45,width=right-left,y=page.Top+34;
 using(var redBrush=new System.Drawing.SolidBrush(red))using(var darkBrush=new System.Drawing.SolidBrush(dark))using(var ashBrush=new System.Drawing.SolidBrush(ash))using(var grid=new System.Drawing.Pen(System.Drawing.Color.FromArgb(226,205,208)))
 using(var h1=new System.Drawing.Font("Segoe UI",21,System.Drawing.FontStyle.Bold))using(var small=new System.Drawing.Font("Segoe UI",8))using(var tiny=new System.Drawing.Font("Segoe UI",7.2f))using(var b=new System.Drawing.Font("Segoe UI",8.1f,System.Drawing.FontStyle.Bold))
 {
   float lw;
   // The logo is scaled to fit a 300x92 box; without a file, the company name is drawn in its
   // place.
   if(System.IO.File.Exists(logo)){using(var img=System.Drawing.Image.FromFile(logo)){lw=System.Math.Min(300f/img.Width,92f/img.Height);g.DrawImage(img,left,y,img.Width*lw,img.Height*lw);}}else using(var name=new System.Drawing.Font("Segoe UI",20,System.Drawing.FontStyle.Bold))DrawText(g,s.Name,name,redBrush,new System.Drawing.RectangleF(left,y,410,90));
   // Uppercasing with the Turkish culture makes "Proforma" match "PROFORMA"; any other type is
   // printed as its uppercased text. type is also used later to pick the default note.
   y+=102; string type=Field(r,"Tür").ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));string title=type=="PROFORMA"?"PROFORMA FATURA":type; DrawText(g,title,h1,redBrush,new System.Drawing.RectangleF(left,y,width,40)); y+=42; g.DrawLine(grid,left,y,right,y); y+=12;
   // Settings strings must not be null because Length is read. The tax line appears if either the
   // office or the number is non-empty.
   string sender="Gönderen: "+s.Name+"\n"+(s.Address.Length>0?"Adres: "+s.Address+"\n":"")+(s.Phone.Length>0?"Telefon: "+s.Phone+"\n":"")+(s.Email.Length>0?"E-posta: "+s.Email+"\n":"")+((s.TaxOffice+s.TaxNumber).Length>0?"Vergi Dairesi ve No: "+s.TaxOffice+" "+s.TaxNumber:"");
   // "Tarih" must hold a date. A stored validity date replaces document date plus ValidityDays
   // only if it parses and its year is after 1900.
   var doc=System.Convert.ToDateTime(r["Tarih"]); var valid=doc.AddDays(s.ValidityDays);System.DateTime parsed;if(System.DateTime.TryParse(Field(r,"Geçerlilik Tarihi"),out parsed)&&parsed.Year>1900)valid=parsed;
   DrawText(g,sender,tiny,ashBrush,new System.Drawing.RectangleF(left,y,width*.62f,108));
   DrawText(g,"Belge No: "+Field(r,"Numara")+"\nBelge Tarihi: "+doc.ToString("dd.MM.yyyy")+"\nGeçerlilik Tarihi: "+valid.ToString("dd.MM.yyyy")+"\nSayfa: "+(pageIndex+1)+"/"+PageCount(items),tiny,ashBrush,new System.Drawing.RectangleF(left+width*.64f,y,width*.36f,108),System.Drawing.StringAlignment.Far);
   y+=114; g.DrawLine(grid,left,y,right,y); y+=12; DrawText(g,"Müşteri: "+Field(r,"Müşteri")+"\n"+(Field(r,"Müşteri Adresi").Length>0?"Adres: "+Field(r,"Müşteri Adresi")+"\n":"")+(Field(r,"Telefon").Length>0?"Telefon: "+Field(r,"Telefon")+"\n":"")+(Field(r,"Müşteri E-posta").Length>0?"E-posta: "+Field(r,"Müşteri E-posta"):""),tiny,ashBrush,new System.Drawing.RectangleF(left,y,width,92)); y+=98; g.DrawLine(grid,left,y,right,y); y+=16;

   // The five fixed widths sum to 430, so the description column takes the rest and the row spans
   // exactly width.
   var cols=new float[]{38,width-430,76,68,116,132}; var heads=new[]{"NO.","AÇIKLAMA","MİKTAR","BİRİM","BİRİM FİYATI","TOPLAM"};float x=left;using(var f=new System.Drawing.Font("Segoe UI",6.5f,System.Drawing.FontStyle.Bold))for(int ci=0;ci<6;ci++){DrawCell(g,grid,f,redBrush,heads[ci],new System.Drawing.RectangleF(x,y,cols[ci],31),ci<2?System.Drawing.StringAlignment.Near:System.Drawing.StringAlignment.Center,true);x+=cols[ci];}
   // pageIndex 1 skips 4 rows and takes 4, numbered 5 to 8. The unit falls back to "Adet"; the
   // unit is centred and amounts are right-aligned.
   y+=31; var rowsToShow=items.Rows.Cast<System.Data.DataRow>().Skip(pageIndex*ItemsPerPage).Take(ItemsPerPage).ToArray();int no=pageIndex*ItemsPerPage+1; using(var f=new System.Drawing.Font("Segoe UI",7.2f))foreach(var q in rowsToShow){decimal qty=Number(q,"Miktar"),pr=Number(q,"Birim Fiyat");string unit=Field(q,"Birim");if(unit.Length==0)unit="Adet";string[] line={(no++)+".",Field(q,"Açıklama"),qty.ToString("N2"),unit,Money(pr),Money(qty*pr)};x=left;for(int ci=0;ci<6;ci++){DrawCell(g,grid,f,darkBrush,line[ci],new System.Drawing.RectangleF(x,y,cols[ci],40),ci<2?System.Drawing.StringAlignment.Near:ci==3?System.Drawing.StringAlignment.Center:System.Drawing.StringAlignment.Far);x+=cols[ci];}y+=40;}

   bool lastPage=pageIndex==PageCount(items)-1;
   // The subtotal sums all items, not just this page's slice. With the test data (Σ i·1000·i for i
   // = 1..10) that is 385000; at 20% VAT is 77000 and the total is 462000.
   if(lastPage){decimal sub=items.Rows.Cast<System.Data.DataRow>().Sum(q=>Number(q,"Miktar")*Number(q,"Birim Fiyat")),rate=Number(r,"KDV Oranı"),vat=decimal.Round(sub*rate/100,2),all=sub+vat;
    string[] sum={"","KDV (%"+rate.ToString("N2")+")","","","",Money(vat)};x=left;for(int ci=0;ci<6;ci++){DrawCell(g,grid,small,darkBrush,sum[ci],new System.Drawing.RectangleF(x,y,cols[ci],34),ci<2?System.Drawing.StringAlignment.Near:System.Drawing.StringAlignment.Far);x+=cols[ci];}y+=34;
    // The advance of 51 is the row height of 39 plus a 12 gap before the payment section.
    x=left;for(int ci=0;ci<6;ci++){DrawCell(g,grid,b,ci==5?redBrush:darkBrush,ci==1?"GENEL TOPLAM":ci==5?Money(all):"",new System.Drawing.RectangleF(x,y,cols[ci],39),ci==5?System.Drawing.StringAlignment.Far:System.Drawing.StringAlignment.Near,true);x+=cols[ci];}y+=51;
    // Payment terms come from the row or fall back to s.Payment, while the payment method line
    // always shows s.Payment.
    DrawText(g,"ÖDEME BİLGİLERİ",b,redBrush,new System.Drawing.RectangleF(left,y,width,19));y+=22;string pay=Field(r,"Ödeme Koşulu");if(pay.Length==0)pay=s.Payment;DrawText(g,"Ödeme Koşulları: "+pay+"\nÖdeme Şekli: "+s.Payment+(s.Bank.Length>0?"\nBanka: "+s.Bank:"")+(s.Holder.Length>0?"\nHesap Sahibi: "+s.Holder:"")+(s.Iban.Length>0?"\nIBAN: "+s.Iban:"")+(s.Swift.Length>0?"\nSWIFT: "+s.Swift:""),tiny,ashBrush,new System.Drawing.RectangleF(left,y,width,112));y+=116;
    // With no stored note, proforma documents get ProformaNote and all other types get QuoteNote.
    g.DrawLine(grid,left,y,right,y);y+=12;DrawText(g,"NOTLAR",b,redBrush,new System.Drawing.RectangleF(left,y,width,19));y+=22;string note=Field(r,"Notlar");if(note.Length==0)note=type=="PROFORMA"?s.ProformaNote:s.QuoteNote;DrawText(g,note,tiny,ashBrush,new System.Drawing.RectangleF(left,y,width,62));y+=66;
    g.DrawLine(grid,left,y,right,y);y+=12;DrawText(g,"ONAY VE İMZA",b,redBrush,new System.Drawing.RectangleF(left,y,width,19));y+=22;DrawCell(g,grid,small,ashBrush,"Müşteri Adı:",new System.Drawing.RectangleF(left,y,width/2,58));DrawCell(g,grid,small,ashBrush,"İmza:",new System.Drawing.RectangleF(left+width/2,y,width/2,58));
   }
   // The 54-high footer band is drawn on every page, after all content.
   g.FillRectangle(redBrush,page.Left,page.Bottom-54,page.Width,54);
 }
}
}
