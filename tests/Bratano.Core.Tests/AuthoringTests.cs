/*
 * Tests for the world authoring service, each on its own temporary world file, plus two regression
 * runs that must report no failures. NewWorld builds every test's starting point: a migrated file
 * with location 1 as the start and resource 1 as the default, then whatever the seed callback
 * adds. The tests mix service calls with edits made through a separate WorldDbContext on the same
 * file, to create states the service would not produce. They then check what the service
 * validates, stores, trims, generates or deletes.
 */
using Bratano.Core.Authoring;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Microsoft.Data.Sqlite;

namespace Bratano.Core.Tests;

public class AuthoringTests
{
    /// <summary>A migrated world file holding one starting location, one default resource and what <paramref name="seed"/> adds.</summary>
    private static string NewWorld(Action<WorldDbContext>? seed = null)
    {
        // A fresh temporary subdirectory per call keeps each test's world file, and anything
        // stored beside it, apart from every other test.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.sudosworld");
        // Disposed when the method returns, so the returned path is not held open by this context.
        using var world = new WorldDbContext(path);
        WorldDatabaseSchema.Migrate(world);
        world.Locations.Add(new Location { Id = 1, Name = "Gate", Description = "A gate.", IsStartingLocation = true });
        world.ResourceDefinitions.Add(new ResourceDefinition { Id = 1, Name = "Gold", IsDefault = true });
        // Commits location 1 and resource 1 before the seed runs, so seeded rows can refer to
        // them.
        world.SaveChanges();
        seed?.Invoke(world);
        // Commits whatever the seed added, so a seed callback never needs to save for itself.
        world.SaveChanges();
        return path;
    }

    /// <summary>
    /// The regression run returns its failures, and an empty result counts as a pass.
    /// </summary>
    [Fact]
    public void GeneratorAuthoringRegressionPasses() => Assert.Empty(GeneratorAuthoringRegression.Run());

    [Fact]
    public void StoryAuthoringRegressionPasses() => Assert.Empty(StoryAuthoringRegression.Run());

    [Fact]
    public void ValidateWorldAcceptsAProperWorldAndReportsItsFaults()
    {
        var path = NewWorld();
        var authoring = new WorldAuthoringService(path);
        // A world with exactly one starting location and nothing else is reported with no problems
        // at all.
        Assert.Empty(authoring.ValidateWorld());

        var hall = authoring.AddLocation(0, 0);
        authoring.AddExit(1, hall, "north", true);
        var north = authoring.GetExits().Single(exit => exit.Direction == "north").Id;
        // Conceals the new north exit behind the "gate_seen" flag while no feature reveals it yet,
        // which produces the third problem checked below.
        authoring.SaveExitDetails(north, null, "", "", false, "", "", true, "gate_seen", false);
        // A separate context on the same file makes edits the service would refuse: it leaves no
        // starting location and adds shop offers pointing at resource 42, which does not exist,
        // and at a null resource.
        using (var world = new WorldDbContext(path))
        {
            world.Locations.Single(location => location.Id == 1).IsStartingLocation = false;
            world.ShopOffers.Add(new ShopOffer { NpcDefinitionId = 99, ItemDefinitionId = 99, ResourceDefinitionId = 42, Stock = 1 });
            world.ShopOffers.Add(new ShopOffer { NpcDefinitionId = 99, ItemDefinitionId = 98, ResourceDefinitionId = null, Stock = 1 });
            world.SaveChanges();
        }
        var problems = authoring.ValidateWorld();
        Assert.Contains("Choose exactly one starting location.", problems);
        // Only one missing-resource problem is expected, so the offer with a null resource must
        // not be reported as missing one.
        Assert.Single(problems, problem => problem.EndsWith("uses a missing resource."));
        Assert.Contains("The concealed north exit from Gate has no clue that reveals it.", problems);

        var clue = authoring.AddFeature(1);
        // Sets RevealsExitId on the new feature with a `with` copy of the listed feature, which
        // clears the concealed-exit problem.
        authoring.SaveFeature(authoring.GetFeatures(1).Single(feature => feature.Id == clue) with { RevealsExitId = north });
        Assert.DoesNotContain(authoring.ValidateWorld(), problem => problem.StartsWith("The concealed"));

        using (var world = new WorldDbContext(path))
        {
            // Marking every location as a start is rejected with the same message as having none.
            foreach (var location in world.Locations) location.IsStartingLocation = true;
            world.SaveChanges();
        }
        Assert.Contains("Choose exactly one starting location.", authoring.ValidateWorld());
    }

    [Fact]
    public void ColourSchemesAreSavedAndReadBack()
    {
        var authoring = new WorldAuthoringService(NewWorld());
        var dusk = new ColourScheme(" Dusk ", "#101020", "#E0E0FF", "#FF8040");
        // The active name is given in lower case, the new scheme's name has padding, and a copy of
        // the built-in classic scheme is passed under a lower-case name.
        authoring.SaveColourSchemes("dusk", [dusk, ColourScheme.BratanoClassic with { Name = "bratano classic" }]);

        var saved = authoring.GetColourSchemes();
        Assert.Equal("dusk", saved.ActiveName);
        // The padded name is stored trimmed as "Dusk", and the renamed classic copy is not among
        // the saved schemes.
        Assert.Equal([dusk with { Name = "Dusk" }], saved.Schemes);
        // The active scheme resolves to "Dusk" even though the active name is "dusk".
        Assert.Equal(dusk with { Name = "Dusk" }, authoring.GetActiveColourScheme());
    }

    [Fact]
    public void ExitConcealmentTakesGivenKeptOrGeneratedFlagsAndOptionallyTheReturn()
    {
        var authoring = new WorldAuthoringService(NewWorld());
        var hall = authoring.AddLocation(0, 0);
        authoring.AddExit(1, hall, "north", true);
        var forward = authoring.GetExits().Single(exit => exit.FromLocationId == 1).Id;
        var back = authoring.GetExits().Single(exit => exit.FromLocationId == hall).Id;
        // Reads an exit's flag afresh from the service after each change.
        string? Flag(int id) => authoring.GetExits().Single(exit => exit.Id == id).DiscoveryFlag;
        // Always edits the forward exit; `both` decides whether the return exit gets the same
        // flag.
        void Conceal(bool concealed, string? flag, bool both, string route = "")
            => authoring.SaveExitDetails(forward, null, route, "", false, "", "", concealed, flag, both);

        Conceal(true, " voyage ", false);
        // The flag " voyage " is trimmed, and the return exit stays unflagged.
        Assert.Equal(("voyage", null), (Flag(forward), Flag(back)));
        Conceal(true, "shared", true);
        Assert.Equal(("shared", "shared"), (Flag(forward), Flag(back)));
        Conceal(false, null, false);
        // Revealing the forward exit without `both` clears only its own flag and leaves "shared"
        // on the return exit.
        Assert.Equal((null, "shared"), (Flag(forward), Flag(back)));
        Conceal(true, "", false);
        Conceal(true, null, false, " gangway ");
        // After an empty flag and then a null flag, the forward exit carries the generated
        // exit-discovered-<id> flag.
        Assert.Equal($"exit-discovered-{forward}", Flag(forward));
        Assert.Equal("gangway", authoring.GetExits().Single(exit => exit.Id == forward).RouteName);
    }

    [Fact]
    public void DeletingCreaturesRemovesAPortraitOnlyWhenTheLastUserGoes()
    {
        var path = NewWorld(world => world.MonsterDefinitions.AddRange(
            new MonsterDefinition { Id = 1, Name = "Wolf", EncounterPortraitPath = "shared.png" },
            new MonsterDefinition { Id = 2, Name = "Bear", EncounterPortraitPath = "shared.png" }));
        var portrait = AdventureAssetPaths.Resolve(path, AdventureAssetKind.CreaturePortrait, "shared.png");
        Directory.CreateDirectory(Path.GetDirectoryName(portrait)!);
        File.WriteAllText(portrait, "png");
        var authoring = new WorldAuthoringService(path);

        // The Wolf and the Bear share "shared.png". Deleting the Wolf leaves the Bear still using
        // it, so no file is removed; deleting the Bear removes the last user and the file with it.
        Assert.Equal(0, authoring.DeleteMonster(1).PortraitFilesDeleted);
        Assert.True(File.Exists(portrait));
        Assert.Equal(1, authoring.DeleteMonster(2).PortraitFilesDeleted);
        Assert.False(File.Exists(portrait));
    }

    [Fact]
    public void ConsolidationMergesOnlyPlacementsWithTheSameSettings()
    {
        var path = NewWorld(world =>
        {
            world.ItemDefinitions.Add(new ItemDefinition { Id = 1, Name = "Coin" });
            world.SpawnPoints.AddRange(
                new SpawnPoint { Id = 1, LocationId = 1, ItemDefinitionId = 1, Quantity = 2 },
                new SpawnPoint { Id = 2, LocationId = 1, ItemDefinitionId = 1, Quantity = 3 },
                new SpawnPoint { Id = 3, LocationId = 1, ItemDefinitionId = 1, StartsBroken = true },
                new SpawnPoint { Id = 4, LocationId = 1, ItemDefinitionId = 1, StartsHidden = true },
                new SpawnPoint { Id = 5, LocationId = 1, ItemDefinitionId = 1, StartsHidden = true });
        });
        var authoring = new WorldAuthoringService(path);

        // Returns 2 and folds placement 1 into placement 2, which has the same item and flags, so
        // the quantity becomes 2 + 3 = 5. The broken placement 3 differs and stays; placements 4
        // and 5 are left apart as well.
        Assert.Equal(2, authoring.ConsolidateEquivalentPlacements(1, 2));
        var placements = authoring.GetPlacements(1);
        Assert.Equal([2, 3, 4, 5], placements.Select(placement => placement.Id));
        Assert.Equal(5, placements.Single(placement => placement.Id == 2).Quantity);
        // Closes pooled SQLite connections, so the world file is not left open once the test ends.
        SqliteConnection.ClearAllPools();
    }
}
