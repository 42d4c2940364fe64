/*
 * Computes trade document totals from line tuples and turns delimited text into import rows.
 * TradeMath.Compute checks each line, builds gross, line discount and a VAT-inclusive line total,
 * then spreads the document discount over those totals and takes the VAT back out of each line.
 * TradeCsv.Parse picks a separator from the header, maps normalized header names to column indexes
 * and splits each data line with a quote-aware splitter. It records the first validation failure
 * per row rather than throwing; only structural or header problems raise PosException.
 */
namespace CalleLix.Application;

// Ticari belge matematiği: satır ve genel iskonto, KDV ve toplamlar;
// toplu satır içe aktarma (CSV).
using CalleLix.Domain;
using System.Text.Json;

// ===== Toptan matematik =====

/// <summary>Bir ticari satırın hesaplanmış izi (iskonto ve KDV satır bazında).</summary>
public sealed record TradeLineCalc(decimal Gross, decimal LineDiscount, decimal DocShare,
	decimal Net, decimal Vat, decimal Total, decimal UnitCost);
/// <summary>Ticari belge toplamları: ara toplam, indirim toplamı, KDV toplamı ve genel toplam.</summary>
public sealed record TradeCalc(List<TradeLineCalc> Lines, decimal Subtotal,
	decimal DiscountTotal, decimal VatTotal, decimal Total);

public static class TradeMath
{
	/// <summary>
	/// Satırlar, KDV oranları ve genel iskonto → toplamlar. Genel iskonto KDV
	/// dahil satır tutarlarına dağıtılır; KDV iskontolu satır tutarından hesaplanır.
	/// </summary>
	public static TradeCalc Compute(
		IReadOnlyList<(decimal Qty, decimal Up, decimal VatRate, decimal LinePct, decimal LineFixed)> lines,
		bool pricesIncludeVat, decimal docDiscount)
	{
		if (docDiscount < 0) throw new PosException("Genel indirim negatif olamaz.");
		var totals = new decimal[lines.Count];  // KDV dahil, satır indirimi sonrası
		var gross = new decimal[lines.Count];   // brüt (miktar × birim fiyat)
		var disc = new decimal[lines.Count];    // satır indirimi
		for (var i = 0; i < lines.Count; i++)
		{
			var (qty, up, vat, pct, fixedAmount) = lines[i];
			if (qty <= 0) throw new PosException($"{i + 1}. satır: miktar sıfırdan büyük olmalı.");
			if (up < 0 || vat < 0 || pct < 0 || pct > 100 || fixedAmount < 0)
				throw new PosException($"{i + 1}. satır: fiyat, KDV veya indirim geçersiz.");
			gross[i] = Money.Round(qty * up);
			// The percentage is taken from gross and the fixed amount is added on top; for
			// example, gross 200, 10 percent and fixed 5 give a discount of 20 + 5 = 25.
			disc[i] = Money.Round(gross[i] * pct / 100) + Money.Round(fixedAmount);
			if (disc[i] > gross[i]) throw new PosException($"{i + 1}. satır: indirim satır tutarını aşamaz.");
			var netGross = gross[i] - disc[i];
			// Totals are always VAT-inclusive, so the document discount is split on one basis
			// whether or not prices include VAT; for example, netGross 100 at 20 percent becomes
			// 120 when prices exclude VAT.
			totals[i] = pricesIncludeVat ? netGross : netGross + Money.Round(netGross * vat / 100);
		}
		var docDiscountRounded = Money.Round(docDiscount);
		// The rounded document discount is compared with the VAT-inclusive sum, so it can reach
		// but never exceed the whole document.
		if (docDiscountRounded > totals.Sum()) throw new PosException("Genel indirim belge toplamını aşamaz.");
		var share = DiscountMath.Allocate(totals, docDiscountRounded);
		var result = new List<TradeLineCalc>();
		decimal subtotal = 0;
		for (var i = 0; i < lines.Count; i++)
		{
			// VAT is extracted after the document share is removed, so VAT reflects both discount
			// levels.
			var lineTotal = totals[i] - share[i];                      // KDV dahil net
			var vat = Money.VatIncluded(lineTotal, lines[i].VatRate);
			var net = lineTotal - vat;
			// The subtotal is measured before any discount and without VAT, so inclusive prices
			// have their VAT portion removed from gross.
			var baseUp = pricesIncludeVat
				? gross[i] - Money.VatIncluded(gross[i], lines[i].VatRate)
				: gross[i];
			subtotal += baseUp;
			// Division by Qty is safe because every line with Qty of zero or less was rejected in
			// the first loop.
			result.Add(new TradeLineCalc(gross[i], disc[i], share[i], net, vat, lineTotal, System.Math.Round(net / lines[i].Qty, 4, System.MidpointRounding.AwayFromZero)));
		}
		var net2 = result.Sum(x => x.Net);
		// The discount total is subtotal minus summed nets, so it counts line and document
		// discounts together on a VAT-exclusive basis.
		return new TradeCalc(result, subtotal, subtotal - net2, result.Sum(x => x.Vat), result.Sum(x => x.Total));
	}
}

/// <summary>Toplu satır içe aktarma (CSV'den okunmuş ham satırlar).</summary>
public sealed record ImportRow(int Row, string? Code, string? Name, decimal Quantity,
	decimal UnitPrice, decimal VatRate, decimal DiscountRate, IReadOnlyList<string> Serials, string? Error);

/// <summary>CSV ayrıştırıcı: noktalı virgül, virgül veya sekme ile ayrılmış sütunlar; seriler "|" ile ayrılır.</summary>
public static class TradeCsv
{
	private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

	private static bool Dec(string s, out decimal v)
	{
		// Spaces, the lira sign and percent signs are stripped, and an empty value parses as zero.
		s = s.Trim().Replace(" ", "").Replace("₺", "").Replace("%", "");
		if (s.Length == 0) { v = 0; return true; }
		// A comma switches to Turkish rules, so "1.234,5" reads as 1234.5, while "12.5" is read
		// with invariant rules.
		return s.Contains(',')
			? decimal.TryParse(s, System.Globalization.NumberStyles.Number, Tr, out v)
			: decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v);
	}

	private static string[] Split(string line, char sep)
	{
		var parts = new List<string>();
		var sb = new System.Text.StringBuilder();
		var quoted = false;
		for (var i = 0; i < line.Length; i++)
		{
			var ch = line[i];
			if (ch == '"')
			{
				// A doubled quote inside a quoted field yields one literal quote, other quotes
				// only toggle quoting, and separators inside quotes stay in the field.
				if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted;
			}
			else if (ch == sep && !quoted) { parts.Add(sb.ToString()); sb.Clear(); }
			else sb.Append(ch);
		}
		// The last field is always added, so a trailing separator produces an empty final column.
		parts.Add(sb.ToString());
		return parts.ToArray();
	}

	public static List<ImportRow> Parse(string text)
	{
		// Blank lines are dropped before numbering, so reported row numbers match file lines only
		// when no blank lines precede them.
		var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
		if (lines.Count < 2) throw new PosException("Dosyada başlık satırı ve en az bir ürün satırı olmalı.");
		var header = lines[0];
		// A semicolon wins ties with commas, and a tab is chosen only if the header has a tab and
		// no semicolon; for example, "kod,ad,miktar" has 0 semicolons against 2 commas and uses a
		// comma.
		var sep = header.Count(c => c == ';') >= header.Count(c => c == ',') ? (header.Contains('\t') && !header.Contains(';') ? '\t' : ';') : ',';
		// Headers are lowercased and Turkish letters folded, so "Ürün Adı" becomes "urun adi" and
		// matches "urun" by prefix.
		var cols = Split(header, sep).Select(h => h.Trim().ToLowerInvariant().Replace("ı", "i").Replace("ş", "s").Replace("ç", "c").Replace("ğ", "g").Replace("ü", "u").Replace("ö", "o")).ToList();
		bool Is(string c, string[] names) => names.Any(n => c == n || c.StartsWith(n));
		int Col(params string[] names) => cols.FindIndex(c => Is(c, names));
		var iCode = Col("barkod", "barcode", "kod", "code", "stok kodu");
		// The exclusion stops "adet", which starts with "ad", from being taken as the name column.
		var iName = cols.FindIndex(c => Is(c, new[] { "ad", "urun", "name", "product" }) && !Is(c, new[] { "miktar", "adet", "qty", "quantity" }));
		var iQty = Col("miktar", "adet", "qty", "quantity");
		var iPrice = Col("fiyat", "birim fiyat", "price", "unit price");
		var iVat = Col("kdv", "vat");
		var iDisc = Col("indirim", "iskonto", "discount");
		var iSer = Col("seri", "serial");
		if (iCode < 0 && iName < 0) throw new PosException("Başlıkta “barkod” veya “ad” sütunu bulunamadı.");
		if (iQty < 0) throw new PosException("Başlıkta “miktar” sütunu bulunamadı.");
		var result = new List<ImportRow>();
		for (var n = 1; n < lines.Count; n++)
		{
			var c = Split(lines[n], sep);
			string? error = null;
			// Short rows and absent columns read as empty, which Dec turns into zero.
			string F(int i) => i >= 0 && i < c.Length ? c[i].Trim() : "";
			// Each check runs only while no error is recorded, so a row keeps just its first
			// failure.
			if (!Dec(F(iQty), out var qty) || qty <= 0) error = "miktar geçersiz";
			if ((!Dec(F(iPrice), out var up) || up < 0) && error == null) error = "fiyat geçersiz";
			if ((!Dec(F(iVat), out var vat) || vat < 0 || vat > 100) && error == null) error = "KDV geçersiz";
			if ((!Dec(F(iDisc), out var disc) || disc < 0 || disc > 100) && error == null) error = "indirim geçersiz";
			var serials = F(iSer).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
			// When serials are given, their count must equal the quantity.
			if (serials.Count > 0 && qty != serials.Count && error == null) error = $"seri sayısı ({serials.Count}) miktarla ({qty:0.###}) aynı değil";
			if (F(iCode).Length == 0 && F(iName).Length == 0 && error == null) error = "barkod/ad boş";
			// Rows with errors are still returned, and VAT is -1 when the file has no VAT column,
			// so an absent value is kept apart from zero.
			result.Add(new ImportRow(n + 1, F(iCode), F(iName).Length == 0 ? null : F(iName), qty,
				up, iVat < 0 ? -1 : vat, disc, serials, error));
		}
		return result;
	}
}
