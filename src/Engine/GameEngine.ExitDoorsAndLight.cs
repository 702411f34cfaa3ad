/*
 * Tracks door and light state during play: it resolves which door at the player's location a typed
 * target means, reads or changes that door's saved open state, and decides whether a dark location
 * is lit by a carried light source. Static world data (exits, doors, item and container
 * definitions, locations) comes from the world context, while per-save state (door states, item
 * instances) is read from and written to the save context. Door states missing from the save are
 * created on demand from the door's starting values. Light fuel is read through
 * GetEffectiveFuelInstance so that containers holding fuel and plain lanterns share one path.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using System.Linq;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// When the save holds no state row for the door, the caller's starting value is returned,
    /// which defaults to open.
    /// </summary>
    public static bool IsDoorOpen(SaveDbContext save, int doorId, bool startsOpen = true)
        => save.DoorStates.SingleOrDefault(s => s.DoorId == doorId)?.IsOpen ?? startsOpen;

    /// <summary>
    /// Returns true for the door's noun or name via MatchesName, or for a phrase ending in the
    /// noun. With noun "door", "oak door" matches through the " door" suffix. A bare "door" or
    /// "gate" matches any door, whatever its noun.
    /// </summary>
    internal static bool MatchesDoorTarget(Door door, string target)
    {
        // A blank DisplayNoun falls back to "door", so the suffix test never runs against an empty
        // noun.
        var noun = string.IsNullOrWhiteSpace(door.DisplayNoun) ? "door" : door.DisplayNoun.Trim();
        var normalized = target.Trim();
        if (MatchesName(noun, normalized, null, true) || MatchesName(door.Name, normalized, null, true) || normalized.EndsWith(" " + noun, StringComparison.OrdinalIgnoreCase))
            return true;
        return normalized.Equals("door", StringComparison.OrdinalIgnoreCase) || normalized.Equals("gate", StringComparison.OrdinalIgnoreCase);
    }

    // ── KNOCK ─────────────────────────────────────────────────────────────


    public static (KnockExitResult Result, string? DoorNoun, IReadOnlyList<string>? Candidates)
        TryKnockOnExit(WorldDbContext world, SaveDbContext save, PlayerState player, string target)
    {
        // AsEnumerable moves the rest of the filtering into memory, because IsExitDiscovered and
        // MatchesDoorTarget are C# methods the database query cannot run. An exit also matches
        // when the target is its direction, such as "north".
        var directionMatches = world.Exits
            .Where(exit => exit.FromLocationId == player.CurrentLocationId && exit.DoorId != null)
            .AsEnumerable()
            .Where(exit => IsExitDiscovered(save, exit))
            .Where(exit =>
            {
                var door = world.Doors.Single(candidate => candidate.Id == exit.DoorId!.Value);
                return MatchesDoorTarget(door, target) || exit.Direction.Equals(target, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        if (directionMatches.Count == 0)
            return (KnockExitResult.NotFound, null, null);

        // Several exits can share one door, so ids are deduplicated first and only truly different
        // doors make the target ambiguous.
        var doorIds = directionMatches.Select(exit => exit.DoorId!.Value).Distinct().ToList();
        if (doorIds.Count > 1)
        {
            // Candidate nouns are deduplicated case-insensitively, so two different doors both
            // called "gate" produce the single candidate "gate".
            var displayNames = doorIds
                .Select(id => world.Doors.Single(door => door.Id == id).DisplayNoun ?? "door")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return (KnockExitResult.Ambiguous, null, displayNames);
        }

        var doorId = doorIds[0];
        var doorDefinition = world.Doors.Single(door => door.Id == doorId);
        // A blank or padded noun is normalised here, matching the noun used when the target was
        // matched.
        var noun = string.IsNullOrWhiteSpace(doorDefinition.DisplayNoun)
            ? "door"
            : doorDefinition.DisplayNoun.Trim();

        return (KnockExitResult.Success, noun, null);
    }

    public static (OpenExitResult Result, string? DoorNoun, IReadOnlyList<string>? Candidates)
        TryOpenExit(WorldDbContext world, SaveDbContext save, PlayerState player, string target)
    {
        // Door resolution is the same as in TryKnockOnExit: discovered exits with doors at the
        // player's location, matched by door words or direction.
        var directionMatches = world.Exits
            .Where(exit => exit.FromLocationId == player.CurrentLocationId && exit.DoorId != null)
            .AsEnumerable()
            .Where(exit => IsExitDiscovered(save, exit))
            .Where(exit =>
            {
                var door = world.Doors.Single(candidate => candidate.Id == exit.DoorId!.Value);
                return MatchesDoorTarget(door, target) || exit.Direction.Equals(target, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        if (directionMatches.Count == 0)
            return (OpenExitResult.NotFound, null, null);

        var doorIds = directionMatches.Select(exit => exit.DoorId!.Value).Distinct().ToList();
        if (doorIds.Count > 1)
        {
            var displayNames = doorIds
                .Select(id => world.Doors.Single(door => door.Id == id).DisplayNoun ?? "door")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return (OpenExitResult.Ambiguous, null, displayNames);
        }

        var doorId = doorIds[0];
        var doorDefinition = world.Doors.Single(door => door.Id == doorId);
        var noun = doorDefinition.DisplayNoun ?? "door";
        // A door with no saved state gets one built from its starting values and added to the save
        // context. SaveChanges in this method runs only on the success path.
        var state = save.DoorStates.SingleOrDefault(candidate => candidate.DoorId == doorId);
        if (state == null)
        {
            state = new DoorState { DoorId = doorId, IsLocked = doorDefinition.StartsLocked, IsOpen = doorDefinition.StartsOpen };
            save.DoorStates.Add(state);
        }

        // The locked check comes before the open check, so a locked door reports Locked even when
        // its state says it is open.
        if (IsDoorLocked(world, save, doorId, doorDefinition.StartsLocked))
            return (OpenExitResult.Locked, noun, null);
        if (state.IsOpen)
            return (OpenExitResult.AlreadyOpen, noun, null);

        // Flipping IsOpen on the tracked entity and then saving persists the change together with
        // any newly added state row.
        state.IsOpen = true;
        save.SaveChanges();
        return (OpenExitResult.Success, noun, null);
    }

    public static (CloseExitResult Result, string? DoorNoun, IReadOnlyList<string>? Candidates)
        TryCloseExit(WorldDbContext world, SaveDbContext save, PlayerState player, string target)
    {
        // Resolution matches TryOpenExit; the chosen door is then read from doorIds[0].
        var directionMatches = world.Exits
            .Where(exit => exit.FromLocationId == player.CurrentLocationId && exit.DoorId != null)
            .AsEnumerable()
            .Where(exit => IsExitDiscovered(save, exit))
            .Where(exit =>
            {
                var door = world.Doors.Single(candidate => candidate.Id == exit.DoorId!.Value);
                return MatchesDoorTarget(door, target) || exit.Direction.Equals(target, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        if (directionMatches.Count == 0)
            return (CloseExitResult.NotFound, null, null);

        var doorIds = directionMatches.Select(exit => exit.DoorId!.Value).Distinct().ToList();
        if (doorIds.Count > 1)
        {
            var displayNames = doorIds
                .Select(id => world.Doors.Single(door => door.Id == id).DisplayNoun ?? "door")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return (CloseExitResult.Ambiguous, null, displayNames);
        }

        var definition = world.Doors.Single(door => door.Id == doorIds[0]);
        var noun = definition.DisplayNoun ?? "door";
        var state = save.DoorStates.SingleOrDefault(candidate => candidate.DoorId == definition.Id);
        if (state == null)
        {
            state = new DoorState { DoorId = definition.Id, IsLocked = definition.StartsLocked, IsOpen = definition.StartsOpen };
            save.DoorStates.Add(state);
        }

        // A missing state row takes its value from StartsOpen, so a door that starts closed
        // reports AlreadyClosed without anything being saved.
        if (!state.IsOpen)
            return (CloseExitResult.AlreadyClosed, noun, null);

        state.IsOpen = false;
        save.SaveChanges();
        return (CloseExitResult.Success, noun, null);
    }

    // Returns the ItemInstance that actually holds UsesRemaining (may be the inner fuel
    // instance inside a container, or the same instance if not a container).
    private static ItemInstance? GetEffectiveFuelInstance(WorldDbContext world, SaveDbContext save, ItemInstance lightSourceInstance)
    {
        // Containers are recognised by a container definition whose Id equals the item's
        // definition id. For those, the fuel is the instance stored inside. An empty container
        // yields null, which callers treat as having no fuel.
        var definition = world.ContainerDefinitions.SingleOrDefault(c => c.Id == lightSourceInstance.ItemDefinitionId);
        if (definition == null)
            return lightSourceInstance; // regular lantern / torch

        return save.ItemInstances.SingleOrDefault(i => i.ContainerInstanceId == lightSourceInstance.Id);
    }

    public static bool HasActiveLightSource(WorldDbContext world, SaveDbContext save)
    {
        // Only lit items in the inventory count. Definitions are then loaded in one query rather
        // than one per item.
        var lit = save.ItemInstances
            .Where(i => i.IsInInventory && i.IsLit)
            .ToList();

        if (lit.Count == 0) return false;

        var defIds = lit.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        foreach (var instance in lit)
        {
            if (!defs.TryGetValue(instance.ItemDefinitionId, out var def) || !def.IsLightSource) continue;
            var fuelInstance = GetEffectiveFuelInstance(world, save, instance);
            // The lifted comparison is false for null fuel or null UsesRemaining, so only a
            // positive count lights the area. A lantern with 1 use left counts; one with 0 or null
            // does not.
            if (fuelInstance?.UsesRemaining > 0) return true;
        }

        return false;
    }

    public static bool IsLocationDark(WorldDbContext world, SaveDbContext save, int locationId)
    {
        var location = world.Locations.Single(l => l.Id == locationId);
        // A location counts as dark only when it is flagged dark and no carried source is burning,
        // so lit locations ignore light entirely.
        return location.IsDark && !HasActiveLightSource(world, save);
    }

    /// <summary>
    /// Decrements UsesRemaining on every lit light source once per player action.
    /// Auto-extinguishes any source that reaches zero.
    /// Returns (anyLitChanged, names of sources that just went out).
    /// </summary>
    public static (bool LitChanged, List<string> Extinguished) TickLightSources(WorldDbContext world, SaveDbContext save)
    {
        var lit = save.ItemInstances
            .Where(i => i.IsInInventory && i.IsLit)
            .ToList();

        if (lit.Count == 0) return (false, new());

        var defIds = lit.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions
            .Where(d => defIds.Contains(d.Id))
            .ToDictionary(d => d.Id);

        // Lit items whose definition is missing or is not a light source are dropped here, so the
        // defs lookup further down always finds its key.
        var lightSources = lit
            .Where(i => defs.TryGetValue(i.ItemDefinitionId, out var def) && def.IsLightSource)
            .ToList();

        if (lightSources.Count == 0) return (false, new());

        var extinguished = new List<string>();
        bool anyChanged = false;

        foreach (var instance in lightSources)
        {
            var fuelInstance = GetEffectiveFuelInstance(world, save, instance);
            // Null or exhausted fuel is skipped, so a count never goes below zero and such items
            // are never extinguished here.
            if (fuelInstance == null || fuelInstance.UsesRemaining is null or <= 0) continue;

            fuelInstance.UsesRemaining--;
            anyChanged = true;

            // Only the outer item's IsLit is cleared. With 1 use left, the count falls to 0, the
            // item is put out and its definition name is reported.
            if (fuelInstance.UsesRemaining == 0)
            {
                instance.IsLit = false;
                extinguished.Add(defs[instance.ItemDefinitionId].Name);
            }
        }

        // Saving only when something changed avoids a write on turns where no fuel was burned.
        // Every extinguish follows a decrement, so it is covered by this save.
        if (anyChanged) save.SaveChanges();
        return (anyChanged, extinguished);
    }
}
