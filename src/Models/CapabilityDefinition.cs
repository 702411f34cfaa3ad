/*
 * Holds only an id and a name, which the world schema indexes uniquely.
 */
namespace Bratano.Core.Models;

public class CapabilityDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
