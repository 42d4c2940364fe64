namespace CalleLix.Domain;

/// <summary>
/// Cari hesap türü (Müşteri / Tedarikçi). Aynı hesap hem müşteri hem
/// tedarikçi olabilir (Both).
/// </summary>
public enum AccountType { Customer = 1, Supplier = 2, Both = 3 }

/// <summary>
/// Cari hesap hareketi türü. Değerler DB'ye tamsayı olarak yazılır;
/// mevcut numaralar değişmemeli.
/// </summary>
public enum AccountTxType
{
    /// <summary>
    /// New kinds take the next free number, 12, so stored integers keep their meaning.
    /// </summary>
    Opening = 1,
    Sale = 2,
    Collection = 3,
    Refund = 4,
    Adjustment = 5,
    Reversal = 6,
    Purchase = 7,
    SupplierPayment = 8,
    PurchaseReturn = 9,
    SaleDocument = 10,
    SaleDocumentReturn = 11,
}

/// <summary>
/// Cari hesap (müşteri / tedarikçi). Bakiye, <see cref="AccountTransaction"/> satırlarından hesaplanır.
/// </summary>
public class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
    public string SearchKey { get; set; } = "";
    public bool HasCreditLimit { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>Vade (gün); 0 = vade yok.</summary>
    public int DueDays { get; set; }
    public AccountType Type { get; set; } = AccountType.Customer;
    public string? TaxOffice { get; set; }
    public string? TaxNo { get; set; }
    public string? Notes { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    /// <summary>Yetkili kişi (ön muhasebe).</summary>
    public string? ContactPerson { get; set; }
}
