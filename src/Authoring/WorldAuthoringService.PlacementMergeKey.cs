/*
 * Adds a private nested record to the authoring service that bundles an item's placement settings
 * into one value with component-wise equality.
 */
namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Records compare by value, so two keys are equal only when all twelve components match, with
    /// strings compared case-sensitively and nulls equal only to nulls.
    /// </summary>
    private sealed record PlacementMergeKey(
        int ItemDefinitionId,
        int? InitialContainerSpawnPointId,
        string? PresenceDescription,
        bool ListSeparatelyInRoom,
        bool StartsLocked,
        bool StartsOpen,
        string? OpenNoun,
        bool StartsBroken,
        int MinimumTriggerWeight,
        string? TooLightText,
        string? TriggerSatisfiedText,
        string? TriggerReleasedText);
}
