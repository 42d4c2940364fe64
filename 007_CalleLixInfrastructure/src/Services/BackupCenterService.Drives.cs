using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Services;

public sealed partial class BackupCenterService
{
    /// <summary>
    /// Yazılabilir, hazır sürücüler (sabit, çıkarılabilir, ağ). Kimlik Windows'ta birim seri
    /// numarasıdır, sürücü harfi değişse de aynı kalır; başka sistemlerde bağlama noktasıdır.
    /// A drive that cannot be read (not ready, no permission) is left out.
    /// </summary>
    private static IReadOnlyList<BackupTarget> DriveTargets()
    {
        var list = new List<BackupTarget>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                var kind = d.DriveType switch
                {
                    DriveType.Fixed => "Sabit disk",
                    DriveType.Removable => "Çıkarılabilir disk",
                    DriveType.Network => "Ağ sürücüsü",
                    _ => null,
                };
                if (kind == null || !d.IsReady || !seen.Add(d.Name)) continue;
                var label = d.VolumeLabel;
                list.Add(new BackupTarget(VolumeId(d.Name),
                    d.Name,
                    string.IsNullOrWhiteSpace(label) || label == d.Name ? d.Name : $"{label} ({d.Name.TrimEnd('\\', '/')})",
                    kind, d.DriveType == DriveType.Removable, d.AvailableFreeSpace, d.TotalSize));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return list;
    }

    /// <summary>
    /// Windows'ta birim seri numarası (8 onaltılık hane); okunamazsa ya da Windows dışında
    /// kök yolun kendisi.
    /// </summary>
    private static string VolumeId(string root)
    {
        if (OperatingSystem.IsWindows()
            && GetVolumeInformation(root, new StringBuilder(261), 261, out var serial, out _, out _, new StringBuilder(261), 261))
            return serial.ToString("X8");
        return root;
    }
}
