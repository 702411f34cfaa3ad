/*
 * Builds a throwaway world database, seeds it with two locations, an item, a container, two
 * placements, a monster and two monster spawn points, then drives WorldAuthoringService through
 * pressure-plate and encounter-generator edits. Positive checks read back through the service, or
 * through a fresh WorldDbContext on the same file, so they see what was persisted. Edits that must
 * be refused go through Expect, which records a failure when no InvalidOperationException is
 * thrown. Any other exception ends the run with one failure message, and the finally block removes
 * the database and its sidecar files.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public static class GeneratorAuthoringRegression
{
    /// <summary>
    /// Returns the failure messages; an empty list means every check passed.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var failures = new List<string>();
        // A fresh GUID in "N" format (32 hex digits, no hyphens) keeps repeated or parallel runs
        // from sharing a database file.
        var path = Path.Combine(Path.GetTempPath(), $"bratano-generator-authoring-{Guid.NewGuid():N}.sudosworld");
        try
        {
            // The seed rows are saved and this context is disposed before the service opens its
            // own connection to the file.
            using (var world = new WorldDbContext(path))
            {
                WorldDatabaseSchema.Migrate(world);
                world.Locations.AddRange(new Location { Id = 1, Name = "Ready", IsStartingLocation = true }, new Location { Id = 2, Name = "Arena" });
                world.ItemDefinitions.Add(new ItemDefinition { Id = 1, Name = "Gong" });
                world.ContainerDefinitions.Add(new ContainerDefinition { Id = 2, Name = "Plate" });
                // Placement 2 uses id 2, the id given to the Plate container, so it is the
                // placement that later receives the pressure settings.
                world.SpawnPoints.AddRange(new SpawnPoint { Id = 1, LocationId = 1, ItemDefinitionId = 1 }, new SpawnPoint { Id = 2, LocationId = 1, ItemDefinitionId = 2 });
                world.MonsterDefinitions.Add(new MonsterDefinition { Id = 1, Name = "Guard" });
                // Both Guard spawn points sit in the Arena (location 2), which is the generator's
                // destination; the round-trip check below expects both to be flagged as generated
                // after the save.
                world.MonsterSpawnPoints.AddRange(new MonsterSpawnPoint { Id = 1, LocationId = 2, MonsterDefinitionId = 1 }, new MonsterSpawnPoint { Id = 2, LocationId = 2, MonsterDefinitionId = 1 });
                world.SaveChanges();
            }
            var service = new WorldAuthoringService(path);
            var platePlacement = service.GetPlacements(1).Single(x => x.Id == 2);
            service.SavePlacement(platePlacement with
            {
                MinimumTriggerWeight = 3,
                TooLightText = "Too light.",
                TriggerSatisfiedText = "Released gate.",
                TriggerReleasedText = "Gate closed."
            });
            var saved = service.GetPlacements(1).Single(x => x.Id == 2);
            if (saved.MinimumTriggerWeight != 3 || saved.TooLightText != "Too light." ||
                saved.TriggerSatisfiedText != "Released gate." || saved.TriggerReleasedText != "Gate closed.")
                failures.Add("Pressure settings did not round-trip.");
            // A minimum trigger weight of 0 must be refused.
            Expect(() => service.SavePlacement(saved with { MinimumTriggerWeight = 0 }), "Zero pressure weight", failures);

            // The weights 75 and 25 and the second candidate's maximum group size of 3 are the
            // values the round-trip check compares.
            var draft = new AuthoringGenerator(0, 1, 1, 2, "Test", "{count} {creature}", "Still active",
                [new(1, "Guard", 1, 2, 75), new(2, "Guard", 2, 3, 25)]);
            var generatorId = service.SaveEncounterGenerator(draft);
            var generator = service.GetEncounterGenerators().Single();
            using (var reopened = new WorldDbContext(path))
            {
                if (generator.Candidates.Count != 2 || generator.Candidates[0].Weight != 75 ||
                    generator.Candidates[1].MaximumGroupSize != 3 || reopened.MonsterSpawnPoints.Any(x => !x.IsGeneratedEncounter))
                    failures.Add("Generator round-trip or generated spawning failed.");
            }

            // Each refused edit below must leave storage untouched, which is confirmed afterwards
            // by checking that the pool still holds two candidates.
            Expect(() => service.SaveEncounterGenerator(generator with { Candidates = [] }), "Empty pool", failures);
            // Setting the maximum group size to 0 while the minimum stays at 1 gives a reversed
            // range.
            Expect(() => service.SaveEncounterGenerator(generator with { Candidates = [generator.Candidates[0] with { MaximumGroupSize = 0 }] }), "Reversed group range", failures);
            // Location 1 holds no monster spawn points, so the candidates no longer belong to the
            // destination.
            Expect(() => service.SaveEncounterGenerator(generator with { TargetLocationId = 1 }), "Wrong destination candidate", failures);
            Expect(() => service.SaveEncounterGenerator(draft), "Duplicate trigger", failures);
            // Location 2 is the generator's destination and placement 1 is its trigger, so both
            // deletions must be refused while the generator exists.
            Expect(() => service.DeleteLocation(2), "Deleting generator destination", failures);
            Expect(() => service.DeletePlacement(1), "Deleting generator trigger", failures);
            if (service.GetEncounterGenerators().Single().Candidates.Count != 2) failures.Add("A rejected edit changed the saved pool.");

            // Dropping the second candidate should clear the generated flag on spawn point 2, so
            // that it spawns normally again.
            service.SaveEncounterGenerator(generator with { Candidates = [generator.Candidates[0]] });
            using (var reopened = new WorldDbContext(path))
                if (reopened.MonsterSpawnPoints.Single(x => x.Id == 2).IsGeneratedEncounter)
                    failures.Add("Removing a candidate did not restore ordinary spawning.");
            // Deletion must remove the generator row, its candidate rows and every generated flag.
            service.DeleteEncounterGenerator(generatorId);
            using (var reopened = new WorldDbContext(path))
                if (reopened.EncounterGenerators.Any() || reopened.EncounterGeneratorCandidates.Any() || reopened.MonsterSpawnPoints.Any(x => x.IsGeneratedEncounter))
                    failures.Add("Generator deletion left ownership or generated flags behind.");
        }
        catch (Exception exception) { failures.Add($"Generator authoring regression: {exception.Message}"); }
        finally
        {
            // Pooled SQLite connections can keep the file open, which would make the deletes below
            // fail.
            SqliteConnection.ClearAllPools();
            // The "-wal" and "-shm" files are SQLite's write-ahead-log sidecars, and they must be
            // removed along with the main file.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(path + suffix)) File.Delete(path + suffix);
        }
        return failures;
    }

    /// <summary>
    /// Swallows only InvalidOperationException; any other exception propagates to Run's catch and
    /// stops the remaining checks.
    /// </summary>
    private static void Expect(Action action, string name, List<string> failures)
    {
        try { action(); failures.Add($"{name} was accepted."); }
        catch (InvalidOperationException) { }
    }
}
