/*
 * Declares serial-number tracking: stocking units in, picking available units, resolving scans,
 * service moves, scrapping, exchanges and warranty reporting. ISerialTraceService traces a
 * serial's history and corrects where a unit was bought; IServiceCaseService opens repair cases,
 * changes their status, ships them to suppliers and records returns or replacements. The two enums
 * name the service actions and warranty states used by these contracts.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public enum ServiceAction { Note, SendToService, ReturnFromService }

public enum WarrantyState { NotTracked, NotSold, Active, Expired, Ended }

/// <summary>Seri numaralı ürünler, garanti ve değişim.</summary>
public interface ISerialService
{
    Task<int> StockInAsync(Guid productId, IReadOnlyList<string> serials, string? note, SessionUser by);
    Task<List<SerialPick>> AvailableAsync(Guid productId);
    /// <summary>
    /// Resolves one scanned code into the product, the unit picked and a message.
    /// </summary>
    Task<(Product Product, SerialPick Pick, string? Message)> ResolveScanAsync(string code);
    Task<List<SerialInfo>> FindAsync(string text);
    Task<SerialInfo?> GetAsync(Guid id);
    Task<List<SerialListRow>> ListAsync(Guid? productId, SerialStatus? status, int take = 500);
    Task ServiceAsync(Guid id, ServiceAction action, string note, SessionUser by);
    /// <summary>
    /// The delivery date is passed as a local date, unlike the UTC values used elsewhere.
    /// </summary>
    Task SetDeliveryDateAsync(Guid id, DateTime deliveredLocalDate, SessionUser by);
    Task ScrapAsync(Guid id, string reason, SessionUser by);
    Task<string> ExchangeAsync(Guid soldUnitId, Guid newUnitId, string reason, bool restartWarranty, SessionUser by);
    Task<ReportTable> WarrantyReportAsync(bool onlyActive);
}

public interface ISerialTraceService
{
    Task<List<SerialTrace>> TraceAsync(string serial);
    /// <summary>
    /// The purchase date and price are optional; the note is not.
    /// </summary>
    Task CorrectPurchaseSourceAsync(Guid unitId, Guid supplierId, DateTime? purchasedAtLocal,
        decimal? price, string note, SessionUser by);
}

/// <summary>Servis kayıtları ve tedarikçiye gönderimler.</summary>
public interface IServiceCaseService
{
    Task<ServiceCase> OpenAsync(ServiceIntake intake, SessionUser by);
    Task ChangeStatusAsync(Guid caseId, ServiceStatus status, string? note, SessionUser by);
    /// <summary>
    /// One shipment carries any number of case ids to a single supplier; carrier and tracking
    /// number are optional.
    /// </summary>
    Task<SupplierShipment> ShipAsync(Guid supplierId, IReadOnlyList<Guid> caseIds, string? carrier,
        string? trackingNo, SessionUser by);
    Task ShipmentReturnAsync(Guid shipmentId, Guid caseId, string result, SessionUser by);
    Task<string> ReplaceAsync(Guid caseId, Guid newUnitId, string? note, SessionUser by);
    Task<List<ServiceCaseRow>> ListAsync(bool onlyOpen, string? text = null);
    Task<ServiceCase?> GetAsync(Guid id);
    Task<List<ShipmentRow>> ShipmentsAsync();
}
