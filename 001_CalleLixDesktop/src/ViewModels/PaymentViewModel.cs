/*
 * Drives a split-payment dialog. Keypad keys build the Input text, and Add turns it into a cash or
 * card PaymentEntry in Payments. Every change to Payments re-announces the derived totals. A cash
 * line may be tendered above the remaining amount, with the surplus counted as change, while a
 * card line must fit within what remains. Complete raises CloseRequested with true only when
 * nothing remains and at least one line exists; Cancel raises it with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Bir ödeme satırı. Nakit fazla tutar alırsa üstü para üstü olur.</summary>
public sealed record PaymentEntry(PaymentMethod Method, decimal Amount, decimal Tendered, bool Integrated = false)
{
    public string Label => Method == PaymentMethod.Cash ? "Nakit"
        : (Integrated ? "Kart (yazarkasa POS'tan alınacak)" : "Kart (harici terminal)");
    public string AmountText => Fmt.M(Amount);
    public string Detail => Method == PaymentMethod.Cash && Tendered > Amount ? "Alınan " + Fmt.M(Tendered) : "";
}

/// <summary>Bölünmüş ödeme ekranı (banka ödeme ekranı benzeri): birden fazla
/// satır, kalan/para üstü ve klavye.</summary>
public sealed partial class PaymentViewModel : ObservableObject
{
    public decimal Total { get; }

    /// <summary>Pencereyi kapatma (true = tamamla).</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Yazarkasa POS cihazı kart ödemesini cihaz üzerinden alır.</summary>
    public bool Integrated { get; }

    public string CardHint => Integrated
        ? "Kart ödemesi yazarkasa POS cihazında alınır. Satış, cihaz onaylamadan kesinleşmez."
        : "Harici banka POS cihazından alınan ödeme kasiyer beyanı olarak kaydedilir; banka tarafından otomatik doğrulanmaz.";

    public PaymentViewModel(decimal total, PaymentMethod start, bool integrated = false)
    {
        Total = total;
        Method = start;
        Integrated = integrated;
        // The totals are computed properties with no change events of their own, so each add or
        // remove on Payments re-announces them through Refresh; without this, the bound texts
        // would go stale.
        Payments.CollectionChanged += (_, _) => Refresh();
    }

    public ObservableCollection<PaymentEntry> Payments { get; } = new();

    [ObservableProperty] private string input = "";
    [ObservableProperty] private PaymentMethod method;
    [ObservableProperty] private string error = "";

    /// <summary>
    /// A method switch changes which keypad mode is shown, so IsCash and IsCard are re-announced
    /// and any earlier error message is cleared.
    /// </summary>
    partial void OnMethodChanged(PaymentMethod value)
    {
        OnPropertyChanged(nameof(IsCash));
        OnPropertyChanged(nameof(IsCard));
        Error = "";
    }

    /// <summary>
    /// Paid and Remaining are both passed through Money.Round, so IsComplete compares a rounded
    /// Remaining with zero.
    /// </summary>
    public decimal Paid => Money.Round(Payments.Sum(p => p.Amount));
    public decimal Remaining => Money.Round(Total - Paid);
    /// <summary>
    /// Only cash lines carry a surplus: tendering 50 against 45 remaining stores Amount 45 and
    /// Tendered 50, which adds 5 to Change.
    /// </summary>
    public decimal Change => Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Tendered - p.Amount);
    /// <summary>
    /// At least one line is required, so a zero Remaining alone does not count as complete.
    /// </summary>
    public bool IsComplete => Remaining == 0 && Payments.Count > 0;
    public bool HasChange => Change > 0;
    public bool IsCash => Method == PaymentMethod.Cash;
    /// <summary>
    /// SetCard always stores CardExternalManual as the mode, even on an integrated terminal; Add
    /// maps it to CardIntegrated when Integrated is set.
    /// </summary>
    public bool IsCard => Method == PaymentMethod.CardExternalManual;

    public string TotalText => Fmt.M(Total);
    public string PaidText => Fmt.M(Paid);
    public string RemainingText => Fmt.M(Remaining);
    public string ChangeText => Fmt.M(Change);
    public string CompleteText => !IsComplete ? "ÖDEME EKSİK"
        : (Integrated ? "YAZARKASAYA GÖNDER" : "SATIŞI TAMAMLA");

    private void Refresh()
    {
        foreach (var p in new[] { nameof(Paid), nameof(Remaining), nameof(Change), nameof(IsComplete),
            nameof(HasChange), nameof(PaidText), nameof(RemainingText), nameof(ChangeText), nameof(CompleteText) })
            OnPropertyChanged(p);
    }

    /// <summary>Satış ile kaydedilecek ödeme satırları.</summary>
    public IReadOnlyList<CheckoutPayment> Result =>
        Payments.Select(p => new CheckoutPayment(p.Method, p.Amount, p.Tendered)).ToList();

    [RelayCommand]
    private void SetCash() => Method = PaymentMethod.Cash;

    [RelayCommand]
    private void SetCard() => Method = PaymentMethod.CardExternalManual;

    /// <summary>Sayı tuşu girişi (0-9, virgül, ←, C).</summary>
    [RelayCommand]
    private void Key(string k)
    {
        Error = "";
        if (k == "C") { Input = ""; return; }
        if (k == "<") { Input = Input.Length > 0 ? Input[..^1] : ""; return; }
        // Only one comma is allowed, and a comma typed into empty input becomes "0," so the amount
        // reads as a decimal fraction.
        if (k == ",") { if (!Input.Contains(',')) Input += Input.Length == 0 ? "0," : ","; return; }
        Input += k;
    }

    [RelayCommand]
    private void Quick(string amount) => Input = amount;

    /// <summary>Yazılan tutarı uygun yöntemle ödeme satırı olarak ekler.</summary>
    [RelayCommand]
    private void Add()
    {
        Error = "";
        // Once the total is covered, further input is ignored.
        if (Remaining <= 0) return;
        decimal amount;
        // Empty input pays exactly the remaining amount with the current method.
        if (string.IsNullOrWhiteSpace(Input)) amount = Remaining;
        else if (!Fmt.TryDec(Input, out amount) || amount <= 0) { Error = "Geçerli bir tutar girin."; return; }

        if (IsCash)
        {
            // Nakitte fazlası para üstü alınır: satır en çok kalan tutarı öder.
            var applied = Math.Min(amount, Remaining);
            Payments.Add(new PaymentEntry(PaymentMethod.Cash, applied, amount));
        }
        else
        {
            // A card line cannot carry a surplus, so it is rejected instead of being capped the
            // way cash is.
            if (amount > Remaining) { Error = "Kart tutarı kalan tutarı aşamaz."; return; }
            Payments.Add(new PaymentEntry(Integrated ? PaymentMethod.CardIntegrated : PaymentMethod.CardExternalManual, amount, amount, Integrated));
        }
        // Input is cleared only after a successful add, so a rejected amount stays on screen for
        // correction.
        Input = "";
    }

    [RelayCommand]
    private void RemovePayment(PaymentEntry? p)
    {
        if (p != null) Payments.Remove(p);
        Error = "";
    }

    [RelayCommand]
    private void Complete()
    {
        // The dialog cannot close as complete while an amount remains or before any line has been
        // added.
        if (!IsComplete) { Error = "Kalan tutar ödenmeden satış tamamlanamaz."; return; }
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
