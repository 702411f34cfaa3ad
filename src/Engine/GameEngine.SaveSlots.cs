/*
 * Saves, lists, deletes and loads game snapshots that are kept as separate SQLite files. SaveGame
 * writes one metadata row into the live save database, then copies that whole database into a slot
 * file through SQLite's online backup. GetSaveSlots gathers candidate files, reads each read-only
 * through ReadSaveSlot, and keeps only slots it can tie to one of the caller's adventures, newest
 * first. LoadGame checks a slot against the current world and copies it back over the live
 * database. It also compares a SHA-256 fingerprint of the world file, recorded at save time, to
 * report whether the world has changed since.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Security.Cryptography;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
	/// <summary>
	/// The format gives day, abbreviated month, four-digit year and 12-hour time with AM/PM; when
	/// localTime is null, the current local time is used.
	/// </summary>
	public static string DefaultSaveName(
		string adventureTitle, DateTime? localTime = null) =>
		$"{adventureTitle} — {localTime ?? DateTime.Now:dd MMM yyyy, h:mm tt}";

	/// <summary>
	/// If player is tracked by liveSave, the SaveChanges call below also persists the new
	/// fingerprint, so it lands in the snapshot.
	/// </summary>
	public static SaveSlotSummary SaveGame(
		WorldDbContext world, SaveDbContext liveSave,
		PlayerState player, string worldPath,
		string? displayName = null, string? savePath = null)
	{
		var adventureTitle = world.WorldMetadata.AsNoTracking()
			.Select(metadata => metadata.Title).FirstOrDefault();
		if (string.IsNullOrWhiteSpace(adventureTitle))
			adventureTitle = "Untitled Adventure";
		var savedAtUtc = DateTime.UtcNow;
		var saveName = string.IsNullOrWhiteSpace(displayName)
			? DefaultSaveName(adventureTitle, savedAtUtc.ToLocalTime())
			: displayName.Trim();
		// Without an explicit savePath, each call gets a fresh random file name, so every save
		// creates a new slot rather than overwriting one.
		var destinationPath = savePath
			?? Path.Combine(
				DbPaths.SaveSlotsRoot, $"{Guid.NewGuid():N}.save.db");
		var saveId = Guid.NewGuid().ToString("N");
		// Single throws if the player's location id is absent from the world, which aborts the
		// save before anything is written.
		var locationName = world.Locations.AsNoTracking()
			.Where(location => location.Id == player.CurrentLocationId)
			.Select(location => location.Name).Single();
		player.SavedWorldFingerprint = CalculateWorldFingerprint(worldPath);

		// Clearing old rows leaves exactly one metadata row, which matters because ReadSaveSlot
		// reads only the first row.
		liveSave.SaveSlotMetadata.RemoveRange(
			liveSave.SaveSlotMetadata);
		liveSave.SaveSlotMetadata.Add(new SaveSlotMetadata
		{
			SaveId = saveId,
			DisplayName = saveName,
			AdventureTitle = adventureTitle,
			WorldPath = Path.GetFullPath(worldPath),
			LocationName = locationName,
			SavedAtUtc = savedAtUtc
		});
		liveSave.SaveChanges();

		// BackupDatabase needs an open connection, and the connection EF Core hands out may still
		// be closed.
		var liveConnection = (SqliteConnection)liveSave.Database
			.GetDbConnection();
		if (liveConnection.State != System.Data.ConnectionState.Open)
			liveConnection.Open();

		var destinationDirectory = Path.GetDirectoryName(destinationPath);
		if (!string.IsNullOrWhiteSpace(destinationDirectory))
			Directory.CreateDirectory(destinationDirectory);

		// The backup goes to a uniquely named temporary file first, so the destination is replaced
		// only by a complete copy, via the overwriting move.
		var temporaryPath =
			$"{destinationPath}.{Guid.NewGuid():N}.tmp";
		try
		{
			// Pooling is off so disposing really releases the file handle before File.Move runs.
			using (var backupConnection = new SqliteConnection(
				$"Data Source={temporaryPath};" +
				"Pooling=False"))
			{
				backupConnection.Open();
				liveConnection.BackupDatabase(backupConnection);
			}
			File.Move(temporaryPath, destinationPath, overwrite: true);
		}
		finally
		{
			// After a successful move the temporary file is gone; this only cleans up when the
			// backup or the move failed.
			if (File.Exists(temporaryPath))
				File.Delete(temporaryPath);
		}

		return new SaveSlotSummary(
			saveId,
			saveName,
			adventureTitle,
			Path.GetFullPath(worldPath),
			locationName,
			savedAtUtc,
			destinationPath);
	}


	public static IReadOnlyList<SaveSlotSummary> GetSaveSlots(
		IEnumerable<SaveAdventureReference> adventures) =>
		GetSaveSlots(adventures, null);

	internal static IReadOnlyList<SaveSlotSummary> GetSaveSlots(
		IEnumerable<SaveAdventureReference> adventures,
		IEnumerable<string>? candidatePathsOverride)
	{
		// Paths are made absolute and deduplicated case-insensitively, and the first entry wins
		// when two adventures share a world path.
		var authoritativeAdventures = adventures.Select(adventure =>
			new SaveAdventureReference(
				Path.GetFullPath(adventure.WorldPath),
				adventure.AdventureTitle)).DistinctBy(
				adventure => adventure.WorldPath,
				StringComparer.OrdinalIgnoreCase).ToList();
		// The candidates are every slot file in the library root plus each adventure's per-world
		// save path, where saves without metadata may live.
		var candidatePaths = candidatePathsOverride ?? Directory
			.EnumerateFiles(DbPaths.SaveSlotsRoot, "*.save.db")
			.Concat(authoritativeAdventures.Select(adventure =>
				DbPaths.SavePathForWorld(adventure.WorldPath)));

		var matchedSlots = new List<SaveSlotSummary>();
		foreach (var path in candidatePaths.Where(File.Exists)
			.Select(Path.GetFullPath)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList())
		{
			var slot = ReadSaveSlot(path, authoritativeAdventures);
			if (slot is null) continue;
			// Slots are matched first by the world path recorded inside them.
			var reference = authoritativeAdventures.FirstOrDefault(
				reference => string.Equals(reference.WorldPath,
					slot.WorldPath, StringComparison.OrdinalIgnoreCase));
			// Title text is not a path identifier. If a stale slot survived a
			// project move or rename under altered metadata, adopt it only
			// when its recorded world file no longer exists and the one known
			// adventure using that title is unambiguous.
			if (reference is null)
			{
				var matchingTitles = authoritativeAdventures.Where(
					reference => string.Equals(reference.AdventureTitle,
						slot.AdventureTitle, StringComparison.OrdinalIgnoreCase))
					.ToList();
				// For example, if two known adventures share the slot's title, or the recorded
				// world file still exists, the slot stays unmatched and is left out.
				if (matchingTitles.Count == 1 && !File.Exists(slot.WorldPath))
					reference = matchingTitles[0];
			}
			// The returned slot carries the caller's world path and title, not the stored ones.
			if (reference is not null)
				matchedSlots.Add(
					slot with
					{
						WorldPath = reference.WorldPath,
						AdventureTitle = reference.AdventureTitle
					});
		}
		// Ties in save time are broken by display name, ignoring case.
		return matchedSlots
			.OrderByDescending(slot => slot.SavedAtUtc)
			.ThenBy(slot => slot.DisplayName, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	public static SaveSlotSummary? GetLatestSaveSlot(
		string worldPath, string adventureTitle) =>
		GetSaveSlots([new SaveAdventureReference(
			worldPath, adventureTitle)]).FirstOrDefault();

	public static void DeleteSaveSlotsForWorld(
		string worldPath, string adventureTitle)
	{
		// This removes every slot matched to the adventure, including title-adopted ones, without
		// the library-path check in DeleteSaveSlot.
		foreach (var slot in GetSaveSlots([new SaveAdventureReference(
				worldPath, adventureTitle)]))
			DeleteSqliteFiles(slot.SavePath);
	}

	public static void DeleteSaveSlot(string savePath) =>
		DeleteSaveSlot(savePath, requireLibraryPath: true);

	internal static void DeleteSaveSlot(
		string savePath, bool requireLibraryPath)
	{
		var fullPath = Path.GetFullPath(savePath);
		// A trailing separator is added so a sibling directory whose name merely starts with the
		// root's name fails the StartsWith test.
		var libraryRoot = Path.GetFullPath(DbPaths.SaveSlotsRoot)
			.TrimEnd(Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar) +
			Path.DirectorySeparatorChar;
		var isManagedSlot = fullPath.StartsWith(
				libraryRoot,
				StringComparison.OrdinalIgnoreCase) &&
			fullPath.EndsWith(
				".save.db", StringComparison.OrdinalIgnoreCase);
		// Existing installations stored their only save at
		// ~/.bratano/gamestate.db. That one file remains deletable through this
		// dedicated API, while arbitrary caller-supplied paths cannot be.
		var isLegacyLibrarySave = string.Equals(
			fullPath,
			Path.GetFullPath(DbPaths.SaveDbPath),
			StringComparison.OrdinalIgnoreCase);
		if (requireLibraryPath && !isManagedSlot && !isLegacyLibrarySave)
			throw new InvalidOperationException(
				"Only a saved game from the Bratano save library can be deleted.");
		DeleteSqliteFiles(fullPath);
	}

	/// <summary>
	/// Returns null for files with no usable player row and for unreadable files. Otherwise it
	/// builds the summary from stored metadata, or from the per-world path when no metadata can be
	/// read.
	/// </summary>
	private static SaveSlotSummary? ReadSaveSlot(
		string savePath,
		IReadOnlyList<SaveAdventureReference> adventures)
	{
		try
		{
			// Read-only mode keeps scanning from creating or changing any file.
			using var connection = new SqliteConnection(
				$"Data Source={savePath};Mode=ReadOnly;Pooling=False");
			connection.Open();
			using (var occupiedCommand = connection.CreateCommand())
			{
				occupiedCommand.CommandText =
					"SELECT CurrentLocationId FROM PlayerStates LIMIT 1";
				var occupied = occupiedCommand.ExecuteScalar();
				// Null means there is no player row; DBNull means a row whose location is null.
				// Both mean no playable save.
				if (occupied is null or DBNull) return null;
			}

			// Snapshots written by this version contain the exact adventure
			// that produced them. Prefer that durable identity over matching
			// its file name alone, ensuring recovery also works if the project
			// is moved and Settings resolves a different database path.
			using (var metadataCommand = connection.CreateCommand())
			{
				metadataCommand.CommandText = """
					SELECT SaveId, DisplayName, AdventureTitle, WorldPath, LocationName, SavedAtUtc
					FROM SaveSlotMetadata
					LIMIT 1
					""";
				// A save without the metadata table throws here, and an empty table makes Read
				// return false; both fall through to path-based identification.
				try
				{
					using var metadataReader = metadataCommand.ExecuteReader();
					if (metadataReader.Read())
					return new SaveSlotSummary(
						metadataReader.GetString(0),
						metadataReader.GetString(1),
						metadataReader.GetString(2),
						Path.GetFullPath(metadataReader.GetString(3)),
						metadataReader.GetString(4),
						metadataReader.GetDateTime(5),
						savePath);
				}
				catch (SqliteException)
				{
				}
			}

			// Only a file that is exactly some adventure's per-world save path can be identified
			// without metadata; other files yield null.
			var adventure = adventures.FirstOrDefault(reference =>
				string.Equals(Path.GetFullPath(
					DbPaths.SavePathForWorld(reference.WorldPath)),
					savePath, StringComparison.OrdinalIgnoreCase));
			if (adventure is null) return null;

			using var locationCommand = connection.CreateCommand();
			locationCommand.CommandText =
				"SELECT CurrentLocationId FROM PlayerStates LIMIT 1";
			var locationId = Convert.ToInt32(
				locationCommand.ExecuteScalar());
			var locationName = "Unknown Location";
			// If the world has no such location the name stays "Unknown Location". A world file
			// that cannot be opened makes the whole slot null through the outer catch.
			using (var worldConnection = new SqliteConnection(
				$"Data Source={adventure.WorldPath};Mode=ReadOnly"))
			{
				worldConnection.Open();
				using var locationNameCommand = worldConnection.CreateCommand();
				locationNameCommand.CommandText =
					"SELECT Name FROM Locations WHERE Id = $id LIMIT 1";
				locationNameCommand.Parameters.AddWithValue(
					"$id", locationId);
				locationName = locationNameCommand.ExecuteScalar()
					as string ?? locationName;
			}
			// Without stored metadata, the file's last write time stands in for the save time, and
			// the id is the file name minus its last extension, so "x.save.db" gives "x.save".
			var savedAtUtc = File.GetLastWriteTimeUtc(savePath);
			return new SaveSlotSummary(
				Path.GetFileNameWithoutExtension(savePath),
				DefaultSaveName(
					adventure.AdventureTitle, savedAtUtc.ToLocalTime()),
				adventure.AdventureTitle,
				Path.GetFullPath(adventure.WorldPath),
				locationName,
				savedAtUtc,
				savePath);
		}
		catch (Exception exception) when (
			exception is SqliteException or InvalidOperationException or
				IOException)
		{
			return null;
		}
	}

	private static void DeleteSqliteFiles(string path)
	{
		// Pooled connections can hold open handles on these files, so the pools are cleared before
		// deleting. The -wal and -shm files are SQLite's companion files.
		SqliteConnection.ClearAllPools();
		foreach (var candidate in new[]
		{
			path,
			$"{path}-wal",
			$"{path}-shm"
		})
		{
			if (File.Exists(candidate))
				File.Delete(candidate);
		}
	}

	/// <summary>
	/// Reports whether a save database exists AND contains a usable
	/// <see cref="PlayerState"/> row. A truncated, corrupt, or rows-less
	/// save database is treated as "no save".
	/// </summary>
	public static bool HasSavedGame(string savePath)
	{
		if (!File.Exists(savePath))
			return false;
		try
		{
			using var connection = new SqliteConnection(
				$"Data Source={savePath};Mode=ReadOnly;Pooling=False");
			connection.Open();
			using var context = new SaveDbContext(connection);
			return context.PlayerStates.Any();
		}
		catch
		{
			return false; // unreadable / truncated / not a Bratano save
		}
	}
	/// <summary>
	/// The checks run in order: a readable save, a single player row, then a location that exists
	/// in the world. Only then is the live database overwritten.
	/// </summary>
	public static (LoadResult Result, PlayerState? Player,
		bool WorldChangedSinceSave) LoadGame(
		WorldDbContext world, SaveDbContext liveSave, string savePath)
	{
		if (!HasSavedGame(savePath))
			return (LoadResult.NoSaveFound, null, false);

		try
		{
			PlayerState? diskPlayer;
			using (var diskConnection = new SqliteConnection(
				$"Data Source={savePath};Pooling=False"))
			{
				diskConnection.Open();
				using (var diskContext = new SaveDbContext(diskConnection))
				{
					// This connection is not read-only, so migrating can upgrade the schema of the
					// slot file itself before it is read.
					diskContext.Database.Migrate();
					diskPlayer = diskContext.PlayerStates
						.AsNoTracking()
						.SingleOrDefault();
				}
				if (diskPlayer is null)
					return (LoadResult.NoSaveFound, null, false);

				var worldHasLocation = world.Locations.AsNoTracking()
					.Any(location =>
						location.Id == diskPlayer.CurrentLocationId);
				if (!worldHasLocation)
					return (LoadResult.IncompatibleWorld, null, true);

				// Saves with no recorded fingerprint are treated as unchanged.
				var worldChanged =
					!string.IsNullOrWhiteSpace(
						diskPlayer.SavedWorldFingerprint) &&
					!string.Equals(
						diskPlayer.SavedWorldFingerprint,
						CalculateWorldFingerprint(world.DatabasePath),
						StringComparison.Ordinal);

				var liveConnection = (SqliteConnection)liveSave
					.Database.GetDbConnection();
				if (liveConnection.State != System.Data.ConnectionState.Open)
					liveConnection.Open();
				// The backup replaces the entire live database contents. The change tracker is
				// then cleared so entities tracked before the copy do not mask the restored rows.
				diskConnection.BackupDatabase(liveConnection);
				liveSave.ChangeTracker.Clear();

				// Single throws InvalidOperationException unless there is exactly one row, and the
				// catch below turns that into InvalidSave.
				var player = liveSave.PlayerStates.Single();
				return (LoadResult.Success, player, worldChanged);
			}
		}
		catch (Exception exception)
			when (exception is SqliteException or InvalidOperationException)
		{
			return (LoadResult.InvalidSave, null, false);
		}
	}

	private static string CalculateWorldFingerprint(string worldPath)
	{
		var fullWorldPath = Path.GetFullPath(worldPath);

		// Fold committed pages out of the WAL, then fingerprint the main file
		// and any WAL still present.
		try
		{
			using var connection = new SqliteConnection(
				$"Data Source={fullWorldPath};Pooling=False");
			connection.Open();
			using var command = connection.CreateCommand();
			// A TRUNCATE checkpoint moves committed WAL pages into the main file and empties the
			// WAL. As a result, the same committed content tends to hash the same however much of
			// it was still in the WAL.
			command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
			command.ExecuteNonQuery();
		}
		catch (SqliteException)
		{
			// The SHA-256 below still detects whatever state is visible.
		}

		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		void AppendFile(string path)
		{
			// Sharing for read, write and delete keeps hashing from blocking other connections
			// that hold the file open.
			using var stream = new FileStream(
				path,
				FileMode.Open,
				FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete);
			var buffer = new byte[81920];
			int bytesRead;
			while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
				hash.AppendData(buffer, 0, bytesRead);
		}

		AppendFile(fullWorldPath);
		var walPath = $"{fullWorldPath}-wal";
		if (File.Exists(walPath))
			AppendFile(walPath);
		// The result is 64 uppercase hex characters, compared ordinally in LoadGame.
		return Convert.ToHexString(hash.GetHashAndReset());
	}
}
