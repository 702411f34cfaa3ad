/*
 * Manages a folder of area template files, each a full SQLite copy of a world database plus a
 * one-row AreaTemplateMetadata table that names the root Area, the template's name and
 * description, and its format version. Templates are made by backing up a world, or a temporary
 * copy holding a detached selection of Locations, into the folder. They are listed and renamed by
 * reading or updating that metadata row, and duplicated as variants with fresh definition keys.
 * ImportTemplate reads a template through WorldDbContext, gathers the root Area's subtree and the
 * rows it depends on, then copies them into a destination world inside one transaction, passing
 * old-to-new id maps from each copy step to the next. Definition rows are reused in the
 * destination when their DefinitionKey already exists there, while placed instances, story events
 * and flags get new identities tied to the imported root Area.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

/// <summary>
/// Holds only the library folder path. Each public call opens its own connections or contexts, so
/// an instance keeps no other state between calls.
/// </summary>
public sealed class AreaTemplateService
{
    /// <summary>
    /// Written into the metadata of each new template. ImportTemplate refuses any template whose
    /// stored version is higher than this value.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// The library folder that GetTemplates scans. EnsureManagedTemplatePath requires every
    /// template that is changed or deleted to sit inside it.
    /// </summary>
    private readonly string _templatesRoot;

    /// <summary>
    /// With no argument the default library folder from DbPaths is used.
    /// </summary>
    public AreaTemplateService(string? templatesRoot = null)
    {
        _templatesRoot = templatesRoot ?? DbPaths.AreaTemplatesRoot;
        // Creating the folder up front lets later enumeration and file creation assume it exists;
        // Directory.CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(_templatesRoot);
    }

    /// <summary>
    /// Lists only files with the template extension directly in the library folder, not in
    /// subfolders. Files whose metadata cannot be read (ReadSummary returns null) are dropped, and
    /// the rest are sorted by name ignoring case. Temporary files written by SaveTemplate end in
    /// .tmp, so they never appear here.
    /// </summary>
    public IReadOnlyList<AreaTemplateSummary> GetTemplates() => Directory
        .EnumerateFiles(_templatesRoot, "*.sudosarea")
        .Select(ReadSummary)
        .Where(summary => summary is not null)
        .Cast<AreaTemplateSummary>()
        .OrderBy(summary => summary.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Renames a template and rewrites its description in both the metadata row and the root Area
    /// row, so the two stay in step.
    /// </summary>
    public AreaTemplateSummary UpdateTemplate(string templatePath, string name, string description)
    {
        EnsureManagedTemplatePath(templatePath);
        // A blank or whitespace name falls back to a fixed placeholder; any other name is trimmed,
        // so "  Caves " becomes "Caves".
        var normalizedName = string.IsNullOrWhiteSpace(name) ? "Untitled Area Template" : name.Trim();
        // A name already used by another template, compared ignoring case, blocks the rename. The
        // template being edited is excluded by its path, so saving it again under its current name
        // is allowed.
        var conflicting = GetTemplates().FirstOrDefault(template =>
            !string.Equals(template.Path, templatePath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(template.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
        if (conflicting is not null)
            throw new AreaTemplateNameConflictException(normalizedName, conflicting);

        // Opened writable, because both statements below change rows in the template file.
        using var connection = new SqliteConnection($"Data Source={templatePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Both statements run in one command. The root Area is found through the metadata's
        // RootAreaId, so the Area row and the metadata row receive the same trimmed values.
        command.CommandText = "UPDATE AreaTemplateMetadata SET Name = $name, Description = $description WHERE Id = 1;" + "\nUPDATE Areas\nSET Name = $name, Description = $description\nWHERE Id = (SELECT RootAreaId FROM AreaTemplateMetadata WHERE Id = 1);";
        command.Parameters.AddWithValue("$name", normalizedName);
        command.Parameters.AddWithValue("$description", description.Trim());
        // ExecuteNonQuery reports the rows changed across both statements. A total below 2
        // therefore means the metadata row or the root Area row did not match.
        if (command.ExecuteNonQuery() < 2)
            throw new InvalidOperationException("The Area template metadata or root Area is missing.");
        // The file is read back so the caller gets the summary as stored, not an echo of its own
        // inputs.
        return ReadSummary(templatePath) ?? throw new InvalidOperationException("The updated Area template could not be read.");
    }

    /// <summary>
    /// Removes a template file together with any SQLite write-ahead-log and shared-memory files
    /// beside it.
    /// </summary>
    public void DeleteTemplate(string templatePath)
    {
        EnsureManagedTemplatePath(templatePath);
        // Pooled SQLite connections can keep a file handle open after they are disposed. Clearing
        // every pool releases those handles before the delete.
        SqliteConnection.ClearAllPools();
        if (File.Exists(templatePath))
            File.Delete(templatePath);
        // Sidecar files are removed even when the main file is already gone.
        DeleteSqliteSidecars(templatePath);
    }

    /// <summary>
    /// Copies a template into a new library file whose item, NPC, monster, door and sequence-lock
    /// definitions no longer share keys with the source. Importing both files therefore yields
    /// separate definition rows instead of one reused set.
    /// </summary>
    public AreaTemplateSummary CreateIndependentVariant(string templatePath, string requestedName)
    {
        EnsureManagedTemplatePath(templatePath);
        var source = ReadSummary(templatePath) ?? throw new InvalidOperationException("The source Area template could not be read.");
        // A blank request names the copy after the source plus " Variant", so "Caves" becomes
        // "Caves Variant".
        var normalizedName = string.IsNullOrWhiteSpace(requestedName) ? $"{source.Name} Variant" : requestedName.Trim();
        // Unlike UpdateTemplate, no template is excluded from this check, so the source's own name
        // also counts as a conflict.
        var conflicting = GetTemplates().FirstOrDefault(template =>
            string.Equals(template.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
        if (conflicting is not null)
            throw new AreaTemplateNameConflictException(normalizedName, conflicting);

        // The file name is derived from the display name but made unique on its own terms, so the
        // path may carry a numeric suffix that the display name lacks.
        var destinationPath = UniqueTemplatePath(normalizedName);
        try
        {
            // The source is opened read-only. Opening the destination creates the new file.
            using (var sourceConnection = new SqliteConnection($"Data Source={templatePath};Mode=ReadOnly"))
            using (var destinationConnection = new SqliteConnection($"Data Source={destinationPath}"))
            {
                sourceConnection.Open();
                destinationConnection.Open();
                // BackupDatabase copies the whole source database into the new file, including the
                // metadata row and all definition tables, before any key changes.
                sourceConnection.BackupDatabase(destinationConnection);
                // The key rewrites and the rename commit together. If any of them throws, the
                // catch below removes the file, so no half-updated copy is left in the library.
                using var transaction = destinationConnection.BeginTransaction();
                // Only these five tables get new keys. Other keyed rows, such as resource
                // definitions and designs, keep their keys, so imports of the source and of the
                // variant still share those rows.
                foreach (var table in new[] { "ItemDefinitions", "NpcDefinitions", "MonsterDefinitions", "DoorDefinitions", "SequenceLockDefinitions" })
                {
                    using var identity = destinationConnection.CreateCommand();
                    identity.Transaction = transaction;
                    // Editor imports intentionally share these Definition rows, so each additional
                    // template copy receives a unique identity without rewriting existing references.
                    identity.CommandText = $"UPDATE {table} SET DefinitionKey = lower(hex(randomblob(16)))";
                    identity.ExecuteNonQuery();
                }
                // The rename runs in the same transaction as the key rewrites.
                using var command = destinationConnection.CreateCommand();
                command.Transaction = transaction;
                // The root Area's id comes from the source summary. It is valid in the copy
                // because the backup keeps row ids unchanged.
                command.CommandText = "UPDATE AreaTemplateMetadata SET Name = $name WHERE Id = 1;" +
                                      "\nUPDATE Areas SET Name = $name WHERE Id = $rootAreaId;";
                command.Parameters.AddWithValue("$name", normalizedName);
                command.Parameters.AddWithValue("$rootAreaId", source.RootAreaId);
                // Fewer than two changed rows means the metadata row or the root Area row is
                // missing, and the transaction is left uncommitted.
                if (command.ExecuteNonQuery() < 2)
                    throw new InvalidOperationException("The Area template metadata or root Area is missing.");
                transaction.Commit();
            }

            // The summary is read only after the using block has closed both connections.
            return ReadSummary(destinationPath) ?? throw new InvalidOperationException("The independent Area template variant could not be read.");
        }
        catch
        {
            // On any failure, pooled handles are released and the partial destination file is
            // deleted. The original exception is then rethrown unchanged.
            SqliteConnection.ClearAllPools();
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Creates a template from a world database by copying the whole file and adding a metadata row
    /// that points at rootAreaId. With overwriteTemplatePath set, the new copy replaces the
    /// existing template that holds the same name; otherwise a new file with a unique name is
    /// created.
    /// </summary>
    public AreaTemplateSummary SaveTemplate(string worldPath, int rootAreaId, string? requestedName = null,
        string? overwriteTemplatePath = null)
    {
        Area root;
        // Opening through WorldDbContext and migrating brings the world's schema up to date before
        // the root Area is read. Single throws if no Area has that id.
        using (var context = new WorldDbContext(worldPath))
        {
            WorldDatabaseSchema.Migrate(context);
            root = context.Areas.AsNoTracking().Single(candidate => candidate.Id == rootAreaId);
        }

        // A non-blank requested name wins; otherwise the root Area's name is used, and if that is
        // also blank the placeholder applies. For example, a null requestedName with root name
        // "Harbour" gives "Harbour".
        var normalizedName = string.IsNullOrWhiteSpace(requestedName) ? root.Name.Trim() : requestedName.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
            normalizedName = "Untitled Area Template";
        var conflictingTemplate = GetTemplates().FirstOrDefault(template =>
            string.Equals(template.Name, normalizedName, StringComparison.OrdinalIgnoreCase));
        // A name that matches an existing template is allowed only when the caller has named a
        // template to overwrite. The next check then requires that it is exactly that template.
        if (conflictingTemplate is not null && string.IsNullOrWhiteSpace(overwriteTemplatePath))
            throw new AreaTemplateNameConflictException(normalizedName, conflictingTemplate);

        string destinationPath;
        string temporaryPath;
        if (!string.IsNullOrWhiteSpace(overwriteTemplatePath))
        {
            EnsureManagedTemplatePath(overwriteTemplatePath);
            // The overwrite target must still be the template that holds this name, compared by
            // path ignoring case. This fails if the library changed between the caller's choice
            // and this call.
            if (conflictingTemplate is null ||
                !string.Equals(conflictingTemplate.Path, overwriteTemplatePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The Area template selected for overwrite no longer matches this name.");
            destinationPath = conflictingTemplate.Path;
            // An overwrite is written to a temporary file in the library folder first, named with
            // a leading dot, a GUID and .tmp. The existing template stays intact until the
            // finished copy is moved over it, and GetTemplates never lists the temporary file.
            temporaryPath = Path.Combine(_templatesRoot, $".{Guid.NewGuid():N}.tmp");
        }
        else
        {
            // A new template is written straight to its final unique path. Because temporaryPath
            // then equals destinationPath, the move below is skipped.
            destinationPath = UniqueTemplatePath(normalizedName);
            temporaryPath = destinationPath;
        }

        // Both connections close at the end of this block, before the file is moved or read back.
        using (var sourceConnection = new SqliteConnection($"Data Source={worldPath}"))
        using (var templateConnection = new SqliteConnection($"Data Source={temporaryPath}"))
        {
            sourceConnection.Open();
            templateConnection.Open();
            // The template holds a full backup of the world. Only the metadata row marks which
            // Area is the root, and ImportTemplate later copies just that Area's subtree and what
            // it depends on.
            sourceConnection.BackupDatabase(templateConnection);

            using var metadataCommand = templateConnection.CreateCommand();
            // The table is created only if missing and then emptied, so any row already present in
            // the copied world is discarded. The file always ends with exactly one row, Id 1,
            // which is the row ReadSummary and UpdateTemplate query.
            metadataCommand.CommandText = """
                CREATE TABLE IF NOT EXISTS AreaTemplateMetadata (
                    Id INTEGER NOT NULL PRIMARY KEY,
                    RootAreaId INTEGER NOT NULL,
                    Name TEXT NOT NULL,
                    Description TEXT NOT NULL,
                    FormatVersion INTEGER NOT NULL);
                DELETE FROM AreaTemplateMetadata;
                INSERT INTO AreaTemplateMetadata (Id, RootAreaId, Name, Description, FormatVersion)
                VALUES (1, $rootAreaId, $name, $description, $formatVersion);
                """;
            metadataCommand.Parameters.AddWithValue("$rootAreaId", root.Id);
            metadataCommand.Parameters.AddWithValue("$name", normalizedName);
            // The description comes from the root Area, not from any argument.
            metadataCommand.Parameters.AddWithValue("$description", root.Description);
            metadataCommand.Parameters.AddWithValue("$formatVersion", CurrentFormatVersion);
            metadataCommand.ExecuteNonQuery();
        }

        // Only the overwrite path writes to a temporary file, so only then is a move needed.
        if (!string.Equals(temporaryPath, destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            SqliteConnection.ClearAllPools();
            // SQLite sidecar files must not survive with the replacement file. A
            // stale write-ahead log could otherwise be applied back into it.
            DeleteSqliteSidecars(destinationPath);
            // Replaces the old template in one move. The pools were cleared above, so no pooled
            // connection still holds the destination file open.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }

        // Reading back from the final path gives the caller the stored name, root id and format
        // version.
        return ReadSummary(destinationPath) ?? throw new InvalidOperationException("The Area template could not be read after it was created.");
    }

    /// <summary>
    /// Deletes the -wal and -shm files that SQLite keeps beside a database in write-ahead-log mode,
    /// when they exist. The database file itself is left alone.
    /// </summary>
    private static void DeleteSqliteSidecars(string databasePath)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = databasePath + suffix;
            if (File.Exists(sidecar))
                File.Delete(sidecar);
        }
    }

    /// <summary>
    /// Builds a template from chosen Locations, which may belong to different Areas. It gathers
    /// them under a new Area in a throwaway copy of the world, then saves that copy with the new
    /// Area as its root.
    /// </summary>
    public AreaTemplateSummary SaveLocationsTemplate(string worldPath, IReadOnlyCollection<int> locationIds, string requestedName,
        string? overwriteTemplatePath = null)
    {
        // An empty selection is rejected before any file is created. The Min calls below also need
        // at least one Location.
        if (locationIds.Count == 0)
            throw new InvalidOperationException("Select at least one Location.");

        // The working copy lives in the system temp folder under a GUID name, so separate calls
        // never share it. The finally block deletes it.
        var selectionPath = Path.Combine(Path.GetTempPath(), $"Bratano-LocationSelection-{Guid.NewGuid():N}.sudosworld");
        try
        {
            int rootAreaId;
            using (var sourceConnection = new SqliteConnection($"Data Source={worldPath};Mode=ReadOnly"))
            using (var selectionConnection = new SqliteConnection($"Data Source={selectionPath}"))
            {
                sourceConnection.Open();
                selectionConnection.Open();
                // Copy the whole database so every referenced definition remains
                // valid, then remove the comparatively small set of Locations
                // which were not selected.
                sourceConnection.BackupDatabase(selectionConnection);
            }

            // Migration and every later change run on the copy, so the source world file is only
            // read.
            using (var context = new WorldDbContext(selectionPath))
            {
                WorldDatabaseSchema.Migrate(context);
                // The ids are checked against the copy, and the call fails if any requested
                // Location is missing. A collection that repeats an id also fails, because the set
                // of found ids is then smaller than the collection's count.
                var existingIds = context.Locations
                    .Where(location => locationIds.Contains(location.Id))
                    .Select(location => location.Id)
                    .ToHashSet();
                if (existingIds.Count != locationIds.Count)
                    throw new InvalidOperationException("One or more selected Locations no longer exist.");

                var selected = context.Locations
                    .Where(location => existingIds.Contains(location.Id))
                    .ToList();

                // The new Area takes the smallest EditorX and the smallest EditorY in the
                // selection, placing it at the minimum corner of the selected Locations. The
                // description counts them: three Locations give "Detached selection of 3
                // Locations.", one gives "Detached selection of 1 Location.". The Area has no
                // parent, and no other Area points to it, so its subtree is just itself.
                var fragment = new Area
                {
                    Name = string.IsNullOrWhiteSpace(requestedName) ? "Selected Locations" : requestedName.Trim(),
                    Description = $"Detached selection of {selected.Count} Location{(selected.Count == 1 ? "" : "s")}.",
                    EditorX = selected.Min(location => location.EditorX),
                    EditorY = selected.Min(location => location.EditorY)
                };
                context.Areas.Add(fragment);
                // The first save gives the new Area its generated Id, which the Locations then
                // take.
                context.SaveChanges();
                rootAreaId = fragment.Id;
                // Moving the Locations into the new Area is what bounds the template.
                // ImportTemplate copies only Locations inside the root Area's subtree, so
                // unselected Locations left in the copy are ignored.
                foreach (var location in selected)
                    location.AreaId = fragment.Id;
                context.SaveChanges();
            }

            // SaveTemplate backs up this changed copy into the library. requestedName is passed
            // again, so a blank value falls back to the new Area's name, which already holds
            // "Selected Locations" in that case.
            return SaveTemplate(selectionPath, rootAreaId, requestedName, overwriteTemplatePath);
        }
        finally
        {
            // Pools are cleared before the delete because the context and SaveTemplate may leave
            // pooled handles open on the temporary file.
            SqliteConnection.ClearAllPools();
            if (File.Exists(selectionPath))
                File.Delete(selectionPath);
        }
    }

    /// <summary>
    /// Adds chosen Locations from a world to an existing library template, as a new child Area
    /// under that template's root Area.
    /// </summary>
    public void AppendLocationsToTemplate(string worldPath, IReadOnlyCollection<int> locationIds, string targetTemplatePath, string selectionName)
    {
        EnsureManagedTemplatePath(targetTemplatePath);
        // The target must be readable, because its summary supplies the root Area to attach under.
        var target = ReadSummary(targetTemplatePath) ?? throw new InvalidOperationException("The target Area template could not be read.");
        // A private temporary library folder keeps the intermediate template apart from the real
        // library, so its name can never clash with existing templates.
        var fragmentRoot = Path.Combine(Path.GetTempPath(), $"Bratano-LocationFragment-{Guid.NewGuid():N}");
        Directory.CreateDirectory(fragmentRoot);
        try
        {
            // A second service rooted at the temporary folder reuses the normal save path; its
            // name checks look only at that empty folder.
            var helper = new AreaTemplateService(fragmentRoot);
            var fragment = helper.SaveLocationsTemplate(worldPath, locationIds, selectionName);
            // The target template file is treated as a world database. Its root Area becomes the
            // parent, and the fragment's root is placed at editor position (120, 120). The id that
            // ImportTemplate returns is not used here.
            ImportTemplate(fragment.Path, targetTemplatePath, target.RootAreaId, 120, 120);
        }
        finally
        {
            // The temporary folder and everything in it are removed even on failure, after the
            // pools release their file handles.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(fragmentRoot))
                Directory.Delete(fragmentRoot, recursive: true);
        }
    }

    /// <summary>
    /// Copies a template's root Area subtree, and everything it depends on, into another world. The
    /// copy goes under parentAreaId when given, with the root at (editorX, editorY), and the new
    /// root Area's id is returned. Source ids are gathered in memory first. Tables are then copied
    /// in dependency order inside one transaction, and each step returns a map from source ids to
    /// destination ids that later steps use to rewrite foreign keys.
    /// </summary>
    public int ImportTemplate(string templatePath, string destinationWorldPath, int? parentAreaId, double editorX, double editorY)
    {
        // A file without a readable metadata row is rejected as not being a template.
        var summary = ReadSummary(templatePath) ?? throw new InvalidOperationException("This is not a valid Bratano Area template.");
        // Templates at or below the current format version are accepted; only a higher version
        // fails.
        if (summary.FormatVersion > CurrentFormatVersion)
            throw new InvalidOperationException("This Area template was created by a newer version of Bratano.");

        using var source = new WorldDbContext(templatePath);
        using var destination = new WorldDbContext(destinationWorldPath);
        // Both databases are migrated first, so every query below sees the current schema.
        WorldDatabaseSchema.Migrate(source);
        WorldDatabaseSchema.Migrate(destination);
        // A null parentAreaId imports the subtree as a top-level Area and skips this check.
        if (parentAreaId.HasValue && !destination.Areas.Any(area => area.Id == parentAreaId))
            throw new InvalidOperationException("The destination Area no longer exists.");

        var sourceAreas = source.Areas.AsNoTracking().ToList();
        var areaIds = CollectAreaTree(sourceAreas, summary.RootAreaId);
        // Only Locations assigned to an Area in the subtree are taken. Locations with no Area are
        // never imported.
        var locations = source.Locations.AsNoTracking()
            .Where(location => location.AreaId != null && areaIds.Contains(location.AreaId.Value))
            .ToList();
        var locationIds = locations.Select(location => location.Id).ToHashSet();
        // An Exit is kept only when both of its ends are imported Locations, so no imported Exit
        // leads out of the subtree.
        var exits = source.Exits.AsNoTracking()
            .Where(exit => locationIds.Contains(exit.FromLocationId) && locationIds.Contains(exit.ToLocationId))
            .ToList();
        var spawns = source.SpawnPoints.AsNoTracking()
            .Where(spawn => locationIds.Contains(spawn.LocationId))
            .ToList();
        var features = source.LocationFeatures.AsNoTracking()
            .Where(feature => locationIds.Contains(feature.LocationId))
            .ToList();
        var responses = source.LocationExamineResponses.AsNoTracking()
            .Where(response => locationIds.Contains(response.LocationId))
            .ToList();
        var npcSpawns = source.NpcSpawnPoints.AsNoTracking()
            .Where(spawn => locationIds.Contains(spawn.LocationId))
            .ToList();
        // Shop offers are selected by the NPC definitions placed in the imported Locations, not by
        // Location. An offer belongs to a definition, so it arrives with any placement of that
        // NPC.
        var sourceNpcDefinitionIds = npcSpawns.Select(spawn => spawn.NpcDefinitionId).ToHashSet();
        var shopOffers = source.ShopOffers.AsNoTracking()
            .Where(offer => sourceNpcDefinitionIds.Contains(offer.NpcDefinitionId))
            .ToList();
        var monsterSpawns = source.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => locationIds.Contains(spawn.LocationId))
            .ToList();
        // Encounter loot is selected through the monster spawn points being imported.
        var sourceMonsterSpawnIds = monsterSpawns.Select(spawn => spawn.Id).ToHashSet();
        var monsterLoot = source.MonsterEncounterLoot.AsNoTracking()
            .Where(loot => sourceMonsterSpawnIds.Contains(loot.MonsterSpawnPointId))
            .ToList();
        // Sequence locks are reached only through item spawn points that reference them. Their
        // combinations and steps then follow from those locks.
        var sequenceIds = spawns.Where(spawn => spawn.SequenceLockId.HasValue)
            .Select(spawn => spawn.SequenceLockId!.Value).ToHashSet();
        var combinations = source.SequenceLockCombinations.AsNoTracking()
            .Where(combination => sequenceIds.Contains(combination.SequenceLockId))
            .ToList();
        var combinationIds = combinations.Select(combination => combination.Id).ToHashSet();
        var steps = source.SequenceLockCombinationSteps.AsNoTracking()
            .Where(step => combinationIds.Contains(step.SequenceLockCombinationId))
            .ToList();

        // Doors are collected from three places: Exits, spawn points that trigger a door, and
        // sequence-lock combinations. Duplicates collapse in the set.
        var doorIds = exits.Where(exit => exit.DoorId.HasValue).Select(exit => exit.DoorId!.Value)
            .Concat(spawns.Where(spawn => spawn.TriggersDoorId.HasValue).Select(spawn => spawn.TriggersDoorId!.Value))
            .Concat(combinations.Select(combination => combination.DoorId))
            .ToHashSet();

        // Every item that any imported row names goes into one set. CopyItems then copies each
        // definition once, and later steps can translate these ids with the dictionary indexer
        // without missing a key.
        var itemIds = spawns.Select(spawn => spawn.ItemDefinitionId)
            .Concat(features.Where(feature => feature.RevealsItemDefinitionId.HasValue)
                .Select(feature => feature.RevealsItemDefinitionId!.Value))
            .Concat(features.Where(feature => feature.RequiredToolItemDefinitionId.HasValue)
                .Select(feature => feature.RequiredToolItemDefinitionId!.Value))
            .Concat(steps.Select(step => step.ItemDefinitionId))
            .Concat(monsterSpawns.Where(spawn => spawn.LootItemDefinitionId.HasValue)
                .Select(spawn => spawn.LootItemDefinitionId!.Value))
            .Concat(monsterLoot.Select(loot => loot.ItemDefinitionId))
            .Concat(shopOffers.Select(offer => offer.ItemDefinitionId))
            .ToHashSet();
        // Keys required by door instances join the item set, because CopyDoors translates them
        // through the item map.
        foreach (var keyId in source.Doors.AsNoTracking()
                     .Where(door => doorIds.Contains(door.Id) && door.RequiredKeyItemDefinitionId != null)
                     .Select(door => door.RequiredKeyItemDefinitionId!.Value))
        {
            itemIds.Add(keyId);
        }
        // The door definitions behind the collected doors are looked up so their required keys can
        // be added too.
        var doorDefinitionIds = source.Doors.AsNoTracking()
            .Where(door => doorIds.Contains(door.Id))
            .Select(door => door.DoorDefinitionId)
            .ToHashSet();
        foreach (var keyId in source.DoorDefinitions.AsNoTracking()
                     .Where(definition => doorDefinitionIds.Contains(definition.Id) && definition.RequiredKeyItemDefinitionId != null)
                     .Select(definition => definition.RequiredKeyItemDefinitionId!.Value))
        {
            itemIds.Add(keyId);
        }
        // Closes the set over container keys, allowed contents and ignition items before any
        // copying starts.
        ExpandItemDependencies(source, itemIds);

        // Every write below shares this transaction. If any step throws, disposing the transaction
        // without Commit rolls back all rows added to the destination.
        using var transaction = destination.Database.BeginTransaction();
        // Areas come first because Locations need their new Area ids.
        var areaMap = CopyAreas(sourceAreas, areaIds, summary.RootAreaId, destination, parentAreaId, editorX, editorY);
        // The root copy takes the template's metadata name and description, which may differ from
        // the root Area row in the template file.
        var root = destination.Areas.Single(area => area.Id == areaMap[summary.RootAreaId]);
        root.Name = summary.Name;
        root.Description = summary.Description;
        destination.SaveChanges();

        // The order matters: resources before items (prices and currencies), items before doors
        // (keys), doors and sequences before spawn points, Locations before exits and spawns, and
        // spawns and exits before features that reveal them. Story events come last because they
        // use nearly every map.
        var resourceMap = CopyResources(source, destination);
        var itemMap = CopyItems(source, destination, itemIds, resourceMap);
        var doorMap = CopyDoors(source, destination, doorIds, itemMap);
        var sequenceMap = CopySequences(source, destination, sequenceIds);
        var locationMap = CopyLocations(locations, destination, areaMap);
        // The new root id scopes Exit discovery flags, NPC flag prefixes and story flags, so two
        // imports of one template keep separate progress.
        var exitMap = CopyExits(exits, destination, locationMap, doorMap, areaMap[summary.RootAreaId]);
        var spawnMap = CopySpawns(spawns, destination, itemMap, locationMap, doorMap, sequenceMap);
        CopyFeatures(features, responses, destination, locationMap, itemMap, spawnMap, exitMap);
        CopyItemSupportingData(source, destination, itemIds, itemMap);
        CopyCrafting(source, destination, itemMap, resourceMap, locationMap);
        CopySequenceCombinations(combinations, steps, destination, sequenceMap, doorMap, itemMap);
        var topicMap = CopyNpcs(source, npcSpawns, shopOffers, destination, locationMap, itemMap, resourceMap, areaMap[summary.RootAreaId]);
        var monsterCopies = CopyMonsters(source, monsterSpawns, destination, locationMap, itemMap, resourceMap);
        CopyStoryEvents(source, destination, locationMap, features, topicMap, itemMap,
            monsterCopies.MonsterMap, monsterCopies.MonsterSpawnMap, exitMap, doorMap, resourceMap, areaMap[summary.RootAreaId]);

        // Committing here makes the whole import visible at once.
        transaction.Commit();
        // Returns the destination id of the template's root Area.
        return areaMap[summary.RootAreaId];
    }

    /// <summary>
    /// Walks breadth-first from the root over ParentAreaId links and returns the root with all its
    /// descendants. For example, root 5 with children 7 and 8, and 9 under 7, gives {5, 7, 8, 9}.
    /// </summary>
    private static HashSet<int> CollectAreaTree(IReadOnlyList<Area> areas, int rootAreaId)
    {
        // Fails early if the metadata's root id names no Area in the file.
        if (areas.All(area => area.Id != rootAreaId))
            throw new InvalidOperationException("The template's root Area is missing.");
        var selected = new HashSet<int> { rootAreaId };
        var queue = new Queue<int>();
        queue.Enqueue(rootAreaId);
        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            // Each dequeue scans the whole list for children, so the walk needs no index on
            // ParentAreaId.
            foreach (var child in areas.Where(area => area.ParentAreaId == parent))
            {
                // Add returns false for an id already seen, which keeps the walk from looping
                // forever if the parent links form a cycle.
                if (selected.Add(child.Id))
                    queue.Enqueue(child.Id);
            }
        }
        return selected;
    }

    /// <summary>
    /// Grows the item id set in place until it stops changing. Each pass adds the keys of included
    /// containers, the items those containers allow, and the ignition items of included items.
    /// Example: item A needs ignition item B, and B is a container locked by key C. The first pass
    /// adds B, the second adds C, and the third adds nothing and ends the loop.
    /// </summary>
    private static void ExpandItemDependencies(WorldDbContext source, HashSet<int> ids)
    {
        // The loop must end, because the set only grows and is bounded by the item rows in the
        // source.
        bool changed;
        do
        {
            changed = false;
            // Container definitions are item definitions, with ids from the same table, so
            // ids.Contains works for either.
            foreach (var requiredKeyId in source.ContainerDefinitions.AsNoTracking()
                         .Where(container => ids.Contains(container.Id) && container.RequiredKeyItemDefinitionId != null)
                         .Select(container => container.RequiredKeyItemDefinitionId!.Value))
            {
                // The |= keeps changed true if any single Add in this pass added a new id.
                changed |= ids.Add(requiredKeyId);
            }
            foreach (var allowedId in source.ContainerAllowedItems.AsNoTracking()
                         .Where(link => ids.Contains(link.ContainerDefinitionId))
                         .Select(link => link.ItemDefinitionId))
            {
                changed |= ids.Add(allowedId);
            }
            foreach (var ignitionId in source.ItemDefinitions.AsNoTracking()
                         .Where(item => ids.Contains(item.Id) && item.RequiredIgnitionItemDefinitionId != null)
                         .Select(item => item.RequiredIgnitionItemDefinitionId!.Value))
            {
                changed |= ids.Add(ignitionId);
            }
        } while (changed);
    }

    /// <summary>
    /// Copies Areas parent before child. Each round takes the root and any Area whose parent is
    /// already mapped, so every child row can point at its parent's new id. Each Area is saved on
    /// its own to get its generated id.
    /// </summary>
    private static Dictionary<int, int> CopyAreas(IReadOnlyList<Area> sourceAreas, ISet<int> areaIds, int rootId,
        WorldDbContext destination, int? parentId, double x, double y)
    {
        var map = new Dictionary<int, int>();
        var queue = sourceAreas.Where(area => areaIds.Contains(area.Id)).ToList();
        while (queue.Count > 0)
        {
            // The && binds before ||, so the root always qualifies, and any other Area qualifies
            // only when it has a parent that is already mapped.
            var progressed = queue.Where(area => area.Id == rootId || area.ParentAreaId.HasValue && map.ContainsKey(area.ParentAreaId.Value)).ToList();
            // A round with no progress while Areas remain means a remaining Area's parent was
            // never copied, so the hierarchy cannot be rebuilt.
            if (progressed.Count == 0)
                throw new InvalidOperationException("The template contains an invalid Area hierarchy.");
            foreach (var area in progressed)
            {
                var copy = new Area
                {
                    Name = area.Name,
                    Description = area.Description,
                    AmbiencePath = area.AmbiencePath,
                    AmbienceVolume = area.AmbienceVolume,
                    AmbienceRepeat = area.AmbienceRepeat,
                    MusicPath = area.MusicPath,
                    MusicVolume = area.MusicVolume,
                    MusicRepeat = area.MusicRepeat,
                    ParentAreaId = area.Id == rootId ? parentId : map[area.ParentAreaId!.Value],
                    EditorX = area.Id == rootId ? x : area.EditorX,
                    EditorY = area.Id == rootId ? y : area.EditorY
                };
                destination.Areas.Add(copy);
                destination.SaveChanges();
                map[area.Id] = copy.Id;
                // Removing from queue inside this loop is allowed because the loop runs over
                // progressed, which is a separate list.
                queue.Remove(area);
            }
        }
        return map;
    }

    /// <summary>
    /// Maps every resource definition in the source, not only the ones referenced, to a destination
    /// row. A row with the same key or the same name is reused; otherwise a copy is inserted.
    /// SingleOrDefault throws if more than one destination row matches by key or name.
    /// </summary>
    private static Dictionary<int, int> CopyResources(WorldDbContext source, WorldDbContext destination)
    {
        var resourceMap = new Dictionary<int, int>();
        foreach (var resource in source.ResourceDefinitions.AsNoTracking())
        {
            var copy = destination.ResourceDefinitions.SingleOrDefault(item =>
                item.DefinitionKey == resource.DefinitionKey || item.Name == resource.Name);
            if (copy is null)
            {
                copy = new ResourceDefinition
                {
                    DefinitionKey = resource.DefinitionKey,
                    Name = resource.Name,
                    SingularName = resource.SingularName,
                    PluralName = resource.PluralName,
                    Symbol = resource.Symbol,
                    DisplayOrder = resource.DisplayOrder,
                    // One world must have exactly one default currency. A shared
                    // authored Gold Coin is reused by identity or name, but the
                    // imported resource must never silently replace that default.
                    IsDefault = false,
                    Category = resource.Category,
                    UnitsPerParent = resource.UnitsPerParent
                };
                destination.ResourceDefinitions.Add(copy);
                destination.SaveChanges();
            }
            // Reused resources are mapped as well, so items, prices and rewards always find their
            // destination resource.
            resourceMap[resource.Id] = copy.Id;
        }
        // Progressive resources are hierarchical. Copy their links only after every resource
        // exists, so independent templates which arrive in any order still reference the same
        // destination parent.
        foreach (var resource in source.ResourceDefinitions.AsNoTracking()
                     .Where(item => item.ParentResourceDefinitionId != null))
        {
            // Resources without a mapped id are skipped. Parent links are set on reused rows as
            // well as new ones whenever both ends are mapped, and UnitsPerParent is copied with
            // them.
            if (!resourceMap.TryGetValue(resource.Id, out var copiedId))
                continue;
            if (resourceMap.TryGetValue(resource.ParentResourceDefinitionId!.Value, out var parentId))
            {
                var copy = destination.ResourceDefinitions.Single(item => item.Id == copiedId);
                copy.ParentResourceDefinitionId = parentId;
                copy.UnitsPerParent = resource.UnitsPerParent;
            }
        }
        destination.SaveChanges();
        return resourceMap;
    }

    /// <summary>
    /// Copies each item definition in ids unless the destination already has one with the same
    /// DefinitionKey, in which case that row is reused. A new row is created as the matching
    /// subtype, so subtype fields such as weapon damage or container capacity carry over.
    /// </summary>
    private static Dictionary<int, int> CopyItems(WorldDbContext source, WorldDbContext destination, HashSet<int> ids,
        IReadOnlyDictionary<int, int> resourceMap)
    {
        var map = new Dictionary<int, int>();
        foreach (var item in source.ItemDefinitions.AsNoTracking().Where(candidate => ids.Contains(candidate.Id)))
        {
            // Reuse is decided by key alone; a same-named item with a different key is inserted as
            // a separate row.
            var existingId = destination.ItemDefinitions.AsNoTracking()
                .Where(candidate => candidate.DefinitionKey == item.DefinitionKey)
                .Select(candidate => (int?)candidate.Id)
                .SingleOrDefault();
            if (existingId is not null)
            {
                map[item.Id] = existingId.Value;
                continue;
            }

            // Any type not listed falls back to a plain ItemDefinition that carries only the
            // shared fields set below.
            ItemDefinition copy = item switch
            {
                WeaponDefinition weapon => new WeaponDefinition
                {
                    Damage = weapon.Damage,
                    AttacksPerRound = weapon.AttacksPerRound,
                    HandsRequired = weapon.HandsRequired,
                    AttackVerbs = weapon.AttackVerbs,
                    HitTexts = weapon.HitTexts,
                    MissTexts = weapon.MissTexts
                },
                ArmorDefinition armor => new ArmorDefinition
                {
                    Protection = armor.Protection,
                    EquipmentSlot = armor.EquipmentSlot,
                    AgilityPenalty = armor.AgilityPenalty
                },
                UsableItemDefinition usable => new UsableItemDefinition
                {
                    Uses = usable.Uses,
                    EffectDescription = usable.EffectDescription
                },
                ContainerDefinition container => new ContainerDefinition
                {
                    Capacity = container.Capacity,
                    ContainerKind = container.ContainerKind,
                    CarryingCapacityBonus = container.CarryingCapacityBonus
                },
                _ => new ItemDefinition()
            };
            copy.DefinitionKey = item.DefinitionKey;
            copy.Name = item.Name;
            copy.Description = item.Description;
            copy.Aliases = item.Aliases;
            copy.CanBePickedUp = item.CanBePickedUp;
            copy.InventoryCategory = item.InventoryCategory;
            copy.WeightUnits = item.WeightUnits;
            copy.GoldValue = item.GoldValue;
            copy.RetainAfterGoldPickup = item.RetainAfterGoldPickup;
            // Resource links are translated through resourceMap, which holds every source
            // resource.
            copy.ResourceDefinitionId = item.ResourceDefinitionId is { } resourceId
                ? resourceMap.GetValueOrDefault(resourceId)
                : null;
            copy.SellValue = item.SellValue;
            copy.SellResourceDefinitionId = item.SellResourceDefinitionId is { } sellResourceId
                ? resourceMap.GetValueOrDefault(sellResourceId)
                : null;
            copy.ShowInRoomListing = item.ShowInRoomListing;
            copy.IsLightSource = item.IsLightSource;
            copy.PressText = item.PressText;
            copy.ReadText = item.ReadText;
            copy.PickupHint = item.PickupHint;
            copy.IgnitionText = item.IgnitionText;
            copy.MissingIgnitionToolText = item.MissingIgnitionToolText;
            copy.ToolCapabilities = item.ToolCapabilities;
            copy.ProductionSlots = item.ProductionSlots;
            destination.ItemDefinitions.Add(copy);
            // Each item is saved singly so its generated id can go into the map right away.
            destination.SaveChanges();
            map[item.Id] = copy.Id;
        }
        // Container keys and ignition items are set in later passes because the referenced item
        // may be inserted after the item that needs it. ExpandItemDependencies guarantees both ids
        // are in the map.
        foreach (var container in source.ContainerDefinitions.AsNoTracking()
                     .Where(candidate => ids.Contains(candidate.Id) && candidate.RequiredKeyItemDefinitionId != null))
        {
            // The row is loaded tracked so the change is saved by the SaveChanges at the end. The
            // mapped row may be a reused destination definition.
            var copy = (ContainerDefinition)destination.ItemDefinitions.Single(item => item.Id == map[container.Id]);
            copy.RequiredKeyItemDefinitionId = map[container.RequiredKeyItemDefinitionId!.Value];
        }
        foreach (var item in source.ItemDefinitions.AsNoTracking()
                     .Where(candidate => ids.Contains(candidate.Id) && candidate.RequiredIgnitionItemDefinitionId != null))
        {
            var copy = destination.ItemDefinitions.Single(candidate => candidate.Id == map[item.Id]);
            copy.RequiredIgnitionItemDefinitionId = map[item.RequiredIgnitionItemDefinitionId!.Value];
        }
        destination.SaveChanges();
        return map;
    }

    /// <summary>
    /// Designs are reused by DefinitionKey. A component is added only when its resource is mapped
    /// and the design does not already have that resource, so repeated imports do not duplicate
    /// components.
    /// </summary>
    private static void CopyCrafting(WorldDbContext source, WorldDbContext destination,
        IReadOnlyDictionary<int, int> itemMap, IReadOnlyDictionary<int, int> resourceMap,
        IReadOnlyDictionary<int, int> locationMap)
    {
        // Import every Design whose output item was copied, together with its components,
        // so a copied Location never retains an invalid crafting reference.
        var designMap = new Dictionary<int, int>();
        // AsEnumerable moves the filtering into memory, where the dictionary lookups run.
        foreach (var design in source.Designs.AsNoTracking().AsEnumerable()
                     .Where(item => itemMap.ContainsKey(item.OutputItemDefinitionId)))
        {
            var copy = destination.Designs.SingleOrDefault(item => item.DefinitionKey == design.DefinitionKey);
            if (copy is null)
            {
                copy = new Design
                {
                    DefinitionKey = design.DefinitionKey,
                    Name = design.Name,
                    Aliases = design.Aliases,
                    Description = design.Description,
                    OutputItemDefinitionId = itemMap[design.OutputItemDefinitionId],
                    OutputQuantity = design.OutputQuantity,
                    ProductionSeconds = design.ProductionSeconds,
                    RequiredCapability = design.RequiredCapability,
                    RequiredStationItemDefinitionId = null,
                    CurrencyResourceDefinitionId = design.CurrencyResourceDefinitionId is { } currencyId
                        ? resourceMap.GetValueOrDefault(currencyId)
                        : null,
                    CurrencyCost = design.CurrencyCost,
                    StartsKnown = design.StartsKnown,
                    CraftText = design.CraftText,
                    DisplayOrder = design.DisplayOrder
                };
                destination.Designs.Add(copy);
                destination.SaveChanges();
            }
            // Reused and new designs are mapped alike, so their components and teaching links
            // below can attach.
            designMap[design.Id] = copy.Id;

            foreach (var ingredient in source.DesignComponents.AsNoTracking()
                         .Where(item => item.DesignId == design.Id).AsEnumerable()
                         .Where(item => resourceMap.ContainsKey(item.ResourceDefinitionId)))
            {
                // The check uses the destination's saved rows; the components added in this loop
                // stay unsaved until the SaveChanges further down.
                if (!destination.DesignComponents.Any(item =>
                        item.DesignId == copy.Id &&
                        item.ResourceDefinitionId == resourceMap[ingredient.ResourceDefinitionId]))
                {
                    destination.DesignComponents.Add(new DesignComponent
                    {
                        DesignId = copy.Id,
                        ResourceDefinitionId = resourceMap[ingredient.ResourceDefinitionId],
                        Quantity = ingredient.Quantity
                    });
                }
            }
        }

        // Gathering nodes are copied only for imported Locations and mapped resources. A node is
        // skipped when any node with the same DefinitionKey already exists in the destination.
        foreach (var node in source.GatheringNodes.AsNoTracking().AsEnumerable().Where(item =>
                     locationMap.ContainsKey(item.LocationId) && resourceMap.ContainsKey(item.ResourceDefinitionId)))
        {
            if (!destination.GatheringNodes.Any(item => item.DefinitionKey == node.DefinitionKey))
            {
                destination.GatheringNodes.Add(new GatheringNode
                {
                    DefinitionKey = node.DefinitionKey,
                    LocationId = locationMap[node.LocationId],
                    Name = node.Name,
                    Aliases = node.Aliases,
                    ResourceDefinitionId = resourceMap[node.ResourceDefinitionId],
                    YieldQuantity = node.YieldQuantity,
                    TurnsRequired = node.TurnsRequired,
                    RequiredCapability = node.RequiredCapability,
                    MaximumUses = node.MaximumUses,
                    RespawnMode = node.RespawnMode,
                    RespawnDelayTurns = node.RespawnDelayTurns,
                    GatherText = node.GatherText,
                    DepletedText = node.DepletedText
                });
            }
        }
        destination.SaveChanges();

        // Items that teach a Design are linked last, after every Design they may name has been
        // mapped. Items whose Design was not imported are left unchanged.
        foreach (var item in source.ItemDefinitions.AsNoTracking()
                     .Where(candidate => candidate.TeachesDesignId != null).AsEnumerable()
                     .Where(candidate => itemMap.ContainsKey(candidate.Id) &&
                                         designMap.ContainsKey(candidate.TeachesDesignId!.Value)))
        {
            var copy = destination.ItemDefinitions.Single(candidate => candidate.Id == itemMap[item.Id]);
            copy.TeachesDesignId = designMap[item.TeachesDesignId!.Value];
        }
        destination.SaveChanges();
    }

    /// <summary>
    /// Door definitions are shared and reused by DefinitionKey, while each Door instance is
    /// inserted new, so two imports give separate doors of the same kind.
    /// </summary>
    private static Dictionary<int, int> CopyDoors(WorldDbContext source, WorldDbContext destination, HashSet<int> ids,
        IReadOnlyDictionary<int, int> itemMap)
    {
        var map = new Dictionary<int, int>();
        foreach (var door in source.Doors.AsNoTracking().Where(door => ids.Contains(door.Id)))
        {
            // Single throws if a door's definition row is missing from the source.
            var definition = source.DoorDefinitions.AsNoTracking().Single(candidate => candidate.Id == door.DoorDefinitionId);
            var definitionId = destination.DoorDefinitions.AsNoTracking()
                .Where(candidate => candidate.DefinitionKey == definition.DefinitionKey)
                .Select(candidate => (int?)candidate.Id)
                .SingleOrDefault();
            if (definitionId is null)
            {
                // The item map indexer finds the definition's key because ImportTemplate added
                // door definition keys to the item set.
                var copiedDefinition = new DoorDefinition
                {
                    DefinitionKey = definition.DefinitionKey,
                    Name = definition.Name,
                    DisplayNoun = definition.DisplayNoun,
                    StartsLocked = definition.StartsLocked,
                    StartsOpen = definition.StartsOpen,
                    RequiredKeyItemDefinitionId = definition.RequiredKeyItemDefinitionId is { } definitionKeyId
                        ? itemMap[definitionKeyId] : null
                };
                destination.DoorDefinitions.Add(copiedDefinition);
                destination.SaveChanges();
                definitionId = copiedDefinition.Id;
            }
            var copy = new Door
            {
                DoorDefinitionId = definitionId.Value,
                Name = door.Name,
                DisplayNoun = door.DisplayNoun,
                StartsLocked = door.StartsLocked,
                StartsOpen = door.StartsOpen,
                RequiredKeyItemDefinitionId = door.RequiredKeyItemDefinitionId is { } keyId ? itemMap[keyId] : null
            };
            destination.Doors.Add(copy);
            destination.SaveChanges();
            map[door.Id] = copy.Id;
        }
        return map;
    }

    /// <summary>
    /// Follows the same pattern as doors: definitions are reused by key and lock instances are
    /// always new. The ids come only from spawn points in the imported Locations.
    /// </summary>
    private static Dictionary<int, int> CopySequences(WorldDbContext source, WorldDbContext destination, HashSet<int> ids)
    {
        var map = new Dictionary<int, int>();
        foreach (var sequence in source.SequenceLocks.AsNoTracking().Where(sequence => ids.Contains(sequence.Id)))
        {
            var definition = source.SequenceLockDefinitions.AsNoTracking()
                .Single(candidate => candidate.Id == sequence.SequenceLockDefinitionId);
            var definitionId = destination.SequenceLockDefinitions.AsNoTracking()
                .Where(candidate => candidate.DefinitionKey == definition.DefinitionKey)
                .Select(candidate => (int?)candidate.Id)
                .SingleOrDefault();
            if (definitionId is null)
            {
                var copiedDefinition = new SequenceLockDefinition
                {
                    DefinitionKey = definition.DefinitionKey,
                    Name = definition.Name,
                    Description = definition.Description
                };
                destination.SequenceLockDefinitions.Add(copiedDefinition);
                destination.SaveChanges();
                definitionId = copiedDefinition.Id;
            }
            var copy = new SequenceLock
            {
                SequenceLockDefinitionId = definitionId.Value,
                Name = sequence.Name
            };
            destination.SequenceLocks.Add(copy);
            destination.SaveChanges();
            map[sequence.Id] = copy.Id;
        }
        return map;
    }

    /// <summary>
    /// Each Location is inserted and saved singly to get its id. AreaId is non-null here because
    /// ImportTemplate selects only Locations whose Area is in the subtree.
    /// </summary>
    private static Dictionary<int, int> CopyLocations(IEnumerable<Location> locations, WorldDbContext destination,
        IReadOnlyDictionary<int, int> areaMap)
    {
        var map = new Dictionary<int, int>();
        foreach (var location in locations)
        {
            // IsStartingLocation is forced to false, so an import never marks one of its Locations
            // as the world's start.
            var copy = new Location
            {
                Name = location.Name,
                Description = location.Description,
                ImagePath = location.ImagePath,
                AmbiencePath = location.AmbiencePath,
                AmbienceVolume = location.AmbienceVolume,
                AmbienceRepeat = location.AmbienceRepeat,
                MusicPath = location.MusicPath,
                MusicVolume = location.MusicVolume,
                MusicRepeat = location.MusicRepeat,
                IsStartingLocation = false,
                IsDark = location.IsDark,
                CraftingCapabilities = location.CraftingCapabilities,
                ProductionSlots = location.ProductionSlots,
                AreaId = areaMap[location.AreaId!.Value],
                EditorX = location.EditorX,
                EditorY = location.EditorY
            };
            destination.Locations.Add(copy);
            destination.SaveChanges();
            map[location.Id] = copy.Id;
        }
        return map;
    }

    /// <summary>
    /// Both ends and any door translate with the indexer, because ImportTemplate passes only Exits
    /// with both ends imported and has already collected their doors.
    /// </summary>
    private static Dictionary<int, int> CopyExits(IEnumerable<Exit> exits, WorldDbContext destination,
        IReadOnlyDictionary<int, int> locationMap, IReadOnlyDictionary<int, int> doorMap, int importedRootId)
    {
        var map = new Dictionary<int, int>();
        foreach (var exit in exits)
        {
            // Discovery flags get the new root id as prefix, so "found_cave" under root 42 becomes
            // "area_42_found_cave"; a blank flag becomes null.
            var copy = new Exit
            {
                FromLocationId = locationMap[exit.FromLocationId],
                ToLocationId = locationMap[exit.ToLocationId],
                Direction = exit.Direction,
                RouteName = exit.RouteName,
                RouteAliases = exit.RouteAliases,
                IsNamedRoute = exit.IsNamedRoute,
                DoorId = exit.DoorId is { } doorId ? doorMap[doorId] : null,
                OpenDescription = exit.OpenDescription,
                ClosedDescription = exit.ClosedDescription,
                DiscoveryFlag = NamespaceFlag(exit.DiscoveryFlag, importedRootId)
            };
            destination.Exits.Add(copy);
            destination.SaveChanges();
            map[exit.Id] = copy.Id;
        }
        return map;
    }

    /// <summary>
    /// Creates new item spawn points in the imported Locations. Items, doors and sequence locks
    /// translate with the indexer because ImportTemplate gathered them from these same spawns.
    /// </summary>
    private static Dictionary<int, int> CopySpawns(IEnumerable<SpawnPoint> spawns, WorldDbContext destination,
        IReadOnlyDictionary<int, int> itemMap, IReadOnlyDictionary<int, int> locationMap,
        IReadOnlyDictionary<int, int> doorMap, IReadOnlyDictionary<int, int> sequenceMap)
    {
        var map = new Dictionary<int, int>();
        foreach (var spawn in spawns)
        {
            var copy = new SpawnPoint
            {
                ItemDefinitionId = itemMap[spawn.ItemDefinitionId],
                LocationId = locationMap[spawn.LocationId],
                Quantity = spawn.Quantity,
                PresenceDescription = spawn.PresenceDescription,
                ListSeparatelyInRoom = spawn.ListSeparatelyInRoom,
                StartsLocked = spawn.StartsLocked,
                StartsOpen = spawn.StartsOpen,
                OpenNoun = spawn.OpenNoun,
                StartsBroken = spawn.StartsBroken,
                StartsHidden = spawn.StartsHidden,
                TriggersDoorId = spawn.TriggersDoorId is { } doorId ? doorMap[doorId] : null,
                SequenceLockId = spawn.SequenceLockId is { } sequenceId ? sequenceMap[sequenceId] : null,
                IsSequenceReset = spawn.IsSequenceReset
            };
            destination.SpawnPoints.Add(copy);
            destination.SaveChanges();
            map[spawn.Id] = copy.Id;
        }
        // The container link is set in a second pass because the container spawn may be inserted
        // after its contents. A container outside the imported spawns leaves the link unset.
        foreach (var spawn in spawns.Where(spawn => spawn.InitialContainerSpawnPointId is not null &&
                                                    map.ContainsKey(spawn.InitialContainerSpawnPointId.Value)))
        {
            var copy = destination.SpawnPoints.Single(item => item.Id == map[spawn.Id]);
            copy.InitialContainerSpawnPointId = map[spawn.InitialContainerSpawnPointId!.Value];
        }
        destination.SaveChanges();
        return map;
    }

    /// <summary>
    /// Reveal links to items, spawns or exits that were not imported become null instead of
    /// failing. The required tool translates directly because ImportTemplate added its id to the
    /// item set.
    /// </summary>
    private static void CopyFeatures(IEnumerable<LocationFeature> features,
        IEnumerable<LocationExamineResponse> responses, WorldDbContext destination,
        IReadOnlyDictionary<int, int> locationMap, IReadOnlyDictionary<int, int> itemMap,
        IReadOnlyDictionary<int, int> spawnMap, IReadOnlyDictionary<int, int> exitMap)
    {
        foreach (var feature in features)
        {
            destination.LocationFeatures.Add(new LocationFeature
            {
                LocationId = locationMap[feature.LocationId],
                Noun = feature.Noun,
                Text = feature.Text,
                Aliases = feature.Aliases,
                TakeText = feature.TakeText,
                OtherActionText = feature.OtherActionText,
                RevealsItemDefinitionId = feature.RevealsItemDefinitionId is { } itemId && itemMap.ContainsKey(itemId)
                    ? itemMap[itemId] : null,
                RevealsSpawnPointId = feature.RevealsSpawnPointId is { } spawnId && spawnMap.ContainsKey(spawnId)
                    ? spawnMap[spawnId] : null,
                RevealsExitId = feature.RevealsExitId is { } exitId && exitMap.ContainsKey(exitId)
                    ? exitMap[exitId] : null,
                RevealVerbs = feature.RevealVerbs,
                RevealText = feature.RevealText,
                RequiredToolItemDefinitionId = feature.RequiredToolItemDefinitionId is { } toolId
                    ? itemMap[toolId] : null,
                MissingToolText = feature.MissingToolText,
                CompletedText = feature.CompletedText
            });
        }
        // Examine responses only need their Location translated.
        foreach (var response in responses)
        {
            destination.LocationExamineResponses.Add(new LocationExamineResponse
            {
                LocationId = locationMap[response.LocationId],
                Text = response.Text
            });
        }
        destination.SaveChanges();
    }

    /// <summary>
    /// Copies item state texts and container allowed-item links for the imported items. A pair
    /// already present, for example because an item definition was reused, is skipped.
    /// </summary>
    private static void CopyItemSupportingData(WorldDbContext source, WorldDbContext destination, HashSet<int> ids,
        IReadOnlyDictionary<int, int> map)
    {
        foreach (var state in source.ItemStateDescriptions.AsNoTracking().Where(state => ids.Contains(state.ItemDefinitionId)))
        {
            if (!destination.ItemStateDescriptions.Any(candidate =>
                    candidate.ItemDefinitionId == map[state.ItemDefinitionId] &&
                    candidate.StateKey == state.StateKey))
            {
                destination.ItemStateDescriptions.Add(new ItemStateDescription
                {
                    ItemDefinitionId = map[state.ItemDefinitionId],
                    StateKey = state.StateKey,
                    Text = state.Text
                });
            }
        }

        // A link is copied only when both the container and the allowed item are in the set.
        foreach (var link in source.ContainerAllowedItems.AsNoTracking()
                     .Where(link => ids.Contains(link.ContainerDefinitionId) && ids.Contains(link.ItemDefinitionId)))
        {
            if (!destination.ContainerAllowedItems.Any(candidate =>
                    candidate.ContainerDefinitionId == map[link.ContainerDefinitionId] &&
                    candidate.ItemDefinitionId == map[link.ItemDefinitionId]))
            {
                destination.ContainerAllowedItems.Add(new ContainerAllowedItem
                {
                    ContainerDefinitionId = map[link.ContainerDefinitionId],
                    ItemDefinitionId = map[link.ItemDefinitionId]
                });
            }
        }
        destination.SaveChanges();
    }

    /// <summary>
    /// Each combination is saved singly for its id, and steps then map through combinationMap.
    /// Every reference uses the indexer, relying on ImportTemplate having collected these
    /// sequences, doors and items.
    /// </summary>
    private static void CopySequenceCombinations(IEnumerable<SequenceLockCombination> combinations,
        IEnumerable<SequenceLockCombinationStep> steps, WorldDbContext destination,
        IReadOnlyDictionary<int, int> sequenceMap, IReadOnlyDictionary<int, int> doorMap,
        IReadOnlyDictionary<int, int> itemMap)
    {
        var combinationMap = new Dictionary<int, int>();
        foreach (var combination in combinations)
        {
            var copy = new SequenceLockCombination
            {
                SequenceLockId = sequenceMap[combination.SequenceLockId],
                DoorId = doorMap[combination.DoorId],
                SuccessMessage = combination.SuccessMessage
            };
            destination.SequenceLockCombinations.Add(copy);
            destination.SaveChanges();
            combinationMap[combination.Id] = copy.Id;
        }
        foreach (var step in steps)
        {
            destination.SequenceLockCombinationSteps.Add(new SequenceLockCombinationStep
            {
                SequenceLockCombinationId = combinationMap[step.SequenceLockCombinationId],
                StepOrder = step.StepOrder,
                ItemDefinitionId = itemMap[step.ItemDefinitionId]
            });
        }
        destination.SaveChanges();
    }

    /// <summary>
    /// Reuses NPC definitions by key, merges their dialogue topics by keyword, then adds new NPC
    /// spawn points and any missing shop offers. Returns the map from source topic ids to
    /// destination topic ids, which story event triggers use.
    /// </summary>
    private static Dictionary<int, int> CopyNpcs(WorldDbContext source, IEnumerable<NpcSpawnPoint> spawns,
        IEnumerable<ShopOffer> shopOffers, WorldDbContext destination, IReadOnlyDictionary<int, int> locationMap,
        IReadOnlyDictionary<int, int> itemMap,
        IReadOnlyDictionary<int, int> resourceMap, int importedRootId)
    {
        var definitionIds = spawns.Select(spawn => spawn.NpcDefinitionId).ToHashSet();
        var definitionMap = new Dictionary<int, int>();
        var copiedDefinitionIds = new HashSet<int>();
        foreach (var definition in source.NpcDefinitions.AsNoTracking().Where(npc => definitionIds.Contains(npc.Id)))
        {
            var existingId = destination.NpcDefinitions.AsNoTracking()
                .Where(candidate => candidate.DefinitionKey == definition.DefinitionKey)
                .Select(candidate => (int?)candidate.Id)
                .SingleOrDefault();
            if (existingId is not null)
            {
                definitionMap[definition.Id] = existingId.Value;
                continue;
            }

            var copy = new NpcDefinition
            {
                DefinitionKey = definition.DefinitionKey,
                Name = definition.Name,
                Description = definition.Description,
                Aliases = definition.Aliases,
                GreetingText = definition.GreetingText,
                DefaultResponseText = definition.DefaultResponseText,
                FarewellText = definition.FarewellText,
                DialoguePortraitPath = definition.DialoguePortraitPath
            };
            destination.NpcDefinitions.Add(copy);
            destination.SaveChanges();
            definitionMap[definition.Id] = copy.Id;
            copiedDefinitionIds.Add(definition.Id);
        }

        // Topics are read for every placed definition, including reused ones, so their trees can
        // be merged by keyword.
        var topics = source.NpcDialogueTopics.AsNoTracking()
            .Where(topic => definitionIds.Contains(topic.NpcDefinitionId)).ToList();
        var topicMap = new Dictionary<int, int>();
        // Root topics are matched on definition, absence of a parent, and keyword. An existing
        // match, such as a topic on a reused definition, is mapped instead of duplicated.
        foreach (var topic in topics.Where(topic => !topic.ParentTopicId.HasValue))
        {
            var destinationDefinitionId = definitionMap[topic.NpcDefinitionId];
            var existingTopicId = destination.NpcDialogueTopics.AsNoTracking()
                .Where(item => item.NpcDefinitionId == destinationDefinitionId &&
                               item.ParentTopicId == null &&
                               item.Keyword == topic.Keyword)
                .Select(item => (int?)item.Id)
                .FirstOrDefault();
            if (existingTopicId is not null)
            {
                topicMap[topic.Id] = existingTopicId.Value;
                continue;
            }

            var copy = CopyTopic(topic, definitionMap, null);
            destination.NpcDialogueTopics.Add(copy);
            destination.SaveChanges();
            topicMap[topic.Id] = copy.Id;
        }
        // Child topics are added level by level. Each round handles topics whose parent is already
        // mapped, so a reply three levels deep waits for two earlier rounds.
        var pendingTopics = topics.Where(topic => topic.ParentTopicId.HasValue).ToList();
        while (pendingTopics.Count > 0)
        {
            var nextLevel = pendingTopics.Where(topic => topicMap.ContainsKey(topic.ParentTopicId!.Value)).ToList();
            // A round with no progress means some parent topic is not in the set, so the tree
            // cannot be rebuilt.
            if (nextLevel.Count == 0)
                throw new InvalidOperationException("The template contains invalid branching dialogue.");
            foreach (var topic in nextLevel)
            {
                var parentId = topicMap[topic.ParentTopicId!.Value];
                var destinationDefinitionId = definitionMap[topic.NpcDefinitionId];
                var existingTopicId = destination.NpcDialogueTopics.AsNoTracking()
                    .Where(item => item.NpcDefinitionId == destinationDefinitionId &&
                                   item.ParentTopicId == parentId &&
                                   item.Keyword == topic.Keyword)
                    .Select(item => (int?)item.Id)
                    .FirstOrDefault();
                if (existingTopicId is not null)
                {
                    topicMap[topic.Id] = existingTopicId.Value;
                }
                else
                {
                    var copy = CopyTopic(topic, definitionMap, parentId);
                    destination.NpcDialogueTopics.Add(copy);
                    destination.SaveChanges();
                    topicMap[topic.Id] = copy.Id;
                }
                pendingTopics.Remove(topic);
            }
        }

        // Every NPC placement becomes a new row. With root 42 and prefix "smith" the stored prefix
        // is "area_42_smith"; an empty prefix gives "area_42_".
        foreach (var spawn in spawns)
        {
            destination.NpcSpawnPoints.Add(new NpcSpawnPoint
            {
                NpcDefinitionId = definitionMap[spawn.NpcDefinitionId],
                LocationId = locationMap[spawn.LocationId],
                NameOverride = spawn.NameOverride,
                DescriptionOverride = spawn.DescriptionOverride,
                GreetingTextOverride = spawn.GreetingTextOverride,
                DefaultResponseTextOverride = spawn.DefaultResponseTextOverride,
                FarewellTextOverride = spawn.FarewellTextOverride,
                // Dialogue flags take the area prefix through the spawn, as story flags do, since
                // a reused definition's topics are shared with other imports.
                StoryFlagPrefix = $"area_{importedRootId}_{spawn.StoryFlagPrefix}"
            });
        }

        // Local shops are stock/catalogue placements on an authored NPC. Copy every
        // referenced catalogue row; otherwise a purchased Location can contain a
        // shopkeeper who responds, but whose original wares never arrive in the world.
        foreach (var offer in shopOffers.Where(offer =>
                     definitionMap.ContainsKey(offer.NpcDefinitionId) && itemMap.ContainsKey(offer.ItemDefinitionId)))
        {
            // An offer that already exists for the same NPC and item is kept as it is, with its
            // price and stock unchanged.
            var npcId = definitionMap[offer.NpcDefinitionId];
            var itemId = itemMap[offer.ItemDefinitionId];
            if (destination.ShopOffers.Any(candidate => candidate.NpcDefinitionId == npcId && candidate.ItemDefinitionId == itemId))
                continue;
            destination.ShopOffers.Add(new ShopOffer
            {
                NpcDefinitionId = npcId,
                ItemDefinitionId = itemId,
                Price = offer.Price,
                ResourceDefinitionId = offer.ResourceDefinitionId is { } resourceId
                    ? resourceMap.GetValueOrDefault(resourceId) : null,
                Stock = offer.Stock
            });
        }

        destination.SaveChanges();
        return topicMap;
    }

    /// <summary>
    /// Builds an unsaved topic copy bound to the mapped definition and the given parent.
    /// RequiresFlag and SetsFlag are copied without a prefix.
    /// </summary>
    private static NpcDialogueTopic CopyTopic(NpcDialogueTopic topic,
        IReadOnlyDictionary<int, int> definitionMap, int? parentId) => new()
    {
        NpcDefinitionId = definitionMap[topic.NpcDefinitionId],
        ParentTopicId = parentId,
        Keyword = topic.Keyword,
        ResponseText = topic.ResponseText,
        RequiresFlag = topic.RequiresFlag,
        SetsFlag = topic.SetsFlag
    };

    /// <summary>
    /// Reuses monster definitions by DefinitionKey and inserts a new spawn point for each
    /// placement, then copies patrol steps and encounter loot. Returns both the definition map and
    /// the spawn map, which story events need for triggers and encounters.
    /// </summary>
    private static (Dictionary<int, int> MonsterMap, Dictionary<int, int> MonsterSpawnMap) CopyMonsters(WorldDbContext source,
        IEnumerable<MonsterSpawnPoint> spawns, WorldDbContext destination, IReadOnlyDictionary<int, int> locationMap,
        IReadOnlyDictionary<int, int> itemMap, IReadOnlyDictionary<int, int> resourceMap)
    {
        var definitionIds = spawns.Select(spawn => spawn.MonsterDefinitionId).ToHashSet();
        var monsterMap = new Dictionary<int, int>();
        foreach (var definition in source.MonsterDefinitions.AsNoTracking().Where(monster => definitionIds.Contains(monster.Id)))
        {
            var existingId = destination.MonsterDefinitions.AsNoTracking()
                .Where(candidate => candidate.DefinitionKey == definition.DefinitionKey)
                .Select(candidate => (int?)candidate.Id)
                .SingleOrDefault();
            if (existingId is not null)
            {
                monsterMap[definition.Id] = existingId.Value;
                continue;
            }

            var copy = new MonsterDefinition
            {
                DefinitionKey = definition.DefinitionKey,
                Name = definition.Name,
                Aliases = definition.Aliases,
                Description = definition.Description,
                EncounterPortraitPath = definition.EncounterPortraitPath,
                AlternateEncounterPortraitPaths = definition.AlternateEncounterPortraitPaths,
                CombatRole = definition.CombatRole,
                Behaviour = definition.Behaviour,
                MaxHealth = definition.MaxHealth,
                Strength = definition.Strength,
                Attack = definition.Attack,
                Defence = definition.Defence,
                Quickness = definition.Quickness,
                Intelligence = definition.Intelligence,
                Resolve = definition.Resolve,
                ChaseDistance = definition.ChaseDistance,
                StartsHostile = definition.StartsHostile,
                OpeningMessage = definition.OpeningMessage,
                DefeatMessage = definition.DefeatMessage,
                TalkResponse = definition.TalkResponse,
                TalkOutcome = definition.TalkOutcome,
                RewardAttribute = definition.RewardAttribute,
                RewardAmount = definition.RewardAmount,
                GoldReward = definition.GoldReward,
                RewardResourceDefinitionId = definition.RewardResourceDefinitionId is { } resourceId
                    ? resourceMap.GetValueOrDefault(resourceId) : null
            };
            destination.MonsterDefinitions.Add(copy);
            destination.SaveChanges();
            monsterMap[definition.Id] = copy.Id;
        }

        // Every monster spawn becomes a new row. The loot delivery Location and the single loot
        // item drop to null when their target was not imported.
        var monsterSpawnMap = new Dictionary<int, int>();
        foreach (var spawn in spawns)
        {
            var copy = new MonsterSpawnPoint
            {
                MonsterDefinitionId = monsterMap[spawn.MonsterDefinitionId],
                LocationId = locationMap[spawn.LocationId],
                StartsHidden = spawn.StartsHidden,
                GroupSize = spawn.GroupSize,
                MinimumAttackersPerRoundOverride = spawn.MinimumAttackersPerRoundOverride,
                MaximumAttackersPerRoundOverride = spawn.MaximumAttackersPerRoundOverride,
                RespawnMode = spawn.RespawnMode,
                RespawnDelayTurns = spawn.RespawnDelayTurns,
                MaximumRespawns = spawn.MaximumRespawns,
                RandomLootRolls = spawn.RandomLootRolls,
                LootDeliveryLocationId = spawn.LootDeliveryLocationId is { } deliveryId && locationMap.ContainsKey(deliveryId)
                    ? locationMap[deliveryId] : null,
                PlayerScalingPercent = spawn.PlayerScalingPercent,
                PlayerScalingCap = spawn.PlayerScalingCap,
                LootItemDefinitionId = spawn.LootItemDefinitionId is { } itemId && itemMap.ContainsKey(itemId)
                    ? itemMap[itemId] : null,
                NameOverride = spawn.NameOverride,
                DescriptionOverride = spawn.DescriptionOverride,
                CombatRoleOverride = spawn.CombatRoleOverride,
                BehaviourOverride = spawn.BehaviourOverride,
                MaxHealthOverride = spawn.MaxHealthOverride,
                StrengthOverride = spawn.StrengthOverride,
                AttackOverride = spawn.AttackOverride,
                DefenceOverride = spawn.DefenceOverride,
                QuicknessOverride = spawn.QuicknessOverride,
                IntelligenceOverride = spawn.IntelligenceOverride,
                ResolveOverride = spawn.ResolveOverride,
                ChaseDistanceOverride = spawn.ChaseDistanceOverride,
                StartsHostileOverride = spawn.StartsHostileOverride,
                OpeningMessageOverride = spawn.OpeningMessageOverride,
                DefeatMessageOverride = spawn.DefeatMessageOverride,
                RewardAttributeOverride = spawn.RewardAttributeOverride,
                RewardAmountOverride = spawn.RewardAmountOverride,
                GoldRewardOverride = spawn.GoldRewardOverride,
                RewardResourceDefinitionIdOverride = spawn.RewardResourceDefinitionIdOverride is { } resourceId
                    ? resourceMap.GetValueOrDefault(resourceId) : null
            };
            destination.MonsterSpawnPoints.Add(copy);
            destination.SaveChanges();
            monsterSpawnMap[spawn.Id] = copy.Id;
        }
        // Patrol steps and encounter loot are read from the whole source table and filtered in
        // memory to spawns and targets that were copied. A patrol step through a Location outside
        // the import is dropped.
        foreach (var step in source.MonsterPatrolSteps.AsNoTracking().AsEnumerable()
                     .Where(step => monsterSpawnMap.ContainsKey(step.MonsterSpawnPointId) && locationMap.ContainsKey(step.LocationId)))
        {
            destination.MonsterPatrolSteps.Add(new MonsterPatrolStep
            {
                MonsterSpawnPointId = monsterSpawnMap[step.MonsterSpawnPointId],
                LocationId = locationMap[step.LocationId],
                StepOrder = step.StepOrder
            });
        }
        foreach (var loot in source.MonsterEncounterLoot.AsNoTracking().AsEnumerable()
                     .Where(loot => monsterSpawnMap.ContainsKey(loot.MonsterSpawnPointId) && itemMap.ContainsKey(loot.ItemDefinitionId)))
        {
            destination.MonsterEncounterLoot.Add(new MonsterEncounterLoot
            {
                MonsterSpawnPointId = monsterSpawnMap[loot.MonsterSpawnPointId],
                ItemDefinitionId = itemMap[loot.ItemDefinitionId],
                Quantity = loot.Quantity,
                IsRandom = loot.IsRandom,
                DropWeight = loot.DropWeight,
                MinimumQuantity = loot.MinimumQuantity,
                MaximumQuantity = loot.MaximumQuantity,
                RarityLabel = loot.RarityLabel
            });
        }
        destination.SaveChanges();
        return (monsterMap, monsterSpawnMap);
    }

    /// <summary>
    /// Copies each story event whose trigger and every referenced entity exist in the destination,
    /// translating ids through the maps and prefixing flags with the new root id.
    /// </summary>
    private static void CopyStoryEvents(WorldDbContext source, WorldDbContext destination,
        IReadOnlyDictionary<int, int> locationMap, IEnumerable<LocationFeature> sourceFeatures,
        IReadOnlyDictionary<int, int> topicMap, IReadOnlyDictionary<int, int> itemMap,
        IReadOnlyDictionary<int, int> monsterMap, IReadOnlyDictionary<int, int> monsterSpawnMap,
        IReadOnlyDictionary<int, int> exitMap, IReadOnlyDictionary<int, int> doorMap,
        IReadOnlyDictionary<int, int> resourceMap, int importedRootId)
    {
        // Feature ids from the source, used to accept only ExamineFeature triggers that point at
        // an imported feature.
        var sourceFeatureIds = sourceFeatures.Select(item => item.Id).ToHashSet();
        // CopyFeatures returns no id map, so features are paired by mapped Location id and Noun.
        // When several features share a Noun in one Location, the first destination match is used.
        var featureIdsByLocationAndNoun = destination.LocationFeatures.AsNoTracking()
            .Where(item => locationMap.Values.Contains(item.LocationId))
            .AsEnumerable()
            .Join(sourceFeatures, destinationFeature => new { destinationFeature.LocationId, destinationFeature.Noun },
                sourceFeature => new { LocationId = locationMap[sourceFeature.LocationId], sourceFeature.Noun },
                (destinationFeature, sourceFeature) => new { SourceId = sourceFeature.Id, DestinationId = destinationFeature.Id })
            .GroupBy(item => item.SourceId)
            .ToDictionary(group => group.Key, group => group.First().DestinationId);

        // Every story event in the source is considered; those whose trigger entity was not
        // imported are skipped below.
        foreach (var story in source.StoryEventDefinitions.AsNoTracking()
                     .Include(item => item.Conditions)
                     .Include(item => item.Actions)
                     .ToList())
        {
            // The trigger id is translated through the map for its trigger type. Any other type,
            // or a trigger entity outside the import, yields null.
            int? triggerEntityId = story.TriggerType switch
            {
                "EnterLocation" when locationMap.TryGetValue(story.TriggerEntityId, out var id) => id,
                "ExamineFeature" when sourceFeatureIds.Contains(story.TriggerEntityId) &&
                    featureIdsByLocationAndNoun.TryGetValue(story.TriggerEntityId, out var id) => id,
                "CompleteDialogue" when topicMap.TryGetValue(story.TriggerEntityId, out var id) => id,
                "TakeObject" or "UseObject" or "PressObject" when itemMap.TryGetValue(story.TriggerEntityId, out var id) => id,
                "DefeatCreature" when monsterMap.TryGetValue(story.TriggerEntityId, out var id) => id,
                "UnlockDoor" or "OpenDoor" when doorMap.TryGetValue(story.TriggerEntityId, out var id) => id,
                _ => null
            };
            if (triggerEntityId is null)
                continue;

            // Translates a condition's or action's entity id by its kind. A null source id stays
            // null, meaning the step names no entity. A kind not listed here that does carry an id
            // is treated as untranslatable.
            static int? ReferenceId(string kind, int? sourceId,
                IReadOnlyDictionary<int, int> itemMap, IReadOnlyDictionary<int, int> exitMap,
                IReadOnlyDictionary<int, int> doorMap, IReadOnlyDictionary<int, int> locationMap,
                IReadOnlyDictionary<int, int> monsterSpawnMap, IReadOnlyDictionary<int, int> resourceMap)
            {
                if (sourceId is null)
                    return null;
                // -1 marks a reference which cannot be carried into the destination world.
                return kind switch
                {
                    "CarryingItem" or "GiveItem" or "RemoveItem" =>
                        itemMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    "RevealExit" =>
                        exitMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    "OpenDoor" or "UnlockDoor" or "CloseDoor" =>
                        doorMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    "MovePlayer" =>
                        locationMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    "StartEncounter" =>
                        monsterSpawnMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    "RemoveResource" or "ResourceAtLeast" or "AddResource" =>
                        resourceMap.TryGetValue(sourceId.Value, out var id) ? id : -1,
                    _ => -1
                };
            }

            // "FlagSet" and "FlagNotSet" conditions get the same area prefix as Exit flags, so
            // under root 42 a check on "gate" becomes "area_42_gate".
            Func<StoryEventCondition, StoryEventCondition> translateCondition = item => new StoryEventCondition
            {
                Kind = item.Kind,
                EntityId = ReferenceId(item.Kind, item.EntityId, itemMap, exitMap, doorMap,
                    locationMap, monsterSpawnMap, resourceMap),
                NumberValue = item.NumberValue,
                TextValue = item.Kind is "FlagSet" or "FlagNotSet"
                    ? NamespaceFlag(item.TextValue, importedRootId) : item.TextValue
            };
            // "SetFlag" and "ClearFlag" actions are prefixed the same way, so flags set by this
            // import match the conditions that read them.
            Func<StoryEventAction, StoryEventAction> translateAction = item => new StoryEventAction
            {
                ActionOrder = item.ActionOrder,
                Kind = item.Kind,
                EntityId = ReferenceId(item.Kind, item.EntityId, itemMap, exitMap, doorMap,
                    locationMap, monsterSpawnMap, resourceMap),
                NumberValue = item.NumberValue,
                TextValue = item.Kind is "SetFlag" or "ClearFlag"
                    ? NamespaceFlag(item.TextValue, importedRootId) : item.TextValue
            };

            // Do not import a partially-translated multi-step event. All required references
            // have to survive, otherwise the destination Area would contain an invalid script.
            if (story.Conditions.Any(item => translateCondition(item).EntityId == -1) ||
                story.Actions.Any(item => translateAction(item).EntityId == -1))
            {
                continue;
            }

            // OwnerAreaId ties the copied event to the new root Area.
            var copy = new StoryEventDefinition
            {
                // The same authored AreaTemplate may be opened, copied into the world and
                // deleted more than once. The imported instance needs its own identity, even
                // though ordinary Definition links otherwise intentionally share authored rows.
                DefinitionKey = Guid.NewGuid().ToString("D"),
                Name = story.Name,
                TriggerType = story.TriggerType,
                TriggerEntityId = triggerEntityId.Value,
                OncePerSave = story.OncePerSave,
                IsEnabled = story.IsEnabled,
                Priority = story.Priority,
                OwnerAreaId = importedRootId,
                Conditions = story.Conditions.Select(translateCondition).ToList(),
                Actions = story.Actions.Select(translateAction).ToList()
            };
            destination.StoryEventDefinitions.Add(copy);
        }
        // The events are added inside the loop and saved together here.
        destination.SaveChanges();
    }

    /// <summary>
    /// Prefixes a flag with the imported root id; null, empty or whitespace gives null. For
    /// example, "door_opened" with root 7 becomes "area_7_door_opened".
    /// </summary>
    private static string? NamespaceFlag(string? flag, int importedRootId) =>
        string.IsNullOrWhiteSpace(flag) ? null : $"area_{importedRootId}_{flag}";

    /// <summary>
    /// Returns null for any file that SQLite cannot open or query, or that has no metadata row with
    /// Id 1. This is how GetTemplates leaves out files that are not templates. Only SqliteException
    /// is caught.
    /// </summary>
    private AreaTemplateSummary? ReadSummary(string path)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT RootAreaId, Name, Description, FormatVersion FROM AreaTemplateMetadata WHERE Id = 1";
            using var reader = command.ExecuteReader();
            // The columns are read in SELECT order: root id, name, description, format version.
            return reader.Read()
                ? new AreaTemplateSummary(path, reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3))
                : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces characters not allowed in file names with '-', trims, then appends " 2", " 3" and
    /// so on until the path is free. For example, "Forest" when Forest already exists gives "Forest
    /// 2" plus the extension, and "A/B" gives "A-B".
    /// </summary>
    private string UniqueTemplatePath(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var stem = new string(name.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim();
        // A name that becomes blank after trimming falls back to a default stem.
        if (string.IsNullOrWhiteSpace(stem))
            stem = "Area Template";
        var path = Path.Combine(_templatesRoot, stem + ".sudosarea");
        var number = 2;
        while (File.Exists(path))
            path = Path.Combine(_templatesRoot, $"{stem} {number++}.sudosarea");
        return path;
    }

    /// <summary>
    /// Throws unless the path resolves inside the library folder and has the template extension,
    /// which limits changes and deletions to library files.
    /// </summary>
    private void EnsureManagedTemplatePath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // Appending the separator stops a sibling folder whose name starts with the library's
        // name, such as Templates2 next to Templates, from passing the prefix test. The comparison
        // ignores case.
        var root = Path.GetFullPath(_templatesRoot) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".sudosarea", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only templates in the Bratano Area Templates library can be changed.");
        }
    }
}
