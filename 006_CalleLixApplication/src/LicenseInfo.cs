using CalleLix.Licensing;

namespace CalleLix.Application;

/// <summary>Ekranların ihtiyacı olan lisans özeti.</summary>
public sealed record LicenseInfo
{
    public LicenseStatus Status { get; init; }
    /// <summary>
    /// Default text for a summary built without license data.
    /// </summary>
    public string Message { get; init; } = "Bu bilgisayarda etkin lisans yok.";
    public string DeviceId { get; init; } = "";
    public string? LicenseNo { get; init; }
    public string? CustomerName { get; init; }
    public string? TypeName { get; init; }
    public DateTimeOffset? ValidFrom { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public int? DaysLeft { get; init; }
    /// <summary>
    /// Empty rather than null, so Has and WhyNot can call Contains without a null check.
    /// </summary>
    public string[] Modules { get; init; } = [];
    public int MaxDevices { get; init; }
    /// <summary>
    /// Defaults to one branch, while MaxDevices defaults to zero.
    /// </summary>
    public int MaxBranches { get; init; } = 1;
    public bool IsTrial { get; init; }
    public bool IsTestLicense { get; init; }
    public bool ClockRollbackSuspected { get; init; }

    /// <summary>Lisansı imzalayan anahtarın kimliği.</summary>
    public string? KeyId { get; init; }

    /// <summary>Dönemi bitmiş modüller.</summary>
    public string[] ExpiredModules { get; init; } = [];

    /// <summary>Lisansın sıra numarası.</summary>
    public long Revision { get; init; }

    /// <summary>Lisansın düzenlendiği an.</summary>
    public DateTimeOffset? IssuedAt { get; init; }

    /// <summary>Cihaz bağı yöntemi.</summary>
    public string DeviceSecurity { get; init; } = "Yalnızca Windows kimliği (v1)";

    public bool ReactivationRequired { get; init; }

    public DateTimeOffset? ReactivationDeadline { get; init; }

    /// <summary>Lisansın bağlı olduğu donanımın özeti.</summary>
    public string HardwareSummary { get; init; } = "";

    /// <summary>
    /// Only Valid (trial licences included) counts as usable; any other status locks every module,
    /// "staff" included.
    /// </summary>
    public bool HasUsableLicense => Status is LicenseStatus.Valid;

    /// <summary>Modül kullanılamıyorsa nedenini söyler; kullanılabiliyorsa null.</summary>
    public string? WhyNot(string module) => Has(module) ? null
        : !HasUsableLicense
            ? "Bu bilgisayarda geçerli lisans yok."
            : !ExpiredModules.Contains(module)
                ? $"“{LicenseModules.Name(module)}” lisansınıza dahil değil. Eklemek için Quadano'i arayın ({"0500 000 00 00"}); size yeni lisans dosyası gönderilir."
                : $"“{LicenseModules.Name(module)}” özelliğinin süresi doldu. Yenilemek için Quadano ile iletişime geçin ({"0500 000 00 00"}).";

    /// <summary>
    /// "staff" passes whenever the license is usable, even if Modules omits it; every other module
    /// must be listed.
    /// </summary>
    public bool Has(string module) => HasUsableLicense &&
        (module == "staff" || Modules.Contains(module));
}
