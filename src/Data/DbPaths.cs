/*
 * Computes the on-disk locations the game reads or writes: bundled content beside the executable,
 * authored content in a development checkout, and per-user data under the local application data
 * folder. The layout is decided once, when the type initializes, by walking up from the
 * executable's folder for a solution file. Finding one means the development layout; otherwise the
 * layout counts as published. A standalone game id, once configured, moves user data and
 * adventures for every later read, because those getters check the id on each call. Several
 * getters create their directory as a side effect of being read.
 */
namespace Bratano.Core.Data
{
    public static class DbPaths
    {
        /// <summary>
        /// The directory ordinarily shipped beside the game executable.
        /// </summary>
        public static readonly string BundledContentRoot =
            OperatingSystem.IsMacOS()
                && Directory.Exists(Path.GetFullPath(
                    Path.Combine(AppContext.BaseDirectory, "..", "Resources")))
                ? Path.GetFullPath(
                    Path.Combine(AppContext.BaseDirectory, "..", "Resources", "Content"))
                : Path.Combine(AppContext.BaseDirectory, "Content");

        private static readonly string? DevelopmentProjectRoot = FindProjectRoot();

        /// <summary>
        /// True when FindProjectRoot found no solution file above the executable's folder.
        /// </summary>
        public static bool IsPublishedLayout => DevelopmentProjectRoot is null;

        private static string AuthoredContentRoot => IsPublishedLayout
            ? BundledContentRoot
            : Path.Combine(DevelopmentProjectRoot ?? AppContext.BaseDirectory, "Bratano.Core");

        public static string WorldDbPath => Path.Combine(AuthoredContentRoot, "world.db");

        public static string AdventuresRoot
        {
            get
            {
                // A standalone id wins over the layout. Standalone builds keep adventures under
                // their own user data folder, published builds use "Bratano Adventures" in
                // Documents, and development uses the checkout's authored content.
                string root = _standaloneGameId is not null
                    ? Path.Combine(UserDataRoot, "Adventures")
                    : IsPublishedLayout
                        ? Path.Combine(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.MyDocuments),
                            "Bratano Adventures")
                        : Path.Combine(
                            AuthoredContentRoot,
                            "Adventures");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string BundledAdventuresRoot =>
            Path.Combine(BundledContentRoot, "Adventures");

        /// <summary>
        /// Packaged adventures are install-owned and must never become part of
        /// a player's writable authoring library.
        /// </summary>
        public static bool IsBundledAdventurePath(string path)
        {
            // Always false in the development layout or for blank input; the separator appended to
            // the bundled root keeps the root itself and siblings such as Adventures2 from
            // matching.
            if (!IsPublishedLayout || string.IsNullOrWhiteSpace(path))
                return false;

            string candidate = Path.GetFullPath(path);
            string bundled = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(BundledAdventuresRoot));
            return candidate.StartsWith(
                bundled + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }


        public static string AreaTemplatesRoot
        {
            get
            {
                string root = Path.Combine(UserDataRoot, "AreaTemplates");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string SavePathForWorld(string worldPath)
        {
            string worldName = Path.GetFileNameWithoutExtension(worldPath);
            if (string.Equals(
                    Path.GetFullPath(worldPath),
                    Path.GetFullPath(WorldDbPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                return SaveDbPath;
            }

            string savesDir = Path.Combine(UserDataRoot, "Saves");
            Directory.CreateDirectory(savesDir);
            return Path.Combine(savesDir, worldName + ".save.db");
        }

        public static string SaveDbPath => Path.Combine(UserDataRoot, "save.db");

        public static string SaveSlotsRoot
        {
            get
            {
                string root = Path.Combine(UserDataRoot, "Saves");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>
        /// In the published layout the three image roots live in writable user data, while the
        /// three audio roots below point into bundled content.
        /// </summary>
        public static string LocationImagesRoot => IsPublishedLayout
            ? Path.Combine(UserDataRoot, "Artwork")
            : Path.Combine(AuthoredContentRoot, "Assets", "Locations");

        public static string NpcPortraitsRoot => IsPublishedLayout
            ? Path.Combine(UserDataRoot, "Portraits")
            : Path.Combine(AuthoredContentRoot, "Assets", "Npcs");

        public static string CreaturePortraitsRoot => IsPublishedLayout
            ? Path.Combine(UserDataRoot, "CreaturePortraits")
            : Path.Combine(AuthoredContentRoot, "Assets", "Creatures");

        public static string AmbienceAudioRoot => IsPublishedLayout
            ? Path.Combine(BundledContentRoot, "Assets", "Audio", "Ambience")
            : Path.Combine(AuthoredContentRoot, "Assets", "Audio", "Ambience");

        public static string MusicAudioRoot => IsPublishedLayout
            ? Path.Combine(BundledContentRoot, "Assets", "Audio", "Music")
            : Path.Combine(AuthoredContentRoot, "Assets", "Audio", "Music");

        public static string SoundEffectsAudioRoot => IsPublishedLayout
            ? Path.Combine(BundledContentRoot, "Assets", "Audio", "Effects")
            : Path.Combine(AuthoredContentRoot, "Assets", "Audio", "Effects");

        public static string UserDataRoot
        {
            get
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Bratano");

                // With id demo-1 the root becomes
                // <LocalApplicationData>/Bratano/Standalone/demo-1.
                if (_standaloneGameId is not null)
                    root = Path.Combine(root, "Standalone", _standaloneGameId);

                Directory.CreateDirectory(root);
                return root;
            }
        }

        private static string? _standaloneGameId;

        /// <summary>
        /// Redirects writable state to an immutable game build's own persistence
        /// area so it cannot collide with another title's slot1 save.
        /// </summary>
        public static void ConfigureStandaloneGame(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId))
                throw new ArgumentException(
                    "A standalone game identifier is required.",
                    nameof(gameId));

            // Only ASCII letters, digits, '-' and '_' pass, so the id stays one path segment with
            // no separators or dots. A later call replaces the earlier id, but paths already
            // fetched are not updated.
            if (gameId.Any(static character =>
                    !char.IsAsciiLetterOrDigit(character)
                    && character != '-'
                    && character != '_'))
            {
                throw new ArgumentException(
                    "The standalone game identifier contains invalid characters.",
                    nameof(gameId));
            }

            _standaloneGameId = gameId;
        }

        private static string? FindProjectRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory is not null)
            {
                // The search stops at the first folder that directly contains a *.sln file;
                // passing the file system root returns null, which makes IsPublishedLayout true.
                try
                {
                    if (directory.EnumerateFiles(
                            "*.sln",
                            SearchOption.TopDirectoryOnly)
                        .Any())
                    {
                        return directory.FullName;
                    }
                }
                catch (IOException)
                {
                    // The candidate is not inspectable; keep walking.
                }
                catch (UnauthorizedAccessException)
                {
                    // The candidate is not inspectable; keep walking.
                }

                directory = directory.Parent;
            }

            return null;
        }
    }
}
