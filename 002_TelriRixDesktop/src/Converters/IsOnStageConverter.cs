using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TelriRix.Desktop.Converters;

/// <summary>
/// Determines whether a grouping item belongs to a verse that is currently on stage.
/// Accepts [VerseId, StageVerseId, ParentItemType].
/// </summary>
public class IsOnStageConverter : IMultiValueConverter
{
    public static readonly IsOnStageConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType,
        object? parameter, CultureInfo culture)
    {
        // Fewer than three bound values can occur while bindings are still resolving; treat that
        // as not on stage.
        if (values.Count < 3) return false;
        var itemId = values[0] as string;
        var stageId = values[1] as string;
        var parentType = values[2] as string;
        // Only verse items match, and an empty item id never matches even when the stage id is
        // also empty.
        return parentType == "verse" && !string.IsNullOrEmpty(itemId)
            && string.Equals(itemId, stageId, StringComparison.OrdinalIgnoreCase);
    }
}
