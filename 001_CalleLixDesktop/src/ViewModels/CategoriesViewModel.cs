/*
 * Keeps an editable list of categories in Items, backed by ICategoryService, and turns the add,
 * rename, move and activate/deactivate commands into service calls. Each command goes through
 * RunAsync. RunAsync needs Session to be set, awaits the service, reloads the whole list and
 * restores the selection by the id the command returns. It then writes the outcome into Status and
 * StatusError. A PosException from the service becomes an error status instead of a reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Kategori yönetimi: ad değiştir, sırası, pasife alma. Pasif kategorinin ürünleri silinmez;
/// satış ekranındaki kategori düğmelerinden kalkar, "Tümü" altında satılmaya devam eder.
/// </summary>
public sealed partial class CategoriesViewModel : ObservableObject
{
    private readonly ICategoryService _service;
    private readonly IDialogs _dialogs;

    [ObservableProperty] private CategoryRow? _selected;
    [ObservableProperty] private string _newName;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _statusError;

    public CategoriesViewModel(ICategoryService service, IDialogs dialogs)
    {
        _service = service;
        _dialogs = dialogs;
        Items = [];
        _newName = "";
        _status = "";
    }

    public SessionUser? Session { get; set; }

    public ObservableCollection<CategoryRow> Items { get; }

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// With no selection the deactivate label is shown, so only a selected inactive row offers
    /// activation.
    /// </summary>
    public string ToggleText => Selected is null or { IsActive: true } ? "Pasife al" : "Etkinleştir";

    partial void OnSelectedChanged(CategoryRow? value)
    {
        // Both properties are computed from Selected, so the view only sees their new values when
        // they are raised here.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ToggleText));
    }

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync() => await ReloadAsync(Selected?.Id);

    private async Task ReloadAsync(Guid? keep)
    {
        var rows = await _service.ListAsync();
        Items.Clear();
        foreach (var c in rows) Items.Add(c);
        // Restores the previous selection by id; when that id is gone or keep is null, nothing is
        // selected.
        Selected = Items.FirstOrDefault(c => c.Id == keep);
    }

    private async Task RunAsync(Func<SessionUser, Task<(Guid?, string)>> action)
    {
        var user = Session;
        // Without a logged-in user the command silently does nothing.
        if (user is null) return;
        try
        {
            // The action returns the row to select after the reload and the status text;
            // exceptions other than PosException propagate to the caller.
            var (keep, msg) = await action(user);
            await ReloadAsync(keep);
            Say(msg);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private Task AddAsync() => RunAsync(async u =>
    {
        var name = NewName.Trim();
        var id = await _service.SaveAsync(null, name, u);
        // The input box is cleared only after SaveAsync succeeds, so a rejected name stays
        // editable.
        NewName = "";
        return (id, $"“{name}” kategorisi eklendi.");
    });

    [RelayCommand]
    private async Task RenameAsync()
    {
        if (Selected is not { } c) return;
        var name = _dialogs.Prompt("Kategori adını değiştir", "Yeni ad:", c.Name);
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == c.Name) return;
        await RunAsync(async u =>
        {
            // The untrimmed prompt text goes to the service; only the comparison above and the
            // message trim it.
            await _service.SaveAsync(c.Id, name, u);
            return (c.Id, $"“{c.Name}” → “{name.Trim()}”");
        });
    }

    [RelayCommand]
    private async Task MoveAsync(string direction)
    {
        if (Selected is not { } c) return;
        await RunAsync(async u =>
        {
            // Any direction other than "up" moves by +1, and the empty message clears the status
            // line.
            await _service.MoveAsync(c.Id, direction == "up" ? -1 : 1, u);
            return (c.Id, "");
        });
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        if (Selected is not { } c) return;
        // Confirmation is asked only when deactivating a category that still has products.
        if (c.IsActive && c.ProductCount > 0
            && !_dialogs.Confirm("Kategori pasife alınsın mı?",
                $"“{c.Name}” kategorisinde {c.ProductCount} ürün var. Kategori satış ekranındaki kategori düğmelerinden kalkar; ürünler silinmez ve “Tümü” altında, arama ve barkodla satılmaya devam eder."))
            return;
        await RunAsync(async u =>
        {
            await _service.SetActiveAsync(c.Id, !c.IsActive, u);
            // c is the row captured before the call, so IsActive holds the old state: true here
            // means the category was just deactivated.
            return (c.Id, c.IsActive ? $"“{c.Name}” pasife alındı." : $"“{c.Name}” etkinleştirildi.");
        });
    }
}
