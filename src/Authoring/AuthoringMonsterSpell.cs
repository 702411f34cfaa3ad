/*
 * Immutable record for one spell a monster can cast: its messages, round-based timing, selection
 * weight and power values.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringMonsterSpell(
    int Id,
    int MonsterDefinitionId,
    int SpellDefinitionId,
    string SpellName,
    string CastingText,
    string CompletionText,
    string ResistedText,
    string InterruptedText,
    int CastingRounds,
    int CooldownRounds,
    int SelectionWeight,
    int PowerModifier,
    bool CanBeInterrupted,
    int BasePower,
    string ResistanceAttribute)
{
    /// <summary>
    /// Produces a summary such as "Fireball · cast 2 · cooldown 3", showing both round counts.
    /// </summary>
    public override string ToString() => SpellName + " · cast " + CastingRounds + " · cooldown " + CooldownRounds;
}
