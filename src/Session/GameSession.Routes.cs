/*
 * Works out which exit of the player's current location a movement command refers to, describes a
 * single visible exit on request, and prints the current location. ResolveMovementDirection loads
 * the discovered exits from the current room, then handles "back", then "leave", then a typed
 * route name. On failure it writes a message and a blank line through _writeLine and returns null,
 * so a null result means the player has already been told why. All matching runs on normalized
 * text (lowercased, articles dropped) against directions, route names, aliases, destination names
 * and door nouns. TryDescribeVisibleExit reuses the same matchers, and DescribeRouteChoice with
 * FormatChoiceList builds the "which do you mean" prompts.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    /// <summary>
    /// A Direction already on the command is returned as is, without checking that such an exit
    /// exists; otherwise the result is an exit's Direction or null after a message.
    /// </summary>
    private string? ResolveMovementDirection(ParsedCommand command)
    {
        if (!string.IsNullOrWhiteSpace(command.Direction))
        {
            return command.Direction;
        }

        // The location filter runs in the database, but IsExitDiscovered is ordinary C# and runs
        // in memory after AsEnumerable. Undiscovered exits are never candidates, so they never
        // appear in prompts either.
        var exits = _world.Exits
            .AsNoTracking()
            .Where(exit => exit.FromLocationId == _player.CurrentLocationId)
            .AsEnumerable()
            .Where(exit => GameEngine.IsExitDiscovered(_save, exit))
            .ToList();

        // "back" succeeds only when exactly one discovered exit leads to the previous location;
        // zero such exits and two such exits (for example two doors into the same room) give the
        // same message.
        if (command.Verb == "back")
        {
            if (_previousLocationId is null)
            {
                _writeLine("You have not travelled anywhere yet, so there is nowhere to go back to.");
                _writeLine("");
                return null;
            }

            var returnExits = exits.Where(exit => exit.ToLocationId == _previousLocationId).ToList();
            if (returnExits.Count == 1)
            {
                return returnExits[0].Direction;
            }

            _writeLine("You cannot find the way back from here.");
            _writeLine("");
            return null;
        }

        if (command.Verb == "leave")
        {
            bool IsLeaveExit(Exit exit)
            {
                // An exit counts as a way out when its direction, any word of its route name, or
                // any word of any alias passes IsLeaveLocationIntent.
                if (IsLeaveLocationIntent(NormalizeRouteName(exit.Direction)))
                {
                    return true;
                }

                var routeWords = NormalizeRouteName(exit.RouteName).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (routeWords.Any(IsLeaveLocationIntent))
                {
                    return true;
                }

                // Each alias is split into words after the alias list itself is split, so an alias
                // such as "way out" tests both "way" and "out".
                var aliasWords = SplitRouteAliases(exit.RouteAliases)
                    .SelectMany(alias => NormalizeRouteName(alias).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return aliasWords.Any(IsLeaveLocationIntent);
            }

            // The order is: one leave-like exit wins; if no exit looks like a way out but the room
            // has exactly one exit, that exit is taken; otherwise the player is asked.
            var leaveExits = exits.Where(IsLeaveExit).ToList();
            if (leaveExits.Count == 1)
            {
                return leaveExits[0].Direction;
            }

            if (leaveExits.Count == 0 && exits.Count == 1)
            {
                return exits[0].Direction;
            }

            // With several leave-like exits only those are offered; with none and two or more
            // exits, every exit is offered; with no exits at all the list is empty and the "no
            // visible way out" line is written.
            var leaveChoices = (leaveExits.Count > 1 ? leaveExits : exits)
                .Select(DescribeRouteChoice)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _writeLine(leaveChoices.Count == 0
                ? "There is no visible way out from here."
                : "Which way do you want to leave: " + FormatChoiceList(leaveChoices) + "?");
            _writeLine("");
            return null;
        }

        // For example "The Old Bridge" becomes "old bridge"; a noun made only of articles, such as
        // "the", normalizes to an empty string and gets the "which way" question.
        var target = NormalizeRouteName(command.Noun);
        if (target.Length == 0)
        {
            _writeLine("Which way do you want to go?");
            _writeLine("");
            return null;
        }

        var directionalWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["north"] = "north",
            ["northern"] = "north",
            ["south"] = "south",
            ["southern"] = "south",
            ["east"] = "east",
            ["eastern"] = "east",
            ["west"] = "west",
            ["western"] = "west",
            ["up"] = "up",
            ["upper"] = "up",
            ["down"] = "down",
            ["lower"] = "down",
            ["inside"] = "inside",
            ["outside"] = "outside",
        };

        var targetWords = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first word that maps wins: "northern trail" implies "north", and "lower east stair"
        // implies "down", not "east".
        var impliedDirection = targetWords
            .Select(word => directionalWords.TryGetValue(word, out var direction) ? direction : null)
            .FirstOrDefault(direction => direction is not null);

        // A bare direction is an exact path command, not a fuzzy route name.
        // This lets visible alternatives such as Northern crossroads and
        // Northern trail coexist without an ambiguity always being reported.
        if (impliedDirection is not null && exits.Any(exit =>
            !exit.IsNamedRoute && exit.Direction.Equals(impliedDirection, StringComparison.OrdinalIgnoreCase)))
        {
            return impliedDirection;
        }

        // exactNamedRoutes collects exits matched by direction, route name, alias or destination;
        // fuzzyDoorways collects exits matched through their door's display noun or the portal
        // rule. One exit can land in both lists.
        var exactNamedRoutes = new List<Exit>();
        var fuzzyDoorways = new List<Exit>();

        foreach (var exit in exits)
        {
            // This runs one query per exit. A missing location gives null, which every matcher
            // treats as no match because it normalizes to an empty string.
            var destinationName = _world.Locations
                .AsNoTracking()
                .Where(location => location.Id == exit.ToLocationId)
                .Select(location => location.Name)
                .SingleOrDefault();

            // Direction is checked only for unnamed exits, so typing a named route's direction
            // cannot select it here. Example: target "bridge" matches destination "Old Bridge" by
            // trailing word, and "stone bridge" matches it by head noun.
            if ((!exit.IsNamedRoute && RouteNameMatches(exit.Direction, target)) ||
                NamedRouteIdentityMatches(exit.RouteName, target) ||
                SplitRouteAliases(exit.RouteAliases).Any(alias => NamedRouteIdentityMatches(alias, target)) ||
                RouteNameMatches(destinationName, target) ||
                DestinationHeadNounMatches(destinationName, target))
            {
                exactNamedRoutes.Add(exit);
            }

            if (exit.DoorId is int doorId)
            {
                // A missing door row gives null, and RouteNameMatches on a null noun returns
                // false, so the exit is simply not added.
                var sourceDoor = _world.Doors.AsNoTracking().SingleOrDefault(candidate => candidate.Id == doorId);
                if (RouteNameMatches(sourceDoor?.DisplayNoun, target))
                {
                    fuzzyDoorways.Add(exit);
                }
            }

            // A named portal is the player's handle for the whole exchange mechanism.
            // Keep that handle even when partial opening reveals the exit toward another family.
            if (target.Equals("portal", StringComparison.OrdinalIgnoreCase) &&
                !fuzzyDoorways.Contains(exit) &&
                RouteIdentityContainsWord(exit, "portal"))
            {
                fuzzyDoorways.Add(exit);
            }
        }

        // Door-noun matches on named routes decide the result only when nothing matched exactly. A
        // route is chosen automatically only when exactly one named doorway matched and it is
        // available; otherwise only the available ones are listed.
        if (exactNamedRoutes.Count == 0 &&
            fuzzyDoorways.Any(exit => exit.IsNamedRoute))
        {
            var namedDoorways = fuzzyDoorways.Where(exit => exit.IsNamedRoute).ToList();
            var openableDoorways = namedDoorways.Where(exit => GameEngine.IsExitAvailable(_world, _save, exit)).ToList();

            if (namedDoorways.Count == 1 && openableDoorways.Count == 1)
            {
                return openableDoorways[0].Direction;
            }

            var choices = openableDoorways
                .Select(DescribeRouteChoice)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _writeLine(choices.Count == 0
                ? "No portal is currently open."
                : "Which portal do you mean: " + FormatChoiceList(choices) + "?");
            _writeLine("");
            return null;
        }

        // Exact matches take precedence over door-noun matches; door matches, named or not, are
        // used only when the exact list is empty.
        var exactMatches = exactNamedRoutes.Count > 0 ? exactNamedRoutes : fuzzyDoorways;
        if (exactMatches.Count == 1)
        {
            return exactMatches[0].Direction;
        }

        // Generic route nouns let "take the trail" work in a room with one exit, or prompt among
        // all exits when there are several.
        var routeWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "path", "trail", "track", "way", "route",
        };

        if (exactMatches.Count == 0 &&
            targetWords.Any(routeWords.Contains) &&
            exits.Count == 1)
        {
            return exits[0].Direction;
        }

        // && binds tighter than ||, so the prompt appears for several exact matches, or for no
        // match plus a route word plus two or more exits; the choices come from exactMatches when
        // there are several, else from every exit.
        if (exactMatches.Count > 1 ||
            exactMatches.Count == 0 && targetWords.Any(routeWords.Contains) && exits.Count > 1)
        {
            var choices = (exactMatches.Count > 1 ? exactMatches : exits)
                .Select(DescribeRouteChoice)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _writeLine("Which route do you mean: " + FormatChoiceList(choices) + "?");
        }
        else
        {
            // The message echoes the raw command.Noun, not the normalized target.
            _writeLine("You cannot find a route matching ‘" + command.Noun + "’ from here.");
        }

        _writeLine("");
        return null;
    }

    /// <summary>
    /// The value is split only on spaces, so punctuation stays attached ("bridge." is not "bridge")
    /// and tabs are not separators; null and blank input give an empty string.
    /// </summary>
    private static string NormalizeRouteName(string? value)
    {
        return string.Join(' ', (value ?? string.Empty)
            .ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word is not "the" and not "a" and not "an"));
    }

    /// <summary>
    /// Whole trailing words match in both directions: candidate "old stone bridge" matches targets
    /// "stone bridge" and "bridge", and target "cross old bridge" matches candidate "old bridge".
    /// "ridge" fails because the leading space is required.
    /// </summary>
    private static bool RouteNameMatches(string? candidate, string target)
    {
        var normalized = NormalizeRouteName(candidate);
        return normalized.Length > 0 && (
            normalized.Equals(target, StringComparison.OrdinalIgnoreCase) ||
            normalized.EndsWith(" " + target, StringComparison.OrdinalIgnoreCase) ||
            target.EndsWith(" " + normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the target may carry extra leading words, so "bridge" does not select a route named
    /// "old bridge"; a partial name can still resolve through the destination or door checks.
    /// </summary>
    private static bool NamedRouteIdentityMatches(string? candidate, string target)
    {
        var normalized = NormalizeRouteName(candidate);
        return normalized.Length > 0 && (
            normalized.Equals(target, StringComparison.OrdinalIgnoreCase) ||
            target.EndsWith(" " + normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the last words are compared: "wooden gate" matches destination "Iron Gate".
    /// </summary>
    private static bool DestinationHeadNounMatches(string? destinationName, string target)
    {
        var normalized = NormalizeRouteName(destinationName);
        var destinationWords = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var targetWords = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return destinationWords.Length > 0 &&
            targetWords.Length > 0 &&
            destinationWords[^1].Equals(targetWords[^1], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false when no visible exit matches, leaving the noun to other handling; true means a
    /// prompt or a description was written. Unlike movement, the direction test here also covers
    /// named routes, door nouns are ignored, and no blank line follows.
    /// </summary>
    private bool TryDescribeVisibleExit(string noun)
    {
        var target = NormalizeRouteName(noun);
        var matches = _world.Exits
            .AsNoTracking()
            .Where(exit => exit.FromLocationId == _player.CurrentLocationId)
            .AsEnumerable()
            .Where(exit => GameEngine.IsExitDiscovered(_save, exit))
            .Where(exit => RouteNameMatches(exit.Direction, target) ||
                NamedRouteIdentityMatches(exit.RouteName, target) ||
                SplitRouteAliases(exit.RouteAliases).Any(alias => NamedRouteIdentityMatches(alias, target)) ||
                RouteNameMatches(_world.Locations.AsNoTracking().Where(location => location.Id == exit.ToLocationId).Select(location => location.Name).SingleOrDefault(), target) ||
                DestinationHeadNounMatches(_world.Locations.AsNoTracking().Where(location => location.Id == exit.ToLocationId).Select(location => location.Name).SingleOrDefault(), target))
            .ToList();

        if (matches.Count == 0)
        {
            return false;
        }

        if (matches.Count > 1)
        {
            var choices = matches
                .Select(DescribeRouteChoice)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _writeLine("Which route do you mean: " + FormatChoiceList(choices) + "?");
            return true;
        }

        var exit = matches[0];
        var destination = _world.Locations
            .AsNoTracking()
            .Where(location => location.Id == exit.ToLocationId)
            .Select(location => location.Name)
            .SingleOrDefault() ?? "somewhere beyond";

        // An exit without a door shows its OpenDescription, or a generic line naming the
        // destination ("somewhere beyond" when the location row is missing).
        if (exit.DoorId is not int matchedDoorId)
        {
            _writeLine(string.IsNullOrWhiteSpace(exit.OpenDescription)
                ? "The way leads toward " + destination + "."
                : exit.OpenDescription);
            return true;
        }

        // Single requires the door row to exist and throws if it does not.
        var door = _world.Doors.AsNoTracking().Single(candidate => candidate.Id == matchedDoorId);
        var doorName = string.IsNullOrWhiteSpace(door.DisplayNoun) ? "door" : door.DisplayNoun;
        var locked = GameEngine.IsDoorLocked(_world, _save, door.Id, door.StartsLocked);
        var open = GameEngine.IsDoorOpen(_save, door.Id, door.StartsOpen);
        // A closed door shows ClosedDescription. With a description, "is locked" is added only
        // when the door is both closed and locked; without one, locked takes precedence over
        // closed and over open.
        var description = open ? exit.OpenDescription : exit.ClosedDescription;

        if (!string.IsNullOrWhiteSpace(description))
        {
            _writeLine(description);
            if (!open && locked)
            {
                _writeLine("The " + doorName + " is locked.");
            }
        }
        else if (locked)
        {
            _writeLine("The " + doorName + " is closed and locked.");
        }
        else if (!open)
        {
            _writeLine("The " + doorName + " is closed, but it is not locked.");
        }
        else
        {
            _writeLine($"The open {doorName} leads toward {destination}.");
        }

        return true;
    }

    /// <summary>
    /// For example "old gate; Gate,\r\n" becomes "old gate" and "Gate"; entries are trimmed and
    /// empty pieces dropped.
    /// </summary>
    private static IEnumerable<string> SplitRouteAliases(string? aliases)
    {
        return (aliases ?? string.Empty)
            .Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Matching is by whole word across the route name and every alias: "Portal of Ash" contains
    /// "portal", but "Portals" does not.
    /// </summary>
    private static bool RouteIdentityContainsWord(Exit exit, string word)
    {
        return new[] { exit.RouteName }.Concat(SplitRouteAliases(exit.RouteAliases))
            .SelectMany(identity => NormalizeRouteName(identity).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Any(candidate => candidate.Equals(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A named route shows only its name; an unnamed exit with a route name adds its direction;
    /// otherwise the destination (or the direction when the location is missing) is used, prefixed
    /// by any door noun, as in "gate to Courtyard (north)".
    /// </summary>
    private string DescribeRouteChoice(Exit exit)
    {
        if (!string.IsNullOrWhiteSpace(exit.RouteName))
        {
            return exit.IsNamedRoute ? exit.RouteName : exit.RouteName + " (" + exit.Direction + ")";
        }

        var destination = _world.Locations
            .AsNoTracking()
            .Where(location => location.Id == exit.ToLocationId)
            .Select(location => location.Name)
            .SingleOrDefault() ?? exit.Direction;
        var doorName = exit.DoorId is int doorId
            ? _world.Doors.AsNoTracking().Where(door => door.Id == doorId).Select(door => door.DisplayNoun).SingleOrDefault()
            : null;

        return string.IsNullOrWhiteSpace(doorName)
            ? destination + " (" + exit.Direction + ")"
            : $"{doorName} to {destination} ({exit.Direction})";
    }

    /// <summary>
    /// Takes the first exit from the current room whose direction equals the given one, and falls
    /// back to fallbackNoun when no exit is found or it has no route name.
    /// </summary>
    private string ResolveRouteDisplayName(string direction, string fallbackNoun)
    {
        var exit = _world.Exits
            .AsNoTracking()
            .FirstOrDefault(candidate =>
                candidate.FromLocationId == _player.CurrentLocationId &&
                candidate.Direction == direction);

        return string.IsNullOrWhiteSpace(exit?.RouteName) ? fallbackNoun : exit.RouteName;
    }

    /// <summary>
    /// Three choices "a", "b", "c" give "a, b or c"; two give "a or b"; an empty list gives
    /// "another direction".
    /// </summary>
    private static string FormatChoiceList(IReadOnlyList<string> choices)
    {
        return choices.Count switch
        {
            0 => "another direction",
            1 => choices[0],
            2 => choices[0] + " or " + choices[1],
            _ => string.Join(", ", choices.Take(choices.Count - 1)) +
                " or " + choices[^1],
        };
    }

    private void PrintLocation()
    {
        var location = GameEngine.GetCurrentLocation(_world, _player);

        // Darkness hides the name, description and exits, and clears the image by passing null to
        // LocationImageChanged.
        if (GameEngine.IsLocationDark(_world, _save, location.Id))
        {
            _writeLine("It is pitch black. You can't see anything.");
            _writeLine("");
            LocationImageChanged?.Invoke(null);
            return;
        }

        _writeLine(location.Name);
        _writeLine(BuildCurrentLocationDescription(location));
        _writeLine("");
        _writeLine(GameEngine.DescribeExits(_world, _save, _player));
        _writeLine("");

        // The image event fires after the text has been written; nothing is raised when no handler
        // is attached.
        LocationImageChanged?.Invoke(ResolveImagePath(location));
    }
}
