/*
 * Works out where the desktop app keeps its working files. For each root it tries a command-line
 * flag first, then an environment variable, then a CalleLix folder under the machine-wide
 * application data directory. Both roots are fixed once, when the class is first used. The
 * database, terminal config, images and logs paths are rebuilt under the data root on every read.
 */
using System.IO;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Çalışma dosyalarının tek adresi.
///
/// Öncelik: <c>--data</c> argümanı → <c>CALLELIX_DATA</c> ortam değişkeni →
/// ProgramData.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Declared above DataDir because static initializers run in text order, so this is already set
    /// when DataDir's initializer reads it.
    /// </summary>
    private static readonly string? ArgData = Arg("--data");

    public static string DataDir { get; } =
        ArgData ??
        Environment.GetEnvironmentVariable("CALLELIX_DATA") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalleLix");

    /// <summary>
    /// Lisans dosyalarının dizini. Öncelik sırası: <c>--license-dir</c> argümanı →
    /// <c>CALLELIX_LICENSE_DIR</c> ortam değişkeni → ProgramData.
    /// </summary>
    public static string LicenseDir { get; } =
        Arg("--license-dir") ??
        Environment.GetEnvironmentVariable("CALLELIX_LICENSE_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalleLix", "license");

    private static string? Arg(string name)
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, name);
        // Returns the token after the flag, with %VAR% references expanded, so "--data %TEMP%\cx"
        // gives the expanded temp path. If the flag is absent or is the last argument, it returns
        // null and the next fallback applies.
        return i >= 0 && i + 1 < args.Length ? Environment.ExpandEnvironmentVariables(args[i + 1]) : null;
    }

    public static string DbPath => Path.Combine(DataDir, "callelix.db");

    public static string TerminalConfigPath => Path.Combine(DataDir, "terminal.json");

    public static string ImagesDir => Path.Combine(DataDir, "images");

    public static string LogsDir => Path.Combine(DataDir, "logs");
}
