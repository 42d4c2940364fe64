namespace CalleLix.Desktop.ViewModels;

/// <summary>Personel formundaki departman/görev seçeneği.</summary>
public sealed record StaffOption(Guid Value, string Label);
