/*
 * Builds an ordered list of encounter portrait paths from a creature's primary path plus a
 * newline-separated string of alternates, dropping blanks and case-insensitive duplicates, then
 * picks one by spawn ordinal or attack position. SerializeAlternates produces the newline-joined
 * form that GetPaths splits back apart. GetPositionForGroupMember maps a group member's index to a
 * position, and GetPathForPosition turns a position into a path.
 */
namespace Bratano.Core.Models;

public static class CreaturePortraitSet
{
    public static IReadOnlyList<string> GetPaths(MonsterDefinition definition)
        => GetPaths(definition.EncounterPortraitPath, definition.AlternateEncounterPortraitPaths);

    public static IReadOnlyList<string> GetPaths(string? primaryPath, string? alternatePaths)
    {
        var paths = new List<string>();
        AddIfNew(paths, primaryPath);

        // Splitting on both CR and LF handles either line-ending style; the empty piece between a
        // CR and an LF is dropped by RemoveEmptyEntries.
        foreach (var path in (alternatePaths ?? string.Empty)
                     .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            AddIfNew(paths, path);
        }

        return paths;
    }

    public static string SerializeAlternates(IEnumerable<string> paths)
        => string.Join(
            Environment.NewLine,
            paths.Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));

    public static string? GetPathForOrdinal(MonsterDefinition definition, int ordinal)
    {
        var paths = GetPaths(definition);
        if (paths.Count == 0)
        {
            return null;
        }

        // Ordinals are 1-based and wrap around the list: with three paths, ordinal 4 gives index
        // (4-1)%3 = 0, and an ordinal of 0 or below is treated as 1.
        return paths[(Math.Max(1, ordinal) - 1) % paths.Count];
    }

    public static string? GetPathForPosition(MonsterDefinition definition, CreatureAttackPosition position)
    {
        var paths = GetPaths(definition);
        if (paths.Count == 0)
        {
            return null;
        }

        var preferredIndex = position switch
        {
            CreatureAttackPosition.Left => 0,
            CreatureAttackPosition.Front => 1,
            CreatureAttackPosition.Right => 2,
            _ => 0
        };

        // The preferred index is clamped to the last path: with two paths, Right (2) uses index 1,
        // and with one path every position uses it.
        return paths[Math.Min(preferredIndex, paths.Count - 1)];
    }

    /// <summary>
    /// A group of one is Front, two members are Left then Right, and larger groups cycle Left,
    /// Front, Right by index, so index 4 in a group of five is Front.
    /// </summary>
    public static CreatureAttackPosition GetPositionForGroupMember(int index, int groupSize)
        => groupSize <= 1
            ? CreatureAttackPosition.Front
            : groupSize == 2
                ? index == 0 ? CreatureAttackPosition.Left : CreatureAttackPosition.Right
                : (index % 3) switch
                {
                    0 => CreatureAttackPosition.Left,
                    1 => CreatureAttackPosition.Front,
                    _ => CreatureAttackPosition.Right
                };

    private static void AddIfNew(ICollection<string> paths, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var trimmed = path.Trim();
        // The duplicate check is a linear, case-insensitive scan, so the first spelling seen is
        // kept and first-appearance order is preserved.
        if (!paths.Any(existing => string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            paths.Add(trimmed);
        }
    }
}
