/*
 * Wraps a CampaignRow as a read-only list row with formatted dates and usage.
 */
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

public sealed record CampaignListItem(CampaignRow Row)
{
    public string Name => Row.Name;
    public string Rule => Row.Rule;
    public string Target => Row.Target;
    public string Dates => $"{Row.StartsOn:dd.MM.yy} – {Row.EndsOn:dd.MM.yy}";
    public string State => Row.State;
    public bool Live => Row.State == "Geçerli";
    /// <summary>
    /// For example, zero uses shows a dash; 4 uses shows "4 × −" and the total.
    /// </summary>
    public string Usage => Row.TimesUsed == 0 ? "—" : $"{Row.TimesUsed} × −{Fmt.M(Row.TotalDiscount)}";
}
