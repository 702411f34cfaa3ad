/*
 * Hidden find at a location with aliases, a gold reward, optional resource and item ids, and hint,
 * discovery and already-found texts.
 */
namespace Bratano.Core.Models;

public class LocationDiscovery
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string Name { get; set; } = "Hidden discovery";
    /// <summary>
    /// The default aliases are two words separated by a semicolon.
    /// </summary>
    public string Aliases { get; set; } = "room;area";
    public int GoldReward { get; set; }
    public int? RewardResourceDefinitionId { get; set; }
    public int? ItemDefinitionId { get; set; }
    public string HintText { get; set; } = "Something briefly catches the light.";
    public string DiscoveryText { get; set; } = "A careful search reveals something hidden.";
    public string AlreadyFoundText { get; set; } = "You find nothing else there.";
    /// <summary>
    /// Null means no progress attribute is set, and ProgressAmount defaults to 0.
    /// </summary>
    public string? ProgressAttribute { get; set; }
    public int ProgressAmount { get; set; }
}
