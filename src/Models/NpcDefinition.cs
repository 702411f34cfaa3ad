/*
 * NPC template with a name, description, aliases, greeting, default reply and farewell texts and
 * an optional dialogue portrait; greeting and farewell default to empty while the default reply
 * has text.
 */
namespace Bratano.Core.Models;

public class NpcDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Aliases { get; set; } = string.Empty;
    public string GreetingText { get; set; } = "";
    public string DefaultResponseText { get; set; } = "They have nothing to say about that.";
    public string FarewellText { get; set; } = "";
    public string? DialoguePortraitPath { get; set; }
}
