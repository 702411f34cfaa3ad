/*
 * An EncounterGenerator ties a location, a trigger item definition and a target location together,
 * with two default messages. Each EncounterGeneratorCandidate row names a monster spawn point for
 * a generator, with a minimum and maximum group size and a selection weight, all of which default
 * to 1.
 */
namespace Bratano.Core.Models;

public class EncounterGenerator
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public int TriggerItemDefinitionId { get; set; }
    public int TargetLocationId { get; set; }
    public string ActivationText { get; set; } = "The next encounter is ready.";
    public string ActiveEncounterText { get; set; } = "Resolve the existing encounter first.";
}

public class EncounterGeneratorCandidate
{
    public int Id { get; set; }
    public int EncounterGeneratorId { get; set; }
    public int MonsterSpawnPointId { get; set; }
    public int MinimumGroupSize { get; set; } = 1;
    public int MaximumGroupSize { get; set; } = 1;
    public int SelectionWeight { get; set; } = 1;
}
