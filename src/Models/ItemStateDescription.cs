/*
 * Text for an item definition under a named state key.
 */
namespace Bratano.Core.Models;

public class ItemStateDescription
{
    public int Id { get; set; }
    public int ItemDefinitionId { get; set; }
    public string StateKey { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
