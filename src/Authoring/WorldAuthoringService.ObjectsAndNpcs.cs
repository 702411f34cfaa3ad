/*
 * Creates, edits and deletes object definitions, the per-state texts and container allowed-item
 * links tied to them, and non-player character definitions in the authoring store. Each public
 * method opens its own context through CreateContext, works only with ids and edited records
 * passed in, and saves before returning, so no tracked entities live between calls. Adding an
 * object picks a definition subtype from a kind string, and saving keeps a linked resource
 * definition in step with the object's gold value. Object deletion refuses while other rules still
 * reference the object, whereas character deletion removes the character's dependent rows in the
 * same save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

#pragma warning disable CS1591
namespace Bratano.Core.Authoring;
public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Matches the kind string exactly, so any unknown or differently cased kind falls through to a
    /// plain ItemDefinition. Returns the database id of the new object.
    /// </summary>
    public int AddObject(string kind)
    {
        using var db = CreateContext();
        // The spell scroll branch links the first spell by name and throws when no spell exists,
        // before anything has been added or saved.
        ItemDefinition item = kind switch
        {
            "Currency" => new ItemDefinition { GoldValue = 1 },
            "Resource" => new ItemDefinition { GoldValue = 1 },
            "Weapon" => new WeaponDefinition { Damage = 1 },
            "Armor" => new ArmorDefinition { Protection = 1, InventoryCategory = "Gear" },
            "Usable" => new UsableItemDefinition { Uses = 1 },
            "Spell Scroll" => new SpellScrollDefinition { SpellDefinitionId = db.SpellDefinitions.OrderBy(spell => spell.Name).Select(spell => (int?)spell.Id).FirstOrDefault() ?? throw new InvalidOperationException("Create a reusable spell before creating a spell scroll."), MaximumCharges = 20, RechargeCostPerCharge = 1 },
            "Container" => new ContainerDefinition { Capacity = 4 },
            _ => new ItemDefinition()
        };

        // The name is built from the kind, so "Weapon" becomes "New Weapon".
        item.Name = $"New {kind}";
        item.Description = "Describe this object.";
        db.ItemDefinitions.Add(item);
        // The object is saved on its own first, so it keeps an id even if the resource steps below
        // fail.
        db.SaveChanges();
        if (kind is "Currency" or "Resource")
        {
            // Display order goes one past the current highest: with no resources Max yields null,
            // so -1 + 1 gives 0, and with orders up to 4 the new one gets 5.
            var resource = new ResourceDefinition
            {
                Name = item.Name,
                SingularName = item.Name,
                PluralName = item.Name,
                Category = kind == "Currency" ? "Currency" : "Material",
                DisplayOrder = (db.ResourceDefinitions
                    .Select(candidate => (int?)candidate.DisplayOrder)
                    .Max() ?? -1) + 1
            };
            db.ResourceDefinitions.Add(resource);
            db.SaveChanges();
            // The resource id only exists after the save above, so linking needs this third save.
            item.ResourceDefinitionId = resource.Id;
            db.SaveChanges();
        }
        return item.Id;
    }

    /// <summary>
    /// Both ignition checks run before loading, and Single throws when no object has the edited id,
    /// so a bad call changes nothing.
    /// </summary>
    public void SaveObject(AuthoringObject edited)
    {
        using var db = CreateContext();
        // A null tool id never equals an int id, so objects without a tool pass this check.
        if (edited.RequiredIgnitionItemDefinitionId == edited.Id)
            throw new InvalidOperationException("An object cannot be its own ignition tool.");
        if (edited.RequiredIgnitionItemDefinitionId.HasValue && !edited.IsLightSource)
            throw new InvalidOperationException("Only a light source can require an ignition tool.");

        var item = db.ItemDefinitions.Single(candidate => candidate.Id == edited.Id);
        // A blank or whitespace name becomes "Unnamed Object" instead of being stored empty.
        item.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Object" : edited.Name.Trim();
        item.Description = edited.Description.Trim();
        item.Aliases = edited.Aliases.Trim();
        item.CanBePickedUp = edited.CanBePickedUp;
        item.InventoryCategory = edited.InventoryCategory;
        // Negative weight and gold are stored as zero.
        item.WeightUnits = Math.Max(0, edited.WeightUnits);
        item.GoldValue = Math.Max(0, edited.GoldValue);
        // This flag is cleared on every save, whatever the edited record holds.
        item.RetainAfterGoldPickup = false;
        if (edited.GoldValue > 0)
        {
            // A linked resource is preferred. Otherwise a resource whose name matches
            // case-insensitively is reused, and SingleOrDefault throws if more than one matches.
            var existingResource = item.ResourceDefinitionId is int existingResourceId
                ? db.ResourceDefinitions.SingleOrDefault(resource => resource.Id == existingResourceId)
                : db.ResourceDefinitions.SingleOrDefault(resource => resource.Name.ToLower() == item.Name.ToLower());
            if (existingResource is null)
            {
                existingResource = new ResourceDefinition
                {
                    Name = item.Name,
                    SingularName = item.Name,
                    PluralName = item.Name,
                    Category = edited.Kind == "Currency" ? "Currency" : "Material",
                    DisplayOrder = (db.ResourceDefinitions
                        .Select(resource => (int?)resource.DisplayOrder)
                        .Max() ?? -1) + 1
                };
                db.ResourceDefinitions.Add(existingResource);
                // Saved here so the new resource has an id to link below.
                db.SaveChanges();
            }

            existingResource.Name = item.Name;
            existingResource.SingularName = item.Name;
            existingResource.PluralName = item.Name;
            // Currency objects always get "Currency". Other kinds use the edited category, but
            // "Currency" is turned into "Material", so a Resource with category "Currency" is
            // stored as "Material".
            existingResource.Category = edited.Kind == "Currency" ? "Currency" :
                (edited.ResourceCategory == "Currency" ? "Material" : edited.ResourceCategory);
            // Only currencies keep a parent resource. Other kinds are detached and reset to one
            // unit per parent.
            if (edited.Kind != "Currency")
            {
                existingResource.ParentResourceDefinitionId = null;
                existingResource.UnitsPerParent = 1;
            }
            item.ResourceDefinitionId = existingResource.Id;
        }
        else
        {
            // A zero or negative gold value only unlinks the resource. The resource row itself
            // stays.
            item.ResourceDefinitionId = null;
        }
        item.SellValue = Math.Max(0, edited.SellValue);
        // The sell currency is kept only while the sell value is positive and is cleared
        // otherwise.
        item.SellResourceDefinitionId = edited.SellValue <= 0 ? null : edited.SellResourceDefinitionId;
        item.ShowInRoomListing = edited.ShowInRoomListing;
        item.IsLightSource = edited.IsLightSource;
        item.ReadText = edited.ReadText.Trim();
        item.PickupHint = edited.PickupHint.Trim();
        item.RequiredIgnitionItemDefinitionId = edited.RequiredIgnitionItemDefinitionId;
        item.IgnitionText = edited.IgnitionText.Trim();
        item.MissingIgnitionToolText = edited.MissingIgnitionToolText.Trim();
        item.ToolCapabilities = edited.ToolCapabilities.Trim();
        // Without tool capabilities the slot count is forced to 0. Otherwise it is clamped to
        // 0–100, so 250 becomes 100.
        item.ProductionSlots = item.ToolCapabilities.Length == 0 ? 0 : Math.Clamp(edited.ProductionSlots, 0, 100);
        item.TeachesDesignId = edited.TeachesDesignId;

        // Subtype fields are written only when the stored entity has that type, so fields for
        // other kinds in the edited record are ignored and saving cannot change an object's kind.
        if (item is WeaponDefinition weapon)
        {
            weapon.Damage = Math.Max(0, edited.Damage);
            // Attacks are held to 1–10 and hands to 1–2, so 0 attacks becomes 1 and 3 hands
            // becomes 2.
            weapon.AttacksPerRound = Math.Clamp(edited.AttacksPerRound, 1, 10);
            weapon.HandsRequired = Math.Clamp(edited.HandsRequired, 1, 2);
            weapon.AttackVerbs = edited.AttackVerbs.Trim();
            weapon.HitTexts = edited.HitTexts.Trim();
            weapon.MissTexts = edited.MissTexts.Trim();
        }
        if (item is ArmorDefinition armor)
        {
            armor.Protection = Math.Max(0, edited.Protection);
            armor.EquipmentSlot = edited.EquipmentSlot;
            armor.AgilityPenalty = Math.Max(0, edited.AgilityPenalty);
        }
        if (item is UsableItemDefinition usable)
        {
            usable.Uses = Math.Max(0, edited.Uses);
            usable.EffectDescription = edited.EffectDescription.Trim();
        }
        if (item is SpellScrollDefinition scroll)
        {
            var spellId = edited.SpellDefinitionId;
            // Throws when no spell is chosen or the chosen id does not exist. A resource created
            // above has already been saved by then.
            if (spellId is null || !db.SpellDefinitions.Any(spell => spell.Id == spellId))
                throw new InvalidOperationException("Choose the reusable spell carried by this scroll.");
            scroll.SpellDefinitionId = (int)spellId;
            // Charges are held to 1–9999 and recharge cost to 0–999999.
            scroll.MaximumCharges = Math.Clamp(edited.MaximumCharges, 1, 9999);
            scroll.RechargeCostPerCharge = Math.Clamp(edited.RechargeCostPerCharge, 0, 999999);
        }
        if (item is ContainerDefinition container)
        {
            container.Capacity = Math.Max(0, edited.Capacity);
            container.ContainerKind = edited.ContainerKind;
            container.CarryingCapacityBonus = Math.Max(0, edited.CarryingCapacityBonus);
            container.RequiredKeyItemDefinitionId = edited.RequiredKeyItemDefinitionId;
        }
        // All object and subtype edits are committed in this one save.
        db.SaveChanges();
    }

    /// <summary>
    /// Each reference check throws its own message on the first match, and nothing is removed in
    /// that case. An id with no object still removes matching links and states without error.
    /// </summary>
    public void DeleteObject(int objectId)
    {
        using var db = CreateContext();
        if (db.LocationDiscoveries.Any(discovery => discovery.ItemDefinitionId == objectId))
            throw new InvalidOperationException("This object is a search reward. Remove it from those discoveries first.");
        if (db.EncounterGenerators.Any(g => g.TriggerItemDefinitionId == objectId))
            throw new InvalidOperationException("Remove the encounter generator using this object first.");
        if (db.SpawnPoints.Any(spawn => spawn.ItemDefinitionId == objectId))
            throw new InvalidOperationException("Remove this object's placements before deleting its definition.");
        if (db.Doors.Any(door => door.RequiredKeyItemDefinitionId == objectId)
            || db.ContainerDefinitions.Any(container => container.RequiredKeyItemDefinitionId == objectId))
            throw new InvalidOperationException("This object is used as a key. Remove those key rules first.");
        if (db.ItemDefinitions.Any(item => item.RequiredIgnitionItemDefinitionId == objectId))
            throw new InvalidOperationException("This object is used as an ignition tool. Remove that rule first.");
        if (db.MonsterSpawnPoints.Any(spawn => spawn.LootItemDefinitionId == objectId)
            || db.MonsterEncounterLoot.Any(loot => loot.ItemDefinitionId == objectId))
            throw new InvalidOperationException("This object is used as encounter loot. Remove it from those creature encounters first.");
        if (db.ShopOffers.Any(offer => offer.ItemDefinitionId == objectId))
            throw new InvalidOperationException("This object is sold by a character. Remove it from that character's wares first.");
        // Clears links where the object is the container and links where it is an allowed item, so
        // no link is left pointing at it.
        db.ContainerAllowedItems.RemoveRange(db.ContainerAllowedItems.Where(link =>
            link.ContainerDefinitionId == objectId || link.ItemDefinitionId == objectId));
        db.ItemStateDescriptions.RemoveRange(db.ItemStateDescriptions
            .Where(state => state.ItemDefinitionId == objectId));
        var item = db.ItemDefinitions.SingleOrDefault(candidate => candidate.Id == objectId);
        if (item is not null) db.ItemDefinitions.Remove(item);
        db.SaveChanges();
    }

    /// <summary>
    /// Returns the allowed item ids for the container, read without tracking and in no set order.
    /// </summary>
    public IReadOnlyList<int> GetAllowedContainerItemIds(int containerId)
    {
        using var db = CreateContext();
        return db.ContainerAllowedItems
            .AsNoTracking()
            .Where(link => link.ContainerDefinitionId == containerId)
            .Select(link => link.ItemDefinitionId)
            .ToList();
    }

    /// <summary>
    /// Replaces the whole allowed set in one save. Duplicates collapse and the container is dropped
    /// from its own list, so the ids 3, 3, 7 and the container's id store 3 and 7.
    /// </summary>
    public void SaveAllowedContainerItems(int containerId, IEnumerable<int> itemIds)
    {
        using var db = CreateContext();
        db.ContainerAllowedItems.RemoveRange(db.ContainerAllowedItems.Where(link => link.ContainerDefinitionId == containerId));
        foreach (var itemId in itemIds.Distinct().Where(itemId => itemId != containerId))
            db.ContainerAllowedItems.Add(new ContainerAllowedItem { ContainerDefinitionId = containerId, ItemDefinitionId = itemId });
        db.SaveChanges();
    }

    /// <summary>
    /// States come back ordered by key, as detached records.
    /// </summary>
    public IReadOnlyList<AuthoringItemState> GetItemStates(int itemDefinitionId)
    {
        using var db = CreateContext();
        return db.ItemStateDescriptions.AsNoTracking().Where(state => state.ItemDefinitionId == itemDefinitionId)
            .OrderBy(state => state.StateKey).Select(state => new AuthoringItemState(state.Id, state.ItemDefinitionId, state.StateKey, state.Text)).ToList();
    }

    /// <summary>
    /// Every new state starts with the key "State", so repeated calls create several states with
    /// that key until they are renamed.
    /// </summary>
    public int AddItemState(int itemDefinitionId)
    {
        using var db = CreateContext();
        var state = new ItemStateDescription
        {
            ItemDefinitionId = itemDefinitionId,
            StateKey = "State",
            Text = "Describe the object in this state."
        };
        db.ItemStateDescriptions.Add(state);
        db.SaveChanges();
        return state.Id;
    }

    public void SaveItemState(AuthoringItemState edited)
    {
        using var db = CreateContext();
        // Single throws when the state id does not exist, and nothing is saved in that case.
        var state = db.ItemStateDescriptions.Single(candidate => candidate.Id == edited.Id);
        state.StateKey = edited.StateKey.Trim();
        state.Text = edited.Text.Trim();
        db.SaveChanges();
    }

    /// <summary>
    /// A missing state id is ignored, and the save then has nothing to write.
    /// </summary>
    public void DeleteItemState(int stateId)
    {
        using var db = CreateContext();
        var state = db.ItemStateDescriptions.SingleOrDefault(candidate => candidate.Id == stateId);
        if (state is not null) db.ItemStateDescriptions.Remove(state);
        db.SaveChanges();
    }

    /// <summary>
    /// Characters come back ordered by name, as read-only records built in the query.
    /// </summary>
    public IReadOnlyList<AuthoringNpc> GetNpcs()
    {
        using var db = CreateContext();
        return db.NpcDefinitions.AsNoTracking().OrderBy(npc => npc.Name)
            .Select(npc => new AuthoringNpc(npc.Id, npc.Name, npc.Description, npc.Aliases, npc.GreetingText,
                npc.DefaultResponseText, npc.FarewellText, npc.DialoguePortraitPath)).ToList();
    }

    /// <summary>
    /// Returns the id that the database assigns on save.
    /// </summary>
    public int AddNpc()
    {
        using var db = CreateContext();
        var npc = new NpcDefinition { Name = "New Character", Description = "Describe this character." };
        db.NpcDefinitions.Add(npc);
        db.SaveChanges();
        return npc.Id;
    }

    /// <summary>
    /// Single throws when no character has the edited id.
    /// </summary>
    public void SaveNpc(AuthoringNpc edited)
    {
        using var db = CreateContext();
        var npc = db.NpcDefinitions.Single(candidate => candidate.Id == edited.Id);
        npc.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Character" : edited.Name.Trim();
        npc.Description = edited.Description.Trim();
        npc.GreetingText = edited.GreetingText.Trim();
        npc.Aliases = edited.Aliases.Trim();
        npc.DefaultResponseText = edited.DefaultResponseText.Trim();
        npc.FarewellText = edited.FarewellText.Trim();
        // Only the file name is kept, so "portraits/elder.png" becomes "elder.png", and a blank
        // path becomes null.
        npc.DialoguePortraitPath = string.IsNullOrWhiteSpace(edited.DialoguePortraitPath) ? null :
            Path.GetFileName(edited.DialoguePortraitPath.Trim());
        db.SaveChanges();
    }

    /// <summary>
    /// Recharge services, shop offers, dialogue topics and spawn points for the character are
    /// removed together with the character in one save. A missing character id still runs the child
    /// removals.
    /// </summary>
    public void DeleteNpc(int npcId)
    {
        using var db = CreateContext();
        db.SpellRechargeServices.RemoveRange(db.SpellRechargeServices.Where(service => service.NpcDefinitionId == npcId));
        db.ShopOffers.RemoveRange(db.ShopOffers.Where(offer => offer.NpcDefinitionId == npcId));
        db.NpcDialogueTopics.RemoveRange(db.NpcDialogueTopics.Where(topic => topic.NpcDefinitionId == npcId));
        db.NpcSpawnPoints.RemoveRange(db.NpcSpawnPoints.Where(spawn => spawn.NpcDefinitionId == npcId));
        var npc = db.NpcDefinitions.SingleOrDefault(candidate => candidate.Id == npcId);
        if (npc is not null) db.NpcDefinitions.Remove(npc);
        db.SaveChanges();
    }
}
#pragma warning restore CS1591
