/*
 * Maps an adventure file and an asset kind to a folder on disk, and turns stored relative asset
 * paths into full paths that cannot leave that folder. A .sudosworld world other than the built-in
 * world database keeps its assets in a sibling "<name>.assets" folder split by kind. Every other
 * world uses the per-kind roots from DbPaths. Resolve looks in the adventure folder first and the
 * legacy root second, while PrepareImportedFile copies a file into the adventure folder under a
 * free name and returns that name for storage.
 */
namespace Bratano.Core.Data
{
    /// <summary>
    /// Resolves durable adventure assets across both new packaged adventures and
    /// legacy adventures that still use the engine's built-in world database.
    /// </summary>
    public static class AdventureAssetPaths
    {
        public static string GetStorageRoot(string worldPath, AdventureAssetKind kind)
        {
            if (IsCustomAdventure(worldPath))
            {
                // For /games/castle.sudosworld and AdventureAssetKind.Location this yields
                // /games/castle.assets/Locations; the folder itself is not created here.
                string directory = Path.GetDirectoryName(Path.GetFullPath(worldPath))!;
                string assets = Path.GetFileNameWithoutExtension(worldPath)
                    + ".assets";
                return Path.Combine(directory, assets, KindDirectory(kind));
            }

            return LegacyRoot(kind);
        }

        public static string Resolve(
            string worldPath,
            AdventureAssetKind kind,
            string relativePath)
        {
            string normalized = NormalizeRelativePath(relativePath);
            string adventurePath = CombineInsideRoot(
                GetStorageRoot(worldPath, kind),
                normalized);
            if (File.Exists(adventurePath))
                return adventurePath;

            // For a world that is not custom, GetStorageRoot already returned the legacy root, so
            // this second lookup tests the same file again.
            string legacyPath = CombineInsideRoot(LegacyRoot(kind), normalized);
            if (File.Exists(legacyPath))
                return legacyPath;

            // In the published layout, a legacy world whose asset is found in neither root gets
            // the normalized relative path back with forward slashes, e.g. forest\glade.png
            // becomes forest/glade.png, instead of a full path.
            if (DbPaths.IsPublishedLayout && !IsCustomAdventure(worldPath))
                return normalized.Replace(Path.DirectorySeparatorChar, '/');

            // Prefer the copy that belongs to this adventure, even before the
            // first image is created, so migrations do not place new files in
            // the legacy root unnecessarily.
            return adventurePath;
        }

        public static string PrepareImportedFile(
            string worldPath,
            AdventureAssetKind kind,
            string sourcePath)
        {
            string root = GetStorageRoot(worldPath, kind);
            Directory.CreateDirectory(root);
            // Only the file name part of sourcePath is kept, and the target name is chosen so the
            // non-overwriting File.Copy finds no existing file.
            string filename = MakeUniqueFilename(root, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, Path.Combine(root, filename));
            return filename;
        }

        public static string MakeUniqueFilename(string root, string requestedFilename)
        {
            string filename = Path.GetFileName(requestedFilename);
            string stem = Path.GetFileNameWithoutExtension(filename);
            string extension = Path.GetExtension(filename);
            // Suffixes start at 2: with gate.png and gate-2.png present, the loop tries gate-2.png
            // and then returns gate-3.png; a name without an extension, such as notes, becomes
            // notes-2.
            int suffix = 2;
            while (File.Exists(Path.Combine(root, filename)))
            {
                filename = $"{stem}-{suffix}{extension}";
                suffix++;
            }

            return filename;
        }

        public static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)
                || Path.IsPathRooted(relativePath))
            {
                throw new InvalidDataException(
                    "Asset paths must be non-empty relative paths.");
            }

            // Both slash kinds count as separators, leading slashes are dropped and doubled or
            // trailing slashes leave no empty segments, so Npcs//guard.png/ becomes Npcs and
            // guard.png joined by the platform separator.
            string[] segments = relativePath
                .Replace('\\', '/')
                .TrimStart('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A path made only of slashes leaves no segments; "." and ".." segments could step
            // outside the asset folder and a colon could carry a drive or stream prefix, so all of
            // these are rejected.
            if (segments.Length == 0 || segments.Any(static segment =>
                    segment is "." or ".." || segment.Contains(':')))
            {
                throw new InvalidDataException(
                    $"Unsafe asset path '{relativePath}'.");
            }

            return string.Join(Path.DirectorySeparatorChar, segments);
        }

        public static string KindDirectory(AdventureAssetKind kind) => kind switch
        {
            AdventureAssetKind.Location => "Locations",
            AdventureAssetKind.NpcPortrait => "Npcs",
            AdventureAssetKind.CreaturePortrait => "Creatures",
            AdventureAssetKind.AmbienceAudio => "Ambience",
            AdventureAssetKind.MusicAudio => "Music",
            AdventureAssetKind.SoundEffectAudio => "Effects",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

        private static bool IsCustomAdventure(string worldPath)
        {
            return string.Equals(
                    Path.GetExtension(worldPath),
                    ".sudosworld",
                    StringComparison.OrdinalIgnoreCase)
                && !string.Equals(
                    Path.GetFullPath(worldPath),
                    Path.GetFullPath(DbPaths.WorldDbPath),
                    StringComparison.OrdinalIgnoreCase);
        }

        private static string LegacyRoot(AdventureAssetKind kind) => kind switch
        {
            AdventureAssetKind.Location => DbPaths.LocationImagesRoot,
            AdventureAssetKind.NpcPortrait => DbPaths.NpcPortraitsRoot,
            AdventureAssetKind.CreaturePortrait => DbPaths.CreaturePortraitsRoot,
            AdventureAssetKind.AmbienceAudio => DbPaths.AmbienceAudioRoot,
            AdventureAssetKind.MusicAudio => DbPaths.MusicAudioRoot,
            AdventureAssetKind.SoundEffectAudio => DbPaths.SoundEffectsAudioRoot,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

        private static string CombineInsideRoot(string root, string relativePath)
        {
            // The root gets exactly one trailing separator so the prefix test cannot match a
            // sibling folder such as Locations2 when the root is Locations.
            string canonicalRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar);
            string boundary = canonicalRoot + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(
                boundary,
                relativePath));
            if (!combined.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Asset path escapes its adventure asset directory.");
            }

            return combined;
        }
    }
}
