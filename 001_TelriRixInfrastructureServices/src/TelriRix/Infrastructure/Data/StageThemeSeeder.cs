/*
 * Keeps the built-in stage theme presets in the database in step with the six definitions built in
 * code, and then repairs the theme choices saved in user settings that point at presets it
 * replaced or removed. There are two parallel paths, one for the desktop context and one for the
 * web context. Each path opens a context, matches stored built-in rows to the code definitions by
 * id and then by name, and removes, replaces or adds rows. It then rewrites each user's active
 * verse, quote and lyrics theme ids. Nothing is written until the caller's single
 * SaveChangesAsync.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Data;

/// <summary>
/// Stateless: every call builds its preset list afresh from GetBuiltInPresets, so the only state
/// shared between methods is what is passed in, the DbContext and its change tracker.
/// </summary>
public static class StageThemeSeeder
{
    /// <summary>
    /// Used both to read and to write user settings JSON; the case-insensitive flag only affects
    /// reading, so stored settings with differently cased property names still bind.
    /// </summary>
    private static readonly JsonSerializerOptions UserSettingsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fixed ids of the built-in presets; user settings store these ids, so changing one turns
    /// matching rows into name matches that get replaced and remapped, or into leftovers whose
    /// users fall back.
    /// </summary>
    private static readonly Guid ThemeIdPaperLight = Guid.Parse("d6b08b6f-f0d7-4fb8-8771-45caac05a0cb");
    private static readonly Guid ThemeIdCinematicGold = Guid.Parse("0189702c-08e7-4f6e-86a2-4959d1bbaa20");
    private static readonly Guid ThemeIdMinimalWhisper = Guid.Parse("11d866a6-3999-4362-b185-a3ba2c8a3afa");
    private static readonly Guid ThemeIdCrimsonEmber = Guid.Parse("443f74d2-d7a5-44ee-b901-8c226d7b92cc");
    private static readonly Guid ThemeIdCornerTag = Guid.Parse("7a86e0da-7d78-4cd7-9012-96ca2a299d2d");
    private static readonly Guid ThemeIdCleanOverlayFree = Guid.Parse("a8ceee58-1958-442d-a3ef-e5df47a1b444");

    /// <summary>
    /// All removals, additions, renames and settings rewrites are staged on one context and
    /// committed in this one SaveChangesAsync, so the preset table and the user theme ids are saved
    /// together.
    /// </summary>
    public static async Task SeedAsync(IDbContextFactory<DesktopDbContext> dbFactory)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await ReconcileBuiltInPresetsAsync(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Same flow as the desktop overload, but against the web context, whose user settings live in
    /// the Users table instead of SystemSettings rows.
    /// </summary>
    public static async Task SeedAsync(IDbContextFactory<TelriRixDbContext> dbFactory)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await ReconcileBuiltInPresetsAsync(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Matches each stored built-in row to a code definition by exact id, or failing that by name
    /// regardless of case. It updates the row in place, replaces it, or deletes it, records
    /// old-to-new id moves in remap, and then adds any definitions still missing.
    /// </summary>
    private static async Task ReconcileBuiltInPresetsAsync(DesktopDbContext db)
    {
        var desired = GetBuiltInPresets();
        // ToDictionary throws if two definitions share an id, and the next line throws if two
        // names differ only by case, so the built-in list must keep both unique.
        var desiredById = desired.ToDictionary(p => p.Id);
        var desiredNameToId = desired.ToDictionary(p => p.Name, p => p.Id, StringComparer.OrdinalIgnoreCase);

        // Only rows flagged IsBuiltIn are reconciled; user-made presets are never touched here.
        var existingBuiltIn = await db.StageThemePresets
            .Where(p => p.IsBuiltIn)
            .ToListAsync();

        // Old row id to canonical id, for rows deleted in favour of a canonical preset; it later
        // drives the user settings rewrite.
        var remap = new Dictionary<Guid, Guid>();
        // Canonical ids already claimed by a kept or newly added row in this pass, so that each
        // canonical preset ends up with exactly one row.
        var desiredPresence = new HashSet<Guid>();

        // Rows whose id is already canonical are sorted first, so they claim their id before any
        // name-only match can. Example: row A holds the Cinematic Gold id and row B is named
        // "cinematic gold" with another id. A is updated in place, and then B finds the target
        // present, is remapped to A's id and deleted.
        foreach (var existing in existingBuiltIn.OrderBy(p => desiredById.ContainsKey(p.Id) ? 0 : 1))
        {
            // Id match wins over name match, so a canonical row that was renamed is still kept and
            // gets its name reset.
            Guid? targetId = null;
            if (desiredById.ContainsKey(existing.Id))
            {
                targetId = existing.Id;
            }
            else if (desiredNameToId.TryGetValue(existing.Name, out var byName))
            {
                targetId = byName;
            }

            // Rows that match neither id nor name are skipped here and deleted by the leftover
            // loop below.
            if (targetId is null)
                continue;

            var target = targetId.Value;
            // A second row resolving to an already claimed canonical id is a duplicate: users
            // pointing at it are sent to the canonical id, and the row is dropped.
            if (desiredPresence.Contains(target))
            {
                remap[existing.Id] = target;
                db.StageThemePresets.Remove(existing);
                continue;
            }

            var desiredPreset = desiredById[target];
            // A name-only match cannot just be given a new id, so the old row is deleted and a
            // fresh copy of the definition is added under the canonical id; the desired list's own
            // object is never tracked.
            if (existing.Id != target)
            {
                remap[existing.Id] = target;
                db.StageThemePresets.Remove(existing);
                db.StageThemePresets.Add(ClonePreset(desiredPreset));
                desiredPresence.Add(target);
                continue;
            }

            // Canonical row kept in place: its name and settings are forced back to the code
            // definition, so edits made to a built-in preset in the database are overwritten on
            // every seed.
            desiredPresence.Add(target);
            existing.Name = desiredPreset.Name;
            // The comparison is ordinal on the serialized JSON, so any change to a definition in
            // GetBuiltInPresets, even reordering or formatting from Serialize, rewrites the stored
            // settings.
            if (!string.Equals(existing.SettingsJson, desiredPreset.SettingsJson, StringComparison.Ordinal))
            {
                existing.SettingsJson = desiredPreset.SettingsJson;
            }
        }

        // Remove leftovers that do not match either canonical id or name.
        foreach (var existing in existingBuiltIn.Where(p =>
                     !desiredById.ContainsKey(p.Id) &&
                     !desiredNameToId.ContainsKey(p.Name)))
        {
            db.StageThemePresets.Remove(existing);
        }

        // Adds each definition that no stored row claimed, for example on a fresh database where
        // existingBuiltIn is empty and all six are added.
        foreach (var preset in desired)
        {
            if (desiredPresence.Contains(preset.Id))
                continue;

            db.StageThemePresets.Add(ClonePreset(preset));
            desiredPresence.Add(preset.Id);
        }

        // SaveChanges has not run yet, and AsNoTracking reads stored rows only. So this list lacks
        // presets added above, and rows removed above are taken out using the change tracker. The
        // union below adds every canonical id so that users already pointing at one are never
        // sent to a fallback.
        var allPresetIds = await db.StageThemePresets
            .AsNoTracking()
            .Select(p => p.Id)
            .ToListAsync();
        // The set covers every preset id, user-made ones included, since the query has no
        // IsBuiltIn filter, so a user's own preset choice is treated as valid.
        var allPresetIdSet = allPresetIds.ToHashSet();
        allPresetIdSet.ExceptWith(db.ChangeTracker.Entries<StageThemePreset>()
            .Where(e => e.State == EntityState.Deleted)
            .Select(e => e.Entity.Id));
        allPresetIdSet.UnionWith(desiredById.Keys);

        // Runs before SaveChanges, so the settings rewrite is committed together with the preset
        // changes.
        await RemapDesktopThemeAssignmentsAsync(db, remap, allPresetIdSet);
    }

    /// <summary>
    /// Same reconciliation as the desktop overload, step for step, ending in the web settings
    /// rewrite; a change to one overload needs the same change in the other.
    /// </summary>
    private static async Task ReconcileBuiltInPresetsAsync(TelriRixDbContext db)
    {
        var desired = GetBuiltInPresets();
        var desiredById = desired.ToDictionary(p => p.Id);
        var desiredNameToId = desired.ToDictionary(p => p.Name, p => p.Id, StringComparer.OrdinalIgnoreCase);

        var existingBuiltIn = await db.StageThemePresets
            .Where(p => p.IsBuiltIn)
            .ToListAsync();

        var remap = new Dictionary<Guid, Guid>();
        var desiredPresence = new HashSet<Guid>();

        foreach (var existing in existingBuiltIn.OrderBy(p => desiredById.ContainsKey(p.Id) ? 0 : 1))
        {
            Guid? targetId = null;
            if (desiredById.ContainsKey(existing.Id))
            {
                targetId = existing.Id;
            }
            else if (desiredNameToId.TryGetValue(existing.Name, out var byName))
            {
                targetId = byName;
            }

            if (targetId is null)
                continue;

            var target = targetId.Value;
            if (desiredPresence.Contains(target))
            {
                remap[existing.Id] = target;
                db.StageThemePresets.Remove(existing);
                continue;
            }

            var desiredPreset = desiredById[target];
            if (existing.Id != target)
            {
                remap[existing.Id] = target;
                db.StageThemePresets.Remove(existing);
                db.StageThemePresets.Add(ClonePreset(desiredPreset));
                desiredPresence.Add(target);
                continue;
            }

            desiredPresence.Add(target);
            existing.Name = desiredPreset.Name;
            if (!string.Equals(existing.SettingsJson, desiredPreset.SettingsJson, StringComparison.Ordinal))
            {
                existing.SettingsJson = desiredPreset.SettingsJson;
            }
        }

        // Remove leftovers that do not match either canonical id or name.
        foreach (var existing in existingBuiltIn.Where(p =>
                     !desiredById.ContainsKey(p.Id) &&
                     !desiredNameToId.ContainsKey(p.Name)))
        {
            db.StageThemePresets.Remove(existing);
        }

        foreach (var preset in desired)
        {
            if (desiredPresence.Contains(preset.Id))
                continue;

            db.StageThemePresets.Add(ClonePreset(preset));
            desiredPresence.Add(preset.Id);
        }

        // Stored ids read without tracking; rows deleted above are subtracted and the canonical
        // ids added, exactly as in the desktop overload.
        var allPresetIds = await db.StageThemePresets
            .AsNoTracking()
            .Select(p => p.Id)
            .ToListAsync();
        var allPresetIdSet = allPresetIds.ToHashSet();
        allPresetIdSet.ExceptWith(db.ChangeTracker.Entries<StageThemePreset>()
            .Where(e => e.State == EntityState.Deleted)
            .Select(e => e.Entity.Id));
        allPresetIdSet.UnionWith(desiredById.Keys);

        await RemapWebThemeAssignmentsAsync(db, remap, allPresetIdSet);
    }

    /// <summary>
    /// Desktop user settings are SystemSettings rows whose key starts with "user-settings:"; each
    /// value is a UserSettingsDto JSON document.
    /// </summary>
    private static async Task RemapDesktopThemeAssignmentsAsync(
        DesktopDbContext db,
        IReadOnlyDictionary<Guid, Guid> remap,
        ISet<Guid> allPresetIds)
    {
        var settings = await db.SystemSettings
            .Where(s => s.Key.StartsWith("user-settings:"))
            .ToListAsync();

        foreach (var row in settings)
        {
            // Rows whose value fails to parse, or whose theme ids need no change, are left exactly
            // as stored.
            var parsed = TryParseUserSettings(row.Value);
            if (parsed is null || !TryRemapThemeAssignments(parsed, remap, allPresetIds))
                continue;

            // Only changed rows are re-serialized, so unaffected rows are not marked modified.
            row.Value = JsonSerializer.Serialize(parsed, UserSettingsJsonOptions);
        }
    }

    private static async Task RemapWebThemeAssignmentsAsync(
        TelriRixDbContext db,
        IReadOnlyDictionary<Guid, Guid> remap,
        ISet<Guid> allPresetIds)
    {
        // Users with blank settings are filtered in the query; they have no theme ids to repair.
        var users = await db.Users
            .Where(u => !string.IsNullOrWhiteSpace(u.SettingsJson))
            .ToListAsync();

        foreach (var user in users)
        {
            var parsed = TryParseUserSettings(user.SettingsJson);
            if (parsed is null || !TryRemapThemeAssignments(parsed, remap, allPresetIds))
                continue;

            user.SettingsJson = JsonSerializer.Serialize(parsed, UserSettingsJsonOptions);
        }
    }

    /// <summary>
    /// Returns null for blank input, for JSON that fails to deserialize (any exception is
    /// swallowed), and for the literal JSON null, so callers skip all three the same way.
    /// </summary>
    private static UserSettingsDto? TryParseUserSettings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<UserSettingsDto>(json, UserSettingsJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the three theme slots independently, each with its own fallback: verse falls back
    /// to Cinematic Gold, quote to Minimal Whisper and lyrics to Clean Overlay-Free. Returns true
    /// if any slot changed.
    /// </summary>
    private static bool TryRemapThemeAssignments(
        UserSettingsDto settings,
        IReadOnlyDictionary<Guid, Guid> remap,
        ISet<Guid> allPresetIds)
    {
        var changed = false;

        // Only a true result overwrites the slot, so an unset (null) or still valid id stays as it
        // was.
        if (TryResolveThemeId(settings.ActiveVerseThemeId, remap, allPresetIds, ThemeIdCinematicGold, out var verseThemeId))
        {
            settings.ActiveVerseThemeId = verseThemeId;
            changed = true;
        }

        if (TryResolveThemeId(settings.ActiveQuoteThemeId, remap, allPresetIds, ThemeIdMinimalWhisper, out var quoteThemeId))
        {
            settings.ActiveQuoteThemeId = quoteThemeId;
            changed = true;
        }

        if (TryResolveThemeId(settings.ActiveLyricsThemeId, remap, allPresetIds, ThemeIdCleanOverlayFree, out var lyricsThemeId))
        {
            settings.ActiveLyricsThemeId = lyricsThemeId;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Decides in order: null stays null and reports no change; an id in remap moves to its
    /// canonical id; an id that still exists stays; any other id is replaced by the fallback.
    /// Example: a verse theme pointing at a deleted leftover row is in neither remap nor
    /// allPresetIds, so it becomes the Cinematic Gold id and true is returned.
    /// </summary>
    private static bool TryResolveThemeId(
        Guid? activeThemeId,
        IReadOnlyDictionary<Guid, Guid> remap,
        ISet<Guid> allPresetIds,
        Guid fallbackId,
        out Guid? resolvedThemeId)
    {
        // The out value starts as the input so that every false return leaves the caller's value
        // unchanged.
        resolvedThemeId = activeThemeId;
        if (activeThemeId is null)
            return false;

        var current = activeThemeId.Value;
        // Remap is checked before existence because a remapped old id no longer has a row once
        // SaveChanges runs.
        if (remap.TryGetValue(current, out var mapped))
        {
            resolvedThemeId = mapped;
            return true;
        }

        if (allPresetIds.Contains(current))
            return false;

        resolvedThemeId = fallbackId;
        return true;
    }

    /// <summary>
    /// Copies only the four columns a preset has here, giving the context a new instance to track.
    /// </summary>
    private static StageThemePreset ClonePreset(StageThemePreset source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        IsBuiltIn = source.IsBuiltIn,
        SettingsJson = source.SettingsJson
    };

    /// <summary>
    /// Builds six new preset objects on every call; properties a lambda does not set keep the
    /// defaults of StageThemeDefinitionDto, and every preset then passes through CreatePreset's
    /// spacing floors and normalization.
    /// </summary>
    private static List<StageThemePreset> GetBuiltInPresets() =>
    [
        CreatePreset(ThemeIdCinematicGold, "Cinematic Gold", dto =>
        {
            dto.ContentTransition = "slide-left";
            dto.ContentAnimationDurationMs = 130;
            dto.ContentAnimationIntensity = 140;
            dto.MainStripAnimationDurationMs = 120;
            dto.MainStripAnimationIntensity = 130;

            dto.MainText.ColorHex = "#FFFFFF";
            dto.MainText.FontSize = 96;
            dto.MainText.FontWeight = 700;
            dto.MainText.StripStyle = "Gradient";
            dto.MainText.StripPrimaryHex = "#D9" + "0C0F1A";
            dto.MainText.StripSecondaryHex = "#D9" + "222638";
            dto.MainText.StripGradientDirection = "to bottom";
            dto.MainText.StripRadius = 24;
            dto.MainText.StripBorderWidth = 2;
            dto.MainText.StripBorderHex = "#66" + "FFD28A";
            dto.MainText.StripInAnimation = "slide-right";
            dto.MainText.StripLoopAnimation = "none";
            dto.MainText.ShadowEnabled = true;
            dto.MainText.ShadowColorHex = "#CC" + "000000";
            dto.MainText.ShadowBlur = 14;
            dto.MainText.ShadowDepth = 4;

            dto.ReferenceText.ColorHex = "#FFD28A";
            dto.ReferenceText.FontSize = 54;
            dto.ReferenceText.FontWeight = 600;
            dto.ReferenceText.StripStyle = "Solid";
            dto.ReferenceText.StripPrimaryHex = "#A6" + "1B1310";
            dto.ReferenceText.StripRadius = 999;
            dto.ReferenceText.StripInAnimation = "pop-in";
            dto.ReferenceText.StripLoopAnimation = "none";
            dto.ReferenceText.ShadowEnabled = true;
            dto.ReferenceText.ShadowColorHex = "#AA" + "000000";
            dto.ReferenceText.ShadowBlur = 6;
            dto.ReferenceText.ShadowDepth = 1;

            dto.Background.Mode = StageBackgroundMode.Gradient;
            dto.Background.PrimaryHex = "#0B0E17";
            dto.Background.SecondaryHex = "#1A1E2B";
            dto.Background.GradientDirection = "to bottom right";
        }),
        CreatePreset(ThemeIdCleanOverlayFree, "Clean Overlay-Free", dto =>
        {
            dto.ContentTransition = "none";
            dto.MainText.ColorHex = "#FAFAFA";
            dto.MainText.FontSize = 78;
            dto.MainText.FontWeight = 400;
            dto.MainText.Align = "left";
            dto.MainText.StripStyle = "None";
            dto.MainText.StripLoopAnimation = "none";

            dto.ReferenceText.ColorHex = "#E6E6E6";
            dto.ReferenceText.FontSize = 50;
            dto.ReferenceText.Align = "left";
            dto.ReferenceText.TextDecoration = "none";
            dto.ReferenceText.StripStyle = "None";

            dto.Background.Mode = StageBackgroundMode.ChromaGreen;
            dto.Background.PrimaryHex = "#00000000";
            dto.Background.SecondaryHex = "#00000000";
            dto.Background.OverlayEnabled = false;

            dto.Layout.Padding = 92;
            dto.Layout.PaddingTop = 92;
            dto.Layout.PaddingBottom = 92;
            dto.Layout.PaddingLeft = 92;
            dto.Layout.PaddingRight = 92;
            dto.Layout.AnchorX = "left";
        }),
        CreatePreset(ThemeIdCornerTag, "Corner Tag", dto =>
        {
            dto.ContentTransition = "slide-left";
            dto.MainText.ColorHex = "#111111";
            dto.MainText.FontSize = 70;
            dto.MainText.FontWeight = 700;
            dto.MainText.Align = "left";
            dto.MainText.StripStyle = "Solid";
            dto.MainText.StripPrimaryHex = "#FFF2CF";
            // With the radius unlinked, the four corner values below apply instead of a single
            // StripRadius, giving alternating rounded and tight corners.
            dto.MainText.StripRadiusUnlinked = true;
            dto.MainText.StripRadiusTopLeft = 28;
            dto.MainText.StripRadiusTopRight = 8;
            dto.MainText.StripRadiusBottomRight = 28;
            dto.MainText.StripRadiusBottomLeft = 8;
            dto.MainText.StripBorderWidth = 1;
            dto.MainText.StripBorderHex = "#AA8E6D3A";
            dto.MainText.StripInAnimation = "slide-right";
            dto.MainText.StripLoopAnimation = "none";

            dto.ReferenceText.ColorHex = "#2A2A2A";
            dto.ReferenceText.FontSize = 42;
            dto.ReferenceText.Align = "left";
            dto.ReferenceText.StripStyle = "None";

            dto.Background.Mode = StageBackgroundMode.Gradient;
            dto.Background.PrimaryHex = "#FFF8E1";
            dto.Background.SecondaryHex = "#FFE8B7";
            dto.Background.GradientDirection = "to right";

            dto.Layout.AnchorX = "left";
            dto.Layout.AnchorY = "top";
            dto.Layout.ReferencePosition = "above";
            dto.Layout.PaddingTop = 72;
            dto.Layout.PaddingLeft = 72;
        }),
        CreatePreset(ThemeIdCrimsonEmber, "Crimson Amber", dto =>
        {
            dto.ContentTransition = "slide-up";
            dto.ContentAnimationDurationMs = 115;
            dto.MainText.ColorHex = "#FFF8F2";
            dto.MainText.FontSize = 84;
            dto.MainText.FontWeight = 600;
            dto.MainText.StripStyle = "Gradient";
            dto.MainText.StripPrimaryHex = "#E6" + "A51E2D";
            dto.MainText.StripSecondaryHex = "#E6" + "D96B1C";
            dto.MainText.StripGradientDirection = "to right";
            dto.MainText.StripRadius = 16;
            dto.MainText.StripInAnimation = "slide-left";
            dto.MainText.StripLoopAnimation = "none";

            dto.ReferenceText.ColorHex = "#FFEAA0";
            dto.ReferenceText.FontSize = 52;
            dto.ReferenceText.StripStyle = "Gradient";
            dto.ReferenceText.StripPrimaryHex = "#CC" + "B33D12";
            dto.ReferenceText.StripSecondaryHex = "#CC" + "F2B544";
            dto.ReferenceText.StripGradientDirection = "to left";
            dto.ReferenceText.StripRadius = 12;
            dto.ReferenceText.StripLoopAnimation = "none";

            dto.Background.Mode = StageBackgroundMode.Gradient;
            dto.Background.PrimaryHex = "#351116";
            dto.Background.SecondaryHex = "#5B1A22";
            dto.Background.GradientDirection = "to bottom";
        }),
        CreatePreset(ThemeIdMinimalWhisper, "Minimal Whisper", dto =>
        {
            // Only this preset sets ContentType; the other five keep the DTO's default.
            dto.ContentType = StageThemeContentType.Quote;
            dto.ContentTransition = "crossfade";
            dto.MainText.ColorHex = "#F5F5F5";
            dto.MainText.FontSize = 72;
            dto.MainText.FontWeight = 300;
            dto.MainText.StripStyle = "None";
            dto.MainText.StripInAnimation = "none";
            dto.MainText.StripLoopAnimation = "swing";

            dto.ReferenceText.ColorHex = "#D9D9D9";
            dto.ReferenceText.FontSize = 46;
            dto.ReferenceText.FontWeight = 400;
            dto.ReferenceText.TextDecoration = "underline dashed";
            dto.ReferenceText.StripStyle = "None";

            dto.Background.Mode = StageBackgroundMode.Gradient;
            dto.Background.PrimaryHex = "#141414";
            dto.Background.SecondaryHex = "#1F1F1F";
            dto.Background.GradientDirection = "to top";

            dto.Layout.AnchorY = "bottom";
            dto.Layout.PaddingTop = 120;
            dto.Layout.PaddingBottom = 120;
        }),
        CreatePreset(ThemeIdPaperLight, "Paper Light", dto =>
        {
            dto.ContentTransition = "fade-through";
            dto.MainText.ColorHex = "#161616";
            dto.MainText.FontSize = 78;
            dto.MainText.FontWeight = 500;
            dto.MainText.StripStyle = "Solid";
            dto.MainText.StripPrimaryHex = "#DD" + "F7F2E8";
            dto.MainText.StripRadius = 8;
            dto.MainText.StripInAnimation = "none";
            dto.MainText.StripLoopAnimation = "none";
            dto.MainText.ShadowEnabled = false;

            dto.ReferenceText.ColorHex = "#4D4D4D";
            dto.ReferenceText.FontSize = 48;
            dto.ReferenceText.TextDecoration = "none";
            dto.ReferenceText.StripStyle = "None";

            dto.Background.Mode = StageBackgroundMode.Solid;
            dto.Background.PrimaryHex = "#F3EFE6";
            dto.Background.SecondaryHex = "#F3EFE6";
            dto.Background.GradientDirection = "to bottom";

            dto.Layout.Padding = 88;
            dto.Layout.PaddingTop = 88;
            dto.Layout.PaddingBottom = 88;
            dto.Layout.PaddingLeft = 100;
            dto.Layout.PaddingRight = 100;
        })
    ];

    /// <summary>
    /// Builds a preset by running the configure lambda on a fresh DTO, raising spacing to its
    /// minimums, normalizing, and serializing the result. The SettingsJson produced here is the
    /// string the reconcile pass compares ordinally.
    /// </summary>
    private static StageThemePreset CreatePreset(
        Guid id,
        string name,
        Action<StageThemeDefinitionDto> configure)
    {
        var dto = new StageThemeDefinitionDto();
        configure(dto);
        // Runs after configure, so a preset cannot set spacing below the floors; it runs before
        // Normalize, which therefore sees the raised values.
        ApplyComfortSpacing(dto);
        var normalized = StageThemeContract.Normalize(dto);

        return new StageThemePreset
        {
            Id = id,
            Name = name,
            IsBuiltIn = true,
            SettingsJson = StageThemeContract.Serialize(normalized)
        };
    }

    /// <summary>
    /// Each line raises a value to a minimum and leaves larger values alone. Example: a main text
    /// left padding of 20 becomes 30, while 40 stays 40; a main line spacing of 1.0 becomes 1.06.
    /// </summary>
    private static void ApplyComfortSpacing(StageThemeDefinitionDto dto)
    {
        dto.MainText.PaddingTop = Math.Max(dto.MainText.PaddingTop, 16);
        dto.MainText.PaddingBottom = Math.Max(dto.MainText.PaddingBottom, 16);
        dto.MainText.PaddingLeft = Math.Max(dto.MainText.PaddingLeft, 30);
        dto.MainText.PaddingRight = Math.Max(dto.MainText.PaddingRight, 30);
        dto.MainText.LineSpacing = Math.Max(dto.MainText.LineSpacing, 1.06d);

        dto.ReferenceText.PaddingTop = Math.Max(dto.ReferenceText.PaddingTop, 14);
        dto.ReferenceText.PaddingBottom = Math.Max(dto.ReferenceText.PaddingBottom, 14);
        dto.ReferenceText.PaddingLeft = Math.Max(dto.ReferenceText.PaddingLeft, 28);
        dto.ReferenceText.PaddingRight = Math.Max(dto.ReferenceText.PaddingRight, 28);
        dto.ReferenceText.LineSpacing = Math.Max(dto.ReferenceText.LineSpacing, 1.04d);

        // Layout strip padding gets its own floors, separate from the per-text padding above.
        dto.Layout.ContentStripPaddingHorizontal = Math.Max(dto.Layout.ContentStripPaddingHorizontal, 30);
        dto.Layout.ContentStripPaddingVertical = Math.Max(dto.Layout.ContentStripPaddingVertical, 18);
        dto.Layout.ReferenceStripPaddingHorizontal = Math.Max(dto.Layout.ReferenceStripPaddingHorizontal, 28);
        dto.Layout.ReferenceStripPaddingVertical = Math.Max(dto.Layout.ReferenceStripPaddingVertical, 14);
    }
}
