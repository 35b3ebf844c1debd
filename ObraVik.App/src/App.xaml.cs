using System.Windows;

namespace ObraVik.App;

public partial class App : Application
{
}
