/*
 * Keyword and response for an NPC, optionally nested under a parent topic, with optional required
 * and set flag strings.
 */
namespace Bratano.Core.Models;

public class NpcDialogueTopic
{
    public int Id { get; set; }
    public int NpcDefinitionId { get; set; }
    public int? ParentTopicId { get; set; }
    public string Keyword { get; set; } = string.Empty;
    public string ResponseText { get; set; } = string.Empty;
    public string? RequiresFlag { get; set; }
    public string? SetsFlag { get; set; }
}
