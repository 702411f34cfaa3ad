/*
 * Exports chosen monster definitions from a world database into a zip package and imports them
 * into another world. Export reads each monster with its attacks and spell uses, collects every
 * portrait and sound file it refers to under a "Kind:path" key, writes each file with its SHA-256
 * and size, then writes the content.json manifest. The archive is built in a temporary file and
 * moved into place at the end. Inspect and Import both start with ReadPackage, which validates the
 * whole archive before anything else happens. Import extracts the needed assets, maps their keys
 * to the new filenames, and adds or overwrites monsters, attacks and spell uses in one
 * transaction, deleting the extracted files if any step fails.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed class CreaturePackageService
{
    /// <summary>
    /// ReadPackage rejects any package whose FormatVersion differs from this value, so raising it
    /// makes existing packages unreadable.
    /// </summary>
    public const int CurrentFormatVersion = 1;
    public const string PackageExtension = ".sudoscreatures";
    /// <summary>
    /// Export and ReadPackage share these options, so property names written on export match on
    /// read. Web defaults use camelCase names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// ReadPackage enforces these limits. This one caps each asset's declared size at 256 MiB, the
    /// next caps the sum of uncompressed entry lengths at 1 GiB, and the last caps the number of
    /// entries. Export does not check them.
    /// </summary>
    private const long MaximumEntryBytes = 256L * 1024 * 1024;
    private const long MaximumPackageBytes = 1024L * 1024 * 1024;
    private const int MaximumEntries = 2000;

    /// <summary>
    /// Ids with no matching monster are ignored. If none match, the method throws after the
    /// database is closed. The fallback opener is consulted only for assets missing from the
    /// world's own storage.
    /// </summary>
    public CreaturePackageExportResult Export(string worldPath, IReadOnlyCollection<int> monsterIds, string packagePath,
        Func<AdventureAssetKind, string, Stream?>? fallbackAssetOpener = null)
    {
        string full = Path.GetFullPath(packagePath);
        // Appends the extension only when it is missing, compared case-insensitively. For example,
        // "goblins" becomes "goblins.sudoscreatures", while "Goblins.SUDOSCREATURES" is kept
        // unchanged.
        string destination = string.Equals(Path.GetExtension(full), PackageExtension, StringComparison.OrdinalIgnoreCase) ? full : full + PackageExtension;
        List<PackagedCreature> creatures = new();
        Dictionary<string, (AdventureAssetKind Kind, string Path)> assetSources = new(StringComparer.OrdinalIgnoreCase);
        // Keys are "Kind:path" and compared case-insensitively, so a portrait shared by several
        // creatures is packed once. TryAdd keeps the casing of the first path seen, e.g. "orc.png"
        // then "ORC.PNG" both map to the entry for "orc.png".
        string AddAsset(AdventureAssetKind kind, string path)
        {
            string key = $"{kind}:{path}";
            assetSources.TryAdd(key, (kind, path));
            return key;
        }
        using (WorldDbContext world = new(worldPath))
        {
            // Migration runs before the query so the schema matches the model being read.
            WorldDatabaseSchema.Migrate(world);
            // Ordering by Id gives a stable creature order in the manifest.
            foreach (MonsterDefinition monster in world.MonsterDefinitions.AsNoTracking().Where(item => monsterIds.Contains(item.Id)).OrderBy(item => item.Id).ToList())
            {
                List<string> portraits = CreaturePortraitSet.GetPaths(monster).Select(path => AddAsset(AdventureAssetKind.CreaturePortrait, path)).ToList();
                // Attacks are materialised with ToList before the Select, because AddAsset is a
                // local function that cannot run inside the database query. A blank sound path
                // becomes a null key.
                List<PackagedAttack> attacks = world.MonsterAttacks.AsNoTracking().Where(item => item.MonsterDefinitionId == monster.Id).OrderBy(item => item.Id).ToList()
                    .Select(attack => new PackagedAttack(attack.Name, attack.HitText, attack.MissText,
                        string.IsNullOrWhiteSpace(attack.SoundEffectPath) ? null : AddAsset(AdventureAssetKind.SoundEffectAudio, attack.SoundEffectPath),
                        attack.DamageMultiplier, attack.AccuracyModifier, attack.SelectionWeight)).ToList();
                // This is an inner join, so a spell use whose spell row does not exist is dropped.
                // The full spell definition is embedded so Import can match it or recreate it.
                List<PackagedSpellUse> spells = world.MonsterSpells.AsNoTracking().Where(item => item.MonsterDefinitionId == monster.Id).OrderBy(item => item.Id)
                    .Join(world.SpellDefinitions.AsNoTracking(), use => use.SpellDefinitionId, spell => spell.Id, (use, spell) => new { use, spell }).ToList()
                    .Select(item => new PackagedSpellUse(ToSpell(item.spell), item.use.CastingText, item.use.CompletionText, item.use.ResistedText,
                        item.use.InterruptedText, item.use.CastingRounds, item.use.CooldownRounds, item.use.SelectionWeight, item.use.PowerModifier,
                        item.use.CanBeInterrupted)).ToList();
                creatures.Add(new PackagedCreature(ToDefinition(monster), portraits, attacks, spells));
            }
        }
        if (creatures.Count == 0)
        {
            throw new InvalidOperationException("Choose at least one creature to export.");
        }

        // The archive is built under a hidden temporary name beside the destination and moved
        // over it only when complete.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Uses the same directory as the destination, so the final Move is a rename there. For
        // example, "out/goblins.sudoscreatures" is built as "out/.goblins.sudoscreatures.<32 hex
        // digits>.tmp".
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            List<PackagedAsset> assets = new();
            // The using block must close the archive, which writes the zip directory, before the
            // file is moved.
            using (ZipArchive archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                // A missing asset makes ReadAsset throw. The finally block then removes the
                // partial temporary file.
                foreach ((string key, (AdventureAssetKind kind, string path)) in assetSources)
                {
                    byte[] bytes = ReadAsset(worldPath, kind, path, fallbackAssetOpener);
                    // Produces "assets/<kind directory>/<normalised path>" with forward slashes.
                    // ReadPackage requires that "assets/" prefix.
                    string entryPath = $"assets/{AdventureAssetPaths.KindDirectory(kind)}/{AdventureAssetPaths.NormalizeRelativePath(path).Replace(Path.DirectorySeparatorChar, '/')}";
                    using (Stream output = archive.CreateEntry(entryPath, CompressionLevel.Optimal).Open())
                    {
                        output.Write(bytes);
                    }
                    // The hash and size are taken from the same bytes that were written, and
                    // ReadPackage verifies both against the archive entry.
                    assets.Add(new PackagedAsset(kind, path, entryPath, Convert.ToHexString(SHA256.HashData(bytes)), bytes.LongLength));
                }
                using Stream content = archive.CreateEntry("content.json", CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(content, new CreaturePackage(CurrentFormatVersion, DateTimeOffset.UtcNow, creatures, assets), JsonOptions);
            }
            // Replaces any existing package. After a successful move the temporary file is gone,
            // so the finally block has nothing to delete.
            File.Move(temporary, destination, overwrite: true);
            return new CreaturePackageExportResult(destination, creatures.Count, assets.Count);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Lists each packaged creature and flags it when the world already has a monster with the same
    /// key or the same name, ignoring case. No monster rows are changed.
    /// </summary>
    public CreaturePackageInspection Inspect(string worldPath, string packagePath)
    {
        CreaturePackage package = ReadPackage(packagePath);
        using WorldDbContext world = new(worldPath);
        WorldDatabaseSchema.Migrate(world);
        // Loads all existing key/name pairs once, then compares them in memory with
        // OrdinalIgnoreCase.
        List<(string DefinitionKey, string Name)> existing = world.MonsterDefinitions
            .AsNoTracking()
            .Select(item => new { item.DefinitionKey, item.Name })
            .ToList()
            .Select(item => (item.DefinitionKey, item.Name))
            .ToList();
        return new CreaturePackageInspection(Path.GetFullPath(packagePath), package.Creatures.Select(creature => new CreaturePackageEntry(
            creature.Definition.DefinitionKey,
            creature.Definition.Name,
            existing.Any(item => item.DefinitionKey.Equals(creature.Definition.DefinitionKey, StringComparison.OrdinalIgnoreCase) ||
                                 item.Name.Equals(creature.Definition.Name, StringComparison.OrdinalIgnoreCase)))).ToList());
    }

    public CreaturePackageImportResult Import(string worldPath, string packagePath, IReadOnlyCollection<CreatureImportChoice> choices)
    {
        CreaturePackage package = ReadPackage(packagePath);
        // Choices are keyed by DefinitionKey ignoring case. ToDictionary throws if two choices
        // share a key that differs only in case.
        Dictionary<string, CreatureImportChoice> choiceMap = choices.ToDictionary(item => item.DefinitionKey, StringComparer.OrdinalIgnoreCase);
        // Packaged creatures with no matching choice, or whose choice has Import false, are left
        // out.
        List<PackagedCreature> candidates = package.Creatures.Where(item => choiceMap.TryGetValue(item.Definition.DefinitionKey, out CreatureImportChoice? choice) && choice.Import).ToList();
        if (candidates.Count == 0)
        {
            throw new InvalidOperationException("Choose at least one creature to import.");
        }

        Dictionary<string, string> assetMap = new(StringComparer.OrdinalIgnoreCase);
        List<string> writtenAssets = new();
        int skipped = 0;
        // Maps an asset key to the filename written during this import. An unknown key throws
        // inside the try, which rolls everything back.
        string ResolveAsset(string key) => assetMap.TryGetValue(key, out string? resolved)
            ? resolved
            : throw new InvalidDataException($"Required asset '{key}' is missing.");
        using ZipArchive archive = ZipFile.OpenRead(Path.GetFullPath(packagePath));
        using WorldDbContext world = new(worldPath);
        WorldDatabaseSchema.Migrate(world);
        // Drops creatures marked Skip that clash with an existing monster by key or by lowercase
        // name. Every other action is kept, and the difference is reported as skipped.
        List<PackagedCreature> work = candidates.Where(item => choiceMap[item.Definition.DefinitionKey].ConflictAction != CreatureImportConflictAction.Skip ||
            !world.MonsterDefinitions.Any(candidate => candidate.DefinitionKey == item.Definition.DefinitionKey || candidate.Name.ToLower() == item.Definition.Name.ToLower())).ToList();
        skipped = candidates.Count - work.Count;
        // Only assets referenced by creatures that remain are extracted.
        HashSet<string> requiredAssetKeys = work.SelectMany(CreatureAssetKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        using IDbContextTransaction transaction = world.Database.BeginTransaction();
        try
        {
            // Rebuilds the "Kind:path" key the same way AddAsset did on export, so manifest assets
            // can be matched to creature references.
            foreach (PackagedAsset asset in package.Assets.Where(item => requiredAssetKeys.Contains($"{item.Kind}:{item.OriginalPath}")))
            {
                ZipArchiveEntry? entry = archive.GetEntry(asset.EntryPath) ?? throw new InvalidDataException($"Package asset '{asset.EntryPath}' is missing.");
                string root = AdventureAssetPaths.GetStorageRoot(worldPath, asset.Kind);
                Directory.CreateDirectory(root);
                // Only the file name of the original path is kept, so nested folders are flattened
                // into the kind's storage root. Later lookups store this filename, not the full
                // path.
                string filename = AdventureAssetPaths.MakeUniqueFilename(root, Path.GetFileName(asset.OriginalPath));
                string destination = Path.Combine(root, filename);
                using (Stream input = entry.Open())
                using (FileStream output = File.Create(destination))
                {
                    input.CopyTo(output);
                }
                // Recorded so the catch block can delete the file if a later step fails.
                writtenAssets.Add(destination);
                assetMap[$"{asset.Kind}:{asset.OriginalPath}"] = filename;
            }

            foreach (PackagedCreature item in work)
            {
                CreatureImportChoice choice = choiceMap[item.Definition.DefinitionKey];
                // A key match takes priority. A case-insensitive name match is tried only when no
                // key matches.
                MonsterDefinition? existing = world.MonsterDefinitions.FirstOrDefault(candidate => candidate.DefinitionKey == item.Definition.DefinitionKey) ??
                    world.MonsterDefinitions.FirstOrDefault(candidate => candidate.Name.ToLower() == item.Definition.Name.ToLower());
                // The existing row is reused only for Overwrite. Otherwise a new row is created
                // with a fresh GUID key.
                MonsterDefinition target = existing is not null && choice.ConflictAction == CreatureImportConflictAction.Overwrite
                    ? existing
                    : new MonsterDefinition { DefinitionKey = Guid.NewGuid().ToString("D") };
                // An Id of 0 marks a row that has not been saved, so only new rows are added.
                if (target.Id == 0)
                {
                    world.MonsterDefinitions.Add(target);
                }
                CopyDefinition(item.Definition, target);
                // For AddAsNew with a clash, the name always gets a suffix, even when the clash
                // was on the key only. For example, "Goblin" becomes "Goblin #2", or "Goblin #3"
                // if that is taken.
                if (existing is not null && choice.ConflictAction == CreatureImportConflictAction.AddAsNew)
                {
                    target.Name = UniqueCreatureName(world, item.Definition.Name);
                }
                // With no clash and an action other than AddAsNew, the packaged key is kept when
                // no monster or spell uses it. For AddAsNew, the random key from above stays. An
                // overwritten row keeps its own key, because CopyDefinition does not copy keys.
                if (existing is null && choice.ConflictAction != CreatureImportConflictAction.AddAsNew)
                {
                    target.DefinitionKey = UniqueDefinitionKey(world, item.Definition.DefinitionKey);
                }

                // The first portrait key becomes the main portrait and the rest become alternates.
                // An empty list clears the main portrait.
                target.EncounterPortraitPath = item.PortraitAssetKeys.Count > 0 ? ResolveAsset(item.PortraitAssetKeys[0]) : null;
                target.AlternateEncounterPortraitPaths = CreaturePortraitSet.SerializeAlternates(item.PortraitAssetKeys.Skip(1).Select(ResolveAsset));
                // Saving here gives new rows their Id, which the attack and spell rows below need.
                world.SaveChanges();
                // Overwrite removes the old attacks and spell uses before the packaged ones are
                // added. The removals are saved by the next SaveChanges.
                if (target.Id != 0 && existing is not null && choice.ConflictAction == CreatureImportConflictAction.Overwrite)
                {
                    world.MonsterAttacks.RemoveRange(world.MonsterAttacks.Where(row => row.MonsterDefinitionId == target.Id));
                    world.MonsterSpells.RemoveRange(world.MonsterSpells.Where(row => row.MonsterDefinitionId == target.Id));
                }
                foreach (PackagedAttack attack in item.Attacks)
                {
                    world.MonsterAttacks.Add(new MonsterAttack
                    {
                        MonsterDefinitionId = target.Id,
                        Name = attack.Name,
                        HitText = attack.HitText,
                        MissText = attack.MissText,
                        SoundEffectPath = attack.SoundAssetKey is null ? null : ResolveAsset(attack.SoundAssetKey),
                        DamageMultiplier = attack.DamageMultiplier,
                        AccuracyModifier = attack.AccuracyModifier,
                        SelectionWeight = attack.SelectionWeight
                    });
                }

                foreach (PackagedSpellUse use in item.Spells)
                {
                    // May create and save a new spell row when no identical spell exists.
                    SpellDefinition spell = ResolveSpell(world, use.Definition);
                    world.MonsterSpells.Add(new MonsterSpell
                    {
                        MonsterDefinitionId = target.Id,
                        SpellDefinitionId = spell.Id,
                        CastingText = use.CastingText,
                        CompletionText = use.CompletionText,
                        ResistedText = use.ResistedText,
                        InterruptedText = use.InterruptedText,
                        CastingRounds = use.CastingRounds,
                        CooldownRounds = use.CooldownRounds,
                        SelectionWeight = use.SelectionWeight,
                        PowerModifier = use.PowerModifier,
                        CanBeInterrupted = use.CanBeInterrupted
                    });
                }

                world.SaveChanges();
            }

            // Commits only after every creature has been saved. The extracted files stay on disk.
            transaction.Commit();
            return new CreaturePackageImportResult(work.Count, skipped, writtenAssets.Count);
        }
        catch
        {
            // Rolls back the database, then deletes every file extracted in this call, then
            // rethrows the original exception.
            transaction.Rollback();
            foreach (string written in writtenAssets)
            {
                if (File.Exists(written)) File.Delete(written);
            }
            throw;
        }
    }

    /// <summary>
    /// Opens and validates the archive, then returns the deserialized manifest. It closes the
    /// archive again, so Import reopens it. Every check here runs before Import writes anything.
    /// </summary>
    private static CreaturePackage ReadPackage(string packagePath)
    {
        string full = Path.GetFullPath(packagePath);
        if (!File.Exists(full)) throw new FileNotFoundException("The creature package could not be found.", full);
        using ZipArchive archive = ZipFile.OpenRead(full);
        // Length is the uncompressed size recorded for each entry, so the 1 GiB total limits
        // expanded content, not file size.
        if (archive.Entries.Count > MaximumEntries || archive.Entries.Sum(item => item.Length) > MaximumPackageBytes)
        {
            throw new InvalidDataException("The creature package exceeds the safety limits.");
        }
        ZipArchiveEntry manifest = archive.GetEntry("content.json") ?? throw new InvalidDataException("The creature package has no content manifest.");
        // The manifest is capped at 4 MiB before it is deserialized.
        if (manifest.Length > 4L * 1024 * 1024) throw new InvalidDataException("The creature package manifest is too large.");
        using Stream stream = manifest.Open();
        var package = JsonSerializer.Deserialize<CreaturePackage>(stream, JsonOptions) ?? throw new InvalidDataException("The creature package manifest is invalid.");
        if (package.FormatVersion != CurrentFormatVersion) throw new InvalidDataException($"Creature package format {package.FormatVersion} is not supported.");
        if (package.Creatures.Count == 0) throw new InvalidDataException("The creature package is empty.");
        // Keys are compared ignoring case, matching the comparer of the choice map in Import,
        // which looks creatures up by this key.
        if (package.Creatures.Select(item => item.Definition.DefinitionKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != package.Creatures.Count)
        {
            throw new InvalidDataException("The creature package contains duplicate creature identities.");
        }
        foreach (PackagedAsset asset in package.Assets)
        {
            // The entry path must start with "assets/" and contain no ".." anywhere. The declared
            // size must be between 0 and 256 MiB.
            if (!asset.EntryPath.StartsWith("assets/", StringComparison.Ordinal) || asset.EntryPath.Contains("..") || asset.Size < 0 || asset.Size > MaximumEntryBytes)
            {
                throw new InvalidDataException("The creature package contains an unsafe asset entry.");
            }
            string extension = Path.GetExtension(asset.OriginalPath);
            // The allowed extensions depend on the kind. The extension of OriginalPath matters
            // because the imported file takes its name from it.
            string[] extensions = asset.Kind == AdventureAssetKind.CreaturePortrait
                ? new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif" }
                : new[] { ".wav", ".mp3", ".aiff", ".aif" };
            // Any kind other than portrait or sound effect is rejected, whatever its extension.
            if (!(asset.Kind == AdventureAssetKind.CreaturePortrait || asset.Kind == AdventureAssetKind.SoundEffectAudio) || !extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Package asset '{asset.OriginalPath}' has an unsupported type.");
            }
            ZipArchiveEntry? entry = archive.GetEntry(asset.EntryPath);
            if (entry is null) throw new InvalidDataException($"Package asset '{asset.EntryPath}' is missing.");
            // The size is checked before the entry is read, so the payload loaded into memory
            // below is never larger than the 256 MiB limit.
            if (entry.Length != asset.Size) throw new InvalidDataException($"Package asset '{asset.EntryPath}' has an unexpected size.");
            using Stream input = entry.Open();
            using MemoryStream payload = new();
            input.CopyTo(payload);
            // ToHexString gives uppercase hex, so the comparison ignores case.
            string hash = Convert.ToHexString(SHA256.HashData(payload.ToArray()));
            if (!hash.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Package asset '{asset.EntryPath}' failed its checksum.");
        }
        return package;
    }

    /// <summary>
    /// Looks in the world's storage first, then asks the fallback. A null fallback, or one that
    /// returns null, produces FileNotFoundException. The fallback's stream is disposed here.
    /// </summary>
    private static byte[] ReadAsset(string worldPath, AdventureAssetKind kind, string path, Func<AdventureAssetKind, string, Stream?>? fallback)
    {
        string candidate = AdventureAssetPaths.Resolve(worldPath, kind, path);
        if (File.Exists(candidate)) return File.ReadAllBytes(candidate);
        using Stream stream = fallback?.Invoke(kind, path) ?? throw new FileNotFoundException($"Referenced creature asset '{path}' could not be found.");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Returns every portrait key plus each non-null attack sound key. Spells carry no assets.
    /// </summary>
    private static IEnumerable<string> CreatureAssetKeys(PackagedCreature creature) => creature.PortraitAssetKeys
        .Concat(creature.Attacks.Where(item => item.SoundAssetKey is not null).Select(item => item.SoundAssetKey!));

    /// <summary>
    /// Candidates match by key or by lowercase name, but one is reused only when SpellEquals finds
    /// every field identical. Otherwise a new spell is created and saved at once so its Id is
    /// available.
    /// </summary>
    private static SpellDefinition ResolveSpell(WorldDbContext world, PackagedSpell definition)
    {
        SpellDefinition? existing = world.SpellDefinitions.Where(item => item.DefinitionKey == definition.DefinitionKey || item.Name.ToLower() == definition.Name.ToLower()).ToList().FirstOrDefault(item => SpellEquals(item, definition));
        if (existing is not null) return existing;
        string name = UniqueSpellName(world, definition.Name);
        SpellDefinition spell = new() { DefinitionKey = UniqueDefinitionKey(world, definition.DefinitionKey) };
        CopySpell(definition, spell);
        // CopySpell sets Name from the package, so the unique name is applied afterwards.
        spell.Name = name;
        world.SpellDefinitions.Add(spell);
        world.SaveChanges();
        return spell;
    }

    /// <summary>
    /// Compares every packaged field except DefinitionKey, with ordinal, case-sensitive strings. A
    /// same-key spell with any text difference therefore leads to a new copy, such as "Fireball
    /// #2".
    /// </summary>
    private static bool SpellEquals(SpellDefinition existing, PackagedSpell packaged) =>
        existing.Name == packaged.Name && existing.Aliases == packaged.Aliases && existing.Description == packaged.Description &&
        existing.EffectType == packaged.EffectType && existing.DamageType == packaged.DamageType &&
        existing.ResistanceAttribute == packaged.ResistanceAttribute && existing.BasePower == packaged.BasePower &&
        existing.DurationRounds == packaged.DurationRounds && existing.TargetMode == packaged.TargetMode &&
        existing.MaximumTargets == packaged.MaximumTargets && existing.PlayerCastText == packaged.PlayerCastText &&
        existing.PlayerResistedText == packaged.PlayerResistedText;

    /// <summary>
    /// Starts at "#2" without trying the bare name, because it is called only when a clash exists.
    /// </summary>
    private static string UniqueCreatureName(WorldDbContext world, string name)
    {
        int suffix = 2; string candidate = $"{name} #{suffix}";
        while (world.MonsterDefinitions.Any(item => item.Name == candidate)) candidate = $"{name} #{++suffix}";
        return candidate;
    }
    /// <summary>
    /// Returns the name unchanged when it is free. Otherwise it tries "#2", "#3" and so on.
    /// </summary>
    private static string UniqueSpellName(WorldDbContext world, string name)
    {
        if (!world.SpellDefinitions.Any(item => item.Name == name)) return name;
        int suffix = 2; string candidate = $"{name} #{suffix}";
        while (world.SpellDefinitions.Any(item => item.Name == candidate)) candidate = $"{name} #{++suffix}";
        return candidate;
    }
    /// <summary>
    /// A key is accepted only if it is not blank and no monster or spell uses it. Otherwise a new
    /// GUID string is returned.
    /// </summary>
    private static string UniqueDefinitionKey(WorldDbContext world, string requested) =>
        !string.IsNullOrWhiteSpace(requested) && !world.MonsterDefinitions.Any(item => item.DefinitionKey == requested) && !world.SpellDefinitions.Any(item => item.DefinitionKey == requested)
            ? requested : Guid.NewGuid().ToString("D");

    /// <summary>
    /// Id and portrait paths are not included. Portraits travel separately as asset keys.
    /// </summary>
    private static PackagedDefinition ToDefinition(MonsterDefinition definition) => new(definition.DefinitionKey, definition.Name, definition.Aliases,
        definition.Description, definition.CombatRole, definition.Behaviour, definition.MaxHealth, definition.Strength, definition.Attack,
        definition.Defence, definition.Quickness, definition.Intelligence, definition.Resolve, definition.ChaseDistance, definition.StartsHostile,
        definition.OpeningMessage, definition.DefeatMessage, definition.TalkResponse, definition.TalkOutcome, definition.RewardAttribute,
        definition.RewardAmount, definition.GoldReward, definition.RewardResourceDefinitionId);

    private static PackagedSpell ToSpell(SpellDefinition spell) => new(spell.DefinitionKey, spell.Name, spell.Aliases, spell.Description,
        spell.EffectType, spell.DamageType, spell.ResistanceAttribute, spell.BasePower, spell.DurationRounds, spell.TargetMode,
        spell.MaximumTargets, spell.PlayerCastText, spell.PlayerResistedText);
    /// <summary>
    /// DefinitionKey and portrait paths are not copied. Intelligence and Resolve are raised to at
    /// least 1, so a packaged 0 becomes 1.
    /// </summary>
    private static void CopyDefinition(PackagedDefinition source, MonsterDefinition target)
    {
        target.Name = source.Name; target.Aliases = source.Aliases; target.Description = source.Description; target.CombatRole = source.CombatRole; target.Behaviour = source.Behaviour; target.MaxHealth = source.MaxHealth; target.Strength = source.Strength; target.Attack = source.Attack; target.Defence = source.Defence; target.Quickness = source.Quickness; target.Intelligence = Math.Max(1, source.Intelligence); target.Resolve = Math.Max(1, source.Resolve); target.ChaseDistance = source.ChaseDistance; target.StartsHostile = source.StartsHostile; target.OpeningMessage = source.OpeningMessage; target.DefeatMessage = source.DefeatMessage; target.TalkResponse = source.TalkResponse; target.TalkOutcome = source.TalkOutcome; target.RewardAttribute = source.RewardAttribute; target.RewardAmount = source.RewardAmount; target.GoldReward = source.GoldReward; target.RewardResourceDefinitionId = source.RewardResourceDefinitionId;
    }
    private static void CopySpell(PackagedSpell source, SpellDefinition target)
    {
        target.Name = source.Name; target.Aliases = source.Aliases; target.Description = source.Description; target.EffectType = source.EffectType; target.DamageType = source.DamageType; target.ResistanceAttribute = source.ResistanceAttribute; target.BasePower = source.BasePower; target.DurationRounds = source.DurationRounds; target.TargetMode = source.TargetMode; target.MaximumTargets = source.MaximumTargets; target.PlayerCastText = source.PlayerCastText; target.PlayerResistedText = source.PlayerResistedText;
    }

    /// <summary>
    /// The manifest shape. Its properties are written in camelCase by the shared JSON options.
    /// </summary>
    private sealed record CreaturePackage(int FormatVersion, DateTimeOffset CreatedUtc, List<PackagedCreature> Creatures, List<PackagedAsset> Assets);
    private sealed record PackagedCreature(PackagedDefinition Definition, List<string> PortraitAssetKeys, List<PackagedAttack> Attacks, List<PackagedSpellUse> Spells);
    private sealed record PackagedDefinition(string DefinitionKey, string Name, string Aliases, string Description, string CombatRole, string Behaviour, int MaxHealth, int Strength, int Attack, int Defence, int Quickness, int Intelligence, int Resolve, int ChaseDistance, bool StartsHostile, string OpeningMessage, string DefeatMessage, string TalkResponse, string TalkOutcome, string RewardAttribute, int RewardAmount, int GoldReward, int? RewardResourceDefinitionId);
    /// <summary>
    /// Describes one archived file: its kind, its path in the source world, its entry path, its
    /// uppercase SHA-256 hex and its byte size.
    /// </summary>
    private sealed class PackagedAsset
    {
        public PackagedAsset(AdventureAssetKind kind, string originalPath, string entryPath, string sha256, long size)
        {
            Kind = kind; OriginalPath = originalPath; EntryPath = entryPath; Sha256 = sha256; Size = size;
        }

        public AdventureAssetKind Kind { get; set; }
        public string OriginalPath { get; set; }
        public string EntryPath { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }
    private sealed record PackagedAttack(string Name, string HitText, string MissText, string? SoundAssetKey, double DamageMultiplier, int AccuracyModifier, int SelectionWeight);
    private sealed record PackagedSpell(string DefinitionKey, string Name, string Aliases, string Description, string EffectType, string DamageType, string ResistanceAttribute, int BasePower, int DurationRounds, string TargetMode, int MaximumTargets, string PlayerCastText, string PlayerResistedText);
    private sealed record PackagedSpellUse(PackagedSpell Definition, string CastingText, string CompletionText, string ResistedText, string InterruptedText, int CastingRounds, int CooldownRounds, int SelectionWeight, int PowerModifier, bool CanBeInterrupted);
}
