namespace CalleLix.Application;

/// <summary>Stoklu bir ürün için satışta seçilebilen seri; StockInAt stoğa giriş zamanıdır.</summary>
public sealed record SerialPick(Guid Id, string Serial, DateTime StockInAt);
