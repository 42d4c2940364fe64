namespace CalleLix.Domain;

/// <summary>
/// Satırı yazan terminale (kasaya) bağlanan kayıtlar.
/// </summary>
public interface IHasTerminal
{
    /// <summary>
    /// Nullable, so a row written without a known terminal keeps null here.
    /// </summary>
    Guid? TerminalId { get; set; }
}

public enum PaymentMethod
{
    Cash = 1,
    /// <summary>
    /// Manual card entry matches CheckoutMode.Standard; the integrated card method pairs with
    /// IntegratedFiscal.
    /// </summary>
    CardExternalManual = 2,
    CardIntegrated = 3,
    Account = 4,
    Bank = 5,
}
public enum SaleStatus
{
    Draft = 0,
    Completed = 1,
    Cancelled = 2,
    /// <summary>
    /// Ödeme/mali fiş sonucu bekleniyor.
    /// </summary>
    FiscalPending = 3,
}
/// <summary>
/// Serbest özel alan türü.
/// </summary>
public enum CustomFieldType { Text = 1, Number = 2, Date = 3, YesNo = 4, Choice = 5 }
/// <summary>
/// Stok hareketi türü. Değerler DB'ye tamsayı olarak yazılır; mevcut numaralar değişmemeli.
/// </summary>
public enum StockMovementType
{
    Opening = 1,
    StockIn = 2,
    StockOut = 3,
    Sale = 4,                  // Normal satış
    SaleCancel = 5,            // Satışın iptali
    Adjustment = 6,            // Stok sayım düzeltmesi (fark miktarı)
    /// <summary>
    /// Adjustment records the difference and Count the absolute result: with stock at 10 and 8
    /// counted, that gives Adjustment -2 or Count 8.
    /// </summary>
    Count = 7,                 // Dönemsel sayım (mutlak sayım sonucu)
    Return = 8,                // İade giriş
    TransferOut = 9,           // Şubeler arası transfer çıkışı
    TransferIn = 10,           // Şubeler arası transfer girişi
    PurchaseIn = 11,           // Mal alım stok giriş
    PurchaseReturnOut = 12,    // Mal alım iadesi stok çıkışı
    DocSaleOut = 13,           // Satış belgesi stok çıkışı
    DocSaleReturnIn = 14,      // Satış iadesi stok geri alma
    ServiceOut = 15,           // Servise gönderilen ürünün stok çıkışı
    ServiceBack = 16,          // Servisten dönüş stok geri alma
    Waste = 17,                // Fire stok çıkışı
    Damage = 18,               // Hasar stok çıkışı
    DocumentCancelled = 19,    // Onaylı alış/satış belgesi iptalinde stok geri alma (iki yön)
}
/// <summary>
/// Ürün birimi.
/// </summary>
public enum UnitType
{
    Piece = 1,
    Kilogram = 2,
    Gram = 3,
    Litre = 4,
}
/// <summary>
/// Tartılı satırda ağırlığın kaynağı. Değerler DB'ye tamsayı olarak yazılır; numaralar sabit kalmalı.
/// </summary>
public enum WeighSource
{
    /// <summary>
    /// None is 0, so lines that were never weighed default to it.
    /// </summary>
    None = 0,
    ScaleLabel = 1,
    LiveScale = 2,
    Simulator = 3,
    /// <summary>Elle girilen ağırlık.</summary>
    Manual = 4,
}
public enum PrintJobKind
{
    InfoReceipt = 1,
    TestPage = 2,
    ShiftReport = 3,
    DayEnd = 4,                // Gün sonu raporu şeridi
}
public enum PrintJobStatus
{
    /// <summary>
    /// Pending is 0, so new print jobs start as Pending.
    /// </summary>
    Pending = 0,
    Printed = 1,
    Failed = 2,
}
public enum Role
{
    Cashier = 1,
    Manager = 2,
    Owner = 3,
}
public enum ScaleValueKind
{
    Weight = 1,
    Price = 2,
    Quantity = 3,
}
