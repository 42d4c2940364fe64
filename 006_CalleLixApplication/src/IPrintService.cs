/*
 * Declares the receipt print queue plus two lower-level contracts: a transport that sends raw
 * bytes to a printer target and queries its status, and a printer that prints text using
 * PosSettings.
 */
namespace CalleLix.Application;

/// <summary>Fiş yazdırma kuyruğu.</summary>
public interface IPrintService
{
    Task<int> ProcessPendingAsync();
    Task EnqueueTestPageAsync();
    Task ReprintAsync(Guid saleId, Guid? userId);
    Task<List<PrintJobRow>> GetJobsAsync(int take = 100);
    Task RetryAsync(Guid jobId);
    Task<List<PrintJobPayload>> TakeForTerminalAsync(int take = 20);
    Task ReportPrintedAsync(Guid jobId, string? error);
}

public interface IPrinterTransport
{
    Task SendAsync(PrinterTarget target, byte[] data, CancellationToken ct);
    Task<PrinterStatus> QueryStatusAsync(PrinterTarget target, CancellationToken ct);
}

public interface IReceiptPrinter
{
    Task PrintAsync(string text, PosSettings settings, CancellationToken ct);
}

