/*
 * One copy of an item definition, placed at a location, in a container or in the inventory. It
 * records open, locked, lit and broken state, remaining uses, a door it triggers and flags for
 * discovery, reveal, pickup hints and sequence locks.
 */
namespace Bratano.Core.Models;

public class ItemInstance
{
    public int Id { get; set; }
    public int ItemDefinitionId { get; set; }
    public int? SourceSpawnPointId { get; set; }
    public int? LocationId { get; set; }
    public int? ContainerInstanceId { get; set; }
    public bool IsInInventory { get; set; }
    public bool IsOpen { get; set; } = true;
    public bool IsLocked { get; set; }
    public int? UsesRemaining { get; set; }
    public bool IsLit { get; set; }
    public bool IsBroken { get; set; }
    public int? TriggersDoorId { get; set; }
    public bool IsDiscovered { get; set; }
    public bool WasRevealed { get; set; }
    public bool HasShownPickupHint { get; set; }
    public int? SequenceLockId { get; set; }
    public bool IsSequenceReset { get; set; }
}
