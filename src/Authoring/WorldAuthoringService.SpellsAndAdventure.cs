/*
 * Gives an authoring tool read and write access to one world database: spell definitions, the
 * spells each creature casts, adventure settings and colour schemes, plus a one-time copy of the
 * world file per process. Every data method opens its own context from CreateContext, reads or
 * changes rows, saves and disposes it, so no tracked entities survive between calls. Reads use
 * no-tracking queries and return records. Saves clean the edited values by trimming text, clamping
 * numbers and replacing unknown choices with defaults before writing. The backup shares a lock and
 * a set of already copied paths.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    public WorldAuthoringService(string? worldPath = null)
    {
        // A null path falls back to DbPaths.WorldDbPath, so the parameterless form edits the
        // default world.
        _worldPath = worldPath ?? DbPaths.WorldDbPath;
    }

    public string WorldPath => _worldPath;

    /// <summary>
    /// Copies the authored world at most once for this author process. This avoids
    /// filling the author's save folder while still preserving the first save made
    /// in each editing session.
    /// </summary>
    public string? EnsureSessionBackup()
    {
        // The full path serves as both the set key and the hash input, so relative and absolute
        // spellings of the same file count as one world.
        var sourcePath = Path.GetFullPath(_worldPath);
        if (!File.Exists(sourcePath))
        {
            // The path is not recorded here, so a later call can still make the backup once the
            // file exists.
            return null;
        }

        lock (BackupGate)
        {
            // Add returns false when the path is already in the set, so every call after the first
            // successful one returns null without copying.
            if (!BackedUpThisProcess.Add(sourcePath))
            {
                return null;
            }

            try
            {
                // The first 12 hex characters of a SHA-256 of the full path stay the same across
                // runs. They also keep apart the folders of same-named worlds stored in different
                // places.
                var stableHash = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(sourcePath)))[..12];
                var fileName = Path.GetFileNameWithoutExtension(sourcePath);
                // Each non-letter, non-digit becomes a dash and the ends are trimmed. For example
                // "My World!" becomes "My-World-" and then "My-World".
                var slug = new string(
                    fileName.Select(character => char.IsLetterOrDigit(character) ? character : '-')
                        .ToArray()).Trim('-');
                // A name made only of punctuation trims to nothing, so a fixed slug is used
                // instead.
                if (slug.Length == 0)
                {
                    slug = "adventure";
                }

                var backupRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Bratano",
                    "AuthoringBackups");
                var backupFolder = Path.Combine(backupRoot, $"{slug}-{stableHash}");
                Directory.CreateDirectory(backupFolder);

                // The millisecond timestamp lets backups from separate runs of the same world sit
                // side by side in one folder.
                var destinationPath = Path.Combine(
                    backupFolder,
                    $"{slug}-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}.sudosworld");

                // The source opens read-only, and pooling is off so both files are released when
                // the connections are disposed at the end of the block.
                using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
                    { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
                        { DataSource = destinationPath, Pooling = false }.ToString()))
                {
                    source.Open();
                    destination.Open();
                    // SQLite's backup API copies the database through the connection rather than
                    // copying the file bytes.
                    source.BackupDatabase(destination);
                }

                const int maximumBackupsPerAdventure = 10;
                // This keeps the ten newest files by last write time, counting the copy just made.
                // With 12 files present, the two oldest are deleted.
                foreach (var obsoleteBackup in Directory
                    .EnumerateFiles(backupFolder, "*.sudosworld")
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Skip(maximumBackupsPerAdventure))
                {
                    File.Delete(obsoleteBackup);
                }

                return destinationPath;
            }
            catch
            {
                // Removing the path on any failure, including a failed delete of an old file, lets
                // a later call in this process try again. The exception still reaches the caller.
                BackedUpThisProcess.Remove(sourcePath);
                throw;
            }
        }
    }

    private readonly object _migrationGate = new();
    public IReadOnlyList<AuthoringSpell> GetSpells()
    {
        using var database = CreateContext();
        // Use counts are grouped in the database per spell id. Spells with no uses are missing
        // from the dictionary, and GetValueOrDefault turns that into 0.
        var creatureUses = database.MonsterSpells.AsNoTracking()
            .GroupBy(item => item.SpellDefinitionId)
            .Select(group => new { Id = group.Key, Count = group.Count() })
            .ToDictionary(item => item.Id, item => item.Count);
        var scrollUses = database.SpellScrollDefinitions.AsNoTracking()
            .GroupBy(item => item.SpellDefinitionId)
            .Select(group => new { Id = group.Key, Count = group.Count() })
            .ToDictionary(item => item.Id, item => item.Count);
        // AsEnumerable moves the record building into memory, where the two count dictionaries can
        // be read for each spell.
        return database.SpellDefinitions.AsNoTracking().OrderBy(item => item.Name)
            .AsEnumerable().Select(item => new AuthoringSpell(item.Id, item.DefinitionKey,
                item.Name, item.Aliases, item.Description, item.EffectType, item.DamageType,
                item.ResistanceAttribute, item.BasePower, item.DurationRounds, item.TargetMode,
                item.MaximumTargets, item.PlayerCastText, item.PlayerResistedText,
                creatureUses.GetValueOrDefault(item.Id), scrollUses.GetValueOrDefault(item.Id)))
            .ToList();
    }

    public int AddSpell()
    {
        using var database = CreateContext();
        // The new row keeps the defaults of a fresh SpellDefinition. Its Id is only known after
        // SaveChanges assigns it.
        var spell = new SpellDefinition();
        database.SpellDefinitions.Add(spell);
        database.SaveChanges();
        return spell.Id;
    }

    public void SaveSpell(AuthoringSpell edited)
    {
        using var database = CreateContext();
        // Single throws when the id no longer exists, so saving a deleted spell fails instead of
        // adding a new one.
        var spell = database.SpellDefinitions.Single(item => item.Id == edited.Id);
        spell.Name = string.IsNullOrWhiteSpace(edited.Name) ? "New Spell" : edited.Name.Trim();
        spell.Aliases = edited.Aliases.Trim();
        spell.Description = edited.Description.Trim();
        // Any effect type outside the four known names is stored as "Damage".
        spell.EffectType = edited.EffectType is "Shield" or "DrainLife" or "Heal" ? edited.EffectType : "Damage";
        spell.DamageType = string.IsNullOrWhiteSpace(edited.DamageType) ? "Arcane" : edited.DamageType.Trim();
        spell.ResistanceAttribute = edited.ResistanceAttribute is "Strength" or "Agility" or "Resolve"
            ? edited.ResistanceAttribute : "Intelligence";
        spell.BasePower = Math.Max(0, edited.BasePower);
        spell.DurationRounds = Math.Clamp(edited.DurationRounds, 0, 99);
        spell.TargetMode = edited.TargetMode is "AreaLimited" or "AreaAll" ? edited.TargetMode : "Single";
        // AreaAll always stores 10 targets. Otherwise the count is kept between 1 and 10, so 0
        // becomes 1 and 25 becomes 10.
        spell.MaximumTargets = spell.TargetMode == "AreaAll" ? 10 : Math.Clamp(edited.MaximumTargets, 1, 10);
        spell.PlayerCastText = edited.PlayerCastText.Trim();
        spell.PlayerResistedText = edited.PlayerResistedText.Trim();
        database.SaveChanges();
    }

    public void DeleteSpell(int id)
    {
        using var database = CreateContext();
        // Deletion is refused while any creature use or scroll points at the spell. This check
        // runs before the existence lookup, so it applies even to an id with no definition.
        var allocated = database.MonsterSpells.Any(item => item.SpellDefinitionId == id)
            || database.SpellScrollDefinitions.Any(item => item.SpellDefinitionId == id);
        if (allocated)
        {
            throw new InvalidOperationException("This spell is still used by a creature or spell scroll. Remove those uses before deleting it.");
        }

        var spell = database.SpellDefinitions.SingleOrDefault(item => item.Id == id);
        if (spell is null)
        {
            // An unknown id is a no-op, so deleting twice is harmless.
            return;
        }
        database.SpellDefinitions.Remove(spell);
        database.SaveChanges();
    }

    public IReadOnlyList<AuthoringMonsterSpell> GetMonsterSpells(int monsterId)
    {
        using var database = CreateContext();
        // All definitions are loaded once and keyed by id. A use whose spell id has no definition
        // shows "Missing spell", power 0 and Intelligence.
        var definitions = database.SpellDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        return database.MonsterSpells.AsNoTracking().Where(item => item.MonsterDefinitionId == monsterId)
            .OrderBy(item => item.Id).AsEnumerable()
            .Select(item => new AuthoringMonsterSpell(item.Id, item.MonsterDefinitionId,
                item.SpellDefinitionId, definitions.GetValueOrDefault(item.SpellDefinitionId)?.Name ?? "Missing spell",
                item.CastingText, item.CompletionText, item.ResistedText, item.InterruptedText,
                item.CastingRounds, item.CooldownRounds, item.SelectionWeight, item.PowerModifier,
                item.CanBeInterrupted,
                definitions.GetValueOrDefault(item.SpellDefinitionId)?.BasePower ?? 0,
                definitions.GetValueOrDefault(item.SpellDefinitionId)?.ResistanceAttribute ?? "Intelligence"))
            .ToList();
    }

    public int AddMonsterSpell(int monsterId, int spellId)
    {
        using var database = CreateContext();
        var spell = new MonsterSpell { MonsterDefinitionId = monsterId, SpellDefinitionId = spellId };
        database.MonsterSpells.Add(spell);
        database.SaveChanges();
        return spell.Id;
    }

    public void SaveMonsterSpell(AuthoringMonsterSpell edited)
    {
        using var database = CreateContext();
        // Single throws if the use was deleted in the meantime.
        var use = database.MonsterSpells.Single(item => item.Id == edited.Id);
        use.SpellDefinitionId = edited.SpellDefinitionId;
        use.CastingText = edited.CastingText.Trim();
        use.CompletionText = edited.CompletionText.Trim();
        use.ResistedText = edited.ResistedText.Trim();
        use.InterruptedText = edited.InterruptedText.Trim();
        use.CastingRounds = Math.Clamp(edited.CastingRounds, 0, 9);
        use.CooldownRounds = Math.Clamp(edited.CooldownRounds, 0, 99);
        use.SelectionWeight = Math.Max(1, edited.SelectionWeight);
        use.PowerModifier = Math.Clamp(edited.PowerModifier, -99, 99);
        use.CanBeInterrupted = edited.CanBeInterrupted;
        // This first save commits the use, including any changed spell id. The lookup below then
        // finds the definition the use now points to.
        database.SaveChanges();

        // Base power and resistance edited beside a creature's use are written to the shared
        // definition, so they change every creature and scroll that casts that spell. The use is
        // already saved if this lookup throws.
        var spell = database.SpellDefinitions.Single(item => item.Id == use.SpellDefinitionId);
        spell.BasePower = Math.Max(0, edited.BasePower);
        spell.ResistanceAttribute = edited.ResistanceAttribute is "Strength" or "Agility" or "Resolve"
            ? edited.ResistanceAttribute : "Intelligence";
        database.SaveChanges();
    }

    public void DeleteMonsterSpell(int id)
    {
        using var database = CreateContext();
        var spell = database.MonsterSpells.SingleOrDefault(item => item.Id == id);
        if (spell is null)
        {
            return;
        }
        database.MonsterSpells.Remove(spell);
        database.SaveChanges();
    }

    public AuthoringAdventure GetAdventure()
    {
        using var database = CreateContext();
        // Only the first metadata row is read. With no row, every value falls back below.
        var world = database.WorldMetadata.AsNoTracking().FirstOrDefault();
        // Without a stored title, the world file's name without its extension is shown.
        return new(
            world?.Title ?? Path.GetFileNameWithoutExtension(_worldPath),
            world?.Description ?? "",
            world?.Author ?? "",
            world?.WelcomeMessage ?? "",
            world?.StartingHealth ?? WorldMetadata.DefaultStartingHealth,
            world?.MaximumAttackersPerRound ?? WorldMetadata.DefaultMaximumAttackersPerRound,
            world?.BaseCarryingCapacity ?? WorldMetadata.DefaultCarryingCapacity,
            world?.DeleteProtected ?? false,
            world?.PhysicalAttackProgress ?? WorldMetadata.DefaultPhysicalAttackProgress,
            world?.EvadeProgress ?? WorldMetadata.DefaultEvadeProgress,
            world?.SpellResistanceProgress ?? WorldMetadata.DefaultSpellResistanceProgress,
            world?.DecipherProgress ?? WorldMetadata.DefaultDecipherProgress,
            world?.NpcLoreProgress ?? WorldMetadata.DefaultNpcLoreProgress
        );
    }

    public void SaveAdventure(AuthoringAdventure edited)
    {
        using var database = CreateContext();
        // With no row yet, a new entity with Id 0 is added so SaveChanges inserts it. An existing
        // row is tracked and updated instead.
        var world = database.WorldMetadata.FirstOrDefault() ?? new WorldMetadata();
        if (world.Id == 0)
        {
            database.WorldMetadata.Add(world);
        }
        world.Title = string.IsNullOrWhiteSpace(edited.Title) ? "Untitled Adventure" : edited.Title.Trim();
        world.Description = edited.Description.Trim();
        world.Author = edited.Author.Trim();
        world.WelcomeMessage = edited.WelcomeMessage.Trim();
        // Health and carrying capacity must be at least 1, at most 10 attackers can strike per
        // round, and each progress value is held to 0 through 99.
        world.StartingHealth = Math.Max(1, edited.StartingHealth);
        world.MaximumAttackersPerRound = Math.Clamp(edited.MaximumAttackersPerRound, 1, 10);
        world.BaseCarryingCapacity = Math.Max(1, edited.BaseCarryingCapacity);
        world.PhysicalAttackProgress = Math.Clamp(edited.PhysicalAttackProgress, 0, 99);
        world.EvadeProgress = Math.Clamp(edited.EvadeProgress, 0, 99);
        world.SpellResistanceProgress = Math.Clamp(edited.SpellResistanceProgress, 0, 99);
        world.DecipherProgress = Math.Clamp(edited.DecipherProgress, 0, 99);
        world.NpcLoreProgress = Math.Clamp(edited.NpcLoreProgress, 0, 99);
        world.DeleteProtected = edited.DeleteProtected;
        database.SaveChanges();
    }

    public AuthoringColourSchemes GetColourSchemes()
    {
        using var database = CreateContext();
        var world = database.WorldMetadata.AsNoTracking().FirstOrDefault();
        // With no row or no stored name, "BRATANO Classic" is the active scheme. Deserialize
        // receives null when no row exists.
        return new(world?.ActiveColourSchemeName ?? "BRATANO Classic",
            ColourScheme.Deserialize(world?.ColourSchemesJson));
    }

    public void SaveColourSchemes(string activeName, IReadOnlyList<ColourScheme> schemes)
    {
        using var database = CreateContext();
        var world = database.WorldMetadata.FirstOrDefault() ?? new WorldMetadata();
        if (world.Id == 0)
        {
            database.WorldMetadata.Add(world);
        }

        // Blank names and the built-in "BRATANO Classic" are dropped; names differing only by case
        // or surrounding spaces collapse to the last entry, stored under the trimmed name of its
        // group's key.
        var customSchemes = schemes
            .Where(item => !string.IsNullOrWhiteSpace(item.Name)
                && !string.Equals(item.Name, "BRATANO Classic", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last() with { Name = group.Key })
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only custom schemes are stored. The classic scheme is never written, so it is always
        // available as the fallback.
        world.ColourSchemesJson = ColourScheme.Serialize(customSchemes);
        // The active name is kept only if it matches a stored scheme while ignoring case. That
        // match uses the untrimmed name, so " Dusk " does not match "Dusk" and "BRATANO Classic"
        // is stored instead.
        world.ActiveColourSchemeName = customSchemes.Any(item => string.Equals(item.Name, activeName, StringComparison.OrdinalIgnoreCase))
            ? activeName.Trim()
            : "BRATANO Classic";
        database.SaveChanges();
    }

    public ColourScheme GetActiveColourScheme()
    {
        // This reads the stored schemes through GetColourSchemes, which opens its own context.
        var saved = GetColourSchemes();
        // When the active name matches no saved scheme, including "BRATANO Classic" itself, the
        // built-in classic scheme is returned.
        return saved.Schemes.FirstOrDefault(item =>
                string.Equals(item.Name, saved.ActiveName, StringComparison.OrdinalIgnoreCase))
            ?? ColourScheme.BratanoClassic;
    }
}
