/*
 * Offers an item from an NPC for a price, optionally in a specific resource, with stock starting
 * at 1.
 */
namespace Bratano.Core.Models;

public class ShopOffer
{
    public int Id { get; set; }
    public int NpcDefinitionId { get; set; }
    public int ItemDefinitionId { get; set; }
    public int Price { get; set; }
    public int? ResourceDefinitionId { get; set; }
    public int Stock { get; set; } = 1;
}
