/*
 * Checks how settings are stored and how the path helpers behave. A missing or unreadable settings
 * file must load as defaults, and saved settings must load back unchanged. The keyword history
 * keeps the newest entries first, up to a fixed number. Folder paths are trimmed, normalized and
 * compared by whole segments, and the free edition ignores the library root override. The first
 * test writes inside a TestLibrary folder, and the second deletes its own file in finally.
 */
namespace ObraVik.Core.Tests;

public sealed class AppSettingsTests
{
    [Fact]
    public void MissingOrCorruptFilesGiveDefaultsAndSavedSettingsLoadBack()
    {
        using var library = new TestLibrary();
        var path = Path.Combine(library.WorkDirectory, "settings", "settings.json");
        // The settings folder does not exist yet, so Load must return defaults rather than throw.
        // Summarize packs the tuple in this order: UiLanguage, Theme, BackupAttachments,
        // AlwaysCreateNewBackup, ShowBackupOptionsDialog.
        Assert.Equal(("auto", "obravik-abyss", true, false, true), Summarize(AppSettings.Load(path)));

        // Save must create the missing settings folder itself. The values not set here keep their
        // defaults, as the reloaded tuple shows.
        var settings = new AppSettings { Theme = "light", AlwaysCreateNewBackup = true, CodexHistoryRootOverride = "/data/codex" };
        settings.AddSearchKeyword("apple");
        settings.Save(path);
        var loaded = AppSettings.Load(path);
        Assert.Equal(("auto", "light", true, true, true), Summarize(loaded));
        Assert.Equal("/data/codex", loaded.GetEffectiveCodexHistoryRoot());
        Assert.Equal(["apple"], loaded.SearchKeywordHistory);

        // A file that is not JSON is read as defaults instead of raising an error.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("obravik-abyss", AppSettings.Load(path).Theme);
    }

    [Fact]
    public void SettingsSaveUnderAPlainFileName()
    {
        // Save and Load must accept a path with no directory part; the file lands in the current
        // working directory.
        var fileName = $"settings-{Guid.NewGuid():N}.json";
        try
        {
            new AppSettings { Theme = "light" }.Save(fileName);
            Assert.Equal("light", AppSettings.Load(fileName).Theme);
        }
        finally
        {
            File.Delete(fileName);
        }
    }

    [Fact]
    public void KeywordsMoveToTheFrontWithoutRepeatsAndTheNewestTwentyStay()
    {
        var settings = new AppSettings();
        // Twenty-one keywords go past the limit of twenty, so k1, the oldest, falls off the end.
        for (var i = 1; i <= 21; i++)
        {
            settings.AddSearchKeyword($"k{i}");
        }

        // The padded, upper-case K5 is trimmed and replaces the existing k5 regardless of case,
        // moving to the front; the count stays at 20. The blank keyword is ignored.
        settings.AddSearchKeyword("  K5 ");
        settings.AddSearchKeyword("   ");

        Assert.Equal(20, settings.SearchKeywordHistory.Count);
        Assert.Equal(["K5", "k21", "k20"], settings.SearchKeywordHistory.Take(3));
        Assert.DoesNotContain("k1", settings.SearchKeywordHistory);
        Assert.Single(settings.SearchKeywordHistory, k => k.Equals("k5", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void FolderPathsAreNormalizedAndCheckedByWholeSegments()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Leading and trailing spaces, the trailing separator and the "a/.." step are all removed,
        // so the result is the profile path plus Library.
        Assert.True(AppSettings.TryNormalizeFolderPath($" {Path.Combine(profile, "a", "..", "Library")}{Path.DirectorySeparatorChar} ", out var normalized));
        Assert.Equal(Path.Combine(profile, "Library"), normalized);
        // Relative, blank and NUL-containing paths are refused.
        Assert.False(AppSettings.TryNormalizeFolderPath("relative/folder", out _));
        Assert.False(AppSettings.TryNormalizeFolderPath("  ", out _));
        Assert.False(AppSettings.TryNormalizeFolderPath(Path.Combine(profile, "bad\0name"), out _));

        // The upper-cased app data path still counts as inside app data, so this check ignores
        // case.
        Assert.True(AppSettings.IsUnderCurrentUserAppDataPath(Path.Combine(appData.ToUpperInvariant(), "Library")));
        Assert.True(AppSettings.IsUnderCurrentUserProfilePath(Path.Combine(profile, "Documents")));
        // profile + "2" starts with the same characters as the profile path but is not inside it,
        // because matching works on whole segments.
        Assert.False(AppSettings.IsUnderCurrentUserProfilePath(profile + "2"));
        Assert.False(AppSettings.IsUnderCurrentUserAppDataPath(Path.Combine(profile, "Documents")));
    }

    [Fact]
    public void TheFreeEditionKeepsTheDefaultLibraryRoot()
    {
        // Even with an override set, the effective root stays the default root.
        var settings = new AppSettings { LibraryRootOverride = Path.Combine(Path.GetTempPath(), "elsewhere") };

        Assert.Equal(ObraVikPaths.Default().RootDirectory, settings.GetEffectiveLibraryRoot());
    }

    private static (string, string, bool, bool, bool) Summarize(AppSettings settings) =>
        (settings.UiLanguage, settings.Theme, settings.BackupAttachments, settings.AlwaysCreateNewBackup, settings.ShowBackupOptionsDialog);
}
