using Microsoft.EntityFrameworkCore;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession
{
    /// <summary>
    /// An ordinary move while creatures block the way. The attempt is the player's action for the
    /// round, but the player stays where they are; only flee breaks away.
    /// </summary>
    private void ResolveMove(ParsedCommand command)
    {
        var way = string.IsNullOrWhiteSpace(command.Direction) ? "away" : command.Direction;
        _writeLine($"You cannot simply walk {way} while creatures block your way. Flee to break away.");
    }

    /// <summary>
    /// Uses a carried consumable. The caller writes the trailing blank line; a use that took
    /// effect raises the UseObject story trigger.
    /// </summary>
    private void TryUseObject(ParsedCommand command)
    {
        var verb = command.Verb ?? "use";
        var (result, itemName, message, options) =
            GameEngine.TryUseConsumable(_world, _save, _player, command.Noun!, command.Target, verb);
        switch (result)
        {
            case GameEngine.ConsumableResult.Success:
                _hasUnsavedChanges = true;
                _writeLine(message!);
                RunObjectStoryEvent("UseObject", itemName!);
                break;
            case GameEngine.ConsumableResult.NotFound:
                _writeLine("You aren't carrying that.");
                break;
            case GameEngine.ConsumableResult.NotConsumable:
                _writeLine($"You can't {verb} the {itemName}.");
                break;
            case GameEngine.ConsumableResult.NoNeed:
                _writeLine($"You are already at full health, so you keep the {itemName}.");
                break;
            case GameEngine.ConsumableResult.Empty:
                _writeLine($"The {itemName} is used up.");
                break;
            case GameEngine.ConsumableResult.TargetRequired:
                _writeLine($"What do you want to {verb} the {itemName} into?");
                break;
            case GameEngine.ConsumableResult.InvalidTarget:
            case GameEngine.ConsumableResult.TargetNotFound:
                _writeLine(message!);
                break;
            case GameEngine.ConsumableResult.TargetAmbiguous:
            case GameEngine.ConsumableResult.Ambiguous:
                _writeLine($"Which do you mean: {string.Join(" or ", options!)}?");
                break;
        }
    }

    private void WriteDiscoveryMessages(IReadOnlyList<string>? messages)
    {
        if (messages is not null)
            foreach (var line in messages) _writeLine(line);
    }

    /// <summary>
    /// A door that is still locked on an exit into or out of the player's location: the doors a
    /// press here can solve.
    /// </summary>
    private bool IsLockedDoorAtCurrentLocation(Door door) =>
        GameEngine.IsDoorLocked(_world, _save, door.Id, door.StartsLocked)
        && _world.Exits.AsNoTracking().Any(exit => exit.DoorId == door.Id
            && (exit.FromLocationId == _player.CurrentLocationId || exit.ToLocationId == _player.CurrentLocationId));
}
