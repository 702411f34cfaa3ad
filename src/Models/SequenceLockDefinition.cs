/*
 * Template for sequence locks, with a GUID key generated per instance plus a name and description.
 */
namespace Bratano.Core.Models;

public class SequenceLockDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
