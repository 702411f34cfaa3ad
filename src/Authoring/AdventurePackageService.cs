/*
 * Packages an adventure database and the media files it references into one zip archive, and
 * unpacks such an archive into the adventure library. Export migrates the source database, takes
 * an SQLite backup snapshot, and gathers asset paths from that snapshot. It then writes the
 * database, each asset and finally a manifest of SHA-256 hashes and sizes into a temporary
 * archive, which is moved onto the destination. Import runs that flow in reverse. It checks
 * archive limits, entry paths, manifest fields, sizes and hashes, stages everything in a temporary
 * directory, then validates and upgrades the database before copying it and its assets into the
 * library. A failed import deletes whatever it had already installed.
 */
#nullable enable
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

/// <summary>
/// Creates and installs portable packages (.sudosadventure files). <see cref="Export"/> snapshots an adventure
/// database and portable assets; <see cref="Import"/> validates and installs such a package without overwriting existing adventures.
/// </summary>
public sealed class AdventurePackageService
{
    /// <summary>
    /// Import compares against this value by exact equality, so a package of any other format
    /// version is rejected rather than read.
    /// </summary>
    public const int CurrentPackageFormatVersion = 1;
    public const string PackageExtension = ".sudosadventure";

    /// <summary>
    /// Per-entry limits: 1 MiB for the manifest, 512 MiB for the world database and 256 MiB for
    /// each asset. Each is checked against the declared zip length and again while bytes are
    /// actually extracted.
    /// </summary>
    private const long MaximumManifestBytes = 1 * 1024 * 1024;
    private const long MaximumWorldBytes = 512L * 1024 * 1024;
    private const long MaximumAssetBytes = 256L * 1024 * 1024;
    /// <summary>
    /// 2 GiB (2^31 bytes), compared against the sum of all declared uncompressed entry lengths
    /// before anything is extracted.
    /// </summary>
    private const long MaximumPackageBytes = 2_147_483_648L;
    private const int MaximumEntries = 10_000;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums travel as
    /// their names. The same options serve for writing and reading, so an exported manifest reads
    /// back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// ValidateAsset picks this set or the audio set by asset kind; the comparer accepts ".PNG" as
    /// well as ".png".
    /// </summary>
    private static readonly HashSet<string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"
    };

    private static readonly HashSet<string> AllowedAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".aiff", ".aif"
    };

    /// <summary>
    /// On success returns the final path and the number of packaged assets. A missing asset file is
    /// read through fallbackAssetOpener, and with no opener it throws FileNotFoundException.
    /// </summary>
    public AdventurePackageExportResult Export(
        string worldPath,
        string packagePath,
        Func<AdventureAssetKind, string, Stream>? fallbackAssetOpener = null)
    {
        var fullWorldPath = Path.GetFullPath(worldPath);
        if (!File.Exists(fullWorldPath))
        {
            throw new FileNotFoundException("The adventure file could not be found.", fullWorldPath);
        }

        // A missing or different extension is appended, not replaced: "pack.zip" becomes
        // "pack.zip.sudosadventure", while "pack.SUDOSADVENTURE" stays as it is.
        var destination = EnsurePackageExtension(Path.GetFullPath(packagePath));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), $"Bratano-AdventureExport-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporaryDirectory);
        var temporaryWorld = Path.Combine(temporaryDirectory, "world.sudosworld");
        // The temporary archive is a hidden file beside the destination, so the final File.Move
        // stays within one directory.
        var temporaryPackage = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // The source file itself is migrated first, so the snapshot taken next already has the
            // current schema. The context is disposed before the backup opens its own connections.
            using (var migration = new WorldDbContext(fullWorldPath))
            {
                WorldDatabaseSchema.Migrate(migration);
            }

            // The snapshot is made with SQLite's backup API, and metadata, assets and the packaged
            // bytes all come from that copy rather than from the live file.
            BackupDatabase(fullWorldPath, temporaryWorld);

            AdventurePackageManifest manifest;
            List<AssetSource> assetSources;
            using (var snapshot = new WorldDbContext(temporaryWorld))
            {
                var metadata = snapshot.WorldMetadata.AsNoTracking().FirstOrDefault()
                    ?? throw new InvalidDataException("The adventure has no metadata record.");
                assetSources = GatherAssets(snapshot);
                // DatabaseSha256 and Assets start empty and are filled at the end.
                // MinimumEngineVersion is the running assembly's version, so importers older than
                // the exporting build will refuse the package.
                manifest = new AdventurePackageManifest(
                    CurrentPackageFormatVersion,
                    metadata.Title,
                    metadata.Author,
                    CurrentEngineVersion().ToString(),
                    DateTimeOffset.UtcNow,
                    "world.sudosworld",
                    string.Empty,
                    Array.Empty<AdventurePackageAsset>());
            }

            // The migration context may use a connection pool; release its files before copying them.
            SqliteConnection.ClearAllPools();

            // Hashed after the pools are cleared, so the bytes hashed are the same ones added to
            // the archive.
            var databaseHash = HashFile(temporaryWorld);
            var manifestAssets = new List<AdventurePackageAsset>();

            using (var archive = ZipFile.Open(temporaryPackage, ZipArchiveMode.Create))
            {
                AddFileEntry(archive, "world.sudosworld", temporaryWorld);

                foreach (var source in assetSources)
                {
                    // The whole asset is loaded into memory before the 256 MiB limit is checked,
                    // and the same bytes are both stored and hashed.
                    var bytes = ReadAsset(fullWorldPath, source, fallbackAssetOpener);
                    if (bytes.LongLength > MaximumAssetBytes)
                    {
                        throw new InvalidDataException($"Asset '{source.RelativePath}' exceeds the per-file package limit.");
                    }

                    // Uses the same helper Import uses to find the entry, for example
                    // "Assets/<kind directory>/maps/cave.png", always with forward slashes.
                    var entryPath = AssetEntryPath(source.Kind, source.RelativePath);
                    AddBytesEntry(archive, entryPath, bytes);
                    manifestAssets.Add(new AdventurePackageAsset(
                        source.Kind,
                        ToManifestPath(source.RelativePath),
                        Convert.ToHexString(SHA256.HashData(bytes)),
                        bytes.LongLength));
                }

                // The manifest is the last entry written, once every hash and size is known.
                manifest = manifest with { DatabaseSha256 = databaseHash, Assets = manifestAssets };
                AddBytesEntry(archive, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
            }

            // Replaces any existing package at the destination only after the whole archive has
            // been written and closed.
            File.Move(temporaryPackage, destination, overwrite: true);
            return new AdventurePackageExportResult(destination, manifestAssets.Count);
        }
        finally
        {
            // Runs on success and failure alike. After a successful move the temporary archive no
            // longer exists, so only a failed export leaves one to delete.
            SqliteConnection.ClearAllPools();
            if (File.Exists(temporaryPackage))
            {
                File.Delete(temporaryPackage);
            }

            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// The public entry point renames the adventure when its title already exists in the library,
    /// for example "Cave" becomes "Cave 2".
    /// </summary>
    public AdventurePackageImportResult Import(string packagePath)
        => Import(packagePath, disambiguateTitle: true);

    /// <summary>
    /// Keeps the manifest title (trimmed) without looking for duplicates, and can install under
    /// installationRoot instead of the default adventures root.
    /// </summary>
    internal AdventurePackageImportResult ImportPlayerPackagePayload(
        string packagePath,
        string? installationRoot = null) => Import(packagePath, disambiguateTitle: false, installationRoot);

    /// <summary>
    /// Nothing is written to the library until every archive check, hash check and database
    /// validation has passed. installedPath and installedAssetDirectory record what the catch block
    /// must remove if a later step fails.
    /// </summary>
    private AdventurePackageImportResult Import(
        string packagePath,
        bool disambiguateTitle,
        string? installationRoot = null)
    {
        var fullPackage = Path.GetFullPath(packagePath);
        if (!File.Exists(fullPackage))
        {
            throw new FileNotFoundException("The adventure package could not be found.", fullPackage);
        }

        var temporaryDirectory = Path.Combine(Path.GetTempPath(), $"Bratano-AdventureImport-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporaryDirectory);
        string? installedPath = null;
        string? installedAssetDirectory = null;

        try
        {
            AdventurePackageManifest manifest;
            var temporaryWorld = Path.Combine(temporaryDirectory, "world.sudosworld");
            var importedAssets = new List<(AdventurePackageAsset Asset, string TemporaryPath)>();

            using (var archive = ZipFile.OpenRead(fullPackage))
            {
                // Both limits read only the central directory and run before any entry is opened,
                // so oversized or overcrowded packages fail without extracting anything.
                if (archive.Entries.Count > MaximumEntries)
                {
                    throw new InvalidDataException("The adventure package contains too many files.");
                }
                if (archive.Entries.Sum(entry => entry.Length) > MaximumPackageBytes)
                {
                    throw new InvalidDataException("The adventure package is too large.");
                }

                // From here on, lookups use normalized, case-insensitive names, and directory
                // entries, unsafe paths or names that collide have already been rejected.
                var entries = IndexEntries(archive);

                // The manifest entry is capped at 1 MiB before it is deserialized; a JSON null
                // manifest is rejected.
                using (var manifestStream = RequireEntry(entries, "manifest.json", MaximumManifestBytes).Open())
                {
                    manifest = JsonSerializer.Deserialize<AdventurePackageManifest>(manifestStream, JsonOptions)
                        ?? throw new InvalidDataException("The package manifest could not be read.");
                }

                ValidateManifest(manifest);
                // Tracks every name the manifest accounts for; any other entry left at the end
                // fails the import. "world.sudosworld" is listed directly because ValidateManifest
                // accepts no other world name.
                var expectedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "manifest.json", "world.sudosworld" };
                ExtractEntry(RequireEntry(entries, manifest.WorldFile, MaximumWorldBytes), temporaryWorld, MaximumWorldBytes);
                if (!HashMatches(temporaryWorld, manifest.DatabaseSha256))
                {
                    throw new InvalidDataException("The packaged world database failed its checksum.");
                }

                foreach (var asset in manifest.Assets)
                {
                    ValidateAsset(asset);
                    var entryName = AssetEntryPath(asset.Kind, asset.Path);
                    // Two manifest assets that map to the same entry name, compared
                    // case-insensitively, are rejected rather than extracted twice.
                    if (!expectedEntries.Add(entryName))
                    {
                        throw new InvalidDataException($"Duplicate packaged asset '{entryName}'.");
                    }

                    var entry = RequireEntry(entries, entryName, MaximumAssetBytes);
                    // The zip's declared length must equal the manifest size exactly; the hash
                    // check after extraction then confirms the content.
                    if (entry.Length != asset.Size)
                    {
                        throw new InvalidDataException($"Asset '{asset.Path}' has an unexpected size.");
                    }

                    // Staged under the temporary directory, mirroring the Assets/<kind directory>
                    // layout, until the database has been validated.
                    var destination = Path.Combine(
                        temporaryDirectory,
                        "Assets",
                        AdventureAssetPaths.KindDirectory(asset.Kind),
                        AdventureAssetPaths.NormalizeRelativePath(asset.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    ExtractEntry(entry, destination, MaximumAssetBytes);
                    if (!HashMatches(destination, asset.Sha256))
                    {
                        throw new InvalidDataException($"Asset '{asset.Path}' failed its checksum.");
                    }

                    importedAssets.Add((asset, destination));
                }

                // Every entry must be the manifest, the world or a listed asset. For example, a
                // stray "readme.txt" makes the import fail.
                var unexpected = entries.Keys.Where(name => !expectedEntries.Contains(name)).ToList();
                if (unexpected.Count > 0)
                {
                    throw new InvalidDataException($"The package contains an unlisted file: {unexpected[0]}.");
                }
            }

            // Runs after the archive is closed and only on the staged copy, so migration and the
            // integrity check never touch the library.
            ValidateAndUpgradeWorld(temporaryWorld);
            var installedTitle = disambiguateTitle ? GetUniqueLibraryTitle(manifest.Title) : manifest.Title.Trim();
            // The ordinal comparison also catches changes caused by trimming alone, so "  Cave "
            // is rewritten as "Cave" inside the database.
            if (!string.Equals(installedTitle, manifest.Title, StringComparison.Ordinal))
            {
                SetAdventureTitle(temporaryWorld, installedTitle);
            }
            var libraryRoot = Path.GetFullPath(installationRoot ?? DbPaths.AdventuresRoot);
            Directory.CreateDirectory(libraryRoot);
            // The file name comes from the title through MakeSafeFileName, and UniquePath picks
            // the final path inside the library root.
            installedPath = AdventureWorkspaceService.UniquePath(Path.Combine(
                libraryRoot,
                AdventureWorkspaceService.MakeSafeFileName(installedTitle) + ".sudosworld"));
            // Copied with the SQLite backup API instead of File.Copy, and from this point the
            // catch block can delete it.
            BackupDatabase(temporaryWorld, installedPath);
            // "<name>.assets" beside the installed database; the catch block deletes this
            // directory recursively on failure.
            installedAssetDirectory = Path.Combine(
                Path.GetDirectoryName(installedPath)!,
                Path.GetFileNameWithoutExtension(installedPath) + ".assets");
            foreach (var (asset, temporaryPath) in importedAssets)
            {
                var destinationRoot = AdventureAssetPaths.GetStorageRoot(installedPath, asset.Kind);
                var normalized = AdventureAssetPaths.NormalizeRelativePath(asset.Path);
                var destination = Path.GetFullPath(Path.Combine(destinationRoot, normalized));
                // The trailing separator keeps a sibling such as "Cave.assets2" from passing a
                // prefix test for "Cave.assets". The comparison ignores case.
                var boundary = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!destination.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("An asset path escaped the imported adventure directory.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // File.Copy without overwrite throws if the file already exists, which sends
                // control to the rollback below.
                File.Copy(temporaryPath, destination);
            }

            return new AdventurePackageImportResult(AdventureWorkspaceService.ReadSummary(installedPath), importedAssets.Count);
        }
        catch
        {
            // Pools are cleared first so the installed database files can be deleted; the original
            // exception is then rethrown unchanged.
            SqliteConnection.ClearAllPools();
            if (installedPath is not null)
            {
                DeleteDatabaseFiles(installedPath);
            }

            if (installedAssetDirectory is not null && Directory.Exists(installedAssetDirectory))
            {
                Directory.Delete(installedAssetDirectory, recursive: true);
            }

            throw;
        }
        finally
        {
            // Always removes the staging directory, after the installed files have been handled on
            // failure.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Collects every non-empty media path from locations, location variants, areas, NPCs, monsters
    /// and monster attacks, tagged with its asset kind. Filtering runs in the database, and the
    /// AsEnumerable calls move the AssetSource construction to the client.
    /// </summary>
    private static List<AssetSource> GatherAssets(WorldDbContext world)
    {
        var assets = new List<AssetSource>();

        assets.AddRange(world.Locations.AsNoTracking()
            .Where(location => location.ImagePath != null && location.ImagePath != "")
            .Select(location => location.ImagePath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.Location, path)));
        // Variant images share the Location kind, so they are stored beside ordinary location
        // images.
        assets.AddRange(world.DynamicLocationVariants.AsNoTracking()
            .Where(variant => variant.ImagePath != "")
            .Select(variant => variant.ImagePath)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.Location, path)));

        assets.AddRange(world.Locations.AsNoTracking()
            .Where(location => location.AmbiencePath != null && location.AmbiencePath != "")
            .Select(location => location.AmbiencePath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.AmbienceAudio, path)));
        assets.AddRange(world.Locations.AsNoTracking()
            .Where(location => location.MusicPath != null && location.MusicPath != "")
            .Select(location => location.MusicPath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.MusicAudio, path)));
        assets.AddRange(world.Areas.AsNoTracking()
            .Where(area => area.AmbiencePath != null && area.AmbiencePath != "")
            .Select(area => area.AmbiencePath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.AmbienceAudio, path)));
        assets.AddRange(world.Areas.AsNoTracking()
            .Where(area => area.MusicPath != null && area.MusicPath != "")
            .Select(area => area.MusicPath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.MusicAudio, path)));

        assets.AddRange(world.NpcDefinitions.AsNoTracking()
            .Where(npc => npc.DialoguePortraitPath != null && npc.DialoguePortraitPath != "")
            .Select(npc => npc.DialoguePortraitPath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.NpcPortrait, path)));
        assets.AddRange(world.MonsterDefinitions.AsNoTracking()
            .Where(monster => monster.EncounterPortraitPath != null && monster.EncounterPortraitPath != "")
            .Select(monster => monster.EncounterPortraitPath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.CreaturePortrait, path)));
        // The alternate portrait column of every monster is expanded through
        // CreaturePortraitSet.GetPaths into zero or more individual portrait paths.
        assets.AddRange(world.MonsterDefinitions.AsNoTracking()
            .Select(monster => monster.AlternateEncounterPortraitPaths)
            .AsEnumerable()
            .SelectMany(paths => CreaturePortraitSet.GetPaths(null, paths))
            .Select(path => new AssetSource(AdventureAssetKind.CreaturePortrait, path)));
        assets.AddRange(world.MonsterAttacks.AsNoTracking()
            .Where(attack => attack.SoundEffectPath != null && attack.SoundEffectPath != "")
            .Select(attack => attack.SoundEffectPath!)
            .AsEnumerable()
            .Select(path => new AssetSource(AdventureAssetKind.SoundEffectAudio, path)));

        // Duplicates are removed by kind plus forward-slash path, ignoring case. For example, a
        // Location path "Maps\Cave.png" and a Location path "maps/cave.png" are packaged once.
        return assets
            .DistinctBy(asset => $"{asset.Kind}:{ToManifestPath(asset.RelativePath)}", StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Looks first for the file resolved against the world's location. Otherwise it asks the
    /// fallback opener, and when that opener is missing or returns null it throws
    /// FileNotFoundException.
    /// </summary>
    private static byte[] ReadAsset(
        string worldPath,
        AssetSource asset,
        Func<AdventureAssetKind, string, Stream>? fallbackAssetOpener)
    {
        var path = AdventureAssetPaths.Resolve(worldPath, asset.Kind, asset.RelativePath);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        using var fallback = fallbackAssetOpener?.Invoke(asset.Kind, asset.RelativePath)
            ?? throw new FileNotFoundException($"Referenced asset '{asset.RelativePath}' could not be found.");
        using var memory = new MemoryStream();
        fallback.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Runs on the staged copy. It migrates the schema, requires SQLite's integrity check to report
    /// "ok", and requires a metadata row and at least one starting location. It then marks the
    /// adventure delete-protected and saves.
    /// </summary>
    private static void ValidateAndUpgradeWorld(string worldPath)
    {
        using var world = new WorldDbContext(worldPath);
        WorldDatabaseSchema.Migrate(world);

        using var command = world.Database.GetDbConnection().CreateCommand();
        world.Database.OpenConnection();
        // integrity_check returns a single "ok" row for a sound database; otherwise its first row
        // describes a problem, which fails the comparison.
        command.CommandText = "PRAGMA integrity_check;";
        if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The packaged world database failed SQLite integrity validation.");
        }

        var metadata = world.WorldMetadata.FirstOrDefault()
            ?? throw new InvalidDataException("The packaged world has no adventure metadata.");
        if (!world.Locations.Any(location => location.IsStartingLocation))
        {
            throw new InvalidDataException("The packaged world has no starting location.");
        }

        metadata.DeleteProtected = true;
        world.SaveChanges();
    }

    /// <summary>
    /// Compares case-insensitively against library titles. With "Cave" and "cave 2" present, the
    /// request "Cave " is trimmed to "Cave", then "Cave 2" is taken and "Cave 3" is returned.
    /// </summary>
    private static string GetUniqueLibraryTitle(string requestedTitle)
    {
        var title = requestedTitle.Trim();
        var existing = new AdventureWorkspaceService()
            .GetAdventures()
            .Select(adventure => adventure.Title)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(title))
        {
            return title;
        }

        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{title} {suffix}";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Single() throws unless the staged world has exactly one metadata row.
    /// </summary>
    private static void SetAdventureTitle(string worldPath, string title)
    {
        using var world = new WorldDbContext(worldPath);
        world.WorldMetadata.Single().Title = title;
        world.SaveChanges();
    }

    /// <summary>
    /// Checks the fields in order: format version, title, world entry name, a parseable minimum
    /// engine version not newer than the running one, and a non-null asset list.
    /// </summary>
    private static void ValidateManifest(AdventurePackageManifest manifest)
    {
        if (manifest.PackageFormatVersion != CurrentPackageFormatVersion)
        {
            throw new InvalidDataException($"Package format {manifest.PackageFormatVersion} is not supported by this version of Bratano.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Title))
        {
            throw new InvalidDataException("The package manifest has no adventure title.");
        }

        if (!string.Equals(manifest.WorldFile, "world.sudosworld", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The package manifest names an invalid world database entry.");
        }

        if (!Version.TryParse(manifest.MinimumEngineVersion, out var minimumEngine))
        {
            throw new InvalidDataException("The package manifest has an invalid minimum engine version.");
        }

        if (minimumEngine > CurrentEngineVersion())
        {
            throw new InvalidDataException($"This adventure requires Bratano {minimumEngine} or newer.");
        }

        if (manifest.Assets is null)
        {
            throw new InvalidDataException("The package manifest has no asset list.");
        }
    }

    /// <summary>
    /// Validates one manifest asset before its entry is touched. The relative path must get through
    /// NormalizeRelativePath, and the extension must suit the kind's media family. The size must
    /// lie between 0 and 256 MiB, and the hash must be 64 hex characters.
    /// </summary>
    private static void ValidateAsset(AdventurePackageAsset asset)
    {
        AdventureAssetPaths.NormalizeRelativePath(asset.Path);
        bool isAudio = asset.Kind is AdventureAssetKind.AmbienceAudio
            or AdventureAssetKind.MusicAudio
            or AdventureAssetKind.SoundEffectAudio;
        var allowed = isAudio ? AllowedAudioExtensions : AllowedImageExtensions;
        if (!allowed.Contains(Path.GetExtension(asset.Path)))
        {
            throw new InvalidDataException($"Asset '{asset.Path}' is not an allowed {(isAudio ? "audio" : "image")} type.");
        }

        if (asset.Size is < 0 or > MaximumAssetBytes)
        {
            throw new InvalidDataException($"Asset '{asset.Path}' has an invalid size.");
        }

        // 64 hex characters encode the 32 bytes of a SHA-256 digest, in either letter case.
        if (asset.Sha256.Length != 64 || !asset.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException($"Asset '{asset.Path}' has an invalid checksum.");
        }
    }

    /// <summary>
    /// Keys every entry by its normalized path. It throws on directory entries and on two names
    /// that are equal once normalized and compared without case, such as "Assets/a.png" and
    /// "assets\A.PNG".
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> IndexEntries(ZipArchive archive)
    {
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var name = ValidateArchivePath(entry.FullName);
            if (string.IsNullOrEmpty(entry.Name))
            {
                throw new InvalidDataException("Directory entries are not allowed in adventure packages.");
            }
            if (!entries.TryAdd(name, entry))
            {
                throw new InvalidDataException($"Duplicate package entry '{name}'.");
            }
        }
        return entries;
    }

    /// <summary>
    /// Backslashes become slashes and empty segments are dropped, so "Assets\\x//a.png" becomes
    /// "Assets/x/a.png". Leading slashes, colons, "." or ".." segments, and paths with no segments
    /// are rejected.
    /// </summary>
    private static string ValidateArchivePath(string path)
    {
        var normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') || normalized.Contains(':'))
        {
            throw new InvalidDataException($"Unsafe package path '{path}'.");
        }

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0
            || segments.Any(segment => segment is "." or ".."))
        {
            throw new InvalidDataException($"Unsafe package path '{path}'.");
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Looks the path up in the index after the same normalization, and rejects the entry if its
    /// declared length exceeds maximumLength.
    /// </summary>
    private static ZipArchiveEntry RequireEntry(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        string path,
        long maximumLength)
    {
        var normalized = ValidateArchivePath(path);
        if (!entries.TryGetValue(normalized, out var entry))
        {
            throw new InvalidDataException($"Required package entry '{normalized}' is missing.");
        }

        if (entry.Length > maximumLength)
        {
            throw new InvalidDataException($"Package entry '{normalized}' is too large.");
        }

        return entry;
    }

    /// <summary>
    /// Creates or truncates destinationPath. If the limit is hit, the partial file is left for the
    /// caller's cleanup of the staging directory.
    /// </summary>
    private static void ExtractEntry(ZipArchiveEntry entry, string destinationPath, long maximumLength)
    {
        using var input = entry.Open();
        using var output = File.Create(destinationPath);
        CopyWithLimit(input, output, maximumLength);
    }

    /// <summary>
    /// The total is checked before each write, so a limit of 100,000 bytes is exceeded by the
    /// second 81,920-byte read (total 163,840), and that chunk is never written.
    /// </summary>
    private static void CopyWithLimit(Stream input, Stream output, long maximumLength)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > maximumLength)
            {
                throw new InvalidDataException("A package entry exceeded its declared safety limit while extracting.");
            }
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Pooling is off on both connections, so the files are released when this method returns. The
    /// source is opened read-only.
    /// </summary>
    private static void BackupDatabase(string sourcePath, string destinationPath)
    {
        using var source = new SqliteConnection($"Data Source={sourcePath};Mode=ReadOnly;Pooling=False");
        using var destination = new SqliteConnection($"Data Source={destinationPath};Pooling=False");
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
    }

    private static void AddFileEntry(ZipArchive archive, string entryPath, string filePath)
        => archive.CreateEntryFromFile(filePath, entryPath, CompressionLevel.Optimal);

    /// <summary>
    /// The entry stream is disposed before the next entry is created, which ZipArchive in create
    /// mode requires.
    /// </summary>
    private static void AddBytesEntry(ZipArchive archive, string entryPath, byte[] bytes)
    {
        using var output = archive.CreateEntry(entryPath, CompressionLevel.Optimal).Open();
        output.Write(bytes);
    }

    /// <summary>
    /// Builds the same archive name on export and import, for example "Assets/&lt;kind
    /// directory&gt;/maps/cave.png".
    /// </summary>
    private static string AssetEntryPath(AdventureAssetKind kind, string relativePath)
        => "Assets/" + AdventureAssetPaths.KindDirectory(kind) + "/" + ToManifestPath(relativePath);

    private static string ToManifestPath(string relativePath)
        => AdventureAssetPaths.NormalizeRelativePath(relativePath).Replace(Path.DirectorySeparatorChar, '/');

    private static string EnsurePackageExtension(string path)
        => string.Equals(Path.GetExtension(path), PackageExtension, StringComparison.OrdinalIgnoreCase)
            ? path
            : path + PackageExtension;

    /// <summary>
    /// Returns uppercase hex, which is the form Export writes into the manifest.
    /// </summary>
    private static string HashFile(string path)
        => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Compares ignoring case, so lowercase manifest hashes match; a null expected value never
    /// matches.
    /// </summary>
    private static bool HashMatches(string path, string? expected)
        => string.Equals(HashFile(path), expected, StringComparison.OrdinalIgnoreCase);

    private static Version CurrentEngineVersion()
        => typeof(AdventurePackageService).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>
    /// Removes the database together with SQLite's -wal, -shm and -journal side files, skipping any
    /// that are absent.
    /// </summary>
    private static void DeleteDatabaseFiles(string path)
    {
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// A media reference read from the world before packaging: its kind and the relative path as
    /// stored in the database.
    /// </summary>
    private sealed record AssetSource(AdventureAssetKind Kind, string RelativePath);
}
