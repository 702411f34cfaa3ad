using System.Collections.Generic;
using System.Linq;

namespace Bratano.Core.Authoring;

/// <summary>
/// A saved combination step: the item that must be on the Control spawn point.
/// </summary>
public sealed record AuthoringSequenceStep(
    int Id,
    int ItemDefinitionId,
    string ItemName,
    int StepOrder)
{
    /// <summary>
    /// StepOrder is zero-based and shown one-based, so a step with StepOrder 0 reads "1. Key".
    /// </summary>
    public override string ToString() => $"{StepOrder + 1}. {ItemName}";
}

/// <summary>
/// A saved combination set: list all items that need to be present to open one door.
/// </summary>
public sealed record AuthoringSequenceCombination(
    int Id,
    int SequenceLockId,
    int DoorId,
    string DoorName,
    string SuccessMessage,
    IReadOnlyList<AuthoringSequenceStep> Steps)
{
    /// <summary>
    /// Steps are joined in the order the list holds them; StepOrder is not used to sort, so the
    /// caller must pass them already ordered. An empty list shows "No inputs" rather than a bare
    /// arrow before the door name.
    /// </summary>
    public override string ToString()
        => (Steps.Count == 0 ? "No inputs" : string.Join(" → ", Steps.Select(step => step.ItemName)))
           + "  ⇒  Open " + DoorName;
}

/// <summary>
/// A Location Puzzle unit with its controls and outcomes.
/// </summary>
public sealed record AuthoringLocationPuzzle(
    int SequenceLockId,
    string Name,
    string Description,
    IReadOnlyList<AuthoringPuzzleControl> Controls,
    IReadOnlyList<AuthoringPuzzleOutcome> Outcomes)
{
    /// <summary>
    /// Counts are pluralised only when not exactly one, so 0 and 2 give "controls" and 1 gives
    /// "control", e.g. "Hall · 1 control · 3 outcomes".
    /// </summary>
    public override string ToString() =>
        $"{Name} · {Controls.Count} control{(Controls.Count == 1 ? "" : "s")}"
        + $" · {Outcomes.Count} outcome{(Outcomes.Count == 1 ? "" : "s")}";
}

/// <summary>
/// One control of a Location Puzzle unit: the item its watched spawn point must hold,
/// and whether the spawn point is the reset control.
/// </summary>
public sealed record AuthoringPuzzleControl(
    int SpawnPointId,
    int ItemDefinitionId,
    string ItemName,
    bool IsReset);

/// <summary>
/// One outcome of a Location Puzzle unit: the door it unlocks and the combination of
/// item names that triggers it.
/// </summary>
public sealed record AuthoringPuzzleOutcome(
    string DoorName,
    IReadOnlyList<string> Steps);

/// <summary>
/// Where a sequence definition is used: the controls and outcomes that refer to it.
/// </summary>
public sealed record AuthoringSequenceUsage(
    IReadOnlyList<AuthoringPuzzleControl> Controls,
    IReadOnlyList<AuthoringPuzzleOutcome> Outcomes);
