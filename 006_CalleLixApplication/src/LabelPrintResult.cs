namespace CalleLix.Application;

/// <summary>Etiket yazdırma sonucu.</summary>
public sealed record LabelPrintResult(bool Sent, int Labels, string Message);
