/*
 * Enforces the serial-number and warranty rules around a point-of-sale checkout, refund and
 * cancellation. ValidateAsync runs before the sale is stored, reading products and serial units
 * without tracking. It returns the dictionary of serial- or warranty-tracked products that
 * AttachToSaleAsync takes, together with the same request. AttachToSaleAsync moves each chosen
 * unit to Sold with a conditional database update and logs a SerialEvent. RefundAsync and
 * CancelSaleAsync move sold or in-service units back and log events. Events and entity changes are
 * only added to the context, so saving them is left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Seri numaralı ürün ve garanti kuralları. Satışla bağlar: seçilen her SERİ
/// hangi fişle ve kimin tarafından satıldığını gösterir; garanti bu anda başlar.
/// Seri hareketi envanter olayı olarak olay günlüğüne işlenir.
/// </summary>
internal static class SerialRules
{
    /// <summary>
    /// Gives the Turkish label used in error messages; any status not listed falls back to the
    /// scrapped label.
    /// </summary>
    public static string StatusText(SerialStatus s) => s switch
    {
        SerialStatus.InStock => "Stokta",
        SerialStatus.Sold => "Satıldı",
        SerialStatus.Returned => "İade edildi (stoka alınmadı)",
        SerialStatus.InService => "Serviste",
        SerialStatus.Scrapped => "Hurda",
        SerialStatus.ReturnedToSupplier => "Tedarikçiye iade edildi",
        SerialStatus.AtSupplier => "Tedarikçide (servis/garanti)",
        _ => "Hurda"
    };

    /// <summary>
    /// Satıştan ÖNCE sepet kurala uygun mu denetlenir: seri numaralı ürünün
    /// seçilen serisi olmadan satış onaylanamaz; başka ürünün serisi *seçilemez*;
    /// seri takipli ürün adedi tam sayı olur.
    /// </summary>
    public static async Task<Dictionary<Guid, Product>> ValidateAsync(PosDbContext db, CheckoutRequest r)
    {
        // Distinct ids let one query cover repeated lines of the same product.
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Products that track only warranty are also loaded, but the serial checks below treat
        // them like untracked products.
        var tracked = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && (p.TrackSerial || p.TrackWarranty))
            .ToDictionaryAsync(p => p.Id);

        // The set spans all lines, so a serial chosen on two different lines of the cart is also
        // rejected.
        var seen = new HashSet<Guid>();
        foreach (var l in r.Lines)
        {
            // A null serial list counts as empty.
            var picked = l.SerialIds ?? [];
            if (!tracked.TryGetValue(l.ProductId, out var p) || !p.TrackSerial)
            {
                if (picked.Count > 0)
                    throw new PosException("“" + l.Name + "” seri takipli değil; seri numarası gönderilemez.");
                continue;                        // serial yoksa kuralı uygulanmaz
            }
            // Serial-tracked quantities must be whole: 3.0 passes, while 2.5 throws.
            if (l.Quantity != Math.Floor(l.Quantity))
                throw new PosException("“" + p.Name + "” seri takipli; miktar tam sayı olmalı.");
            // The number of picked ids must equal the quantity; for example, quantity 3 with 2 ids
            // throws.
            if (picked.Count != (int)l.Quantity)
                throw new PosException($"“{p.Name}” seri takipli: {(int)l.Quantity} adet için " +
                                       $"{(int)l.Quantity} seri numarası seçilmeli (seçilen {picked.Count}).");
            foreach (var id in picked)
                if (!seen.Add(id))
                    throw new PosException("“" + p.Name + "” için aynı seri numarası sepette iki kez var.");

            // Runs one query per serial-tracked line, loading only the picked units.
            var units = await db.SerialUnits.AsNoTracking()
                .Where(u => picked.Contains(u.Id)).ToListAsync();
            foreach (var id in picked)
            {
                // An id with no row, a unit of another product, or a unit not InStock each reject
                // the whole checkout.
                var u = units.FirstOrDefault(x => x.Id == id)
                        ?? throw new PosException("“" + p.Name + "” için seçilen seri kaydı bulunamadı.");
                if (u.ProductId != p.Id)
                    throw new PosException(u.Serial + " seri numarası “" + p.Name + "” ürününe ait değil.");
                // This read is untracked and happens before the sale is written, so
                // AttachToSaleAsync checks InStock again inside its update.
                if (u.Status != SerialStatus.InStock)
                    throw new PosException(u.Serial + " seri numaralı ürün stokta değil (" + StatusText(u.Status) + "). " +
                                           "Başka bir seri seçin.");
            }
        }
        // Callers pass this dictionary unchanged to AttachToSaleAsync.
        return tracked;
    }

    /// <summary>
    /// Satış kaydedilirken (aynı transaction içinde, bir kez): her seçili seri
    /// ATOMİK olarak Sold'a çevrilir (zaten satılmışsa 0 satır güncellenir →
    /// işlem geri sarılır, çifte satış imkânsız), satış ve garanti tarihleri
    /// serial'e+olaya işlenir, satış satırına seri özeti ve garanti bitiş iner.
    /// </summary>
    public static async Task AttachToSaleAsync(
        PosDbContext db, Sale sale, CheckoutRequest r,
        Dictionary<Guid, Product> tracked, bool warrantyLicensed)
    {
        // sale.Lines and r.Lines are paired by index, so both must have the same order and count.
        for (var i = 0; i < sale.Lines.Count; i++)
        {
            var line = sale.Lines[i];
            var serialIds = r.Lines[i].SerialIds ?? [];
            // Lines whose product tracks neither serials nor warranty get nothing.
            if (!tracked.TryGetValue(line.ProductId, out var p)) continue;

            // When the product lacks warranty tracking or warrantyLicensed is false, the period is
            // null, so both the units and the line get null warranty dates.
            var period = p.TrackWarranty && warrantyLicensed
                ? WarrantyMath.Period(sale.CreatedAt, p.WarrantyMonths)
                : null;

            // Warranty-only products get just the line's end date; their serial list is ignored.
            if (!p.TrackSerial)
            {
                // alet/ekipman: seri yok, yalnız garanti (aynı ürün kağıdından)
                line.WarrantyEnd = period?.End;
                continue;
            }
            var names = new List<string>();
            foreach (var id in serialIds)
            {
                var start = period?.Start;
                var end = period?.End;
                // Runs immediately in the database, bypassing change tracking. The InStock
                // condition makes the update match zero rows if the unit was sold or removed after
                // validation.
                var changed = await db.SerialUnits
                    .Where(u => u.Id == id && u.ProductId == p.Id && u.Status == SerialStatus.InStock)
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(u => u.Status, SerialStatus.Sold)
                        .SetProperty(u => u.SaleId, sale.Id)
                        .SetProperty(u => u.SaleLineId, line.Id)
                        .SetProperty(u => u.SoldAt, sale.CreatedAt)
                        .SetProperty(u => u.SoldByUserId, sale.UserId)
                        .SetProperty(u => u.DeliveredAt, (DateTime?)null)
                        .SetProperty(u => u.WarrantyStart, start)
                        .SetProperty(u => u.WarrantyEnd, end));
                // Reads the serial text for the message and summary, using "?" if the row cannot
                // be found.
                var name = await db.SerialUnits.AsNoTracking()
                    .Where(u => u.Id == id).Select(u => u.Serial).FirstOrDefaultAsync() ?? "?";
                // Units already updated in this call are written to the database, so they are
                // undone only if the caller's transaction is rolled back.
                if (changed != 1)
                    throw new PosException(name + " seri numaralı ürün az önce satıldı veya stoktan çıktı. " +
                                           "Başka bir seri seçin.");
                names.Add(name);

                // The receipt number is padded to six digits, so 42 becomes "#000042". The
                // warranty suffix appears only when an end date exists, shown as a local
                // day.month.year.
                db.SerialEvents.Add(new SerialEvent
                {
                    SerialUnitId = id, Type = SerialEventType.Sold,
                    UserId = sale.UserId, SaleId = sale.Id,
                    WarrantyStart = start, WarrantyEnd = end,
                    Detail = $"Satış #{sale.ReceiptSeq:D6}" +
                             (end is { } we ? $" · garanti {p.WarrantyMonths} ay, bitiş {Time.Local(we):dd.MM.yyyy}" : "")
                });
            }
            // Gives a comma-joined summary such as "A1, A2", or an empty string when no serials
            // were sent.
            line.Serials = string.Join(", ", names);
            line.WarrantyEnd = period?.End;
        }
    }

    /// <summary>
    /// İade: iade edilen her seri serial unit'e geri işlenir (stoka alındıysa
    /// InStock, stoka alınmadıysa Refunded); her biri için olay günlüğüne kayıt
    /// düşülür. Dönüş: fiş için seri özeti (yoksa null).
    /// </summary>
    public static async Task<string?> RefundAsync(
        PosDbContext db, Sale sale, Refund refund,
        Guid saleLineId, string productName, decimal quantity,
        IReadOnlyList<Guid> serialIds, bool restock, Guid userId, string reason)
    {
        // Only units of this sale line that are still Sold or InService qualify. They are tracked,
        // so the status changes below persist when the caller saves.
        var units = await db.SerialUnits
            .Where(u => u.SaleLineId == saleLineId && u.SaleId == sale.Id
                     && (u.Status == SerialStatus.Sold || u.Status == SerialStatus.InService))
            .ToListAsync();
        serialIds ??= [];
        // Returns null when the line has no such units and no ids were sent, as with a non-serial
        // line.
        if (units.Count == 0 && serialIds.Count == 0) return null;
        // Needs one id per refunded unit and a whole quantity. The cast truncates 2.5 to 2, so the
        // Floor check is what rejects it.
        if (serialIds.Count != (int)quantity || quantity != Math.Floor(quantity))
            throw new PosException("“" + productName + "” seri takipli: iade edilen her adet için seri numarası seçilmeli.");

        var names = new List<string>();
        // Distinct processes a repeated id once, so names ends up shorter than serialIds. For
        // example, [A, A] with quantity 2 yields one name and throws below.
        foreach (var id in serialIds.Distinct())
        {
            var u = units.FirstOrDefault(x => x.Id == id)
                    ?? throw new PosException("“" + productName + "” için seçilen seri bu satışa ait değil veya zaten iade edilmiş.");
            // Restocked units become InStock again; otherwise they are marked Returned.
            u.Status = restock ? SerialStatus.InStock : SerialStatus.Returned;
            names.Add(u.Serial);
            db.SerialEvents.Add(new SerialEvent
            {
                SerialUnitId = u.Id, Type = SerialEventType.Refunded,
                UserId = userId, SaleId = sale.Id, RefundId = refund.Id,
                WarrantyStart = u.WarrantyStart, WarrantyEnd = u.WarrantyEnd,
                Detail = $"İade (satış #{sale.ReceiptSeq:D6}): {reason} · " +
                         (restock ? "stoka alındı" : "stoka alınmadı")
            });
        }
        if (names.Count != serialIds.Count)
            throw new PosException("Aynı seri iki kez seçilemez.");
        return string.Join(", ", names);
    }

    /// <summary>
    /// Satış iptali (aynı gün) / geçersiz fiş: henüz iade edilmemiş seriler
    /// stoka döner ve olay günlüğüne işlenir.
    /// </summary>
    public static async Task CancelSaleAsync(PosDbContext db, Sale sale, Guid userId, string reason)
    {
        // Covers every line of the sale; units already returned or in other states are left alone.
        var units = await db.SerialUnits
            .Where(u => u.SaleId == sale.Id
                     && (u.Status == SerialStatus.Sold || u.Status == SerialStatus.InService))
            .ToListAsync();
        foreach (var u in units)
        {
            // Only the status changes; the sale links and warranty dates stay on the unit, and the
            // event copies the dates.
            u.Status = SerialStatus.InStock;
            db.SerialEvents.Add(new SerialEvent
            {
                SerialUnitId = u.Id, Type = SerialEventType.SaleCancelled,
                UserId = userId, SaleId = sale.Id,
                WarrantyStart = u.WarrantyStart, WarrantyEnd = u.WarrantyEnd,
                Detail = $"Satış iptali #{sale.ReceiptSeq:D6}: {reason} · stoka geri alındı"
            });
        }
    }
}
