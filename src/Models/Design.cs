/*
 * Plain data for crafting designs. A Design names an output item and quantity, a production time,
 * and an optional station item, capability and currency cost. DesignComponent lists a resource
 * quantity for a design by DesignId, and KnownDesign records a design id. ProductionOrder tracks a
 * queued run at a location with requested, completed and collected counts and its UTC times.
 */
namespace Bratano.Core.Models;

public class Design
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to a new hyphenated GUID string, so each new Design gets a distinct key unless one
    /// is assigned.
    /// </summary>
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "New Design";
    public string Aliases { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int OutputItemDefinitionId { get; set; }
    public int OutputQuantity { get; set; } = 1;
    public int ProductionSeconds { get; set; } = 15;
    /// <summary>
    /// Null means no station item id is set.
    /// </summary>
    public int? RequiredStationItemDefinitionId { get; set; }
    public string RequiredCapability { get; set; } = string.Empty;
    public int? CurrencyResourceDefinitionId { get; set; }
    public int CurrencyCost { get; set; }
    public bool StartsKnown { get; set; }
    public int DisplayOrder { get; set; }
    public string CraftText { get; set; } = string.Empty;
}

public class DesignComponent
{
    public int Id { get; set; }
    public int DesignId { get; set; }
    public int ResourceDefinitionId { get; set; }
    public int Quantity { get; set; } = 1;
}

public class KnownDesign
{
    public int Id { get; set; }
    public int DesignId { get; set; }
}

public class ProductionOrder
{
    public int Id { get; set; }
    public int DesignId { get; set; }
    public int LocationId { get; set; }
    public int QuantityRequested { get; set; } = 1;
    public int QuantityCompleted { get; set; }
    public int QuantityCollected { get; set; }
    public DateTime QueuedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? NextUnitCompletionUtc { get; set; }
}
