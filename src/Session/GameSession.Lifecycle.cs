/*
 * Runs the game session's lifecycle and the command-line loop for a UI host. It reads titles from
 * world metadata and builds a GameViewState snapshot for rendering. It starts, loads and saves
 * games, clearing the per-session conversational memory each time. ProcessCommandLine answers
 * help, hint and turn queries directly, and passes system commands and quit, exit, save and load
 * on without a transaction. Every other line runs through ProcessCommandLineCore inside a
 * save-database transaction. That method splits the line into commands, resolves each one,
 * advances turns and light sources, and executes it. If anything throws, the save changes are
 * rolled back and the in-memory state is rebuilt from the database.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Diagnostics;
using Bratano.Core.Engine;
using Bratano.Core.Data;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

/// <summary>
/// Headless game facade for a desktop, body, or any other presentation layer.
/// It owns one world database connection, one save database connection, and one player.
/// Platform UI code should host this object, route user input through it, and render the
/// returned GameViewState rather than implementing adventure rules itself.
/// </summary>
public partial class GameSession : IDisposable
{
    /// <summary>
    /// Queries the first metadata row on every read, without tracking. It falls back to "Untitled
    /// Adventure" when there is no row or the title is blank. LoadSavedGame also passes this value
    /// when it looks up the latest save slot.
    /// </summary>
    public string AdventureTitle
    {
        get
        {
            var metadata = _world.WorldMetadata.AsNoTracking().FirstOrDefault();
            return !string.IsNullOrWhiteSpace(metadata?.Title)
                ? metadata.Title
                : "Untitled Adventure";
        }
    }

    /// <summary>
    /// A blank welcome message is replaced by one built from the title. A title "Caves" gives
    /// "Welcome to Caves.", and a blank title gives "Welcome to this adventure.".
    /// </summary>
    public string WelcomeMessage
    {
        get
        {
            var metadata = _world.WorldMetadata.AsNoTracking().FirstOrDefault();
            return !string.IsNullOrWhiteSpace(metadata?.WelcomeMessage)
                ? metadata.WelcomeMessage
                : $"Welcome to {(string.IsNullOrWhiteSpace(metadata?.Title) ? "this adventure" : metadata.Title)}.";
        }
    }

    public event Action<string?>? LocationImageChanged;

    /// <summary>
    /// Builds one immutable snapshot of everything the host renders. It refreshes tracked state and
    /// production progress first, then takes one of two branches: a dark location, or a lit
    /// location with exits, an encounter and a conversation.
    /// </summary>
    public GameViewState GetViewState()
    {
        // Stops tracking every world entity so the queries below read current database values. Any
        // unsaved changes held in the world tracker are discarded by this call.
        _world.ChangeTracker.Clear();
        // Production is advanced to the current UTC time before GetProductionOrders reads the
        // orders. This way the snapshot shows up-to-date progress.
        UpdateProduction(DateTime.UtcNow);

        var location = GameEngine.GetCurrentLocation(_world, _player);
        bool isDark = GameEngine.IsLocationDark(_world, _save, location.Id);
        var (ambienceLayer, musicLayer) = ResolveAudio(location);
        var (carriedWeight, carryCapacity) = GameEngine.GetCarryingLoad(_world, _save);

        // In darkness the description is replaced and the image, exits, conversation and encounter
        // are withheld. Health, gold, resources, inventory, equipment, load, designs and
        // production are still reported.
        if (isDark)
        {
            return new GameViewState(
                location.Id,
                location.Name,
                "It is pitch black. You can't see anything.",
                null,
                ambienceLayer,
                musicLayer,
                true,
                _player.CurrentHealth,
                _player.MaximumHealth,
                _player.Gold,
                GameEngine.GetResourceBalances(_world, _save, _player),
                Array.Empty<string>(),
                GetInventoryDisplayNames(),
                GetEquipmentDisplayNames(),
                carriedWeight,
                carryCapacity,
                GetKnownDesigns(),
                GetProductionOrders(DateTime.UtcNow),
                null,
                null);
        }

        // The location filter runs in the database. AsEnumerable then switches to in-memory
        // evaluation so that IsExitAvailable, a C# method, can run. Named routes are left out of
        // the exit list. Ordering by Id keeps the directions in a stable order between calls.
        var exits = _world.Exits
            .Where(exit => exit.FromLocationId == location.Id)
            .AsEnumerable()
            .Where(exit => !exit.IsNamedRoute && GameEngine.IsExitAvailable(_world, _save, exit))
            .OrderBy(exit => exit.Id)
            .Select(exit => exit.Direction)
            .ToList();

        // Shows at most three active combatants. The final argument still carries the full active
        // count. With five active creatures, the first three get positions for a three-member
        // group and the count reported is 5.
        var activeEncounter = GetActiveEncounter();
        CreatureEncounterViewState? encounter = activeEncounter is null
            ? null
            : new CreatureEncounterViewState(
                activeEncounter.Combatants
                    .Where(IsCombatantActive)
                    .Take(3)
                    .Select((combatant, index) =>
                    {
                        // The position depends on the member's index among the displayed
                        // combatants and on the group size, which is capped at three. The portrait
                        // path is chosen from that position.
                        var position = CreaturePortraitSet.GetPositionForGroupMember(
                            index,
                            Math.Min(3, activeEncounter.Combatants.Count(IsCombatantActive)));
                        return new CreatureEncounterMemberViewState(
                            combatant.Instance.Id,
                            combatant.Instance.SpawnOrdinal,
                            combatant.Definition.Name,
                            combatant.Definition.Description,
                            position,
                            ResolveCreaturePortraitPath(CreaturePortraitSet.GetPathForPosition(combatant.Definition, position)),
                            combatant.Instance.CurrentHealth,
                            combatant.Definition.MaxHealth);
                    })
                    .ToList(),
                activeEncounter.Combatants.Count(IsCombatantActive));

        // A conversation panel appears only when no encounter is active and the addressed NPC is
        // still found at this location. If the lookup fails, the addressed id is left unchanged
        // and no panel is produced.
        NpcConversationViewState? conversation = null;
        if (encounter is null && _lastAddressedNpcInstanceId is int npcInstanceId)
        {
            var npc = GameEngine.GetAddressedNpc(_world, _save, npcInstanceId, location.Id);
            if (npc != null)
            {
                conversation = new NpcConversationViewState(npcInstanceId, npc.Name, ResolvePortraitPath(npc.DialoguePortraitPath));
            }
        }

        return new GameViewState(
            location.Id,
            location.Name,
            BuildCurrentLocationDescription(location),
            ResolveImagePath(location),
            ambienceLayer,
            musicLayer,
            false,
            _player.CurrentHealth,
            _player.MaximumHealth,
            _player.Gold,
            GameEngine.GetResourceBalances(_world, _save, _player),
            exits,
            GetInventoryDisplayNames(),
            GetEquipmentDisplayNames(),
            carriedWeight,
            carryCapacity,
            GetKnownDesigns(),
            GetProductionOrders(DateTime.UtcNow),
            conversation,
            encounter);
    }

    /// <summary>
    /// An active encounter takes precedence over conversation. With no addressed NPC the prompt is
    /// "&gt; ". Otherwise it shows the NPC's name, or "???" if the name lookup returns null.
    /// </summary>
    public string PromptText
    {
        get
        {
            if (GetActiveEncounter() is not null)
            {
                return "[COMBAT] > ";
            }

            if (_lastAddressedNpcInstanceId is not int npcInstanceId)
            {
                return "> ";
            }

            return $"[{GameEngine.GetNpcName(_world, _save, npcInstanceId) ?? "???"}] > ";
        }
    }

    /// <summary>
    /// Clears the load diagnostics, because a fresh game has no orphans and no world change to
    /// report. The requested starting location is used only if it exists in the world. Otherwise
    /// the seeded location stays.
    /// </summary>
    public void StartNewGame(int? startingLocationId = null)
    {
        LastLoadWorldHasChanged = false;
        LastLoadOrphanedSaveInstanceSummary = new SaveSeedData.OrphanedSaveInstanceSummary(0, 0, 0, 0);
        _player = SaveSeedData.StartNewGame(_world, _save);

        if (startingLocationId is int locationId
            && _world.Locations.AsNoTracking().Any(location => location.Id == locationId))
        {
            _player.CurrentLocationId = locationId;
        }

        // Resets pronoun, pending-command, reference and spawn-announcement memory so nothing
        // carries over from the previous game.
        _lastReferencedNoun = null;
        _pendingCommandType = null;
        _recentReferences.Clear();
        _lastAddressedNpcInstanceId = null;
        _announcedSpawnPointIds.Clear();
    }

    /// <summary>
    /// The save path is chosen in this order: the argument, then the active save, then the newest
    /// slot for this world file and title. When none is found, NoSaveFound is returned and no state
    /// changes.
    /// </summary>
    public GameEngine.LoadResult LoadSavedGame(string? savePath = null)
    {
        string? path = savePath
            ?? _activeSavePath
            ?? GameEngine.GetLatestSaveSlot(_worldPath, AdventureTitle)?.SavePath;
        if (path == null)
        {
            return GameEngine.LoadResult.NoSaveFound;
        }

        var (result, player, worldChanged) = GameEngine.LoadGame(_world, _save, path);
        // On failure the load diagnostics are cleared and the current player is left in place.
        if (result != GameEngine.LoadResult.Success)
        {
            LastLoadWorldHasChanged = false;
            LastLoadOrphanedSaveInstanceSummary = new SaveSeedData.OrphanedSaveInstanceSummary(0, 0, 0, 0);
            return result;
        }

        _player = player;
        _activeSavePath = path;

        // These calls fill in save state that the current world expects but the save lacks. Orphan
        // removal runs after them. The single SaveChanges call below persists all of these changes
        // together.
        SaveSeedData.EnsureNpcInstanceSources(_world, _save);
        SaveSeedData.EnsureMonsterInstances(_world, _save);
        SaveSeedData.EnsureAuthoredItemVisibility(_world, _save);
        SaveSeedData.EnsureDoorStates(_world, _save);
        SaveSeedData.EnsureCraftingStates(_world, _save);

        var orphanSummary = SaveSeedData.RemoveOrphanedInstances(_world, _save);
        // A load counts as having removed orphans if any of the four counters is above zero. In
        // that case the session is marked unsaved and the world is reported as changed.
        bool removedOrphans = orphanSummary.RemovedItemInstances > 0
            || orphanSummary.RemovedMonsterInstances > 0
            || orphanSummary.RemovedDoorStates > 0
            || orphanSummary.RemovedMonsterSpellStates > 0;
        LastLoadOrphanedSaveInstanceSummary = orphanSummary;

        _save.SaveChanges();
        _hasUnsavedChanges = removedOrphans;
        LastLoadWorldHasChanged = worldChanged || removedOrphans;

        _lastReferencedNoun = null;
        _pendingCommandType = null;
        _recentReferences.Clear();

        // The addressed NPC is kept only if it can still be addressed at the loaded player
        // location.
        if (_lastAddressedNpcInstanceId is int npcInstanceId
            && GameEngine.GetAddressedNpc(_world, _save, npcInstanceId, _player.CurrentLocationId) == null)
        {
            _lastAddressedNpcInstanceId = null;
        }

        _announcedSpawnPointIds.Clear();
        return GameEngine.LoadResult.Success;
    }

    /// <summary>
    /// A blank display name writes to the active save path. A named save targets _fixedSavePath
    /// instead. The returned path becomes the active path, so later blank saves and argument-less
    /// loads use it.
    /// </summary>
    public GameEngine.SaveSlotSummary SaveGame(string? displayName = null)
    {
        string? targetPath = string.IsNullOrWhiteSpace(displayName) ? _activeSavePath : _fixedSavePath;
        var summary = GameEngine.SaveGame(_world, _save, _player, _worldPath, displayName, targetPath);
        _activeSavePath = summary.SavePath;
        _hasUnsavedChanges = false;
        return summary;
    }

    /// <summary>
    /// Describes the location, then applies the arrival trigger, then announces any encounter. The
    /// three Announce methods below expose these steps one at a time.
    /// </summary>
    public void PrintWelcomeLocation()
    {
        PrintLocation();
        ApplyAndAnnounceArrivalTrigger();
        AnnounceEncounterIfNeeded();
    }

    public void AnnounceInitialArrival()
    {
        ApplyAndAnnounceArrivalTrigger();
    }

    public void AnnounceCurrentLocation()
    {
        PrintLocation();
    }

    public void AnnounceCurrentEncounter()
    {
        AnnounceEncounterIfNeeded();
    }

    /// <summary>
    /// Blank input is a no-op. "again" or "g" replays _lastRepeatableCommand, which is stored only
    /// after a transactional command commits. After "take lamp", "g" runs "take lamp" again. Help,
    /// hints, turns and the commands that bypass the transaction are never stored.
    /// </summary>
    public CommandLineResult ProcessCommandLine(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return CommandLineResult.Handled;
        }

        string trimmed = input.Trim();

        if (trimmed.Equals("again", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("g", StringComparison.OrdinalIgnoreCase))
        {
            if (_lastRepeatableCommand == null)
            {
                _writeLine("There is no previous command to repeat.");
                _writeLine("");
                return CommandLineResult.Handled;
            }

            trimmed = _lastRepeatableCommand;
            input = trimmed;
        }

        // Help, hint and turn queries are answered without a transaction and without spending a
        // turn.
        if (trimmed.Equals("help", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("commands", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("verbs", StringComparison.OrdinalIgnoreCase))
        {
            WritePlayerHelp();
            return CommandLineResult.Handled;
        }

        if (trimmed.Equals("hint", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("hints", StringComparison.OrdinalIgnoreCase))
        {
            WriteCurrentHint();
            return CommandLineResult.Handled;
        }

        if (trimmed.Equals("turns", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("time", StringComparison.OrdinalIgnoreCase))
        {
            _writeLine($"You have taken {_player.ElapsedTurns} {(_player.ElapsedTurns == 1 ? "turn" : "turns")}.");
            _writeLine("");
            return CommandLineResult.Handled;
        }

        // These commands skip the transaction. Quit, exit, save and load only return a request
        // code for the host to act on.
        if (trimmed.StartsWith("system.", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("quit", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("exit", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("save", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            return ProcessCommandLineCore(input);
        }

        // Captures the player id and the dirty flag before the transaction so the catch block can
        // restore them.
        int playerId = _player.Id;
        bool hadUnsavedChanges = _hasUnsavedChanges;
        using var transaction = _save.Database.BeginTransaction();
        try
        {
            var result = ProcessCommandLineCore(input);
            transaction.Commit();
            _lastRepeatableCommand = trimmed;
            return result;
        }
        catch
        {
            // Rolls back the save database and clears the tracker so no modified entities remain.
            // The player is reloaded from the restored rows. All transient memory is reset,
            // including the combat fold, sound and spell-interruption state and
            // _previousLocationId. The exception is then rethrown to the host.
            transaction.Rollback();
            _save.ChangeTracker.Clear();
            _player = _save.PlayerStates.Single(player => player.Id == playerId);
            _hasUnsavedChanges = hadUnsavedChanges;
            _lastReferencedNoun = null;
            _previousLocationId = null;
            _pendingCommandType = null;
            _recentReferences.Clear();
            _announcedSpawnPointIds.Clear();
            _foldCombatSetupIntoNextTurn = false;
            _combatRoundSoundClaimed = false;
            _spellInterruptedBeforeCreatureTurn.Clear();
            throw;
        }
    }

    private void WritePlayerHelp()
    {
        _writeLine("You can use ordinary short commands. Useful examples:");
        _writeLine("  look · examine <thing> · search · read <thing>");
        _writeLine("  north/south/east/west/up/down · enter <route> · back");
        _writeLine("  take/drop <thing> · inventory · open/close <thing>");
        _writeLine("  use <thing> on <target> · press/pull/push <thing>");
        _writeLine("  eat <thing> · knock on <door> · smell/listen to <thing>");
        _writeLine("  sit on <thing> · stand · sleep");
        _writeLine("  talk to <person> · ask <person> about <topic> · bye");
        _writeLine("  attack <creature> · equip/unequip <item> · stats");
        _writeLine("  hint · again (or g) · turns · save · load · quit");
        _writeLine("You may join compatible actions with 'and', commas, or full stops.");
        _writeLine("");
    }

    /// <summary>
    /// Finds the lowest-id discovery at the current location that is not yet recorded in the save,
    /// skipping exactly empty hint texts. A whitespace-only hint can still be chosen, but it then
    /// produces the generic fallback message.
    /// </summary>
    private void WriteCurrentHint()
    {
        var foundIds = _save.LocationDiscoveryStates
            .Select(state => state.LocationDiscoveryId)
            .ToHashSet();

        string? hint = _world.LocationDiscoveries
            .AsNoTracking()
            .Where(discovery => discovery.LocationId == _player.CurrentLocationId && !foundIds.Contains(discovery.Id))
            .OrderBy(discovery => discovery.Id)
            .Select(discovery => discovery.HintText)
            .FirstOrDefault(text => text != "");

        _writeLine(string.IsNullOrWhiteSpace(hint)
            ? "There is no specific hint for this location. Examine anything that seems unusual, or try talking to someone nearby."
            : hint);
        _writeLine("");
    }

    /// <summary>
    /// System commands are routed before input logging, because ProcessSystemCommand records its
    /// own input. A dead player or a completed adventure gets a refusal instead of command
    /// execution.
    /// </summary>
    private CommandLineResult ProcessCommandLineCore(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return CommandLineResult.Handled;
        }

        string trimmed = input.Trim();
        if (trimmed.StartsWith("system.", StringComparison.OrdinalIgnoreCase))
        {
            return ProcessSystemCommand(trimmed);
        }

        _diagnosticLog.RecordInput(input);

        if (trimmed.Equals("quit", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("exit", StringComparison.OrdinalIgnoreCase))
        {
            return CommandLineResult.QuitRequested;
        }

        if (trimmed.Equals("save", StringComparison.OrdinalIgnoreCase))
        {
            return CommandLineResult.SaveRequested;
        }

        if (trimmed.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            return CommandLineResult.LoadRequested;
        }

        if (_player.CurrentHealth <= 0)
        {
            _writeLine("Your adventure has ended. Load a saved game or begin again.");
            return CommandLineResult.Handled;
        }

        if (_player.IsAdventureComplete)
        {
            _writeLine("This adventure is complete. Load a saved game or begin again.");
            return CommandLineResult.Handled;
        }

        // Collects names and aliases in the current context that contain " and ". Passing them in
        // keeps the line splitter from breaking such a name into two commands.
        var namesContainingAnd = GameEngine.GetContextualReferences(_world, _save, _player)
            .SelectMany(reference => new[] { reference.Name }.Concat(reference.Aliases))
            .Where(name => name.Contains(" and ", StringComparison.OrdinalIgnoreCase));

        var commands = CommandParser.ExpandCommandLine(trimmed, namesContainingAnd);
        for (int index = 0; index < commands.Count; index++)
        {
            // Each split command has "it"-style pronouns replaced with the last referenced noun
            // before parsing.
            string commandText = CommandParser.SubstitutePronoun(commands[index], _lastReferencedNoun);
            var command = CommandParser.Parse(commandText);
            // An identity question is detected from the raw text before scene resolution, so it
            // can later be routed to an addressed NPC.
            bool isIdentityQuestion = command.Type == CommandType.Examine
                && (commandText.StartsWith("what is ", StringComparison.OrdinalIgnoreCase)
                    || commandText.StartsWith("who is ", StringComparison.OrdinalIgnoreCase));

            // Unknown text that matches a bare named route is turned into a route command.
            if (command.Type == CommandType.Unknown && TryResolveBareNamedRouteCommand(commandText, out var routeCommand))
            {
                command = routeCommand;
            }

            command = ResolveCommandAgainstCurrentScene(command, commandText);

            // While an NPC is addressed, unresolved text and "what is"/"who is" questions become
            // speech. The whole trimmed text is used as the noun.
            if ((command.Type == CommandType.Unknown || isIdentityQuestion)
                && _lastAddressedNpcInstanceId.HasValue
                && !string.IsNullOrWhiteSpace(commandText))
            {
                command = new ParsedCommand
                {
                    Type = CommandType.Say,
                    Noun = commandText.Trim(),
                    DialogueAct = DialogueAct.Say
                };
            }

            // The next command is parsed raw, without pronoun substitution or route resolution. A
            // Setup-cost command followed directly by an Attack in the same line is folded, so it
            // does not spend its own turn.
            var actionCost = GetCombatActionCost(command);
            var nextCommandType = index + 1 < commands.Count
                ? CommandParser.Parse(commands[index + 1]).Type
                : CommandType.Unknown;

            _foldCombatSetupIntoNextTurn = GetActiveEncounter() is not null
                && actionCost == CombatActionCost.Setup
                && nextCommandType == CommandType.Attack;

            // A turn passes outside combat, for a Turn-cost command, or for a Setup-cost command
            // that is not folded. Any other cost during an encounter leaves the turn counter and
            // light sources unchanged.
            if (GetActiveEncounter() is null
                || actionCost == CombatActionCost.Turn
                || (actionCost == CombatActionCost.Setup && !_foldCombatSetupIntoNextTurn))
            {
                _player.ElapsedTurns++;
                _hasUnsavedChanges = true;

                // Light sources tick once per turn. Each extinguished light is announced, followed
                // by one blank line after the group.
                var (lightsChanged, extinguished) = GameEngine.TickLightSources(_world, _save);
                if (lightsChanged)
                {
                    _hasUnsavedChanges = true;
                }

                foreach (string lightName in extinguished)
                {
                    _writeLine($"Your {lightName} flickers and goes out.");
                }

                if (extinguished.Count > 0)
                {
                    _writeLine("");
                }
            }

            // Recording the location before execution tells the respawn step whether the player
            // moved. The fold flag is cleared afterwards so it applies only to this command.
            int locationBefore = _player.CurrentLocationId;
            ExecuteCommand(command, commandText);
            ProcessEncounterRespawns(locationBefore != _player.CurrentLocationId);
            _foldCombatSetupIntoNextTurn = false;
            SetPendingCommand(command);

            // The target is preferred over the noun as the antecedent for later pronouns.
            string? reference = command.Target ?? command.Noun;
            if (reference != null)
            {
                _lastReferencedNoun = reference;
                RememberReference(reference);
            }
        }

        return CommandLineResult.Handled;
    }

    /// <summary>
    /// Handles the diagnostic-log and snapshot commands, and every branch reports Handled. "log on"
    /// records its own input only after Start, so that input is the first entry in the new log. All
    /// other commands are recorded before they act.
    /// </summary>
    private CommandLineResult ProcessSystemCommand(string input)
    {
        string command = input.Trim();

        if (command.Equals("system.log on", StringComparison.OrdinalIgnoreCase))
        {
            if (_diagnosticLog.IsEnabled)
            {
                _writeLine("Diagnostic logging is already on.");
                _writeLine("");
                return CommandLineResult.Handled;
            }

            // The log is named from the adventure title, or from the world file name when there is
            // no title.
            string adventureName = _world.WorldMetadata.AsNoTracking().Select(item => item.Title).FirstOrDefault()
                ?? Path.GetFileNameWithoutExtension(_worldPath);
            _diagnosticLog.Start(adventureName);
            _diagnosticLog.RecordInput(input);
            _writeLine("Diagnostic logging is ON. Player input and game output will be stored locally until logging is stopped.");
            _writeLine("Do not enter passwords or other sensitive personal information while logging.");
            _writeLine($"Log: {Path.GetFileName(_diagnosticLog.CurrentPath)}");
            _writeLine("");
            return CommandLineResult.Handled;
        }

        _diagnosticLog.RecordInput(input);

        if (command.Equals("system.log off", StringComparison.OrdinalIgnoreCase))
        {
            if (!_diagnosticLog.IsEnabled)
            {
                _writeLine("Diagnostic logging is already off.");
            }
            else
            {
                // The path is printed before Stop is called.
                _writeLine($"Diagnostic logging stopped. Log: {Path.GetFileName(_diagnosticLog.CurrentPath)}");
                _diagnosticLog.Stop();
            }

            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.Equals("system.log status", StringComparison.OrdinalIgnoreCase))
        {
            _writeLine(_diagnosticLog.IsEnabled
                ? $"Diagnostic logging is ON. Log: {Path.GetFileName(_diagnosticLog.CurrentPath)}"
                : _diagnosticLog.CurrentPath == null
                    ? "Diagnostic logging is OFF. No log has been created this session."
                    : $"Diagnostic logging is OFF. Last log: {Path.GetFileName(_diagnosticLog.CurrentPath)}");
            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.StartsWith("system.log mark", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the prefix becomes the note, so "system.log mark door stuck" stores
            // "door stuck".
            string note = command.Substring("system.log mark".Length).Trim();
            if (!_diagnosticLog.IsEnabled)
            {
                _writeLine("Turn diagnostic logging on before adding a marker.");
            }
            else if (note.Length == 0)
            {
                _writeLine("Add an observation after the command: system.log mark <what happened>");
            }
            else
            {
                _diagnosticLog.Mark(note);
                _writeLine("Diagnostic marker added.");
            }

            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.Equals("system.log export", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Export failures are reported to the player instead of being propagated.
                _writeLine($"Diagnostic package created: {_diagnosticLog.Export()}");
            }
            catch (Exception ex)
            {
                _writeLine($"The diagnostic log could not be exported: {ex.Message}");
            }

            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.Equals("system.log delete", StringComparison.OrdinalIgnoreCase))
        {
            _writeLine(_diagnosticLog.DeleteCurrent());
            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.Equals("system.info", StringComparison.OrdinalIgnoreCase)
            || command.Equals("system.snapshot", StringComparison.OrdinalIgnoreCase))
        {
            string locationName = _world.Locations
                .AsNoTracking()
                .Where(item => item.Id == _player.CurrentLocationId)
                .Select(item => item.Name)
                .FirstOrDefault() ?? "unknown";
            var encounter = GetActiveEncounter();
            // The snapshot object is recorded in the log and summarised on screen. The creature
            // count is zero when no encounter is active.
            var snapshot = new
            {
                adventure = _world.WorldMetadata.AsNoTracking().Select(item => item.Title).FirstOrDefault(),
                location = locationName,
                health = new { current = _player.CurrentHealth, maximum = _player.MaximumHealth },
                activeCreatures = encounter is not null ? encounter.Combatants.Count(IsCombatantActive) : 0,
                unsavedChanges = _hasUnsavedChanges
            };
            _diagnosticLog.RecordSnapshot(snapshot);
            _writeLine($"System snapshot: {snapshot.adventure} · {locationName} · health {_player.CurrentHealth}/{_player.MaximumHealth} · {snapshot.activeCreatures} active creature(s).");
            _writeLine("");
            return CommandLineResult.Handled;
        }

        if (command.Equals("system.help", StringComparison.OrdinalIgnoreCase)
            || command.Equals("system.log", StringComparison.OrdinalIgnoreCase))
        {
            _writeLine("Diagnostic commands: system.log on, system.log off, system.log status, system.log mark <note>, system.log export, system.log delete, and system.info.");
            _writeLine("");
            return CommandLineResult.Handled;
        }

        _writeLine("I don't recognise that system command. Type 'system.help' to see the available options.");
        _writeLine("");
        return CommandLineResult.Handled;
    }

    /// <summary>
    /// Stops the log and then disposes the save context, the session connection and the world
    /// context.
    /// </summary>
    public void Dispose()
    {
        _diagnosticLog.Stop();
        _save.Dispose();
        _sessionConnection.Dispose();
        _world.Dispose();
    }
}
