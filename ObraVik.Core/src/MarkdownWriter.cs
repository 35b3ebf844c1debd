using System.Globalization;
using System.Text;

namespace ObraVik.Core;

/// <summary>
/// Writes a conversation as the Markdown that the store's search and the app read: a title, a
/// metadata list, then one "## User" or "## Assistant" section per message with an optional
/// "Time:" line.
/// </summary>
public static class MarkdownWriter
{
    public static string Build(
        string title,
        ConversationSource source,
        string sourceId,
        DateTimeOffset? createdAt,
        DateTimeOffset? updatedAt,
        DateTimeOffset importedAt,
        IReadOnlyList<ConversationMessage> messages)
    {
        var builder = new StringBuilder();
        builder.Append("# ").AppendLine(title).AppendLine();
        builder.Append("- Source: ").AppendLine(source.ToString());
        builder.Append("- Source ID: ").AppendLine(sourceId);
        builder.Append("- Created: ").AppendLine(FormatTime(createdAt));
        builder.Append("- Updated: ").AppendLine(FormatTime(updatedAt));
        builder.Append("- Imported: ").AppendLine(FormatTime(importedAt));

        foreach (var message in messages)
        {
            builder.AppendLine().Append("## ").AppendLine(message.Role);
            if (message.CreatedAt is not null)
            {
                builder.Append("Time: ").AppendLine(FormatTime(message.CreatedAt));
            }

            builder.AppendLine().AppendLine(message.Text.Trim());
        }

        return builder.ToString();
    }

    private static string FormatTime(DateTimeOffset? value)
    {
        return value?.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) ?? "";
    }
}
