using System;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Filter for the document list (all optional).</summary>
public sealed record TradeDocFilter(
    TradeDocKind? Kind = null,
    Guid? AccountId = null,
    DateTime? FromUtc = null,
    DateTime? ToUtc = null,
    string? Text = null,
    TradeDocStatus? Status = null,
    bool OnlyOpen = false,
    int Skip = 0,
    int Take = 200);
