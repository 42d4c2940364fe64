/*
 * Runs the audit-log screen: the date range, staff filter and text filter build one AuditQuery,
 * which fills Rows for display and keeps a ReportTable for export. Changing From, To or UserId
 * starts a query unless _loading is set. LoadAsync and Period set _loading while they change
 * several values, then run a single query themselves. Every RunAsync takes a version number and
 * drops its results or error if a newer run has started since. RunAsync returns at once while
 * Session is null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Infrastructure.Reporting;
using System.Collections.ObjectModel;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// İşlem kayıtları ekranının durumu. Sorgu sonucu tablo olarak dışa aktarılabilir.
/// </summary>
public sealed partial class AuditViewModel : ObservableObject
{
    public SessionUser? Session { get; set; }

    [ObservableProperty] private DateTime from;
    [ObservableProperty] private DateTime to;
    [ObservableProperty] private Guid userId;
    [ObservableProperty] private string text = "";
    [ObservableProperty] private string countText = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;

    public ObservableCollection<AuditRow> Rows { get; } = [];

    /// <summary>Personel filtresi; Guid.Empty = Tüm personel.</summary>
    public ObservableCollection<StaffOption> StaffOptions { get; } = [];

    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;

    public AuditViewModel(IAuditService service, IDayEndService staffSource,
        ISettingsService settings, IDialogs dialogs)
    {
        _audit = service;
        _staffSource = staffSource;
        _settings = settings;
        _dialogs = dialogs;
        from = DateTime.Today.AddDays(-6);
        to = DateTime.Today;
    }
    private readonly IAuditService _audit;
    private readonly IDayEndService _staffSource;
    private readonly ISettingsService _settings;
    private readonly IDialogs _dialogs;

    /// <summary>
    /// Dönem ya da personel değişince rapor yeniden sorgulanır; toplu
    /// değişiklik sırasında (_loading) sorgu yapılmaz.
    /// </summary>
    partial void OnFromChanged(DateTime value) { if (!_loading)
        {
            _ = RunAsync();
        } }
    partial void OnToChanged(DateTime value) { if (!_loading)
        {
            _ = RunAsync();
        } }
    partial void OnUserIdChanged(Guid value) { if (!_loading)
        {
            _ = RunAsync();
        } }
    private void Say(string s, bool err = false) { Status = s; StatusError = err; }
    private ReportTable? _table;
    private bool _loading;
    /// <summary>
    /// Bumped by every RunAsync call, including ones that return early; only the run holding the
    /// latest number may publish rows, status or the export table.
    /// </summary>
    private int _runVersion;

    /// <summary>Personel listesini kur ve raporu getir.</summary>
    public async Task LoadAsync()
    {
        _loading = true;
        var keep = UserId;
        StaffOptions.Clear();
        StaffOptions.Add(new StaffOption(Guid.Empty, "Tüm personel"));
        foreach (var (id, name) in await _staffSource.StaffOptionsAsync())
        {
            StaffOptions.Add(new StaffOption(id, name));
        }
        // Yeniden yüklemede seçim kaybolmasın — bulunmazsa Tüm personel'e döner.
        UserId = StaffOptions.Any(o => o.Value == keep) ? keep : Guid.Empty;
        // Cleared before the explicit RunAsync, so the reload issues exactly one query rather than
        // one from the UserId change as well.
        _loading = false;
        await RunAsync();
    }

    [RelayCommand]
    private void Period(string key)
    {
        var today = DateTime.Today;
        // Blocks the change handlers while both ends are assigned. On the 15th, "month" gives the
        // 1st to the 15th, and any unknown key gives the last seven days including today.
        _loading = true;
        (From, To) = key switch
        {
            "today" => (today, today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (today.AddDays(-6), today),
        };
        _loading = false;
        _ = RunAsync();
    }

    [RelayCommand]
    public async Task RunAsync()
    {
        // Incremented before the Session and date checks, so even a run that returns early makes
        // older pending runs stale.
        var version = ++_runVersion;
        if (Session is null)
        {
            return;
        }
        if (To.Date < From.Date)
        {
            Say("Bitiş tarihi başlangıçtan önce olamaz.", err: true);
            return;
        }
        try
        {
            // The end bound is midnight after To, so To is included: From = To = today covers
            // today 00:00 to tomorrow 00:00 local time, converted to UTC. "All staff" (Guid.Empty)
            // and blank text are sent as null.
            var query = new AuditQuery(From.Date.ToUniversalTime(), To.Date.AddDays(1).ToUniversalTime(),
                UserId == Guid.Empty ? null : UserId,
                string.IsNullOrWhiteSpace(Text) ? null : Text, 2000);
            // Dışa aktarılacak tablo ve ekrandaki satırlar aynı sorguyla alınır.
            var table = await _audit.ReportAsync(query, Session);
            var rows = await _audit.QueryAsync(query, Session);
            // Another run started during the awaits, so these results are discarded.
            if (version != _runVersion)
            {
                return;
            }
            _table = table;
            Rows.Clear();
            foreach (var row in rows)
            {
                Rows.Add(row);
            }
            CountText = _table.Footer ?? "";
            // HasRows and IsEmpty are computed from Rows, so their change must be raised by hand.
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(IsEmpty));
            Say("");
        }
        catch (PosException ex)
        {
            // Only PosException is turned into a status message, and only for the latest run.
            if (version == _runVersion)
            {
                Say(ex.Message, err: true);
            }
        }
    }

    [RelayCommand]
    private async Task ExportAsync(string ext)
    {
        if (_table is null || Rows.Count == 0)
        {
            return;
        }
        // Taken before the awaits, so a run that finishes while the dialog is open cannot swap the
        // table being exported.
        var table = _table;
        var path = _dialogs.SaveFile($"islem-kayitlari-{From:yyyyMMdd}-{To:yyyyMMdd}.{ext}",
            ext switch { "pdf" => "PDF|*.pdf", "xlsx" => "Excel çalışma kitabı|*.xlsx", _ => "CSV|*.csv" });
        if (path is null)
        {
            return;
        }
        try
        {
            // Any failure, whether from the settings or from the exporter, ends up as an error
            // status.
            TableExporter.Save(table, path, (await _settings.GetAsync()).BusinessName);
            Say("Kayıtlar dışa aktarıldı: " + path);
        }
        catch (Exception ex)
        {
            Say("Dışa aktarılamadı: " + ex.Message, err: true);
        }
    }
}
