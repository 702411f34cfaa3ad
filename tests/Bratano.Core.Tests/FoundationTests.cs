/*
 * Checks the data layer and the command parser. Migrating an empty world file must produce the
 * same tables, columns and indexes as creating the file straight from the EF model, and migrating
 * it a second time must leave the file byte-for-byte the same. Starting a new game on a migrated
 * save must place the player at the world's starting location and clear state left over from an
 * earlier game. The remaining tests run the parser corpus and a few sentence shapes.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Tests;

public class FoundationTests
{
    /// <summary>
    /// Turns a SQLite file into a sorted set with one line per column (name, type, not-null,
    /// default, primary key) and one per index, so two files can be compared with a single equality
    /// check; Pooling=False makes disposal release the file.
    /// </summary>
    private static SortedSet<string> ReadSchema(string path)
    {
        var schema = new SortedSet<string>();
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // In LIKE, each underscore matches any single character, so this excludes
            // __EFMigrationsHistory and any other name whose third and fourth characters are EF,
            // along with SQLite's own tables.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__EF%'";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }

        foreach (var table in tables)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info('{table}')";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                schema.Add($"{table}.{reader.GetString(0)} {reader.GetString(1)} notnull={reader.GetInt64(2)} default={(reader.IsDBNull(3) ? "" : reader.GetString(3))} pk={reader.GetInt64(4)}");
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name, tbl_name FROM sqlite_master WHERE type = 'index' AND name NOT LIKE 'sqlite_%'";
            using var reader = command.ExecuteReader();
            while (reader.Read()) schema.Add($"index {reader.GetString(0)} on {reader.GetString(1)}");
        }

        return schema;
    }

    [Fact]
    public void MigratingAnEmptyWorldFileCreatesTheModelsSchemaAndAgainChangesNothing()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var migratedPath = Path.Combine(folder, "migrated.db");
        var createdPath = Path.Combine(folder, "created.db");
        // One file gets the migration path and the other gets EnsureCreated straight from the
        // model; both are closed and their pools cleared before they are read.
        using (var world = new WorldDbContext(migratedPath)) WorldDatabaseSchema.Migrate(world);
        using (var world = new WorldDbContext(createdPath)) world.Database.EnsureCreated();
        SqliteConnection.ClearAllPools();

        var migrated = ReadSchema(migratedPath);
        Assert.Equal(ReadSchema(createdPath), migrated);
        using (var world = new WorldDbContext(migratedPath))
        {
            // Every entity type in the model must have at least one column line in the migrated
            // schema, so a table that the migrations never create fails this test.
            foreach (var entity in world.Model.GetEntityTypes())
                Assert.Contains(migrated, line => line.StartsWith(entity.GetTableName() + ".", StringComparison.Ordinal));
        }

        // Migrating the file again must not write anything, so its bytes have to match the earlier
        // copy exactly.
        var before = File.ReadAllBytes(migratedPath);
        using (var world = new WorldDbContext(migratedPath)) WorldDatabaseSchema.Migrate(world);
        SqliteConnection.ClearAllPools();
        Assert.Equal(before, File.ReadAllBytes(migratedPath));
    }

    [Fact]
    public void NewGameOnAMigratedSaveStandsThePlayerAtTheStartingLocation()
    {
        var worldPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "world.db");
        int startId;
        using (var world = new WorldDbContext(worldPath))
        {
            WorldDatabaseSchema.Migrate(world);
            // Hall is added first and is not the starting location, so the player must be placed
            // at Gate because of the flag, not because of insertion order.
            world.Locations.Add(new Location { Name = "Hall", Description = "A hall." });
            var start = new Location { Name = "Gate", Description = "A gate.", IsStartingLocation = true };
            world.Locations.Add(start);
            world.SaveChanges();
            startId = start.Id;
        }

        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var save = new SaveDbContext(connection);
        save.Database.Migrate();
        using (var world = new WorldDbContext(worldPath))
        {
            var player = SaveSeedData.StartNewGame(world, save);
            Assert.Equal(startId, player.CurrentLocationId);
        }

        // Both the returned player and the stored row must be at Gate.
        Assert.Equal(startId, save.PlayerStates.Single().CurrentLocationId);

        // A new game over a played one keeps none of its creature spells or found discoveries.
        save.MonsterSpellStates.Add(new MonsterSpellState { MonsterInstanceId = 1, MonsterSpellId = 1 });
        // These rows are added directly to the save; the second StartNewGame must delete them.
        save.LocationDiscoveryStates.Add(new LocationDiscoveryState { LocationDiscoveryId = 1 });
        save.SaveChanges();
        using (var world = new WorldDbContext(worldPath)) SaveSeedData.StartNewGame(world, save);
        Assert.Empty(save.MonsterSpellStates);
        Assert.Empty(save.LocationDiscoveryStates);
    }

    [Fact]
    public void ParserCorpusPasses()
    {
        var result = ParserRegressionCorpus.Run();
        // The corpus failures are joined into the assertion message so every failing case shows at
        // once.
        Assert.True(result.Failures.Count == 0, string.Join("\n", result.Failures));
    }

    [Fact]
    public void ALineOfTwoClausesGivesTwoInterpretations()
    {
        // A line with "and" splits into one interpretation per clause, kept in the order they were
        // typed.
        var line = CommandParser.InterpretLine("take the torch and go north");
        Assert.Collection(line.Interpretations,
            first => Assert.Equal(CommandType.Take, first.Command.Type),
            second => Assert.Equal(CommandType.Move, second.Command.Type));
    }

    [Fact]
    public void UsingAnItemOnADoorOrTakingFromADoorwayIsNoMove()
    {
        var use = CommandParser.Parse("use key on door");
        // The item after "on" becomes the Target and the door becomes the Noun of a Manipulate
        // command.
        Assert.Equal((CommandType.Manipulate, "door", "key"), (use.Type, use.Noun, use.Target));
        Assert.Equal(CommandType.Take, CommandParser.Parse("take coin from doorway").Type);
    }

    [Fact]
    public void SellingToAShopkeeperLeavesTheItemAsTheNoun()
    {
        var command = CommandParser.Parse("sell lantern to merchant");
        Assert.Equal((CommandType.Sell, "lantern"), (command.Type, command.Noun));
    }
}
