/*
 * Collects every role an item definition plays in the world data: placements, scenery reveals,
 * tools, sequence steps, door and container keys, ignition, container rules and spell scrolls. All
 * queries run read-only on one context. Each hit goes through a local AddUsage wrapper that passes
 * the location and area dictionaries, loaded up front, to the class's AddUsage overload. The rows
 * are then sorted so that usages tied to a room come first, grouped by area and room.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    // Where an object is useful or active, independent of whether any text refers to it.
    public IReadOnlyList<AuthoringObjectUsage> GetObjectUsages(int objectId)
    {
        // The context is disposed when the method returns, so every query below is enumerated
        // before that.
        using var db = CreateContext();
        // Whole tables are loaded into memory once so names can be resolved per usage without
        // further queries.
        var locationsById = db.Locations.AsNoTracking().ToDictionary(location => location.Id);
        var areasById = db.Areas.AsNoTracking().ToDictionary(area => area.Id);
        var itemsById = db.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        var usages = new List<AuthoringObjectUsage>();
        // The local function shadows the method name, so the body needs this.AddUsage to reach the
        // instance overload instead of recursing into itself.
        void AddUsage(string role, string detail, int? locationId = null) =>
            this.AddUsage(usages, locationsById, areasById, role, detail, locationId);

        // The inner join drops sequence locks that have no matching definition. A blank definition
        // name falls back to the lock's own name.
        var sequenceNames = (from sequence in db.SequenceLocks.AsNoTracking()
            join definition in db.SequenceLockDefinitions.AsNoTracking() on sequence.SequenceLockDefinitionId
                equals definition.Id
            select new
            {
                sequence.Id,
                Name = string.IsNullOrWhiteSpace(definition.Name) ? sequence.Name : definition.Name
            })
            .ToDictionary(sequence => sequence.Id, sequence => sequence.Name);

        // Spawn rows carry the authored room for objects, required triggers, and controls.
        var spawns = db.SpawnPoints.AsNoTracking()
            .Where(spawn => spawn.ItemDefinitionId == objectId)
            .OrderBy(spawn => spawn.LocationId)
            .ThenBy(spawn => spawn.Id);
        foreach (var spawn in spawns)
        {
            // A sequence lock takes precedence over a door trigger, so a spawn with both
            // SequenceLockId and TriggersDoorId becomes "Puzzle control", or "Puzzle reset" when
            // IsSequenceReset is set.
            var role = spawn.SequenceLockId is not null ? spawn.IsSequenceReset ? "Puzzle reset" : "Puzzle control"
                : spawn.TriggersDoorId is not null ? "Puzzle trigger"
                : "Placed object";
            // If the spawn has a sequence id whose name was not found, the detail falls through to
            // the StartsHidden check.
            var detail = spawn.SequenceLockId is int sequenceId && sequenceNames.TryGetValue(
                sequenceId, out var sequenceName) ? sequenceName
                : spawn.StartsHidden ? "Starts hidden"
                : "Object placement";
            AddUsage(role, detail, spawn.LocationId);
        }

        // Hidden details expose a fixed noun, even when the puzzle definition uses random spawn pools.
        var targetedFeatureIds = (from feature in db.LocationFeatures.AsNoTracking()
            join spawn in db.SpawnPoints.AsNoTracking()
                on feature.RevealsSpawnPointId equals spawn.Id
            where spawn.ItemDefinitionId == objectId
            select feature.Id)
            .ToHashSet();
        // AsEnumerable pulls every feature into memory, so the HashSet lookup in the filter runs
        // client-side.
        foreach (var feature in db.LocationFeatures.AsNoTracking().AsEnumerable()
                     .Where(feature => feature.RevealsItemDefinitionId == objectId
                                       || feature.RequiredToolItemDefinitionId == objectId
                                       || targetedFeatureIds.Contains(feature.Id)))
        {
            // One feature can add two rows when it both reveals the object and requires it as a
            // tool.
            if (feature.RevealsItemDefinitionId == objectId || targetedFeatureIds.Contains(feature.Id))
                AddUsage("Revealed by scenery", feature.Noun, feature.LocationId);
            if (feature.RequiredToolItemDefinitionId == objectId)
                AddUsage("Required tool", feature.Noun, feature.LocationId);
        }

        var sequenceSteps = from step in db.SequenceLockCombinationSteps.AsNoTracking()
            join combination in db.SequenceLockCombinations.AsNoTracking()
                on step.SequenceLockCombinationId equals combination.Id
            where step.ItemDefinitionId == objectId
            orderby combination.SequenceLockId, combination.Id, step.StepOrder
            select new { combination.SequenceLockId, combination.Id, step.StepOrder };
        foreach (var step in sequenceSteps)
        {
            // StepOrder is shown one-based, so StepOrder 0 reads "step 1". No location is passed,
            // so these rows sort after the located ones.
            AddUsage("Sequence step", $"{(sequenceNames.TryGetValue(step.SequenceLockId, out var name) ? name : "Sequence puzzle")}, step {step.StepOrder + 1}");
        }

        // A key set on the door itself overrides the definition's key. The definition key counts
        // only when the door's own key is null.
        var doorAssignments = (from door in db.Doors.AsNoTracking()
            join definition in db.DoorDefinitions.AsNoTracking()
                on door.DoorDefinitionId equals definition.Id
            where door.RequiredKeyItemDefinitionId == objectId
                  || (door.RequiredKeyItemDefinitionId == null && definition.RequiredKeyItemDefinitionId == objectId)
            select new
            {
                door.Id,
                Name = string.IsNullOrWhiteSpace(definition.Name) ? door.Name : definition.Name
            }).ToList();
        foreach (var door in doorAssignments)
        {
            var exitLocations = (from exit in db.Exits.AsNoTracking()
                    where exit.DoorId == door.Id
                    select exit.FromLocationId)
                .Distinct()
                .ToList();
            // A door with no exits is still listed once, without a room. A door reached from two
            // rooms yields two rows.
            if (exitLocations.Count == 0)
                AddUsage("Barrier key", door.Name);
            else
                foreach (var locationId in exitLocations)
                    AddUsage("Barrier key", door.Name, locationId);
        }

        foreach (var container in db.ContainerDefinitions.AsNoTracking()
                     .Where(container => container.RequiredKeyItemDefinitionId == objectId))
        {
            AddUsage("Container key", container.Name);
        }

        foreach (var item in db.ItemDefinitions.AsNoTracking()
                     .Where(item => item.RequiredIgnitionItemDefinitionId == objectId))
        {
            AddUsage("Ignition tool", $"Lights {item.Name}");
        }

        foreach (var link in (from link in db.ContainerAllowedItems.AsNoTracking()
                     where link.ContainerDefinitionId == objectId || link.ItemDefinitionId == objectId
                     select link).AsEnumerable())
        {
            if (link.ContainerDefinitionId == objectId)
            {
                // The name is looked up in the item dictionary, with placeholder text when the id
                // has no entry.
                var allowedName = itemsById.GetValueOrDefault(link.ItemDefinitionId)?.Name
                                  ?? "missing object";
                AddUsage("Container rule", $"Allows {allowedName}");
            }
            else
            {
                // The container id is resolved through the same item dictionary.
                var containerName = itemsById.GetValueOrDefault(link.ContainerDefinitionId)?.Name
                                    ?? "Missing container";
                AddUsage("Allowed in container", containerName);
            }
        }

        // SingleOrDefault throws if more than one scroll row has this id.
        var scroll = db.SpellScrollDefinitions.AsNoTracking()
            .SingleOrDefault(item => item.Id == objectId);
        if (scroll is not null)
        {
            var spellName = db.SpellDefinitions.AsNoTracking()
                .Where(spell => spell.Id == scroll.SpellDefinitionId)
                .Select(spell => spell.Name)
                .SingleOrDefault() ?? "Missing spell";
            AddUsage("Spell scroll", $"Casts {spellName}");
        }

        // Rows without a room name get key 1 and sort last. The rest are ordered by area, room,
        // role and detail.
        return usages
            .OrderBy(usage => usage.LocationName is null ? 1 : 0)
            .ThenBy(usage => usage.AreaName)
            .ThenBy(usage => usage.LocationName)
            .ThenBy(usage => usage.Role)
            .ThenBy(usage => usage.Detail)
            .ToList();
    }
}
