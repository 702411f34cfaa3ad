/*
 * Examinable noun at a location with its text and aliases, replies for taking it and for other
 * actions, and reveal verbs that default to examine. It also holds optional item, spawn point or
 * exit ids to reveal, an optional required tool with its missing-tool text, and a completed text.
 */
namespace Bratano.Core.Models;

public class LocationFeature
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string Noun { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Aliases { get; set; } = string.Empty;
    public string TakeText { get; set; } = string.Empty;
    public string OtherActionText { get; set; } = string.Empty;
    public string RevealVerbs { get; set; } = "examine";
    public int? RevealsItemDefinitionId { get; set; }
    public int? RevealsSpawnPointId { get; set; }
    public int? RevealsExitId { get; set; }
    public string RevealText { get; set; } = string.Empty;
    public int? RequiredToolItemDefinitionId { get; set; }
    public string MissingToolText { get; set; } = string.Empty;
    public string CompletedText { get; set; } = string.Empty;
}
