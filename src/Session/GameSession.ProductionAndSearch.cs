/*
 * Runs production orders, gathering, design learning, story triggers, the stats display and
 * location searches for a game session, reading definitions from _world and mutable progress from
 * _save. Production listing and collection both call UpdateProduction first, so completion counts
 * match the current time before anything is shown or collected. Collecting, gathering, searching
 * and learning a design each set _hasUnsavedChanges and call _save.SaveChanges before or while
 * reporting. All output goes through _writeLine, and most responses end with an empty line.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession
{
    /// <summary>
    /// Builds one view row per production order, sorted by queue time and then Id, and silently
    /// drops orders whose design is absent from _world. Status is chosen in this order: any
    /// completed but uncollected units give Ready, then a fully completed order gives Collected,
    /// then a missing start time gives Queued, and otherwise In progress.
    /// </summary>
    private IReadOnlyList<ProductionOrderViewState> GetProductionOrders(DateTime utcNow)
    {
        // Designs and location names are loaded once into dictionaries, so the per-order lookups
        // below do not query the database again.
        var designs = _world.Designs.AsNoTracking().ToDictionary(item => item.Id);
        var locations = _world.Locations.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);

        // ToList materialises the orders before the Where and Select, so the dictionary lookups
        // run in memory.
        return _save.ProductionOrders.AsNoTracking()
            .OrderBy(item => item.QueuedAtUtc)
            .ThenBy(item => item.Id)
            .ToList()
            .Where(item => designs.ContainsKey(item.DesignId))
            .Select(item =>
            {
                var design = designs[item.DesignId];
                // Example: requested 3, completed 2 and collected 1 gives Ready. Requested 3,
                // completed 3 and collected 3 gives Collected.
                var status = item.QuantityCompleted - item.QuantityCollected > 0
                    ? "Ready"
                    : item.QuantityCompleted >= item.QuantityRequested ? "Collected"
                    : item.StartedAtUtc is null ? "Queued" : "In progress";
                // Example: next unit due at 10:05 with utcNow at 10:00 gives 5 minutes. A past due
                // time gives zero, and no due time gives null.
                var remaining = item.NextUnitCompletionUtc is { } next
                    ? next > utcNow ? next - utcNow : TimeSpan.Zero
                    : (TimeSpan?)null;
                // OutputQuantity is floored at 1, so item counts derived from it are never
                // multiplied by zero.
                return new ProductionOrderViewState(
                    item.Id,
                    design.Name,
                    locations.GetValueOrDefault(item.LocationId) ?? "Unknown location",
                    item.QuantityRequested,
                    item.QuantityCompleted,
                    item.QuantityCollected,
                    Math.Max(1, design.OutputQuantity),
                    status,
                    remaining);
            })
            .ToList();
    }

    /// <summary>
    /// Collects completed units only from orders at the player's current location. Items that can
    /// be picked up go into the inventory, limited by remaining carry capacity and rounded down to
    /// whole units. Other items are placed at the location.
    /// </summary>
    public void CollectProduction()
    {
        UpdateProduction(DateTime.UtcNow);
        // This query is tracked, unlike the definition reads, so the QuantityCollected changes
        // below are written by SaveChanges.
        var orders = _save.ProductionOrders
            .Where(item => item.LocationId == _player.CurrentLocationId && item.QuantityCompleted > item.QuantityCollected)
            .OrderBy(item => item.Id)
            .ToList();
        if (orders.Count == 0)
        {
            _writeLine("There is no completed production to collect here.");
            _writeLine("");
            return;
        }

        var designs = _world.Designs.AsNoTracking().ToDictionary(item => item.Id);
        var collected = new List<string>();
        foreach (var order in orders)
        {
            if (!designs.TryGetValue(order.DesignId, out var design))
            {
                continue;
            }

            var item = _world.ItemDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == design.OutputItemDefinitionId);
            if (item is null)
            {
                continue;
            }

            // Units are order quantities, and each unit yields OutputQuantity items. Example: 3
            // uncollected units with an output of 2 give an itemLimit of 6.
            var quantityToCollect = order.QuantityCompleted - order.QuantityCollected;
            var itemLimit = quantityToCollect * Math.Max(1, design.OutputQuantity);
            if (item.CanBePickedUp)
            {
                var load = GameEngine.GetCarryingLoad(_world, _save);
                var itemWeight = Math.Max(0, item.WeightUnits);
                // A weight of zero means capacity is no limit. Otherwise, free capacity is divided
                // by the weight and clamped at zero. Example: capacity 100, load 88 and weight 5
                // fit 2 items.
                var fittingItemCount = itemWeight == 0 ? itemLimit : Math.Max(0, (load.Capacity - load.Load) / itemWeight);
                itemLimit = Math.Min(itemLimit, fittingItemCount);
                // Rounds down to whole units. Continuing the example, 2 fitting items with an
                // output of 2 give 1 unit and 2 items. If only 1 item fits, 0 units are collected
                // and the order is skipped below.
                quantityToCollect = Math.Min(quantityToCollect, itemLimit / Math.Max(1, design.OutputQuantity));
                itemLimit = quantityToCollect * Math.Max(1, design.OutputQuantity);
            }

            if (quantityToCollect <= 0)
            {
                continue;
            }

            // One ItemInstance is created per item, not per unit.
            for (var unit = 0; unit < itemLimit; unit++)
            {
                _save.ItemInstances.Add(new ItemInstance
                {
                    ItemDefinitionId = item.Id,
                    LocationId = item.CanBePickedUp ? null : _player.CurrentLocationId,
                    IsInInventory = item.CanBePickedUp,
                    IsDiscovered = true
                });
            }

            // QuantityCollected counts units, matching QuantityCompleted.
            order.QuantityCollected += quantityToCollect;
            collected.Add($"{itemLimit} × {item.Name}");
        }

        // Reached when every matching order was skipped, so nothing is saved.
        if (collected.Count == 0)
        {
            _writeLine("You cannot carry any of the completed items yet.");
            _writeLine("");
            return;
        }

        _hasUnsavedChanges = true;
        _save.SaveChanges();
        _writeLine("You collect " + string.Join(", ", collected) + ".");
        _writeLine("");
    }

    /// <summary>
    /// Lists every order that is not yet Collected, showing available items, a queued marker, or
    /// progress with the time to the next unit.
    /// </summary>
    private void WriteProduction()
    {
        var now = DateTime.UtcNow;
        UpdateProduction(now);
        var orders = GetProductionOrders(now).Where(item => item.Status != "Collected").ToList();
        if (orders.Count == 0)
        {
            _writeLine("There are no production orders.");
            _writeLine("");
            return;
        }

        _writeLine("PRODUCTION");
        foreach (var order in orders)
        {
            // Available items are uncollected units multiplied by the output per unit.
            var availableQuantity = (order.QuantityCompleted - order.QuantityCollected) * order.OutputQuantity;
            var detail = availableQuantity > 0
                ? $"{availableQuantity} ready to collect"
                : order.Status == "Queued"
                    ? "queued"
                    : $"{order.QuantityCompleted}/{order.QuantityRequested} complete — next in {FormatRemaining(order.TimeRemaining)}";
            _writeLine($"  {order.DesignName} — {detail} — {order.LocationName}");
        }

        _writeLine("Type 'collect production' while at the production location to collect completed items.");
        _writeLine("");
    }

    /// <summary>
    /// Null and negative values show as zero. Example: 1h 5m 3s gives "1:05:03", and 4m 7s gives
    /// "4:07".
    /// </summary>
    private static string FormatRemaining(TimeSpan? remaining)
    {
        var value = remaining ?? TimeSpan.Zero;
        if (value < TimeSpan.Zero)
        {
            value = TimeSpan.Zero;
        }
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes}:{value.Seconds:00}";
    }

    /// <summary>
    /// Gathering needs exactly one node at the current location whose name or alias matches the
    /// noun, plus all of the node's required capabilities. Node usage state is created lazily in
    /// the save, starting with the maximum number of uses.
    /// </summary>
    private void ResolveGather(string noun)
    {
        if (string.IsNullOrWhiteSpace(noun))
        {
            _writeLine("Gather what?");
            _writeLine("");
            return;
        }

        // AsEnumerable moves the name matching into memory, after the location filter has run in
        // the query.
        var candidates = _world.GatheringNodes.AsNoTracking()
            .Where(item => item.LocationId == _player.CurrentLocationId)
            .AsEnumerable()
            .Where(item => AuthoredNameMatches(item.Name, item.Aliases, noun))
            .ToList();

        if (candidates.Count == 0)
        {
            _writeLine("There is nothing like that to gather here.");
            _writeLine("");
            return;
        }

        if (candidates.Count > 1)
        {
            _writeLine("Which do you mean: " + string.Join(" or ", candidates.Select(item => item.Name)) + "?");
            _writeLine("");
            return;
        }

        var node = candidates[0];
        var missing = MissingCraftingCapabilities(node.RequiredCapability);
        if (missing.Count > 0)
        {
            _writeLine("You still need access to: " + string.Join(", ", missing) + ".");
            _writeLine("");
            return;
        }

        var state = _save.GatheringNodeStates.SingleOrDefault(item => item.GatheringNodeId == node.Id);
        if (state is null)
        {
            state = new GatheringNodeState { GatheringNodeId = node.Id, UsesRemaining = Math.Max(1, node.MaximumUses) };
            _save.GatheringNodeStates.Add(state);
        }

        // Only nodes with the AfterTurns respawn mode refill, and only once the delay has passed
        // since depletion. Example: depleted at turn 40 with a delay of 5, the node refills from
        // turn 45. Nodes with other modes stay depleted.
        if (state.UsesRemaining <= 0 && node.RespawnMode == "AfterTurns" && state.DepletedAtTurn is { } depletedTurn &&
            _player.ElapsedTurns - depletedTurn >= Math.Max(1, node.RespawnDelayTurns))
        {
            state.UsesRemaining = Math.Max(1, node.MaximumUses);
        }

        if (state.UsesRemaining <= 0)
        {
            _writeLine(string.IsNullOrWhiteSpace(node.DepletedText) ? $"The {node.Name} is depleted." : node.DepletedText);
            _writeLine("");
            return;
        }

        var resource = GameEngine.GetResource(_world, node.ResourceDefinitionId);
        GameEngine.ChangeResource(_world, _save, _player, resource, Math.Max(1, node.YieldQuantity));
        state.UsesRemaining -= 1;
        // The depletion turn is recorded only when the last use is spent, and it anchors the
        // respawn check above.
        if (state.UsesRemaining == 0)
        {
            state.DepletedAtTurn = _player.ElapsedTurns;
        }
        // Advances TurnsRequired minus one turns here. A node needing 3 turns advances 2, and one
        // needing 0 or 1 advances none.
        AdvanceAdditionalTurns(Math.Max(1, node.TurnsRequired) - 1);
        _hasUnsavedChanges = true;
        _save.SaveChanges();

        _writeLine(string.IsNullOrWhiteSpace(node.GatherText)
            ? "You gather " + GameEngine.FormatResource(resource, Math.Max(1, node.YieldQuantity)) + "."
            : node.GatherText);
        _writeLine("You now have " + GameEngine.FormatResource(resource, GameEngine.GetResourceAmount(_save, _player, resource)) + ".");
        _writeLine("");
    }

    /// <summary>
    /// Each turn increments ElapsedTurns, ticks light sources and reports the ones that went out,
    /// then advances patrols and processes encounter respawns, in that order.
    /// </summary>
    private void AdvanceAdditionalTurns(int count)
    {
        for (var index = 0; index < count; index += 1)
        {
            _player.ElapsedTurns += 1;
            var extinguishedSources = GameEngine.TickLightSources(_world, _save);
            foreach (var source in extinguishedSources.Extinguished)
            {
                _writeLine($"Your {source} flickers and goes out.");
            }

            AdvancePatrols();
            ProcessEncounterRespawns(false);
        }
    }

    /// <summary>
    /// Uses the first item definition whose name or alias matches. It does nothing if that item
    /// teaches no design, if the design is already known, or if the design is missing from _world.
    /// </summary>
    private void LearnDesignFromItem(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName))
        {
            return;
        }

        var itemDefinition = _world.ItemDefinitions.AsNoTracking().AsEnumerable()
            .FirstOrDefault(item => AuthoredNameMatches(item.Name, item.Aliases, itemName));
        if (itemDefinition?.TeachesDesignId is not { } designId || _save.KnownDesigns.Any(item => item.DesignId == designId))
        {
            return;
        }

        var design = _world.Designs.AsNoTracking().SingleOrDefault(item => item.Id == designId);
        if (design is null)
        {
            return;
        }

        _save.KnownDesigns.Add(new KnownDesign { DesignId = designId });
        _hasUnsavedChanges = true;
        _save.SaveChanges();
        _writeLine($"You learn the {design.Name} design.");
    }

    /// <summary>
    /// Marks the session unsaved only when at least one story message was produced. It does not
    /// call SaveChanges itself.
    /// </summary>
    private void RunStoryEvent(string triggerType, int entityId)
    {
        var messages = GameEngine.RunStoryEvents(_world, _save, _player, triggerType, entityId);
        foreach (var message in messages)
        {
            _writeLine(message);
        }
        if (messages.Count > 0)
        {
            _hasUnsavedChanges = true;
        }
    }

    private void RunObjectStoryEvent(string triggerType, string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName))
        {
            return;
        }

        // Matches the item name exactly, without the alias matching used by gathering and design
        // learning.
        var itemId = _world.ItemDefinitions.AsNoTracking()
            .Where(item => item.Name == itemName)
            .Select(item => (int?)item.Id)
            .FirstOrDefault();
        if (itemId is { } definitionId)
        {
            RunStoryEvent(triggerType, definitionId);
        }
    }

    private void RunDoorStoryEvent(string triggerType, string doorNoun)
    {
        if (string.IsNullOrWhiteSpace(doorNoun))
        {
            return;
        }

        // Only doors on exits leading from the current location are considered.
        var doorIds = _world.Exits.AsNoTracking()
            .Where(exit => exit.FromLocationId == _player.CurrentLocationId && exit.DoorId != null)
            .Select(exit => exit.DoorId!.Value).Distinct().ToList();
        var matchingIds = _world.Doors.AsNoTracking()
            .Where(door => doorIds.Contains(door.Id) && (door.DisplayNoun == doorNoun || door.Name == doorNoun))
            .Select(door => door.Id).ToList();
        // The event runs only when exactly one door matches by display noun or name, so an
        // ambiguous noun triggers nothing.
        if (matchingIds.Count == 1)
        {
            RunStoryEvent(triggerType, matchingIds[0]);
        }
    }

    private void WritePlayerStats(bool qualitative)
    {
        // The qualitative form adds a descriptive line before the numeric stats.
        if (qualitative)
        {
            _writeLine("You take stock of yourself. Hardship has left its mark, but your abilities have grown through use rather than sudden revelation.");
            _writeLine("");
        }
        _writeLine($"Strength      {_player.Strength}");
        _writeLine($"Agility       {_player.Agility}");
        _writeLine($"Intelligence  {_player.Intelligence}");
        _writeLine($"Resolve       {_player.Resolve}");
        _writeLine($"Health        {_player.CurrentHealth} / {_player.MaximumHealth}");
        _writeLine("");
    }

    /// <summary>
    /// With no noun, the first unfound discovery at the current location is taken. With a noun, the
    /// first unfound one whose name or alias matches is taken. It is then marked found and grants
    /// its gold, item and attribute progress.
    /// </summary>
    private void ResolveSearch(ParsedCommand command)
    {
        if (TryBlockLocationInteraction())
        {
            return;
        }

        // Ids of discoveries already found are gathered into a set, so the query below excludes
        // them.
        var foundIds = _save.LocationDiscoveryStates.Select(state => state.LocationDiscoveryId).ToHashSet();
        var discoveries = _world.LocationDiscoveries.AsNoTracking()
            .Where(item => item.LocationId == _player.CurrentLocationId && !foundIds.Contains(item.Id))
            .ToList();
        var discovery = string.IsNullOrWhiteSpace(command.Noun)
            ? discoveries.FirstOrDefault()
            : discoveries.FirstOrDefault(item => DiscoveryNameMatches(item, command.Noun));

        if (discovery is null)
        {
            _writeLine("You search carefully, but find nothing that was not already apparent.");
            _writeLine("");
            return;
        }

        _save.LocationDiscoveryStates.Add(new LocationDiscoveryState { LocationDiscoveryId = discovery.Id });

        // The reward resource is resolved before the gold check because both the change and the
        // message below use it.
        var rewardResource = GameEngine.GetResource(_world, discovery.RewardResourceDefinitionId);
        if (discovery.GoldReward > 0)
        {
            GameEngine.ChangeResource(_world, _save, _player, rewardResource, discovery.GoldReward);
        }

        if (discovery.ItemDefinitionId is { } itemId)
        {
            // Starting uses come from the scroll's MaximumCharges if the item is a scroll,
            // otherwise from the usable item's Uses, and are otherwise null.
            var scroll = _world.SpellScrollDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == itemId);
            var usable = _world.UsableItemDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == itemId);
            _save.ItemInstances.Add(new ItemInstance
            {
                ItemDefinitionId = itemId,
                IsInInventory = true,
                IsDiscovered = true,
                UsesRemaining = scroll?.MaximumCharges ?? usable?.Uses
            });
        }

        if (!string.IsNullOrWhiteSpace(discovery.ProgressAttribute))
        {
            AwardAttributeProgress(discovery.ProgressAttribute, discovery.ProgressAmount);
        }

        _writeLine(discovery.DiscoveryText);
        if (discovery.GoldReward > 0)
        {
            _writeLine("You collect " + GameEngine.FormatResource(rewardResource, discovery.GoldReward) + ".");
        }
        _hasUnsavedChanges = true;
        _save.SaveChanges();
        _writeLine("");
    }

    /// <summary>
    /// Matching ignores case. Aliases are separated by semicolons, trimmed, and empty entries are
    /// skipped. Example: "Loose Stone; crack ;" yields "Loose Stone" and "crack".
    /// </summary>
    private static bool DiscoveryNameMatches(LocationDiscovery discovery, string noun) =>
        discovery.Name.Equals(noun, StringComparison.OrdinalIgnoreCase) ||
        discovery.Aliases.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(alias => alias.Equals(noun, StringComparison.OrdinalIgnoreCase));
}
