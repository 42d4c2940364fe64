using CalleLix.Domain;
namespace CalleLix.Application;
/// <summary>Servis fişi giriş talebi (UI → çalışma zamanı port).</summary>
public sealed record ServiceIntake(string SerialOrCode, Guid? ProductId, Guid? CustomerAccountId,
    string? CustomerName, string? CustomerPhone, string Fault, string Condition, string Accessories);
/// <summary>Servis vakası liste satırı (ürünle birleşik).</summary>
public sealed record ServiceCaseRow(Guid Id, string No, DateTime ReceivedAt, string Product, string? Serial,
    string Customer, ServiceStatus Status, bool UnderWarranty, string Supplier, string? Shipment);
/// <summary>Sevkiyat liste satırı.</summary>
public sealed record ShipmentRow(Guid Id, string No, DateTime ShippedAt, string Supplier, string Carrier,
    string TrackingNo, ShipmentStatus Status, int Items, int Returned);
