/*
 * Builds and repairs the per-run save database from the authored world database. StartNewGame
 * empties every save table and then seeds a fresh run: the player, starting designs, gathering
 * nodes, item instances, NPCs, monsters and door states. The Ensure methods add rows for world
 * content that has no save row yet, and leave existing progress alone. RemoveOrphanedInstances
 * deletes save rows whose world references are gone and returns counts, which
 * BuildOrphanedInstanceMessage turns into a sentence for the player. Only StartNewGame calls
 * SaveChanges; every other method leaves its changes tracked for the caller to commit.
 */
using Bratano.Core.Models;

namespace Bratano.Core.Data;

public static class SaveSeedData
{
    public static PlayerState StartNewGame(WorldDbContext world, SaveDbContext save)
    {
        // Every table below is cleared and committed before any new row is added, so the new run
        // never mixes with rows from an earlier one.
        save.StoryEventExecutions.RemoveRange(save.StoryEventExecutions);
        save.SequenceProgressSteps.RemoveRange(save.SequenceProgressSteps);
        save.StoryFlags.RemoveRange(save.StoryFlags);
        save.NpcInstances.RemoveRange(save.NpcInstances);
        save.MonsterSpellStates.RemoveRange(save.MonsterSpellStates);
        save.MonsterInstances.RemoveRange(save.MonsterInstances);
        save.ShopPurchases.RemoveRange(save.ShopPurchases);
        save.SaveSlotMetadata.RemoveRange(save.SaveSlotMetadata);
        save.ItemInstances.RemoveRange(save.ItemInstances);
        save.PlayerResourceBalances.RemoveRange(save.PlayerResourceBalances);
        save.KnownDesigns.RemoveRange(save.KnownDesigns);
        save.GatheringNodeStates.RemoveRange(save.GatheringNodeStates);
        save.ProductionOrders.RemoveRange(save.ProductionOrders);
        save.DynamicLayoutStates.RemoveRange(save.DynamicLayoutStates);
        save.LocationDiscoveryStates.RemoveRange(save.LocationDiscoveryStates);
        save.DoorStates.RemoveRange(save.DoorStates);
        save.PlayerStates.RemoveRange(save.PlayerStates);
        save.SaveChanges();

        // The cast to int? makes FirstOrDefault return null only when WorldMetadata has no rows,
        // so the default applies only then. An authored StartingHealth of 0 or less is clamped to
        // 1.
        var startingMaximumHealth = Math.Max(
            1,
            world.WorldMetadata
                .Select(metadata => (int?)metadata.StartingHealth)
                .FirstOrDefault() ?? WorldMetadata.DefaultStartingHealth);

        // The player starts at full health, with current health equal to the starting maximum.
        var player = new PlayerState
        {
            CurrentLocationId = ResolveStartingLocationId(world),
            StartingMaximumHealth = startingMaximumHealth,
            CurrentHealth = startingMaximumHealth
        };

        save.PlayerStates.Add(player);

        // Only designs flagged StartsKnown are granted; every other design must be learned later.
        foreach (var designId in world.Designs.Where(design => design.StartsKnown).Select(design => design.Id))
        {
            save.KnownDesigns.Add(new KnownDesign { DesignId = designId });
        }

        foreach (var node in world.GatheringNodes)
        {
            // A node authored with MaximumUses of 0 or less still starts with one use.
            save.GatheringNodeStates.Add(new GatheringNodeState
            {
                GatheringNodeId = node.Id,
                UsesRemaining = Math.Max(1, node.MaximumUses)
            });
        }

        // Keyed by spawn point id. The second pass uses it to find the instances seeded for a
        // container spawn and for the items that start inside it.
        var spawnedItemsBySpawnPoint = new Dictionary<int, List<ItemInstance>>();
        // ToDictionary throws on duplicate ids, and the indexer below throws if a spawn names an
        // item definition that does not exist.
        var itemDefinitionsById = world.ItemDefinitions.ToDictionary(item => item.Id);
        var usableItemsById = world.UsableItemDefinitions.ToDictionary(item => item.Id);
        var scrollsById = world.SpellScrollDefinitions.ToDictionary(item => item.Id);

        foreach (var spawn in world.SpawnPoints)
        {
            var itemDefinition = itemDefinitionsById[spawn.ItemDefinitionId];
            // When the item is neither usable nor a scroll, both lookups leave null. UsesRemaining
            // then takes the usable item's Uses, else the scroll's MaximumCharges, else null.
            usableItemsById.TryGetValue(spawn.ItemDefinitionId, out var usableItem);
            scrollsById.TryGetValue(spawn.ItemDefinitionId, out var scroll);

            // Gold piles (GoldValue > 0) seed exactly one instance; every other
            // item type seeds one instance per Quantity.
            var seedCount = itemDefinition.GoldValue > 0 ? 1 : Math.Max(1, spawn.Quantity);
            var seeded = new List<ItemInstance>(seedCount);

            // For example, a non-gold spawn with Quantity 3 yields three instances, and one with
            // Quantity 0 yields a single instance.
            for (var index = 0; index < seedCount; index++)
            {
                var itemInstance = new ItemInstance
                {
                    ItemDefinitionId = spawn.ItemDefinitionId,
                    SourceSpawnPointId = spawn.Id,
                    LocationId = spawn.LocationId,
                    IsLocked = spawn.StartsLocked,
                    IsOpen = spawn.StartsOpen,
                    IsBroken = spawn.StartsBroken,
                    UsesRemaining = usableItem?.Uses ?? scroll?.MaximumCharges,
                    TriggersDoorId = spawn.TriggersDoorId,
                    IsDiscovered = !spawn.StartsHidden,
                    SequenceLockId = spawn.SequenceLockId,
                    IsSequenceReset = spawn.IsSequenceReset
                };

                save.ItemInstances.Add(itemInstance);
                seeded.Add(itemInstance);
            }

            spawnedItemsBySpawnPoint[spawn.Id] = seeded;
        }

        // This commit gives the new item rows their database ids. The container pass reads those
        // ids, so this step must come before it.
        save.SaveChanges();

        // Second pass: the items of each spawn that names an initial container spawn are moved
        // into that spawn's seeded instances.
        foreach (var spawn in world.SpawnPoints.Where(spawnPoint => spawnPoint.InitialContainerSpawnPointId != null))
        {
            // A spawn with no seeded entry is skipped.
            if (!spawnedItemsBySpawnPoint.TryGetValue(spawn.Id, out var spawnedItems))
            {
                continue;
            }

            // When the container spawn was not seeded or produced no instances, the items stay at
            // their authored location.
            if (!spawnedItemsBySpawnPoint.TryGetValue(spawn.InitialContainerSpawnPointId!.Value, out var containers) || containers.Count == 0)
            {
                continue;
            }

            // Items are dealt round-robin across the container instances. For example, five items
            // and two containers go to containers 0, 1, 0, 1, 0. LocationId is cleared because a
            // contained item is placed by its container.
            for (var index = 0; index < spawnedItems.Count; index++)
            {
                spawnedItems[index].LocationId = null;
                spawnedItems[index].ContainerInstanceId = containers[index % containers.Count].Id;
            }
        }

        // One NPC instance per placement, linked back to its placement through SourceSpawnPointId.
        foreach (var npcSpawn in world.NpcSpawnPoints)
        {
            save.NpcInstances.Add(new NpcInstance
            {
                NpcDefinitionId = npcSpawn.NpcDefinitionId,
                SourceSpawnPointId = npcSpawn.Id,
                LocationId = npcSpawn.LocationId
            });
        }

        // The monster table was just emptied, so this seeds every spawn that is not a generated
        // encounter.
        EnsureMonsterInstances(world, save);

        foreach (var door in world.Doors)
        {
            save.DoorStates.Add(new DoorState
            {
                DoorId = door.Id,
                IsLocked = door.StartsLocked,
                IsOpen = door.StartsOpen
            });
        }

        // Commits the container links along with the NPCs, monsters and door states.
        save.SaveChanges();
        return player;
    }

    /// <summary>
    /// Treats each monster instance as a (spawn point, ordinal) pair. It adds any pair that has no
    /// row yet and caps health on existing rows, so running it on an existing save does not reset
    /// its monsters.
    /// </summary>
    public static void EnsureMonsterInstances(WorldDbContext world, SaveDbContext save)
    {
        // Projects to an anonymous type first and switches to AsEnumerable, so the tuples and the
        // HashSet are built in memory after the query runs.
        var existingMonsterIds = save.MonsterInstances
            .Select(monster => new
            {
                monster.SourceSpawnPointId,
                monster.SpawnOrdinal
            })
            .AsEnumerable()
            .Select(monster => (monster.SourceSpawnPointId, monster.SpawnOrdinal))
            .ToHashSet();

        var monsterHealth = world.MonsterDefinitions.ToDictionary(
            monster => monster.Id,
            monster => monster.MaxHealth);
        // A spawn's health is its override, or else its definition's MaxHealth. The indexer throws
        // if a spawn names a missing monster definition.
        var spawnHealth = world.MonsterSpawnPoints.ToDictionary(
            spawn => spawn.Id,
            spawn => spawn.MaxHealthOverride ?? monsterHealth[spawn.MonsterDefinitionId]);

        // Cap any spawn instance whose health exceeds the spawn's authored maximum.
        foreach (var monster in save.MonsterInstances)
        {
            // For example, with a spawn maximum of 20, an instance at 25 drops to 20. Instances
            // whose spawn point is no longer in the world are left alone.
            if (spawnHealth.TryGetValue(monster.SourceSpawnPointId, out var cap) && monster.CurrentHealth > cap)
            {
                monster.CurrentHealth = cap;
            }
        }

        // Generated-encounter spawns are not seeded here.
        foreach (var spawn in world.MonsterSpawnPoints.Where(spawnPoint => !spawnPoint.IsGeneratedEncounter))
        {
            // Ordinals run from 1 to GroupSize, with at least one. For GroupSize 3 where ordinal 2
            // already exists, only ordinals 1 and 3 are added.
            for (var ordinal = 1; ordinal <= Math.Max(1, spawn.GroupSize); ordinal++)
            {
                if (existingMonsterIds.Contains((spawn.Id, ordinal))) continue;

                // New monsters start at full spawn health. A hidden spawn produces an inactive
                // monster.
                save.MonsterInstances.Add(new MonsterInstance
                {
                    MonsterDefinitionId = spawn.MonsterDefinitionId,
                    SourceSpawnPointId = spawn.Id,
                    SpawnOrdinal = ordinal,
                    LocationId = spawn.LocationId,
                    CurrentHealth = spawnHealth[spawn.Id],
                    IsActive = !spawn.StartsHidden
                });
            }
        }
    }

    /// <summary>
    /// Adds a default state only for doors that have none, so saved lock and open states are kept.
    /// </summary>
    public static void EnsureDoorStates(WorldDbContext world, SaveDbContext save)
    {
        var existingDoorIds = save.DoorStates.Select(state => state.DoorId).ToHashSet();

        foreach (var door in world.Doors.Where(door => !existingDoorIds.Contains(door.Id)))
        {
            save.DoorStates.Add(new DoorState
            {
                DoorId = door.Id,
                IsLocked = door.StartsLocked,
                IsOpen = door.StartsOpen
            });
        }
    }

    public static void EnsureCraftingStates(WorldDbContext world, SaveDbContext save)
    {
        // Rehydrate any missing starting designs and gathering node states
        // without resetting existing progress.
        var knownDesignIds = save.KnownDesigns
            .Select(item => item.DesignId)
            .ToHashSet();

        // Grants a StartsKnown design only when it is not already in the set, so a design is never
        // added twice.
        foreach (var designId in world.Designs.Where(item => item.StartsKnown).Select(item => item.Id))
        {
            if (!knownDesignIds.Contains(designId))
            {
                save.KnownDesigns.Add(new KnownDesign { DesignId = designId });
            }
        }

        var existingNodes = save.GatheringNodeStates
            .Select(item => item.GatheringNodeId)
            .ToHashSet();

        // Nodes that already have a state keep their remaining uses, and only new nodes start at
        // full uses.
        foreach (var node in world.GatheringNodes.Where(item => !existingNodes.Contains(item.Id)))
        {
            save.GatheringNodeStates.Add(new GatheringNodeState
            {
                GatheringNodeId = node.Id,
                UsesRemaining = Math.Max(1, node.MaximumUses)
            });
        }
    }

    /// <summary>
    /// Works in three phases. It removes instances linked to placements that no longer exist, links
    /// unlinked instances where exactly one placement matches, then adds instances for placements
    /// that still have none.
    /// </summary>
    public static void EnsureNpcInstanceSources(WorldDbContext world, SaveDbContext save)
    {
        var placements = world.NpcSpawnPoints.ToList();
        var placementIds = placements.Select(placement => placement.Id).ToHashSet();
        // The filter on the id set runs in memory after AsEnumerable. Instances that have no
        // source link are not considered stale.
        var staleInstances = save.NpcInstances
            .Where(instance => instance.SourceSpawnPointId.HasValue)
            .AsEnumerable()
            .Where(instance => !placementIds.Contains(instance.SourceSpawnPointId!.Value))
            .ToList();

        if (staleInstances.Count > 0)
        {
            save.NpcInstances.RemoveRange(staleInstances);
        }

        // Assign a source placement only where the link is unambiguous
        // (one placement matching definition and location).
        var unlinkedInstances = save.NpcInstances
            .Where(instance => instance.SourceSpawnPointId == null)
            .ToList();

        foreach (var instance in unlinkedInstances)
        {
            // A candidate must match both definition and location. If two placements put the same
            // NPC in the same location, the instance stays unlinked.
            var candidates = placements.Where(spawn =>
                    spawn.NpcDefinitionId == instance.NpcDefinitionId &&
                    spawn.LocationId == instance.LocationId)
                .ToList();

            if (candidates.Count == 1)
            {
                instance.SourceSpawnPointId = candidates[0].Id;
            }
        }

        var existingSourceIds = save.NpcInstances
            .Where(instance => instance.SourceSpawnPointId != null)
            .Select(instance => instance.SourceSpawnPointId!.Value)
            .ToHashSet();

        // A placement with no linked instance gets a new one, unless an unlinked instance with the
        // same definition and location exists. That unlinked instance is taken to stand for the
        // placement, which avoids a duplicate NPC.
        foreach (var placement in placements.Where(placement => !existingSourceIds.Contains(placement.Id)))
        {
            var matchingLegacy = save.NpcInstances.Any(instance =>
                instance.SourceSpawnPointId == null &&
                instance.NpcDefinitionId == placement.NpcDefinitionId &&
                instance.LocationId == placement.LocationId);

            if (!matchingLegacy)
            {
                save.NpcInstances.Add(new NpcInstance
                {
                    NpcDefinitionId = placement.NpcDefinitionId,
                    SourceSpawnPointId = placement.Id,
                    LocationId = placement.LocationId
                });
            }
        }
    }

    /// <summary>
    /// Only sets IsDiscovered to true, for items whose source spawn is not authored hidden. It
    /// never hides an item, and items with no source spawn are left alone.
    /// </summary>
    public static void EnsureAuthoredItemVisibility(WorldDbContext world, SaveDbContext save)
    {
        var visibleAuthoredSpawnIds = world.SpawnPoints
            .Where(spawn => !spawn.StartsHidden)
            .Select(spawn => spawn.Id)
            .ToHashSet();

        foreach (var instance in save.ItemInstances
                     .Where(instance => instance.SourceSpawnPointId != null && !instance.IsDiscovered))
        {
            if (visibleAuthoredSpawnIds.Contains(instance.SourceSpawnPointId!.Value))
            {
                instance.IsDiscovered = true;
            }
        }
    }

    /// <summary>
    /// Removes save rows that point at world content no longer present after a
    /// content update. This keeps active runs loadable without resetting the
    /// player: player-owned parent items, including their nested contents, are
    /// removed when the authored content they came from disappears.
    /// </summary>
    public static OrphanedSaveInstanceSummary RemoveOrphanedInstances(WorldDbContext world, SaveDbContext save)
    {
        var validItemDefinitionIds = world.ItemDefinitions.Select(item => item.Id).ToHashSet();
        var validMonsterDefinitionIds = world.MonsterDefinitions.Select(monster => monster.Id).ToHashSet();
        var validMonsterSpawnPointIds = world.MonsterSpawnPoints.Select(spawn => spawn.Id).ToHashSet();
        var validSpawnPointIds = world.SpawnPoints.Select(spawn => spawn.Id).ToHashSet();
        var validDoorIds = world.Doors.Select(door => door.Id).ToHashSet();
        var validLocationIds = world.Locations.Select(location => location.Id).ToHashSet();
        var validMonsterSpellIds = world.MonsterSpells.Select(spell => spell.Id).ToHashSet();

        // An item is orphaned if its definition or source spawn is gone, or if it lies loose at a
        // missing location. Items in the inventory or inside a container are not judged by
        // LocationId.
        var orphanItemIds = save.ItemInstances
            .Where(instance =>
                !validItemDefinitionIds.Contains(instance.ItemDefinitionId)
                || (instance.SourceSpawnPointId.HasValue && !validSpawnPointIds.Contains(instance.SourceSpawnPointId.Value))
                || (instance.LocationId.HasValue
                    && !instance.IsInInventory
                    && instance.ContainerInstanceId == null
                    && !validLocationIds.Contains(instance.LocationId.Value)))
            .Select(instance => instance.Id)
            .ToHashSet();

        // Breadth-first walk down the containment tree. HashSet.Add returns false for ids already
        // collected, so each id is queued once and the loop ends even on cyclic links. For
        // example, an orphaned chest holding a bag that holds a coin removes all three.
        var queuedParents = new Queue<int>(orphanItemIds);
        while (queuedParents.Count > 0)
        {
            var parentId = queuedParents.Dequeue();
            // ToList runs the child query before the in-memory Add filter is applied to the
            // results.
            foreach (var childId in save.ItemInstances
                         .Where(instance => instance.ContainerInstanceId == parentId)
                         .Select(instance => instance.Id)
                         .ToList()
                         .Where(childId => orphanItemIds.Add(childId)))
            {
                queuedParents.Enqueue(childId);
            }
        }

        // A monster is orphaned when its definition, spawn point or location is missing.
        var orphanMonsterIds = save.MonsterInstances
            .Where(instance =>
                !validMonsterDefinitionIds.Contains(instance.MonsterDefinitionId)
                || !validMonsterSpawnPointIds.Contains(instance.SourceSpawnPointId)
                || !validLocationIds.Contains(instance.LocationId))
            .Select(instance => instance.Id)
            .ToHashSet();

        var orphanDoorStateIds = save.DoorStates
            .Where(state => !validDoorIds.Contains(state.DoorId))
            .Select(state => state.Id)
            .ToHashSet();

        // A spell state goes when its spell is gone, or when the monster it belongs to is being
        // removed in this same call.
        var orphanMonsterSpellStateIds = save.MonsterSpellStates
            .Where(state => !validMonsterSpellIds.Contains(state.MonsterSpellId) || orphanMonsterIds.Contains(state.MonsterInstanceId))
            .Select(state => state.Id)
            .ToHashSet();

        var removedItems = 0;
        // The rows are loaded by id before removal, and the reported count is the number of rows
        // actually loaded.
        if (orphanItemIds.Count > 0)
        {
            var itemRows = save.ItemInstances
                .Where(instance => orphanItemIds.Contains(instance.Id))
                .ToList();
            removedItems = itemRows.Count;
            save.ItemInstances.RemoveRange(itemRows);
        }

        var removedMonsters = 0;
        if (orphanMonsterIds.Count > 0)
        {
            var monsterRows = save.MonsterInstances
                .Where(instance => orphanMonsterIds.Contains(instance.Id))
                .ToList();
            removedMonsters = monsterRows.Count;
            save.MonsterInstances.RemoveRange(monsterRows);
        }

        var removedDoorStates = 0;
        if (orphanDoorStateIds.Count > 0)
        {
            var stateRows = save.DoorStates
                .Where(state => orphanDoorStateIds.Contains(state.Id))
                .ToList();
            removedDoorStates = stateRows.Count;
            save.DoorStates.RemoveRange(stateRows);
        }

        var removedMonsterSpellStates = 0;
        if (orphanMonsterSpellStateIds.Count > 0)
        {
            var spellRows = save.MonsterSpellStates
                .Where(state => orphanMonsterSpellStateIds.Contains(state.Id))
                .ToList();
            removedMonsterSpellStates = spellRows.Count;
            save.MonsterSpellStates.RemoveRange(spellRows);
        }

        return new OrphanedSaveInstanceSummary(
            removedItems,
            removedMonsters,
            removedDoorStates,
            removedMonsterSpellStates);
    }

    /// <summary>
    /// Returns an empty string when nothing was removed. For example, one item and three door
    /// states give "1 item entry and 3 door-state entries".
    /// </summary>
    public static string BuildOrphanedInstanceMessage(OrphanedSaveInstanceSummary summary)
    {
        var parts = new List<string>();
        if (summary.RemovedItemInstances > 0)
        {
            // The suffix picks "y" for exactly one and "ies" otherwise, which builds entry or
            // entries.
            parts.Add($"{summary.RemovedItemInstances} item entr{(summary.RemovedItemInstances == 1 ? "y" : "ies")}");
        }

        if (summary.RemovedMonsterInstances > 0)
        {
            parts.Add($"{summary.RemovedMonsterInstances} creature entr{(summary.RemovedMonsterInstances == 1 ? "y" : "ies")}");
        }

        if (summary.RemovedDoorStates > 0)
        {
            parts.Add($"{summary.RemovedDoorStates} door-state entr{(summary.RemovedDoorStates == 1 ? "y" : "ies")}");
        }

        if (summary.RemovedMonsterSpellStates > 0)
        {
            parts.Add($"{summary.RemovedMonsterSpellStates} creature spell-effect entr{(summary.RemovedMonsterSpellStates == 1 ? "y" : "ies")}");
        }

        if (parts.Count == 0)
        {
            return string.Empty;
        }

        if (parts.Count == 1)
        {
            return $"I loaded this save from an older version of the adventure and removed {parts[0]} that no longer fit this world.";
        }

        // With three or more parts, all but the last are joined by commas, giving "A, B and C".
        var last = parts[^1];
        parts.RemoveAt(parts.Count - 1);
        return $"I loaded this save from an older version of the adventure and removed {string.Join(", ", parts)} and {last} that no longer fit this world.";
    }

    /// <summary>
    /// Per-table counts of rows deleted by RemoveOrphanedInstances.
    /// </summary>
    public sealed record OrphanedSaveInstanceSummary(
        int RemovedItemInstances,
        int RemovedMonsterInstances,
        int RemovedDoorStates,
        int RemovedMonsterSpellStates);

    /// <summary>
    /// Uses the first location flagged IsStartingLocation, and otherwise the one with the lowest
    /// id. First throws if the world has no locations.
    /// </summary>
    private static int ResolveStartingLocationId(WorldDbContext world)
    {
        return world.Locations.FirstOrDefault(l => l.IsStartingLocation)?.Id
               ?? world.Locations.OrderBy(l => l.Id).First().Id;
    }
}
