namespace Bratano.Core.Authoring;

/// <summary>A character's placement at one location; a null override keeps the character's own text.</summary>
public sealed record AuthoringNpcPlacement(int Id, int NpcDefinitionId, int LocationId, string LocationName, string? NameOverride, string? DescriptionOverride, string? GreetingTextOverride, string? DefaultResponseTextOverride, string? FarewellTextOverride);
