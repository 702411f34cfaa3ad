/*
 * One weighted attack of a monster definition with hit and miss templates that use the {attacker}
 * and {damage} placeholders, a damage multiplier, an optional sound path and an accuracy modifier.
 */
namespace Bratano.Core.Models;

public class MonsterAttack
{
    public int Id { get; set; }
    public int MonsterDefinitionId { get; set; }
    public string Name { get; set; } = "Attack";
    public string HitText { get; set; } = "{attacker} attacks you, dealing {damage} damage.";
    public string MissText { get; set; } = "You evade {attacker}'s attack.";
    public double DamageMultiplier { get; set; } = 1.0;
    public int SelectionWeight { get; set; } = 1;
    public string? SoundEffectPath { get; set; }
    public int AccuracyModifier { get; set; }
}
