/*
 * Describes one release offered by the server, including its hash, signatures, release notes and
 * download location, and projects it into an UpdateManifest.
 */
using CalleLix.Application;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>Sunucunun sunduğu yeni yayın.</summary>
public sealed record UpdateOffer(
    string Version,
    string Build,
    string Channel,
    long Size,
    string Sha256,
    bool Signed,
    string Signature,
    string Features,
    string Fixes,
    string KnownIssues,
    string MinUpgradeFrom,
    bool RequiresManualSteps,
    string DownloadUrl,
    string? ReleaseId = null,
    string Product = "CalleLix",
    string? ManifestSignature = null,
    string? MinWindows = null)
{
    /// <summary>
    /// Built anew on each read. A missing ReleaseId becomes an empty string, and the final argument
    /// is always null.
    /// </summary>
    public UpdateManifest Manifest =>
        new(Product, Version, Channel, Sha256, Size, ReleaseId ?? "", ManifestSignature, MinUpgradeFrom, null);
}
