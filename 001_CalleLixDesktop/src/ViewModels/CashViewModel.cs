/*
 * Drives the cash desk screen, where the user opens or closes a shift, records cash movements,
 * opens the drawer and browses past shifts. LoadAsync is the entry point: it reads the
 * shared-shift setting, loads the user's own open shift into _mine and MyLines, then refreshes
 * history. History loads from the shift service into _historyAll and is then filtered on the
 * client into History. Setting Selected triggers LoadDetailAsync, which fills DetailLines and the
 * movement list. Every mutating command reports through Say, and most of them end by calling
 * LoadAsync again so all panels reflect the new state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Infrastructure.Reporting;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Kasa: vardiyanın açılıp kapatıldığı, kasadaki nakdin sayıldığı yer.
///
/// Bu ekran nakdin izini sürer — kim açtı, ne zaman açtı, kaç satış kesti, hangi paraları
/// çekip koydu — ve kapanışta sayılan tutarla beklenen arasındaki farkı açık gösterir.
///
/// Çekmeceyi açan kişi, neden açtığını yazmak zorunda.
/// </summary>
public sealed partial class CashViewModel : ObservableObject
{
    private readonly IShiftManagement _shifts;
    private readonly IDialogs _dialogs;
    private readonly IPrintService _print;
    private readonly ISettingsService _settings;
    private readonly ICashDrawerService _drawer;

    /// <summary>
    /// The current user's own open shift, or null when they have none; IsOpen, MyTitle, CanMove and
    /// the other members listed in RaiseMine all derive from it.
    /// </summary>
    private ShiftSummary? _mine;

    [ObservableProperty] private string openingText;
    [ObservableProperty] private string status;
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private DateTime from;
    [ObservableProperty] private DateTime to;
    [ObservableProperty] private ShiftItem? selected;
    [ObservableProperty] private string historySummary;
    [ObservableProperty] private string staffFilter;

    public const string AllStaff = "*";

    /// <summary>
    /// Index into StateOptions: 0 all, 1 open, 2 closed, 3 only shifts with a nonzero counted
    /// difference, matching the switch in ApplyHistoryFilter.
    /// </summary>
    [ObservableProperty] private int stateFilter;
    [ObservableProperty] private string moveSearch;
    [ObservableProperty] private bool isHistoryEmpty;
    [ObservableProperty] private string historyEmptyTitle;
    [ObservableProperty] private bool isMovesEmpty;
    [ObservableProperty] private string movesEmptyTitle;

    /// <summary>
    /// Unfiltered result of the last history load; the staff and state filters run over this list
    /// without calling the service again.
    /// </summary>
    private List<ShiftSummary> _historyAll;
    private List<CashMoveItem> _movesAll;
    /// <summary>
    /// Set while chip clicks or the default chip set From, To or selection, so the change hooks
    /// neither clear the chips nor start a second history load.
    /// </summary>
    private bool _settingPeriod;
    /// <summary>
    /// Set while StaffOptions is rebuilt, so StaffFilter changes during the rebuild do not refilter
    /// against a half-built option list.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Copy of the SharedShift setting, refreshed on every LoadAsync.
    /// </summary>
    private bool _shared;

    public CashViewModel(IShiftManagement shifts, IDialogs dialogs, IPrintService print,
                         ISettingsService settings, ICashDrawerService drawer)
    {
        _shifts = shifts;
        _dialogs = dialogs;
        _print = print;
        _settings = settings;
        _drawer = drawer;
        MyLines = [];
        History = [];
        DetailLines = [];
        Moves = [];

        openingText = "";
        status = "";
        // Starts at the last seven days, the same range the default "Son 7 gün" chip selects.
        from = DateTime.Today.AddDays(-7);
        to = DateTime.Today;
        historySummary = "";

        // Geçmiş süzgeçleri. StaffFilter "*" = herkes.
        Periods = [];
        StaffOptions = [];
        StateOptions =
        [
            new(0, "Tüm vardiyalar"),
            new(1, "Açık"),
            new(2, "Kapalı"),
            new(3, "Farklı olan"),
        ];
        staffFilter = "*";
        moveSearch = "";
        historyEmptyTitle = "";
        movesEmptyTitle = "";
        _historyAll = [];
        _movesAll = [];
    }

    public SessionUser? Session { get; set; }

    public ObservableCollection<CashLine> MyLines { get; }
    public ObservableCollection<ShiftItem> History { get; }
    public ObservableCollection<CashLine> DetailLines { get; }

    /// <summary>Seçili vardiyanın kasa hareketleri — kim, ne zaman, ne kadar, neden.</summary>
    public ObservableCollection<CashMoveItem> Moves { get; }

    public ObservableCollection<PeriodChip> Periods { get; }

    /// <summary>Personel süzgeci: "Tüm personel" + geçmişteki kasiyerler. Yeni tarih aralığı gelince
    /// yeniden kurulur.</summary>
    public ObservableCollection<Choice<string>> StaffOptions { get; }
    public IReadOnlyList<Choice<int>> StateOptions { get; }

    /// <summary>"Süzgeçleri temizle" göstersin mi — personel ya da durum süzgeci seçili mi.</summary>
    public bool HasHistoryFilters => (StaffFilter ?? AllStaff) != AllStaff || StateFilter != 0;

    /// <summary>
    /// IsOpen and IsClosed are computed, so they only update in the view when RaiseMine announces
    /// them.
    /// </summary>
    public bool IsOpen => _mine is not null;
    public bool IsClosed => _mine is null;

    public string MyTitle => _mine is null ? "Kasanız kapalı" : "Kasanız açık";

    public string MySub =>
        _mine is null
            ? "Satışa başlamadan önce kasadaki nakdi sayıp açılış tutarını girin."
            : $"Açılış {DateTime.SpecifyKind(_mine.OpenedAt, DateTimeKind.Utc).ToLocalTime():dd.MM.yyyy HH:mm}" + (_mine.AutoOpened ? " · ilk satışta otomatik açıldı" : "");

    public string ExpectedBig => _mine is null ? "" : Fmt.M(_mine.ExpectedCash);

    /// <summary>Kasa hareketi: kasa açık ve kullanıcının yetkisi varsa.</summary>
    public bool CanMove => IsOpen && Session?.Can(Permission.CashMove) == true;
    /// <summary>Devir yalnız paylaşımsız vardiyada ve yalnız kendi kasan için.</summary>
    public bool CanHandover => _mine is { } m && !_shared && m.UserId == Session?.Id;
    /// <summary>Paylaşımlı vardiya ayarı açık mı.</summary>
    public bool SharedShift => _shared;

    /// <summary>Kasa devredildiğinde devralan kullanıcıyla tetiklenir — bkz. HandoverAsync.</summary>
    public event Action<SessionUser>? HandedOver;

    /// <summary>Açılışı sıfır olan otomatik açılmış vardiyada herkes, diğerlerinde yalnız yetkili
    /// açılış nakdini düzeltebilir.</summary>
    public bool CanFixOpening =>
        _mine is { } m && (m is { AutoOpened: true } && m.OpeningCash == 0 ||
                           Session?.Can(Permission.DeviceSettings) == true);

    /// <summary>Bir vardiya seçiliyse — panel ancak o zaman açılır.</summary>
    public bool HasSelection => Selected is not null;
    public string DetailTitle => Selected is { } s ? $"{s.Cashier} · {s.Opened} – {s.Closed}" : "Vardiya seçin";

    /// <summary>Seçili, açık ve kendi kasan olmayan bir vardiya — yetkili kapatabilir.</summary>
    public bool CanCloseSelected
    {
        get
        {
            var s = Selected;
            // The user's own shift is excluded because it is closed through CloseMineAsync
            // instead.
            return s is not null && s.IsOpen && (s.Summary.ShiftId != _mine?.ShiftId)
                   && Session?.Can(Permission.DeviceSettings) == true;
        }
    }

    public bool CanOpenDrawer => Session?.Can(Permission.OpenDrawer) == true;

    private void Say(string s, bool error = false)
    {
        Status = s;
        StatusError = error;
    }

    /// <summary>
    /// Computed properties that depend on _mine, _shared or Session cannot notify on their own, so
    /// this announces them all after _mine changes.
    /// </summary>
    private void RaiseMine()
    {
        foreach (var name in new[]
                 {
                     nameof(CanOpenDrawer), nameof(IsOpen), nameof(IsClosed), nameof(MyTitle), nameof(MySub),
                     nameof(ExpectedBig), nameof(CanMove), nameof(CanFixOpening), nameof(CanCloseSelected),
                     nameof(CanHandover), nameof(SharedShift),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Local formatter used for the breakdown rows: two decimals in the Fmt.Tr culture followed by
    /// the lira sign.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Fmt.Tr) + " ₺";

    /// <summary>Vardiya dökümünün satırları. <paramref name="closing"/> true ise sayılan nakit ve
    /// kasa farkı da eklenir.</summary>
    private static IEnumerable<CashLine> Lines(ShiftSummary s, bool closing)
    {
        yield return new("Açılış nakdi", M(s.OpeningCash), false, false, false);
        yield return new("Nakit satış", "+" + M(s.CashSales), false, false, false);
        // Collections can be negative, so the plus sign is added only for positive amounts; M
        // supplies the minus.
        if (s.CashCollections != 0) yield return new("Nakit cari tahsilat", (s.CashCollections > 0 ? "+" : "") + M(s.CashCollections), false, false, false);
        if (s.CashIn != 0) yield return new("Kasa girişi", "+" + M(s.CashIn), false, false, false);
        if (s.CashRefunds != 0) yield return new("Nakit iade", "−" + M(s.CashRefunds), false, true, false);
        if (s.Cancellations != 0) yield return new("Satış iptali (nakit)", "−" + M(s.Cancellations), false, true, false);
        // Kasa çıkışı (CashOut) giderleri de içerir; iki kez düşülmesin diye net gösterilir.
        if (s.CashOut - s.Expenses != 0) yield return new("Kasa çıkışı", "−" + M(s.CashOut - s.Expenses), false, true, false);
        // Example: CashOut 150 with Expenses 50 shows "Kasa çıkışı −100" and "Gider −50", so the
        // two rows deduct 150 in total.
        if (s.Expenses != 0) yield return new("Gider", "−" + M(s.Expenses), false, true, false);
        yield return new("Kasada olması gereken nakit", M(s.ExpectedCash), true, false, false);
        // Counted cash and difference appear only in closing views and only once a count exists,
        // so an open shift's detail stops at the expected cash.
        if (closing && s.CountedCash is { } counted)
        {
            yield return new("Sayılan nakit", M(counted), false, false, false);
            // A null Difference prints as zero, and because comparing null with zero yields false,
            // it is not flagged as a deduction.
            yield return new("Kasa farkı", M(s.Difference.GetValueOrDefault()), true, s.Difference < 0, false);
        }

        yield return new("", "", false, false, true);
        yield return new($"Satış ({s.SaleCount} adet)", M(s.TotalSales), false, false, false);
        yield return new("  kart (nakde dahil değil)", M(s.CardSales), false, false, false);
        yield return new("  veresiye (nakde dahil değil)", M(s.AccountSales), false, false, false);
        if (s.CardCollections != 0) yield return new("Kart cari tahsilat", M(s.CardCollections), false, false, false);
        if (s.CardRefunds != 0) yield return new("Kart iade", M(s.CardRefunds), false, false, false);
        if (s.AccountRefunds != 0) yield return new("Cariye iade", M(s.AccountRefunds), false, false, false);
        if (s.DiscountTotal != 0) yield return new("İndirim toplamı", M(s.DiscountTotal), false, false, false);
    }

    /// <summary>
    /// Runs once; the chips persist across later LoadAsync calls.
    /// </summary>
    private void EnsurePeriods()
    {
        if (Periods.Count > 0) return;
        foreach (var (key, label) in new[] { ("today", "Bugün"), ("week", "Son 7 gün"), ("month", "Bu ay") })
            Periods.Add(new PeriodChip(key, label, OnPeriod));
        _settingPeriod = true;
        // The flag keeps OnPeriod, if it is reached through this selection, from starting its own
        // history load; LoadAsync loads history itself right after.
        Periods[1].IsSelected = true; // Son 7 gün
        _settingPeriod = false;
    }

    private void OnPeriod(PeriodChip chip)
    {
        // Other chips are deselected before the flag check, so exactly one chip stays selected
        // even during programmatic selection.
        foreach (var p in Periods)
            if (!ReferenceEquals(p, chip)) p.IsSelected = false;
        if (_settingPeriod) return;

        var today = DateTime.Today;
        // Assigning From and To each fires a change hook; the flag stops both, and the single load
        // below runs instead.
        _settingPeriod = true;
        (From, To) = chip.Key switch
        {
            "today" => (today, today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (today.AddDays(-7), today),
        };
        _settingPeriod = false;
        _ = LoadHistoryAsync();
    }

    public async Task LoadAsync()
    {
        if (Session is null) return;

        // Chips must exist before history loads, because the From and To hooks iterate Periods.
        EnsurePeriods();
        _shared = (await _settings.GetAsync()).SharedShift;
        Guid? open = await _shifts.GetOpenAsync(Session.Id);
        // No open shift leaves _mine null, and MyLines stays empty.
        _mine = open is { } id ? await _shifts.SummaryAsync(id) : null;

        MyLines.Clear();
        if (_mine is not null)
            foreach (var line in Lines(_mine, false)) MyLines.Add(line);

        RaiseMine();
        await LoadHistoryAsync();
    }

    /// <summary>Seçili tarih aralığındaki vardiyaları yükler, personel seçeneklerini yeniden kurar
    /// ve süzgeci uygular; seçili vardiya listede kalıyorsa seçili tutulur.</summary>
    private async Task LoadHistoryAsync()
    {
        if (Session is null) return;
        // Captured before anything changes, so the same shift can be reselected once the rows are
        // recreated.
        var keep = Selected?.Summary.ShiftId;
        // An inverted range is reported and the previous history stays on screen.
        if (To.Date < From.Date) { Say("Bitiş tarihi başlangıçtan önce olamaz.", error: true); return; }

        // The range runs from local midnight of From to local midnight after To, converted to UTC,
        // so the whole To day is included; From equal to To covers exactly one day.
        _historyAll = await _shifts.ListForAsync(Session, From.Date.ToUniversalTime(), To.Date.AddDays(1).ToUniversalTime(), false);

        // Personel seçeneği geçmişten yeniden doldurulur, seçili değer listede artık yoksa "Tüm personel"e döner.
        var keepStaff = StaffFilter ?? AllStaff;
        _rebuilding = true;
        try
        {
            if (StaffOptions.Count == 0) StaffOptions.Add(new(AllStaff, "Tüm personel"));
            // Index 0 is always the "Tüm personel" entry; every later entry is removed except the
            // one matching the current filter, so the bound selection is not dropped during the
            // rebuild.
            for (var i = StaffOptions.Count - 1; i >= 1; i--)
                if (StaffOptions[i].Value != keepStaff) StaffOptions.RemoveAt(i);
            // Cashier names are added once each, sorted case-insensitively under the Turkish
            // culture, skipping the name that was kept.
            foreach (var name in _historyAll.Select(s => s.Cashier).Distinct().OrderBy(n => n, StringComparer.Create(Fmt.Tr, true)))
                if (StaffOptions.All(o => o.Value != name)) StaffOptions.Add(new(name, name));
            StaffFilter = StaffOptions.Any(o => o.Value == keepStaff) ? keepStaff : AllStaff;
        }
        finally
        {
            _rebuilding = false;
        }
        OnPropertyChanged(nameof(StaffFilter)); // Liste yeniden kurulduktan sonra seçimin görünümde tazelenmesi için
        // Because _rebuilding suppressed refiltering, the filter is applied here once, passing the
        // shift that was selected before the load.
        ApplyHistoryFilter(keep);
    }

    /// <summary>İstemci tarafı süzgeç + seçimi koruma; yeniden yükleme YOK (bkz. LoadHistoryAsync).</summary>
    private void ApplyHistoryFilter(Guid? keep = null)
    {
        // Called without an argument from the filter hooks, the current selection is what gets
        // preserved.
        keep ??= Selected?.Summary.ShiftId;

        IEnumerable<ShiftSummary> list = _historyAll;
        var staff = StaffFilter ?? AllStaff;
        if (staff != AllStaff) list = list.Where(s => s.Cashier == staff);
        // Case 3 keeps only shifts whose Difference is non-null and nonzero, so open shifts
        // without a count never match.
        list = StateFilter switch { 1 => list.Where(s => s.IsOpen), 2 => list.Where(s => !s.IsOpen), 3 => list.Where(s => s.Difference is not 0m and { } d && d != 0m), _ => list };
        var filtered = list.ToList();

        History.Clear();
        foreach (var s in filtered) History.Add(new(s));

        var closed = filtered.Where(s => !s.IsOpen).ToList();
        HistorySummary = filtered.Count == 0
            ? ""
            : $"{filtered.Count} vardiya · {filtered.Count(s => s.IsOpen)} açık · satış {Fmt.M(filtered.Sum(s => s.TotalSales))}"
            + $" · fark {Fmt.M(closed.Sum(s => s.Difference ?? 0))}";
        IsHistoryEmpty = filtered.Count == 0;
        HistoryEmptyTitle = HasHistoryFilters ? "Bu süzgeçlere uyan vardiya yok" : "Bu tarihlerde vardiya yok";

        // Geçmiş yeniden kurulunca seçim yeni nesnelere taşınır; eski nesnenin durumu güncel kalmaz.
        Selected = History.FirstOrDefault(h => h.Summary.ShiftId == keep)
                   ?? History.FirstOrDefault(h => h.Summary.ShiftId == _mine?.ShiftId)
                   ?? History.FirstOrDefault();
        // With no selection the hook does not load details, so the detail panel and movement list
        // are cleared here.
        if (Selected is null) { DetailLines.Clear(); _movesAll = []; ApplyMoveFilter(); }
    }

    /// <summary>Seçili vardiyanın dökümünü açar. Döküm önce gelir; hareketler gecikirse o arada
    /// boş kalır.</summary>
    private async Task LoadDetailAsync()
    {
        // Cleared first so a previous shift's lines never sit beside a new selection while
        // movements load.
        DetailLines.Clear();
        _movesAll = [];
        var s = Selected;
        if (s is null) { ApplyMoveFilter(); return; }

        foreach (var line in Lines(s.Summary, closing: true)) DetailLines.Add(line);

        // After this await the selection may have changed; the check below drops results that
        // belong to an earlier selection.
        var moves = await _shifts.MovementsAsync(s.Summary.ShiftId);

        // Kullanıcı başka bir vardiyaya tıkladıysa bunu titretmeyelim.
        if (Selected?.Summary.ShiftId != s.Summary.ShiftId) return;

        _movesAll = moves.Select(r => new CashMoveItem(r)).ToList();
        ApplyMoveFilter();
    }

    private void ApplyMoveFilter()
    {
        // The query and each row's type, description and user are normalized the same way, and the
        // match is a substring test on the joined text.
        var key = TextNormalizer.Normalize(MoveSearch);
        // Boş aramada süzgeç atlanır; eşleşme yoksa ayrı bir boş-metin gösterilir.
        var shown = key.Length == 0 ? _movesAll : _movesAll.Where(m => TextNormalizer.Normalize(m.Type + " " + m.Description + " " + m.User).Contains(key)).ToList();
        Moves.Clear();
        foreach (var m in shown) Moves.Add(m);
        // The empty state is shown only when a shift is selected; with no selection the list is
        // simply empty.
        IsMovesEmpty = Selected is not null && shown.Count == 0;
        MovesEmptyTitle = key.Length > 0 ? "Bu aramaya uyan kasa hareketi yok" : "Bu vardiyada kasa hareketi yok";
    }

    /// <summary>Çekmeceyi açar; açan kişiden bir sebep istenir.</summary>
    [RelayCommand]
    private async Task OpenDrawerAsync()
    {
        var u = Session;
        if (u is null) return;
        var reason = _dialogs.Prompt("Çekmeceyi aç", "Çekmeceyi neden açıyorsunuz? (ör. bozuk para, kontrol)", "");
        // Cancelling the prompt returns null and nothing is opened; an empty reason is still
        // passed on.
        if (reason is null) return;
        var r = await _drawer.OpenAsync(reason, u, true);
        // The drawer service's message is shown either way, marked as an error when the drawer did
        // not open.
        Say(r.Message, error: !r.Opened);
    }

    [RelayCommand]
    private void ClearHistoryFilters()
    {
        // Each assignment fires its own hook, so the history is refiltered twice.
        StaffFilter = AllStaff;
        StateFilter = 0;
    }

    // ── Kasa mutasyonları ────────────────────────────────────────────────────

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (Session is null) return;

        // A blank entry opens the shift with 0; a nonblank entry must parse and be zero or more,
        // so "abc" or "-5" is rejected before the service is called.
        decimal amount = 0;
        if (OpeningText.Trim().Length > 0 && (!Fmt.TryDec(OpeningText, out amount) || amount < 0))
        {
            Say("Açılış tutarı geçersiz.", error: true);
            return;
        }

        try
        {
            await _shifts.OpenAsync(Session.Id, amount);
            OpeningText = "";
            SoundService.Instance.Play(SoundEvent.ShiftOpened);
            Say("Kasa " + Fmt.M(amount) + " açılış nakdiyle açıldı.");
            // Reloading picks up the new shift as _mine and refreshes history.
            await LoadAsync();
        }
        catch (PosException ex)
        {
            Say(ex.Message, error: true);
        }
    }

    [RelayCommand]
    private async Task FixOpeningAsync()
    {
        var m = _mine;
        if (Session is null || m is null) return;

        // The dialog is prefilled with the current opening cash; cancelling returns null and
        // nothing changes.
        var counted = _dialogs.AskAmount("Açılış nakdi", "Vardiya başında kasada bulunan nakit:", m.OpeningCash);
        if (counted is not { } amount) return;

        try
        {
            await _shifts.SetOpeningCashAsync(m.ShiftId, amount, Session);
            Say("Açılış nakdi güncellendi.");
            await LoadAsync();
        }
        catch (PosException ex)
        {
            Say(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Kasa hareketi kaydeder — kim, ne zaman, ne kadar, hangi nedenle; kapanışta beklenen nakde yansır.
    /// </summary>
    private async Task MoveAsync(CashMovementType type, string title, string hint)
    {
        if (Session is null) return;
        var move = _dialogs.AskCashMove(title, hint);
        if (move is null) return;

        try
        {
            // The signed-in user's id is passed rather than a shift id, so the service determines
            // the target shift; PosException messages from it are shown to the user.
            await _shifts.CashMoveAsync(Session.Id, type, move.Value.amount, move.Value.note);
            Say(title + ": " + Fmt.M(move.Value.amount) + " kaydedildi.");
            await LoadAsync();
        }
        catch (PosException ex)
        {
            Say(ex.Message, error: true);
        }
    }

    [RelayCommand]
    private Task CashInAsync() => MoveAsync(CashMovementType.CashIn, "Kasa girişi", "ör. bozuk para, bankadan çekilen nakit");

    [RelayCommand]
    private Task CashOutAsync() => MoveAsync(CashMovementType.CashOut, "Kasa çıkışı", "ör. bankaya yatırılan, patrona teslim");

    [RelayCommand]
    private Task ExpenseAsync() => MoveAsync(CashMovementType.Expense, "Gider", "ör. temizlik malzemesi, kargo");

    private async Task CloseAsync(ShiftSummary s)
    {
        if (Session is null) return;
        // The summary is fetched again so the close dialog shows an expected cash that includes
        // movements made since the list loaded.
        var fresh = await _shifts.SummaryAsync(s.ShiftId);
        var input = _dialogs.AskCloseShift(fresh);
        if (input is not { } close) return;
        var (counted, note) = close;

        try
        {
            var done = await _shifts.CloseAsync(s.ShiftId, counted, note, Session);
            SoundService.Instance.Play(SoundEvent.ShiftClosed);
            Say($"Kasa kapatıldı. Beklenen {Fmt.M(done.ExpectedCash)}, sayılan {Fmt.M(done.CountedCash.GetValueOrDefault())}, fark {Fmt.M(done.Difference.GetValueOrDefault())}.");
            await LoadAsync();
            // LoadAsync may pick a different selection, so the closed shift is selected again if
            // it is still in the filtered list.
            Selected = History.FirstOrDefault(h => h.Summary.ShiftId == s.ShiftId) ?? Selected;
        }
        catch (PosException ex)
        {
            Say(ex.Message, error: true);
        }
    }

    [RelayCommand]
    private async Task CloseMineAsync()
    {
        if (_mine is not null) await CloseAsync(_mine);
    }

    [RelayCommand]
    private async Task HandoverAsync()
    {
        // CanHandover is checked again because the command can run without the view rechecking the
        // property.
        if (Session is null || _mine is null || !CanHandover) return;

        var s = await _shifts.SummaryAsync(_mine.ShiftId);
        var input = _dialogs.AskHandover(s, Session.Id);
        if (input is null) return;

        try
        {
            var r = await _shifts.HandoverAsync(s.ShiftId, input.Receiver.Id, input.Counted, input.Note, Session);
            Say($"Kasa {r.To} adına devredildi. Beklenen {Fmt.M(r.Expected)}, sayılan {Fmt.M(r.Counted)}, fark {Fmt.M(r.Difference)}.");
            // The receiver is passed to listeners, which handle whatever follows the handover;
            // this method does not reload the screen.
            HandedOver?.Invoke(input.Receiver);
        }
        catch (PosException ex)
        {
            Say(ex.Message, error: true);
        }
    }

    [RelayCommand]
    private async Task CloseSelectedAsync()
    {
        // The guard repeats the permission and ownership checks, so the user's own shift cannot be
        // closed through this path.
        if (CanCloseSelected && Selected is { } s) await CloseAsync(s.Summary);
    }

    // ── Rapor ─────────────────────────────────────────────────────────────────

    /// <summary>Seçili vardiyanın raporunu fiş yazıcısına gönderir (yazdırma kuyruğu üzerinden).</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (Session is null || Selected is not { } s) return;
        try
        {
            await _shifts.PrintReportAsync(s.Summary.ShiftId, Session);
            // The report is created first, then the pending print jobs are processed so it prints
            // immediately.
            await _print.ProcessPendingAsync();
            Say("Vardiya raporu yazıcıya gönderildi.");
        }
        catch (PosException ex) { Say(ex.Message, error: true); }
    }

    [RelayCommand]
    private async Task ExportAsync(string ext)
    {
        var s = Selected;
        if (s is null) return;

        var path = _dialogs.SaveFile(
            $"vardiya-{DateTime.SpecifyKind(s.Summary.OpenedAt, DateTimeKind.Utc).ToLocalTime():yyyyMMdd-HHmm}.{ext}",
            ext == "pdf" ? "PDF|*.pdf" : "Excel|*.xlsx");
        if (path is null) return;

        try
        {
            var r = await _shifts.ReportAsync(s.Summary.ShiftId);
            TableExporter.Save(r, path, (await _settings.GetAsync()).BusinessName);
            Say("Vardiya raporu kaydedildi: " + path);
        }
        catch (Exception ex)
        {
            Say("Rapor kaydedilemedi: " + ex.Message, error: true);
        }
    }

    partial void OnFromChanged(DateTime value)
    {
        // The flag is set during chip clicks; a manual date edit clears every chip, since the
        // range no longer matches a preset.
        if (_settingPeriod) return;
        foreach (var p in Periods) p.IsSelected = false;
        _ = LoadHistoryAsync();
    }

    partial void OnToChanged(DateTime value)
    {
        if (_settingPeriod) return;
        foreach (var p in Periods) p.IsSelected = false;
        _ = LoadHistoryAsync();
    }

    partial void OnSelectedChanged(ShiftItem? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(DetailTitle));
        OnPropertyChanged(nameof(CanCloseSelected));
        // Each selection change starts a detail load; LoadDetailAsync drops results that arrive
        // after the selection has moved on.
        _ = LoadDetailAsync();
    }

    partial void OnStaffFilterChanged(string value)
    {
        if (value is null)
        {
            // A null value from the view is replaced by writing the backing field directly, with
            // no notification and no refilter.
            staffFilter = AllStaff;
            return;
        }
        OnPropertyChanged(nameof(HasHistoryFilters));
        // During a rebuild LoadHistoryAsync applies the filter itself once the option list is
        // complete.
        if (!_rebuilding) ApplyHistoryFilter();
    }

    partial void OnStateFilterChanged(int value)
    {
        OnPropertyChanged(nameof(HasHistoryFilters));
        ApplyHistoryFilter();
    }

    /// <summary>
    /// Only the already loaded movements are refiltered; the service is not called again.
    /// </summary>
    partial void OnMoveSearchChanged(string value) => ApplyMoveFilter();
}
