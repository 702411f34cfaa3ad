/*
 * Extends an item definition with the spell it holds, a charge maximum of 20 by default and a
 * recharge cost of 1 per charge by default.
 */
namespace Bratano.Core.Models;

public class SpellScrollDefinition : ItemDefinition
{
    public int SpellDefinitionId { get; set; }
    public int MaximumCharges { get; set; } = 20;
    public int RechargeCostPerCharge { get; set; } = 1;
}
