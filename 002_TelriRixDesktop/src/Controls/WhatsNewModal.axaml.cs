/*
 * Avalonia code-behind that creates and owns its own view model, binds it as the DataContext, and
 * passes Configure, Show and WaitForCloseAsync through to it, so callers never touch the view
 * model directly.
 */
using Avalonia.Controls;
using TelriRix.Application.Configuration;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

/// <summary>The What's New overlay of the main window, over a WhatsNewModalViewModel of its own.</summary>
public partial class WhatsNewModal : UserControl
{
    private readonly WhatsNewModalViewModel _viewModel = new();

    public WhatsNewModal()
    {
        InitializeComponent();
        // Set after InitializeComponent so that the XAML bindings resolve against this private
        // instance.
        DataContext = _viewModel;
    }

    public void Configure(PublicWebOptions publicWebOptions) => _viewModel.Configure(publicWebOptions);

    public void Show(string version, string releaseUrl, IReadOnlyList<string> highlights) =>
        _viewModel.Show(version, releaseUrl, highlights);

    public Task WaitForCloseAsync() => _viewModel.WaitForCloseAsync();
}
