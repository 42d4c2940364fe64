/*
 * Groups a sale, its user, settings, discount flag and a Guid-keyed product map.
 */
using System;
using System.Collections.Generic;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Infrastructure.Services;

public sealed record ComposedSale(
    Sale Sale,
    AppUser User,
    PosSettings Settings,
    bool HasDiscount
)
{
    /// <summary>
    /// Starts empty; init blocks reassignment, but entries can still be added.
    /// </summary>
    public Dictionary<Guid, Product> Tracked { get; init; } =
        new();
}
