using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Removes one matching carried instance from inventory, placing it at the
    /// player's current location. Also clears it from any equipped weapon or
    /// armor slot. Returns the dropped item's display name on success.
    /// </summary>
    public static (DropResult Result, string? DropName, IReadOnlyList<string>? AmbiguousNames)
        TryDropItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        var carried = save.ItemInstances.Where(i => i.IsInInventory).ToList();
        var definitionIds = carried.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions.Where(d => definitionIds.Contains(d.Id)).ToDictionary(d => d.Id);
        var matches = carried
            .Where(i => MatchesName(definitions[i.ItemDefinitionId].Name, itemName,
                definitions[i.ItemDefinitionId].Aliases))
            .ToList();

        // Runs before the ambiguity check, so a typed name that equals exactly one candidate's
        // name or alias wins outright instead of prompting "which one?".
        matches = DisambiguateByExactName(matches, definitions, itemName);

        if (matches.Count == 0)
            return (DropResult.ItemNotFound, null, null);

        // Several carried instances sharing one display name are not ambiguous; the first one is
        // dropped.
        if (HasNameAmbiguity(matches, definitions, out var distinctNames))
            return (DropResult.Ambiguous, null, distinctNames!);

        var chosen = matches[0];
        var definition = definitions[chosen.ItemDefinitionId];

        // Clearing the inventory flag and setting the location together keeps the item at the spot
        // where it was dropped rather than leaving it placeless.
        chosen.IsInInventory = false;
        chosen.LocationId = player.CurrentLocationId;

        // An item that has left the inventory must not stay equipped, so each slot that points at
        // it is cleared before saving.
        if (player.EquippedWeaponItemInstanceId == chosen.Id)
            player.EquippedWeaponItemInstanceId = null;

        ClearEquippedArmor(player, chosen.Id);

        // All changes, to the instance and to the player's slots, are persisted in one call, so
        // the drop and the unequip are saved together.
        save.SaveChanges();

        return (DropResult.Success, definition.Name, null);
    }

    /// <summary>
    /// Drops every item currently carried, placing each at the player's location
    /// and clearing any equipped weapon or armor slot. Returns the display names
    /// of the dropped items.
    /// </summary>
    public static List<string> TryDropAllItems(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        // Only carried items are loaded. Definitions come from the world context, with one batched
        // query for all distinct definition ids.
        var carried = save.ItemInstances.Where(i => i.IsInInventory).ToList();
        var definitionIds = carried.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions.Where(d => definitionIds.Contains(d.Id)).ToDictionary(d => d.Id);
        var dropped = new List<string>();

        foreach (var instance in carried)
        {
            instance.IsInInventory = false;
            instance.LocationId = player.CurrentLocationId;
            // Names are collected per instance, not per definition, so two carried copies of one
            // item yield the same name twice.
            dropped.Add(definitions[instance.ItemDefinitionId].Name);
        }

        // The equipped weapon is cleared only when it was among the carried instances; an id that
        // points elsewhere is left alone.
        if (player.EquippedWeaponItemInstanceId is { } equippedId &&
            carried.Any(item => item.Id == equippedId))
        {
            player.EquippedWeaponItemInstanceId = null;
        }

        foreach (var instance in carried)
            ClearEquippedArmor(player, instance.Id);

        // When nothing was carried, nothing is saved and an empty list is returned.
        if (dropped.Count > 0)
            save.SaveChanges();

        return dropped;
    }

    /// <summary>
    /// Checks every armor slot on its own rather than stopping at the first hit, so an id held by
    /// more than one slot is cleared from all of them.
    /// </summary>
    private static void ClearEquippedArmor(PlayerState player, int itemId)
    {
        if (player.EquippedHeadArmorItemInstanceId == itemId)
            player.EquippedHeadArmorItemInstanceId = null;
        if (player.EquippedBodyArmorItemInstanceId == itemId)
            player.EquippedBodyArmorItemInstanceId = null;
        if (player.EquippedHandsArmorItemInstanceId == itemId)
            player.EquippedHandsArmorItemInstanceId = null;
        if (player.EquippedLegsArmorItemInstanceId == itemId)
            player.EquippedLegsArmorItemInstanceId = null;
        if (player.EquippedFeetArmorItemInstanceId == itemId)
            player.EquippedFeetArmorItemInstanceId = null;
    }

    /// <summary>
    /// Matches the typed noun against the item's name and then each alias, stopping at the first
    /// hit.
    /// </summary>
    private static bool MatchesName(string itemName, string noun, string? aliases = null, bool allowTypoMatch = true)
    {
        return NameFormMatches(itemName, noun, allowTypoMatch) ||
            SplitAliases(aliases).Any(alias => NameFormMatches(alias, noun, allowTypoMatch));
    }

    private static bool NameFormMatches(string name, string noun, bool allowTypoMatch = true)
    {
        var canonicalName = CanonicalNameForm(name);
        var canonicalNoun = CanonicalNameForm(noun);

        // Full equality, or a match on trailing whole words: "stone" matches "hoop stone", but
        // "one" does not, because a space must come before it.
        if (canonicalName.Equals(canonicalNoun, StringComparison.OrdinalIgnoreCase) ||
            canonicalName.EndsWith(" " + canonicalNoun, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!allowTypoMatch)
            return false;

        // Also accept the noun as a conservative spelling match, but solely
        // against the item's head noun (its final word). This admits a true
        // misspelling of the noun ("hoop stool" for "hoop stone") while
        // refusing to let one word latch onto a longer, unrelated name
        // ("sock" no longer matches the item "clock") or a distant noun
        // ("stopstone" never matches "hoop stone").
        if (StringSimilarity.IsConservativeTypoMatch(canonicalName, canonicalNoun))
            return true;

        // The final word is the head noun, and it gets a second typo check of its own. A name made
        // only of separators yields an empty string, so the head word is null and nothing matches.
        var headWord = canonicalName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return headWord is not null && StringSimilarity.IsConservativeTypoMatch(headWord, canonicalNoun);
    }

    private static string CanonicalNameForm(string value)
    {
        // Hyphens and underscores count as spaces, so "hoop-stone", "hoop_stone" and "hoop stone"
        // compare the same.
        var parts = value
            .Replace('-', ' ')
            .Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A leading "the" is dropped only when more words follow. "the stone" becomes "stone", but
        // a bare "the" is kept.
        if (parts.Length > 1 && parts[0].Equals("the", StringComparison.OrdinalIgnoreCase))
            parts = parts[1..];

        return string.Join(' ', parts);
    }

    private static IEnumerable<string> SplitAliases(string? aliases)
    {
        if (string.IsNullOrWhiteSpace(aliases))
            return [];

        // Aliases can be separated by semicolons, commas or line breaks. Empty entries are
        // dropped, so ";;a, b" gives "a" and "b".
        return aliases
            .Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// When several carried items match but exactly one is a true name-or-alias
    /// hit, prefer that one — so "hoop stone" selects the Hoop Stone rather than
    /// being deadlocked by every item whose name merely ends in or resembles the
    /// words. If the player's text does not match exactly one name or alias,
    /// the original (possibly ambiguous) candidate set is returned unchanged.
    /// </summary>
    private static List<ItemInstance> DisambiguateByExactName(
        List<ItemInstance> matches,
        Dictionary<int, ItemDefinition> definitions,
        string typedName)
    {
        // With zero or one match there is nothing to choose between.
        if (matches.Count <= 1)
            return matches;

        var exact = matches
            .Where(i => MatchesNameExactly(definitions[i.ItemDefinitionId], typedName))
            .ToList();

        // Exact hits on two or more item names count as no decision, and the full candidate set
        // goes back for the ambiguity check.
        return exact.Select(i => definitions[i.ItemDefinitionId].Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? exact : matches;
    }

    private static bool MatchesNameExactly(ItemDefinition definition, string typedName)
    {
        // This is a raw case-insensitive comparison, without the canonical form: "the-hoop stone"
        // does not exactly match "hoop stone".
        return definition.Name.Equals(typedName, StringComparison.OrdinalIgnoreCase) ||
            SplitAliases(definition.Aliases).Any(alias => alias.Equals(typedName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the matched items resolve to genuinely different item names
    /// (e.g. a catch-all noun hit that spans distinct items), as opposed to
    /// several instances of one shared name. Only distinct-name sets are
    /// reported as ambiguous; identical-name sets are safe to act on directly.
    /// </summary>
    private static bool HasNameAmbiguity(
        List<ItemInstance> matches,
        Dictionary<int, ItemDefinition> definitions,
        out List<string>? distinctNames)
    {
        distinctNames = matches
            .Select(i => definitions[i.ItemDefinitionId].Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reports distinct names only when more than one instance matched. On a single match the
        // list still holds that one name.
        return matches.Count > 1 && distinctNames.Count > 1;
    }

    /// <summary>
    /// Items the player can currently perceive using an open-style noun:
    /// either carried, or discovered and lying loose in the current location.
    /// An item that is lying in the location but never noticed is NOT
    /// reachable until the player lifts the surface it rests on (or
    /// otherwise examines its way to it).
    /// </summary>
    private static List<ItemInstance> GetVisibleInstances(SaveDbContext save, PlayerState player)
    {
        // Items inside a container are excluded even when discovered, and undiscovered loose items
        // are excluded as well.
        return save.ItemInstances
            .Where(i =>
                i.IsInInventory ||
                (i.LocationId == player.CurrentLocationId && i.ContainerInstanceId == null && i.IsDiscovered))
            .ToList();
    }

    /// <summary>
    /// Collapses a trailing "drawer"/"drawers"/"draws" down to the bare
    /// surface name, so "nightstand drawer" / "bedside draws" normalizes to
    /// "nightstand"/"bedside".
    /// </summary>
    private static string NormalizeContainerReference(string value)
    {
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        if (words.Count > 1)
        {
            var last = words[^1].ToLowerInvariant();
            // The suffix is removed only when another word comes before it, so a lone "drawer"
            // stays "drawer".
            if (last is "drawer" or "drawers" or "draws")
                words.RemoveAt(words.Count - 1);
        }

        return string.Join(' ', words);
    }

    private static (ContainerLookupResult Result, ItemInstance? Instance, ContainerDefinition? Definition,
        string? DisplayName, IReadOnlyList<string>? AmbiguousNames) ResolveContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        // Collapses runs of spaces, so "chest  of   drawers" becomes "chest of drawers" before
        // matching.
        containerName = string.Join(' ', containerName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var candidates = GetVisibleInstances(save, player);

        // Batch lookups so the FindContainer lambda never hits WorldDbContext
        // per (item x container) pair.
        var defIds = candidates.Select(i => i.ItemDefinitionId).Distinct().ToList();
        // The spawn-point lookups further down are batched the same way.
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        var sourceSpawnIds = candidates
            .Where(i => i.SourceSpawnPointId is not null)
            .Select(i => i.SourceSpawnPointId!.Value)
            .Distinct()
            .ToList();

        // SpawnPointId -> OpenNoun, used to reverse-map an "on / in / under /
        // inside <surface>" reference: the player names a surface (e.g.
        // "dresser"), but the lookup key is the container's own product name
        // (e.g. "chest of drawers").
        var placementNouns = world.SpawnPoints
            .Where(spawn => sourceSpawnIds.Contains(spawn.Id) && !string.IsNullOrWhiteSpace(spawn.OpenNoun))
            .ToDictionary(spawn => spawn.Id, spawn => spawn.OpenNoun!);

        List<ItemInstance> FindContainer(string noun) =>
            candidates
                .Where(i =>
                {
                    var definition = defs[i.ItemDefinitionId];
                    if (MatchesName(definition.Name, noun, definition.Aliases))
                        return true;

                    // Surface reference: the player may name the spawn's
                    // placement noun instead of the container's own name.
                    return i.SourceSpawnPointId is { } spawnPointId &&
                        placementNouns.TryGetValue(spawnPointId, out var placementNoun) &&
                        MatchesName(placementNoun, noun);
                })
                .ToList();

        string DisplayName(ItemInstance item) => defs[item.ItemDefinitionId].Name;

        var matches = FindContainer(containerName);
        if (matches.Count == 0)
        {
            // A trailing "drawer" should not turn a valid surface name into a
            // false not-found. Retry after removing it.
            var normalized = NormalizeContainerReference(containerName);
            // The retry happens only when normalizing actually changed the text, which avoids a
            // second identical pass.
            if (!string.Equals(normalized, containerName, StringComparison.OrdinalIgnoreCase))
                matches = FindContainer(normalized);
        }
        if (matches.Count == 0)
            return (ContainerLookupResult.NotFound, null, null, null, null);

        var matchedNames = matches
            .Select(DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Several instances sharing one name are not ambiguous; only
        // distinct names require a "which one?" prompt.
        if (matches.Count > 1 && matchedNames.Count > 1)
            return (ContainerLookupResult.Ambiguous, null, null, null, matchedNames);

        var instance = matches[0];
        var matchedDefinition = defs[instance.ItemDefinitionId];

        // Container definitions share their ids with item definitions, so the id of the matched
        // item is also the container lookup key.
        var definition = world.ContainerDefinitions.SingleOrDefault(c => c.Id == instance.ItemDefinitionId);
        if (definition == null)
            return (ContainerLookupResult.NotAContainer, null, null, matchedDefinition.Name, null);

        return (ContainerLookupResult.Found, instance, definition, DisplayName(instance), null);
    }

    private static string? ComputeStateKey(WorldDbContext world, SaveDbContext save, ItemInstance instance)
    {
        var definition = world.ItemDefinitions.Single(d => d.Id == instance.ItemDefinitionId);

        // Light sources are driven by battery charge and lit state, not the
        // lock/integrity state used for containers.
        if (definition.IsLightSource)
        {
            var effectiveFuel = GetEffectiveFuelInstance(world, save, instance);

            // The order of checks matters: a missing battery comes before an empty one, and an
            // empty one comes before lit or unlit. So a drained torch reports "Empty" whatever its
            // lit flag says.
            if (effectiveFuel is null)
                return "NoBattery";
            // A null UsesRemaining also counts as empty.
            if (effectiveFuel.UsesRemaining is not > 0)
                return "Empty";
            if (!instance.IsLit)
                return "Unlit";
            return "Lit";
        }

        // Items that are neither light sources nor containers have no state key, so null is
        // returned.
        var isContainer = world.ContainerDefinitions.SingleOrDefault(c => c.Id == instance.ItemDefinitionId) != null;
        if (!isContainer)
            return null;

        var lockState = instance.IsLocked ? "Locked" : "Unlocked";
        var integrityState = instance.IsBroken ? "Broken" : "Intact";

        // Gives one of four keys, for example "Locked_Intact" or "Unlocked_Broken".
        return $"{lockState}_{integrityState}";
    }

    /// <summary>
    /// Non-player characters currently in a location. Presence comes from
    /// persisted save instances, while descriptions/names come from world
    /// definitions — all resolved through the database, never raw JSON.
    /// </summary>
    public static List<NpcDefinition> GetNpcsInLocation(WorldDbContext world, SaveDbContext save, int locationId)
    {
        // Loads instances first, then their definitions and spawn points in one batched query
        // each, rather than one query per NPC.
        var instances = save.NpcInstances.Where(n => n.LocationId == locationId).ToList();
        var definitionIds = instances.Select(i => i.NpcDefinitionId).Distinct().ToList();
        var definitions = world.NpcDefinitions.Where(d => definitionIds.Contains(d.Id)).ToDictionary(d => d.Id);
        var spawnIds = instances
            .Where(instance => instance.SourceSpawnPointId is not null)
            .Select(instance => instance.SourceSpawnPointId!.Value)
            .Distinct()
            .ToList();
        var spawns = world.NpcSpawnPoints.Where(spawn => spawnIds.Contains(spawn.Id)).ToDictionary(spawn => spawn.Id);

        return instances
            .Select(instance =>
            {
                var definition = definitions[instance.NpcDefinitionId];
                // A spawn-point id with no matching row falls back to null instead of throwing.
                NpcSpawnPoint? spawnPoint = instance.SourceSpawnPointId is { } spawnId &&
                    spawns.TryGetValue(spawnId, out var foundSpawn)
                        ? foundSpawn
                        : null;
                return ResolveNpcDefinition(definition, spawnPoint);
            })
            .ToList();
    }

    /// <summary>
    /// Display name of a saved NPC instance, resolved through the world
    /// definition. Returns null when the instance no longer exists.
    /// </summary>
    public static string? GetNpcName(WorldDbContext world, SaveDbContext save, int npcInstanceId) =>
        GetEffectiveNpcDefinition(world, save, npcInstanceId)?.Name;

    /// <summary>
    /// Resolves the exact saved NPC instance a command addressed, including
    /// anti-stale placement checks. Visibility belongs to the calling command.
    /// </summary>
    public static NpcDefinition? GetAddressedNpc(WorldDbContext world, SaveDbContext save, int npcInstanceId, int locationId) =>
        GetEffectiveNpcDefinition(world, save, npcInstanceId, locationId);

    private static NpcDefinition? GetEffectiveNpcDefinition(
        WorldDbContext world, SaveDbContext save, int npcInstanceId, int? requiredLocationId = null)
    {
        // Read without tracking, so resolving a name or an addressee never attaches entities to
        // the save context.
        var instance = save.NpcInstances.AsNoTracking().SingleOrDefault(npc => npc.Id == npcInstanceId);
        // When a location is required, an instance that has since moved resolves to null, just as
        // a missing one does.
        if (instance is null || (requiredLocationId is { } locationId && instance.LocationId != locationId))
            return null;

        var definition = world.NpcDefinitions.AsNoTracking().SingleOrDefault(npc => npc.Id == instance.NpcDefinitionId);
        if (definition is null)
            return null;

        // Only this instance's own spawn point is fetched, and only when it has one.
        NpcSpawnPoint? spawnPoint = instance.SourceSpawnPointId is { } spawnPointId
            ? world.NpcSpawnPoints.AsNoTracking().SingleOrDefault(point => point.Id == spawnPointId)
            : null;

        return ResolveNpcDefinition(definition, spawnPoint);
    }
}
