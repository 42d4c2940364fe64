/*
 * Drives the sales screen: date period and filter selection, a paged and sortable sales list, a
 * detail panel for the selected sale, and reprint, refund and cancel commands. Every filter, date
 * or sort change ends in ReloadAsync. ReloadAsync stamps each call with a version number so that
 * only the newest response updates the list. The _loading flag lets code set several filter
 * properties in a row without starting a reload for each one. Changing the selection refills the
 * detail collections through LoadDetailAsync, which drops its result if the selection moved on
 * while it waited. LoadAsync should run first, because it fills the staff and terminal choices
 * before the first load.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Satışlar — dönem süz + liste + fiş yeniden yazdırma + iptal</summary>
public sealed partial class SalesViewModel : ObservableObject
{
    /// <summary>
    /// The number of rows fetched per page. It is also the step that Prev and Next move _skip by.
    /// </summary>
    public const int PageSize = 200;

    private readonly ISalesService _sales; private readonly IPrintService _print; private readonly IDialogs _dialogs;
    private readonly IRefundService _refunds; private readonly IAccountService _accounts;
    private readonly IDayEndService _staff; private readonly ITerminalService _terminals; private readonly ISettingsService _settings;
    public SessionUser? Session { get; set; }
    /// <summary>
    /// Both flags need a Completed sale and the matching permission, and are false with no session.
    /// They are re-raised only when Selected changes.
    /// </summary>
    public bool CanCancel => Selected is { Status: SaleStatus.Completed } && (Session?.Can(Permission.CancelSale) ?? false);
    public bool CanRefund => Selected is { Status: SaleStatus.Completed } && (Session?.Can(Permission.Refund) ?? false);

    public ObservableCollection<SaleItem> Rows { get; } = new();
    public ObservableCollection<PeriodChip> Periods { get; } = new();
    public IReadOnlyList<Choice<SaleStatusFilter>> StatusOptions { get; } = new[]
    { new Choice<SaleStatusFilter>(SaleStatusFilter.All, "Tüm durumlar"), new(SaleStatusFilter.Completed, "Tamamlanan"),
      new(SaleStatusFilter.Cancelled, "İptal edilen"), new(SaleStatusFilter.Refunded, "İadesi olan") };
    public IReadOnlyList<Choice<PaymentFilter>> PaymentOptions { get; } = new[]
    { new Choice<PaymentFilter>(PaymentFilter.All, "Tüm ödemeler"), new(PaymentFilter.Cash, "Nakit"),
      new(PaymentFilter.Card, "Kart"), new(PaymentFilter.Account, "Veresiye") };

    [ObservableProperty] private DateTime from = DateTime.Today;
    [ObservableProperty] private DateTime to = DateTime.Today;
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private Guid userId;
    [ObservableProperty] private Guid terminalId;
    [ObservableProperty] private SaleStatusFilter statusFilter;
    [ObservableProperty] private PaymentFilter paymentFilter;
    [ObservableProperty] private bool showTerminalFilter;

    public ObservableCollection<Choice<Guid>> StaffOptions { get; } = new();
    public ObservableCollection<Choice<Guid>> TerminalOptions { get; } = new();
    [ObservableProperty] private SaleItem? selected;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private string pageText = "";
    [ObservableProperty] private bool hasPages;
    [ObservableProperty] private bool canPrev;
    [ObservableProperty] private bool canNext;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private string emptyTitle = "";
    [ObservableProperty] private string emptyHint = "";

    // ---- detay panosu ---------------------------------------------------
    public ObservableCollection<SaleDetailLine> DLines { get; } = new();
    public ObservableCollection<LabelValue> DMeta { get; } = new();
    public ObservableCollection<LabelValue> DTotals { get; } = new();
    [ObservableProperty] private string dTitle = "";
    [ObservableProperty] private string dDate = "";
    [ObservableProperty] private string dState = "";
    [ObservableProperty] private bool dCancelled;
    [ObservableProperty] private bool dRefunded;
    [ObservableProperty] private string dCancelReason = "";
    [ObservableProperty] private string detail = "";

    public bool HasSelection => Selected is not null;
    public bool NoSelection => Selected is null;
    /// <summary>
    /// Dates are not counted as filters. The flag only decides which empty-list message is shown.
    /// </summary>
    public bool HasFilters => SearchText.Length > 0 || UserId != Guid.Empty || TerminalId != Guid.Empty
        || StatusFilter != SaleStatusFilter.All || PaymentFilter != PaymentFilter.All;

    public SalesViewModel(ISalesService sales, IPrintService print, IDialogs dialogs,
        IRefundService refunds, IAccountService accounts,
        IDayEndService staff, ITerminalService terminals, ISettingsService settings)
    {
        _sales = sales; _print = print; _dialogs = dialogs; _refunds = refunds; _accounts = accounts;
        _staff = staff; _terminals = terminals; _settings = settings;
        // Creates the four period chips, each calling OnPeriod when used. "today" is marked
        // selected to match From and To, which start as today.
        foreach (var (k, label) in new[] { ("today", "Bugün"), ("yesterday", "Dün"), ("week", "Bu hafta"), ("month", "Bu ay") })
        {
            var c = new PeriodChip(k, label, OnPeriod); Periods.Add(c);
        }
        Periods[0].IsSelected = true;
    }

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }
    /// <summary>
    /// Incremented by each ReloadAsync call. A response whose captured version no longer matches is
    /// dropped.
    /// </summary>
    private int _version;
    private bool _loading;     // tarih/dönem/süz programlı koyulurken yeniden-yükleme YOK
    private SaleSort _sort = SaleSort.Date; private bool _desc = true; private int _skip;
    /// <summary>
    /// Holds the row count of the whole query, not of the loaded page. Next and the paging labels
    /// compare _skip against it.
    /// </summary>
    private int _total;        // ana tarih süzgecinin eşleştirdiği toplam

    private void OnPeriod(PeriodChip c)
    {
        foreach (var x in Periods) if (x != c) x.IsSelected = false;
        var today = DateTime.Today;
        // Monday is the start of the week. On a Wednesday, DayOfWeek is 3, so (3+6)%7 = 2 and the
        // week starts two days back. On a Sunday it is 0, giving 6 days back.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var (f, t) = c.Key switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (weekStart, today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (today, today),
        };
        // The current _loading value is saved and restored. OnFromChanged and OnToChanged
        // therefore skip their own reloads, and a chip used while LoadAsync holds _loading does
        // not reload either. Otherwise exactly one reload follows.
        var was = _loading; _loading = true; From = f; To = t; _loading = was;
        if (!was) _ = ReloadAsync();
    }

    partial void OnFromChanged(DateTime value)
    {
        if (_loading) return;
        // Typing a date by hand leaves no period chip highlighted, since the range may no longer
        // match any chip.
        foreach (var x in Periods) x.IsSelected = false;
        _ = ReloadAsync();
    }

    partial void OnToChanged(DateTime value)
    {
        if (_loading) return;
        foreach (var x in Periods) x.IsSelected = false;
        _ = ReloadAsync();
    }

    /// <summary>
    /// Each filter handler re-raises HasFilters and starts a reload unless a batch update holds
    /// _loading. Because keepPage is false, the reload goes back to the first page.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasFilters));
        if (!_loading) _ = ReloadAsync();
    }

    partial void OnUserIdChanged(Guid value)
    {
        OnPropertyChanged(nameof(HasFilters));
        if (!_loading) _ = ReloadAsync();
    }

    partial void OnTerminalIdChanged(Guid value)
    {
        OnPropertyChanged(nameof(HasFilters));
        if (!_loading) _ = ReloadAsync();
    }

    partial void OnStatusFilterChanged(SaleStatusFilter value)
    {
        OnPropertyChanged(nameof(HasFilters));
        if (!_loading) _ = ReloadAsync();
    }

    partial void OnPaymentFilterChanged(PaymentFilter value)
    {
        OnPropertyChanged(nameof(HasFilters));
        if (!_loading) _ = ReloadAsync();
    }

    /// <summary>
    /// Refreshes the permission and selection flags, then starts a detail load without awaiting it.
    /// </summary>
    partial void OnSelectedChanged(SaleItem? value)
    {
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanRefund));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(NoSelection));
        _ = LoadDetailAsync();
    }

    public async Task LoadAsync()
    {
        Say(""); _loading = true;
        try
        {
            // The current staff and terminal selections are kept, so a refresh of the option lists
            // does not lose them. A selection that is no longer offered falls back to Guid.Empty,
            // which means all.
            var keepUser = UserId;
            var keepTerminal = TerminalId;

            StaffOptions.Clear();
            StaffOptions.Add(new Choice<Guid>(Guid.Empty, "Tüm personel"));
            foreach (var (id, name) in await _staff.StaffOptionsAsync())
                StaffOptions.Add(new Choice<Guid>(id, name));
            UserId = StaffOptions.Any(o => o.Value == keepUser) ? keepUser : Guid.Empty;

            var terminals = await _terminals.ListAsync();
            TerminalOptions.Clear();
            TerminalOptions.Add(new Choice<Guid>(Guid.Empty, "Tüm kasalar"));
            foreach (var x in terminals) TerminalOptions.Add(new Choice<Guid>(x.Id, x.Name));
            // The terminal filter is shown only when there is more than one terminal.
            ShowTerminalFilter = terminals.Count > 1;
            TerminalId = TerminalOptions.Any(o => o.Value == keepTerminal) ? keepTerminal : Guid.Empty;
        }
        finally { _loading = false; }
        // A single reload runs after both option lists are set. keepPage keeps the current page
        // position.
        await ReloadAsync(keepPage: true);
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Five properties change here, but _loading stops five separate reloads. One reload at the
        // end starts from the first page.
        _loading = true;
        SearchText = ""; UserId = Guid.Empty; TerminalId = Guid.Empty;
        StatusFilter = SaleStatusFilter.All; PaymentFilter = PaymentFilter.All;
        _loading = false;
        OnPropertyChanged(nameof(HasFilters));
        _ = ReloadAsync();
    }

    [RelayCommand]
    private void Sort(string? arg)
    {
        // arg has the form "Field:dir". For example, "Total:asc" sorts by total ascending.
        // "ReceiptSeq" alone sorts descending, and null or an unknown field sorts by date.
        var parts = (arg ?? "").Split(':');
        _sort = parts[0] switch { "ReceiptSeq" => SaleSort.Receipt, "Total" => SaleSort.Total, _ => SaleSort.Date };
        _desc = parts.Length < 2 || parts[1] == "desc";
        _ = ReloadAsync();
    }

    [RelayCommand]
    private void Prev()
    {
        if (_skip == 0) return;
        // From _skip 200 this moves to 0. Math.Max guards against a negative offset.
        _skip = Math.Max(0, _skip - PageSize);
        _ = ReloadAsync(keepPage: true);
    }

    [RelayCommand]
    private void Next()
    {
        // With _total 450, a move from skip 200 to 400 is allowed, but a move from 400 to 600 is
        // refused.
        if (_skip + PageSize >= _total) return;     // tam bir sonraki sayfa yoksa KONUMU OYNATMA
        _skip += PageSize;
        _ = ReloadAsync(keepPage: true);
    }

    public async Task ReloadAsync(bool keepPage = false)
    {
        var version = ++_version;
        // Any reload not asked to keep its page starts again at the first row.
        if (!keepPage) _skip = 0;
        // An inverted date range stops here with an error message, before the query and before
        // IsBusy is set.
        if (To.Date < From.Date) { Say("Bitiş tarihi başlangıçtan önce olamaz.", true); return; }
        IsBusy = true;
        try
        {
            try
            {
                // iş günü penceresi
                var settings = await _settings.GetAsync();
                // Turns the chosen calendar dates into query bounds, using the configured hour at
                // which the business day starts.
                var (f, t) = BusinessDay.Window(From, To, settings.DayStartHour);
                // seçili kayıt yüklenen sayfada varsa korunur
                var keep = Selected?.Id;
                var page = await _sales.SearchAsync(new SalesQuery(f, t,
                    string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
                    UserId == Guid.Empty ? null : UserId, StatusFilter, PaymentFilter,
                    TerminalId == Guid.Empty ? null : TerminalId, _sort, _desc, _skip, PageSize));
                if (version != _version) return;                  // daha yeni bir yükleme geçti
                // For example, a cancel or a filter change can shrink the total below the current
                // offset. A new reload from the first page then replaces this one.
                if (page.Rows.Count == 0 && _skip > 0)            // bu aralığın DIŞINA düşüldü — sayfa başına dön
                { _skip = 0; _ = ReloadAsync(); return; }
                _total = page.Total;
                Rows.Clear(); foreach (var r in page.Rows) Rows.Add(new SaleItem(r));
                // The selection is cleared when the sale is not on the new page. The change also
                // reloads the detail panel through OnSelectedChanged.
                Selected = Rows.FirstOrDefault(r => r.Id == keep);
                // The total is empty when nothing matched. Otherwise the cancelled count and the
                // refund total are added only when they are non-zero. For example, 12 completed
                // sales with nothing cancelled or refunded give "12 satış · " plus the formatted
                // total.
                Summary = page.Total == 0 ? "" :
                    $"{page.CompletedCount} satış · {Fmt.M(page.CompletedTotal)}" +
                    (page.CancelledCount > 0 ? $" · {page.CancelledCount} iptal" : "") +
                    (page.RefundedTotal > 0 ? $" · iade {Fmt.M(page.RefundedTotal)}" : "");
                // sayfalama — BÜTÜN aralık sayılır, yalnız yüklenen sayfa DEĞİL
                HasPages = page.Total > PageSize; CanPrev = _skip > 0; CanNext = _skip + PageSize < page.Total;
                // With skip 400, 50 rows and a total of 450, the text reads "401–450 / 450". On a
                // single page it is empty.
                PageText = HasPages ? $"{_skip + 1:N0}–{_skip + page.Rows.Count:N0} / {page.Total:N0}" : "";
                IsEmpty = Rows.Count == 0;
                if (IsEmpty)
                {
                    EmptyTitle = HasFilters ? "Bu aramaya uyan satış yok" : "Bu tarihlerde satış yok";
                    EmptyHint = HasFilters ? "Arama metnini kısaltın, tarih aralığını genişletin veya süzgeçleri temizleyin." :
                        "Başka bir dönem seçin veya tarih aralığını genişletin.";
                }
                // A successful load clears only an error status. Informational messages, such as a
                // reprint notice, stay.
                if (StatusError) Say("");

            }
            catch (PosException ex)
            {
                // Only PosException is turned into a status message.
                Say(ex.Message, true);
            }
        }
        finally
        {
            // Only the newest call clears IsBusy, so an older call that finishes late cannot hide
            // the busy state while a newer query runs.
            if (version == _version) IsBusy = false;
        }
    }

    /// <summary>
    /// Every payment method other than the three named ones is labelled as an external card.
    /// </summary>
    private static string PayLabel(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Nakit",
        PaymentMethod.CardIntegrated => "Kart (yazarkasa)",
        PaymentMethod.Account => "Veresiye (cari hesaba)",
            _ => "Kart (harici)",
        };

        private async Task LoadDetailAsync()
        {
            // The panel is emptied at once, so old detail is not shown while the new sale loads.
            // If the sale is not found, it stays empty.
            DLines.Clear(); DMeta.Clear(); DTotals.Clear();
            var row = Selected;
            if (row is null) { Detail = ""; DTitle = ""; return; }
            var s = await _sales.GetAsync(row.Id);
            // The selection is checked again after each await. A reply for a sale that is no
            // longer selected is thrown away.
            if (s is null || Selected?.Id != row.Id) return;

            var customer = s.AccountId.HasValue ? (await _accounts.GetAsync(s.AccountId.Value))?.Name : null;
            if (Selected?.Id != row.Id) return;           // o arada başka fiş seçildi — bayat yanıtı bindirme
            DTitle = $"Fiş #{s.ReceiptSeq:D6}";
            DDate = s.CreatedAt.ToLocalTime().ToString("d MMMM yyyy dddd · HH:mm", Fmt.Tr);
            DCancelled = s.Status == SaleStatus.Cancelled;
            DRefunded = !DCancelled && s.RefundedTotal > 0m;
            // The state text prefers cancelled, then refunded, then completed. Any other status
            // goes through TrText, and becomes empty if the result is not a string.
            DState = DCancelled ? "İptal edildi" : DRefunded ? "İadesi var" : s.Status == SaleStatus.Completed ? "Tamamlandı" : (TrText.Instance.Convert(s.Status, typeof(string), null!, Fmt.Tr) as string ?? "");
            // The cancel time is added in brackets only when CancelledAt has a value.
            DCancelReason = DCancelled ? $"İptal nedeni: {s.CancelReason}" + (s.CancelledAt is { } c ? $" ({c.ToLocalTime():dd.MM.yyyy HH:mm})" : "") : "";

            DMeta.Add(new("Kasiyer", row.Cashier));
            if (customer is not null) DMeta.Add(new("Müşteri", customer));
            // The terminal name comes from the list row, not from the loaded sale.
            if (row.Row.Terminal is { } kasa) DMeta.Add(new("Kasa", kasa));
            foreach (var l in s.Lines)
            {
                var notes = new List<string>();
                if (l.Discount > 0) notes.Add("indirim " + Fmt.M(l.Discount) +
                    (string.IsNullOrWhiteSpace(l.DiscountReason) ? "" : " (" + l.DiscountReason + ")"));
                if (!string.IsNullOrWhiteSpace(l.Serials)) notes.Add("seri no: " + l.Serials);
                if (l.WarrantyEnd is { } g) notes.Add($"garanti bitişi {g.ToLocalTime():dd.MM.yyyy}");
                // The "0.###" format drops trailing zeros and keeps at most three decimals, so 2
                // shows as "2 ×". Notes are joined with " · ".
                DLines.Add(new(l.Quantity.ToString("0.###", Fmt.Tr) + " ×", l.ProductName, Fmt.M(l.Total), string.Join(" · ", notes)));
            }
            // The rows come in a fixed order: cart discount if any, total, included VAT, one row
            // per payment, then change and refund amounts when they are positive.
            if (s.CartDiscount > 0)
                DTotals.Add(new("Sepet indirimi" + (string.IsNullOrWhiteSpace(s.DiscountReason) ? "" : " (" + s.DiscountReason + ")"), "−" + Fmt.M(s.CartDiscount)));
            DTotals.Add(new("TOPLAM", Fmt.M(s.Total), Strong: true));
            DTotals.Add(new("KDV (dahil)", Fmt.M(s.VatTotal)));
            foreach (var p in s.Payments) DTotals.Add(new(PayLabel(p.Method), Fmt.M(p.Amount)));
            if (s.ChangeGiven > 0) DTotals.Add(new("Para üstü", Fmt.M(s.ChangeGiven)));
            if (s.RefundedTotal > 0) DTotals.Add(new("İade edilen", "−" + Fmt.M(s.RefundedTotal), Negative: true));

            // Builds a plain-text version of the same sale for Detail, with one block per line and
            // indented serial and warranty notes.
            var txt = string.Join("\n", s.Lines.Select(l =>
                l.Quantity.ToString("0.###", Fmt.Tr) + " × " + l.ProductName + "  —  " + Fmt.M(l.Total)
                + (string.IsNullOrWhiteSpace(l.Serials) ? "" : "\n   Seri no: " + l.Serials)
                + (l.WarrantyEnd is { } wg ? $"\n   Garanti bitişi: {wg.ToLocalTime():dd.MM.yyyy}" : "")));
            Detail = $"Fiş #{s.ReceiptSeq:D6}   {s.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}\nKasiyer: {row.Cashier}"
                   + (customer is null ? "" : "\nMüşteri: " + customer)
                   + $"\n\n{txt}\n\nToplam {Fmt.M(s.Total)}\n"
                   + string.Join("\n", s.Payments.Select(p => PayLabel(p.Method) + " " + Fmt.M(p.Amount)))
                   + (s.RefundedTotal > 0 ? "\n\nİade edilen: " + Fmt.M(s.RefundedTotal) : "")
                   + (DCancelled ? "\n\nİPTAL EDİLDİ: " + s.CancelReason : "");
        }

        [RelayCommand]
        private async Task ReprintAsync()
        {
            if (Selected is null) return;
            // When there is no session, a null user id is passed on.
            await _print.ReprintAsync(Selected.Id, Session?.Id);
            Say("Fiş yeniden yazdırma kuyruğuna alındı.");
        }

        [RelayCommand]
        private async Task RefundAsync()
        {
            if (Selected is null || Session is null) return;
            var sale = await _sales.GetAsync(Selected.Id); if (sale is null) return;
            var refundable = await _refunds.GetRefundableAsync(sale.Id);
            // Refunds are refused when no line has a positive refundable quantity. An empty list
            // also counts as fully refunded.
            if (refundable.All(l => l.RefundableQty <= 0)) { Say("Bu satışın tüm ürünleri zaten iade edilmiş.", true); return; }
            // The amount paid on account is passed to the dialog along with the sale.
            var creditSpent = sale.Payments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount);
            var req = _dialogs.AskRefund(sale, refundable, creditSpent);
            // A null request means the dialog was dismissed.
            if (req is null) return;
            try
            {
                var r = await _refunds.CreateAsync(req, Session);
                // The message is set after the reload. ReloadAsync clears error statuses, and
                // running it afterwards keeps the result message visible.
                await ReloadAsync(keepPage: true);                      // iade yapılan fiş LİSTEDE KALIR
                Say($"İade #{r.RefundSeq:D6} tamamlandı: {Fmt.M(r.Total)} "
                    + (req.Method == PaymentMethod.Account ? "cari hesaba alacak yazıldı."
                       : req.Method == PaymentMethod.Cash ? "nakit iade edildi." : "kart iadesi harici terminalden yapılmalı."));
            }
            catch (PosException ex) { Say(ex.Message, true); }
        }

        [RelayCommand]
        private async Task CancelSaleAsync()
        {
            if (Selected is null || Session is null) return;
            // Only a null reply stops the cancel. An empty reason is passed on as it is.
            var reason = _dialogs.Prompt($"Satış #{Selected.ReceiptSeq:D6} iptali", "İptal nedeni (stok ve kasa geri alınır):", "");
            if (reason is null) return;
            // The cancel, the reload on the same page, and then the message run in this order, so
            // the confirmation is shown last.
            try { await _sales.CancelAsync(Selected.Id, reason, Session); await ReloadAsync(keepPage: true); Say("Satış iptal edildi; stok ve kasa geri alındı."); }
            catch (PosException ex) { Say(ex.Message, true); }
        }
}
