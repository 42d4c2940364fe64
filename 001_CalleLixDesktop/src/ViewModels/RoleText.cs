using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

public static class RoleText
{
    /// <summary>
    /// Every role other than Manager and Owner shows as cashier.
    /// </summary>
    public static string Of(Role r) => r switch
    {
        Role.Manager => "Müdür",
        Role.Owner => "Yönetici",
        _ => "Kasiyer"
    };

    /// <summary>Addaki ilk iki sözcüğün baş harfleri, büyük harfle.</summary>
    public static string Initials(string name)
    {
        // Only the first two words count, e.g. "main desk user" gives "MD"; an empty or all-space
        // name gives "?".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0
            ? "?"
            : new string(parts.Take(2).Select(p => char.ToUpper(p[0], Fmt.Tr)).ToArray());
    }
}
