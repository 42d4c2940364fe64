using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Full chain of an individual serial number: supplier purchase -&gt; stock-in -&gt;
/// each sale (with dates and customer) -&gt; lifecycle/service events. The serial
/// number is the instance tracking pillar - this makes a unit traceable from
/// cradle to resale for warranty, return and customer-dispute purposes.
/// </summary>
public sealed record SerialTrace(
    Guid UnitId, string Serial, SerialStatus Status,
    Guid ProductId, string Product, string? Brand, string? Model, string? Barcode, string? StockCode,
    bool PurchaseKnown, Guid? SupplierId, string SupplierCode, string Supplier,
    string? PurchaseDocNo, Guid? PurchaseDocId, DateTime? PurchasedAt, decimal? PurchasePrice, string? PurchaseNote,
    bool Sold, string Customer, Guid? CustomerId, string? SaleDocNo, DateTime? SoldAt, decimal? SalePrice,
    string? SoldBy, string? Terminal,
    DateTime? WarrantyStart, DateTime? WarrantyEnd, string? WarrantyState,
    List<SerialTraceEvent> Events, List<SerialServiceRow> Services,
    string? ReplacesSerial, string? ReplacedBySerial);
