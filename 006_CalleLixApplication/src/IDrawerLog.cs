using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Çekmece açma denetimi — çekmeceyi açan her yol buraya yazar.
/// Başarısız açma da yazılır.</summary>
public interface IDrawerLog
{
    /// <summary>
    /// Failed opens go through here too, with ok false and the failure text in error.
    /// </summary>
    Task<DrawerOpenResult> LogAsync(string reason, bool ok, string? error, SessionUser by);
    Task<List<DrawerEventRow>> HistoryAsync(int take = 50);
}
