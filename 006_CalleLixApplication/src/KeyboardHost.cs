namespace CalleLix.Application;

public enum KeyboardKind { Auto, Touch, Classic }
/// <summary>
/// AlreadyOpen separates a request that changed nothing from a fresh open.
/// </summary>
public enum KeyboardAction { Opened, AlreadyOpen, Closed, Failed }

/// <summary>Platform-bağımsız sanal klavye sözleşmesi — UI katmanı tarafından
/// uygulanır, Application hiçbir platform API'sine dokunmaz.</summary>
public interface IKeyboardHost
{
    bool TouchVisible();

    /// <summary>Dokunmatik klavyeyi aç (zaten açıksa noop).</summary>
    bool TryShowTouch();

    void HideTouch();

    /// <summary>
    /// Visible does not mean owned. A Classic keyboard started outside the app shows here, yet
    /// CloseOwnedClassic leaves it open.
    /// </summary>
    bool ClassicVisible();

    /// <summary>Şu an uygulamanın SAHİBİ olduğu bir Klasik klavye var mı.</summary>
    bool ClassicOwned();

    /// <summary>osk.exe'yi başlat; dışarıdan zaten açıksa SAHİPLENME.</summary>
    bool TryStartClassic();

    /// <summary>Görünen Klasik klavyeyi öne getir.</summary>
    void BringClassicToFront();

    /// <summary>Yalnızca bu uygulamanın açtığı Klasik klavyeyi kapat.</summary>
    void CloseOwnedClassic();
}
