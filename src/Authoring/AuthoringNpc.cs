/*
 * An adventure character's authored texts, edited as one record and listed by name.
 */
namespace Bratano.Core.Authoring;

public sealed record AuthoringNpc(int Id, string Name, string Description, string Aliases, string GreetingText, string DefaultResponseText, string FarewellText, string? DialoguePortraitPath)
{
    public override string ToString() => Name;
}
