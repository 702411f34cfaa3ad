/*
 * Runs an end-to-end authoring check against a throwaway world file and returns the messages of
 * the checks that failed. Run seeds a starting location, then uses the authoring service to build
 * exits, story flags, a feature, an area and events. Each step is checked with Expect, which adds
 * a message to the failures list instead of throwing. Play-time exit discovery is tested against
 * an in-memory save database. Any exception ends the run early and becomes a single failure, and
 * the world file and its SQLite side files are always deleted.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

/// <summary>
/// Automated authoring checks for routes and story events.  This
/// uses a disposable world file and never touches an installed/shipped adventure.
/// </summary>
public static class StoryAuthoringRegression
{
    /// <summary>
    /// Matches the number of Expect calls in Run, which is ten.
    /// </summary>
    public const int AssertionCount = 10;

    /// <summary>
    /// An empty list means every check passed.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var failures = new List<string>();
        var path = Path.Combine(Path.GetTempPath(), $"bratano-story-authoring-{Guid.NewGuid():N}.sudosworld");
        try
        {
            // The schema and the starting location with Id 1 are written directly, because the
            // exits below are attached to location 1.
            using (var db = new WorldDbContext(path))
            {
                WorldDatabaseSchema.Migrate(db);
                db.Locations.Add(new Location { Id = 1, Name = "Opening", IsStartingLocation = true });
                db.SaveChanges();
            }

            var authoring = new WorldAuthoringService(path);
            var destination = authoring.AddLocation(200, 0);
            var other = authoring.AddLocation(0, 200);
            // The test assumes that passing true here creates a return exit from the destination,
            // since the lookup of @return requires exactly one exit leaving it.
            authoring.AddExit(1, destination, "north", true);
            authoring.AddExit(1, other, "east");
            // Single throws if there is no match or more than one, and the outer catch turns that
            // into a failure.
            var forward = authoring.GetExits().Single(exit => exit.FromLocationId == 1 && exit.Direction == "north").Id;
            var @return = authoring.GetExits().Single(exit => exit.FromLocationId == destination).Id;
            var otherRoute = authoring.GetExits().Single(exit => exit.Direction == "east").Id;
            // Wraps SaveExitDetails with blank text fields, so each call varies only concealment,
            // the discovery flag and whether the return exit is updated too.
            void Configure(int id, bool concealed, string? flag, bool both)
                => authoring.SaveExitDetails(id, null, "", "", false, "", "", concealed, flag, both);
            string? Flag(int id) => authoring.GetExits().Single(exit => exit.Id == id).DiscoveryFlag;

            // The spaces around the flag test trimming: the check below expects the saved value
            // "voyage_planned".
            Configure(forward, true, " voyage_planned ", false);
            Configure(otherRoute, true, "voyage_planned", false);
            Expect(Flag(forward) == "voyage_planned" && Flag(otherRoute) == "voyage_planned" && Flag(@return) == null,
                "Shared story flag or independent return exit was not authored correctly.", failures);
            Expect(authoring.GetStoryFlagKeys().Contains("voyage_planned"), "Exit-only story flags were absent from flag choices.", failures);

            // Exercise the real play-time helper: the routes remain hidden
            // until their shared story flag is set.
            using (var gameDb = new WorldDbContext(path))
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                using (var save = new SaveDbContext(connection))
                {
                    save.Database.Migrate();
                    var affectedRoutes = gameDb.Exits.Where(exit => exit.Id == forward || exit.Id == otherRoute).ToList();
                    // Discovery is checked before the flag is added, so the check after saving
                    // shows that setting the flag revealed both routes.
                    var hidden = affectedRoutes.All(exit => !GameEngine.IsExitDiscovered(save, exit));
                    save.StoryFlags.Add(new StoryFlag { Key = "voyage_planned" });
                    save.SaveChanges();
                    Expect(hidden && affectedRoutes.All(exit => GameEngine.IsExitDiscovered(save, exit)),
                        "Setting a shared flag did not reveal every matching route during play.", failures);
                }
            }

            // Opting into BOTH-this-way updates its return in the same authoring flow.
            Configure(forward, true, "shared_path", true);
            Expect(Flag(@return) == "shared_path", "Opting into shared return discovery did not update the return exit.", failures);
            var clue = authoring.AddFeature(destination);
            authoring.SaveFeature(authoring.GetFeatures(destination).Single(feature => feature.Id == clue)
                with { RevealsExitId = @return });

            // Omitted return visibility at one route must not damage the
            // independently authored return flag or change where its clue points.
            Configure(forward, false, null, false);
            Expect(Flag(forward) == null && Flag(@return) == "shared_path"
                   && authoring.GetFeatures(destination).Single(feature => feature.Id == clue).RevealsExitId == @return,
                "Unconcealing one direction damaged the independently concealed return route or its clue.", failures);

            // Saving a concealed route with an empty flag and then with null is expected to
            // produce a generated flag; for an exit with Id 7, that is "exit-discovered-7".
            Configure(forward, true, "", false);
            authoring.SaveExitDetails(forward, null, "renamed route", "", false, "", "", true, null, true);
            Expect(Flag(forward) == $"exit-discovered-{forward}", "Automatic discovery or legacy flag preservation failed.", failures);

            // Event ownership is optional, explicit, preserved by duplicate, and
            // removed with the owning area's deletion.
            var area = authoring.AddArea(null, 400, 400);
            var eventId = authoring.AddStoryEvent();
            var item = authoring.GetStoryEvent(eventId);
            authoring.SaveStoryEvent(item with { Name = "Area story", TriggerEntityId = 1, OwnerAreaId = area });
            Expect(authoring.GetStoryEvent(eventId).OwnerAreaId == area
                   && authoring.GetStoryEvents().Single(x => x.Id == eventId).OwnerAreaId == area,
                "Event area ownership did not round-trip through both authoring reads.", failures);
            var clone = authoring.DuplicateStoryEvent(eventId);
            Expect(authoring.GetStoryEvent(clone).OwnerAreaId == area, "Duplicating an event lost its owning area.", failures);
            bool invalidOwnerRejected = false;
            // int.MaxValue is used as an area id that does not exist, which must be rejected with
            // InvalidOperationException without changing the stored owner.
            try { authoring.SaveStoryEvent(authoring.GetStoryEvent(eventId) with { OwnerAreaId = int.MaxValue }); }
            catch (InvalidOperationException) { invalidOwnerRejected = true; }
            Expect(invalidOwnerRejected && authoring.GetStoryEvent(eventId).OwnerAreaId == area,
                "Invalid event area was accepted or changed saved ownership.", failures);
            // Freeing the clone from the area first means deleting the area should remove only the
            // original event.
            authoring.SaveStoryEvent(authoring.GetStoryEvent(clone) with { OwnerAreaId = null });
            authoring.DeleteArea(area);
            Expect(authoring.GetStoryEvent(eventId) == null && authoring.GetStoryEvent(clone)?.OwnerAreaId == null,
                "Area deletion did not distinguish its owned event from an adventure-level event.", failures);
        }
        catch (Exception exception)
        {
            // Any exception ends the run, and the expectations after it are not recorded.
            failures.Add("Story authoring: " + exception);
        }
        finally
        {
            // Clearing the pools releases pooled SQLite connections so the database file and its
            // -wal and -shm files can be deleted.
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(path + suffix)) File.Delete(path + suffix);
        }
        return failures;
    }

    private static void Expect(bool condition, string message, List<string> failures)
    {
        if (!condition) failures.Add(message);
    }
}
