// Business rules shared by the invoice screens: the VAT rates an invoice may use.
internal sealed class AppPolicy { public static readonly AppPolicy Current = new AppPolicy(); public int[] VatRates = { 0, 1, 10, 20 }; }
