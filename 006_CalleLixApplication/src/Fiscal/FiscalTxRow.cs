using CalleLix.Domain;

namespace CalleLix.Application.Fiscal;

/// <summary>Bir fiscal POS işlem kaydının satırı (satıştan ayrı tutulur).</summary>
public sealed record FiscalTxRow(Guid Id, DateTime CreatedAt, FiscalState State,
    decimal Amount, string? Brand, string? DeviceRef, string? ReceiptNo,
    string? Message, bool IsSimulated, string? User)
{
    /// <summary>İşlem hâlâ açık mı (bkz. <see cref="FiscalStateMachine.IsOpen"/>).</summary>
    public bool IsOpen => FiscalStateMachine.IsOpen(State);
}
