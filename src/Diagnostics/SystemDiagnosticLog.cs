/*
 * Writes a diagnostic session as a JSON Lines file, one serialized entry per line with a UTC
 * timestamp, a per-session sequence number, a kind string and a data payload. Start names the file
 * from the adventure title and the local time and enables recording. The Record methods and Mark
 * append entries only while recording is enabled, and Stop writes a closing entry. Export zips the
 * current log into the log directory and DeleteCurrent removes it. One lock guards every public
 * method, and RecordCore relies on its callers holding that lock.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Bratano.Core.Diagnostics;

public sealed class SystemDiagnosticLog(
    string worldPath,
    string? directoryOverride = null)
{
    /// <summary>
    /// Only the adventure's file name is kept, for the session-start entry.
    /// </summary>
    private readonly string _adventureFileName = Path.GetFileName(worldPath);
    private readonly string? _directoryOverride = directoryOverride;
    /// <summary>
    /// Reset to 0 by Start and pre-incremented in RecordCore, so the first entry of each session
    /// has Sequence 1.
    /// </summary>
    private long _sequence;
    private readonly object _gate = new();

    public bool IsEnabled { get; private set; }

    public string? CurrentPath { get; private set; }

    public void Start(string adventureTitle)
    {
        lock (_gate)
        {
            if (IsEnabled)
                return;

            string directory = GetLogDirectory();
            Directory.CreateDirectory(directory);
            // Every character that is not a letter or digit becomes '-' and outer dashes are then
            // trimmed: "The Lost Mine!" gives The-Lost-Mine, and "!!!" falls back to adventure.
            string safeTitle = new(
                (string.IsNullOrWhiteSpace(adventureTitle) ? "adventure" : adventureTitle)
                    .Select(static character =>
                        char.IsLetterOrDigit(character) ? character : '-')
                    .ToArray())
            {
            };
            safeTitle = safeTitle.Trim('-');
            if (string.IsNullOrWhiteSpace(safeTitle))
                safeTitle = "adventure";

            string filename =
                $"bratano-{safeTitle}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.jsonl";
            // CurrentPath must be set before RecordCore runs, because RecordCore writes nothing
            // while it is null.
            CurrentPath = Path.Combine(directory, filename);
            IsEnabled = true;
            _sequence = 0;
            RecordCore(
                "session-start",
                new
                {
                    AdventureTitle = adventureTitle,
                    AdventureFileName = _adventureFileName,
                    GameVersion =
                        System.Reflection.Assembly.GetEntryAssembly()?
                            .GetName().Version?.ToString() ?? "unknown",
                    OperatingSystem = RuntimeInformation.OSDescription,
                    Framework = RuntimeInformation.FrameworkDescription
                });
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!IsEnabled)
                return;
            // The stop entry is written while recording is still enabled; CurrentPath is kept, so
            // Export still works after Stop.
            RecordCore("session-stop", new { });
            IsEnabled = false;
        }
    }

    public void RecordInput(string text)
    {
        lock (_gate)
        {
            if (IsEnabled)
                RecordCore("input", new { Text = text });
        }
    }

    public void RecordOutput(string text)
    {
        lock (_gate)
        {
            if (IsEnabled)
                RecordCore("output", new { Text = text });
        }
    }

    public void RecordUnresolvedCommand(
        string text,
        int locationId,
        string locationName,
        IEnumerable<string> suggestions)
    {
        lock (_gate)
        {
            // Suggestions are copied to an array inside the lock, so the sequence is enumerated
            // once, before serialization.
            if (IsEnabled)
                RecordCore(
                    "unresolved-command",
                    new
                    {
                        Text = text,
                        LocationId = locationId,
                        LocationName = locationName,
                        Suggestions = suggestions.ToArray()
                    });
        }
    }

    public void RecordCommandFailure(string input, Exception exception)
    {
        lock (_gate)
        {
            // Only the outer exception's stack trace gets its own field; the inner exception is
            // stored as its full ToString text.
            if (IsEnabled)
                RecordCore(
                    "command-failure",
                    new
                    {
                        Input = input,
                        Type = exception.GetType().FullName,
                        exception.Message,
                        exception.StackTrace,
                        InnerException = exception.InnerException?.ToString()
                    });
        }
    }

    public void Mark(string text)
    {
        lock (_gate)
        {
            if (IsEnabled)
                RecordCore("tester-note", new { Text = text });
        }
    }

    public void RecordSnapshot(object snapshot)
    {
        lock (_gate)
        {
            if (IsEnabled)
                RecordCore("snapshot", snapshot);
        }
    }

    public string Export()
    {
        lock (_gate)
        {
            if (CurrentPath is null || !File.Exists(CurrentPath))
                throw new InvalidOperationException("There is no diagnostic log to export.");

            // While a session is active, the export entry is appended first so the archived copy
            // contains it.
            if (IsEnabled)
                RecordCore("export", new { });

            string archivePath = Path.Combine(
                GetLogDirectory(),
                Path.GetFileNameWithoutExtension(CurrentPath) + ".zip");
            // ZipArchiveMode.Create needs a file that does not exist yet, so any earlier archive
            // of the same log is deleted first.
            if (File.Exists(archivePath))
                File.Delete(archivePath);

            using ZipArchive archive = ZipFile.Open(
                archivePath,
                ZipArchiveMode.Create);
            archive.CreateEntryFromFile(
                CurrentPath,
                Path.GetFileName(CurrentPath),
                CompressionLevel.Optimal);
            return archivePath;
        }
    }

    public string DeleteCurrent()
    {
        lock (_gate)
        {
            if (CurrentPath is null || !File.Exists(CurrentPath))
                return "There is no diagnostic log to delete.";

            // Recording is disabled and CurrentPath is cleared, so later Record calls do nothing
            // and Export throws until Start runs again. When there is no log, a message is
            // returned instead of an exception.
            IsEnabled = false;
            string deletedPath = CurrentPath;
            File.Delete(deletedPath);
            CurrentPath = null;
            return "Deleted diagnostic log " + Path.GetFileName(deletedPath) + ".";
        }
    }

    private void RecordCore(string kind, object data)
    {
        if (CurrentPath is null)
            return;

        DateTimeOffset timestamp = DateTimeOffset.UtcNow;
        var entry = new
        {
            OccurredAt = timestamp,
            Sequence = ++_sequence,
            Kind = kind,
            Data = data
        };
        // The file is opened and closed for each entry, and Environment.NewLine ends every line.
        File.AppendAllText(
            CurrentPath,
            JsonSerializer.Serialize(entry) + Environment.NewLine);
    }

    private string GetLogDirectory()
    {
        // The default folder is <LocalApplicationData>/Bratano/Diagnostics and does not follow a
        // standalone game id set on DbPaths.
        return _directoryOverride
               ?? Path.Combine(
                   Environment.GetFolderPath(
                       Environment.SpecialFolder.LocalApplicationData),
                   "Bratano",
                   "Diagnostics");
    }
}
