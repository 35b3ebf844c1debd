using System.Text.Json;

namespace ObraVik.Core;

/// <summary>
/// The app's settings, kept as JSON in &lt;ApplicationData&gt;/ObraVik/settings.json.
/// </summary>
public sealed class AppSettings
{
    private const int MaxSearchKeywords = 20;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string UiLanguage { get; set; } = "auto";

    public string Theme { get; set; } = "obravik-abyss";

    public bool BackupAttachments { get; set; } = true;

    public bool AlwaysCreateNewBackup { get; set; }

    public bool ShowBackupOptionsDialog { get; set; } = true;

    public string? LibraryRootOverride { get; set; }

    public string? CodexHistoryRootOverride { get; set; }

    public List<string> SearchKeywordHistory { get; set; } = [];

    public static string ResolveSettingsPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObraVik", "settings.json");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) is { Length: > 0 } directory ? directory : ".");
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// Choosing the library root is locked in the Free Edition, so it always uses the default.
    /// </summary>
    public string GetEffectiveLibraryRoot()
    {
        return AppConstants.IsFreeEdition || string.IsNullOrWhiteSpace(LibraryRootOverride)
            ? ObraVikPaths.Default().RootDirectory
            : LibraryRootOverride;
    }

    public string? GetEffectiveCodexHistoryRoot()
    {
        return CodexHistoryRootOverride;
    }

    /// <summary>
    /// Moves the keyword to the front without repeats, ignoring case, and keeps the newest 20.
    /// </summary>
    public void AddSearchKeyword(string query)
    {
        var keyword = query.Trim();
        if (keyword.Length == 0)
        {
            return;
        }

        SearchKeywordHistory.RemoveAll(k => string.Equals(k, keyword, StringComparison.OrdinalIgnoreCase));
        SearchKeywordHistory.Insert(0, keyword);
        if (SearchKeywordHistory.Count > MaxSearchKeywords)
        {
            SearchKeywordHistory.RemoveRange(MaxSearchKeywords, SearchKeywordHistory.Count - MaxSearchKeywords);
        }
    }

    /// <summary>
    /// Gives a fully qualified, normalized path without a trailing separator; false for a blank,
    /// relative or invalid one.
    /// </summary>
    public static bool TryNormalizeFolderPath(string? path, out string normalizedPath)
    {
        normalizedPath = "";
        var trimmed = path?.Trim();
        if (string.IsNullOrEmpty(trimmed) ||
            trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            !Path.IsPathFullyQualified(trimmed))
        {
            return false;
        }

        try
        {
            normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static bool IsUnderCurrentUserAppDataPath(string path)
    {
        return IsUnder(path, Environment.SpecialFolder.LocalApplicationData) ||
            IsUnder(path, Environment.SpecialFolder.ApplicationData);
    }

    public static bool IsUnderCurrentUserProfilePath(string path)
    {
        return IsUnder(path, Environment.SpecialFolder.UserProfile);
    }

    /// <summary>
    /// Compares whole path segments, ignoring case: "C:\Users\me2" is not under "C:\Users\me".
    /// </summary>
    private static bool IsUnder(string path, Environment.SpecialFolder folder)
    {
        if (!TryNormalizeFolderPath(path, out var normalizedPath) ||
            !TryNormalizeFolderPath(Environment.GetFolderPath(folder), out var root))
        {
            return false;
        }

        return string.Equals(normalizedPath, root, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
