/*
 * Answers authoring queries about a door by first widening the given door id to every door row
 * that shares its DoorDefinitionId, then reading related tables through a fresh no-tracking
 * context on each call. GetDoorForInstance reports the shared settings from that group's lowest-id
 * row. GetDoorUsages collects the exits, sequence combinations, spawn triggers and scenery that
 * point at any row in the group, and sorts them by place. GetSequenceLocksForDoor lists the
 * sequence locks whose combinations name any row in the group. An unknown id yields null or an
 * empty list.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    public AuthoringDoor? GetDoorForInstance(int doorId)
    {
        using var db = CreateContext();
        var selected = db.Doors.AsNoTracking().SingleOrDefault(door => door.Id == doorId);
        if (selected is null)
            return null;

        // The lowest-id door with the same definition supplies every reported setting, so all
        // instances of one definition show identical values even if their own rows differ. First
        // cannot throw, because the selected door itself matches.
        var definition = db.Doors.AsNoTracking()
            .Where(door => door.DoorDefinitionId == selected.DoorDefinitionId)
            .OrderBy(door => door.Id)
            .First();
        // The key name is null when no key is required, and also when the key id matches no item
        // definition.
        string? keyName = definition.RequiredKeyItemDefinitionId is int keyId
            ? db.ItemDefinitions.AsNoTracking().Where(item => item.Id == keyId).Select(item => item.Name).SingleOrDefault()
            : null;
        return new AuthoringDoor(
            definition.Id,
            definition.Name,
            definition.DisplayNoun ?? "door",
            definition.StartsLocked,
            definition.StartsOpen,
            definition.RequiredKeyItemDefinitionId,
            keyName);
    }

    public IReadOnlyList<AuthoringDoorUsage> GetDoorUsages(int doorId)
    {
        using var db = CreateContext();
        var selected = db.Doors.AsNoTracking().SingleOrDefault(door => door.Id == doorId);
        if (selected is null)
            return Array.Empty<AuthoringDoorUsage>();

        var instanceIds = db.Doors.AsNoTracking()
            .Where(door => door.DoorDefinitionId == selected.DoorDefinitionId)
            .Select(door => door.Id)
            .ToHashSet();
        var locations = db.Locations.AsNoTracking().ToDictionary(location => location.Id);
        var areas = db.Areas.AsNoTracking().ToDictionary(area => area.Id);
        // AsEnumerable moves the filter into memory, so every exit row is read before being
        // matched against the instance set.
        var doorExits = db.Exits.AsNoTracking()
            .AsEnumerable()
            .Where(exit => exit.DoorId is int candidateId && instanceIds.Contains(candidateId))
            .ToList();

        var usages = new List<AuthoringDoorUsage>();
        var attachedExitIds = new HashSet<int>();
        // Sorting by source location and then direction makes the exit from the lower location id
        // come first, so it becomes the shown row and its reverse is skipped. For example, exits 5
        // (A→B) and 9 (B→A) on one door, with A below B, give a single "A ↔ B" row placed at A.
        foreach (var exit in doorExits.OrderBy(exit => exit.FromLocationId).ThenBy(exit => exit.Direction))
        {
            if (!attachedExitIds.Add(exit.Id))
                continue;
            // A pair must use the same door id, so a reverse exit on another instance of the
            // definition is listed as its own one-way row.
            var pair = doorExits.FirstOrDefault(candidate => candidate.Id != exit.Id &&
                candidate.DoorId == exit.DoorId &&
                candidate.FromLocationId == exit.ToLocationId &&
                candidate.ToLocationId == exit.FromLocationId);
            if (pair is not null)
                attachedExitIds.Add(pair.Id);

            string routeName = string.IsNullOrWhiteSpace(exit.RouteName) ? exit.Direction : exit.RouteName;
            string detail = pair is null
                ? $"{LocationName(exit.FromLocationId)} — {routeName} → {LocationName(exit.ToLocationId)}"
                : $"{LocationName(exit.FromLocationId)} — {routeName} ↔ {LocationName(exit.ToLocationId)}";
            Add("Travel side", detail, exit.FromLocationId);
        }

        var sequenceCombinations = db.SequenceLockCombinations.AsNoTracking()
            .AsEnumerable()
            .Where(combination => instanceIds.Contains(combination.DoorId));
        var sequenceNames = db.SequenceLocks.AsNoTracking()
            .Join(
                db.SequenceLockDefinitions.AsNoTracking(),
                sequence => sequence.SequenceLockDefinitionId,
                definition => definition.Id,
                (sequence, definition) => new
                {
                    sequence.Id,
                    Name = string.IsNullOrWhiteSpace(definition.Name) ? sequence.Name : definition.Name
                })
            .ToDictionary(sequence => sequence.Id, sequence => sequence.Name);
        foreach (var combination in sequenceCombinations)
        {
            // The row is placed at the source of the first loaded exit using that door. When no
            // exit uses it, the location is null and the row sorts into the unplaced group.
            int? exitLocation = doorExits.FirstOrDefault(exit => exit.DoorId == combination.DoorId)?.FromLocationId;
            // The definition's name is preferred over the sequence's own name. A sequence id
            // missing from the joined dictionary falls back to "Sequence puzzle".
            Add("Unlocked by sequence", sequenceNames.GetValueOrDefault(combination.SequenceLockId) ?? "Sequence puzzle", exitLocation);
        }

        var objectNames = db.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        var attachedSpawns = db.SpawnPoints.AsNoTracking()
            .AsEnumerable()
            .Where(spawn => spawn.TriggersDoorId is int triggeredDoorId && instanceIds.Contains(triggeredDoorId));
        foreach (var spawn in attachedSpawns)
            Add("Controlled by trigger", objectNames.GetValueOrDefault(spawn.ItemDefinitionId) ?? "Missing object", spawn.LocationId);

        // The set is rebuilt from all of the group's exits, so scenery revealing any of them is
        // matched.
        attachedExitIds = doorExits.Select(exit => exit.Id).ToHashSet();
        var attachedFeatures = db.LocationFeatures.AsNoTracking()
            .AsEnumerable()
            .Where(feature => feature.RevealsExitId is int revealedId && attachedExitIds.Contains(revealedId));
        foreach (var feature in attachedFeatures)
            Add("Revealed by scenery", feature.Noun, feature.LocationId);

        // Rows without a location sort last, because false orders before true. The rest sort by
        // area name, then location name, role and detail.
        return usages
            .OrderBy(usage => usage.LocationName is null)
            .ThenBy(usage => usage.AreaName)
            .ThenBy(usage => usage.LocationName)
            .ThenBy(usage => usage.Role)
            .ThenBy(usage => usage.Detail)
            .ToList();

        void Add(string role, string detail, int? locationId)
        {
            // A null or unknown location id leaves the id and both names null. The area is found
            // only through a resolved location.
            Location? location = locationId is int id && locations.TryGetValue(id, out var value) ? value : null;
            Area? area = location?.AreaId is int areaId && areas.TryGetValue(areaId, out var foundArea) ? foundArea : null;
            usages.Add(new AuthoringDoorUsage(
                role,
                detail,
                location?.Id,
                location?.Name,
                area?.Name));
        }

        string LocationName(int id) => locations.TryGetValue(id, out var location) ? location.Name : "Unknown location";
    }

    public IReadOnlyList<AuthoringSequenceLock> GetSequenceLocksForDoor(int doorId)
    {
        using var db = CreateContext();
        var selected = db.Doors.AsNoTracking().SingleOrDefault(door => door.Id == doorId);
        if (selected is null)
            return Array.Empty<AuthoringSequenceLock>();

        var instanceIds = db.Doors.AsNoTracking()
            .Where(door => door.DoorDefinitionId == selected.DoorDefinitionId)
            .Select(door => door.Id)
            .ToHashSet();
        // Each sequence lock id appears once, even when several instances or combinations name it.
        var sequenceIds = db.SequenceLockCombinations.AsNoTracking()
            .AsEnumerable()
            .Where(combination => instanceIds.Contains(combination.DoorId))
            .Select(combination => combination.SequenceLockId)
            .Distinct()
            .ToList();
        if (sequenceIds.Count == 0)
            return Array.Empty<AuthoringSequenceLock>();

        var definitions = db.SequenceLockDefinitions.AsNoTracking()
            .ToDictionary(definition => definition.Id);
        // Grouping by definition keeps only the lowest-id lock of each definition, so two locks
        // sharing a definition produce one entry. Its description is empty when the definition is
        // missing.
        return db.SequenceLocks.AsNoTracking()
            .Where(sequence => sequenceIds.Contains(sequence.Id))
            .AsEnumerable()
            .GroupBy(sequence => sequence.SequenceLockDefinitionId)
            .Select(group => group.OrderBy(sequence => sequence.Id).First())
            .Select(sequence => new AuthoringSequenceLock(
                sequence.Id,
                sequence.Name,
                definitions.GetValueOrDefault(sequence.SequenceLockDefinitionId)?.Description ?? string.Empty))
            .OrderBy(sequence => sequence.Name)
            .ToList();
    }
}
