namespace Bratano.Core.Authoring;

/// <summary>
/// One world-owned resource surface: ore vein, timber stand, spring cistern.
/// </summary>
public sealed record AuthoringGatheringNode(
    int Id,
    int LocationId,
    string LocationName,
    string Name,
    string Aliases,
    int ResourceDefinitionId,
    string ResourceName,
    int YieldQuantity,
    int TurnsRequired,
    string RequiredCapability,
    int MaximumUses,
    string RespawnMode,
    int RespawnDelayTurns,
    string GatherText,
    string DepletedText)
{
    /// <summary>
    /// Editor list label joining name, location and yield, for example "Iron Vein · Lower Mine · 3
    /// Iron Ore"; other fields stay out of the label.
    /// </summary>
    public override string ToString() => $"{Name} · {LocationName} · {YieldQuantity} {ResourceName}";
}
