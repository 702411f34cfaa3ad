/*
 * Reads and edits monster combat authoring data: loot entries for each spawn point, a spawn's
 * placement and per-spawn overrides, and a monster's list of attacks. Each public method opens its
 * own short-lived WorldDbContext from CreateContext, runs one query or one edit, and saves before
 * returning, so no tracked entities carry over between calls. Read methods use AsNoTracking and
 * project rows into Authoring records. Write methods clamp numeric input into fixed ranges before
 * storing it, and adding loot merges into an existing row for the same spawn and item instead of
 * inserting a second one.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;

using Bratano.Core.Models;
namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// The inner join drops loot rows whose item definition has no match, and sorting by item name
    /// gives the editor an alphabetical list.
    /// </summary>
    public IReadOnlyList<AuthoringMonsterLoot> GetMonsterLoot(int spawnId)
    {
        using WorldDbContext context = CreateContext();
        return context.MonsterEncounterLoot.AsNoTracking()
            .Join(context.ItemDefinitions.AsNoTracking(), loot => loot.ItemDefinitionId, item => item.Id, (loot, item) => new { loot, item })
            .Where(item => item.loot.MonsterSpawnPointId == spawnId)
            .OrderBy(item => item.item.Name)
            .Select(item => new AuthoringMonsterLoot(
                item.loot.Id,
                item.loot.MonsterSpawnPointId,
                item.loot.ItemDefinitionId,
                item.item.Name,
                item.loot.Quantity,
                item.loot.IsRandom,
                item.loot.DropWeight,
                item.loot.MinimumQuantity,
                item.loot.MaximumQuantity,
                item.loot.RarityLabel))
            .ToList();
    }
    public int AddMonsterLoot(int spawnId, int itemDefinitionId, int quantity)
    {
        using WorldDbContext context = CreateContext();
        // Both add methods look up the row for this spawn and item pair and update it if found, so
        // each pair keeps one row; SingleOrDefault throws if several rows match.
        var existing = context.MonsterEncounterLoot.SingleOrDefault(candidate => candidate.MonsterSpawnPointId == spawnId && candidate.ItemDefinitionId == itemDefinitionId);
        if (existing == null)
        {
            existing = new MonsterEncounterLoot
            {
                MonsterSpawnPointId = spawnId,
                ItemDefinitionId = itemDefinitionId,
                Quantity = Math.Clamp(quantity, 1, 99)
            };
            context.MonsterEncounterLoot.Add(existing);
        }
        else
        {
            // Repeated adds accumulate, so an existing 95 plus 10 gives 105, which is stored as
            // 99; a negative quantity lowers the total but never below 1.
            existing.Quantity = Math.Clamp(existing.Quantity + quantity, 1, 99);
        }
        // Marks the entry as a fixed drop, including a row that was random before; its weight,
        // range and rarity values stay stored but are not changed here.
        existing.IsRandom = false;
        context.SaveChanges();
        // For a newly added row, the generated Id is filled in by SaveChanges, so it can be read
        // only after that call.
        return existing.Id;
    }
    public int AddRandomMonsterLoot(int spawnId, int itemDefinitionId, int dropWeight, int minimumQuantity, int maximumQuantity, string rarityLabel)
    {
        using WorldDbContext context = CreateContext();
        var existing = context.MonsterEncounterLoot.SingleOrDefault(candidate => candidate.MonsterSpawnPointId == spawnId && candidate.ItemDefinitionId == itemDefinitionId);
        if (existing == null)
        {
            existing = new MonsterEncounterLoot
            {
                MonsterSpawnPointId = spawnId,
                ItemDefinitionId = itemDefinitionId,
                IsRandom = true
            };
            context.MonsterEncounterLoot.Add(existing);
        }
        // A row that was a fixed drop is switched to random here and keeps its old Quantity value.
        existing.IsRandom = true;
        existing.DropWeight = Math.Clamp(dropWeight, 1, 100000);
        existing.MinimumQuantity = Math.Clamp(minimumQuantity, 1, 99);
        // The upper bound is clamped no lower than the clamped minimum, so a minimum of 5 and a
        // maximum of 3 are stored as 5 and 5.
        existing.MaximumQuantity = Math.Clamp(maximumQuantity, existing.MinimumQuantity, 99);
        // A blank or whitespace label is stored as "Common"; any other label is trimmed.
        existing.RarityLabel = string.IsNullOrWhiteSpace(rarityLabel) ? "Common" : rarityLabel.Trim();
        context.SaveChanges();
        return existing.Id;
    }
    public void DeleteMonsterLoot(int lootId)
    {
        using WorldDbContext context = CreateContext();
        // An unknown id returns without error, so repeated deletes do nothing.
        var loot = context.MonsterEncounterLoot.SingleOrDefault(candidate => candidate.Id == lootId);
        if (loot == null)
        {
            return;
        }
        context.MonsterEncounterLoot.Remove(loot);
        context.SaveChanges();
    }

    public void SaveMonsterSpawn(AuthoringMonsterSpawn edited)
    {
        using WorldDbContext context = CreateContext();
        // Single throws if no spawn point has this Id.
        var spawn = context.MonsterSpawnPoints.Single(candidate => candidate.Id == edited.Id);
        // A spawn listed as an encounter generator candidate keeps its location; this check runs
        // before any field is changed, so a refused move leaves the row untouched.
        if (spawn.LocationId != edited.LocationId && context.EncounterGeneratorCandidates.Any(candidate => candidate.MonsterSpawnPointId == spawn.Id))
        {
            throw new InvalidOperationException("Remove this encounter from its generator before moving it to another Location.");
        }
        spawn.LocationId = edited.LocationId;
        spawn.StartsHidden = edited.StartsHidden;
        spawn.GroupSize = Math.Clamp(edited.GroupSize, 1, 10);
        spawn.MinimumAttackersPerRoundOverride = edited.MinimumAttackersPerRoundOverride is null ? null : Math.Clamp(edited.MinimumAttackersPerRoundOverride.Value, 1, 10);
        // This depends on the minimum override assigned on the line before: with a minimum of 4
        // and a requested maximum of 2, the maximum is stored as 4; with no minimum, the floor is
        // 1.
        spawn.MaximumAttackersPerRoundOverride = edited.MaximumAttackersPerRoundOverride is null ? null : Math.Clamp(edited.MaximumAttackersPerRoundOverride.Value, spawn.MinimumAttackersPerRoundOverride ?? 1, 10);
        spawn.LootItemDefinitionId = edited.LootItemDefinitionId;
        spawn.NameOverride = edited.NameOverride;
        spawn.DescriptionOverride = edited.DescriptionOverride;
        spawn.CombatRoleOverride = edited.CombatRoleOverride;
        spawn.BehaviourOverride = edited.BehaviourOverride;
        spawn.MaxHealthOverride = edited.MaxHealthOverride;
        spawn.StrengthOverride = edited.StrengthOverride;
        spawn.AttackOverride = edited.AttackOverride;
        spawn.DefenceOverride = edited.DefenceOverride;
        spawn.QuicknessOverride = edited.QuicknessOverride;
        spawn.IntelligenceOverride = edited.IntelligenceOverride;
        spawn.ResolveOverride = edited.ResolveOverride;
        spawn.ChaseDistanceOverride = edited.ChaseDistanceOverride;
        spawn.StartsHostileOverride = edited.StartsHostileOverride;
        spawn.OpeningMessageOverride = edited.OpeningMessageOverride;
        spawn.DefeatMessageOverride = edited.DefeatMessageOverride;
        spawn.RewardAttributeOverride = edited.RewardAttributeOverride;
        spawn.RewardAmountOverride = edited.RewardAmountOverride;
        spawn.GoldRewardOverride = edited.GoldRewardOverride;
        spawn.RespawnMode = edited.RespawnMode;
        // Delay turns cannot be negative, while a respawn cap, when set, is at least 1; a null cap
        // is passed through as null.
        spawn.RespawnDelayTurns = Math.Max(0, edited.RespawnDelayTurns);
        spawn.MaximumRespawns = edited.MaximumRespawns is null ? null : Math.Max(1, edited.MaximumRespawns.Value);
        // Random loot rolls are limited to 0 through 20, and scaling percent to 0 through 100.
        spawn.RandomLootRolls = Math.Clamp(edited.RandomLootRolls, 0, 20);
        spawn.LootDeliveryLocationId = edited.LootDeliveryLocationId;
        spawn.PlayerScalingPercent = Math.Clamp(edited.PlayerScalingPercent, 0, 100);
        spawn.PlayerScalingCap = edited.PlayerScalingCap is null ? null : Math.Max(1, edited.PlayerScalingCap.Value);
        context.SaveChanges();
    }

    public void SetMonsterSpawn(int monsterId, int locationId, bool hidden, int groupSize, int? lootItemDefinitionId)
    {
        using WorldDbContext context = CreateContext();
        // The spawn point is found by monster definition rather than spawn Id, so this works with
        // one spawn per monster and throws if several exist.
        var spawn = context.MonsterSpawnPoints.SingleOrDefault(candidate => candidate.MonsterDefinitionId == monsterId);
        if (spawn == null)
        {
            context.MonsterSpawnPoints.Add(new MonsterSpawnPoint
            {
                MonsterDefinitionId = monsterId,
                LocationId = locationId,
                StartsHidden = hidden,
                GroupSize = Math.Clamp(groupSize, 1, 10),
                LootItemDefinitionId = lootItemDefinitionId
            });
        }
        else
        {
            // Only placement, visibility, group size and the single loot item change here;
            // overrides and respawn settings set through SaveMonsterSpawn stay as they were.
            spawn.LocationId = locationId;
            spawn.StartsHidden = hidden;
            spawn.GroupSize = Math.Clamp(groupSize, 1, 10);
            spawn.LootItemDefinitionId = lootItemDefinitionId;
        }
        context.SaveChanges();
    }

    /// <summary>
    /// Turns blank or whitespace text into null and trims everything else, so empty optional paths
    /// are not stored as empty strings.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public IReadOnlyList<AuthoringMonsterAttack> GetMonsterAttacks(int monsterId)
    {
        using WorldDbContext context = CreateContext();
        // Sorting by Id lists attacks in the order they were created.
        return context.MonsterAttacks.AsNoTracking()
            .Where(item => item.MonsterDefinitionId == monsterId)
            .OrderBy(item => item.Id)
            .Select(item => new AuthoringMonsterAttack(item.Id, item.MonsterDefinitionId, item.Name, item.HitText, item.MissText, item.SoundEffectPath, item.DamageMultiplier, item.AccuracyModifier, item.SelectionWeight))
            .ToList();
    }

    public int AddMonsterAttack(int monsterId)
    {
        using WorldDbContext context = CreateContext();
        // A new attack gets a placeholder name and default values until it is edited through
        // SaveMonsterAttack.
        var attack = new MonsterAttack { MonsterDefinitionId = monsterId, Name = "New attack" };
        context.MonsterAttacks.Add(attack);
        context.SaveChanges();
        return attack.Id;
    }

    public void SaveMonsterAttack(AuthoringMonsterAttack edited)
    {
        using WorldDbContext context = CreateContext();
        var attack = context.MonsterAttacks.Single(item => item.Id == edited.Id);
        // A blank name falls back to "Attack", so a saved attack always has a name.
        attack.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Attack" : edited.Name.Trim();
        attack.HitText = edited.HitText.Trim();
        attack.MissText = edited.MissText.Trim();
        attack.SoundEffectPath = NullIfBlank(edited.SoundEffectPath);
        // The damage multiplier is limited to 0.1 through 10, accuracy to -20 through 20, and
        // selection weight to at least 1.
        attack.DamageMultiplier = Math.Clamp(edited.DamageMultiplier, 0.1d, 10);
        attack.AccuracyModifier = Math.Clamp(edited.AccuracyModifier, -20, 20);
        attack.SelectionWeight = Math.Max(1, edited.SelectionWeight);
        context.SaveChanges();
    }

    public void DeleteMonsterAttack(int id)
    {
        using WorldDbContext context = CreateContext();
        // A missing attack id is ignored, as in DeleteMonsterLoot.
        var attack = context.MonsterAttacks.SingleOrDefault(item => item.Id == id);
        if (attack == null)
        {
            return;
        }
        context.MonsterAttacks.Remove(attack);
        context.SaveChanges();
    }
}
