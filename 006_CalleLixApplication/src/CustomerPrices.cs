using System.Text.Json;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Customer-specific price for one product, with an optional validity period.</summary>
public sealed record CustomerPriceEntry(Guid AccountId, Guid ProductId, decimal? UnitPrice,
    decimal? DiscountPercent, DateTime? ValidFrom = null, DateTime? ValidTo = null, string? Note = null);

/// <summary>
/// Final price chosen for a sale, with Source as free text saying where it came from.
/// </summary>
public sealed record ResolvedPrice(decimal Price, string Source);
