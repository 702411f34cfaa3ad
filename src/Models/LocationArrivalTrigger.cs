/*
 * Keyed trigger on a location that can name a dynamic layout and a target state key, with a damage
 * amount, activation text and a flag for once per save.
 */
namespace Bratano.Core.Models;

public class LocationArrivalTrigger
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public int? DynamicLayoutDefinitionId { get; set; }
    public string TriggerKey { get; set; } = string.Empty;
    public string TargetStateKey { get; set; } = string.Empty;
    public int DamageAmount { get; set; }
    public string ActivationText { get; set; } = string.Empty;
    public bool OncePerSave { get; set; }
}
