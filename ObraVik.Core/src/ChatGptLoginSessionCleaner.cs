namespace ObraVik.Core;

/// <summary>
/// The ChatGPT login lives in the WebView2 browser profile of the login window; deleting that
/// profile logs the app out.
/// </summary>
public static class ChatGptLoginSessionCleaner
{
    public static string GetWebViewUserDataFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObraVik", "WebView2");
    }

    /// <summary>
    /// Returns false when there was nothing to delete. A browser that has just closed may still
    /// hold its files for a moment, so a locked folder is tried again a few times.
    /// </summary>
    public static async Task<bool> ClearAsync()
    {
        var folder = GetWebViewUserDataFolder();
        if (!Directory.Exists(folder))
        {
            return false;
        }

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Delete(folder, recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 10)
            {
                await Task.Delay(300).ConfigureAwait(false);
            }
        }
    }
}
