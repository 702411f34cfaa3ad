namespace Bratano.Core.Authoring;

/// <summary>Exception raised when a template export would reuse an existing name.</summary>
public sealed class AreaTemplateNameConflictException(
    string requestedName,
    AreaTemplateSummary existingTemplate)
    : InvalidOperationException($"A different template already uses the name '{requestedName}'.")
{
    /// <summary>
    /// The name the export asked for, kept so callers can report it or offer another name.
    /// </summary>
    public string RequestedName { get; } = requestedName;
    /// <summary>
    /// The existing template that already holds the requested name.
    /// </summary>
    public AreaTemplateSummary ExistingTemplate { get; } = existingTemplate;
}
