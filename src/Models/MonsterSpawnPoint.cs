/*
 * Places a monster definition at a location with a group size, optional limits on attackers per
 * round, respawn settings, loot fields and player-scaling values. It also carries nullable
 * overrides for many of the definition's fields.
 */
namespace Bratano.Core.Models;

public class MonsterSpawnPoint
{
    /// <summary>
    /// RespawnMode holds one of these four strings and defaults to Never.
    /// </summary>
    public const string RespawnNever = "Never";
    public const string RespawnAfterTurns = "AfterTurns";
    public const string RespawnOnRevisit = "OnRevisit";
    public const string RespawnByEvent = "Event";

    public int Id { get; set; }
    public int MonsterDefinitionId { get; set; }
    public int LocationId { get; set; }
    public bool StartsHidden { get; set; }
    public int GroupSize { get; set; } = 1;
    /// <summary>
    /// Null leaves the attackers-per-round limit unset.
    /// </summary>
    public int? MinimumAttackersPerRoundOverride { get; set; }
    public int? MaximumAttackersPerRoundOverride { get; set; }
    public bool IsGeneratedEncounter { get; set; }
    public string RespawnMode { get; set; } = RespawnNever;
    public int RespawnDelayTurns { get; set; }
    /// <summary>
    /// Null means no respawn cap is set.
    /// </summary>
    public int? MaximumRespawns { get; set; }
    public int RandomLootRolls { get; set; }
    public int? LootDeliveryLocationId { get; set; }
    public int PlayerScalingPercent { get; set; }
    public int? PlayerScalingCap { get; set; }
    public int? LootItemDefinitionId { get; set; }
    /// <summary>
    /// Each override mirrors the MonsterDefinition field of the same name; null means no override
    /// is set here.
    /// </summary>
    public string? NameOverride { get; set; }
    public string? DescriptionOverride { get; set; }
    public string? CombatRoleOverride { get; set; }
    public string? BehaviourOverride { get; set; }
    public int? MaxHealthOverride { get; set; }
    public int? StrengthOverride { get; set; }
    public int? AttackOverride { get; set; }
    public int? DefenceOverride { get; set; }
    public int? QuicknessOverride { get; set; }
    public int? IntelligenceOverride { get; set; }
    public int? ResolveOverride { get; set; }
    public int? ChaseDistanceOverride { get; set; }
    public bool? StartsHostileOverride { get; set; }
    public string? OpeningMessageOverride { get; set; }
    public string? DefeatMessageOverride { get; set; }
    public string? RewardAttributeOverride { get; set; }
    public int? RewardAmountOverride { get; set; }
    public int? GoldRewardOverride { get; set; }
    public int? RewardResourceDefinitionIdOverride { get; set; }
}
