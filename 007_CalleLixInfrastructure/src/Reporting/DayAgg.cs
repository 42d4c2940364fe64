/*
 * Holds one day's sales, payment, refund and cost totals, with per-user and per-product breakdowns
 * keyed by Guid. Callers fill an instance through its setters and the User and Product lookups.
 * Add folds another instance into this one field by field, and Sum uses Add to total any number of
 * days into a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalleLix.Infrastructure.Reporting;

public sealed class DayAgg
{
    public int Sales { get; set; }
    public int Cancelled { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public int CashN { get; set; }
    public decimal Cash { get; set; }
    public int CardManualN { get; set; }
    public decimal CardManual { get; set; }
    public int CardIntegratedN { get; set; }
    public decimal CardIntegrated { get; set; }
    public int AccountN { get; set; }
    public decimal Account { get; set; }
    public int Refunds { get; set; }
    public decimal RefundTotal { get; set; }
    public decimal RefundCash { get; set; }
    public decimal RefundCardManual { get; set; }
    public decimal RefundCardIntegrated { get; set; }
    public decimal RefundAccount { get; set; }
    public decimal Revenue { get; set; }
    public decimal Cost { get; set; }
    public int Missing { get; set; }

    public Dictionary<Guid, UserAgg> Users { get; set; } = new();

    /// <summary>
    /// Products is left out of JSON output, so a serialized-then-read copy comes back with an empty
    /// product map.
    /// </summary>
    [JsonIgnore]
    public Dictionary<Guid, ProdAgg> Products { get; set; } = new();

    /// <summary>
    /// Computed on each read rather than stored, so these always agree with their parts; for
    /// example, CashN 3 and CardManualN 2 with the other counts at 0 gives PayCount 5.
    /// </summary>
    public int PayCount => CashN + CardManualN + CardIntegratedN + AccountN;
    public decimal Card => CardManual + CardIntegrated;
    public decimal RefundCard => RefundCardManual + RefundCardIntegrated;

    /// <summary>
    /// Gets or creates: an unknown id adds an empty UserAgg to Users and returns it, so callers can
    /// accumulate without checking first.
    /// </summary>
    public UserAgg User(Guid id) => Users.TryGetValue(id, out var a) ? a : Users[id] = new UserAgg();

    public ProdAgg Product(Guid id) => Products.TryGetValue(id, out var a) ? a : Products[id] = new ProdAgg();

    /// <summary>
    /// Mutates this instance only; o's totals are added in and o is not changed by these lines.
    /// </summary>
    public void Add(DayAgg o)
    {
        Sales += o.Sales; Cancelled += o.Cancelled;
        Subtotal += o.Subtotal; Discount += o.Discount; Net += o.Net; Vat += o.Vat;
        CashN += o.CashN; Cash += o.Cash;
        CardManualN += o.CardManualN; CardManual += o.CardManual;
        CardIntegratedN += o.CardIntegratedN; CardIntegrated += o.CardIntegrated;
        AccountN += o.AccountN; Account += o.Account;
        Refunds += o.Refunds; RefundTotal += o.RefundTotal;
        RefundCash += o.RefundCash; RefundCardManual += o.RefundCardManual;
        RefundCardIntegrated += o.RefundCardIntegrated; RefundAccount += o.RefundAccount;
        Revenue += o.Revenue; Cost += o.Cost; Missing += o.Missing;
        // Each incoming entry is merged into this instance's own entry for that id, created if
        // absent, rather than storing o's object here.
        foreach (var (id, u) in o.Users) User(id).Add(u);
        foreach (var (id, u) in o.Products) Product(id).Add(u);
    }

    /// <summary>
    /// An empty sequence returns an all-zero instance with empty maps.
    /// </summary>
    public static DayAgg Sum(IEnumerable<DayAgg> days)
    {
        var s = new DayAgg();
        foreach (var d in days) s.Add(d);
        return s;
    }
}
