/*
 * Keeps a queue of PrintJob rows for receipts and test pages, and prints them either on this
 * machine's printer or through a terminal client. When printing here, ProcessPendingAsync prints
 * each Pending job, oldest first, under a one-slot semaphore. It marks each job Printed or Failed
 * and saves once at the end. Enqueue, reprint and retry save their change first and then call it.
 * Otherwise clients pull their terminal's Pending jobs with TakeForTerminalAsync and report back
 * through ReportPrintedAsync. Both are matched on TerminalScope.Current.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Yazdırma kuyruğu: PrintJobs tablosu. Satış kaydedilince iş buraya düşer.
/// Bekleyen işler bu makinenin yazıcısına basılır; hata alan iş Failed olarak
/// işaretlenir ve elle yeniden kuyruğa alınabilir.
/// </summary>
public sealed class PrintService : IPrintService
{
    private readonly IDbContextFactory<PosDbContext> _f;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrinter _printer;
    /// <summary>
    /// Set only in the constructor and used to choose between local printing and the
    /// terminal-scoped client flow.
    /// </summary>
    private bool _printHere; // bu kasada fiziksel yazıcı seçildiyse true
    /// <summary>
    /// One slot lets only one ProcessPendingAsync run at a time, so two callers cannot load and
    /// print the same Pending jobs.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public PrintService(IDbContextFactory<PosDbContext> f, ISettingsService settings, IReceiptPrinter printer, bool printHere = true)
    { _f = f; _settings = settings; _printer = printer; _printHere = printHere; }

    /// <summary>Bekleyen işleri bu makineye basar. Hata alan iş Failed olarak kalır.</summary>
    public async Task<int> ProcessPendingAsync()
    {
        // Bu makinede yazıcı yoksa işleri kasa istemcisi TakeForTerminalAsync ile alıp basar.
        if (!_printHere) return 0;
        // A second caller waits instead of skipping, then finds only the jobs the first run left
        // Pending.
        await _gate.WaitAsync();
        // Any exception from loading, settings or saving is swallowed and reported as zero
        // printed.
        try
        {
            await using var db = _f.CreateDbContext();
            var jobs = await db.PrintJobs.Where(j => j.Status == PrintJobStatus.Pending)
                                         .OrderBy(j => j.CreatedAt).ToListAsync();
            if (jobs.Count == 0) return 0;
            var cfg = await _settings.GetAsync();
            int ok = 0;
            foreach (var j in jobs)
            {
                // Attempts is raised before printing, so failed attempts are counted too.
                j.Attempts++;
                try
                {
                    await _printer.PrintAsync(j.Content, cfg, CancellationToken.None);
                    j.Status = PrintJobStatus.Printed; j.PrintedAt = DateTime.UtcNow; j.Error = null;
                    ok++;
                }
                catch (Exception ex)
                {
                    // Failed olur → RetryAsync ile yeniden kuyruğa alınana kadar denenmez
                    j.Status = PrintJobStatus.Failed;
                    j.Error = ex.Message;
                }
            }
            // Status changes on the tracked jobs are written together in this single save.
            await db.SaveChangesAsync();
            return ok;
        }
        catch { return 0; }
        finally { _gate.Release(); }
    }

    public async Task EnqueueTestPageAsync()
    {
        var cfg = await _settings.GetAsync();
        await using var db = _f.CreateDbContext();
        db.PrintJobs.Add(new PrintJob
        {
            Kind = PrintJobKind.TestPage,
            Content = $"CalleLix YAZDIRMA TESTİ\n{DateTime.Now:dd.MM.yyyy HH:mm}\nKağıt: {cfg.PaperWidthMm} mm\nÇ Ş Ğ İ ı Ö Ü ç ş ğ ö ü\n\nMALİ DEĞERİ YOKTUR\n"
        });
        await db.SaveChangesAsync();
        // On a machine without a printer this returns 0 at once and the job stays Pending.
        await ProcessPendingAsync();
    }

    /// <summary>Yeniden fiş (ikinci nüsha).</summary>
    public async Task ReprintAsync(Guid saleId, Guid? userId)
    {
        var cfg = await _settings.GetAsync();
        await using var db = _f.CreateDbContext();
        var sale = await db.Sales.Include(s => s.Lines).Include(s => s.Payments)
                                 .FirstOrDefaultAsync(s => s.Id == saleId)
                   ?? throw new PosException("Satış bulunamadı.");
        // A missing cashier record prints an empty name instead of failing.
        var cashier = await db.Users.Where(u => u.Id == sale.UserId).Select(u => u.DisplayName).FirstOrDefaultAsync() ?? "";
        db.PrintJobs.Add(new PrintJob
        {
            SaleId = saleId, Kind = PrintJobKind.InfoReceipt, IsReprint = true,
            Content = ReceiptFormatter.Format(sale, cashier, cfg, true, null)
        });
        // ReceiptSeq is padded to six digits, so 42 is logged as #000042.
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Fiş yeniden yazdırma",
            Detail = $"#{sale.ReceiptSeq:D6}" });
        await db.SaveChangesAsync();
        await ProcessPendingAsync();
    }

    /// <summary>Yazdırma kuyruğu (servis/geçmiş ekranı için).</summary>
    public async Task<List<PrintJobRow>> GetJobsAsync(int take = 100)
    {
        await using var db = _f.CreateDbContext();
        // Loads a map of every sale to its receipt number. A job whose SaleId is missing from the
        // map shows null.
        var seqs = await db.Sales.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.ReceiptSeq);
        var q = db.PrintJobs.AsNoTracking();
        // Bu makine sadece kendi kasasının işlerini görsün. Atanmamışlara
        // (eski kayıtlar) karışmıyoruz.
        if (!_printHere) { var tid = TerminalScope.Current;
            // Jobs with no TerminalId are left out on client machines.
            q = q.Where(j => j.TerminalId == tid); }
        var jobs = await q.OrderByDescending(j => j.CreatedAt).Take(take).ToListAsync();
        return jobs.Select(j => new PrintJobRow(
            j.Id, Time.Local(j.CreatedAt), j.Kind, j.Status, j.Attempts, j.Error, j.IsReprint,
            j.SaleId != null && seqs.TryGetValue(j.SaleId.Value, out var q2) ? q2 : null)).ToList();
    }

    /// <summary>Başarısız işi yeniden kuyruğa alır ve bekleyenleri basmayı dener.</summary>
    public async Task RetryAsync(Guid jobId)
    {
        await using var db = _f.CreateDbContext();
        var j = await db.PrintJobs.FindAsync(jobId);
        // Başkasının kasasına ait işi tetikleyemez.
        if (j != null && j.Status == PrintJobStatus.Failed
            && (_printHere || j.TerminalId == TerminalScope.Current))
        {
            // Reached only for a Failed job. The printing machine may retry any job, but a client
            // may retry only its own terminal's jobs.
            j.Status = PrintJobStatus.Pending;
            await db.SaveChangesAsync();
        }
        // Runs even when nothing was reset; on a client machine it returns 0 immediately.
        await ProcessPendingAsync();
    }

    /// <summary>
    /// Bu kasaya ait bekleyen işler. İstemci bunları alıp kendi yazıcısına basar.
    /// </summary>
    public async Task<List<PrintJobPayload>> TakeForTerminalAsync(int take = 20)
    {
        // Without a terminal identity this returns nothing, so the query cannot match jobs whose
        // TerminalId is null.
        if (!TerminalScope.Current.HasValue) return new(); // makineye kimlik verilmemiş
        await using var db = _f.CreateDbContext();
        var tid = TerminalScope.Current;
        // Nothing is changed here, so the same Pending jobs come back until reported. Take is
        // clamped, so 0 becomes 1 and 500 becomes 100.
        var jobs = await db.PrintJobs.AsNoTracking()
            .Where(j => j.Status == PrintJobStatus.Pending && j.TerminalId == tid)
            .OrderBy(j => j.CreatedAt).Take(Math.Clamp(take, 1, 100))
            .Select(j => new PrintJobPayload(j.Id, j.Kind, j.Content))
            .ToListAsync();
        return jobs;
    }

    /// <summary>İstemcinin sonucu: null = başarılı, değilse hata metni.</summary>
    public async Task ReportPrintedAsync(Guid jobId, string? error)
    {
        await using var db = _f.CreateDbContext();
        var j = await db.PrintJobs.FindAsync(jobId);
        // A client can report only jobs assigned to its own terminal.
        if (j == null || j.TerminalId != TerminalScope.Current)
            throw new PosException("Yazdırma işi bu kasaya ait değil.");
        j.Attempts++;
        // Longer error texts are cut to 500 characters; an 800-character message keeps its first
        // 500.
        if (error == null)            { j.Status = PrintJobStatus.Printed; j.PrintedAt = DateTime.UtcNow; j.Error = null; }
        else                          { j.Status = PrintJobStatus.Failed; j.Error = error.Length > 500 ? error[..500] : error; }
        await db.SaveChangesAsync();
    }
}
