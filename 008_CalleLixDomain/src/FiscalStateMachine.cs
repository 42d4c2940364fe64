/*
 * Defines which fiscal/payment state may follow which as a lookup table. CanMove checks a proposed
 * step against that table, and Move does the same check but throws on a refused step. IsTerminal
 * and IsOpen classify a state by a fixed set that does not consult the table. No state is held
 * between calls, so every method depends only on its arguments.
 */
namespace CalleLix.Domain;

/// <summary>
/// Mali/ödeme akışında bir durumdan hangi duruma geçilebileceğini tanımlar.
/// <see cref="FiscalState.Completed"/> ve <see cref="FiscalState.Cancelled"/> son
/// durumlardır; <see cref="FiscalState.Failed"/> yalnız uzlaşmaya
/// (<see cref="FiscalState.ReconciliationRequired"/>) geçebilir.
/// </summary>
public static class FiscalStateMachine
{
    /// <summary>
    /// A state with no key here makes CanMove throw KeyNotFoundException instead of returning
    /// false. No listed state names itself as a target, so moving a state to itself is always
    /// refused.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<FiscalState, FiscalState[]> Allowed =
        new System.Collections.Generic.Dictionary<FiscalState, FiscalState[]>
        {
            [FiscalState.Created] = new[] { FiscalState.SentToDevice, FiscalState.Cancelled, FiscalState.Failed },
            [FiscalState.SentToDevice] = new[]
            {
                FiscalState.WaitingForPayment, FiscalState.FiscalFinalizationPending,
                FiscalState.Failed, FiscalState.UnknownResult, FiscalState.Cancelled
            },
            [FiscalState.WaitingForPayment] = new[]
            {
                FiscalState.PaymentConfirmed, FiscalState.Failed, FiscalState.Cancelled,
                FiscalState.UnknownResult
            },
            [FiscalState.PaymentConfirmed] = new[]
            {
                FiscalState.FiscalFinalizationPending, FiscalState.Completed,
                FiscalState.ReconciliationRequired, FiscalState.UnknownResult
            },
            [FiscalState.FiscalFinalizationPending] = new[]
            {
                FiscalState.Completed, FiscalState.Failed, FiscalState.UnknownResult,
                FiscalState.ReconciliationRequired
            },
            // Cihaz sonucu bilinmiyor: sonuç sonradan netleşebilir. "Emin değiliz"
            // bir terminal sonuç değildir.
            [FiscalState.UnknownResult] = new[]
            {
                FiscalState.PaymentConfirmed, FiscalState.Completed, FiscalState.Failed,
                FiscalState.Cancelled, FiscalState.ReconciliationRequired
            },
            [FiscalState.ReconciliationRequired] = new[] { FiscalState.Completed, FiscalState.Failed, FiscalState.Cancelled },
            [FiscalState.Completed] = System.Array.Empty<FiscalState>(),
            [FiscalState.Cancelled] = System.Array.Empty<FiscalState>(),
            [FiscalState.Failed] = new[] { FiscalState.ReconciliationRequired }
        };

    /// <summary>
    /// Scans the target array linearly, which is at most five entries per state.
    /// </summary>
    public static bool CanMove(FiscalState from, FiscalState to) =>
        Allowed[from].Contains(to);

    /// <summary>
    /// Failed counts as terminal here, while the table still allows Failed to
    /// ReconciliationRequired. UnknownResult and ReconciliationRequired are therefore open.
    /// </summary>
    public static bool IsTerminal(FiscalState s) => s is FiscalState.Completed or FiscalState.Cancelled or FiscalState.Failed;

    public static bool IsOpen(FiscalState s) => !IsTerminal(s);

    /// <summary>
    /// Move returns the target itself, so callers can write state = Move(state, next). For example,
    /// Move(Created, Completed) throws because Created lists only SentToDevice, Cancelled and
    /// Failed.
    /// </summary>
    public static FiscalState Move(FiscalState from, FiscalState to)
    {
        if (!CanMove(from, to))
            throw new InvalidOperationException($"Geçersiz mali işlem geçişi: {from} → {to}");
        return to;
    }
}
