/*
 * Implements IPrintService on a terminal by wrapping the central service. Listing and queue calls
 * are forwarded unchanged. Test page, reprint and retry first queue work centrally and then drain
 * the queue to the local printer. Each drain takes up to 20 jobs, prints them with the current
 * settings and reports every outcome back to central.
 */
using CalleLix.Application;

namespace CalleLix.Remote;

/// <summary>
/// Terminalde merkez baskı kuyruğunu termal yazıcı üzerinden boşaltan
/// <see cref="IPrintService"/> uygulaması. Akış: al → yaz → bildir.
/// </summary>
public sealed class TerminalPrintService(IPrintService central, ISettingsService settings,
    IReceiptPrinter printer) : IPrintService
{
    /// <summary>
    /// Allows only one drain at a time, so batches never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Bekleyenleri bir kez boşaltır.</summary>
    public async Task<int> ProcessPendingAsync()
    {
        await _gate.WaitAsync();
        // A PosException from central (fetching jobs, settings or reporting) ends the drain with
        // 0, even if some jobs already printed.
        try
        {
            List<PrintJobPayload> jobs = await central.TakeForTerminalAsync(20);
            if (jobs.Count == 0) return 0;
            PosSettings cfg = await settings.GetAsync();
            int ok = 0;
            foreach (PrintJobPayload j in jobs)
            {
                string? err = null;
                // A failed print records its error text and does not stop the remaining jobs; ok
                // counts only successful prints.
                try { await printer.PrintAsync(j.Content, cfg, CancellationToken.None); ok++; }
                catch (Exception ex) { err = ex.Message; }
                await central.ReportPrintedAsync(j.Id, err);
            }
            return ok;
        }
        catch (PosException) { return 0; }
        finally { _gate.Release(); }
    }

    // Önce merkez kuyruğuna at, sonra boşalt.
    public async Task EnqueueTestPageAsync() { await central.EnqueueTestPageAsync(); await ProcessPendingAsync(); }
    public async Task ReprintAsync(Guid saleId, Guid? userId) { await central.ReprintAsync(saleId, userId); await ProcessPendingAsync(); }
    public Task<List<PrintJobRow>> GetJobsAsync(int take = 100) => central.GetJobsAsync(take);
    public async Task RetryAsync(Guid jobId) { await central.RetryAsync(jobId); await ProcessPendingAsync(); }

    // Kuyruk işlemleri doğrudan merkeze iletilir.
    public Task<List<PrintJobPayload>> TakeForTerminalAsync(int take = 20) => central.TakeForTerminalAsync(take);
    public Task ReportPrintedAsync(Guid jobId, string? error) => central.ReportPrintedAsync(jobId, error);
}
