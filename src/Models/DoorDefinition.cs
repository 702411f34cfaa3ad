/*
 * Reusable door template with the same fields as Door plus a definition key that defaults to a new
 * GUID string; it starts open and unlocked.
 */
namespace Bratano.Core.Models;

public class DoorDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string? DisplayNoun { get; set; }
    public int? RequiredKeyItemDefinitionId { get; set; }
    public bool StartsOpen { get; set; } = true;
    public bool StartsLocked { get; set; }
}
