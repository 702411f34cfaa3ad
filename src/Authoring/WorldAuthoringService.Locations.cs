/*
 * Handles per-character scroll recharge text, creating, editing, moving and deleting locations,
 * and where external locations sit on each area's map. Each method opens its own context through
 * CreateContext, does its work and saves before returning, so no tracked entities carry over
 * between calls. Deleting a location runs in a transaction. It first clears features that point at
 * exits or spawn points about to go, then removes the dependent rows and the location itself.
 * Last, it moves the starting flag to another location if needed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Returns null when the character has no recharge row; SingleOrDefault throws if more than one
    /// row matches the id.
    /// </summary>
    public string? GetScrollRechargeService(int npcId)
    {
        using var context = CreateContext();
        return context.SpellRechargeServices.AsNoTracking()
            .Where(service => service.NpcDefinitionId == npcId)
            .Select(service => service.ServiceText)
            .SingleOrDefault();
    }

    /// <summary>
    /// Only a null text removes the row, while whitespace-only text is trimmed and stored as an
    /// empty string. An existing row is updated in place, otherwise one is added. Throws before any
    /// change if the character is gone.
    /// </summary>
    public void SaveScrollRechargeService(int npcId, string? serviceText)
    {
        using var context = CreateContext();
        if (!context.NpcDefinitions.Any(npc => npc.Id == npcId))
            throw new InvalidOperationException("The selected character no longer exists.");
        var existing = context.SpellRechargeServices.SingleOrDefault(service => service.NpcDefinitionId == npcId);
        if (serviceText is null)
        {
            if (existing is not null)
                context.SpellRechargeServices.Remove(existing);
        }
        else if (existing is not null)
        {
            existing.ServiceText = serviceText.Trim();
        }
        else
        {
            context.SpellRechargeServices.Add(new SpellRechargeService
            { NpcDefinitionId = npcId, ServiceText = serviceText.Trim() });
        }
        context.SaveChanges();
    }

    /// <summary>
    /// Creates a location with placeholder name and description at the given editor point and
    /// returns its Id, which is only assigned once SaveChanges has run.
    /// </summary>
    public int AddLocation(double editorX, double editorY, int? areaId = null)
    {
        using var context = CreateContext();
        var location = new Location
        {
            Name = "New Location",
            Description = "Describe this location.",
            AreaId = areaId,
            EditorX = editorX,
            EditorY = editorY
        };
        context.Locations.Add(location);
        context.SaveChanges();
        return location.Id;
    }

    /// <summary>
    /// Single throws when the id no longer exists. Blank names fall back to "Untitled Location" and
    /// blank media paths become null. Volumes are clamped to 0..1, so 1.4 is stored as 1, and
    /// production slots to 1..100, so 0 is stored as 1.
    /// </summary>
    public void SaveLocation(AuthoringLocation edited)
    {
        using var context = CreateContext();
        var location = context.Locations.Single(location => location.Id == edited.Id);
        location.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Untitled Location" : edited.Name.Trim();
        location.Description = edited.Description.Trim();
        location.ImagePath = string.IsNullOrWhiteSpace(edited.ImagePath) ? null : edited.ImagePath.Trim();
        location.AmbiencePath = string.IsNullOrWhiteSpace(edited.AmbiencePath) ? null : edited.AmbiencePath.Trim();
        location.AmbienceVolume = Math.Clamp(edited.AmbienceVolume, 0d, 1d);
        location.AmbienceRepeat = edited.AmbienceRepeat;
        location.MusicPath = string.IsNullOrWhiteSpace(edited.MusicPath) ? null : edited.MusicPath.Trim();
        location.MusicVolume = Math.Clamp(edited.MusicVolume, 0d, 1d);
        location.MusicRepeat = edited.MusicRepeat;
        location.IsDark = edited.IsDark;
        location.CraftingCapabilities = edited.CraftingCapabilities.Trim();
        location.ProductionSlots = Math.Clamp(edited.ProductionSlots, 1, 100);
        location.AreaId = edited.AreaId;
        location.EditorX = edited.EditorX;
        location.EditorY = edited.EditorY;
        // Checking the flag clears it on every other location, so after the save this is the one
        // starting location. Unchecking it picks no replacement.
        if (edited.IsStartingLocation)
        {
            foreach (var other in context.Locations.Where(candidate => candidate.Id != edited.Id && candidate.IsStartingLocation))
                other.IsStartingLocation = false;
        }
        location.IsStartingLocation = edited.IsStartingLocation;
        context.SaveChanges();
    }

    public void MoveLocation(int locationId, double editorX, double editorY)
    {
        using var context = CreateContext();
        var location = context.Locations.Single(location => location.Id == locationId);
        location.EditorX = editorX;
        location.EditorY = editorY;
        context.SaveChanges();
    }

    /// <summary>
    /// A null area is stored under key 0, so passing null reads the rows saved with MapAreaId 0.
    /// </summary>
    public IReadOnlyList<AuthoringCrossAreaMapPosition> GetCrossAreaMapPositions(int? mapAreaId)
    {
        using var context = CreateContext();
        var storedAreaId = mapAreaId ?? 0;
        return context.CrossAreaMapPositions.AsNoTracking()
            .Where(item => item.MapAreaId == storedAreaId)
            .Select(item => new AuthoringCrossAreaMapPosition(
                item.ExternalLocationId, item.EditorX, item.EditorY))
            .ToList();
    }

    /// <summary>
    /// Looks up the position by area and external location and updates it, or adds it if missing. A
    /// null area uses the same 0 key that GetCrossAreaMapPositions reads.
    /// </summary>
    public void MoveCrossAreaMapLocation(
        int? mapAreaId, int externalLocationId, double editorX, double editorY)
    {
        using var context = CreateContext();
        var storedAreaId = mapAreaId ?? 0;
        var item = context.CrossAreaMapPositions.SingleOrDefault(item =>
            item.MapAreaId == storedAreaId && item.ExternalLocationId == externalLocationId);
        if (item is null)
        {
            item = new CrossAreaMapPosition
            {
                MapAreaId = storedAreaId,
                ExternalLocationId = externalLocationId
            };
            context.CrossAreaMapPositions.Add(item);
        }
        item.EditorX = editorX;
        item.EditorY = editorY;
        context.SaveChanges();
    }

    /// <summary>
    /// An unknown id is ignored. Throws without changes if this is the last location or an
    /// encounter generator uses it as origin or target.
    /// </summary>
    public void DeleteLocation(int locationId)
    {
        using var context = CreateContext();
        var location = context.Locations.SingleOrDefault(candidate => candidate.Id == locationId);
        if (location is null)
            return;
        if (context.Locations.Count() <= 1)
            throw new InvalidOperationException("A world must contain at least one location.");
        if (context.EncounterGenerators.Any(g => g.LocationId == locationId || g.TargetLocationId == locationId))
            throw new InvalidOperationException("Remove encounter generators using this Location before deleting it.");
        using var transaction = context.Database.BeginTransaction();
        // Collects exits in both directions as ids first, because features and layout exit rules
        // refer to them by id and are cleaned up through this list.
        var removedExitIds = context.Exits
            .Where(exit => exit.FromLocationId == locationId || exit.ToLocationId == locationId)
            .Select(exit => exit.Id).ToList();
        // Features on other locations that reveal a doomed exit keep existing but lose the link.
        // Features on this location are deleted further down anyway.
        foreach (var feature in context.LocationFeatures
            .Where(feature => feature.RevealsExitId != null && removedExitIds.Contains(feature.RevealsExitId.Value)))
            feature.RevealsExitId = null;
        var removedSpawnPointIds = context.SpawnPoints
            .Where(spawn => spawn.LocationId == locationId)
            .Select(spawn => spawn.Id).ToList();
        foreach (var feature in context.LocationFeatures
            .Where(feature => feature.RevealsSpawnPointId != null && removedSpawnPointIds.Contains(feature.RevealsSpawnPointId.Value)))
            feature.RevealsSpawnPointId = null;
        context.Exits.RemoveRange(context.Exits.Where(exit => removedExitIds.Contains(exit.Id)));
        context.LocationFeatures.RemoveRange(context.LocationFeatures.Where(feature => feature.LocationId == locationId));
        context.LocationExamineResponses.RemoveRange(context.LocationExamineResponses.Where(response => response.LocationId == locationId));
        context.SpawnPoints.RemoveRange(context.SpawnPoints.Where(spawn => spawn.LocationId == locationId));
        context.NpcSpawnPoints.RemoveRange(context.NpcSpawnPoints.Where(spawn => spawn.LocationId == locationId));
        context.MonsterSpawnPoints.RemoveRange(context.MonsterSpawnPoints.Where(spawn => spawn.LocationId == locationId));
        // Removes steps that visit this location or belong to a monster spawn point placed here.
        // The subquery runs in the database before the spawn removals are saved, so it still finds
        // those spawn points.
        context.MonsterPatrolSteps.RemoveRange(context.MonsterPatrolSteps.Where(step => step.LocationId == locationId
            || context.MonsterSpawnPoints.Any(spawn => spawn.Id == step.MonsterSpawnPointId && spawn.LocationId == locationId)));
        context.DynamicLayoutExitRules.RemoveRange(context.DynamicLayoutExitRules.Where(rule => removedExitIds.Contains(rule.ExitId)));
        context.DynamicLocationVariants.RemoveRange(context.DynamicLocationVariants.Where(variant => variant.LocationId == locationId));
        context.LocationArrivalTriggers.RemoveRange(context.LocationArrivalTriggers.Where(trigger => trigger.LocationId == locationId));
        context.LocationDiscoveries.RemoveRange(context.LocationDiscoveries.Where(discovery => discovery.LocationId == locationId));
        context.Locations.Remove(location);
        context.SaveChanges();
        // The removed entity still carries its old flag. The earlier count check guarantees a
        // location remains, and the lowest remaining Id receives the flag. The first SaveChanges
        // has already deleted the row, so it cannot be picked.
        if (location.IsStartingLocation)
        {
            context.Locations.OrderBy(candidate => candidate.Id).First().IsStartingLocation = true;
            context.SaveChanges();
        }
        // Both saves become permanent only here. An exception before this point disposes the
        // transaction without committing, leaving the database unchanged.
        transaction.Commit();
    }
}
