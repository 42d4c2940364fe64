/*
 * Holds the license content as an immutable record that LicenseVerifier builds from the payload
 * bytes and then checks. The verifier accepts it only when SchemaVersion is 1, ProductId is
 * "CalleLix", and KeyId and Environment match the envelope and the trusted key.
 */
namespace CalleLix.Licensing;

/// <summary>
/// Lisans içeriği.
/// </summary>
public sealed record LicenseDocument
{
    public int SchemaVersion { get; init; } = 1;
    public Guid LicenseId { get; init; }
    public string LicenseNo { get; init; } = "";

    public Guid CustomerId { get; init; }
    public string CustomerName { get; init; } = "";

    public string ProductId { get; init; } = "CalleLix";

    /// <summary>
    /// LicenseEvaluator compares this with the running device's id, ignoring case, and returns
    /// DeviceMismatch before any date check.
    /// </summary>
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public Guid? ActivationRequestId { get; init; }

    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ValidFrom { get; init; }
    /// <summary>
    /// Null means no end date, and the evaluator then reports Valid with no day count.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public LicenseType LicenseType { get; init; }

    public int MaxDevices { get; init; } = 1;

    public string[] Modules { get; init; } = Array.Empty<string>();

    public string Environment { get; init; } = "prod";
    public string KeyId { get; init; } = "";

    public int MaxBranches { get; init; } = 1;

    public bool Trial { get; init; }

    public long Revision { get; init; }

    public Dictionary<string, DateTimeOffset> ModuleUntil { get; init; }

    public DeviceBinding? Binding { get; init; }
}
