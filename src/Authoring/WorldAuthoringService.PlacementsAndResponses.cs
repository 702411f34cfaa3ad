/*
 * Edits authoring data for encounter generators and their candidate pools, location examine
 * responses, and item placements (spawn points). Each public method opens its own context with
 * CreateContext and disposes it on return, so no tracked entities carry over between calls. Saving
 * a generator runs every check before opening a transaction, then creates or updates the
 * generator, replaces its candidate rows, and keeps each monster spawn's IsGeneratedEncounter flag
 * matched to pool membership; deleting clears those flags. Consolidation merges interchangeable
 * spawn rows in a location into one row whose quantity is their sum.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data; using Bratano.Core.Models;
namespace Bratano.Core.Authoring;
public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// An Id of 0 creates a new generator, and any other Id updates the existing one, which must
    /// exist. Returns the generator's Id; every check below throws InvalidOperationException before
    /// anything is written.
    /// </summary>
    public int SaveEncounterGenerator(AuthoringGenerator edited)
    {
        using var db = CreateContext();
        if (!db.Locations.Any(x => x.Id == edited.LocationId) || !db.Locations.Any(x => x.Id == edited.TargetLocationId)) throw new InvalidOperationException("Choose an activation Location and destination Location.");
        if (!db.SpawnPoints.Any(x => x.LocationId == edited.LocationId && x.ItemDefinitionId == edited.TriggerItemDefinitionId)) throw new InvalidOperationException("Place the trigger object in the activation Location first.");
        // The generator's own row is excluded, so re-saving an existing generator with the same
        // trigger and Location passes.
        if (db.EncounterGenerators.Any(x => x.Id != edited.Id && x.LocationId == edited.LocationId && x.TriggerItemDefinitionId == edited.TriggerItemDefinitionId)) throw new InvalidOperationException("This object already activates a generator in this Location.");
        if (edited.Candidates.Count == 0) throw new InvalidOperationException("Add at least one candidate encounter before saving.");
        // For example, candidates with spawn ids [5, 5, 7] give 2 distinct against a count of 3,
        // so the save is rejected.
        if (edited.Candidates.Select(c => c.SpawnPointId).Distinct().Count() != edited.Candidates.Count) throw new InvalidOperationException("Each encounter may appear only once in the pool.");
        var ids = edited.Candidates.Select(c => c.SpawnPointId).ToList();
        var monsters = db.MonsterSpawnPoints.Where(x => ids.Contains(x.Id)).ToList();
        // Ids are distinct by this point, so a smaller count means some id matched no monster
        // spawn point.
        if (monsters.Count != ids.Count || monsters.Any(x => x.LocationId != edited.TargetLocationId)) throw new InvalidOperationException("Every candidate must be a placed encounter in the destination Location.");
        // For example, minimum 3 with maximum 2 is rejected, and minimum 1 with maximum 100 is
        // accepted.
        if (edited.Candidates.Any(c => c.Weight <= 0 || c.MinimumGroupSize < 1 || c.MaximumGroupSize < c.MinimumGroupSize || c.MaximumGroupSize > 100)) throw new InvalidOperationException("Use positive weights and a group-size range from 1 to 100, with maximum at least minimum.");
        // Summing as long keeps the total from overflowing: two weights of int.MaxValue give
        // 4294967294, which is over the limit and rejected.
        if (edited.Candidates.Sum(c => (long)c.Weight) > int.MaxValue) throw new InvalidOperationException("The total selection weight is too large.");
        // A monster spawn may belong to only one generator's pool. Rows of this generator are
        // skipped, so re-saving its own pool passes; for a new generator (Id 0) every existing row
        // is checked.
        if (db.EncounterGeneratorCandidates.Any(x => x.EncounterGeneratorId != edited.Id && ids.Contains(x.MonsterSpawnPointId))) throw new InvalidOperationException("An encounter is already owned by another generator. Place a separate encounter for this pool.");
        using var tx = db.Database.BeginTransaction();
        var generator = edited.Id == 0 ? new EncounterGenerator() : db.EncounterGenerators.Single(x => x.Id == edited.Id);
        if (edited.Id == 0) db.EncounterGenerators.Add(generator);
        generator.LocationId = edited.LocationId; generator.TriggerItemDefinitionId = edited.TriggerItemDefinitionId;
        generator.TargetLocationId = edited.TargetLocationId;
        generator.ActivationText = string.IsNullOrWhiteSpace(edited.ActivationText) ? "The next encounter is ready." : edited.ActivationText.Trim();
        generator.ActiveEncounterText = string.IsNullOrWhiteSpace(edited.ActiveEncounterText) ? "Resolve the existing encounter first." : edited.ActiveEncounterText.Trim();
        // This first SaveChanges gives a new generator its database Id before candidate rows refer
        // to it.
        db.SaveChanges();
        // The pool is replaced wholesale: old rows are deleted and one row is added per edited
        // candidate.
        var old = db.EncounterGeneratorCandidates.Where(x => x.EncounterGeneratorId == generator.Id).ToList();
        db.EncounterGeneratorCandidates.RemoveRange(old);
        foreach (var c in edited.Candidates) db.EncounterGeneratorCandidates.Add(new EncounterGeneratorCandidate { EncounterGeneratorId = generator.Id, MonsterSpawnPointId = c.SpawnPointId, MinimumGroupSize = c.MinimumGroupSize, MaximumGroupSize = c.MaximumGroupSize, SelectionWeight = c.Weight });
        foreach (var m in monsters) m.IsGeneratedEncounter = true;
        // Spawns that left the pool lose the flag. For example, old pool [4, 5] and new pool [5,
        // 6] give removed [4]; 5 and 6 are flagged true above.
        var removedIds = old.Select(x=>x.MonsterSpawnPointId).Except(ids).ToList();
        foreach (var m in db.MonsterSpawnPoints.Where(x=>removedIds.Contains(x.Id))) m.IsGeneratedEncounter = false;
        // If anything throws before Commit, disposing the transaction rolls back both SaveChanges
        // calls.
        db.SaveChanges(); tx.Commit(); return generator.Id;
    }

    /// <summary>
    /// Single throws when no generator has this id. Candidate rows are removed together with the
    /// generator in one SaveChanges, and their spawns' flags are cleared.
    /// </summary>
    public void DeleteEncounterGenerator(int id)
    {
        using var db = CreateContext();
        var generator = db.EncounterGenerators.Single(x => x.Id == id);
        var candidates = db.EncounterGeneratorCandidates.Where(x => x.EncounterGeneratorId == id).ToList();
        var spawnIds = candidates.Select(x=>x.MonsterSpawnPointId).ToList();
        foreach (var m in db.MonsterSpawnPoints.Where(x=>spawnIds.Contains(x.Id))) m.IsGeneratedEncounter = false;
        db.EncounterGeneratorCandidates.RemoveRange(candidates); db.EncounterGenerators.Remove(generator); db.SaveChanges();
    }

    public IReadOnlyList<AuthoringItemDefinition> GetItemDefinitions()
    {
        using var db = CreateContext();
        // Item definitions are listed by name.
        return db.ItemDefinitions.AsNoTracking().OrderBy(item => item.Name)
            .Select(item => new AuthoringItemDefinition(item.Id, item.Name)).ToList();
    }
    public IReadOnlyList<AuthoringExamineResponse> GetExamineResponses(int locationId)
    {
        using var db = CreateContext();
        // Responses for the Location are listed in Id order.
        return db.LocationExamineResponses.AsNoTracking().Where(response => response.LocationId == locationId)
            .OrderBy(response => response.Id)
            .Select(response => new AuthoringExamineResponse(response.Id, response.LocationId, response.Text)).ToList();
    }
    /// <summary>
    /// The new response gets default text, and its Id is assigned by SaveChanges.
    /// </summary>
    public int AddExamineResponse(int locationId)
    {
        using var db = CreateContext();
        var response = new LocationExamineResponse
        {
            LocationId = locationId,
            Text = "You look more closely, but find nothing else of note."
        };
        db.LocationExamineResponses.Add(response);
        db.SaveChanges();
        return response.Id;
    }
    public void SaveExamineResponse(AuthoringExamineResponse edited)
    {
        using var db = CreateContext();
        var response = db.LocationExamineResponses.Single(candidate => candidate.Id == edited.Id);
        // Blank or whitespace-only text falls back to the same default that AddExamineResponse
        // uses.
        response.Text = string.IsNullOrWhiteSpace(edited.Text)
            ? "You look more closely, but find nothing else of note."
            : edited.Text.Trim();
        db.SaveChanges();
    }
    public void DeleteExamineResponse(int responseId)
    {
        using var db = CreateContext();
        // An unknown id does nothing here, whereas DeleteEncounterGenerator throws.
        var response = db.LocationExamineResponses.SingleOrDefault(candidate => candidate.Id == responseId);
        if (response == null) return;
        db.LocationExamineResponses.Remove(response);
        db.SaveChanges();
    }
    public IReadOnlyList<AuthoringPlacement> GetPlacements(int locationId)
    {
        using var db = CreateContext();
        // All definition names are loaded once. The AsEnumerable below makes the dictionary lookup
        // run in memory, and a spawn whose definition is absent shows "Missing definition".
        var definitions = db.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        return db.SpawnPoints.AsNoTracking().Where(spawn => spawn.LocationId == locationId)
            .OrderBy(spawn => spawn.Id).AsEnumerable()
            .Select(spawn => new AuthoringPlacement(spawn.Id, spawn.LocationId, spawn.ItemDefinitionId, definitions.GetValueOrDefault(spawn.ItemDefinitionId, "Missing definition"), spawn.Quantity, spawn.PresenceDescription, spawn.ListSeparatelyInRoom, spawn.StartsHidden, spawn.StartsLocked, spawn.StartsOpen, spawn.OpenNoun, spawn.StartsBroken, spawn.TriggersDoorId, spawn.SequenceLockId, spawn.IsSequenceReset, spawn.InitialContainerSpawnPointId)
            { MinimumTriggerWeight = spawn.MinimumTriggerWeight, TooLightText = spawn.TooLightText, TriggerSatisfiedText = spawn.TriggerSatisfiedText, TriggerReleasedText = spawn.TriggerReleasedText })
            .ToList();
    }
    public int AddPlacement(int locationId, int itemDefinitionId)
    {
        // Only the Location and definition are set, so every other placement setting keeps its
        // default.
        using var db=CreateContext();var p=new SpawnPoint{LocationId=locationId,ItemDefinitionId=itemDefinitionId};db.SpawnPoints.Add(p);db.SaveChanges();return p.Id;
    }
    /// <summary>
    /// Safely consolidates equivalent unowned spawns. When one row is identified as preferred, it is retained
    /// and every equivalent row is removed.
    /// </summary>
    public int? ConsolidateEquivalentPlacements(int locationId, int? preferredPlacementId = null)
    {
        // Returns the preferred id, changed to the surviving row's Id if that row was merged away;
        // null stays null.
        using var db = CreateContext();
        // Spawns of container definitions are never merged.
        var containerDefinitionIds = db.ContainerDefinitions.AsNoTracking().Select(item=>item.Id).ToHashSet();
        // Ids named by a feature's RevealsSpawnPointId or by another spawn's
        // InitialContainerSpawnPointId are collected, so a row that something points at is never
        // merged or removed.
        var identityReferencedIds = db.LocationFeatures.AsNoTracking().Where(feature=>feature.RevealsSpawnPointId!=null).Select(feature=>feature.RevealsSpawnPointId!.Value)
            .Concat(db.SpawnPoints.AsNoTracking().Where(spawn=>spawn.InitialContainerSpawnPointId!=null).Select(spawn=>spawn.InitialContainerSpawnPointId!.Value)).ToHashSet();
        // These rows are tracked, so the quantity and removal changes below are saved. The filters
        // run in memory because they use the local sets and HasAuthoredRuntimeState; rows for
        // which that helper returns true are left alone.
        var candidates = db.SpawnPoints.Where(spawn=>spawn.LocationId==locationId).AsEnumerable()
            .Where(spawn=>!containerDefinitionIds.Contains(spawn.ItemDefinitionId)&&!HasAuthoredRuntimeState(spawn)&&!identityReferencedIds.Contains(spawn.Id)).ToList();
        int? preferredResultId=preferredPlacementId;
        // Rows merge only when every placement setting in the merge key is equal; quantities are
        // added below.
        foreach (var group in candidates.GroupBy(spawn=>new PlacementMergeKey(spawn.ItemDefinitionId,spawn.InitialContainerSpawnPointId,spawn.PresenceDescription,spawn.ListSeparatelyInRoom,
                     spawn.StartsLocked,spawn.StartsOpen,spawn.OpenNoun,spawn.StartsBroken,spawn.MinimumTriggerWeight,spawn.TooLightText,spawn.TriggerSatisfiedText,spawn.TriggerReleasedText)))
        {
            // Sorting by Id makes the lowest Id the default survivor.
            var rows=group.OrderBy(spawn=>spawn.Id).ToList();
            if (rows.Count<2) continue;
            // The preferred row survives only if it is in this group; otherwise the lowest Id
            // does.
            var survivor=preferredPlacementId is int preferred&&rows.Any(spawn=>spawn.Id==preferred)
                ? rows.Single(spawn=>spawn.Id==preferred) : rows[0];
            // The sum is taken in long and capped: quantities 600000 and 700000 give 1300000,
            // stored as 1000000.
            survivor.Quantity=(int)Math.Min(1000000L,rows.Sum(spawn=>(long)spawn.Quantity));
            foreach (var removed in rows.Where(spawn=>spawn.Id!=survivor.Id))
            {
                // If the preferred row is merged away, the result points to the row that absorbed
                // it.
                if (preferredResultId==removed.Id) preferredResultId=survivor.Id;
                db.SpawnPoints.Remove(removed);
            }
        }
        // All groups are saved in one SaveChanges call.
        db.SaveChanges();
        return preferredResultId;
    }
}
