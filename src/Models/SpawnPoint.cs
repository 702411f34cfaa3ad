/*
 * Places a quantity of an item at a location, with its description and optional starting
 * container. It also sets the item's initial state (open, locked, broken, hidden), can act as a
 * weight trigger for a door with texts for each outcome, and can tie the item to a sequence lock
 * or mark it as a reset.
 */
namespace Bratano.Core.Models;

public class SpawnPoint
{
    public int Id { get; set; }
    public int ItemDefinitionId { get; set; }
    public int LocationId { get; set; }
    public int Quantity { get; set; } = 1;
    public string PresenceDescription { get; set; } = string.Empty;
    /// <summary>
    /// Refers to another spawn point as the container this item starts inside.
    /// </summary>
    public int? InitialContainerSpawnPointId { get; set; }
    public bool ListSeparatelyInRoom { get; set; }
    /// <summary>
    /// Items start open by default, while locked, broken and hidden all default to false.
    /// </summary>
    public bool StartsOpen { get; set; } = true;
    public bool StartsLocked { get; set; }
    public bool StartsBroken { get; set; }
    public string OpenNoun { get; set; } = string.Empty;
    public int? TriggersDoorId { get; set; }
    /// <summary>
    /// Defaults to 1, the lowest weight that satisfies the trigger.
    /// </summary>
    public int MinimumTriggerWeight { get; set; } = 1;
    public string TooLightText { get; set; } = string.Empty;
    public string TriggerSatisfiedText { get; set; } = string.Empty;
    public string TriggerReleasedText { get; set; } = string.Empty;
    public bool StartsHidden { get; set; }
    public int? SequenceLockId { get; set; }
    public bool IsSequenceReset { get; set; }
}
