/*
 * Builds throwaway world databases in a temporary folder to exercise creature package export,
 * inspection, import and reference-aware deletion, collecting one message per failed expectation.
 * Run seeds a source world with a selected creature and an unrelated creature, each with its own
 * attack and spell, and writes their asset files. It then exports only the selected creature,
 * imports it into an empty destination world and checks what arrived. A second import tests
 * add-as-new conflict handling, and a separate database then checks deletion. Any exception
 * becomes a failure message, and the finally block removes the temporary folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

/// <summary>Headless regression checks for reusable creature exchange packages.</summary>
public static class CreaturePackageRegression
{
    /// <summary>
    /// Shared content for every asset file the checks write; the checks only test whether files
    /// exist, never what they contain.
    /// </summary>
    private static readonly byte[] AssetBytes = [1, 3, 3, 7, 9];

    /// <summary>
    /// The returned failure list is empty when every expectation held; an exception ends the
    /// remaining checks and is recorded as its full text.
    /// </summary>
    public static CreaturePackageRegressionResult Run()
    {
        var failures = new List<string>();
        // A fresh GUID in the folder name keeps separate runs from sharing or overwriting each
        // other's files.
        var root = Path.Combine(Path.GetTempPath(), $"Bratano-CreaturePackageCheck-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var source = Path.Combine(root, "source.sudosworld");
        var destination = Path.Combine(root, "destination.sudosworld");
        var package = Path.Combine(root, "selected.sudoscreatures");
        try
        {
            // Kept outside the context block because the generated key is needed later to select
            // the creature for export.
            int selectedId;
            using (var context = new WorldDbContext(source))
            {
                WorldDatabaseSchema.Migrate(context);
                var wantedSpell = new SpellDefinition
                {
                    DefinitionKey = "spell-wanted", Name = "Mind Spark", BasePower = 4
                };
                // This spell belongs only to the unrelated creature, so finding it in the
                // destination would show that export pulled in unrelated definitions.
                var unusedSpell = new SpellDefinition
                {
                    DefinitionKey = "spell-unrelated", Name = "Unused Doom", BasePower = 99
                };
                context.SpellDefinitions.AddRange(wantedSpell, unusedSpell);
                var creature = new MonsterDefinition
                {
                    DefinitionKey = "creature-selected",
                    Name = "Export Drake",
                    EncounterPortraitPath = "drake-left.png",
                    AlternateEncounterPortraitPaths = "drake-front.png\ndrake-right.png",
                    MaxHealth = 33
                };
                var unrelatedCreature = new MonsterDefinition
                {
                    DefinitionKey = "creature-unrelated", Name = "Stay Behind"
                };
                context.MonsterDefinitions.AddRange(creature, unrelatedCreature);
                // Saving here assigns the database Ids that the attack and spell links below must
                // reference.
                context.SaveChanges();
                selectedId = creature.Id;
                context.MonsterAttacks.Add(new MonsterAttack
                {
                    MonsterDefinitionId = creature.Id,
                    Name = "Roar",
                    SoundEffectPath = "roar.wav"
                });
                // The unrelated creature gets its own attack and spell link so the checks can show
                // that neither leaks into the package.
                context.MonsterAttacks.Add(new MonsterAttack
                {
                    MonsterDefinitionId = unrelatedCreature.Id,
                    Name = "Unrelated Attack"
                });
                context.MonsterSpells.Add(new MonsterSpell
                {
                    MonsterDefinitionId = creature.Id,
                    SpellDefinitionId = wantedSpell.Id,
                    CastingText = "The drake gathers thought."
                });
                context.MonsterSpells.Add(new MonsterSpell
                {
                    MonsterDefinitionId = unrelatedCreature.Id,
                    SpellDefinitionId = unusedSpell.Id
                });
                context.SaveChanges();
            }

            // Creates the four files the export should carry: three portraits and one attack
            // sound.
            foreach (var filename in new[] { "drake-left.png", "drake-front.png", "drake-right.png" })
                WriteAsset(source, AdventureAssetKind.CreaturePortrait, filename);
            WriteAsset(source, AdventureAssetKind.SoundEffectAudio, "roar.wav");

            // The destination starts as an empty migrated world, so the first import has nothing
            // to conflict with.
            using (var context = new WorldDbContext(destination)) WorldDatabaseSchema.Migrate(context);

            var service = new CreaturePackageService();
            var export = service.Export(source, [selectedId], package, null);
            // Four assets comes from three portraits plus one sound effect.
            if (export.CreatureCount != 1 || export.AssetCount != 4 || !File.Exists(package))
                failures.Add("Selective export did not create the expected one-creature package and four owned assets.");

            var inspection = service.Inspect(destination, package);
            if (inspection.Creatures.Count != 1 || inspection.Creatures[0].Name != "Export Drake"
                                                || inspection.Creatures[0].HasConflict)
                failures.Add("Package inspection did not report the selected creature correctly.");

            // Skip only matters on a conflict, and inspection just reported none, so one creature
            // and four assets are expected.
            var importResult = service.Import(destination, package,
                [new CreatureImportChoice("creature-selected", true, CreatureImportConflictAction.Skip)]);
            if (importResult.ImportedCount != 1 || importResult.AssetCount != 4)
                failures.Add("Initial creature import returned incorrect totals.");

            using (var context = new WorldDbContext(destination))
            {
                // Single throws if the key is missing or duplicated, and the catch block then
                // records that as a failure.
                var imported = context.MonsterDefinitions.Single(item => item.DefinitionKey == "creature-selected");
                if (context.MonsterDefinitions.Any(item => item.Name == "Stay Behind")
                    || context.MonsterAttacks.Count(item => item.MonsterDefinitionId == imported.Id) != 1
                    || context.MonsterAttacks.Single(item => item.MonsterDefinitionId == imported.Id).Name != "Roar")
                    failures.Add("Import included unrelated creatures or attacks, or lost the selected attack.");
                // The spell is looked up by name rather than by Id, because the destination
                // assigns its own keys.
                var wantedSpell = context.SpellDefinitions.SingleOrDefault(item => item.Name == "Mind Spark");
                if (wantedSpell == null
                    || context.SpellDefinitions.Any(item => item.Name == "Unused Doom")
                    || context.MonsterSpells.Count(item => item.MonsterDefinitionId == imported.Id
                        && item.SpellDefinitionId == wantedSpell.Id) != 1)
                    failures.Add("Import did not limit reusable spells to the selected creature's dependency.");

                // Each imported file name must resolve to an existing file in the destination's
                // own asset storage.
                var paths = CreaturePortraitSet.GetPaths(imported);
                var attack = context.MonsterAttacks.Single(item => item.MonsterDefinitionId == imported.Id);
                if (paths.Count != 3
                    || paths.Any(path => !File.Exists(AdventureAssetPaths.Resolve(destination,
                        AdventureAssetKind.CreaturePortrait, path)))
                    || attack.SoundEffectPath is null
                    || !File.Exists(AdventureAssetPaths.Resolve(destination, AdventureAssetKind.SoundEffectAudio,
                        attack.SoundEffectPath)))
                    failures.Add("Imported portrait or sound dependencies were missing.");
            }

            // Inspecting the same package again must now flag the creature, because its definition
            // key already exists in the destination.
            var conflict = service.Inspect(destination, package);
            if (!conflict.Creatures.Single().HasConflict)
                failures.Add("Existing creature conflict was not detected.");
            // With AddAsNew the second copy is expected to be renamed with a "#2" suffix, which
            // leaves exactly two drakes.
            service.Import(destination, package,
                [new CreatureImportChoice("creature-selected", true, CreatureImportConflictAction.AddAsNew)]);
            using (var context = new WorldDbContext(destination))
                if (context.MonsterDefinitions.Count(item => item.Name == "Export Drake"
                        || item.Name == "Export Drake #2") != 2
                    || !context.MonsterDefinitions.Any(item => item.Name == "Export Drake #2"))
                    failures.Add("Add as new did not create an independent numbered creature.");
            VerifyReferenceAwareDeletion(root, failures);
        }
        catch (Exception ex) { failures.Add(ex.ToString()); }
        finally
        {
            // Releases pooled SQLite connections so the database files are not held open when the
            // folder is deleted.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }

        return new CreaturePackageRegressionResult(10, failures);
    }

    /// <summary>
    /// Writes into the folder that AdventureAssetPaths derives for this world and asset kind,
    /// creating it if needed, so that Resolve later finds the same file.
    /// </summary>
    private static void WriteAsset(string worldPath, AdventureAssetKind kind, string filename)
    {
        var directory = AdventureAssetPaths.GetStorageRoot(worldPath, kind);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, filename), AssetBytes);
    }

    /// <summary>
    /// Two creatures share one portrait, one sound and one spell. Deleting the first must leave
    /// every shared item in place. Deleting the second, now the last user, must remove exactly one
    /// portrait file and one sound file.
    /// </summary>
    private static void VerifyReferenceAwareDeletion(string root, ICollection<string> failures)
    {
        var path = Path.Combine(root, "delete.sudosworld");
        int firstId;
        int secondId;
        int spellId;
        using (var context = new WorldDbContext(path))
        {
            WorldDatabaseSchema.Migrate(context);
            var spell = new SpellDefinition { DefinitionKey = "shared-delete-spell", Name = "Shared Spell" };
            var first = new MonsterDefinition
            {
                DefinitionKey = "delete-first", Name = "Delete First", EncounterPortraitPath = "shared.png"
            };
            var second = new MonsterDefinition
            {
                DefinitionKey = "delete-second", Name = "Delete Second", EncounterPortraitPath = "shared.png"
            };
            // Saving both creatures and the spell in one call gives all three Ids before the
            // dependent rows are added.
            context.AddRange(spell, first, second);
            context.SaveChanges();
            firstId = first.Id;
            secondId = second.Id;
            spellId = spell.Id;
            context.MonsterAttacks.AddRange(
                new MonsterAttack { MonsterDefinitionId = first.Id, Name = "First", SoundEffectPath = "shared.wav" },
                new MonsterAttack { MonsterDefinitionId = second.Id, Name = "Second", SoundEffectPath = "shared.wav" });
            context.MonsterSpells.AddRange(
                new MonsterSpell { MonsterDefinitionId = first.Id, SpellDefinitionId = spell.Id },
                new MonsterSpell { MonsterDefinitionId = second.Id, SpellDefinitionId = spell.Id });
            context.SaveChanges();
        }

        WriteAsset(path, AdventureAssetKind.CreaturePortrait, "shared.png");
        WriteAsset(path, AdventureAssetKind.SoundEffectAudio, "shared.wav");
        var service = new WorldAuthoringService(path);
        // The second creature still references both files, so this deletion must report zero files
        // removed and leave them on disk.
        var firstDeletion = service.DeleteMonster(firstId);
        if (firstDeletion.PortraitFilesDeleted != 0 || firstDeletion.SoundFilesDeleted != 0
            || !File.Exists(AdventureAssetPaths.Resolve(path, AdventureAssetKind.CreaturePortrait, "shared.png"))
            || !File.Exists(AdventureAssetPaths.Resolve(path, AdventureAssetKind.SoundEffectAudio, "shared.wav")))
            failures.Add("Deleting one creature removed an asset still referenced by another creature.");

        using (var context = new WorldDbContext(path))
        {
            // Attacks and spell links belong to the creature and must go with it, while the spell
            // definition itself must survive.
            if (context.MonsterAttacks.Any(item => item.MonsterDefinitionId == firstId)
                || context.MonsterSpells.Any(item => item.MonsterDefinitionId == firstId)
                || !context.SpellDefinitions.Any(item => item.Id == spellId))
                failures.Add("Creature deletion did not remove owned attacks/spell assignments while preserving the reusable spell.");
        }

        // With no remaining references, the portrait and the sound each count as one deleted file
        // and must be gone from disk.
        var secondDeletion = service.DeleteMonster(secondId);
        if (secondDeletion.PortraitFilesDeleted != 1 || secondDeletion.SoundFilesDeleted != 1
            || File.Exists(AdventureAssetPaths.Resolve(path, AdventureAssetKind.CreaturePortrait, "shared.png"))
            || File.Exists(AdventureAssetPaths.Resolve(path, AdventureAssetKind.SoundEffectAudio, "shared.wav")))
            failures.Add("Deleting the final asset user did not remove its now-unreferenced portrait and sound.");
    }
}

/// <summary>Outcome of headless creature exchange regression checks.</summary>
public sealed record CreaturePackageRegressionResult(
    int Total,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// For example, a Total of 10 with 3 failures gives 7 passed. A caught exception counts as one
    /// of those failures.
    /// </summary>
    public int Passed => Total - Failures.Count;
    public bool IsSuccess => Failures.Count == 0;
}

/// <summary>Creature summary displayed before reusable package import.</summary>
public sealed record CreaturePackageEntry(string DefinitionKey, string Name, bool HasConflict);

/// <summary>Reusable creature package summary.</summary>
public sealed record CreaturePackageInspection(
    string PackagePath,
    IReadOnlyList<CreaturePackageEntry> Creatures);
