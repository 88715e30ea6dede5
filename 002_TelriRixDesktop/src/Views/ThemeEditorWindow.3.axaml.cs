using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Converters;

namespace TelriRix.Desktop.Views;

public partial class ThemeEditorWindow : Window
{
    private void AddEditorResources()
    {
        // Keys must match the names the window's markup looks up.
        Resources["PresetPreviewStateConverter"] = new ThemePresetPreviewStateConverter();
        Resources["PresetMediaBadgeConverter"] = new ThemePresetMediaBadgeConverter();
        Resources["BackgroundModeLabelConverter"] = new ThemeBackgroundModeLabelConverter();
        Resources["StringEqualsConverter"] = new StringEqualsConverter();
        // The template is built per preset by the partial method, so each list item gets a fresh
        // control; the factory ignores the namespace argument.
        Resources["PresetItemTemplate"] = new FuncDataTemplate<StageThemePresetDto>(
            (preset, _) => CreatePresetItem(preset));
    }

    private partial Control CreatePresetItem(StageThemePresetDto preset);
}
