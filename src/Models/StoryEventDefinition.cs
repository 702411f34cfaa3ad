/*
 * Models scripted story events: a definition names a trigger type and entity, a priority, an
 * optional owning area, whether it fires once per save, and an enabled flag. It owns a list of
 * conditions and a list of actions ordered by ActionOrder; each condition and action carries a
 * Kind string with optional text, entity id and number. StoryEventExecution records a definition
 * id as having run.
 */
namespace Bratano.Core.Models;

public class StoryEventDefinition
{
    public int Id { get; set; }
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "New Event";
    public string TriggerType { get; set; } = "EnterLocation";
    public int TriggerEntityId { get; set; }
    public bool OncePerSave { get; set; } = true;
    public int Priority { get; set; }
    public int? OwnerAreaId { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Both lists start empty, so a new definition never holds null collections.
    /// </summary>
    public List<StoryEventCondition> Conditions { get; set; } = new();
    public List<StoryEventAction> Actions { get; set; } = new();
}

public class StoryEventCondition
{
    public int Id { get; set; }
    public int StoryEventDefinitionId { get; set; }
    /// <summary>
    /// The navigation back to the owning definition is initialised with null! and is expected to be
    /// filled when loaded.
    /// </summary>
    public StoryEventDefinition StoryEventDefinition { get; set; } = null!;
    public string Kind { get; set; } = "FlagSet";
    public string? TextValue { get; set; }
    public int? EntityId { get; set; }
    public int NumberValue { get; set; }
}

public class StoryEventAction
{
    public int Id { get; set; }
    public int StoryEventDefinitionId { get; set; }
    public StoryEventDefinition StoryEventDefinition { get; set; } = null!;
    /// <summary>
    /// Gives the position of this action among its definition's actions.
    /// </summary>
    public int ActionOrder { get; set; }
    public string Kind { get; set; } = "ShowText";
    public string? TextValue { get; set; }
    public int? EntityId { get; set; }
    public int NumberValue { get; set; }
}

public class StoryEventExecution
{
    public int Id { get; set; }
    public int StoryEventDefinitionId { get; set; }
}
