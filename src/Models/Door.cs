/*
 * Describes a placed door with a name, an optional key item id, starting open and locked flags and
 * an optional display noun; new doors start open.
 */
namespace Bratano.Core.Models;

public class Door
{
    public int Id { get; set; }
    public int DoorDefinitionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? RequiredKeyItemDefinitionId { get; set; }
    public bool StartsOpen { get; set; } = true;
    public bool StartsLocked { get; set; }
    public string? DisplayNoun { get; set; }
}
