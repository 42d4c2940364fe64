using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Yönetici Hub'ının "Personel" bölümü için liste öğesi.
/// Application <see cref="StaffRow"/>'undan projekte edilir; rozet metinleri
/// türetilmiş özellikler olarak buraya taşınır, modelin kendisi temiz kalır.
/// </summary>
public sealed class StaffListItem
{
    /// <summary>
    /// All texts are derived from Row on each read. Showing a changed row needs a new item.
    /// </summary>
    public StaffListItem(StaffRow r) => Row = r;

    public StaffRow Row { get; }
    public string Name => Row.DisplayName;
    public string Initials => RoleText.Initials(Row.DisplayName);
    /// <summary>
    /// Badges are joined with " · ". A row with a PIN and custom permissions reads "role · username
    /// · PIN · özel yetki".
    /// </summary>
    public string Sub => RoleText.Of(Row.Role) + " · " + Row.Username
        + (Row.HasPin ? " · PIN" : "")
        + (Row.CustomPermissions ? " · özel yetki" : "");

    /// <summary>Personel pasif mi.</summary>
    public bool Inactive => !Row.IsActive;

    /// <summary>"Son giriş 12.05.2026 14:30" / "Henüz giriş yapmadı".</summary>
    public string LastLogin => Row.LastLoginAt is { } last
        ? "Son giriş " + DateTime.SpecifyKind(last, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : "Henüz giriş yapmadı";
}

/// <summary>Yetki düzenleme diyaloğunda tek bir izin checkbox'ı.</summary>
public sealed partial class PermCheck : ObservableObject
{
    /// <summary>
    /// Permission and Label stay fixed. Only IsChecked changes and notifies its checkbox.
    /// </summary>
    public PermCheck(CalleLix.Application.Permission p, string label)
    {
        Permission = p;
        Label = label;
    }

    public CalleLix.Application.Permission Permission { get; }
    public string Label { get; }

    [ObservableProperty] private bool isChecked;
}
