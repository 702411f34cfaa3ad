/*
 * Two immutable records hold location and area settings, including media paths, volumes and editor
 * coordinates, and override ToString so each shows as a short name label.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringLocation(
    int Id,
    string Name,
    string Description,
    string ImagePath,
    string AmbiencePath,
    double AmbienceVolume,
    bool AmbienceRepeat,
    string MusicPath,
    double MusicVolume,
    bool MusicRepeat,
    bool IsStartingLocation,
    bool IsDark,
    int? AreaId,
    double EditorX,
    double EditorY,
    string CraftingCapabilities = "",
    int ProductionSlots = 1)
{
    /// <summary>
    /// A starting location gets a suffix, so "Cave" shows as "Cave  · start" with two spaces; any
    /// other location shows only its name.
    /// </summary>
    public override string ToString() => IsStartingLocation ? Name + "  · start" : Name;
}

public sealed record AuthoringArea(
    int Id,
    string Name,
    string Description,
    string AmbiencePath,
    double AmbienceVolume,
    bool AmbienceRepeat,
    string MusicPath,
    double MusicVolume,
    bool MusicRepeat,
    int? ParentAreaId,
    double EditorX,
    double EditorY)
{
    /// <summary>
    /// Shows only the name instead of the record's default listing of every member.
    /// </summary>
    public override string ToString() => Name;
}
