/*
 * Builds Avalonia control trees in code, each returned as the root of a template that displays one
 * data-context item. Build_13 lays out a theme preset row: a scaled-down preview stage, the preset
 * name and an optional badge. Build_14 and Build_15 each produce a text block labelled through
 * ThemeBackgroundModeLabelConverter, and Build_16 shows the item's Name. Converters are looked up
 * once per build through the passed service provider, while brushes stay dynamic so they follow
 * theme resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using TelriRix.Desktop.Controls;

namespace TelriRix.Desktop
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_6
        {
            public static object Build_13(IServiceProvider serviceProvider)
            {
                // The first column is fixed at 136 pixels to hold the preview border, and the star
                // column gives the details everything left after the 12-pixel spacing.
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(136, GridUnitType.Pixel),
                        new ColumnDefinition(1, GridUnitType.Star)
                    },
                    ColumnSpacing = 12
                };

                // 136 by 76 is close to the 16:9 shape of the 480 by 270 stage. ClipToBounds keeps
                // the scaled content inside the rounded corners.
                var previewBorder = new Border
                {
                    Width = 136,
                    Height = 76,
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    ClipToBounds = true
                };
                Grid.SetColumn(previewBorder, 0);
                previewBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefaultBrush"));
                root.Children.Add(previewBorder);

                // Uniform stretch picks the smaller scale factor: 136/480 is about 0.283 and
                // 76/270 is about 0.281, so the stage renders at roughly 135 by 76.
                var previewBox = new Viewbox { Stretch = Stretch.Uniform };
                previewBorder.Child = previewBox;

                // The stage is drawn at a fixed 480 by 270 and only scaled by the Viewbox.
                // Disabling hit testing keeps pointer input from reaching it.
                var stage = new StageCanvas
                {
                    Width = 480,
                    Height = 270,
                    IsHitTestVisible = false
                };
                // A binding with no path hands the whole data-context item to the converter, which
                // receives "lyrics" as its parameter. The cast throws if the resource is not an
                // IValueConverter.
                stage.Bind(StageCanvas.StateProperty, new Binding
                {
                    Converter = (IValueConverter)new StaticResourceExtension("ThemePresetPreviewStateConverter").ProvideValue(serviceProvider),
                    ConverterParameter = "lyrics"
                });
                previewBox.Child = stage;

                var details = new StackPanel
                {
                    Spacing = 3,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(details, 1);
                root.Children.Add(details);

                var titleText = new TextBlock();
                titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
                details.Children.Add(titleText);

                // A corner radius of 999 exceeds half of any likely badge height, so the ends stay
                // fully rounded.
                var badge = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(6, 1, 6, 1),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderSubtleBrush"));
                badge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderEmphasisBrush"));
                // The same converter drives both the badge's visibility ("visible") and its text
                // ("label"), so the two are decided from one source.
                badge.Bind(Visual.IsVisibleProperty, new Binding
                {
                    Converter = (IValueConverter)new StaticResourceExtension("ThemePresetMediaBadgeConverter").ProvideValue(serviceProvider),
                    ConverterParameter = "visible"
                });
                details.Children.Add(badge);

                var badgeText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    LetterSpacing = 0.3
                };
                badgeText.Bind(TextBlock.TextProperty, new Binding
                {
                    Converter = (IValueConverter)new StaticResourceExtension("ThemePresetMediaBadgeConverter").ProvideValue(serviceProvider),
                    ConverterParameter = "label"
                });
                badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSoftBrush"));
                badge.Child = badgeText;

                return root;
            }

            /// <summary>
            /// Build_14 and Build_15 are identical: the whole item goes through the converter with
            /// no parameter.
            /// </summary>
            public static object Build_14(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding
                {
                    Converter = (IValueConverter)new StaticResourceExtension("ThemeBackgroundModeLabelConverter").ProvideValue(serviceProvider)
                });
                return text;
            }

            public static object Build_15(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding
                {
                    Converter = (IValueConverter)new StaticResourceExtension("ThemeBackgroundModeLabelConverter").ProvideValue(serviceProvider)
                });
                return text;
            }

            /// <summary>
            /// Shows the name of the data context.
            /// </summary>
            public static object Build_16(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }
        }
    }
}
