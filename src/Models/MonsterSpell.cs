/*
 * Binds a spell definition to a monster, with templates that use the {caster}, {spell} and
 * {damage} placeholders. It sets the casting and cooldown round counts, a power modifier and a
 * selection weight, and whether casting can be interrupted, which defaults to yes.
 */
namespace Bratano.Core.Models;

public class MonsterSpell
{
    public int Id { get; set; }
    public int MonsterDefinitionId { get; set; }
    public int SpellDefinitionId { get; set; }
    public string CastingText { get; set; } =
        "{caster} begins casting {spell}.";
    public string CompletionText { get; set; } =
        "{caster} casts {spell}, dealing {damage} damage.";
    public string ResistedText { get; set; } =
        "You resist {caster}'s {spell}.";
    public string InterruptedText { get; set; } =
        "{caster}'s spell unravels.";
    public int CastingRounds { get; set; }
    public int CooldownRounds { get; set; }
    public int PowerModifier { get; set; }
    public int SelectionWeight { get; set; } = 1;
    public bool CanBeInterrupted { get; set; } = true;
}
