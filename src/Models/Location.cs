/*
 * A place with a description, an optional image and ambience and music paths, an area, editor
 * coordinates, a dark flag, crafting capabilities and production slots.
 */
namespace Bratano.Core.Models;

public class Location
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? ImagePath { get; set; }
    public string? AmbiencePath { get; set; }
    /// <summary>
    /// Ambience defaults to volume 0.65 and music to 0.35, and both are set to repeat.
    /// </summary>
    public double AmbienceVolume { get; set; } = .65d;
    public bool AmbienceRepeat { get; set; } = true;
    public string? MusicPath { get; set; }
    public double MusicVolume { get; set; } = .35d;
    public bool MusicRepeat { get; set; } = true;
    public bool IsStartingLocation { get; set; }
    public int? AreaId { get; set; }
    public double EditorX { get; set; }
    public double EditorY { get; set; }
    public bool IsDark { get; set; }
    public string CraftingCapabilities { get; set; } = string.Empty;
    public int ProductionSlots { get; set; } = 1;
}
