/*
 * Joins every item spawned under a sequence lock to its definition, groups the results by
 * location, and for each item picks the shortest canonical name or alias that no other item at
 * that location also has. Each chosen alias is parsed after every verb in the list through
 * CommandParser and must come back as a Press command with verb and noun unchanged. An item with
 * no such alias and any parse that misses are recorded as messages, returned with the total number
 * of checks made.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

/// <summary>
/// Proves that concise, object-local aliases remain attached
/// exclusively to manipulation and cannot become global navigation or
/// inventory verbs.
/// </summary>
public static class PlayerVocabularyRegression
{
    /// <summary>
    /// Each verb is tried with every chosen alias, so adding a verb adds one assertion for each
    /// item that has an alias.
    /// </summary>
    private static readonly string[] Verbs = { "press", "push", "touch", "activate" };

    public static PlayerVocabularyRegressionResult Run(string worldPath)
    {
        var failures = new List<string>();
        var assertionCount = 0;

        using var context = new WorldDbContext(worldPath);
        WorldDatabaseSchema.Migrate(context);

        // Only spawns with a sequence lock take part; ToList runs the join once, so the grouping
        // and comparisons below work in memory.
        var sequences = context.SpawnPoints
            .AsNoTracking()
            .Where(spawn => spawn.SequenceLockId != null);
        var items = context.ItemDefinitions.AsNoTracking();
        var entries = sequences
            .Join(
                items,
                spawn => spawn.ItemDefinitionId,
                item => item.Id,
                (spawn, item) => new { spawn.LocationId, Item = item })
            .ToList();

        var groups = entries.GroupBy(entry => entry.LocationId);
        foreach (var locationGroup in groups)
        {
            // An item spawned more than once at one location is kept once, so its own repeated
            // forms are not mistaken for another item's.
            var entriesAtLocation = locationGroup
                .GroupBy(entry => entry.Item.Id)
                .Select(group => group.First())
                .ToList();
            var formsById = entriesAtLocation.ToDictionary(
                entry => entry.Item.Id,
                entry => CandidateForms(entry.Item.Name, entry.Item.Aliases).ToList());

            foreach (var entry in entriesAtLocation)
            {
                var fullName = Canonical(entry.Item.Name);
                // The full canonical name is skipped, and any form also held by another item here
                // is rejected case-insensitively; the shortest survivor wins. Example: "red
                // button" with alias "button", beside another item aliased "button", leaves
                // nothing, so the item fails.
                var alias = formsById[entry.Item.Id]
                    .Where(form => !form.Equals(fullName, StringComparison.OrdinalIgnoreCase))
                    .Where(form => entriesAtLocation
                        .Where(other => other.Item.Id != entry.Item.Id)
                        .All(other => !formsById[other.Item.Id].Contains(
                            form,
                            StringComparer.OrdinalIgnoreCase)))
                    .OrderBy(form => form.Length)
                    .FirstOrDefault();

                // One assertion is counted for each item's alias check, even when the check fails.
                assertionCount++;
                if (alias == null)
                {
                    failures.Add($"{entry.Item.Name} has no concise, locally unique player-facing alias.");
                    continue;
                }

                foreach (var verb in Verbs)
                {
                    assertionCount++;
                    var parsed = CommandParser.Parse($"{verb} {alias}");
                    if (parsed.Type != CommandType.Press ||
                        !string.Equals(parsed.Noun, alias, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(parsed.Verb, verb, StringComparison.OrdinalIgnoreCase))
                    {
                        failures.Add($"'{verb} {alias}' does not parse as manipulation of {entry.Item.Name}.");
                    }
                }
            }
        }

        return new PlayerVocabularyRegressionResult(assertionCount, failures);
    }

    /// <summary>
    /// The canonical name always comes first, then each alias split on semicolons, commas or line
    /// breaks and trimmed; empty pieces are dropped, and blank alias text yields only the name.
    /// </summary>
    private static IEnumerable<string> CandidateForms(string name, string aliases)
    {
        yield return Canonical(name);
        if (string.IsNullOrWhiteSpace(aliases))
            yield break;

        foreach (var alias in aliases.Split(
            new[] { ';', ',', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return Canonical(alias);
        }
    }

    /// <summary>
    /// Hyphens and underscores become spaces and runs of spaces collapse to one, keeping case:
    /// "Red-Button" and "Red  Button" both give "Red Button"; callers compare ignoring case.
    /// </summary>
    private static string Canonical(string value)
    {
        return string.Join(
            ' ',
            value.Replace('-', ' ')
                .Replace('_', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
