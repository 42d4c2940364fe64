/*
 * Holds the data used for day-range reporting: a stored per-day report record and two
 * accumulators, one per user and one per product. Sales lines and refunds are added to the
 * accumulators, and their Add methods merge one bucket into another, so buckets built for single
 * days can be combined over a range. For each product the accumulator keeps net quantity, revenue
 * and cost, and counts the lines that had no unit cost.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>
/// A stored report for one day: its JSON payload, an optional products JSON, the day-start hour and
/// fingerprint it was built with, and when it was built.
/// </summary>
public sealed class ReportDay
{
    public string Day { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Json { get; set; } = "";
    public int DayStartHour { get; set; }
    public string? ProductsJson { get; set; }
    public DateTime BuiltAt { get; set; }
}

/// <summary>Kullanıcı başına gün-aralığı kovası.</summary>
public sealed class UserAgg
{
    public int Count { get; set; }
    public decimal Total { get; set; }
    public decimal Disc { get; set; }
    public int RefCount { get; set; }
    public decimal RefTotal { get; set; }
    public int Cancels { get; set; }

    public void Add(UserAgg o)
    {
        // Merging only sums the fields, so adding buckets for several days in any order gives the
        // same totals.
        Count += o.Count; Total += o.Total; Disc += o.Disc;
        RefCount += o.RefCount; RefTotal += o.RefTotal; Cancels += o.Cancels;
    }
}

/// <summary>Ürün başına gün-aralığı kovası.</summary>
public sealed class ProdAgg
{
    // Görünen ad: en yeni satış satırının adı; satış yoksa en yeni iadenin adı.
    public int Lines { get; set; }
    public decimal Qty { get; set; }
    public decimal Rev { get; set; }
    public decimal Cost { get; set; }
    public int Missing { get; set; }
    public string? Name { get; set; }
    public Guid NameSale { get; set; }

    public void AddLine(Guid saleId, string name, decimal qty, decimal total, decimal? unitCost)
    {
        // Takes the incoming name when this is the first line or when saleId compares greater than
        // the stored NameSale under Guid ordering.
        if (Lines == 0 || saleId.CompareTo(NameSale) > 0) { NameSale = saleId; Name = name; }
        Lines++;
        Qty += qty; Rev += total;
        // Cost grows only when a unit cost is known, rounded with Money.Round (for example qty 3
        // at 2.50 adds the rounded 7.50); lines without a cost only increase Missing.
        if (unitCost is { } c) Cost += Money.Round(qty * c); else Missing++;
    }

    public int RefLines { get; set; }
    public string? RefName { get; set; }
    public DateTime RefAt { get; set; }

    /// <summary>Bu ürünün ortak görünen adı: satışı varsa onun adı, yoksa iadesinin.</summary>
    public string DisplayName => (Lines > 0 ? Name : RefName) ?? "";

    public void AddRefund(DateTime at, string name, decimal qty, decimal amount, decimal? sourceUnitCost)
    {
        if (RefLines == 0 || at > RefAt) { RefAt = at; RefName = name; }
        RefLines++;
        // Refunds are subtracted from the same Qty, Rev and Cost, so these fields hold net values
        // and can become negative.
        Qty -= qty; Rev -= amount;
        if (sourceUnitCost is { } c) Cost -= Money.Round(qty * c); else Missing++;
    }

    public void Add(ProdAgg o)
    {
        // The other bucket's sale name wins only if it has sales and either this bucket has none
        // or its NameSale compares greater; refund names use the later RefAt in the same way.
        if (o.Lines > 0 && (Lines == 0 || o.NameSale.CompareTo(NameSale) > 0)) { NameSale = o.NameSale; Name = o.Name; }
        if (o.RefLines > 0 && (RefLines == 0 || o.RefAt > RefAt)) { RefAt = o.RefAt; RefName = o.RefName; }
        Lines += o.Lines;
        RefLines += o.RefLines;
        Qty += o.Qty; Rev += o.Rev; Cost += o.Cost; Missing += o.Missing;
    }
}
