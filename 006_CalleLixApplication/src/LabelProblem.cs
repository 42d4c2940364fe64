using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Yazdırmadan önce uyarı listesi. <see cref="Blocking"/> olanlar onaysız basmaya izin vermez — okunmayan
/// bir barkod stoğu sessizce bozan bir POS'un en pahalı hatası.
/// </summary>
public sealed record LabelProblem(Guid? ElementId, bool Blocking, string Message);
