/*
 * Keeps this branch's identity and head-office sync state as key/value rows in the Settings table,
 * and manages the outgoing sync queue. GetAsync reads those rows, creating a Branch.Id on first
 * use, and the update methods call it again at the end so callers get fresh state. EnrollAsync
 * registers with head office through HqClient and stores the returned key encrypted. It then calls
 * EnableOutboxAsync to queue existing products, sales and refunds before the first SyncNowAsync.
 * PendingAsync hands out queued items by Seq, and AckAsync and RecordErrorAsync write back what
 * head office accepted or the last failure.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Sync;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Şube hesabı ve genel merkez işlemleri: şube kimliği, genel merkeze kayıt,
/// gönderim kuyruğu ve onay.
/// </summary>
public sealed partial class BranchService(IDbContextFactory<PosDbContext> factory, string appVersion = "0.6.1") : IBranchService
{
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>
    /// Extra entropy for ProtectedData, so unprotecting the branch key needs these same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalleLix.Sube");

    /// <summary>
    /// Returns null when the key has no row.
    /// </summary>
    private static async Task<string?> Get(PosDbContext db, string key)
        => await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync();

    /// <summary>
    /// FindAsync checks entities already tracked by this context first, so a second Put of the same
    /// key before saving updates that entity instead of adding a duplicate. Null is stored as an
    /// empty string. Nothing is saved here, so the caller must call SaveChangesAsync.
    /// </summary>
    internal static async Task Put(PosDbContext db, string key, string? value)
    {
        var s = await db.Settings.FindAsync(key);
        if (s is null) db.Settings.Add(new AppSetting { Key = key, Value = value ?? "" });
        else s.Value = value ?? "";
    }

    public async Task<BranchIdentity> GetAsync()
    {
        await using var db = factory.CreateDbContext();
        var id = await Get(db, "Branch.Id");
        // A missing or unparsable id is replaced and saved at once, so later calls see the same
        // id.
        if (!Guid.TryParse(id, out _))
        {
            id = Guid.NewGuid().ToString();
            await Put(db, "Branch.Id", id);
            await db.SaveChangesAsync();
        }
        var name = await Get(db, "Branch.Name");
        // Falls back to BusinessName, then to a fixed default, when the branch name is blank.
        if (string.IsNullOrWhiteSpace(name)) name = await Get(db, "BusinessName") is { Length: > 0 } b ? b : "Şube";
        var code = await Get(db, "Branch.Code"); if (code is not { Length: > 0 }) code = "SUBE";
        var pending = await db.SyncOutbox.CountAsync(o => o.SentAt == null);
        // RoundtripKind keeps the UTC kind of the "O" timestamp that AckAsync writes.
        var last = DateTime.TryParse(await Get(db, "Branch.LastSyncAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var ls) ? (DateTime?)ls : null;
        // The result is ignored, so ack stays 0 when the value is missing or not a number.
        long.TryParse(await Get(db, "Branch.LastAckSeq"), out var ack);
        return new BranchIdentity(Guid.Parse(id), code, name,
            await Get(db, "Branch.HqUrl") is { Length: > 0 } hu ? hu : null,
            await Get(db, "Branch.Enrolled") == true.ToString(), last,
            await Get(db, "Branch.LastError") is { Length: > 0 } le ? le : null, pending, ack);
    }

    public async Task<BranchIdentity> SetNameAsync(string code, string name, SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings)) throw new PosException("Şube ayarlarını değiştirme yetkiniz yok.");
        code = (code ?? "").Trim().ToUpperInvariant(); name = (name ?? "").Trim();
        // Example: " nizip " becomes "NIZIP", which passes. "A" fails the length check, and "ŞUBE"
        // fails because Ş is not an ASCII letter.
        if (code.Length is < 2 or > 16 || !code.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'))
            throw new PosException("Şube kodu 2–16 karakter olmalı; yalnızca harf, rakam ve tire (ör. NIZIP).");
        if (name.Length is < 2 or > 60) throw new PosException("Şube adı 2–60 karakter olmalı.");
        await GetAsync();        // Branch.Id yoksa önce üret
        await using var db = factory.CreateDbContext();
        await Put(db, "Branch.Code", code); await Put(db, "Branch.Name", name);
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Şube bilgisi değiştirildi", Detail = $"{code} · {name}" });
        await db.SaveChangesAsync();
        return await GetAsync();
    }

    public async Task<BranchIdentity> EnrollAsync(string hqUrl, string code, SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings)) throw new PosException("Genel merkeze kayıt yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(hqUrl) || string.IsNullOrWhiteSpace(code)) throw new PosException("Genel merkez adresini ve kayıt kodunu girin.");
        var b = await GetAsync();
        using var hq = new HqClient(hqUrl);
        // The enrollment code is trimmed and uppercased before sending.
        var resp = await hq.EnrollAsync(new HqEnrollRequest(code.Trim().ToUpperInvariant(), b.Id, b.Code, b.Name, Environment.MachineName, appVersion));
        if (!resp.Ok || resp.BranchKey is null) throw new PosException(resp.Error ?? "Genel merkez kaydı reddetti.");
        await using (var db = factory.CreateDbContext())
        {
            // Stores hq.BaseUrl rather than the raw input, together with the certificate
            // thumbprint seen during the call.
            await Put(db, "Branch.HqUrl", hq.BaseUrl);
            await Put(db, "Branch.HqThumbprint", hq.SeenThumbprint);
            // The branch key is encrypted with DPAPI at machine scope, so it can only be decrypted
            // on this machine.
            await Put(db, "Branch.KeyProtected", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(resp.BranchKey), Entropy, DataProtectionScope.LocalMachine)));
            if (resp.BranchCode is { Length: > 0 }) await Put(db, "Branch.Code", resp.BranchCode);
            if (resp.BranchName is { Length: > 0 }) await Put(db, "Branch.Name", resp.BranchName);
            // Clears any earlier error, because enrollment has just succeeded.
            await Put(db, "Branch.LastError", "");
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Genel merkeze kayıt", Detail = $"{hq.BaseUrl} · {resp.BranchCode} {resp.BranchName}" });
            await db.SaveChangesAsync();
        }
        // Geçmiş kayıtları da merkeze ver: önce kuyruğa al, sonra ilk senkron bunları gönderir.
        await EnableOutboxAsync();
        // Runs after the queue is filled, so the first sync already carries the history.
        await SyncNowAsync();
        return await GetAsync();
    }

    public async Task<int> EnableOutboxAsync()
    {
        await using var db = factory.CreateDbContext();
        var source = db.Database.GetDbConnection().DataSource;
        // Daha önce kayıt olunduysa geçmiş zaten kuyruktadır; yalnızca gönderim açılır.
        if (await Get(db, "Branch.Enrolled") == bool.TrueString) { SyncOutboxState.Set(source, true); return 0; }
        // The queue rows and the Enrolled flag are committed together, so a failure leaves neither
        // in place.
        await using var tx = await db.Database.BeginTransactionAsync();
        var now = DateTime.UtcNow;
        int n = 0;
        // Products are queued first, then sales by receipt sequence, then refunds by refund
        // sequence. All of them share one CreatedAt value.
        foreach (var p in await db.Products.AsNoTracking().OrderBy(p => p.CreatedAt).ToListAsync()) { db.SyncOutbox.Add(new SyncOutbox { Kind = "product", EntityId = p.Id, Payload = SyncJson.Write(SyncMap.Product(p)), CreatedAt = now }); n++; }
        foreach (var s in await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments).OrderBy(s => s.ReceiptSeq).ToListAsync()) { db.SyncOutbox.Add(new SyncOutbox { Kind = "sale", EntityId = s.Id, Payload = SyncJson.Write(SyncMap.Sale(s)), CreatedAt = now }); n++; }
        foreach (var r in await db.Refunds.AsNoTracking().Include(r => r.Lines).OrderBy(r => r.RefundSeq).ToListAsync()) { db.SyncOutbox.Add(new SyncOutbox { Kind = "refund", EntityId = r.Id, Payload = SyncJson.Write(SyncMap.Refund(r)), CreatedAt = now }); n++; }
        await Put(db, "Branch.Enrolled", bool.TrueString);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Set only after the commit, so sending is never switched on for an uncommitted queue.
        SyncOutboxState.Set(source, true);
        return n;
    }

    // Gönderilmemiş kuyruk kayıtları, sıra numarasına göre.
    public async Task<List<SyncItem>> PendingAsync(int take)
    {
        await using var db = factory.CreateDbContext();
        // Returns at most take unsent rows, lowest Seq first.
        var rows = await db.SyncOutbox.AsNoTracking().Where(o => o.SentAt == null).OrderBy(o => o.Seq).Take(take).ToListAsync();
        return [.. rows.Select(o => new SyncItem(o.Seq, o.Kind, o.EntityId, o.CreatedAt, o.Payload))];
    }

    // ackSeq'e kadar gönderilmemiş kayıtlar gönderildi sayılır; reddedilenler hatalarıyla bekler.
    public async Task AckAsync(long ackSeq, IReadOnlyList<SyncRejected> rejected, DateTime nowUtc)
    {
        await using var db = factory.CreateDbContext();
        // ToDictionary throws if the same Seq appears twice in rejected.
        var rej = rejected.ToDictionary(r => r.Seq, r => r.Error);
        // Example: with ackSeq 10 and rejected {7: "x"}, every unsent row up to Seq 10 gets one
        // more attempt. Row 7 keeps SentAt null with error "x" and is offered again by
        // PendingAsync, while the other rows are marked as sent now.
        foreach (var o in await db.SyncOutbox.Where(o => o.SentAt == null && o.Seq <= ackSeq).ToListAsync())
        {
            o.Attempts++;
            if (rej.TryGetValue(o.Seq, out var err)) o.LastError = err;
            else { o.SentAt = nowUtc; o.LastError = null; }
        }
        await Put(db, "Branch.LastAckSeq", ackSeq.ToString());
        await Put(db, "Branch.LastSyncAt", nowUtc.ToString("O"));
        // Only the first rejection's message goes into the summary, next to the total count.
        await Put(db, "Branch.LastError", rej.Count == 0 ? "" : $"{rej.Count} kayıt genel merkezde işlenemedi: {rej.First().Value}");
        await db.SaveChangesAsync();
    }

    public async Task RecordErrorAsync(string error)
    {
        await using var db = factory.CreateDbContext();
        // The stored error is cut to 300 characters.
        await Put(db, "Branch.LastError", error.Length > 300 ? error[..300] : error);
        await db.SaveChangesAsync();
    }
}
