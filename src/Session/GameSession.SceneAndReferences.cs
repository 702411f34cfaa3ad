/*
 * Turns parsed player commands into console text for one game session, working against a world
 * database and an in-memory save database. Take and drop with a quantity call the engine's
 * single-item operations in a loop, collect the successes, and show the first failure only when
 * nothing succeeded. Taken items that have a gold value are turned into a resource amount and
 * removed from the inventory. Nouns are resolved against the current scene's references, first by
 * exact normalized name or alias and then by likely typos. A bare verb can be remembered as
 * pending, so that the next unparsed input naming exactly one reference completes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Diagnostics;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    /// <summary>
    /// Returns false only when the engine reports NotFound, and writes nothing in that case, so the
    /// caller can fall back to other handling. Every other result is written and returns true.
    /// Unlike WriteManipulateOutcome, this adds no trailing blank line.
    /// </summary>
    private bool TryWriteFeatureManipulation(string noun, string verb)
    {
        var (result, description, candidates, discoveries) = GameEngine.TryManipulateFeature(_world, _save, _player, noun, verb, null, true);
        if (result == GameEngine.ManipulateResult.NotFound) return false;
        switch (result)
        {
            case GameEngine.ManipulateResult.Success:
                _writeLine(description);
                if (discoveries is not null)
                    foreach (var line in discoveries) _writeLine(line);
                // Only a successful manipulation marks the session dirty; the other outcomes
                // change nothing worth saving.
                _hasUnsavedChanges = true;
                break;
            case GameEngine.ManipulateResult.Ambiguous:
                _writeLine($"Which do you mean: {string.Join(" or ", candidates)}?");
                break;
            case GameEngine.ManipulateResult.NoEffect:
            case GameEngine.ManipulateResult.MissingTool:
                _writeLine(description);
                break;
            case GameEngine.ManipulateResult.WrongTool:
                _writeLine("That is not the right tool for the job.");
                break;
        }
        return true;
    }

    /// <summary>
    /// Returns null when the item has no positive gold value or no copy is in the inventory.
    /// SingleOrDefault expects item names to be unique: a second definition with the same name
    /// makes it throw.
    /// </summary>
    private CurrencyDeposit? DepositPickedUpCurrency(string itemName)
    {
        var definition = _world.ItemDefinitions.SingleOrDefault(item => item.Name == itemName);
        if (definition is null || definition.GoldValue <= 0)
        {
            return null;
        }

        // The copy with the highest Id is taken to be the one just picked up.
        var instance = _save.ItemInstances
            .Where(item => item.IsInInventory && item.ItemDefinitionId == definition.Id)
            .OrderByDescending(item => item.Id)
            .FirstOrDefault();
        if (instance is null)
        {
            return null;
        }

        var resource = GameEngine.GetResource(_world, definition.ResourceDefinitionId);
        // The amount scales with the quantity of the spawn point the item came from. With no spawn
        // point, or a missing spawn row, the quantity is 1. Example: GoldValue 5 and a quantity of
        // 12 gives 60, while a quantity of 0 or less is clamped to 1 and gives 5.
        var quantity = instance.SourceSpawnPointId is int spawnPointId
            ? _world.SpawnPoints.AsNoTracking()
                .Where(spawn => spawn.Id == spawnPointId)
                .Select(spawn => (int?)spawn.Quantity)
                .SingleOrDefault() ?? 1
            : 1;
        var amount = definition.GoldValue * Math.Max(1, quantity);
        GameEngine.ChangeResource(_world, _save, _player, resource, amount);
        // The instance is removed and saved at once, so a repeated call for the same name finds
        // the next copy, which WriteBulkTakenItems relies on when it deposits item by item.
        _save.ItemInstances.Remove(instance);
        _save.SaveChanges();
        return new CurrencyDeposit(GameEngine.FormatResource(resource, amount));
    }

    /// <summary>
    /// Maps results to text the same way as TryWriteFeatureManipulation, but NotFound gets its own
    /// message and a blank line always follows.
    /// </summary>
    private void WriteManipulateOutcome(GameEngine.ManipulateResult result, string description, IReadOnlyList<string> candidates, IReadOnlyList<string>? discoveries)
    {
        switch (result)
        {
            case GameEngine.ManipulateResult.Success:
                _writeLine(description);
                if (discoveries is not null)
                    foreach (var line in discoveries) _writeLine(line);
                _hasUnsavedChanges = true;
                break;
            case GameEngine.ManipulateResult.NotFound:
                _writeLine("You don't see that here.");
                break;
            case GameEngine.ManipulateResult.Ambiguous:
                _writeLine($"Which do you mean: {string.Join(" or ", candidates)}?");
                break;
            case GameEngine.ManipulateResult.NoEffect:
            case GameEngine.ManipulateResult.MissingTool:
                _writeLine(description);
                break;
            case GameEngine.ManipulateResult.WrongTool:
                _writeLine("That is not the right tool for the job.");
                break;
        }
        _writeLine("");
    }

    private void WriteContainerContents(string containerName, IReadOnlyList<ItemDefinition> contents)
    {
        if (contents.Count == 0)
        {
            _writeLine($"The {containerName} is empty.");
            return;
        }

        _writeLine($"The {containerName} contains:");
        foreach (var item in FormatContainedItemNames(contents))
        {
            _writeLine($"  {item}");
        }
    }

    /// <summary>
    /// Groups taken items by name, ignoring case, and tries each item as currency. A group that
    /// yields any deposit gets one "collect" line per deposit; otherwise it gets one "take" line
    /// with a count, e.g. three ropes gives "You take 3 × Rope from the chest."
    /// </summary>
    private void WriteBulkTakenItems(IReadOnlyList<GameEngine.TakenItem> items, string? containerName = null)
    {
        var source = string.IsNullOrWhiteSpace(containerName) ? "" : $" from the {containerName}";
        var grouped = items.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var group in grouped)
        {
            // ToList runs every deposit now and in order, because each deposit deletes an
            // inventory instance that later calls must not find again.
            var deposits = group.Select(item => DepositPickedUpCurrency(item.Name)).ToList();
            if (deposits.Any(deposit => deposit is not null))
            {
                foreach (var deposit in deposits.Where(deposit => deposit is not null))
                {
                    _writeLine($"You collect {deposit!.DisplayName}{source}.");
                }
            }
            else
            {
                var count = group.Count();
                var subject = count == 1 ? group.Key : $"{count} × {group.Key}";
                _writeLine($"You take {subject}{source}.");
            }
            // Pickup hints are shown only for groups with no currency, and each distinct hint is
            // shown once.
            if (deposits.All(deposit => deposit is null))
            {
                foreach (var hint in group.Select(item => item.HintLine).Where(hint => !string.IsNullOrWhiteSpace(hint)).Distinct(StringComparer.Ordinal))
                {
                    _writeLine(hint!);
                }
            }
            // The story event fires once per item, currency included.
            foreach (var item in group)
            {
                RunObjectStoryEvent("TakeObject", item.Name);
            }
        }
    }

    /// <summary>
    /// Makes up to the requested number of single-item calls and stops at the first failure. When a
    /// container is named, its display name from the engine replaces the player's wording in later
    /// messages.
    /// </summary>
    private void TakeQuantity(string noun, string? containerName, int requested)
    {
        var taken = new List<GameEngine.TakenItem>();
        string? failure = null;
        string? container = containerName;

        for (int i = 0; i < requested; i++)
        {
            if (containerName is not null)
            {
                var (result, name, containerDisplayName, alternates, containerAlternates, takeMessage, pickupHint) = GameEngine.TryTakeFromContainer(_world, _save, _player, noun, containerName);
                // A null display name keeps the last known one, so messages still have a container
                // name.
                container = containerDisplayName ?? container;
                if (result == GameEngine.TakeFromResult.Success)
                {
                    taken.Add(new GameEngine.TakenItem(name, pickupHint));
                    if (takeMessage is not null)
                    {
                        _writeLine(takeMessage);
                    }

                    continue;
                }

                // Results not listed map to null, so the loop ends without any failure text.
                failure = result switch
                {
                    GameEngine.TakeFromResult.ContainerNotFound => "You don't see that here.",
                    GameEngine.TakeFromResult.ContainerAmbiguous => $"Which do you mean: {string.Join(" or ", containerAlternates)}?",
                    GameEngine.TakeFromResult.ContainerNotAContainer => $"You can't take anything from the {container}.",
                    GameEngine.TakeFromResult.ContainerLocked => $"The {container} is locked.",
                    GameEngine.TakeFromResult.ContainerClosed => $"The {container} is closed. Open it first.",
                    GameEngine.TakeFromResult.ItemNotFound => $"There's no {noun} left in the {container}.",
                    GameEngine.TakeFromResult.ItemAmbiguous => $"Which do you mean: {string.Join(" or ", alternates)}?",
                    _ => null
                };
                break;
            }
            else
            {
                var (result, name, pickupHint, alternates) = GameEngine.TryTakeItem(_world, _save, _player, noun);
                if (result == GameEngine.TakeResult.Success)
                {
                    taken.Add(new GameEngine.TakenItem(name, pickupHint));
                    continue;
                }

                failure = result switch
                {
                    GameEngine.TakeResult.ItemNotFound => "You don't see that here.",
                    GameEngine.TakeResult.CannotBePickedUp => $"You can't pick up the {name}.",
                    GameEngine.TakeResult.TooHeavy => $"{pickupHint}{Environment.NewLine}Put something down, or find a better backpack.",
                    GameEngine.TakeResult.SceneryCannotBeTaken => pickupHint,
                    GameEngine.TakeResult.Ambiguous => $"Which do you mean: {string.Join(" or ", alternates)}?",
                    _ => null
                };
                break;
            }
        }

        // On partial success the shortfall is reported and the failure text is dropped. Example: 5
        // requested and 3 taken gives "Only 3 of the requested 5 could be taken."
        if (taken.Count > 0)
        {
            _hasUnsavedChanges = true;
            WriteBulkTakenItems(taken, container);
            if (taken.Count < requested)
            {
                _writeLine($"Only {taken.Count} of the requested {requested} could be taken.");
            }
        }
        // The failure is split on newlines because the TooHeavy message is built from two lines.
        if (failure is not null && taken.Count == 0)
        {
            foreach (var line in failure.Split(Environment.NewLine))
            {
                _writeLine(line);
            }
        }
        _writeLine("");
    }

    /// <summary>
    /// Works like TakeQuantity: it stops at the first failed drop and reports that failure only
    /// when nothing was dropped. Repeated names are collapsed into one line each.
    /// </summary>
    private void DropQuantity(string noun, int requested)
    {
        var dropped = new List<string>();
        string? failure = null;

        for (int i = 0; i < requested; i++)
        {
            var (result, name, alternates) = GameEngine.TryDropItem(_world, _save, _player, noun);
            if (result == GameEngine.DropResult.Success)
            {
                dropped.Add(name);
                continue;
            }

            failure = result switch
            {
                GameEngine.DropResult.ItemNotFound => "You aren't carrying that.",
                GameEngine.DropResult.Ambiguous => $"Which do you mean: {string.Join(" or ", alternates)}?",
                _ => null
            };
            break;
        }

        if (dropped.Count > 0)
        {
            _hasUnsavedChanges = true;
            foreach (var name in CollapseRepeatedDisplayNames(dropped))
            {
                _writeLine($"You drop {name}.");
            }

            if (dropped.Count < requested)
            {
                _writeLine($"You only had {dropped.Count} of the requested {requested}.");
            }
        }
        if (failure is not null && dropped.Count == 0)
        {
            _writeLine(failure);
        }
        _writeLine("");
    }

    /// <summary>
    /// When the parser gave up and a bare verb is pending, the whole raw input is tried as that
    /// verb's object. Open, Close, Unlock and Lock receive the match as Target and the others as
    /// Noun. The pending verb is cleared only on a unique match; otherwise the unknown command
    /// falls through and is returned unchanged.
    /// </summary>
    private ParsedCommand ResolveCommandAgainstCurrentScene(ParsedCommand command, string rawText)
    {
        if (command.Type == CommandType.Unknown && _pendingCommandType is { } pending)
        {
            var pendingReferences = FindExactOrTypoReferences(rawText);
            if (pendingReferences.Count == 1)
            {
                _pendingCommandType = null;
                var reference = pendingReferences[0].Name;
                return pending is CommandType.Open or CommandType.Close or CommandType.Unlock or CommandType.Lock
                    ? new ParsedCommand { Type = pending, Target = reference }
                    : new ParsedCommand { Type = pending, Noun = reference };
            }
        }

        // Unknown, Say and Craft commands, commands without a noun and "knock" keep the player's
        // own wording and are not resolved against the scene.
        if (command.Type is CommandType.Unknown or CommandType.Say or CommandType.Craft || command.Noun is null
            || command.Verb?.Equals("knock", StringComparison.OrdinalIgnoreCase) == true)
            return command;

        // Only a unique match rewrites the noun. Zero or several matches keep the player's wording
        // for the later error messages.
        var references = FindExactOrTypoReferences(command.Noun);
        if (references.Count != 1)
        {
            return command;
        }

        var name = references[0].Name;
        // Copies every field and replaces only Noun with the reference's canonical name.
        return new ParsedCommand
        {
            Type = command.Type,
            Direction = command.Direction,
            Verb = command.Verb,
            Noun = name,
            Target = command.Target,
            IsAll = command.IsAll,
            Quantity = command.Quantity,
            DialogueAct = command.DialogueAct
        };
    }

    /// <summary>
    /// Exact matches win: if any name or alias normalizes to the same text, the typo pass is
    /// skipped, so an exact name cannot turn into an ambiguity. Example: "the Old-Lamp" normalizes
    /// to "old lamp".
    /// </summary>
    private List<ContextualReference> FindExactOrTypoReferences(string text)
    {
        var normalized = NormalizeContextText(text);
        var references = GameEngine.GetContextualReferences(_world, _save, _player);
        var exact = references.Where(reference => new[] { reference.Name }.Concat(reference.Aliases).Any(candidate => NormalizeContextText(candidate).Equals(normalized, StringComparison.OrdinalIgnoreCase))).ToList();
        if (exact.Count > 0)
        {
            return exact;
        }

        return references.Where(reference => new[] { reference.Name }.Concat(reference.Aliases).Any(candidate => StringSimilarity.IsLikelyPlayerTypo(NormalizeContextText(candidate), normalized))).ToList();
    }

    /// <summary>
    /// Keeps at most five distinct references, newest last. A case-insensitive duplicate moves to
    /// the end instead of appearing twice. Example: A,B,C,D,E plus F gives B,C,D,E,F.
    /// </summary>
    private void RememberReference(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return;
        var existing = _recentReferences.Where(item => !item.Equals(reference, StringComparison.OrdinalIgnoreCase)).ToList();
        _recentReferences.Clear();
        foreach (var item in existing.TakeLast(4)) _recentReferences.Enqueue(item);
        _recentReferences.Enqueue(reference);
    }

    /// <summary>
    /// Records a verb only when it lacked its object, and any other command clears the pending
    /// verb. "Take all" is never pending. Open through Lock check Target, which matches where
    /// ResolveCommandAgainstCurrentScene places the reference.
    /// </summary>
    private void SetPendingCommand(ParsedCommand command)
    {
        _pendingCommandType = command.Type switch
        {
            CommandType.Examine when command.Noun is null => CommandType.Examine,
            CommandType.Read when command.Noun is null => CommandType.Read,
            CommandType.Take when command.Noun is null && !command.IsAll => CommandType.Take,
            CommandType.Talk when command.Noun is null => CommandType.Talk,
            CommandType.Open when command.Target is null => CommandType.Open,
            CommandType.Close when command.Target is null => CommandType.Close,
            CommandType.Unlock when command.Target is null => CommandType.Unlock,
            CommandType.Lock when command.Target is null => CommandType.Lock,
            _ => null
        };
    }

    /// <summary>
    /// Drops the first word of the normalized clause, treating it as the verb, and falls back to
    /// the raw text if nothing remains. It asks for up to four suggestions and logs the miss
    /// together with the current location.
    /// </summary>
    private void WriteContextualFailure(string rawText)
    {
        var subject = string.Join(' ', NaturalLanguageNormalizer.NormalizeClause(rawText).Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1));
        if (subject.Length == 0) subject = rawText;
        var suggestions = GameEngine.SuggestContextualReferences(_world, _save, _player, subject, 4);
        var location = GameEngine.GetCurrentLocation(_world, _player);
        _diagnosticLog.RecordUnresolvedCommand(rawText, location.Id, location.Name, suggestions.Select(item => item.Name));
        if (suggestions.Count == 1)
        {
            var suggestion = suggestions[0];
            _writeLine($"Did you mean {suggestion.Name}? You can {FormatActions(suggestion.SupportedActions)} it.");
            return;
        }
        if (suggestions.Count > 1)
        {
            _writeLine($"Which do you mean: {FormatChoiceList(suggestions.Select(item => item.Name).ToList())}?");
            return;
        }
        _writeLine("I couldn't find that action or subject here. Try naming what you want to do and what you want to do it to.");
    }

    /// <summary>
    /// An empty list defaults to "examine". Longer lists join the first three with commas and end
    /// with "or" and the last, e.g. a,b,c,d gives "a, b, c or d".
    /// </summary>
    private static string FormatActions(IReadOnlyList<string> actions) => actions.Count switch
    {
        0 => "examine",
        1 => actions[0],
        2 => $"{actions[0]} or {actions[1]}",
        _ => $"{string.Join(", ", actions.Take(3))} or {actions[^1]}"
    };

    /// <summary>
    /// Lowercases the text, turns hyphens and underscores into spaces, and drops whole-word
    /// articles so that names compare by their content words.
    /// </summary>
    private static string NormalizeContextText(string value)
    {
        var words = value.ToLowerInvariant().Replace('-', ' ').Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => word is not ("the" or "a" or "an"));
        return string.Join(' ', words);
    }

    /// <summary>
    /// Stored on the player record so that it travels with the save; it reads null when no player
    /// is loaded, and writes are then ignored.
    /// </summary>
    private int? _lastAddressedNpcInstanceId
    {
        get => _player?.AddressedNpcInstanceId;
        set
        {
            if (_player is not null)
            {
                _player.AddressedNpcInstanceId = value;
            }
        }
    }
    /// <summary>
    /// Bounded to five entries by RememberReference.
    /// </summary>
    private readonly Queue<string> _recentReferences = new();
    private readonly HashSet<int> _announcedSpawnPointIds = [];
    private readonly HashSet<int> _spellInterruptedBeforeCreatureTurn = [];

    /// <summary>
    /// Starts as all-zero counts until a load fills it in.
    /// </summary>
    public SaveSeedData.OrphanedSaveInstanceSummary LastLoadOrphanedSaveInstanceSummary { get; private set; } =
        new(0, 0, 0, 0);

    /// <summary>
    /// Every output line is recorded in the diagnostic log before it reaches the caller's writer.
    /// The save database lives in an in-memory SQLite connection, so it exists only while
    /// _sessionConnection stays open.
    /// </summary>
    public GameSession(
        Action<string> writeLine,
        string? worldPath = null,
        bool seedStarterAdventure = false,
        bool printLocationAfterMove = true,
        string? savePath = null,
        Action<string>? playCombatSound = null,
        string? diagnosticDirectory = null)
    {
        _diagnosticLog = new SystemDiagnosticLog(worldPath ?? DbPaths.WorldDbPath, diagnosticDirectory);
        _writeLine = line => { _diagnosticLog.RecordOutput(line); writeLine(line); };
        _playCombatSound = playCombatSound;
        _printLocationAfterMove = printLocationAfterMove;
        var resolvedWorldPath = worldPath ?? DbPaths.WorldDbPath;
        _worldPath = Path.GetFullPath(resolvedWorldPath);
        _fixedSavePath = savePath;
        _activeSavePath = savePath;
        _world = new WorldDbContext(resolvedWorldPath);
        WorldDatabaseSchema.Migrate(_world);
        // A world with no metadata row runs on default rules.
        _worldRules = _world.WorldMetadata.AsNoTracking().FirstOrDefault() ?? new WorldMetadata();
        _sessionConnection = new SqliteConnection("Data Source=:memory:");
        _sessionConnection.Open();
        _save = new SaveDbContext(_sessionConnection);
        _save.Database.Migrate();
    }

    /// <summary>
    /// With a fixed save path only that file is checked; otherwise the latest slot for this world
    /// and adventure title is looked up.
    /// </summary>
    public bool HasSavedGame
        => _fixedSavePath is null
            ? GameEngine.GetLatestSaveSlot(_worldPath, AdventureTitle) is not null
            : GameEngine.HasSavedGame(_fixedSavePath);
    public bool HasUnsavedChanges => _hasUnsavedChanges;
    public bool IsAdventureComplete => _player?.IsAdventureComplete == true;
    /// <summary>
    /// Falls back to a generic title when the player has none.
    /// </summary>
    public string EndingTitle => string.IsNullOrWhiteSpace(_player?.EndingTitle) ? "Adventure Complete" : _player.EndingTitle!;
    public bool IsDiagnosticLoggingEnabled => _diagnosticLog.IsEnabled;
    public bool LastLoadWorldHasChanged { get; private set; }
    public string? LastLoadOrphanedSaveInstanceMessage
        => SaveSeedData.BuildOrphanedInstanceMessage(LastLoadOrphanedSaveInstanceSummary);
    public void RecordCommandFailure(string input, Exception exception)
        => _diagnosticLog.RecordCommandFailure(input, exception);

    /// <summary>
    /// Returns a materialized list of the save's story flag keys, sorted by key.
    /// </summary>
    internal IReadOnlyList<string> StoryFlagKeys
        => _save.StoryFlags
            .Select(flag => flag.Key)
            .OrderBy(key => key)
            .ToList();
}
