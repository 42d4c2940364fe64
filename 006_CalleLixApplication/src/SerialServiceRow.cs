/*
 * Positional record holding a row's Id, No, ReceivedAt, Status, Fault and Supplier, compared by
 * value.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record SerialServiceRow(
    Guid Id,
    string No,
    DateTime ReceivedAt,
    ServiceStatus Status,
    string Fault,
    string Supplier);
