/*
 * Deletes an area together with every area nested beneath it at any depth and the locations inside
 * them, and adds or deletes single exits. DeleteArea first collects the descendant area ids and
 * their location ids. It refuses when encounter generators use those locations or when no location
 * would remain. Inside one transaction it then clears features that point at doomed exits or spawn
 * points, removes the dependent rows it queries before the locations and areas, and moves the
 * starting flag if needed before reconciling orphaned content.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    private static readonly object BackupGate = new();
    private static readonly HashSet<string> BackedUpThisProcess = new(StringComparer.OrdinalIgnoreCase);
    public void DeleteArea(int areaId)
    {
        using var db = CreateContext();
        var areas = db.Areas.ToList();
        // An unknown area id is a silent no-op rather than an error.
        if (areas.SingleOrDefault(area => area.Id == areaId) is null) return;
        var areaIds = new HashSet<int> { areaId };
        bool grew;
        // Repeats passes until one adds nothing, so nesting of any depth is covered; with area 2
        // under 1 and 3 under 2, deleting 1 ends with {1, 2, 3}.
        do
        {
            grew = false;
            foreach (var child in areas.Where(area => area.ParentAreaId is { } parent && areaIds.Contains(parent)))
                grew |= areaIds.Add(child.Id);
        } while (grew);

        var locationIds = db.Locations.Where(location => location.AreaId != null && areaIds.Contains(location.AreaId.Value)).Select(location => location.Id).ToList();

        if (db.EncounterGenerators.Any(g => locationIds.Contains(g.LocationId) || locationIds.Contains(g.TargetLocationId)))
            throw new InvalidOperationException("Remove encounter generators using Locations in this Area before deleting it.");
        // Rejects the delete when the area holds every location, which also guarantees that the
        // First call below finds a surviving location.
        if (locationIds.Count >= db.Locations.Count())
            throw new InvalidOperationException("An adventure must contain at least one Location. Add or move a Location outside this Area before deleting it.");

        // The transaction spans both SaveChanges calls and the reconcile step, so a failure in any
        // of them leaves nothing deleted.
        using var transaction = db.Database.BeginTransaction();
        db.StoryEventDefinitions.RemoveRange(db.StoryEventDefinitions.Where(item => item.OwnerAreaId != null && areaIds.Contains(item.OwnerAreaId.Value)));
        // Exit ids are captured before removal so features revealing those exits can be set to
        // null instead of keeping an id that no longer exists.
        var removedExitIds = db.Exits.Where(exit => locationIds.Contains(exit.FromLocationId) || locationIds.Contains(exit.ToLocationId)).Select(exit => exit.Id).ToList();
        foreach (var feature in db.LocationFeatures.Where(feature => feature.RevealsExitId != null && removedExitIds.Contains(feature.RevealsExitId.Value))) feature.RevealsExitId = null;
        var removedSpawnPointIds = db.SpawnPoints.Where(spawn => locationIds.Contains(spawn.LocationId)).Select(spawn => spawn.Id).ToList();
        foreach (var feature in db.LocationFeatures.Where(feature => feature.RevealsSpawnPointId != null && removedSpawnPointIds.Contains(feature.RevealsSpawnPointId.Value))) feature.RevealsSpawnPointId = null;
        db.Exits.RemoveRange(db.Exits.Where(exit => removedExitIds.Contains(exit.Id)));
        // Forward content references first, then the location rows those references may have named.
        db.LocationFeatures.RemoveRange(db.LocationFeatures.Where(feature => locationIds.Contains(feature.LocationId)));
        db.LocationExamineResponses.RemoveRange(db.LocationExamineResponses.Where(response => locationIds.Contains(response.LocationId)));
        db.SpawnPoints.RemoveRange(db.SpawnPoints.Where(spawn => locationIds.Contains(spawn.LocationId)));
        db.NpcSpawnPoints.RemoveRange(db.NpcSpawnPoints.Where(spawn => locationIds.Contains(spawn.LocationId)));
        var removedMonsterSpawnIds = db.MonsterSpawnPoints.Where(spawn => locationIds.Contains(spawn.LocationId)).Select(spawn => spawn.Id).ToList();
        // Drops steps of removed spawns and also steps that visit a removed location, even when
        // their spawn lies outside the area.
        db.MonsterPatrolSteps.RemoveRange(db.MonsterPatrolSteps.Where(step => removedMonsterSpawnIds.Contains(step.MonsterSpawnPointId) || locationIds.Contains(step.LocationId)));
        db.MonsterSpawnPoints.RemoveRange(db.MonsterSpawnPoints.Where(spawn => removedMonsterSpawnIds.Contains(spawn.Id)));
        // Read before SaveChanges, because the deleted location rows, and with them the flag, are
        // gone afterwards.
        var startingDeleted = db.Locations.Any(location => locationIds.Contains(location.Id) && location.IsStartingLocation);
        db.DynamicLayoutExitRules.RemoveRange(db.DynamicLayoutExitRules.Where(rule => removedExitIds.Contains(rule.ExitId)));
        db.DynamicLocationVariants.RemoveRange(db.DynamicLocationVariants.Where(variant => locationIds.Contains(variant.LocationId)));
        db.LocationArrivalTriggers.RemoveRange(db.LocationArrivalTriggers.Where(trigger => locationIds.Contains(trigger.LocationId)));
        db.LocationDiscoveries.RemoveRange(db.LocationDiscoveries.Where(discovery => locationIds.Contains(discovery.LocationId)));
        db.Locations.RemoveRange(db.Locations.Where(location => locationIds.Contains(location.Id)));
        db.Areas.RemoveRange(areas.Where(area => areaIds.Contains(area.Id)));
        db.SaveChanges();
        if (startingDeleted)
        {
            // The surviving location with the lowest id becomes the new start.
            db.Locations.OrderBy(location => location.Id).First().IsStartingLocation = true;
            db.SaveChanges();
        }
        OrphanedContentReconciler.Reconcile(db);
        transaction.Commit();
    }
    public void AddExit(int fromLocationId, int toLocationId, string direction, bool addReverse = false)
    {
        // Directions are stored trimmed and lower-cased; a blank or whitespace-only value is
        // rejected after trimming.
        var normalized = direction.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException("A direction is required.", nameof(direction));
        using var db = CreateContext();
        // Both ends are checked before any exit is created, so a bad id never leaves a
        // half-written exit pair.
        if (!db.Locations.Any(location => location.Id == fromLocationId) || !db.Locations.Any(location => location.Id == toLocationId))
            throw new InvalidOperationException("Both ends of an exit must be valid locations.");
        EnsureExit(db, fromLocationId, toLocationId, normalized);
        if (addReverse) EnsureExit(db, toLocationId, fromLocationId, OppositeOf(normalized));
        db.SaveChanges();
    }

    public void DeleteExit(int exitId)
    {
        using var db = CreateContext();
        var exit = db.Exits.SingleOrDefault(candidate => candidate.Id == exitId);
        if (exit is null) return;
        // Feature references and layout rules tied to the exit are cleared first; an unknown id
        // returns without changes.
        foreach (var feature in db.LocationFeatures.Where(feature => feature.RevealsExitId == exitId)) feature.RevealsExitId = null;
        db.DynamicLayoutExitRules.RemoveRange(db.DynamicLayoutExitRules.Where(rule => rule.ExitId == exitId));
        db.Exits.Remove(exit);
        db.SaveChanges();
    }
}
