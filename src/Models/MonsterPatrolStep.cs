/*
 * One ordered location stop in a monster spawn point's patrol.
 */
namespace Bratano.Core.Models;

public class MonsterPatrolStep
{
    public int Id { get; set; }
    public int MonsterSpawnPointId { get; set; }
    public int LocationId { get; set; }
    public int StepOrder { get; set; }
}
