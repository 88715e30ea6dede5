/*
 * Creates the stack panel that lays out the browser's items, with no gap between neighbouring
 * items.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    private static StackPanel BuildItemsPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at template priority instead of as a local value, so a local value can
        // still override it.
        panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
        return panel;
    }
}
