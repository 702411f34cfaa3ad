/*
 * Ties a spell recharge service to an NPC, with the text shown when a scroll is restored.
 */
namespace Bratano.Core.Models;

public class SpellRechargeService
{
    public int Id { get; set; }
    public int NpcDefinitionId { get; set; }
    public string ServiceText { get; set; } = "The scroll's faded sigils brighten as its enchantment is restored.";
}
