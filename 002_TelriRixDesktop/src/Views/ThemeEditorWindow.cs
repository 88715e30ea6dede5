/*
 * Builds the visual tree for one theme card: a clickable button holding a scaled preview canvas,
 * assignment and media badges, an options menu and a name row with built-in and favorite markers.
 * Build pulls the owning ThemeEditorWindow from the service provider, takes two value converters
 * from its resources and wires every interactive part to that window's event handlers, so all
 * cards share one set of handlers. Almost every element binds to the card's data context: plain
 * bindings put the item itself into Tag, and named bindings drive text and visibility. The outer
 * grid stacks its children in order, so the two border rings added last draw over the surface and
 * content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using TelriRix.Desktop.Controls;

namespace TelriRix.Desktop.Views
{
    // TelriRix.Desktop/Views/ThemeEditorWindow.axaml(46,54)
    public partial class ThemeEditorWindow : Avalonia.Controls.Window
    {
        private partial class ThemeCardTemplate
        {
            /// <summary>
            /// Returns the new card's root button; called once per card, with the card's data item
            /// supplied later as its data context.
            /// </summary>
            public static object Build(System.IServiceProvider serviceProvider)
            {
                // The null-forgiving access throws a NullReferenceException if the provider offers
                // no IRootObjectProvider, and the cast throws if the root object is not a
                // ThemeEditorWindow.
                var rootProvider = (IRootObjectProvider?)serviceProvider.GetService(typeof(IRootObjectProvider));
                var root = (ThemeEditorWindow)rootProvider!.RootObject;
                // With 'as', a missing resource or one that is not an IValueConverter yields null,
                // and the bindings below then pass the raw data item through unconverted.
                var previewStateConverter = root.FindResource("ThemePresetPreviewStateConverter") as IValueConverter;
                var mediaBadgeConverter = root.FindResource("ThemePresetMediaBadgeConverter") as IValueConverter;

                var cardButton = new Button();
                // A binding with no path targets the whole data context, so Tag holds the theme
                // item that this card displays.
                cardButton[!Control.TagProperty] = new Binding();
                // The handlers belong to the window, so whichever card raised an event must be
                // told apart by the sender and its Tag.
                cardButton.Click += root.OnThemeCardOpenClicked;
                cardButton.PointerEntered += root.OnThemeCardPointerEntered;
                cardButton.PointerExited += root.OnThemeCardPointerExited;
                // Style classes give window styles a selector that reaches these parts; the same
                // holds for the other Classes entries below.
                cardButton.Classes.Add("theme-card-root");
                cardButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                cardButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                cardButton.Margin = new Thickness(0, 0, 0, 8);
                cardButton.Padding = new Thickness(0);
                cardButton.Background = new ImmutableSolidColorBrush(16777215u);
                cardButton.BorderThickness = new Thickness(0);

                // Rounded corners plus ClipToBounds crop the preview canvas and the rings to the
                // card's rounded shape.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    ClipToBounds = true
                };
                cardButton.Content = card;

                var grid = new Grid();
                card.Child = grid;

                var surface = new Border();
                surface.Classes.Add("theme-card-surface");
                // A dynamic resource is looked up again whenever the resource changes, so the
                // surface follows a theme switch without rebuilding the card.
                surface[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSoftBrush");
                surface.BorderThickness = new Thickness(0);
                grid.Children.Add(surface);

                var content = new Grid
                {
                    RowDefinitions = new RowDefinitions("148*,Auto")
                };
                grid.Children.Add(content);

                var preview = new Grid();
                Grid.SetRow(preview, 0);
                content.Children.Add(preview);

                // UniformToFill scales by the larger of the two axis ratios and crops the rest;
                // for a 240 by 148 preview the factors are 0.5 and about 0.548, so the 480 by 270
                // canvas becomes about 263 by 148 and roughly 23 pixels of width are cut.
                var canvasScale = new Viewbox
                {
                    Stretch = Stretch.UniformToFill
                };
                preview.Children.Add(canvasScale);

                // Hit testing is off so pointer events over the preview reach the card button and
                // its enter and exit handlers.
                var canvasHost = new StageCanvas
                {
                    Width = 480,
                    Height = 270,
                    IsHitTestVisible = false
                };
                // The converter turns the data item into the canvas state, with the parameter
                // selecting which preview it produces.
                canvasHost[!StageCanvas.StateProperty] = new Binding
                {
                    Converter = previewStateConverter,
                    ConverterParameter = "verse"
                };
                canvasScale.Child = canvasHost;

                // A horizontal stack with spacing 4 leaves no gap for badges that are hidden, so
                // the visible ones pack to the left.
                var legend = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(8)
                };
                preview.Children.Add(legend);

                var verseBadge = new Border();
                verseBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("HexFACC15Brush");
                verseBadge[!Border.BorderBrushProperty] = new DynamicResourceExtension("HexFEF08ABrush");
                verseBadge.BorderThickness = new Thickness(1.5);
                verseBadge.CornerRadius = new CornerRadius(10);
                verseBadge.Padding = new Thickness(5);
                ToolTip.SetTip(verseBadge, "Assigned to Verse");
                // Each assignment badge shows only while its matching flag on the item is true;
                // the quote and lyrics badges below follow the same pattern with their own flags,
                // icons and resources.
                verseBadge[!Visual.IsVisibleProperty] = new Binding("IsAssignedToVerse");
                legend.Children.Add(verseBadge);

                var verseIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Bible,
                    Width = 12,
                    Height = 12
                };
                verseIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextOnAccentDarkBrush");
                verseBadge.Child = verseIcon;

                var quoteBadge = new Border();
                quoteBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("Hex22C55EBrush");
                quoteBadge[!Border.BorderBrushProperty] = new DynamicResourceExtension("HexBBF7D0Brush");
                quoteBadge.BorderThickness = new Thickness(1.5);
                quoteBadge.CornerRadius = new CornerRadius(10);
                quoteBadge.Padding = new Thickness(5);
                ToolTip.SetTip(quoteBadge, "Assigned to Quote");
                quoteBadge[!Visual.IsVisibleProperty] = new Binding("IsAssignedToQuote");
                legend.Children.Add(quoteBadge);

                var quoteIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.FormatQuoteClose,
                    Width = 12,
                    Height = 12
                };
                quoteIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Hex052E16Brush");
                quoteBadge.Child = quoteIcon;

                var lyricsBadge = new Border();
                lyricsBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("Hex0EA5E9Brush");
                lyricsBadge[!Border.BorderBrushProperty] = new DynamicResourceExtension("HexBAE6FDBrush");
                lyricsBadge.BorderThickness = new Thickness(1.5);
                lyricsBadge.CornerRadius = new CornerRadius(10);
                lyricsBadge.Padding = new Thickness(5);
                ToolTip.SetTip(lyricsBadge, "Assigned to Lyrics");
                lyricsBadge[!Visual.IsVisibleProperty] = new Binding("IsAssignedToLyrics");
                legend.Children.Add(lyricsBadge);

                var lyricsIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.MusicNote,
                    Width = 12,
                    Height = 12
                };
                lyricsIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Hex082F49Brush");
                lyricsBadge.Child = lyricsIcon;

                var mediaBadge = new Border();
                mediaBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("BorderSubtleBrush");
                mediaBadge[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderEmphasisBrush");
                mediaBadge.BorderThickness = new Thickness(1);
                mediaBadge.CornerRadius = new CornerRadius(10);
                mediaBadge.Padding = new Thickness(6, 2, 6, 2);
                mediaBadge.HorizontalAlignment = HorizontalAlignment.Left;
                mediaBadge.VerticalAlignment = VerticalAlignment.Bottom;
                mediaBadge.Margin = new Thickness(8);
                // One converter serves two roles here, chosen by the parameter: "visible" decides
                // whether the badge shows and "label" supplies its text.
                mediaBadge[!Visual.IsVisibleProperty] = new Binding
                {
                    Converter = mediaBadgeConverter,
                    ConverterParameter = "visible"
                };
                preview.Children.Add(mediaBadge);

                var mediaLabel = new TextBlock();
                mediaLabel[!TextBlock.TextProperty] = new Binding
                {
                    Converter = mediaBadgeConverter,
                    ConverterParameter = "label"
                };
                mediaLabel[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSoftBrush");
                mediaLabel.FontSize = 10;
                mediaLabel.FontWeight = FontWeight.SemiBold;
                mediaLabel.LetterSpacing = 0.3;
                mediaBadge.Child = mediaLabel;

                // The menu button sits inside the preview grid, which in turn lies inside the card
                // button, and gets its own click and hover handlers.
                var menuButton = new Button();
                menuButton[!Control.TagProperty] = new Binding();
                menuButton.Click += root.OnThemeCardMenuClicked;
                menuButton.Classes.Add("theme-card-menu");
                menuButton.PointerEntered += root.OnThemeCardMenuPointerEntered;
                menuButton.PointerExited += root.OnThemeCardMenuPointerExited;
                menuButton.HorizontalAlignment = HorizontalAlignment.Right;
                menuButton.VerticalAlignment = VerticalAlignment.Top;
                menuButton.Margin = new Thickness(8);
                menuButton.Padding = new Thickness(0);
                menuButton.Width = 26;
                menuButton.Height = 26;
                // A corner radius of 13 is half of the 26 pixel size, which makes the button
                // round.
                menuButton.CornerRadius = new CornerRadius(13);
                ToolTip.SetTip(menuButton, "Theme options");
                preview.Children.Add(menuButton);

                // The menu attaches as the button's ContextMenu, so it opens on the platform's
                // context gesture over that button.
                var menu = new ContextMenu();
                menuButton.ContextMenu = menu;

                var assignVerseItem = new MenuItem { Header = "Assign to Verse" };
                // Each menu item carries the theme item in Tag as well, so its handler receives
                // the target theme from the item that was clicked.
                assignVerseItem[!Control.TagProperty] = new Binding();
                assignVerseItem.Click += root.OnAssignThemeToVerseClicked;
                assignVerseItem.Icon = new MaterialIcon { Kind = MaterialIconKind.Bible, Width = 14, Height = 14 };
                menu.Items.Add(assignVerseItem);

                var assignQuoteItem = new MenuItem { Header = "Assign to Quote" };
                assignQuoteItem[!Control.TagProperty] = new Binding();
                assignQuoteItem.Click += root.OnAssignThemeToQuoteClicked;
                assignQuoteItem.Icon = new MaterialIcon { Kind = MaterialIconKind.FormatQuoteClose, Width = 14, Height = 14 };
                menu.Items.Add(assignQuoteItem);

                var assignLyricsItem = new MenuItem { Header = "Assign to Lyrics" };
                assignLyricsItem[!Control.TagProperty] = new Binding();
                assignLyricsItem.Click += root.OnAssignThemeToLyricsClicked;
                assignLyricsItem.Icon = new MaterialIcon { Kind = MaterialIconKind.MusicNote, Width = 14, Height = 14 };
                menu.Items.Add(assignLyricsItem);

                var duplicateItem = new MenuItem { Header = "Duplicate Theme" };
                duplicateItem[!Control.TagProperty] = new Binding();
                duplicateItem.Click += root.OnDuplicateThemeFromMenuClicked;
                duplicateItem.Icon = new MaterialIcon { Kind = MaterialIconKind.ContentCopy, Width = 14, Height = 14 };
                menu.Items.Add(duplicateItem);

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Header = "Delete Theme" };
                deleteItem[!Control.TagProperty] = new Binding();
                deleteItem.Click += root.OnDeleteThemeFromMenuClicked;
                // The '!' prefix negates the bound value, so deletion is disabled for built-in
                // themes and enabled for all others.
                deleteItem[!InputElement.IsEnabledProperty] = new Binding("!IsBuiltIn");
                deleteItem.Icon = new MaterialIcon { Kind = MaterialIconKind.DeleteOutline, Width = 14, Height = 14 };
                menu.Items.Add(deleteItem);

                var menuContent = new Grid
                {
                    Width = 26,
                    Height = 26
                };
                menuButton.Content = menuContent;

                // The 26 by 26 backing disc and the centered icon share a single grid cell, so the
                // icon draws on top of the disc.
                var menuBackground = new Border
                {
                    Width = 26,
                    Height = 26
                };
                menuBackground.Classes.Add("theme-card-menu-bg");
                menuBackground.CornerRadius = new CornerRadius(13);
                menuBackground[!Border.BackgroundProperty] = new DynamicResourceExtension("Hex0B1220Brush");
                menuBackground[!Border.BorderBrushProperty] = new DynamicResourceExtension("Hex64748BBrush");
                menuBackground.BorderThickness = new Thickness(1);
                menuContent.Children.Add(menuBackground);

                var menuIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.DotsVertical
                };
                menuIcon.Classes.Add("theme-card-menu-icon");
                menuIcon.Width = 13;
                menuIcon.Height = 13;
                menuIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("HexE2E8F0Brush");
                menuIcon.HorizontalAlignment = HorizontalAlignment.Center;
                menuIcon.VerticalAlignment = VerticalAlignment.Center;
                menuContent.Children.Add(menuIcon);

                // Placed in the Auto row, this block gets its natural height, and the preview
                // fills whatever height remains.
                var meta = new StackPanel
                {
                    Margin = new Thickness(10, 8, 10, 9),
                    Spacing = 4
                };
                Grid.SetRow(meta, 1);
                content.Children.Add(meta);

                var titleRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 6
                };
                meta.Children.Add(titleRow);

                var title = new TextBlock();
                Grid.SetColumn(title, 0);
                title[!TextBlock.TextProperty] = new Binding("Name");
                title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimaryBrush");
                title.FontWeight = FontWeight.SemiBold;
                title.FontSize = 11;
                title.VerticalAlignment = VerticalAlignment.Center;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                titleRow.Children.Add(title);

                var builtInBadge = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10)
                };
                Grid.SetColumn(builtInBadge, 1);
                builtInBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSoftBrush");
                builtInBadge[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderEmphasisBrush");
                builtInBadge.BorderThickness = new Thickness(1);
                builtInBadge.VerticalAlignment = VerticalAlignment.Center;
                ToolTip.SetTip(builtInBadge, "Built-in theme. Duplicate to edit.");
                // The lock badge appears only for built-in themes, matching the disabled delete
                // item in the menu.
                builtInBadge[!Visual.IsVisibleProperty] = new Binding("IsBuiltIn");
                titleRow.Children.Add(builtInBadge);

                var builtInIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Lock,
                    Width = 12,
                    Height = 12
                };
                builtInIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush");
                builtInIcon.HorizontalAlignment = HorizontalAlignment.Center;
                builtInIcon.VerticalAlignment = VerticalAlignment.Center;
                builtInBadge.Child = builtInIcon;

                var favoriteButton = new Button();
                Grid.SetColumn(favoriteButton, 2);
                favoriteButton[!Control.TagProperty] = new Binding();
                favoriteButton.Click += root.OnToggleThemeFavoriteClicked;
                favoriteButton.Classes.Add("theme-star-icon");
                ToolTip.SetTip(favoriteButton, "Favorite / Unfavorite");
                titleRow.Children.Add(favoriteButton);

                var star = new Grid();
                favoriteButton.Content = star;

                // The filled and outline stars share one cell and bind to IsFavorite and its
                // negation, so exactly one of them is visible for any bool value.
                var filledStarIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Star,
                    Width = 16,
                    Height = 16
                };
                filledStarIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("HexFACC15Brush");
                filledStarIcon[!Visual.IsVisibleProperty] = new Binding("IsFavorite");
                star.Children.Add(filledStarIcon);

                var outlineStarIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.StarOutline,
                    Width = 16,
                    Height = 16
                };
                outlineStarIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Hex94A3B8Brush");
                outlineStarIcon[!Visual.IsVisibleProperty] = new Binding("!IsFavorite");
                star.Children.Add(outlineStarIcon);

                // Added after the content, this ring draws on top of it; with hit testing off,
                // clicks pass through to the controls underneath.
                var outlineRing = new Border();
                outlineRing.Classes.Add("theme-card-outline");
                outlineRing[!Border.BorderBrushProperty] = new DynamicResourceExtension("Hex3A475DBrush");
                outlineRing.BorderThickness = new Thickness(1);
                outlineRing.CornerRadius = new CornerRadius(10);
                outlineRing.IsHitTestVisible = false;
                grid.Children.Add(outlineRing);

                // The 2 pixel ring draws over the 1 pixel outline and appears only while the
                // item's IsEditorActive flag is true.
                var activeRing = new Border();
                activeRing[!Border.BorderBrushProperty] = new DynamicResourceExtension("PrimaryGoldBrush");
                activeRing.BorderThickness = new Thickness(2);
                activeRing.CornerRadius = new CornerRadius(10);
                activeRing.IsHitTestVisible = false;
                activeRing[!Visual.IsVisibleProperty] = new Binding("IsEditorActive");
                grid.Children.Add(activeRing);

                // The button is the card's root element, so it is what the caller places in the
                // list.
                return cardButton;
            }
        }
    }
}
