using CalleLix.Infrastructure.Licensing;

namespace CalleLix.Desktop.Services;

/// <summary>
/// El ile güncelleme denetiminin sonucu: durum, varsa ileti ve sunulan güncelleme.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string? Message,
    UpdateOffer? Offer);
