/*
 * Creates, edits, moves and deletes authoring records for dialogue topics, areas and resource
 * definitions, and lists locations, exits and features. Each public method opens its own context
 * through CreateContext and disposes it on return, so no tracked entities carry over between
 * calls. Read methods use AsNoTracking and project rows into Authoring* records. Write methods
 * clean their input (trimming, blank-to-null, clamping) before SaveChanges. Area moves and
 * currency conversions walk parent chains to reject cycles before anything is saved.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Ordering by ParentTopicId and then Id keeps topics that share a parent together, each group
    /// in insertion order.
    /// </summary>
    public IReadOnlyList<AuthoringDialogue> GetDialogue(int npcId)
    {
        using var world = CreateContext();
        return world.NpcDialogueTopics
            .AsNoTracking()
            .Where(topic => topic.NpcDefinitionId == npcId)
            .OrderBy(topic => topic.ParentTopicId)
            .ThenBy(topic => topic.Id)
            .Select(topic => new AuthoringDialogue(topic.Id, topic.NpcDefinitionId, topic.ParentTopicId, topic.Keyword, topic.ResponseText, topic.RequiresFlag, topic.SetsFlag))
            .ToList();
    }

    /// <summary>
    /// Neither npcId nor parentTopicId is checked for existence here; the new topic starts with
    /// placeholder keyword and response text.
    /// </summary>
    public int AddDialogue(int npcId, int? parentTopicId = null)
    {
        using var world = CreateContext();
        var topic = new NpcDialogueTopic { NpcDefinitionId = npcId, ParentTopicId = parentTopicId, Keyword = "topic", ResponseText = "Write the character's response." };
        world.NpcDialogueTopics.Add(topic);
        world.SaveChanges();
        // Id holds the database-generated key only after SaveChanges has run.
        return topic.Id;
    }

    /// <summary>
    /// Single throws when no topic has edited.Id. NpcDefinitionId is never changed here, and the
    /// new ParentTopicId is stored without any existence or cycle check.
    /// </summary>
    public void SaveDialogue(AuthoringDialogue edited)
    {
        using var world = CreateContext();
        var topic = world.NpcDialogueTopics.Single(candidate => candidate.Id == edited.Id);
        topic.ParentTopicId = edited.ParentTopicId;
        topic.Keyword = edited.Keyword.Trim();
        topic.ResponseText = edited.ResponseText.Trim();
        topic.RequiresFlag = NullIfBlank(edited.RequiresFlag);
        topic.SetsFlag = NullIfBlank(edited.SetsFlag);
        world.SaveChanges();
    }

    public void DeleteDialogue(int topicId)
    {
        using var world = CreateContext();
        // Child topics are detached to the top level before their parent is removed, and both
        // changes go out in one SaveChanges. This runs even when the topic itself is missing.
        foreach (var child in world.NpcDialogueTopics.Where(topic => topic.ParentTopicId == topicId).ToList()) child.ParentTopicId = null;
        var topic = world.NpcDialogueTopics.SingleOrDefault(candidate => candidate.Id == topicId);
        // A missing topic is ignored rather than reported.
        if (topic is not null) world.NpcDialogueTopics.Remove(topic);
        world.SaveChanges();
    }

    /// <summary>
    /// Ordered by Id so the list is stable between calls.
    /// </summary>
    public IReadOnlyList<AuthoringLocation> GetLocations()
    {
        using var world = CreateContext();
        return world.Locations.AsNoTracking().OrderBy(location => location.Id).Select(location => new AuthoringLocation(location.Id, location.Name, location.Description, location.ImagePath, location.AmbiencePath,
            location.AmbienceVolume, location.AmbienceRepeat, location.MusicPath, location.MusicVolume, location.MusicRepeat, location.IsStartingLocation, location.IsDark, location.AreaId,
            location.EditorX, location.EditorY, location.CraftingCapabilities, location.ProductionSlots)).ToList();
    }

    public IReadOnlyList<AuthoringArea> GetAreas()
    {
        using var world = CreateContext();
        return world.Areas.AsNoTracking().OrderBy(area => area.Id).Select(area => new AuthoringArea(area.Id, area.Name, area.Description, area.AmbiencePath, area.AmbienceVolume,
            area.AmbienceRepeat, area.MusicPath, area.MusicVolume, area.MusicRepeat, area.ParentAreaId, area.EditorX, area.EditorY)).ToList();
    }

    /// <summary>
    /// A null parentAreaId creates a top-level area; a non-null one must match an existing area or
    /// nothing is added.
    /// </summary>
    public int AddArea(int? parentAreaId, double editorX, double editorY)
    {
        using var world = CreateContext();
        if (parentAreaId is not null && !world.Areas.Any(area => area.Id == parentAreaId))
        {
            throw new InvalidOperationException("The parent Area no longer exists.");
        }

        var area = new Area
        {
            Name = "New Area",
            Description = "Describe this area.",
            ParentAreaId = parentAreaId,
            EditorX = editorX,
            EditorY = editorY
        };
        world.Areas.Add(area);
        world.SaveChanges();
        return area.Id;
    }

    /// <summary>
    /// ParentAreaId is left untouched here; use the four-argument MoveArea to change containment.
    /// </summary>
    public void SaveArea(AuthoringArea edited)
    {
        using var world = CreateContext();
        var area = world.Areas.Single(candidate => candidate.Id == edited.Id);
        // A blank name falls back to "Untitled Area" instead of being stored empty.
        area.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Untitled Area" : edited.Name.Trim();
        area.Description = edited.Description.Trim();
        area.AmbiencePath = CleanPath(edited.AmbiencePath);
        // Volumes are kept within 0..1, for example 1.4 becomes 1 and -0.2 becomes 0.
        area.AmbienceVolume = Math.Clamp(edited.AmbienceVolume, 0, 1);
        area.AmbienceRepeat = edited.AmbienceRepeat;
        area.MusicPath = CleanPath(edited.MusicPath);
        area.MusicVolume = Math.Clamp(edited.MusicVolume, 0, 1);
        area.MusicRepeat = edited.MusicRepeat;
        area.EditorX = edited.EditorX;
        area.EditorY = edited.EditorY;
        world.SaveChanges();
    }

    /// <summary>
    /// Trims a path and turns null or whitespace into null, for example "  a.ogg " becomes "a.ogg"
    /// and "   " becomes null.
    /// </summary>
    private static string? CleanPath(string? path) => string.IsNullOrWhiteSpace(path) ? null : path.Trim();

    /// <summary>
    /// Changes only the editor position and keeps the current parent.
    /// </summary>
    public void MoveArea(int areaId, double editorX, double editorY)
    {
        using var world = CreateContext();
        var area = world.Areas.Single(candidate => candidate.Id == areaId);
        area.EditorX = editorX;
        area.EditorY = editorY;
        world.SaveChanges();
    }

    /// <summary>
    /// Loads every area into memory so the ancestor walk below needs no query per step. Single
    /// throws if areaId does not exist.
    /// </summary>
    public void MoveArea(int areaId, int? parentAreaId, double editorX, double editorY)
    {
        using var world = CreateContext();
        var areas = world.Areas.ToList();
        var area = areas.Single(candidate => candidate.Id == areaId);
        if (parentAreaId == areaId)
        {
            throw new InvalidOperationException("An Area cannot contain itself.");
        }

        if (parentAreaId is not null)
        {
            var parentId = parentAreaId.Value;
            if (areas.All(candidate => candidate.Id != parentId))
            {
                throw new InvalidOperationException("The destination Area no longer exists.");
            }

            var ancestor = areas.Single(candidate => candidate.Id == parentId);
            // Walks up from the destination to the root; if the moved area appears as an ancestor,
            // the move would form a cycle. Example: A contains B, B contains C, and A moves into
            // C: C's parent B is not A, then B's parent is A, so it throws. The loop ends at an
            // area whose ParentAreaId is null.
            while (ancestor.ParentAreaId is int ancestorId)
            {
                if (ancestorId == areaId)
                {
                    throw new InvalidOperationException("An Area cannot be moved inside one of its children.");
                }
                ancestor = areas.Single(candidate => candidate.Id == ancestorId);
            }
        }

        // A null parentAreaId makes the area top-level.
        area.ParentAreaId = parentAreaId;
        area.EditorX = editorX;
        area.EditorY = editorY;
        world.SaveChanges();
    }

    public IReadOnlyList<AuthoringExit> GetExits()
    {
        using var world = CreateContext();
        return world.Exits.AsNoTracking().OrderBy(exit => exit.Id)
            .Select(exit => new AuthoringExit(exit.Id, exit.FromLocationId, exit.ToLocationId, exit.Direction, exit.RouteName, exit.RouteAliases, exit.IsNamedRoute, exit.DoorId, exit.ClosedDescription, exit.OpenDescription, exit.DiscoveryFlag)).ToList();
    }

    /// <summary>
    /// Only features belonging to the given location are returned, ordered by Id.
    /// </summary>
    public IReadOnlyList<AuthoringFeature> GetFeatures(int locationId)
    {
        using var world = CreateContext();
        return world.LocationFeatures.AsNoTracking().Where(feature => feature.LocationId == locationId).OrderBy(feature => feature.Id)
            .Select(feature => new AuthoringFeature(feature.Id, feature.LocationId, feature.Noun, feature.Aliases, feature.Text, feature.TakeText, feature.OtherActionText,
                feature.RevealVerbs, feature.RevealText, feature.RevealsItemDefinitionId, feature.RevealsSpawnPointId, feature.RevealsExitId,
                feature.RequiredToolItemDefinitionId, feature.MissingToolText, feature.CompletedText)).ToList();
    }

    /// <summary>
    /// Adds one "Currency" resource per item with GoldValue above zero whose trimmed name is not
    /// yet a resource name, compared case-insensitively. New entries take display orders after the
    /// current maximum.
    /// </summary>
    public void EnsureCurrencyResourcesForCurrencyObjects()
    {
        using var world = CreateContext();
        var currencyItemNames = world.ItemDefinitions
            .AsNoTracking()
            .Where(item => item.GoldValue > 0)
            .Select(item => item.Name)
            .ToList();
        var existingNames = world.ResourceDefinitions
            .Select(resource => resource.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cast to int? makes Max return null on an empty table instead of throwing, so
        // numbering then starts at 0; with a maximum of 4, new entries get 5, 6 and so on.
        var nextDisplayOrder = (world.ResourceDefinitions.Max(resource => (int?)resource.DisplayOrder) ?? -1) + 1;

        foreach (var itemName in currencyItemNames)
        {
            var resourceName = itemName.Trim();
            // HashSet.Add both tests and records the name, so two items named "Gold" and "gold"
            // yield a single resource, and blank names are skipped.
            if (resourceName.Length == 0 || !existingNames.Add(resourceName))
            {
                continue;
            }

            world.ResourceDefinitions.Add(new ResourceDefinition
            {
                Name = resourceName,
                SingularName = resourceName,
                PluralName = resourceName,
                Category = "Currency",
                DisplayOrder = nextDisplayOrder++
            });
        }

        // Runs even when nothing was added, which then writes nothing.
        world.SaveChanges();
    }

    public IReadOnlyList<AuthoringResource> GetResources()
    {
        using var world = CreateContext();
        // The parent name is looked up in this same list; it is null when there is no parent or
        // the parent id is not among the records.
        var records = world.ResourceDefinitions.AsNoTracking().OrderBy(item => item.DisplayOrder).ThenBy(item => item.Name).ToList();
        var names = records.ToDictionary(item => item.Id, item => item.Name);
        return records.Select(item => new AuthoringResource(item.Id, item.Name, item.SingularName, item.PluralName, item.Symbol, item.DisplayOrder, item.IsDefault,
            item.Category, item.ParentResourceDefinitionId, item.UnitsPerParent,
            item.ParentResourceDefinitionId is int parentId && names.TryGetValue(parentId, out var parentName) ? parentName : null)).ToList();
    }

    public int AddResource()
    {
        using var world = CreateContext();
        var nextOrder = world.ResourceDefinitions.Max(item => (int?)item.DisplayOrder) ?? -1;
        var name = "New Resource";
        // Probes names in turn, "New Resource", then "New Resource 2", "New Resource 3", with one
        // query per probe until an unused name is found.
        for (var suffix = 2; world.ResourceDefinitions.Any(item => item.Name == name); suffix++) name = $"New Resource {suffix}";
        // DisplayOrder is one past the current maximum, or 0 when the table is empty.
        var resource = new ResourceDefinition { Name = name, SingularName = "unit", PluralName = "units", DisplayOrder = nextOrder + 1 };
        world.ResourceDefinitions.Add(resource);
        world.SaveChanges();
        return resource.Id;
    }

    /// <summary>
    /// Finds the resource by case-insensitive name; Single throws when there is no match or more
    /// than one. The resource is turned into a currency whose singular and plural names both equal
    /// the trimmed name, with its rank clamped to 0..999.
    /// </summary>
    public void SaveCurrencyConversion(string currencyName, int? targetCurrencyId, int units, int displayRank)
    {
        using var world = CreateContext();
        var name = currencyName.Trim();
        var tier = world.ResourceDefinitions.Single(item => item.Name.ToLower() == name.ToLower());
        tier.Category = "Currency";
        tier.SingularName = name;
        tier.PluralName = name;
        tier.DisplayOrder = Math.Clamp(displayRank, 0, 999);
        tier.ParentResourceDefinitionId = targetCurrencyId;
        // A top-level currency keeps 1 unit per parent; a converting one needs at least 2, so
        // units 1 becomes 2 while 100 stays 100.
        tier.UnitsPerParent = targetCurrencyId is null ? 1 : Math.Max(2, units);
        // Validation throws before SaveChanges, so an invalid chain is discarded with the context
        // and never stored.
        ValidateCurrencyParent(world, tier);
        world.SaveChanges();
    }

    public void SaveResource(AuthoringResource edited)
    {
        using var world = CreateContext();
        var item = world.ResourceDefinitions.Single(item => item.Id == edited.Id);
        var name = string.IsNullOrWhiteSpace(edited.Name) ? "Resource" : edited.Name.Trim();
        // Names must be unique among other resources, ignoring case.
        if (world.ResourceDefinitions.Any(item => item.Id != edited.Id && item.Name.ToLower() == name.ToLower()))
            throw new InvalidOperationException("Resource names must be unique.");
        item.Name = name;
        // A blank singular name defaults to the lower-cased name, and a blank plural defaults to
        // the singular.
        item.SingularName = string.IsNullOrWhiteSpace(edited.SingularName) ? name.ToLowerInvariant() : edited.SingularName.Trim();
        item.PluralName = string.IsNullOrWhiteSpace(edited.PluralName) ? item.SingularName : edited.PluralName.Trim();
        item.Symbol = edited.Symbol.Trim();
        item.DisplayOrder = Math.Max(0, edited.DisplayOrder);
        item.Category = string.IsNullOrWhiteSpace(edited.Category) ? "Custom" : edited.Category.Trim();
        // ValidateWorld asks for exactly one resource flagged as the player's default.
        item.IsDefault = edited.IsDefault;
        // The parent is kept only when edited.Category equals "Currency" exactly as given, before
        // trimming; any other category clears it.
        item.ParentResourceDefinitionId = edited.Category == "Currency" ? edited.ParentResourceDefinitionId : null;
        item.UnitsPerParent = item.ParentResourceDefinitionId is null ? 1 : Math.Max(2, edited.UnitsPerParent);
        ValidateCurrencyParent(world, item);
        world.SaveChanges();
    }

    /// <summary>
    /// Follows the parent chain from the resource upward. The visited set starts with the
    /// resource's own Id, so a chain that loops back to it, or any other loop, is caught. Each
    /// parent is read untracked from the database. Example: Copper→Silver→Gold, then Gold's parent
    /// is set to Copper: Copper is added, then Silver, then Gold is already present, so it throws.
    /// </summary>
    private static void ValidateCurrencyParent(WorldDbContext world, ResourceDefinition resource)
    {
        if (resource.ParentResourceDefinitionId == resource.Id)
            throw new InvalidOperationException("A currency cannot convert into itself.");
        var visited = new HashSet<int> { resource.Id };
        var parentId = resource.ParentResourceDefinitionId;
        while (parentId is not null)
        {
            if (!visited.Add(parentId.Value)) throw new InvalidOperationException("That conversion would create a circular currency chain.");
            var parent = world.ResourceDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == parentId.Value)
                ?? throw new InvalidOperationException("The selected parent currency no longer exists.");
            // Every resource up the chain must have the Currency category, compared ignoring case.
            if (!string.Equals(parent.Category, "Currency", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A currency can only convert into another currency.");
            parentId = parent.ParentResourceDefinitionId;
        }
    }

    /// <summary>
    /// A missing or default resource is left in place without an error. Otherwise the delete is
    /// refused while child currencies, item prices or sell values, shop offers, monster rewards,
    /// spawn overrides, discoveries, or story conditions and actions of the resource kinds still
    /// refer to this id.
    /// </summary>
    public void DeleteResource(int id)
    {
        using var world = CreateContext();
        var item = world.ResourceDefinitions.SingleOrDefault(item => item.Id == id);
        if (item is null || item.IsDefault) return;
        if (world.ResourceDefinitions.Any(item => item.ParentResourceDefinitionId == id) || world.ItemDefinitions.Any(item => item.ResourceDefinitionId == id || item.SellResourceDefinitionId == id)
            || world.ShopOffers.Any(item => item.ResourceDefinitionId == id) || world.MonsterDefinitions.Any(item => item.RewardResourceDefinitionId == id)
            || world.MonsterSpawnPoints.Any(item => item.RewardResourceDefinitionIdOverride == id) || world.LocationDiscoveries.Any(item => item.RewardResourceDefinitionId == id)
            || world.StoryEventConditions.Any(item => item.Kind == "ResourceAtLeast" && item.EntityId == id)
            || world.StoryEventActions.Any(item => (item.Kind == "AddResource" || item.Kind == "RemoveResource") && item.EntityId == id))
            throw new InvalidOperationException("This resource is still used by adventure content.");
        world.ResourceDefinitions.Remove(item);
        world.SaveChanges();
    }
}
