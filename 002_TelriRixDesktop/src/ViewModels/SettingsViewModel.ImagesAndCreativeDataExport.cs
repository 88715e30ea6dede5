/*
 * Provides three settings commands: two open a single-select image picker and store the chosen
 * file's local path in a bound property, and one exports creative data to a JSON file the user
 * picks. Each command needs the passed TopLevel for its storage provider and returns at once
 * without it. The export builds options, asks the backup service for a package, serializes it to
 * UTF-8 text, and reports progress and a count summary through CreativeDataExportStatus. The
 * IsCreativeDataExporting flag guards it against overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using QRCoder;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task BrowseEmptyStageBackgroundImageAsync(TopLevel? topLevel)
    {
        if (topLevel == null) return;

        // The extra All Files filter lets users pick images whose extension is not listed; only
        // the first returned file is used, since AllowMultiple is false.
        var imagePatterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp" };
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Empty-State Image",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Image Files") { Patterns = imagePatterns },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            }
        });

        if (files.Count > 0)
        {
            EmptyStageBackgroundImagePath = files[0].Path.LocalPath;
        }
    }

    [RelayCommand]
    private async Task BrowseThemeImageAsync(TopLevel? topLevel)
    {
        if (topLevel == null) return;

        var imagePatterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp" };
        // Start in the Pictures folder, falling back to the user profile when GetFolderPath yields
        // an empty string for Pictures on this platform.
        var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(picturesPath))
        {
            picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        IStorageFolder? suggestedLocation = null;
        // Only an existing folder is resolved; otherwise suggestedLocation stays null and the
        // picker picks its own start folder.
        if (!string.IsNullOrEmpty(picturesPath) && Directory.Exists(picturesPath))
        {
            suggestedLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(picturesPath);
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Image File",
            AllowMultiple = false,
            SuggestedStartLocation = suggestedLocation,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Image Files") { Patterns = imagePatterns },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            }
        });

        if (files.Count > 0)
        {
            ThemeDraftBackgroundImageUrl = files[0].Path.LocalPath;
        }
    }

    [RelayCommand]
    private async Task ExportCreativeDataAsync(TopLevel? topLevel)
    {
        // A missing backup service quietly disables export, and the busy flag stops a second click
        // from starting another run while one is still in progress.
        if (topLevel == null || _creativeDataBackupService == null || IsCreativeDataExporting)
        {
            return;
        }

        IsCreativeDataExporting = true;
        CreativeDataExportStatus = "Preparing export...";

        try
        {
            var options = BuildExportCreativeDataOptions();
            // Checked before the user id lookup and the service call, so an empty selection does
            // no work; the finally block still clears the busy flag on this early return.
            if (!options.HasAnySelection)
            {
                CreativeDataExportStatus = "Select at least one data type to export.";
                return;
            }

            var userId = await GetRequiredUserIdAsync();
            // The package is built before the save dialog opens, so a failure here reaches the
            // catch without showing a dialog, and a later cancel discards the built data.
            var exportResult = await _creativeDataBackupService.ExportAsync(userId, options);

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Creative Data",
                SuggestedFileName = $"telririx-creative-data-{DateTime.Now:yyyyMMdd-HHmm}.json",
                DefaultExtension = "json",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("JSON File")
                    {
                        Patterns = new[] { "*.json" },
                        MimeTypes = new[] { "application/json" }
                    }
                }
            });

            if (file == null)
            {
                CreativeDataExportStatus = "Export cancelled.";
                return;
            }

            // await using disposes the writer before the stream, so the writer flushes its
            // buffered text into the still-open stream.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream, Encoding.UTF8);
            await writer.WriteAsync(CreativeDataBackupService.SerializePackage(exportResult.Package));

            var summaryParts = new List<string>
            {
                $"Exported {exportResult.SongsCount} song{Plural(exportResult.SongsCount)}, {exportResult.ThemesCount} theme{Plural(exportResult.ThemesCount)}, and {exportResult.MediaAssetsCount} media asset{Plural(exportResult.MediaAssetsCount)}."
            };
            // The warning count is appended only when there are warnings; the parts are joined
            // with a single space into one status line.
            if (exportResult.Warnings.Count > 0)
            {
                summaryParts.Add($"{exportResult.Warnings.Count} warning{Plural(exportResult.Warnings.Count)}.");
            }

            CreativeDataExportStatus = string.Join(" ", summaryParts);
            _toastService?.ShowSuccess("Creative data exported.");
        }
        catch (Exception ex)
        {
            // Failures from the user id lookup, the export or the file write all land here; the
            // exception goes to the log, while the user sees a generic message.
            _logger.LogError(ex, "Failed to export creative data");
            CreativeDataExportStatus = "Export failed. Please try again.";
            _toastService?.ShowError("Creative data export failed.");
        }
        finally
        {
            // Cleared in finally so the cancel, empty-selection and failure paths all re-enable
            // the export command.
            IsCreativeDataExporting = false;
        }
    }
}
