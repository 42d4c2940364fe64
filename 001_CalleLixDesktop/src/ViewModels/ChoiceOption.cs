namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Seçenek listesinin bir öğesi: değer ve gösterim metni.
/// </summary>
public sealed record ChoiceOption(int Value, string Label);
