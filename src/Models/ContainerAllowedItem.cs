namespace Bratano.Core.Models;

/// <summary>
/// A container with no rows here accepts any item.
/// </summary>
public class ContainerAllowedItem
{
    public int Id { get; set; }
    public int ContainerDefinitionId { get; set; }
    public int ItemDefinitionId { get; set; }
}
