/*
 * Immutable record of a door's authored starting state, with an optional required key.
 */
namespace Bratano.Core.Authoring;

/// <summary>Top-level door content.</summary>
public sealed record AuthoringDoor(
    int Id,
    string Name,
    string DisplayNoun,
    bool StartsLocked,
    bool StartsOpen,
    int? RequiredKeyItemDefinitionId,
    string? KeyName)
{
    /// <summary>
    /// Locked doors show a " · locked" suffix after the name; the open state is not shown.
    /// </summary>
    public override string ToString() => StartsLocked ? $"{Name}  · locked" : Name;
}
