/*
 * Stands in for the real dialog service during scripted QA runs. Instead of opening a window, each
 * dialog method returns the next answer a scenario has queued, or calls a delegate the scenario
 * supplied. When nothing was prepared it throws InvalidOperationException naming the dialog. Some
 * dialogs draw from the same queue, so a scenario must enqueue answers in the exact order the
 * dialogs will be asked. Texts a real window would display go into Shown, and printed documents go
 * into Printed, so a test can check them afterwards. Weighing and A4 printing run the real session
 * and layout code rather than a canned reply.
 */
using System.Collections.Concurrent;
using System.Windows.Documents;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using Serilog;

namespace CalleLix.Desktop;

/// <summary>
/// QA için betikli pencere hizmeti: her pencere, yanıtını senaryonun önceden
/// doldurduğu sıradan alır; gösterilen metinler <see cref="Shown"/>'a, yazdırılan
/// belgeler <see cref="Printed"/>'a kaydedilir.
/// </summary>
public sealed class ScriptedDialogs : IDialogs
{
    private readonly Dialogs _real;
    public ScriptedDialogs(Dialogs real) => _real = real;

    public Dialogs Real => _real;

    /// <summary>
    /// Each queue holds the answers for one kind of dialog in the order they will be consumed. A
    /// null entry in a nullable queue is returned to the caller unchanged.
    /// </summary>
    public Queue<IReadOnlyList<CheckoutPayment>> Pays { get; } = new();
    public Queue<bool> Confirms { get; } = new();
    public Queue<string> Prompts { get; } = new();
    public Queue<(AccountInput, decimal)?> Edits { get; } = new();
    public Queue<(decimal, PaymentMethod, string?)?> Collections { get; } = new();
    public Queue<(decimal, decimal, string)?> Adjustments { get; } = new();
    public Queue<AccountRow?> Picks { get; } = new();
    /// <summary>
    /// Refund and Serials are callbacks instead of queues, so a scenario can compute its answer
    /// from the sale, lines or available serials it is given. Leaving either one null makes the
    /// matching dialog throw.
    /// </summary>
    public Func<Sale, IReadOnlyList<RefundableLine>, decimal, RefundRequest>? Refund { get; set; }
    public Func<string, IReadOnlyList<SerialPick>, int, IReadOnlyList<SerialPick>>? Serials { get; set; }
    public Queue<DateTime?> Dates { get; } = new();
    public Queue<decimal?> Amounts { get; } = new();
    public Queue<CreditSaleAnswer> CreditSales { get; } = new();
    public Queue<(decimal, string?)?> CashMoves { get; } = new();
    public Queue<(decimal, string?)?> Closings { get; } = new();
    public Queue<DayCloseAnswer> DayCloses { get; } = new();
    public Queue<HandoverAnswer> Handovers { get; } = new();
    public List<ReportDocument> Printed { get; } = new();
    public List<string> Shown { get; } = new();

    /// <summary>
    /// An empty queue counts as a script error. The exception text includes what was asked, so the
    /// failing step can be found.
    /// </summary>
    private static T Next<T>(Queue<T> q, string what)
    {
        if (q.Count <= 0)
            throw new InvalidOperationException("QA: yanıtı hazırlanmamış pencere istendi: " + what);
        return q.Dequeue();
    }

    /// <summary>Ödeme penceresi: yanıt <see cref="Pays"/> sırasından alınır.</summary>
    public Task<IReadOnlyList<CheckoutPayment>?> PayAsync(decimal total, PaymentMethod start, bool integrated = false) =>
        Task.FromResult<IReadOnlyList<CheckoutPayment>?>(Next(Pays, "ödeme"));

    public bool Confirm(string title, string text)
    {
        Shown.Add(title + ": " + text);
        // The text is recorded before the queue is read, so it still reaches Shown when a missing
        // answer makes this throw.
        return Next(Confirms, "onay: " + title);
    }
    /// <summary>
    /// Prompt, SaveFile and PickFolder all consume Prompts, so their answers must be interleaved in
    /// call order.
    /// </summary>
    public string Prompt(string title, string label, string initial = "") =>
        Next(Prompts, "metin: " + title);
    /// <summary>
    /// Any discount request fails the run, because no answer source exists for it.
    /// </summary>
    public (decimal amount, string? reason)? AskDiscount(string title, decimal baseAmount,
        decimal current, string? reason) => throw new InvalidOperationException(
        "QA: indirim penceresi istendi");
    public Func<IReadOnlyList<HeldCartRow>, (Guid, bool)?>? HeldPick { get; set; }
    public (Guid, bool)? PickHeldCart(IReadOnlyList<HeldCartRow> rows) =>
        (HeldPick ?? throw new InvalidOperationException(
            "QA: bekleyen sepet penceresi istendi"))(rows);
    public string? PickImage() => null;
    public Queue<string?> Files { get; } = new();
    /// <summary>
    /// Unlike Next, an empty Files queue yields null instead of throwing.
    /// </summary>
    public string? PickFile(string filter) => Files.Count > 0 ? Files.Dequeue() : null;
    public string? SaveFile(string defaultName, string filter) =>
        Next(Prompts, "dosya: " + defaultName);
    public string? PickFolder(string title, string? initial = null) =>
        Next(Prompts, "klasör: " + title);
    public void Info(string text)
    {
        Shown.Add(text);
        Log.Information("QA pencere (bilgi): {Text}", text.Replace("\n", " "));
    }
    public (AccountInput, decimal)? EditAccount(Account? existing, bool allowOpening) =>
        Next(Edits, "cari kartı");
    public (decimal, PaymentMethod, string?)? AskCollection(AccountRow account) =>
        Next(Collections, "tahsilat");
    public (decimal, decimal, string)? AskAdjustment(AccountRow account) =>
        Next(Adjustments, "bakiye düzeltme");
    public AccountRow? PickAccount(SessionUser by) =>
        Next(Picks, "müşteri seçimi");
    public RefundRequest? AskRefund(Sale sale, IReadOnlyList<RefundableLine> lines, decimal paidOnAccount) =>
        (Refund ?? throw new InvalidOperationException("QA: iade penceresi istendi"))(sale, lines, paidOnAccount);
    public IReadOnlyList<SerialPick>? PickSerials(string product, IReadOnlyList<SerialPick> available,
        int count) => (Serials ?? throw new InvalidOperationException("QA: seri seçimi penceresi istendi"))(
        product, available, count);
    public DateTime? PickDate(string title, string text, DateTime initial) =>
        Next(Dates, "tarih: " + title);
    public decimal? AskAmount(string title, string text, decimal initial) =>
        Next(Amounts, "tutar: " + title);
    /// <summary>
    /// Shares the Amounts queue with AskAmount, so quantities and amounts are consumed in one
    /// combined order.
    /// </summary>
    public decimal? AskQuantity(string product, decimal current, bool allowDecimal, string? unit) =>
        Next(Amounts, "miktar: " + product);
    public Queue<(Guid user, string secret)?> StockApprovals { get; } = new();
    public (Guid user, string secret)? AskStockApproval(string reason, string? error)
    {
        Shown.Add("Stok onayı: " + reason + (!string.IsNullOrEmpty(error) ? " / " + error : ""));
        return Next(StockApprovals, "stok onayı");
    }
    public CreditSaleAnswer AskCreditSale(AccountRow customer, decimal total)
    {
        Shown.Add($"Veresiye satış: {customer.Name} {total:N2}");
        return Next(CreditSales, "veresiye satış");
    }
    public (decimal amount, string? note)? AskCashMove(string title, string hint) =>
        Next(CashMoves, "kasa hareketi: " + title);
    public (decimal counted, string? note)? AskCloseShift(ShiftSummary shift) =>
        Next(Closings, "kasa kapanışı");
    public DayCloseAnswer AskDayClose(DayReport report) =>
        Next(DayCloses, "gün sonu kapanışı");
    public HandoverAnswer AskHandover(ShiftSummary shift, Guid currentUserId) =>
        Next(Handovers, "kasa devir teslimi");

    /// <summary>
    /// Tartım: en çok altı kez okunur; eklenebilir bir okuma geldiğinde
    /// <see cref="WeighConfirm"/> ise eklenir, değilse tartım iptal edilir.
    /// </summary>
    public bool WeighConfirm { get; set; } = true;
    public string LastWeighMessage { get; private set; } = "";
    public WeighResult? Weigh(WeighingSession session)
    {
        WeighResult? result = null;
        // Polls at most six times and stops early once a reading is committed or the session
        // reports cancellation. Example: if the first two polls cannot be added and the third can,
        // three polls run and the third commits.
        for (var i = 0; i < 6 && result is null && !session.Cancelled; i++)
        {
            // The async poll runs on the thread pool and is awaited synchronously, so its
            // continuation does not need the caller's synchronization context while this thread
            // blocks.
            WeighState state = Task.Run(() => session.PollAsync(default)).GetAwaiter().GetResult();
            LastWeighMessage = state.Message;
            if (!state.CanAdd) continue;
            if (WeighConfirm) result = session.Commit();
            else
            {
                // With WeighConfirm false, the first addable reading cancels the session and
                // result stays null, so the method returns null.
                session.Cancel();
                LastWeighMessage = "Tartım iptal edildi.";
            }
        }
        Shown.Add("Tartım: " + LastWeighMessage);
        Log.Information("QA pencere (tartım): “{Msg}” → {Result}", LastWeighMessage,
            result is null ? "eklenmedi" : $"{result.Quantity:0.###} = {result.Total:N2}");
        return result;
    }

    /// <summary>Belge A4 olarak sayfalanır ve kaydedilir; yazıcıya gönderilmez.</summary>
    public bool PrintDocument(ReportDocument document)
    {
        // 793.7 × 1122.5 device-independent pixels is A4 (210 × 297 mm) at 96 per inch.
        var paginator = ((IDocumentPaginatorSource)Views.A4Printer.Build(document, 793.7, 1122.5)).DocumentPaginator;
        // Forces full pagination so that PageCount in the log reflects the real page count. The
        // method returns true in every case.
        paginator.ComputePageCount();
        Printed.Add(document);
        Log.Information("QA pencere (A4 yazdırma): “{Title}” {Pages} sayfa olarak sayfalandı (yazıcıya gönderilmedi)",
            document.Title, paginator.PageCount);
        return true;
    }
}
