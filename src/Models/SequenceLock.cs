/*
 * Links a named lock to the SequenceLockDefinition it instantiates.
 */
namespace Bratano.Core.Models;

public class SequenceLock
{
    public int Id { get; set; }
    public int SequenceLockDefinitionId { get; set; }
    public string Name { get; set; } = string.Empty;
}
