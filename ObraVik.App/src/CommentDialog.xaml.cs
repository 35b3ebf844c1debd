using System.Windows;

namespace ObraVik.App;

public partial class CommentDialog : Window
{
    public CommentDialog(string targetName, string? comment)
    {
        InitializeComponent();
        Title = Localizer.Translate("dialog.comment.title");
        TargetText.Text = Localizer.FormatString("dialog.comment.target", targetName);
        OkButton.Content = Localizer.Translate("common.ok");
        CancelButton.Content = Localizer.Translate("common.cancel");
        CommentTextBox.Text = comment ?? "";
        Loaded += (_, _) => CommentTextBox.Focus();
    }

    public string Comment => CommentTextBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
