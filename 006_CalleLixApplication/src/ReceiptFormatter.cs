/*
 * Renders a Sale as plain-text receipt lines for the configured paper width, using local helpers
 * for centred text, label/value rows and dash separators. Sections are emitted in a fixed order:
 * business header, sale details, item lines, totals, payments, footer and a non-fiscal notice.
 * Money is also used for every amount in the receipt.
 */
using System.Globalization;
using System.Text;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Fiş biçimi — düz metin, 80 veya 58 mm kağıt. Yasal olarak fiş değil,
/// bilgi fişidir; en altta yazar.</summary>
public static class ReceiptFormatter
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Format(Sale s, string cashier, PosSettings cfg, bool reprint = false,
        string? accountName = null)
    {
        // A 58 mm setting gives 32 columns; any other value, including 80, gives 48.
        int width = cfg.PaperWidthMm == 58 ? 32 : 48;
        var sb = new StringBuilder();

        void Center(string t)
        {
            // Text as wide as the paper or wider is printed unpadded and is not truncated.
            if (t.Length >= width) { sb.AppendLine(t); return; }
            // Left padding is half the free space, rounded down: at width 32, a 10-character text
            // gets 11 spaces.
            sb.AppendLine(new string(' ', (width - t.Length) / 2) + t);
        }
        void Row(string l, string r)
        {
            // At least one space is kept, so an overlong label and value overflow the width rather
            // than touching.
            int gap = Math.Max(1, width - l.Length - r.Length);
            sb.AppendLine(l + new string(' ', gap) + r);
        }
        string Line() => new string('-', width);

        Center(string.IsNullOrWhiteSpace(cfg.BusinessName) ? "QUADANO MARKET" : cfg.BusinessName.ToUpper(Tr));
        if (!string.IsNullOrWhiteSpace(cfg.Address)) Center(cfg.Address);
        if (!string.IsNullOrWhiteSpace(cfg.Phone)) Center("Tel: " + cfg.Phone);
        sb.AppendLine(Line());
        Row("Tarih", s.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr));
        // The sequence is zero-padded to six digits, so 42 prints as 000042.
        Row("İşlem No", s.ReceiptSeq.ToString("D6"));
        Row("Kasiyer", cashier);
        if (!string.IsNullOrWhiteSpace(accountName))
            Row("Müşteri", accountName.Length > width - 9 ? accountName[..(width - 9)] : accountName);
        if (reprint) Center("*** KOPYA / YENİDEN YAZDIRMA ***");
        sb.AppendLine(Line());

        foreach (var l in s.Lines)
        {
            sb.AppendLine(l.ProductName.Length > width ? l.ProductName[..width] : l.ProductName);
            Row($"  {l.Quantity.ToString("0.###", Tr)} x {Money(l.UnitPrice)}", Money(l.Total));
            if (l.Discount > 0) Row("  İndirim", "-" + Money(l.Discount));
            // Serials is one string separated by ", "; each serial gets its own line, cut to the
            // width.
            if (!string.IsNullOrWhiteSpace(l.Serials))
                foreach (var sn in l.Serials.Split(", "))
                    sb.AppendLine(("  Seri No: " + sn).Length > width ? ("  Seri No: " + sn)[..width] : "  Seri No: " + sn);
            if (l.WarrantyEnd is { } wt) sb.AppendLine("  Garanti bitişi: " + wt.ToLocalTime().ToString("dd.MM.yyyy", Tr));
        }
        sb.AppendLine(Line());

        Row("Ara Toplam", Money(s.Subtotal));
        if (s.DiscountTotal > 0) Row("İndirim", "-" + Money(s.DiscountTotal));
        Row("KDV (dahil)", Money(s.VatTotal));
        Row("TOPLAM", Money(s.Total) + " TL");
        sb.AppendLine(Line());

        foreach (var p in s.Payments)
        {
            string name = p.Method switch
            {
                PaymentMethod.Cash => "Nakit",
                PaymentMethod.CardExternalManual => "Kart (harici, kasiyer beyanı)",
                PaymentMethod.Account => "Veresiye (cari hesaba)",
                _ => "Kart"
            };
            Row(name, Money(p.Amount));
            // The tendered amount appears only for cash payments where more was handed over than
            // was charged.
            if (p.Method == PaymentMethod.Cash && p.Tendered > p.Amount) Row("Alınan Nakit", Money(p.Tendered));
        }
        if (s.ChangeGiven > 0) Row("Para Üstü", Money(s.ChangeGiven));
        sb.AppendLine(Line());

        if (!string.IsNullOrWhiteSpace(cfg.ReceiptFooter)) Center(cfg.ReceiptFooter!);
        sb.AppendLine();
        // The non-fiscal notice is printed on every receipt, reprint or not.
        Center("MALİ DEĞERİ YOKTUR");
        Center("(Bilgi fişidir, mali fiş değildir)");
        return sb.ToString();
    }

    /// <summary>
    /// In tr-TR, N2 uses dot grouping and a comma decimal: 1234.5 becomes "1.234,50".
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", Tr);
}
