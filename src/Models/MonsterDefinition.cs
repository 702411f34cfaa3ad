/*
 * Base creature template holding names, description, portrait paths, role and behaviour strings,
 * combat stats, chase distance, hostility, talk outcome and texts, and rewards.
 */
namespace Bratano.Core.Models;

public class MonsterDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "New Creature";
    public string Aliases { get; set; } = "";
    public string Description { get; set; } = "";
    public string? EncounterPortraitPath { get; set; }
    /// <summary>
    /// Newline-separated alternate portrait paths that CreaturePortraitSet.GetPaths reads after
    /// EncounterPortraitPath.
    /// </summary>
    public string AlternateEncounterPortraitPaths { get; set; } = "";
    public string CombatRole { get; set; } = "Fighter";
    public string Behaviour { get; set; } = "Guard";
    /// <summary>
    /// A new creature defaults to 10 health and 2 attack, with 1 in each other stat and a chase
    /// distance of 0.
    /// </summary>
    public int MaxHealth { get; set; } = 10;
    public int Strength { get; set; } = 1;
    public int Attack { get; set; } = 2;
    public int Defence { get; set; } = 1;
    public int Quickness { get; set; } = 1;
    public int Intelligence { get; set; } = 1;
    public int Resolve { get; set; } = 1;
    public int ChaseDistance { get; set; }
    public bool StartsHostile { get; set; } = true;
    public string? OpeningMessage { get; set; }
    /// <summary>
    /// TalkOutcome is a free string that defaults to Attack.
    /// </summary>
    public string TalkOutcome { get; set; } = "Attack";
    public string? TalkResponse { get; set; }
    public string? DefeatMessage { get; set; }
    public string? RewardAttribute { get; set; }
    public int RewardAmount { get; set; }
    public int GoldReward { get; set; }
    public int? RewardResourceDefinitionId { get; set; }
}
