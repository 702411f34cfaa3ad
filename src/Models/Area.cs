namespace Bratano.Core.Models;

/// <summary>
/// A named group of locations with its own ambience and music; areas nest through ParentAreaId.
/// </summary>
public class Area
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? AmbiencePath { get; set; }
    public double AmbienceVolume { get; set; } = 0.65;
    public bool AmbienceRepeat { get; set; } = true;
    public string? MusicPath { get; set; }
    public double MusicVolume { get; set; } = 0.35;
    public bool MusicRepeat { get; set; } = true;
    /// <summary>
    /// Null for a top-level area.
    /// </summary>
    public int? ParentAreaId { get; set; }
    public double EditorX { get; set; }
    public double EditorY { get; set; }
}
