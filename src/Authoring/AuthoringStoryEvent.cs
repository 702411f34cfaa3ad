/*
 * Immutable records describe a story event (its trigger, flags, priority, and lists of conditions
 * and actions) and each condition's kind, text, entity and number values, with display strings for
 * listing them.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringStoryEvent(
    int Id,
    string DefinitionKey,
    string Name,
    string TriggerType,
    int TriggerEntityId,
    bool OncePerSave,
    bool IsEnabled,
    int Priority,
    IReadOnlyList<AuthoringStoryEventCondition> Conditions,
    IReadOnlyList<AuthoringStoryEventAction> Actions,
    int? OwnerAreaId = null)
{
    public string? TriggerDisplayName { get; init; }

    /// <summary>
    /// Shows only the name when the trigger display name is null, empty or whitespace.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(TriggerDisplayName)
            ? Name
            : Name + " (" + TriggerDisplayName + ")";
}

public sealed record AuthoringStoryEventCondition(
    int Id,
    string Kind,
    string TextValue,
    int? EntityId,
    int NumberValue)
{
    public string? EntityDisplayName { get; init; }

    /// <summary>
    /// Unrecognized kinds show their raw text value, and entity kinds use an id label when no
    /// display name is set. For example, HealthAtMost with 10 gives "Health ≤ 10".
    /// </summary>
    public override string ToString() => Kind switch
    {
        "CarryingItem" or "NotCarryingItem" => Kind + ": " + (EntityDisplayName ?? $"object #{EntityId}"),
        "HealthAtMost" => $"Health ≤ {NumberValue}",
        "HealthAtLeast" => $"Health ≥ {NumberValue}",
        "GoldAtLeast" => $"Gold ≥ {NumberValue}",
        "ResourceAtLeast" => $"{EntityDisplayName ?? $"resource #{EntityId}"} ≥ {NumberValue}",
        _ => Kind + ": " + TextValue
    };
}
