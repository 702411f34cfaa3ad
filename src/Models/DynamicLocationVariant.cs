/*
 * Description and image path for a location under one state key of a dynamic layout.
 */
namespace Bratano.Core.Models;

public class DynamicLocationVariant
{
    public int Id { get; set; }
    public int DynamicLayoutDefinitionId { get; set; }
    public int LocationId { get; set; }
    public string StateKey { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
}
