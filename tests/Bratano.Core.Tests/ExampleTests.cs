/*
 * Builds the example adventure through its own Program inside a temporary folder that is made the
 * working directory, checks that the authoring service finds no validation errors, and then plays
 * a scripted series of commands through the console entry point. The working directory and all
 * files the run leaves behind are restored or deleted in the finally block before any assertion
 * runs.
 */
using Bratano.Core.Authoring;
using Microsoft.Data.Sqlite;

namespace Bratano.Core.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as any other test,
/// because both SetCurrentDirectory and the console swap in PlayStart affect the whole process.
/// </summary>
[CollectionDefinition(nameof(ExampleTests), DisableParallelization = true)]
public sealed class ExampleTestsCollection;

/// <summary>Runs apart from the other tests: the library folder follows the working directory.</summary>
[Collection(nameof(ExampleTests))]
public sealed class ExampleTests
{
    /// <summary>
    /// The example adventure, built through the authoring services, played from the start as a
    /// user would type it.
    /// </summary>
    [Fact]
    public void TheExampleAdventurePlaysFromTheStart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var workingDirectory = Directory.GetCurrentDirectory();
        // The path is declared before the try so the finally block can delete whatever was
        // created.
        var world = "";
        (int Code, string Text) played;
        try
        {
            Directory.SetCurrentDirectory(folder);
            world = ExampleAdventure.Program.CreateExampleAdventure();
            Assert.Empty(new WorldAuthoringService(world).ValidateWorld());
            played = SessionTests.PlayStart(world, "look", "take key", "take silver", "north",
                "unlock door with key", "open door", "north", "attack rat", "attack rat", "attack rat",
                "attack rat", "south", "talk to cook", "ask about cellar", "buy lantern", "bye", "inventory", "quit");
        }
        finally
        {
            Directory.SetCurrentDirectory(workingDirectory);
            SqliteConnection.ClearAllPools();
            // Pools are cleared first so the SQLite file and its -wal and -shm companion files are
            // no longer held open and can be deleted.
            foreach (var file in new[] { world, world + "-wal", world + "-shm" }.Where(File.Exists)) File.Delete(file);
            Directory.Delete(folder, true);
        }

        var text = played.Text;
        Assert.Equal(0, played.Code);
        Assert.StartsWith("Welcome to the example adventure.", text);
        Assert.Contains("You collect 10 Silver.", text);
        Assert.Contains("The door to the north is locked.", text);
        Assert.Contains("You unlock the door.", text);
        Assert.Contains("You open the door.", text);
        Assert.Contains("A damp cellar full of barrels.", text);
        Assert.Contains("The Rat collapses and does not rise again.", text);
        Assert.Contains("[Cook] > A rat lives down there. Take a lantern.", text);
        Assert.Contains("You pay 4 Silver. Cook hands you the Lantern.", text);
        // Searching only after the last inventory heading means the Lantern must appear in the
        // final listing, not just somewhere earlier in the output.
        Assert.Contains("  Lantern", text[text.LastIndexOf("You are carrying:", StringComparison.Ordinal)..]);
    }
}
