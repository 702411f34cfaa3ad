/*
 * Holds one authored monster's portraits, combat stats, messages and rewards; the reward resource
 * id is optional and defaults to null.
 */
namespace Bratano.Core.Authoring;

/// <summary>Authoring monster row.</summary>
public sealed record AuthoringMonster(
    int Id,
    string Name,
    string Aliases,
    string Description,
    string EncounterPortraitPath,
    string AlternateEncounterPortraitPaths,
    string CombatRole,
    string Behaviour,
    int MaxHealth,
    int Strength,
    int Attack,
    int Defence,
    int Quickness,
    int Intelligence,
    int Resolve,
    int ChaseDistance,
    bool StartsHostile,
    string OpeningMessage,
    string DefeatMessage,
    string TalkResponse,
    string TalkOutcome,
    string RewardAttribute,
    int RewardAmount,
    int GoldReward,
    int? RewardResourceDefinitionId = null)
{
    /// <summary>
    /// Name, then role and behaviour, e.g. Goblin with Melee and Aggressive gives "Goblin  ·
    /// Melee/Aggressive".
    /// </summary>
    public override string ToString() => $"{Name}  · {CombatRole}/{Behaviour}";
}
