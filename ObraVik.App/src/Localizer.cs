/*
 * Holds the active translation table and culture name, built from key=value text files in the
 * application's resources/strings folder. A lookup returns the key itself when no entry exists.
 * Configure replaces both the culture name and the table, and until it is called both follow the
 * current UI culture.
 */
using System.Globalization;
using System.IO;

namespace ObraVik.App;

internal static class Localizer
{
    private static Dictionary<string, string> Strings = Load("auto");
    public static string CultureName { get; private set; } = ResolveCultureName("auto");

    public static void Configure(string language)
    {
        CultureName = ResolveCultureName(language);
        Strings = Load(language);
    }

    public static string Translate(string key) => Strings.TryGetValue(key, out var value) ? value : key;

    public static string FormatString(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Translate(key), args);

    /// <summary>
    /// Later files overwrite earlier keys, so English is the base and the resolved culture wins;
    /// for example, "ja" loads en-US, then ja, then ja-JP.
    /// </summary>
    private static Dictionary<string, string> Load(string language)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        LoadFile(values, "en-US");
        var culture = ResolveCultureName(language);
        if (!string.Equals(culture, "en-US", StringComparison.OrdinalIgnoreCase))
            LoadFile(values, culture);
        if (culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
            LoadFile(values, "ja-JP");
        return values;
    }

    private static string ResolveCultureName(string language) =>
        string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.CurrentUICulture.Name
            : language;

    private static void LoadFile(Dictionary<string, string> values, string cultureName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "resources", "strings", $"{cultureName}.txt");
        if (!File.Exists(path)) return;
        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var index = line.IndexOf('=');
            // Skips lines with no '=' or an empty key; the value may itself contain '='.
            if (index <= 0) continue;
            var key = line[..index].Trim();
            // The two-character sequence backslash-n becomes a real line break.
            var value = line[(index + 1)..].Replace("\\n", Environment.NewLine);
            values[key] = value;
        }
    }
}
