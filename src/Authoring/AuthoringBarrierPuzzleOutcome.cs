namespace Bratano.Core.Authoring;

/// <summary>One sequence-lock combination that opens a door, with its input names in step order.</summary>
public sealed record AuthoringBarrierPuzzleOutcome(int SequenceLockId, string SequenceName, int CombinationId, IReadOnlyList<string> Steps);
