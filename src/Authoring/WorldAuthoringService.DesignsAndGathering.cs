/*
 * Provides the authoring operations for crafting designs and their resource components, for
 * gathering nodes placed at locations, and a read-only list of doors. Each public method opens its
 * own context through CreateContext, reads or changes records, and saves before the context is
 * disposed, so no tracked entity outlives a call. Numeric fields are clamped to minimums and text
 * is trimmed rather than rejected. Missing referenced records cause an InvalidOperationException.
 * SaveDesign is the only method that wraps its work in an explicit transaction.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    public int AddDesign()
    {
        using var context = CreateContext();
        // The lowest-Id item definition becomes the placeholder output, so a design cannot be
        // added until at least one item definition exists. For example, with definitions 4 and 9,
        // the output is 4.
        var output = context.ItemDefinitions.OrderBy(item => item.Id).FirstOrDefault() ?? throw new InvalidOperationException("Create an output object before adding a design.");
        var design = new Design { Name = "New Design", OutputItemDefinitionId = output.Id };
        context.Designs.Add(design);
        context.SaveChanges();
        return design.Id;
    }

    /// <summary>
    /// Passing null for the components saves only the scalar fields and leaves the design's
    /// existing components unchanged.
    /// </summary>
    public void SaveDesign(AuthoringDesign edited)
        => SaveDesign(edited, null);

    public void SaveDesign(AuthoringDesign edited, IReadOnlyList<AuthoringDesignComponent>? ingredients)
    {
        using var context = CreateContext();
        using var transaction = context.Database.BeginTransaction();
        // The referenced definitions are checked before anything is changed. A throw here disposes
        // the transaction without committing it.
        if (!context.ItemDefinitions.Any(item => item.Id == edited.OutputItemDefinitionId))
            throw new InvalidOperationException("Choose a valid output object.");
        if (edited.RequiredStationItemDefinitionId is int station
            && !context.ItemDefinitions.Any(item => item.Id == station))
        {
            throw new InvalidOperationException("Choose a valid crafting station.");
        }
        // Single throws when no design has this Id.
        var design = context.Designs.Single(item => item.Id == edited.Id);
        design.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Design" : edited.Name.Trim();
        design.Aliases = edited.Aliases.Trim();
        design.Description = edited.Description.Trim();
        design.OutputItemDefinitionId = edited.OutputItemDefinitionId;
        design.OutputQuantity = Math.Max(1, edited.OutputQuantity);
        // Values outside 1 to 31,536,000 are pulled to the nearest bound. For example, 0 becomes
        // 1, and 40,000,000 becomes 31,536,000.
        design.ProductionSeconds = Math.Clamp(edited.ProductionSeconds, 1, 31_536_000);
        design.RequiredCapability = edited.RequiredCapability.Trim();
        design.RequiredStationItemDefinitionId = edited.RequiredStationItemDefinitionId;
        // This check runs after fields were assigned, but nothing has been saved yet, so a throw
        // discards those edits. The currency is validated even when a zero cost would clear it.
        if (edited.CurrencyResourceDefinitionId is int currencyId
            && !context.ResourceDefinitions.Any(resource => resource.Id == currencyId && resource.Category == "Currency"))
        {
            throw new InvalidOperationException("Choose a valid currency for the crafting cost.");
        }
        // A cost of zero or less clears the currency. With currency 3 and cost 5, both are kept.
        // With cost -2, the currency becomes null.
        design.CurrencyResourceDefinitionId = edited.CurrencyCost <= 0 ? null : edited.CurrencyResourceDefinitionId;
        // A positive cost with no currency Id still stores 0, so cost and currency are either both
        // set or both empty.
        design.CurrencyCost = design.CurrencyResourceDefinitionId is null ? 0 : Math.Max(1, edited.CurrencyCost);
        design.StartsKnown = edited.StartsKnown;
        design.CraftText = edited.CraftText.Trim();
        design.DisplayOrder = edited.DisplayOrder;
        if (ingredients is not null)
        {
            // Duplicate resource Ids in the submitted list are rejected before any database
            // lookup. For example, two entries for resource 7 throw.
            if (ingredients.GroupBy(item => item.ResourceDefinitionId).FirstOrDefault(group => group.Count() > 1) is not null)
                throw new InvalidOperationException("Each Resource component may appear only once.");
            foreach (var ingredient in ingredients)
            {
                // A component must name a resource that has an item definition with a positive
                // GoldValue and is not in the Currency category. AddCraftingIngredient applies the
                // same rule.
                var isResourceObject = context.ItemDefinitions.Any(item => item.ResourceDefinitionId == ingredient.ResourceDefinitionId && item.GoldValue > 0)
                    && context.ResourceDefinitions.Any(resource => resource.Id == ingredient.ResourceDefinitionId && resource.Category != "Currency");
                if (!isResourceObject)
                    throw new InvalidOperationException("Design components must be Resource objects.");
            }
            // The submitted list replaces the whole component set, so an empty list removes every
            // component of the design.
            context.DesignComponents.RemoveRange(context.DesignComponents.Where(item => item.DesignId == design.Id));
            context.DesignComponents.AddRange(ingredients.Select(item => new DesignComponent
            {
                DesignId = design.Id,
                ResourceDefinitionId = item.ResourceDefinitionId,
                Quantity = Math.Max(1, item.Quantity)
            }));
        }
        // The removals and additions are written together, and Commit makes them permanent only
        // after every check has passed.
        context.SaveChanges();
        transaction.Commit();
    }

    public void DeleteDesign(int id)
    {
        using var context = CreateContext();
        // Deletion is refused while any item definition teaches this design.
        if (context.ItemDefinitions.Any(item => item.TeachesDesignId == id))
            throw new InvalidOperationException("This design is taught by an object. Remove that link first.");
        // Components are removed in the same SaveChanges as the design, so none are left pointing
        // at it.
        context.DesignComponents.RemoveRange(context.DesignComponents.Where(item => item.DesignId == id));
        var design = context.Designs.Single(item => item.Id == id);
        context.Designs.Remove(design);
        context.SaveChanges();
    }

    public IReadOnlyList<AuthoringDesignComponent> GetCraftingIngredients(int designId)
    {
        using var context = CreateContext();
        // The inner join drops any component whose resource no longer exists. Results are sorted
        // by resource name.
        return (from ingredient in context.DesignComponents.AsNoTracking()
                join resource in context.ResourceDefinitions.AsNoTracking() on ingredient.ResourceDefinitionId equals resource.Id
                where ingredient.DesignId == designId
                orderby resource.Name
                select new AuthoringDesignComponent(
                    ingredient.Id,
                    ingredient.DesignId,
                    ingredient.ResourceDefinitionId,
                    resource.Name,
                    ingredient.Quantity))
            .ToList();
    }

    public void AddCraftingIngredient(int designId, int resourceId, int quantity)
    {
        using var context = CreateContext();
        if (!context.ItemDefinitions.Any(item => item.ResourceDefinitionId == resourceId && item.GoldValue > 0)
            || !context.ResourceDefinitions.Any(resource => resource.Id == resourceId && resource.Category != "Currency"))
        {
            throw new InvalidOperationException("Design components must be Resource objects.");
        }
        // Works as an upsert: an existing quantity is replaced, not increased. For example, an
        // existing 3 followed by adding 2 leaves 2. SingleOrDefault throws if the pair already
        // appears twice.
        var existing = context.DesignComponents.SingleOrDefault(item => item.DesignId == designId && item.ResourceDefinitionId == resourceId);
        if (existing is null) context.DesignComponents.Add(new DesignComponent { DesignId = designId, ResourceDefinitionId = resourceId, Quantity = Math.Max(1, quantity) });
        else existing.Quantity = Math.Max(1, quantity);
        context.SaveChanges();
    }

    public void DeleteCraftingIngredient(int id)
    {
        using var context = CreateContext();
        // Single throws when the Id is absent.
        context.DesignComponents.Remove(context.DesignComponents.Single(item => item.Id == id));
        context.SaveChanges();
    }

    public IReadOnlyList<AuthoringGatheringNode> GetGatheringNodes()
    {
        using var context = CreateContext();
        // Location and resource names are loaded fully into dictionaries. Sorting then happens in
        // memory after AsEnumerable, because the sort key comes from a dictionary.
        var locations = context.Locations.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        var resources = context.ResourceDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        return context.GatheringNodes.AsNoTracking().AsEnumerable()
            .OrderBy(item => locations.GetValueOrDefault(item.LocationId))
            .ThenBy(item => item.Name)
            .Select(item => new AuthoringGatheringNode(item.Id, item.LocationId,
                locations.GetValueOrDefault(item.LocationId) ?? "Missing location", item.Name,
                item.Aliases, item.ResourceDefinitionId,
                resources.GetValueOrDefault(item.ResourceDefinitionId) ?? "Missing resource",
                item.YieldQuantity, item.TurnsRequired, item.RequiredCapability,
                item.MaximumUses, item.RespawnMode, item.RespawnDelayTurns,
                item.GatherText, item.DepletedText))
            .ToList();
    }

    public int AddGatheringNode(int locationId)
    {
        using var context = CreateContext();
        // The placeholder resource is the lowest-Id resource of any category.
        var resource = context.ResourceDefinitions.OrderBy(item => item.Id).FirstOrDefault()
            ?? throw new InvalidOperationException("Create a material or ingredient resource first.");
        var node = new GatheringNode { LocationId = locationId, ResourceDefinitionId = resource.Id };
        context.GatheringNodes.Add(node);
        context.SaveChanges();
        return node.Id;
    }

    public void SaveGatheringNode(AuthoringGatheringNode edited)
    {
        using var context = CreateContext();
        var node = context.GatheringNodes.Single(item => item.Id == edited.Id);
        node.LocationId = edited.LocationId;
        // A blank name falls back to a default, matching the design naming rule.
        node.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Resource deposit" : edited.Name.Trim();
        node.Aliases = edited.Aliases.Trim();
        node.ResourceDefinitionId = edited.ResourceDefinitionId;
        // Yield, turns and maximum uses are floored at 1, and the respawn delay at 0. For example,
        // a delay of -5 becomes 0.
        node.YieldQuantity = Math.Max(1, edited.YieldQuantity);
        node.TurnsRequired = Math.Max(1, edited.TurnsRequired);
        node.RequiredCapability = edited.RequiredCapability.Trim();
        node.MaximumUses = Math.Max(1, edited.MaximumUses);
        node.RespawnMode = edited.RespawnMode;
        node.RespawnDelayTurns = Math.Max(0, edited.RespawnDelayTurns);
        node.GatherText = edited.GatherText.Trim();
        node.DepletedText = edited.DepletedText.Trim();
        context.SaveChanges();
    }

    public void DeleteGatheringNode(int id)
    {
        using var context = CreateContext();
        // Single throws for an unknown Id.
        context.GatheringNodes.Remove(context.GatheringNodes.Single(item => item.Id == id));
        context.SaveChanges();
    }

    public IReadOnlyList<AuthoringDoor> GetDoors()
    {
        using var context = CreateContext();
        var names = context.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        // Only one row per DoorDefinitionId is listed, chosen as the lowest door Id. For example,
        // doors 12 and 5 sharing a definition list only door 5. The key name is null when no item
        // definition matches the key Id.
        return context.Doors.AsNoTracking().AsEnumerable()
            .GroupBy(door => door.DoorDefinitionId)
            .Select(group => group.OrderBy(door => door.Id).First())
            .OrderBy(door => door.Name)
            .Select(door => new AuthoringDoor(door.Id, door.Name,
                door.DisplayNoun ?? "door", door.StartsLocked,
                door.StartsOpen, door.RequiredKeyItemDefinitionId,
                door.RequiredKeyItemDefinitionId is int key
                    ? names.GetValueOrDefault(key) : null))
            .ToList();
    }
}
