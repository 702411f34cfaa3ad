/*
 * Keeps a registered catalogue of crafting capability names in step with the semicolon-separated
 * capability lists stored on designs, locations and object definitions, and holds helpers for
 * alias collision checks, exits and directions. Each public method opens its own short-lived
 * context through CreateContext, which migrates the world database once before first use.
 * GetCapabilities first runs GetCraftingCapabilities, so names that are in use but not yet
 * registered are added before the catalogue is read. Renaming rewrites every list that names the
 * capability, and deleting is refused while any list still names it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    private static void AddAliasCollisions(
        IReadOnlyList<NamedAliases> entries, List<string> issues)
    {
        // Each entry contributes its name plus every alias, trimmed. Names are grouped
        // case-insensitively, and a group counts only when it spans more than one distinct Id. For
        // example, "Lamp" with alias "light" (Id 1) and "Torch" with alias "Light" (Id 2) give one
        // issue for "light". An entry that repeats its own name as an alias gives none.
        var collisions = entries
            .SelectMany(entry => new[] { entry.Name }
                 .Concat(SplitAliases(entry.Aliases))
                 .Select(name => (Name: name.Trim(), Entry: entry))
            )
            .Where(candidate => candidate.Name.Length > 0)
            .GroupBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(candidate => candidate.Entry.Id).Distinct().Count() > 1);
        // The kind in the message is taken from the first entry in the group.
        foreach (var collision in collisions)
            issues.Add($"The {collision.First().Entry.Kind} name or alias '{collision.Key}' refers to more than one definition.");
    }

    private static void AddItemAliasCollisions(WorldDbContext world, List<string> issues)
    {
        var items = world.ItemDefinitions.AsNoTracking().ToList();
        // Maps each object definition to the set of locations where it spawns, so the pair test
        // below can ask whether two objects share a location.
        var locationsByItemId = world.SpawnPoints.AsNoTracking()
            .GroupBy(spawn => spawn.ItemDefinitionId)
            .ToDictionary(group => group.Key, group =>
                group.Select(spawn => spawn.LocationId).ToHashSet());
        var itemAliases = items.Select(item => new NamedAliases(
            "object", item.Id, item.Name, item.Aliases)).ToList();
        var itemsById = items.ToDictionary(item => item.Id);
        var collisions = itemAliases
            .SelectMany(entry => new[] { entry.Name }
                .Concat(SplitAliases(entry.Aliases))
                .Select(name => (Name: name.Trim(), Entry: entry)))
            .Where(candidate => candidate.Name.Length > 0)
            .GroupBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Any(candidate =>
                group.Any(other =>
                {
                    // Only pairs where the first Id is lower are tested, so each unordered pair is
                    // checked once and an object is never paired with itself.
                    if (candidate.Entry.Id >= other.Entry.Id) return false;
                    // These lookups always find a match because every entry was built from the
                    // same loaded item list.
                    var first = itemsById[candidate.Entry.Id];
                    var second = itemsById[other.Entry.Id];
                    // Two pickable objects can end up in one inventory, so a shared name is a
                    // clash whatever their spawn points are.
                    if (first.CanBePickedUp && second.CanBePickedUp) return true;
                    // Otherwise the name clashes only if both objects have spawn points and at
                    // least one location is shared. An object that cannot be picked up and has no
                    // spawn points never clashes.
                    return locationsByItemId.TryGetValue(first.Id, out var firstLocations)
                        && locationsByItemId.TryGetValue(second.Id, out var secondLocations)
                        && firstLocations.Overlaps(secondLocations);
                })));
        foreach (var collision in collisions)
            issues.Add("The object name or alias '" + collision.Key +
                "' refers to more than one definition that can appear together.");
    }

    /// <summary>
    /// Splits on semicolons, commas and line breaks, trims, and drops empty pieces, so "a; b,,c"
    /// gives a, b and c.
    /// </summary>
    private static IEnumerable<string> SplitAliases(string aliases) =>
        aliases.Split(new[] { ';', ',', '\n', '\r' },
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The flag is checked once without the lock as a cheap fast path and again inside it, so only
    /// one caller runs the migration.
    /// </summary>
    private WorldDbContext CreateContext()
    {
        var world = new WorldDbContext(_worldPath);
        if (!_databaseMigrated)
        {
            lock (_migrationGate)
            {
                if (!_databaseMigrated)
                {
                    try
                    {
                        WorldDatabaseSchema.Migrate(world);
                        _databaseMigrated = true;
                    }
                    catch
                    {
                        // The caller never receives this context when migration fails, so it is
                        // disposed here. The flag stays false, so the next call retries the
                        // migration.
                        world.Dispose();
                        throw;
                    }
                }
            }
        }
        return world;
    }

    /// <summary>
    /// Reuses an existing exit from this location in this direction by repointing its target,
    /// rather than adding a second one. The change is only tracked and needs a later SaveChanges.
    /// </summary>
    private static void EnsureExit(WorldDbContext world, int fromLocationId, int toLocationId, string direction)
    {
        var exit = world.Exits.SingleOrDefault(exit => exit.FromLocationId == fromLocationId && exit.Direction.ToLower() == direction);
        if (exit is null) world.Exits.Add(new Exit { FromLocationId = fromLocationId, ToLocationId = toLocationId, Direction = direction });
        else exit.ToLocationId = toLocationId;
    }

    /// <summary>
    /// Only lowercase direction names are matched. Any other value is wrapped, so "portal" becomes
    /// "back from portal".
    /// </summary>
    private static string OppositeOf(string direction) => direction switch
    {
        "north" => "south",
        "south" => "north",
        "east" => "west",
        "west" => "east",
        "up" => "down",
        "down" => "up",
        "northeast" => "southwest",
        "northwest" => "southeast",
        "southeast" => "northwest",
        "southwest" => "northeast",
        "inside" => "outside",
        "outside" => "inside",
        _ => "back from " + direction
    };

    public IReadOnlyList<string> GetCraftingCapabilities()
    {
        using var world = CreateContext();
        // AsEnumerable moves the work to the client, because the splitting is done in memory.
        // Distinct is case-insensitive, so "Forge" and "forge" in use count as one name.
        var inferred = world.Designs.AsNoTracking().Select(item => item.RequiredCapability)
            .Concat(world.Locations.AsNoTracking().Select(item => item.CraftingCapabilities))
            .Concat(world.ItemDefinitions.AsNoTracking().Select(item => item.ToolCapabilities))
            .AsEnumerable()
            .SelectMany(value => value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The registered set is case-insensitive, so a name in use that differs only in case from
        // a registered one is not added again.
        var registered = world.CapabilityDefinitions
            .Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in inferred.Where(name => !registered.Contains(name)))
            world.CapabilityDefinitions.Add(new CapabilityDefinition { Name = name });
        // Saves only when something new was registered.
        if (world.ChangeTracker.HasChanges()) world.SaveChanges();
        return [.. world.CapabilityDefinitions.AsNoTracking()
            .OrderBy(item => item.Name).Select(item => item.Name)];
    }

    public int AddCapability(string name)
    {
        using var world = CreateContext();
        // The name is trimmed before both checks and before it is stored. The duplicate test
        // compares lowercased names in the query.
        var clean = name.Trim();
        if (string.IsNullOrWhiteSpace(clean))
            throw new InvalidOperationException("Enter a capability name.");
        if (world.CapabilityDefinitions.Any(item => item.Name.ToLower() == clean.ToLower()))
            throw new InvalidOperationException("That capability already exists.");
        var capability = new CapabilityDefinition { Name = clean };
        world.CapabilityDefinitions.Add(capability);
        world.SaveChanges();
        // The Id is filled in by SaveChanges.
        return capability.Id;
    }

    public int AddCapability()
    {
        using var world = CreateContext();
        var name = "New Capability";
        var index = 2;
        // Tries "New Capability", then numbered names from 2 upward. If "New Capability" and "New
        // Capability 2" exist, the result is "New Capability 3".
        while (world.CapabilityDefinitions.Any(item => item.Name.ToLower() == name.ToLower()))
            name = $"{("New Capability")} {index++}";
        var capability = new CapabilityDefinition { Name = name };
        world.CapabilityDefinitions.Add(capability);
        world.SaveChanges();
        return capability.Id;
    }

    public IReadOnlyList<AuthoringCapability> GetCapabilities()
    {
        // Called only for its side effect of registering in-use names before the catalogue is
        // read.
        GetCraftingCapabilities();
        using var world = CreateContext();
        return world.CapabilityDefinitions.AsNoTracking().OrderBy(item => item.Name)
            .Select(item => new AuthoringCapability(item.Id, item.Name)).ToList();
    }

    public IReadOnlyList<AuthoringCapabilityUsage> GetCapabilityUsages(string name)
    {
        using var world = CreateContext();
        var usages = new List<AuthoringCapabilityUsage>();
        // Every design, location and object row is loaded and tested in memory. The result is
        // sorted by kind (Design, Location, Object) and then by name.
        usages.AddRange(world.Designs.AsNoTracking().AsEnumerable()
            .Where(item => ContainsListEntry(item.RequiredCapability, name))
            .Select(item => new AuthoringCapabilityUsage("Design", item.Name)));
        usages.AddRange(world.Locations.AsNoTracking().AsEnumerable()
            .Where(item => ContainsListEntry(item.CraftingCapabilities, name))
            .Select(item => new AuthoringCapabilityUsage("Location", item.Name)));
        usages.AddRange(world.ItemDefinitions.AsNoTracking().AsEnumerable()
            .Where(item => ContainsListEntry(item.ToolCapabilities, name))
            .Select(item => new AuthoringCapabilityUsage("Object", item.Name)));
        return [.. usages.OrderBy(item => item.Kind).ThenBy(item => item.Name)];
    }

    public void SaveCapability(int id, string name)
    {
        // Rejoins with ';' after trimming and dropping empty entries, so other entries are tidied
        // too. Renaming anvil to Smithy turns "forge; Anvil;" into "forge;Smithy".
        static string Rename(string values, string oldValue, string newValue) =>
            string.Join(';', values
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => string.Equals(value, oldValue, StringComparison.OrdinalIgnoreCase) ? newValue : value));
        using var world = CreateContext();
        var clean = name.Trim();
        if (string.IsNullOrWhiteSpace(clean))
            throw new InvalidOperationException("Enter a capability name.");
        // The row being renamed is excluded, so changing only the case of its own name is allowed.
        if (world.CapabilityDefinitions.Any(item => item.Id != id && item.Name.ToLower() == clean.ToLower()))
            throw new InvalidOperationException("That capability already exists.");
        var capability = world.CapabilityDefinitions.Single(item => item.Id == id);
        // The old name is read before it is overwritten, because the list rewrites below match
        // against it.
        var oldName = capability.Name;
        foreach (var item in world.Designs.Where(item => item.RequiredCapability != ""))
            item.RequiredCapability = Rename(item.RequiredCapability, oldName, clean);
        foreach (var item in world.Locations.Where(item => item.CraftingCapabilities != ""))
            item.CraftingCapabilities = Rename(item.CraftingCapabilities, oldName, clean);
        foreach (var item in world.ItemDefinitions.Where(item => item.ToolCapabilities != ""))
            item.ToolCapabilities = Rename(item.ToolCapabilities, oldName, clean);
        capability.Name = clean;
        // The list rewrites and the new name are saved together in one SaveChanges.
        world.SaveChanges();
    }

    public void DeleteCapability(string name)
    {
        using var world = CreateContext();
        if (world.Designs.AsNoTracking().AsEnumerable()
                .Any(item => ContainsListEntry(item.RequiredCapability, name))
            || world.Locations.AsNoTracking().AsEnumerable()
                .Any(item => ContainsListEntry(item.CraftingCapabilities, name))
            || world.ItemDefinitions.AsNoTracking().AsEnumerable()
                .Any(item => ContainsListEntry(item.ToolCapabilities, name)))
            throw new InvalidOperationException("This capability is assigned to a Design, Location or Object. Remove those assignments first.");
        // Found case-insensitively. Single throws when no registered capability has this name.
        var capability = world.CapabilityDefinitions.Single(item => item.Name.ToLower() == name.ToLower());
        world.CapabilityDefinitions.Remove(capability);
        world.SaveChanges();
    }

    /// <summary>
    /// Looks up output object names and currency resource names in dictionaries built in advance.
    /// An unknown output shows as "Missing object", and the currency name is null when there is no
    /// currency Id or no matching resource. Designs are ordered by DisplayOrder and then by Name.
    /// </summary>
    public IReadOnlyList<AuthoringDesign> GetDesigns()
    { using var world=CreateContext(); var names=world.ItemDefinitions.AsNoTracking().ToDictionary(item=>item.Id,item=>item.Name); var currencies=world.ResourceDefinitions.AsNoTracking().ToDictionary(item=>item.Id,item=>item.Name); return world.Designs.AsNoTracking().OrderBy(item=>item.DisplayOrder).ThenBy(item=>item.Name).AsEnumerable().Select(item=>new AuthoringDesign(item.Id,item.Name,item.Aliases,item.Description,item.OutputItemDefinitionId,names.GetValueOrDefault(item.OutputItemDefinitionId)??"Missing object",item.OutputQuantity,item.ProductionSeconds,item.RequiredCapability,item.RequiredStationItemDefinitionId,item.StartsKnown,item.CraftText,item.DisplayOrder,item.CurrencyResourceDefinitionId,item.CurrencyResourceDefinitionId is int currencyId?currencies.GetValueOrDefault(currencyId):null,item.CurrencyCost)).ToList(); }
}
