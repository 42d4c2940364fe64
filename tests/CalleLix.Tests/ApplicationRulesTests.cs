/*
 * Unit tests for pure application rules. Each test calls static helpers with fixed inputs and
 * checks exact results: the encrypted backup format and its recovery key, cart discount sharing
 * and campaign choice, weighed-item scale barcodes, printer target parsing, warranty and lot
 * expiry, and the update install policy. None of them touches a database or a device. The only
 * shared state is the in-memory stream inside the backup test and the static fixed dates and IDs
 * of each class.
 */
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Tests;

public class BackupFormatTests
{
    [Fact]
    public void Writer_output_decrypts_with_recovery_key_or_passphrase_and_a_wrong_key_is_refused()
    {
        var rk = RecoveryKey.Generate();
        // ChunkSize plus 12345 bytes makes the plaintext run past one full chunk, so chunk
        // boundaries are exercised.
        var plain = new byte[KposBackupFormat.ChunkSize + 12345];
        // A fixed seed gives the same plaintext on every run, so a failure repeats.
        new Random(7).NextBytes(plain);
        var file = new MemoryStream();
        // The writer gets both the recovery key and the passphrase "parola", so each one alone
        // must open the file below.
        var w = KposBackupFormat.Create(file, rk, "parola", "1.2.3", "OnMuhasebe", "biz-1");
        w.Write(plain, 0, plain.Length);
        w.Complete();

        // Rewinds the shared stream, reads the header and opens the data key with whichever of key
        // or passphrase is given, then decrypts into a new buffer. A null from Open becomes
        // InvalidOperationException, and the wrong-key assertion depends on that.
        byte[] Read(byte[]? key, string? pass)
        {
            file.Position = 0;
            var (h, hash) = KposBackupFormat.ReadHeader(file);
            var dek = KposBackupFormat.Open(h, key, pass) ?? throw new InvalidOperationException("no slot opened");
            var o = new MemoryStream();
            KposBackupFormat.Decrypt(file, h, hash, dek, o);
            return o.ToArray();
        }
        // The formatted key is lowercased before parsing, so this also checks that Parse accepts
        // lowercase text.
        Assert.Equal(plain, Read(RecoveryKey.Parse(RecoveryKey.Format(rk).ToLowerInvariant()), null));
        Assert.Equal(plain, Read(null, "parola"));
        // Here a fresh random key and a wrong passphrase are passed together, and neither may open
        // a slot.
        Assert.Throws<InvalidOperationException>(() => Read(RecoveryKey.Generate(), "yanlis"));

        // A flipped byte in the last chunk fails authentication.
        file.GetBuffer()[file.Length - 3] ^= 1;
        // A failed authentication surfaces as BackupFormatException, not as the null that Open
        // returns for a wrong key.
        Assert.Throws<KposBackupFormat.BackupFormatException>(() => Read(rk, null));
    }

    [Fact]
    public void Recovery_key_text_with_a_typo_does_not_parse()
    {
        var text = RecoveryKey.Format(RecoveryKey.Generate()).ToCharArray();
        // The first character always changes ('A' becomes 'B', anything else becomes 'A'), so the
        // text really differs from the valid key.
        text[0] = text[0] == 'A' ? 'B' : 'A';
        Assert.Null(RecoveryKey.Parse(new string(text)));
    }
}

public class DiscountAndCampaignTests
{
    static readonly Guid P = Guid.NewGuid(), C = Guid.NewGuid();
    /// <summary>
    /// Today is fixed, so the validity windows built by Rule do not depend on the clock.
    /// </summary>
    static readonly DateTime Today = new(2026, 6, 15);

    /// <summary>
    /// Each rule is valid from the day before Today through Today, so the check at Today.AddDays(1)
    /// falls just outside.
    /// </summary>
    static CampaignRule Rule(CampaignKind k, decimal v, Guid? product = null, Guid? category = null, int buy = 0, int pay = 0) =>
        new(Guid.NewGuid(), "K", k, product, category, v, buy, pay, Today.AddDays(-1), Today);

    [Fact]
    public void Cart_discount_is_split_over_lines_to_the_cent_and_cannot_exceed_the_total()
    {
        // 10 over three lines of 10 cannot split evenly: each share must be 3.33 or 3.34, and the
        // shares must still add up to exactly 10.
        var shares = DiscountMath.Allocate([10m, 10m, 10m], 10m);
        Assert.Equal(10m, shares.Sum());
        Assert.All(shares, s => Assert.InRange(s, 3.33m, 3.34m));
        // A cart discount of 6 on a total of 5, and a percentage above 100, are both refused.
        Assert.Throws<PosException>(() => DiscountMath.Allocate([5m], 6m));
        Assert.Throws<PosException>(() => DiscountMath.Percent(100m, 101m));
    }

    [Fact]
    public void Best_campaign_wins_and_product_rule_beats_category_rule_on_a_tie()
    {
        // Three units at 10, a gross of 30. The last flag is Weighed, as the with expression below
        // shows.
        var line = new CampaignLine(P, C, 3, 10m, 30m, false);
        var percent = Rule(CampaignKind.PercentOff, 10, category: C);           // 3.00
        var perUnit = Rule(CampaignKind.AmountOffPerUnit, 1, product: P);      // 3.00, product-specific
        var threeForTwo = Rule(CampaignKind.BuyXPayY, 0, category: C, buy: 3, pay: 2); // 10.00
        // Both rules give 3.00 (10% of 30, and 1 × 3 units), so the tie goes to the
        // product-specific rule.
        Assert.Equal(perUnit.Id, CampaignEngine.Best(line, [percent, perUnit], Today)!.CampaignId);
        // Buy 3 pay 2 makes one unit at 10 free, which beats both 3.00 rules.
        Assert.Equal(10m, CampaignEngine.Best(line, [percent, perUnit, threeForTwo], Today)!.Discount);
        // Buy X pay Y never applies to a weighed line; a rule outside its dates never applies.
        Assert.Null(CampaignEngine.Best(line with { Weighed = true }, [threeForTwo], Today));
        Assert.Null(CampaignEngine.Best(line, [percent], Today.AddDays(1)));
        // The discount is capped at the line's gross.
        Assert.Equal(30m, CampaignEngine.Discount(Rule(CampaignKind.AmountOffPerUnit, 50, product: P), line));
    }
}

public class ScaleBarcodeTests
{
    [Fact]
    public void Weight_label_is_read_from_a_valid_ean13_with_a_known_prefix()
    {
        // WithCheckDigit appends the thirteenth digit. With the default layout these digits give
        // item code 123 and weight 1.234.
        var code = ScaleBarcode.WithCheckDigit("270012301234");
        var r = ScaleBarcode.TryParse(code, ScaleBarcode.Defaults)!;
        Assert.Equal((123, 1.234m), (r.ItemCode, r.Weight));
        // A wrong check digit or an unknown prefix is not a scale label.
        Assert.Null(ScaleBarcode.TryParse(code[..12] + (char)('0' + (code[12] - '0' + 1) % 10), ScaleBarcode.Defaults));
        // The same body with a 29 prefix instead of 27 is not among the default prefixes.
        Assert.Null(ScaleBarcode.TryParse(ScaleBarcode.WithCheckDigit("290012301234"), ScaleBarcode.Defaults));
    }
}

public class PrinterTargetTests
{
    /// <summary>
    /// FILE keeps its text. tcp with a non-numeric port becomes TCP with port 9100. Bare com3 is
    /// uppercased and gets 9600. COM3:96 parses as a Windows queue name, not as serial. Whitespace
    /// means no printer, which WindowsReceiptPrinter.PrintAsync refuses.
    /// </summary>
    [Theory]
    [InlineData("FILE:/tmp/fis.txt", PrinterConnection.File, "FILE:/tmp/fis.txt")]
    [InlineData("tcp:10.0.0.5:abc", PrinterConnection.Tcp, "TCP:10.0.0.5:9100")]
    [InlineData("com3", PrinterConnection.Serial, "COM3:9600")]
    [InlineData("COM3:96", PrinterConnection.WindowsQueue, "COM3:96")]
    [InlineData("  ", PrinterConnection.None, "")]
    public void Targets_parse_and_round_trip(string text, PrinterConnection kind, string canonical)
    {
        var t = PrinterTarget.Parse(text);
        Assert.Equal((kind, canonical), (t.Connection, t.ToString()));
    }
}

public class WarrantyAndLotTests
{
    /// <summary>
    /// A fixed UTC instant keeps the month arithmetic and the date comparisons repeatable.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Warranty_state_follows_status_then_dates()
    {
        // A 24-month warranty that started a month ago is Active at Now.
        var (start, end) = WarrantyMath.Period(Now.AddMonths(-1), 24)!.Value;
        Assert.Equal(WarrantyState.Active, WarrantyMath.State(SerialStatus.Sold, start, end, Now).State);
        // At exactly the end instant the state is already Expired, with 0 as its second element.
        Assert.Equal((WarrantyState.Expired, 0), WarrantyMath.State(SerialStatus.Sold, start, end, end));
        // Returned ends a warranty that is still in date. With no dates the state is NotTracked
        // for any status, and a zero-month period gives no period.
        Assert.Equal(WarrantyState.Ended, WarrantyMath.State(SerialStatus.Returned, start, end, Now).State);
        Assert.Equal(WarrantyState.NotTracked, WarrantyMath.State(SerialStatus.Sold, null, null, Now).State);
        Assert.Equal(WarrantyState.NotTracked, WarrantyMath.State(SerialStatus.Returned, null, null, Now).State);
        Assert.Null(WarrantyMath.Period(Now, 0));
    }

    [Fact]
    public void Lots_are_consumed_first_expiry_first_and_undated_lots_last()
    {
        // The input order differs from the expected order, so the sort is really tested.
        var lots = new[] { ("undated", (DateTime?)null), ("late", Now.AddDays(30)), ("soon", Now.AddDays(2)) };
        Assert.Equal(["soon", "late", "undated"], LotRules.Fefo(lots, l => l.Item2, _ => Now).Select(l => l.Item1));
        // A lot dated yesterday is expired; one dated exactly Now is not.
        Assert.True(LotRules.IsExpired(Now.AddDays(-1), Now));
        Assert.False(LotRules.IsExpired(Now, Now));
    }
}

public class UpdatePolicyTests
{
    /// <summary>
    /// A baseline context that passes every check. Each assertion below changes one or two fields
    /// from it.
    /// </summary>
    static readonly UpdatePolicy.Context Ok = new("1.4.0", true, false, false, true, true, "kararli", "1.5.0", "1.4.0");

    [Fact]
    public void Install_is_refused_for_each_reason_in_order_and_allowed_otherwise()
    {
        // Both result values are null when nothing blocks the install.
        Assert.Equal((null, null), UpdatePolicy.Evaluate(Ok));
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { OfferVersion = "1.4.0" }).EngelNedeni);
        // With CanInstall false and CartBusy true, the CanInstall message comes back, so that
        // check runs before the cart check.
        Assert.StartsWith("Güncellemeyi yalnızca", UpdatePolicy.Evaluate(Ok with { CanInstall = false, CartBusy = true }).EngelNedeni);
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { CartBusy = true }).EngelNedeni);
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { ManifestVerified = false }).EngelNedeni);
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { CurrentVersion = "1.3.9" }).EngelNedeni);
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { IsClientTerminal = true }).EngelNedeni);
        // For a missing Authenticode signature, only PanelEtiketi is asserted.
        Assert.NotNull(UpdatePolicy.Evaluate(Ok with { AuthenticodeSigned = false }).PanelEtiketi);
    }
}
