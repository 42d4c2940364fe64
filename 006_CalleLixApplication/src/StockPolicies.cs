namespace CalleLix.Application;

/// <summary>Yetersiz stok satış politikası sabitleri.</summary>
public static class StockPolicies
{
    /// <summary>
    /// Normalize matches these exactly and case-sensitively, so "Allow" or " allow" becomes
    /// approve.
    /// </summary>
    public const string Allow = "allow";
    /// <summary>
    /// Fallback for null and every unrecognised value.
    /// </summary>
    public const string Approve = "approve";
    public const string Block = "block";

    /// <summary>Örtük 'approve' ile kaydedilmiş satırın liste belirtecidir.</summary>
    public const string ApprovalMarker = "yetkili onayı gerekli";

    /// <summary>Bilinmeyen/null değer 'approve' olarak normalize edilir.</summary>
    public static string Normalize(string? s) => s is Allow or Block ? s : Approve;
}
