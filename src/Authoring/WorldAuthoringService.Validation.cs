/*
 * Checks the authored world data for consistency and returns a list of readable problem messages,
 * where an empty list means no check failed. ValidateWorld opens one database context and reads
 * every table without change tracking. It keeps locations, exits, doors, areas and resource
 * definitions in memory so that later checks can reuse them, and queries other tables as each
 * check needs them. The checks run in order over resources, shop offers, crafting, areas,
 * locations and exits, reachability, object placements, hidden content, creatures, spells, story
 * events and alias collisions. Each failure appends a message and the run carries on, except when
 * the world has no locations.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Never throws for bad data and never stops at the first failure: every failed rule adds its
    /// own message, so one record can add several, and the order of messages follows the order of
    /// the checks below.
    /// </summary>
    public IReadOnlyList<string> ValidateWorld()
    {
        // The context is disposed when the method returns, so every query below has to finish
        // inside this call; AsNoTracking keeps the reads from being tracked as entities to save.
        using var dbContext = CreateContext();
        // These five tables are loaded once into lists because several later checks look them up
        // many times; `exits` in particular feeds the duplicate-direction, alias, reachability,
        // hidden-exit and patrol-route checks.
        var locations = dbContext.Locations.AsNoTracking().ToList();
        var exits = dbContext.Exits.AsNoTracking().ToList();
        var doors = dbContext.Doors.AsNoTracking().ToList();
        var areas = dbContext.Areas.AsNoTracking().ToList();
        var resources = dbContext.ResourceDefinitions.AsNoTracking().ToList();
        var problems = new List<string>();

        // Exactly one resource must be flagged as default: zero defaults, or two, each add this
        // single message rather than one per resource.
        if (resources.Count(resource => resource.IsDefault) != 1)
        {
            problems.Add("Choose exactly one default player resource.");
        }

        foreach (var resource in resources)
        {
            // A resource fails if any one of its three wordings is null, empty or whitespace, and
            // it is reported once however many are blank.
            if (string.IsNullOrWhiteSpace(resource.Name)
                || string.IsNullOrWhiteSpace(resource.SingularName)
                || string.IsNullOrWhiteSpace(resource.PluralName))
            {
                problems.Add($"Resource #{resource.Id} needs a name plus singular and plural wording.");
            }
        }

        // Only objects that reference a buy or sell resource are checked here; each of the two
        // nullable references is passed to HasInvalidAlias together with the loaded resource list.
        foreach (var item in dbContext.ItemDefinitions.AsNoTracking()
                     .Where(item => item.ResourceDefinitionId != null || item.SellResourceDefinitionId != null))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, item.ResourceDefinitionId)
                || ResourceAliasCollection.HasInvalidAlias(resources, item.SellResourceDefinitionId))
            {
                problems.Add($"Object '{item.Name}' uses a missing resource.");
            }
        }

        // npcItemIds holds object definition ids, not character ids; it is used to check each shop
        // offer's ItemDefinitionId.
        var npcIds = dbContext.NpcDefinitions.AsNoTracking().Select(npc => npc.Id).ToHashSet();
        var npcItemIds = dbContext.ItemDefinitions.AsNoTracking().Select(item => item.Id).ToHashSet();
        // One offer can add up to five messages, since the character, object, resource, stock and
        // price checks are independent; a stock of 0 fails while a price of 0 is allowed.
        foreach (var offer in dbContext.ShopOffers.AsNoTracking())
        {
            if (!npcIds.Contains(offer.NpcDefinitionId))
            {
                problems.Add($"Shop offer #{offer.Id} uses a missing character.");
            }

            if (!npcItemIds.Contains(offer.ItemDefinitionId))
            {
                problems.Add($"Shop offer #{offer.Id} uses a missing object.");
            }

            if (ResourceAliasCollection.HasInvalidAlias(resources, offer.ResourceDefinitionId))
            {
                problems.Add($"Shop offer #{offer.Id} uses a missing resource.");
            }

            if (offer.Stock < 1)
            {
                problems.Add($"Shop offer #{offer.Id} needs at least one item in stock.");
            }

            if (offer.Price < 0)
            {
                problems.Add($"Shop offer #{offer.Id} cannot have a negative price.");
            }
        }

        // Monster definitions, monster spawn overrides and location discoveries are filtered to
        // rows that actually name a reward resource before that reference is checked.
        foreach (var monster in dbContext.MonsterDefinitions.AsNoTracking()
                     .Where(monster => monster.RewardResourceDefinitionId != null))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, monster.RewardResourceDefinitionId))
            {
                problems.Add($"Creature '{monster.Name}' uses a missing reward resource.");
            }
        }

        foreach (var spawn in dbContext.MonsterSpawnPoints.AsNoTracking()
                     .Where(spawn => spawn.RewardResourceDefinitionIdOverride != null))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, spawn.RewardResourceDefinitionIdOverride))
            {
                problems.Add($"Creature spawn #{spawn.Id} uses a missing reward resource.");
            }
        }

        foreach (var discovery in dbContext.LocationDiscoveries.AsNoTracking()
                     .Where(discovery => discovery.RewardResourceDefinitionId != null))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, discovery.RewardResourceDefinitionId))
            {
                problems.Add($"Location discovery #{discovery.Id} uses a missing reward resource.");
            }
        }

        // Story conditions and actions keep their resource id in the generic EntityId column, so
        // only the kinds that refer to a resource (ResourceAtLeast, AddResource, RemoveResource)
        // are checked against resources here; other kinds are checked further down.
        foreach (var condition in dbContext.StoryEventConditions.AsNoTracking()
                     .Where(condition => condition.Kind == "ResourceAtLeast"))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, condition.EntityId))
            {
                problems.Add($"Story event condition #{condition.Id} uses a missing resource.");
            }
        }

        foreach (var action in dbContext.StoryEventActions.AsNoTracking()
                     .Where(action => action.Kind == "AddResource" || action.Kind == "RemoveResource"))
        {
            if (ResourceAliasCollection.HasInvalidAlias(resources, action.EntityId))
            {
                problems.Add($"Story event action #{action.Id} uses a missing resource.");
            }
        }

        // itemIds is reassigned further down from the loaded items list before the story-event
        // checks; designIds also serves the ingredient and taught-design checks below.
        var itemIds = dbContext.ItemDefinitions.AsNoTracking().Select(item => item.Id).ToHashSet();
        var designIds = dbContext.Designs.AsNoTracking().Select(item => item.Id).ToHashSet();
        foreach (var design in dbContext.Designs.AsNoTracking())
        {
            if (!itemIds.Contains(design.OutputItemDefinitionId))
            {
                problems.Add($"Crafting design '{design.Name}' has a missing output object.");
            }

            if (design.ProductionSeconds < 1)
            {
                problems.Add($"Crafting design '{design.Name}' must have a production time of at least one second.");
            }

            // A currency id is needed only when CurrencyCost is above zero: a cost of 5 with no
            // currency id, or with an id whose resource Category is not "Currency", is reported,
            // while a cost of 0 skips the check whatever the id holds.
            if (design.CurrencyCost > 0
                && (design.CurrencyResourceDefinitionId is not { } currencyId
                    || !dbContext.ResourceDefinitions.AsNoTracking().Any(resource =>
                        resource.Id == currencyId && resource.Category == "Currency")))
            {
                problems.Add($"Crafting design '{design.Name}' has an invalid currency cost.");
            }

            // A design must have at least one DesignComponents row; the rows themselves are
            // checked in the ingredient loop below.
            if (!dbContext.DesignComponents.AsNoTracking().Any(item => item.DesignId == design.Id))
            {
                problems.Add($"Crafting design '{design.Name}' has no resource ingredients.");
            }
        }

        // Locations need one or more production slots, while objects may provide zero; only
        // negative counts are reported for objects.
        foreach (var location in dbContext.Locations.AsNoTracking()
                     .Where(location => location.ProductionSlots < 1))
        {
            problems.Add($"Location '{location.Name}' must provide at least one production slot.");
        }

        foreach (var item in dbContext.ItemDefinitions.AsNoTracking()
                     .Where(item => item.ProductionSlots < 0))
        {
            problems.Add($"Object '{item.Name}' cannot provide a negative number of production slots.");
        }

        foreach (var ingredient in dbContext.DesignComponents.AsNoTracking())
        {
            // An ingredient passes only if its design exists, its resource passes HasInvalidAlias,
            // some object definition maps to that resource with a GoldValue above zero, and the
            // resource is not a Currency; any one failure gives the same "not backed" message.
            if (!designIds.Contains(ingredient.DesignId)
                || ResourceAliasCollection.HasInvalidAlias(
                    resources, ingredient.ResourceDefinitionId)
                || !dbContext.ItemDefinitions.AsNoTracking().Any(item =>
                    item.ResourceDefinitionId == ingredient.ResourceDefinitionId
                    && item.GoldValue > 0)
                || dbContext.ResourceDefinitions.AsNoTracking().Any(resource =>
                    resource.Id == ingredient.ResourceDefinitionId
                    && resource.Category == "Currency"))
            {
                problems.Add($"Crafting ingredient #{ingredient.Id} is not backed by a Resource object.");
            }
        }

        foreach (var node in dbContext.GatheringNodes.AsNoTracking())
        {
            // All over an in-memory list returns true when no location matches, so a deposit whose
            // LocationId matches no location is reported.
            if (locations.All(location => location.Id != node.LocationId))
            {
                problems.Add($"Gathering deposit '{node.Name}' has a missing location.");
            }

            if (ResourceAliasCollection.HasInvalidAlias(resources, node.ResourceDefinitionId))
            {
                problems.Add($"Gathering deposit '{node.Name}' has a missing resource.");
            }
        }

        foreach (var item in dbContext.ItemDefinitions.AsNoTracking()
                     .Where(item => item.TeachesDesignId != null))
        {
            // The Where above keeps only rows with a design id, which is why reading Value cannot
            // hit a null here.
            if (!designIds.Contains(item.TeachesDesignId!.Value))
            {
                problems.Add($"Object '{item.Name}' teaches a missing crafting design.");
            }
        }

        foreach (var area in areas)
        {
            if (string.IsNullOrWhiteSpace(area.Name))
            {
                problems.Add($"Area #{area.Id} has no name.");
            }

            // Only the direct parent is checked for existence; a missing ancestor further up stops
            // the cycle walk below without another message.
            if (area.ParentAreaId is { } parentId
                && areas.All(candidate => candidate.Id != parentId))
            {
                problems.Add($"Area '{area.Name}' has a missing parent Area.");
            }

            // The walk climbs parent links starting from the area's own id; for A whose parent is
            // B whose parent is A, the set grows to {A, B}, then adding A fails and a cycle is
            // reported. Each area in a cycle reports it on its own pass.
            var seen = new HashSet<int> { area.Id };
            var parent = area.ParentAreaId;
            while (parent is int ancestorId)
            {
                var ancestor = areas.FirstOrDefault(candidate => candidate.Id == ancestorId);
                if (ancestor is null)
                {
                    // A dangling parent link ends the chain; it is not treated as a cycle.
                    break;
                }
                if (!seen.Add(ancestorId))
                {
                    problems.Add($"Area '{area.Name}' is part of a parent/child cycle.");
                    break;
                }
                parent = ancestor.ParentAreaId;
            }
        }

        // Returning here skips every later check, including reachability, placements, creatures,
        // story events and alias collisions, so a world with no locations reports only the
        // problems found so far plus this one.
        if (locations.Count == 0)
        {
            problems.Add("The world has no locations.");
            return problems;
        }

        // Like the default resource, zero starting locations and several starting locations both
        // give this single message.
        if (locations.Count(location => location.IsStartingLocation) != 1)
        {
            problems.Add("Choose exactly one starting location.");
        }

        foreach (var location in locations)
        {
            if (location.AreaId is { } areaId
                && areas.All(candidate => candidate.Id != areaId))
            {
                problems.Add($"{location.Name} belongs to a missing Area.");
            }

            if (string.IsNullOrWhiteSpace(location.Name))
            {
                problems.Add($"Location #{location.Id} has no name.");
            }

            if (string.IsNullOrWhiteSpace(location.Description))
            {
                problems.Add($"{location.Name} has no description.");
            }

            // Directions are compared ignoring case, so a "North" exit and a "north" exit from the
            // same location count as duplicates.
            foreach (var group in exits
                         .Where(exit => exit.FromLocationId == location.Id)
                         .GroupBy(exit => exit.Direction, StringComparer.OrdinalIgnoreCase)
                         .Where(group => group.Count() > 1))
            {
                problems.Add($"{location.Name} has more than one exit to the {group.Key}.");
            }

            // Each exit is expanded into one entry per alias from GetRouteAliases, and a group is
            // reported only when its entries come from at least two different exit ids, so one
            // exit that repeats its own alias is not flagged.
            foreach (var group in exits
                         .Where(exit => exit.FromLocationId == location.Id)
                         .SelectMany(exit => GetRouteAliases(exit).Select(alias => new { Exit = exit, Alias = alias }))
                         .GroupBy(entry => entry.Alias, StringComparer.OrdinalIgnoreCase)
                         .Where(group => group.Select(entry => entry.Exit.Id).Distinct().Count() > 1))
            {
                problems.Add(
                    $"{location.Name} uses the route name or alias '{group.Key}' for more than one exit.");
            }

            // The label shown to players is the exit's RouteName when it is not blank, otherwise
            // its Direction when CommandParser accepts that as a direction; exits with neither are
            // left out, and two exits sharing a label, ignoring case, are reported.
            foreach (var group in exits
                         .Where(exit => exit.FromLocationId == location.Id)
                         .Select(exit => new { Exit = exit, Label = NullIfBlank(exit.RouteName) ?? (CommandParser.IsDirection(exit.Direction) ? exit.Direction : null) })
                         .Where(entry => entry.Label is not null)
                         .GroupBy(entry => entry.Label!, StringComparer.OrdinalIgnoreCase)
                         .Where(group => group.Count() > 1))
            {
                problems.Add($"{location.Name} has multiple {group.Key} routes; give each exit a player-facing route name.");
            }
        }

        // Reachability is checked only from a single start; zero or several starts are reported
        // by the count check above.
        var start = locations.Count(location => location.IsStartingLocation) == 1
            ? locations.Single(location => location.IsStartingLocation) : null;
        // A breadth-first search from the start follows every exit's ToLocationId; doors, locks
        // and discovery flags are not considered, so an exit only counts as a link in the graph
        // here.
        if (start is not null)
        {
            var reachable = new HashSet<int> { start.Id };
            var queue = new Queue<int>();
            queue.Enqueue(start.Id);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var next in exits.Where(exit => exit.FromLocationId == current).Select(exit => exit.ToLocationId))
                {
                    // HashSet.Add returns false for ids already seen, so each location is queued
                    // at most once and cycles in the exit graph cannot loop forever.
                    if (reachable.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }

            // Locations used as the source or target of an encounter generator are exempt from the
            // reachability report, even when no exit leads to them.
            var generatorLocationIds = dbContext.EncounterGenerators.AsNoTracking()
                .Select(generator => generator.LocationId)
                .Concat(dbContext.EncounterGenerators.AsNoTracking()
                    .Select(generator => generator.TargetLocationId))
                .ToHashSet();
            foreach (var unreachable in locations.Where(location =>
                         !reachable.Contains(location.Id)
                         && !generatorLocationIds.Contains(location.Id)))
            {
                problems.Add($"{unreachable.Name} cannot be reached from the starting location.");
            }
        }

        var hiddenSpawns = dbContext.SpawnPoints.AsNoTracking().Where(spawn => spawn.StartsHidden).ToList();
        var allSpawns = dbContext.SpawnPoints.AsNoTracking().ToList();
        var containerIds = dbContext.ContainerDefinitions.AsNoTracking().Select(container => container.Id).ToHashSet();
        // A placement that starts inside another must name a placement that exists, sits in the
        // same location and whose object is a container definition.
        foreach (var placement in allSpawns.Where(spawn =>
                     spawn.InitialContainerSpawnPointId != null))
        {
            var parent = allSpawns.SingleOrDefault(candidate => candidate.Id == placement.InitialContainerSpawnPointId);
            if (parent is null)
            {
                problems.Add($"Object placement #{placement.Id} starts inside a missing container placement.");
            }
            else if (parent.LocationId != placement.LocationId
                     || !containerIds.Contains(parent.ItemDefinitionId))
            {
                problems.Add($"Object placement #{placement.Id} has an invalid starting container.");
            }

            // The walk follows InitialContainerSpawnPointId upward; for #1 inside #2 inside #1,
            // the set grows to {1, 2}, the next id is 1 again, Add fails and a cycle is reported.
            // A missing parent gives a null link and ends the walk.
            var seen = new HashSet<int> { placement.Id };
            var nextParent = placement.InitialContainerSpawnPointId;
            while (nextParent is int parentId)
            {
                if (!seen.Add(parentId))
                {
                    problems.Add($"Object placement #{placement.Id} is part of a starting-container cycle.");
                    break;
                }
                nextParent = allSpawns.SingleOrDefault(candidate => candidate.Id == parentId)?.InitialContainerSpawnPointId;
            }
        }

        var features = dbContext.LocationFeatures.AsNoTracking().ToList();
        var responses = dbContext.LocationExamineResponses.AsNoTracking().ToList();
        // The fallback location name keeps the message readable when the feature's location id
        // matches no loaded location.
        foreach (var feature in features)
        {
            // A feature passes when it has its own text, or when its location has an ambient
            // response.
            if (string.IsNullOrWhiteSpace(feature.Text)
                && !responses.Any(response => response.LocationId == feature.LocationId))
            {
                var locationName = locations.FirstOrDefault(location => location.Id == feature.LocationId)?.Name
                    ?? $"location #{feature.LocationId}";
                problems.Add($"Scenery '{feature.Noun}' in {locationName} has no individual or ambient examine response.");
            }
        }

        // The ids of OpenContainer story actions are treated as spawn point ids here, matching how
        // those actions are checked against spawnPointIds below.
        var openContainerSpawnIds = dbContext.StoryEventActions.AsNoTracking()
            .Where(action => action.Kind == "OpenContainer" && action.EntityId != null)
            .Select(action => action.EntityId!.Value)
            .ToHashSet();
        foreach (var hidden in hiddenSpawns)
        {
            // A hidden placement counts as having a clue when some scenery feature reveals it or
            // when an OpenContainer story action targets it; either one is enough.
            if (!features.Any(feature => feature.RevealsSpawnPointId == hidden.Id)
                && !openContainerSpawnIds.Contains(hidden.Id))
            {
                problems.Add($"Hidden placement #{hidden.Id} has no clue that reveals it.");
            }
        }

        var items = dbContext.ItemDefinitions.AsNoTracking().ToList();
        // An object that needs an ignition tool must itself be a light source, and the tool must
        // be another existing object; naming itself as the tool adds the self-reference message.
        foreach (var item in items.Where(item => item.RequiredIgnitionItemDefinitionId != null))
        {
            if (!item.IsLightSource)
            {
                problems.Add($"Object '{item.Name}' requires an ignition tool but is not a light source.");
            }

            if (items.All(candidate => candidate.Id != item.RequiredIgnitionItemDefinitionId))
            {
                problems.Add($"Object '{item.Name}' requires a missing ignition tool.");
            }

            if (item.RequiredIgnitionItemDefinitionId == item.Id)
            {
                problems.Add($"Object '{item.Name}' cannot be its own ignition tool.");
            }
        }

        var eventRevealedExitIds = dbContext.StoryEventActions.AsNoTracking()
            .Where(action => action.Kind == "RevealExit" && action.EntityId != null)
            .Select(action => action.EntityId!.Value)
            .ToHashSet();
        // Exits with a discovery flag are grouped by direction after trimming and lower-casing,
        // and each group is judged as a whole: one exit in the group with a clue is enough for
        // every exit in it.
        foreach (var hiddenExitGroup in exits.Where(exit => !string.IsNullOrWhiteSpace(exit.DiscoveryFlag))
                     .GroupBy(exit => exit.Direction.Trim().ToLowerInvariant()))
        {
            // A concealed exit has a clue when scenery in its location points at one of its exits,
            // when a story event reveals one of its exits, or when a locked door sits on one of
            // its exits.
            if (!features.Any(feature => feature.LocationId == hiddenExitGroup.First().FromLocationId
                    && hiddenExitGroup.Any(exit => exit.Id == feature.RevealsExitId))
                && !hiddenExitGroup.Any(exit => eventRevealedExitIds.Contains(exit.Id)
                    || doors.Any(door => exit.DoorId == door.Id && door.StartsLocked)))
            {
                // The report names the first exit of the group and its location, again falling
                // back to the id when the location is not found.
                var hiddenExit = hiddenExitGroup.First();
                var locationName = locations.FirstOrDefault(location => location.Id == hiddenExit.FromLocationId)?.Name
                    ?? $"location #{hiddenExit.FromLocationId}";
                problems.Add($"The concealed {hiddenExit.Direction} exit from {locationName} has no clue that reveals it.");
            }
        }

        // Combinations are queried separately for each sequence lock; a lock with none is
        // reported, and each combination needs at least one step row.
        foreach (var sequence in dbContext.SequenceLocks.AsNoTracking())
        {
            var combinations = dbContext.SequenceLockCombinations.AsNoTracking()
                .Where(combination => combination.SequenceLockId == sequence.Id)
                .ToList();
            if (combinations.Count == 0)
            {
                problems.Add($"Sequence puzzle '{sequence.Name}' has no winning combination.");
            }
            foreach (var combination in combinations)
            {
                if (!dbContext.SequenceLockCombinationSteps.Any(step =>
                        step.SequenceLockCombinationId == combination.Id))
                {
                    problems.Add($"A combination in '{sequence.Name}' has no steps.");
                }
            }
        }

        // A character definition with no NpcSpawnPoints row is reported as not placed.
        foreach (var npc in dbContext.NpcDefinitions.AsNoTracking())
        {
            if (!dbContext.NpcSpawnPoints.Any(spawn => spawn.NpcDefinitionId == npc.Id))
            {
                problems.Add($"Character '{npc.Name}' is not placed anywhere.");
            }
        }

        foreach (var monster in dbContext.MonsterDefinitions.AsNoTracking())
        {
            var spawns = dbContext.MonsterSpawnPoints.AsNoTracking()
                .Where(candidate => candidate.MonsterDefinitionId == monster.Id)
                .ToList();
            foreach (var spawn in spawns)
            {
                // Messages use the placement's NameOverride when set, otherwise the creature's own
                // name, so two placements of one creature may read the same.
                var spawnName = spawn.NameOverride ?? monster.Name;
                if (spawn.GroupSize is < 1 or > 10)
                {
                    problems.Add($"Creature placement '{spawnName}' has a pack size outside 1–10.");
                }

                // These overrides are nullable, as the pattern on the next check shows, and a null
                // value matches neither relational pattern, so an absent override is accepted and
                // only a value outside 1 to 10 is reported.
                if (spawn.MaximumAttackersPerRoundOverride is < 1 or > 10)
                {
                    problems.Add($"Creature placement '{spawnName}' has an attacker limit outside 1–10.");
                }

                if (spawn.MinimumAttackersPerRoundOverride is < 1 or > 10)
                {
                    problems.Add($"Creature placement '{spawnName}' has a minimum attacker count outside 1–10.");
                }

                // The order check runs only when both overrides are set: minimum 4 with maximum 3
                // is reported, while minimum 4 with no maximum is not.
                if (spawn.MinimumAttackersPerRoundOverride is { } minimumAttackers
                    && spawn.MaximumAttackersPerRoundOverride is { } maximumAttackers
                    && minimumAttackers > maximumAttackers)
                {
                    problems.Add($"Creature placement '{spawnName}' has a minimum attacker count above its maximum.");
                }

                if (spawn.PlayerScalingPercent is < 0 or > 100)
                {
                    problems.Add($"Creature placement '{spawnName}' has player scaling outside 0–100%.");
                }

                if (spawn.PlayerScalingCap is < 1)
                {
                    problems.Add($"Creature placement '{spawnName}' has an invalid player-scaling cap.");
                }

                if (spawn.LootDeliveryLocationId is int lootLocationId
                    && !locations.Any(location => location.Id == lootLocationId))
                {
                    problems.Add($"Creature placement '{spawnName}' delivers loot to a missing Location.");
                }

                // SingleOrDefault queries the item table for the loot object id; a null result
                // means no object with that id exists.
                if (spawn.LootItemDefinitionId is int lootItemDefinitionId
                    && dbContext.ItemDefinitions.AsNoTracking()
                        .SingleOrDefault(candidate => candidate.Id == lootItemDefinitionId) is null)
                {
                    problems.Add($"Creature placement '{spawnName}' drops a missing object definition.");
                }

                foreach (var encounterLoot in dbContext.MonsterEncounterLoot.AsNoTracking()
                             .Where(loot => loot.MonsterSpawnPointId == spawn.Id))
                {
                    // Fixed loot needs a quantity from 1 to 99. Random loot instead needs a
                    // selection weight of at least 1 and a quantity range with a minimum of at
                    // least 1, a maximum no smaller than that minimum, and a maximum of at most
                    // 99.
                    if (!encounterLoot.IsRandom && encounterLoot.Quantity is < 1 or > 99)
                    {
                        problems.Add($"Creature placement '{spawnName}' has an invalid loot quantity.");
                    }

                    if (encounterLoot.IsRandom && encounterLoot.DropWeight < 1)
                    {
                        problems.Add($"Creature placement '{spawnName}' has random loot with no selection weight.");
                    }

                    if (encounterLoot.IsRandom
                        && (encounterLoot.MinimumQuantity < 1
                            || encounterLoot.MaximumQuantity < encounterLoot.MinimumQuantity
                            || encounterLoot.MaximumQuantity is > 99))
                    {
                        problems.Add($"Creature placement '{spawnName}' has an invalid random loot quantity range.");
                    }

                    if (!dbContext.ItemDefinitions.AsNoTracking()
                            .Any(item => item.Id == encounterLoot.ItemDefinitionId))
                    {
                        problems.Add($"Creature placement '{spawnName}' drops a missing object definition.");
                    }
                }

                // Rolls and the random pool must agree both ways: 3 rolls with no random entries
                // is reported, and so is a pool of 2 entries with 0 rolls; roll counts outside 0
                // to 20 are reported on their own.
                var lootPoolCount = dbContext.MonsterEncounterLoot.AsNoTracking()
                    .Count(loot => loot.MonsterSpawnPointId == spawn.Id && loot.IsRandom);
                if (spawn.RandomLootRolls is < 0 or > 20)
                {
                    problems.Add($"Creature placement '{spawnName}' has an invalid random loot roll count.");
                }

                if (spawn.RandomLootRolls > 0 && lootPoolCount == 0)
                {
                    problems.Add($"Creature placement '{spawnName}' rolls random loot but its random pool is empty.");
                }

                if (spawn.RandomLootRolls == 0 && lootPoolCount > 0)
                {
                    problems.Add($"Creature placement '{spawnName}' has a random loot pool but makes no random rolls.");
                }

                // The placement's overrides win over the creature's defaults, so a placement that
                // names a reward attribute still needs a positive amount from either source.
                var rewardAttribute = spawn.RewardAttributeOverride ?? monster.RewardAttribute;
                var rewardAmount = spawn.RewardAmountOverride ?? monster.RewardAmount;
                if (!string.IsNullOrWhiteSpace(rewardAttribute) && rewardAmount <= 0)
                {
                    problems.Add($"Creature placement '{spawnName}' has a reward attribute but no reward amount.");
                }

                // Patrol steps are ordered by StepOrder; only a "Patrol" behaviour, from the
                // override or else the creature, needs two steps, but any route that has steps is
                // checked link by link.
                var route = dbContext.MonsterPatrolSteps.AsNoTracking()
                    .Where(step => step.MonsterSpawnPointId == spawn.Id)
                    .OrderBy(step => step.StepOrder)
                    .ToList();
                if ((spawn.BehaviourOverride ?? monster.Behaviour) == "Patrol" && route.Count < 2)
                {
                    problems.Add($"Patrolling creature '{spawnName}' needs at least two route locations.");
                }

                // Each consecutive pair of steps needs a direct exit; index 1 compares the first
                // and second steps and reports them as "step 1 to step 2". No exit back from the
                // last step to the first is required.
                for (var index = 1; index < route.Count; index++)
                {
                    if (!exits.Any(exit => exit.FromLocationId == route[index - 1].LocationId
                            && exit.ToLocationId == route[index].LocationId))
                    {
                        problems.Add($"{spawnName}'s patrol route has no exit from step {index} to step {index + 1}.");
                    }
                }
            }
        }

        foreach (var spell in dbContext.SpellDefinitions.AsNoTracking())
        {
            // Only the three listed targeting modes are accepted, and the comparison is
            // case-sensitive, so "single" is reported.
            if (spell.TargetMode is not ("Single" or "AreaLimited" or "AreaAll"))
            {
                problems.Add($"Spell '{spell.Name}' has an unsupported targeting mode.");
            }

            if (spell.MaximumTargets is < 1 or > 10)
            {
                problems.Add($"Spell '{spell.Name}' has a maximum target count outside 1–10.");
            }
        }

        // Conditions and actions are loaded with each story event through Include so the loop
        // below reads them without extra queries.
        var storyEvents = dbContext.StoryEventDefinitions.AsNoTracking()
            .Include(item => item.Conditions)
            .Include(item => item.Actions)
            .ToList();
        var featureIds = features.Select(feature => feature.Id).ToHashSet();
        var dialogueTopicIds = dbContext.NpcDialogueTopics.AsNoTracking().Select(item => item.Id).ToHashSet();
        // itemIds and npcIds are reassigned from fresh reads before the story-event checks use
        // them.
        itemIds = items.Select(item => item.Id).ToHashSet();
        var monsterIds = dbContext.MonsterDefinitions.AsNoTracking().Select(item => item.Id).ToHashSet();
        var monsterSpawnIds = dbContext.MonsterSpawnPoints.AsNoTracking().Select(item => item.Id).ToHashSet();
        var locationIds = locations.Select(location => location.Id).ToHashSet();
        var exitIds = exits.Select(exit => exit.Id).ToHashSet();
        var doorIds = doors.Select(door => door.Id).ToHashSet();
        var spawnPointIds = dbContext.SpawnPoints.AsNoTracking().Select(item => item.Id).ToHashSet();
        npcIds = dbContext.NpcDefinitions.AsNoTracking().Select(item => item.Id).ToHashSet();
        foreach (var storyEvent in storyEvents)
        {
            if (string.IsNullOrWhiteSpace(storyEvent.Name))
            {
                problems.Add($"Story event #{storyEvent.Id} has no name.");
            }

            if (storyEvent.Actions.Count == 0)
            {
                problems.Add($"Story event '{storyEvent.Name}' has no actions.");
            }

            // An unknown trigger type falls to the default branch and counts as missing, so a
            // misspelled trigger and an "EnterLocation" trigger naming an absent location both
            // give the same message.
            var triggerExists = storyEvent.TriggerType switch
            {
                "EnterLocation" => locationIds.Contains(storyEvent.TriggerEntityId),
                "ExamineFeature" => featureIds.Contains(storyEvent.TriggerEntityId),
                "CompleteDialogue" => dialogueTopicIds.Contains(storyEvent.TriggerEntityId),
                "OpenContainer" or "TakeObject" or "UseObject" or "PressObject" => itemIds.Contains(storyEvent.TriggerEntityId),
                "DefeatCreature" => monsterIds.Contains(storyEvent.TriggerEntityId),
                "UnlockDoor" or "OpenDoor" => doorIds.Contains(storyEvent.TriggerEntityId),
                _ => false
            };
            if (!triggerExists)
            {
                problems.Add($"Story event '{storyEvent.Name}' has a missing or unsupported trigger target.");
            }

            foreach (var condition in storyEvent.Conditions.Where(condition => condition.Kind is "CarryingItem" or "NotCarryingItem"))
            {
                // A null EntityId fails the pattern and is reported the same as an id that matches
                // no object.
                if (condition.EntityId is not int entityId || !itemIds.Contains(entityId))
                {
                    problems.Add($"Story event '{storyEvent.Name}' has an inventory condition referring to a missing object.");
                }
            }

            foreach (var action in storyEvent.Actions)
            {
                if (action.Kind == "EndAdventure" && string.IsNullOrWhiteSpace(action.TextValue))
                {
                    problems.Add($"Story event '{storyEvent.Name}' ends the adventure but has no ending title.");
                }

                // The award must name one of the four listed attributes exactly and carry a number
                // from 1 to 9900; 0 or 10000 is reported.
                if (action.Kind == "AwardAttributeProgress"
                    && (action.TextValue is not ("Strength" or "Agility" or "Intelligence" or "Resolve")
                        || action.NumberValue is < 1 or > 9900))
                {
                    problems.Add($"Story event '{storyEvent.Name}' has an invalid attribute-progress award.");
                }

                // Kinds not listed, including the resource actions checked earlier, count as valid
                // here; every listed kind needs a non-null EntityId that exists in the matching id
                // set.
                var actionExists = action.Kind switch
                {
                    "RevealExit" => action.EntityId is int id && exitIds.Contains(id),
                    "UnlockDoor" or "OpenDoor" or "CloseDoor" => action.EntityId is int id && doorIds.Contains(id),
                    "UnlockContainer" or "OpenContainer" => action.EntityId is int id && spawnPointIds.Contains(id),
                    "DismissNpc" or "SummonNpc" => action.EntityId is int id && npcIds.Contains(id),
                    "RemoveItem" or "GiveItem" => action.EntityId is int id && itemIds.Contains(id),
                    "MovePlayer" => action.EntityId is int id && locationIds.Contains(id),
                    "StartEncounter" => action.EntityId is int id && monsterSpawnIds.Contains(id),
                    _ => true
                };
                if (!actionExists)
                {
                    problems.Add($"Story event '{storyEvent.Name}' has a {action.Kind} action referring to missing content.");
                }
            }
        }

        // Alias collisions among objects and among characters are collected last, by helpers that
        // add to the same problems list.
        AddItemAliasCollisions(dbContext, problems);
        AddAliasCollisions(dbContext.NpcDefinitions.AsNoTracking().Select(npc => new NamedAliases("character", npc.Id, npc.Name, npc.Aliases)).ToList(), problems);

        return problems;
    }
}
