/*
 * Lists the designs the player knows, checks and queues craft commands, and advances queued
 * production over time. ResolveCraft reads an optional quantity and matches the noun against known
 * design names and aliases. It then checks capabilities from the current location and nearby
 * items, component stock and currency. Once every check passes, it deducts the resources, adds a
 * ProductionOrder, saves and calls UpdateProduction. UpdateProduction groups orders by location,
 * caps concurrent units with GetProductionCapacity and replays completions in time order up to the
 * given moment. All methods share the _world definitions, the _save state, _player and _writeLine.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    /// <summary>
    /// Builds one view state per known design, ordered by DisplayOrder then Name. Components are
    /// queried per design after the list is loaded. Output quantity and production seconds are
    /// raised to at least 1. An output id with no item definition shows "Missing output".
    /// </summary>
    private IReadOnlyList<KnownDesignViewState> GetKnownDesigns()
    {
        var knownIds = _save.KnownDesigns.AsNoTracking().Select(item => item.DesignId).ToHashSet();
        var outputNames = _world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        return _world.Designs.AsNoTracking().Where(design => knownIds.Contains(design.Id)).OrderBy(design => design.DisplayOrder).ThenBy(design => design.Name).ToList()
            .Select(design =>
            {
                var components = _world.DesignComponents.AsNoTracking().Where(item => item.DesignId == design.Id).ToList().Select(item => GameEngine.FormatResource(GameEngine.GetResource(_world, item.ResourceDefinitionId), item.Quantity)).ToList();
                // Currency is null unless the cost is positive and a resource id is set, so a cost
                // of 0 with an id still shows no currency.
                var currency = design.CurrencyCost <= 0 || design.CurrencyResourceDefinitionId is not { } resourceId ? null : GameEngine.FormatResource(GameEngine.GetResource(_world, resourceId), design.CurrencyCost);
                return new KnownDesignViewState(
                    design.Name,
                    $"{Math.Max(1, design.OutputQuantity)} × {outputNames.GetValueOrDefault(design.OutputItemDefinitionId) ?? "Missing output"}",
                    components,
                    currency,
                    ParseCapabilities(design.RequiredCapability).ToList(),
                    Math.Max(1, design.ProductionSeconds));
            }).ToList();
    }

    /// <summary>
    /// Normalizes the noun and compares it with the name and with each semicolon-separated alias,
    /// dropping empty alias entries. For example, aliases "sword;;blade" give the candidates name,
    /// "sword" and "blade".
    /// </summary>
    private static bool AuthoredNameMatches(string name, string? aliases, string noun)
    {
        var wanted = NormalizeContextText(noun);
        return new[] { name }.Concat((aliases ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)).Any(candidate => NormalizeContextText(candidate) == wanted);
    }

    /// <summary>
    /// Returns each required capability that neither the current location's CraftingCapabilities
    /// nor the ToolCapabilities of any item carried or lying at the location supplies. Comparison
    /// ignores case, and duplicate requirements are reported once. An empty requirement returns
    /// early, before the location is loaded.
    /// </summary>
    private IReadOnlyList<string> MissingCraftingCapabilities(string requiredCapabilities)
    {
        var required = requiredCapabilities.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (required.Count == 0) return Array.Empty<string>();
        var location = _world.Locations.AsNoTracking().Single(item => item.Id == _player.CurrentLocationId);
        var accessibleIds = _save.ItemInstances.Where(item => item.IsInInventory || item.LocationId == _player.CurrentLocationId).Select(item => item.ItemDefinitionId).Distinct().ToList();
        var supplied = ParseCapabilities(location.CraftingCapabilities).Concat(_world.ItemDefinitions.AsNoTracking()
            .Where(item => accessibleIds.Contains(item.Id)).AsEnumerable().SelectMany(item => ParseCapabilities(item.ToolCapabilities))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return required.Where(capability => !supplied.Contains(capability)).ToList();
    }

    /// <summary>
    /// Splits on ';', trimming entries and dropping empty ones, so " forge ; ;anvil" yields "forge"
    /// and "anvil".
    /// </summary>
    private static IEnumerable<string> ParseCapabilities(string capabilities) => capabilities.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A null id means no station is required. Otherwise an instance of that definition must be in
    /// the inventory or at the current location.
    /// </summary>
    private bool HasStation(int? definitionId) => definitionId is null || _save.ItemInstances.Any(item => item.ItemDefinitionId == definitionId && (item.LocationId == _player.CurrentLocationId || item.IsInInventory));

    /// <summary>
    /// Text counterpart of GetKnownDesigns, writing one line per known design with its components,
    /// cost and per-unit duration.
    /// </summary>
    private void WriteDesigns()
    {
        var knownIds = _save.KnownDesigns.AsNoTracking().Select(item => item.DesignId).ToHashSet();
        var designs = _world.Designs.AsNoTracking().Where(item => knownIds.Contains(item.Id)).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Name).ToList();
        if (designs.Count == 0)
        {
            _writeLine("You have not learned any designs yet.");
            _writeLine("");
            return;
        }
        _writeLine("KNOWN DESIGNS");
        foreach (var design in designs)
        {
            var components = _world.DesignComponents.AsNoTracking().Where(item => item.DesignId == design.Id).ToList()
                .Select(item => GameEngine.FormatResource(GameEngine.GetResource(_world, item.ResourceDefinitionId), item.Quantity));
            var recipe = string.Join(", ", components);
            if (design.CurrencyCost > 0 && design.CurrencyResourceDefinitionId is { } resourceDefinitionId)
            {
                var currency = GameEngine.FormatResource(GameEngine.GetResource(_world, resourceDefinitionId), design.CurrencyCost);
                // With no components the recipe is only the cost part; otherwise the cost follows
                // the components after a dash.
                recipe = string.IsNullOrWhiteSpace(recipe) ? $"cost: {currency}" : $"{recipe} — cost: {currency}";
            }
            _writeLine($"  {design.Name} — {recipe} — {FormatProductionDuration(design.ProductionSeconds)} each");
        }
        _writeLine("Type 'craft <name>' or 'craft <quantity> <name>' to begin production.");
        _writeLine("");
    }

    /// <summary>
    /// Values below 1 count as 1. Examples: 1 gives "1 second", 45 gives "45 seconds", 120 gives "2
    /// minutes", 125 gives "2m 5s".
    /// </summary>
    private static string FormatProductionDuration(int seconds)
    {
        seconds = Math.Max(1, seconds);
        if (seconds < 60) return $"{seconds} second{(seconds == 1 ? "" : "s")}";
        var minutes = seconds / 60;
        var remainingSeconds = seconds % 60;
        return remainingSeconds == 0 ? $"{minutes} minute{(minutes == 1 ? "" : "s")}" : $"{minutes}m {remainingSeconds}s";
    }

    private void ResolveCraft(string noun)
    {
        if (string.IsNullOrWhiteSpace(noun))
        {
            _writeLine("Craft what?");
            _writeLine("");
            return;
        }

        var (requestedQuantity, designNoun) = ParseProductionQuantity(noun);

        var knownIds = _save.KnownDesigns.Select(item => item.DesignId).ToHashSet();
        // AsEnumerable moves the alias match into memory, because AuthoredNameMatches is a C#
        // method run after the known-id filter.
        var designs = _world.Designs.AsNoTracking().Where(item => knownIds.Contains(item.Id)).AsEnumerable()
            .Where(item => AuthoredNameMatches(item.Name, item.Aliases, designNoun)).ToList();
        if (designs.Count == 0) { _writeLine("You do not know how to make that."); _writeLine(""); return; }
        if (designs.Count > 1) { _writeLine("Which do you mean: " + string.Join(" or ", designs.Select(item => item.Name)) + "?"); _writeLine(""); return; }

        var design = designs[0];
        var missingCapabilities = MissingCraftingCapabilities(design.RequiredCapability);
        if (missingCapabilities.Count > 0)
        {
            _writeLine("You still need access to: " + string.Join(", ", missingCapabilities) + ".");
            _writeLine("");
            return;
        }

        var components = _world.DesignComponents.AsNoTracking().Where(item => item.DesignId == design.Id).ToList();
        // Need per component is Quantity × requestedQuantity, and the shortfall shown is need
        // minus stock. Example: 3 per unit × 4 units = 12 needed, 7 held, so 5 are reported.
        var missing = components.Where(item => GameEngine.GetResourceAmount(_save, _player, GameEngine.GetResource(_world, item.ResourceDefinitionId)) < (long)item.Quantity * requestedQuantity)
            .Select(item => GameEngine.FormatResource(GameEngine.GetResource(_world, item.ResourceDefinitionId), item.Quantity * requestedQuantity - GameEngine.GetResourceAmount(_save, _player, GameEngine.GetResource(_world, item.ResourceDefinitionId))))
            .ToList();
        if (missing.Count > 0)
        {
            _writeLine("You still need " + string.Join(", ", missing) + ".");
            _writeLine("");
            return;
        }

        ResourceDefinition? currency = null;
        if (design.CurrencyCost > 0 && design.CurrencyResourceDefinitionId is { } resourceDefinitionId)
        {
            currency = GameEngine.GetResource(_world, resourceDefinitionId);
            // The resource must be in category "Currency"; otherwise crafting is refused even when
            // the player holds enough of it.
            if (currency.Category != "Currency" || GameEngine.GetResourceAmount(_save, _player, currency) < (long)design.CurrencyCost * requestedQuantity)
            {
                _writeLine($"You need {GameEngine.FormatResource(currency, design.CurrencyCost * requestedQuantity)} to pay the production cost.");
                _writeLine("");
                return;
            }
        }

        // Checked before any deduction, so a design with an invalid output consumes nothing.
        var output = _world.ItemDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == design.OutputItemDefinitionId);
        if (output is null)
        {
            _writeLine("This design has no valid result. The adventure needs correcting.");
            _writeLine("");
            return;
        }

        // Deductions run only after every check above has passed.
        foreach (var component in components)
            GameEngine.ChangeResource(_world, _save, _player, GameEngine.GetResource(_world, component.ResourceDefinitionId), -component.Quantity * requestedQuantity);
        if (currency is not null)
            GameEngine.ChangeResource(_world, _save, _player, currency, -design.CurrencyCost * requestedQuantity);

        // The same timestamp becomes the order's queue time and the replay time, so a free slot
        // starts the order at once.
        var queuedAt = DateTime.UtcNow;
        _save.ProductionOrders.Add(new ProductionOrder { DesignId = design.Id, LocationId = _player.CurrentLocationId, QuantityRequested = requestedQuantity, QueuedAtUtc = queuedAt });
        _hasUnsavedChanges = true;
        // Persists the deductions and the new order before UpdateProduction, which may save again.
        _save.SaveChanges();
        UpdateProduction(queuedAt);

        var result = requestedQuantity == 1 ? output.Name : $"{requestedQuantity} × {output.Name}";
        _writeLine(string.IsNullOrWhiteSpace(design.CraftText)
            ? $"Production begins: {result}. Each unit takes {FormatProductionDuration(design.ProductionSeconds)}."
            : design.CraftText);
        _writeLine("");
    }

    /// <summary>
    /// "3 iron sword" gives (3, "iron sword"); "0 x" clamps to 1 and "5000 x" clamps to 999. "iron
    /// sword" gives (1, "iron sword"). A lone "3" splits into one part, so it gives (1, "3").
    /// </summary>
    private static (int Quantity, string Noun) ParseProductionQuantity(string noun)
    {
        var parts = noun.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && int.TryParse(parts[0], out var quantity) ? (Math.Clamp(quantity, 1, 999), parts[1]) : (1, noun.Trim());
    }

    /// <summary>
    /// Base slots come from the location, raised to at least 1; a missing location reads 0 and so
    /// also gives 1. Each placed (not carried) instance whose definition has tool capabilities and
    /// positive ProductionSlots adds those slots, counted per instance. Example: base 0 plus two
    /// placed instances of 2 slots each gives 5. The result is clamped to 1..100.
    /// </summary>
    private int GetProductionCapacity(int locationId)
    {
        var baseCapacity = _world.Locations.AsNoTracking().Where(item => item.Id == locationId).Select(item => item.ProductionSlots).SingleOrDefault();
        var providerDefinitionIds = _save.ItemInstances.AsNoTracking()
            .Where(instance => instance.LocationId == locationId && !instance.IsInInventory)
            .Select(instance => instance.ItemDefinitionId).ToList();
        var slotsByDefinition = _world.ItemDefinitions.AsNoTracking()
            .Where(definition => providerDefinitionIds.Contains(definition.Id) && definition.ToolCapabilities != string.Empty && definition.ProductionSlots > 0)
            .ToDictionary(definition => definition.Id, definition => definition.ProductionSlots);
        var providedSlots = providerDefinitionIds.Sum(id => slotsByDefinition.GetValueOrDefault(id));
        return Math.Clamp(Math.Max(1, baseCapacity) + providedSlots, 1, 100);
    }

    private void UpdateProduction(DateTime utcNow)
    {
        var orders = _save.ProductionOrders.OrderBy(item => item.QueuedAtUtc).ThenBy(item => item.Id).ToList();
        if (orders.Count == 0) return;
        // Durations are at least 1 second, and a design id missing here also falls back to 1
        // second.
        var durations = _world.Designs.AsNoTracking().ToDictionary(item => item.Id, item => Math.Max(1, item.ProductionSeconds));
        var changed = false;

        foreach (var group in orders.GroupBy(item => item.LocationId))
        {
            var locationOrders = group.ToList();
            var capacity = GetProductionCapacity(group.Key);
            // Starts waiting, unfinished orders in Id order, since all their completion keys are
            // null, until active units reach capacity. A negative count takes nothing. A unit
            // starts at the later of its queue time and the given time, so it never starts before
            // it was queued. StartedAtUtc is set only on first start.
            void Assign(DateTime started)
            {
                var active = locationOrders.Count(item => item.NextUnitCompletionUtc is not null);
                foreach (var pending in locationOrders.Where(item => item.NextUnitCompletionUtc is null && item.QuantityCompleted < item.QuantityRequested).OrderBy(item => item.NextUnitCompletionUtc).ThenBy(item => item.Id).Take(capacity - active))
                {
                    pending.StartedAtUtc ??= started;
                    changed = true;
                    pending.NextUnitCompletionUtc = (pending.QueuedAtUtc > started ? pending.QueuedAtUtc : started).AddSeconds(durations.GetValueOrDefault(pending.DesignId, 1));
                }
            }
            // Starting from the earliest queue time lets the replay begin in the past rather than
            // at utcNow.
            Assign(locationOrders.Min(item => item.QueuedAtUtc));
            // Takes the earliest due completion, ties by Id. A finished order frees its slot at
            // completedAt, and waiting orders start from that moment; an unfinished one schedules
            // its next unit back to back. Example: capacity 1, 60-second units, A (2 units) and B
            // queued at 0, now 150. A completes at 60 and 120, then B starts at 120 and is due at
            // 180, so the loop stops.
            while (locationOrders.Where(item => item.NextUnitCompletionUtc <= utcNow).OrderBy(item => item.NextUnitCompletionUtc).ThenBy(item => item.Id).FirstOrDefault() is { } order && order.NextUnitCompletionUtc is { } completedAt)
            {
                order.QuantityCompleted++;
                changed = true;
                if (order.QuantityCompleted >= order.QuantityRequested) { order.NextUnitCompletionUtc = null; Assign(completedAt); }
                else order.NextUnitCompletionUtc = completedAt.AddSeconds(durations.GetValueOrDefault(order.DesignId, 1));
            }
            // Fills any slot still free at the current time.
            Assign(utcNow);
        }
        // Save only when a unit started or finished.
        if (!changed) return;
        _hasUnsavedChanges = true;
        _save.SaveChanges();
    }
}
