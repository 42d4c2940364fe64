namespace CalleLix.Infrastructure.Licensing;

/// <summary>Hata bildirimi sonucu: ticket numarası ya da kuyruğa alındı bilgisi.</summary>
public sealed record ReportResult(int? TicketNo, bool Queued, string Message);
