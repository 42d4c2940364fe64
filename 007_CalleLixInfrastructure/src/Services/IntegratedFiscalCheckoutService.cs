using System.Text.Json;
using CalleLix.Application;
using CalleLix.Application.Fiscal;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Entegre akış: önce yazarkasa (YGS) işlemi alır; onay dönünce satış kalıcılaştırılır.
/// Cihaz onayı olmayan satış kaydedilmez.
/// </summary>
public sealed class IntegratedFiscalCheckoutService : IIntegratedCheckoutService
{
    private readonly IDbContextFactory<PosDbContext> _dbFactory;
    private readonly StandardCheckoutService _std;
    private readonly ISettingsService _settings;
    private readonly IFiscalDeviceProvider _devices;

    private static readonly FiscalState[] Path =
    {
        FiscalState.Created, FiscalState.SentToDevice, FiscalState.WaitingForPayment, FiscalState.PaymentConfirmed,
    };

    public IntegratedFiscalCheckoutService(
        IDbContextFactory<PosDbContext> f, StandardCheckoutService std, ISettingsService settings, IFiscalDeviceProvider devices)
    {
        _dbFactory = f;
        _std = std;
        _settings = settings;
        _devices = devices;
    }

    private static void Advance(FiscalTransaction t, FiscalState target, string? message = null)
    {
        // Walks along Path one state at a time so each hop passes FiscalStateMachine.Move. For
        // example, Created to PaymentConfirmed goes through SentToDevice and then WaitingForPayment.
        // When either state is off Path or the target is behind the current state, a single Move
        // is made instead.
        var from = Array.IndexOf(Path, t.State);
        var to = Array.IndexOf(Path, target);
        if (from >= 0 && to > from)
            for (var i = from + 1; i <= to; i++)
                t.State = FiscalStateMachine.Move(t.State, Path[i]);
        else if (t.State != target)
            t.State = FiscalStateMachine.Move(t.State, target); // yol dışı durumlara tek adım
        t.UpdatedAt = DateTime.UtcNow;
        // At most 400 characters of the message are kept.
        if (message is not null) t.Message = message.Length > 400 ? message[..400] : message;
    }

    private static FiscalSaleRequest ToDevice(FiscalTransaction t, Sale s)
    {
        var lines = new List<FiscalLine>();
        lines.AddRange(s.Lines.Select((l, i) =>
            new FiscalLine(l.ProductName, l.Quantity, l.UnitPrice, l.VatRate, l.Total, UnitType.Piece)));
        var pays = new List<FiscalPayment>();
        pays.AddRange(s.Payments.Select(p => new FiscalPayment(p.Method, p.Amount)));
        return new FiscalSaleRequest(t.Id, lines, pays, s.Total);
    }

    public async Task<CheckoutResult> CompleteAsync(CheckoutRequest r, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Mükerrer: önce mevcut satış → cihaza zaten gitmiş
        var existing = await db.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.ClientRequestId == r.ClientRequestId);
        if (existing is not null)
            return new CheckoutResult(existing.Id, existing.ReceiptSeq, existing.Total, existing.ChangeGiven, true);
        // Any open transaction for this ClientRequestId blocks a new attempt, even without a saved
        // sale, so a retry cannot charge the customer a second time.
        if ((await db.FiscalTransactions.AsNoTracking().Where(t => t.ClientRequestId == r.ClientRequestId)
            .Select(t => t.State).ToListAsync()).Any(FiscalStateMachine.IsOpen))
            throw new PosException("Bu satış için sonucu belirsiz bir mali işlem var. Ödeme alınmış olabilir: yeniden tahsilat yapmayın, Ayarlar > Mali İşlemler'den sorgulayın.");

        var st = await _settings.GetAsync();
        var device = _devices.Resolve(st);
        var composed = await _std.ComposeAsync(db, r, CheckoutMode.IntegratedFiscal, false);
        var s = composed.Sale;
        var hasCardPayment = s.Payments.Any(p => p.Method == PaymentMethod.CardIntegrated);
        var hasMixedCash = s.Payments.Any(p => p.Method == PaymentMethod.Cash);
        // Capability checks run before any transaction row is written, so an unsupported payment
        // mix leaves no record. Card plus cash also requires SplitPayment.
        if (hasCardPayment && !device.Capabilities.HasFlag(FiscalCapabilities.CardPayment))
            throw new PosException("Bu cihaz adaptörü kart ödemesini desteklemiyor.");
        if (hasCardPayment && hasMixedCash && !device.Capabilities.HasFlag(FiscalCapabilities.SplitPayment))
            throw new PosException("Bu cihaz adaptörü parçalı ödemeyi desteklemiyor.");

        var ids = s.Lines.Select(l => l.ProductId).ToList();
        // Products missing from this lookup are sent to the device with UnitType.Piece.
        var units = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Unit);
        var t = new FiscalTransaction
        {
            ClientRequestId = r.ClientRequestId,
            State = FiscalState.Created,
            Brand = device.Brand,
            Model = st.FiscalModel,
            DeviceSerial = st.FiscalSerial,
            Amount = s.Total,
            IsSimulated = device.IsSimulated,
            PayloadJson = JsonSerializer.Serialize(r),
            UserId = r.UserId,
        };
        db.FiscalTransactions.Add(t);
        // The transaction row must exist before the device is contacted. If the app dies after the
        // device charges, this row and the open-state check above still block a second charge for
        // the same ClientRequestId.
        await db.SaveChangesAsync(); // işlem cihaza göndermeden ÖNCE kalıcı
        Advance(t, FiscalState.SentToDevice); // (yazıldı) → sonra cihaza
        await db.SaveChangesAsync();

        var lines = new List<FiscalLine>(s.Lines.Select(l =>
            new FiscalLine(l.ProductName, l.Quantity, l.UnitPrice, l.VatRate, l.Total, units.GetValueOrDefault(l.ProductId, UnitType.Piece))));
        var pays = new List<FiscalPayment>(s.Payments.Select(p => new FiscalPayment(p.Method, p.Amount)));
        var req = new FiscalSaleRequest(t.Id, lines, pays, s.Total);

        DeviceResult res;
        try
        {
            res = await device.SubmitSaleAsync(req, async docRef =>
            {
                // The device reference is saved as soon as the document opens, so a later
                // QueryAsync can find the document even if the sale never completes.
                t.DeviceRef = docRef; // belge AÇILDIĞINDA (fiş basılmadan) kaydedilir
                Advance(t, FiscalState.WaitingForPayment);
                await db.SaveChangesAsync();
            }, ct);
        }
        catch (Exception ex)
        {
            // Any exception here, including cancellation through ct, is recorded as Timeout and
            // never as not charged, because the device may already have taken the payment.
            res = new DeviceResult(DeviceResultKind.Timeout, $"Cihaz iletişiminde beklenmeyen hata: {ex.Message}", null, null);
        }
        // A reference saved by the callback is kept; the result's reference fills in only when the
        // callback never ran.
        if (res.DeviceRef is not null && t.DeviceRef is null) t.DeviceRef = res.DeviceRef;

        if (res.IsConfirmed)
        {
            // ONAY: satış kalıcılaştırılır
            var result = await FinalizeAsync(db, t, r, composed, res.Receipt, res.Message);
            return result; // kalıcılaşma hatasında FinalizeAsync işlemi mutabakata işaretler
        }

        if (res.IsDefinitelyNotCharged)
        {
            // A Cancelled result ends in Cancelled; every other definitely-not-charged result ends
            // in Failed.
            Advance(t, res.Kind == DeviceResultKind.Cancelled ? FiscalState.Cancelled : FiscalState.Failed,
                res.Message);
            await db.SaveChangesAsync();
            throw new PosException(
                $"{(res.Kind == DeviceResultKind.Declined ? "Ödeme reddedildi" : res.Kind == DeviceResultKind.Cancelled ? "İşlem iptal edildi" : "Yazarkasa işlemi yapılamadı")}" +
                $"{(string.IsNullOrWhiteSpace(res.Message) ? "." : $": {res.Message}")} Tahsilat yapılmadı; sepet korundu.");
        }

        if (res.Kind == DeviceResultKind.Unknown)
        {
            // The state reaches PaymentConfirmed first, so FiscalFinalizationPending is entered from the
            // approved state.
            Advance(t, FiscalState.PaymentConfirmed); // para alındı bilgisi geldi
            Advance(t, FiscalState.FiscalFinalizationPending, res.Message);
            await db.SaveChangesAsync();
            throw new PosException("Ödeme alındı ancak mali belge tamamlanmadı. Satış henüz kaydedilmedi; yeniden tahsilat YAPMAYIN. Cihazdaki sorunu giderip Ayarlar > Mali İşlemler'den sorgulayın.");
        }
        // belirsiz sonuç
        Advance(t, FiscalState.UnknownResult, res.Message);
        await db.SaveChangesAsync();
        throw new PosException(
            "Yazarkasadan yanıt alınamadı; işlemin sonucu BELİRSİZ. Ödeme alınmış olabilir: yeniden tahsilat YAPMAYIN. Ayarlar > Mali İşlemler'den sorgulayın.");
    }

    /// <summary>Cihaz onaylı ödemeyi kalıcılaştırır. Cihaz tutarı farklıysa satış kaydedilmez ve
    /// elle inceleme gerekir; satış kaydı yazılamazsa işlem mutabakat bekler.</summary>
    private async Task<CheckoutResult> FinalizeAsync(
        PosDbContext db, FiscalTransaction t, CheckoutRequest r, ComposedSale composed, FiscalReceiptInfo receipt, string message)
    {
        // Receipt fields that come back null keep their earlier values instead of being cleared.
        t.ReceiptNo = receipt.ReceiptNo ?? t.ReceiptNo;
        t.ZNo = receipt.ZNo ?? t.ZNo;
        t.EkuInfo = receipt.EkuInfo ?? t.EkuInfo;
        t.FiscalDocumentNo = receipt.FiscalDocumentNo ?? t.FiscalDocumentNo;
        t.DeviceTotal = receipt.DeviceTotal ?? t.DeviceTotal;
        if (!string.IsNullOrWhiteSpace(receipt.DeviceSerial)) t.DeviceSerial = receipt.DeviceSerial;
        if (!string.IsNullOrWhiteSpace(receipt.DeviceModel)) t.Model = receipt.DeviceModel;
        // Only states before approval advance. FiscalFinalizationPending and ReconciliationRequired, reached
        // through reconcile or manual paths, are left as they are.
        if (t.State is FiscalState.Created or FiscalState.SentToDevice or FiscalState.WaitingForPayment or FiscalState.UnknownResult)
            Advance(t, FiscalState.PaymentConfirmed, message);

        // When the device reports no total, this check is skipped. Otherwise the comparison is
        // exact, so a device total of 99.99 against a sale total of 100.00 blocks the sale.
        if (receipt.DeviceTotal is { } dt && dt != composed.Sale.Total)
        {
            Advance(t, FiscalState.ReconciliationRequired,
                $"Cihaz tutarı ({dt:N2}) ile CalleLix tutarı ({composed.Sale.Total:N2}) farklı.");
            await db.SaveChangesAsync();
            throw new PosException(
                $"Yazarkasa tutarı ({dt:N2} TL) satış tutarından ({composed.Sale.Total:N2} TL) farklı. Satış kaydedilmedi; yetkili mutabakatı gerekiyor.");
        }
        // The approval is saved before PersistAsync, so a failed sale write still leaves
        // PaymentConfirmed on record for the catch below.
        await db.SaveChangesAsync();

        try
        {
            return await _std.PersistAsync(db, composed, r, sale =>
            {
                t.SaleId = sale.Id;
                if (t.State != FiscalState.Completed) t.State = FiscalStateMachine.Move(t.State, FiscalState.Completed);
                t.UpdatedAt = DateTime.UtcNow;
            });
        }
        catch (Exception ex)
        {
            // satış kaydı yazılamadı; mali işlem onaylı kalır → mutabakat gerekir
            await using var db2 = _dbFactory.CreateDbContext();
            var tx = await db2.FiscalTransactions.FirstAsync(x => x.Id == t.Id);
            // Only PaymentConfirmed is moved on. A transaction already in FiscalFinalizationPending or
            // ReconciliationRequired keeps its state.
            if (tx.State == FiscalState.PaymentConfirmed)
            {
                tx.State = FiscalStateMachine.Move(tx.State, FiscalState.FiscalFinalizationPending);
                tx.Message = "Cihaz onayladı, satış kaydı yazılamadı: " + ex.Message;
                tx.UpdatedAt = DateTime.UtcNow;
                await db2.SaveChangesAsync();
            }
            throw new PosException("Ödeme yazarkasada onaylandı ancak satış kaydı yazılamadı. Yeniden tahsilat YAPMAYIN; Ayarlar > Mali İşlemler'den kaydı tamamlayın. (" + ex.Message + ")");
        }
    }

    public async Task<List<FiscalTxRow>> ListAsync(bool openOnly, int take = 100)
    {
        await using var db = _dbFactory.CreateDbContext();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // With openOnly set, only the newest 1000 rows are read and then filtered in memory. Open
        // transactions older than those 1000 are not listed.
        var list = await db.FiscalTransactions.AsNoTracking().OrderByDescending(t => t.CreatedAt).Take(openOnly ? 1000 : take).ToListAsync();
        return list.Where(t => !openOnly || FiscalStateMachine.IsOpen(t.State)).Take(take).Select(t => new FiscalTxRow(
            t.Id, Time.Local(t.CreatedAt), t.State, t.Amount, t.Brand, t.DeviceRef, t.ReceiptNo, t.Message, t.IsSimulated,
            t.UserId is { } u ? users.GetValueOrDefault(u, "?") : "?")).ToList();
    }

    private async Task<(PosDbContext Db, FiscalTransaction T, CheckoutRequest R)> LoadOpenAsync(Guid id)
    {
        // The caller owns the returned context and must dispose it.
        var db = _dbFactory.CreateDbContext();
        var t = await db.FiscalTransactions.FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new PosException("Mali işlem bulunamadı.");
        // The context is disposed here because the caller never receives it.
        if (!FiscalStateMachine.IsOpen(t.State)) { await db.DisposeAsync(); throw new PosException("Bu mali işlem zaten sonuçlanmış."); }
        // PayloadJson holds the CheckoutRequest serialized at checkout.
        var r = JsonSerializer.Deserialize<CheckoutRequest>(t.PayloadJson ?? "")
                ?? throw new PosException("Mali işlemin satış verisi okunamadı.");
        return (db, t, r);
    }

    public async Task<string> ReconcileAsync(Guid fiscalTxId, SessionUser by, CancellationToken ct = default)
    {
        var (db, t, r) = await LoadOpenAsync(fiscalTxId);
        await using var _ = db;
        // An existing sale means persistence succeeded earlier, so the transaction is closed
        // without querying the device.
        var existing = await db.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.ClientRequestId == r.ClientRequestId);
        if (existing is not null)
        {
            t.SaleId = existing.Id;
            t.State = FiscalState.Completed;
            await db.SaveChangesAsync();
            return $"Satış #{existing.ReceiptSeq:D6} zaten kayıtlı; işlem kapatıldı.";
        }
        var st = await _settings.GetAsync();
        var res = await _devices.Resolve(st).QueryAsync(t.Id, t.DeviceRef, t.Amount, ct);
        // The audit entry is saved by whichever SaveChangesAsync runs next on this context.
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Mali işlem sorgulandı", Detail = $"{t.Id:N} → {res.Kind}: {res.Message}" });
        if (res.IsConfirmed)
        {
            var composed = await _std.ComposeAsync(db, r, CheckoutMode.IntegratedFiscal, true);
            var cr = await FinalizeAsync(db, t, r, composed, res.Receipt, res.Message);
            return $"Cihaz işlemi onayladı. Satış #{cr.ReceiptSeq:D6} kaydedildi; yeniden tahsilat yapılmadı.";
        }
        if (res.Kind is DeviceResultKind.Declined or DeviceResultKind.Cancelled)
        {
            // Daha önce ödeme alındı bilgisi geldiyse otomatik kapatma yapılmaz; yetkili elle sonuçlandırır.
            if (t.State is FiscalState.PaymentConfirmed or FiscalState.FiscalFinalizationPending)
            {
                t.State = FiscalStateMachine.Move(t.State, FiscalState.ReconciliationRequired);
                t.Message = "Çelişki: daha önce ödeme alındı bilgisi geldi, cihaz şimdi işlem yok diyor. " + res.Message;
                await db.SaveChangesAsync();
                return "Cihaz bu işlem için ödeme göstermiyor ancak daha önce ödeme alındı bilgisi gelmişti. Yetkili elle sonuçlandırmalı.";
            }
            // A transaction in ReconciliationRequired closes as Failed. Cancelled is used only for a
            // cancel result on a transaction that got past Created.
            Advance(t, t.State == FiscalState.ReconciliationRequired ? FiscalState.Failed
                     : res.Kind == DeviceResultKind.Cancelled && t.State != FiscalState.Created ? FiscalState.Cancelled : FiscalState.Failed,
                res.Message);
            await db.SaveChangesAsync();
            return "Cihazda bu işlem için ödeme yok. İşlem kapatıldı; satış kaydedilmedi. Müşteriden yeniden tahsilat yapılabilir.";
        }
        // Any other outcome leaves the state unchanged and only records the device's latest
        // message.
        t.Message = res.Message is { Length: > 400 } m ? m[..400] : res.Message;
        t.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return res.Kind == DeviceResultKind.Unknown
            ? "Belge cihazda hâlâ açık: " + res.Message
            : "Sonuç hâlâ belirsiz: " + (res.Message ?? "cihaz yanıt vermedi") + " Cihaz raporundan kontrol edip elle sonuçlandırabilirsiniz.";
    }

    public async Task ResolveManuallyAsync(Guid fiscalTxId, bool paid, string? receiptNo, string note, SessionUser by)
    {
        if (!by.Can(Permission.CancelSale)) throw new PosException("Mali işlemi elle sonuçlandırma yetkiniz yok (Müdür veya Yönetici gerekir).");
        if (string.IsNullOrWhiteSpace(note)) throw new PosException("Açıklama gerekli.");
        var (db, t, r) = await LoadOpenAsync(fiscalTxId);
        await using var _ = db;
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = paid ? "Mali işlem elle onaylandı" : "Mali işlem elle kapatıldı (ödeme yok)",
            Detail = $"{t.Id:N} · {t.Amount:N2} TL · fiş {receiptNo} · {note.Trim()}" });
        if (!paid)
        {
            // An unpaid close from an approved or reconcile state must pass through
            // ReconciliationRequired before Failed.
            if (t.State is FiscalState.PaymentConfirmed or FiscalState.FiscalFinalizationPending)
                t.State = FiscalStateMachine.Move(t.State, FiscalState.ReconciliationRequired);
            t.State = FiscalStateMachine.Move(t.State, FiscalState.Failed);
            t.Message = "Elle kapatıldı (ödeme alınmadı): " + note.Trim();
            t.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return;
        }
        // Elle onay: satış, cihazın bastığı fiş numarasıyla kaydedilir
        if (string.IsNullOrWhiteSpace(receiptNo))
            throw new PosException("Ödeme alındı olarak kaydetmek için cihazın bastığı fiş numarasını girin.");
        // The audit entry is saved before finalizing, so it remains even if FinalizeAsync throws.
        await db.SaveChangesAsync();
        var composed = await _std.ComposeAsync(db, r, CheckoutMode.IntegratedFiscal, true);
        await FinalizeAsync(db, t, r, composed,
            new FiscalReceiptInfo(t.Brand, t.Model, t.DeviceSerial, t.FiscalDocumentNo ?? t.DeviceRef, receiptNo.Trim(), t.ZNo, t.EkuInfo, null, null, "Elle onay: " + by.DisplayName),
            "Elle onaylandı: " + note.Trim());
    }
}
