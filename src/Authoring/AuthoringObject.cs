/*
 * Holds one game object's authoring definition as an immutable positional record, covering pickup,
 * gold, weapon, armor, container, lighting, ignition, resource and spell settings.
 */
namespace Bratano.Core.Authoring;

/// <summary>
/// Positional record, so equality compares every field. Trailing parameters are optional: omitting
/// them gives no resource or spell links, zero sell value and charges, and ResourceCategory
/// "Material".
/// </summary>
public sealed record AuthoringObject(
    int Id,
    string Name,
    string Description,
    string Aliases,
    string Kind,
    bool CanBePickedUp,
    int GoldValue,
    bool RetainAfterGoldPickup,
    bool ShowInRoomListing,
    bool IsLightSource,
    string InventoryCategory,
    int WeightUnits,
    int Damage,
    int AttacksPerRound,
    int HandsRequired,
    string AttackVerbs,
    string HitTexts,
    string MissTexts,
    int Protection,
    string EquipmentSlot,
    int AgilityPenalty,
    int Uses,
    string EffectDescription,
    int Capacity,
    string ContainerKind,
    int CarryingCapacityBonus,
    int? RequiredKeyItemDefinitionId,
    string ReadText,
    string PickupHint,
    int? RequiredIgnitionItemDefinitionId,
    string IgnitionText,
    string MissingIgnitionToolText,
    bool IsInUse,
    int? ResourceDefinitionId = null,
    int SellValue = 0,
    int? SellResourceDefinitionId = null,
    string ToolCapabilities = "",
    int? TeachesDesignId = null,
    string ResourceCategory = "Material",
    int ProductionSlots = 0,
    int? SpellDefinitionId = null,
    int MaximumCharges = 0,
    int RechargeCostPerCharge = 0)
{
    /// <summary>
    /// A name "Torch" with kind "Light" shows as "Torch  · Light", plus " · unused" when IsInUse is
    /// false.
    /// </summary>
    public override string ToString() => IsInUse ? Name + "  · " + Kind : Name + "  · " + Kind + " · unused";
}
