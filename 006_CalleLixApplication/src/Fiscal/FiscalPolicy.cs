using CalleLix.Domain;

namespace CalleLix.Application.Fiscal;

/// <summary>
/// Mali cihaz (Hugin/Pavo/inPOS ve benzerleri) politikası. CalleLix mali
/// fiş düzenlemez. Mali cihaz entegrasyonları ertelendi: yalnızca deneme
/// modu açıkken kullanılabilir; aksi halde ayarlardaki mali cihaz bayrağı
/// Apply ile kapatılır.
/// </summary>
public static class FiscalPolicy
{
    /// <summary>Mali cihaz entegrasyonları ertelendi.</summary>
    public const bool Deferred = true;

    /// <summary>
    /// This lives only for the session and is never persisted, so it resets on restart.
    /// </summary>
    private static bool _dev;

    /// <summary>Deneme modu aktifken mali cihaz yönetimi gösterilir.
    /// Kalıcı değil; oturum boyu. Yalnızca QA derlemesinde açılabilir.</summary>
    public static bool DeveloperMode
    {
        // In a non-QA build this always reads false, even if the field was set earlier.
        get => BuildMode.QaEnabled && _dev;
        // The value is stored only in a QA build. Otherwise it is always cleared.
        set => _dev = value && BuildMode.QaEnabled;
    }

    /// <summary>Mali cihaz entegrasyonlarının ertelendiğine dair kullanıcı bildirimi.</summary>
    public const string Notice =
        "Yazarkasa POS entegrasyonları (Hugin, Pavo, inPOS ve diğer yeni nesil ödeme kaydedici cihazlar) ileri bir geliştirme dönemine ertelenmiştir ve bu sürümde kullanıma sunulmamaktadır. CalleLix mali fiş düzenlemez ve bir yazarkasa POS cihazının yerine geçmez. Mali cihaz kullanımı zorunlu olan işletmelerde mali fişi yazarkasanızdan ayrıca düzenleyin.";

    /// <summary>Mali cihaz düzenini kullanıcıya göstermeli miyiz?</summary>
    public static bool IsAvailable(bool developerMode) => developerMode;

    public static bool Available => IsAvailable(DeveloperMode);

    /// <summary>Ayardaki bayrağı etkin politikaya uydur (değiştirmez).</summary>
    public static PosSettings Apply(PosSettings s, bool developerMode) =>
        s.FiscalEnabled && !IsAvailable(developerMode)
            ? s with { FiscalEnabled = false }
            : s;

    /// <summary>
    /// This uses the current session mode. Apply only ever clears FiscalEnabled and never sets it.
    /// When nothing changes, it returns the same instance.
    /// </summary>
    public static PosSettings Apply(PosSettings s) => Apply(s, DeveloperMode);
}
