/*
 * Handles lighting and putting out carried light sources, decides which exits from the current
 * location can be used and describes them, adds up item weights for weighted triggers, and
 * resolves dynamic layout states. An exit is available only if its discovery flag is set, its
 * layout rules match and any door on it is unlocked and open. A layout's state is read from the
 * save row if one exists, otherwise from the world definition's initial key; arrival triggers
 * create or overwrite that row. TryLightItem, TryExtinguishItem and ApplyArrivalTrigger call
 * save.SaveChanges themselves once they change state.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;
using System.Text.Json;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Attempts to light a light-source item by name. The item must be in inventory,
    /// any required ignition tool must be carried, and a fuel source with uses left must exist.
    /// </summary>
    /// <param name="itemName">Name of the item to light</param>
    /// <returns>A named result enum plus feedback text for display</returns>
    public static (LightResult Result, string? ItemName, IReadOnlyList<string>? AmbiguousNames, string? FeedbackText)
        TryLightItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName,
            string? ignitionToolName = null)
    {
        // The inventory is loaded into memory once; the ignition-tool check further down reuses
        // this same list.
        var inInventory = save.ItemInstances.Where(i => i.IsInInventory).ToList();
        var defIds = inInventory.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        // Name matching runs in memory against each definition's name and its aliases.
        var candidates = inInventory
            .Where(i => MatchesName(defs[i.ItemDefinitionId].Name, itemName, defs[i.ItemDefinitionId].Aliases))
            .ToList();

        // The narrowed list replaces the candidates, so the empty and ambiguity checks below see
        // only what survives it.
        candidates = DisambiguateByExactName(candidates, defs, itemName);

        if (candidates.Count == 0)
            return (LightResult.ItemNotFound, null, null, null);

        // On ambiguity nothing is changed and the caller receives the competing names to show.
        if (HasNameAmbiguity(candidates, defs, out var ambiguousNames))
            return (LightResult.Ambiguous, null, ambiguousNames, null);

        // Once ambiguity is ruled out, the first remaining instance in inventory order is the one
        // acted on.
        var instance = candidates[0];
        var def = defs[instance.ItemDefinitionId];

        if (!def.IsLightSource)
            return (LightResult.NotALightSource, def.Name, null, null);

        if (instance.IsLit)
            return (LightResult.AlreadyLit, def.Name, null, null);

        // Any carried instance of the required definition counts when no tool name is given. If a
        // tool name is given, it must also match that definition's name or aliases, so nothing
        // qualifies when the definition row is missing.
        if (def.RequiredIgnitionItemDefinitionId is int ignitionDefinitionId)
        {
            var ignitionDefinition = world.ItemDefinitions.SingleOrDefault(candidate => candidate.Id == ignitionDefinitionId);
            var hasToolInInventory = inInventory.Any(candidate =>
                candidate.ItemDefinitionId == ignitionDefinitionId &&
                (string.IsNullOrWhiteSpace(ignitionToolName) ||
                 (ignitionDefinition is not null &&
                  MatchesName(ignitionDefinition.Name, ignitionToolName, ignitionDefinition.Aliases))));

            if (!hasToolInInventory)
            {
                // Item-specific text wins; otherwise the message names the tool, or uses a generic
                // phrase when its definition is missing.
                var feedbackText = !string.IsNullOrWhiteSpace(def.MissingIgnitionToolText)
                    ? def.MissingIgnitionToolText
                    : $"You need the {ignitionDefinition?.Name ?? "right ignition tool"} to light the {def.Name}.";

                return (LightResult.IgnitionToolRequired, def.Name, null, feedbackText);
            }
        }

        // The fuel checks come after the tool check, so a missing tool is reported before a
        // missing or empty battery. Lighting only checks fuel here and does not spend any uses.
        var fuelInstance = GetEffectiveFuelInstance(world, save, instance);

        // No fuel source available (no battery installed)
        if (fuelInstance is null)
            return (LightResult.NoBatteryInstalled, def.Name, null, null);

        // Fuel is depleted
        if (fuelInstance.UsesRemaining is null or <= 0)
            return (LightResult.NoFuelLeft, def.Name, null, null);

        // The lit flag is the only state change, and it happens only on success. A blank
        // IgnitionText yields null feedback.
        instance.IsLit = true;
        save.SaveChanges();

        return (LightResult.Success, def.Name, null,
            string.IsNullOrWhiteSpace(def.IgnitionText) ? null : def.IgnitionText);
    }

    /// <summary>
    /// Attempts to extinguish a light-source item by name. The item must be in inventory.
    /// </summary>
    public static (ExtinguishResult Result, string? ItemName, IReadOnlyList<string>? AmbiguousNames)
        TryExtinguishItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        // Item lookup works the same way as in TryLightItem, but putting a light out needs no tool
        // and no fuel.
        var inInventory = save.ItemInstances.Where(i => i.IsInInventory).ToList();
        var defIds = inInventory.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        var candidates = inInventory
            .Where(i => MatchesName(defs[i.ItemDefinitionId].Name, itemName, defs[i.ItemDefinitionId].Aliases))
            .ToList();

        candidates = DisambiguateByExactName(candidates, defs, itemName);

        if (candidates.Count == 0)
            return (ExtinguishResult.ItemNotFound, null, null);

        if (HasNameAmbiguity(candidates, defs, out var ambigNames))
            return (ExtinguishResult.Ambiguous, null, ambigNames);

        var instance = candidates[0];
        var def = defs[instance.ItemDefinitionId];

        if (!def.IsLightSource)
            return (ExtinguishResult.NotALightSource, def.Name, null);

        // An unlit source is reported as NotLit and is not saved again.
        if (!instance.IsLit)
            return (ExtinguishResult.NotLit, def.Name, null);

        instance.IsLit = false;
        save.SaveChanges();

        return (ExtinguishResult.Success, def.Name, null);
    }

    /// <summary>
    /// An exit with a blank DiscoveryFlag counts as discovered from the start.
    /// </summary>
    public static bool IsExitDiscovered(SaveDbContext save, Exit exit) =>
        string.IsNullOrWhiteSpace(exit.DiscoveryFlag) || IsFlagSet(save, exit.DiscoveryFlag);

    public static bool IsExitAvailable(WorldDbContext world, SaveDbContext save, Exit exit)
    {
        if (!IsExitDiscovered(save, exit))
            return false;

        if (!IsExitEnabledByLayout(world, save, exit))
            return false;

        // A doorless exit is available as soon as it is discovered and enabled by layout.
        if (exit.DoorId is not int doorId)
            return true;

        // A door id with no matching door row makes the exit unavailable. Otherwise StartsLocked
        // and StartsOpen are passed to the door checks as initial values.
        var door = world.Doors.SingleOrDefault(candidate => candidate.Id == doorId);
        if (door is null)
            return false;

        return !IsDoorLocked(world, save, doorId, door.StartsLocked)
            && IsDoorOpen(save, doorId, door.StartsOpen);
    }

    public static string DescribeExits(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        // AsEnumerable moves filtering into memory so IsExitAvailable can run per exit. Named
        // routes are left out of the listed directions.
        var availableExits = world.Exits
            .Where(e => e.FromLocationId == player.CurrentLocationId)
            .AsEnumerable()
            .Where(exit => !exit.IsNamedRoute && IsExitAvailable(world, save, exit))
            .Select(e => e.Direction)
            .ToList();

        if (availableExits.Count == 0)
        {
            // When no ordinary direction is open, the wording depends on whether a usable named
            // route still exists.
            var hasNamedRoutes = world.Exits
                .Where(exit => exit.FromLocationId == player.CurrentLocationId && exit.IsNamedRoute)
                .AsEnumerable()
                .Any(exit => IsExitAvailable(world, save, exit));

            if (hasNamedRoutes)
                return "There are no ordinary paths from here.";

            return "You cannot go anywhere from here.";
        }

        // Only the first character is upper-cased, e.g. "north" becomes "North".
        var capitalized = availableExits
            .Select(d => char.ToUpper(d[0]) + d[1..])
            .ToList();

        string exitList;
        if (capitalized.Count == 1)
        {
            exitList = capitalized[0];
        }
        else
        {
            // Example: North, East, Down gives "North, East and Down", with no comma before "and".
            var allButLast = string.Join(", ", capitalized.Take(capitalized.Count - 1));
            exitList = $"{allButLast} and {capitalized[^1]}";
        }

        return $"You can go {exitList}.";
    }

    public static int GetItemWeight(WorldDbContext world, SaveDbContext save, ItemInstance instance)
    {
        return GetItemWeight(world, save, instance, []);
    }

    /// <summary>
    /// Weight is the item's own weight plus, recursively, everything whose ContainerInstanceId
    /// points at it. The shared visited set makes an item reached twice count 0, which also ends
    /// cycles. Example: a box of weight 3 holding a coin of weight 1 gives 4.
    /// </summary>
    private static int GetItemWeight(WorldDbContext world, SaveDbContext save, ItemInstance instance, HashSet<int> visited)
    {
        if (!visited.Add(instance.Id))
            return 0;

        // A missing definition yields 0 through SingleOrDefault, and negative weights are clamped
        // to 0.
        var ownWeight = Math.Max(0, world.ItemDefinitions
            .Where(definition => definition.Id == instance.ItemDefinitionId)
            .Select(definition => definition.WeightUnits)
            .SingleOrDefault());

        var children = save.ItemInstances
            .Where(item => item.ContainerInstanceId == instance.Id)
            .ToList();

        return ownWeight + children.Sum(item => GetItemWeight(world, save, item, visited));
    }

    public static int GetTriggerLoad(WorldDbContext world, SaveDbContext save, ItemInstance trigger)
    {
        // The trigger's own weight is excluded; only what rests in it counts. Each direct child
        // starts a fresh visited set.
        return save.ItemInstances
            .Where(item => item.ContainerInstanceId == trigger.Id)
            .ToList()
            .Sum(item => GetItemWeight(world, save, item));
    }

    public static bool IsWeightedTriggerSatisfied(WorldDbContext world, SaveDbContext save, ItemInstance trigger)
    {
        // The threshold is at least 1, so an empty trigger is never satisfied, and a missing spawn
        // point also falls back to 1. Example: a minimum of 5 with a load of 4 returns false.
        var minimum = trigger.SourceSpawnPointId is int spawnId
            ? Math.Max(1, world.SpawnPoints.Where(spawn => spawn.Id == spawnId)
                .Select(spawn => spawn.MinimumTriggerWeight)
                .SingleOrDefault())
            : 1;
        return GetTriggerLoad(world, save, trigger) >= minimum;
    }

    public static string? GetWeightedTriggerFeedback(WorldDbContext world, ItemInstance trigger, bool satisfied, bool released = false)
    {
        if (trigger.SourceSpawnPointId is not int spawnId)
            return null;

        var spawn = world.SpawnPoints.SingleOrDefault(candidate => candidate.Id == spawnId);
        if (spawn is null)
            return null;

        // Priority is released text, then satisfied text, then too-light text. A release with no
        // text of its own falls through to the satisfied or unsatisfied message.
        if (released && !string.IsNullOrWhiteSpace(spawn.TriggerReleasedText))
            return spawn.TriggerReleasedText;

        if (satisfied && !string.IsNullOrWhiteSpace(spawn.TriggerSatisfiedText))
            return spawn.TriggerSatisfiedText;

        if (!satisfied && !string.IsNullOrWhiteSpace(spawn.TooLightText))
            return spawn.TooLightText;

        return null;
    }

    // ─── Dynamic layout state and exit rules ─────────────────────────────

    public static string GetDynamicLayoutState(WorldDbContext world, SaveDbContext save, int dynamicLayoutDefinitionId)
    {
        // A save row overrides the world's initial key. Single throws if the definition id does
        // not exist.
        var state = save.DynamicLayoutStates
            .SingleOrDefault(state => state.DynamicLayoutDefinitionId == dynamicLayoutDefinitionId);
        if (state is not null)
            return state.StateKey;

        return world.DynamicLayoutDefinitions
            .Where(layout => layout.Id == dynamicLayoutDefinitionId)
            .Select(layout => layout.InitialStateKey)
            .Single();
    }

    public static bool IsExitEnabledByLayout(WorldDbContext world, SaveDbContext save, Exit exit)
    {
        var rules = world.DynamicLayoutExitRules
            .Where(rule => rule.ExitId == exit.Id)
            .ToList();
        if (rules.Count == 0)
            return true;

        // Rules are grouped per layout, and every layout must currently be in one of its listed
        // states (case-insensitive). Example: layout A allows "flooded" or "drained" and layout B
        // allows "open"; the exit needs A in either state and B open.
        return rules
            .GroupBy(rule => rule.DynamicLayoutDefinitionId)
            .All(group =>
            {
                var state = GetDynamicLayoutState(world, save, group.Key);
                return group.Any(rule => rule.StateKey.Equals(state, StringComparison.OrdinalIgnoreCase));
            });
    }

    public static DynamicLocationVariant? GetDynamicLocationVariant(WorldDbContext world, SaveDbContext save, int locationId)
    {
        // Variants are materialised so the state lookup runs in memory. The first variant whose
        // key matches its layout's current state wins, in the order the database returns them.
        return world.DynamicLocationVariants
            .Where(variant => variant.LocationId == locationId)
            .ToList()
            .FirstOrDefault(variant =>
                variant.StateKey.Equals(
                    GetDynamicLayoutState(world, save, variant.DynamicLayoutDefinitionId),
                    StringComparison.OrdinalIgnoreCase));
    }

    public static ArrivalTriggerResult? ApplyArrivalTrigger(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        var trigger = world.LocationArrivalTriggers
            .SingleOrDefault(candidate => candidate.LocationId == player.CurrentLocationId);
        if (trigger is null)
            return null;

        // The flag name is namespaced by the trigger key and is only consulted or set when
        // OncePerSave is true.
        var flag = "arrival-trigger:" + trigger.TriggerKey;
        if (trigger.OncePerSave && IsFlagSet(save, flag))
            return null;

        var stateChanged = false;
        if (trigger.DynamicLayoutDefinitionId is int layoutId &&
            !string.IsNullOrWhiteSpace(trigger.TargetStateKey))
        {
            var state = save.DynamicLayoutStates
                .SingleOrDefault(candidate => candidate.DynamicLayoutDefinitionId == layoutId);
            // The save row is fetched directly so it can be updated in place; without one, the
            // current value comes from the initial key.
            var current = state?.StateKey ?? GetDynamicLayoutState(world, save, layoutId);
            if (!current.Equals(trigger.TargetStateKey, StringComparison.OrdinalIgnoreCase))
            {
                // A state row is created only when the target actually differs from the current
                // state.
                if (state is null)
                {
                    state = new DynamicLayoutState { DynamicLayoutDefinitionId = layoutId };
                    save.DynamicLayoutStates.Add(state);
                }
                state.StateKey = trigger.TargetStateKey;
                stateChanged = true;
            }
        }

        // Damage is clamped so this trigger never brings health below 1. Example: health 5 with
        // damage 10 takes 4, health 1 takes 0, and negative damage becomes 0.
        var damage = Math.Clamp(trigger.DamageAmount, 0, Math.Max(0, player.CurrentHealth - 1));
        if (damage > 0)
            player.CurrentHealth -= damage;

        // The once-only flag is set even when nothing else changed, so the trigger does not fire
        // again.
        if (trigger.OncePerSave)
            SetFlag(save, flag);

        save.SaveChanges();

        // Null signals that nothing observable happened: no text, no state change and no damage.
        return string.IsNullOrWhiteSpace(trigger.ActivationText) && !stateChanged && damage == 0
            ? null
            : new ArrivalTriggerResult(trigger.ActivationText, damage, stateChanged);
    }

}
