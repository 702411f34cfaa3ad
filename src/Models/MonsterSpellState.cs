/*
 * Tracks, for one monster instance, a spell's remaining cooldown and whether it is mid-cast with
 * rounds left.
 */
namespace Bratano.Core.Models;

public class MonsterSpellState
{
    public int Id { get; set; }
    public int MonsterInstanceId { get; set; }
    public int MonsterSpellId { get; set; }
    public int CooldownRemaining { get; set; }
    public bool IsCasting { get; set; }
    public int CastingRoundsRemaining { get; set; }
}
