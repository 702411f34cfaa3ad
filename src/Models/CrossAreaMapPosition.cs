/*
 * Holds an editor X/Y position within a map area for the location given by ExternalLocationId.
 */
namespace Bratano.Core.Models;

public class CrossAreaMapPosition
{
    public int Id { get; set; }
    public int MapAreaId { get; set; }
    public int ExternalLocationId { get; set; }
    public double EditorX { get; set; }
    public double EditorY { get; set; }
}
