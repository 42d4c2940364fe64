namespace CalleLix.Application;

/// <summary>
/// Bir fişteki satış kalemi ile iadede tüketilen miktar/tutarın özeti.
/// <see cref="RefundableQty"/> satılan miktardan iade edilmiş miktarın düşülmesiyle bulunur;
/// seri numaralı kalemlerde <c>Serials</c> doludur.
/// </summary>
public sealed record RefundableLine(Guid SaleLineId, Guid ProductId,
    string Name, decimal SoldQty, decimal RefundedQty, decimal LineTotal, decimal RefundedAmount,
    IReadOnlyList<SerialPick>? Serials = null)
{
    /// <summary>
    /// A non-null but empty Serials list still marks the line as serial, because only null is
    /// checked.
    /// </summary>
    public bool IsSerial => Serials is not null;
    /// <summary>
    /// Example: 5 sold and 2 already refunded leaves 3 refundable.
    /// </summary>
    public decimal RefundableQty => SoldQty - RefundedQty;
}

/// <summary>Tek bir iade kalemi için istek — hangi satış kaleminden, ne kadar, stok iadesi
/// istenip istenmediği ve seri numaralı kalemlerde iade edilecek serilerin kimlikleri.</summary>
public sealed record RefundLineRequest(Guid SaleLineId, decimal Quantity, bool Restock,
    IReadOnlyList<Guid>? SerialIds = null);
