/*
 * Immutable record of one attack's authored values, equal to another when every property matches.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringMonsterAttack(int Id, int MonsterDefinitionId, string Name, string HitText, string MissText, string SoundEffectPath, double DamageMultiplier, int AccuracyModifier, int SelectionWeight)
{
    /// <summary>
    /// Prints only Name, not every property.
    /// </summary>
    public override string ToString() => Name;
}
