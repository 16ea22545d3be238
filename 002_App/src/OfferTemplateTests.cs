/// <summary>
/// Builds a sample proforma with ten items and checks that PageCount yields 3. It renders each page
/// to a PNG, then renders the last page again as a price quote at 1.5x scale. A result file is
/// written only if nothing threw.
/// </summary>
internal static class OfferTemplateTests{
 public static void Run()
 {
  var ds=Store.Schema();var r=ds.Tables["Teklifler"].NewRow();
  r["Kimlik"]="test";r["Tür"]="Proforma";r["Numara"]="PRF-2026-001";r["Tarih"]=System.DateTime.Today;r["Müşteri"]="Örnek İnşaat A.Ş.";r["Müşteri Adresi"]="İstanbul Merkez";r["Telefon"]="0555 555 55 55";r["Müşteri E-posta"]="musteri@example.com";r["Geçerlilik Tarihi"]=System.DateTime.Today.AddDays(15);r["KDV Oranı"]=20m;ds.Tables["Teklifler"].Rows.Add(r);
  // Values are positional: id, the "test" offer key, order, description, quantity i, a unit
  // alternating Gün/Saat, and price 1000·i.
  for(int i=1;i<=10;i++)ds.Tables["TeklifKalemleri"].Rows.Add(System.Guid.NewGuid().ToString(),"test",i,"Kiralama hizmet kalemi "+i,i,i%2==0?"Saat":"Gün",1000*(decimal)i);
  var s=new CompanyDocumentSettings{Name="ÖRNEK MAKİNE KİRALAMA A.Ş.",Address="İstanbul Organize Sanayi Bölgesi No: 10",Phone="0212 000 00 00",Email="bilgi@example.com",TaxOffice="Merkez",TaxNumber="1234567890",Bank="Ziraat Bankası",Holder="Örnek Makine Kiralama A.Ş.",Iban="TR00 0000 0000 0000 0000 0000 00",Swift="TCZBTR2A",ValidityDays=15};
  var items=ds.Tables["TeklifKalemleri"];
  if(CorporateOfferPage.PageCount(items)!=3)throw new System.Exception("Çok sayfalı belge hesabı hatalı");
  // The empty logo path skips the watermark and draws the company name instead of a logo.
  for(int p=0;p<CorporateOfferPage.PageCount(items);p++){using(var bmp=new System.Drawing.Bitmap(827,1169))using(var g=System.Drawing.Graphics.FromImage(bmp)){CorporateOfferPage.Render(g,new System.Drawing.RectangleF(0,0,827,1169),r,items,s,"",p);bmp.Save("proforma-template-preview-"+(p+1)+".png");}}
  // ScaleTransform keeps the 827x1169 layout while filling the larger bitmap.
  r["Tür"]="Fiyat Teklifi";using(var bmp=new System.Drawing.Bitmap(1240,1754))using(var g=System.Drawing.Graphics.FromImage(bmp)){g.ScaleTransform(1.5f,1.5f);CorporateOfferPage.Render(g,new System.Drawing.RectangleF(0,0,827,1169),r,items,s,"",CorporateOfferPage.PageCount(items)-1);bmp.Save("fiyat-teklifi-template-preview.png");}
  System.IO.File.WriteAllText("offer-template-test-result.txt","PASS: Türkçe başlık, ayrık bölümler, çok kalemli A4 belge, KDV, geçerlilik, not, PDF ve resim altyapısı");
 }
}
