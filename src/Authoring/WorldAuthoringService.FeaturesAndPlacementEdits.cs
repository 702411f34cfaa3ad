/*
 * Authoring edits for object placements and scenery features, plus the object list that marks
 * which definitions are referenced elsewhere. Each method opens its own context through
 * CreateContext and disposes it before returning, so no tracked state is shared between calls.
 * Writers load tracked rows, run every validation before touching a property, then copy edited
 * values and call SaveChanges once. A thrown exception therefore persists nothing. Container
 * checks rely on container definitions sharing ids with the item definitions they describe, since
 * container ids are compared directly against placement item ids.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
namespace Bratano.Core.Authoring;
public sealed partial class WorldAuthoringService
{
    public void SavePlacement(AuthoringPlacement edited)
    {
        // Single throws if the placement id no longer exists. The text fields of edited are
        // trimmed further down, so they must be non-null.
        using var context = CreateContext();
        var placement = context.SpawnPoints.Single(candidate => candidate.Id == edited.Id);
        // The weight is checked even when no barrier is chosen.
        if (edited.MinimumTriggerWeight < 1) throw new InvalidOperationException("Required pressure weight must be at least one.");
        if (edited.TriggersDoorId is { } triggerDoorId && !context.Doors.Any(door => door.Id == triggerDoorId))
            throw new InvalidOperationException("Choose an existing pressure-trigger barrier.");
        if (edited.InitialContainerSpawnPointId is { } containerSpawnId)
        {
            // The container must be a placement in the same Location whose item id is also a
            // container definition id.
            var containerPlacement = context.SpawnPoints.SingleOrDefault(candidate => candidate.Id == containerSpawnId);
            if (containerPlacement is null || containerPlacement.LocationId != placement.LocationId ||
                !context.ContainerDefinitions.Any(container => container.Id == containerPlacement.ItemDefinitionId))
                throw new InvalidOperationException("Starting contents must reference a container placement in the same Location.");
            if (containerPlacement.Id == placement.Id) throw new InvalidOperationException("Starting container contents cannot form a cycle.");
            // The loop walks the stored parent chain upward from the chosen container. For
            // example, saving placement 5 into container 7, whose stored parent is 9, whose stored
            // parent is 5: seen starts as {5, 7}, 9 is added, then 5 is found again and the save
            // throws. A missing parent row yields null from SingleOrDefault and ends the walk.
            var seen = new HashSet<int> { placement.Id, containerPlacement.Id };
            int? parent = containerPlacement.InitialContainerSpawnPointId;
            while (parent is not null)
            {
                if (!seen.Add(parent.Value)) throw new InvalidOperationException("Starting container contents cannot form a cycle.");
                int parentId = parent.Value;
                parent = context.SpawnPoints.Where(candidate => candidate.Id == parentId).Select(candidate => candidate.InitialContainerSpawnPointId).SingleOrDefault();
            }
        }
        // The generator lookup uses the placement's current item id, so replacing an object that
        // triggers a generator in this Location is refused. Keeping the same item is always
        // allowed.
        if (placement.ItemDefinitionId != edited.ItemDefinitionId &&
            context.EncounterGenerators.Any(g => g.LocationId == placement.LocationId &&
                g.TriggerItemDefinitionId == placement.ItemDefinitionId))
        {
            throw new InvalidOperationException("Change the generator trigger before replacing this object placement.");
        }
        placement.ItemDefinitionId = edited.ItemDefinitionId;
        // Quantities below one are raised to one. For example, 0 or -3 becomes 1.
        placement.Quantity = Math.Max(1, edited.Quantity);
        placement.PresenceDescription = edited.PresenceDescription.Trim();
        placement.ListSeparatelyInRoom = edited.ListSeparatelyInRoom;
        placement.StartsHidden = edited.StartsHidden;
        placement.StartsLocked = edited.StartsLocked;
        placement.StartsOpen = edited.StartsOpen;
        placement.OpenNoun = edited.OpenNoun.Trim();
        placement.StartsBroken = edited.StartsBroken;
        placement.TriggersDoorId = edited.TriggersDoorId;
        placement.MinimumTriggerWeight = edited.MinimumTriggerWeight;
        placement.TooLightText = edited.TooLightText.Trim();
        placement.TriggerSatisfiedText = edited.TriggerSatisfiedText.Trim();
        placement.TriggerReleasedText = edited.TriggerReleasedText.Trim();
        placement.SequenceLockId = edited.SequenceLockId;
        placement.IsSequenceReset = edited.IsSequenceReset;
        placement.InitialContainerSpawnPointId = edited.InitialContainerSpawnPointId;
        context.SaveChanges();
    }

    public IReadOnlyList<AuthoringPlacement> GetContainerPlacements(
        int locationId,
        int? excludePlacementId = null)
    {
        using var context = CreateContext();
        // The ids are loaded into memory so the filter on the placement list runs client-side.
        var containerIds = context.ContainerDefinitions
            .AsNoTracking()
            .Select(container => container.Id)
            .ToHashSet();
        // A null excludePlacementId excludes nothing, because no placement Id equals null.
        return GetPlacements(locationId)
            .Where(placement => placement.Id != excludePlacementId &&
                containerIds.Contains(placement.ItemDefinitionId))
            .ToList();
    }

    public void SetPlacementRevealFeature(int placementId, int? previousFeatureId, int? revealingFeatureId)
    {
        using var context = CreateContext();
        var placement = context.SpawnPoints.Single(candidate => candidate.Id == placementId);
        // Any feature revealing this placement is cleared first, in any Location. This keeps at
        // most one feature pointing at the placement.
        foreach (var feature in context.LocationFeatures.Where(feature => feature.RevealsSpawnPointId == placementId).ToList())
        {
            feature.RevealsSpawnPointId = null;
            feature.RevealsItemDefinitionId = null;
        }
        // The previous feature is cleared only if it is in the placement's Location, and both of
        // its reveal targets are dropped even if they pointed elsewhere.
        if (previousFeatureId is { } oldFeatureId &&
            context.LocationFeatures.SingleOrDefault(feature => feature.Id == oldFeatureId && feature.LocationId == placement.LocationId) is { } oldFeature)
        {
            oldFeature.RevealsSpawnPointId = null;
            oldFeature.RevealsItemDefinitionId = null;
        }
        if (revealingFeatureId is { } featureId)
        {
            // The context returns the same tracked instance cleared above, so the check below sees
            // the cleared values. `&&` binds tighter than `||`: the feature is rejected if it
            // reveals an exit, a different placement, or a different item. A feature revealing
            // this placement's own item is accepted and converted to a placement reveal.
            var feature = context.LocationFeatures.Single(feature => feature.Id == featureId && feature.LocationId == placement.LocationId);
            if (feature.RevealsExitId is not null || feature.RevealsSpawnPointId is not null && feature.RevealsSpawnPointId != placementId ||
                feature.RevealsItemDefinitionId is not null && feature.RevealsItemDefinitionId != placement.ItemDefinitionId)
                throw new InvalidOperationException("That scenery clue already reveals something else.");
            feature.RevealsItemDefinitionId = null;
            feature.RevealsSpawnPointId = placementId;
        }
        context.SaveChanges();
    }
    public void DeletePlacement(int placementId)
    {
        using var context = CreateContext();
        // Single throws for an unknown id before the generator check runs.
        var triggerPlacement = context.SpawnPoints.Single(x => x.Id == placementId);
        if (context.EncounterGenerators.Any(g => g.LocationId == triggerPlacement.LocationId &&
                g.TriggerItemDefinitionId == triggerPlacement.ItemDefinitionId))
        {
            throw new InvalidOperationException(
                "Remove the encounter generator using this trigger before deleting its placement.");
        }
        var placement = context.SpawnPoints.SingleOrDefault(candidate => candidate.Id == placementId);
        if (placement is null) return;
        // Placements that start inside this one are detached rather than deleted, so they remain
        // as loose placements.
        foreach (var startingChild in context.SpawnPoints.Where(candidate => candidate.InitialContainerSpawnPointId == placementId))
            startingChild.InitialContainerSpawnPointId = null;
        context.SpawnPoints.Remove(placement);
        context.SaveChanges();
    }

    /// <summary>
    /// Creates a feature with placeholder noun and text, and returns the id the database assigns
    /// during SaveChanges.
    /// </summary>
    public int AddFeature(int locationId)
    {
        using var context = CreateContext();
        var feature = new LocationFeature
        {
            LocationId = locationId,
            Noun = "New Feature",
            Text = "Describe what the player notices."
        };
        context.LocationFeatures.Add(feature);
        context.SaveChanges();
        return feature.Id;
    }

    public void SaveFeature(AuthoringFeature edited)
    {
        using var context = CreateContext();
        var feature = context.LocationFeatures.Single(candidate => candidate.Id == edited.Id);
        // A blank noun falls back to "Unnamed Feature", and blank reveal verbs fall back to
        // "examine". For example, "  " saves as "examine".
        feature.Noun = string.IsNullOrWhiteSpace(edited.Noun) ? "Unnamed Feature" : edited.Noun.Trim();
        feature.Aliases = edited.Aliases.Trim();
        feature.Text = edited.Text.Trim();
        feature.TakeText = edited.TakeText.Trim();
        feature.OtherActionText = edited.OtherActionText.Trim();
        feature.RevealVerbs = string.IsNullOrWhiteSpace(edited.RevealVerbs) ? "examine" : edited.RevealVerbs.Trim();
        feature.RevealText = edited.RevealText.Trim();
        // The reveal targets are copied as given.
        feature.RevealsItemDefinitionId = edited.RevealsItemDefinitionId;
        feature.RevealsSpawnPointId = edited.RevealsSpawnPointId;
        feature.RevealsExitId = edited.RevealsExitId;
        feature.RequiredToolItemDefinitionId = edited.RequiredToolItemDefinitionId;
        feature.MissingToolText = edited.MissingToolText.Trim();
        feature.CompletedText = edited.CompletedText.Trim();
        context.SaveChanges();
    }

    public void DeleteFeature(int featureId)
    {
        using var context = CreateContext();
        // Deleting an id that does not exist is a silent no-op.
        var feature = context.LocationFeatures.SingleOrDefault(candidate => candidate.Id == featureId);
        if (feature is null) return;
        context.LocationFeatures.Remove(feature);
        context.SaveChanges();
    }

    public IReadOnlyList<AuthoringObject> GetObjects()
    {
        using var context = CreateContext();
        // The set collects every item definition id referenced by placements, feature reveals and
        // tools, sequence-lock steps, door and container keys, container allow-lists on both
        // sides, and ignition requirements. Duplicates collapse in the HashSet.
        var usedIds = context.SpawnPoints.AsNoTracking().Select(spawn => spawn.ItemDefinitionId)
            .Concat(context.LocationFeatures.AsNoTracking().Where(feature => feature.RevealsItemDefinitionId != null)
                .Select(feature => feature.RevealsItemDefinitionId!.Value))
            .Concat(context.LocationFeatures.AsNoTracking().Where(feature => feature.RequiredToolItemDefinitionId != null)
                .Select(feature => feature.RequiredToolItemDefinitionId!.Value))
            .Concat(context.SequenceLockCombinationSteps.AsNoTracking().Select(step => step.ItemDefinitionId))
            .Concat(context.DoorDefinitions.AsNoTracking().Where(door => door.RequiredKeyItemDefinitionId != null)
                .Select(door => door.RequiredKeyItemDefinitionId!.Value))
            .Concat(context.Doors.AsNoTracking().Where(door => door.RequiredKeyItemDefinitionId != null)
                .Select(door => door.RequiredKeyItemDefinitionId!.Value))
            .Concat(context.ContainerDefinitions.AsNoTracking().Where(container => container.RequiredKeyItemDefinitionId != null)
                .Select(container => container.RequiredKeyItemDefinitionId!.Value))
            .Concat(context.ContainerAllowedItems.AsNoTracking().Select(link => link.ContainerDefinitionId))
            .Concat(context.ContainerAllowedItems.AsNoTracking().Select(link => link.ItemDefinitionId))
            .Concat(context.ItemDefinitions.AsNoTracking().Where(item => item.RequiredIgnitionItemDefinitionId != null)
                .Select(item => item.RequiredIgnitionItemDefinitionId!.Value))
            .ToHashSet();
        // Categories are keyed by resource id for lookup inside ToAuthoringObject.
        var resourceCategories = context.ResourceDefinitions.AsNoTracking()
            .ToDictionary(resource => resource.Id, resource => resource.Category);
        // Ordering by name runs in the query. AsEnumerable then switches to in-memory evaluation
        // so the C# conversion method can run per item.
        return context.ItemDefinitions.AsNoTracking().OrderBy(item => item.Name).AsEnumerable()
            .Select(item => ToAuthoringObject(item, usedIds, resourceCategories)).ToList();
    }
}
