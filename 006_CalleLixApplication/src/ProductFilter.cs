/*
 * Immutable product query criteria; every parameter is optional, and Take defaults to 500.
 */
namespace CalleLix.Application;

public sealed record ProductFilter(string? Text = null, Guid? CategoryId = null, bool IncludeInactive = false,
    bool QuickSaleOnly = false, bool FavoritesOnly = false, int Take = 500);
