/*
 * Builds in code the visual for one session-history entry, with every binding resolved against the
 * entry set as its DataContext. A header holds the title, the dates, the counts and the icon
 * buttons; an action row holds Load and Summarize; and a details panel below is shown only while
 * IsExpanded is true. Command buttons bind to commands on the window's DataContext and pass the
 * entry itself as the parameter, so one shared command can serve every row. Brushes come from
 * dynamic resource lookups, so they follow resource changes after the item is built.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.AspNetCore.SignalR.Client;
using TelriRix.Desktop.ViewModels;

using Avalonia.Input;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TelriRix.Desktop;

/// <summary>
/// Main window for the desktop application.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every generated button, this finds the nearest ancestor Window, so a binding that
    /// uses it reads the window's DataContext instead of the entry's.
    /// </summary>
    private static readonly RelativeSource WindowAncestor = new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) };

    /// <summary>
    /// Builds the visual for one entry of the session history list.
    /// </summary>
    private Control BuildSessionHistoryItem()
    {
        // The title trims with an ellipsis instead of wrapping, so a long title stays on one line
        // within the star column of the header grid.
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The fallback is shown when the path cannot be resolved, for example when the entry has
        // no Summary.
        title.Bind(TextBlock.TextProperty, new Binding("Summary.Title") { FallbackValue = "Untitled Session" });
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var startedText = CreateSmallText("TextSubtleBrush");
        // StartedAt is shown as day, abbreviated month and four-digit year, while EndedAt below
        // uses the culture's general short date and time.
        startedText.Bind(TextBlock.TextProperty, new Binding("Summary.StartedAt") { StringFormat = "{0:d MMM yyyy}" });

        var endedText = CreateSmallText("TextSubtleBrush");
        endedText.Bind(TextBlock.TextProperty, new Binding("Summary.EndedAt") { StringFormat = "{0:g}" });

        var dateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        dateRow.Children.Add(startedText);
        dateRow.Children.Add(endedText);

        var counts = CreateSmallText("TextMutedBrush");
        // The null-forgiving operator assumes the TextBlock already has an Inlines collection;
        // bound runs fill it so each count formats on its own, for example a SegmentCount of 12
        // renders as "12 segments".
        counts.Inlines!.Add(CreateBoundRun("Summary.SegmentCount", "{0} segments"));
        counts.Inlines.Add(" ");
        counts.Inlines.Add(new Run(" • "));
        counts.Inlines.Add(" ");
        counts.Inlines.Add(CreateBoundRun("Summary.VerseCount", "{0} verses"));
        counts.Inlines.Add(" ");
        counts.Inlines.Add(new Run(" • "));
        counts.Inlines.Add(" ");
        counts.Inlines.Add(CreateBoundRun("Summary.QuoteCount", "{0} quotes"));

        var info = new StackPanel { Spacing = 4 };
        Grid.SetColumn(info, 0);
        info.Children.Add(title);
        info.Children.Add(dateRow);
        info.Children.Add(counts);

        var headerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(headerButtons, 1);
        // Both icon buttons route to window-level commands, and the entry itself is sent as the
        // command parameter through BindWindowCommand.
        headerButtons.Children.Add(CreateIconButton("Expand / Collapse", "ToggleSessionExpandedCommand", MaterialIconKind.ChevronDown, "TextMutedBrush"));
        headerButtons.Children.Add(CreateIconButton("Delete session", "RequestDeleteSessionFromHistoryCommand", MaterialIconKind.DeleteOutline, "HexEF4444Brush"));

        // The "*,Auto" columns give the info stack all remaining width and size the buttons to
        // their content at the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(info);
        header.Children.Add(headerButtons);

        var loadButton = CreateAccentButton("LoadSessionFromHistoryCommand");
        loadButton.Content = "Load";

        var summaryButton = CreateAccentButton("SummarizeSessionFromHistoryCommand");
        // The caption comes from the entry's SummaryButtonLabel rather than a fixed string, so the
        // entry decides what the button reads.
        summaryButton.Bind(ContentControl.ContentProperty, new Binding("SummaryButtonLabel"));
        // The leading "!" negates IsSummaryBusy, so the button is disabled exactly while the
        // progress bar beside it is visible.
        summaryButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSummaryBusy"));

        var summaryProgress = new ProgressBar
        {
            Width = 60,
            Height = 4,
            IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryProgress.Bind(Visual.IsVisibleProperty, new Binding("IsSummaryBusy"));
        BindResource(summaryProgress, TemplatedControl.ForegroundProperty, "PrimaryGoldBrush");
        BindResource(summaryProgress, TemplatedControl.BackgroundProperty, "BorderSubtleBrush");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(loadButton);
        actions.Children.Add(summaryButton);
        actions.Children.Add(summaryProgress);

        // This bar sits inside the details panel, so it shows only when the entry is both expanded
        // and IsBusy.
        var detailsProgress = new ProgressBar
        {
            Height = 2,
            IsIndeterminate = true,
            Background = Brushes.Transparent
        };
        detailsProgress.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        BindResource(detailsProgress, TemplatedControl.ForegroundProperty, "PrimaryGoldBrush");

        // The warning text shows only when HasError is true.
        var errorText = CreateSectionText("ErrorMessage", "HexF59E0BBrush", "HasError");

        var copyButton = CreateSummaryActionButton("Copy");
        // Tag holds the entry's SummaryPreview value, which the click handler can reach through
        // the sender.
        copyButton.Bind(Control.TagProperty, new Binding("SummaryPreview"));
        copyButton.Click += OnCopySessionSummaryClicked;

        var downloadButton = CreateSummaryActionButton("Download");
        // An empty Binding puts the whole entry in Tag, not just its summary text; the Save as
        // button below does the same.
        downloadButton.Bind(Control.TagProperty, new Binding());
        downloadButton.Click += OnDownloadSessionSummaryClicked;

        var saveButton = CreateSummaryActionButton("Save as…");
        saveButton.Bind(Control.TagProperty, new Binding());
        saveButton.Click += SaveSessionSummary_Click;

        var summaryActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Copy, Download and Save as appear only when HasSummary is true.
        summaryActions.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        summaryActions.Children.Add(copyButton);
        summaryActions.Children.Add(downloadButton);
        summaryActions.Children.Add(saveButton);

        var details = new StackPanel { Spacing = 6 };
        // Collapsing the entry hides every child of this panel at once, whatever each child's own
        // visibility binding says.
        details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        details.Children.Add(detailsProgress);
        details.Children.Add(errorText);
        // Each heading and the text beneath it bind to the same visibility path, so they appear
        // and disappear together.
        details.Children.Add(CreateSectionHeading("Transcript", "TranscriptPreview"));
        details.Children.Add(CreateSectionText("TranscriptPreview", "TextSoftBrush", "TranscriptPreview"));
        details.Children.Add(CreateSectionHeading("Verses", "VersePreview"));
        details.Children.Add(CreateSectionText("VersePreview", "Hex94A3B8Brush", "VersePreview"));
        details.Children.Add(CreateSectionHeading("Quotes", "QuotePreview"));
        details.Children.Add(CreateSectionText("QuotePreview", "Hex94A3B8Brush", "QuotePreview"));
        details.Children.Add(CreateSectionHeading("Summary", "HasSummary"));
        details.Children.Add(summaryActions);
        details.Children.Add(CreateSectionText("SummaryPreview", "TextSoftBrush", "HasSummary"));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(header);
        content.Children.Add(actions);
        content.Children.Add(details);

        // Only the bottom edge is drawn, so each entry is separated from the next by a single line
        // plus the bottom margin.
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(8, 10, 8, 12),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = content
        };
        BindResource(border, Border.BorderBrushProperty, "Hex1F2A3ABrush");

        return border;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        // The dynamic resource lookup resolves the key from the control's resource scope and
        // updates if the resource changes.
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    private static void BindWindowCommand(Button button, string commandName)
    {
        // The command path is looked up on the window's DataContext, found through WindowAncestor,
        // not on the entry.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}") { RelativeSource = WindowAncestor });
        // An empty Binding passes the button's own DataContext, which is the history entry, as the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

    private static TextBlock CreateSmallText(string brushKey)
    {
        // All small text shares the 11-point size; only the brush key differs between callers.
        var text = new TextBlock { FontSize = 11 };
        BindResource(text, TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    private static Run CreateBoundRun(string path, string format)
    {
        var run = new Run();
        // The format string is applied to the bound value, so the literal words are part of the
        // format.
        run.Bind(Run.TextProperty, new Binding(path) { StringFormat = format });
        return run;
    }

    private static Button CreateIconButton(string tip, string commandName, MaterialIconKind kind, string brushKey)
    {
        var icon = new MaterialIcon { Kind = kind, Width = 14, Height = 14 };
        BindResource(icon, TemplatedControl.ForegroundProperty, brushKey);

        // The "ghost" class selects whatever style the resources define for that class; the
        // tooltip gives the icon-only button a readable name.
        var button = new Button { Padding = new Thickness(8, 4, 8, 4), Content = icon };
        button.Classes.Add("ghost");
        ToolTip.SetTip(button, tip);
        BindWindowCommand(button, commandName);
        return button;
    }

    private static Button CreateAccentButton(string commandName)
    {
        var button = new Button
        {
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            BorderThickness = new Thickness(1)
        };
        BindResource(button, TemplatedControl.BackgroundProperty, "TextOnAccentDarkBrush");
        BindResource(button, TemplatedControl.BorderBrushProperty, "BorderEmphasisBrush");
        BindResource(button, TemplatedControl.ForegroundProperty, "TextPrimaryAltBrush");
        BindWindowCommand(button, commandName);
        return button;
    }

    private static Button CreateSummaryActionButton(string caption)
    {
        // No command is bound here; the caller attaches Click handlers and a Tag instead.
        var button = new Button
        {
            Content = caption,
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 11
        };
        button.Classes.Add("ghost");
        return button;
    }

    private static TextBlock CreateSectionHeading(string caption, string visibilityPath)
    {
        var heading = CreateSmallText("TextMutedBrush");
        heading.Text = caption;
        heading.FontWeight = FontWeight.SemiBold;
        // The visibility path is a separate binding, so a heading can be hidden independently of
        // its fixed caption text.
        heading.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return heading;
    }

    private static TextBlock CreateSectionText(string textPath, string brushKey, string visibilityPath)
    {
        var text = CreateSmallText(brushKey);
        text.TextWrapping = TextWrapping.Wrap;
        // Text and visibility take separate paths, which lets the error text use ErrorMessage for
        // its content and HasError to decide whether it shows.
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return text;
    }
}
