/*
 * Lists the shops at the player's current location and carries out buying from and selling to
 * them. GetShopsInLocation builds each seller's listing from the NPC instances in the save, the
 * shop offers and item definitions in the world data, and the purchase counts that reduce stock.
 * TryBuyItem and TrySellItem both call it first and return NoShop when it is empty. They then
 * resolve the typed name against visible offers or top-level inventory items and check stock,
 * funds, essential use or container contents. Save changes on the success paths are persisted by a
 * single SaveChanges at the end.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    public static IReadOnlyList<ShopListing> GetShopsInLocation(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        // The result holds NPC definition ids, not instance ids, and Distinct keeps two instances
        // of the same NPC from producing two shops.
        var sellerIds = save.NpcInstances
            .Where(instance => instance.LocationId == player.CurrentLocationId)
            .Select(instance => instance.NpcDefinitionId)
            .Distinct()
            .ToList();

        if (sellerIds.Count == 0)
        {
            return Array.Empty<ShopListing>();
        }

        // Offers whose NPC or item definition is missing are filtered out further down, so the
        // dictionary lookups in the projection cannot fail.
        var definitions = world.NpcDefinitions
            .AsNoTracking()
            .Where(npc => sellerIds.Contains(npc.Id))
            .ToDictionary(npc => npc.Id);
        var itemDefinitions = world.ItemDefinitions
            .AsNoTracking()
            .ToDictionary(item => item.Id);
        // ToDictionary throws on a repeated ShopOfferId, so the save must hold at most one
        // purchase row per offer; TryBuyItem keeps this by incrementing an existing row.
        var purchases = save.ShopPurchases
            .AsNoTracking()
            .ToDictionary(purchase => purchase.ShopOfferId, purchase => purchase.Quantity);

        // AsEnumerable moves the rest into memory so the dictionaries can be used. Remaining stock
        // is Stock minus purchases, floored at zero: Stock 3 with no purchase row gives 3, and
        // Stock 3 with Quantity 5 gives 0. Each listing is ordered by price, cheapest first.
        // Offers are grouped by NPC definition, so each offer id appears in exactly one listing.
        return world.ShopOffers
            .AsNoTracking()
            .Where(offer => sellerIds.Contains(offer.NpcDefinitionId))
            .AsEnumerable()
            .Where(offer => definitions.ContainsKey(offer.NpcDefinitionId) && itemDefinitions.ContainsKey(offer.ItemDefinitionId))
            .GroupBy(offer => offer.NpcDefinitionId)
            .Select(group => new ShopListing(
                definitions[group.Key].Name,
                group.OrderBy(offer => offer.Price)
                    .Select(offer => new ShopListingItem(
                        offer.Id,
                        itemDefinitions[offer.ItemDefinitionId].Name,
                        itemDefinitions[offer.ItemDefinitionId].Description,
                        offer.Price,
                        Math.Max(0, offer.Stock - purchases.GetValueOrDefault(offer.Id)),
                        GetResource(world, offer.ResourceDefinitionId).Id,
                        GetResource(world, offer.ResourceDefinitionId).Name,
                        FormatResource(GetResource(world, offer.ResourceDefinitionId), offer.Price)))
                    .ToList()))
            .ToList();
    }

    public static BuyOutcome TryBuyItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        var shopsHere = GetShopsInLocation(world, save, player);
        if (shopsHere.Count == 0)
        {
            return new BuyOutcome(BuyResult.NoShop);
        }

        var itemDefinitions = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        // Only offers shown in the local listings can be bought, which ties purchases to the
        // sellers present at this location.
        var visibleOfferIds = shopsHere
            .SelectMany(shop => shop.Items)
            .Select(item => item.OfferId)
            .ToHashSet();
        var matchingOffers = world.ShopOffers
            .AsNoTracking()
            .Where(offer => visibleOfferIds.Contains(offer.Id))
            .AsEnumerable()
            .Where(offer => itemDefinitions.TryGetValue(offer.ItemDefinitionId, out var definition)
                && MatchesName(definition.Name, itemName, definition.Aliases, true))
            .ToList();

        if (matchingOffers.Count == 0)
        {
            return new BuyOutcome(BuyResult.ItemNotFound);
        }

        // An exact name or alias match wins only when exactly one item has it; two exact items
        // fall through to the ambiguity check below.
        var exactNameMatches = matchingOffers
            .Where(offer =>
            {
                var definition = itemDefinitions[offer.ItemDefinitionId];
                return definition.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase)
                    || SplitAliases(definition.Aliases).Any(alias => alias.Equals(itemName, StringComparison.OrdinalIgnoreCase));
            })
            .ToList();
        if (exactNameMatches.Select(offer => itemDefinitions[offer.ItemDefinitionId].Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
        {
            matchingOffers = exactNameMatches;
        }

        // Several offers for one item name, for example from two sellers here, count as a single
        // choice, so the purchase is not reported as ambiguous.
        var distinctChoices = matchingOffers
            .Select(offer => itemDefinitions[offer.ItemDefinitionId].Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctChoices.Count > 1)
        {
            return new BuyOutcome(BuyResult.Ambiguous, Candidates: distinctChoices);
        }

        // When several offers share the chosen name, the first one returned by the query is
        // bought.
        var selected = matchingOffers[0];
        var definition = itemDefinitions[selected.ItemDefinitionId];
        // The row is read from the tracked set, so the Quantity++ further down is written by
        // SaveChanges.
        var purchase = save.ShopPurchases.SingleOrDefault(purchase => purchase.ShopOfferId == selected.Id);
        // A missing row counts as zero purchases. With Stock 2 and Quantity 2 the item is sold
        // out, which matches the remaining stock of 0 shown in the listing.
        if ((purchase?.Quantity ?? 0) >= selected.Stock)
        {
            return new BuyOutcome(BuyResult.SoldOut, definition.Name);
        }

        // The price is checked in the offer's own resource, not a fixed currency.
        var resource = GetResource(world, selected.ResourceDefinitionId);
        if (GetSpendableResourceAmount(world, save, player, resource) < selected.Price)
        {
            return new BuyOutcome(BuyResult.CannotAfford, definition.Name, Price: selected.Price, ResourceName: resource.Name, PriceDisplay: FormatResource(resource, selected.Price));
        }

        // The new item starts with the usable item's Uses, or else the spell scroll's
        // MaximumCharges, or else null when it is neither.
        var usable = world.UsableItemDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == definition.Id);
        var scroll = world.SpellScrollDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == definition.Id);
        save.ItemInstances.Add(new ItemInstance
        {
            ItemDefinitionId = definition.Id,
            IsInInventory = true,
            IsDiscovered = true,
            UsesRemaining = usable?.Uses ?? scroll?.MaximumCharges
        });

        if (purchase == null)
        {
            save.ShopPurchases.Add(new ShopPurchase { ShopOfferId = selected.Id, Quantity = 1 });
        }
        else
        {
            purchase.Quantity++;
        }

        // The price is passed as a negative amount, so the resource is debited.
        ChangeResource(world, save, player, resource, -selected.Price);

        save.SaveChanges();
        // Single is safe here because an offer belongs to exactly one seller's listing.
        var seller = shopsHere.Single(shop => shop.Items.Any(item => item.OfferId == selected.Id)).SellerName;
        return new BuyOutcome(BuyResult.Success, definition.Name, seller, selected.Price, resource.Name, FormatResource(resource, selected.Price));
    }

    public static SellOutcome TrySellItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        var shopsHere = GetShopsInLocation(world, save, player);
        if (shopsHere.Count == 0)
        {
            return new SellOutcome(SellResult.NoShop);
        }

        var definitions = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        // Items inside a container are excluded, and the query is tracked so that changes to the
        // selected instance are saved.
        var matchingInstances = save.ItemInstances
            .Where(instance => instance.IsInInventory && instance.ContainerInstanceId == null)
            .AsEnumerable()
            .Where(instance => definitions.TryGetValue(instance.ItemDefinitionId, out var definition) && MatchesName(definition.Name, itemName, definition.Aliases, true))
            .ToList();

        if (matchingInstances.Count == 0)
        {
            return new SellOutcome(SellResult.ItemNotFound);
        }

        var exactMatches = matchingInstances.Where(instance =>
        {
            var definition = definitions[instance.ItemDefinitionId];
            return definition.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase)
                || SplitAliases(definition.Aliases).Any(alias => alias.Equals(itemName, StringComparison.OrdinalIgnoreCase));
        }).ToList();
        // Unlike buying, any exact match narrows the list, even when several different names match
        // exactly; those still reach the ambiguity check.
        if (exactMatches.Count > 0)
        {
            matchingInstances = exactMatches;
        }

        var distinctChoices = matchingInstances
            .Select(instance => definitions[instance.ItemDefinitionId].Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctChoices.Count > 1)
        {
            return new SellOutcome(SellResult.Ambiguous, Candidates: distinctChoices);
        }

        // Several inventory copies of one item collapse to one choice, and the first copy is sold.
        var selected = matchingInstances[0];
        var definition = definitions[selected.ItemDefinitionId];
        // The reported seller is always the first local listing, whichever shop the price came
        // from.
        if (IsEssentialCommerceItem(world, definition.Id))
        {
            return new SellOutcome(SellResult.EssentialItem, definition.Name, shopsHere[0].SellerName);
        }

        // An item that other instances point to as their container cannot be sold until it is
        // emptied.
        if (save.ItemInstances.Any(instance => instance.ContainerInstanceId == selected.Id))
        {
            return new SellOutcome(SellResult.ContainerNotEmpty, definition.Name, shopsHere[0].SellerName);
        }

        // The price is worked out before the item's state is cleared.
        var (price, resource) = CalculateResalePrice(world, shopsHere, definition);
        // The instance is not deleted. Clearing the inventory flag, location and container
        // detaches it from the player and the world, and IsLit is reset.
        selected.IsInInventory = false;
        selected.LocationId = null;
        selected.ContainerInstanceId = null;
        selected.IsLit = false;
        if (player.EquippedWeaponItemInstanceId == selected.Id)
        {
            player.EquippedWeaponItemInstanceId = null;
        }

        // The positive amount credits the player in the resource chosen by CalculateResalePrice.
        ChangeResource(world, save, player, resource, price);

        save.SaveChanges();
        return new SellOutcome(SellResult.Success, definition.Name, shopsHere[0].SellerName, price, resource.Name, FormatResource(resource, price));
    }

    /// <summary>
    /// Picks a resale price from a fallback chain. It uses the item's SellValue when positive, then
    /// half the price of a known shop offer, then twice a weapon's Damage, then three times an
    /// armor's Protection, and otherwise 1. Damage 4 gives 8 and Protection 2 gives 6, both in the
    /// default resource.
    /// </summary>
    private static (int Price, ResourceDefinition Resource) CalculateResalePrice(
        WorldDbContext world,
        IReadOnlyList<ShopListing> shops,
        ItemDefinition definition)
    {
        if (definition.SellValue > 0)
        {
            return (definition.SellValue, GetResource(world, definition.SellResourceDefinitionId));
        }

        var localOfferIds = shops.SelectMany(shop => shop.Items).Select(item => item.OfferId).ToHashSet();
        // OrderByDescending on a bool puts offers from local shops first, then the cheapest. An
        // offer sold elsewhere is still used when no local shop sells the item.
        var localOffer = world.ShopOffers
            .AsNoTracking()
            .Where(offer => offer.ItemDefinitionId == definition.Id)
            .AsEnumerable()
            .OrderByDescending(offer => localOfferIds.Contains(offer.Id))
            .ThenBy(offer => offer.Price)
            .FirstOrDefault();
        if (localOffer != null)
        {
            // Integer halving with a floor of 1: a price of 7 gives 3, and a price of 1 gives 0,
            // which becomes 1.
            return (Math.Max(1, localOffer.Price / 2), GetResource(world, localOffer.ResourceDefinitionId));
        }

        var weapon = world.WeaponDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == definition.Id);
        if (weapon != null)
        {
            return (Math.Max(1, weapon.Damage * 2), GetDefaultResource(world));
        }

        var armor = world.ArmorDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == definition.Id);
        if (armor != null)
        {
            return (Math.Max(1, armor.Protection * 3), GetDefaultResource(world));
        }

        return (1, GetDefaultResource(world));
    }

    /// <summary>
    /// An item is essential when it is named as the key for a door, door definition or container
    /// definition, as the tool for a location feature, or as the item of a sequence lock step.
    /// Selling it is refused so that those locks and features stay usable.
    /// </summary>
    private static bool IsEssentialCommerceItem(WorldDbContext world, int itemDefinitionId)
    {
        if (world.Doors.Any(door => door.RequiredKeyItemDefinitionId == itemDefinitionId)
            || world.DoorDefinitions.Any(door => door.RequiredKeyItemDefinitionId == itemDefinitionId)
            || world.ContainerDefinitions.Any(container => container.RequiredKeyItemDefinitionId == itemDefinitionId)
            || world.LocationFeatures.Any(feature => feature.RequiredToolItemDefinitionId == itemDefinitionId)
            || world.SequenceLockCombinationSteps.Any(step => step.ItemDefinitionId == itemDefinitionId))
        {
            return true;
        }

        return false;
    }
}
