/*
 * Immutable record of the interval and four action switches, defaulting to 30 seconds with every
 * action on, together with the folder paths and the JSON save that persist it.
 */
using System.IO;
using System.Text.Json;

namespace FMEasyMode;

internal sealed record Settings(
    int IntervalSeconds = 30,
    bool Fitness = true,
    bool Heal = true,
    bool Morale = true,
    bool Tactical = true)
{
    public const int MinInterval = 5;
    public const int MaxInterval = 3600;

    /// <summary>
    /// False only when all four actions are off.
    /// </summary>
    public bool HasActions => Fitness || Heal || Morale || Tactical;

    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FMEasyMode");
    private static readonly string LegacyFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FMQuickfire");
    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A preference file under the current folder, falling back to the legacy one.
    /// </summary>
    internal static string ReadPreference(string name)
    {
        var current = Path.Combine(Folder, name);
        // Returns the legacy path whenever the current file is missing, without checking that the
        // legacy file exists either.
        return File.Exists(current) ? current : Path.Combine(LegacyFolder, name);
    }

    /// <summary>
    /// The saved settings and null; the defaults when none are saved, and the defaults with an
    /// error key when the file cannot be read or parsed.
    /// </summary>
    public static (Settings, string?) Load()
    {
        var path = ReadPreference("settings.json");
        if (!File.Exists(path)) return (new Settings(), null);
        try
        {
            return (JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings(), null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return (new Settings(), "SettingsLoadFailed");
        }
    }

    public void Save()
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Folder);
        // Write to a temp file first, then swap it in, so a write interrupted mid-way can never leave
        // a truncated settings.json that refuses to load next time.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this));
        File.Move(tempPath, FilePath, overwrite: true);
    }
}
