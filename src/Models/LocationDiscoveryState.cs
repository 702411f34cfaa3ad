/*
 * Records one location discovery by its id and holds no other state.
 */
namespace Bratano.Core.Models;

public class LocationDiscoveryState
{
    public int Id { get; set; }
    public int LocationDiscoveryId { get; set; }
}
