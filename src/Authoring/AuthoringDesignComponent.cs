/*
 * Immutable record linking a design to a resource definition and a quantity, displayed as quantity
 * × resource name.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringDesignComponent(
    int Id,
    int DesignId,
    int ResourceDefinitionId,
    string ResourceName,
    int Quantity)
{
    public override string ToString() => $"{Quantity} × {ResourceName}";
}
