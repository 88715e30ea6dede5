/*
 * Builds a theme editor's background-mode labels and three modal dialogs: unsaved changes, delete
 * confirmation and media URL entry. Each dialog keeps its answer in a field, and its buttons set
 * that field before calling Close. Its ShowDialog awaits the base modal call and then returns the
 * field, so closing the window any other way returns the field's starting value.
 * UnsavedChangesDialog's static helpers Frame, StyledButton and Body set up the window and build
 * its parts, and MediaUrlDialog reuses them. DeleteThemeConfirmDialog repeats the same frame
 * settings inline.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRix.Desktop.Theme;

namespace TelriRix.Desktop.Views;

public partial class ThemeEditorWindow : Window
{
    /// <summary>
    /// Builds a label that runs the data context through the ThemeBackgroundModeLabelConverter
    /// resource. The binding has no path, so it takes the whole data context object, such as a
    /// single mode value in an item template. The resource must be in this window's Resources for
    /// the cast to succeed.
    /// </summary>
    TextBlock BackgroundModeModePreviewText()
    {
        var item = new TextBlock();
        item.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding
        {
            Converter = (Avalonia.Data.Converters.IValueConverter)this.Resources["ThemeBackgroundModeLabelConverter"]!
        });
        return item;
    }

    /// <summary>
    /// Builds the same converter-bound label as the method above.
    /// </summary>
    TextBlock BackgroundModeModeColorText()
    {
        var item = new TextBlock();
        item.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding
        {
            Converter = (Avalonia.Data.Converters.IValueConverter)this.Resources["ThemeBackgroundModeLabelConverter"]!
        });
        return item;
    }
} // end ThemeEditorWindow

internal sealed class UnsavedChangesDialog : Window
{
    /// <summary>
    /// Starts as "cancel", so closing from the title bar returns "cancel" just as the Cancel button
    /// does. The only values set are "save", "discard" and "cancel".
    /// </summary>
    string _result = "cancel";

    public UnsavedChangesDialog()
    {
        var msg = Frame(this, "Unsaved Changes", "You have unsaved changes to this theme.");

        var saveBtn = new Button
        {
            Content = "Save Theme",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(6)
        };
        saveBtn.Classes.Add("primary");
        // IsDefault lets Enter trigger Save, and IsCancel on the Cancel button below lets Escape
        // trigger Cancel.
        saveBtn.IsDefault = true;
        saveBtn.Click += (_, _) =>
        {
            _result = "save";
            Close();
        };

        // Built inline rather than with StyledButton because it takes the danger colours directly
        // instead of a style class.
        var discardBtn = new Button
        {
            Content = "Discard",
            FontSize = 13,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(6),
            Background = UiPalette.DangerBg,
            Foreground = UiPalette.DangerText
        };
        discardBtn.Click += (_, _) =>
        {
            _result = "discard";
            Close();
        };

        var cancelBtn = StyledButton("Cancel", "ghost");
        cancelBtn.IsCancel = true;
        cancelBtn.Click += (_, _) =>
        {
            _result = "cancel";
            Close();
        };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8
        };

        btnRow.Children.Add(saveBtn);
        btnRow.Children.Add(discardBtn);
        btnRow.Children.Add(cancelBtn);

        Content = Body(msg, btnRow);
    }

    /// <summary>
    /// Gives a theme editor dialog its title and frame, and returns its message line.
    /// </summary>
    internal static TextBlock Frame(Window dialog, string title, string message)
    {
        // Fixes the width at 540 and sizes the height to the content, with resizing turned off,
        // and centres the dialog over its owner. The returned message block is not yet in any
        // layout, so the caller must place it, usually through Body.
        dialog.Title = title;
        dialog.Width = 540;
        dialog.MinWidth = 500;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.CanResize = false;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.Background = UiPalette.AppChromeBg;

        return new TextBlock
        {
            Text = message,
            Foreground = UiPalette.TextPrimary,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
    }

    /// <summary>A dialog button in one of the app's button classes ("primary", "ghost").</summary>
    internal static Button StyledButton(string content, string buttonClass)
    {
        var button = new Button
        {
            Content = content,
            FontSize = 13,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(6)
        };
        // The class name is what lets style selectors such as "primary" or "ghost" match this
        // button.
        button.Classes.Add(buttonClass);
        return button;
    }

    /// <summary>A dialog's content: its rows, one under the other.</summary>
    internal static StackPanel Body(params Control[] rows)
    {
        var body = new StackPanel
        {
            Margin = new Thickness(24, 18, 24, 20),
            Spacing = 16
        };
        // Rows stack in argument order, and passing no rows gives an empty panel.
        body.Children.AddRange(rows);
        return body;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    /// <summary>
    /// This method hides Window.ShowDialog, so it returns the string only when called on an
    /// UnsavedChangesDialog reference. Through a plain Window reference, the base Task is returned
    /// and the answer is lost.
    /// </summary>
    public async Task<string> ShowDialog(Window owner)
    {
        await base.ShowDialog(owner);
        return _result;
    }
} // end UnsavedChangesDialog

internal sealed class DeleteThemeConfirmDialog : Window
{
    /// <summary>
    /// Defaults to false, so any close other than the Delete button reads as not confirmed.
    /// </summary>
    bool _confirmed;

    public DeleteThemeConfirmDialog(string themeName)
    {
        // Matches the values that UnsavedChangesDialog.Frame sets, written out here.
        Title = "Delete Theme";
        Width = 540;
        MinWidth = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = UiPalette.AppChromeBg;

        // The theme name is placed between quotes exactly as given, with no trimming.
        var msg = new TextBlock
        {
            Text = $"Delete '{themeName}'? This action cannot be undone.",
            Foreground = UiPalette.TextPrimary,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // Uses card and muted colours instead of the "ghost" class and has no IsCancel, unlike the
        // Cancel buttons in the other dialogs.
        var cancelBtn = new Button
        {
            Content = "Cancel",
            FontSize = 13,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(6),
            Background = UiPalette.SurfaceCard,
            Foreground = UiPalette.TextMuted
        };
        cancelBtn.Click += (_, _) =>
        {
            _confirmed = false;
            Close();
        };

        var deleteBtn = new Button
        {
            Content = "Delete Theme",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(6),
            Background = UiPalette.DangerBg,
            Foreground = UiPalette.DangerText
        };
        deleteBtn.Click += (_, _) =>
        {
            _confirmed = true;
            Close();
        };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8
        };

        // Cancel comes before the destructive Delete button in the row.
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(deleteBtn);

        Content = new StackPanel
        {
            Margin = new Thickness(24, 18, 24, 20),
            Spacing = 16,
            Children = { msg, btnRow }
        };
    }

    /// <summary>
    /// Like UnsavedChangesDialog.ShowDialog, this hides the base method, so callers need this type
    /// to get the bool.
    /// </summary>
    public async Task<bool> ShowDialog(Window owner)
    {
        await base.ShowDialog(owner);
        return _confirmed;
    }

} // end DeleteThemeConfirmDialog

internal sealed class MediaUrlDialog : Window
{
    /// <summary>
    /// Stays null unless the use button is clicked, so closing the window any other way reads as
    /// cancel.
    /// </summary>
    string? _url;

    public MediaUrlDialog()
    {
        var msg = UnsavedChangesDialog.Frame(this, "Media URL", "Enter the URL of an image or video.");
        var input = new TextBox { Watermark = "https://" };

        var useBtn = UnsavedChangesDialog.StyledButton("Use URL", "primary");
        useBtn.IsDefault = true;
        useBtn.Click += (_, _) =>
        {
            // Trimming means blank input gives an empty string, not null. Callers must therefore
            // treat "" separately from a null cancel.
            _url = input.Text?.Trim();
            Close();
        };
        var cancelBtn = UnsavedChangesDialog.StyledButton("Cancel", "ghost");
        cancelBtn.IsCancel = true;
        // Leaves _url null, so the caller sees a cancel.
        cancelBtn.Click += (_, _) => Close();

        Content = UnsavedChangesDialog.Body(msg, input,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { useBtn, cancelBtn } });
    }

    /// <summary>
    /// Completes after the window closes and returns the entered URL, or null when cancelled.
    /// </summary>
    public new async Task<string?> ShowDialog(Window owner)
    {
        await base.ShowDialog(owner);
        return _url;
    }
} // end MediaUrlDialog
