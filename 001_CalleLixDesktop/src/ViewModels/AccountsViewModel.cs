/*
 * Backs the accounts screen. It loads a filtered account list from IAccountService, keeps one
 * account selected, and loads that account's statement for an optional date range, which is then
 * narrowed locally by search text. The filter chips and the OnlyDebtors, OnlyCreditors and
 * ShowInactive flags mirror each other, and _settingFilter guards programmatic changes so that
 * syncing one side does not start extra loads. Typing in the search box reloads the list through a
 * 160 ms debounce, while a flag change reloads it at once. Commands open dialogs through IDialogs,
 * call the service with the session user, report the outcome via Status, and then reload the list
 * and reselect the affected account.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Cari — müşteri bakiyeleri, tahsilat ve ekstre</summary>
public sealed partial class AccountsViewModel : ObservableObject
{
    private readonly IAccountService _svc;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Restarted on every search keystroke, so LoadAsync runs once, 160 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// While true, the flag and search change handlers, OnFilter and SyncFilterChips skip their
    /// reload or sync work. It is raised around programmatic filter changes.
    /// </summary>
    private bool _settingFilter;
    private readonly ISettingsService _settings;

    public ObservableCollection<AccountListItem> Rows { get; } = new();
    public ObservableCollection<StatementItem> Statement { get; } = new();
    public ObservableCollection<PeriodChip> Filters { get; } = new();
    /// <summary>
    /// Full statement of the selected account. Statement holds only the rows that match
    /// StatementSearch.
    /// </summary>
    private List<StatementItem> _statementAll = new();
    [ObservableProperty] private bool onlyCreditors;
    [ObservableProperty] private bool isListEmpty;
    [ObservableProperty] private string statementSearch = "";
    [ObservableProperty] private string listEmptyTitle = "";
    [ObservableProperty] private string listEmptyHint = "";
    [ObservableProperty] private bool isStatementEmpty;
    [ObservableProperty] private string statementEmptyTitle = "";

    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool onlyDebtors;
    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private AccountListItem? selected;
    [ObservableProperty] private StatementItem? selectedRow;
    [ObservableProperty] private DateTime? from, to;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private string listSummary = "";
    [ObservableProperty] private string openingText = "";

    public bool Licensed { get; set; } = true;

    /// <summary>
    /// Not a generated property, so LoadAsync raises its change notification itself before choosing
    /// the empty-list texts.
    /// </summary>
    public bool HasListFilters =>
        Search.Length > 0 || OnlyDebtors || OnlyCreditors || ShowInactive;
    public bool Unlicensed => !Licensed;
    public SessionUser? Session { get; set; }

    public bool HasSelection => Selected is not null;
    public bool NoSelection => Selected is null;
    public string Title => Selected?.Row.Name ?? "";
    public string SubTitle => Selected is null ? "" : Selected.Sub + (Selected.Inactive ? " · PASİF" : "");
    /// <summary>
    /// Shown as an absolute amount; BalanceLabel carries the sign. A positive balance means the
    /// customer owes, a negative one means the customer is owed.
    /// </summary>
    public string BalanceBig => Selected is null ? "" : Fmt.M(Math.Abs(Selected.Row.Balance));
    public string BalanceLabel => Selected is null ? ""
        : Selected.Row.Balance > 0 ? "MÜŞTERİ BORCU"
        : Selected.Row.Balance < 0 ? "MÜŞTERİ ALACAĞI" : "BAKİYE";
    public bool IsDebtor => Selected?.Row.Balance > 0;
    /// <summary>
    /// A null or negative AvailableCredit is shown as 0.
    /// </summary>
    public string LimitText => Selected is null ? ""
        : !Selected.Row.HasCreditLimit ? "Borç limiti yok"
        : $"Limit {Fmt.M(Selected.Row.CreditLimit)} · kullanılabilir {Fmt.M(Math.Max(0m, Selected.Row.AvailableCredit ?? 0m))}";
    public string OverdueText => Selected?.Row is { } row && row.Overdue > 0 ? "Vadesi geçen " + Fmt.M(row.Overdue) : "";
    /// <summary>
    /// Needs no selection; CanEdit adds the selection requirement on top of it.
    /// </summary>
    public bool CanManage => Licensed && (Session?.Can(Permission.AccountManage) ?? false);
    public bool CanCollect => HasSelection && (Session?.Can(Permission.AccountCollect) ?? false);
    public bool CanAdjust => HasSelection && (Session?.Can(Permission.AccountAdjust) ?? false);
    public bool CanEdit => HasSelection && CanManage;
    /// <summary>
    /// Depends on SelectedRow, so OnSelectedRowChanged re-raises it.
    /// </summary>
    public bool CanReverse => (SelectedRow?.CanReverse ?? false) && (Session?.Can(Permission.AccountAdjust) ?? false);

    /// <summary>
    /// Opening-balance suffix built in LoadStatementAsync and appended to OpeningText by
    /// ApplyStatementFilter.
    /// </summary>
    private string _opening = "";

    public AccountsViewModel(IAccountService svc, IDialogs dialogs, ISettingsService settings)
    {
        _svc = svc;
        _dialogs = dialogs;
        _settings = settings;
        foreach (var (k, l) in new[]
            {
                ("all", "Tümü"), ("debtors", "Borçlular"), ("creditors", "Alacaklılar"), ("passive", "Pasifler"),
            })
            Filters.Add(new PeriodChip(k, l, OnFilter));
        // With the flag up, any OnFilter call reached by selecting the chip only clears the other
        // chips and returns without loading.
        _settingFilter = true;
        Filters[0].IsSelected = true;
        _settingFilter = false;
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
        // Stops before loading so each burst of typing produces a single tick.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = LoadAsync(); };
    }

    partial void OnSearchChanged(string value)
    {
        // Skipped while ClearListFilters resets Search, which does its own single load.
        if (_settingFilter) return;
        _debounce.Stop();
        _debounce.Start();
    }

    partial void OnOnlyDebtorsChanged(bool value)
    {
        if (_settingFilter) return;
        // Chips are aligned first, then the list reloads without debounce.
        SyncFilterChips();
        _ = LoadAsync();
    }

    partial void OnOnlyCreditorsChanged(bool value)
    {
        if (_settingFilter) return;
        SyncFilterChips();
        _ = LoadAsync();
    }

    partial void OnShowInactiveChanged(bool value)
    {
        if (_settingFilter) return;
        SyncFilterChips();
        _ = LoadAsync();
    }

    partial void OnStatementSearchChanged(string value) => ApplyStatementFilter();

    partial void OnSelectedChanged(AccountListItem? value)
    {
        // The detail properties are computed, so they are raised explicitly. The statement load is
        // not awaited, and its version check drops stale results.
        RaiseDetail();
        _ = LoadStatementAsync();
    }

    partial void OnSelectedRowChanged(StatementItem? value) => OnPropertyChanged(nameof(CanReverse));
    partial void OnFromChanged(DateTime? value) => _ = LoadStatementAsync();
    partial void OnToChanged(DateTime? value) => _ = LoadStatementAsync();

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }
    /// <summary>
    /// Raises every computed detail property, because none of them notify on their own.
    /// </summary>
    private void RaiseDetail()
    {
        foreach (var p in new[]
        {
            nameof(HasSelection), nameof(NoSelection), nameof(Title), nameof(SubTitle), nameof(BalanceBig),
            nameof(BalanceLabel), nameof(IsDebtor), nameof(LimitText), nameof(OverdueText), nameof(CanManage),
            nameof(CanCollect), nameof(CanAdjust), nameof(CanEdit), nameof(CanReverse),
        }) OnPropertyChanged(p);
    }

    private void OnFilter(PeriodChip c)
    {
        // Runs even while _settingFilter is set, so at most one chip stays selected.
        foreach (var x in Filters) if (!ReferenceEquals(x, c)) x.IsSelected = false;
        if (_settingFilter) return;
        _settingFilter = true;
        // The flag suppresses the three change handlers, so only one LoadAsync runs. For example,
        // chip "debtors" gives OnlyDebtors true and the other two false, and "all" clears all
        // three.
        OnlyDebtors = c.Key == "debtors";
        OnlyCreditors = c.Key == "creditors";
        ShowInactive = c.Key == "passive";
        _settingFilter = false;
        _ = LoadAsync();
    }

    private void SyncFilterChips()
    {
        if (_settingFilter) return;
        _settingFilter = true;
        // When several flags are true, passive wins over debtors, which wins over creditors. For
        // example, OnlyDebtors and ShowInactive together select the "passive" chip.
        var key = ShowInactive ? "passive"
            : OnlyDebtors ? "debtors"
            : OnlyCreditors ? "creditors" : "all";
        foreach (var x in Filters) x.IsSelected = x.Key == key;
        _settingFilter = false;
    }

    [RelayCommand]
    private void ClearListFilters()
    {
        // Resetting under the flag avoids a debounce start and three reloads. SyncFilterChips runs
        // after the flag is lowered, since it returns early otherwise.
        _settingFilter = true;
        Search = "";
        OnlyDebtors = false;
        OnlyCreditors = false;
        ShowInactive = false;
        _settingFilter = false;
        // Cancels any tick still pending from earlier typing.
        _debounce.Stop();
        SyncFilterChips();
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Rows are rebuilt as new items below, so the selection is restored by id rather than by
        // instance.
        var keep = Selected?.Row.Id;
        OnPropertyChanged(nameof(Unlicensed));
        var list = await _svc.ListAsync(Search, ShowInactive, OnlyDebtors, OnlyCreditors);
        // "Pasifler" sekmesi seçiliyken yalnız pasifleri göster
        if (ShowInactive && Filters.First(x => x.Key == "passive").IsSelected)
            list = list.Where(r => !r.IsActive).ToList();
        Rows.Clear();
        foreach (var r in list) Rows.Add(new AccountListItem(r));
        OnPropertyChanged(nameof(HasListFilters));
        // Rows with a zero or negative balance count toward the total but not as debtors. For
        // example, balances 100, -50 and 0 give "3 cari · 1 borçlu" and a total of 100.
        IsListEmpty = list.Count == 0;
        if (IsListEmpty)
        {
            ListEmptyTitle = HasListFilters ? "Bu aramaya uyan cari yok" : "Henüz cari yok";
            ListEmptyHint = HasListFilters
                ? "Arama metnini kısaltın veya “Tümü”nü seçin."
                : "“+ Yeni cari” ile ilk müşterinizi ekleyin.";
        }
        var debtors = list.Where(r => r.Balance > 0).ToList();
        ListSummary = $"{list.Count} cari · {debtors.Count} borçlu · toplam alacağımız {Fmt.M(debtors.Sum(r => r.Balance))}";
        // Falls back to the first row, or to null when the list is empty.
        Selected = Rows.FirstOrDefault(r => r.Row.Id == keep) ?? Rows.FirstOrDefault();
        // Raised again so the permission and detail bindings refresh even when the selection
        // setter raised nothing.
        RaiseDetail();
    }

    private async Task SelectAsync(Guid id)
    {
        await LoadAsync();
        // Keeps the current selection when the id is filtered out of the reloaded list. The
        // statement is then awaited explicitly.
        Selected = Rows.FirstOrDefault(r => r.Row.Id == id) ?? Selected;
        await LoadStatementAsync();
    }

    /// <summary>
    /// Turns the date-only pickers into UTC bounds with an exclusive upper end. From = To = one day
    /// gives that day's local midnight up to the next day's local midnight.
    /// </summary>
    private (DateTime? from, DateTime? to) Range()
    {
        DateTime? from = null, to = null;
        if (From.HasValue) from = From.Value.Date.ToUniversalTime();
        if (To.HasValue) to = To.Value.Date.AddDays(1).ToUniversalTime();
        return (from, to);
    }

    private int _statementVersion;
    private async Task LoadStatementAsync()
    {
        // Each call takes a new version, and the check after the await drops any response that a
        // later call has overtaken.
        var version = ++_statementVersion;
        var s = Selected;
        // With no account selected, the statement state is cleared without calling the service.
        if (s is null)
        {
            _statementAll = new();
            Statement.Clear();
            OpeningText = "";
            IsStatementEmpty = false;
            return;
        }
        var (from, to) = Range();
        try
        {
            var st = await _svc.StatementAsync(s.Row.Id, from, to);
            if (version != _statementVersion || Selected?.Row.Id != s.Row.Id) return;      // arada başka cariyi seçtiyse bu ekstre artık eski
            _statementAll = st.Rows.AsEnumerable().Reverse().Select(r => new StatementItem(r)).ToList();   // tarih sıralı gözüksün
            // The carried-over opening balance is shown only when a start date bounds the range,
            // formatted with two decimals in the Fmt.Tr culture.
            _opening = from.HasValue ? $" · dönem başı devir {st.OpeningBalance.ToString("N2", Fmt.Tr)} ₺" : "";
            ApplyStatementFilter();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    private void ApplyStatementFilter()
    {
        // The query and each row's type, description and user text go through the same normalizer,
        // then match by substring.
        var q = CalleLix.Domain.TextNormalizer.Normalize(StatementSearch);
        var data = q.Length == 0
            ? _statementAll
            : _statementAll.Where(r =>
                CalleLix.Domain.TextNormalizer.Normalize($"{r.Type} {r.Description} {r.User}").Contains(q)).ToList();
        // The selected movement survives re-filtering by id, and becomes null if the filter
        // removes it.
        var keep = SelectedRow?.Row.Id;
        Statement.Clear();
        foreach (var r in data) Statement.Add(r);
        SelectedRow = Statement.FirstOrDefault(r => r.Row.Id == keep);
        // For example, 3 matches out of 10 movements gives "3 / 10 hareket" plus the opening
        // suffix.
        OpeningText = (q.Length == 0 ? $"{_statementAll.Count} hareket" : $"{data.Count} / {_statementAll.Count} hareket") + _opening;
        // The empty state appears only when an account is selected.
        IsStatementEmpty = Selected is not null && data.Count == 0;
        // Title priority: an active search first, then a date range, then an account with no
        // movements.
        StatementEmptyTitle = q.Length > 0
            ? "Bu aramaya uyan hareket yok"
            : From.HasValue || To.HasValue ? "Bu tarihlerde hareket yok" : "Bu carinin henüz hareketi yok";
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (Session is null) return;
        // The dialog is told whether the user holds AccountAdjust. A null result means the dialog
        // was cancelled. The returned opening value is passed on to CreateAsync.
        var r = _dialogs.EditAccount(null, Session.Can(Permission.AccountAdjust));
        if (r is null) return;
        try
        {
            var id = await _svc.CreateAsync(r.Value.input, r.Value.opening, Session);
            Say($"“{r.Value.input.Name.Trim()}” carisi eklendi.");
            await SelectAsync(id);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Session is null || Selected is null) return;
        var acc = await _svc.GetAsync(Selected.Row.Id);
        if (acc is null) return;
        // Unlike NewAsync, the edit dialog always gets false here.
        var r = _dialogs.EditAccount(acc, false);
        if (r is null) return;
        try
        {
            await _svc.UpdateAsync(acc.Id, r.Value.input, Session);
            Say("Cari güncellendi.");
            // Keeps a deactivated account visible. This also fires OnShowInactiveChanged, which
            // selects the "passive" chip and starts its own LoadAsync alongside SelectAsync's
            // load.
            if (!r.Value.input.IsActive) ShowInactive = true;
            await SelectAsync(acc.Id);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task CollectAsync()
    {
        if (Session is null || Selected is null) return;
        // Captured before the dialog and the awaits, so later selection changes cannot redirect
        // the collection.
        var s = Selected;
        var r = _dialogs.AskCollection(s.Row);
        if (r is null) return;
        try
        {
            await _svc.CollectAsync(s.Row.Id, r.Value.amount, r.Value.method, r.Value.reference, Guid.NewGuid(), Session);
            var b = await _svc.BalanceAsync(s.Row.Id);
            // Re-reads the balance after collecting. For example, a balance of -25 reads "25
            // alacak" and 0 reads "bakiye yok".
            Say($"{Fmt.M(r.Value.amount)} tahsilat kaydedildi. Kalan: {(b > 0 ? $"{Fmt.M(b)} borç" : b < 0 ? $"{Fmt.M(-b)} alacak" : "bakiye yok")}.");
            await SelectAsync(s.Row.Id);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task AdjustAsync()
    {
        if (Session is null || Selected is null) return;
        var s = Selected;
        var r = _dialogs.AskAdjustment(s.Row);
        if (r is null) return;
        try
        {
            await _svc.AdjustAsync(s.Row.Id, r.Value.debit, r.Value.credit, r.Value.reason, Session);
            Say("Bakiye düzeltmesi kaydedildi.");
            await SelectAsync(s.Row.Id);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ReverseAsync()
    {
        // Requires a selected movement whose CanReverse is true.
        if (Session is null || Selected is null || SelectedRow is not { CanReverse: true }) return;
        var s = Selected;
        var row = SelectedRow;
        // Shows the formatted debit when the raw debit is positive, and the credit otherwise.
        var reason = _dialogs.Prompt("Hareketi ters kayıtla iptal et",
            $"{row.Type} · {row.Description} · {(row.Row.Debit > 0 ? row.Debit : row.Credit)} ₺\n\nHareket silinmez; karşı kayıt yazılır. İptal nedeni:");
        if (reason is null) return;
        try
        {
            await _svc.ReverseAsync(row.Row.Id, reason, Session);
            Say("Hareket ters kayıtla iptal edildi.");
            await SelectAsync(s.Row.Id);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ExportStatementAsync()
    {
        var s = Selected; if (s is null) return;
        var path = _dialogs.SaveFile($"ekstre-{s.Row.Code}-{DateTime.Now:yyyyMMdd}.xlsx", ExportFilter);
        if (path is null) return;
        // Uses the same date range as the on-screen statement. StatementSearch does not narrow the
        // export.
        var (from, to) = Range();
        try
        {
            var table = await _svc.StatementReportAsync(s.Row.Id, from, to);
            // Catches any exception, so failures in the service, the settings or file writing all
            // end up in Status.
            CalleLix.Infrastructure.Reporting.TableExporter.Save(table, path, (await _settings.GetAsync()).BusinessName);
            Say("Ekstre kaydedildi: " + path);
        }
        catch (Exception ex) { Say("Ekstre kaydedilemedi: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task ExportBalancesAsync()
    {
        // Only OnlyDebtors reaches the report and the file name. Search, OnlyCreditors and
        // ShowInactive do not.
        var path = _dialogs.SaveFile($"{(OnlyDebtors ? "borclu-cariler" : "cari-bakiyeler")}-{DateTime.Now:yyyyMMdd}.xlsx", ExportFilter);
        if (path is null) return;
        try
        {
            var table = await _svc.BalanceReportAsync(OnlyDebtors);
            CalleLix.Infrastructure.Reporting.TableExporter.Save(table, path, (await _settings.GetAsync()).BusinessName);
            Say("Cari listesi kaydedildi: " + path);
        }
        catch (Exception ex) { Say("Rapor kaydedilemedi: " + ex.Message, true); }
    }

    /// <summary>
    /// Label and pattern pairs for the save dialog, offering xlsx, pdf and csv.
    /// </summary>
    private const string ExportFilter = "Excel çalışma kitabı|*.xlsx|PDF|*.pdf|CSV|*.csv";
}
