/*
 * Immutable record of one cash handover between cashiers, with expected and counted amounts.
 */
namespace CalleLix.Application;

public sealed record HandoverInfo(
    DateTime At,
    string From,
    string To,
    decimal Expected,
    decimal Counted,
    decimal Difference,
    string Note,
    Guid ToShiftId,
    string Terminal);
