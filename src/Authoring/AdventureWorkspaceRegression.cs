/*
 * Runs an end-to-end regression of the adventure workspace and authoring services against a
 * freshly created adventure file on disk, and records each failed expectation as a message instead
 * of stopping. Run creates an adventure, then checks read-only listing, artwork detection, schema
 * migration on a current file, the default world content, delete protection, spell scroll
 * authoring, placement consolidation, shop offers and purchases, authored starting health, and
 * finally deletion. Play is simulated against in-memory save databases built from the world file.
 * If the run fails partway, a guarded cleanup helper removes the generated file. Failures from two
 * further regressions are then appended, and everything is wrapped in a result record.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public static class AdventureWorkspaceRegression
{
    /// <summary>
    /// Every check adds a message rather than throwing. An unexpected exception skips the remaining
    /// checks in the try block, but the two trailing regressions still run.
    /// </summary>
    public static AdventureWorkspaceRegressionResult Run()
    {
        var failures = new List<string>();
        var service = new AdventureWorkspaceService();
        // This stays non-null until the final delete succeeds; finally uses it to decide whether
        // cleanup is still needed.
        AdventureSummary? created = null;

        try
        {
            // The GUID in "N" format makes the name unique, and the cleanup helper accepts only a
            // file whose name ends in exactly that kind of suffix.
            created = service.CreateAdventure($"Workspace Regression {Guid.NewGuid():N}", string.Empty);

            // Both the bytes and the last-write time are captured, because a write that restores
            // identical bytes would still move the timestamp.
            byte[] beforeList = ReadDatabaseBytes(created.Path);
            DateTime beforeListTimestamp = File.GetLastWriteTimeUtc(created.Path);
            service.GetAdventures();
            if (!beforeList.SequenceEqual(ReadDatabaseBytes(created.Path)) ||
                beforeListTimestamp != File.GetLastWriteTimeUtc(created.Path))
            {
                failures.Add("Listing available adventures modified an adventure database.");
            }

            if (created.HasArtwork)
            {
                failures.Add("A new text-only adventure was incorrectly marked as containing artwork.");
            }

            // Single throws unless the new world has exactly one location; such an exception lands
            // in the outer catch.
            using (var world = new WorldDbContext(created.Path))
            {
                world.Locations.Single().ImagePath = "scenes/regression.png";
                world.SaveChanges();
            }

            if (!AdventureWorkspaceService.ReadSummary(created.Path).HasArtwork)
            {
                failures.Add("An adventure with location artwork was not marked as illustrated.");
            }

            // Clearing the image restores a text-only world, so the byte comparison and content
            // checks below see default data.
            using (var world = new WorldDbContext(created.Path))
            {
                world.Locations.Single().ImagePath = null;
                world.SaveChanges();
            }

            // New worlds are in WAL mode: the pools are cleared first as well, so the reset above
            // is folded into the main file before the bytes are taken.
            SqliteConnection.ClearAllPools();
            // This snapshot is taken after the pools are cleared, so it reflects the fully
            // checkpointed file.
            byte[] current = ReadDatabaseBytes(created.Path);
            using (var world = new WorldDbContext(created.Path))
            {
                // On a schema that is already current, this is expected to leave the file
                // untouched.
                WorldDatabaseSchema.Migrate(world);
            }

            // Pools are cleared again so that any write Migrate made through the WAL reaches the
            // main file before the comparison.
            SqliteConnection.ClearAllPools();
            if (!current.SequenceEqual(ReadDatabaseBytes(created.Path)))
            {
                failures.Add("Checking an already-current adventure schema rewrote its database file.");
            }

            using (var world = new WorldDbContext(created.Path))
            {
                // SingleOrDefault yields null for no locations but throws for several, so that
                // case is reported as exception text instead.
                var starting = world.Locations.AsNoTracking().SingleOrDefault();
                if (starting is null ||
                    starting.Name != "Opening Location" ||
                    !starting.IsStartingLocation)
                {
                    failures.Add("A new adventure did not contain exactly one starting Opening Location.");
                }

                // Twelve content tables are summed; Locations is left out because exactly one
                // opening location is expected.
                int authoredContentCount =
                    world.Areas.Count() +
                    world.Exits.Count() +
                    world.ItemDefinitions.Count() +
                    world.SpawnPoints.Count() +
                    world.DoorDefinitions.Count() +
                    world.Doors.Count() +
                    world.SequenceLockDefinitions.Count() +
                    world.SequenceLocks.Count() +
                    world.NpcDefinitions.Count() +
                    world.NpcSpawnPoints.Count() +
                    world.MonsterDefinitions.Count() +
                    world.MonsterSpawnPoints.Count();
                if (authoredContentCount != 0)
                {
                    failures.Add($"A new adventure inherited {authoredContentCount} authored content record(s).");
                }

                if (world.WorldMetadata.Count() != 1)
                {
                    failures.Add("A new adventure did not contain exactly one metadata record.");
                }

                // If the count check above failed, Single throws here and the run drops to the
                // catch, skipping the remaining checks.
                var metadata = world.WorldMetadata.AsNoTracking().Single();
                if (!metadata.DeleteProtected)
                {
                    failures.Add("A newly created adventure was not protected from deletion by default.");
                }

                if (metadata.StartingHealth != 25)
                {
                    failures.Add(
                        $"A newly created adventure started with {metadata.StartingHealth} authored health instead of 25.");
                }

                if (metadata.PhysicalAttackProgress != 2 ||
                    metadata.EvadeProgress != 2 ||
                    metadata.SpellResistanceProgress != 2 ||
                    metadata.DecipherProgress != 12 ||
                    metadata.NpcLoreProgress != 8)
                {
                    failures.Add("A new adventure did not receive the standard progression tuning defaults.");
                }
            }

            // Only an InvalidOperationException whose message mentions "protected" counts as
            // blocked; any other exception escapes to the outer catch.
            bool deleteBlocked = false;
            try
            {
                service.DeleteAdventure(created.Path, false);
            }
            catch (InvalidOperationException exception) when (
                exception.Message.Contains("protected", StringComparison.OrdinalIgnoreCase))
            {
                deleteBlocked = true;
            }

            if (!deleteBlocked)
            {
                failures.Add("Delete protection did not block deletion through the workspace service.");
            }

            var authoring = new WorldAuthoringService(created.Path);
            int spellId = authoring.AddSpell();
            AuthoringSpell spell = authoring.GetSpells().Single(item => item.Id == spellId);
            // The with expression copies the fetched record with changed fields, and SaveSpell
            // persists it.
            authoring.SaveSpell(spell with { Name = "Regression Mend", EffectType = "Heal" });
            int scrollId = authoring.AddObject("Spell Scroll");
            AuthoringObject scroll = authoring.GetObjects().Single(item => item.Id == scrollId);
            authoring.SaveObject(scroll with
            {
                SpellDefinitionId = spellId,
                MaximumCharges = 7,
                RechargeCostPerCharge = 4
            });
            // The scroll is re-read from the service so the checks cover persisted values, not the
            // local copy.
            scroll = authoring.GetObjects().Single(item => item.Id == scrollId);
            if (scroll.Kind != "Spell Scroll" ||
                scroll.SpellDefinitionId != spellId ||
                scroll.MaximumCharges != 7 ||
                scroll.RechargeCostPerCharge != 4 ||
                !authoring.GetObjectUsages(scrollId).Any(usage => usage.Detail.Contains("Regression Mend", StringComparison.Ordinal)))
            {
                failures.Add("Spell scroll authoring did not preserve its linked spell, charges, recharge cost, and usage description.");
            }
            int scrollLocationId = authoring.GetLocations().Single().Id;
            authoring.AddPlacement(scrollLocationId, scrollId);
            // Two identical placements at the same location should merge into one row with
            // quantity 2, and the returned id should be the second, selected row.
            int secondScrollPlacement = authoring.AddPlacement(scrollLocationId, scrollId);
            int? consolidatedScrollPlacement = authoring.ConsolidateEquivalentPlacements(scrollLocationId, secondScrollPlacement);
            var scrollPlacements = authoring.GetPlacements(scrollLocationId);
            if (scrollPlacements.Count != 1 ||
                scrollPlacements[0].Quantity != 2 ||
                consolidatedScrollPlacement != secondScrollPlacement)
            {
                failures.Add("Equivalent object placements were not consolidated into one selected quantity row.");
            }
            // The merged placement, the scroll and the spell are removed so the shop checks start
            // without leftover objects.
            if (consolidatedScrollPlacement is int scrollPlacementId)
            {
                authoring.DeletePlacement(scrollPlacementId);
            }
            authoring.DeleteObject(scrollId);
            authoring.DeleteSpell(spellId);

            int shopNpcId = authoring.AddNpc();
            int offeredObjectId = authoring.AddObject("Object");
            authoring.AddObject("Currency");
            // The lookup relies on the added currency object producing a resource named "New
            // Currency"; Single throws if there is not exactly one.
            int paymentResourceId = authoring.GetResources().Single(resource => resource.Name == "New Currency").Id;

            // A null offer id creates a new offer; price 7 and stock 3 are what the checks below
            // expect.
            int offerId = authoring.SaveShopOffer(shopNpcId, null, offeredObjectId, 7, 3, paymentResourceId);
            var initialOffer = authoring.GetShopOffers(shopNpcId).SingleOrDefault(item => item.Id == offerId);
            if (initialOffer is null || initialOffer.Price != 7 || initialOffer.Stock != 3 ||
                initialOffer.ResourceDefinitionId != paymentResourceId)
            {
                failures.Add("The authoring service did not create an NPC shop offer correctly.");
            }

            // The shop NPC is placed at the only location, which is also where a new game starts.
            authoring.AddNpcPlacement(shopNpcId, authoring.GetLocations().Single().Id);
            using (var world = new WorldDbContext(created.Path))
            using (var saveConnection = new SqliteConnection("Data Source=:memory:"))
            {
                // The in-memory database lives only while this connection stays open, so the save
                // context is given the open connection and Migrate builds its schema there.
                saveConnection.Open();
                using var save = new SaveDbContext(saveConnection);
                save.Database.Migrate();
                var purchaser = SaveSeedData.StartNewGame(world, save);
                var payment = world.ResourceDefinitions.Single(resource => resource.Id == paymentResourceId);
                // Granting 20 of the payment resource covers the price of 7.
                GameEngine.ChangeResource(world, save, purchaser, payment, 20);
                // The purchase is made by name, relying on the default name "New Object" given to
                // the added object.
                GameEngine.BuyOutcome purchase = GameEngine.TryBuyItem(world, save, purchaser, "New Object");
                if (purchase.Result != GameEngine.BuyResult.Success || purchase.Price != 7)
                {
                    failures.Add("A shop offer created by the authoring service could not be purchased during play.");
                }
            }
            // Passing the existing offer id edits the offer in place, here to price 11 and stock
            // 5.
            authoring.SaveShopOffer(shopNpcId, offerId, offeredObjectId, 11, 5, paymentResourceId);
            var editedOffer = authoring.GetShopOffers(shopNpcId).SingleOrDefault(item => item.Id == offerId);
            if (editedOffer is null || editedOffer.Price != 11 || editedOffer.Stock != 5 ||
                editedOffer.ResourceDefinitionId != paymentResourceId)
            {
                failures.Add("The authoring service did not edit an NPC shop offer correctly.");
            }

            // While an offer still sells the object, deletion must be refused with a message
            // mentioning "sold".
            bool objectDeleteBlocked = false;
            try
            {
                authoring.DeleteObject(offeredObjectId);
            }
            catch (InvalidOperationException exception) when (
                exception.Message.Contains("sold", StringComparison.OrdinalIgnoreCase))
            {
                objectDeleteBlocked = true;
            }
            if (!objectDeleteBlocked)
            {
                failures.Add("An object could be deleted while it was still offered by an NPC shop.");
            }

            // Deleting the NPC is expected to remove its offers, after which the object can be
            // deleted.
            authoring.DeleteNpc(shopNpcId);
            if (authoring.GetShopOffers(shopNpcId).Count != 0)
            {
                failures.Add("Deleting an NPC left its shop offers behind.");
            }
            authoring.DeleteObject(offeredObjectId);

            // Turning off protection here is what lets the final DeleteAdventure call succeed.
            AuthoringAdventure summary = authoring.GetAdventure() with
            {
                StartingHealth = 37,
                DeleteProtected = false
            };
            authoring.SaveAdventure(summary);

            using (var world = new WorldDbContext(created.Path))
            using (var saveConnection = new SqliteConnection("Data Source=:memory:"))
            {
                saveConnection.Open();
                using var save = new SaveDbContext(saveConnection);
                save.Database.Migrate();

                // A new player should start at 37 current and 37 maximum health.
                PlayerState authoredStart = SaveSeedData.StartNewGame(world, save);
                if (authoredStart.CurrentHealth != 37 || authoredStart.MaximumHealth != 37)
                {
                    failures.Add(
                        $"Authored starting health 37 created a player at {authoredStart.CurrentHealth}/{authoredStart.MaximumHealth}.");
                }
            }

            service.DeleteAdventure(created.Path, false);
            if (File.Exists(created.Path))
            {
                failures.Add("Deleting a custom adventure left its world file behind.");
            }

            // Clearing this tells finally that no cleanup remains.
            created = null;
        }
        catch (Exception exception)
        {
            // ToString records the type, message and stack trace.
            failures.Add(exception.ToString());
        }
        finally
        {
            // This is reached only when the run failed before the final delete removed the file.
            if (created is not null && File.Exists(created.Path))
            {
                try
                {
                    DeleteGeneratedRegressionAdventure(created.Path);
                }
                catch
                {
                    // Preserve the original failure.
                }
            }
        }

        // These are appended whatever happened above, so a workspace failure does not hide their
        // results.
        failures.AddRange(GeneratorAuthoringRegression.Run());
        failures.AddRange(StoryAuthoringRegression.Run());

        // The total is a fixed count, and an exception counts as a single failure.
        return new AdventureWorkspaceRegressionResult(41, failures);
    }

    /// <summary>
    /// FileShare.ReadWrite and Delete let the read succeed while pooled SQLite connections still
    /// hold the file open.
    /// </summary>
    private static byte[] ReadDatabaseBytes(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Deletes the adventure file and its SQLite side files. It does so only when the path is under
    /// the adventures root, has the .sudosworld extension, and its name is "Workspace Regression "
    /// followed by a 32-digit hex GUID; otherwise it throws.
    /// </summary>
    private static void DeleteGeneratedRegressionAdventure(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // A trailing separator is appended so that the prefix check cannot match a sibling
        // directory whose name merely starts with the root's name.
        string adventuresRoot = Path.GetFullPath(DbPaths.AdventuresRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string stem = Path.GetFileNameWithoutExtension(fullPath);
        string guidText = stem.StartsWith("Workspace Regression ", StringComparison.Ordinal)
            ? stem["Workspace Regression ".Length..]
            : string.Empty;

        if (!fullPath.StartsWith(adventuresRoot, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".sudosworld", StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(guidText, "N", out _))
        {
            throw new InvalidOperationException("Refusing to clean up a file that was not generated by this regression.");
        }

        // Clearing pools releases open handles so that the main file and its -wal, -shm and
        // -journal companions can be deleted.
        SqliteConnection.ClearAllPools();
        foreach (string candidate in new[] { fullPath, fullPath + "-wal", fullPath + "-shm", fullPath + "-journal" })
        {
            if (File.Exists(candidate))
            {
                File.Delete(candidate);
            }
        }
    }
}

public sealed record AdventureWorkspaceRegressionResult(
    int Total,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// For example, a Total of 41 with 3 failure messages gives 38 passed.
    /// </summary>
    public int Passed => Total - Failures.Count;

    public bool IsSuccess => Failures.Count == 0;
}
