/*
 * Routes one parsed player command to the handler for its CommandType and writes the reply through
 * _writeLine, usually followed by one blank line. Most branches follow the same shape: a few
 * guards (location interaction blocked, darkness, missing noun or target), one GameEngine call
 * that returns a result enum with names and alternates, then a switch that turns that result into
 * text. Successful state changes set _hasUnsavedChanges, and some branches also fire story events,
 * advance patrols or award progress. While GetActiveEncounter returns an encounter, several
 * actions run inside ResolveCombatRound, so they use up the player's combat turn.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    /// <summary>
    /// Dispatches on command.Type and shares state with the rest of the session through _player,
    /// _save, _world, _lastAddressedNpcInstanceId, _previousLocationId and _hasUnsavedChanges, so
    /// what one command sets is seen by the next. rawText is read only by the default branch, which
    /// hands it to WriteContextualFailure. Each branch writes its own output; nothing runs after
    /// the switch.
    /// </summary>
    private void ExecuteCommand(ParsedCommand command, string rawText)
    {
        switch (command.Type)
        {
            case CommandType.Move:
            {
                // During an encounter, moving is not done directly. ResolveMove runs as the
                // player's action inside ResolveCombatRound, and none of the arrival handling
                // below (patrols, arrival trigger, location text) runs in this path.
                var encounter = GetActiveEncounter();
                if (encounter != null)
                {
                    ResolveCombatRound(encounter, () => ResolveMove(command));
                    _writeLine("");
                    break;
                }

                // The direction is resolved before any move is tried. When it comes back null,
                // TryMove is skipped and this branch writes nothing, not even a blank line.
                var direction = ResolveMovementDirection(command);
                // Captured before TryMove, so that on success _previousLocationId holds the room
                // that was left, not the room reached. GetCurrentLocation below is read after the
                // move to name the destination.
                var oldLocationId = _player.CurrentLocationId;

                if (direction != null)
                {
                    // The final argument is true when the parser set no command.Direction, so the
                    // direction came only from ResolveMovementDirection. The same test later
                    // chooses the wording of the locked-door message.
                    var (result, message) = GameEngine.TryMove(_world, _save, _player, direction, command.Direction == null);

                    switch (result)
                    {
                        case GameEngine.MoveResult.Success:
                            _previousLocationId = oldLocationId;
                            _hasUnsavedChanges = true;
                            // Patrols advance only after a successful move and before any arrival
                            // text. As a result, the location printout, arrival trigger and
                            // encounter announcement all see where the patrols are after this
                            // turn.
                            AdvancePatrols();
                            // Clearing the remembered conversation partner on every successful
                            // move means TrySayToNpc and TryEndConversation are no longer given
                            // the id of an NPC from the room just left.
                            _lastAddressedNpcInstanceId = null;
                            // _printLocationAfterMove chooses between the full PrintLocation
                            // output and a short "You reach <name>." line. A blank line is written
                            // directly only in the short form; PrintLocation handles its own
                            // output.
                            if (_printLocationAfterMove)
                            {
                                PrintLocation();
                            }
                            else
                            {
                                var destination = GameEngine.GetCurrentLocation(_world, _player);
                                _writeLine($"You reach {destination.Name}.");
                                _writeLine("");
                            }
                            // The arrival trigger is applied and announced before
                            // AnnounceEncounterIfNeeded, so any trigger text comes before the
                            // announcement of a creature in the new room.
                            ApplyAndAnnounceArrivalTrigger();
                            AnnounceEncounterIfNeeded();
                            break;

                        case GameEngine.MoveResult.NoExit:
                            _writeLine("You can't go that way.");
                            _writeLine("");
                            break;

                        case GameEngine.MoveResult.DoorLocked:
                            // Worked example: with command.Direction "north" and message "door",
                            // the text is "The door to the north is locked.". When no parser
                            // direction was set, the noun phrase comes from
                            // ResolveRouteDisplayName using the resolved direction and message
                            // instead.
                            _writeLine(
                                command.Direction == null
                                    ? $"The {ResolveRouteDisplayName(direction, message!)} is locked."
                                    : $"The {message} to the {direction} is locked."
                            );
                            _writeLine("");
                            break;

                        case GameEngine.MoveResult.DoorClosed:
                            // For a closed door, message alone names the door; the direction is
                            // not added to this text.
                            _writeLine($"The {message} is closed.");
                            _writeLine("");
                            break;
                    }
                }

                break;
            }
            case CommandType.Attack:
                // A fight can start by striking something. When no encounter is active, a noun was
                // given and the verb is exactly "hit", "strike" or "smash" (case-sensitive pattern
                // match), the noun is offered to TryActivateEncounterGenerator. If that returns
                // true, the command ends there and no attack is resolved this turn. In every other
                // case, including a generator that declines, ResolveAttack handles the command.
                // Example: "smash crate" with no fight under way first tries the generator with
                // "crate".
                if (GetActiveEncounter() is null
                    && command.Noun is not null
                    && command.Verb is "hit" or "strike" or "smash"
                    && TryActivateEncounterGenerator(command.Noun))
                {
                    break;
                }

                ResolveAttack(command);
                break;

            case CommandType.Cast:
                // Cast, Recharge, Search, Equip, Unequip and Flee pass straight to their helpers
                // with no guard and no blank line written here, so each helper owns its entire
                // reply.
                ResolveCast(command);
                break;

            case CommandType.Recharge:
                ResolveRecharge(command);
                break;

            case CommandType.Stats:
                // WritePlayerStats is given true only when the verb was exactly "examine"; any
                // other verb that the parser maps to Stats passes false.
                WritePlayerStats(command.Verb == "examine");
                break;

            case CommandType.Search:
                ResolveSearch(command);
                break;

            case CommandType.Equip:
                ResolveEquip(command);
                break;

            case CommandType.Unequip:
                ResolveUnequip(command);
                break;

            case CommandType.Flee:
                ResolveFlee();
                break;

            case CommandType.Wait:
                // Waiting outside combat lets patrols move. AdvancePatrols may bring a patrol into
                // the room, so the encounter is looked up again afterwards. If one now exists it
                // is announced instead of the idle text. The returned flag only chooses between
                // the two idle lines: footsteps when a patrol moved, "nothing changes" otherwise.
                var waitingEncounter = GetActiveEncounter();
                if (waitingEncounter is null)
                {
                    var patrolMoved = AdvancePatrols();
                    if (GetActiveEncounter() is null)
                    {
                        _writeLine(patrolMoved
                            ? "You wait. Somewhere nearby, measured footsteps change direction."
                            : "You wait for a moment, but nothing changes.");
                    }
                    else
                    {
                        AnnounceEncounterIfNeeded();
                    }
                }
                else
                {
                    // Waiting during combat passes an empty action, so ResolveCombatRound runs a
                    // round in which the player does nothing.
                    ResolveCombatRound(waitingEncounter, () => { });
                }

                _writeLine("");
                break;

            case CommandType.Manipulate:
            {
                // Covers free-form verbs such as knock, listen, smell, sit and lure. The verb
                // "lure" (in any case) needs an active encounter and a creature named in
                // command.Target, found through ResolveMonsterTarget. That creature is kept in
                // encounteredMonster until the feature manipulation further down reports success.
                var encounter = GetActiveEncounter();
                ActiveMonsterCombatant? encounteredMonster = null;
                if (command.Verb?.Equals("lure", StringComparison.OrdinalIgnoreCase) == true)
                {
                    if (encounter is null)
                    {
                        _writeLine("There is no creature here to lure.");
                        _writeLine("");
                        break;
                    }

                    // A missing or blank target skips the creature lookup entirely, and the reply
                    // below asks for both the creature and the feature in one sentence.
                    encounteredMonster = string.IsNullOrWhiteSpace(command.Target) ? null : ResolveMonsterTarget(encounter, command.Target!);
                    if (encounteredMonster is null)
                    {
                        _writeLine("Name the creature you want to lure and the feature you want to lure it into.");
                        _writeLine("");
                        break;
                    }
                }
                else if (TryBlockLocationInteraction())
                {
                    break;
                }

                // The darkness check comes after the lure and block checks and applies equally to
                // lure and to every other manipulate verb.
                if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                {
                    _writeLine("It's too dark to do that safely.");
                    _writeLine("");
                    break;
                }

                // A verb with no noun gets a fixed reply chosen by the lowercased verb. Verbs not
                // listed fall back to a question built by Capitalize from the verb and ending in
                // "what?". A missing verb is treated as "move", both in the switch key and in the
                // question.
                if (command.Noun is null)
                {
                    _writeLine((command.Verb ?? "move").ToLowerInvariant() switch
                    {
                        "knock" => "Knock on what?",
                        "smell" or "sniff" => "You breathe in slowly, but notice no distinct scent beyond those already around you.",
                        "listen" => "You listen carefully, but hear nothing beyond the sounds already around you.",
                        "sit" => "You sit for a moment.",
                        "stand" => "You straighten and stand ready.",
                        "sleep" => "You try to settle down, but sleep does not come.",
                        _ => $"{Capitalize(command.Verb ?? "move")} what?",
                    });
                    _writeLine("");
                    break;
                }

                // Knocking turns off typo matching, so only a feature matched without typo
                // tolerance responds to a knock. When none matches, the knock is tried against
                // exits below. All other verbs allow typo matches, and "move" is used when there
                // is no verb.
                var isKnock = string.Equals(command.Verb, "knock", StringComparison.OrdinalIgnoreCase);
                var (manipulateResult, featureText, candidates, discoveryMessages) = GameEngine.TryManipulateFeature(
                    _world,
                    _save,
                    _player,
                    command.Noun,
                    command.Verb ?? "move",
                    command.Target,
                    allowTypoMatch: !isKnock);

                // Only knock gets the exit fallback; other verbs with NotFound go straight to
                // WriteManipulateOutcome. Knocking on an exit only writes text: it does not set
                // _hasUnsavedChanges, and Ambiguous lists the candidate exits joined with " or ".
                if (manipulateResult == GameEngine.ManipulateResult.NotFound && isKnock)
                {
                    var (knockedExitResult, knockedExitName, knockedExitAlternates) =
                        GameEngine.TryKnockOnExit(_world, _save, _player, command.Noun);

                    switch (knockedExitResult)
                    {
                        case GameEngine.KnockExitResult.Success:
                            _writeLine($"You knock on the {knockedExitName}, but receive no answer.");
                            break;

                        case GameEngine.KnockExitResult.Ambiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", knockedExitAlternates)}?");
                            break;

                        case GameEngine.KnockExitResult.NotFound:
                            _writeLine("You don't see that here.");
                            break;
                    }

                    _writeLine("");
                    break;
                }

                // WriteManipulateOutcome writes the reply for every result, including Success with
                // its discovery messages, so no separate blank line is written on this path.
                WriteManipulateOutcome(manipulateResult, featureText, candidates, discoveryMessages);

                // A lure succeeds only when the feature manipulation succeeds. The creature's
                // Instance is then marked HasRetreated, its loot is dropped through
                // DropEncounterLoot, and _save.SaveChanges writes to the database immediately
                // instead of only setting the unsaved flag. The method returns directly from here.
                if (encounteredMonster is not null && manipulateResult == GameEngine.ManipulateResult.Success)
                {
                    encounteredMonster.Instance.HasRetreated = true;
                    DropEncounterLoot(encounteredMonster);
                    _hasUnsavedChanges = true;
                    _save.SaveChanges();
                    return;
                }

                break;
            }
            case CommandType.Use:
            {
                if (command.Noun == null)
                {
                    // With no noun, only the verb "eat" (compared ignoring case) gets "Eat what?";
                    // every other Use verb, or a missing verb, gets "Drink what?".
                    _writeLine(command.Verb?.Equals("eat", StringComparison.OrdinalIgnoreCase) == true
                        ? "Eat what?"
                        : "Drink what?");
                    _writeLine("");
                    break;
                }

                // During an encounter, using an object costs the player's round because
                // TryUseObject runs as the action inside ResolveCombatRound. Outside combat it
                // runs directly. In both cases a blank line follows.
                var encounter = GetActiveEncounter();
                if (encounter is null)
                {
                    TryUseObject(command);
                }
                else
                {
                    ResolveCombatRound(encounter, () => TryUseObject(command));
                }

                _writeLine("");
                break;
            }

            case CommandType.Open:
            {
                // When TryBlockLocationInteraction returns true, the whole Open branch is skipped
                // and this branch writes nothing, not even a blank line.
                if (!TryBlockLocationInteraction())
                {
                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see what you're opening.");
                        _writeLine("");
                        break;
                    }

                    // Exits are tried before containers. Any result other than NotFound ends the
                    // command with the exit reply, so a name shared by an exit and a container
                    // opens the exit. command.Target is passed through even when null.
                    var (exitResult, exitName, exitAlternates) = GameEngine.TryOpenExit(_world, _save, _player, command.Target);
                    if (exitResult != GameEngine.OpenExitResult.NotFound)
                    {
                        switch (exitResult)
                        {
                            case GameEngine.OpenExitResult.Success:
                                _writeLine($"You open the {exitName}.");
                                _hasUnsavedChanges = true;
                                // The "OpenDoor" story event runs after the message is written and
                                // the change is flagged, so any event text comes after "You open
                                // the ...". exitName is assumed non-null on Success.
                                RunDoorStoryEvent("OpenDoor", exitName!);
                                break;
                            case GameEngine.OpenExitResult.AlreadyOpen:
                                _writeLine($"The {exitName} is already open.");
                                break;
                            case GameEngine.OpenExitResult.Locked:
                                _writeLine($"The {exitName} is locked.");
                                break;
                            case GameEngine.OpenExitResult.Ambiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", exitAlternates)}?");
                                break;
                        }

                        _writeLine("");
                        break;
                    }

                    // The third element of the tuple is discarded; only the result, container name
                    // and alternates affect the reply. A successful open fires "OpenContainer"
                    // with the container's name.
                    var (containerResult, containerName, _, containerAlternates) = GameEngine.TryOpenContainer(_world, _save, _player, command.Target);
                    switch (containerResult)
                    {
                        case GameEngine.ContainerOpenResult.Success:
                            _writeLine($"You open the {containerName}.");
                            _hasUnsavedChanges = true;
                            RunObjectStoryEvent("OpenContainer", containerName!);
                            break;
                        case GameEngine.ContainerOpenResult.AlreadyOpen:
                            _writeLine($"The {containerName} is already open.");
                            break;
                        case GameEngine.ContainerOpenResult.ContainerNotFound:
                            // When no container matches, the target is passed to
                            // TryWriteFeatureManipulation with the phrase "open". Only when that
                            // returns false is the generic "You don't see that here." written.
                            if (!TryWriteFeatureManipulation(command.Target, "open"))
                            {
                                _writeLine("You don't see that here.");
                            }
                            break;
                        case GameEngine.ContainerOpenResult.ContainerAmbiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                            break;
                        case GameEngine.ContainerOpenResult.ContainerNotAContainer:
                            _writeLine($"You can't open the {containerName}.");
                            break;
                        case GameEngine.ContainerOpenResult.ContainerLocked:
                            _writeLine($"The {containerName} is locked.");
                            break;
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Close:
            {
                // Close follows the same order as Open (blocked, dark, exits, containers,
                // features), but no story event fires on a successful close, and there is no
                // locked result for either exits or containers.
                if (!TryBlockLocationInteraction())
                {
                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see what you're closing.");
                        _writeLine("");
                        break;
                    }

                    var (exitResult, exitName, exitAlternates) = GameEngine.TryCloseExit(_world, _save, _player, command.Target);
                    if (exitResult != GameEngine.CloseExitResult.NotFound)
                    {
                        switch (exitResult)
                        {
                            case GameEngine.CloseExitResult.Success:
                                _writeLine($"You close the {exitName}.");
                                _hasUnsavedChanges = true;
                                break;
                            case GameEngine.CloseExitResult.AlreadyClosed:
                                _writeLine($"The {exitName} is already closed.");
                                break;
                            case GameEngine.CloseExitResult.Ambiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", exitAlternates)}?");
                                break;
                        }

                        _writeLine("");
                        break;
                    }

                    var (result, containerName, containerAlternates) = GameEngine.TryCloseContainer(_world, _save, _player, command.Target);

                    switch (result)
                    {
                        case GameEngine.ContainerCloseResult.Success:
                            _writeLine($"You close the {containerName}.");
                            _hasUnsavedChanges = true;
                            break;

                        case GameEngine.ContainerCloseResult.AlreadyClosed:
                            _writeLine($"The {containerName} is already closed.");
                            break;

                        case GameEngine.ContainerCloseResult.ContainerNotFound:
                            // A container miss falls back to feature manipulation with the phrase
                            // "close" before giving up with the generic not-found line.
                            if (!TryWriteFeatureManipulation(command.Target, "close"))
                            {
                                _writeLine("You don't see that here.");
                            }
                            break;

                        case GameEngine.ContainerCloseResult.ContainerAmbiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                            break;

                        case GameEngine.ContainerCloseResult.ContainerNotAContainer:
                            _writeLine($"You can't close the {containerName}.");
                            break;
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Look:
            {
                // Darkness is checked first, so even a plain "look" in a dark room gives only the
                // darkness message and no location description.
                if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                {
                    _writeLine("It's too dark to see.");
                    _writeLine("");
                    break;
                }

                // A target means looking inside something. LookInContainer returns the contents,
                // and an empty list is reported as "The <name> is empty." instead of a header with
                // no entries.
                if (command.Target != null)
                {
                    var (result, containerName, contents, alternates) =
                        GameEngine.LookInContainer(_world, _save, _player, command.Target);

                    switch (result)
                    {
                        case GameEngine.LookInResult.Success:
                            if (contents.Count == 0)
                            {
                                _writeLine($"The {containerName} is empty.");
                            }
                            else
                            {
                                _writeLine($"The {containerName} contains:");
                                // Contents are formatted by FormatContainedItemNames and printed
                                // one per line with a two-space indent beneath the "contains:"
                                // header.
                                foreach (var itemName in FormatContainedItemNames(contents))
                                {
                                    _writeLine($"  {itemName}");
                                }
                            }

                            _writeLine("");
                            break;

                        case GameEngine.LookInResult.ContainerNotFound:
                            // When no container matches, the target is tried as a feature with the
                            // phrase "look inside" before the generic not-found line.
                            if (!TryWriteFeatureManipulation(command.Target, "look inside"))
                            {
                                _writeLine("You don't see that here.");
                            }
                            _writeLine("");
                            break;

                        case GameEngine.LookInResult.ContainerAmbiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                            _writeLine("");
                            break;

                        case GameEngine.LookInResult.ContainerNotAContainer:
                            _writeLine($"You can't look inside the {containerName}.");
                            _writeLine("");
                            break;

                        case GameEngine.LookInResult.ContainerLocked:
                            _writeLine($"The {containerName} is locked.");
                            _writeLine("");
                            break;

                        case GameEngine.LookInResult.ContainerClosed:
                            _writeLine($"The {containerName} is closed. Open it first.");
                            _writeLine("");
                            break;
                    }

                    break;
                }

                // With no target and no direction, the full location is printed by PrintLocation,
                // which also handles its own spacing. A direction, as in "look north", gets a
                // fixed reply instead.
                if (command.Direction == null)
                {
                    PrintLocation();
                    break;
                }

                _writeLine("There's nothing more to see that way yet.");
                _writeLine("");
                break;
            }

            case CommandType.Examine:
            {
                // Examine checks, in order: darkness, a creature in the active encounter matching
                // the noun, a missing noun, items through TryExamineItem, and finally visible
                // exits. The creature check comes before the missing-noun check, so during a fight
                // the creature lookup runs first.
                if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                {
                    _writeLine("It's too dark to see.");
                    _writeLine("");
                    break;
                }

                var encounter = GetActiveEncounter();
                var encounteredMonster = encounter == null
                    ? null
                    : ResolveMonsterTarget(encounter, command.Noun!);
                if (encounter is not null && encounteredMonster is not null)
                {
                    // A matching creature is answered with its definition's Description, and no
                    // combat round is spent on it.
                    _writeLine(encounteredMonster.Definition.Description);
                    _writeLine("");
                    break;
                }

                if (command.Noun == null)
                {
                    _writeLine("Examine what?");
                    _writeLine("");
                    break;
                }

                var (result, itemName, description, alternates, discoveryMessages) =
                    GameEngine.TryExamineItem(_world, _save, _player, command.Noun);

                switch (result)
                {
                    case GameEngine.ExamineResult.Success:
                        // On success the description is written, then any discovery messages.
                        _writeLine(description!);
                        WriteDiscoveryMessages(discoveryMessages);
                        _writeLine("");
                        break;

                    case GameEngine.ExamineResult.ItemNotFound:
                        // When no item matches, TryDescribeVisibleExit gets the noun. When it
                        // returns true, nothing more is written here apart from the blank line.
                        if (!TryDescribeVisibleExit(command.Noun!))
                        {
                            _writeLine("You don't see that here.");
                        }
                        _writeLine("");
                        break;

                    case GameEngine.ExamineResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Read:
            {
                // Read checks a blocked location, then a missing noun, then darkness. Unlike
                // Examine, Read is stopped by a blocked location, and the missing noun is reported
                // even in a dark room.
                if (!TryBlockLocationInteraction())
                {
                    if (command.Noun == null)
                    {
                        _writeLine("Read what?");
                        _writeLine("");
                        break;
                    }

                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to read.");
                        _writeLine("");
                        break;
                    }

                    var (result, textName, text, alternates) =
                        GameEngine.TryReadItem(_world, _save, _player, command.Noun);

                    switch (result)
                    {
                        case GameEngine.ReadResult.Success:
                            _writeLine(text!);
                            // Reading an item can also teach a design. LearnDesignFromItem
                            // receives the resolved item name textName, not the noun the player
                            // typed.
                            LearnDesignFromItem(textName!);
                            break;

                        case GameEngine.ReadResult.ItemNotFound:
                            // When no item matches, TryReadFeature is tried. It takes no save
                            // argument and reports with the same ReadResult values, so NotReadable
                            // on a feature names the feature.
                            var (featureResult, featureName, featureText, featureAlternates) =
                                GameEngine.TryReadFeature(_world, _player, command.Noun);
                            switch (featureResult)
                            {
                                case GameEngine.ReadResult.Success:
                                    _writeLine(featureText!);
                                    break;
                                case GameEngine.ReadResult.ItemNotFound:
                                    _writeLine("You don't see that here.");
                                    break;
                                case GameEngine.ReadResult.Ambiguous:
                                    _writeLine($"Which do you mean: {string.Join(" or ", featureAlternates)}?");
                                    break;
                                case GameEngine.ReadResult.NotReadable:
                                    _writeLine($"There is nothing to read on the {featureName}.");
                                    break;
                            }
                            break;

                        case GameEngine.ReadResult.Ambiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                            break;

                        case GameEngine.ReadResult.NotReadable:
                            _writeLine($"There is nothing to read on the {textName}.");
                            break;
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Take:
            {
                // Take is guarded by a blocked location and darkness, then splits into: take all
                // from a container, take all in the room, bare take, quantities above one, one
                // item from a container, and one item from the room.
                if (!TryBlockLocationInteraction())
                {
                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see.");
                        _writeLine("");
                        break;
                    }

                    // "Take all from <container>" prints the taken items through
                    // WriteBulkTakenItems. bulkError is printed after that list and only when at
                    // least one item was taken; an empty result prints the "nothing to take" line
                    // and never shows bulkError.
                    if (command.IsAll)
                    {
                        if (command.Target != null)
                        {
                            var (bulkResult, bulkContainerName, bulkTakenItems, bulkAlternates, bulkError) =
                                GameEngine.TryTakeAllFromContainer(_world, _save, _player, command.Target);

                            switch (bulkResult)
                            {
                                case GameEngine.TakeAllFromResult.Success:
                                    if (bulkTakenItems.Count == 0)
                                    {
                                        _writeLine($"There's nothing in the {bulkContainerName} to take.");
                                    }
                                    else
                                    {
                                        _hasUnsavedChanges = true;
                                        WriteBulkTakenItems(bulkTakenItems, bulkContainerName);
                                        if (bulkError != null)
                                        {
                                            _writeLine(bulkError);
                                        }
                                    }
                                    break;

                                case GameEngine.TakeAllFromResult.ContainerNotFound:
                                    _writeLine("You don't see that here.");
                                    break;

                                case GameEngine.TakeAllFromResult.ContainerAmbiguous:
                                    _writeLine($"Which do you mean: {string.Join(" or ", bulkAlternates)}?");
                                    break;

                                case GameEngine.TakeAllFromResult.ContainerNotAContainer:
                                    _writeLine($"You can't take anything from the {bulkContainerName}.");
                                    break;

                                case GameEngine.TakeAllFromResult.ContainerLocked:
                                    _writeLine($"The {bulkContainerName} is locked.");
                                    break;

                                case GameEngine.TakeAllFromResult.ContainerClosed:
                                    _writeLine($"The {bulkContainerName} is closed. Open it first.");
                                    break;
                            }

                            _writeLine("");
                            break;
                        }

                        // With no target, every takeable item in the room is collected. Unsaved
                        // changes are flagged only when the returned list is non-empty, and
                        // WriteBulkTakenItems is given null in place of a container name.
                        var bulkTaken = GameEngine.TryTakeAllItems(_world, _save, _player);
                        if (bulkTaken.Count == 0)
                        {
                            _writeLine("There's nothing here to take.");
                        }
                        else
                        {
                            _hasUnsavedChanges = true;
                            WriteBulkTakenItems(bulkTaken, null);
                        }
                        _writeLine("");
                        break;
                    }

                    if (command.Noun == null)
                    {
                        // Example: a missing noun with command.Target "chest" asks "Take what from
                        // the chest?"; with no target it asks "Take what?".
                        _writeLine(command.Target == null ? "Take what?" : $"Take what from the {command.Target}?");
                        _writeLine("");
                        break;
                    }

                    // Any Quantity above one goes to TakeQuantity, which writes its own reply. A
                    // quantity of 0 or 1 takes the single-item path below. For example, Quantity 3
                    // with noun "coin" calls TakeQuantity("coin", target, 3).
                    if (command.Quantity > 1)
                    {
                        TakeQuantity(command.Noun, command.Target, command.Quantity);
                        break;
                    }

                    if (command.Target != null)
                    {
                        var (result, itemName, containerName, alternates, containerAlternates, takeError, previewMessage) =
                            GameEngine.TryTakeFromContainer(_world, _save, _player, command.Noun!, command.Target);

                        switch (result)
                        {
                            case GameEngine.TakeFromResult.Success:
                                _hasUnsavedChanges = true;
                                // DepositPickedUpCurrency is called with the resolved item name. A
                                // non-null result means the item counted as currency, which
                                // switches the message to "You collect <DisplayName> from the
                                // <container>." takeError is printed in both cases, but
                                // previewMessage is printed only for items that are not currency.
                                var collectedCurrency = DepositPickedUpCurrency(itemName!);
                                _writeLine(collectedCurrency != null
                                    ? $"You collect {collectedCurrency.DisplayName} from the {containerName}."
                                    : $"You take the {itemName} from the {containerName}.");
                                if (takeError is not null)
                                {
                                    _writeLine(takeError);
                                }
                                if (collectedCurrency is null && previewMessage is not null)
                                {
                                    _writeLine(previewMessage);
                                }
                                // The "TakeObject" story event fires with the resolved item name
                                // after all take text and before the closing blank line, for
                                // currency and for ordinary items alike.
                                RunObjectStoryEvent("TakeObject", itemName!);
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ItemNotFound:
                                // ItemNotFound names the typed noun and the resolved container,
                                // for example "There's no key in the chest.".
                                _writeLine($"There's no {command.Noun} in the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ItemAmbiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ContainerNotFound:
                                _writeLine("You don't see that here.");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ContainerAmbiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ContainerNotAContainer:
                                _writeLine($"You can't take anything from the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ContainerLocked:
                                _writeLine($"The {containerName} is locked.");
                                _writeLine("");
                                break;

                            case GameEngine.TakeFromResult.ContainerClosed:
                                _writeLine($"The {containerName} is closed. Open it first.");
                                _writeLine("");
                                break;
                        }
                        break;
                    }

                    var (takeResult, takenItemName, previewText, alternateItemNames) =
                        GameEngine.TryTakeItem(_world, _save, _player, command.Noun);

                    switch (takeResult)
                    {
                        case GameEngine.TakeResult.Success:
                            _hasUnsavedChanges = true;

                            // Same currency handling as a take from a container: a non-null
                            // deposit result means "You collect <DisplayName>." and no preview
                            // text. Otherwise the item is named and any previewText follows.
                            var collected = DepositPickedUpCurrency(takenItemName!);
                            _writeLine(collected != null
                                ? $"You collect {collected.DisplayName}."
                                : $"You take the {takenItemName}.");

                            if (collected is null && previewText is not null)
                            {
                                _writeLine(previewText);
                            }

                            RunObjectStoryEvent("TakeObject", takenItemName!);
                            _writeLine("");
                            break;

                        case GameEngine.TakeResult.CannotBePickedUp:
                            _writeLine($"You can't pick up the {takenItemName}.");
                            _writeLine("");
                            break;

                        case GameEngine.TakeResult.TooHeavy:
                            // TooHeavy reuses previewText as the explanation and adds a fixed
                            // hint. SceneryCannotBeTaken also prints previewText, with no hint.
                            _writeLine(previewText);
                            _writeLine("Put something down, or find a better backpack.");
                            _writeLine("");
                            break;

                        case GameEngine.TakeResult.SceneryCannotBeTaken:
                            _writeLine(previewText);
                            _writeLine("");
                            break;

                        case GameEngine.TakeResult.ItemNotFound:
                            _writeLine("You don't see that here.");
                            _writeLine("");
                            break;

                        case GameEngine.TakeResult.Ambiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", alternateItemNames)}?");
                            _writeLine("");
                            break;
                    }
                }

                break;
            }

            case CommandType.Drop:
            {
                // Drop has no blocked-location or darkness guard, so it works in any room. The
                // order is drop all, missing noun, quantities above one (handled entirely by
                // DropQuantity), then a single item.
                if (command.IsAll)
                {
                    // Each dropped item name gets its own "You drop the ..." line. An empty list
                    // means nothing was carried and leaves the unsaved flag untouched.
                    var droppedItems = GameEngine.TryDropAllItems(_world, _save, _player);
                    if (droppedItems.Count == 0)
                    {
                        _writeLine("You aren't carrying anything to drop.");
                    }
                    else
                    {
                        _hasUnsavedChanges = true;
                        foreach (var droppedName in droppedItems)
                        {
                            _writeLine($"You drop the {droppedName}.");
                        }
                    }
                    _writeLine("");
                    break;
                }

                if (command.Noun == null)
                {
                    _writeLine("Drop what?");
                    _writeLine("");
                    break;
                }

                if (command.Quantity > 1)
                {
                    DropQuantity(command.Noun, command.Quantity);
                    break;
                }

                var (dropResult, droppedItemName, alternateNames) =
                    GameEngine.TryDropItem(_world, _save, _player, command.Noun);

                switch (dropResult)
                {
                    case GameEngine.DropResult.Success:
                        _hasUnsavedChanges = true;
                        _writeLine($"You drop the {droppedItemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.DropResult.ItemNotFound:
                        _writeLine("You aren't carrying that.");
                        _writeLine("");
                        break;

                    case GameEngine.DropResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", alternateNames)}?");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Inventory:
                // Resource balances are printed first, one "Name: Amount" line each, before the
                // carried items. They appear even when the inventory list is empty. Inventory has
                // no darkness or blocked-location check.
                var inventory = GetInventoryDisplayNames();
                foreach (var balance in GameEngine.GetResourceBalances(_world, _save, _player))
                {
                    _writeLine($"{balance.Name}: {balance.Amount}");
                }
                if (inventory.Count == 0)
                {
                    _writeLine("You aren't carrying anything.");
                }
                else
                {
                    _writeLine("You are carrying:");
                    foreach (var entry in inventory)
                    {
                        _writeLine($"  {entry}");
                    }
                }
                _writeLine("");
                break;

            case CommandType.Designs:
                WriteDesigns();
                break;

            case CommandType.Production:
                WriteProduction();
                break;

            case CommandType.CollectProduction:
                CollectProduction();
                break;

            case CommandType.Craft:
                // Craft and Gather write nothing when TryBlockLocationInteraction returns true.
                // Otherwise their helpers receive command.Noun, which may be null.
                if (!TryBlockLocationInteraction())
                    ResolveCraft(command.Noun);
                break;

            case CommandType.Gather:
                if (!TryBlockLocationInteraction())
                    ResolveGather(command.Noun);
                break;

            case CommandType.Shop:
            {
                if (!TryBlockLocationInteraction())
                {
                    // Each shop at the location is listed under its seller's name. An item whose
                    // Remaining is 0 shows "sold out" in place of its price, so such an entry
                    // prints as "  <item> — sold out". The purse line joins each balance's
                    // DisplayName with ", " and is written only when at least one shop exists.
                    var shops = GameEngine.GetShopsInLocation(_world, _save, _player);
                    if (shops.Count == 0)
                    {
                        _writeLine("Nobody is selling anything here.");
                    }
                    else
                    {
                        foreach (var shopListing in shops)
                        {
                            _writeLine($"{shopListing.SellerName} offers:");
                            foreach (var item in shopListing.Items)
                            {
                                var price = item.Remaining == 0
                                    ? "sold out"
                                    : item.PriceDisplay;

                                _writeLine($"  {item.ItemName} — {price}");
                            }
                        }

                        var balances = GameEngine.GetResourceBalances(_world, _save, _player);
                        var purse = balances.Count == 0
                            ? "You have no currency or resources."
                            : $"You have {string.Join(", ", balances.Select(balance => balance.DisplayName))}.";
                        _writeLine($"{purse} Type 'buy <item>' to purchase something or 'sell <item>' to offer something you carry.");
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Buy:
            {
                if (!TryBlockLocationInteraction())
                {
                    if (command.Noun == null)
                    {
                        _writeLine("Buy what?");
                        _writeLine("");
                        break;
                    }

                    // TryBuyItem reports the paying resource by name. Its definition is found by
                    // an exact match on ResourceDefinitions.Name, and the id is projected to int?
                    // so FirstOrDefault gives null, not 0, when no name matches. GetResource,
                    // GetResourceAmount and FormatResource then build the remaining-balance line.
                    var purchase = GameEngine.TryBuyItem(_world, _save, _player, command.Noun);
                    switch (purchase.Result)
                    {
                        case GameEngine.BuyResult.Success:
                            _hasUnsavedChanges = true;
                            _writeLine($"You pay {purchase.PriceDisplay}. {purchase.SellerName} hands you the {purchase.ItemName}.");
                            var resource = GameEngine.GetResource(_world, _world.ResourceDefinitions.Where(resource => resource.Name == purchase.ResourceName).Select(resource => (int?)resource.Id).FirstOrDefault());
                            _writeLine($"You have {GameEngine.FormatResource(resource, GameEngine.GetResourceAmount(_save, _player, resource))} remaining.");
                            break;

                        case GameEngine.BuyResult.NoShop:
                            _writeLine("Nobody is selling anything here.");
                            break;

                        case GameEngine.BuyResult.ItemNotFound:
                            _writeLine("That isn't among the available wares.");
                            break;

                        case GameEngine.BuyResult.Ambiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", purchase.Candidates)}?");
                            break;

                        case GameEngine.BuyResult.SoldOut:
                            _writeLine($"The {purchase.ItemName} is sold out.");
                            break;

                        case GameEngine.BuyResult.CannotAfford:
                            // CannotAfford repeats the same name-to-id lookup so the price can be
                            // shown beside the amount of that resource the player holds.
                            var priceResource = GameEngine.GetResource(_world, _world.ResourceDefinitions.Where(resource => resource.Name == purchase.ResourceName).Select(resource => (int?)resource.Id).FirstOrDefault());
                            _writeLine($"The {purchase.ItemName} costs {purchase.PriceDisplay}. You have {GameEngine.FormatResource(priceResource, GameEngine.GetResourceAmount(_save, _player, priceResource))}.");
                            break;
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Sell:
            {
                if (!TryBlockLocationInteraction())
                {
                    if (command.Noun == null)
                    {
                        _writeLine("Sell what?");
                        _writeLine("");
                        break;
                    }

                    // Sell has the same guards as Buy. After a sale, the paying resource is looked
                    // up by name in the same way to print the new balance.
                    var sale = GameEngine.TrySellItem(_world, _save, _player, command.Noun);
                    switch (sale.Result)
                    {
                        case GameEngine.SellResult.Success:
                            _hasUnsavedChanges = true;
                            _writeLine($"{sale.BuyerName} pays you {sale.PriceDisplay} for the {sale.ItemName}.");
                            var resource = GameEngine.GetResource(_world, _world.ResourceDefinitions.Where(resource => resource.Name == sale.ResourceName).Select(resource => (int?)resource.Id).FirstOrDefault());
                            _writeLine($"You now have {GameEngine.FormatResource(resource, GameEngine.GetResourceAmount(_save, _player, resource))}.");
                            break;

                        case GameEngine.SellResult.NoShop:
                            _writeLine("Nobody here is buying anything.");
                            break;

                        case GameEngine.SellResult.ItemNotFound:
                            _writeLine("You aren't carrying that.");
                            break;

                        case GameEngine.SellResult.Ambiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", sale.Candidates)}?");
                            break;

                        case GameEngine.SellResult.EssentialItem:
                            // When TrySellItem returns no buyer name, "The merchant" is used in
                            // this refusal.
                            _writeLine($"{sale.BuyerName ?? "The merchant"} will not buy the {sale.ItemName}; it is clearly a key or tool you may still need.");
                            break;

                        case GameEngine.SellResult.ContainerNotEmpty:
                            _writeLine($"Empty the {sale.ItemName} before trying to sell it.");
                            break;
                    }

                    _writeLine("");
                }

                break;
            }

            case CommandType.Put:
            {
                if (!TryBlockLocationInteraction())
                {
                    // Put checks, in order: blocked location, darkness, missing item, then missing
                    // destination. Example: noun "key" with no target asks "Put the key where?".
                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see.");
                        _writeLine("");
                        break;
                    }

                    if (command.Noun == null)
                    {
                        _writeLine("Put what?");
                        _writeLine("");
                        break;
                    }

                    if (command.Target == null)
                    {
                        _writeLine($"Put the {command.Noun} where?");
                        _writeLine("");
                        break;
                    }

                    var (result, itemName, containerName, itemAlternates, containerAlternates, error) =
                        GameEngine.TryPutItem(_world, _save, _player, command.Noun, command.Target);

                    switch (result)
                    {
                        case GameEngine.PutResult.Success:
                            _hasUnsavedChanges = true;
                            _writeLine($"You put the {itemName} in the {containerName}.");
                            // On Success, error can carry an extra line printed after the
                            // confirmation; the result is still reported as a success and the
                            // change is flagged.
                            if (error is not null)
                            {
                                _writeLine(error);
                            }
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ItemNotFound:
                            _writeLine("You aren't carrying that.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ItemAmbiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", itemAlternates)}?");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerNotFound:
                            _writeLine("You don't see that here.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerAmbiguous:
                            _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerNotAContainer:
                            _writeLine($"You can't put anything in the {containerName}.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerLocked:
                            _writeLine($"The {containerName} is locked.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerClosed:
                            _writeLine($"The {containerName} is closed. Open it first.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ContainerFull:
                            _writeLine($"The {containerName} is full.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.SameItemAndContainer:
                            // SameItemAndContainer covers naming one object as both the item and
                            // the destination, which the engine rejects before any move.
                            _writeLine("You can't put that inside itself.");
                            _writeLine("");
                            break;

                        case GameEngine.PutResult.ItemNotAllowed:
                            _writeLine($"The {itemName} doesn't fit in the {containerName}.");
                            _writeLine("");
                            break;
                    }
                }

                break;
            }

            case CommandType.Unlock:
            {
                // The exit lookup runs first. Its reply is used unless the result is NoExitThatWay
                // for a target that is not a direction word, and only that case moves on to
                // containers. Only the container path checks darkness. Example: "north" with no
                // exit that way prints "You can't go that way.", while "chest" with no matching
                // exit goes on to TryUnlockContainer.
                if (!TryBlockLocationInteraction())
                {
                    if (command.Target == null)
                    {
                        _writeLine("Unlock what?");
                        _writeLine("");
                        break;
                    }

                    var (exitResult, exitName, exitAlternates) = GameEngine.TryUnlockExit(
                        _world, _save, _player, command.Target);

                    if (exitResult != GameEngine.UnlockExitResult.NoExitThatWay ||
                        CommandParser.IsDirection(command.Target))
                    {
                        switch (exitResult)
                        {
                            case GameEngine.UnlockExitResult.Success:
                                _hasUnsavedChanges = true;
                                // The direction is added to the message only when the target was a
                                // direction word. For example, exitName "door" and target "north"
                                // give "You unlock the door to the north.".
                                _writeLine(CommandParser.IsDirection(command.Target)
                                    ? $"You unlock the {exitName} to the {command.Target}."
                                    : $"You unlock the {exitName}.");
                                // Unlocking an exit fires the "UnlockDoor" story event after the
                                // message. Unlocking a container, below, fires none.
                                RunDoorStoryEvent("UnlockDoor", exitName!);
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.AlreadyUnlocked:
                                _writeLine($"That {exitName} isn't locked.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.MissingKey:
                                _writeLine($"You don't have the key for that {exitName}.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.NoKeyDefined:
                                _writeLine($"There's no way to unlock that {exitName}.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.NoExitThatWay:
                                _writeLine("You can't go that way.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.NotADoor:
                                _writeLine("There's no door that way.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockExitResult.Ambiguous:
                                _writeLine($"Which door do you mean: {string.Join(" or ", exitAlternates)}?");
                                _writeLine("");
                                break;
                        }
                    }
                    else if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see.");
                        _writeLine("");
                        break;
                    }
                    else
                    {
                        // The container path is reached only for a non-direction target that
                        // matched no exit and only in a lit location.
                        var (result, containerName, containerAlternates) = GameEngine.TryUnlockContainer(
                            _world, _save, _player, command.Target);

                        switch (result)
                        {
                            case GameEngine.UnlockResult.Success:
                                _hasUnsavedChanges = true;
                                _writeLine($"You unlock the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.AlreadyUnlocked:
                                _writeLine($"The {containerName} isn't locked.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.MissingKey:
                                _writeLine($"You don't have the key for the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.NoKeyDefined:
                                _writeLine($"There's no way to unlock the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.ContainerNotFound:
                                _writeLine("You don't see that here.");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.ContainerAmbiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                                _writeLine("");
                                break;

                            case GameEngine.UnlockResult.ContainerNotAContainer:
                                _writeLine($"You can't unlock the {containerName}.");
                                _writeLine("");
                                break;
                        }
                    }
                }

                break;
            }

            case CommandType.Lock:
            {
                // Lock uses the same exit-then-container routing and darkness placement as Unlock,
                // but fires no story event. Containers add a ContainerOpen result, so an open
                // container has to be closed before it can be locked.
                if (!TryBlockLocationInteraction())
                {
                    if (command.Target == null)
                    {
                        _writeLine("Lock what?");
                        _writeLine("");
                        break;
                    }

                    var (exitResult, exitName, exitAlternates) = GameEngine.TryLockExit(
                        _world, _save, _player, command.Target);

                    if (exitResult != GameEngine.LockExitResult.NoExitThatWay ||
                        CommandParser.IsDirection(command.Target))
                    {
                        switch (exitResult)
                        {
                            case GameEngine.LockExitResult.Success:
                                _hasUnsavedChanges = true;
                                _writeLine(CommandParser.IsDirection(command.Target)
                                    ? $"You lock the {exitName} to the {command.Target}."
                                    : $"You lock the {exitName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.AlreadyLocked:
                                _writeLine($"That {exitName} is already locked.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.MissingKey:
                                _writeLine($"You don't have the key for that {exitName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.NoKeyDefined:
                                _writeLine($"There's no way to lock that {exitName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.NoExitThatWay:
                                _writeLine("You can't go that way.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.NotADoor:
                                _writeLine("There's no door that way.");
                                _writeLine("");
                                break;

                            case GameEngine.LockExitResult.Ambiguous:
                                _writeLine($"Which door do you mean: {string.Join(" or ", exitAlternates)}?");
                                _writeLine("");
                                break;
                        }
                    }
                    else if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see.");
                        _writeLine("");
                        break;
                    }
                    else
                    {
                        var (result, containerName, containerAlternates) = GameEngine.TryLockContainer(
                            _world, _save, _player, command.Target);

                        switch (result)
                        {
                            case GameEngine.LockResult.Success:
                                _hasUnsavedChanges = true;
                                _writeLine($"You lock the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.AlreadyLocked:
                                _writeLine($"The {containerName} is already locked.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.ContainerOpen:
                                _writeLine($"The {containerName} is open. Close it first.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.MissingKey:
                                _writeLine($"You don't have the key for the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.NoKeyDefined:
                                _writeLine($"There's no way to lock the {containerName}.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.ContainerNotFound:
                                _writeLine("You don't see that here.");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.ContainerAmbiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", containerAlternates)}?");
                                _writeLine("");
                                break;

                            case GameEngine.LockResult.ContainerNotAContainer:
                                _writeLine($"You can't lock the {containerName}.");
                                _writeLine("");
                                break;
                        }
                    }
                }

                break;
            }

            case CommandType.Light:
            {
                // Light has no darkness or blocked-location check, so a carried light source can
                // be lit in a dark room. command.Target is passed to TryLightItem along with the
                // noun.
                if (command.Noun == null)
                {
                    _writeLine("Light what?");
                    _writeLine("");
                    break;
                }

                var (result, itemName, alternates, message) = GameEngine.TryLightItem(_world, _save, _player, command.Noun, command.Target);

                switch (result)
                {
                    case GameEngine.LightResult.Success:
                        _hasUnsavedChanges = true;
                        // On Success, a message returned by the engine replaces the default "You
                        // light the ..." line. IgnitionToolRequired prints only the engine's
                        // message.
                        _writeLine(message ?? $"You light the {itemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.ItemNotFound:
                        _writeLine("You aren't carrying that.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.NotALightSource:
                        _writeLine($"You can't light the {itemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.NoBatteryInstalled:
                        _writeLine($"There's no battery in the {itemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.NoFuelLeft:
                        _writeLine($"The {itemName} has no fuel left.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.AlreadyLit:
                        _writeLine($"The {itemName} is already lit.");
                        _writeLine("");
                        break;

                    case GameEngine.LightResult.IgnitionToolRequired:
                        _writeLine(message);
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Extinguish:
            {
                // Extinguish, like Light, works on carried items without darkness or
                // location-block checks. The unsaved flag is set only on Success.
                if (command.Noun == null)
                {
                    _writeLine("Extinguish what?");
                    _writeLine("");
                    break;
                }

                var (result, itemName, alternates) = GameEngine.TryExtinguishItem(_world, _save, _player, command.Noun);

                switch (result)
                {
                    case GameEngine.ExtinguishResult.Success:
                        _hasUnsavedChanges = true;
                        _writeLine($"You extinguish the {itemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.ExtinguishResult.ItemNotFound:
                        _writeLine("You aren't carrying that.");
                        _writeLine("");
                        break;

                    case GameEngine.ExtinguishResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", alternates)}?");
                        _writeLine("");
                        break;

                    case GameEngine.ExtinguishResult.NotALightSource:
                        _writeLine($"You can't extinguish the {itemName}.");
                        _writeLine("");
                        break;

                    case GameEngine.ExtinguishResult.NotLit:
                        _writeLine($"The {itemName} isn't lit.");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Press:
            {
                // Press first lets the noun trigger an encounter generator; when it does, nothing
                // is pressed. Otherwise the ids of locked doors at the current location are
                // recorded before pressing, so that after a successful press
                // AwardNewlySolvedPuzzleProgress can compare them with the doors' state at that
                // point.
                if (!TryBlockLocationInteraction())
                {
                    if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                    {
                        _writeLine("It's too dark to see.");
                        _writeLine("");
                        break;
                    }

                    if (command.Noun is null)
                    {
                        _writeLine("Press what?");
                        _writeLine("");
                        break;
                    }

                    if (TryActivateEncounterGenerator(command.Noun))
                        break;

                    // AsNoTracking reads the doors outside the EF Core change tracker.
                    // AsEnumerable moves the IsLockedDoorAtCurrentLocation filter into memory, and
                    // ToHashSet materialises the ids before TryPressItem runs, so the set reflects
                    // the state before the press.
                    var doorsBefore = _world.Doors.AsNoTracking().AsEnumerable()
                        .Where(IsLockedDoorAtCurrentLocation)
                        .Select(door => door.Id)
                        .ToHashSet();

                    var (result, itemName, message, candidates) = GameEngine.TryPressItem(_world, _save, _player, command.Noun);
                    {
                        switch (result)
                        {
                            case GameEngine.PressResult.Success:
                                _hasUnsavedChanges = true;
                                // The verb the player typed is echoed, for example "You push the
                                // lever."; "press" is used when there is no verb. The story event
                                // and puzzle award follow the text.
                                _writeLine($"You {command.Verb ?? "press"} the {itemName}.");
                                if (message != null)
                                    _writeLine(message);
                                RunObjectStoryEvent("PressObject", itemName!);
                                AwardNewlySolvedPuzzleProgress(doorsBefore);
                                _writeLine("");
                                break;

                            case GameEngine.PressResult.NothingHappens:
                                _writeLine($"You {command.Verb ?? "press"} the {itemName}, but nothing happens.");
                                _writeLine("");
                                break;

                            // An unmatched press target is retried as a feature manipulation with
                            // typo matching allowed and no target. WriteManipulateOutcome writes
                            // the reply, and this branch adds no blank line.
                            case GameEngine.PressResult.ItemNotFound:
                                var (featureResult, featureText, featureAlternates, featureDiscoveries) =
                                    GameEngine.TryManipulateFeature(_world, _save, _player, command.Noun, command.Verb ?? "press", null, allowTypoMatch: true);
                                WriteManipulateOutcome(featureResult, featureText, featureAlternates, featureDiscoveries);
                                break;

                            case GameEngine.PressResult.Ambiguous:
                                _writeLine($"Which do you mean: {string.Join(" or ", candidates)}?");
                                _writeLine("");
                            break;
                        }
                    }
                }

                break;
            }

            case CommandType.Talk:
            {
                // Talk checks darkness, then a missing noun, then a creature in the active
                // encounter, and only after those the NPCs in the room.
                if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                {
                    _writeLine("It's too dark to see.");
                    _writeLine("");
                    break;
                }

                if (command.Noun == null)
                {
                    _writeLine("Talk to whom?");
                    _writeLine("");
                    break;
                }

                var encounter = GetActiveEncounter();
                var encounteredMonster = encounter == null
                    ? null
                    : ResolveMonsterTarget(encounter, command.Noun);

                if (encounter is not null && encounteredMonster is not null)
                {
                    // If the creature's TalkOutcome passes IsKeywordTalkOutcome, plain talk gets a
                    // fixed refusal. Otherwise the creature's TalkResponse is shown, or an
                    // "ignores your attempt" line when that is null. In both cases the attempt
                    // costs a combat round, with the creature passed to ResolveCombatRound.
                    _writeLine(IsKeywordTalkOutcome(encounteredMonster.Definition.TalkOutcome)
                        ? $"The {encounteredMonster.Definition.Name} does not appear receptive to general conversation."
                        : encounteredMonster.Definition.TalkResponse ?? $"The {encounteredMonster.Definition.Name} ignores your attempt to communicate.");
                    ResolveCombatRound(encounter, () => { }, encounteredMonster, null);
                    _writeLine("");
                    break;
                }

                var (result, instanceId, npcName, candidates) =
                    GameEngine.TryTalkTo(_world, _save, _player, command.Noun);

                switch (result)
                {
                    case GameEngine.TalkResult.Success:
                        // The addressed NPC's id is remembered for later Say and Bye commands.
                        // instanceId is assumed non-null on Success, and any greeting is written
                        // with a blank line before it.
                        _lastAddressedNpcInstanceId = instanceId;
                        _writeLine($"You turn to face {FormatNpcReference(npcName!)}.");
                        var greeting = GameEngine.GetNpcGreeting(_world, _save, instanceId!.Value);
                        if (!string.IsNullOrWhiteSpace(greeting))
                        {
                            _writeLine("");
                            _writeLine(greeting!);
                        }
                        _writeLine("");
                        break;

                    case GameEngine.TalkResult.NpcNotFound:
                        // When no NPC matches, the noun is tried against visible features.
                        // TryTalkToVisibleFeature reports with ExamineResult values, and a miss
                        // gives "You don't see them here.".
                        var (featureResult, featureMessage, featureCandidates) =
                            GameEngine.TryTalkToVisibleFeature(_world, _player, command.Noun);
                        if (featureResult == GameEngine.ExamineResult.Success)
                        {
                            _writeLine(featureMessage!);
                        }
                        else if (featureResult == GameEngine.ExamineResult.Ambiguous)
                        {
                            _writeLine($"Which do you mean: {string.Join(" or ", featureCandidates)}?");
                        }
                        else
                        {
                            _writeLine("You don't see them here.");
                        }
                        _writeLine("");
                        break;

                    case GameEngine.TalkResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", candidates)}?");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Say:
            {
                // Say uses the same darkness and missing-noun guards as Talk.
                // TryResolveCreatureSpeech then gets the first chance at the command, and when it
                // returns true no NPC is consulted.
                if (GameEngine.IsLocationDark(_world, _save, _player.CurrentLocationId))
                {
                    _writeLine("It's too dark to see.");
                    _writeLine("");
                    break;
                }

                if (command.Noun == null)
                {
                    _writeLine("Say what?");
                    _writeLine("");
                    break;
                }

                if (TryResolveCreatureSpeech(command))
                    break;

                // command.Noun holds what was said and command.Target the optional listener.
                // _lastAddressedNpcInstanceId is passed as well, so the engine can fall back to
                // the NPC last spoken to when no listener is named.
                var (result, npcName, reaction, instanceId, candidates) =
                    GameEngine.TrySayToNpc(
                        _world,
                        _save,
                        _player,
                        command.Noun,
                        command.Target,
                        _lastAddressedNpcInstanceId);

                switch (result)
                {
                    case GameEngine.SayResult.Success:
                        // A successful reply updates the remembered listener to the NPC that
                        // answered and passes that id to AwardNpcLoreProgress.
                        _lastAddressedNpcInstanceId = instanceId;
                        _writeLine(reaction!);
                        AwardNpcLoreProgress(instanceId);
                        _writeLine("");
                        break;

                    case GameEngine.SayResult.NoOneAddressed:
                        _writeLine("Say that to whom?");

                        _writeLine("");
                        break;

                    case GameEngine.SayResult.NoOneHere:
                        _writeLine("There's no one here to talk to.");
                        _writeLine("");
                        break;

                    case GameEngine.SayResult.NpcNotFound:
                        _writeLine("You don't see them here.");
                        _writeLine("");
                        break;

                    case GameEngine.SayResult.Ambiguous:
                        _writeLine($"Which do you mean: {string.Join(" or ", candidates)}?");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Bye:
            {
                // The farewell is looked up before TryEndConversation while the remembered id is
                // still set, but it is written only when the conversation ends successfully. With
                // no remembered NPC, farewell stays null and the engine is called with a null id.
                var farewell = _lastAddressedNpcInstanceId is int instanceId
                    ? GameEngine.GetNpcFarewell(_world, _save, instanceId)
                    : null;
                var (result, endedName) = GameEngine.TryEndConversation(_world, _save, _player, _lastAddressedNpcInstanceId);
                switch (result)
                {
                    case GameEngine.EndConversationResult.Success:
                        _lastAddressedNpcInstanceId = null;
                        _writeLine($"You say goodbye to {FormatNpcReference(endedName!)}.");
                        if (!string.IsNullOrWhiteSpace(farewell))
                            _writeLine(farewell!);
                        _writeLine("");
                        break;

                    case GameEngine.EndConversationResult.NoOneAddressed:
                        _writeLine("You aren't talking to anyone.");
                        _writeLine("");
                        break;
                }

                break;
            }

            case CommandType.Profanity:
                _writeLine("You express yourself forcefully. The world remains unmoved.");
                _writeLine("");
                break;

            case CommandType.EasterEgg:
                // The switch compares command.Noun exactly, so only these lowercase forms match.
                // Any other value, including null, gets "Nothing happens.".
                _writeLine(command.Noun switch
                {
                    "xyzzy" => "Nothing happens.",
                    "plugh" => "A distant hollow voice clears its throat, then falls silent.",
                    "plover" => "For one hopeful moment, reality considers rearranging itself.",
                    "hello sailor" => "A gull cries somewhere far away. It may have heard you.",
                    _ => "Nothing happens."
                });
                _writeLine("");
                break;

            default:
                // Any command type with no case here is passed to WriteContextualFailure together
                // with the raw input line, and a blank line follows.
                WriteContextualFailure(rawText);
                _writeLine("");
                break;
        }
    }
}
