/*
 * Extends an item definition with armor values; EquipmentSlot defaults to "Body".
 */
namespace Bratano.Core.Models;

public class ArmorDefinition : ItemDefinition
{
    public int Protection { get; set; }
    public string EquipmentSlot { get; set; } = "Body";
    public int AgilityPenalty { get; set; }
}
