/*
 * Declares one state key belonging to a dynamic layout definition.
 */
namespace Bratano.Core.Models;

public class DynamicLayoutState
{
    public int Id { get; set; }
    public int DynamicLayoutDefinitionId { get; set; }
    public string StateKey { get; set; } = string.Empty;
}
