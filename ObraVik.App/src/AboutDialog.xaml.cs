using System.Reflection;
using System.Windows;
using ObraVik.Core;

namespace ObraVik.App;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        Title = Localizer.Translate("dialog.about.title");
        NameText.Text = Localizer.Translate("app.title");
        VersionText.Text = Localizer.FormatString("dialog.about.version", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");
        EditionText.Text = AppConstants.IsFreeEdition ? Localizer.Translate("dialog.about.free_edition") : "";
        DescriptionText.Text = Localizer.Translate("dialog.about.description");
        CloseButton.Content = Localizer.Translate("common.close");
    }
}
