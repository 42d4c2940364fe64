using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.Services;

public enum UpdateCheckOutcome { UpToDate, Available, Offline, Error, NotLicensed }

/// <summary>
/// The seam the ViewModels use to ask the user questions. Everything that opens a
/// window, shows a confirm box, or needs a number typed lives behind this.
/// The ViewModel knows *that* it needs an answer; the window implements *how* to
/// ask.
/// </summary>
public interface IDialogs
{
    /// <summary>Returns the recorded payments, or null if the cashier backed out.</summary>
    Task<IReadOnlyList<CheckoutPayment>?> PayAsync(decimal total, PaymentMethod start, bool integrated = false);
    bool Confirm(string title, string text);
    /// <summary>
    /// Every member except PayAsync returns only after the user answers, blocking the calling
    /// ViewModel.
    /// </summary>
    string? Prompt(string title, string label, string initial = "");
    (decimal amount, string? reason)? AskDiscount(string title, decimal baseAmount, decimal current, string? reason);
    (Guid id, bool delete)? PickHeldCart(IReadOnlyList<HeldCartRow> rows);
    string? PickImage();
    string? PickFile(string filter);
    string? SaveFile(string defaultName, string filter);
    string? PickFolder(string title, string? initial = null);
    void Info(string text);
    (AccountInput input, decimal opening)? EditAccount(Account? existing, bool allowOpening);
    (decimal amount, PaymentMethod method, string? reference)? AskCollection(AccountRow account);
    (decimal debit, decimal credit, string reason)? AskAdjustment(AccountRow account);
    AccountRow? PickAccount(SessionUser by);
    RefundRequest? AskRefund(Sale sale, IReadOnlyList<RefundableLine> lines, decimal paidOnAccount);
    IReadOnlyList<SerialPick>? PickSerials(string product, IReadOnlyList<SerialPick> available, int count);
    DateTime? PickDate(string title, string text, DateTime initial);
    decimal? AskAmount(string title, string text, decimal initial);
    decimal? AskQuantity(string product, decimal current, bool allowDecimal, string unit);
    /// <summary>Approving staff member and the PIN or password they typed; null if refused.</summary>
    (Guid user, string secret)? AskStockApproval(string reason, string? error);
    /// <summary>
    /// The answer types below are null when the user cancels.
    /// </summary>
    CreditSaleAnswer? AskCreditSale(AccountRow customer, decimal total);
    (decimal amount, string note)? AskCashMove(string title, string hint);
    (decimal counted, string note)? AskCloseShift(ShiftSummary shift);
    DayCloseAnswer? AskDayClose(DayReport report);
    bool PrintDocument(ReportDocument document);
    HandoverAnswer? AskHandover(ShiftSummary shift, Guid currentUserId);
    WeighResult? Weigh(WeighingSession session);
}
