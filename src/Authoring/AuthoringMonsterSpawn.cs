/*
 * Holds one monster spawn as an immutable positional record: the monster definition it uses, its
 * location and group size, and optional values whose names mark them as per-spawn overrides.
 */
namespace Bratano.Core.Authoring;
/// <summary>
/// As a record it compares by value. The first eight parameters are required; the rest default to
/// null, except RespawnMode ("Never") and RespawnDelayTurns, RandomLootRolls and
/// PlayerScalingPercent (zero), so callers can pass only what they set.
/// </summary>
public sealed record AuthoringMonsterSpawn(int Id, int MonsterDefinitionId, int LocationId, bool StartsHidden,
    int GroupSize, int? MinimumAttackersPerRoundOverride, int? MaximumAttackersPerRoundOverride,
    int? LootItemDefinitionId, string? NameOverride = null, string? DescriptionOverride = null, string? CombatRoleOverride = null,
    string? BehaviourOverride = null, int? MaxHealthOverride = null, int? StrengthOverride = null,
    int? AttackOverride = null, int? DefenceOverride = null, int? QuicknessOverride = null,
    int? IntelligenceOverride = null, int? ResolveOverride = null, int? ChaseDistanceOverride = null,
    bool? StartsHostileOverride = null, string? OpeningMessageOverride = null, string? DefeatMessageOverride = null,
    string? RewardAttributeOverride = null, int? RewardAmountOverride = null, int? GoldRewardOverride = null,
    string RespawnMode = "Never", int RespawnDelayTurns = 0, int? MaximumRespawns = null, int RandomLootRolls = 0,
    int PlayerScalingPercent = 0, int? PlayerScalingCap = null, int? LootDeliveryLocationId = null);
