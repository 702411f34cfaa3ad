/*
 * Immutable records hold authored world content: exits linking two locations, editor coordinates
 * for external locations, location features with reveal and tool data, and item definitions.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringExit(
    int Id,
    int FromLocationId,
    int ToLocationId,
    string Direction,
    string? RouteName,
    string? RouteAliases,
    bool IsNamedRoute,
    int? DoorId,
    string? ClosedDescription,
    string? OpenDescription,
    string? DiscoveryFlag);

public sealed record AuthoringCrossAreaMapPosition(
    int ExternalLocationId,
    double EditorX,
    double EditorY);

/// <summary>
/// Each Reveals and RequiredTool id is nullable, so a feature may name no item, spawn point, exit
/// or tool.
/// </summary>
public sealed record AuthoringFeature(
    int Id,
    int LocationId,
    string Noun,
    string? Aliases,
    string? Text,
    string? TakeText,
    string? OtherActionText,
    string? RevealVerbs,
    string? RevealText,
    int? RevealsItemDefinitionId,
    int? RevealsSpawnPointId,
    int? RevealsExitId,
    int? RequiredToolItemDefinitionId,
    string? MissingToolText,
    string? CompletedText)
{
    /// <summary>
    /// String formatting of a feature yields just its noun.
    /// </summary>
    public override string ToString() => Noun;
}

public sealed record AuthoringItemDefinition(int Id, string Name)
{
    public override string ToString() => Name;
}
