/*
 * Checks that each account keeps its own user data on the shared host. A settings change saved in
 * one window is applied at once and read back by a second window. A built-in stage theme is
 * duplicated, recoloured and assigned to verses, and it styles a verse on a separate stage window.
 * A creative-data export of one account's theme and song is imported into another account whose
 * library is empty. Each test signs in a new account and logs out in a finally block, so a failure
 * still leaves the host signed out.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using TelriRix.Desktop.Views;
using TelriRix.Domain.Entities;
using static TelriRix.Tests.Desktop.DesktopProgramHost;

namespace TelriRix.Tests.Desktop;

/// <summary>Settings, stage themes and the creative-data backup, each signed in as a new account.</summary>
public class SettingsTests
{
    /// <summary>
    /// Shorthand for the host's root provider.
    /// </summary>
    private static IServiceProvider Services => DesktopProgramHost.Services;

    [AvaloniaFact]
    public async Task A_settings_change_is_saved_applied_and_found_again_by_the_next_window()
    {
        await DesktopProgramHost.SignInNewAccountAsync();
        try
        {
            var (window, vm) = await OpenWindowAsync();
            // Four settings are changed, then saved and applied together by one command.
            vm.Settings.AutoSendToStage = true;
            vm.Settings.QuoteDefaultTitle = "Sunday service";
            vm.Settings.EmptyStageBackgroundMode = "Color";
            vm.Settings.EmptyStageBackgroundColorHex = "#123456";

            await vm.SaveAndApplySettingsCommand.ExecuteAsync(null);

            Assert.True(vm.AutoSendToStage);
            // In Color mode, the empty-stage colour becomes the canvas's primary background
            // colour.
            Assert.Equal("#123456", vm.CurrentStageCanvasState.BaseBackgroundPrimaryHex);
            DesktopProgramHost.Close(window);

            // A second window for the same signed-in account must read back the saved values.
            var (next, nextVm) = await OpenWindowAsync();
            Assert.True(nextVm.AutoSendToStage);
            Assert.Equal("Sunday service", nextVm.Settings.QuoteDefaultTitle);
            Assert.Equal("Color", nextVm.Settings.EmptyStageBackgroundMode);
            Assert.Equal("#123456", nextVm.Settings.EmptyStageBackgroundColorHex);
            DesktopProgramHost.Close(next);
        }
        finally
        {
            await Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }
    }

    [AvaloniaFact]
    public async Task A_theme_duplicated_in_the_editor_edited_and_assigned_to_verses_styles_the_stage()
    {
        await DesktopProgramHost.SignInNewAccountAsync();
        try
        {
            var (window, vm) = await OpenWindowAsync();
            var settings = vm.Settings;
            await vm.OpenThemeEditorCommand.ExecuteAsync(null);
            Assert.True(settings.IsThemeEditorOpen);

            // Duplicating the first built-in preset selects the copy, which must not be marked
            // built-in.
            await settings.DuplicateThemeCommand.ExecuteAsync(settings.BuiltInThemePresets.First());
            var copy = Assert.IsType<StageThemePresetDto>(settings.SelectedThemePreset);
            Assert.False(copy.IsBuiltIn);
            settings.ThemeDraftMainTextColorHex = "#FF8800";
            // Saving the draft also closes the editor.
            await settings.SaveThemeDraftCommand.ExecuteAsync(null);
            Assert.False(settings.IsThemeEditorOpen);
            // The copy is taken by id from the saved presets list rather than from the selection,
            // and assigned to verses.
            settings.AssignThemeToVerseCommand.Execute(settings.ThemePresets.Single(p => p.Id == copy.Id));

            // The stage window has its own StageViewModel, and the test waits until its canvas
            // takes on the new colour.
            var stage = new StageWindow();
            stage.Show();
            var stageVm = Assert.IsType<StageViewModel>(stage.DataContext);
            vm.SendToStageCommand.Execute(new BibleVerse
            {
                Reference = "John 3:16", Text = "For God so loved the world", BookId = "JHN",
                Chapter = 3, Verse = 16, VersionId = "eng_kjv"
            });
            await UntilAsync(() => stageVm.StageCanvasState.MainTextColorHex == "#FF8800" ? stageVm : null);
            Assert.Equal("For God so loved the world", stageVm.StageCanvasState.Text);
            stage.Close();
            DesktopProgramHost.Close(window);
        }
        finally
        {
            await Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }
    }

    [Fact]
    public async Task An_export_imported_by_an_account_with_an_empty_library_brings_back_its_themes_and_songs()
    {
        // The owner's id is kept because the theme, song and export calls are all made for it.
        var owner = await DesktopProgramHost.SignInNewAccountAsync();
        await Program.InitializeDesktopStorageAsync();
        // The serialised package outlives both the scope and the owner's sign-out.
        string package;
        try
        {
            await using var scope = Services.CreateAsyncScope();
            var themes = scope.ServiceProvider.GetRequiredService<IStageThemeService>();
            var builtIn = (await themes.GetPresetsAsync(owner)).First(t => t.IsBuiltIn);
            // The copy is named "Easter", which is the name the import must bring back.
            await themes.DuplicatePresetAsync(builtIn.Id, owner, "Easter");
            await scope.ServiceProvider.GetRequiredService<ISongLibraryService>().SaveAsync(owner, new SongDto
            {
                Title = "Amazing Grace", Artist = "John Newton",
                Sections = [new SongSectionDto { Label = "Verse 1", Lines = ["Amazing grace, how sweet the sound"] }]
            });
            var export = await scope.ServiceProvider.GetRequiredService<ICreativeDataBackupService>()
                .ExportAsync(owner, new CreativeDataBackupOptions());
            package = CreativeDataBackupService.SerializePackage(export.Package);
        }
        finally
        {
            // The owner signs out before the second account signs in.
            await Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }

        var other = await DesktopProgramHost.SignInNewAccountAsync();
        try
        {
            await using var scope = Services.CreateAsyncScope();
            var songs = scope.ServiceProvider.GetRequiredService<ISongLibraryService>();
            var themes = scope.ServiceProvider.GetRequiredService<IStageThemeService>();
            // The receiving account must start with no songs and only built-in themes, so anything
            // found afterwards came from the import.
            Assert.Empty(await songs.GetLibraryAsync(other));
            Assert.DoesNotContain(await themes.GetPresetsAsync(other), t => !t.IsBuiltIn);

            var result = await scope.ServiceProvider.GetRequiredService<ICreativeDataBackupService>()
                .ImportAsync(other, package, new CreativeDataBackupOptions());

            // The import must report exactly one song and one theme added.
            Assert.Equal((1, 1), (result.SongsAdded, result.ThemesAdded));
            var song = Assert.Single(await songs.GetLibraryAsync(other));
            Assert.Equal(("Amazing Grace", "Amazing grace, how sweet the sound"), (song.Title, song.Sections[0].Lines[0]));
            // Exactly one theme that is not built-in must exist, and it keeps its name.
            Assert.Equal("Easter", Assert.Single(await themes.GetPresetsAsync(other), t => !t.IsBuiltIn).Name);
        }
        finally
        {
            await Services.GetRequiredService<IAuthGuardService>().ForceLogoutAsync();
        }
    }
}
