using System.Windows;
using ObraVik.Core;

namespace ObraVik.App;

public partial class BackupOptionsDialog : Window
{
    public BackupOptionsDialog(ConversationSource source, bool backupAttachments, bool alwaysCreateNewBackup)
    {
        InitializeComponent();
        Title = Localizer.Translate("dialog.backup_options.title");
        SourceText.Text = Localizer.FormatString("dialog.backup_options.source", source);
        BackupAttachmentsCheckBox.Content = Localizer.Translate("dialog.settings.backup_attachments_enabled");
        AlwaysCreateNewBackupCheckBox.Content = Localizer.Translate("dialog.settings.always_create_new_backup");
        DoNotShowAgainCheckBox.Content = Localizer.Translate("dialog.backup_options.do_not_show_again");
        OkButton.Content = Localizer.Translate("dialog.backup_options.start");
        CancelButton.Content = Localizer.Translate("common.cancel");
        BackupAttachmentsCheckBox.IsChecked = backupAttachments;
        AlwaysCreateNewBackupCheckBox.IsChecked = alwaysCreateNewBackup;
    }

    public bool BackupAttachments => BackupAttachmentsCheckBox.IsChecked == true;

    public bool AlwaysCreateNewBackup => AlwaysCreateNewBackupCheckBox.IsChecked == true;

    public bool DoNotShowAgain => DoNotShowAgainCheckBox.IsChecked == true;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
