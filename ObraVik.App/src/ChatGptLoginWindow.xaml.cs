using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ObraVik.Core;

namespace ObraVik.App;

/// <summary>
/// Shows chatgpt.com in the app's own browser profile so that the user can log in. It records
/// the page's own conversation responses, and Start reads the session's access token.
/// </summary>
public partial class ChatGptLoginWindow : Window
{
    private static readonly Regex CapturedPath = new("^/backend-api/(conversations|conversation/[^/]+)/?$", RegexOptions.IgnoreCase);
    private readonly List<ChatGptCapturedResponse> _capturedResponses = [];

    public ChatGptLoginWindow()
    {
        InitializeComponent();
        Title = Localizer.Translate("dialog.chatgpt_login.title");
        InstructionText.Text = Localizer.Translate("dialog.chatgpt_login.instruction");
        StartButton.Content = Localizer.Translate("dialog.chatgpt_login.start");
        CancelButton.Content = Localizer.Translate("common.cancel");
        Loaded += ChatGptLoginWindow_Loaded;
    }

    public CoreWebView2? BrowserCore { get; private set; }

    public bool IsAccepted { get; private set; }

    /// <summary>
    /// The access token of the logged-in ChatGPT session.
    /// </summary>
    public string Session { get; private set; } = "";

    public IReadOnlyList<ChatGptCapturedResponse> CapturedResponses => _capturedResponses;

    private async void ChatGptLoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, ChatGptLoginSessionCleaner.GetWebViewUserDataFolder());
            await WebView.EnsureCoreWebView2Async(environment);
            BrowserCore = WebView.CoreWebView2;
            BrowserCore.WebResourceResponseReceived += BrowserCore_WebResourceResponseReceived;
            BrowserCore.Navigate("https://chatgpt.com/");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Localizer.Translate("app.title"), MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private async void BrowserCore_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) || !CapturedPath.IsMatch(uri.AbsolutePath))
        {
            return;
        }

        try
        {
            await using var content = await e.Response.GetContentAsync();
            if (content is not null)
            {
                using var reader = new StreamReader(content);
                _capturedResponses.Add(new ChatGptCapturedResponse(e.Request.Uri, e.Response.StatusCode, await reader.ReadToEndAsync()));
            }
        }
        catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.COMException)
        {
            // A response whose body is no longer available is left out.
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (BrowserCore is null)
        {
            return;
        }

        StartButton.IsEnabled = false;
        try
        {
            var (status, body) = await ChatGptWebViewDirectClient.FetchInPageAsync(BrowserCore, "https://chatgpt.com/api/auth/session", null);
            using var session = JsonDocument.Parse(status is >= 200 and < 300 && body.Length > 0 ? body : "{}");
            if (session.RootElement.TryGetProperty("accessToken", out var token) && token.GetString() is { Length: > 0 } accessToken)
            {
                Session = accessToken;
                IsAccepted = true;
                Hide();
                return;
            }

            MessageBox.Show(this, Localizer.Translate("dialog.chatgpt_login.login_first"), Localizer.Translate("app.title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            MessageBox.Show(this, ex.Message, Localizer.Translate("app.title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            StartButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
