/*
 * Carries out the container verbs: open, close, take one item, take all items, unlock and lock.
 * Each public method first calls ResolveContainer to turn the player's text into a container
 * instance, its definition and a display name. It maps the NotFound, Ambiguous and NotAContainer
 * outcomes onto its own result enum, then checks the lock and open flags on the instance. Item
 * definitions are read from the world context, while instance and item changes go to the save
 * context and are persisted with save.SaveChanges after they are made. Both take methods compare a
 * linked door's locked state before and after moving items, so taking from a container can report
 * a door that has just become locked.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

/// <summary>
/// Container operations of <see cref="GameEngine"/>.
/// </summary>
public static partial class GameEngine
{
    #region Containers

    /// <summary>
    /// Resolves a container description to a single container instance and opens
    /// it if it is currently closed.
    /// </summary>
    /// <returns>
    /// One of: <see cref="ContainerOpenResult.Success"/>,
    /// <see cref="ContainerOpenResult.AlreadyOpen"/>,
    /// <see cref="ContainerOpenResult.ContainerNotFound"/>,
    /// <see cref="ContainerOpenResult.ContainerAmbiguous"/> (the candidate list is
    /// returned in matchedNouns), <see cref="ContainerOpenResult.ContainerLocked"/>,
    /// or <see cref="ContainerOpenResult.ContainerNotAContainer"/>. The display name of the
    /// container is in foundContainerName, and the opened container's contained
    /// item definitions in contents.
    /// </returns>
    public static (ContainerOpenResult result, string? foundContainerName, List<ItemDefinition>? contents, IReadOnlyList<string>? matchedNouns) TryOpenContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        // The switch has no default branch, so any lookup value other than the three handled ones
        // falls through, and instance is then used as the resolved container.
        var (lookup, instance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (ContainerOpenResult.ContainerNotFound, null, null, null);
            case ContainerLookupResult.Ambiguous: return (ContainerOpenResult.ContainerAmbiguous, null, null, matches);
            case ContainerLookupResult.NotAContainer: return (ContainerOpenResult.ContainerNotAContainer, foundName, null, null);
        }

        // The lock check comes before the open check, so a locked container reports
        // ContainerLocked whatever its IsOpen value is.
        if (instance.IsLocked)
            return (ContainerOpenResult.ContainerLocked, foundName, null, null);

        // The flag is captured before it is changed so the result can tell AlreadyOpen from
        // Success. The write and save happen only on a real state change.
        var wasOpen = instance.IsOpen;
        if (!wasOpen)
        {
            instance.IsOpen = true;
            save.SaveChanges();
        }
        // The contents are listed by instance id in both the Success and the AlreadyOpen case.
        // They are read after SaveChanges has run.
        return (wasOpen ? ContainerOpenResult.AlreadyOpen : ContainerOpenResult.Success,
            foundName,
            GetContainerContents(world, save, instance.Id),
            null);
    }

    /// <summary>
    /// Resolves a container description to a single container instance and closes
    /// it if it is currently open.
    /// </summary>
    /// <returns>
    /// <see cref="ContainerCloseResult.Success"/>,
    /// <see cref="ContainerCloseResult.AlreadyClosed"/>,
    /// <see cref="ContainerCloseResult.ContainerNotFound"/>,
    /// <see cref="ContainerCloseResult.ContainerAmbiguous"/>, or
    /// <see cref="ContainerCloseResult.ContainerNotAContainer"/>.
    /// </returns>
    public static (ContainerCloseResult result, string? foundContainerName, IReadOnlyList<string>? matchedNouns) TryCloseContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        var (lookup, instance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (ContainerCloseResult.ContainerNotFound, null, null);
            case ContainerLookupResult.Ambiguous: return (ContainerCloseResult.ContainerAmbiguous, null, matches);
            case ContainerLookupResult.NotAContainer: return (ContainerCloseResult.ContainerNotAContainer, foundName, null);
        }

        // Closing does not look at IsLocked, so an open container that is flagged locked can still
        // be closed here.
        if (!instance.IsOpen)
            return (ContainerCloseResult.AlreadyClosed, foundName, null);

        instance.IsOpen = false;
        save.SaveChanges();
        return (ContainerCloseResult.Success, foundName, null);
    }

    /// <summary>
    /// Moves one item out of the specified (open, unlocked) visible container into the player's inventory.
    /// </summary>
    /// <returns>
    /// <see cref="TakeFromResult.Success"/>,
    /// <see cref="TakeFromResult.ContainerNotFound"/>,
    /// <see cref="TakeFromResult.ContainerAmbiguous"/> (candidate nouns returned),
    /// <see cref="TakeFromResult.ContainerNotAContainer"/>,
    /// <see cref="TakeFromResult.ContainerLocked"/>, <see cref="TakeFromResult.ContainerClosed"/>,
    /// <see cref="TakeFromResult.ItemNotFound"/>, or <see cref="TakeFromResult.ItemAmbiguous"/> (ambiguous names in matchedNouns).
    /// </returns>
    public static (TakeFromResult result, string? itemName, string? containerName, IReadOnlyList<string>? matchedNouns, IReadOnlyList<string>? ambiguousItemNames, string? feedback, string? pickupHint) TryTakeFromContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string itemName, string containerName)
    {
        var (lookup, containerInstance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (TakeFromResult.ContainerNotFound, null, null, null, null, null, null);
            case ContainerLookupResult.Ambiguous: return (TakeFromResult.ContainerAmbiguous, null, null, null, matches, null, null);
            case ContainerLookupResult.NotAContainer: return (TakeFromResult.ContainerNotAContainer, null, foundName, null, null, null, null);
        }

        if (containerInstance.IsLocked) return (TakeFromResult.ContainerLocked, null, foundName, null, null, null, null);
        if (!containerInstance.IsOpen) return (TakeFromResult.ContainerClosed, null, foundName, null, null, null, null);

        // Unlike TryTakeAllFromContainer, this query has no IsDiscovered filter, so every item in
        // the container can be matched by name.
        var children = save.ItemInstances
            .Where(i => i.ContainerInstanceId == containerInstance.Id)
            .ToList();
        // All needed definitions are loaded in one query and keyed by id. The lookups defs[...]
        // below expect every child's definition to exist in the world context; a missing one
        // throws KeyNotFoundException.
        var defIds = children.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        // Typo-tolerant matching against the name and aliases can give several candidates, which
        // the exact-name pass below narrows down.
        var matched = children
            .Where(i => MatchesName(defs[i.ItemDefinitionId].Name, itemName, defs[i.ItemDefinitionId].Aliases, allowTypoMatch: true))
            .ToList();
        // Disambiguate by exact name first.
        matched = DisambiguateByExactName(matched, defs, itemName);

        // An empty container, or one with no matching item, ends here with ItemNotFound. The
        // container name is still returned.
        if (matched.Count == 0) return (TakeFromResult.ItemNotFound, null, foundName, null, null, null, null);
        if (HasNameAmbiguity(matched, defs, out var ambiguousNames)) return (TakeFromResult.ItemAmbiguous, null, foundName, ambiguousNames, null, null, null);

        // If more than one instance survives the ambiguity check, the first in query order is
        // taken.
        var itemInstance = matched[0];
        var takenItemName = defs[itemInstance.ItemDefinitionId].Name;

        var triggerDoorId = containerInstance.TriggersDoorId;
        // The door state is sampled before the item moves. Only a change from unlocked to locked
        // produces feedback, and a door that was already locked stays silent.
        var doorWasLockedBefore = triggerDoorId.HasValue && IsDoorLocked(world, save, triggerDoorId.Value);

        // Clearing both ContainerInstanceId and LocationId leaves the inventory flag as the item's
        // only placement.
        itemInstance.IsInInventory = true;
        itemInstance.ContainerInstanceId = null;
        itemInstance.LocationId = null;
        // The hint is computed before SaveChanges, so any change TakePickupHint makes to the
        // instance is persisted in the same save.
        var pickupHint = TakePickupHint(defs[itemInstance.ItemDefinitionId], itemInstance);
        save.SaveChanges();

        string? feedbackOut = null;
        // IsDoorLocked is queried again after the save, so it sees the container without the taken
        // item. The fixed sentence is used when GetWeightedTriggerFeedback returns null.
        if (triggerDoorId.HasValue && !doorWasLockedBefore && IsDoorLocked(world, save, triggerDoorId.Value))
        {
            feedbackOut = GetWeightedTriggerFeedback(world, containerInstance, satisfied: false, released: true)
                          ?? "You hear a click as a door locks somewhere nearby.";
        }

        return (TakeFromResult.Success, takenItemName, foundName, null, null, feedbackOut, pickupHint);
    }

    /// <summary>
    /// One entry per item moved by TryTakeAllFromContainer, which always passes a null HintLine.
    /// </summary>
    public sealed record TakenItem(string Name, string? HintLine);

    /// <summary>Moves every discovered item that can be picked up out of the container into the player's inventory.</summary>
    public static (TakeAllFromResult result, string? containerDisplay, List<TakenItem> taken, IReadOnlyList<string>? matchedNouns, string? feedback) TryTakeAllFromContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        var (lookup, containerInstance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (TakeAllFromResult.ContainerNotFound, null, null, null, null);
            case ContainerLookupResult.Ambiguous: return (TakeAllFromResult.ContainerAmbiguous, null, null, matches, null);
            case ContainerLookupResult.NotAContainer: return (TakeAllFromResult.ContainerNotAContainer, foundName, null, null, null);
        }

        if (containerInstance.IsLocked) return (TakeAllFromResult.ContainerLocked, foundName, null, null, null);
        if (!containerInstance.IsOpen) return (TakeAllFromResult.ContainerClosed, foundName, null, null, null);

        // Only discovered items are considered, so undiscovered contents stay in the container.
        var children = save.ItemInstances
            .Where(item => item.ContainerInstanceId == containerInstance.Id && item.IsDiscovered)
            .ToList();
        var definitionIds = children.Select(item => item.ItemDefinitionId).Distinct().ToList();
        var definitionsById = world.ItemDefinitions
            .Where(definition => definitionIds.Contains(definition.Id))
            .ToDictionary(definition => definition.Id);

        // The door is sampled once before the loop, so feedback reflects the net effect of
        // removing all items together, not each one.
        var triggerDoorId = containerInstance.TriggersDoorId;
        var doorWasLockedBefore = triggerDoorId.HasValue && IsDoorLocked(world, save, triggerDoorId.Value);
        var taken = new List<TakenItem>();

        foreach (var item in children)
        {
            var def = definitionsById[item.ItemDefinitionId];
            // Items whose definition cannot be picked up are skipped without a message. They stay
            // in the container and are absent from taken.
            if (!def.CanBePickedUp)
                continue;

            item.IsInInventory = true;
            item.ContainerInstanceId = null;
            item.LocationId = null;
            // The hint is marked as shown even though no hint line is returned for bulk takes.
            item.HasShownPickupHint = true;
            taken.Add(new TakenItem(def.Name, null));
        }

        // When nothing was moved, nothing is saved. The door state is then unchanged, so the check
        // below finds no transition.
        if (taken.Count > 0)
            save.SaveChanges();

        string? feedback = null;
        if (triggerDoorId.HasValue && !doorWasLockedBefore && IsDoorLocked(world, save, triggerDoorId.Value))
        {
            feedback = GetWeightedTriggerFeedback(world, containerInstance, satisfied: false, released: true)
                       ?? "You hear a click as a door locks somewhere nearby.";
        }

        // Success is returned even when taken is empty, for example for an open container holding
        // only fixed or undiscovered items.
        return (TakeAllFromResult.Success, foundName, taken, null, feedback);
    }

    /// <summary>
    /// Unlocks a visible, locked container when the inventory holds an item whose
    /// definition id equals the container's <c>RequiredKeyItemDefinitionId</c>. Containers
    /// without a required key id report <see cref="UnlockResult.NoKeyDefined"/>; a player
    /// missing the key gets <see cref="UnlockResult.MissingKey"/>.
    /// </summary>
    public static (UnlockResult result, string? foundContainerName, IReadOnlyList<string>? matchedNouns) TryUnlockContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        var (lookup, instance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (UnlockResult.ContainerNotFound, null, null);
            case ContainerLookupResult.Ambiguous: return (UnlockResult.ContainerAmbiguous, null, matches);
            case ContainerLookupResult.NotAContainer: return (UnlockResult.ContainerNotAContainer, foundName, null);
        }

        // The lock check comes before the key lookup, so an unlocked container with no key defined
        // reports AlreadyUnlocked.
        if (!instance.IsLocked) return (UnlockResult.AlreadyUnlocked, foundName, null);
        // The definition is asserted non-null once the lookup found a container. The pattern binds
        // the nullable key id, and a null id means no key can ever open it.
        if (definition!.RequiredKeyItemDefinitionId is not { } required)
            return (UnlockResult.NoKeyDefined, foundName, null);

        // Any inventory instance of the key definition is enough, and the key is not consumed.
        var hasKey = save.ItemInstances.Any(i => i.IsInInventory && i.ItemDefinitionId == required);
        if (!hasKey) return (UnlockResult.MissingKey, foundName, null);

        instance.IsLocked = false;
        save.SaveChanges();
        return (UnlockResult.Success, foundName, null);
    }

    /// <summary>
    /// Inverse of <see cref="TryUnlockContainer"/>: relocks an unlocked closed
    /// container with its required key item.
    /// </summary>
    public static (LockResult result, string? foundContainerName, IReadOnlyList<string>? matchedNouns) TryLockContainer(
        WorldDbContext world, SaveDbContext save, PlayerState player, string containerName)
    {
        var (lookup, instance, definition, foundName, matches) = ResolveContainer(world, save, player, containerName);
        switch (lookup)
        {
            case ContainerLookupResult.NotFound: return (LockResult.ContainerNotFound, null, null);
            case ContainerLookupResult.Ambiguous: return (LockResult.ContainerAmbiguous, null, matches);
            case ContainerLookupResult.NotAContainer: return (LockResult.ContainerNotAContainer, foundName, null);
        }

        // The checks run in this order: already locked, still open, then no key. For example, an
        // open container without a key reports ContainerOpen, not NoKeyDefined.
        if (instance.IsLocked) return (LockResult.AlreadyLocked, foundName, null);
        if (instance.IsOpen) return (LockResult.ContainerOpen, foundName, null);
        if (definition!.RequiredKeyItemDefinitionId is not { } required)
            return (LockResult.NoKeyDefined, foundName, null);

        // The same key rule as in TryUnlockContainer applies: any inventory instance of the
        // required definition, kept after use.
        var hasKey = save.ItemInstances.Any(i => i.IsInInventory && i.ItemDefinitionId == required);
        if (!hasKey) return (LockResult.MissingKey, foundName, null);

        instance.IsLocked = true;
        save.SaveChanges();
        return (LockResult.Success, foundName, null);
    }

    #endregion

}
