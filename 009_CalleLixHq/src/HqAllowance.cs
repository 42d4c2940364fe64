using CalleLix.Application;
using CalleLix.Hq;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Licensing;

namespace CalleLix.Hq;

/// <summary>Genel merkezin şube lisansı hakkıyla ilişkili durumu (Fail-Safe: lisans yoksa yeni şube kaydolmaz).</summary>
public sealed record HqAllowance(bool Licensed, int MaxBranches, string Message)
{
    public static HqAllowance Unlimited { get; } = new(true, int.MaxValue, "Sınırsız");
    /// <summary>Lisans denetimi yapılandırılmamış ⇒ yeni şube kaydolmaz.</summary>
    public static HqAllowance NotConfigured { get; } = new(false, 0, "Genel merkezde lisans denetimi yapılandırılmamış; yeni şube kaydedilemez.");

    /// <summary>Etkinleştirilmiş lisanstan yeni şube hakkı üretir.</summary>
    public static HqAllowance FromLicense(LicenseInfo i)
    {
        // Any non-active status blocks new branches, whatever modules or limit the licence lists.
        if (i.Status != LicenseStatus.Valid)
            return new(false, 0, $"Genel merkezde geçerli lisans yok: {i.Message}");
        // Without the module the licence still counts as valid, but it allows only a single
        // branch.
        if (!i.Modules.Contains("multi-branch"))
            return new(true, 1, $"Lisans {i.LicenseNo}: Çok Şube (Genel Merkez) modülü yok; yalnızca 1 şube kaydedilebilir.");
        // A multi-branch licence allows at least one branch: MaxBranches 0 or -2 gives 1, and 5
        // gives 5.
        var max = Math.Max(1, i.MaxBranches);
        return new(true, max, $"Lisans {i.LicenseNo}: {max} şube hakkı");
    }
}
