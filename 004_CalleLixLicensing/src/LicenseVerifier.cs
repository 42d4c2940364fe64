namespace CalleLix.Licensing;

/// <summary>Doğrulama sonucu. Başarıda <see cref="Document"/> dolu gelir.</summary>
public sealed record VerifyResult(VerifyStatus Status, LicenseDocument? Document, string Message)
{
    /// <summary>
    /// Only Ok succeeds. Every other status, including Expired, is a failure.
    /// </summary>
    public bool IsOk => Status == VerifyStatus.Ok;
}
