/*
 * Tests for moving content between worlds as files, each built from worlds made under a
 * per-instance temporary root. Creature packages are exported, inspected into a fresh world, and
 * refused once an asset's bytes change. Adventure packages are imported into the adventure library
 * and played from their starting location. Area templates are saved from one world and imported
 * into another, where the exits and discovery flags must still work in play. Dispose clears
 * SQLite's connection pools before deleting the root, because pooled connections can keep the
 * world files open. AdventureWorkspaceTests runs in its own collection and cleans up its copies
 * itself.
 */
using System.IO.Compression;
using Bratano.Core.Authoring;
using Bratano.Core.Data;
using Bratano.Core.Session;
using Bratano.Core.Models;
using Microsoft.Data.Sqlite;

namespace Bratano.Core.Tests;

public class PackageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root; the "N" format
    /// makes the Guid 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"Bratano-PackageTests-{Guid.NewGuid():N}");

    public PackageTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // The recursive delete runs only after the pools are cleared, since files still open would
        // make it fail.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Unlike the authoring tests' helper, this gives an empty migrated world with no locations or
    /// resources; the name only has to be unique within the root.
    /// </summary>
    private string NewWorld(string name)
    {
        var path = Path.Combine(_root, name + ".sudosworld");
        using var world = new WorldDbContext(path);
        WorldDatabaseSchema.Migrate(world);
        return path;
    }

    [Fact]
    public void CreaturePackageRegressionPasses()
    {
        Assert.Empty(CreaturePackageRegression.Run().Failures);
    }

    [Fact]
    public void CreaturePackageWithAChangedAssetIsRefused()
    {
        var source = NewWorld("creatures");
        int id;
        using (var world = new WorldDbContext(source))
        {
            var creature = new MonsterDefinition { DefinitionKey = "bat", Name = "Cave Bat", EncounterPortraitPath = "bat.png" };
            world.MonsterDefinitions.Add(creature);
            world.SaveChanges();
            // The id is assigned by the database and can only be read after SaveChanges.
            id = creature.Id;
        }
        var portraits = AdventureAssetPaths.GetStorageRoot(source, AdventureAssetKind.CreaturePortrait);
        Directory.CreateDirectory(portraits);
        // The portrait goes under the world's creature-portrait storage root under the file name
        // the creature refers to, so the export has one asset to carry.
        File.WriteAllBytes(Path.Combine(portraits, "bat.png"), [1, 2, 3]);
        var service = new CreaturePackageService();
        var export = service.Export(source, [id], Path.Combine(_root, "bats"));
        // Inspecting into a fresh world succeeds before any tampering, so the later refusal comes
        // from the change alone.
        Assert.Equal("Cave Bat", service.Inspect(NewWorld("check"), export.PackagePath).Creatures.Single().Name);

        using (var archive = ZipFile.Open(export.PackagePath, ZipArchiveMode.Update))
        {
            // The package holds exactly one entry under "assets/", the bat portrait.
            var entry = archive.Entries.Single(item => item.FullName.StartsWith("assets/"));
            var name = entry.FullName;
            entry.Delete();
            // The entry is recreated under the same name with the bytes reversed, so only its
            // content differs, and the inspection fails on the checksum.
            using var output = archive.CreateEntry(name).Open();
            output.Write([3, 2, 1]);
        }
        var refused = Assert.Throws<InvalidDataException>(() => service.Inspect(NewWorld("other"), export.PackagePath));
        Assert.Contains("checksum", refused.Message);
    }


    [Fact]
    public void PlayerAdventurePackageRegressionPasses()
    {
        Assert.Empty(PlayerAdventurePackageRegression.Run().Failures);
    }

    [Fact]
    public void AdventurePackageExportedFromOneWorldIsImportedIntoTheLibraryAndPlaysFromTheStart()
    {
        var source = NewWorld("source");
        // A unique title keeps this import apart from anything else in the shared adventure
        // library, which lies outside the temporary root.
        var title = $"Package Cave {Guid.NewGuid():N}";
        using (var world = new WorldDbContext(source))
        {
            world.WorldMetadata.Add(new WorldMetadata { Title = title, Description = "A cave to carry." });
            var mouth = new Location { Name = "Cave Mouth", Description = "Daylight behind you.", IsStartingLocation = true, ImagePath = "mouth.png" };
            var hall = new Location { Name = "Echo Hall", Description = "Your voice comes back." };
            world.Locations.AddRange(mouth, hall);
            // Saved before the exit is added, so both location ids exist when the exit refers to
            // them.
            world.SaveChanges();
            world.Exits.Add(new Exit { FromLocationId = mouth.Id, ToLocationId = hall.Id, Direction = "north" });
            world.SaveChanges();
        }
        var images = AdventureAssetPaths.GetStorageRoot(source, AdventureAssetKind.Location);
        Directory.CreateDirectory(images);
        File.WriteAllBytes(Path.Combine(images, "mouth.png"), [7, 7, 7]);

        var packages = new AdventurePackageService();
        var export = packages.Export(source, Path.Combine(_root, "cave"));
        AdventurePackageImportResult? import = null;
        try
        {
            import = packages.Import(export.PackagePath);
            // The import keeps the title, marks the adventure as delete-protected, and reports the
            // single location image as its one asset.
            Assert.Equal((title, true, 1), (import.Adventure.Title, import.Adventure.DeleteProtected, import.AssetCount));
            // Path.GetFullPath normalises the library's path so it compares equal to the imported
            // path.
            Assert.Contains(new AdventureWorkspaceService().GetAdventures(), adventure => Path.GetFullPath(adventure.Path) == import.Adventure.Path);
            Assert.Equal([7, 7, 7], File.ReadAllBytes(AdventureAssetPaths.Resolve(import.Adventure.Path, AdventureAssetKind.Location, "mouth.png")));

            // The save file goes under the temporary root, and the callback ignores its argument.
            var game = new GameSession(_ => { }, import.Adventure.Path, savePath: Path.Combine(_root, "cave.save.db"));
            game.StartNewGame();
            Assert.Equal("Cave Mouth", game.GetViewState().LocationName);
            game.ProcessCommandLine("north");
            Assert.Equal("Echo Hall", game.GetViewState().LocationName);
        }
        finally
        {
            // The pools are cleared first, so the imported file and its ".assets" folder, stored
            // in the library outside the root, can be deleted.
            SqliteConnection.ClearAllPools();
            if (import is not null)
            {
                File.Delete(import.Adventure.Path);
                Directory.Delete(Path.ChangeExtension(import.Adventure.Path, ".assets"), recursive: true);
            }
        }
    }

    [Fact]
    public void AreaTemplateSavedFromOneWorldBringsItsLocationsAndExitsIntoAnother()
    {
        var source = NewWorld("source");
        var destination = NewWorld("destination");
        int areaId;
        using (var world = new WorldDbContext(source))
        {
            var area = new Area { Name = "Cellar", Description = "Damp stone." };
            world.Areas.Add(area);
            world.SaveChanges();
            areaId = area.Id;
            var stairs = new Location { Name = "Stairs", Description = "Steps down.", AreaId = area.Id };
            var vault = new Location { Name = "Vault", Description = "A low vault.", AreaId = area.Id };
            // The yard has no area, so it stays out of the template along with the "up" exit that
            // leads to it.
            var yard = new Location { Name = "Yard", Description = "Outside the cellar." };
            world.Locations.AddRange(stairs, vault, yard);
            world.SaveChanges();
            world.Exits.AddRange(
                new Exit { FromLocationId = stairs.Id, ToLocationId = vault.Id, Direction = "north", DiscoveryFlag = "vault_seen" },
                new Exit { FromLocationId = vault.Id, ToLocationId = stairs.Id, Direction = "south" },
                new Exit { FromLocationId = stairs.Id, ToLocationId = yard.Id, Direction = "up" });
            var guard = new NpcDefinition { Name = "Guard" };
            world.NpcDefinitions.Add(guard);
            world.SaveChanges();
            world.NpcSpawnPoints.Add(new NpcSpawnPoint { NpcDefinitionId = guard.Id, LocationId = stairs.Id });
            world.NpcDialogueTopics.Add(new NpcDialogueTopic { NpcDefinitionId = guard.Id, Keyword = "vault", ResponseText = "Go north.", SetsFlag = "vault_seen" });
            world.SaveChanges();
        }

        var templates = new AreaTemplateService(Path.Combine(_root, "templates"));
        var template = templates.SaveTemplate(source, areaId);
        // The returned id is used as the imported area's id.
        int importedRoot = templates.ImportTemplate(template.Path, destination, null, 40, 40);

        using var imported = new WorldDbContext(destination);
        var locations = imported.Locations.Where(location => location.AreaId == importedRoot).ToDictionary(location => location.Name);
        // Sorting the keys makes the check independent of the dictionary's order.
        Assert.Equal(["Stairs", "Vault"], locations.Keys.Order());
        Assert.Equal("Cellar", imported.Areas.Single(area => area.Id == importedRoot).Name);
        // The exit to the yard leaves the template and stays behind; the discovery flag is namespaced.
        var exits = imported.Exits.ToList();
        // Only north and south come across; the exit "up" to the yard is dropped.
        Assert.Equal(2, exits.Count);
        var north = exits.Single(exit => exit.Direction == "north");
        Assert.Equal((locations["Stairs"].Id, locations["Vault"].Id), (north.FromLocationId, north.ToLocationId));
        // With an imported area id of 7, for example, the flag becomes "area_7_vault_seen".
        Assert.Equal($"area_{importedRoot}_vault_seen", north.DiscoveryFlag);

        // The guard's dialogue sets the flag under the same prefix, so it reveals the exit.
        locations["Stairs"].IsStartingLocation = true;
        // The destination has no starting location of its own, so one is set before the game
        // starts.
        imported.SaveChanges();
        var game = new GameSession(_ => { }, destination, savePath: Path.Combine(_root, "cellar.save.db"));
        game.StartNewGame();
        game.ProcessCommandLine("ask guard about vault");
        game.ProcessCommandLine("north");
        // Reaching the Vault shows that the guard's answer set the prefixed flag the north exit
        // waits for.
        Assert.Equal("Vault", game.GetViewState().LocationName);
    }
}

/// <summary>
/// Runs apart from the other tests: the regression compares a new world file's bytes, and another
/// test's SqliteConnection.ClearAllPools() would fold that file's write-ahead log in meanwhile.
/// </summary>
[Collection(nameof(ExampleTests))]
public sealed class AdventureWorkspaceTests
{
    [Fact]
    public void AdventureWorkspaceRegressionPasses() => Assert.Empty(AdventureWorkspaceRegression.Run().Failures);

    /// <summary>
    /// A world just edited through the authoring service is duplicated with its edits; a deleted
    /// area template leaves no file of its name behind.
    /// </summary>
    [Fact]
    public void ADuplicateOfAWorldJustEditedHoldsTheEditsAndADeletedTemplateLeavesNoFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var world = Path.Combine(folder, "edited.sudosworld");
        // The context is disposed as soon as the schema is migrated, leaving the service as the
        // only writer.
        using (var context = new WorldDbContext(world)) WorldDatabaseSchema.Migrate(context);
        var authoring = new WorldAuthoringService(world);
        var areaId = authoring.AddArea(null, 0, 0);
        authoring.AddLocation(0, 0, areaId);
        // The duplicate is made straight after the edits, with a unique name.
        var copy = new AdventureWorkspaceService().DuplicateAdventure(world, $"Copy {Guid.NewGuid():N}");
        try
        {
            // The copy's only location is the one just added, under the default name "New
            // Location", so the unsaved-looking edit reached it.
            Assert.Equal(["New Location"], new WorldAuthoringService(copy.Path).GetLocations().Select(location => location.Name));
            var templates = new AreaTemplateService(Path.Combine(folder, "templates"));
            var template = templates.SaveTemplate(world, areaId);
            templates.DeleteTemplate(template.Path);
            // The pattern matches the template file and any file whose name begins with it, so
            // leftover sidecar files would also fail the test.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(template.Path)!, Path.GetFileName(template.Path) + "*"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            // The copy and its SQLite "-wal" and "-shm" files are deleted one by one, and only
            // those that exist, before the folder goes.
            foreach (var file in new[] { copy.Path, copy.Path + "-wal", copy.Path + "-shm" }.Where(File.Exists)) File.Delete(file);
            Directory.Delete(folder, true);
        }
    }
}
