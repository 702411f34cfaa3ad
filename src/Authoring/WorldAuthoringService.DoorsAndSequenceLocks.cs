/*
 * Authoring operations for doors and sequence-lock puzzles, each stored as a definition row plus
 * one or more instance rows that point to it through DoorDefinitionId or SequenceLockDefinitionId.
 * Each public method opens its own context from CreateContext and disposes it when it returns.
 * Reads fold instances back onto their definition: door outcomes are gathered across every door
 * sharing a definition, and sequence locks are listed once per definition through their lowest
 * instance Id. Saves write the definition and carry the new values to instances still matching the
 * old ones. Deletes clear references from exits and spawn points, then remove every instance and
 * the definition.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Returns an empty list for an unknown doorId; otherwise it collects combinations from every
    /// door instance sharing the selected door's definition, not only from doorId itself.
    /// </summary>
    public IReadOnlyList<AuthoringBarrierPuzzleOutcome> GetSequenceOutcomesForDoor(int doorId)
    {
        using WorldDbContext world = CreateContext();
        Door? selected = world.Doors.AsNoTracking().SingleOrDefault(door => door.Id == doorId);
        if (selected is null)
        {
            return [];
        }

        HashSet<int> instanceIds = world.Doors.AsNoTracking()
            .Where(door => door.DoorDefinitionId == selected.DoorDefinitionId)
            .Select(door => door.Id)
            .ToHashSet();

        // These lookups are loaded whole so the per-combination projection below can resolve ids
        // in memory.
        Dictionary<int, SequenceLock> sequences = world.SequenceLocks
            .AsNoTracking()
            .ToDictionary(sequence => sequence.Id);

        Dictionary<int, SequenceLockDefinition> definitions = world.SequenceLockDefinitions
            .AsNoTracking()
            .ToDictionary(definition => definition.Id);

        Dictionary<int, string> itemNames = world.ItemDefinitions
            .AsNoTracking()
            .ToDictionary(item => item.Id, item => item.Name);

        // AsEnumerable moves the filter and projection to the client, so the HashSet check and
        // dictionary lookups run in memory, while the stableId and step queries inside still run
        // against the open context.
        return world.SequenceLockCombinations
            .AsNoTracking()
            .AsEnumerable()
            .Where(combination => instanceIds.Contains(combination.DoorId))
            .Select(combination =>
            {
                SequenceLock? sequence = sequences.GetValueOrDefault(combination.SequenceLockId);
                // Reports the lowest instance Id of the combination's definition, the same
                // representative GetSequenceLocks lists; e.g. instances 7 and 12 share a
                // definition, so a combination on 12 reports 7. A dangling SequenceLockId is
                // passed through unchanged.
                int stableId = sequence is null
                    ? combination.SequenceLockId
                    : world.SequenceLocks.AsNoTracking()
                        .Where(candidate => candidate.SequenceLockDefinitionId == sequence.SequenceLockDefinitionId)
                        .Min(candidate => candidate.Id);
                // Prefers the definition name, then the instance name; "Missing puzzle" only when
                // the instance row is gone.
                string sequenceName = sequence is null
                    ? "Missing puzzle"
                    : definitions.GetValueOrDefault(sequence.SequenceLockDefinitionId)?.Name ?? sequence.Name;

                // Steps are sorted by StepOrder in the query, then mapped to item names, with
                // "Missing input" for an item id absent from itemNames.
                List<string> steps = world.SequenceLockCombinationSteps
                    .AsNoTracking()
                    .Where(step => step.SequenceLockCombinationId == combination.Id)
                    .OrderBy(step => step.StepOrder)
                    .AsEnumerable()
                    .Select(step => itemNames.GetValueOrDefault(step.ItemDefinitionId, "Missing input"))
                    .ToList();

                return new AuthoringBarrierPuzzleOutcome(stableId, sequenceName, combination.Id, steps);
            })
            .OrderBy(outcome => outcome.SequenceName)
            .ThenBy(outcome => outcome.CombinationId)
            .ToList();
    }

    /// <summary>
    /// The first SaveChanges assigns definition.Id, which the instance needs as its foreign key, so
    /// the two saves cannot be merged. The returned Id is the instance's, not the definition's.
    /// </summary>
    public int AddDoor()
    {
        using WorldDbContext world = CreateContext();
        DoorDefinition definition = new()
        {
            Name = "New Door",
            DisplayNoun = "door"
        };
        world.DoorDefinitions.Add(definition);
        world.SaveChanges();

        Door instance = new()
        {
            DoorDefinitionId = definition.Id,
            Name = definition.Name,
            DisplayNoun = definition.DisplayNoun
        };
        world.Doors.Add(instance);
        world.SaveChanges();
        return instance.Id;
    }

    /// <summary>
    /// Single throws if the door or its definition does not exist.
    /// </summary>
    public void SaveDoor(AuthoringDoor edited)
    {
        using WorldDbContext world = CreateContext();
        Door door = world.Doors.Single(candidate => candidate.Id == edited.Id);
        DoorDefinition definition = world.DoorDefinitions.Single(candidate => candidate.Id == door.DoorDefinitionId);

        // Siblings are chosen before the definition changes, by matching all five fields against
        // the old definition values. Instances that were edited apart keep their values: with
        // definition "Gate", instance A "Gate" and instance B "Rusty Gate", renaming to "Iron
        // Gate" updates A but leaves B.
        IReadOnlyList<Door> siblings = world.Doors
            .Where(candidate => candidate.DoorDefinitionId == definition.Id)
            .AsEnumerable()
            .Where(candidate => candidate.Name == definition.Name
                && candidate.DisplayNoun == definition.DisplayNoun
                && candidate.StartsLocked == definition.StartsLocked
                && candidate.StartsOpen == definition.StartsOpen
                && candidate.RequiredKeyItemDefinitionId == definition.RequiredKeyItemDefinitionId)
            .ToList();

        // Blank names fall back to "Unnamed Door" and blank nouns to "door"; other values are
        // trimmed.
        definition.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Door" : edited.Name.Trim();
        definition.DisplayNoun = string.IsNullOrWhiteSpace(edited.DisplayNoun) ? "door" : edited.DisplayNoun.Trim();
        definition.StartsLocked = edited.StartsLocked;
        definition.StartsOpen = edited.StartsOpen;
        definition.RequiredKeyItemDefinitionId = edited.RequiredKeyItemDefinitionId;

        foreach (Door sibling in siblings)
        {
            sibling.Name = definition.Name;
            sibling.DisplayNoun = definition.DisplayNoun;
            sibling.StartsLocked = definition.StartsLocked;
            sibling.StartsOpen = definition.StartsOpen;
            sibling.RequiredKeyItemDefinitionId = definition.RequiredKeyItemDefinitionId;
        }

        // The edited instance always takes the edited values, even when it was not among the
        // matching siblings.
        door.Name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Door" : edited.Name.Trim();
        door.DisplayNoun = string.IsNullOrWhiteSpace(edited.DisplayNoun) ? "door" : edited.DisplayNoun.Trim();
        door.StartsLocked = edited.StartsLocked;
        door.StartsOpen = edited.StartsOpen;
        door.RequiredKeyItemDefinitionId = edited.RequiredKeyItemDefinitionId;

        world.SaveChanges();
    }

    /// <summary>
    /// Deletes the whole definition family, not just the given instance; an unknown doorId changes
    /// nothing.
    /// </summary>
    public void DeleteDoor(int doorId)
    {
        using WorldDbContext world = CreateContext();
        Door? door = world.Doors.SingleOrDefault(candidate => candidate.Id == doorId);
        if (door is null)
        {
            return;
        }

        List<int> instanceIds = world.Doors
            .Where(candidate => candidate.DoorDefinitionId == door.DoorDefinitionId)
            .Select(candidate => candidate.Id)
            .ToList();

        // References from exits and spawn points to any instance of the family are nulled in the
        // same SaveChanges that removes the doors.
        foreach (Exit exit in world.Exits.Where(exit => exit.DoorId != null && instanceIds.Contains(exit.DoorId.Value)))
        {
            exit.DoorId = null;
        }

        foreach (SpawnPoint spawn in world.SpawnPoints.Where(spawn => spawn.TriggersDoorId != null
            && instanceIds.Contains(spawn.TriggersDoorId.Value)))
        {
            spawn.TriggersDoorId = null;
        }

        world.Doors.RemoveRange(world.Doors.Where(candidate => instanceIds.Contains(candidate.Id)));

        DoorDefinition? definition = world.DoorDefinitions.SingleOrDefault(candidate => candidate.Id == door.DoorDefinitionId);
        if (definition is not null)
        {
            world.DoorDefinitions.Remove(definition);
        }

        world.SaveChanges();
    }

    // Author each exit's door independently. The first assignment of a door
    // claims its physical instance; assigning it from another exit claims a
    // fresh instance that copies the selected door's state.
    public void SetExitDoor(int exitId, int? doorId)
    {
        using WorldDbContext world = CreateContext();
        Exit exit = world.Exits.Single(candidate => candidate.Id == exitId);
        exit.DoorId = ResolvePhysicalDoor(world, exit, doorId);
        world.SaveChanges();
    }

    /// <summary>
    /// Null clears the exit's door, and an exit that already holds the selected door keeps it.
    /// Otherwise the selected door is used directly unless another exit holds it, in which case a
    /// new instance copies the selected instance's current fields, not the definition's. Single
    /// throws for an unknown selectedDoorId.
    /// </summary>
    private static int? ResolvePhysicalDoor(WorldDbContext world, Exit exit, int? selectedDoorId)
    {
        if (selectedDoorId is null)
        {
            return null;
        }

        Door selected = world.Doors.Single(door => door.Id == selectedDoorId);
        if (exit.DoorId == selected.Id)
        {
            return selected.Id;
        }

        // The current exit is excluded so an exit never counts as claiming against itself.
        bool alreadyClaimed = world.Exits.Any(candidate => candidate.DoorId == selected.Id
            && candidate.Id != exit.Id);
        if (!alreadyClaimed)
        {
            return selected.Id;
        }

        Door physical = new()
        {
            DoorDefinitionId = selected.DoorDefinitionId,
            Name = selected.Name,
            DisplayNoun = selected.DisplayNoun,
            StartsLocked = selected.StartsLocked,
            StartsOpen = selected.StartsOpen,
            RequiredKeyItemDefinitionId = selected.RequiredKeyItemDefinitionId
        };
        world.Doors.Add(physical);
        // This save runs before the caller's, so the new instance is stored and has an Id before
        // exit.DoorId is set.
        world.SaveChanges();
        return physical.Id;
    }

    /// <summary>
    /// Lists one entry per definition, represented by its lowest-Id instance, sorted by that
    /// instance's name; the description comes from the definition, or is empty when the definition
    /// row is absent.
    /// </summary>
    public IReadOnlyList<AuthoringSequenceLock> GetSequenceLocks()
    {
        using WorldDbContext world = CreateContext();
        Dictionary<int, SequenceLockDefinition> definitions = world.SequenceLockDefinitions
            .AsNoTracking()
            .ToDictionary(definition => definition.Id);

        return world.SequenceLocks.AsNoTracking().AsEnumerable()
            .GroupBy(sequence => sequence.SequenceLockDefinitionId)
            .Select(group => group.OrderBy(sequence => sequence.Id).First())
            .OrderBy(sequence => sequence.Name)
            .Select(sequence =>
            {
                SequenceLockDefinition? definition = definitions.GetValueOrDefault(sequence.SequenceLockDefinitionId);
                return new AuthoringSequenceLock(
                    sequence.Id,
                    sequence.Name,
                    definition?.Description ?? string.Empty);
            })
            .ToList();
    }

    /// <summary>
    /// Same two-save order as AddDoor: the definition Id must exist before the instance can point
    /// to it.
    /// </summary>
    public int AddSequenceLock()
    {
        using WorldDbContext world = CreateContext();
        SequenceLockDefinition definition = new() { Name = "New Sequence Puzzle" };
        world.SequenceLockDefinitions.Add(definition);
        world.SaveChanges();
        SequenceLock instance = new()
        {
            SequenceLockDefinitionId = definition.Id,
            Name = definition.Name
        };
        world.SequenceLocks.Add(instance);
        world.SaveChanges();
        return instance.Id;
    }

    public void SaveSequenceLock(AuthoringSequenceLock edited)
    {
        using WorldDbContext world = CreateContext();
        SequenceLock sequence = world.SequenceLocks.Single(candidate => candidate.Id == edited.Id);
        SequenceLockDefinition definition = world.SequenceLockDefinitions.Single(candidate =>
            candidate.Id == sequence.SequenceLockDefinitionId);

        // A blank name falls back to "Unnamed Sequence Puzzle"; other names are trimmed.
        string name = string.IsNullOrWhiteSpace(edited.Name) ? "Unnamed Sequence Puzzle" : edited.Name.Trim();
        // The foreach runs this query before definition.Name is reassigned, so it picks instances
        // still carrying the old definition name; renamed instances, including possibly the edited
        // one, keep their names.
        foreach (SequenceLock sibling in world.SequenceLocks.Where(candidate =>
            candidate.SequenceLockDefinitionId == definition.Id && candidate.Name == definition.Name))
        {
            sibling.Name = name;
        }

        definition.Name = name;
        // Description is trimmed with no blank fallback, unlike the name.
        definition.Description = edited.Description.Trim();
        world.SaveChanges();
    }

    /// <summary>
    /// Removes the whole definition family; an unknown sequenceLockId changes nothing.
    /// </summary>
    public void DeleteSequenceLock(int sequenceLockId)
    {
        using WorldDbContext world = CreateContext();
        SequenceLock? selected = world.SequenceLocks.SingleOrDefault(candidate => candidate.Id == sequenceLockId);
        if (selected is null)
        {
            return;
        }

        List<int> sequenceIds = world.SequenceLocks
            .Where(candidate => candidate.SequenceLockDefinitionId == selected.SequenceLockDefinitionId)
            .Select(candidate => candidate.Id)
            .ToList();

        foreach (SpawnPoint spawn in world.SpawnPoints.Where(spawn =>
            spawn.SequenceLockId != null && sequenceIds.Contains(spawn.SequenceLockId.Value)))
        {
            // IsSequenceReset is cleared together with the reference, so a spawn point no longer
            // keeps the flag once it points to no sequence.
            spawn.SequenceLockId = null;
            spawn.IsSequenceReset = false;
        }

        List<SequenceLockCombination> combinations = world.SequenceLockCombinations
            .Where(combination => sequenceIds.Contains(combination.SequenceLockId))
            .ToList();
        List<int> combinationIds = combinations.Select(combination => combination.Id).ToList();

        // Steps, combinations, instances and the definition are all queued for removal and
        // committed in one SaveChanges.
        world.SequenceLockCombinationSteps.RemoveRange(
            world.SequenceLockCombinationSteps.Where(step => combinationIds.Contains(step.SequenceLockCombinationId)));
        world.SequenceLockCombinations.RemoveRange(combinations);
        world.SequenceLocks.RemoveRange(world.SequenceLocks.Where(candidate => sequenceIds.Contains(candidate.Id)));

        SequenceLockDefinition? definition = world.SequenceLockDefinitions
            .SingleOrDefault(candidate => candidate.Id == selected.SequenceLockDefinitionId);
        if (definition is not null)
        {
            world.SequenceLockDefinitions.Remove(definition);
        }

        world.SaveChanges();
    }
}
