/*
 * Connects FromLocationId to ToLocationId by direction or named route, optionally through a door,
 * with texts for the open and closed states and an optional discovery flag.
 */
namespace Bratano.Core.Models;

public class Exit
{
    public int Id { get; set; }
    public int FromLocationId { get; set; }
    public int ToLocationId { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string RouteName { get; set; } = string.Empty;
    public string RouteAliases { get; set; } = string.Empty;
    public bool IsNamedRoute { get; set; }
    public int? DoorId { get; set; }
    public string OpenDescription { get; set; } = string.Empty;
    public string ClosedDescription { get; set; } = string.Empty;
    public string? DiscoveryFlag { get; set; }
}
