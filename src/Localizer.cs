/*
 * Texts of the current language, read from Languages/<code>.json beside the program. A key with no
 * text shows the key itself; a language whose file fails to load falls back to English.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

internal static class Localizer
{
    internal static readonly LanguageOption[] Languages = { new("en", "English"), new("de", "Deutsch") };

    private const string PreferenceName = "language";

    private static LanguageOption current = Languages[0];
    private static Dictionary<string, string> texts = Load(Languages[0]) ?? new();

    internal static LanguageOption CurrentLanguage() => current;

    internal static string Translate(string key, params object[] args)
    {
        string text = texts.TryGetValue(key, out string? value) ? value : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.GetCultureInfo(current.Code), text, args);
    }

    /// <summary>
    /// Switches to the language and saves the choice; false when its texts failed to load.
    /// </summary>
    internal static bool SelectLanguage(LanguageOption language)
    {
        bool loaded = Apply(language);
        try
        {
            Directory.CreateDirectory(FMEasyMode.Settings.Folder);
            File.WriteAllText(Path.Combine(FMEasyMode.Settings.Folder, PreferenceName), language.Code);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return loaded;
    }

    /// <summary>
    /// Loads the language chosen in an earlier run.
    /// </summary>
    internal static void LoadSavedLanguage()
    {
        string path = FMEasyMode.Settings.ReadPreference(PreferenceName);
        string code = File.Exists(path) ? File.ReadAllText(path).Trim() : Languages[0].Code;
        Apply(Languages.FirstOrDefault(option => option.Code == code) ?? Languages[0]);
    }

    private static bool Apply(LanguageOption language)
    {
        Dictionary<string, string>? loaded = Load(language);
        current = loaded is null ? Languages[0] : language;
        texts = loaded ?? Load(Languages[0]) ?? new();
        return loaded is not null;
    }

    private static Dictionary<string, string>? Load(LanguageOption language)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Languages", language.Code + ".json");
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}

internal sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}
