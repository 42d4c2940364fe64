/*
 * Moves stock between branches in two steps: the sending branch deducts stock and records a
 * transfer, and the receiving branch later accepts it and adds stock. Each public method opens its
 * own context from the factory and reads branch identity and the peer list from the Settings table
 * through Get. SendAsync and ReceiveAsync make their stock, movement, audit and transfer changes
 * inside one database transaction, and both return the same row projection that ListAsync builds.
 * ApplyFromHqAsync runs against a caller-supplied context. It stores incoming transfers addressed
 * to this branch and copies receipt results back onto transfers this branch sent.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Şube deposu transferi: gönder → kaynak şubede stok düşer →
/// diğer şube "Gelenler"den teslim alır ve stoku artar.
/// Gönderildiği ANDAKİ alış fiyatı <c>StockTransferLine</c>'da maliyet olarak dondurulur.
/// </summary>
public sealed class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Creates a fresh, short-lived PosDbContext per operation, so no tracked state is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public StockTransferService(IDbContextFactory<PosDbContext> f) => _factory = f;

    /// <summary>
    /// Returns the Value of the setting with this key, or null when no such row exists; reads are
    /// untracked.
    /// </summary>
    private static async Task<string?> Get(PosDbContext db, string key)
        => await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync();

    /// <summary>
    /// Uses its own context, so SendAsync's call reads the peer list outside its transaction. A
    /// missing or blank Branch.Peers setting yields an empty list rather than a parse error.
    /// </summary>
    public async Task<List<BranchPeer>> PeersAsync()
    {
        await using var db = _factory.CreateDbContext();
        var raw = await Get(db, "Branch.Peers");
        return string.IsNullOrWhiteSpace(raw) ? [] : SyncJson.Read<List<BranchPeer>>(raw!);
    }

    public async Task<List<TransferRow>> ListAsync()
    {
        await using var db = _factory.CreateDbContext();
        var meStr = await Get(db, "Branch.Id");
        // A missing or malformed Branch.Id becomes Guid.Empty, so every transfer then appears
        // incoming rather than outgoing.
        var me = Guid.TryParse(meStr, out var m) ? m : Guid.Empty;

        // Only the 500 newest transfers are listed, each with its lines loaded for the counts and
        // totals in Row.
        var rows = await db.StockTransfers.AsNoTracking()
            .Include(t => t.Lines)
            .OrderByDescending(t => t.CreatedAt)
            .Take(500)
            .ToListAsync();

        return rows.Select(t => Row(t, me)).ToList();
    }

    /// <summary>
    /// Direction comes from comparing FromBranchId with the current branch: when they match, the
    /// counterpart label shows the target as "Code — Name", otherwise the source. The receive flag
    /// is true only for incoming transfers still in transit.
    /// </summary>
    private static TransferRow Row(StockTransfer t, Guid me)
    {
        var outgoing = t.FromBranchId == me;
        return new TransferRow(
            t.Id, t.TransferNo, outgoing,
            outgoing ? $"{t.ToBranchCode} — {t.ToBranchName}" : $"{t.FromBranchCode} — {t.FromBranchName}",
            t.Status, Time.Local(t.CreatedAt), t.CreatedBy, t.ReceivedAt is { } ra ? Time.Local(ra) : null,
            t.ReceivedBy, t.Lines.Count, t.Lines.Sum(l => l.Quantity), t.Note,
            !outgoing && t.Status == TransferStatus.InTransit,
            t.Lines.Select(l => new TransferLineRow(
                l.Id, l.ProductName, l.Barcode, l.Quantity, l.ReceivedQuantity, l.ProductId is not null)).ToList());
    }

    public async Task<TransferRow> SendAsync(Guid toBranchId, IReadOnlyList<TransferLineInput> lines, string? note, SessionUser by)
    {
        if (!by.Can(Permission.StockChange)) throw new PosException("Stok değiştirme yetkiniz yok.");
        if (lines.Count == 0) throw new PosException("Transfer edilecek ürün ekleyin.");
        if (lines.Any(l => l.Quantity <= 0)) throw new PosException("Miktarlar sıfırdan büyük olmalı.");
        // Rejects a product appearing on two lines, so each product is deducted and recorded once
        // per transfer.
        if (lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
            throw new PosException("Aynı ürün iki satırda olamaz; miktarı tek satırda yazın.");

        await using var db = _factory.CreateDbContext();
        var enrolled = await Get(db, "Branch.Enrolled");
        // Only the exact stored string "True" counts as enrolled.
        if (enrolled != "True") throw new PosException("Şube genel merkeze kayıtlı değil; transfer yapılamaz.");

        var meStr = await Get(db, "Branch.Id");
        // Unlike ListAsync, a missing or invalid Branch.Id throws here instead of falling back to
        // Guid.Empty.
        var me = Guid.Parse(meStr!);
        if (toBranchId == me) throw new PosException("Şube kendisine transfer yapamaz.");

        var peers = await PeersAsync();
        var peer = peers.FirstOrDefault(p => p.Id == toBranchId)
            ?? throw new PosException("Hedef şube bulunamadı. \"Şimdi gönder\" ile şube listesini yenileyin.");

        // Numbering, stock deductions, movements, the transfer and the audit entry are committed
        // together. Any exception before CommitAsync leaves nothing saved.
        await using var tx = await db.Database.BeginTransactionAsync();

        var prodIds = lines.Select(l => l.ProductId).ToList();
        var prods = await db.Products.Where(p => prodIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        // The next number is per sending branch: with existing numbers up to 7 this gives 8, and
        // with none it gives 1.
        var no = (await db.StockTransfers.Where(t => t.FromBranchId == me).MaxAsync(t => (long?)t.TransferNo) ?? 0) + 1;
        var t = new StockTransfer
        {
            TransferNo = no, FromBranchId = me,
            FromBranchCode = await Get(db, "Branch.Code") ?? "",
            FromBranchName = await Get(db, "Branch.Name") ?? "",
            ToBranchId = peer.Id, ToBranchCode = peer.Code, ToBranchName = peer.Name,
            CreatedBy = by.DisplayName, Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };

        foreach (var l in lines)
        {
            // Any failed line check aborts the whole transfer, including deductions already made
            // in memory for earlier lines.
            if (!prods.TryGetValue(l.ProductId, out var p))
                throw new PosException("Ürün bulunamadı.");
            if (p.TrackSerial) throw new PosException($"“{p.Name}” seri takipli; seri numaralı ürün transferi bu sürümde yok.");
            if (p.NoStockTracking)
                throw new PosException($"“{p.Name}” stoksuz satış ürünüdür; stok tutulmadığı için transfer edilemez.");
            // Piece-counted products need whole quantities: 3 passes, 2.5 is rejected.
            if (p.Unit == UnitType.Piece && l.Quantity != Math.Floor(l.Quantity))
                throw new PosException($"“{p.Name}” adetli üründür; tam sayı girin.");
            // With stock 5, sending 7 fails, while sending 5 leaves stock at 0.
            if (p.Stock < l.Quantity)
                throw new PosException($"“{p.Name}” için stokta {p.Stock:0.###} var; {l.Quantity:0.###} gönderilemez.");

            p.Stock -= l.Quantity;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = p.Id, Quantity = -l.Quantity, Type = StockMovementType.TransferOut,
                UserId = by.Id, Reason = $"Transfer #{no} → {peer.Code}",
            });

            // UnitCost freezes the purchase price at send time; a price of zero or less is stored
            // as null.
            t.Lines.Add(new StockTransferLine
            {
                ProductId = p.Id, Barcode = p.Barcode, StockCode = p.StockCode, ProductName = p.Name,
                Quantity = l.Quantity,
                UnitCost = p.PurchasePrice > 0 ? p.PurchasePrice : null,
            });
        }

        db.StockTransfers.Add(t);
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Şube transferi gönderildi",
            Detail = $"#{no} → {peer.Code} · {t.Lines.Count} kalem, {t.Lines.Sum(x => x.Quantity):0.###} birim" });

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return Row(t, me);
    }

    public async Task<TransferRow> ReceiveAsync(Guid transferId, IReadOnlyList<ReceiveLine> lines, string? note, SessionUser by)
    {
        if (!by.Can(Permission.StockChange)) throw new PosException("Stok değiştirme yetkiniz yok.");

        await using var db = _factory.CreateDbContext();
        var meStr = await Get(db, "Branch.Id");
        // With Guid.Empty as fallback, the destination check below rejects every transfer unless
        // its ToBranchId is also empty.
        var me = Guid.TryParse(meStr, out var m) ? m : Guid.Empty;

        await using var tx = await db.Database.BeginTransactionAsync();

        var t = await db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == transferId)
            ?? throw new PosException("Transfer bulunamadı.");
        if (t.ToBranchId != me) throw new PosException("Bu transfer bu şubeye gönderilmemiş.");
        // Any status other than InTransit is rejected, so a transfer can be received only once.
        if (t.Status != TransferStatus.InTransit) throw new PosException("Bu transfer zaten teslim alınmış.");

        // Duplicate LineId values make ToDictionary throw.
        var given = lines.ToDictionary(l => l.LineId, l => l.ReceivedQuantity);

        var diff = false;
        foreach (var l in t.Lines)
        {
            // Satırda yoksa gönderilen miktar kabul edilir.
            var q = given.TryGetValue(l.Id, out var g) ? g : l.Quantity;
            // A given quantity of zero passes; it records nothing received without touching stock.
            if (q < 0) throw new PosException("Teslim alınan miktar negatif olamaz.");

            if (q > 0)
            {
                // Ürün bu şubede yoksa ALINMAZ: yoksa transfer "teslim aldım" denip eklenmiyordu,
                // stok oluşmuyordu. Önce ürünü aynı barkodla eklemek gerekir.
                var p = l.ProductId is { } pid ? await db.Products.FindAsync(pid) : null;
                // A line whose ProductId is null, or whose product no longer exists here, blocks
                // the whole receipt when its quantity is positive.
                if (p == null)
                    throw new PosException(
                        $"“{l.ProductName}” ({l.Barcode ?? "barkodsuz"}) bu şubede kayıtlı değil. Önce aynı barkodla ürünü ekleyin, sonra teslim alın.");

                // This continue also skips recording ReceivedQuantity and the difference check for
                // this line.
                if (p.NoStockTracking) continue;

                p.Stock += q;
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = p.Id, Quantity = q, Type = StockMovementType.TransferIn,
                    UserId = by.Id, Reason = $"Transfer {t.FromBranchCode} #{t.TransferNo}",
                });
            }

            // A zero quantity is stored too, and it counts as a difference when the sent quantity
            // was positive.
            l.ReceivedQuantity = q;
            if (q != l.Quantity) diff = true;
        }

        // Example: with 10 sent and 8 received, diff is true and a note is required before
        // anything is saved.
        if (diff && string.IsNullOrWhiteSpace(note))
            throw new PosException("Gönderilenden farklı miktar teslim alınıyor; farkın nedenini yazın.");

        t.Status = diff ? TransferStatus.ReceivedWithDifference : TransferStatus.Received;
        t.ReceivedAt = DateTime.UtcNow;
        t.ReceivedBy = by.DisplayName;
        t.ReceiveNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Şube transferi teslim alındı",
            Detail = $"{t.FromBranchCode} #{t.TransferNo}" + (diff ? " · FARKLI MİKTAR: " + t.ReceiveNote : "") });

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return Row(t, me);
    }

    /// <summary>
    /// Merkezden gelen transferi kaydeder. Gönderen şubede stok zaten düştü; bu şubeye gönderilen yeni
    /// transfer eklenir, bu şubeden gönderilmiş olanın teslim alma durumu işaretlenir (varsa).
    /// </summary>
    public static async Task ApplyFromHqAsync(PosDbContext db, Guid me, SyncTransfer s)
    {
        // Keeps the scope from SyncOutboxState.FromHq() open for the whole method; it is disposed
        // on return.
        using var _outboxGuard = CalleLix.Infrastructure.Persistence.SyncOutboxState.FromHq();
        var existing = await db.StockTransfers.Include(t => t.Lines).FirstOrDefaultAsync(t => t.Id == s.Id);
        if (existing == null)
        {
            // Unknown transfers are stored only when this branch is their destination; others are
            // ignored.
            if (s.ToBranchId != me) return;

            // Loads only Id, Barcode, StockCode and Name for all products, once, for matching
            // lines to local products in memory. A line matches by barcode first, then by stock
            // code, and by normalized name only when it has no barcode. Unmatched lines get a null
            // ProductId, which ReceiveAsync refuses for positive quantities.
            var prods = await db.Products.AsNoTracking()
                .Select(p => new { p.Id, p.Barcode, p.StockCode, p.Name }).ToListAsync();

            db.StockTransfers.Add(new StockTransfer
            {
                Id = s.Id, TransferNo = s.TransferNo, FromBranchId = s.FromBranchId,
                FromBranchCode = s.FromBranchCode, FromBranchName = s.FromBranchName,
                ToBranchId = s.ToBranchId, ToBranchCode = s.ToBranchCode, ToBranchName = s.ToBranchName,
                Status = TransferStatus.InTransit, CreatedAt = s.CreatedAt, CreatedBy = s.CreatedBy, Note = s.Note,
                Lines = s.Lines.Select(l => new StockTransferLine
                {
                    Id = l.Id, TransferId = s.Id,
                    ProductId = prods.FirstOrDefault(p => !string.IsNullOrEmpty(l.Barcode) && p.Barcode == l.Barcode)?.Id
                        ?? prods.FirstOrDefault(p => !string.IsNullOrEmpty(l.StockCode) && p.StockCode == l.StockCode)?.Id
                        ?? (string.IsNullOrEmpty(l.Barcode)
                            ? prods.FirstOrDefault(p =>
                                TextNormalizer.Normalize(p.Name) == TextNormalizer.Normalize(l.ProductName))?.Id
                            : null),
                    Barcode = l.Barcode, StockCode = l.StockCode, ProductName = l.ProductName,
                    Quantity = l.Quantity, UnitCost = l.UnitCost,
                }).ToList(),
            });
        }
        // Merkez yalnızca gönderen şube için teslim alma durumunu geri yazar.
        else if (existing.FromBranchId == me && existing.Status == TransferStatus.InTransit && s.Status != TransferStatus.InTransit)
        {
            // Reached only for this branch's own transfer that is still in transit locally while
            // HQ reports a receipt status.
            existing.Status = s.Status;
            existing.ReceivedAt = s.ReceivedAt;
            existing.ReceivedBy = s.ReceivedBy;
            existing.ReceiveNote = s.ReceiveNote;
            foreach (var l in existing.Lines)
            {
                // A local line with no match in the HQ payload gets a null received quantity.
                l.ReceivedQuantity = s.Lines.FirstOrDefault(x => x.Id == l.Id)?.ReceivedQuantity;
            }
        }
        // Saves without an explicit transaction; when nothing was added or changed, nothing is
        // written.
        await db.SaveChangesAsync();
    }
}
