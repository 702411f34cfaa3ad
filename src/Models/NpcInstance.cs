/*
 * Placed NPC at a location with its optional spawn point, a pending follow-up topic id and a
 * dialogue turn count.
 */
namespace Bratano.Core.Models;

public class NpcInstance
{
    public int Id { get; set; }
    public int NpcDefinitionId { get; set; }
    public int? SourceSpawnPointId { get; set; }
    public int LocationId { get; set; }
    public int? PendingFollowUpTopicId { get; set; }
    public int DialogueTurnCount { get; set; }
}
