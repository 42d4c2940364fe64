using CalleLix.Domain;

namespace CalleLix.Application;

public enum ConnectionAlert { None, Lost, Back }

/// <summary>Para çekmecesini açma ve çekmece geçmişi.</summary>
public interface ICashDrawerService
{
    Task<DrawerOpenResult> OpenAsync(string reason, SessionUser by, bool manual,
                                     CancellationToken ct = default);
    Task<List<DrawerEventRow>> HistoryAsync(int take = 50);
}

public interface IHardwareDeviceCatalog
{
}

public enum PrintOutcome
{
    Printed,
    Skipped,        // işletme tercihi (fiş basımı kapalı vb.) — sessizce no-op
    NotConfigured,   // yazıcı bağlı değil/tanımsız — sessizce no-op
    TestMode,        // bilinçli test modu
    Failed,          // gerçek donanım denedi ama başarısız — operatöre gösterilmeli, satış algısı etkilemez
    Unexpected       // beklenmeyen istisna — yutuldu, asla fırlamaz
}

public enum BarcodeKind { Ean13, Ean8, Code128, Qr, Auto }

/// <summary>QA derlemesinde (QUADANO_QA) açık, aksi halde kapalı.</summary>
public static class BuildMode
{
    public static readonly bool QaEnabled =
#if QUADANO_QA
        true;
#else
        false;
#endif
}

public enum DeviceKind
{
    ReceiptPrinter,
    CashDrawer,
    BarcodeScanner,
    Scale,
    FiscalPos,        // ÖKC
    CustomerDisplay,
    PaymentTerminal
}

public enum DeviceState { Disabled, NotConfigured, Configured, TestPassed, TestFailed, NotSupported }

public enum DriverState { DocumentedDriver, LabelOnly, NotSupported, Simulator }

