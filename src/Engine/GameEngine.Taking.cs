/*
 * Resolves a typed noun to an item the player can reach and, for taking, moves it into inventory
 * once pickup and weight checks pass; it also offers take-all, carrying-load totals and reading.
 * Item instances and their flags come from the save context, while names, weights and container
 * data come from the world context, joined by ItemDefinitionId. Matching goes through MatchesName,
 * then DisambiguateByExactName, then HasNameAmbiguity. Location features are a fallback for nouns
 * that are not items. Only the take paths change state, and they persist it with save.SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    public static (TakeResult Result, string? ItemName, string? Detail, IReadOnlyList<string>? Suggestions) TryTakeItem(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string itemName)
    {
        // Loose items are those at the current location that sit in no container, are not carried
        // and have been discovered.
        var looseInstances = save.ItemInstances
            .Where(i => i.LocationId == player.CurrentLocationId
                        && i.ContainerInstanceId == null
                        && !i.IsInInventory
                        && i.IsDiscovered)
            .ToList();

        var visibleDirectDefinitionIds = looseInstances
            .Select(i => i.ItemDefinitionId)
            .Distinct()
            .ToList();
        // Indexing this dictionary by each instance's ItemDefinitionId assumes every instance has
        // a world definition, or the lookup throws.
        var visibleDefinitions = world.ItemDefinitions
            .Where(d => visibleDirectDefinitionIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        var takeCandidates = looseInstances;
        // The search widens to the contents of open containers only when no loose item matches, so
        // a loose match hides a same-named item inside a container.
        if (looseInstances
            .Where(i => MatchesName(visibleDefinitions[i.ItemDefinitionId].Name, itemName, visibleDefinitions[i.ItemDefinitionId].Aliases, allowTypoMatch: true))
            .ToList().Count == 0)
        {
            takeCandidates = GetAccessibleTakeInstances(world, save, player);
        }

        // Definitions are loaded again because the candidate set may now include container
        // contents.
        var definitionIds = takeCandidates.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions
            .Where(d => definitionIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        var matches = takeCandidates
            .Where(i => MatchesName(
                definitions[i.ItemDefinitionId].Name,
                itemName,
                definitions[i.ItemDefinitionId].Aliases,
                allowTypoMatch: true))
            .ToList();

        matches = DisambiguateByExactName(matches, definitions, itemName);

        if (matches.Count == 0)
        {
            // Features are materialised with ToList so MatchesName runs in memory. A noun that
            // matches no item may still name scenery.
            var scenery = world.LocationFeatures
                .Where(feature => feature.LocationId == player.CurrentLocationId)
                .ToList()
                .Where(feature => MatchesName(feature.Noun, itemName, feature.Aliases, allowTypoMatch: true))
                .ToList();
            scenery = DisambiguateFeaturesByExactName(scenery, itemName);

            if (scenery.Count == 0)
            {
                return (TakeResult.ItemNotFound, null, null, null);
            }

            // Names are compared ignoring case, so two features with the same noun count as one
            // and the first is used.
            var sceneryNames = scenery.Select(feature => feature.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (sceneryNames.Count > 1)
            {
                return (TakeResult.Ambiguous, null, null, sceneryNames);
            }

            var feature = scenery[0];
            var message = string.IsNullOrWhiteSpace(feature.TakeText)
                ? "That isn't something you can take."
                : feature.TakeText;
            return (TakeResult.SceneryCannotBeTaken, feature.Noun, message, null);
        }

        // On ambiguity the tuple carries the suggestion list and no item name.
        if (HasNameAmbiguity(matches, definitions, out var ambiguous))
        {
            return (TakeResult.Ambiguous, null, null, ambiguous);
        }

        // If several instances share the chosen name, the first in query order is taken.
        var instance = matches[0];
        var definition = definitions[instance.ItemDefinitionId];

        // A fixed item gets the scenery message only when exactly one feature matches and it has
        // TakeText; otherwise the plain CannotBePickedUp result is returned.
        if (!definition.CanBePickedUp)
        {
            var scenery = world.LocationFeatures
                .Where(feature => feature.LocationId == player.CurrentLocationId)
                .ToList()
                .Where(feature => MatchesName(feature.Noun, itemName, feature.Aliases, allowTypoMatch: true))
                .ToList();
            scenery = DisambiguateFeaturesByExactName(scenery, itemName);

            if (scenery.Count == 1 && !string.IsNullOrWhiteSpace(scenery[0].TakeText))
            {
                return (TakeResult.SceneryCannotBeTaken, scenery[0].Noun, scenery[0].TakeText, null);
            }

            return (TakeResult.CannotBePickedUp, definition.Name, null, null);
        }

        if (!CanCarry(world, save, player, instance))
        {
            return (TakeResult.TooHeavy, definition.Name,
                $"The {definition.Name} would put you over your carrying capacity.",
                null);
        }

        // Clearing LocationId and ContainerInstanceId makes inventory the item's only place. The
        // hint is computed before SaveChanges so its HasShownPickupHint flag is saved in the same
        // call.
        instance.IsInInventory = true;
        instance.LocationId = null;
        instance.ContainerInstanceId = null;
        var pickupHint = TakePickupHint(definition, instance);
        save.SaveChanges();

        return (TakeResult.Success, definition.Name, pickupHint, null);
    }

    /// <summary>
    /// Items that cannot be picked up or would exceed capacity are skipped silently, and the rest
    /// are taken in candidate order. GetCarryingLoad filters its tracked instances in memory, so
    /// items moved earlier in this loop count toward the load for later ones.
    /// </summary>
    public static List<TakenItem> TryTakeAllItems(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        var instances = GetAccessibleTakeInstances(world, save, player);

        var definitionIds = instances.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions
            .Where(d => definitionIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        var results = new List<TakenItem>();
        foreach (var instance in instances)
        {
            var definition = definitions[instance.ItemDefinitionId];
            if (!definition.CanBePickedUp)
            {
                continue;
            }

            if (!CanCarry(world, save, player, instance))
            {
                continue;
            }

            instance.IsInInventory = true;
            instance.LocationId = null;
            instance.ContainerInstanceId = null;
            // The flag is set without returning the hint, so a take-all pickup uses up the
            // one-time hint.
            instance.HasShownPickupHint = true;
            results.Add(new TakenItem(definition.Name, null));
        }

        // When nothing was taken there are no changes to save.
        if (results.Count > 0) save.SaveChanges();
        return results;
    }

    /// <summary>
    /// The load covers carried items plus everything nested inside them at any depth.
    /// </summary>
    public static (int Load, int Capacity) GetCarryingLoad(WorldDbContext world, SaveDbContext save)
    {
        var all = save.ItemInstances.ToList();
        var definitions = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        var inventory = all.Where(item => item.IsInInventory).ToList();
        var carriedIds = new HashSet<int>();

        void Add(ItemInstance instance)
        {
            // Adding to the set first stops recursion on an instance already counted, so repeated
            // or circular container links are counted once.
            if (!carriedIds.Add(instance.Id)) return;
            var children = all.Where(item => item.ContainerInstanceId == instance.Id);
            foreach (var child in children) Add(child);
        }

        foreach (var item in inventory) Add(item);

        // Example: a carried bag weighing 2 that holds a rope weighing 3 gives a load of 5.
        var load = all.Where(item => carriedIds.Contains(item.Id))
            .Sum(item => definitions[item.ItemDefinitionId].WeightUnits);

        // Only items carried directly can supply the bonus; a container nested inside another one
        // does not. Container definitions share ids with item definitions.
        var carriedDefinitionIds = inventory.Select(item => item.ItemDefinitionId).Distinct().ToList();
        // The carried container with the largest bonus supplies it, whatever its ContainerKind.
        // Only one bonus ever applies.
        var activeBackpackDefinitionId = world.ContainerDefinitions.AsNoTracking()
            .Where(item => carriedDefinitionIds.Contains(item.Id))
            .OrderByDescending(item => item.CarryingCapacityBonus).ThenBy(item => item.Id)
            .Select(item => (int?)item.Id).FirstOrDefault() ?? 0;
        // An id of 0 means no carried container, so the bonus is 0.
        var backpackBonus = activeBackpackDefinitionId == 0
            ? 0
            : world.ContainerDefinitions.AsNoTracking().Where(item => item.Id == activeBackpackDefinitionId)
                .Select(item => item.CarryingCapacityBonus).Single();

        // Without world metadata the default capacity applies. The floor of 1 keeps capacity
        // positive, so base 10 with bonus -15 gives 1.
        var baseCapacity = world.WorldMetadata.AsNoTracking().Select(item => (int?)item.BaseCarryingCapacity).FirstOrDefault() ?? WorldMetadata.DefaultCarryingCapacity;
        return (load, Math.Max(1, baseCapacity + backpackBonus));
    }

    /// <summary>
    /// Items with a gold value are always allowed, whatever they weigh. Otherwise the candidate's
    /// own container bonus is added to capacity, unless it is a Backpack-kind container and one is
    /// already carried. Example: load 8, capacity 10, a backpack with bonus 5 weighing 2 and
    /// holding 1 unit: 8 + 3 &lt;= 15, so it fits.
    /// </summary>
    private static bool CanCarry(WorldDbContext world, SaveDbContext save, PlayerState player, ItemInstance candidate)
    {
        if (world.ItemDefinitions.AsNoTracking().Single(item => item.Id == candidate.ItemDefinitionId).GoldValue > 0)
            return true;

        var (load, capacity) = GetCarryingLoad(world, save);
        var carriedDefinitionIds = save.ItemInstances.Where(item => item.IsInInventory)
            .Select(item => item.ItemDefinitionId).Distinct().ToList();
        var alreadyHasBackpack = world.ContainerDefinitions.AsNoTracking()
            .Any(item => carriedDefinitionIds.Contains(item.Id) && item.ContainerKind == "Backpack");
        var backpackBonus = world.ContainerDefinitions.AsNoTracking()
            .Where(item => item.Id == candidate.ItemDefinitionId && (item.ContainerKind != "Backpack" || !alreadyHasBackpack))
            .Select(item => (int?)item.CarryingCapacityBonus)
            .FirstOrDefault() ?? 0;
        // A negative bonus on the candidate is treated as 0 here.
        capacity += Math.Max(0, backpackBonus);

        var all = save.ItemInstances.ToList();
        var ids = new HashSet<int>();
        void Add(ItemInstance instance)
        {
            if (!ids.Add(instance.Id)) return;
            foreach (var child in all.Where(item => item.ContainerInstanceId == instance.Id)) Add(child);
        }
        // The candidate is weighed together with everything nested inside it.
        Add(candidate);
        var definitions = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        var candidateLoad = all.Where(item => ids.Contains(item.Id)).Sum(item => definitions[item.ItemDefinitionId].WeightUnits);
        return load + candidateLoad <= capacity;
    }

    /// <summary>
    /// Candidates are loose discovered items plus the direct contents of loose containers that are
    /// open and unlocked. Contents of a container inside such a container are not included.
    /// </summary>
    private static List<ItemInstance> GetAccessibleTakeInstances(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        var locationInstances = save.ItemInstances.Where(i => i.LocationId == player.CurrentLocationId
            && i.ContainerInstanceId == null && !i.IsInInventory && i.IsDiscovered).ToList();
        var containerDefinitionIds = world.ContainerDefinitions.Select(definition => definition.Id).ToHashSet();
        var accessibleContainerIds = locationInstances
            .Where(instance => !instance.IsLocked && instance.IsOpen && containerDefinitionIds.Contains(instance.ItemDefinitionId))
            .Select(instance => instance.Id).ToHashSet();
        var containerInstances = save.ItemInstances
            .Where(i => i.ContainerInstanceId != null && accessibleContainerIds.Contains(i.ContainerInstanceId.Value)
                && !i.IsInInventory && i.IsDiscovered).ToList();
        return locationInstances.Concat(containerInstances).ToList();
    }

    private static string? TakePickupHint(ItemDefinition definition, ItemInstance instance)
    {
        // The hint is shown at most once per instance, and never when the definition has no hint
        // text.
        if (instance.HasShownPickupHint || string.IsNullOrWhiteSpace(definition.PickupHint)) return null;
        instance.HasShownPickupHint = true;
        return definition.PickupHint;
    }

    /// <summary>
    /// Reading uses GetVisibleInstances with the same name-matching steps as taking. It changes
    /// nothing and does not fall back to scenery.
    /// </summary>
    public static (ReadResult Result, string? ItemName, string? Text, IReadOnlyList<string>? Suggestions) TryReadItem(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string itemName)
    {
        var instances = GetVisibleInstances(save, player);

        var definitionIds = instances.Select(instance => instance.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions
            .Where(definition => definitionIds.Contains(definition.Id))
            .ToDictionary(definition => definition.Id);

        var matches = instances
            .Where(instance => MatchesName(
                definitions[instance.ItemDefinitionId].Name,
                itemName,
                definitions[instance.ItemDefinitionId].Aliases,
                allowTypoMatch: true))
            .ToList();

        matches = DisambiguateByExactName(matches, definitions, itemName);

        if (matches.Count == 0)
        {
            return (ReadResult.ItemNotFound, null, null, null);
        }

        if (HasNameAmbiguity(matches, definitions, out var ambiguous))
        {
            return (ReadResult.Ambiguous, null, null, ambiguous);
        }

        var definition = definitions[matches[0].ItemDefinitionId];

        // An item with empty or whitespace ReadText is reported as NotReadable under its name.
        if (string.IsNullOrWhiteSpace(definition.ReadText))
        {
            return (ReadResult.NotReadable, definition.Name, null, null);
        }

        return (ReadResult.Success, definition.Name, definition.ReadText, null);
    }
}
