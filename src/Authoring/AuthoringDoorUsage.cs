namespace Bratano.Core.Authoring;

/// <summary>One referrer of a door, such as an exit portal or a sequence lock.</summary>
public sealed record AuthoringDoorUsage(
    string Role,
    string Detail,
    int? LocationId,
    string? LocationName,
    string? AreaName)
{
    /// <summary>
    /// The location part appears only when LocationName is set, and the area in parentheses only
    /// when both names are set.
    /// </summary>
    public override string ToString() =>
        $"{Role} · {Detail}" + (LocationName is null ? string.Empty : $" · {LocationName}" + (AreaName is null ? string.Empty : $" ({AreaName})"));
}
