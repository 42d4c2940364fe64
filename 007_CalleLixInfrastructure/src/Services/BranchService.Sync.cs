using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using CalleLix.Application;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Sync;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Genel merkezle senkron: bekleyen kuyruk kayıtları gönderilir, onaylananlar işaretlenir;
/// ardından gelen kutusu (diğer şubeler ve transferler) bu şubeye uygulanır.
/// </summary>
public sealed partial class BranchService
{
    /// <summary>Bir istekte gönderilen en çok kayıt.</summary>
    private const int PushBatch = 500;

    public async Task<BranchSyncResult> SyncNowAsync()
    {
        // Runs are serialised: a manual "Şimdi gönder" waits for a loop run in progress.
        await _sync.WaitAsync();
        try { return await SyncCoreAsync(); }
        finally { _sync.Release(); }
    }

    private async Task<BranchSyncResult> SyncCoreAsync()
    {
        var b = await GetAsync();
        if (!b.Enrolled || b.HqUrl is null)
            return new BranchSyncResult(0, 0, b.Pending, "Şube genel merkeze kayıtlı değil.");

        int sent = 0, rejected = 0;
        string? firstRejection = null;
        try
        {
            string key, thumb;
            await using (var db = factory.CreateDbContext())
            {
                key = Unprotect(await Get(db, "Branch.KeyProtected"));
                thumb = await Get(db, "Branch.HqThumbprint") ?? "";
            }
            using var hq = new HqClient(b.HqUrl, thumb) { BranchKey = key };

            // Each pending row is offered once per run. Rows HQ rejects stay pending (AckAsync) and
            // are skipped for the rest of this run, so the next rows still go out; the next run
            // offers them again.
            var tried = new HashSet<long>();
            while (true)
            {
                var items = (await PendingAsync(PushBatch + tried.Count)).Where(i => !tried.Contains(i.Seq)).Take(PushBatch).ToList();
                if (items.Count == 0) break;
                var resp = await hq.PushAsync(new SyncPushRequest(b.Id, items, DateTime.UtcNow, appVersion, await PendingCountAsync()));
                if (!resp.Ok) throw new PosException(resp.Error ?? "Genel merkez gönderimi kabul etmedi.");
                await AckAsync(resp.AckSeq, resp.Rejected, DateTime.UtcNow);
                var rej = resp.Rejected.Select(r => r.Seq).ToHashSet();
                sent += items.Count(i => i.Seq <= resp.AckSeq && !rej.Contains(i.Seq));
                rejected += resp.Rejected.Count;
                firstRejection ??= resp.Rejected.FirstOrDefault()?.Error;
                tried.UnionWith(items.Select(i => i.Seq));
            }

            var inbox = await hq.InboxAsync(b.Id);
            await using (var db = factory.CreateDbContext())
            {
                foreach (var t in inbox.Transfers)
                    await StockTransferService.ApplyFromHqAsync(db, b.Id, t);
                await Put(db, "Branch.Peers", SyncJson.Write(inbox.Peers));
                // Written in round-trip format so GetAsync can parse it back with its kind preserved.
                await Put(db, "Branch.LastSyncAt", DateTime.UtcNow.ToString("O"));
                // Covers the whole run, so a clean later batch does not hide an earlier rejection.
                await Put(db, "Branch.LastError", rejected == 0 ? "" : $"{rejected} kayıt genel merkezde işlenemedi: {firstRejection}");
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex) when (ex is PosException or CryptographicException or FormatException
                                     or System.Text.Json.JsonException or DbUpdateException or IOException)
        {
            var msg = ex is PosException ? ex.Message : "Genel merkezle senkron başarısız: " + ex.Message;
            await RecordErrorAsync(msg);
            return new BranchSyncResult(sent, rejected, await PendingCountAsync(), msg);
        }
        return new BranchSyncResult(sent, rejected, await PendingCountAsync(), null);
    }

    private async Task<int> PendingCountAsync()
    {
        await using var db = factory.CreateDbContext();
        return await db.SyncOutbox.CountAsync(o => o.SentAt == null);
    }

    /// <summary>Branch.KeyProtected değerini çözer (EnrollAsync'te makine kapsamında korunmuştu).</summary>
    private static string Unprotect(string? keyProtected)
    {
        if (string.IsNullOrEmpty(keyProtected))
            throw new PosException("Şube anahtarı bulunamadı; şubeyi genel merkeze yeniden kaydedin.");
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(keyProtected), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new PosException("Şube anahtarı bu bilgisayarda çözülemedi (veritabanı başka bilgisayardan taşınmış olabilir); şubeyi genel merkeze yeniden kaydedin.");
        }
    }
}
