using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObraVik.Core;

namespace ObraVik.App;

public partial class ConversationWindow : Window
{
    private readonly ObraVikPaths _paths;
    private readonly List<Run> _hitRuns = [];
    private ConversationRecord _record = null!;
    private BackupSetRecord? _backupSet;
    private IReadOnlyList<AttachmentRecord> _attachments = [];
    private string? _highlight;
    private int _hitIndex;

    public ConversationWindow(ObraVikPaths paths, ConversationRecord record, BackupSetRecord? backupSet, IReadOnlyList<AttachmentRecord> attachments, string? highlight, int highlightHitNumber)
    {
        _paths = paths;
        InitializeComponent();
        LoadConversation(record, backupSet, attachments, highlight, highlightHitNumber);
    }

    /// <summary>
    /// Shows the conversation's visible blocks with every hit of highlight marked, and brings
    /// hit number highlightHitNumber (1-based, in the order of the store's search snippets) into
    /// view.
    /// </summary>
    public void LoadConversation(ConversationRecord record, BackupSetRecord? backupSet, IReadOnlyList<AttachmentRecord> attachments, string? highlight, int highlightHitNumber)
    {
        _record = record;
        _backupSet = backupSet;
        _attachments = attachments;
        _highlight = string.IsNullOrWhiteSpace(highlight) ? null : highlight.Trim();
        Render(highlightHitNumber - 1);
    }

    public void RefreshLocalizedText() => Render(_hitIndex);

    private void Render(int hitIndex)
    {
        Title = _record.Title;
        TitleText.Text = _record.Title;
        DetailsText.Text = Localizer.FormatString(
            "conversation.details",
            _backupSet?.DisplayName ?? _record.BackupId,
            DateTimeDisplay.FormatLocal(_record.CreatedAt),
            DateTimeDisplay.FormatLocal(_record.UpdatedAt));
        PreviousHitButton.Content = Localizer.Translate("conversation.previous_hit");
        NextHitButton.Content = Localizer.Translate("conversation.next_hit");
        AttachmentsLabel.Text = Localizer.Translate("conversation.attachments");
        AttachmentList.ItemsSource = _attachments;
        AttachmentsPanel.Visibility = _attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _hitRuns.Clear();
        var document = new FlowDocument { FontFamily = FontFamily, FontSize = 14, PagePadding = new Thickness(8) };
        var path = _paths.GetFullPath(_record.TextRelativePath);
        if (!File.Exists(path))
        {
            document.Blocks.Add(new Paragraph(new Run(Localizer.FormatString("conversation.text_missing", path))));
        }

        foreach (var block in MainWindow.ReadVisibleConversationBlocks(path))
        {
            var role = Localizer.Translate(block.Role == "User" ? "conversation.user" : "conversation.assistant");
            document.Blocks.Add(new Paragraph(new Run(role)) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            document.Blocks.Add(CreateHighlightedParagraph(block.Text));
        }

        ConversationViewer.Document = document;
        ShowHit(Math.Clamp(hitIndex, 0, Math.Max(0, _hitRuns.Count - 1)));
    }

    /// <summary>
    /// Marks hits as the store counts them: ignoring case, without overlaps, in text order.
    /// </summary>
    private Paragraph CreateHighlightedParagraph(string text)
    {
        var paragraph = new Paragraph();
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            var line = lines[i];
            var start = 0;
            for (var hit = FindHit(line, start); hit >= 0; hit = FindHit(line, start))
            {
                paragraph.Inlines.Add(new Run(line[start..hit]));
                var run = new Run(line.Substring(hit, _highlight!.Length)) { Background = Brushes.Gold, Foreground = Brushes.Black };
                _hitRuns.Add(run);
                paragraph.Inlines.Add(run);
                start = hit + _highlight.Length;
            }

            paragraph.Inlines.Add(new Run(line[start..]));
        }

        return paragraph;
    }

    private int FindHit(string line, int start) =>
        _highlight is null ? -1 : line.IndexOf(_highlight, start, StringComparison.OrdinalIgnoreCase);

    private void ShowHit(int index)
    {
        if (_hitIndex < _hitRuns.Count)
        {
            _hitRuns[_hitIndex].Background = Brushes.Gold;
        }

        _hitIndex = index;
        PreviousHitButton.IsEnabled = _hitRuns.Count > 1;
        NextHitButton.IsEnabled = _hitRuns.Count > 1;
        HitPositionText.Text = _hitRuns.Count == 0 ? "" : Localizer.FormatString("dialog.search.hit_position", index + 1, _hitRuns.Count);
        if (_hitRuns.Count > 0)
        {
            var run = _hitRuns[index];
            run.Background = Brushes.Orange;
            // The document is laid out after this call, so the scroll waits for that.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => run.BringIntoView());
        }
    }

    private void PreviousHit_Click(object sender, RoutedEventArgs e) => MoveHit(-1);

    private void NextHit_Click(object sender, RoutedEventArgs e) => MoveHit(1);

    private void MoveHit(int offset)
    {
        if (_hitRuns.Count > 0)
        {
            ShowHit((_hitIndex + offset + _hitRuns.Count) % _hitRuns.Count);
        }
    }

    private void AttachmentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AttachmentList.SelectedItem is not AttachmentRecord attachment)
        {
            return;
        }

        var path = _paths.GetFullPath(attachment.RelativePath);
        if (!File.Exists(path))
        {
            MessageBox.Show(this, Localizer.FormatString("conversation.attachment_missing", path), Localizer.Translate("app.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }
}
