namespace ValteBex.Trains;

/// <summary>
/// Centralised rail asset naming helpers.
/// </summary>
public static class RailAssetNamingService
{
    /// <summary>
    /// Appends the lowest number, starting at 1, that no existing name
    /// already uses (compared case-insensitively).
    /// Example: "Passenger Coach #1", "Passenger Coach #2", etc.
    /// </summary>
    public static string CreateNumberedName(string baseName, IEnumerable<string> existingNames)
    {
        // Blank or null base names become "Unnamed"; others are trimmed before numbering.
        var cleanedBaseName = string.IsNullOrWhiteSpace(baseName) ? "Unnamed" : baseName.Trim();
        var existing = existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Always ends, since the set is finite and some number is free; with "Coach #1" and "Coach
        // #3" taken this returns "Coach #2".
        for (var i = 1; ; i++)
        {
            var candidate = $"{cleanedBaseName} #{i}";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Alternative numbering mode that never reuses gaps: the number follows
    /// the highest trailing number in use or the count of existing names,
    /// whichever is larger.
    /// Example: if #1 and #3 exist, this returns #4.
    /// </summary>
    public static string CreateSequentialNumberedName(string baseName, IEnumerable<string> existingNames)
    {
        var cleanedBaseName = string.IsNullOrWhiteSpace(baseName) ? "Unnamed" : baseName.Trim();
        var existing = existingNames.ToList();
        var highestUsed = existing
            .Select(GetTrailingNumber)
            .DefaultIfEmpty(0)
            .Max();

        // The count guards against names with no parsable number; with three unnumbered names and
        // highest 0 this gives #4.
        var next = Math.Max(highestUsed, existing.Count) + 1;
        return $"{cleanedBaseName} #{next}";
    }

    /// <summary>
    /// Pulls the trailing numeric value out of names like "Passenger Coach #12".
    /// </summary>
    private static int GetTrailingNumber(string name)
    {
        var markerIndex = name.LastIndexOf('#');
        // A name without '#' or ending in '#' yields 0; negative or unparsable numbers also yield
        // 0.
        if (markerIndex < 0 || markerIndex == name.Length - 1)
            return 0;

        return int.TryParse(name[(markerIndex + 1)..].Trim(), out var value)
            ? Math.Max(0, value)
            : 0;
    }

    /// <summary>
    /// Safety helper for manual renaming so assets cannot end up with the same
    /// visible name as another asset in the same owner collection.
    /// </summary>
    public static string EnsureUniqueName(string requestedName, IEnumerable<string> otherNames)
    {
        var cleanedName = string.IsNullOrWhiteSpace(requestedName) ? "Unnamed" : requestedName.Trim();
        var existing = otherNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The trimmed name is returned as is when free, so names are numbered only on a
        // case-insensitive clash; "coach" against "Coach" becomes "coach #1".
        if (!existing.Contains(cleanedName))
            return cleanedName;

        return CreateNumberedName(cleanedName, existing);
    }
}
