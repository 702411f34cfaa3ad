/*
 * Extends an item definition with an effect description and a use count.
 */
namespace Bratano.Core.Models;

public class UsableItemDefinition : ItemDefinition
{
    public string EffectDescription { get; set; } = string.Empty;
    public int Uses { get; set; }
}
