/*
 * Defines a spell by name, aliases and description, its effect and damage type, the attribute that
 * resists it, base power, targeting and duration, and the texts shown when it is cast or resisted.
 */
namespace Bratano.Core.Models;

public class SpellDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "New Spell";
    public string Aliases { get; set; } = "";
    public string Description { get; set; } = "";
    public string EffectType { get; set; } = "Damage";
    /// <summary>
    /// Damage type, resistance attribute, effect type and target mode are free strings with
    /// defaults rather than enums.
    /// </summary>
    public string DamageType { get; set; } = "Arcane";
    public string ResistanceAttribute { get; set; } = "Intelligence";
    public int BasePower { get; set; } = 1;
    public string TargetMode { get; set; } = "Single";
    public int MaximumTargets { get; set; } = 1;
    public int DurationRounds { get; set; }
    /// <summary>
    /// The player texts use the {spell} and {target} placeholders.
    /// </summary>
    public string PlayerCastText { get; set; } = "You cast {spell} at {target}.";
    public string PlayerResistedText { get; set; } = "{target} resists the spell.";
}
