using System.IO;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Bratano.Core.Models;
using Bratano.Core.Data;
using Bratano.Core.Engine;

namespace Bratano.Core.Authoring;

/// <summary>
/// Owns adventure-library discovery and safe adventure file operations. Save slots stay separate, and
/// deleting a library adventure can optionally remove all save slots belonging to that adventure.
/// </summary>
public sealed class AdventureWorkspaceService
{
    /// <summary>
    /// Adventures are immutable worlds; player progress is stored separately as a save slot.
    /// </summary>
    public IReadOnlyList<AdventureSummary> GetAdventures()
    {
        InstallBundledAdventures();

        // Bundled worlds are installed before listing, so a first launch shows them without a
        // second refresh.
        return Directory.EnumerateFiles(DbPaths.AdventuresRoot, "*.sudosworld")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists)
            .Select(ReadSummary)
            .OrderBy(adventure => adventure.Title)
            .ToList();
    }

    /// <summary>
    /// Published builds carry their bundled adventures beside the executable. On first launch, copy
    /// each missing adventure and its assets into the user's library where Save As can create a copy.
    /// </summary>
    private static void InstallBundledAdventures()
    {
        // Bundled worlds are installed only in the published layout. A missing bundled folder
        // means there is nothing to install.
        if (!DbPaths.IsPublishedLayout || !Directory.Exists(DbPaths.BundledAdventuresRoot))
        {
            return;
        }

        foreach (string sourcePath in Directory.EnumerateFiles(DbPaths.BundledAdventuresRoot, "*.sudosworld"))
        {
            string destinationPath = Path.Combine(DbPaths.AdventuresRoot, Path.GetFileName(sourcePath));

            // Never overwrite a user's adventure. During app updates this only installs new bundled worlds.
            if (File.Exists(destinationPath))
            {
                continue;
            }

            try
            {
                CopyAdventureFiles(sourcePath, destinationPath);
            }
            catch
            {
                // Pooled connections may still hold the partly copied database open, so pools are
                // cleared before its files are deleted.
                SqliteConnection.ClearAllPools();
                // A failed copy leaves no half-installed world behind. The next launch sees the
                // file as missing and tries the install again.
                DeleteSqliteDatabaseFiles(destinationPath);
                string assetsPath = AdventureAssetsRoot(destinationPath);

                if (Directory.Exists(assetsPath))
                {
                    Directory.Delete(assetsPath, recursive: true);
                }

                // The original failure is rethrown after cleanup, which stops installation of any
                // remaining bundled worlds.
                throw;
            }
        }
    }

    /// <summary>
    /// Creates a minimal empty world file so the app can open it as an ordinary editable database.
    /// </summary>
    public AdventureSummary CreateAdventure(string title, string description = "")
    {
        // The display title keeps every character, while the file name replaces invalid ones. For
        // example, "A/B" becomes "A-B.sudosworld".
        string safeName = MakeSafeFileName(string.IsNullOrWhiteSpace(title) ? "Untitled Adventure" : title.Trim());
        // An existing name gets a number appended: "Cave.sudosworld" becomes "Cave 2.sudosworld",
        // then "Cave 3", and so on.
        string path = UniquePath(Path.Combine(DbPaths.AdventuresRoot, safeName + ".sudosworld"));
        using WorldDbContext context = new(path);
        WorldDatabaseSchema.Migrate(context);

        // New files must not inherit rows created only to migrate an older development layout.
        ClearMigratedContent(context);

        // New worlds start delete-protected, so DeleteAdventure refuses them until protection is
        // turned off.
        context.WorldMetadata.Add(new WorldMetadata
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Untitled Adventure" : title.Trim(),
            Description = description.Trim(),
            DeleteProtected = true
        });

        // A new world gets exactly one location, marked as the start.
        context.Locations.Add(new Location
        {
            Name = "Opening Location",
            Description = "Describe where the adventure begins.",
            IsStartingLocation = true,
            EditorX = 120,
            EditorY = 120
        });

        context.SaveChanges();
        return ReadSummary(path);
    }

    /// <summary>
    /// Deletes one known .sudosworld file, refusing protected files and paths outside the library.
    /// Optionally removes every save slot whose stored adventure title matches this adventure.
    /// </summary>
    public void DeleteAdventure(string path, bool deleteSavedGame)
    {
        string fullPath = Path.GetFullPath(path);
        // A trailing separator is added so that a sibling folder such as "Adventures2" does not
        // pass the prefix check.
        string root = Path.GetFullPath(DbPaths.AdventuresRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".sudosworld", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only adventures from the Bratano adventure library can be deleted.");
        }

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The adventure file could not be found.", fullPath);
        }

        string adventureTitle;

        using (WorldDbContext context = new(fullPath))
        {
            // The world is migrated first, so an older file can still be queried for its
            // protection flag and title.
            WorldDatabaseSchema.Migrate(context);
            WorldMetadata? metadata = context.WorldMetadata.AsNoTracking().FirstOrDefault();

            // A world with no metadata row is treated as unprotected.
            if (metadata?.DeleteProtected == true)
            {
                throw new InvalidOperationException("This adventure is protected from deletion. Turn off delete protection in Adventure Details first.");
            }

            // Save slots are matched by this title, so it is read before the file is deleted.
            adventureTitle = metadata?.Title ?? Path.GetFileNameWithoutExtension(fullPath);
        }

        // Every pooled connection is closed before deleting. Otherwise an open handle can block
        // the delete or leave WAL files behind.
        SqliteConnection.ClearAllPools();
        DeleteSqliteDatabaseFiles(fullPath);
        PlayerAdventureProtection.DeleteMarker(fullPath);

        // Remove only the adventure's matching externalized assets; a missing assets folder is valid.
        string assetsPath = Path.GetDirectoryName(AdventureAssetPaths.GetStorageRoot(
            fullPath,
            AdventureAssetKind.Location))!;

        if (Directory.Exists(assetsPath))
        {
            Directory.Delete(assetsPath, recursive: true);
        }

        if (deleteSavedGame)
        {
            // Saves are removed only after the world and its assets are gone. A failure earlier in
            // this method leaves saves untouched.
            GameEngine.DeleteSaveSlotsForWorld(fullPath, adventureTitle);

            // Also remove the pre-profile single-save database if it still has no saved games.
            DeleteSqliteDatabaseFiles(DbPaths.SavePathForWorld(fullPath));
        }
    }

    /// <summary>
    /// Deletes only installed player packages. Authoring adventures remain protected by the normal
    /// deletion path; this separate route keeps player assets and markers from leaking into authoring.
    /// </summary>
    public void DeletePlayerPackage(string path, bool deleteSavedGame)
    {
        string fullPath = Path.GetFullPath(path);
        string root = Path.GetFullPath(DbPaths.AdventuresRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;

        // Besides the library and extension checks, this route accepts only files marked
        // player-only. Delete protection is not consulted here.
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".sudosworld", StringComparison.OrdinalIgnoreCase) ||
            !PlayerAdventureProtection.IsPlayerOnly(fullPath))
        {
            throw new InvalidOperationException("Only an installed player package can be deleted here.");
        }

        string adventureTitle;

        using (WorldDbContext context = new(fullPath))
        {
            WorldDatabaseSchema.Migrate(context);
            adventureTitle = context.WorldMetadata.AsNoTracking().FirstOrDefault()?.Title
                ?? Path.GetFileNameWithoutExtension(fullPath);
        }

        // Pools are cleared after the context is disposed, so nothing keeps the file open during
        // deletion.
        SqliteConnection.ClearAllPools();
        DeleteSqliteDatabaseFiles(fullPath);
        PlayerAdventureProtection.DeleteMarker(fullPath);

        string assetsPath = Path.GetDirectoryName(AdventureAssetPaths.GetStorageRoot(
            fullPath,
            AdventureAssetKind.Location))!;

        if (Directory.Exists(assetsPath))
        {
            Directory.Delete(assetsPath, recursive: true);
        }

        if (deleteSavedGame)
        {
            GameEngine.DeleteSaveSlotsForWorld(fullPath, adventureTitle);
            DeleteSqliteDatabaseFiles(DbPaths.SavePathForWorld(fullPath));
        }
    }

    /// <summary>
    /// Copies a .sudosworld file under a new title without changing the original.
    /// </summary>
    public AdventureSummary DuplicateAdventure(string sourcePath, string title)
    {
        // An empty or invalid title falls back to the "Untitled Adventure" file name. The stored
        // title is still the trimmed input.
        string safeName = MakeSafeFileName(title);
        string destinationPath = UniquePath(Path.Combine(DbPaths.AdventuresRoot, safeName + ".sudosworld"));
        // The copy does not overwrite, and UniquePath has already chosen a free name.
        CopyAdventureFiles(sourcePath, destinationPath);
        using WorldDbContext context = new(destinationPath);
        WorldDatabaseSchema.Migrate(context);
        WorldMetadata metadata = context.WorldMetadata.FirstOrDefault() ?? new WorldMetadata();

        // An Id of 0 means no metadata row existed, so a new one is added rather than updated.
        if (metadata.Id == 0)
        {
            context.WorldMetadata.Add(metadata);
        }

        metadata.Title = title.Trim();
        context.SaveChanges();
        return ReadSummary(destinationPath);
    }

    /// <summary>
    /// An adventure file and its assets are one unit: the database is copied first, then every file of
    /// its assets folder, when there is one.
    /// </summary>
    private static void CopyAdventureFiles(string sourcePath, string destinationPath)
    {
        // The database is copied first. If it already exists, the copy throws before any assets
        // are written. Clearing the pools first folds a pending write-ahead log into the file.
        SqliteConnection.ClearAllPools();
        File.Copy(sourcePath, destinationPath, overwrite: false);

        string sourceAssetsPath = AdventureAssetsRoot(sourcePath);
        if (!Directory.Exists(sourceAssetsPath))
        {
            return;
        }

        string destinationAssetsPath = AdventureAssetsRoot(destinationPath);

        // Subfolders are recreated by their relative paths. Empty directories are not copied.
        foreach (string sourceFile in Directory.EnumerateFiles(sourceAssetsPath, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(sourceAssetsPath, sourceFile);
            string destinationFile = Path.Combine(destinationAssetsPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(sourceFile, destinationFile, overwrite: false);
        }
    }

    private static string AdventureAssetsRoot(string worldPath)
    {
        // The assets folder sits beside the world file, for example "Cave.sudosworld" uses
        // "Cave.assets".
        return Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(worldPath))!,
            Path.GetFileNameWithoutExtension(worldPath) + ".assets");
    }

    internal static AdventureSummary ReadSummary(string path)
    {
        try
        {
            // The connection is read-only and unpooled, so listing never changes the file or
            // leaves a pooled handle that would block deletion.
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = Path.GetFullPath(path),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using SqliteConnection connection = new(builder.ToString());
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();

            // HasArtwork is true when any location has a non-blank image path. Only the lowest-Id
            // metadata row is used.
            command.CommandText = """
                SELECT Title, Description, DeleteProtected,
                       EXISTS (
                           SELECT 1
                           FROM Locations
                           WHERE ImagePath IS NOT NULL AND trim(ImagePath) <> ''
                       )
                FROM WorldMetadata
                ORDER BY Id
                LIMIT 1;
                """;

            using SqliteDataReader reader = command.ExecuteReader();

            // A world with no metadata row shows its file name and is unprotected.
            if (!reader.Read())
            {
                return new AdventureSummary(
                    path,
                    Path.GetFileNameWithoutExtension(path),
                    "",
                    false,
                    PlayerAdventureProtection.IsPlayerOnly(path));
            }

            return new AdventureSummary(
                path,
                reader.IsDBNull(0) ? Path.GetFileNameWithoutExtension(path) : reader.GetString(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                !reader.IsDBNull(2) && reader.GetBoolean(2),
                PlayerAdventureProtection.IsPlayerOnly(path),
                !reader.IsDBNull(3) && reader.GetBoolean(3));
        }
        catch
        {
            // An unreadable file is reported as delete-protected, so it can't be deleted from the
            // library in that state.
            return new AdventureSummary(path, Path.GetFileNameWithoutExtension(path), "Unable to read adventure metadata.", true, PlayerAdventureProtection.IsPlayerOnly(path));
        }
    }

    /// <summary>
    /// Removes imported rows from an empty database while keeping its applied schema. Foreign keys are
    /// switched off while the tables are cleared and switched back on afterwards.
    /// </summary>
    private static void ClearMigratedContent(WorldDbContext world)
    {
        System.Data.Common.DbConnection connection = world.Database.GetDbConnection();
        connection.Open();

        try
        {
            using (System.Data.Common.DbCommand foreignKeys = connection.CreateCommand())
            {
                // Foreign keys are switched off so tables can be emptied in any order without
                // constraint failures.
                foreignKeys.CommandText = "PRAGMA foreign_keys = OFF;";
                foreignKeys.ExecuteNonQuery();
            }

            List<string> tableNames = [];
            using (System.Data.Common.DbCommand tables = connection.CreateCommand())
            {
                tables.CommandText = """
                    SELECT name
                    FROM sqlite_master
                    WHERE type = 'table'
                      AND name NOT LIKE 'sqlite_%'
                      AND name <> '__EFMigrationsHistory';
                    """;

                using System.Data.Common.DbDataReader reader = tables.ExecuteReader();
                while (reader.Read())
                {
                    tableNames.Add(reader.GetString(0));
                }
            }

            foreach (string tableName in tableNames)
            {
                using System.Data.Common.DbCommand clear = connection.CreateCommand();
                // Table names are quoted with doubled inner quotes, because identifiers cannot be
                // passed as parameters.
                clear.CommandText = $"DELETE FROM \"{tableName.Replace("\"", "\"\"")}\";";
                clear.ExecuteNonQuery();
            }

            using System.Data.Common.DbCommand sequences = connection.CreateCommand();
            // Autoincrement counters are reset, so the first new rows get Id 1. This relies on
            // sqlite_sequence existing.
            sequences.CommandText = "DELETE FROM sqlite_sequence;";
            sequences.ExecuteNonQuery();
        }
        finally
        {
            using System.Data.Common.DbCommand foreignKeys = connection.CreateCommand();
            foreignKeys.CommandText = "PRAGMA foreign_keys = ON;";
            foreignKeys.ExecuteNonQuery();
            connection.Close();
        }
    }

    private static void DeleteSqliteDatabaseFiles(string databasePath)
    {
        // The WAL, shared-memory and rollback journal files are removed with the database, so a
        // later file with the same name does not replay stale pages.
        foreach (string file in new[]
        {
            databasePath,
            databasePath + "-wal",
            databasePath + "-shm",
            databasePath + "-journal"
        })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    internal static string MakeSafeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Outer whitespace is trimmed, and each invalid file name character becomes '-'.
        string safe = new(value.Trim().Select(character => invalid.Contains(character) ? '-' : character).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "Untitled Adventure" : safe;
    }

    internal static string UniquePath(string desiredPath)
    {
        if (!File.Exists(desiredPath))
        {
            return desiredPath;
        }

        string? directory = Path.GetDirectoryName(desiredPath);
        string name = Path.GetFileNameWithoutExtension(desiredPath);
        string extension = Path.GetExtension(desiredPath);

        // Numbering starts at 2, because the unnumbered name counts as the first. The loop ends
        // only when it finds a free name.
        for (int index = 2; ; index++)
        {
            string candidate = Path.Combine(directory!, $"{name} {index}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }
}
