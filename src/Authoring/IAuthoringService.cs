/*
 * Immutable records for authoring data, each overriding ToString to give a readable one-line label
 * built from its own fields.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed record AuthoringStoryEventAction(int Id, int ActionOrder, string Kind, string TextValue, int? EntityId, int NumberValue)
{
    /// <summary>
    /// Set after construction with init; when present, it replaces the raw EntityId in the label.
    /// </summary>
    public string? EntityDisplayName { get; init; }
    public override string ToString()
    {
        // Chooses the detail by kind. Attribute progress is stored in hundredths, so 150 shows as
        // "+1.50". Resource kinds fall back to "resource #id" when there is no name. Other kinds
        // use the name, else the text, else show no detail.
        string? value = Kind switch
        {
            "HealPlayer" or "DamagePlayer" or "AddGold" or "RemoveGold" => NumberValue.ToString(),
            "AwardAttributeProgress" => $"{TextValue} +{NumberValue / 100m:0.00}",
            "AddResource" or "RemoveResource" => $"{NumberValue} {EntityDisplayName ?? $"resource #{EntityId}"}",
            _ when !string.IsNullOrWhiteSpace(EntityDisplayName) => EntityDisplayName,
            _ when !string.IsNullOrWhiteSpace(TextValue) => TextValue,
            _ => null
        };
        // ActionOrder counts from zero, so an AddGold action at order 0 with 25 reads "1. AddGold:
        // 25".
        return $"{ActionOrder + 1}. {Kind}{(value is null ? "" : ": " + value)}";
    }
}
public sealed record AuthoringEventTarget(int Id, string Name)
{
    public override string ToString() => Name;
}
public sealed record AuthoringGeneratorCandidate(int SpawnPointId, string Name, int MinimumGroupSize, int MaximumGroupSize, int Weight)
{
    public override string ToString() => $"{Name} · {MinimumGroupSize}–{MaximumGroupSize} creatures · weight {Weight}";
}

public sealed record AuthoringGenerator(int Id, int LocationId, int TriggerItemDefinitionId, int TargetLocationId,
    string Label, string ActivationText, string ActiveEncounterText,
    IReadOnlyList<AuthoringGeneratorCandidate> Candidates)
{
    public override string ToString() => Label;
}
public sealed record GeneratorEncounterChoice(int Id, int LocationId, string Name)
{
    public override string ToString() => $"{Name} · encounter #{Id}";
}
