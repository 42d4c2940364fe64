/*
 * Adds the account, sale, shift, cart and report dialogs to Dialogs. Each method builds its window
 * with Owner, shows it modally, and maps a true result to a tuple or record, returning null
 * otherwise. The approval and handover dialogs load the staff tile list synchronously before they
 * open. The handover window also receives VerifyAsync so it can check the receiver's credentials.
 */
using System.Windows;
using CalleLix.Application;
using CalleLix.Desktop.Controls;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Domain;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Diyaloglar — cari, satış, vardiya ve sepet pencerelerini açan <see cref="IDialogs"/> üyeleri.
/// </summary>
public sealed partial class Dialogs
{
    public (AccountInput, decimal)? EditAccount(Account? existing, bool allowOpening)
    {
        var w = new AccountEditWindow(existing, allowOpening) { Owner = Owner };
        // A confirmed window with a null Result still returns null. The opening amount is returned
        // next to the input.
        return w.ShowDialog() == true && w.Result is { } input ? (input, w.Opening) : null;
    }

    public (decimal, PaymentMethod, string)? AskCollection(AccountRow account)
    {
        var w = new CollectWindow(account) { Owner = Owner };
        return w.ShowDialog() == true ? (w.Amount, w.Method, w.Description) : null;
    }

    public (decimal, decimal, string)? AskAdjustment(AccountRow account)
    {
        var w = new AdjustWindow(account) { Owner = Owner };
        return w.ShowDialog() == true ? (w.Debit, w.Credit, w.Reason) : null;
    }

    public AccountRow? PickAccount(SessionUser by)
    {
        var w = new AccountPickerWindow(_accounts, by) { Owner = Owner };
        return w.ShowDialog() == true ? w.Selected : null;
    }

    public IReadOnlyList<SerialPick>? PickSerials(string product, IReadOnlyList<SerialPick> available, int count)
    {
        var w = new SerialPickerWindow(product, available, count) { Owner = Owner };
        return w.ShowDialog() == true ? w.Selected : null;
    }

    public WeighResult? Weigh(WeighingSession session)
    {
        var w = new WeighWindow(session) { Owner = Owner };
        return w.ShowDialog() == true ? w.Result : null;
    }

    public CreditSaleAnswer? AskCreditSale(AccountRow customer, decimal total)
    {
        var w = new CreditSaleWindow(customer, total) { Owner = Owner };
        return w.ShowDialog() == true ? w.Result : null;
    }

    /// <summary>
    /// Lists every staff member; the approver's PIN or password is checked by the checkout
    /// service, not here.
    /// </summary>
    public (Guid, string)? AskStockApproval(string reason, string? error)
    {
        // Running the async call on the thread pool keeps its continuations off the UI thread,
        // which this blocking wait holds until the list arrives.
        var staff = Task.Run(() => _staff.LoginTilesAsync()).GetAwaiter().GetResult();
        // A null error is shown as empty text.
        var w = new StockApprovalWindow(reason, error ?? "", staff) { Owner = Owner };
        return w.ShowDialog() == true ? (w.ApproverId, w.Secret) : null;
    }

    /// <summary>
    /// The current user is left out of the list, since the receiver must be someone else; the
    /// window verifies the receiver's PIN or password itself.
    /// </summary>
    public HandoverAnswer? AskHandover(ShiftSummary shift, Guid currentUserId)
    {
        // The same blocking load as for stock approval, here filtered by the current user's Id.
        var staff = Task.Run(() => _staff.LoginTilesAsync()).GetAwaiter().GetResult()
            .Where(t => t.Id != currentUserId).ToList();
        // VerifyAsync is passed as a delegate. The window calls it with the chosen tile and the
        // typed secret and gets back either a user or an error message.
        var w = new HandoverWindow(shift, staff, VerifyAsync) { Owner = Owner };
        // Both a true result and a chosen receiver are required. A missing note is stored as an
        // empty string.
        return w.ShowDialog() == true && w.Receiver is { } receiver
            ? new HandoverAnswer(w.Counted, w.Note ?? "", receiver) : null;
    }

    public decimal? AskQuantity(string product, decimal current, bool allowDecimal, string unit)
    {
        var w = new QuantityWindow(product, current, allowDecimal, unit) { Owner = Owner };
        return w.ShowDialog() == true ? w.Quantity : null;
    }

    public decimal? AskAmount(string title, string text, decimal initial)
    {
        var w = new AmountWindow(title, text, initial) { Owner = Owner };
        return w.ShowDialog() == true ? w.Amount : null;
    }

    public (decimal, string)? AskCashMove(string title, string hint)
    {
        var w = new CashMoveWindow(title, hint) { Owner = Owner };
        return w.ShowDialog() == true ? (w.Amount, w.Description) : null;
    }

    public (decimal, string)? AskCloseShift(ShiftSummary shift)
    {
        var w = new CloseShiftWindow(shift) { Owner = Owner };
        return w.ShowDialog() == true ? (w.Counted, w.Note) : null;
    }

    public DayCloseAnswer? AskDayClose(DayReport report)
    {
        var w = new DayCloseWindow(report) { Owner = Owner };
        // Only the note entered in the window is carried into the answer.
        return w.ShowDialog() == true ? new DayCloseAnswer(w.Note) : null;
    }

    /// <summary>
    /// Printing goes straight to A4Printer, with no owner window involved.
    /// </summary>
    public bool PrintDocument(ReportDocument document) => A4Printer.Print(document);

    public DateTime? PickDate(string title, string text, DateTime initial)
    {
        var w = new DateWindow(title, text, initial) { Owner = Owner };
        return w.ShowDialog() == true ? w.Value : null;
    }

    public RefundRequest? AskRefund(Sale sale, IReadOnlyList<RefundableLine> lines, decimal paidOnAccount)
    {
        var w = new RefundWindow(sale, lines, paidOnAccount) { Owner = Owner };
        return w.ShowDialog() == true ? w.Result : null;
    }

    public (decimal, string)? AskDiscount(string title, decimal baseAmount, decimal current, string reason)
    {
        var w = new DiscountWindow(title, baseAmount, current, reason) { Owner = Owner };
        return w.ShowDialog() == true ? (w.Amount, w.Reason) : null;
    }

    public (Guid, bool)? PickHeldCart(IReadOnlyList<HeldCartRow> rows)
    {
        var w = new HeldCartsWindow(rows) { Owner = Owner };
        // Returns the chosen cart's id together with whether the user asked to delete it. A
        // confirmed window with no selection gives null.
        return w.ShowDialog() == true && w.SelectedId is { } id ? (id, w.DeleteRequested) : null;
    }

    /// <summary>Diyalogların sahibi — aktif pencere; yoksa ana pencere.</summary>
    private static Window Owner =>
        System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current.MainWindow!;
}
