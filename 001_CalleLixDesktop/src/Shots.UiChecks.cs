/*
 * Drives the main window and its sale, login and shell view models through a fixed UI scenario. At
 * each step it saves a PNG into dir with Snap and logs the state it observed with Serilog. Each
 * step depends on state left by the earlier ones, such as the cart, the catalog, the held cart and
 * the signed-in user, so the steps must run in order. SimTouch produces touch input for a window
 * by reporting down, move and up events at a stored point.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop;

/// <summary>Arayüz revizyonu senaryosu ve çeşitli adımlarda çizilen ekran görüntüleri (PNG).</summary>
internal static partial class Shots
{
    // örnek ürün adları (kısa ve uzun adlar)
    private static readonly string[] SampleNames =
    {
        "Kola 2.5 L", "Süt 1 L Tam Yağlı", "Ekmek", "Beyaz Peynir 500 g", "Çay 1000 g Siyah",
        "Ayçiçek Yağı 5 L Pet Şişe — Ekonomik Aile Boyu Kampanyalı Paket (uzun ürün adı denemesi)",
        "Deterjan", "Makarna", "Pirinç Baldo 2,5 kg", "Domates",
    };

    /// <summary>
    /// Any exception stops the remaining steps and is only logged at the end; it is not rethrown.
    /// </summary>
    public static async Task UiRevisionScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell, LoginViewModel login, QuickSaleViewModel sale)
    {
        try
        {
            // The cast needs the registered IDialogs to be ScriptedDialogs; otherwise it throws,
            // and the catch below logs that. Its Prompts queue is used later to answer the hold
            // prompt.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<Services.IDialogs>();
            var cat = sp.GetRequiredService<ICatalogService>();

            // pencere 1366×768
            win.Width = 1366; win.Height = 768; win.WindowState = WindowState.Normal;
            await shell.GoAsync("sale");
            await Pump();

            // Clearing the items and the search text makes the first snapshot and CountText show
            // an empty cart whatever state came before.
            sale.Items.Clear();                     // temiz başla
            sale.SearchText = "";
            await Pump();
            Snap(win, Path.Combine(dir, "ui-01-bos-sepet.png"));
            Serilog.Log.Information("QA arayüz: boş sepet → {Count}; menü (satış alanı) Satış/Geçmiş/Kasa + Yönetim girişi {Manage}",
                sale.CountText, shell.NavManageGroup);

            // tek ürün → satış tamamlanır → başarı bildirimi 4,5 sn sonra kendiliğinden kaybolur
            sale.SearchText = "8690000000059";
            await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Snap(win, Path.Combine(dir, "ui-02-tek-urun.png"));
            // The whole sale.Total is paid as one cash payment. r can be null, which is why the
            // log reads r?.ReceiptSeq.
            var r = await sale.CompleteSaleAsync(new[] { new CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, sale.Total, 20) });
            await Pump();
            Snap(win, Path.Combine(dir, "ui-03-satis-tamamlandi.png"));
            Serilog.Log.Information("QA arayüz: tek ürün satış #{Seq} → bildirim “{Msg}”", r?.ReceiptSeq, sale.Message);
            // 4600 ms is longer than the 4.5 s auto-hide, so the next log shows whether the
            // success message has cleared.
            await Task.Delay(4600);
            await Pump();
            Serilog.Log.Information("QA arayüz: 4,6 sn sonra başarı bildirimi → “{Msg}” (boş olmalı)", sale.Message);
            sale.SearchText = "0000000000000";      // bulunamayan barkod → hata kalıcı
            await sale.SubmitCommand.ExecuteAsync(null);
            // The same wait follows the not-found barcode, and here the error message is expected
            // to stay.
            await Task.Delay(4600);
            await Pump();
            Serilog.Log.Information("QA arayüz: bulunamayan barkod, 4,6 sn sonra → “{Msg}” (hata={Err}; kalıcı olmalı)",
                sale.Message, sale.MessageIsError);
            Snap(win, Path.Combine(dir, "ui-04-hata-kalici.png"));
            // Dismissing the error keeps it out of the later snapshots.
            sale.DismissMessageCommand.Execute(null);

            // 100 ürüne kadar katalog
            var owner = shell.Session;
            // Each product's category is chosen with cats[i % cats.Count]. With 3 categories, i=1
            // gets index 1 and i=3 gets index 0. An empty category list makes the modulo throw
            // DivideByZeroException.
            var cats = await cat.GetCategoriesAsync();
            for (var i = 1; i <= 100; i++)
            {
                // For i=7 the barcode is "2990000000007", SalePrice is 10 + 7 × 1.25 = 18.75 and
                // PurchasePrice is 12.
                await cat.SaveProductAsync(new CalleLix.Domain.Product
                {
                    Name = $"Deneme Ürünü {i:000}", Barcode = $"2990000{i:000000}",
                    SalePrice = 10 + i * 1.25m, PurchasePrice = 5 + i, VatRate = 10, Stock = 50,
                    CategoryId = cats[i % cats.Count].Id, ShowInQuickSale = true,
                }, owner.Id);
            }
            await shell.GoAsync("sale");
            await Pump();
            Snap(win, Path.Combine(dir, "ui-05-katalog-100.png"));
            Serilog.Log.Information("QA arayüz: 100 ürün eklendi → satış ekranında {Tiles} kart", sale.Tiles.Count);

            // 20 kalemli sepet → bekletildi
            for (var i = 1; i <= 20; i++)
            {
                // These barcodes match products 1 to 20 saved in the loop above.
                sale.SearchText = $"2990000{i:000000}";
                await sale.SubmitCommand.ExecuteAsync(null);
            }
            await Pump();
            Snap(win, Path.Combine(dir, "ui-06-sepet-20.png"));
            Serilog.Log.Information("QA arayüz: 20 kalemli sepet → {Count}, toplam {Total}", sale.CountText, sale.TotalText);
            // The prompt answer has to be queued before HoldCommand runs, because the hold asks
            // for it through the scripted dialogs.
            dlg.Prompts.Enqueue("QA arayüz bekleyen");
            await sale.HoldCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA arayüz: sepet bekletildi → “{Msg}”; bekleyen {Held}; sepet {Count}",
                sale.Message, sale.HeldText, sale.CountText);
            Snap(win, Path.Combine(dir, "ui-07-bekletildi.png"));

            // yönetici alanı
            await shell.EnterManageCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA arayüz: yönetim alanı → sayfa {Page}, yönetim kipi {Mode}", shell.Page, shell.IsManageMode);
            Snap(win, Path.Combine(dir, "ui-08-yonetim.png"));

            // kasiyer rolü: menü sınırları + rapor/personel redleri
            await shell.GoAsync("sale");
            await Pump();
            var staff = sp.GetRequiredService<IStaffService>();
            // The cashier is created while the owner is still signed in, because owner is passed
            // as the acting user. After that the scenario logs out.
            await staff.CreateAsync(new StaffInput("kasiyer", "Mehmet Kaya", CalleLix.Domain.Role.Cashier, true, null), "sifre123", "4821", owner);
            await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            login.Username = "kasiyer"; login.Password = "sifre123";
            // Execute does not await the login, so the fixed 900 ms delay gives it time to finish
            // before the menu flags are read.
            login.LoginCommand.Execute(null);
            await Task.Delay(900);
            await Pump();
            Serilog.Log.Information("QA arayüz: kasiyer girişi → yönetim girişi görünür mü {Manage}; ürünler {P}, raporlar {R}, personel {S}; sayfa {Page}",
                shell.NavManageGroup, shell.NavProducts, shell.NavReports, shell.NavStaff, shell.Page);
            // The log expects the cashier's direct navigation to reports to leave the page at
            // "sale".
            await shell.GoAsync("reports");
            Serilog.Log.Information("QA arayüz: kasiyer raporlara doğrudan gitmeye çalıştı → sayfa {Page} (sale kalmalı)", shell.Page);
            Snap(win, Path.Combine(dir, "ui-09-kasiyer.png"));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "QA arayüz senaryosu başarısız");
        }
    }

    // kısa bir bekleme, ardından UI kuyruğunu boşaltır
    internal static async Task SettleAsync() { await Task.Delay(450); await Pump(); }

    // pencereye dokunma girdisi benzeten aygıt
    private sealed class SimTouch : TouchDevice
    {
        private readonly Window _w;
        private Point _pos;
        private TouchAction _act;
        /// <summary>
        /// Setting the window's presentation source as the active source comes before any Activate
        /// call in Down.
        /// </summary>
        public SimTouch(Window w, int id) : base(id) { _w = w; SetActiveSource(PresentationSource.FromVisual(w)); }
        /// <summary>
        /// The position and action are stored before reporting, because GetTouchPoint reads them
        /// during ReportDown.
        /// </summary>
        public void Down(Point p) { _pos = p; _act = TouchAction.Down; Activate(); ReportDown(); }
        public void Move(Point p) { _pos = p; _act = TouchAction.Move; ReportMove(); }
        /// <summary>
        /// Up keeps the last position from Down or Move.
        /// </summary>
        public void Up() { _act = TouchAction.Up; ReportUp(); Deactivate(); }
        public override TouchPoint GetTouchPoint(System.Windows.IInputElement relativeTo)
        {
            var p = _pos;
            // A point in window space is converted into the target element's space. If the element
            // sits at (100,50), the window point (150,80) becomes (50,30). For the window itself,
            // or for a non-Visual target, the point stays in window space.
            if (relativeTo is System.Windows.Media.Visual v && !ReferenceEquals(v, _w))
                try { p = _w.TransformToDescendant(v).Transform(_pos); }
                catch (InvalidOperationException) { /* dönüşüm yoksa pencere konumunda kal */ }
            // The touch bounds are a 1×1 rectangle at the point.
            return new TouchPoint(this, p, new Rect(p, new Size(1, 1)), _act);
        }
        /// <summary>
        /// No intermediate points are reported.
        /// </summary>
        public override TouchPointCollection GetIntermediateTouchPoints(System.Windows.IInputElement relativeTo) => new();
    }
}
