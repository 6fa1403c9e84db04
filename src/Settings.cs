using System.Text.Json;

namespace Ixvirio;

/// <summary>
/// The person's own settings, kept as JSON in the roaming application data folder.
/// </summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public bool Off { get; set; }
    public bool MaskContacts { get; set; } = true;
    public bool RestoreOnCopy { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool Welcomed { get; set; }
    public DateTime? PausedUntil { get; set; }

    /// <summary>The version an update check last saw, when it last checked, and the version already told about.</summary>
    public string? LatestVersion { get; set; }
    public DateTime? LatestChecked { get; set; }
    public string? ToldVersion { get; set; }

    /// <summary>
    /// A pause that has passed, or none at all, counts as active; Off wins over any pause.
    /// </summary>
    public bool IsActive(DateTime now) => !Off && !(PausedUntil > now);

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvirio", "settings.json");

    public static Settings Load(string path)
    {
        // A missing or broken file gives defaults rather than stopping start-up.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings(); }
        catch { return new Settings(); }
    }

    public void Save(string path)
    {
        // The folder may not exist on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
