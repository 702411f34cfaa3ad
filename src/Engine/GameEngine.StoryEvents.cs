/*
 * Runs the data-driven story events that match a trigger type and entity id, checking each event's
 * conditions against the current save and player, then applying its actions in order. Event
 * definitions, doors, exits, items, monsters and locations are read from the world context, and
 * flags, door states, item, NPC and monster instances and execution records are changed in the
 * save context. Player fields are changed directly on the passed PlayerState. Text from ShowText
 * and attribute gains is collected into one message list that the caller gets back. The file also
 * holds the attribute progress rules and a lookup that turns inventory instances into their
 * definitions.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Returns the messages produced by every event that ran, in run order, and commits save
    /// changes before returning when any event matched the trigger.
    /// </summary>
    public static IReadOnlyList<string> RunStoryEvents(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string triggerType,
        int triggerEntityId)
    {
        // Ids of once-per-save events already recorded for this save; it is added to as events run
        // so one call cannot repeat such an event.
        var executedEventIds = save.StoryEventExecutions
            .Select(item => item.StoryEventDefinitionId)
            .ToHashSet();

        // Definitions are loaded untracked with their conditions and actions, so nothing done here
        // can write back to world data. Lower Priority runs first and Id breaks ties; for example
        // priorities 5, 1, 1 with ids 7, 9, 3 run as 3, 9, 7.
        var events = world.StoryEventDefinitions
            .AsNoTracking()
            .Include(item => item.Conditions)
            .Include(item => item.Actions)
            .Where(item =>
                item.IsEnabled &&
                item.TriggerType == triggerType &&
                item.TriggerEntityId == triggerEntityId)
            .OrderBy(item => item.Priority)
            .ThenBy(item => item.Id)
            .ToList();

        var messages = new List<string>();

        foreach (var definition in events)
        {
            // A once-per-save event already in the execution set is skipped before its conditions
            // are even checked.
            if (definition.OncePerSave && executedEventIds.Contains(definition.Id))
            {
                continue;
            }

            // All returns true for an empty list, so an event with no conditions always runs, and
            // a single failing or unknown condition blocks the whole event.
            if (!definition.Conditions.All(condition => StoryEventConditionMatches(
                world,
                save,
                player,
                condition)))
            {
                continue;
            }

            // Actions run in ActionOrder and then Id, and each one sees the player and save
            // changes made by the actions before it in this same call.
            foreach (var action in definition.Actions
                .OrderBy(item => item.ActionOrder)
                .ThenBy(item => item.Id))
            {
                ApplyStoryEventAction(world, save, player, action, messages);
            }

            // The execution record is written only after the actions run, and only for
            // once-per-save events; repeatable events leave no trace in the save.
            if (definition.OncePerSave)
            {
                save.StoryEventExecutions.Add(new StoryEventExecution
                {
                    StoryEventDefinitionId = definition.Id
                });

                executedEventIds.Add(definition.Id);
            }
        }

        // SaveChanges runs when any definition matched the trigger, even if every one was then
        // skipped; with no matching definitions nothing is saved here.
        if (events.Count > 0)
        {
            save.SaveChanges();
        }

        return messages;
    }

    /// <summary>
    /// Tests one condition by its Kind string; an unrecognised Kind gives false, so a misspelled
    /// kind silently disables its event.
    /// </summary>
    private static bool StoryEventConditionMatches(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        StoryEventCondition condition)
    {
        // Flag and item kinds need TextValue or EntityId and give false when it is missing, so a
        // FlagNotSet with a blank key is false rather than true. Item checks count only instances
        // held in the inventory, and NumberValue is compared inclusively, so HealthAtMost 5 passes
        // at health 5.
        return condition.Kind switch
        {
            "FlagSet" => !string.IsNullOrWhiteSpace(condition.TextValue) &&
                         save.StoryFlags.Any(item => item.Key == condition.TextValue),
            "FlagNotSet" => !string.IsNullOrWhiteSpace(condition.TextValue) &&
                            !save.StoryFlags.Any(item => item.Key == condition.TextValue),
            "CarryingItem" => condition.EntityId.HasValue &&
                              save.ItemInstances.Any(item =>
                                  item.ItemDefinitionId == condition.EntityId.Value &&
                                  item.IsInInventory),
            "NotCarryingItem" => condition.EntityId.HasValue &&
                                 !save.ItemInstances.Any(item =>
                                     item.ItemDefinitionId == condition.EntityId.Value &&
                                     item.IsInInventory),
            "HealthAtMost" => player.CurrentHealth <= condition.NumberValue,
            "HealthAtLeast" => player.CurrentHealth >= condition.NumberValue,
            "GoldAtLeast" => player.Gold >= condition.NumberValue,
            "ResourceAtLeast" => condition.EntityId.HasValue &&
                                 GetResourceAmount(save, player, GetResource(world, condition.EntityId))
                                 >= condition.NumberValue,
            _ => false
        };
    }

    /// <summary>
    /// Applies one action by its Kind string, changing the player, the save context or the message
    /// list; unknown kinds, and actions missing the EntityId they need, do nothing.
    /// </summary>
    private static void ApplyStoryEventAction(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        StoryEventAction action,
        ICollection<string> messages)
    {
        switch (action.Kind)
        {
            case "ShowText":
                if (!string.IsNullOrWhiteSpace(action.TextValue))
                {
                    // Text is trimmed before it is shown, and blank text adds no message.
                    messages.Add(action.TextValue.Trim());
                }

                break;

            case "EndAdventure":
                player.IsAdventureComplete = true;
                // A blank TextValue falls back to the default ending title.
                player.EndingTitle = string.IsNullOrWhiteSpace(action.TextValue)
                    ? "Adventure Complete"
                    : action.TextValue.Trim();
                break;

            case "SetFlag":
                var flagToSet = action.TextValue?.Trim();
                // The flag is added only if no flag with that key exists, so setting it twice
                // stores one row.
                if (!string.IsNullOrWhiteSpace(flagToSet) &&
                    !save.StoryFlags.Any(item => item.Key == flagToSet))
                {
                    save.StoryFlags.Add(new StoryFlag
                    {
                        Key = flagToSet
                    });
                }

                break;

            case "ClearFlag":
                var flagToClear = action.TextValue?.Trim();
                if (!string.IsNullOrWhiteSpace(flagToClear))
                {
                    // Every flag row with the key is removed, so duplicates are cleared together.
                    save.StoryFlags.RemoveRange(
                        save.StoryFlags.Where(item => item.Key == flagToClear));
                }

                break;

            case "RevealExit":
                if (action.EntityId.HasValue)
                {
                    var exitId = action.EntityId.Value;
                    // A missing exit gives a null flag, and an exit with no DiscoveryFlag adds
                    // nothing.
                    var flag = world.Exits
                        .Where(item => item.Id == exitId)
                        .Select(item => item.DiscoveryFlag)
                        .SingleOrDefault();

                    if (!string.IsNullOrWhiteSpace(flag) &&
                        !save.StoryFlags.Any(item => item.Key == flag))
                    {
                        save.StoryFlags.Add(new StoryFlag
                        {
                            Key = flag
                        });
                    }
                }

                break;

            case "UnlockDoor":
                if (action.EntityId.HasValue)
                {
                    var doorId = action.EntityId.Value;
                    var door = world.Doors.SingleOrDefault(item => item.Id == doorId);
                    if (door is not null)
                    {
                        var doorState = save.DoorStates.SingleOrDefault(item => item.DoorId == doorId);
                        // With no saved state yet, the door starts from its StartsOpen value, so
                        // unlocking does not change whether it is open.
                        if (doorState is null)
                        {
                            doorState = new DoorState
                            {
                                DoorId = doorId,
                                IsOpen = door.StartsOpen
                            };
                            save.DoorStates.Add(doorState);
                        }

                        doorState.IsLocked = false;
                    }
                }

                break;

            case "OpenDoor":
                if (action.EntityId.HasValue)
                {
                    var openDoorId = action.EntityId.Value;
                    var door = world.Doors.SingleOrDefault(item => item.Id == openDoorId);
                    if (door is not null)
                    {
                        var doorState = save.DoorStates.SingleOrDefault(item => item.DoorId == openDoorId);
                        if (doorState is null)
                        {
                            // IsOpen is set to true just below, so the new state needs no starting
                            // values.
                            doorState = new DoorState
                            {
                                DoorId = openDoorId
                            };
                            save.DoorStates.Add(doorState);
                        }

                        doorState.IsLocked = false;
                        doorState.IsOpen = true;
                    }
                }

                break;

            case "CloseDoor":
                if (action.EntityId.HasValue)
                {
                    var closeDoorId = action.EntityId.Value;
                    var door = world.Doors.SingleOrDefault(item => item.Id == closeDoorId);
                    if (door is not null)
                    {
                        var doorState = save.DoorStates.SingleOrDefault(item => item.DoorId == closeDoorId);
                        if (doorState is null)
                        {
                            // StartsLocked is copied so that closing a door that has never been
                            // touched keeps its starting lock.
                            doorState = new DoorState
                            {
                                DoorId = closeDoorId,
                                IsLocked = door.StartsLocked
                            };
                            save.DoorStates.Add(doorState);
                        }

                        doorState.IsOpen = false;
                    }
                }

                break;

            case "UnlockContainer":
                if (action.EntityId.HasValue)
                {
                    var containerSpawnId = action.EntityId.Value;
                    // Containers are item instances found by the spawn point they came from;
                    // SingleOrDefault throws if two instances share that spawn id.
                    var container = save.ItemInstances
                        .SingleOrDefault(item => item.SourceSpawnPointId == containerSpawnId);

                    if (container is not null)
                    {
                        container.IsLocked = false;
                    }
                }

                break;

            case "OpenContainer":
                if (action.EntityId.HasValue)
                {
                    var openContainerSpawnId = action.EntityId.Value;
                    var container = save.ItemInstances
                        .SingleOrDefault(item => item.SourceSpawnPointId == openContainerSpawnId);

                    if (container is not null)
                    {
                        // Opening also unlocks the container and marks it discovered and revealed
                        // in one step.
                        container.IsLocked = false;
                        container.IsOpen = true;
                        container.IsDiscovered = true;
                        container.WasRevealed = true;
                    }
                }

                break;

            case "SummonNpc":
                if (action.EntityId.HasValue)
                {
                    var summonNpcId = action.EntityId.Value;
                    // Only the instance with the lowest Id for that NPC definition is moved,
                    // wherever it is now.
                    var npc = save.NpcInstances
                        .OrderBy(item => item.Id)
                        .FirstOrDefault(item => item.NpcDefinitionId == summonNpcId);

                    if (npc is not null)
                    {
                        npc.LocationId = player.CurrentLocationId;
                    }
                }

                break;

            case "DismissNpc":
                if (action.EntityId.HasValue)
                {
                    var dismissNpcId = action.EntityId.Value;
                    // Only instances of that NPC in the player's current location are sent to
                    // location 0; copies elsewhere stay put.
                    foreach (var npc in save.NpcInstances.Where(item =>
                                 item.NpcDefinitionId == dismissNpcId &&
                                 item.LocationId == player.CurrentLocationId))
                    {
                        npc.LocationId = 0;
                    }
                }

                break;

            case "DamagePlayer":
                // Negative amounts count as zero and health floors at 0; for example health 10 and
                // damage 15 leave 0.
                player.CurrentHealth = Math.Max(0, player.CurrentHealth - Math.Max(0, action.NumberValue));
                break;

            case "HealPlayer":
                // Healing is capped at MaximumHealth; for example 18 of 20 healed by 5 becomes 20.
                player.CurrentHealth = Math.Min(
                    player.MaximumHealth,
                    player.CurrentHealth + Math.Max(0, action.NumberValue));
                break;

            case "AwardAttributeProgress":
                // A null TextValue becomes an empty name, which AwardAttributeProgress treats as
                // unknown and ignores.
                var attribute = action.TextValue?.Trim() ?? "";
                var points = AwardAttributeProgress(player, attribute, action.NumberValue);
                if (points > 0)
                {
                    // The message is added only when at least one whole point was gained, and it
                    // shows the new attribute value.
                    messages.Add($"Your {attribute} increases to {GetAttributeValue(player, attribute)}.");
                }

                break;

            case "AddGold":
                player.Gold += Math.Max(0, action.NumberValue);
                break;

            case "RemoveGold":
                // Gold floors at zero, so removing 50 from 30 leaves 0.
                player.Gold = Math.Max(0, player.Gold - Math.Max(0, action.NumberValue));
                break;

            case "AddResource":
                if (action.EntityId.HasValue)
                {
                    var resourceId = action.EntityId.Value;
                    ChangeResource(
                        world,
                        save,
                        player,
                        GetResource(world, resourceId),
                        Math.Max(0, action.NumberValue));
                }

                break;

            case "RemoveResource":
                if (action.EntityId.HasValue)
                {
                    var resourceId = action.EntityId.Value;
                    // The amount is made non-negative and then negated, so a negative NumberValue
                    // removes nothing.
                    ChangeResource(
                        world,
                        save,
                        player,
                        GetResource(world, resourceId),
                        -Math.Max(0, action.NumberValue));
                }

                break;

            case "GiveItem":
                if (action.EntityId.HasValue)
                {
                    var giveItemId = action.EntityId.Value;
                    if (world.ItemDefinitions.Any(item => item.Id == giveItemId))
                    {
                        // UsesRemaining comes from the usable item's Uses, then the scroll's
                        // MaximumCharges, else stays null; each GiveItem adds a new instance.
                        var usable = world.UsableItemDefinitions.SingleOrDefault(item => item.Id == giveItemId);
                        var scroll = world.SpellScrollDefinitions.SingleOrDefault(item => item.Id == giveItemId);

                        save.ItemInstances.Add(new ItemInstance
                        {
                            ItemDefinitionId = giveItemId,
                            IsInInventory = true,
                            IsDiscovered = true,
                            UsesRemaining = usable?.Uses ?? scroll?.MaximumCharges
                        });
                    }
                }

                break;

            case "RemoveItem":
                if (action.EntityId.HasValue)
                {
                    var removeItemId = action.EntityId.Value;
                    // Only the held instance with the lowest Id is removed, so one action removes
                    // one copy.
                    var item = save.ItemInstances
                        .OrderBy(item => item.Id)
                        .FirstOrDefault(item => item.ItemDefinitionId == removeItemId && item.IsInInventory);

                    if (item is not null)
                    {
                        save.ItemInstances.Remove(item);
                    }
                }

                break;

            case "MovePlayer":
                if (action.EntityId.HasValue)
                {
                    var locationId = action.EntityId.Value;
                    // A location id that does not exist in the world leaves the player where they
                    // are.
                    if (world.Locations.Any(item => item.Id == locationId))
                    {
                        player.CurrentLocationId = locationId;
                    }
                }

                break;

            case "StartEncounter":
                if (action.EntityId.HasValue)
                {
                    var encounterSpawnId = action.EntityId.Value;
                    var spawn = world.MonsterSpawnPoints.SingleOrDefault(item => item.Id == encounterSpawnId);
                    if (spawn is not null)
                    {
                        // Single throws if the spawn's monster definition is missing from the
                        // world.
                        var definition = world.MonsterDefinitions.Single(item => item.Id == spawn.MonsterDefinitionId);
                        // Every instance from this spawn is set active, not defeated and not
                        // retreated, and moved to the spawn's location.
                        foreach (var instance in save.MonsterInstances
                                     .Where(item => item.SourceSpawnPointId == encounterSpawnId))
                        {
                            instance.IsActive = true;
                            instance.IsDefeated = false;
                            instance.HasRetreated = false;
                            instance.LocationId = spawn.LocationId;
                            if (instance.CurrentHealth <= 0)
                            {
                                // Health is restored only for instances at zero or below, using
                                // the spawn override before the definition's MaxHealth; wounded
                                // survivors keep their health.
                                instance.CurrentHealth = spawn.MaxHealthOverride ?? definition.MaxHealth;
                            }
                        }
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Adds amount to the attribute's progress and turns each full 100 into one point, returning
    /// the points gained; the name is trimmed and matched case-insensitively.
    /// </summary>
    public static int AwardAttributeProgress(PlayerState player, string attribute, int amount)
    {
        // Zero or negative amounts change nothing and return 0.
        if (amount <= 0)
        {
            return 0;
        }

        var pointsAwarded = 0;
        switch (attribute.Trim().ToLowerInvariant())
        {
            case "strength":
                player.StrengthProgress += amount;
                // The loop carries any remainder; for example progress 30 plus 250 gives 280, then
                // 180 and 80, so Strength rises by 2 and 2 is returned.
                while (player.StrengthProgress >= 100)
                {
                    player.StrengthProgress -= 100;
                    player.Strength++;
                    pointsAwarded++;
                }

                break;

            case "agility":
                player.AgilityProgress += amount;
                while (player.AgilityProgress >= 100)
                {
                    player.AgilityProgress -= 100;
                    player.Agility++;
                    pointsAwarded++;
                }

                break;

            case "intelligence":
                player.IntelligenceProgress += amount;
                while (player.IntelligenceProgress >= 100)
                {
                    player.IntelligenceProgress -= 100;
                    player.Intelligence++;
                    pointsAwarded++;
                }

                break;

            case "resolve":
                player.ResolveProgress += amount;
                while (player.ResolveProgress >= 100)
                {
                    player.ResolveProgress -= 100;
                    player.Resolve++;
                    pointsAwarded++;
                }

                break;
        }

        // An unrecognised attribute name returns 0 and leaves the player unchanged.
        return pointsAwarded;
    }

    private static int GetAttributeValue(PlayerState player, string attribute)
    {
        // Uses the same name matching as AwardAttributeProgress and returns 0 for unknown names.
        return attribute.Trim().ToLowerInvariant() switch
        {
            "strength" => player.Strength,
            "agility" => player.Agility,
            "intelligence" => player.Intelligence,
            "resolve" => player.Resolve,
            _ => 0
        };
    }

    /// <summary>
    /// Returns one definition for each held instance, in the order the instances are read, so two
    /// copies of an item give its definition twice.
    /// </summary>
    public static List<ItemDefinition> GetInventoryItems(WorldDbContext world, SaveDbContext save)
    {
        var inventoryInstances = save.ItemInstances
            .Where(i => i.IsInInventory)
            .ToList();

        // The two contexts are queried separately, so the held definition ids are collected first
        // and sent as one list to the world query.
        var definitionIds = inventoryInstances
            .Select(i => i.ItemDefinitionId)
            .Distinct()
            .ToList();

        var definitions = world.ItemDefinitions
            .Where(d => definitionIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        // The dictionary indexer throws if a held instance's definition id is missing from the
        // world.
        return inventoryInstances
            .Select(i => definitions[i.ItemDefinitionId])
            .ToList();
    }
}
