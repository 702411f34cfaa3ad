/*
 * Extends an item definition with damage, attacks per round, hands required, attack verbs, and hit
 * and miss texts.
 */
namespace Bratano.Core.Models;

public class WeaponDefinition : ItemDefinition
{
    public int Damage { get; set; }
    public int AttacksPerRound { get; set; } = 1;
    public int HandsRequired { get; set; } = 1;
    public string AttackVerbs { get; set; } = "strike";
    /// <summary>
    /// The texts use the {verb}, {target}, {weapon} and {damage} placeholders.
    /// </summary>
    public string HitTexts { get; set; } = "You {verb} {target} with your {weapon}, dealing {damage} damage.";
    public string MissTexts { get; set; } = "{target} evades your {weapon}.";
}
