/*
 * Template for an item, holding its name, aliases, weight, values, inventory category and pickup
 * and listing flags. It also holds optional texts and ids for pressing, reading and ignition, tool
 * capabilities, production slots and a taught design.
 */
namespace Bratano.Core.Models;

public class ItemDefinition
{
    /// <summary>
    /// These three strings are the category values declared here, and InventoryCategory defaults to
    /// General.
    /// </summary>
    public const string InventoryCategoryGeneral = "General";
    public const string InventoryCategoryGear = "Gear";
    public const string InventoryCategoryKey = "Key";

    public int Id { get; set; }
    /// <summary>
    /// Defaults to a new GUID string, so each new definition gets a distinct key unless one is
    /// assigned.
    /// </summary>
    public string DefinitionKey { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Aliases { get; set; } = string.Empty;
    public int WeightUnits { get; set; } = 1;
    public int GoldValue { get; set; }
    public string InventoryCategory { get; set; } = InventoryCategoryGeneral;
    public bool CanBePickedUp { get; set; } = true;
    public bool ShowInRoomListing { get; set; } = true;
    public bool RetainAfterGoldPickup { get; set; }
    /// <summary>
    /// A null value in this or any other nullable id field of this class means no id is set.
    /// </summary>
    public int? ResourceDefinitionId { get; set; }
    public int SellValue { get; set; }
    public int? SellResourceDefinitionId { get; set; }
    public string PressText { get; set; } = string.Empty;
    public string ReadText { get; set; } = string.Empty;
    public string PickupHint { get; set; } = string.Empty;
    public bool IsLightSource { get; set; }
    public string IgnitionText { get; set; } = string.Empty;
    public string MissingIgnitionToolText { get; set; } = string.Empty;
    public int? RequiredIgnitionItemDefinitionId { get; set; }
    public string ToolCapabilities { get; set; } = string.Empty;
    public int ProductionSlots { get; set; }
    public int? TeachesDesignId { get; set; }
}
