using Avalonia.Controls;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
}
