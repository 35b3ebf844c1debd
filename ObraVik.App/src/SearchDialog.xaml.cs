/*
 * Runs keyword searches over a conversation library store and shows the matching conversations in
 * a grid. For the selected conversation it lists hit snippets with the query highlighted. The
 * Search button and the Enter key both go through SearchAsync, while opening a result goes through
 * AcceptSelectedResult. Both record the keyword in the shared AppSettings, save it to the settings
 * path and rebuild the history drop-down. Opening a result leaves the window open; it sets
 * SelectedResult and raises ResultOpened for the owner to handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObraVik.Core;

namespace ObraVik.App;

public partial class SearchDialog : Window
{
    private readonly FileSystemLibraryStore _store;
    private readonly AppSettings _settings;
    private readonly string _settingsPath;
    private readonly string? _selectedBackupId;

    public SearchResult? SelectedResult { get; private set; }
    /// <summary>
    /// A null Text becomes an empty string, and surrounding whitespace is trimmed before the query
    /// is searched, saved or highlighted.
    /// </summary>
    public string Query => QueryComboBox.Text?.Trim() ?? "";
    /// <summary>
    /// Falls back to 1 when no snippet is selected, so callers always get a one-based hit number.
    /// </summary>
    public int SelectedHitNumber => (SnippetList.SelectedItem as SearchHitSnippet)?.HitNumber ?? 1;
    public event EventHandler<SearchResult>? ResultOpened;

    public SearchDialog(FileSystemLibraryStore store, AppSettings settings, string settingsPath, string? selectedBackupId)
    {
        _store = store;
        _settings = settings;
        _settingsPath = settingsPath;
        _selectedBackupId = selectedBackupId;
        InitializeComponent();
        ApplyLocalizedText();
        // The history is copied into a new list, so later changes only appear once ItemsSource is
        // reassigned, as SaveSearchKeyword and RefreshSearchKeywordHistory do.
        QueryComboBox.ItemsSource = _settings.SearchKeywordHistory.ToList();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) =>
        await SearchAsync();

    private async void QueryTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key as handled stops other handlers from also processing this Enter
            // press.
            e.Handled = true;
            await SearchAsync();
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e) =>
        AcceptSelectedResult();

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        AcceptSelectedResult();

    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selected row this becomes null, which empties the snippet list; otherwise the
        // first snippet is preselected.
        SnippetList.ItemsSource = (ResultsGrid.SelectedItem as SearchResult)?.Snippets;
        SnippetList.SelectedIndex = SnippetList.Items.Count > 0 ? 0 : -1;
        UpdateSnippetStatus();
    }

    private void SnippetList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UpdateSnippetStatus();

    private void SnippetText_Loaded(object sender, RoutedEventArgs e)
    {
        // Highlighting uses the query text at the moment the snippet loads, not necessarily the
        // query that produced the results.
        if (sender is not TextBlock textBlock || textBlock.DataContext is not SearchHitSnippet snippet)
            return;
        AddHighlightedText(textBlock, snippet.Text, Query);
    }

    private void PreviousHit_Click(object sender, RoutedEventArgs e) => MoveSnippetSelection(-1);
    private void NextHit_Click(object sender, RoutedEventArgs e) => MoveSnippetSelection(1);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async Task SearchAsync()
    {
        var query = Query;
        // Index 0 is the "All" item and maps to null, meaning no source filter.
        var source = SourceComboBox.SelectedIndex switch
        {
            1 => (ConversationSource?)ConversationSource.ChatGPT,
            2 => ConversationSource.Gemini,
            _ => null
        };

        StatusText.Text = Localizer.Translate("dialog.search.searching");

        var results = await _store.SearchAsync(query, source, null);
        // The keyword is stored only after the search completes, before the results are bound.
        SaveSearchKeyword(query);
        ResultsGrid.ItemsSource = results;
        // Selecting the first row raises SelectionChanged, which fills the snippet list.
        ResultsGrid.SelectedIndex = results.Count > 0 ? 0 : -1;
        StatusText.Text = Localizer.FormatString("status.result_count", results.Count);
    }

    private void AcceptSelectedResult()
    {
        if (ResultsGrid.SelectedItem is not SearchResult result)
            return;
        SelectedResult = result;
        SaveSearchKeyword(Query);
        ResultOpened?.Invoke(this, result);
    }

    private void SaveSearchKeyword(string query)
    {
        _settings.AddSearchKeyword(query);
        _settings.Save(_settingsPath);
        // The typed query is written back after the source is reassigned, so the box keeps showing
        // it.
        QueryComboBox.ItemsSource = _settings.SearchKeywordHistory.ToList();
        QueryComboBox.Text = query;
    }

    public void RefreshSearchKeywordHistory()
    {
        var query = Query;
        QueryComboBox.ItemsSource = _settings.SearchKeywordHistory.ToList();
        QueryComboBox.Text = query;
    }

    public void RefreshLocalizedText()
    {
        ApplyLocalizedText();
        // Regenerates the grid rows so their bindings are evaluated again under the new language.
        ResultsGrid.Items.Refresh();
    }

    private static void AddHighlightedText(TextBlock textBlock, string text, string query)
    {
        textBlock.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(query))
        {
            textBlock.Inlines.Add(new Run(text));
            return;
        }

        var start = 0;
        // Example: text "abcab" with query "ab" gives a highlighted "ab", then plain "c", then a
        // highlighted "ab", and the loop ends at 5. Matching ignores case, but each highlighted
        // run copies the text's own casing.
        while (start < text.Length)
        {
            var hitStart = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            if (hitStart < 0)
            {
                textBlock.Inlines.Add(new Run(text[start..]));
                break;
            }
            if (hitStart > start)
                textBlock.Inlines.Add(new Run(text[start..hitStart]));
            textBlock.Inlines.Add(new Run(text.Substring(hitStart, query.Length))
            {
                Background = Brushes.Gold,
                Foreground = Brushes.Black,
                FontWeight = FontWeights.SemiBold
            });
            start = hitStart + query.Length;
        }
    }

    private void MoveSnippetSelection(int offset)
    {
        if (SnippetList.Items.Count == 0)
            return;
        // When nothing is selected, index 0 is used as the starting point.
        var selectedIndex = SnippetList.SelectedIndex < 0 ? 0 : SnippetList.SelectedIndex;
        // Adding Count keeps the index non-negative before the modulo, so it wraps around; with 3
        // items at index 0, an offset of -1 gives (0 - 1 + 3) % 3 = 2.
        SnippetList.SelectedIndex = (selectedIndex + offset + SnippetList.Items.Count) % SnippetList.Items.Count;
        SnippetList.ScrollIntoView(SnippetList.SelectedItem);
    }

    private void UpdateSnippetStatus()
    {
        var count = SnippetList.Items.Count;
        // With a single snippet, wrapping would land on the same item, so the buttons need at
        // least two.
        PreviousHitButton.IsEnabled = count > 1;
        NextHitButton.IsEnabled = count > 1;
        // SelectedIndex is zero-based, so 1 is added for the displayed position.
        HitPositionText.Text = count == 0 ? Localizer.Translate("dialog.search.no_preview") : Localizer.FormatString("dialog.search.hit_position", SnippetList.SelectedIndex + 1, count);
    }

    private void ApplyLocalizedText()
    {
        Title = Localizer.Translate("dialog.search.title");
        SourceAllItem.Content = Localizer.Translate("common.all");
        SearchButton.Content = Localizer.Translate("toolbar.search");
        OpenButton.Content = Localizer.Translate("common.open");
        CloseButton.Content = Localizer.Translate("common.close");
        // This resets the status line to the prompt, even after a search has shown a result count.
        StatusText.Text = Localizer.Translate("dialog.search.enter_keyword");
        SourceColumn.Header = Localizer.Translate("common.source");
        TitleColumn.Header = Localizer.Translate("main.title");
        DateTimeColumn.Header = Localizer.Translate("common.date_time");
        HitCountColumn.Header = Localizer.Translate("dialog.search.hit_count");
        ResultOpenHintText.Text = Localizer.Translate("dialog.search.open_hint");
        OpenSelectedResultButton.Content = Localizer.Translate("dialog.search.open_conversation");
        OpenSelectedResultMenuItem.Header = Localizer.Translate("dialog.search.open_conversation");
        PreviewTitleText.Text = Localizer.Translate("dialog.search.preview");
        PreviousHitButton.Content = Localizer.Translate("conversation.previous_hit");
        NextHitButton.Content = Localizer.Translate("conversation.next_hit");
        // Called last so the hit position text is also rebuilt in the current language.
        UpdateSnippetStatus();
    }
}
