namespace CalleLix.Application;

/// <summary>
/// Ok is true for Opened, Closed and AlreadyOpen, and false only for Failed; on failure Which is
/// empty and Message holds the text to show the cashier.
/// </summary>
public sealed record KeyboardResult(KeyboardAction Action, string Which, string Message)
{
    public bool Ok => Action is not KeyboardAction.Failed;
}

public sealed class KeyboardLauncher
{
    private readonly IKeyboardHost _host;

    // Açma akışı (ekran klavyesi yok).
    public const string NotFound =
        "Ekran klavyesi bu bilgisayarda açılamadı. Windows Ayarlar > Erişilebilirlik > Klavye > \"Ekran " +
        "klavyesi\" seçeneğinin kullanılabildiğini denetleyin; sorun sürerse CalleLix Ayarlar > Kasa " +
        "bölümünde klavye türünü \"Klasik ekran klavyesi\" yapın.";

    public const string TouchNotShown =
        "Windows dokunmatik klavyesi görüntülenemedi. Fiziksel klavye bağlıyken Windows dokunmatik " +
        "klavyeyi göstermeyebilir (Windows Ayarlar > Zaman ve dil > Yazma > Dokunmatik klavye > " +
        "\"Her zaman göster\"). CalleLix Ayarlar > Kasa bölümünde klavye türünü \"Otomatik\" veya " +
        "\"Klasik ekran klavyesi\" seçerek klasik klavyeyi kullanabilirsiniz.";

    public KeyboardLauncher(IKeyboardHost host) => _host = host;

    /// <summary>Bu oturumda dokunmatik klavye açılmadı; Auto artık klasik klavyeyi açar.</summary>
    public bool TouchUnavailable { get; private set; }

    /// <summary>Ekran klavyesi şu anda açık mı?</summary>
    public bool IsOpen => _host.TouchVisible() || _host.ClassicVisible();

    /// <summary>F8: ekran klavyesi AÇIKSA kapatır, KAPALIYSA açar. Kararı gösterim durumu verir.</summary>
    public KeyboardResult Toggle(KeyboardKind kind)
    {
        // The touch keyboard is checked first. A classic keyboard is closed only if this instance
        // owns it; an osk started by anything else falls through to Open, which reports
        // AlreadyOpen and brings it to the front.
        if (_host.TouchVisible())
        {
            _host.HideTouch();
            return new KeyboardResult(KeyboardAction.Closed, "touch", "Ekran klavyesi kapatıldı.");
        }
        if (_host.ClassicVisible() && _host.ClassicOwned())
        {
            _host.CloseOwnedClassic();
            return new KeyboardResult(KeyboardAction.Closed, "classic", "Ekran klavyesi kapatıldı.");
        }
        // Açık değil (ya da ekranda başka bir uygulamanın osk'ı var: açan o değil, sahiplik şartı):
        // aç.
        return Open(kind);
    }

    /// <summary>Açık değilse açar. Auto: dokunmatik klavye bu oturumda başarısız olmadıysa önce o
    /// denenir; TryShowTouch gösterimin somut sonucudur.</summary>
    public KeyboardResult Open(KeyboardKind kind)
    {
        if (_host.TouchVisible())
            return new KeyboardResult(KeyboardAction.AlreadyOpen, "touch", "Ekran klavyesi zaten açık.");
        if (_host.ClassicVisible())
        {
            _host.BringClassicToFront();
            return new KeyboardResult(KeyboardAction.AlreadyOpen, "classic", "Ekran klavyesi zaten açık.");
        }

        // With Touch chosen, a failed touch keyboard returns TouchNotShown and the classic one is
        // never tried. With Auto, touch is tried only until it has failed once.
        if (kind is KeyboardKind.Touch || (kind is KeyboardKind.Auto && !TouchUnavailable))
        {
            if (_host.TryShowTouch())
                return new KeyboardResult(KeyboardAction.Opened, "touch", "Windows dokunmatik klavyesi açıldı.");
            if (kind is KeyboardKind.Touch)
                return new KeyboardResult(KeyboardAction.Failed, "", TouchNotShown);
            // This is set only on the Auto path and is never cleared here, so it lasts for the
            // life of this instance.
            TouchUnavailable = true; // aynı oturumda bir daha deneme
        }

        if (!_host.TryStartClassic())
            return new KeyboardResult(KeyboardAction.Failed, "", NotFound);
        return new KeyboardResult(KeyboardAction.Opened, "classic", "Ekran klavyesi (osk) açıldı.");
    }

    /// <summary>Yalnızca bu uygulamanın başlattığı klasik klavyeyi kapatır; kullanıcının kendi
    /// masaüstündeki osk.exe'sine DOKUNULMAZ.</summary>
    public void Shutdown() => _host.CloseOwnedClassic();

    /// <summary>
    /// Case and surrounding spaces are ignored, and null, blank or unknown text gives Auto. For
    /// example, " Touch " parses to Touch, and KindKey turns that back into "touch".
    /// </summary>
    public static KeyboardKind ParseKind(string? s) => (s?.Trim().ToLowerInvariant()) switch
    {
        "touch"   => KeyboardKind.Touch,
        "classic" => KeyboardKind.Classic,
        _         => KeyboardKind.Auto
    };

    public static string KindKey(KeyboardKind k) => k switch
    {
        KeyboardKind.Touch   => "touch",
        KeyboardKind.Classic => "classic",
        _                    => "auto"
    };
}
