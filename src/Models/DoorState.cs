/*
 * Runtime open and locked flags for one door by DoorId, defaulting to open and unlocked.
 */
namespace Bratano.Core.Models;

public class DoorState
{
    public int Id { get; set; }
    public int DoorId { get; set; }
    public bool IsOpen { get; set; } = true;
    public bool IsLocked { get; set; }
}
