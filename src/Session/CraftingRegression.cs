/*
 * Builds a throwaway world file in a fresh temp folder and seeds it with one factory room, ore and
 * gold resources, a helm design and a pattern that teaches it. It then drives a GameSession
 * through reading, taking, forging and collecting. Each check adds one to the total and records a
 * message when its expectation fails, and any exception is caught as one more failure. The seeding
 * context is disposed before the authoring service and the session open the same file, and the
 * folder is deleted at the end whether or not the run succeeded.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Authoring;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public static class CraftingRegression
{
    /// <summary>
    /// Returns the number of checks that were reached and the failure messages; a thrown exception
    /// stops later checks from being counted in the total.
    /// </summary>
    public static CraftingRegressionResult Run()
    {
        var failures = new List<string>();
        int total = 0;
        // The GUID in "N" format gives each run its own folder, so repeated runs never share a
        // world or save file.
        var directory = Path.Combine(Path.GetTempPath(), $"bratano-crafting-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var worldPath = Path.Combine(directory, "Crafting Test.sudosworld");
        try
        {
            using (var db = new WorldDbContext(worldPath))
            {
                // The schema must exist before any set is queried or added to.
                WorldDatabaseSchema.Migrate(db);
                db.WorldMetadata.Add(new WorldMetadata
                {
                    Title = "Crafting Test",
                    WelcomeMessage = "Test crafting.",
                    BaseCarryingCapacity = 50
                });
                var room = new Location
                {
                    Name = "Test Factory",
                    Description = "A test factory.",
                    IsStartingLocation = true,
                    CraftingCapabilities = "Vehicle Manufacturing; Metal Shaping"
                };
                db.Locations.Add(room);
                // Reuses a Gold resource if the migrated database already holds one and otherwise
                // adds it; .Entity returns the tracked instance, so gold.Id is filled in by the
                // next SaveChanges.
                var gold = db.ResourceDefinitions.FirstOrDefault(item => item.Name == "Gold")
                    ?? db.ResourceDefinitions.Add(new ResourceDefinition
                    {
                        Name = "Gold",
                        SingularName = "Gold",
                        PluralName = "Gold",
                        Category = "Currency",
                        IsDefault = true
                    }).Entity;
                var copper = new ResourceDefinition
                {
                    Name = "Copper Ore",
                    SingularName = "piece of copper ore",
                    PluralName = "pieces of copper ore",
                    Category = "Material"
                };
                var tin = new ResourceDefinition
                {
                    Name = "Tin Ore",
                    SingularName = "piece of tin ore",
                    PluralName = "pieces of tin ore",
                    Category = "Material"
                };
                db.ResourceDefinitions.AddRange(copper, tin);
                // Saving here assigns the generated Ids of the room and resources, which the item
                // definitions and spawn points below reference; before the save those Ids are not
                // yet set.
                db.SaveChanges();

                // Each ore resource gets a matching object so it can be spawned and picked up; the
                // later checks expect taking these to raise the RESOURCES amounts rather than to
                // add inventory items.
                var copperObject = new ItemDefinition
                {
                    Name = "Copper Ore",
                    Aliases = "copper",
                    GoldValue = 1,
                    ResourceDefinitionId = copper.Id
                };
                var tinObject = new ItemDefinition
                {
                    Name = "Tin Ore",
                    Aliases = "tin",
                    GoldValue = 1,
                    ResourceDefinitionId = tin.Id
                };
                var goldObject = new ItemDefinition
                {
                    Name = "Gold",
                    GoldValue = 1,
                    ResourceDefinitionId = gold.Id
                };
                var helm = new ArmorDefinition
                {
                    Name = "Bronze Helm",
                    EquipmentSlot = "Head",
                    Protection = 2,
                    WeightUnits = 3
                };
                var pattern = new ItemDefinition
                {
                    Name = "Bronze Helm Pattern",
                    Aliases = "pattern",
                    ReadText = "The diagram explains how to shape a bronze helm.",
                    CanBePickedUp = false
                };
                db.ItemDefinitions.AddRange(copperObject, tinObject, goldObject, helm, pattern);
                // This save gives helm.Id a value for the design's output, and gives the object
                // Ids values for the spawn points.
                db.SaveChanges();

                // Each unit needs 10 copper, 5 tin, 2 gold and 1 second. Forging 2 therefore uses
                // all of the 20 copper, 10 tin and 4 gold spawned below, which is why the final
                // checks expect none of them to remain.
                var design = new Design
                {
                    Name = "Bronze Helm",
                    Aliases = "helm",
                    OutputItemDefinitionId = helm.Id,
                    ProductionSeconds = 1,
                    RequiredCapability = "Metal Shaping",
                    CurrencyResourceDefinitionId = gold.Id,
                    CurrencyCost = 2
                };
                db.Designs.Add(design);
                // The design Id is only known after this save, so the pattern link and the
                // components are set afterwards; the change to the tracked pattern is written by
                // the final save.
                db.SaveChanges();
                pattern.TeachesDesignId = design.Id;
                db.DesignComponents.AddRange(
                    new DesignComponent { DesignId = design.Id, ResourceDefinitionId = copper.Id, Quantity = 10 },
                    new DesignComponent { DesignId = design.Id, ResourceDefinitionId = tin.Id, Quantity = 5 });
                // The spawn quantities match the needs of exactly two units.
                db.SpawnPoints.AddRange(
                    new SpawnPoint { ItemDefinitionId = copperObject.Id, LocationId = room.Id, Quantity = 20 },
                    new SpawnPoint { ItemDefinitionId = tinObject.Id, LocationId = room.Id, Quantity = 10 },
                    new SpawnPoint { ItemDefinitionId = goldObject.Id, LocationId = room.Id, Quantity = 4 },
                    new SpawnPoint { ItemDefinitionId = pattern.Id, LocationId = room.Id });
                db.SaveChanges();
            }

            // Opened after the seeding context is disposed; the two checks read the design library
            // and the object list back from the saved file.
            var authoring = new WorldAuthoringService(worldPath);
            total++;
            if (authoring.GetDesigns().Count != 1) failures.Add("The World Builder design library did not load the authored design.");
            total++;
            if (authoring.GetObjects().Count(item => item.Kind == "Resource") != 2) failures.Add("Resource Objects were not exposed as the Resource object type.");

            var output = new List<string>();
            // Output lines are collected so later checks can search the text and a failure message
            // can include the transcript. The save file sits in the temp folder so the final
            // delete removes it, and `using var` disposes the session when the try block ends,
            // before the finally runs.
            using var session = new GameSession(output.Add, worldPath, savePath: Path.Combine(directory, "save.db"));
            session.StartNewGame();
            session.ProcessCommandLine("read pattern");
            total++;
            // Passes if any output line contains the phrase, compared case-insensitively.
            if (!output.Any(line => line.Contains("learn the Bronze Helm", StringComparison.OrdinalIgnoreCase)))
                failures.Add("Reading a linked pattern did not teach its design.");
            session.ProcessCommandLine("take copper ore");
            session.ProcessCommandLine("take tin ore");
            session.ProcessCommandLine("take gold");
            total++;
            if (!session.GetViewState().Resources.Any(resource => resource.Name == "Copper Ore" && resource.Amount == 20))
                failures.Add("Taking the Copper Ore Resource Object did not add it to RESOURCES.");
            total++;
            if (!session.GetViewState().Resources.Any(resource => resource.Name == "Tin Ore" && resource.Amount == 10))
                failures.Add("Taking the Tin Ore Resource Object did not add it to RESOURCES.");
            // Asks for two units at once; with ProductionSeconds 1 and units made one after
            // another, the order needs about 2 seconds.
            session.ProcessCommandLine("forge 2 helm");
            var state = session.GetViewState();
            total++;
            if (!state.ProductionOrders.Any(item => item.Status == "In progress"))
                failures.Add("Crafting did not start a timed production order.");
            // 2100 ms covers two 1-second units plus a 100 ms margin, so the readiness check
            // depends on real wall-clock time.
            Thread.Sleep(2100);
            state = session.GetViewState();
            total++;
            if (!state.ProductionOrders.Any(item => item.Status == "Ready"))
                failures.Add("Production did not become ready after real elapsed time.");
            session.CollectProduction();
            state = session.GetViewState();
            total++;
            // Expects the two finished helms to be listed as one stacked inventory line in the "2
            // × Bronze Helm" form.
            if (!state.Inventory.Contains("2 × Bronze Helm"))
                failures.Add($"A two-unit sequential order did not create two armour items. Output: {string.Join(" | ", output)}");
            total++;
            // Passes only when no ore entry is left at all; an entry with either name fails this
            // check whatever its amount.
            if (state.Resources.Any(resource => resource.Name is "Copper Ore" or "Tin Ore"))
                failures.Add("Crafting did not consume its resource ingredients.");
            total++;
            if (state.Resources.Any(resource => resource.Name == "Gold"))
                failures.Add("Crafting did not charge its separate Currency cost.");
        }
        catch (Exception exception)
        {
            // The full exception text, including the stack trace, is kept as a failure, so
            // IsSuccess becomes false.
            failures.Add(exception.ToString());
        }
        finally
        {
            // Deletes the folder recursively; any error here is ignored so the result is still
            // returned.
            try { Directory.Delete(directory, true); } catch { }
        }
        return new CraftingRegressionResult(total, failures);
    }
}

public sealed record CraftingRegressionResult(int Total, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Total minus the failure count; an exception counts as a failure without adding to Total.
    /// </summary>
    public int Passed => Total - Failures.Count;
    public bool IsSuccess => Failures.Count == 0;
}
