/*
 * Runs a self-contained combat-and-magic regression against a throwaway copy of a world database.
 * It copies the source SQLite file into a temporary directory, then checks and adjusts that copy
 * through WorldDbContext. Next it checks several standalone GameSession and GameEngine
 * calculations, and finally drives a GameSession through scripted commands while inspecting its
 * view state and captured output. Each failed check adds a message to a shared failures list
 * instead of throwing. An exception is caught and recorded as a further message, and the temporary
 * directory is deleted in every case.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;
using System.Linq;

namespace Bratano.Core.Session;

public static class CombatMagicRegression
{
    /// <summary>
    /// Matches the 19 distinct checks below. The two arena-wave messages are mutually exclusive, so
    /// they count once.
    /// </summary>
    const int AssertionCount = 19;

    public static CombatMagicRegressionResult Run(string sourceWorldPath)
    {
        var failures = new List<string>();
        // The GUID in "N" format gives each run its own directory, so concurrent runs never share
        // a world or save file.
        var root = Path.Combine(Path.GetTempPath(), "Bratano-CombatMagic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var worldPath = Path.Combine(root, "combat-magic.sudosworld");
        var savePath = Path.Combine(root, "combat-magic.save");
        // The chosen weapon names outlive the database scope because the session steps use them.
        // They stay null when fewer than two weapons exist, and the steps that need them are then
        // skipped.
        string? equippedWeapon = null;
        string? secondWeapon = null;
        try
        {
            // The source is opened read-only and BackupDatabase copies it whole into the new file,
            // so every later change lands only in the copy. Both connections close before the
            // context opens that file.
            using (var source = new SqliteConnection($"Data Source={sourceWorldPath};Mode=ReadOnly"))
            using (var destination = new SqliteConnection($"Data Source={worldPath}"))
            {
                source.Open(); destination.Open();
                source.BackupDatabase(destination);
            }

            using (var world = new WorldDbContext(worldPath))
            {
                // The copy is brought up to the current schema before any entity query runs
                // against it.
                WorldDatabaseSchema.Migrate(world);
                var prep = world.Locations.SingleOrDefault(location => location.Name == "Laboratory Preparation Chamber");
                var arena = world.Locations.SingleOrDefault(location => location.Name == "Laboratory Trial Arena");
                if (prep is null || arena is null) failures.Add("The two disconnected laboratory Locations are missing.");
                if (prep is not null && arena is not null &&
                    (!world.Exits.Any(exit => exit.FromLocationId == prep.Id && exit.ToLocationId == arena.Id) ||
                     !world.Exits.Any(exit => exit.FromLocationId == arena.Id && exit.ToLocationId == prep.Id)))
                    failures.Add("The laboratory rooms are not connected reciprocally.");
                var chest = world.ContainerDefinitions.SingleOrDefault(item => item.Name == "Laboratory Arsenal Chest");
                var chestSpawn = chest is null ? null : world.SpawnPoints.SingleOrDefault(spawn => spawn.ItemDefinitionId == chest.Id && spawn.LocationId == prep!.Id);
                // Compares counts only: the chest's initial contents must number exactly as many
                // as the weapon definitions.
                if (chestSpawn is null || world.SpawnPoints.Count(spawn => spawn.InitialContainerSpawnPointId == chestSpawn.Id) != world.WeaponDefinitions.Count())
                    failures.Add("The laboratory chest does not contain one of every authored weapon.");
                if (world.SpellDefinitions.Count() < 4 || world.SpellScrollDefinitions.Count() < 3)
                    failures.Add("The reusable spell or charged-scroll foundation is incomplete.");
                if (!world.MonsterDefinitions.All(monster => monster.Strength >= 1) || !world.MonsterAttacks.Any())
                    failures.Add("Creatures lack Strength or authored attacks.");
                if (!world.MonsterSpells.Any(spell => spell.CastingRounds > 0)) failures.Add("No creature has a telegraphed multi-turn spell.");
                if (!world.EncounterGenerators.Any(generator => generator.LocationId == prep!.Id && generator.TargetLocationId == arena!.Id) ||
                    !world.EncounterGeneratorCandidates.Any())
                    failures.Add("The reusable random encounter generator is not installed.");
                // Fixes every candidate at exactly two creatures, so the generated wave checked
                // later must have two members. These edits persist through the SaveChanges call
                // below.
                foreach (var candidate in world.EncounterGeneratorCandidates)
                {
                    candidate.MinimumGroupSize = 2;
                    candidate.MaximumGroupSize = 2;
                }

                // A shop offer passes only if its item is named "Small Health Potion" and its
                // price is 3 or less.
                var potionOnSale = world.ShopOffers.Any(offer => world.ItemDefinitions.Any(item => item.Id == offer.ItemDefinitionId && item.Name == "Small Health Potion") && offer.Price <= 3);
                if (!potionOnSale) failures.Add("A cheap health potion is not available from a shop.");
                // Takes the two lowest-damage weapons, with Id breaking ties so the choice is
                // repeatable. The first is equipped and the second is used for a one-round
                // override.
                var ranked = world.WeaponDefinitions.OrderBy(item => item.Damage).ThenBy(item => item.Id).Take(2).ToList();
                equippedWeapon = ranked.ElementAtOrDefault(0)?.Name;
                secondWeapon = ranked.ElementAtOrDefault(1)?.Name;
                // Clearing every starting flag and setting only the preparation chamber means
                // StartNewGame places the player there.
                foreach (var location in world.Locations.Where(location => location.IsStartingLocation)) location.IsStartingLocation = false;
                if (prep is not null) prep.IsStartingLocation = true;
                world.SaveChanges();
            }

            var output = new List<string>();
            // Draws 20 samples so that any result containing a semicolon, or differing from the
            // three split verbs, fails the check.
            if (Enumerable.Range(0, 20).Select(_ => GameSession.PickAttackVerb("strike; hit; attack", "fallback")).ToList().Any(sample => sample.Contains(';') || !(sample == "strike" || sample == "hit" || sample == "attack"))) failures.Add("Semicolon-separated weapon verbs leaked into combat narration.");
            // With a maximum of 20, the second call starts at 18 and must return 2, the room left
            // below the maximum.
            if (GameSession.CalculateSpellHealing(5, 20, 6, 2) != 8 || GameSession.CalculateSpellHealing(18, 20, 6, 2) != 2) failures.Add("Healing spells do not restore or clamp health correctly.");
            var progressionPlayer = new PlayerState();
            // Two awards of 50 must return 0 and then 1 visible point, leaving Intelligence at 2
            // and hidden progress reset to 0.
            if (GameEngine.AwardAttributeProgress(progressionPlayer, "Intelligence", 50) != 0 ||
                GameEngine.AwardAttributeProgress(progressionPlayer, "Intelligence", 50) != 1 ||
                progressionPlayer.Intelligence != 2 || progressionPlayer.IntelligenceProgress != 0)
                failures.Add("Fractional attribute progress did not remain hidden and roll into one visible point.");
            // Expects 35 for a strong creature against 1 and 0 for a weak creature against 20.
            if (GameSession.CalculateMonsterBlockChance(new MonsterDefinition{ Defence = 9, Resolve = 9 }, 1) != 35 ||
                GameSession.CalculateMonsterBlockChance(new MonsterDefinition{ Defence = 0, Resolve = 1 }, 20) != 0)
                failures.Add("Creature physical/spell block chance is not clamped to the authored defence range.");
            // Every narration line the session emits is appended to output, which the checks below
            // search.
            using (var session = new GameSession(output.Add, worldPath, false, false, savePath))
            {
                session.StartNewGame();
                session.ProcessCommandLine("stats");
                if (!output.Any(line => line.Contains("Intelligence", StringComparison.Ordinal)) || output.Any(line => line.Contains("Ingenuity", StringComparison.Ordinal))) failures.Add("The stats command does not expose the approved four-attribute model.");
                // Output is cleared before each command whose narration is checked, so lines from
                // earlier commands cannot satisfy it.
                output.Clear(); session.ProcessCommandLine("search");
                if (session.GetViewState().Gold < 10 || !output.Any(line => line.Contains("purse", StringComparison.OrdinalIgnoreCase))) failures.Add("The hinted laboratory coin discovery could not be searched and collected.");
                output.Clear(); session.ProcessCommandLine("take scroll of fireball");
                if (equippedWeapon is not null && secondWeapon is not null)
                {
                    session.ProcessCommandLine("take " + equippedWeapon + " from arsenal chest");
                    session.ProcessCommandLine("take " + secondWeapon + " from arsenal chest");
                    session.ProcessCommandLine("equip " + equippedWeapon);
                }
                // The button triggers the generator in the preparation chamber, and moving east
                // enters the arena where the encounter should be waiting.
                session.ProcessCommandLine("hit trial button"); session.ProcessCommandLine("east");
                if (session.GetViewState().Encounter is null)
                {
                    failures.Add("Hitting an authored encounter trigger did not generate an arena encounter.");
                }
                // A generated wave is an authored two-creature encounter; the reusable
                // spawn point's ordinary Minimum/Maximum group size must not cap it to one.
                else
                {
                    var generatedWave = session.GetViewState().Encounter;
                    if (generatedWave is null || generatedWave.Members is not { Count: 2 } || generatedWave.TotalActiveCount != 2)
                        failures.Add("A generated two-member wave was incorrectly capped by the reusable spawn point's ordinary group size.");
                }
                // Null when no encounter exists, which skips the override check.
                var firstName = session.GetViewState().Encounter?.Members.FirstOrDefault()?.Name;
                if (firstName is not null && secondWeapon is not null && equippedWeapon is not null)
                {
                    // The "with" clause uses the second weapon for one attack. The inventory must
                    // still show the first weapon with its equipped marker afterwards.
                    session.ProcessCommandLine("attack " + firstName + " with " + secondWeapon);
                    if (!session.GetViewState().Inventory.Any(item => item.Contains(equippedWeapon + " — equipped", StringComparison.Ordinal))) failures.Add("A one-round weapon override replaced the player's equipped weapon.");
                }
                // If the encounter has already ended, the player goes back, re-triggers it and
                // returns, so the Fireball cast has targets.
                if (session.GetViewState().Encounter is null) { session.ProcessCommandLine("west"); session.ProcessCommandLine("press trial button"); session.ProcessCommandLine("east"); }
                output.Clear(); session.ProcessCommandLine("cast fireball");
                // The scroll must now show 19 of 20 charges, meaning exactly one charge was spent.
                if (!session.GetViewState().Inventory.Any(item => item.Contains("19/20 charges", StringComparison.Ordinal))) failures.Add("Casting Fireball did not consume exactly one scroll charge.");
                if (!output.Any(line => line.Contains("fire", StringComparison.OrdinalIgnoreCase) || line.Contains("resist", StringComparison.OrdinalIgnoreCase))) failures.Add("Fireball produced no casting or resistance narration.");
                // Checks the parser on its own: the creature must become the noun and the weapon
                // the target.
                var verbParse = CommandParser.Parse("attack creature with dagger");
                if (verbParse.Type != CommandType.Attack || verbParse.Noun != "creature" || verbParse.Target != "dagger") failures.Add("One-round weapon override syntax did not preserve creature and weapon targets.");
            }
        }
        catch (Exception ex) { failures.Add($"Regression threw {ex.GetType().Name}: {ex.Message}"); }
        finally { try { Directory.Delete(root, true); } catch { } }
        // The passed count is the fixed total minus the number of recorded messages.
        return new CombatMagicRegressionResult(AssertionCount - failures.Count, AssertionCount, failures);
    }
}
