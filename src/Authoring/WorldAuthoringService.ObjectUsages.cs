/*
 * Turns item definitions into flat authoring records and collects where objects are used.
 * ToAuthoringObject merges every item subtype into one record, filling fields a subtype lacks with
 * fixed defaults. AddUsage appends usage entries with resolved place names. IsRelatedToObject
 * tests whether a location feature refers to an object.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    private static AuthoringObject ToAuthoringObject(ItemDefinition item, HashSet<int> usedIds, Dictionary<int, string> resourceCategories)
    {
        // Gold checks come before type checks, so any item with GoldValue above zero is labelled
        // Resource or Currency whatever its subtype. For example, GoldValue 5 with a resource
        // whose category is "Ore" gives Resource; the same item with category "Currency", or with
        // no resource id, gives Currency. A resource id missing from the map yields null, which
        // differs from "Currency", so it also gives Resource.
        var kind = item switch
        {
            _ when item.GoldValue > 0
                && item.ResourceDefinitionId is not null
                && resourceCategories.GetValueOrDefault(item.ResourceDefinitionId.Value) != "Currency"
                => "Resource",
            _ when item.GoldValue > 0 => "Currency",
            WeaponDefinition => "Weapon",
            UsableItemDefinition => "Usable",
            SpellScrollDefinition => "Spell Scroll",
            ContainerDefinition => "Container",
            ArmorDefinition => "Armor",
            _ => "Object"
        };
        // Items that are not the matching subtype get defaults: attacks and hands 1, slot "Body",
        // container kind "Container", and zero or empty text elsewhere. The usage flag is true
        // when the id is in usedIds. The resource category falls back to "Material" when there is
        // no resource id or its category is not in the map.
        return new(
            item.Id,
            item.Name,
            item.Description,
            item.Aliases,
            kind,
            item.CanBePickedUp,
            item.GoldValue,
            item.RetainAfterGoldPickup,
            item.ShowInRoomListing,
            item.IsLightSource,
            item.InventoryCategory,
            item.WeightUnits,
            item is WeaponDefinition weapon ? weapon.Damage : 0,
            (item as WeaponDefinition)?.AttacksPerRound ?? 1,
            (item as WeaponDefinition)?.HandsRequired ?? 1,
            (item as WeaponDefinition)?.AttackVerbs ?? "",
            (item as WeaponDefinition)?.HitTexts ?? "",
            (item as WeaponDefinition)?.MissTexts ?? "",
            item is ArmorDefinition armor ? armor.Protection : 0,
            (item as ArmorDefinition)?.EquipmentSlot ?? "Body",
            (item as ArmorDefinition)?.AgilityPenalty ?? 0,
            item is UsableItemDefinition usable ? usable.Uses : 0,
            (item as UsableItemDefinition)?.EffectDescription ?? "",
            item is ContainerDefinition container ? container.Capacity : 0,
            (item as ContainerDefinition)?.ContainerKind ?? "Container",
            (item as ContainerDefinition)?.CarryingCapacityBonus ?? 0,
            (item as ContainerDefinition)?.RequiredKeyItemDefinitionId,
            item.ReadText,
            item.PickupHint,
            item.RequiredIgnitionItemDefinitionId,
            item.IgnitionText,
            item.MissingIgnitionToolText,
            usedIds.Contains(item.Id),
            item.ResourceDefinitionId,
            item.SellValue,
            item.SellResourceDefinitionId,
            item.ToolCapabilities,
            item.TeachesDesignId,
            item.ResourceDefinitionId is int resourceId
                ? resourceCategories.GetValueOrDefault(resourceId) ?? "Material"
                : "Material",
            item.ProductionSlots,
            (item as SpellScrollDefinition)?.SpellDefinitionId,
            (item as SpellScrollDefinition)?.MaximumCharges ?? 0,
            (item as SpellScrollDefinition)?.RechargeCostPerCharge ?? 0);
    }

    /// <summary>
    /// Location and area names are looked up only when a location id is given; without one, all
    /// three location fields stay null.
    /// </summary>
    private void AddUsage(
        List<AuthoringObjectUsage> usages,
        Dictionary<int, Location> locations,
        Dictionary<int, Area> areas,
        string role,
        string detail,
        int? locationId = null) =>
        usages.Add(new(
            role,
            detail,
            locationId,
            locationId is null ? null : LocationName(locations, locationId.Value),
            locationId is null ? null : AreaName(locations, areas, locationId.Value)));

    /// <summary>
    /// A feature counts when it reveals the object, needs it as a tool, or its own id is in
    /// targetedFeatureIds.
    /// </summary>
    private static bool IsRelatedToObject(
        LocationFeature feature,
        int objectId,
        IReadOnlySet<int> targetedFeatureIds) =>
        feature.RevealsItemDefinitionId == objectId
        || feature.RequiredToolItemDefinitionId == objectId
        || targetedFeatureIds.Contains(feature.Id);
}
