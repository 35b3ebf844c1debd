/*
 * Main window of a WPF app that imports conversation backups (ChatGPT through a login window,
 * ChatGPT ZIP exports and Codex history) into a file-system library store, then lists the backup
 * sets and their conversations in two linked grids. The settings object, the paths and the store
 * are shared state: settings are changed in place and saved to _settingsPath, while _paths and
 * _store are rebuilt when the library root changes. Each import handler first calls
 * TryGetBackupOptions and then runs its work inside RunUiActionAsync, which sets the status text
 * and reports errors. After an import, the handler resets the page index and calls
 * RefreshBackupSets with the new backup id. RefreshBackupSets always ends with
 * RefreshConversations, so the selected backup set decides what the conversation grid shows. At
 * most one conversation window, one search dialog and one settings dialog are open at a time; each
 * is tracked in a field that its Closed handler clears.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObraVik.Core;

namespace ObraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of backup set rows per grid page. For example, 45 sets fill three pages holding 20,
    /// 20 and 5 rows.
    /// </summary>
    private const int BackupPageSize = 20;
    /// <summary>
    /// This is one instance for the window's whole lifetime. Dialog changes are copied into it
    /// field by field and never replace it, so the search and settings dialogs, which were given
    /// this same object, keep seeing current values.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly string _settingsPath = AppSettings.ResolveSettingsPath();
    /// <summary>
    /// Not readonly because SettingsChanged replaces it, together with _store, when the effective
    /// library root changes.
    /// </summary>
    private ObraVikPaths _paths;
    /// <summary>
    /// Holds the loaded catalog that every grid, dialog and import reads. Any window built against
    /// an old store is closed before a new store is loaded.
    /// </summary>
    private FileSystemLibraryStore _store;
    /// <summary>
    /// Null while no conversation window is open. The window's Closed handler sets it back to null,
    /// which lets OpenConversation tell reuse apart from creation.
    /// </summary>
    private ConversationWindow? _conversationWindow;
    private SearchDialog? _searchDialog;
    private SettingsDialog? _settingsDialog;
    /// <summary>
    /// Set only while a direct ChatGPT import runs, so CancelDirectBackup_Click does nothing at
    /// other times.
    /// </summary>
    private CancellationTokenSource? _directBackupCancellation;
    /// <summary>
    /// Zero-based index of the backup page. RefreshBackupSets clamps it into range whenever the
    /// filtered list shrinks.
    /// </summary>
    private int _backupPageIndex;
    /// <summary>
    /// Null means every source is shown. ChatGPT or Codex limits the backup grid to that source and
    /// hides its Source column.
    /// </summary>
    private ConversationSource? _backupSourceFilter;

    public MainWindow()
    {
        // Settings are loaded first because the UI language, the theme and the library root below
        // all come from them.
        _settings = AppSettings.Load(_settingsPath);
        Localizer.Configure(_settings.UiLanguage);
        _paths = new ObraVikPaths(_settings.GetEffectiveLibraryRoot());
        _store = new FileSystemLibraryStore(_paths);
        ThemeManager.Apply(_settings.Theme);
        InitializeComponent();
        // Must come after InitializeComponent, because it writes text into named controls that
        // InitializeComponent creates.
        ApplyLocalizedText();
        SourceInitialized += (_, _) => WindowSizing.FitToCurrentMonitor(this, minWidth: 980, minHeight: 820);
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Loads the catalog and offers to remove missing backup sets before the first grid refresh, so
    /// the grid already shows the repaired catalog. Any load failure is caught and shown by
    /// RunUiActionAsync.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RunUiActionAsync(Localizer.Translate("status.loading_library"), async () =>
        {
            await _store.LoadAsync();
            await PromptToRepairMissingBackupSetsAsync();
            RefreshBackupSets();
            SetLibraryCountStatus();
        });
    }

    /// <summary>
    /// Direct ChatGPT import. The free edition refuses it outright. Otherwise the user picks
    /// options, then signs in through a modal login window, and nothing happens unless the login is
    /// accepted and yields a browser core. The login window is closed only in the finally block,
    /// after the import has finished with its BrowserCore, Session and captured responses.
    /// </summary>
    private async void ImportChatGptDirect_Click(object sender, RoutedEventArgs e)
    {
        if (AppConstants.IsFreeEdition)
        {
            ShowFreeEditionRestriction();
            return;
        }

        if (!TryGetBackupOptions(ConversationSource.ChatGPT, out var options))
        {
            return;
        }

        var loginWindow = new ChatGptLoginWindow { Owner = this };
        loginWindow.ShowDialog();
        if (!loginWindow.IsAccepted || loginWindow.BrowserCore is null)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        try
        {
            // The token source is published in a field so the cancel button can reach it. The
            // window stays enabled (disableWindow is false) so that button remains clickable, and
            // the other commands are turned off one by one instead.
            _directBackupCancellation = cancellation;
            DirectBackupCancelButton.Visibility = Visibility.Visible;
            DirectBackupCancelButton.IsEnabled = true;
            SetPrimaryCommandsEnabled(false);

            await RunUiActionAsync(Localizer.Translate("status.importing_chatgpt_direct"), async () =>
            {
                var diagnostics = new ChatGptDirectDiagnostics();
                var client = new ChatGptWebViewDirectClient(
                    loginWindow.BrowserCore,
                    loginWindow.Session,
                    diagnostics);
                // Both clients share one diagnostics object. The captured client gets the
                // responses recorded during login along with the live web-view client.
                var capturedClient = new ChatGptCapturedDirectClient(
                    loginWindow.CapturedResponses,
                    client,
                    diagnostics);
                var importer = new ChatGptDirectImporter(
                    _paths,
                    _store,
                    capturedClient,
                    options.BackupAttachments,
                    options.AlwaysCreateNewBackup);

                // Progress<T> captures the UI synchronization context when it is created here, so
                // every report reaches SetDirectBackupProgress on the UI thread.
                var progress = new Progress<ChatGptDirectImportProgress>(SetDirectBackupProgress);
                var summary = await importer.ImportAsync(progress, cancellation.Token);
                // Page 0 holds the newest sets, because GetFilteredBackupSets sorts by ImportedAt
                // descending. Resetting to page 0 lets the new set be selected; when BackupSet is
                // null, the first row is selected instead.
                _backupPageIndex = 0;
                RefreshBackupSets(summary.BackupSet?.BackupId);
                SetImportStatus(ConversationSource.ChatGPT, summary);
            }, disableWindow: false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike. It clears the token field, hides
            // the cancel button and restores the commands that were turned off above.
            _directBackupCancellation = null;
            DirectBackupCancelButton.Visibility = Visibility.Collapsed;
            SetPrimaryCommandsEnabled(true);
            loginWindow.Close();
        }
    }

    /// <summary>
    /// ZIP import. Cancelling either the file picker or the options dialog ends the handler before
    /// any work starts.
    /// </summary>
    private async void ImportChatGptZip_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Localizer.Translate("dialog.chatgpt_zip.title"),
            Filter = "ZIP files (*.zip)|*.zip|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        if (!TryGetBackupOptions(ConversationSource.ChatGPT, out var options))
        {
            return;
        }

        await RunUiActionAsync(Localizer.Translate("status.importing_chatgpt"), async () =>
        {
            var importer = new ChatGptZipImporter(
                _paths,
                _store,
                options.BackupAttachments,
                options.AlwaysCreateNewBackup);
            var summary = await importer.ImportAsync(dialog.FileName);
            _backupPageIndex = 0;
            RefreshBackupSets(summary.BackupSet?.BackupId);
            SetImportStatus(ConversationSource.ChatGPT, summary);
        });
    }

    /// <summary>
    /// Codex import. A blank configured history root makes the importer fall back to
    /// ImportDefaultAsync; any other value is passed to ImportAsync as the folder to read.
    /// </summary>
    private async void ImportCodex_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetBackupOptions(ConversationSource.Codex, out var options))
        {
            return;
        }

        await RunUiActionAsync(Localizer.Translate("status.importing_codex"), async () =>
        {
            var importer = new CodexHistoryImporter(
                _paths,
                _store,
                options.BackupAttachments,
                options.AlwaysCreateNewBackup);
            var codexHistoryRoot = _settings.GetEffectiveCodexHistoryRoot();
            var summary = string.IsNullOrWhiteSpace(codexHistoryRoot)
                ? await importer.ImportDefaultAsync()
                : await importer.ImportAsync(codexHistoryRoot);
            _backupPageIndex = 0;
            RefreshBackupSets(summary.BackupSet?.BackupId);
            SetImportStatus(ConversationSource.Codex, summary);
        });
    }

    /// <summary>
    /// A second click brings the existing search dialog to the front instead of opening another.
    /// The currently selected backup id, or null when no set is selected, is passed to the new
    /// dialog.
    /// </summary>
    private void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_searchDialog is not null)
        {
            _searchDialog.Activate();
            return;
        }

        var selectedBackupSet = GetSelectedBackupSet();
        var dialog = new SearchDialog(
            _store,
            _settings,
            _settingsPath,
            selectedBackupSet?.BackupId)
        {
            Owner = this
        };
        dialog.ResultOpened += SearchDialog_ResultOpened;
        // Unsubscribing and clearing the field on close means a closed dialog is neither kept
        // alive by this window nor reused.
        dialog.Closed += (_, _) =>
        {
            dialog.ResultOpened -= SearchDialog_ResultOpened;
            _searchDialog = null;
        };
        _searchDialog = dialog;
        dialog.Show();
    }

    /// <summary>
    /// Order matters here. SelectBackupAndConversation changes the grid selection, and if a
    /// conversation window is already open, ConversationGrid_SelectionChanged opens the record with
    /// no highlight. The OpenConversation call that follows then reloads it with the query and the
    /// hit number, so the highlight wins.
    /// </summary>
    private void SearchDialog_ResultOpened(object? sender, SearchResult result)
    {
        if (sender is not SearchDialog dialog)
        {
            return;
        }

        AddSearchKeyword(dialog.Query);
        SelectBackupAndConversation(result.Record.BackupId, result.Record.Id);
        OpenConversation(result.Record, dialog.Query, dialog.SelectedHitNumber);
    }

    /// <summary>
    /// Single-instance settings dialog. Changes come back through SettingsChanged, possibly more
    /// than once while the dialog stays open.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsDialog is not null)
        {
            _settingsDialog.Activate();
            return;
        }

        var dialog = new SettingsDialog(_settings, _settingsPath)
        {
            Owner = this
        };
        dialog.SettingsChanged += SettingsDialog_SettingsChanged;
        dialog.Closed += (_, _) =>
        {
            dialog.SettingsChanged -= SettingsDialog_SettingsChanged;
            _settingsDialog = null;
        };
        _settingsDialog = dialog;
        dialog.Show();
    }

    /// <summary>
    /// Checks that the WebView user-data folder exists before asking for confirmation. When
    /// ClearAsync returns false, the user gets the same "not found" message as when the folder is
    /// absent.
    /// </summary>
    private async void ClearChatGptLogin_Click(object sender, RoutedEventArgs e)
    {
        var userDataFolder = ChatGptLoginSessionCleaner.GetWebViewUserDataFolder();
        if (!Directory.Exists(userDataFolder))
        {
            SetStatus(Localizer.Translate("status.chatgpt_login_clear.not_found"));
            MessageBox.Show(
                this,
                string.Format(Localizer.Translate("dialog.chatgpt_login_clear.not_found"), userDataFolder),
                Localizer.Translate("app.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            this,
            string.Format(Localizer.Translate("dialog.chatgpt_login_clear.confirm"), userDataFolder),
            Localizer.Translate("app.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await RunUiActionAsync(Localizer.Translate("status.chatgpt_login_clear.clearing"), async () =>
        {
            var removed = await ChatGptLoginSessionCleaner.ClearAsync();
            if (!removed)
            {
                SetStatus(Localizer.Translate("status.chatgpt_login_clear.not_found"));
                MessageBox.Show(
                    this,
                    string.Format(Localizer.Translate("dialog.chatgpt_login_clear.not_found"), userDataFolder),
                    Localizer.Translate("app.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            SetStatus(Localizer.Translate("status.chatgpt_login_clear.completed"));
            MessageBox.Show(
                this,
                Localizer.Translate("dialog.chatgpt_login_clear.completed"),
                Localizer.Translate("app.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// With an empty history, the user is told there is nothing to clear. Otherwise the history is
    /// cleared, saved immediately, and reloaded into an open search dialog so its keyword list does
    /// not show stale entries.
    /// </summary>
    private void ClearSearchHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.SearchKeywordHistory.Count == 0)
        {
            SetStatus(Localizer.Translate("status.search_history_clear.not_found"));
            MessageBox.Show(
                this,
                Localizer.Translate("dialog.search_history_clear.not_found"),
                Localizer.Translate("app.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            this,
            Localizer.Translate("dialog.search_history_clear.confirm"),
            Localizer.Translate("app.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _settings.SearchKeywordHistory.Clear();
        _settings.Save(_settingsPath);
        _searchDialog?.RefreshSearchKeywordHistory();
        SetStatus(Localizer.Translate("status.search_history_clear.completed"));
        MessageBox.Show(
            this,
            Localizer.Translate("dialog.search_history_clear.completed"),
            Localizer.Translate("app.title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Copies each setting from the dialog into the shared _settings, then reapplies language and
    /// theme to this window and to any open child windows.
    /// </summary>
    private async void SettingsDialog_SettingsChanged(object? sender, EventArgs e)
    {
        if (sender is not SettingsDialog dialog)
        {
            return;
        }

        // Captured before the copy, because GetEffectiveLibraryRoot reads the override that the
        // copy replaces.
        var previousLibraryRoot = _paths.RootDirectory;
        _settings.UiLanguage = dialog.Settings.UiLanguage;
        _settings.Theme = dialog.Settings.Theme;
        _settings.BackupAttachments = dialog.Settings.BackupAttachments;
        _settings.AlwaysCreateNewBackup = dialog.Settings.AlwaysCreateNewBackup;
        _settings.ShowBackupOptionsDialog = dialog.Settings.ShowBackupOptionsDialog;
        _settings.LibraryRootOverride = dialog.Settings.LibraryRootOverride;
        _settings.CodexHistoryRootOverride = dialog.Settings.CodexHistoryRootOverride;
        _settings.SearchKeywordHistory = dialog.Settings.SearchKeywordHistory;
        Localizer.Configure(_settings.UiLanguage);
        ThemeManager.Apply(_settings.Theme);
        ApplyLocalizedText();
        _conversationWindow?.RefreshLocalizedText();
        _searchDialog?.RefreshLocalizedText();

        var newLibraryRoot = _settings.GetEffectiveLibraryRoot();
        // Paths are compared case-insensitively, so a change of letter case alone does not trigger
        // a reload. On a real change, windows bound to the old store are closed before the new
        // store loads.
        if (!string.Equals(previousLibraryRoot, newLibraryRoot, StringComparison.OrdinalIgnoreCase))
        {
            _paths = new ObraVikPaths(newLibraryRoot);
            _store = new FileSystemLibraryStore(_paths);
            _conversationWindow?.Close();
            _searchDialog?.Close();
            await RunUiActionAsync(Localizer.Translate("status.loading_library"), async () =>
            {
                await _store.LoadAsync();
                await PromptToRepairMissingBackupSetsAsync();
                _backupPageIndex = 0;
                RefreshBackupSets();
                SetLibraryCountStatus();
            });
        }
        else
        {
            // Same library: the page index is kept and the rows are rebuilt, which picks up text
            // such as the localized "missing" status.
            RefreshBackupSets();
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Closes child windows together with the main window, so none of them stays open after it has
    /// closed.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _conversationWindow?.Close();
        _searchDialog?.Close();
        _settingsDialog?.Close();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutDialog
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private void PreviousBackupPage_Click(object sender, RoutedEventArgs e)
    {
        if (_backupPageIndex > 0)
        {
            _backupPageIndex--;
            RefreshBackupSets();
        }
    }

    /// <summary>
    /// Recomputes the page count from the current filters. For example, with 3 pages and index 2,
    /// the button does nothing.
    /// </summary>
    private void NextBackupPage_Click(object sender, RoutedEventArgs e)
    {
        var totalPages = GetBackupTotalPages();
        if (_backupPageIndex + 1 < totalPages)
        {
            _backupPageIndex++;
            RefreshBackupSets();
        }
    }

    private void BackupSetGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshConversations();
    }

    /// <summary>
    /// Selection only follows into the viewer when a conversation window is already loaded.
    /// Otherwise opening a conversation takes a double-click, the Enter key or the Open command.
    /// </summary>
    private void ConversationGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_conversationWindow is { IsLoaded: true } &&
            ConversationGrid.SelectedItem is ConversationListItem selected)
        {
            OpenConversation(selected.Record);
        }
    }

    /// <summary>
    /// Shared by both search boxes. Events raised before the window has loaded are ignored. A
    /// change to the backup search returns to page 0, because the old page may no longer exist
    /// among the filtered results.
    /// </summary>
    private void ListSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        if (ReferenceEquals(sender, BackupListSearchTextBox))
        {
            _backupPageIndex = 0;
            RefreshBackupSets();
            return;
        }

        RefreshConversations();
    }

    /// <summary>
    /// Any sender other than the ChatGPT or Codex tab, such as the All tab, clears the filter.
    /// SetBackupSourceFilter also reaches this handler when it checks a tab, which resets the page
    /// to 0.
    /// </summary>
    private void BackupSourceTab_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _backupSourceFilter = sender switch
        {
            _ when ReferenceEquals(sender, BackupSourceChatGptTab) => ConversationSource.ChatGPT,
            _ when ReferenceEquals(sender, BackupSourceCodexTab) => ConversationSource.Codex,
            _ => null
        };
        _backupPageIndex = 0;
        RefreshBackupSets();
    }

    private void OpenSelectedConversation_Click(object sender, RoutedEventArgs e)
    {
        if (ConversationGrid.SelectedItem is ConversationListItem selected)
        {
            OpenConversation(selected.Record);
        }
    }

    /// <summary>
    /// Stores the new comment in the catalog first, then saves the catalog to disk and reselects
    /// the same set so it stays highlighted after the grid is rebuilt.
    /// </summary>
    private async void EditBackupComment_Click(object sender, RoutedEventArgs e)
    {
        var backupSet = GetSelectedBackupSet();
        if (backupSet is null)
        {
            return;
        }

        var dialog = new CommentDialog(
            backupSet.DisplayName,
            backupSet.UserComment)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            _store.UpdateBackupComment(backupSet.BackupId, dialog.Comment);
            await RunUiActionAsync(Localizer.Translate("status.chatgpt_direct.saving_catalog"), async () =>
            {
                await _store.SaveAsync();
                RefreshBackupSets(backupSet.BackupId);
                SetStatus(Localizer.Translate("status.comment_saved"));
            });
        }
    }

    /// <summary>
    /// The confirmation shows the set's name, its conversation count and its folder. Windows that
    /// may display this set's data are closed before it is deleted.
    /// </summary>
    private async void DeleteSelectedBackupSet_Click(object sender, RoutedEventArgs e)
    {
        var backupSet = GetSelectedBackupSet();
        if (backupSet is null)
        {
            return;
        }

        var backupFolder = _store.GetBackupDirectoryPath(backupSet);
        var confirm = MessageBox.Show(
            this,
            Localizer.FormatString("dialog.backup_delete.confirm", backupSet.DisplayName, backupSet.ConversationCount, backupFolder),
            Localizer.Translate("dialog.backup_delete.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await RunUiActionAsync(Localizer.Translate("status.backup_delete.deleting"), async () =>
        {
            CloseWindowsUsingBackupData();
            await _store.DeleteBackupSetAsync(backupSet.BackupId);
            RefreshBackupSets();
            SetLibraryCountStatus();
        });
    }

    /// <summary>
    /// With no backup sets, the status line just shows the counts again and no confirmation is
    /// asked. The confirmation names the library root together with both totals.
    /// </summary>
    private async void DeleteAllBackupSets_Click(object sender, RoutedEventArgs e)
    {
        var backupSetCount = _store.BackupSets.Count;
        var conversationCount = _store.Records.Count;
        if (backupSetCount == 0)
        {
            SetLibraryCountStatus();
            return;
        }

        var confirm = MessageBox.Show(
            this,
            Localizer.FormatString("dialog.backup_delete_all.confirm", backupSetCount, conversationCount, _paths.RootDirectory),
            Localizer.Translate("dialog.backup_delete_all.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await RunUiActionAsync(Localizer.Translate("status.backup_delete_all.deleting"), async () =>
        {
            CloseWindowsUsingBackupData();
            await _store.DeleteAllBackupSetsAsync();
            _backupPageIndex = 0;
            RefreshBackupSets();
            SetLibraryCountStatus();
        });
    }

    /// <summary>
    /// Closes the viewer and the search dialog, which both read from the store's backup data.
    /// </summary>
    private void CloseWindowsUsingBackupData()
    {
        _conversationWindow?.Close();
        _searchDialog?.Close();
    }

    /// <summary>
    /// Lists each missing set as "- name (conversation count)" in one confirmation. Declining
    /// leaves the catalog unchanged; those sets then stay flagged as missing in the grid.
    /// </summary>
    private async Task PromptToRepairMissingBackupSetsAsync()
    {
        var missingBackupSets = _store.MissingBackupSets;
        if (missingBackupSets.Count == 0)
        {
            return;
        }

        var backupSummaries = string.Join(
            Environment.NewLine,
            missingBackupSets.Select(backupSet => $"- {backupSet.DisplayName} ({backupSet.ConversationCount})"));
        var confirm = MessageBox.Show(
            this,
            Localizer.FormatString("dialog.missing_backups.confirm", missingBackupSets.Count, backupSummaries),
            Localizer.Translate("dialog.missing_backups.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await _store.RemoveMissingBackupSetsAsync();
        SetStatus(Localizer.FormatString("status.missing_backups.repaired", missingBackupSets.Count));
    }

    /// <summary>
    /// Uses the row's title as the dialog caption. After saving, the same conversation is
    /// reselected in the refreshed list.
    /// </summary>
    private async void EditConversationComment_Click(object sender, RoutedEventArgs e)
    {
        if (ConversationGrid.SelectedItem is not ConversationListItem item)
        {
            return;
        }

        var dialog = new CommentDialog(item.Title, item.Record.UserComment)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            _store.UpdateConversationComment(item.Record.Id, dialog.Comment);
            await RunUiActionAsync(Localizer.Translate("status.chatgpt_direct.saving_catalog"), async () =>
            {
                await _store.SaveAsync();
                RefreshConversations(item.Record.Id);
                SetStatus(Localizer.Translate("status.comment_saved"));
            });
        }
    }

    private void ConversationGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ConversationGrid.SelectedItem is ConversationListItem selected)
        {
            OpenConversation(selected.Record);
        }
    }

    private void ConversationGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter &&
            ConversationGrid.SelectedItem is ConversationListItem selected)
        {
            // Marking the key handled keeps the grid from also processing Enter after the
            // conversation opens.
            e.Handled = true;
            OpenConversation(selected.Record);
        }
    }

    /// <summary>
    /// Rebuilds one page of backup rows. Example: 41 filtered sets give 3 pages, so an index of 5
    /// is clamped to 2, which shows rows 40 and 41 and the text "3 / 3". With no sets, the index
    /// becomes 0 and the text reads "0 / 0".
    /// </summary>
    private void RefreshBackupSets(string? selectBackupId = null)
    {
        var filteredBackupSets = GetFilteredBackupSets();
        var totalPages = GetBackupTotalPages(filteredBackupSets.Count);
        if (_backupPageIndex >= totalPages)
        {
            _backupPageIndex = Math.Max(0, totalPages - 1);
        }

        var backupSets = filteredBackupSets
            .Skip(_backupPageIndex * BackupPageSize)
            .Take(BackupPageSize)
            .ToList();
        // Missing ids are gathered into a case-insensitive set, so each row can check in constant
        // time whether it is flagged as missing.
        var missingBackupIds = _store.MissingBackupSets
            .Select(backupSet => backupSet.BackupId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var backupListSource = backupSets
            .Select(backupSet => new BackupSetListItem(backupSet, missingBackupIds.Contains(backupSet.BackupId)))
            .ToList();
        BackupSetGrid.ItemsSource = backupListSource;
        BackupPageText.Text = $"{(filteredBackupSets.Count == 0 ? 0 : _backupPageIndex + 1)} / {totalPages}";
        PreviousBackupPageButton.IsEnabled = _backupPageIndex > 0;
        NextBackupPageButton.IsEnabled = _backupPageIndex + 1 < totalPages && filteredBackupSets.Count > 0;
        BackupSourceColumn.Visibility = _backupSourceFilter is null ? Visibility.Visible : Visibility.Collapsed;

        // The requested id is selected only when it lies on the current page. If it does not, the
        // selection ends up null and the first row is selected below.
        if (!string.IsNullOrWhiteSpace(selectBackupId))
        {
            BackupSetGrid.SelectedItem = backupListSource
                .FirstOrDefault(backupSet => string.Equals(
                    backupSet.BackupId,
                    selectBackupId,
                    StringComparison.OrdinalIgnoreCase));
        }

        if (BackupSetGrid.SelectedItem is null && backupSets.Count > 0)
        {
            BackupSetGrid.SelectedIndex = 0;
        }

        // Keeps the conversation grid in step with whichever backup row is now selected.
        RefreshConversations();
    }

    /// <summary>
    /// Shows the conversations of the selected backup set, or an empty grid with the generic title
    /// when no set is selected.
    /// </summary>
    private void RefreshConversations(string? selectConversationId = null)
    {
        var backupSet = GetSelectedBackupSet();
        if (backupSet is null)
        {
            ConversationListTitle.Text = Localizer.Translate("main.conversations");
            ConversationGrid.ItemsSource = Array.Empty<ConversationRecord>();
            return;
        }

        var query = ConversationListSearchTextBox?.Text?.Trim();
        IReadOnlyList<ConversationRecord> source = _store.GetConversations(backupSet.BackupId);
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Keeps only records with a rank below int.MaxValue, ordered title matches first, then
            // comment matches, then date matches. OrderBy is stable, so records with equal rank
            // keep the store's order.
            source = source
                .Select(record => new
                {
                    Record = record,
                    SearchRank = GetConversationListSearchRank(record, query)
                })
                .Where(x => x.SearchRank < int.MaxValue)
                .OrderBy(x => x.SearchRank)
                .Select(x => x.Record)
                .ToList();
        }

        // Each row's message count comes from reading that conversation's text file from disk, so
        // building the list costs one file read per record.
        var conversations = source
            .Select(record => new ConversationListItem(record, CountVisibleConversationMessages(record)))
            .ToList();
        ConversationListTitle.Text = Localizer.FormatString("main.conversations_for", backupSet.DisplayName);
        ConversationGrid.ItemsSource = conversations;

        if (!string.IsNullOrWhiteSpace(selectConversationId))
        {
            ConversationGrid.SelectedItem = conversations
                .FirstOrDefault(c => string.Equals(
                    c.Record.Id,
                    selectConversationId,
                    StringComparison.OrdinalIgnoreCase));
            // Scrolls only when the id was found in the filtered list.
            if (ConversationGrid.SelectedItem is not null)
            {
                ConversationGrid.ScrollIntoView(ConversationGrid.SelectedItem);
            }
        }
    }

    /// <summary>
    /// Moves both grids to a given record. When a source filter is active and excludes the target,
    /// the filter is switched to the target's source. If the backup search hides the set, index
    /// stays -1 and nothing changes. Example: filtered index 45 puts the set on page 45 / 20 = 2.
    /// </summary>
    private void SelectBackupAndConversation(string backupId, string conversationId)
    {
        var target = _store.BackupSets
            .FirstOrDefault(b => string.Equals(b.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return;
        }

        if (_backupSourceFilter is not null && _backupSourceFilter != target.Source)
        {
            SetBackupSourceFilter(target.Source);
        }

        var index = GetFilteredBackupSets()
            .FindIndex(b => string.Equals(b.BackupId, backupId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _backupPageIndex = index / BackupPageSize;
            RefreshBackupSets(backupId);
            RefreshConversations(conversationId);
        }
    }

    private void OpenConversation(ConversationRecord record)
    {
        OpenConversation(record, null, 1);
    }

    /// <summary>
    /// Reuses the open viewer when there is one, loading the new record into it. Otherwise it
    /// creates the viewer, places it and tracks it until it closes. A highlight hit number of 1 is
    /// passed when no search is involved.
    /// </summary>
    private void OpenConversation(ConversationRecord record, string? highlight, int highlightHitNumber)
    {
        var backupSet = _store.BackupSets
            .FirstOrDefault(b => string.Equals(b.BackupId, record.BackupId, StringComparison.OrdinalIgnoreCase));
        var attachments = _store.GetAttachments(record.Id);

        if (_conversationWindow is not null)
        {
            _conversationWindow.LoadConversation(record, backupSet, attachments, highlight, highlightHitNumber);
            _conversationWindow.Activate();
            return;
        }

        var window = new ConversationWindow(_paths, record, backupSet, attachments, highlight, highlightHitNumber);
        window.Closed += (_, _) => _conversationWindow = null;
        _conversationWindow = window;
        PlaceConversationWindow(window);
        window.Show();
    }

    /// <summary>
    /// Places the viewer to the right of the main window, pulled left if it would pass the work
    /// area's right edge. Example: Left 100, ActualWidth 1000, window width 900, right edge 1920
    /// gives min(1100, 1020) = 1020. Top is kept between the work area's top and its bottom minus
    /// the window height.
    /// </summary>
    private void PlaceConversationWindow(ConversationWindow window)
    {
        var workArea = SystemParameters.WorkArea;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Math.Min(Left + ActualWidth, workArea.Right - window.Width);
        window.Top = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - window.Height));
    }

    private int GetBackupTotalPages()
    {
        return GetBackupTotalPages(GetFilteredBackupSets().Count);
    }

    /// <summary>
    /// Ceiling division. Example: 41 sets give ceil(2.05) = 3 pages, and 0 sets give 0 pages rather
    /// than 1.
    /// </summary>
    private static int GetBackupTotalPages(int count)
    {
        return count == 0
            ? 0
            : (int)Math.Ceiling(count / (double)BackupPageSize);
    }

    /// <summary>
    /// Wraps every long UI operation. It sets busy text, optionally disables the whole window, and
    /// re-enables it in finally. The OperationCanceledException clause must come before the general
    /// Exception clause, or it would never be reached. Any other exception becomes an error status
    /// plus a message box.
    /// </summary>
    private async Task RunUiActionAsync(
        string busyText,
        Func<Task> action,
        bool disableWindow = true)
    {
        try
        {
            SetStatus(busyText);
            if (disableWindow)
            {
                IsEnabled = false;
            }

            await action();
        }
        catch (OperationCanceledException)
        {
            SetStatus(Localizer.Translate("status.chatgpt_direct.cancelled"));
        }
        catch (Exception ex)
        {
            SetStatus(Localizer.Translate("status.error"));
            MessageBox.Show(this, ex.Message, Localizer.Translate("app.title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (disableWindow)
            {
                IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Also hides the progress bar, so the first plain status written after an import ends the
    /// progress display.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText.Text = text;
        DirectBackupProgressBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// An unknown total (0 or less) makes the bar indeterminate. Maximum is kept at 1 or more and
    /// Value is capped at Maximum. Example: 3 of 10 gives Value 3 on a range of 0 to 10. Cancel is
    /// disabled while the catalog is being saved.
    /// </summary>
    private void SetDirectBackupProgress(ChatGptDirectImportProgress progress)
    {
        DirectBackupProgressBar.Visibility = Visibility.Visible;
        DirectBackupProgressBar.IsIndeterminate = progress.TotalCount <= 0;
        DirectBackupProgressBar.Maximum = Math.Max(1, progress.TotalCount);
        DirectBackupProgressBar.Value = Math.Min(
            progress.CompletedCount,
            DirectBackupProgressBar.Maximum);
        DirectBackupCancelButton.IsEnabled = progress.Stage != ChatGptDirectImportProgressStage.SavingCatalog;
        StatusText.Text = progress.Stage switch
        {
            ChatGptDirectImportProgressStage.Preparing => Localizer.Translate("status.chatgpt_direct.preparing"),
            ChatGptDirectImportProgressStage.LoadingReferences => Localizer.Translate("status.chatgpt_direct.loading_references"),
            ChatGptDirectImportProgressStage.BackingUpConversation => Localizer.FormatString(
                "status.chatgpt_direct.backing_up_conversation",
                progress.CompletedCount,
                progress.TotalCount,
                progress.ConversationTitle ?? Localizer.Translate("status.chatgpt_direct.untitled")),
            ChatGptDirectImportProgressStage.SavingCatalog => Localizer.Translate("status.chatgpt_direct.saving_catalog"),
            _ => Localizer.Translate("status.importing_chatgpt_direct")
        };
    }

    /// <summary>
    /// Disables the button so cancel is requested only once. The cancelled status appears if the
    /// importer then throws OperationCanceledException into RunUiActionAsync.
    /// </summary>
    private void CancelDirectBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_directBackupCancellation is null)
        {
            return;
        }

        DirectBackupCancelButton.IsEnabled = false;
        StatusText.Text = Localizer.Translate("status.chatgpt_direct.cancelling");
        _directBackupCancellation.Cancel();
    }

    private void SetPrimaryCommandsEnabled(bool isEnabled)
    {
        FileMenuItem.IsEnabled = isEnabled;
        SearchMenuItem.IsEnabled = isEnabled;
        SettingsMenuItem.IsEnabled = isEnabled;
        PrimaryToolbar.IsEnabled = isEnabled;
    }

    private void SetLibraryCountStatus()
    {
        SetStatus(Localizer.FormatString("status.library_counts", _store.BackupSets.Count, _store.Records.Count));
    }

    /// <summary>
    /// Starts from the saved defaults. In the free edition, a library with 5 or more sets blocks
    /// any new backup. When the options dialog is turned off, the defaults are used silently.
    /// Cancelling the dialog returns false; accepting it saves the chosen values as the new
    /// defaults.
    /// </summary>
    private bool TryGetBackupOptions(
        ConversationSource source,
        out BackupRunOptions options)
    {
        options = new BackupRunOptions(
            _settings.BackupAttachments,
            _settings.AlwaysCreateNewBackup);

        if (AppConstants.IsFreeEdition && _store.BackupSets.Count >= 5)
        {
            MessageBox.Show(
                this,
                Localizer.FormatString("dialog.free_edition.backup_limit", 5),
                Localizer.Translate("app.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        if (!_settings.ShowBackupOptionsDialog)
        {
            return true;
        }

        var dialog = new BackupOptionsDialog(
            source,
            _settings.BackupAttachments,
            _settings.AlwaysCreateNewBackup)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        options = new BackupRunOptions(
            dialog.BackupAttachments,
            dialog.AlwaysCreateNewBackup);
        _settings.BackupAttachments = dialog.BackupAttachments;
        _settings.AlwaysCreateNewBackup = dialog.AlwaysCreateNewBackup;
        // This can only switch the dialog off; turning it back on is left to the settings dialog.
        if (dialog.DoNotShowAgain)
        {
            _settings.ShowBackupOptionsDialog = false;
        }

        _settings.Save(_settingsPath);
        return true;
    }

    private void ShowFreeEditionRestriction()
    {
        MessageBox.Show(
            this,
            Localizer.Translate("dialog.free_edition.restricted"),
            Localizer.Translate("app.title"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Picks the ChatGPT or Codex result text and appends the attachment count only when at least
    /// one attachment was backed up.
    /// </summary>
    private void SetImportStatus(ConversationSource source, ImportSummary summary)
    {
        var text = Localizer.FormatString(
            source == ConversationSource.ChatGPT ? "status.chatgpt_result" : "status.codex_result",
            summary.ImportedCount,
            summary.SkippedCount);
        if (summary.AttachmentCount > 0)
        {
            text += " / " + Localizer.FormatString("status.attachments_backed_up", summary.AttachmentCount);
        }

        SetStatus(text);
    }

    /// <summary>
    /// Called at construction and after every settings change. It also clears the status text, so
    /// callers that want a status must set it afterwards.
    /// </summary>
    private void ApplyLocalizedText()
    {
        Title = Localizer.Translate("app.title");
        FileMenuItem.Header = Localizer.Translate("menu.file");
        ImportChatGptDirectMenuItem.Header = Localizer.Translate("toolbar.import_chatgpt_direct");
        ImportChatGptZipMenuItem.Header = Localizer.Translate("toolbar.import_chatgpt_zip");
        ImportCodexMenuItem.Header = Localizer.Translate("toolbar.import_codex");
        DeleteSelectedBackupSetMenuItem.Header = Localizer.Translate("menu.delete_selected_backup_set");
        DeleteAllBackupSetsMenuItem.Header = Localizer.Translate("menu.delete_all_backup_sets");
        ImportChatGptDirectToolbarButton.Content = Localizer.Translate("toolbar.chatgpt");
        ImportChatGptZipToolbarButton.Content = Localizer.Translate("toolbar.chatgpt_zip");
        ImportCodexToolbarButton.Content = Localizer.Translate("toolbar.codex");
        ExitMenuItem.Header = Localizer.Translate("menu.exit");
        SearchMenuItem.Header = Localizer.Translate("menu.search");
        SettingsMenuItem.Header = Localizer.Translate("menu.settings");
        OpenSettingsMenuItem.Header = Localizer.Translate("menu.settings_open");
        SecurityMenuItem.Header = Localizer.Translate("menu.security");
        ClearChatGptLoginMenuItem.Header = Localizer.Translate("menu.clear_chatgpt_login");
        ClearSearchHistoryMenuItem.Header = Localizer.Translate("menu.clear_search_history");
        DirectBackupCancelButton.Content = Localizer.Translate("common.cancel");
        HelpMenuItem.Header = Localizer.Translate("menu.help");
        AboutMenuItem.Header = Localizer.Translate("menu.about");
        BackupSetsTitle.Text = Localizer.Translate("main.backup_sets");
        PreviousBackupPageButton.Content = Localizer.Translate("main.previous_page");
        NextBackupPageButton.Content = Localizer.Translate("main.next_page");
        OpenConversationButton.Content = Localizer.Translate("common.open");
        StatusText.Text = "";
        ConversationListTitle.Text = Localizer.Translate("main.conversations");
        BackupListSearchTextBox.ToolTip = Localizer.Translate("main.list_search");
        ConversationListSearchTextBox.ToolTip = Localizer.Translate("main.list_search");
        BackupSourceAllTab.Content = Localizer.Translate("common.all");
        BackupSourceChatGptTab.Content = Localizer.Translate("common.chatgpt");
        BackupSourceCodexTab.Content = Localizer.Translate("common.codex");
        BackupSourceColumn.Header = Localizer.Translate("common.source");
        BackupStatusColumn.Header = Localizer.Translate("common.status");
        BackupImportedAtColumn.Header = Localizer.Translate("main.backup_imported_at");
        BackupCountColumn.Header = Localizer.Translate("main.count");
        BackupCommentColumn.Header = Localizer.Translate("common.comment");
        ConversationTitleColumn.Header = Localizer.Translate("main.title");
        ConversationDateColumn.Header = Localizer.Translate("common.date_time");
        ConversationMessageCountColumn.Header = Localizer.Translate("main.message_count");
        ConversationCommentColumn.Header = Localizer.Translate("common.comment");
        OpenConversationMenuItem.Header = Localizer.Translate("common.open");
        EditBackupCommentMenuItem.Header = Localizer.Translate("common.edit_comment");
        DeleteSelectedBackupSetContextMenuItem.Header = Localizer.Translate("menu.delete_selected_backup_set");
        EditConversationCommentMenuItem.Header = Localizer.Translate("common.edit_comment");
    }

    /// <summary>
    /// Falls back to the stored MessageCount when the text file is missing or yields no visible
    /// blocks.
    /// </summary>
    private int CountVisibleConversationMessages(ConversationRecord record)
    {
        var blocks = ReadVisibleConversationBlocks(_paths.GetFullPath(record.TextRelativePath));
        return blocks.Count > 0 ? blocks.Count : record.MessageCount;
    }

    /// <summary>
    /// Parses a conversation text file into role blocks. A "## User" or "## Assistant" line starts
    /// a block; lines before the first header and lines starting with "Time:" are dropped. Example:
    /// "## User", "Time: x", "Hello", "## Assistant", "Hi" yields User "Hello" and Assistant "Hi".
    /// A missing file yields an empty list.
    /// </summary>
    internal static List<ConversationBlock> ReadVisibleConversationBlocks(string conversationPath)
    {
        if (!File.Exists(conversationPath))
        {
            return [];
        }

        var blocks = new List<ConversationBlock>();
        string? role = null;
        var lines = new List<string>();

        // Emits the lines gathered for the current role as one block, unless the text is blank or
        // hidden, and always empties the buffer.
        void Flush()
        {
            if (role is null)
            {
                lines.Clear();
                return;
            }

            var text = NormalizeVisibleConversationText(role, string.Join(Environment.NewLine, lines).Trim());
            if (!string.IsNullOrWhiteSpace(text) && IsVisibleConversationText(text))
            {
                blocks.Add(new ConversationBlock(role, text));
            }

            lines.Clear();
        }

        foreach (var rawLine in File.ReadLines(conversationPath))
        {
            var line = rawLine.TrimEnd();
            if (TryReadConversationRole(line, out var nextRole))
            {
                Flush();
                role = nextRole;
                continue;
            }

            if (role is not null && !line.StartsWith("Time:", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(line);
            }
        }

        // The last block has no following header, so it has to be flushed here explicitly.
        Flush();
        return NormalizeConversationBlocks(blocks);
    }

    /// <summary>
    /// The trimmed line must match exactly, with case significant. Any other line sets role to an
    /// empty string and returns false.
    /// </summary>
    private static bool TryReadConversationRole(string line, out string role)
    {
        role = line.Trim() switch
        {
            "## User" => "User",
            "## Assistant" => "Assistant",
            _ => ""
        };

        return role.Length > 0;
    }

    /// <summary>
    /// For User blocks only, keeps the text after the "## My request for Codex:" heading, matched
    /// case-insensitively on its own line. Example: "ctx\n## My request for Codex:\nFix it" becomes
    /// "Fix it". Without the heading, the text is returned unchanged.
    /// </summary>
    private static string NormalizeVisibleConversationText(string role, string text)
    {
        if (!string.Equals(role, "User", StringComparison.Ordinal))
        {
            return text;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var index = normalized.IndexOf("\n## My request for Codex:\n", StringComparison.OrdinalIgnoreCase);
        return index < 0
            ? text
            : normalized[(index + "\n## My request for Codex:\n".Length)..].Trim();
    }

    /// <summary>
    /// Returns the blocks as a new list in their original order.
    /// </summary>
    private static List<ConversationBlock> NormalizeConversationBlocks(IEnumerable<ConversationBlock> blocks)
    {
        return blocks.ToList();
    }

    /// <summary>
    /// Hides blocks whose text, after leading whitespace, starts with one of these context tags,
    /// compared case-insensitively.
    /// </summary>
    private static bool IsVisibleConversationText(string text)
    {
        var trimmed = text.TrimStart();
        return !trimmed.StartsWith("<environment_context>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<permissions instructions>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<app-context>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<collaboration_mode>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<skills_instructions>", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("<plugins_instructions>", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the source filter, then the backup search text, and sorts newest first. A new list
    /// is built on every call.
    /// </summary>
    private List<BackupSetRecord> GetFilteredBackupSets()
    {
        return _store.BackupSets
            .Where(backupSet => _backupSourceFilter is null || backupSet.Source == _backupSourceFilter)
            .Where(MatchesBackupListSearch)
            .OrderByDescending(backupSet => backupSet.ImportedAt)
            .ToList();
    }

    /// <summary>
    /// A blank query matches every set. Otherwise the query is looked for in the source name, the
    /// local import time and the comment, all case-insensitively.
    /// </summary>
    private bool MatchesBackupListSearch(BackupSetRecord backupSet)
    {
        var query = BackupListSearchTextBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return backupSet.Source.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) ||
            DateTimeDisplay.FormatLocal(backupSet.ImportedAt).Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (backupSet.UserComment?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Returns 0 for a title match, 1 for a comment match and 2 for a date match. int.MaxValue
    /// means no match, and RefreshConversations drops those records.
    /// </summary>
    private static int GetConversationListSearchRank(ConversationRecord record, string query)
    {
        if (record.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (record.UserComment?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return 1;
        }

        // Uses the same fallback order as ConversationListItem.DateTime, so the date the user
        // searches for is the date shown in the grid.
        var timestamp = record.UpdatedAt ?? record.CreatedAt ?? record.ImportedAt;
        if (DateTimeDisplay.FormatLocal(timestamp).Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Blank queries are not recorded. Each accepted keyword is saved to disk at once.
    /// </summary>
    private void AddSearchKeyword(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        _settings.AddSearchKeyword(query);
        _settings.Save(_settingsPath);
    }

    /// <summary>
    /// Checking a tab raises its Checked event, so BackupSourceTab_Checked recomputes the same
    /// filter and refreshes at page 0.
    /// </summary>
    private void SetBackupSourceFilter(ConversationSource? source)
    {
        _backupSourceFilter = source;
        BackupSourceAllTab.IsChecked = source is null;
        BackupSourceChatGptTab.IsChecked = source == ConversationSource.ChatGPT;
        BackupSourceCodexTab.IsChecked = source == ConversationSource.Codex;
    }

    /// <summary>
    /// Flattens line breaks into spaces so a comment fits on one grid line, and returns null when
    /// blank. Example: a 130-character comment becomes its first 120 characters followed by "...".
    /// </summary>
    private static string? NormalizeGridComment(string? comment)
    {
        var normalized = comment?
            .Replace("\r\n", " ")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return normalized.Length <= 120
            ? normalized
            : normalized[..120] + "...";
    }

    /// <summary>
    /// Null when nothing is selected or the selected row is not a backup row.
    /// </summary>
    private BackupSetRecord? GetSelectedBackupSet()
    {
        return BackupSetGrid.SelectedItem is BackupSetListItem selected
            ? selected.Record
            : null;
    }

    /// <summary>
    /// One visible message: its role ("User" or "Assistant") and its normalized text.
    /// </summary>
    internal sealed record ConversationBlock(
        string Role,
        string Text);

    /// <summary>
    /// Attachment and new-backup choices for a single import run.
    /// </summary>
    private sealed record BackupRunOptions(
        bool BackupAttachments,
        bool AlwaysCreateNewBackup);

    /// <summary>
    /// Row wrapper placed in BackupSetGrid.ItemsSource. The status text and tooltip are non-null
    /// only for sets flagged as missing.
    /// </summary>
    private sealed record BackupSetListItem(BackupSetRecord Record, bool IsMissing)
    {
        public string BackupId => Record.BackupId;
        public ConversationSource Source => Record.Source;
        public DateTimeOffset ImportedAt => Record.ImportedAt;
        public int ConversationCount => Record.ConversationCount;
        public string? UserComment => NormalizeGridComment(Record.UserComment);
        public string? StatusText => IsMissing ? Localizer.Translate("main.backup_missing") : null;
        public string? MissingToolTip => IsMissing ? Localizer.Translate("main.backup_missing_tooltip") : null;
    }

    /// <summary>
    /// Row wrapper for the conversation grid. MessageCount shows the visible-block count, not the
    /// stored count.
    /// </summary>
    private sealed record ConversationListItem(ConversationRecord Record, int VisibleMessageCount)
    {
        public string Title => Record.Title;
        public DateTimeOffset DateTime => Record.UpdatedAt ?? Record.CreatedAt ?? Record.ImportedAt;
        public int MessageCount => VisibleMessageCount;
        public string? UserComment => NormalizeGridComment(Record.UserComment);
    }
}
