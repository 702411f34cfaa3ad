/*
 * Reads and edits a character's shop offers and its placements at locations, and lists everyone
 * placed at a location. Each call opens its own context through CreateContext and disposes it on
 * return. Reads use no-tracking queries and resolve display names from dictionaries that hold
 * whole tables, with placeholder text where a referenced row is gone. Writes check the rows they
 * reference before changing anything, clamp numeric fields, and commit with a single SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    public IReadOnlyList<AuthoringShopOffer> GetShopOffers(int npcId)
    {
        using var db = CreateContext();
        // Item and resource names are loaded in full so each offer's names come from memory rather
        // than from one query per offer.
        var itemNames = db.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        var resourceNames = db.ResourceDefinitions.AsNoTracking().ToDictionary(resource => resource.Id, resource => resource.Name);
        // AsEnumerable moves ordering and projection into memory, after the database has filtered
        // by character, because they read the local dictionaries. Offers whose item is gone sort
        // first, because their name key is null. Price and Stock are clamped here as well, so a
        // stored price of -5 shows as 0 and a stock of 0 shows as 1. A null resource means the
        // adventure's default currency.
        return db.ShopOffers.AsNoTracking()
            .Where(offer => offer.NpcDefinitionId == npcId)
            .AsEnumerable()
            .OrderBy(offer => itemNames.GetValueOrDefault(offer.ItemDefinitionId))
            .Select(offer => new AuthoringShopOffer(
                offer.Id,
                offer.NpcDefinitionId,
                offer.ItemDefinitionId,
                itemNames.GetValueOrDefault(offer.ItemDefinitionId) ?? "Missing object",
                Math.Max(0, offer.Price),
                Math.Max(1, offer.Stock),
                offer.ResourceDefinitionId,
                offer.ResourceDefinitionId is { } resourceId ? resourceNames.GetValueOrDefault(resourceId) ?? "Missing payment resource" : "Adventure default currency"))
            .ToList();
    }

    public int SaveShopOffer(int npcId, int? offerId, int itemDefinitionId, int price, int stock, int? resourceDefinitionId)
    {
        using var db = CreateContext();
        if (!db.NpcDefinitions.Any(npc => npc.Id == npcId))
        {
            throw new InvalidOperationException("The selected character no longer exists.");
        }

        if (!db.ItemDefinitions.Any(item => item.Id == itemDefinitionId))
        {
            throw new InvalidOperationException("Select an object for this character to sell.");
        }

        if (resourceDefinitionId is int resourceId && !db.ResourceDefinitions.Any(resource => resource.Id == resourceId))
        {
            throw new InvalidOperationException("The selected payment resource no longer exists.");
        }

        // A null resource means the offer is paid in the default currency, so exactly one default
        // must exist. With zero or two defaults, the null would not name a currency.
        if (resourceDefinitionId is null && db.ResourceDefinitions.Count(resource => resource.IsDefault) != 1)
        {
            throw new InvalidOperationException("Select a payment resource because this adventure does not have exactly one default currency.");
        }

        // The offer being edited is excluded so it does not clash with itself. When offerId is
        // null, no row is excluded, so any existing offer of this item by this character blocks
        // the save.
        if (db.ShopOffers.Any(offer => offer.NpcDefinitionId == npcId && offer.ItemDefinitionId == itemDefinitionId && offer.Id != offerId))
        {
            throw new InvalidOperationException("This character already sells that object. Select its existing offer to edit it.");
        }

        ShopOffer offer;
        if (offerId is { } id)
        {
            // The character id is matched too, so an offer belonging to another character cannot
            // be edited through this one.
            offer = db.ShopOffers.SingleOrDefault(candidate => candidate.Id == id && candidate.NpcDefinitionId == npcId)
                ?? throw new InvalidOperationException("The selected shop offer no longer exists.");
        }
        else
        {
            offer = new ShopOffer { NpcDefinitionId = npcId };
            db.ShopOffers.Add(offer);
        }

        offer.ItemDefinitionId = itemDefinitionId;
        // These clamps match the ones on read, for example price -3 is saved as 0 and stock 0 is
        // saved as 1.
        offer.Price = Math.Max(0, price);
        offer.Stock = Math.Max(1, stock);
        offer.ResourceDefinitionId = resourceDefinitionId;
        db.SaveChanges();
        // For a new offer, the database assigns the Id during SaveChanges.
        return offer.Id;
    }

    public void DeleteShopOffer(int npcId, int offerId)
    {
        using var db = CreateContext();
        // A missing offer, or one owned by another character, makes the delete do nothing.
        var offer = db.ShopOffers.SingleOrDefault(candidate => candidate.Id == offerId && candidate.NpcDefinitionId == npcId);
        if (offer is null)
        {
            return;
        }

        db.ShopOffers.Remove(offer);
        db.SaveChanges();
    }

    public IReadOnlyList<AuthoringNpcPlacement> GetNpcPlacements(int npcId)
    {
        using var db = CreateContext();
        // Placements come back in database order, and any placement whose location is gone shows
        // "Missing location".
        var locations = db.Locations.AsNoTracking().ToDictionary(location => location.Id, location => location.Name);
        return db.NpcSpawnPoints.AsNoTracking()
            .Where(spawn => spawn.NpcDefinitionId == npcId)
            .AsEnumerable()
            .Select(spawn => new AuthoringNpcPlacement(
                spawn.Id,
                npcId,
                spawn.LocationId,
                locations.GetValueOrDefault(spawn.LocationId, "Missing location"),
                spawn.NameOverride,
                spawn.DescriptionOverride,
                spawn.GreetingTextOverride,
                spawn.DefaultResponseTextOverride,
                spawn.FarewellTextOverride))
            .ToList();
    }

    public IReadOnlyList<AuthoringLocationOccupant> GetLocationOccupants(int locationId)
    {
        using var db = CreateContext();
        // The inner join drops spawn points whose definition row is missing. Sorting uses the
        // definition name, not the override shown. Each person counts as one occupant.
        var people = db.NpcSpawnPoints.AsNoTracking()
            .Join(db.NpcDefinitions.AsNoTracking(), spawn => spawn.NpcDefinitionId, definition => definition.Id, (spawn, definition) => new { spawn, definition })
            .Where(item => item.spawn.LocationId == locationId)
            .OrderBy(item => item.definition.Name)
            .ThenBy(item => item.spawn.Id)
            .Select(item => new AuthoringLocationOccupant("PERSON", item.spawn.NameOverride ?? item.definition.Name, item.definition.Id, item.spawn.Id, 1));

        // Creatures report their spawn's GroupSize as the count.
        var monsters = db.MonsterSpawnPoints.AsNoTracking()
            .Join(db.MonsterDefinitions.AsNoTracking(), spawn => spawn.MonsterDefinitionId, definition => definition.Id, (spawn, definition) => new { spawn, definition })
            .Where(item => item.spawn.LocationId == locationId)
            .OrderBy(item => item.definition.Name)
            .ThenBy(item => item.spawn.Id)
            .Select(item => new AuthoringLocationOccupant("CREATURE", item.spawn.NameOverride ?? item.definition.Name, item.definition.Id, item.spawn.Id, item.spawn.GroupSize));

        // Each query runs on its own, and all people are listed before all creatures.
        return people.ToList().Concat(monsters.ToList()).ToList();
    }

    public void AddNpcPlacement(int npcId, int locationId)
    {
        using var db = CreateContext();
        // Placing the same character at the same location twice leaves the single existing spawn
        // point.
        if (!db.NpcSpawnPoints.Any(spawn => spawn.NpcDefinitionId == npcId && spawn.LocationId == locationId))
        {
            db.NpcSpawnPoints.Add(new NpcSpawnPoint { NpcDefinitionId = npcId, LocationId = locationId });
        }

        db.SaveChanges();
    }

    public void DeleteNpcPlacement(int placementId)
    {
        using var db = CreateContext();
        var spawn = db.NpcSpawnPoints.SingleOrDefault(candidate => candidate.Id == placementId);
        if (spawn is not null)
        {
            db.NpcSpawnPoints.Remove(spawn);
        }

        db.SaveChanges();
    }

    public void SaveNpcPlacement(AuthoringNpcPlacement edited)
    {
        using var db = CreateContext();
        // Single throws if the placement has been deleted. Only the override texts are copied, so
        // the placement's character and location stay unchanged.
        var spawn = db.NpcSpawnPoints.Single(candidate => candidate.Id == edited.Id);
        spawn.NameOverride = edited.NameOverride;
        spawn.DescriptionOverride = edited.DescriptionOverride;
        spawn.GreetingTextOverride = edited.GreetingTextOverride;
        spawn.DefaultResponseTextOverride = edited.DefaultResponseTextOverride;
        spawn.FarewellTextOverride = edited.FarewellTextOverride;
        db.SaveChanges();
    }
}
