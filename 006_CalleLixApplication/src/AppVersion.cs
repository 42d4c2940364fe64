using System.Reflection;

namespace CalleLix.Application;

/// <summary>Bir derlemenin gösterilen sürümü: bilgi sürümü ("+commit" eki atılır), yoksa derleme sürümü.</summary>
public static class AppVersion
{
    public static string Of(Assembly assembly, string fallback = "0.0.0")
    {
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info)) return info.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? fallback;
    }
}
