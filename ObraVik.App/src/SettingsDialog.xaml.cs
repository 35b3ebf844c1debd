/*
 * Edits a private copy of the application settings in a WPF window and saves every change to the
 * settings file at once, with no separate OK step. Each change reads the two folder text boxes
 * through TryReadFolderPath, asks for confirmation when the library root moves, writes all control
 * values into the copy, saves it and raises SettingsChanged. Non-path controls save silently,
 * while lost focus and folder browsing save with message boxes. The _isInitializing flag keeps the
 * constructor's own control assignments from triggering saves.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ObraVik.Core;

namespace ObraVik.App
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Separate instance from the caller's object, so edits reach the caller only through
        /// Settings and SettingsChanged; SearchKeywordHistory gets its own list through ToList.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly string _settingsPath;
        private readonly string _userProfile;

        /// <summary>
        /// Stays true until the constructor has filled every control, so SettingControl_Changed
        /// ignores change events raised by those assignments.
        /// </summary>
        private bool _isInitializing = true;

        public SettingsDialog(AppSettings settings, string settingsPath)
        {
            _settingsPath = settingsPath;
            _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _settings = new AppSettings
            {
                UiLanguage = settings.UiLanguage,
                Theme = settings.Theme,
                BackupAttachments = settings.BackupAttachments,
                AlwaysCreateNewBackup = settings.AlwaysCreateNewBackup,
                ShowBackupOptionsDialog = settings.ShowBackupOptionsDialog,
                LibraryRootOverride = settings.LibraryRootOverride,
                CodexHistoryRootOverride = settings.CodexHistoryRootOverride,
                SearchKeywordHistory = settings.SearchKeywordHistory.ToList(),
            };
            InitializeComponent();
            ApplyLocalizedText();
            // Shows the effective root rather than the raw override, and the free edition makes
            // the box read-only; the browse button is blocked separately.
            LibraryRootTextBox.Text = _settings.GetEffectiveLibraryRoot();
            LibraryRootTextBox.IsReadOnly = AppConstants.IsFreeEdition;
            // When no effective Codex root exists, the box shows the .codex folder under the user
            // profile, the same default SaveCurrentSettings compares against.
            CodexFolderTextBox.Text = _settings.GetEffectiveCodexHistoryRoot() ?? Path.Combine(_userProfile, ".codex");
            // An unknown stored language falls back to the first item in the combo box.
            SelectByTag(LanguageComboBox, _settings.UiLanguage);
            ThemeComboBox.ItemsSource = ThemeManager.Options;
            ThemeComboBox.DisplayMemberPath = "DisplayName";
            ThemeComboBox.SelectedValuePath = "Id";
            // Selects the theme option whose Id matches the stored theme.
            ThemeComboBox.SelectedValue = _settings.Theme;
            BackupAttachmentsCheckBox.IsChecked = _settings.BackupAttachments;
            AlwaysCreateNewBackupCheckBox.IsChecked = _settings.AlwaysCreateNewBackup;
            ShowBackupOptionsDialogCheckBox.IsChecked = _settings.ShowBackupOptionsDialog;
            _isInitializing = false;
        }

        public AppSettings Settings => _settings;

        public event EventHandler? SettingsChanged;

        /// <summary>
        /// Saves without validation, so invalid text in either path box makes the save return
        /// early, and the language, theme and checkbox change is not written either.
        /// </summary>
        private void SettingControl_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            SaveCurrentSettings(showValidation: false);
        }

        /// <summary>
        /// Validating save: an invalid path shows a warning, and a changed library root asks for
        /// confirmation.
        /// </summary>
        private void PathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveCurrentSettings(showValidation: true);
        }

        private void BrowseLibraryRootButton_Click(object sender, RoutedEventArgs e)
        {
            if (AppConstants.IsFreeEdition)
            {
                ShowFreeEditionRestriction();
                return;
            }

            BrowseFolder(LibraryRootTextBox, Localizer.Translate("dialog.settings.library_root"));
        }

        private void BrowseCodexFolderButton_Click(object sender, RoutedEventArgs e)
            => BrowseFolder(CodexFolderTextBox, Localizer.Translate("dialog.settings.codex_folder"));

        /// <summary>
        /// Creates the directory first so the shell has a folder to open; a settings path with no
        /// directory part throws.
        /// </summary>
        private void OpenSettingsDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            var directory = Path.GetDirectoryName(_settingsPath)
                ?? throw new InvalidOperationException("Settings directory is unavailable.");
            Directory.CreateDirectory(directory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true,
            });
        }

        private void SaveCurrentSettings(bool showValidation)
        {
            // Both paths must normalize; if either fails, nothing in _settings or on disk changes.
            if (!TryReadFolderPath(
                    LibraryRootTextBox,
                    ObraVikPaths.Default().RootDirectory,
                    showValidation,
                    out var libraryRoot)
                || !TryReadFolderPath(
                    CodexFolderTextBox,
                    Path.Combine(_userProfile, ".codex"),
                    showValidation,
                    out var codexRoot))
            {
                return;
            }

            // Confirmation runs only on validating saves and only when the root differs, ignoring
            // case, from the current effective root. Declining returns early, and the confirm
            // helpers have already put the old root back in the text box.
            if (showValidation
                && !string.Equals(
                    libraryRoot,
                    _settings.GetEffectiveLibraryRoot(),
                    StringComparison.OrdinalIgnoreCase)
                && !ConfirmLibraryRoot(libraryRoot))
            {
                return;
            }

            // Storing null when the path equals the default keeps the override unset. For example,
            // typing the default root in different letter case still compares equal and clears the
            // override.
            _settings.LibraryRootOverride = string.Equals(libraryRoot, ObraVikPaths.Default().RootDirectory, StringComparison.OrdinalIgnoreCase)
                ? null
                : libraryRoot;
            _settings.CodexHistoryRootOverride = string.Equals(
                codexRoot,
                Path.Combine(_userProfile, ".codex"),
                StringComparison.OrdinalIgnoreCase)
                ? null
                : codexRoot;
            // Uses "auto" when no item is selected or the item has no Tag.
            _settings.UiLanguage = SelectedTag(LanguageComboBox, "auto");
            // A null theme selection falls back to "obravik-abyss".
            _settings.Theme = ThemeComboBox.SelectedValue?.ToString() ?? "obravik-abyss";
            // Comparing with true maps an unchecked or indeterminate (null) state to false.
            _settings.BackupAttachments = BackupAttachmentsCheckBox.IsChecked == true;
            _settings.AlwaysCreateNewBackup = AlwaysCreateNewBackupCheckBox.IsChecked == true;
            _settings.ShowBackupOptionsDialog = ShowBackupOptionsDialogCheckBox.IsChecked == true;
            // Saved before the text boxes are rewritten and before the event fires, so listeners
            // see the persisted values.
            _settings.Save(_settingsPath);

            // Shows the normalized paths, replacing whatever the user typed or the blank text that
            // fell back to a default.
            LibraryRootTextBox.Text = libraryRoot;
            CodexFolderTextBox.Text = codexRoot;
            SettingsChanged?.Invoke(this, EventArgs.Empty);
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
        /// Restores the current root in the box before asking; on No it stays restored, and on Yes
        /// the save continues and later writes the new root back.
        /// </summary>
        private bool ConfirmExternalLibraryRoot(string libraryRoot)
        {
            LibraryRootTextBox.Text = _settings.GetEffectiveLibraryRoot();
            return MessageBox.Show(
                this,
                Localizer.FormatString("dialog.settings.library_root_external_warning", libraryRoot),
                Localizer.Translate("app.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Paths under the current user's app data are accepted without a prompt, other paths under
        /// the user profile get the profile warning, and any other path gets the external-location
        /// warning.
        /// </summary>
        private bool ConfirmLibraryRoot(string libraryRoot)
        {
            if (AppSettings.IsUnderCurrentUserAppDataPath(libraryRoot))
            {
                return true;
            }

            if (AppSettings.IsUnderCurrentUserProfilePath(libraryRoot))
            {
                return ConfirmUserProfileLibraryRoot(libraryRoot);
            }

            return ConfirmExternalLibraryRoot(libraryRoot);
        }

        private bool ConfirmUserProfileLibraryRoot(string libraryRoot)
        {
            LibraryRootTextBox.Text = _settings.GetEffectiveLibraryRoot();
            return MessageBox.Show(
                this,
                Localizer.FormatString("dialog.settings.library_root_user_profile_warning", libraryRoot),
                Localizer.Translate("app.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Blank or whitespace text means the default path; other text is trimmed before
        /// normalizing. On failure the warning and the focus move happen only when showValidation
        /// is set, and path holds whatever the normalizer returned.
        /// </summary>
        private bool TryReadFolderPath(TextBox textBox, string defaultPath, bool showValidation, out string path)
        {
            var rawPath = string.IsNullOrWhiteSpace(textBox.Text) ? defaultPath : textBox.Text.Trim();
            if (AppSettings.TryNormalizeFolderPath(rawPath, out path))
            {
                return true;
            }

            if (showValidation)
            {
                MessageBox.Show(
                    this,
                    Localizer.Translate("dialog.settings.invalid_folder_path"),
                    Localizer.Translate("app.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                textBox.Focus();
            }
            return false;
        }

        /// <summary>
        /// Opens the picker at the current folder only when the box text normalizes and that
        /// directory exists. After a pick it saves with validation, so a new library root still
        /// goes through confirmation.
        /// </summary>
        private void BrowseFolder(TextBox target, string title)
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                Multiselect = false,
            };

            if (AppSettings.TryNormalizeFolderPath(target.Text, out var existingDirectory) && Directory.Exists(existingDirectory))
            {
                dialog.InitialDirectory = existingDirectory;
            }

            if (dialog.ShowDialog(this) == true)
            {
                target.Text = dialog.FolderName;
                SaveCurrentSettings(showValidation: true);
            }
        }

        /// <summary>
        /// Sets every visible label, checkbox and button caption from localization keys each time
        /// the dialog is built.
        /// </summary>
        private void ApplyLocalizedText()
        {
            Title = Localizer.Translate("dialog.settings.title");
            LibraryRootLabel.Text = Localizer.Translate("dialog.settings.library_root");
            LanguageLabel.Text = Localizer.Translate("dialog.settings.language");
            ThemeLabel.Text = Localizer.Translate("dialog.settings.theme");
            CodexFolderLabel.Text = Localizer.Translate("dialog.settings.codex_folder");
            BackupAttachmentsLabel.Text = Localizer.Translate("dialog.settings.backup_attachments");
            BackupAttachmentsCheckBox.Content = Localizer.Translate("dialog.settings.backup_attachments_enabled");
            AlwaysCreateNewBackupLabel.Text = Localizer.Translate("dialog.settings.backup_mode");
            AlwaysCreateNewBackupCheckBox.Content = Localizer.Translate("dialog.settings.always_create_new_backup");
            ShowBackupOptionsDialogLabel.Text = Localizer.Translate("dialog.settings.backup_confirm");
            ShowBackupOptionsDialogCheckBox.Content = Localizer.Translate("dialog.settings.show_backup_options_dialog");
            BrowseLibraryRootButton.Content = Localizer.Translate("common.browse");
            BrowseCodexFolderButton.Content = Localizer.Translate("common.browse");
            OpenSettingsDirectoryButton.Content = Localizer.Translate("dialog.settings.open_settings_root");
            LanguageAutoItem.Content = Localizer.Translate("dialog.settings.auto");
            NoteText.Text = Localizer.Translate("dialog.settings.note");
        }

        /// <summary>
        /// Matches the Tag of each ComboBoxItem against the value, ignoring case, and selects the
        /// first match; with no match it selects index 0.
        /// </summary>
        private static void SelectByTag(ComboBox comboBox, string tag)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the fallback when the selection is not a ComboBoxItem or its Tag is null.
        /// </summary>
        private static string SelectedTag(ComboBox comboBox, string fallback)
            => comboBox.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? fallback : fallback;
    }
}
