/*
 * Turns one Overview snapshot from IOverviewService into display strings, proportional widths and
 * bound collections for the dashboard. LoadAsync is the only loader, and the Refresh command just
 * calls it. Session must be set before loading, and IsBusy stops loads from overlapping. License
 * state from ILicenseGate adds alerts ahead of the ones the service returns. Page changes are not
 * handled here: they are forwarded through the Navigate event.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Licensing;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Yönetici anasayfası ("Genel Bakış").
/// Tüm finans rakamları tek hizmetten gelir; bu model onları biçimlendirip gösterir.</summary>
public sealed partial class OverviewViewModel : ObservableObject
{
    private readonly IOverviewService service;
    private readonly ILicenseGate gate;

    public OverviewViewModel(IOverviewService service, ILicenseGate gate)
    {
        this.service = service;
        this.gate = gate;
    }

    /// <summary>
    /// When this is null, LoadAsync returns without doing anything, so it must be assigned before
    /// the first load.
    /// </summary>
    public SessionUser? Session { get; set; }

    /// <summary>Sayfa geçişi isteği.</summary>
    public event Action<string?>? Navigate;

    /// <summary>
    /// These collections are cleared and refilled in place on each load, so bindings keep the same
    /// instances.
    /// </summary>
    public ObservableCollection<OverviewAlert> Alerts { get; } = [];
    public ObservableCollection<OpenShiftLine> OpenShifts { get; } = [];
    public ObservableCollection<LowStockLine> LowStock { get; } = [];
    public ObservableCollection<RecentSaleLine> RecentSales { get; } = [];
    public ObservableCollection<WeekBar> Week { get; } = [];

    /// <summary>Haftalık çubuğun tam genişliği (DIP cinsinden); çubuklar buna oranla.</summary>
    public const double BarMax = 92;

    [ObservableProperty] private string dayText = "";
    [ObservableProperty] private string updatedText = "";
    [ObservableProperty] private string netSales = "";
    [ObservableProperty] private string salesSub = "";
    [ObservableProperty] private string compareText = "";
    [ObservableProperty] private bool compareUp;
    [ObservableProperty] private bool compareDown;

    [ObservableProperty] private string cash = "";
    [ObservableProperty] private string card = "";
    [ObservableProperty] private string account = "";
    /// <summary>
    /// Star widths make the payment-split columns proportional to their amounts; all three start at
    /// 1, so the split is equal thirds before the first load.
    /// </summary>
    [ObservableProperty] private GridLength cashStar = new(1, GridUnitType.Star);
    [ObservableProperty] private GridLength cardStar = new(1, GridUnitType.Star);
    [ObservableProperty] private GridLength accountStar = new(1, GridUnitType.Star);
    [ObservableProperty] private bool hasPayments;
    [ObservableProperty] private string expectedCash = "";
    [ObservableProperty] private string cashSub = "";
    [ObservableProperty] private string profit = "";
    [ObservableProperty] private string profitSub = "";

    [ObservableProperty] private string debt = "";
    [ObservableProperty] private string debtSub = "";
    [ObservableProperty] private string stockTitle = "Kritik stok";
    [ObservableProperty] private string weekTotal = "";

    [ObservableProperty] private bool noAlerts;
    [ObservableProperty] private bool noOpenShifts;
    [ObservableProperty] private bool noLowStock;
    [ObservableProperty] private bool noSales;

    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private void Go(string? page) => Navigate?.Invoke(page);

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        SessionUser? s = Session;
        // IsBusy is set before the first await, so a second call made during a load returns here.
        if (s is null || IsBusy) return;

        IsBusy = true;
        try
        {
            Overview d = await service.BuildAsync(s);
            CultureInfo tr = Fmt.Tr;

            DayText = d.BusinessDay.ToString("d MMMM yyyy dddd", tr) + (d.DayClosed ? " · gün kapatıldı" : "");
            UpdatedText = "Güncellendi " + d.GeneratedAt.ToString("HH:mm:ss");

            NetSales = Fmt.M(d.NetSales);
            SalesSub = d.SaleCount == 0
                ? "Bugün henüz satış yok"
                : $"{d.SaleCount} satış · ortalama sepet {Fmt.M(d.AverageBasket)}";
            // Example: today 1200 and yesterday 1000 give diff 200, CompareUp true and "+%20".
            // When yesterday is zero or less, both flags stay false and the division is never
            // reached.
            decimal diff = d.NetSales - d.YesterdayNetSales;
            CompareUp = d.YesterdayNetSales > 0 && diff > 0;
            CompareDown = d.YesterdayNetSales > 0 && diff < 0;
            CompareText = d.YesterdayNetSales <= 0
                ? "Dün satış yok"
                : $"Düne göre {(diff >= 0 ? "+" : "−")}%{Math.Abs(diff) / d.YesterdayNetSales * 100:N0} (dün {Fmt.M(d.YesterdayNetSales)})";

            Cash = Fmt.M(d.CashSales);
            Card = Fmt.M(d.CardSales);
            Account = Fmt.M(d.AccountSales);
            // HasPayments depends on net sales only, not on the three payment amounts.
            HasPayments = d.NetSales > 0;
            // Negative amounts are clamped to zero because GridLength does not accept a negative
            // value.
            CashStar = new GridLength((double)Math.Max(0m, d.CashSales), GridUnitType.Star);
            CardStar = new GridLength((double)Math.Max(0m, d.CardSales), GridUnitType.Star);
            AccountStar = new GridLength((double)Math.Max(0m, d.AccountSales), GridUnitType.Star);
            ExpectedCash = Fmt.M(d.ExpectedCash);
            CashSub = (d.OpenShifts.Count == 0 ? "Açık kasa yok" : $"{d.OpenShifts.Count} açık kasada olması gereken")
                + (d.Collections > 0 ? " · cari tahsilat " + Fmt.M(d.Collections) : "");
            Profit = Fmt.M(d.Profit);
            ProfitSub = (d.ProfitComplete ? "Satış anındaki maliyetle" : $"EKSİK: {d.MissingCostLines} satırda maliyet yok")
                + (d.RefundCount > 0 ? $" · {d.RefundCount} iade {Fmt.M(d.RefundTotal)}" : "")
                + (d.CancelledCount > 0 ? $" · {d.CancelledCount} iptal" : "");

            Debt = Fmt.M(d.DebtTotal);
            DebtSub = d.DebtorCount == 0 ? "Borçlu müşteri yok"
                : $"{d.DebtorCount} müşteri" + (d.OverdueTotal > 0 ? " · vadesi geçen " + Fmt.M(d.OverdueTotal) : "");

            // Each bar is scaled against the week's highest day. Example: with a maximum of 5000,
            // a day of 1250 gets 1250/5000 × 92 = 23 DIP. Every bar is at least 2, and all bars
            // are 2 when the maximum is zero or less.
            decimal max = d.Week.Count == 0 ? 0 : d.Week.Max(w => w.NetSales);
            Week.Clear();
            foreach (OverviewDay w in d.Week)
            {
                Week.Add(new WeekBar(
                    w.Day.ToString("ddd d", tr),
                    w.NetSales == 0 ? "–" : w.NetSales.ToString("N0", tr),
                    max <= 0 ? 2 : Math.Max(2, (double)(w.NetSales / max) * BarMax),
                    w.Day == d.BusinessDay,
                    $"{w.Day:dd.MM.yyyy dddd}: {Fmt.M(w.NetSales)} · {w.SaleCount} satış"));
            }
            WeekTotal = "7 gün toplamı " + Fmt.M(d.Week.Sum(w => w.NetSales));

            Alerts.Clear();
            // License alerts go first: an expired license gets a flagged alert, and 30 or fewer
            // days left gets a warning that is flagged only at 7 days or fewer.
            LicenseInfo lic = gate.Current;
            if (lic.Status == LicenseStatus.Expired)
                Alerts.Add(new OverviewAlert("Lisans süresi doldu: yeni satış yapılamaz, kayıtlar görüntülenebilir.", true));
            else if (lic.DaysLeft is { } days and <= 30)
                Alerts.Add(new OverviewAlert($"Lisans süresinin dolmasına {days} gün kaldı.", days <= 7));
            foreach (OverviewAlert a in d.Alerts)
                Alerts.Add(a);
            NoAlerts = Alerts.Count == 0;

            OpenShifts.Clear();
            foreach (OverviewShift sh in d.OpenShifts)
                OpenShifts.Add(new OpenShiftLine(
                    (sh.Terminal is null ? "" : sh.Terminal + " · ") + sh.Cashier,
                    sh.OpenedAt.Date == DateTime.Today ? sh.OpenedAt.ToString("HH:mm") : sh.OpenedAt.ToString("dd.MM HH:mm"),
                    Fmt.M(sh.ExpectedCash),
                    $"{sh.SaleCount} satış"));
            NoOpenShifts = OpenShifts.Count == 0;

            LowStock.Clear();
            foreach (OverviewStock st in d.LowStock)
                LowStock.Add(new LowStockLine(st.Product, st.Stock.ToString("0.###", tr), "kritik " + st.Critical.ToString("0.###", tr)));
            NoLowStock = LowStock.Count == 0;
            // When the service returns fewer lines than the total count, the title shows "shown /
            // total", for example 10 / 23. A zero count leaves the plain title.
            StockTitle = d.LowStockCount > LowStock.Count
                ? $"Kritik stok ({LowStock.Count} / {d.LowStockCount})"
                : d.LowStockCount > 0 ? $"Kritik stok ({d.LowStockCount})" : "Kritik stok";

            RecentSales.Clear();
            foreach (OverviewSale sa in d.RecentSales)
                RecentSales.Add(new RecentSaleLine(
                    "#" + sa.ReceiptSeq.ToString("000000"),
                    sa.At.ToString("HH:mm"),
                    sa.Cashier,
                    sa.Status == SaleStatus.Cancelled ? "İPTAL" : sa.Payment,
                    Fmt.M(sa.Total),
                    sa.Status == SaleStatus.Cancelled));
            NoSales = RecentSales.Count == 0;

            // A successful load clears any message left by an earlier failure.
            Status = "";
        }
        catch (PosException ex)
        {
            // Only PosException is caught here; other exceptions pass to the caller. Any
            // properties already set before the throw keep their new values.
            Status = ex.Message;
        }
        finally
        {
            // Runs whatever the outcome, so a failed load does not block later refreshes.
            IsBusy = false;
        }
    }
}
