namespace CalleLix.Application;

/// <summary>One event in a serial's trace.</summary>
public sealed record SerialTraceEvent(DateTime At, string Type, string Detail, string User);
