using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the item template for theme presets: a scaled-down live stage preview on the left and
    /// the preset name with a media badge on the right. Each element binds to the item it is shown
    /// for.
    /// </summary>
    private IDataTemplate CreateThemePresetItemTemplate()
    {
        // The lambda ignores both the item and the name scope. The bindings below pick up the item
        // through the DataContext that the hosting list assigns to each generated control.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("136,*"),
                ColumnSpacing = 12
            };

            // The fixed 136×76 frame sets column 0 to the same width. Its 1px border leaves about
            // 134×74 inside, and ClipToBounds keeps the scaled preview from drawing outside the
            // frame.
            var previewBorder = new Border
            {
                Width = 136,
                Height = 76,

                CornerRadius = new Avalonia.CornerRadius(4),
                BorderThickness = new Avalonia.Thickness(1),

                ClipToBounds = true
            };

            // DynamicResourceExtension, unlike a one-time lookup, makes the brush follow resource
            // changes, such as switching the app theme while the list is open.
            previewBorder.Bind(
                Border.BorderBrushProperty,
                new DynamicResourceExtension("BorderDefaultBrush"));

            Grid.SetColumn(previewBorder, 0);

            // The canvas is laid out at full 480×270 so its content keeps its real proportions,
            // and the Viewbox then shrinks it. Hit testing is off so clicks fall through to the
            // list item and it still gets selected.
            var stageCanvas = new StageCanvas
            {
                Width = 480,
                Height = 270,
                IsHitTestVisible = false
            };

            // A binding without a path passes the whole preset item to the converter. The "verse"
            // parameter is handed to the converter, which turns the item into the canvas state. If
            // the resource is missing or is not an IValueConverter, the binding runs with no
            // converter.
            stageCanvas.Bind(
                StageCanvas.StateProperty,
                new Binding
                {
                    Converter = this.FindResource("ThemePresetPreviewStateConverter") as IValueConverter,
                    ConverterParameter = "verse"
                });

            // Uniform stretch uses the smaller of the two ratios: min(134/480, 74/270) ≈ 0.274.
            // That renders the canvas at about 131.5×74, so a thin gap stays at the sides instead
            // of distorting the image.
            previewBorder.Child = new Viewbox
            {
                Stretch = Avalonia.Media.Stretch.Uniform,
                Child = stageCanvas
            };

            grid.Children.Add(previewBorder);

            var infoPanel = new StackPanel
            {
                Spacing = 3,

                VerticalAlignment =
                    Avalonia.Layout.VerticalAlignment.Center
            };

            Grid.SetColumn(infoPanel, 1);

            var nameText = new TextBlock();

            nameText.Bind(
                TextBlock.TextProperty,
                new Binding("Name"));

            infoPanel.Children.Add(nameText);

            // A corner radius of 999 is larger than half of any badge height, so the corners
            // become full semicircles and the badge takes a pill shape.
            var badgeBorder = new Border
            {
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(999),

                Padding = new Avalonia.Thickness(6, 1, 6, 1),

                HorizontalAlignment =
                    Avalonia.Layout.HorizontalAlignment.Left
            };

            badgeBorder.Bind(
                Border.BackgroundProperty,
                new DynamicResourceExtension("BorderSubtleBrush"));

            badgeBorder.Bind(
                Border.BorderBrushProperty,
                new DynamicResourceExtension("BorderEmphasisBrush"));

            // The same converter drives both whether the badge shows and what it says, told apart
            // only by the "visible" and "label" parameters. Both bindings take the whole item as
            // input.
            badgeBorder.Bind(
                IsVisibleProperty,
                new Binding
                {
                    Converter = this.FindResource("ThemePresetMediaBadgeConverter") as IValueConverter,
                    ConverterParameter = "visible"
                });

            var badgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                LetterSpacing = 0.3
            };

            badgeText.Bind(
                TextBlock.TextProperty,
                new Binding
                {
                    Converter = this.FindResource("ThemePresetMediaBadgeConverter") as IValueConverter,
                    ConverterParameter = "label"
                });

            badgeText.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension("TextSoftBrush"));

            badgeBorder.Child = badgeText;

            infoPanel.Children.Add(badgeBorder);

            grid.Children.Add(infoPanel);

            return grid;
        });
    }

    /// <summary>
    /// A one-line template that shows only the bound Name, vertically centred. It suits compact
    /// places where the large preview template would not fit.
    /// </summary>
    private IDataTemplate CreateThemePresetNameTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var nameText = new TextBlock
            {
                VerticalAlignment =
                    Avalonia.Layout.VerticalAlignment.Center
            };

            nameText.Bind(
                TextBlock.TextProperty,
                new Binding("Name"));

            return nameText;
        });
    }

    private void ThemePresetButton_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // Closing any window that is already open keeps at most one editor open, so each click
        // replaces it with a fresh instance.
        _themeEditorWindow?.Close();

        _themeEditorWindow = new ThemeEditorWindow(
            _themeSettingsService);

        // Clearing the field when the window closes stops the next click from calling Close on a
        // window that is already gone.
        _themeEditorWindow.Closed += (_, _) =>
        {
            _themeEditorWindow = null;
        };

        _themeEditorWindow.Show();
        _themeEditorWindow.Activate();
    }

    /// <summary>
    /// An event handler, so it has to be async void to await the picker and the folder load.
    /// </summary>
    private async void OpenFolder_Click(
        object? sender,
        RoutedEventArgs e)
    {
        var folders =
            await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "選擇影片資料夾"
                });

        // The picker returns an empty list when the user cancels, and in that case nothing is
        // loaded.
        if (folders.Count == 0)
        {
            return;
        }

        // Only the first folder is used even if the platform returns several. LocalPath turns the
        // picker's URI into a plain file system path for the view model.
        var selectedFolder = folders[0];

        await _vm.LoadFolderAsync(
            selectedFolder.Path.LocalPath);
    }

    /// <summary>
    /// Same single-instance pattern as the theme editor: close the old window, create a new one
    /// with the database path, and clear the field on Closed.
    /// </summary>
    private void ApiSettingsButton_Click(
        object? sender,
        RoutedEventArgs e)
    {
        _apiSettingsWindow?.Close();

        _apiSettingsWindow = new ApiSettingsWindow(_databasePath);

        _apiSettingsWindow.Closed += (_, _) =>
        {
            _apiSettingsWindow = null;
        };

        _apiSettingsWindow.Show();
        _apiSettingsWindow.Activate();
    }

    private void RemoteControlButton_Click(
        object? sender,
        RoutedEventArgs e)
    {
        _remoteControlWindow?.Close();

        _remoteControlWindow = new RemoteControlWindow(
            _databasePath);

        _remoteControlWindow.Closed += (_, _) =>
        {
            _remoteControlWindow = null;
        };

        _remoteControlWindow.Show();
        _remoteControlWindow.Activate();
    }

    private async void ManualButton_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // The flag picks which guide to show. When broadcast detection is on, only the short list
        // of keyword commands appears; otherwise the full guide appears. Raw string literals strip
        // the indentation that matches the closing quotes, but keep the blank first line.
        string manual =
            _vm.BroadcastDetectionEnabled
                ? """

    關鍵字直播快速指令

    * /on

      開啟自動偵測。

    * /off

      關閉自動偵測。

    * /key 名稱, 別名, 別名

      新增關鍵字。

    * /del 關鍵字

      刪除關鍵字。

    * /keywords

      顯示目前全部關鍵字。

    * /status

      顯示目前狀態。

    ============================
    """
                : """

    關鍵字直播快速指令

    * /ld 章節

      載入指定章節資料並開啟自動偵測。

    * /ln 下一章節

      載入指定章節資料並開啟自動偵測。

    * /on

      開啟自動偵測。

    * /off

      關閉自動偵測。

    * /spm email@gmail.com

      設定 Speechmatics email。

    * /spp password

      設定 Speechmatics password。

    * /status

      顯示目前狀態。

    ============================

    SpeechMatics esl_client.py 測試程式指令

    $ python esl_client.py --auto --refresh-token --output 期別_0000_章節.txt

    ============================

    分隔章節

    $ ender split --period 328 input.txt --zh-so --tw --plain

    ============================

    後製自動上包指令

    $ ender upload --pass 密碼

    $ ender upload --pass 密碼 --check

    $ ender upload --pass 密碼 --yes

    ============================

    單獨測試分段與打包

    $ ender split file.txt

    $ ender upload file.公告表.txt --check

    $ ender mail file.公告表.txt

    ============================

    公告表編號

    188000

    公告表支援數字、文字加數字

    例如：A01、B22、TEST-108A

    ============================

    兩種原稿檔案格式

    第一種：無章節

    既 有 生 命 如 何 喜 歡 神 的 帶 領

    第二種：有章節

    第087章-再做一回自己

    既 有 生 命 如 何 喜 歡 神 的 帶 領

    有章節的檔名會特別處理。

    例如：

    第087章-再做一回自己.txt

    會轉成：

    再做一回自己.txt

    無章節則維持原檔名。
    """;

        await ShowManualWindowAsync(manual);
    }

    /// <summary>
    /// Builds a plain modal window in code around the given text, with no XAML of its own.
    /// </summary>
    private async Task ShowManualWindowAsync(string text)
    {
        var window = new Window
        {
            Title = "TelriRix 教學說明",

            Width = 600,
            Height = 1000,

            MinWidth = 520,
            MinHeight = 640,

            WindowStartupLocation =
                WindowStartupLocation.CenterOwner
        };

        // Trim removes the blank leading line and the trailing whitespace that the raw literals
        // bring with them. The font list is a fallback chain, and the first installed font is
        // used.
        var textBox = new TextBox
        {
            Text = text.Trim(),

            IsReadOnly = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,

            FontFamily =
                "DM Mono, Cascadia Mono, Consolas, Menlo, Microsoft JhengHei, monospace",

            FontSize = 12,

            Padding = new Avalonia.Thickness(10),

            AcceptsReturn = true,
            AcceptsTab = false
        };

        var okButton = new Button
        {
            Content = "關閉",

            Width = 90,
            Height = 30,

            Padding = new Avalonia.Thickness(0),

            HorizontalContentAlignment =
                Avalonia.Layout.HorizontalAlignment.Center,

            VerticalContentAlignment =
                Avalonia.Layout.VerticalAlignment.Center,

            HorizontalAlignment =
                Avalonia.Layout.HorizontalAlignment.Right
        };

        okButton.Click += (_, _) =>
        {
            window.Close();
        };

        // The "*" row gives the text box all the remaining height, while "Auto" sizes the second
        // row to the button's 30px.
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(12)
        };

        panel.Children.Add(textBox);

        Grid.SetRow(okButton, 1);

        panel.Children.Add(okButton);

        window.Content = panel;

        // For a control that is itself a Window, GetTopLevel normally returns that window. The
        // cast guards against a different kind of top level.
        var owner = TopLevel.GetTopLevel(this) as Window;

        if (owner != null)
        {
            // With an owner, ShowDialog blocks input to the main window, centres the window on it,
            // and completes only when the window closes.
            await window.ShowDialog(owner);
        }
        else
        {
            // Without an owner, the window opens modeless and the method returns at once, so
            // CenterOwner has nothing to centre on.
            window.Show();
        }
    }
}
