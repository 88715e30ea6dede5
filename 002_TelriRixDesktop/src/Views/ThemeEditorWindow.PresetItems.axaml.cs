/*
 * Puts the value converters and a preset item template into the window's resources, and builds
 * each preset card from the window's compiled card template. The template's factory sends every
 * StageThemePresetDto to CreatePresetItem, which builds the card with the window as its XAML root
 * object.
 */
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
        Resources["ThemePresetPreviewStateConverter"] = new ThemePresetPreviewStateConverter();
        Resources["ThemePresetMediaBadgeConverter"] = new ThemePresetMediaBadgeConverter();
        Resources["ThemeBackgroundModeLabelConverter"] = new ThemeBackgroundModeLabelConverter();
        Resources["StringEqualsConverter"] = new StringEqualsConverter();
        // The factory runs CreatePresetItem for each item it is asked to display, so every card is
        // a newly built control.
        Resources["PresetItemTemplate"] = new FuncDataTemplate<StageThemePresetDto>(
            (preset, _) => CreatePresetItem(preset));
    }

    private partial Control CreatePresetItem(StageThemePresetDto preset);

    /// <summary>
    /// Each preset card is the window's compiled preset template (ThemeCardTemplate), built with
    /// this window as its root object and the preset as its data context.
    /// </summary>
    private partial Control CreatePresetItem(StageThemePresetDto preset)
    {
        var card = (Control)ThemeCardTemplate.Build(new TemplateRootProvider(this));
        // The DataContext is set after Build, so the card's bindings resolve against this preset.
        card.DataContext = preset;
        return card;
    }

    /// <summary>
    /// Only IRootObjectProvider requests return this object, and any other service type returns
    /// null. RootObject and IntermediateRootObject both return the window.
    /// </summary>
    private sealed class TemplateRootProvider(object root) : IServiceProvider, Avalonia.Markup.Xaml.IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        public object? GetService(Type serviceType) =>
            serviceType == typeof(Avalonia.Markup.Xaml.IRootObjectProvider) ? this : null;
    }
}
