/*
 * Helpers the importers share: a SHA-256 text hash in lowercase hex, a backup id made unique
 * against the catalog and the disk, and a file-name cleaner.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ObraVik.Core;

public static class Hashing
{
    public static string Sha256Text(string text)
    {
        // The text is hashed as UTF-8, giving 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

public static class ImportUtilities
{
    public static string NewUniqueBackupId(DateTimeOffset now, string prefix, IEnumerable<string> existingIds, string backupsDirectory)
    {
        var existing = existingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baseId = $"{prefix}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
        var id = baseId;
        // Suffixes start at 2: when "codex-<stamp>" is taken, "codex-<stamp>-2" is tried next,
        // then "-3".
        for (var suffix = 2; existing.Contains(id) || Directory.Exists(Path.Combine(backupsDirectory, id)); suffix++)
        {
            id = $"{baseId}-{suffix}";
        }

        return id;
    }

    public static string SafeFileName(string text, int maxLength)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // "Plan/notes" becomes "Plan_notes"; text that is empty after trimming, or after cutting,
        // becomes "untitled".
        var safe = new string(text.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (safe.Length > maxLength)
        {
            safe = safe[..maxLength].Trim();
        }

        return safe.Length == 0 ? "untitled" : safe;
    }
}
