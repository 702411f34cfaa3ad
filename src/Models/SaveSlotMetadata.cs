/*
 * Describes one save slot for listing: its id, display and adventure names, world path, location
 * and save time.
 */
namespace Bratano.Core.Models;

public class SaveSlotMetadata
{
    public int Id { get; set; }
    public string SaveId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AdventureTitle { get; set; } = string.Empty;
    public string WorldPath { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a UTC timestamp.
    /// </summary>
    public DateTime SavedAtUtc { get; set; }
}
