/*
 * Works out what the player can refer to at the current location (objects, scenery, people and
 * routes), with aliases and suggested verbs, ranks those references against typed text, and moves
 * the player through exits. GetContextualReferences reads static definitions from the world
 * context and live instances and NPCs from the save context. SuggestContextualReferences rebuilds
 * that list on every call and scores each name and alias through NormalizeReference and
 * ReferenceScore. TryMove checks discovery, layout, locks and open state in that order, and
 * changes the player's location only when every check passes.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Runs several small queries scoped to the current location rather than one large one, and
    /// returns references deduplicated by name and sorted by Kind, then Name.
    /// </summary>
    public static IReadOnlyList<ContextualReference> GetContextualReferences(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player)
    {
        // References are appended as objects, scenery, people and then routes. The final GroupBy
        // keeps the first entry for each name, so an earlier kind wins a name clash. The ordinal
        // sort by Kind then puts object, person, route and scenery in that order.
        var references = new List<ContextualReference>();

        // Only items and game objects that are actually present matter for hidden
        // disambiguation. Querying the whole content bank here makes every
        // location-aware command (including look) wait for the entire world.
        var visibleInstances = GetVisibleInstances(save, player);
        // Distinct ids let a single query fetch every needed definition, even when several
        // instances share one.
        var definitionIds = visibleInstances
            .Select(instance => instance.ItemDefinitionId)
            .Distinct()
            .ToList();
        var definitionsById = world.ItemDefinitions.AsNoTracking()
            .Where(item => definitionIds.Contains(item.Id))
            .ToDictionary(item => item.Id);

        foreach (var instance in visibleInstances)
        {
            // The indexer throws KeyNotFoundException if an instance points at an id that the
            // world query did not return.
            var definition = definitionsById[instance.ItemDefinitionId];
            var verbs = new List<string> { "examine" };
            // Visible instances that are not directly at the player's location still get examine,
            // but never take.
            if (instance.LocationId == player.CurrentLocationId && definition.CanBePickedUp)
                verbs.Add("take");
            if (definition.ReadText.Length > 0)
                verbs.Add("read");
            // This runs one query per instance, checking whether a container definition shares the
            // item definition's id.
            if (world.ContainerDefinitions.Any(container => container.Id == definition.Id))
                verbs.AddRange(["open", "close", "look inside"]);
            if (definition.IsLightSource)
                verbs.AddRange(["light", "extinguish"]);
            references.Add(new ContextualReference(
                definition.Name,
                "object",
                SplitReferenceAliases(definition.Aliases),
                verbs.Distinct().ToList(),
                true));
        }

        var features = world.LocationFeatures.AsNoTracking()
            .Where(item => item.LocationId == player.CurrentLocationId)
            .ToList();
        foreach (var feature in features)
        {
            // RevealVerbs is split with the same separators as aliases, and a blank value falls
            // back to examine. For example, "push;pull" becomes ["examine", "push", "pull"] once
            // examine is inserted at the front.
            var verbs = SplitReferenceAliases(string.IsNullOrWhiteSpace(feature.RevealVerbs) ? "examine" : feature.RevealVerbs).ToList();
            if (!verbs.Contains("examine", StringComparer.OrdinalIgnoreCase))
                verbs.Insert(0, "examine");
            references.Add(new ContextualReference(
                feature.Noun,
                "scenery",
                SplitReferenceAliases(feature.Aliases),
                verbs,
                true));
        }

        var npcs = save.NpcInstances.AsNoTracking()
            .Where(item => item.LocationId == player.CurrentLocationId)
            .ToList();
        // Distinct means two instances of the same NPC definition produce one reference.
        var npcIds = npcs.Select(item => item.NpcDefinitionId).Distinct().ToList();
        foreach (var npc in world.NpcDefinitions.AsNoTracking().Where(item => npcIds.Contains(item.Id)))
        {
            references.Add(new ContextualReference(
                npc.Name,
                "person",
                SplitReferenceAliases(npc.Aliases),
                ["talk", "ask", "examine"],
                true));
        }

        var exits = world.Exits.AsNoTracking()
            .Where(item => item.FromLocationId == player.CurrentLocationId)
            .ToList();
        // Destination names supply a noun for exits that have no RouteName.
        var destinationNames = world.Locations.AsNoTracking()
            .Where(item => exits.Select(exit => exit.ToLocationId).Contains(item.Id))
            .ToDictionary(item => item.Id, item => item.Name);
        var doorIds = exits.Where(exit => exit.DoorId.HasValue).Select(exit => exit.DoorId!.Value).Distinct().ToList();
        var doorsById = world.Doors.AsNoTracking().Where(door => doorIds.Contains(door.Id)).ToDictionary(door => door.Id);

        foreach (var exit in exits)
        {
            // The noun falls back from RouteName to the destination's name, then to the direction.
            // An unnamed north exit to "Cellar" gets the noun "Cellar" and still matches "north"
            // through its aliases.
            var noun = !string.IsNullOrWhiteSpace(exit.RouteName)
                ? exit.RouteName
                : destinationNames.GetValueOrDefault(exit.ToLocationId, exit.Direction);
            var aliases = SplitReferenceAliases(exit.RouteAliases).Concat([exit.Direction]);
            // The door's DisplayNoun becomes an alias, so typing the door's noun resolves to this
            // route.
            if (exit.DoorId is int doorId && doorsById.TryGetValue(doorId, out var door) &&
                !string.IsNullOrWhiteSpace(door.DisplayNoun))
            {
                aliases = aliases.Append(door.DisplayNoun);
            }
            // Routes are the only references whose availability can be false. It comes from
            // IsExitAvailable, while the other kinds are always reported as available.
            references.Add(new ContextualReference(
                noun,
                "route",
                aliases.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ["enter", "go", "examine", "open", "close", "unlock"],
                IsExitAvailable(world, save, exit)));
        }

        // One object can be present in both the world and save dictionaries (for
        // example, a location-specific content copy plus its live instance).
        return references
            .GroupBy(reference => reference.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(reference => reference.Kind)
            .ThenBy(reference => reference.Name)
            .ToList();
    }

    /// <summary>
    /// Returns at most maximum references. Each reference is scored by the best (lowest) score
    /// among its normalized name and aliases, scores of 100 are dropped, and ties are ordered by
    /// name.
    /// </summary>
    public static IReadOnlyList<ContextualReference> SuggestContextualReferences(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string typedText,
        int maximum = 5)
    {
        var normalized = NormalizeReference(typedText);
        // Text that normalizes to nothing, such as "the", returns an empty list before any
        // database work.
        if (normalized.Length == 0) return [];

        return GetContextualReferences(world, save, player)
            .Select(reference => new
            {
                Reference = reference,
                Score = new[] { reference.Name }.Concat(reference.Aliases)
                    .Select(NormalizeReference)
                    .Min(candidate => ReferenceScore(candidate, normalized))
            })
            .Where(item => item.Score < 100)
            .OrderBy(item => item.Score)
            .ThenBy(item => item.Reference.Name)
            .Take(maximum)
            .Select(item => item.Reference)
            .ToList();
    }

    /// <summary>A small ranking rule for ordinary word edits—not a trigram/vector
    /// nearest-neighbour search. Empty strings and unrelated spellings are no
    /// more similar than the maximum score (100).</summary>
    private static int ReferenceScore(string candidate, string typed)
    {
        // Scores run from 0 for an exact match, through 1 for a trailing word, to 2 plus the edit
        // distance for a likely typo. Anything else scores 100, which the caller discards.
        if (candidate.Equals(typed, StringComparison.OrdinalIgnoreCase)) return 0;
        // For example, candidate "brass lamp" with typed "lamp" scores 1, and the rule also works
        // in the reverse direction.
        if (candidate.EndsWith(" " + typed, StringComparison.OrdinalIgnoreCase) ||
            typed.EndsWith(" " + candidate, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var distance = StringSimilarity.LevenshteinDistance(candidate, typed);
        // If IsLikelyPlayerTypo accepts "lanp" against "lamp", the distance is 1 and the score is
        // 3, which keeps it behind exact and trailing-word matches.
        return StringSimilarity.IsLikelyPlayerTypo(candidate, typed)
            ? 2 + distance
            : 100;
    }

    /// <summary>
    /// For example, "The Brass-Lamp" becomes "brass lamp": the text is lowercased, hyphens and
    /// underscores become spaces, blank words and the articles are dropped, and the rest are joined
    /// with single spaces.
    /// </summary>
    private static string NormalizeReference(string value) => string
        .Join(' ',
            value.ToLowerInvariant().Replace('-', ' ').Replace('_', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(word => word is not ("the" or "a" or "an")));

    /// <summary>
    /// A null value yields an empty list. Semicolons, commas and line breaks all separate entries,
    /// and each entry is trimmed.
    /// </summary>
    private static IReadOnlyList<string> SplitReferenceAliases(string value) => (value ?? string.Empty)
        .Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Single throws when no location, or more than one, matches the player's current id.
    /// </summary>
    public static Location GetCurrentLocation(WorldDbContext world, PlayerState player)
        => world.Locations.Single(l => l.Id == player.CurrentLocationId);

    public static (MoveResult Result, string DoorNoun) TryMove(WorldDbContext world, SaveDbContext save, PlayerState player, string direction,
        bool allowNamedRoute = false)
    {
        // SingleOrDefault throws if two exits share the same origin and direction.
        var exit = world.Exits.SingleOrDefault(e => e.FromLocationId == player.CurrentLocationId && e.Direction == direction);
        if (exit == null)
            return (MoveResult.NoExit, "door");
        // Undiscovered, layout-disabled and disallowed named routes all report NoExit, exactly as
        // a missing exit does.
        if (exit.IsNamedRoute && !allowNamedRoute)
            return (MoveResult.NoExit, "door");

        if (!IsExitDiscovered(save, exit))
            return (MoveResult.NoExit, "door");
        if (!IsExitEnabledByLayout(world, save, exit))
            return (MoveResult.NoExit, "door");

        if (exit.DoorId.HasValue)
        {
            var door = world.Doors.Single(d => d.Id == exit.DoorId);
            // The lock is checked before the open state, so a door that is both locked and closed
            // reports DoorLocked. A null DisplayNoun falls back to "door".
            if (IsDoorLocked(world, save, exit.DoorId.Value, door.StartsLocked))
                return (MoveResult.DoorLocked, door.DisplayNoun ?? "door");

            if (!IsDoorOpen(save, exit.DoorId.Value, door.StartsOpen))
                return (MoveResult.DoorClosed, door.DisplayNoun ?? "door");
        }

        // Only a successful move changes CurrentLocationId and calls SaveChanges, so every refusal
        // leaves the state untouched.
        player.CurrentLocationId = exit.ToLocationId;
        save.SaveChanges();
        return (MoveResult.Success, "door");
    }

    /// <summary>
    /// Checks if a door is locked.
    /// A door with trigger instances is locked while any of them is not satisfied.
    /// Falls back to the legacy DoorState.IsLocked boolean for doors with no instances.
    /// </summary>
    public static bool IsDoorLocked(WorldDbContext world, SaveDbContext save, int doorId, bool startsLocked = false)
    {
        var triggers = save.ItemInstances
            .Where(i => i.TriggersDoorId == doorId)
            .ToList();

        if (triggers.Count > 0)
        {
            // With triggers present, the stored lock flag and startsLocked are ignored. For
            // example, with two triggers where only one is satisfied, the door stays locked.
            return !triggers.All(trigger => IsWeightedTriggerSatisfied(world, save, trigger));
        }

        // Legacy fallback
        bool locked = save.DoorStates
            .SingleOrDefault(d => d.DoorId == doorId)?.IsLocked ?? startsLocked;
        return locked;
    }
}
