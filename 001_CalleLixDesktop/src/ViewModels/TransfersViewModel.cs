/*
 * Backs the inter-branch transfer screen: it lists transfers, builds outgoing ones and records
 * receipt of incoming ones. LoadAsync refills the transfer list and peer branches from the
 * services and restores the selection. Selecting a row fills ReceiveLines, and searching fills
 * SearchResults, from which AddLine builds NewLines. SendAsync and ReceiveAsync check the typed
 * quantities, call the transfer service, start a branch sync and reload. A PosException is shown
 * through Message and MessageError instead of being rethrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Formats one TransferRow for the list. For example, an outgoing row with TransferNo 12 shows No
/// as "Giden #12", and any status other than InTransit or Received falls through to the discrepancy
/// text.
/// </summary>
public sealed record TransferListItem(TransferRow Row)
{
    public string No => Row.Outgoing ? $"Giden #{Row.TransferNo}" : $"Gelen #{Row.TransferNo}";
    public string Branch => Row.OtherBranch;
    public string Date => Row.CreatedAt.ToString("dd.MM.yyyy HH:mm");
    public string State => Row.Status switch
    {
        TransferStatus.InTransit => Row.Outgoing ? "Yolda" : "Teslim bekliyor",
        TransferStatus.Received => "Teslim alındı",
        _ => "Teslim alındı (fark var)",
    };
    /// <summary>
    /// 0.### keeps up to three decimals and drops trailing zeros, so 3 lines totalling 2.50 read "3
    /// kalem · 2.5 birim", using the current culture's decimal separator.
    /// </summary>
    public string Summary => $"{Row.LineCount} kalem · {Row.TotalQuantity:0.###} birim";
    public bool Waiting => Row.CanReceive;
}

/// <summary>Yeni transfer için düzenlenebilir bir satır (ürün + miktar).</summary>
public sealed partial class TransferLineEdit : ObservableObject
{
    public TransferLineEdit(Product p) { Product = p; quantity = "1"; }

    public Product Product { get; }
    public string Name => Product.Name;
    public string StockText => $"Stok {Product.Stock:0.###}";
    [ObservableProperty] private string quantity;
}

/// <summary>Teslim alınan her satır için alınan miktar.</summary>
public sealed partial class ReceiveLineEdit : ObservableObject
{
    public ReceiveLineEdit(TransferLineRow l)
    {
        Line = l;
        // Received starts at the sent quantity for lines matched to a product in this branch, and
        // at zero otherwise.
        received = l.Matched ? l.Quantity.ToString("0.###") : "0";
    }

    public TransferLineRow Line { get; }
    public string Name => Line.ProductName + (Line.Matched ? "" : "  (bu şubede yok)");
    public string Sent => Line.Quantity.ToString("0.###");
    [ObservableProperty] private string received;
}

/// <summary>Şubeler arası transfer: bu şubeden gönder, gelenleri teslim al.</summary>
public sealed partial class TransfersViewModel : ObservableObject
{
    private readonly IStockTransferService _service;
    private readonly IBranchService _branch;
    private readonly ICatalogService _catalog;

    public TransfersViewModel(IStockTransferService service, IBranchService branch, ICatalogService catalog)
    {
        _service = service;
        _branch = branch;
        _catalog = catalog;
    }

    public SessionUser? Session { get; set; }
    public ObservableCollection<TransferListItem> Items { get; } = new();
    public ObservableCollection<BranchPeer> Peers { get; } = new();
    public ObservableCollection<TransferLineEdit> NewLines { get; } = new();
    public ObservableCollection<ReceiveLineEdit> ReceiveLines { get; } = new();

    /// <summary>Yeni transfer için aranan, seri numarası takibi olmayan ürünler.</summary>
    public ObservableCollection<Product> SearchResults { get; } = new();

    [ObservableProperty] private TransferListItem? selected;
    [ObservableProperty] private Guid? targetId;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private string receiveNote = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool messageError;
    [ObservableProperty] private bool enrolled;
    [ObservableProperty] private bool isEmpty;

    /// <summary>
    /// Rebuilding ReceiveLines discards any quantities typed for the previous selection. The
    /// computed properties below depend on Selected, so their change notices are raised here by
    /// hand.
    /// </summary>
    partial void OnSelectedChanged(TransferListItem? value)
    {
        ReceiveLines.Clear();
        ReceiveNote = "";
        if (value is not null)
            foreach (var l in value.Row.Lines) ReceiveLines.Add(new ReceiveLineEdit(l));
        foreach (var p in new[] { nameof(CanReceive), nameof(SelectedTitle), nameof(HasSelection) })
            OnPropertyChanged(p);
    }

    public bool CanReceive => (Selected?.Waiting ?? false) && CanEdit;
    public bool CanEdit => Session?.Can(Permission.StockChange) ?? false;
    public string SelectedTitle => Selected is null ? "" : $"{Selected.No} · {Selected.Branch} · {Selected.State}";
    public bool HasSelection => Selected is not null;

    private void Say(string s, bool err = false) { Message = s; MessageError = err; }

    public async Task LoadAsync()
    {
        // CanEdit reads Session, which raises no change notice of its own, so it is refreshed on
        // each load.
        OnPropertyChanged(nameof(CanEdit));
        try
        {
            var status = await _branch.GetAsync();
            Enrolled = status.Enrolled;

            // The selected row's Id is kept so the same transfer is selected again after the list
            // is rebuilt; assigning Selected also rebuilds its receive lines.
            var keep = Selected?.Row.Id;
            Items.Clear();
            foreach (var r in await _service.ListAsync()) Items.Add(new TransferListItem(r));
            IsEmpty = Items.Count == 0;

            Peers.Clear();
            foreach (var p in await _service.PeersAsync()) Peers.Add(p);
            // Fills the target only when none is chosen, so a user's pick survives reloads.
            TargetId ??= Peers.FirstOrDefault()?.Id;

            Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    partial void OnSearchChanged(string value) => _ = FindAsync(value);

    private async Task FindAsync(string q)
    {
        SearchResults.Clear();
        // A query with fewer than two non-blank characters leaves the results empty. At most 8
        // products are requested and serial-tracked ones are filtered out afterwards, so fewer
        // than 8 may show.
        if (q.Trim().Length < 2) return;
        var prods = await _catalog.GetProductsAsync(new ProductFilter(q, CategoryId: null,
            IncludeInactive: true, Take: 8));
        foreach (var p in prods.Where(p => !p.TrackSerial)) SearchResults.Add(p);
    }

    [RelayCommand]
    private void AddLine(Product p)
    {
        // Each product can appear only once per transfer; a duplicate is rejected with a message
        // instead of adding a second line.
        if (NewLines.Any(l => l.Product.Id == p.Id)) { Say($"“{p.Name}” zaten listede; miktarını değiştirin.", true); return; }
        NewLines.Add(new TransferLineEdit(p));
        // Clearing Search runs FindAsync again through OnSearchChanged, which empties the results.
        Search = "";
        Say("", false);
    }

    [RelayCommand]
    private void RemoveLine(TransferLineEdit l) { NewLines.Remove(l); }

    [RelayCommand]
    private async Task SendAsync()
    {
        if (Session is null) return;
        if (TargetId is not { } target) { Say("Hedef şubeyi seçin.", true); return; }

        var lines = new List<TransferLineInput>();
        foreach (var l in NewLines)
        {
            // Any unparsable or non-positive quantity stops the whole send before the service is
            // called.
            if (!Fmt.TryDec(l.Quantity, out var q) || q <= 0)
            {
                Say($"“{l.Name}” için geçerli miktar girin.", true);
                return;
            }
            lines.Add(new TransferLineInput(l.Product.Id, q));
        }

        try
        {
            var r = await _service.SendAsync(target, lines, Note, Session);
            NewLines.Clear();
            Note = "";
            Say($"Transfer #{r.TransferNo} gönderildi ({r.OtherBranch}). Stok bu şubede düştü; karşı şube teslim alınca durum güncellenir.");
            // The sync starts without being awaited so the list reloads at once; its result is not
            // checked here.
            _ = _branch.SyncNowAsync(); // hemen gönder
            await LoadAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ReceiveAsync()
    {
        if (Session is null || Selected?.Row is not { } row) return;

        var lines = new List<ReceiveLine>();
        foreach (var l in ReceiveLines)
        {
            // Unlike sending, zero is accepted here, so a line can be marked as not received; only
            // negative or unparsable text stops the receipt.
            if (!Fmt.TryDec(l.Received, out var q) || q < 0)
            {
                Say($"“{l.Line.ProductName}” için geçerli miktar girin.", true);
                return;
            }
            lines.Add(new ReceiveLine(l.Line.LineId, q));
        }

        try
        {
            var r = await _service.ReceiveAsync(row.Id, lines, ReceiveNote, Session);
            // Any status other than Received after receiving is reported as a receipt with a
            // difference.
            Say(r.Status == TransferStatus.Received
                ? "Transfer teslim alındı; ürünler stoka eklendi."
                : "Transfer farklı miktarla teslim alındı; fark ve nedeni kaydedildi.");
            _ = _branch.SyncNowAsync(); // sonucu hemen gönder
            await LoadAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Unlike the send and receive paths, this awaits the sync before reloading. It then shows
        // the sync's Error, or a success text when Error is null.
        Say("Genel merkezden güncelleniyor…");
        var r = await _branch.SyncNowAsync();
        await LoadAsync();
        Say(r.Error ?? "Güncellendi.", r.Error is not null);
    }
}
