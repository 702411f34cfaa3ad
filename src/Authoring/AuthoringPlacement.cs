
namespace Bratano.Core.Authoring;

/// <summary>
/// Authoring view of an item instance placed directly in a location, backed
/// by an item definition.
/// </summary>
public sealed record AuthoringPlacement(
    int            Id,
    int            LocationId,
    int            ItemDefinitionId,
    string         ItemName,
    int            Quantity,
    string         PresenceDescription,
    bool           ListSeparatelyInRoom,
    bool           StartsHidden,
    bool           StartsLocked,
    bool           StartsOpen,
    string         OpenNoun,
    bool           StartsBroken,
    int?           TriggersDoorId,
    int?           SequenceLockId,
    bool           IsSequenceReset,
    int?           InitialContainerSpawnPointId)
{
    /// <summary>Pressure plate threshold; only meaningful on plates. Defaults to 1.</summary>
    public int MinimumTriggerWeight { get; init; } = 1;

    /// <summary>Pressure plate "too light" message; only meaningful on plates.</summary>
    public string TooLightText { get; init; } = string.Empty;

    /// <summary>Pressure plate satisfied message; only meaningful on plates.</summary>
    public string TriggerSatisfiedText { get; init; } = string.Empty;

    /// <summary>Pressure plate released message; only meaningful on plates.</summary>
    public string TriggerReleasedText { get; init; } = string.Empty;

    /// <summary>
    /// Display label for editor lists. A quantity of 1 or less adds no suffix, so 5 gives "Lantern
    /// × 5" and 1 gives "Lantern"; hidden placements get a trailing marker, as in "Lantern × 5  ·
    /// hidden".
    /// </summary>
    public override string ToString()
    {
        // The suffix is built first so the hidden and visible branches share the same
        // name-and-quantity prefix.
        string qty = Quantity > 1 ? $" × {Quantity}" : string.Empty;
        // Only StartsHidden is shown here; locked, open or broken states never appear in the
        // label.
        return StartsHidden
            ? $"{ItemName}{qty}  · hidden"
            : $"{ItemName}{qty}";
    }
}
