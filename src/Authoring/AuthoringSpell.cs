/*
 * Immutable record of one spell's authored values, equal to another only when every property
 * matches.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringSpell(int Id, string DefinitionKey, string Name, string Aliases, string Description, string EffectType, string DamageType, string ResistanceAttribute, int BasePower, int DurationRounds, string TargetMode, int MaximumTargets, string PlayerCastText, string PlayerResistedText, int CreatureUseCount, int ScrollUseCount)
{
    /// <summary>
    /// Prints only Name, not the default listing of every property.
    /// </summary>
    public override string ToString() => Name;
}
