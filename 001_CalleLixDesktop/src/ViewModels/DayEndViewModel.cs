/*
 * Drives the sales end-of-day report screen. The date range, terminal, shift and staff filters are
 * bound properties, and their change handlers rebuild the report through IDayEndService. Each
 * result is spread into summary strip lines, section tables and derived display strings. LoadAsync
 * must run first: it fetches the business day, fills the terminal and staff options, then
 * ReloadScopeAsync refreshes the shift options for the range and calls RunAsync. The _loading flag
 * mutes change handlers while code sets several filters, so only one rebuild follows, and _version
 * lets only the newest RunAsync result land. Export, print and day-close commands act on the last
 * built Report and Document.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Satış gün sonu raporu: istenen aralığın ciro, KDV, iade, kasa, maliyet/kâr dökümü.</summary>
public sealed partial class DayEndViewModel(IDayEndService svc, IDialogs dialogs, IPrintService print) : ObservableObject
{
    private readonly IDayEndService svc = svc;
    private readonly IDialogs dialogs = dialogs;
    private readonly IPrintService print = print;

    [ObservableProperty] private Guid terminalId;        // Guid.Empty = tüm kasalar
    [ObservableProperty] private bool showTerminalFilter;
    [ObservableProperty] private DateTime from = DateTime.Today;
    [ObservableProperty] private DateTime to = DateTime.Today;
    [ObservableProperty] private Guid shiftId;           // Guid.Empty = tümü
    [ObservableProperty] private Guid userId;            // Guid.Empty = tüm personel
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;

    /// <summary>
    /// When true, the filter change handlers skip rebuilding, so code can set several filters in a
    /// row without each one starting its own reload.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented on every RunAsync call; a finished request applies its result only if its number
    /// is still current.
    /// </summary>
    private int _version;
    /// <summary>
    /// Holds the local date until LoadAsync replaces it with the service's business day, which
    /// Today, Yesterday and CanClose then use.
    /// </summary>
    private DateTime _today = DateTime.Today;

    /// <summary>
    /// While null, RunAsync, thermal printing and day closing return without doing anything, and
    /// CanClose is false.
    /// </summary>
    public SessionUser? Session { get; set; }
    public DayReport? Report { get; private set; }
    public ReportDocument? Document { get; private set; }

    public ObservableCollection<Option<Guid>> ShiftOptions { get; } = [];
    public ObservableCollection<Option<Guid>> StaffOptions { get; } = [];
    public ObservableCollection<Option<Guid>> TerminalOptions { get; } = [];

    private Guid? Term => TerminalId == Guid.Empty ? null : TerminalId;

    // Doğrudan sütun düzenine bağlanan detay tabloları (özet satırları CashLine ile şerit görünüm alır).
    public ObservableCollection<CashLine> SalesLines { get; } = [];
    public ObservableCollection<CashLine> PaymentLines { get; } = [];
    public ObservableCollection<CashLine> CashLines { get; } = [];
    public ObservableCollection<CashLine> ProfitLines { get; } = [];
    public ObservableCollection<string[]> VatRows { get; } = [];
    public ObservableCollection<string[]> ShiftRows { get; } = [];
    public ObservableCollection<string[]> StaffRows { get; } = [];
    public ObservableCollection<string[]> CategoryRows { get; } = [];
    public ObservableCollection<string[]> ProductRows { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    /// <summary>
    /// Computed properties are not observable themselves, so RunAsync raises change for each name
    /// here after a new report; a new derived property must be added here or the UI will not
    /// refresh it.
    /// </summary>
    private static readonly string[] Props =
    [
        nameof(HasReport), nameof(Title), nameof(ScopeText), nameof(CloseText), nameof(IsClosed),
        nameof(HasWarnings), nameof(NetText), nameof(NetSub), nameof(CountText), nameof(CountSub),
        nameof(RefundText), nameof(RefundSub), nameof(CashText), nameof(CashSub), nameof(CashBad),
        nameof(ProfitText), nameof(ProfitSub), nameof(ProfitIncomplete), nameof(SingleDay), nameof(CanClose),
    ];

    public bool HasReport => Report != null;
    public string Title => Report == null ? "Satış Gün Sonu Raporu" : $"Satış Gün Sonu Raporu · {Report.PeriodText}";
    /// <summary>
    /// A DayStartHour of 6 appends " · iş günü 06:00'da başlar", while 0 appends nothing.
    /// </summary>
    public string ScopeText => Report == null ? "" : Report.Scope + (Report.DayStartHour > 0 ? $" · iş günü {Report.DayStartHour:00}:00'da başlar" : "");
    /// <summary>
    /// ClosedAt is stamped as UTC whatever its Kind is, then converted to local time for display.
    /// </summary>
    public string CloseText => Report?.Close is { } c
        ? $"Gün kapatıldı: {DateTime.SpecifyKind(c.ClosedAt, DateTimeKind.Utc).ToLocalTime():dd.MM.yyyy HH:mm} · {c.ClosedBy}"
          + (c.Note == null ? "" : " · " + c.Note)
        : "";
    public bool IsClosed => Report?.Close != null;
    public bool HasWarnings => Warnings.Count > 0;
    public string NetText => Report == null ? "" : Fmt.M(Report.NetSales);
    public string NetSub => Report == null ? "" : "brüt " + Fmt.M(Report.Gross) + " · indirim " + Fmt.M(Report.DiscountTotal);
    public string CountText => Report == null ? "" : Report.SaleCount.ToString();
    public string CountSub => Report == null ? "" : "ortalama sepet " + Fmt.M(Report.AverageBasket) +
        (Report.CancelledCount > 0 ? $" · {Report.CancelledCount} iptal" : "");
    public string RefundText => Report == null ? "" : Fmt.M(Report.RefundTotal);
    public string RefundSub => Report == null ? "" : $"{Report.RefundCount} iade · iade sonrası net {Fmt.M(Report.NetAfterRefunds)}";
    public string CashText => Report == null ? "" : Fmt.M(Report.ExpectedCash);
    /// <summary>
    /// A null difference means no count has been entered yet; -12.50 gives "kasa açığı" with 12.50
    /// shown as positive, and only negative values set CashBad.
    /// </summary>
    public string CashSub => Report == null ? "" : Report.CashDifference is decimal d
        ? (d == 0m ? "sayım tamam, fark yok" : d < 0 ? "kasa açığı " + Fmt.M(-d) : "kasa fazlası " + Fmt.M(d))
        : "sayım bekleniyor";
    public bool CashBad => Report?.CashDifference is decimal d && d < 0m;
    public string ProfitText => Report == null ? "" : Fmt.M(Report.Profit);
    public string ProfitSub => Report == null ? "" : Report.ProfitComplete
        ? "satış anındaki maliyetle"
        : $"EKSİK: {Report.MissingCostLines} satırın maliyeti yok";
    public bool ProfitIncomplete => Report is { ProfitComplete: false };
    public bool SingleDay => From.Date == To.Date;
    /// <summary>
    /// Closing is offered only for one unclosed day, not in the future of the service's today, with
    /// no shift or staff filter and a user holding DayClose; the terminal filter is not checked.
    /// </summary>
    public bool CanClose => Report != null && SingleDay && Shift is null && Staff is null && Report.Close is null
                            && (Session?.Can(Permission.DayClose) ?? false) && From.Date <= _today;

    private Guid? Shift => ShiftId == Guid.Empty ? null : ShiftId;
    private Guid? Staff => UserId == Guid.Empty ? null : UserId;

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync()
    {
        _today = await svc.TodayAsync();
        _loading = true;
        // The previous terminal choice is kept if it still exists after the refresh; otherwise it
        // falls back to all terminals.
        var keepTerm = TerminalId;
        var terms = await svc.TerminalOptionsAsync();
        TerminalOptions.Clear();
        TerminalOptions.Add(new Option<Guid>(Guid.Empty, "Tüm kasalar"));
        foreach (var (id, name) in terms)
            TerminalOptions.Add(new Option<Guid>(id, name));
        // The terminal filter is shown only when there is more than one terminal to choose from.
        ShowTerminalFilter = terms.Count > 1;
        TerminalId = TerminalOptions.Any(o => o.Value == keepTerm) ? keepTerm : Guid.Empty;
        // Notification is raised again even when the value is unchanged, because the generated
        // setter stays silent for an equal value and the options list was just rebuilt.
        OnPropertyChanged(nameof(TerminalId));
        var keepUser = UserId;
        StaffOptions.Clear();
        StaffOptions.Add(new Option<Guid>(Guid.Empty, "Tüm personel"));
        foreach (var (id, name) in await svc.StaffOptionsAsync())
            StaffOptions.Add(new Option<Guid>(id, name));
        UserId = StaffOptions.Any(o => o.Value == keepUser) ? keepUser : Guid.Empty;
        OnPropertyChanged(nameof(UserId));
        // Dates reset to today only before the first report, so later loads keep the range the
        // user picked.
        if (Report == null) { From = _today; To = _today; }
        _loading = false;
        await ReloadScopeAsync();
    }

    /// <summary>Aralık/kasa değişince vardiya listesi de tazelenir: vardiyanın günü ile satışın işletme günü farklı olabiliyor.</summary>
    private async Task ReloadScopeAsync()
    {
        _loading = true;
        var keep = ShiftId;
        var opts = await svc.ShiftOptionsAsync(From, To);
        ShiftOptions.Clear();
        ShiftOptions.Add(new Option<Guid>(Guid.Empty, "Tüm vardiyalar"));
        foreach (var o in opts) ShiftOptions.Add(new Option<Guid>(o.ShiftId, o.Label));
        // A shift selection survives only if that shift is still offered for the new range.
        ShiftId = opts.Any(o => o.ShiftId == keep) ? keep : Guid.Empty;
        OnPropertyChanged(nameof(ShiftId));
        _loading = false;
        await RunAsync();
    }

    [RelayCommand]
    private void Today() { _loading = true; From = _today; To = _today; _loading = false; _ = ReloadScopeAsync(); }
    [RelayCommand]
    private void Yesterday() { _loading = true; From = _today.AddDays(-1); To = _today.AddDays(-1); _loading = false; _ = ReloadScopeAsync(); }

    partial void OnTerminalIdChanged(Guid value) { if (!_loading) _ = RunAsync(); }
    // Bir uçtaki tarih diğerinin dışına çıkarsa onu da kaydır (menzil bozulmasın).
    partial void OnFromChanged(DateTime value)
    {
        if (_loading) return;
        // If From moves to the 10th while To is on the 8th, To is pulled to the 10th under
        // _loading so its own handler does not start a second reload.
        if (To < value) { _loading = true; To = value; _loading = false; }
        _ = ReloadScopeAsync();
    }
    partial void OnToChanged(DateTime value)
    {
        if (_loading) return;
        if (value < From) { _loading = true; From = value; _loading = false; }
        _ = ReloadScopeAsync();
    }
    partial void OnShiftIdChanged(Guid value) { if (!_loading) _ = RunAsync(); }
    partial void OnUserIdChanged(Guid value) { if (!_loading) _ = RunAsync(); }

    /// <summary>En güncel istek kazanır: araya giren eski sonuçlar atılır.</summary>
    public async Task RunAsync()
    {
        if (Session == null) return;
        // If requests 3 and 4 are both in flight and 3 finishes last, it sees _version at 4 and
        // discards its report.
        var v = ++_version;
        try
        {
            // Each empty Guid filter becomes null through Shift, Staff and Term, meaning no
            // restriction on that axis.
            var r = await svc.BuildAsync(new DayQuery(From, To, Shift, Staff, Term), Session);
            if (v != _version) return;
            Report = r;
            Document = DayEndFormatter.ToDocument(r);
            Fill(SalesLines, DayEndFormatter.SalesRows(r).Select(Line));
            Fill(PaymentLines, DayEndFormatter.PaymentRows(r).Select(Line));
            Fill(CashLines, DayEndFormatter.CashRows(r).Select(Line));
            Fill(ProfitLines, DayEndFormatter.ProfitRows(r).Select(Line));
            // The document must contain sections whose titles start with these prefixes; First
            // throws otherwise, and only PosException is caught here.
            Fill(VatRows, Body("KDV"));
            Fill(ShiftRows, Body("Vardiyalar"));
            Fill(StaffRows, Body("Personel"));
            Fill(CategoryRows, Body("Kategori"));
            Fill(ProductRows, Body("Ürün bazlı"));
            Fill(Warnings, r.Warnings);
            // Raised after all collections are refilled, so HasWarnings and similar values read
            // the new state.
            foreach (var p in Props) OnPropertyChanged(p);
            Say("");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    /// <summary>Özet şeridi için: büyük harfli başlık satırları vurgulanır, "AÇIĞI" içeren satır kırmızı, boş satır ayraçtır.</summary>
    private static CashLine Line(string[] r) => r[0].Length == 0
        ? new("", "", false, false, true)
        : new(r[0], r.Length > 1 ? r[1] : "",
            r[0].Trim().Length > 3 && r[0] == r[0].ToUpper(Fmt.Tr) && r[0].Any(char.IsLetter),
            r[0].Contains("AÇIĞI"),
            false);

    /// <summary>
    /// Contents are replaced in place, so bindings to the same collection instance keep working.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    /// <summary>
    /// Called only from RunAsync after Document has been assigned, which is why the null-forgiving
    /// operator holds.
    /// </summary>
    private IEnumerable<string[]> Body(string title) => Document!.Sections.First(s => s.Title.StartsWith(title)).Rows;

    [RelayCommand]
    private void Export(string ext)
    {
        if (Document == null || Report == null) return;
        // Any extension other than "pdf" gets the Excel filter.
        var fileFilter = ext == "pdf" ? "PDF|*.pdf" : "Excel çalışma kitabı|*.xlsx";
        // A single day yields gun-sonu-yyyyMMdd.ext, and a range appends -yyyyMMdd for the end
        // day.
        var path = dialogs.SaveFile($"gun-sonu-{Report.FromDay:yyyyMMdd}{(SingleDay ? "" : "-" + Report.ToDay.ToString("yyyyMMdd"))}.{ext}", fileFilter);
        // A null path means the user cancelled the save dialog.
        if (path == null) return;
        try
        {
            Infrastructure.Reporting.TableExporter.Save(Document, path);
            Say("Gün sonu raporu kaydedildi: " + path);
        }
        catch (Exception ex) { Say("Rapor kaydedilemedi: " + ex.Message, true); }
    }

    /// <summary>Gün sonu raporunu fiş yazıcısına gönderir.</summary>
    [RelayCommand]
    private async Task PrintThermalAsync()
    {
        if (Session == null || Report == null) return;
        // After the service call, the print service processes its pending work; only PosException
        // is turned into a status message.
        try { await svc.PrintThermalAsync(Report, Session); await print.ProcessPendingAsync(); Say("Gün sonu raporu fiş yazıcısına gönderildi."); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private void PrintA4()
    {
        if (Document == null) return;
        // A false result from the dialog means the user cancelled printing, which is reported
        // without error.
        try { Say(dialogs.PrintDocument(Document) ? "Gün sonu raporu yazıcıya gönderildi." : "Yazdırma iptal edildi."); }
        catch (Exception ex) { Say("Yazdırılamadı: " + ex.Message, true); }
    }

    /// <summary>Tek günlük, vardiya/personel süzgeçsiz bakışta iş gününü kapatır.
    /// Açık kasa varsa kapatmadan önce onay ister.</summary>
    [RelayCommand]
    private async Task CloseDayAsync()
    {
        // CanClose is checked again because the command can run after the filters changed.
        if (Session == null || Report == null || !CanClose) return;
        var answer = dialogs.AskDayClose(Report);
        // A null answer means the close dialog was dismissed.
        if (answer == null) return;
        try
        {
            DayCloseInfo info;
            try
            {
                // The first attempt passes false; if open shifts block it, the user is asked, and
                // a confirmed retry passes true.
                info = await svc.CloseDayAsync(From, answer.Note, false, Session);
            }
            catch (OpenShiftsException ex)
            {
                if (!dialogs.Confirm("Açık kasa var", ex.Message + "\n\nGün yine de kapatılsın mı?"))
                { Say("Gün kapatılmadı: önce açık kasaları kapatın.", true); return; }
                info = await svc.CloseDayAsync(From, answer.Note, true, Session);
            }
            // Reloading brings in the close info, which makes CanClose false; the status is set
            // afterwards because RunAsync clears it on success.
            await RunAsync();
            Say($"{info.BusinessDate:dd.MM.yyyy} iş günü kapatıldı: {info.SaleCount} satış, net {Fmt.M(info.NetSales)}, beklenen nakit {Fmt.M(info.ExpectedCash)}.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
