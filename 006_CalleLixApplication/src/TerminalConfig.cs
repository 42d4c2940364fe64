/*
 * Holds per-terminal settings kept in a JSON file. Load returns defaults when the file is missing,
 * holds JSON null, or cannot be read or parsed. Save writes a temporary file and moves it over the
 * target. Equality and hashing compare indented JSON, so JsonIgnore properties are left out.
 * EffectiveScales and ActiveLiveScale derive the usable scales from Scales and ScaleMode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLix.Application;

/// <summary>
/// Terminal-specific settings, stored as a JSON file outside the database.
/// </summary>
public sealed record TerminalConfig
{
    // Ekran içi (on-screen) klavye açık mı. Terminale özel.
    public bool OnScreenKeyboard { get; init; }

    public bool OnScreenKeyboardAuto { get; init; }

    public string OnScreenKeyboardKind { get; init; } = "auto";

    public double SaleCartRatio { get; init; } = 0.45;

    public bool NavExpanded { get; init; }

    public bool SoundEnabled { get; init; } // varsayılan kapalı
    public int SoundVolume { get; init; } = 85; // 0-100, varsayılan %85
    public string SoundDisabled { get; init; } = "";

    public string ScaleMode { get; init; } = "";

    public List<ScaleSetup> Scales { get; init; } = new();

    /// <summary>
    /// Tanımlı tartılar; liste boşsa ve ScaleMode "simulator" ise tek sanal tartı, değilse boş.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ScaleSetup> EffectiveScales =>
        Scales.Count > 0 ? Scales : ScaleMode == "simulator" ? [new ScaleSetup
            { Id = "sim", Name = "Tartım simülatörü", ModelId = "simulator", Link = ScaleLinkType.Internal }] : [];

    /// <summary>İlk etkin + canlı + doğru yapılandırılmış tartı.</summary>
    [JsonIgnore]
    public ScaleSetup? ActiveLiveScale =>
        EffectiveScales.FirstOrDefault(s => s.Enabled && s.IsLive && s.Validate() is null);

    /// <summary>
    /// Replaces the record's generated member-wise equality, which would compare the Scales list by
    /// reference; comparing serialized text compares its contents instead.
    /// </summary>
    public bool Equals(TerminalConfig? o) => o is not null &&
        System.Text.Json.JsonSerializer.Serialize(this, J) == System.Text.Json.JsonSerializer.Serialize(o, J);
    /// <summary>
    /// Hashes the same text that Equals compares, so equal configs get equal hashes.
    /// </summary>
    public override int GetHashCode() => System.Text.Json.JsonSerializer.Serialize(this, J).GetHashCode();

    public string ServerUrl { get; init; } = "";       // client mode: base address ("" = server/standalone)
    public string ServerThumbprint { get; init; } = "";
    public string TerminalKeyProtected { get; init; } = "";
    public string TerminalDeviceId { get; init; } = "";
    [JsonIgnore] public bool IsClient => ServerUrl.Length > 0;

    static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    public static TerminalConfig Load(string path)
    {
        try
        {
            // A file containing JSON null deserializes to null and also falls back to defaults.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TerminalConfig>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { return new(); }
    }

    public void Save(string path)
    {
        // Resolves the full path first, because a bare file name gives an empty directory name,
        // which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // If the write fails, the existing file at path is left as it was rather than truncated.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, J));
        File.Move(tmp, path, overwrite: true);
    }
}
