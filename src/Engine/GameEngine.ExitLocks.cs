/*
 * Resolves a player's word to a door on an exit from the current location, then unlocks or locks
 * that door if a key item is held, saving the result in the save context. Both methods match exits
 * in the same way, by direction, by route name or alias, or by the noun of a door already
 * discovered. A direction that names an exit wins over the other matches. Several distinct doors
 * give an Ambiguous result with their display nouns. A door's lock state is read from its
 * DoorState row, or from the door's StartsLocked value when it has no row.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine
{
    public static partial class GameEngine
    {
        public static (UnlockExitResult result, string displayNoun, IReadOnlyList<string>? ambiguousNames)
            TryUnlockExit(WorldDbContext world, SaveDbContext save, PlayerState player, string target)
        {
            // Location filtering runs in the database; AsEnumerable moves the rest into memory,
            // where ExitSynonyms and MatchesExitDoor can be called on each exit.
            var exits = world.Exits
                .Where(exit => exit.FromLocationId == player.CurrentLocationId)
                .AsEnumerable()
                .Where(exit => string.Equals(exit.Direction, target, StringComparison.OrdinalIgnoreCase)
                             || ExitSynonyms(exit).Any(s => string.Equals(s, target, StringComparison.OrdinalIgnoreCase))
                             || MatchesExitDoor(world, save, exit, target))
                .ToList();

            // SingleOrDefault throws if two exits here share the target as their direction, so
            // directions are taken to be unique per location.
            var namedExit = exits.SingleOrDefault(e => string.Equals(e.Direction, target, StringComparison.OrdinalIgnoreCase));
            // Asking for a direction whose exit has no door gives NotADoor, even if a door noun
            // also matched some other exit.
            if (namedExit != null && !namedExit.DoorId.HasValue)
                return (UnlockExitResult.NotADoor, "door", null);

            // Without a direction match, only exits with a door count, so a route name that
            // matches a doorless exit ends as NoExitThatWay.
            var matchingExits = namedExit != null ? new List<Exit> { namedExit } : exits.Where(e => e.DoorId.HasValue).ToList();

            if (matchingExits.Count == 0)
                return (UnlockExitResult.NoExitThatWay, "door", null);

            // Distinct merges exits that share one door, so two exits through door 7 give [7] and
            // are not ambiguous.
            var doorIds = matchingExits.Select(e => e.DoorId!.Value).Distinct().ToList();
            if (doorIds.Count > 1)
            {
                // Names are deduplicated ignoring case, so two different doors both called "door"
                // still return Ambiguous with the single name ["door"].
                var names = doorIds.Select(id => (world.Doors.Single(d => d.Id == id).DisplayNoun ?? "door")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return (UnlockExitResult.Ambiguous, "door", names);
            }

            var door = world.Doors.Single(d => d.Id == doorIds[0]);
            var displayNoun = door.DisplayNoun ?? "door";

            var state = save.DoorStates.SingleOrDefault(d => d.DoorId == door.Id);
            // A missing DoorState row falls back to the door's StartsLocked value.
            if (!(state?.IsLocked ?? door.StartsLocked))
                return (UnlockExitResult.AlreadyUnlocked, displayNoun, null);

            // Only doors with a key item can be unlocked here.
            if (door.RequiredKeyItemDefinitionId == null)
                return (UnlockExitResult.NoKeyDefined, displayNoun, null);

            // Any inventory instance of the key's item definition is enough, and the key stays in
            // the inventory.
            var hasKey = save.ItemInstances.Any(i => i.IsInInventory && i.ItemDefinitionId == door.RequiredKeyItemDefinitionId);
            if (!hasKey)
                return (UnlockExitResult.MissingKey, displayNoun, null);

            // A door with no saved state gets its row created here, so SaveChanges may insert it.
            if (state == null)
            {
                state = new DoorState { DoorId = door.Id };
                save.DoorStates.Add(state);
            }
            state.IsLocked = false;
            // SaveChanges also writes anything else that is pending in the save context.
            save.SaveChanges();
            return (UnlockExitResult.Success, displayNoun, null);
        }

        public static (LockExitResult result, string displayNoun, IReadOnlyList<string>? ambiguousNames)
            TryLockExit(WorldDbContext world, SaveDbContext save, PlayerState player, string target)
        {
            // The target is resolved the same way as in TryUnlockExit, and the results mean the
            // same.
            var exits = world.Exits
                .Where(exit => exit.FromLocationId == player.CurrentLocationId)
                .AsEnumerable()
                .Where(e => ExitSynonyms(e).Any(s => string.Equals(s, target, StringComparison.OrdinalIgnoreCase)) || string.Equals(e.Direction, target, StringComparison.OrdinalIgnoreCase)
                    || MatchesExitDoor(world, save, e, target))
                .ToList();

            var namedExit = exits.SingleOrDefault(e => string.Equals(e.Direction, target, StringComparison.OrdinalIgnoreCase));
            if (namedExit != null && !namedExit.DoorId.HasValue)
                return (LockExitResult.NotADoor, "door", null);

            var matchingExits = namedExit != null ? new List<Exit> { namedExit } : exits.Where(e => e.DoorId.HasValue).ToList();

            if (matchingExits.Count == 0)
                return (LockExitResult.NoExitThatWay, "door", null);

            var doorIds = matchingExits.Select(e => e.DoorId!.Value).Distinct().ToList();
            if (doorIds.Count > 1)
            {
                var names = doorIds.Select(id => (world.Doors.Single(d => d.Id == id).DisplayNoun ?? "door")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return (LockExitResult.Ambiguous, "door", names);
            }

            var door = world.Doors.Single(d => d.Id == doorIds[0]);
            var displayNoun = door.DisplayNoun ?? "door";

            // A missing row is created with the door's StartsLocked value and added to the context,
            // but it is saved only if locking succeeds; early returns leave it pending in the context.
            var state = save.DoorStates.SingleOrDefault(d => d.DoorId == door.Id);
            if (state == null)
            {
                state = new DoorState { DoorId = door.Id, IsLocked = door.StartsLocked };
                save.DoorStates.Add(state);
            }

            // A freshly created row copies StartsLocked, so a door that starts locked and has no
            // row reports AlreadyLocked.
            if (state.IsLocked)
                return (LockExitResult.AlreadyLocked, displayNoun, null);

            // As with unlocking, only a door with a key item can be locked.
            if (door.RequiredKeyItemDefinitionId == null)
                return (LockExitResult.NoKeyDefined, displayNoun, null);

            var hasKey = save.ItemInstances.Any(i => i.IsInInventory && i.ItemDefinitionId == door.RequiredKeyItemDefinitionId);
            if (!hasKey)
                return (LockExitResult.MissingKey, displayNoun, null);

            // Changing the tracked row is enough, and SaveChanges writes it, or inserts it when
            // the row was created above.
            state.IsLocked = true;
            save.SaveChanges();
            return (LockExitResult.Success, displayNoun, null);
        }

        // A named route answers to its route name and its aliases.
        private static IEnumerable<string> ExitSynonyms(Exit exit) =>
            SplitAliases(exit.RouteAliases).Prepend(exit.RouteName);

        // A door answers to its noun or name ("unlock door", "lock the bronze door"), as it does
        // for open, close and knock.
        private static bool MatchesExitDoor(WorldDbContext world, SaveDbContext save, Exit exit, string target) =>
            exit.DoorId is int doorId && IsExitDiscovered(save, exit)
            && MatchesDoorTarget(world.Doors.Single(door => door.Id == doorId), target);
    }
}
