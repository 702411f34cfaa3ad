/*
 * Copies a world file into a new temporary directory, adds a pick-up token at the starting
 * location, and uses two GameSession instances to write one named save before taking the token and
 * one after taking it and walking an exit. It then checks save-slot discovery, including after the
 * world file moves, loading each save in turn, the typed load and save commands, a compatibility
 * warning after the world is edited, the default save name and deleting one slot. Each check
 * appends a message rather than stopping; an exception becomes one message, and the temporary
 * directory is removed afterwards.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public static class SaveSlotRegression
{
    /// <summary>
    /// Matches the seventeen distinct failure messages below and is reported as is, even when an
    /// exception cuts the run short.
    /// </summary>
    private const int AssertionCount = 17;

    public static SaveSlotRegressionResult Run(string sourceWorldPath)
    {
        var failures = new List<string>();
        // A new GUID per run keeps runs apart, and every file made here goes under this directory
        // so the finally block removes all of it in one call.
        var directory = Path.Combine(
            Path.GetTempPath(),
            $"Bratano-SaveSlotCheck-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var worldPath = Path.Combine(directory, "save-slots.sudosworld");
        var firstSavePath = Path.Combine(directory, "first.save.db");
        var secondSavePath = Path.Combine(directory, "second.save.db");

        try
        {
            // The source is opened read-only and copied with SQLite's backup, so every edit the
            // checks make lands in the copy; closing both connections here frees the copy for the
            // context below.
            using (var source = new SqliteConnection($"Data Source={sourceWorldPath};Mode=ReadOnly"))
            using (var clone = new SqliteConnection($"Data Source={worldPath}"))
            {
                source.Open();
                clone.Open();
                source.BackupDatabase(clone);
            }

            string adventureTitle;
            int startingLocationId;
            string connectedDirection;
            using (var worldContext = new WorldDbContext(worldPath))
            {
                WorldDatabaseSchema.Migrate(worldContext);
                adventureTitle = worldContext.WorldMetadata
                    .AsNoTracking()
                    .Select(metadata => metadata.Title)
                    .First();
                startingLocationId = worldContext.Locations
                    .Single(location => location.IsStartingLocation)
                    .Id;
                // The exit must leave the starting location with no door, discovery flag or named
                // route, so typing its direction alone moves the player; if none exists, First
                // throws and the run ends as one exception message.
                connectedDirection = worldContext.Exits
                    .AsNoTracking()
                    .First(candidate =>
                        candidate.FromLocationId == startingLocationId &&
                        candidate.DoorId == null &&
                        candidate.DiscoveryFlag == null &&
                        !candidate.IsNamedRoute)
                    .Direction;

                // This token gives the two saves a visible difference: present in inventory in the
                // later one, absent in the earlier one.
                var token = new ItemDefinition
                {
                    Name = "Snapshot Token",
                    Aliases = "token",
                    Description = "An object used to prove complete save restoration.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true
                };
                worldContext.ItemDefinitions.Add(token);
                // This first save gives token its Id, which the spawn point needs before the
                // second save stores it.
                worldContext.SaveChanges();
                worldContext.SpawnPoints.Add(new SpawnPoint
                {
                    ItemDefinitionId = token.Id,
                    LocationId = startingLocationId
                });
                worldContext.SaveChanges();
            }

            // Each session has its own save path and is disposed before the next opens, so the two
            // snapshots come from separate games; the output callback discards text.
            using (var firstSession = new GameSession(
                _ => { },
                worldPath,
                savePath: firstSavePath))
            {
                firstSession.StartNewGame();
                firstSession.SaveGame("Before taking the token");
            }

            string takenLocationName;
            using (var secondSession = new GameSession(
                _ => { },
                worldPath,
                savePath: secondSavePath))
            {
                secondSession.StartNewGame();
                secondSession.ProcessCommandLine("take snapshot token");
                secondSession.ProcessCommandLine(connectedDirection);
                // The location is read after the move, so later loads of this save can be compared
                // against where the player actually stood.
                takenLocationName = secondSession.GetViewState().LocationName;
                secondSession.SaveGame("After taking the token");
            }

            if (!File.Exists(firstSavePath) || !File.Exists(secondSavePath))
                failures.Add("Saving twice did not create two independent SQLite snapshot files.");

            // Write times are taken before slot discovery and compared after it, to catch a
            // listing that writes to the save files.
            var firstWriteTime = File.GetLastWriteTimeUtc(firstSavePath);
            var secondWriteTime = File.GetLastWriteTimeUtc(secondSavePath);
            var slots = GameEngine.GetSaveSlots(
                new[] { new GameEngine.SaveAdventureReference(worldPath, adventureTitle) },
                new[] { firstSavePath, secondSavePath });

            if (File.GetLastWriteTimeUtc(firstSavePath) != firstWriteTime ||
                File.GetLastWriteTimeUtc(secondSavePath) != secondWriteTime)
            {
                failures.Add("Discovering save slots modified a save file without the player loading or saving it.");
            }
            if (slots.Count != 2 ||
                !slots.Any(slot => slot.DisplayName == "Before taking the token") ||
                !slots.Any(slot => slot.DisplayName == "After taking the token"))
            {
                failures.Add("The save catalog did not retain both player-facing snapshot names.");
            }
            if (slots.Any(slot =>
                    slot.AdventureTitle != adventureTitle ||
                    string.IsNullOrWhiteSpace(slot.LocationName) ||
                    slot.SavedAtUtc == default))
            {
                failures.Add("A snapshot was missing its adventure, Location or save time metadata.");
            }

            // A move to a new path stands in for a reinstalled adventure; saves must resolve to
            // the new path, matched by title. The world is moved back for the loads below.
            var movedWorldPath = Path.Combine(directory, "moved-save-slots.sudosworld");
            File.Move(worldPath, movedWorldPath);
            var movedSlots = GameEngine.GetSaveSlots(
                new[] { new GameEngine.SaveAdventureReference(movedWorldPath, adventureTitle) },
                new[] { firstSavePath, secondSavePath });
            if (movedSlots.Count != 2 ||
                movedSlots.Any(slot => !string.Equals(slot.WorldPath, movedWorldPath, StringComparison.OrdinalIgnoreCase)))
            {
                failures.Add("Moving an installed adventure made its existing named saves disappear.");
            }
            File.Move(movedWorldPath, worldPath);

            // Its own save path is never checked; the assertions after the load command expect the
            // no-argument LoadSavedGame to reopen the file loaded just before it.
            using (var loadingSession = new GameSession(
                _ => { },
                worldPath,
                savePath: Path.Combine(directory, "unused.save.db")))
            {
                loadingSession.StartNewGame();

                // Loading the later save into a fresh session must give back the location and
                // token recorded when it was written.
                if (loadingSession.LoadSavedGame(secondSavePath) !=
                    GameEngine.LoadResult.Success)
                {
                    failures.Add("The later named snapshot could not be loaded.");
                }
                else
                {
                    // The world copy is not edited until after this session, so a changed-world
                    // report here is wrong.
                    if (loadingSession.LastLoadWorldHasChanged)
                        failures.Add("An unchanged adventure was incorrectly reported as changed.");

                    var saved = loadingSession.GetViewState();
                    if (saved.LocationName != takenLocationName ||
                        !saved.Inventory.Contains("Snapshot Token"))
                    {
                        failures.Add("The later snapshot did not restore its exact Location and inventory state.");
                    }
                }

                // Moving away first means the location check after the reload only passes if the
                // reload undoes this move.
                loadingSession.ProcessCommandLine(connectedDirection);
                // The typed command only reports LoadRequested; the host step is then played by
                // calling LoadSavedGame directly.
                if (loadingSession.ProcessCommandLine("load") !=
                    GameSession.CommandLineResult.LoadRequested)
                {
                    failures.Add("The load command did not delegate save selection to its host.");
                }
                loadingSession.LoadSavedGame();
                var loadedFromCommand = loadingSession.GetViewState();
                if (loadedFromCommand.LocationName != takenLocationName ||
                    !loadedFromCommand.Inventory.Contains("Snapshot Token"))
                {
                    failures.Add("The load command did not reload the explicitly selected active save slot.");
                }

                // Loading the earlier save after the later one must drop the token and return to
                // the starting location, proving state is replaced rather than merged.
                if (loadingSession.LoadSavedGame(firstSavePath) !=
                    GameEngine.LoadResult.Success)
                {
                    failures.Add("The earlier named snapshot could not be loaded after the later one.");
                }
                else
                {
                    var restored = loadingSession.GetViewState();
                    if (restored.LocationId != startingLocationId ||
                        restored.Inventory.Contains("Snapshot Token"))
                    {
                        failures.Add("Loading the earlier snapshot did not fully roll Location and inventory back.");
                    }
                }

                // The token is taken again and saved through the no-argument SaveGame; reloading
                // after a move must keep it, proving the typed commands share one active slot.
                loadingSession.ProcessCommandLine("take snapshot token");
                if (loadingSession.ProcessCommandLine("save") !=
                    GameSession.CommandLineResult.SaveRequested)
                {
                    failures.Add("The save command did not delegate save naming to its host.");
                }
                loadingSession.SaveGame();
                loadingSession.ProcessCommandLine(connectedDirection);
                loadingSession.LoadSavedGame();
                if (!loadingSession.GetViewState().Inventory.Contains("Snapshot Token"))
                    failures.Add("Typed save/load did not round-trip through the active save slot.");
            }

            // The description edit comes after the loads that expect an unchanged world, since
            // this change is what the next session must report.
            using (var worldContext = new WorldDbContext(worldPath))
            {
                var metadata = worldContext.WorldMetadata.Single();
                metadata.Description += " Compatibility regression edit.";
                worldContext.SaveChanges();
            }
            using (var changedSession = new GameSession(
                _ => { },
                worldPath,
                savePath: Path.Combine(directory, "changed-world.save.db")))
            {
                changedSession.StartNewGame();
                if (changedSession.LoadSavedGame(secondSavePath) !=
                        GameEngine.LoadResult.Success ||
                    !changedSession.LastLoadWorldHasChanged)
                {
                    failures.Add("Loading against an edited adventure did not produce a compatibility warning.");
                }
            }

            // A fixed local time makes the expected text exact: title, an em dash, then day,
            // abbreviated month, year and 12-hour time with AM or PM.
            var formattedDefault = GameEngine.DefaultSaveName(
                adventureTitle,
                new DateTime(2026, 8, 23, 21, 18, 0));
            if (formattedDefault != $"{adventureTitle} — 23 Aug 2026, 9:18 PM")
                failures.Add("The default save name did not use the adventure title and local save time.");

            // The saves sit in the temporary directory and the call passes requireLibraryPath:
            // false; afterwards the first file must be gone and the second still present.
            GameEngine.DeleteSaveSlot(firstSavePath, requireLibraryPath: false);
            if (File.Exists(firstSavePath) || !File.Exists(secondSavePath))
                failures.Add("Deleting one selected save did not remove only that snapshot.");
        }
        catch (Exception exception)
        {
            // Any exception, such as a missing starting location or exit, becomes one message with
            // its full text, and the checks after it are skipped.
            failures.Add(exception.ToString());
        }
        finally
        {
            // Pooled SQLite connections can keep files open and block the directory delete, so the
            // pools are cleared first; a failed delete is ignored so cleanup never replaces the
            // result.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(directory, recursive: true); }
            catch { }
        }

        return new SaveSlotRegressionResult(AssertionCount, failures);
    }
}
