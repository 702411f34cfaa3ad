/*
 * Runs a self-contained set of regression checks for scripted room encounters and returns every
 * failure message together with a fixed assertion count. It first calls static GameSession helpers
 * directly, then builds a throwaway world database in a unique temporary directory, seeding rooms,
 * items, monsters, spawn points, attacks and encounter loot. Each scenario then drives a
 * GameSession with text commands and inspects its view state and captured output. All scenarios
 * share the one world file and pick their starting room by rewriting IsStartingLocation before
 * StartNewGame, so the group-portrait scenario must hand the start back to the regression room
 * before the main session opens. Any exception becomes a failure, and the temporary directory is
 * removed once connection pools are cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

/// <summary>
/// Verifies the small amount of behavior that belongs to a room's scripted encounter rather than to
/// the ordinary monster-spawn combat path.
/// </summary>
public static class EncounterRegression
{
    /// <summary>
    /// Reported as the total in every result, even when an exception ends the run early; it is a
    /// fixed number and is not computed from the checks that actually ran.
    /// </summary>
    const int AssertionCount = 25;

    /// <summary>Runs deterministic regressions in a disposable saved-world copy.</summary>
    public static EncounterRegressionResult Run()
    {
        // Collects one message per failed check; an empty list means every check that ran passed.
        var failures = new List<string>();
        // A fresh Guid in "N" form (32 hex digits, no hyphens) gives each run its own directory,
        // so concurrent or leftover runs never share a world or save file.
        string temporaryRoot = Path.Combine(Path.GetTempPath(), "Bratano-EncounterCheck-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryRoot);
        string worldPath = Path.Combine(temporaryRoot, "encounter.sudosworld");

        // Every step sits in one try, so the first exception stops the remaining checks but is
        // still reported as a failure instead of escaping to the caller.
        try
        {
            // An authored minimum must remain distinguishable from the purely numerical response to a larger party.
            var authoredRange = GameSession.CalculateAttackerRange([new MonsterSpawnPoint { Id = 1 }], authoredDefault: 3);
            // The method returns a (minimum, maximum) tuple; with no overrides on the spawn, both
            // ends must equal the authored default, so 3 gives (3, 3).
            if (authoredRange != (3, 3))
                failures.Add("An encounter without a minimum attacker override no longer preserves the fixed authored limit.");

            // Both overrides are set, so they must win over the default of 3 and come back
            // unchanged as (1, 4).
            var randomRange = GameSession.CalculateAttackerRange(
                [
                    new MonsterSpawnPoint
                    {
                        Id = 1,
                        MinimumAttackersPerRoundOverride = 1,
                        MaximumAttackersPerRoundOverride = 4
                    }
                ],
                authoredDefault: 3);
            if (randomRange != (1, 4))
                failures.Add("An encounter's authored random attacker range was not preserved.");

            // A generated encounter is a bounded wave, distinct from an authored pack that shares an ordinary spawn group size.
            if (!GameSession.IsMonsterInstanceWithinSpawnGroup(
                    new MonsterInstance { SpawnOrdinal = 2 },
                    new MonsterSpawnPoint { GroupSize = 1, IsGeneratedEncounter = true })
                || GameSession.IsMonsterInstanceWithinSpawnGroup(
                    new MonsterInstance { SpawnOrdinal = 2 },
                    new MonsterSpawnPoint { GroupSize = 1, IsGeneratedEncounter = false }))
            {
                // Both probes use SpawnOrdinal 2 against a GroupSize of 1: the generated-encounter
                // spawn must still accept it, and the ordinary spawn must reject it, so either
                // wrong answer lands here.
                failures.Add("Generated wave members were capped by an ordinary spawn group size, or an ordinary group escaped its authored limit.");
            }

            // Twenty separate definitions sharing one name must collapse to a single "count ×
            // name" entry, not twenty lines.
            var compactedContainerContents = GameSession.FormatContainedItemNames(
                Enumerable.Range(0, 20).Select(_ => new ItemDefinition { Name = "Scroll of Strength" }));
            if (compactedContainerContents.Count != 1 || compactedContainerContents[0] != "20 × Scroll of Strength")
                failures.Add("Repeated container contents were not collapsed into a readable quantity.");

            // Each context is disposed before any GameSession opens the same world file, so
            // seeding and play never hold the database at the same time.
            using (var database = new WorldDbContext(worldPath))
            {
                // The schema is created on the empty file before any entity is added.
                WorldDatabaseSchema.Migrate(database);

                // Clearing every existing starting flag leaves the new room as the only start,
                // whatever the migration may have seeded.
                foreach (Location candidate in database.Locations.Where(candidate => candidate.IsStartingLocation))
                    candidate.IsStartingLocation = false;

                var room = new Location
                {
                    Name = "Encounter Regression Room",
                    Description = "A bare room prepared for an encounter regression.",
                    IsStartingLocation = true
                };
                // Ordinary room content that is already present before the fight; the checks
                // expect it listed but unreachable until the guard is beaten.
                var existingItem = new ItemDefinition
                {
                    Name = "Room Tool Regression",
                    Aliases = "room tool;tool",
                    Description = "An axe already lying in the room.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true
                };
                // Single-item loot tied to the monster spawn; it must not appear in the room until
                // victory.
                var encounterItem = new ItemDefinition
                {
                    Name = "Monster Fang Regression",
                    Aliases = "monster fang;fang",
                    Description = "A fang found only after victory.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true
                };
                // Second loot item, linked through MonsterEncounterLoot with a quantity, to verify
                // that several loot items and counts are produced.
                var firstEncounterItem = new ItemDefinition
                {
                    Name = "Regression Claw",
                    Aliases = "regression claw;claw",
                    Description = "A paired drop used to verify multi-item encounter loot.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true
                };
                // Spawned as one stack of five; the pickup hint must print once per command, not
                // once per token.
                var identicalTokens = new ItemDefinition
                {
                    Name = "Quantity Token Regression",
                    Aliases = "quantity token;token",
                    Description = "One of several identical objects used to verify numbered commands.",
                    PickupHint = "The identical tokens share one useful instruction.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true
                };
                // One health and no defence, so the single "attack guard" issued later is expected
                // to end the encounter.
                var monster = new MonsterDefinition
                {
                    Name = "Regression Guard",
                    Aliases = "regression guard;guard",
                    Description = "A creature standing between you and the room's contents.",
                    MaxHealth = 1,
                    Attack = 1,
                    Defence = 0,
                    Quickness = 0,
                    StartsHostile = true,
                    Behaviour = "Guard",
                    DefeatMessage = "The Regression Guard is defeated."
                };
                database.AddRange(room, existingItem, encounterItem, firstEncounterItem, identicalTokens, monster);
                // Saving here assigns database Ids, which the spawn points and loot rows below
                // need as foreign keys.
                database.SaveChanges();

                database.SpawnPoints.Add(new SpawnPoint
                {
                    ItemDefinitionId = existingItem.Id,
                    LocationId = room.Id,
                    StartsHidden = false
                });
                // Quantity 5 creates the stack that the numbered take and drop commands work
                // against.
                database.SpawnPoints.Add(new SpawnPoint
                {
                    ItemDefinitionId = identicalTokens.Id,
                    LocationId = room.Id,
                    StartsHidden = false,
                    Quantity = 5
                });
                // LootItemDefinitionId ties the fang to this spawn, so it belongs to the encounter
                // and not to the room's ordinary items.
                database.MonsterSpawnPoints.Add(new MonsterSpawnPoint
                {
                    MonsterDefinitionId = monster.Id,
                    LocationId = room.Id,
                    GroupSize = 1,
                    LootItemDefinitionId = encounterItem.Id
                });
                database.SaveChanges();

                // The spawn needs its own saved Id before a loot row can point at it; Single also
                // confirms there is exactly one spawn for this monster.
                int encounterSpawnId = database.MonsterSpawnPoints
                    .Single(spawn => spawn.MonsterDefinitionId == monster.Id)
                    .Id;
                // This row is not saved at once; the next SaveChanges on the same context persists
                // it along with the tutorial entities.
                database.MonsterEncounterLoot.Add(new MonsterEncounterLoot
                {
                    MonsterSpawnPointId = encounterSpawnId,
                    ItemDefinitionId = firstEncounterItem.Id,
                    Quantity = 2
                });

                // The tutorial room and arena are linked east and west below, so the
                // action-economy scenario can walk in, retreat and flee.
                var tutorialRoom = new Location
                {
                    Name = "Combat Preparation Room",
                    Description = "A safe room containing training equipment."
                };
                var combatArena = new Location
                {
                    Name = "Action Economy Arena",
                    Description = "A room prepared to verify combat turns."
                };
                var tutorialAxe = new WeaponDefinition
                {
                    Name = "Training Axe",
                    Aliases = "training axe;axe",
                    Description = "A blunt axe used to test equipment.",
                    CanBePickedUp = true,
                    ShowInRoomListing = true,
                    Damage = 2
                };
                // Fifty health keeps the guard alive through every round of the action-economy
                // scenario, so combat stays active from entry to flight.
                var tutorialMonster = new MonsterDefinition
                {
                    Name = "Action Guard",
                    Aliases = "action guard;guard;creature",
                    Description = "A very quick but deliberately weak combat instructor.",
                    MaxHealth = 50,
                    Attack = 1,
                    Defence = 0,
                    Quickness = 100,
                    StartsHostile = true,
                    Behaviour = "Guard",
                    OpeningMessage = "The Action Guard bars the way."
                };
                var formationRoom = new Location
                {
                    Name = "Portrait Formation Room",
                    Description = "A room prepared to verify grouped creature presentation."
                };
                // The main portrait plus two newline-separated alternates must come out in the
                // order left, front, right for a group of three.
                var formationGuard = new MonsterDefinition
                {
                    Name = "Formation Guard",
                    Aliases = "formation guard;guard;creature",
                    Description = "A member of a three-creature training formation.",
                    EncounterPortraitPath = "formation-left.png",
                    AlternateEncounterPortraitPaths = "formation-front.png\nformation-right.png",
                    MaxHealth = 50,
                    Attack = 1,
                    Defence = 0,
                    Quickness = 100,
                    StartsHostile = true,
                    Behaviour = "Guard"
                };
                // Added in one batch and saved so their Ids exist before the exits and spawns
                // below refer to them.
                database.AddRange(
                    tutorialRoom,
                    combatArena,
                    tutorialAxe,
                    tutorialMonster,
                    formationRoom,
                    formationGuard);
                database.SaveChanges();
                // West from the arena is the retreat route; fleeing is expected to end up in the
                // Combat Preparation Room.
                database.Exits.AddRange(
                    new Exit { FromLocationId = tutorialRoom.Id, Direction = "east", ToLocationId = combatArena.Id },
                    new Exit { FromLocationId = combatArena.Id, Direction = "west", ToLocationId = tutorialRoom.Id });
                database.SpawnPoints.Add(new SpawnPoint { ItemDefinitionId = tutorialAxe.Id, LocationId = tutorialRoom.Id });
                database.MonsterSpawnPoints.Add(new MonsterSpawnPoint
                {
                    MonsterDefinitionId = tutorialMonster.Id,
                    LocationId = combatArena.Id,
                    GroupSize = 1
                });
                // Group size 3 produces the three-member encounter whose portraits and positions
                // are checked.
                database.MonsterSpawnPoints.Add(new MonsterSpawnPoint
                {
                    MonsterDefinitionId = formationGuard.Id,
                    LocationId = formationRoom.Id,
                    GroupSize = 3
                });
                // The only attack defined for the formation guard; its sound file name is what the
                // one-sound check compares against.
                database.MonsterAttacks.Add(new MonsterAttack
                {
                    MonsterDefinitionId = formationGuard.Id,
                    Name = "Training strike",
                    SoundEffectPath = "regression-attack.wav"
                });
                database.SaveChanges();
            }

            // Runs before the main session because it temporarily moves the start, then sets it
            // back to the regression room that the main session expects.
            RunGroupPortraitScenario(worldPath, temporaryRoot, failures);

            var output = new List<string>();
            // Every line the session writes lands in output, which is cleared before each command
            // so checks see only that command's text.
            using (var session = new GameSession(output.Add, worldPath, savePath: Path.Combine(temporaryRoot, "encounter.save")))
            {
                session.StartNewGame();
                // Snapshot taken before any command: existing room content must be described and
                // neither loot item may exist yet.
                GameViewState beforeVictory = session.GetViewState();
                if (!beforeVictory.LocationDescription.Contains("Room Tool Regression", StringComparison.Ordinal))
                    failures.Add("Visible Location content was not described before the encounter was defeated.");
                if (beforeVictory.LocationDescription.Contains("Monster Fang Regression", StringComparison.Ordinal))
                    failures.Add("Encounter loot existed before the encounter was defeated.");
                if (beforeVictory.LocationDescription.Contains("Regression Claw", StringComparison.Ordinal))
                    failures.Add("Multi-item encounter loot existed before the encounter was defeated.");

                output.Clear();
                // While the hostile guard stands, the take must be refused with the blocking
                // message and leave the inventory unchanged.
                session.ProcessCommandLine("take room tool");
                if (!output.Any(line => line.Contains("keeps you from reaching", StringComparison.OrdinalIgnoreCase))
                    || session.GetViewState().Inventory.Contains("Room Tool Regression"))
                    failures.Add("A hostile encounter did not block collection of existing room content.");

                output.Clear();
                // A single attack must defeat the one-health guard, clear the encounter and place
                // the fang alongside the untouched room item.
                session.ProcessCommandLine("attack guard");
                GameViewState afterVictory = session.GetViewState();
                if (afterVictory.Encounter is not null
                    || !afterVictory.LocationDescription.Contains("Room Tool Regression", StringComparison.Ordinal)
                    || !afterVictory.LocationDescription.Contains("Monster Fang Regression", StringComparison.Ordinal))
                    failures.Add("Victory did not leave room content in place and create the authored loot exactly then.");
                // The claw row carries Quantity 2, so the victory announcement must name that
                // count.
                if (!output.Any(line => line.Contains("2 Regression Claw", StringComparison.Ordinal)))
                    failures.Add("Victory did not create and announce the authored multi-item loot quantity.");

                output.Clear();
                // Re-describing the room must list the fang exactly once; CountOccurrences totals
                // matches across every output line.
                session.ProcessCommandLine("look");
                if (output.Sum(line => CountOccurrences(line, "Monster Fang Regression")) != 1)
                    failures.Add("Revisiting the room duplicated encounter loot or failed to list it once.");

                // With the guard defeated, the same take that was refused earlier must now
                // succeed.
                session.ProcessCommandLine("take room tool");
                if (!session.GetViewState().Inventory.Contains("Room Tool Regression"))
                    failures.Add("Existing room content could not be collected after the blocker was defeated.");

                output.Clear();
                // Takes the whole stack of five; the inventory must show "5 × …", the reply must
                // name that count and the shared hint must print exactly once.
                session.ProcessCommandLine("take 5 of the quantity tokens");
                if (!session.GetViewState().Inventory.Contains("5 × Quantity Token Regression")
                    || !output.Any(line => line.Contains("take 5 × Quantity Token Regression", StringComparison.OrdinalIgnoreCase))
                    || output.Count(line => line.Contains("share one useful instruction", StringComparison.OrdinalIgnoreCase)) != 1)
                {
                    failures.Add(
                        "A numbered take command did not collect and summarize the requested quantity. " +
                        $"Output=[{string.Join(" | ", output)}], inventory=[{string.Join(" | ", session.GetViewState().Inventory)}]");
                }

                output.Clear();
                // Dropping 3 of 5 must leave a stack of 2 in the inventory.
                session.ProcessCommandLine("drop 3 quantity tokens");
                if (!session.GetViewState().Inventory.Contains("2 × Quantity Token Regression")
                    || !output.Any(line => line.Contains("drop 3 × Quantity Token Regression", StringComparison.OrdinalIgnoreCase)))
                {
                    failures.Add(
                        "A numbered drop command did not move and summarize the requested quantity. " +
                        $"Output=[{string.Join(" | ", output)}], inventory=[{string.Join(" | ", session.GetViewState().Inventory)}]");
                }

                output.Clear();
                // Asks for 5 while holding 2: the check expects both to be dropped, none left
                // behind, and the shortage reported as 2 of 5.
                session.ProcessCommandLine("drop 5 quantity tokens");
                if (session.GetViewState().Inventory.Any(item => item.Contains("Quantity Token Regression", StringComparison.OrdinalIgnoreCase))
                    || !output.Any(line => line.Contains("only had 2 of the requested 5", StringComparison.OrdinalIgnoreCase)))
                {
                    failures.Add(
                        "A numbered drop command did not clearly report a quantity shortage. " +
                        $"Output=[{string.Join(" | ", output)}], inventory=[{string.Join(" | ", session.GetViewState().Inventory)}]");
                }
            }

            // Runs last because it moves the start to the tutorial room and leaves it there.
            RunActionEconomyScenario(worldPath, temporaryRoot, failures);
        }
        catch (Exception ex)
        {
            // The full exception text, including its stack trace, becomes one failure entry.
            failures.Add(ex.ToString());
        }
        finally
        {
            // Pooled SQLite connections keep the database files open; clearing the pools releases
            // them so the directory can be deleted.
            SqliteConnection.ClearAllPools();
            // Cleanup errors are swallowed so a locked or missing file never replaces the result
            // being returned.
            try { Directory.Delete(temporaryRoot, recursive: true); }
            catch { /* temporary-file cleanup must not hide the verification result */ }
        }

        return new EncounterRegressionResult(AssertionCount, failures);
    }

    /// <summary>Verifies ordered three-creature art and one creature attack for several participants.</summary>
    static void RunGroupPortraitScenario(string worldPath, string temporaryRoot, List<string> failures)
    {
        // Moves the single starting flag to the formation room so StartNewGame drops the player
        // straight into the three-guard encounter.
        using (var database = new WorldDbContext(worldPath))
        {
            foreach (Location candidate in database.Locations.Where(candidate => candidate.IsStartingLocation))
                candidate.IsStartingLocation = false;
            database.Locations.Single(location => location.Name == "Portrait Formation Room").IsStartingLocation = true;
            database.SaveChanges();
        }

        // Receives each combat sound path the session plays, letting the test count sounds per
        // round.
        var attackSounds = new List<string>();
        // Text output is discarded here; only view state and played sounds are checked.
        using (var session = new GameSession(
            _ => { },
            worldPath,
            savePath: Path.Combine(temporaryRoot, "portrait-selection.save"),
            playCombatSound: attackSounds.Add))
        {
            session.StartNewGame();

            // If no encounter exists the null-conditional yields an empty array, so the order
            // check fails instead of throwing; only file names are compared, so any directory the
            // session adds is ignored.
            string[] encounterArt = session.GetViewState().Encounter?.Members
                .Select(member => Path.GetFileName(member.PortraitPath))
                .ToArray()
                ?? Array.Empty<string>();
            CreatureAttackPosition[] attackPositions = session.GetViewState().Encounter?.Members
                .Select(member => member.AttackPosition)
                .ToArray()
                ?? Array.Empty<CreatureAttackPosition>();

            string[] expectedArt =
            [
                "formation-left.png",
                "formation-front.png",
                "formation-right.png"
            ];
            // Order matters: the main portrait must come first, followed by the alternates in
            // their authored order.
            if (!encounterArt.SequenceEqual(expectedArt, StringComparer.OrdinalIgnoreCase))
                failures.Add("A three-member encounter did not select its authored portraits in order.");

            CreatureAttackPosition[] expectedPositions =
            [
                CreatureAttackPosition.Left,
                CreatureAttackPosition.Front,
                CreatureAttackPosition.Right
            ];
            if (!attackPositions.SequenceEqual(expectedPositions))
                failures.Add("A three-member encounter did not assign left, front and right attack positions.");

            // Waiting lets the three guards act for one round, which must play the shared attack
            // sound once in total, not once per guard.
            session.ProcessCommandLine("wait");
            if (attackSounds.Count != 1 || Path.GetFileName(attackSounds[0]) != "regression-attack.wav")
                failures.Add($"A three-creature combat round emitted {attackSounds.Count} attack sounds instead of exactly one.");
        }

        // Returns the start to the regression room for the main session that follows in Run.
        using (var database = new WorldDbContext(worldPath))
        {
            foreach (Location candidate in database.Locations.Where(candidate => candidate.IsStartingLocation))
                candidate.IsStartingLocation = false;
            database.Locations.Single(location => location.Name == "Encounter Regression Room").IsStartingLocation = true;
            database.SaveChanges();
        }
    }

    /// <summary>
    /// Verifies that looking, examining and inventory checks do not spend a combat turn, while
    /// committed actions, movement and fleeing do.
    /// </summary>
    static void RunActionEconomyScenario(string worldPath, string temporaryRoot, List<string> failures)
    {
        // Starts the player in the safe tutorial room so the axe can be taken before entering
        // combat.
        using (var database = new WorldDbContext(worldPath))
        {
            foreach (Location candidate in database.Locations.Where(candidate => candidate.IsStartingLocation))
                candidate.IsStartingLocation = false;
            database.Locations.Single(location => location.Name == "Combat Preparation Room").IsStartingLocation = true;
            database.SaveChanges();
        }

        string savePath = Path.Combine(temporaryRoot, "action-economy.save");
        var session_output = new List<string>();
        // This session's output feeds the help-text and weapon-name checks; it is cleared before
        // the commands being checked.
        using (var session = new GameSession(session_output.Add, worldPath, savePath: savePath))
        {
            session.StartNewGame();
            session.ProcessCommandLine("take training axe");
            session_output.Clear();

            // Entering the arena starts the first hostile encounter, which must show combat help
            // that mentions the carried axe.
            session.ProcessCommandLine("east");
            if (!session_output.Any(line => line.StartsWith("Combat: type attack", StringComparison.Ordinal))
                || !session_output.Any(line => line.Contains("equip training axe and attack creature", StringComparison.OrdinalIgnoreCase)))
            {
                failures.Add("The first hostile encounter did not show adaptive, weapon-aware combat help.");
            }
            // Baseline health after entry; the three information commands below must leave it
            // unchanged.
            int healthAfterEntryTutorial = session.GetViewState().CurrentHealth;
            session.ProcessCommandLine("examine guard");
            session.ProcessCommandLine("look");
            session.ProcessCommandLine("inventory");
            if (session.GetViewState().CurrentHealth != healthAfterEntryTutorial)
                failures.Add("Looking, examining or checking inventory incorrectly spent a combat turn.");

            session_output.Clear();
            // Equipping and attacking in one line must count as one round, so health may drop by
            // at most 1, the axe must show as equipped and the output must name it.
            session.ProcessCommandLine("equip training axe and attack guard");
            GameViewState armedTurn = session.GetViewState();
            if (armedTurn.CurrentHealth < healthAfterEntryTutorial - 1
                || armedTurn.CurrentHealth > healthAfterEntryTutorial
                || !armedTurn.Inventory.Any(item => item.Contains("Training Axe — equipped", StringComparison.Ordinal))
                || !session_output.Any(line => line.Contains("Training Axe", StringComparison.Ordinal)))
            {
                failures.Add("A chained equip-and-attack did not fold into one armed combat round.");
            }

            int healthAfterArmedTurn = armedTurn.CurrentHealth;
            // Unequipping alone must spend one round, allowing a loss of 0 or 1 health, and leave
            // nothing marked as equipped.
            session.ProcessCommandLine("unequip weapon");
            GameViewState unarmedTurn = session.GetViewState();
            if (unarmedTurn.CurrentHealth < healthAfterArmedTurn - 1
                || unarmedTurn.CurrentHealth > healthAfterArmedTurn
                || unarmedTurn.Inventory.Any(item => item.Contains("— equipped", StringComparison.Ordinal)))
            {
                failures.Add("Changing equipment by itself did not spend exactly one combat round.");
            }

            int healthBeforeRetreatAttempt = unarmedTurn.CurrentHealth;
            // Plain movement while engaged must spend a round but keep the player in the arena.
            session.ProcessCommandLine("west");
            GameViewState unchangedTurn = session.GetViewState();
            if (unchangedTurn.CurrentHealth < healthBeforeRetreatAttempt - 1
                || unchangedTurn.CurrentHealth > healthBeforeRetreatAttempt
                || unchangedTurn.LocationName != "Action Economy Arena")
            {
                failures.Add("Trying ordinary movement during combat did not spend a turn while leaving the player engaged.");
            }

            int healthBeforeFlight = unchangedTurn.CurrentHealth;
            // Fleeing spends one round and, unlike plain movement, must move the player back west
            // to the preparation room.
            session.ProcessCommandLine("flee");
            GameViewState fledTurn = session.GetViewState();
            if (fledTurn.CurrentHealth < healthBeforeFlight - 1
                || fledTurn.CurrentHealth > healthBeforeFlight
                || fledTurn.LocationName != "Combat Preparation Room")
            {
                failures.Add("Fleeing did not spend one combat round and move the player out of the encounter.");
            }

            // The save records that the first-combat help has been seen; the reload below depends
            // on it.
            session.SaveGame();
        }

        // A player who has learned this tutorial must not receive it again after reloading.
        session_output.Clear();
        // A fresh session loads the save instead of starting a new game, so the help flag can only
        // come from the saved state.
        using (var session = new GameSession(session_output.Add, worldPath, savePath: savePath))
        {
            if (session.LoadSavedGame() != GameEngine.LoadResult.Success)
            {
                failures.Add("The action-economy save could not be reloaded to verify tutorial persistence.");
                // Without a loaded save, neither the help check nor the incompatible-save check
                // below can mean anything, so the scenario stops here.
                return;
            }
            // Re-entering the arena must not repeat the help line once the flag has been restored.
            session.ProcessCommandLine("east");
            if (session_output.Any(line => line.StartsWith("Combat: type attack", StringComparison.Ordinal)))
                failures.Add("The first-combat help was shown again after its saved story flag had been restored.");
        }

        // A valid export from a different World can have the same schema identifiers while pointing to Locations from another content set.
        string incompatibleSavePath = Path.Combine(temporaryRoot, "incompatible.save");
        // A copy of a valid save is altered so that only its location reference is wrong.
        File.Copy(savePath, incompatibleSavePath);
        using (var connection = new SqliteConnection("Data Source=" + incompatibleSavePath))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // 2147483647 is int.MaxValue, a Location Id that the seeded world does not contain.
            command.CommandText = "UPDATE PlayerStates SET CurrentLocationId = 2147483647;";
            command.ExecuteNonQuery();
        }

        // The connection above is disposed before this session opens the altered file.
        using (var session = new GameSession(_ => { }, worldPath, savePath: incompatibleSavePath))
        {
            // A new game first gives the session a live location to compare against once the load
            // is refused.
            session.StartNewGame();
            int currentLocationId = session.GetViewState().LocationId;
            // The load must return IncompatibleWorld and leave the live location exactly as it was
            // before the attempt.
            if (session.LoadSavedGame() != GameEngine.LoadResult.IncompatibleWorld
                || session.GetViewState().LocationId != currentLocationId)
            {
                failures.Add("An incompatible saved Location was not rejected before it could replace the live session.");
            }
        }
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches: for "Fang, Fang" and "Fang", matches at 0 and 6 give
    /// 2.
    /// </summary>
    static int CountOccurrences(string value, string search)
    {
        int count = 0;
        int index = 0;
        // Each search resumes at the saved index; IndexOf returns -1 when nothing remains, which
        // ends the loop.
        while ((index = value.IndexOf(search, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Skipping past the whole match keeps matches from overlapping, so "aaaa" searched for
            // "aa" counts 2, not 3.
            index += search.Length;
        }
        return count;
    }
}
