/*
 * Builds the rows of the saved Bible reference list in code and sends a double-tapped reference to
 * the stage. Each row binds its label and state classes to its own data item, while edit mode and
 * the commands come through PanelBinding from the enclosing UserControl's DataContext. A
 * double-tap reads the view model's active reference, splits its "chapter:verse" or
 * "chapter:verse-verse" string, and passes the parts to LiveCastViewModel.ShowPassageOnStageAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    public BibleBrowserPanel()
    {
        InitializeComponent();
    }

    // Builds one row of the saved references list: an editable label and a remove button in edit mode,
    // otherwise a button that selects the reference.
    private Control BuildBibleReferenceRow()
    {
        // The star column holds the label editor or the reference button, and the Auto column
        // holds the remove button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var labelEditor = new TextBox();
        Grid.SetColumn(labelEditor, 0);
        // TwoWay writes typed edits back to the item's DisplayLabel, which the reference button's
        // TextBlock also reads.
        labelEditor.Bind(TextBox.TextProperty, new Binding("DisplayLabel") { Mode = BindingMode.TwoWay });
        // The editor and the reference button share column 0, and their visibility bindings are
        // opposite, so only one of them shows at a time.
        labelEditor.Bind(Visual.IsVisibleProperty, PanelBinding("DataContext.IsBibleEditMode"));
        row.Children.Add(labelEditor);

        var referenceButton = new Button();
        Grid.SetColumn(referenceButton, 0);
        referenceButton.Classes.Add("lyricsLine");
        referenceButton.BindClass("active", new Binding("IsActive"), null);
        referenceButton.BindClass("onStage", new Binding("IsOnStage"), null);
        referenceButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        referenceButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        referenceButton.Bind(Button.CommandProperty, PanelBinding("DataContext.SelectBibleReferenceCommand"));
        // An empty Binding passes the row's own data item as the command parameter, so the command
        // knows which reference was clicked.
        referenceButton.Bind(Button.CommandParameterProperty, new Binding());
        referenceButton.AddHandler(DoubleTappedEvent, OnLyricsLineDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        referenceButton.Bind(Visual.IsVisibleProperty, PanelBinding("!DataContext.IsBibleEditMode"));
        var referenceText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        referenceText.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
        referenceButton.Content = referenceText;
        row.Children.Add(referenceButton);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 1);
        removeButton.Classes.Add("ghost");
        removeButton.Bind(Button.CommandProperty, PanelBinding("DataContext.RemoveBibleReferenceCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Bind(Visual.IsVisibleProperty, PanelBinding("DataContext.IsBibleEditMode"));
        removeButton.Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 11, Height = 11 };
        row.Children.Add(removeButton);

        return row;
    }

    /// <summary>
    /// FindAncestor finds the nearest UserControl above the row, so paths starting with DataContext
    /// reach the panel's view model rather than the row item.
    /// </summary>
    private static Binding PanelBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private void OnLyricsLineDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Only respond to direct double-tap on the button, not bubbled events from the remove button
        if (sender is not Button source) return;
        // Check if the source button is the remove button
        if (source.Name == "RemoveBibleButton") return;
        var original = e.Source as Control;
        if (original == null) return;
        // Walk up the visual tree to check if we are inside the remove button
        var checkParent = original.Parent;
        // Walks the Parent chain from the tapped control and ignores the tap if any ancestor is a
        // Button named RemoveBibleButton.
        while (checkParent != null)
        {
            if (checkParent is Button removeBtn && removeBtn.Name == "RemoveBibleButton") return;
            checkParent = checkParent.Parent;
        }
        // The task is not awaited, and marking the event handled stops it from bubbling further.
        _ = ShowActiveReferenceOnStageAsync();
        e.Handled = true;
    }

    private async Task ShowActiveReferenceOnStageAsync()
    {
        var dataContext = DataContext;
        if (dataContext is not LiveCastViewModel vm) return;
        if (vm.ActiveBibleReference is not { } btn) return;
        // For "3:16-18", parts is ["3","16-18"], so ch is 3, vs is 16 and vt is "18". The method
        // returns without acting if there is not exactly one colon, or if the chapter or start
        // verse is not a number.
        var parts = btn.ReferenceString.Split(':');
        if (parts.Length != 2) return;
        if (!int.TryParse(parts[0], out var ch)) return;
        var verseParts = parts[1].Split('-');
        if (!int.TryParse(verseParts[0], out var vs)) return;
        // Without an end verse, vt is the start verse itself, so "3:2" gives vt "2".
        var vt = verseParts.Length > 1 ? verseParts[1] : vs.ToString();
        await vm.ShowPassageOnStageAsync(btn.DisplayLabel, btn.BookAbbreviation, ch, vs, vt);
    }
}
