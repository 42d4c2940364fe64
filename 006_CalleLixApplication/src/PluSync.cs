/*
 * Builds the send plan for the scale by comparing the current PLU list with the last sent one.
 * Each current item becomes one row, marked Add, Update or Unchanged, with a short Turkish detail
 * text.
 */
using CalleLix.Domain;
using System.Collections.Generic;
using System.Linq;

namespace CalleLix.Application;

/// <summary>Tartıya gönderilecek tek bir PLU kaydı.</summary>
public sealed record PluItem(
    int Plu,
    string Name,
    decimal PricePerKg,
    string? Barcode,
    UnitType Unit);

/// <summary>
/// PLU gönderim planındaki tek satır: ürün, son gönderime göre değişiklik
/// türü ve değişikliğin açıklaması.
/// </summary>
public sealed record PluPlanRow(PluItem Item, PluChange Change, string Detail)
{
    /// <summary>Satırın durumu yalnızca <see cref="PluPlanRow.Change"/>'den gelir.</summary>
    public string ChangeLabel => Change switch
    {
        PluChange.Add => "Eklenecek",
        PluChange.Update => "Güncellenecek",
        _ => "Değişmeyecek",
    };
}

public static class PluSync
{
    /// <summary>Güncel PLU listesini son gönderilenle karşılaştırıp gönderim planı çıkarır.</summary>
    public static List<PluPlanRow> Plan(IEnumerable<PluItem> current, IEnumerable<PluItem> lastSent)
    {
        // If lastSent repeats a PLU, its later entry wins, so ToDictionary never sees a duplicate
        // key.
        var sent = lastSent
            .GroupBy(x => x.Plu)
            .ToDictionary(g => g.Key, g => g.Last());

        var rows = new List<PluPlanRow>();
        // Rows come out in PLU order. An item that was sent before but is no longer current gets
        // no row.
        foreach (var item in current.OrderBy(x => x.Plu))
        {
            // A PLU missing from the last send counts as a new product.
            if (!sent.TryGetValue(item.Plu, out var previous))
            {
                rows.Add(new PluPlanRow(item, PluChange.Add, "Yeni ürün"));
                continue;
            }

            var changes = new List<string>();
            if (previous.Name != item.Name)
                changes.Add("ad: " + previous.Name + " → " + item.Name);
            // Prices are shown with two decimals; only a real decimal difference marks a change.
            if (previous.PricePerKg != item.PricePerKg)
                changes.Add($"fiyat: {previous.PricePerKg:0.00} → {item.PricePerKg:0.00}");
            // A barcode change is noted without its old and new values.
            if (previous.Barcode != item.Barcode)
                changes.Add("barkod");

            rows.Add(new PluPlanRow(
                item,
                changes.Count == 0 ? PluChange.Unchanged : PluChange.Update,
                changes.Count == 0 ? "Değişiklik yok" : string.Join(", ", changes)));
        }

        return rows;
    }

    public static bool CanSend(ScaleModel model) => false;
}
