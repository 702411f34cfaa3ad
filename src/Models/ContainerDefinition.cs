namespace Bratano.Core.Models;

/// <summary>
/// A container shares its Id with the item definition it extends.
/// </summary>
public class ContainerDefinition : ItemDefinition
{
    public int Capacity { get; set; }
    /// <summary>
    /// "Container" or "Backpack".
    /// </summary>
    public string ContainerKind { get; set; } = "Container";
    public int CarryingCapacityBonus { get; set; }
    public int? RequiredKeyItemDefinitionId { get; set; }
}
