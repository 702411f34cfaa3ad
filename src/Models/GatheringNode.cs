/*
 * A GatheringNode places a resource at a location with a yield quantity, required turns, an
 * optional capability, a use limit, respawn settings and texts for gathering and depletion.
 * GatheringNodeState holds a node's remaining uses and the turn it was depleted, which stays null
 * until then.
 */
namespace Bratano.Core.Models;

public class GatheringNode
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public int LocationId { get; set; }
    public int ResourceDefinitionId { get; set; }
    public string Name { get; set; } = "Resource deposit";
    public string Aliases { get; set; } = string.Empty;
    public int YieldQuantity { get; set; } = 1;
    public int TurnsRequired { get; set; } = 1;
    public string RequiredCapability { get; set; } = string.Empty;
    public int MaximumUses { get; set; } = 1;
    /// <summary>
    /// Holds one of the two string constants declared below and defaults to Never.
    /// </summary>
    public string RespawnMode { get; set; } = RespawnNever;
    public int RespawnDelayTurns { get; set; }
    public string GatherText { get; set; } = string.Empty;
    public string DepletedText { get; set; } = string.Empty;

    public const string RespawnNever = "Never";
    public const string RespawnAfterTurns = "AfterTurns";
}

public class GatheringNodeState
{
    public int Id { get; set; }
    public int GatheringNodeId { get; set; }
    public int UsesRemaining { get; set; }
    public int? DepletedAtTurn { get; set; }
}
