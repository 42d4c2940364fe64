using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Ürünler ekranı. Liste ve kart ProductsViewModel'e bağlıdır; set, lot/SKT, ek alan, varyant ve
/// etiket pencereleri buradan açılır (servisler uygulama kapsayıcısından alınır).
/// </summary>
public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();

    private ProductsViewModel? Vm => DataContext as ProductsViewModel;
    private static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();
    private Window? Host => Window.GetWindow(this);

    /// <summary>Seçili (kaydedilmiş) ürünün güncel kaydı; yeni kartta null.</summary>
    private async Task<CalleLix.Domain.Product?> CurrentAsync()
    {
        if (Vm?.CurrentId is not { } id) return null;
        return await Get<ICatalogService>().GetProductAsync(id);
    }

    /// <summary>Pencere kapanınca liste ve kart yeniden okunur (stok, ad, set bilgisi değişmiş olabilir).</summary>
    private async Task RefreshAsync()
    {
        if (Vm is { } vm) await vm.LoadAsync();
    }

    private void OpenTools(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } m } b) { m.PlacementTarget = b; m.IsOpen = true; }
    }

    private async void OpenNewSet(object sender, RoutedEventArgs e)
    {
        new SetEditorWindow(Get<IBundleService>(), Get<ICatalogService>(), null, Vm?.Session?.Id) { Owner = Host }.ShowDialog();
        await RefreshAsync();
    }

    private async void OpenSet(object sender, RoutedEventArgs e)
    {
        if (await CurrentAsync() is not { } p) return;
        new SetEditorWindow(Get<IBundleService>(), Get<ICatalogService>(), p, Vm?.Session?.Id) { Owner = Host }.ShowDialog();
        await RefreshAsync();
    }

    private async void OpenLots(object sender, RoutedEventArgs e)
    {
        if (await CurrentAsync() is not { } p) return;
        new LotWindow(Get<ILotService>(), p, Vm?.Session?.Id) { Owner = Host }.ShowDialog();
        await RefreshAsync();
    }

    private async void OpenLotReport(object sender, RoutedEventArgs e)
    {
        new LotReportWindow(Get<ILotService>(), Vm?.Session?.Id) { Owner = Host }.ShowDialog();
        await RefreshAsync();
    }

    private async void OpenFields(object sender, RoutedEventArgs e)
    {
        if (await CurrentAsync() is not { } p) return;
        var profile = (await Get<ISettingsService>().GetAsync()).BusinessProfile;
        new CustomFieldsWindow(Get<ICustomFieldService>(), p, Vm?.Session?.Id, profile) { Owner = Host }.ShowDialog();
    }

    private async void OpenFieldDefs(object sender, RoutedEventArgs e)
    {
        var profile = (await Get<ISettingsService>().GetAsync()).BusinessProfile;
        new CustomFieldDefsWindow(Get<ICustomFieldService>(), Vm?.Session?.Id, profile) { Owner = Host }.ShowDialog();
    }

    private async void OpenVariantCreate(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var cats = await Get<ICatalogService>().GetCategoriesAsync();
        var w = new VariantCreateWindow(Get<IVariantService>(), cats, vm.SizeLabel, vm.Session?.Id) { Owner = Host };
        if (w.ShowDialog() != true || w.Result is not { } m) return;
        await RefreshAsync();
        // The new group opens in its matrix straight away, where barcodes and stock are set.
        ShowMatrix(m.GroupId);
    }

    private void OpenVariants(object sender, RoutedEventArgs e)
    {
        if (Vm?.VariantGroupId is { } g) ShowMatrix(g);
    }

    private async void ShowMatrix(Guid groupId)
    {
        if (Vm is not { } vm) return;
        var w = new VariantMatrixWindow(Get<IVariantService>(), groupId, vm.SizeLabel, vm.Session?.Id,
            Get<ILicenseGate>().HasModule("label-designer")) { Owner = Host };
        w.ShowDialog();
        await RefreshAsync();
        // Labels are printed after the modal matrix has closed (it cannot open a print dialog itself).
        if (w.PrintRequested.Count > 0) await ShowLabelPrintAsync(w.PrintRequested);
    }

    private async void OpenLabelPrint(object sender, RoutedEventArgs e)
    {
        if (Vm?.CurrentId is { } id) await ShowLabelPrintAsync([id]);
    }

    private async Task ShowLabelPrintAsync(IReadOnlyCollection<Guid> ids)
    {
        var company = (await Get<ISettingsService>().GetAsync()).BusinessName;
        new LabelPrintWindow(Get<ILabelService>(), Get<ICatalogService>(), Get<ILicenseGate>(), Get<IPrinterTransport>(),
            Vm?.Session, company, ids) { Owner = Host }.ShowDialog();
    }

    private async void OpenLabelDesigner(object sender, RoutedEventArgs e)
    {
        var company = (await Get<ISettingsService>().GetAsync()).BusinessName;
        new LabelDesignerWindow(Get<ILabelService>(), Get<ICatalogService>(), Get<ILicenseGate>(), Get<IPrinterTransport>(),
            Vm?.Session, company) { Owner = Host }.ShowDialog();
    }
}
