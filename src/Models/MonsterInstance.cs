/*
 * Live copy of a monster created from a spawn point, with an ordinal that defaults to 1, a
 * location and current health. It also records defeat, activity and retreat flags, the last attack
 * id, the defeat turn, a respawn count and shield rounds and protection.
 */
namespace Bratano.Core.Models;

public class MonsterInstance
{
    public int Id { get; set; }
    public int MonsterDefinitionId { get; set; }
    public int SourceSpawnPointId { get; set; }
    public int SpawnOrdinal { get; set; } = 1;
    public int LocationId { get; set; }
    public int CurrentHealth { get; set; }
    public bool IsDefeated { get; set; }
    public bool IsActive { get; set; } = true;
    public bool HasRetreated { get; set; }
    public int? LastMonsterAttackId { get; set; }
    public int? DefeatedAtTurn { get; set; }
    public int RespawnCount { get; set; }
    public int ShieldRoundsRemaining { get; set; }
    public int ShieldProtection { get; set; }
}
