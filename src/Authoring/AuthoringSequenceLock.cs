/*
 * Immutable record of a sequence lock's id, name and description.
 */
namespace Bratano.Core.Authoring;

/// <summary>Top-level sequence-lock content.</summary>
public sealed record AuthoringSequenceLock(int Id, string Name, string Description)
{
    /// <summary>
    /// Displays only the name.
    /// </summary>
    public override string ToString() => Name;
}
