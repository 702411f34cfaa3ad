/*
 * Links an exit id to one state key of a dynamic layout.
 */
namespace Bratano.Core.Models;

public class DynamicLayoutExitRule
{
    public int Id { get; set; }
    public int DynamicLayoutDefinitionId { get; set; }
    public string StateKey { get; set; } = string.Empty;
    public int ExitId { get; set; }
}
