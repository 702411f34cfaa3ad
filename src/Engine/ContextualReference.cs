namespace Bratano.Core.Engine;

/// <summary>
/// Represents a reference that the user can point at in contextual interaction mode.
/// </summary>
/// <param name="Name">Canonical name of the referenced object.</param>
/// <param name="Kind">Kind of reference such as file, event, task, or workspace.</param>
/// <param name="Aliases">Additional aliases or paraphrases that can refer to the same reference.</param>
/// <param name="SupportedActions">Contextual actions currently available for this reference.</param>
/// <param name="IsCurrentlyAvailable">Whether the reference is visible in the current context.</param>
public sealed record ContextualReference(
    string Name,
    string Kind,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> SupportedActions,
    bool IsCurrentlyAvailable = true);
