/*
 * Maps a lock to the door it opens and the message shown on success.
 */
namespace Bratano.Core.Models;

public class SequenceLockCombination
{
    public int Id { get; set; }
    public int SequenceLockId { get; set; }
    public int DoorId { get; set; }
    public string SuccessMessage { get; set; } = string.Empty;
}
