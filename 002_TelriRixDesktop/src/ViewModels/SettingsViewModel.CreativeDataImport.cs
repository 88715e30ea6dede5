/*
 * Imports a user-chosen JSON backup of creative data through the backup service and reports
 * progress through CreativeDataImportStatus. The command checks its prerequisites, builds the
 * import options, asks for a file, reads it as UTF-8 text, resolves the user, runs the import,
 * then calls LoadAsync and raises CreativeDataImported. IsCreativeDataImporting acts as a busy
 * flag for the whole run. Success ends in a count summary. Failures are logged and turned into a
 * status message and an error toast.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TelriRix.Desktop.Services;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The generated command passes the window's TopLevel as its parameter, and the file picker
    /// comes from that TopLevel's StorageProvider.
    /// </summary>
    [RelayCommand]
    public async Task ImportCreativeDataAsync(TopLevel? topLevel)
    {
        // This returns without changing the status. The IsCreativeDataImporting check stops a
        // second click from starting an overlapping import.
        if (topLevel is null ||
            _creativeDataBackupService is null ||
            IsCreativeDataImporting)
        {
            return;
        }

        // The flag is set before the first await, so a second call sees it at once. The finally
        // block clears it on every path, including the early returns inside the try.
        IsCreativeDataImporting = true;
        CreativeDataImportStatus = "Waiting for import file...";

        try
        {
            var importOptions = BuildImportCreativeDataOptions();
            // The options are checked before the picker opens, so the user is not asked for a file
            // that would import nothing.
            if (!importOptions.HasAnySelection)
            {
                CreativeDataImportStatus = "Select at least one data type to import.";
                return;
            }

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Creative Data",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("JSON File")
                    {
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"]
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = ["*"]
                    }
                ]
            });

            // An empty list means the picker was dismissed.
            if (files.Count == 0)
            {
                CreativeDataImportStatus = "Import cancelled.";
                return;
            }

            CreativeDataImportStatus = "Importing creative data...";

            // Only the first file is read, since the picker allows a single selection.
            await using var stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var json = await reader.ReadToEndAsync();
            var userId = await GetRequiredUserIdAsync();
            var result = await _creativeDataBackupService.ImportAsync(userId, json, importOptions);
            // LoadAsync runs before CreativeDataImported is raised, so subscribers are notified
            // only after it completes. An exception here still lands in the catch, even though
            // ImportAsync has already returned.
            await LoadAsync();
            CreativeDataImported?.Invoke(this, EventArgs.Empty);

            // The warning suffix is added only when there is at least one warning. With zero
            // warnings the status ends right after the media asset count.
            var warningSummary = result.Warnings.Count > 0
                ? $" {result.Warnings.Count} warning{Plural(result.Warnings.Count)}."
                : string.Empty;
            CreativeDataImportStatus =
                $"Imported {result.SongsAdded} song{Plural(result.SongsAdded)} and {result.ThemesAdded} theme{Plural(result.ThemesAdded)}. " +
                $"Skipped {result.SongsSkipped} song{Plural(result.SongsSkipped)} and {result.ThemesSkipped} theme{Plural(result.ThemesSkipped)}. " +
                $"Restored {result.MediaAssetsRestored} media asset{Plural(result.MediaAssetsRestored)}.{warningSummary}";
            _toastService?.ShowSuccess("Creative data imported.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import creative data");
            // An InvalidOperationException message is shown to the user word for word. Any other
            // exception gets generic text, and every exception is logged.
            CreativeDataImportStatus = ex is InvalidOperationException
                ? ex.Message
                : "Import failed. Please verify the JSON file and try again.";
            _toastService?.ShowError("Creative data import failed.");
        }
        finally
        {
            IsCreativeDataImporting = false;
        }
    }
}
