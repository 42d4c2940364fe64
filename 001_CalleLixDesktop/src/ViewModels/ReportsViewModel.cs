/*
 * View-model for a reports screen: a list of report definitions with a day-end entry pinned first,
 * period chips that set a From/To range, and a result table. Selecting a report, editing a date or
 * picking a chip calls RunAsync, which fetches the whole table from the catalog once and keeps its
 * rows in memory. Search text and column sorting are then applied locally by ApplyRows into Rows
 * without refetching. A version counter discards results from runs overtaken by newer ones, and
 * _settingPeriod stops the date handlers from reacting while a chip writes both dates. Nothing
 * runs until Session and Selected are set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Infrastructure.Reporting;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Sol listedeki bir rapor satırı.</summary>
public sealed class ReportItem : ObservableObject
{
    /// <summary>
    /// Name and Group are read through from the wrapped definition on each access.
    /// </summary>
    public ReportItem(ReportDef d) => Def = d;
    public ReportDef Def { get; }
    public string Name => Def.Name;
    public string Group => Def.Group;
}

public sealed partial class PeriodChip : ObservableObject
{
    /// <summary>
    /// Called only when the chip becomes selected, so clearing IsSelected never calls back and
    /// OnPeriod can deselect other chips without recursing.
    /// </summary>
    private readonly Action<PeriodChip> _onSelected;
    public PeriodChip(string key, string name, Action<PeriodChip> onSelected)
    {
        _onSelected = onSelected; Key = key; Name = name;
    }
    public string Key { get; }
    public string Name { get; }
    [ObservableProperty] private bool isSelected;
    partial void OnIsSelectedChanged(bool value) { if (value) _onSelected(this); }
}

/// <summary>
/// Raporlar ekranı — sola rapor listesi, sağa sonuç tablosu.
/// <para>
/// Rapor bir kez çekilir; arama kutusu ve sütun sıralaması bellekteki
/// satırlara <see cref="ApplyRows"/> ile uygulanır.
/// </para>
/// </summary>
public sealed partial class ReportsViewModel : ObservableObject
{
    private readonly IReportCatalog _catalog;
    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Key of the built-in day-end entry; runs for it go to DayEnd instead of the catalog.
    /// </summary>
    public const string DayEndKey = "day-end";

    public ObservableCollection<ReportItem> Reports { get; } = new();
    public ObservableCollection<PeriodChip> Periods { get; } = new();
    public ObservableCollection<string[]> Rows { get; } = new();
    public DayEndViewModel DayEnd { get; }

    public event Action<ReportTable>? TableChanged;

    public ReportsViewModel(IReportCatalog catalog, IDialogs dialogs, ISettingsService settings, DayEndViewModel dayEnd)
    {
        _catalog = catalog;
        _dialogs = dialogs;
        _settings = settings;
        DayEnd = dayEnd;
        // LoadAsync relies on "today" being at index 0 of Periods.
        foreach (var (key, name) in new[]
                 {
                     ("today", "Bugün"), ("yesterday", "Dün"), ("week", "Bu hafta"),
                     ("lastweek", "Geçen hafta"), ("month", "Bu ay"), ("lastmonth", "Geçen ay"),
                     ("year", "Bu yıl")
                 })
            Periods.Add(new PeriodChip(key, name, OnPeriod));
    }

    [ObservableProperty] private ReportItem? selected;

    /// <summary>
    /// The derived flags depend on Selected, so their notifications are raised by hand before a new
    /// run is started without awaiting it.
    /// </summary>
    partial void OnSelectedChanged(ReportItem? value)
    {
        OnPropertyChanged(nameof(UsesPeriod));
        OnPropertyChanged(nameof(IsDayEnd));
        OnPropertyChanged(nameof(IsTable));
        _ = RunAsync();
    }

    public bool IsDayEnd => Selected?.Def.Key == DayEndKey;
    public bool IsTable => !IsDayEnd;

    private SessionUser? _session;
    public SessionUser? Session
    {
        get => _session;
        // Also hands the session to DayEnd so both parts work under the same user.
        set { _session = value; DayEnd.Session = value; }
    }

    // Dönem seçiciler — dönem kullanmayan raporlarda (bkz. UsesPeriod) gizlenir.
    [ObservableProperty] private DateTime from = DateTime.Today;
    [ObservableProperty] private DateTime to = DateTime.Today;

    partial void OnFromChanged(DateTime value)
    {
        // A chip writing both dates sets the flag, so only a manual date edit clears the chips and
        // reruns.
        if (_settingPeriod) return;
        foreach (var p in Periods) p.IsSelected = false;
        _ = RunAsync();
    }

    partial void OnToChanged(DateTime value)
    {
        if (_settingPeriod) return;
        foreach (var p in Periods) p.IsSelected = false;
        _ = RunAsync();
    }

    // Üstbilgi ve durum bölgesi.
    [ObservableProperty] private string title = "";
    [ObservableProperty] private string subTitle = "";
    [ObservableProperty] private string footer = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private bool isBusy;

    // Tablo.
    [ObservableProperty] private string rowSearch = "";
    [ObservableProperty] private string rowCount = "";

    partial void OnRowSearchChanged(string value) => ApplyRows();

    /// <summary>Raporun tam, filtre uygulanmamış hâli.</summary>
    public ReportTable? Table { get; private set; }
    private List<string[]> _allRows = new();
    private int _sortCol = -1;
    private bool _sortDesc;
    private bool _settingPeriod;
    private int _version;

    /// <summary>
    /// Kısayol: bir dönem anahtarını varsayılan tarih aralığına çevirir.
    /// key düzeni: "today" (Bugün), "yesterday", "week", "lastweek", "month", "lastmonth", "year".
    /// Bu, dönemi değiştirdiğimizde hangi tarihlerin gösterileceğini belirler.
    /// </summary>
    private void OnPeriod(PeriodChip c)
    {
        foreach (var other in Periods) if (other != c) other.IsSelected = false;
        var today = DateTime.Today;
        // Moves back to Monday: Sunday has DayOfWeek 0, so (0+6)%7 = 6 days back; Wednesday is 3,
        // so 2 days back.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var (d, e) = c.Key switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (weekStart, today),
            "lastweek" => (weekStart.AddDays(-7), weekStart.AddDays(-1)),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "lastmonth" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                            new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            "year" => (new DateTime(today.Year, 1, 1), today),
            _ => (today, today)
        };
        // With the flag set, the From/To handlers neither clear the chips nor start runs of their
        // own, so one RunAsync covers the whole change.
        _settingPeriod = true; From = d; To = e; _settingPeriod = false;
        _ = RunAsync();
    }
    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    /// <summary>
    /// Raporlar ekranı yüklenirken çağrılır — rapor listesini doldurup ilk raporu çalıştırır.
    /// </summary>
    public async Task LoadAsync()
    {
        // Remembers the selected key so a reload keeps the same report selected if it still
        // exists.
        var keep = Selected?.Def.Key;
        var list = await _catalog.ListAsync();
        Reports.Clear();
        // Gün sonu özeti artık normal raporlar gibi solda durur; ilk sırada.
        Reports.Add(new ReportItem(new ReportDef(DayEndKey, "Gün sonu raporu", "Gün sonu", true, null)));
        foreach (var r in list) Reports.Add(new ReportItem(r));
        await DayEnd.LoadAsync();

        // Dönem seçilmemişse ve aralık bugünse varsayılan kısayol işaretlenir.
        if (!Periods.Any(p => p.IsSelected) && From == To && From == DateTime.Today)
        {
            _settingPeriod = true;
            Periods[0].IsSelected = true;   // Bugün
            _settingPeriod = false;
        }

        // Setting Selected already starts a run through OnSelectedChanged; the awaited run below
        // supersedes it via the version counter.
        Selected = Reports.FirstOrDefault(r => r.Def.Key == keep) ?? Reports.FirstOrDefault();
        await RunAsync();
    }

    /// <summary>
    /// Rapor çalıştırma — seçili raporu ilgili <see cref="IReportCatalog.BuildAsync"/>
    /// üzerinden çek, ekrana aktar.
    /// </summary>
    public async Task RunAsync()
    {
        if (Session is null || Selected is null) return;
        var selected = Selected;
        // Day-end runs return here without touching the version counter or IsBusy.
        if (selected.Def.Key == DayEndKey) { await DayEnd.RunAsync(); return; }
        // Bumped before the range check, so even a rejected range makes results from older
        // in-flight runs stale.
        var version = ++_version;
        if (To < From) { Say("Bitiş tarihi başlangıçtan önce olamaz.", true); return; }
        IsBusy = true;
        try
        {
            // Tarih aralığı, iş gününün başlangıç saatine göre kaydırılır.
            var dw = BusinessDay.Window(From, To, (await _settings.GetAsync()).DayStartHour);
            var table = await _catalog.BuildAsync(selected.Def.Key, dw.Item1, dw.Item2,
                                                  Session);
            // A newer run has started meanwhile; dropping this result keeps the screen matching
            // the latest selection.
            if (version != _version) return;
            Table = table;
            Title = table.Title;
            SubTitle = table.SubTitle ?? ""; Footer = table.Footer ?? "";
            _allRows = table.Rows;
            // Sorting is reset because a column index from the previous report may not fit the new
            // one.
            _sortCol = -1;
            TableChanged?.Invoke(table);
            ApplyRows();
            Say("", false);
        }
        catch (PosException ex) { Say(ex.Message, true); }
        finally { if (version == _version) IsBusy = false; }
    }

    /// <summary>Ekrandaki (filtrelenmiş + sıralanmış) tabloyu yeniden kur.</summary>
    private void ApplyRows()
    {
        // Each row is matched as its cells joined by spaces, so a key can span neighbouring cells:
        // cells "12" and "5" give "12 5", which contains "2 5".
        var key = TextNormalizer.Normalize(RowSearch);
        IEnumerable<string[]> rows = key.Length == 0
            ? _allRows
            : _allRows.Where(r => TextNormalizer.Normalize(string.Join(" ", r)).Contains(key));

        // Seçili sütuna göre sırala; sayısal sütunlar sayı olarak karşılaştırılır.
        if (_sortCol >= 0)
        {
            // Numeric columns sort by parsed value so "100" comes after "9"; other columns use a
            // case-insensitive comparer built from Fmt.Tr.
            var numeric = Table?.NumericColumns?.Contains(_sortCol) == true;
            var cmp = StringComparer.Create(Fmt.Tr, true);
            rows = numeric
                ? (_sortDesc ? rows.OrderByDescending(r => NumberOf(Cell(r))) : rows.OrderBy(r => NumberOf(Cell(r))))
                : (_sortDesc ? rows.OrderByDescending(r => Cell(r), cmp) : rows.OrderBy(r => Cell(r), cmp));
        }

        // Materialized once so the Rows fill and the count come from the same evaluation of the
        // lazy query.
        var list = rows.ToList();
        Rows.Clear();
        foreach (var r in list) Rows.Add(r);
        // With 40 rows loaded and 7 matching the search this reads "7 / 40 satır"; without a
        // search just "40 satır".
        RowCount = Table is null ? ""
            : key.Length == 0 ? $"{_allRows.Count} satır"
            : $"{list.Count} / {_allRows.Count} satır";
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
    }

    /// <summary>Sıralama sütunundaki hücre; satırda yoksa boş.</summary>
    private string Cell(string[] r) => _sortCol >= r.Length ? "" : r[_sortCol] ?? "";

    /// <summary>Hücreyi sayıya çevirir; sayı değilse en küçük değer döner.</summary>
    private static decimal NumberOf(string s) =>
        Fmt.TryDec(s.Replace("%", "").Replace("+", ""), out var value) ? value : decimal.MinValue;

    /// <summary>Sütun başlığı: "index:sıra" — ApplyRows ile aynı filtredeki satırları sıralar.</summary>
    [RelayCommand]
    private void Sort(string arg)
    {
        // "3:desc" sorts column 3 descending, while "3" or "3:asc" sorts it ascending; a
        // non-numeric index is ignored and a negative one turns sorting off, since ApplyRows only
        // sorts for indices from 0 up.
        var parts = arg.Split(':');
        if (!int.TryParse(parts[0], out var col)) return;
        _sortCol = col;
        _sortDesc = parts.Length > 1 && parts[1] == "desc";
        ApplyRows();
    }

    /// <summary>
    /// Tells apart a search with no matches from a report that returned no rows.
    /// </summary>
    public string EmptyTitle => RowSearch.Trim().Length > 0 && _allRows.Count > 0
        ? "Bu aramaya uyan satır yok"
        : "Bu dönemde kayıt yok";
    /// <summary>
    /// Defaults to true while nothing is selected, so the date pickers stay visible.
    /// </summary>
    public bool UsesPeriod => !IsDayEnd && (Selected?.Def.UsesPeriod ?? true);
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// False until a table has loaded, so the empty-state message doesn't show before the first
    /// run.
    /// </summary>
    public bool IsEmpty => Table is not null && Rows.Count == 0;

    [RelayCommand]
    private async Task ExportAsync(string ext)
    {
        var table = Table;
        var selected = Selected;
        if (table is null || selected is null) return;
        // Period reports are named key-From-To.ext with dates as yyyyMMdd; others use the current
        // date. Any other ext gets the CSV filter but keeps its own extension in the name.
        var file = $"{selected.Def.Key}-" + (selected.Def.UsesPeriod
                      ? $"{From:yyyyMMdd}-{To:yyyyMMdd}" : DateTime.Now.ToString("yyyyMMdd")) + "." + ext;
        string? path;
        switch (ext)
        {
            case "pdf": path = _dialogs.SaveFile(file, "PDF|*.pdf"); break;
            case "xlsx": path = _dialogs.SaveFile(file, "Excel çalışma kitabı|*.xlsx"); break;
            default: path = _dialogs.SaveFile(file, "CSV|*.csv"); break;
        }
        // Null means the save dialog was cancelled.
        if (path is null) return;
        try
        {
            var business = (await _settings.GetAsync()).BusinessName;
            // Saves the full Table, so the search filter and sort on screen don't affect the file.
            TableExporter.Save(table, path, business);
            Say($"Rapor kaydedildi: {path}", false);
        }
        catch (Exception ex) { Say($"Rapor kaydedilemedi: {ex.Message}", true); }
    }
}

/// <summary>Etiketli bir seçenek — combo'larda (ValuePath/DisplayMemberPath yerine) kullanılıyor.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Combo boxes show the label because they display an item's ToString.
    /// </summary>
    public override string ToString() => Label;
}
