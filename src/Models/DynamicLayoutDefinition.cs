/*
 * Named dynamic layout whose key defaults to a new GUID string, plus the state key it starts in,
 * which is empty unless set.
 */
namespace Bratano.Core.Models;

public class DynamicLayoutDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string InitialStateKey { get; set; } = string.Empty;
}
