/*
 * Resolves what the player names among carried items and either spends a consumable, moves a
 * carried item into a container, or lists a container's contents. Each public method loads carried
 * or contained instances from the save context and joins them to world item definitions by id in
 * one dictionary. It then matches names, narrows ties by exact name and returns a result-code
 * tuple that the caller turns into text. TryUseConsumable reads an effect string on the usable
 * definition and tries heal, then event, then fuel. TryPutItem and LookInContainer share
 * ResolveContainer and the same lock-then-open checks, and only the success paths write through
 * SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Returns a result code plus an optional item name, message and option list. The verb only
    /// picks the default heal text: "eat" gives "You eat it.", and any other verb gives "You drink
    /// it.".
    /// </summary>
    public static (ConsumableResult Result, string? ItemName, string? Message, IReadOnlyList<string>? Options) TryUseConsumable(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string noun,
        string? target = null,
        string verb = "use")
    {
        // Only carried instances are searched, both for the consumable and for a fuel target, so
        // items lying in the room or inside containers never match.
        var carried = save.ItemInstances.Where(instance => instance.IsInInventory).ToList();
        var definitionIds = carried.Select(instance => instance.ItemDefinitionId).Distinct().ToList();
        // Later lookups index this dictionary directly, which relies on every carried instance's
        // definition id existing in the world data.
        var definitions = world.ItemDefinitions
            .AsNoTracking()
            .Where(definition => definitionIds.Contains(definition.Id))
            .ToDictionary(definition => definition.Id);

        var candidates = carried
            .Where(instance => MatchesName(definitions[instance.ItemDefinitionId].Name, noun,
                               definitions[instance.ItemDefinitionId].Aliases))
            .ToList();
        candidates = DisambiguateByExactName(candidates, definitions, noun);

        if (candidates.Count == 0)
        {
            return (ConsumableResult.NotFound, null, null, null);
        }

        // Several instances of one definition are not ambiguous. Two carried instances sharing a
        // definition id go on, and the first is used. Only distinct definitions produce the option
        // list.
        if (candidates.Select(instance => instance.ItemDefinitionId).Distinct().Count() > 1)
        {
            return (ConsumableResult.Ambiguous, null, null, candidates
                .Select(instance => definitions[instance.ItemDefinitionId].Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList());
        }

        var instance = candidates[0];
        // An item counts as consumable only if a usable row exists for its definition id.
        // SingleOrDefault throws if more than one row has that id.
        var usable = world.UsableItemDefinitions
            .AsNoTracking()
            .SingleOrDefault(candidate => candidate.Id == instance.ItemDefinitionId);
        var itemName = definitions[instance.ItemDefinitionId].Name;
        if (usable is null)
        {
            return (ConsumableResult.NotConsumable, itemName, null, null);
        }

        // The pattern is false for null, so an instance with no use count is treated as unlimited
        // and is never reported as empty.
        if (instance.UsesRemaining is <= 0)
        {
            return (ConsumableResult.Empty, itemName, null, null);
        }

        // Effect kinds are tried in the fixed order heal, event, fuel, and the first kind that
        // parses decides the outcome.
        if (TryParseEffect(usable.EffectDescription, "heal", out var amount, out var message))
        {
            // At full health nothing is spent and no save happens.
            if (player.CurrentHealth >= player.MaximumHealth)
            {
                return (ConsumableResult.NoNeed, itemName, null, null);
            }

            // Healing is capped at missing health. With 7 of 10 health and "heal:5", recovered is
            // 3, and 3 is what the message reports.
            var recovered = Math.Min(amount, player.MaximumHealth - player.CurrentHealth);
            player.CurrentHealth += recovered;
            ConsumeUse(save, instance);
            if (string.IsNullOrWhiteSpace(message))
            {
                message = verb.Equals("eat", StringComparison.OrdinalIgnoreCase) ? "You eat it." : "You drink it.";
            }

            return (ConsumableResult.Success, itemName, $"{message} You recover {recovered} health.", null);
        }

        // The event branch spends a use and returns its message, with no other state change made
        // here.
        if (TryParseEventEffect(usable.EffectDescription, out message))
        {
            ConsumeUse(save, instance);
            return (ConsumableResult.Success, itemName, message, null);
        }

        if (!TryParseEffect(usable.EffectDescription, "fuel", out amount, out message))
        {
            return (ConsumableResult.NotConsumable, itemName, null, null);
        }

        // The fuel effect is known by this point, but nothing has been spent, so a missing target
        // costs nothing.
        if (string.IsNullOrWhiteSpace(target))
        {
            return (ConsumableResult.TargetRequired, itemName, null, null);
        }

        // Unlike the consumable match, target matching allows typo matches.
        var targetCandidates = carried
            .Where(candidate => MatchesName(definitions[candidate.ItemDefinitionId].Name, target, definitions[candidate.ItemDefinitionId].Aliases, true))
            .ToList();
        targetCandidates = DisambiguateByExactName(targetCandidates, definitions, target);
        // This single check covers both no match and matches across several definitions. A miss
        // returns a fixed message, and ambiguity returns the names as options.
        if (targetCandidates.Select(candidate => candidate.ItemDefinitionId).Distinct().Count() != 1)
        {
            return (targetCandidates.Count > 1 ? ConsumableResult.TargetAmbiguous : ConsumableResult.TargetNotFound,
                itemName,
                targetCandidates.Count == 0 ? "You are not carrying a suitable light source by that name." : null,
                targetCandidates.Select(candidate => definitions[candidate.ItemDefinitionId].Name).Distinct().ToList());
        }

        // Only after exactly one matching definition is the target checked for being a light source. A wrong
        // target spends nothing.
        var targetInstance = targetCandidates[0];
        var targetDefinition = definitions[targetInstance.ItemDefinitionId];
        if (!targetDefinition.IsLightSource)
        {
            return (ConsumableResult.InvalidTarget, itemName, $"The {targetDefinition.Name} is not a light source that can hold fuel.", null);
        }

        // A null or negative count on the target starts from zero. A target holding 5 with
        // "fuel:20" ends at 25, and one holding null ends at 20.
        targetInstance.UsesRemaining = Math.Max(0, targetInstance.UsesRemaining ?? 0) + amount;
        // Fuel is added before the source use is spent, and the one SaveChanges inside ConsumeUse
        // stores both changes.
        ConsumeUse(save, instance);
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"You pour the {itemName} into the {targetDefinition.Name}.";
        }

        return (ConsumableResult.Success, itemName, $"{message} The {targetDefinition.Name} gains {amount} turns of fuel.", null);
    }

    /// <summary>
    /// A null count stays null and is never removed. A count of 1 becomes 0, and that instance is
    /// deleted from the save before the changes are written.
    /// </summary>
    private static void ConsumeUse(SaveDbContext save, ItemInstance instance)
    {
        instance.UsesRemaining = instance.UsesRemaining is null ? null : instance.UsesRemaining.Value - 1;
        if (instance.UsesRemaining == 0)
        {
            save.ItemInstances.Remove(instance);
        }
        save.SaveChanges();
    }

    /// <summary>
    /// The effect format is "kind:amount", optionally followed by "|" and a message. For example,
    /// "heal:15|You feel better." gives 15 and "You feel better.". The kind compares
    /// case-insensitively, and the amount must parse and be above zero, so "heal:0" fails. The
    /// message is filled in even when the method returns false.
    /// </summary>
    private static bool TryParseEffect(string effect, string kind, out int amount, out string message)
    {
        amount = 0;
        message = string.Empty;
        var separator = effect.IndexOf('|');
        var mechanics = separator < 0 ? effect : effect[..separator];
        message = separator < 0 ? string.Empty : effect[(separator + 1)..].Trim();

        var prefix = kind + ":";
        return mechanics.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(mechanics[prefix.Length..], out amount) && amount > 0;
    }

    /// <summary>
    /// Unlike TryParseEffect, the mechanics part is trimmed and must equal "event" exactly,
    /// ignoring case. A missing message gets a default text.
    /// </summary>
    private static bool TryParseEventEffect(string effect, out string message)
    {
        var separator = effect.IndexOf('|');
        var mechanics = (separator < 0 ? effect : effect[..separator]).Trim();
        message = separator < 0 ? string.Empty : effect[(separator + 1)..].Trim();

        if (!mechanics.Equals("event", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            message = "The object releases its stored power.";
        }

        return true;
    }

    /// <summary>
    /// A container with no allowed-item rows accepts anything. Once any rows exist, they act as a
    /// whitelist.
    /// </summary>
    private static bool IsItemAllowedInContainer(WorldDbContext world, int containerDefinitionId, int itemDefinitionId)
    {
        var allowed = world.ContainerAllowedItems
            .Where(c => c.ContainerDefinitionId == containerDefinitionId)
            .Select(c => c.ItemDefinitionId)
            .ToList();

        return allowed.Count == 0 || allowed.Contains(itemDefinitionId);
    }

    /// <summary>
    /// Checks run in a fixed order: item, container, same instance, locked, closed, allowed,
    /// capacity. The first failure returns before any state changes.
    /// </summary>
    public static (PutResult Result, string? ItemName, string? ContainerName, IReadOnlyList<string>? ItemOptions, IReadOnlyList<string>? ContainerOptions, string? Feedback) TryPutItem(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string itemName,
        string containerName)
    {
        var inventoryInstances = save.ItemInstances.Where(i => i.IsInInventory).ToList();
        var carriedDefIds = inventoryInstances.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var carriedDefs = world.ItemDefinitions
            .Where(d => carriedDefIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        // Item names here accept typo matches.
        var itemInstances = inventoryInstances
            .Where(i => MatchesName(carriedDefs[i.ItemDefinitionId].Name, itemName, carriedDefs[i.ItemDefinitionId].Aliases, allowTypoMatch: true))
            .ToList();
        itemInstances = DisambiguateByExactName(itemInstances, carriedDefs, itemName);

        if (itemInstances.Count == 0)
        {
            return (PutResult.ItemNotFound, null, null, null, null, null);
        }

        if (HasNameAmbiguity(itemInstances, carriedDefs, out var itemOptions))
        {
            return (PutResult.ItemAmbiguous, null, null, itemOptions, null, null);
        }

        var instance = itemInstances[0];
        var itemDef = carriedDefs[instance.ItemDefinitionId];

        // After this switch, every remaining result is treated as a found container. The instance
        // and definition are then used without null checks.
        var (containerResult, containerInstance, containerDef, resolvedContainerName, containerOptions) = ResolveContainer(world, save, player, containerName);
        switch (containerResult)
        {
            case ContainerLookupResult.NotFound:
                return (PutResult.ContainerNotFound, itemDef.Name, null, null, null, null);
            case ContainerLookupResult.Ambiguous:
                return (PutResult.ContainerAmbiguous, itemDef.Name, null, null, containerOptions, null);
            case ContainerLookupResult.NotAContainer:
                return (PutResult.ContainerNotAContainer, itemDef.Name, resolvedContainerName, null, null, null);
        }

        // This stops a carried container from being put inside itself when the item and the
        // container names resolve to the same instance.
        if (containerInstance.Id == instance.Id)
        {
            return (PutResult.SameItemAndContainer, itemDef.Name, resolvedContainerName, null, null, null);
        }

        if (containerInstance.IsLocked)
        {
            return (PutResult.ContainerLocked, itemDef.Name, resolvedContainerName, null, null, null);
        }

        if (!containerInstance.IsOpen)
        {
            return (PutResult.ContainerClosed, itemDef.Name, resolvedContainerName, null, null, null);
        }

        if (!IsItemAllowedInContainer(world, containerDef!.Id, instance.ItemDefinitionId))
        {
            return (PutResult.ItemNotAllowed, itemDef.Name, resolvedContainerName, null, null, null);
        }

        // Capacity counts only instances whose container id is this container. With capacity 3 and
        // 3 items inside, the result is ContainerFull.
        var currentCount = save.ItemInstances.Count(i => i.ContainerInstanceId == containerInstance.Id);
        if (currentCount >= containerDef!.Capacity)
        {
            return (PutResult.ContainerFull, itemDef.Name, resolvedContainerName, null, null, null);
        }

        // The door's lock state is read before the move so the check after SaveChanges can detect
        // a change from locked to unlocked.
        var contentTriggerLocked = containerInstance.TriggersDoorId.HasValue &&
                                   IsDoorLocked(world, save, containerInstance.TriggersDoorId.Value);
        // Moving the item clears the inventory flag and the location, and also unequips the item
        // if it was the equipped weapon.
        instance.ContainerInstanceId = containerInstance.Id;
        instance.IsInInventory = false;
        instance.LocationId = null;
        if (player.EquippedWeaponItemInstanceId == instance.Id)
        {
            player.EquippedWeaponItemInstanceId = null;
        }
        save.SaveChanges();

        string? feedback = null;
        // If the door went from locked to unlocked, the unlock feedback is used, with a click
        // message as fallback. If the door is locked after the move, the weighted-trigger text for
        // the current satisfied state is used, which may be null. Otherwise the feedback stays
        // null.
        if (containerInstance.TriggersDoorId.HasValue &&
            contentTriggerLocked &&
            !IsDoorLocked(world, save, containerInstance.TriggersDoorId.Value))
        {
            feedback = GetWeightedTriggerFeedback(world, containerInstance, true) ??
                "You hear a click as a door unlocks somewhere nearby.";
        }
        else if (containerInstance.TriggersDoorId.HasValue &&
                 IsDoorLocked(world, save, containerInstance.TriggersDoorId.Value))
        {
            feedback = GetWeightedTriggerFeedback(world, containerInstance, IsWeightedTriggerSatisfied(world, save, containerInstance));
        }
        return (PutResult.Success, itemDef.Name, resolvedContainerName, null, null, feedback);
    }

    /// <summary>
    /// The list has one entry per instance, so two instances of the same definition put that
    /// definition in the list twice.
    /// </summary>
    public static List<ItemDefinition> GetContainerContents(WorldDbContext world, SaveDbContext save, int containerInstanceId)
    {
        var instances = save.ItemInstances.Where(i => i.ContainerInstanceId == containerInstanceId).ToList();
        var definitionIds = instances.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var definitions = world.ItemDefinitions
            .Where(d => definitionIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        return instances.Select(i => definitions[i.ItemDefinitionId]).ToList();
    }

    /// <summary>
    /// This uses the same container resolution as TryPutItem. A locked container is reported before
    /// a closed one, and contents are read only when it is open.
    /// </summary>
    public static (LookInResult Result, string? ContainerName, List<ItemDefinition>? Contents, IReadOnlyList<string>? Options) LookInContainer(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string containerName)
    {
        var (resolveResult, containerInstance, _, name, containerOptions) = ResolveContainer(world, save, player, containerName);

        switch (resolveResult)
        {
            case ContainerLookupResult.NotFound:
                return (LookInResult.ContainerNotFound, null, null, null);
            case ContainerLookupResult.Ambiguous:
                return (LookInResult.ContainerAmbiguous, null, null, containerOptions);
            case ContainerLookupResult.NotAContainer:
                return (LookInResult.ContainerNotAContainer, name, null, null);
        }

        if (containerInstance.IsLocked)
        {
            return (LookInResult.ContainerLocked, name, null, null);
        }

        if (!containerInstance.IsOpen)
        {
            return (LookInResult.ContainerClosed, name, null, null);
        }

        var contents = GetContainerContents(world, save, containerInstance.Id);
        return (LookInResult.Success, name, contents, null);
    }
}
