/*
 * Immutable records for authoring data: resources, item states and object usages. Each overrides
 * ToString to build a short display label joined by " · " separators.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringResource(
    int Id,
    string Name,
    string SingularName,
    string PluralName,
    string Symbol,
    int DisplayOrder,
    bool IsDefault,
    string Category,
    int? ParentResourceDefinitionId,
    int UnitsPerParent,
    string? ParentName)
{
    public override string ToString()
    {
        // The parent suffix is added only when ParentName is set; UnitsPerParent 10 with parent
        // "Gold" gives " · 10:1 Gold".
        var hierarchy = ParentName is null ? string.Empty : $" · {UnitsPerParent}:1 {ParentName}";
        return IsDefault ? $"{Name} · {Category} · default{hierarchy}" : $"{Name} · {Category}{hierarchy}";
    }
}

public sealed record AuthoringItemState(int Id, int ItemDefinitionId, string StateKey, string Text)
{
    public override string ToString() => StateKey;
}

public sealed record AuthoringObjectUsage(
    string Role,
    string Detail,
    int? LocationId,
    string? LocationName,
    string? AreaName)
{
    public override string ToString()
    {
        // The area is shown in parentheses only when LocationName is present; an AreaName without
        // a location is dropped.
        var location = LocationName is null ? string.Empty : $" · {LocationName}{(AreaName is null ? string.Empty : $" ({AreaName})")}";
        return $"{Role} · {Detail}{location}";
    }
}
