using System.Text.Json;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Receipt of goods (a lot) together with its expiry date.</summary>
public sealed record LotReceipt(Guid ProductId, string LotNo, DateTime? ExpiryDate, decimal Quantity,
    Guid? SupplierAccountId = null, string? Note = null);

/// <summary>A single movement event on a lot.</summary>
public sealed record LotMovement(DateTime At, string Kind, decimal Quantity, string? Detail);

/// <summary>
/// Stock view of one lot. ExpiryDate is optional here as in LotReceipt, DaysLeft is likewise
/// nullable, and ProductName may be null.
/// </summary>
public sealed record LotInfo(Guid LotId, Guid ProductId, string? ProductName, string LotNo,
    DateTime? ExpiryDate, decimal Remaining, int? DaysLeft, bool Expired);
