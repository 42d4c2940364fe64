/*
 * Wraps one sales-list row for display, passing its fields through and turning its cancel and
 * refund state into a short list label and a tooltip. Also defines the two record types that the
 * sale detail panel binds to: item lines, and label/value summary rows.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Hardware;

namespace CalleLix.Desktop.ViewModels;

public sealed class SaleItem
{
    public SaleItem(SaleListRow row) => Row = row;
    public SaleListRow Row { get; }
    public Guid Id => Row.Id;
    public long ReceiptSeq => Row.ReceiptSeq;
    public DateTime At => Row.At;
    public decimal Total => Row.Total;
    public SaleStatus Status => Row.Status;
    public string Cashier => Row.Cashier;
    public string PaymentSummary => Row.PaymentSummary;
    /// <summary>
    /// A null customer becomes an empty string, so bindings never get null.
    /// </summary>
    public string Customer => Row.Customer ?? "";
    public string Items => Row.Items;
    /// <summary>İptal edilmiş mi.</summary>
    public bool IsCancelled => Row.Status == SaleStatus.Cancelled;
    /// <summary>Kısmi veya tam iade var mı.</summary>
    public bool HasRefund => Row.Refunded > 0m && !IsCancelled;

    /// <summary>Durum satırında gösterilecek kısa etiket.</summary>
    public string StateText
    {
        get
        {
            // Cancellation is checked first. A cancelled sale shows only the cancel label, even
            // when Row.Refunded is above zero.
            if (IsCancelled)
                return "İPTAL";
            // HasRefund is already false for cancelled sales. With a positive refund the payment
            // summary gets an " · iade" suffix.
            if (HasRefund)
                return $"{Row.PaymentSummary} · iade";
            return Row.PaymentSummary;
        }
    }

    /// <summary>Tooltip metni.</summary>
    public string Tip
    {
        get
        {
            if (IsCancelled)
                return "Bu satış iptal edildi";
            // For example, Refunded 50 gives "İade edilen: " followed by Fmt.M(50).
            if (HasRefund)
                return $"İade edilen: {Fmt.M(Row.Refunded)}";
            return Row.PaymentSummary;
        }
    }
}

/// <summary>Detay panelindeki kalem satırı.</summary>
public sealed record SaleDetailLine(string Qty, string Name, string Total, string Note)
{
    /// <summary>
    /// An empty Note means the line has no note. LoadDetailAsync passes an empty joined string when
    /// a line has no discount, serials or warranty.
    /// </summary>
    public bool HasNote => Note.Length > 0;
}

/// <summary>Detay özet satırı.</summary>
public sealed record LabelValue(string Label, string Value, bool Strong = false, bool Negative = false);
