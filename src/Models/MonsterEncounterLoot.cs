/*
 * Loot entry for a monster spawn point with an item id, a fixed quantity, a random flag, a drop
 * weight (default 100), a quantity range and a rarity label.
 */
namespace Bratano.Core.Models;

public class MonsterEncounterLoot
{
    public int Id { get; set; }
    public int MonsterSpawnPointId { get; set; }
    public int ItemDefinitionId { get; set; }
    public int Quantity { get; set; } = 1;
    public bool IsRandom { get; set; }
    public int DropWeight { get; set; } = 100;
    public int MinimumQuantity { get; set; } = 1;
    public int MaximumQuantity { get; set; } = 1;
    public string RarityLabel { get; set; } = "Common";
}
