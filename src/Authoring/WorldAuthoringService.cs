/*
 * Reads and edits creature definitions, their placements in locations and the patrol routes of
 * those placements, for an authoring tool. Every public method opens its own context from
 * CreateContext and disposes it before returning, so no tracked entity survives between calls and
 * callers pass ids rather than entities. Reads project straight into authoring records without
 * change tracking, while writes load the rows, change them and call SaveChanges. Deleting a
 * creature removes its dependent rows first, then clears asset files that no remaining creature or
 * attack still uses.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    private readonly string _worldPath;
    private bool _databaseMigrated;

    /// <summary>Reads the creature list ordered by name.</summary>
    public IReadOnlyList<AuthoringMonster> GetMonsters()
    {
        using var database = CreateContext();
        // The projection runs inside the query, so only the listed columns are read and no entity
        // is tracked.
        return database.MonsterDefinitions
            .AsNoTracking()
            .OrderBy(monster => monster.Name)
            .Select(monster => new AuthoringMonster(
                monster.Id, monster.Name, monster.Aliases, monster.Description,
                monster.EncounterPortraitPath, monster.AlternateEncounterPortraitPaths,
                monster.CombatRole, monster.Behaviour,
                monster.MaxHealth, monster.Strength, monster.Attack, monster.Defence,
                monster.Quickness, monster.Intelligence, monster.Resolve,
                monster.ChaseDistance, monster.StartsHostile, monster.OpeningMessage, monster.DefeatMessage, monster.TalkResponse,
                monster.TalkOutcome, monster.RewardAttribute, monster.RewardAmount, monster.GoldReward,
                monster.RewardResourceDefinitionId))
            .ToList();
    }

    /// <summary>Creates a placeholder and returns its identity.</summary>
    public int AddMonster()
    {
        using var database = CreateContext();
        var monster = new MonsterDefinition();
        database.MonsterDefinitions.Add(monster);
        // SaveChanges fills in the database-generated key, which is why the new id can be read
        // straight after it.
        database.SaveChanges();
        return monster.Id;
    }

    /// <summary>Writes normalized definition fields and preserves row identity.</summary>
    public void SaveMonster(AuthoringMonster edited)
    {
        using var database = CreateContext();
        // Single throws when the id is not found, so a stale id fails here before anything is
        // written.
        var monster = database.MonsterDefinitions.Single(candidate => candidate.Id == edited.Id);
        monster.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Creature" : edited.Name.Trim();
        monster.Aliases = edited.Aliases.Trim();
        monster.Description = edited.Description.Trim();
        monster.EncounterPortraitPath = NullIfBlank(edited.EncounterPortraitPath);
        // The alternate portrait list goes through CreaturePortraitSet, and is serialized again,
        // so it is always stored in that type's format whatever the editor sent.
        monster.AlternateEncounterPortraitPaths = CreaturePortraitSet.SerializeAlternates(
            CreaturePortraitSet.GetPaths(null, edited.AlternateEncounterPortraitPaths));
        monster.CombatRole = edited.CombatRole;
        monster.Behaviour = edited.Behaviour;
        // Stats are clamped rather than rejected: MaxHealth -5 is stored as 1 and Attack -3 as 0,
        // so health, strength, intelligence and resolve never fall below 1.
        monster.MaxHealth = Math.Max(1, edited.MaxHealth);
        monster.Strength = Math.Max(1, edited.Strength);
        monster.Attack = Math.Max(0, edited.Attack);
        monster.Defence = Math.Max(0, edited.Defence);
        monster.Quickness = Math.Max(0, edited.Quickness);
        monster.Intelligence = Math.Max(1, edited.Intelligence);
        monster.Resolve = Math.Max(1, edited.Resolve);
        monster.ChaseDistance = Math.Max(0, edited.ChaseDistance);
        monster.StartsHostile = edited.StartsHostile;
        monster.OpeningMessage = NullIfBlank(edited.OpeningMessage);
        monster.DefeatMessage = NullIfBlank(edited.DefeatMessage);
        monster.TalkResponse = NullIfBlank(edited.TalkResponse);
        // The match is exact and case-sensitive, so "retreat", null or any other text is stored as
        // "Attack".
        monster.TalkOutcome = edited.TalkOutcome is "Retreat" or "None" ? edited.TalkOutcome : "Attack";
        monster.RewardAttribute = NullIfBlank(edited.RewardAttribute);
        monster.RewardAmount = Math.Max(0, edited.RewardAmount);
        monster.GoldReward = Math.Max(0, edited.GoldReward);
        monster.RewardResourceDefinitionId = edited.RewardResourceDefinitionId;
        database.SaveChanges();
    }

    /// <summary>Deletes a creature with its placements, patrol steps, attacks and spells,
    /// then removes assets no other creature still references.</summary>
    public CreatureDeleteResult DeleteMonster(int monsterId)
    {
        using var database = CreateContext();
        var monster = database.MonsterDefinitions.SingleOrDefault(candidate => candidate.Id == monsterId);
        // A missing creature is reported as not deleted with zero asset counts rather than
        // throwing.
        if (monster == null) return new CreatureDeleteResult(false, 0, 0);

        // Asset paths are gathered before the rows are removed, because after the save they can no
        // longer be read from this creature.
        var portraitPaths = CreaturePortraitSet.GetPaths(monster).ToList();
        var soundEffectPaths = database.MonsterAttacks.AsNoTracking()
            .Where(attack => attack.MonsterDefinitionId == monsterId
                && attack.SoundEffectPath != null
                && attack.SoundEffectPath != "")
            .Select(attack => attack.SoundEffectPath!)
            .Distinct()
            .ToList();

        // The placement ids are kept so that patrol steps and the encounter-pool check can be
        // matched against them.
        var spawnIds = database.MonsterSpawnPoints
            .Where(spawn => spawn.MonsterDefinitionId == monsterId)
            .Select(spawn => spawn.Id)
            .ToList();
        // This check comes before any removal, so a refused delete leaves the database unchanged.
        if (database.EncounterGeneratorCandidates.Any(candidate => spawnIds.Contains(candidate.MonsterSpawnPointId)))
        {
            throw new InvalidOperationException(
                "Remove this creature from its encounter generator pools before deleting it.");
        }

        // Patrol steps belong to placements, so they are queued for removal before the placements
        // they point to.
        database.MonsterPatrolSteps.RemoveRange(database.MonsterPatrolSteps
            .Where(step => spawnIds.Contains(step.MonsterSpawnPointId)));
        database.MonsterSpawnPoints.RemoveRange(database.MonsterSpawnPoints
            .Where(spawn => spawn.MonsterDefinitionId == monsterId));
        database.MonsterAttacks.RemoveRange(database.MonsterAttacks
            .Where(attack => attack.MonsterDefinitionId == monsterId));
        database.MonsterSpells.RemoveRange(database.MonsterSpells
            .Where(spell => spell.MonsterDefinitionId == monsterId));
        database.MonsterDefinitions.Remove(monster);
        // All the removals queued above are written in this single SaveChanges.
        database.SaveChanges();

        // AsEnumerable moves the rest of the query into memory, because GetPaths is a C# method
        // the database cannot run. Paths compare without case, so "Wolf.png" held by another
        // creature keeps "wolf.png" on disk.
        var remainingPortraits = database.MonsterDefinitions.AsNoTracking()
            .AsEnumerable()
            .SelectMany(CreaturePortraitSet.GetPaths)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var remainingEffects = database.MonsterAttacks.AsNoTracking()
            .Where(attack => attack.SoundEffectPath != null && attack.SoundEffectPath != "")
            .Select(attack => attack.SoundEffectPath!)
            .AsEnumerable()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only this creature's former paths are candidates, and any still listed in the remaining
        // sets are kept; the returned counts go into the result.
        var deletedPortraits = DeleteUnreferencedAssets(
            AdventureAssetKind.CreaturePortrait, portraitPaths, remainingPortraits);
        var deletedEffects = DeleteUnreferencedAssets(
            AdventureAssetKind.SoundEffectAudio, soundEffectPaths, remainingEffects);
        return new CreatureDeleteResult(true, deletedPortraits, deletedEffects);
    }

    public IReadOnlyList<AuthoringMonsterRouteStep> GetMonsterRoute(int monsterId, int? monsterSpawnPointId = null)
    {
        using var database = CreateContext();
        // Location names are loaded once so each step can be labelled in memory without another
        // query.
        var locations = database.Locations.AsNoTracking().ToDictionary(location => location.Id, location => location.Name);
        // Without a placement id the first placement the query returns is used. The cast to int?
        // makes "no placement" come back as null instead of 0.
        var spawnId = database.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => spawn.MonsterDefinitionId == monsterId
                            && (monsterSpawnPointId == null || spawn.Id == monsterSpawnPointId))
            .Select(spawn => (int?)spawn.Id)
            .FirstOrDefault();
        // A creature that is not placed has no route, so an empty list is returned.
        if (spawnId == null) return Array.Empty<AuthoringMonsterRouteStep>();
        return database.MonsterPatrolSteps.AsNoTracking()
            .Where(step => step.MonsterSpawnPointId == spawnId)
            .OrderBy(step => step.StepOrder)
            .AsEnumerable()
            .Select(step => new AuthoringMonsterRouteStep(
                step.Id, step.LocationId,
                locations.GetValueOrDefault(step.LocationId, "Missing location"), step.StepOrder))
            .ToList();
    }

    public void AddMonsterRouteStep(int monsterId, int locationId, int? monsterSpawnPointId = null)
    {
        using var database = CreateContext();
        // Routes hang off a placement, so an unplaced creature throws before any step is added.
        var spawnId = database.MonsterSpawnPoints
            .Where(spawn => spawn.MonsterDefinitionId == monsterId
                            && (monsterSpawnPointId == null || spawn.Id == monsterSpawnPointId))
            .Select(spawn => (int?)spawn.Id)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("Place this creature before authoring its patrol route.");
        // Max over int? gives null for a route with no steps, so the first step gets order 0; with
        // orders 0, 1 and 2 already present the new step gets 3.
        var nextOrder = database.MonsterPatrolSteps
            .Where(step => step.MonsterSpawnPointId == spawnId)
            .Max(step => (int?)step.StepOrder) ?? -1;
        database.MonsterPatrolSteps.Add(new MonsterPatrolStep
        {
            MonsterSpawnPointId = spawnId,
            LocationId = locationId,
            StepOrder = nextOrder + 1
        });
        database.SaveChanges();
    }

    public void DeleteMonsterRouteStep(int stepId)
    {
        using var database = CreateContext();
        var step = database.MonsterPatrolSteps.SingleOrDefault(candidate => candidate.Id == stepId);
        // An unknown step id is ignored rather than treated as an error.
        if (step == null) return;
        var spawnId = step.MonsterSpawnPointId;
        database.MonsterPatrolSteps.Remove(step);
        // The delete is saved first so that the following query sees only the steps that are left.
        database.SaveChanges();
        var remaining = database.MonsterPatrolSteps.Where(candidate => candidate.MonsterSpawnPointId == spawnId)
            .OrderBy(candidate => candidate.StepOrder).ToList();
        // Renumbering keeps the orders contiguous from 0: deleting order 1 from 0, 1 and 2 leaves
        // 0 and 2, which become 0 and 1, so the next added step lands at the end.
        for (var index = 0; index < remaining.Count; index++) remaining[index].StepOrder = index;
        database.SaveChanges();
    }

    public AuthoringMonsterSpawn? GetMonsterSpawn(int monsterId)
    {
        using var database = CreateContext();
        // Only one placement is returned, the first the query yields, and null when the creature
        // has none; the field list matches GetMonsterSpawns.
        return database.MonsterSpawnPoints.AsNoTracking()
            .Where(candidate => candidate.MonsterDefinitionId == monsterId)
            .Select(spawn => new AuthoringMonsterSpawn(
                spawn.Id, spawn.MonsterDefinitionId, spawn.LocationId, spawn.StartsHidden,
                spawn.GroupSize,
                spawn.MinimumAttackersPerRoundOverride,
                spawn.MaximumAttackersPerRoundOverride,
                spawn.LootItemDefinitionId,
                spawn.NameOverride,
                spawn.DescriptionOverride,
                spawn.CombatRoleOverride,
                spawn.BehaviourOverride,
                spawn.MaxHealthOverride,
                spawn.StrengthOverride,
                spawn.AttackOverride,
                spawn.DefenceOverride,
                spawn.QuicknessOverride,
                spawn.IntelligenceOverride,
                spawn.ResolveOverride,
                spawn.ChaseDistanceOverride,
                spawn.StartsHostileOverride,
                spawn.OpeningMessageOverride,
                spawn.DefeatMessageOverride,
                spawn.RewardAttributeOverride,
                spawn.RewardAmountOverride,
                spawn.GoldRewardOverride,
                spawn.RespawnMode,
                spawn.RespawnDelayTurns,
                spawn.MaximumRespawns,
                spawn.RandomLootRolls,
                spawn.PlayerScalingPercent,
                spawn.PlayerScalingCap,
                spawn.LootDeliveryLocationId))
            .FirstOrDefault();
    }

    /// <summary>Loads every placement of a creature, ordered by placement id.</summary>
    public IReadOnlyList<AuthoringMonsterSpawn> GetMonsterSpawns(int monsterId)
    {
        using var database = CreateContext();
        // Ordering by id lists placements in the order they were created when keys increase.
        return database.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => spawn.MonsterDefinitionId == monsterId)
            .OrderBy(spawn => spawn.Id)
            .Select(spawn => new AuthoringMonsterSpawn(
                spawn.Id, spawn.MonsterDefinitionId, spawn.LocationId, spawn.StartsHidden,
                spawn.GroupSize,
                spawn.MinimumAttackersPerRoundOverride,
                spawn.MaximumAttackersPerRoundOverride,
                spawn.LootItemDefinitionId,
                spawn.NameOverride,
                spawn.DescriptionOverride,
                spawn.CombatRoleOverride,
                spawn.BehaviourOverride,
                spawn.MaxHealthOverride,
                spawn.StrengthOverride,
                spawn.AttackOverride,
                spawn.DefenceOverride,
                spawn.QuicknessOverride,
                spawn.IntelligenceOverride,
                spawn.ResolveOverride,
                spawn.ChaseDistanceOverride,
                spawn.StartsHostileOverride,
                spawn.OpeningMessageOverride,
                spawn.DefeatMessageOverride,
                spawn.RewardAttributeOverride,
                spawn.RewardAmountOverride,
                spawn.GoldRewardOverride,
                spawn.RespawnMode,
                spawn.RespawnDelayTurns,
                spawn.MaximumRespawns,
                spawn.RandomLootRolls,
                spawn.PlayerScalingPercent,
                spawn.PlayerScalingCap,
                spawn.LootDeliveryLocationId))
            .ToList();
    }

    /// <summary>Lists every placement of a creature with its location and area names,
    /// ordered by location.</summary>
    public IReadOnlyList<AuthoringMonsterUsage> GetMonsterUsages(int monsterId)
    {
        using var database = CreateContext();
        var monster = database.MonsterDefinitions.AsNoTracking().SingleOrDefault(candidate => candidate.Id == monsterId);
        // A missing creature yields an empty list, since its default behaviour is needed below.
        if (monster == null) return Array.Empty<AuthoringMonsterUsage>();
        var locations = database.Locations.AsNoTracking().ToDictionary(location => location.Id);
        var areas = database.Areas.AsNoTracking().ToDictionary(area => area.Id);
        return database.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => spawn.MonsterDefinitionId == monsterId)
            .OrderBy(spawn => spawn.LocationId).ThenBy(spawn => spawn.Id)
            .AsEnumerable()
            .Select(spawn => new AuthoringMonsterUsage(
                spawn.Id, spawn.LocationId,
                locations.TryGetValue(spawn.LocationId, out var location) ? location.Name : "Unknown location",
                locations.TryGetValue(spawn.LocationId, out var owningLocation)
                    && owningLocation.AreaId is int areaId && areas.TryGetValue(areaId, out var area) ? area.Name : "Unknown area",
                spawn.GroupSize, spawn.BehaviourOverride ?? monster.Behaviour, spawn.StartsHidden, HasOverrides(spawn)))
            .ToList();
    }

    public int AddMonsterSpawn(int monsterId, int locationId)
    {
        using var database = CreateContext();
        // Only the creature and location are set, so every override and respawn field keeps the
        // entity's defaults.
        var spawn = new MonsterSpawnPoint { MonsterDefinitionId = monsterId, LocationId = locationId };
        database.MonsterSpawnPoints.Add(spawn);
        database.SaveChanges();
        // The id is read after SaveChanges, once the database has assigned it.
        return spawn.Id;
    }
}
