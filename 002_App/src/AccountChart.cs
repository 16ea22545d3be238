using System.Windows.Forms;
// The two charts of the Cari Hesap page: aging (0–7 / 7+ days) and the top-5 customers by "Alacağımız"; SectionBars draws the bars.
internal class AccountChart : SectionBars { public bool Aging; public decimal Recent, Overdue; public AccountChart() { Money = true; }
 protected override void OnPaint(PaintEventArgs e) { if (Aging) { Title = "Alacak Yaşlandırma"; Note = "Açık alacakların vadesine göre dağılımı"; Names = new[] { "0–7 Gün", "7+ Gün" }; Values = Recent + Overdue == 0m ? new decimal[0] : new[] { Recent, Overdue }; } else { Title = "En Yüksek Alacaklar"; Note = "Bakiyesi en yüksek 5 müşteri"; } base.OnPaint(e); } }
