using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Ürün ekranı / depo transferi vb. tarafından basım isteğine verilecek kalem.</summary>
public sealed record LabelPrintLine(Guid ProductId, string ProductName, int Copies);

/// <summary>Bir ürünün basılacak etiket değerleri (etiket şablonunun eleman yollarıyla eşleşir).</summary>
public sealed record LabelProductRow(Product Product, decimal? Discounted, string? Lot = null, DateTime? Expiry = null);
