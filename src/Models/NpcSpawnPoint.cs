/*
 * Places an NPC definition at a location with nullable overrides for its name, description and
 * dialogue texts, and an optional story flag prefix.
 */
namespace Bratano.Core.Models;

public class NpcSpawnPoint
{
    public int Id { get; set; }
    public int NpcDefinitionId { get; set; }
    public int LocationId { get; set; }
    public string? NameOverride { get; set; }
    public string? DescriptionOverride { get; set; }
    public string? GreetingTextOverride { get; set; }
    public string? DefaultResponseTextOverride { get; set; }
    public string? FarewellTextOverride { get; set; }
    public string? StoryFlagPrefix { get; set; }
}
