/*
 * Reads and edits sequence-lock puzzles for world authoring. Each public method opens its own
 * context through CreateContext, so no tracked entities or other state carry over between calls.
 * Read methods first load id-to-name dictionaries for doors, items and locations, then project
 * rows into authoring records, using placeholder text where an id has no matching row. A
 * combination belongs to one sequence lock and owns steps, each naming an item; steps are listed
 * by StepOrder, which AddSequenceStep appends to and DeleteSequenceStep renumbers from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bratano.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Lists one lock's combinations by Id, each with its target door name, success message and
    /// steps sorted by StepOrder.
    /// </summary>
    public IReadOnlyList<AuthoringSequenceCombination> GetSequenceCombinations(int sequenceLockId)
    {
        using WorldDbContext world = CreateContext();
        Dictionary<int, string> doorNames = world.Doors.AsNoTracking().ToDictionary(door => door.Id, door => door.Name);
        Dictionary<int, string> itemNames = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);

        // AsEnumerable moves the rest of the pipeline into memory so the dictionary lookups can
        // run, and each combination then issues its own steps query.
        return world.SequenceLockCombinations
            .AsNoTracking()
            .Where(combination => combination.SequenceLockId == sequenceLockId)
            .OrderBy(combination => combination.Id)
            .AsEnumerable()
            .Select(combination => new AuthoringSequenceCombination(
                combination.Id,
                combination.SequenceLockId,
                combination.DoorId,
                doorNames.GetValueOrDefault(combination.DoorId, "Missing door"),
                combination.SuccessMessage,
                world.SequenceLockCombinationSteps
                    .AsNoTracking()
                    .Where(step => step.SequenceLockCombinationId == combination.Id)
                    .OrderBy(step => step.StepOrder)
                    .AsEnumerable()
                    .Select(step => new AuthoringSequenceStep(
                        step.Id,
                        step.ItemDefinitionId,
                        itemNames.GetValueOrDefault(step.ItemDefinitionId, "Missing object"),
                        step.StepOrder))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// Builds one puzzle per sequence lock that has at least one spawn point in the given location,
    /// pairing the controls placed there with every combination of that lock.
    /// </summary>
    public IReadOnlyList<AuthoringLocationPuzzle> GetLocationPuzzles(int locationId)
    {
        using WorldDbContext world = CreateContext();
        Dictionary<int, string> itemNames = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        Dictionary<int, string> doorNames = world.Doors.AsNoTracking().ToDictionary(door => door.Id, door => door.Name);

        // Distinct keeps a lock from producing duplicate puzzles when several spawn points in the
        // location point at it.
        List<int> sequenceIds = world.SpawnPoints.AsNoTracking()
            .Where(spawn => spawn.LocationId == locationId && spawn.SequenceLockId != null)
            .Select(spawn => spawn.SequenceLockId!.Value)
            .Distinct()
            .ToList();

        List<AuthoringLocationPuzzle> puzzles = [];
        foreach (int sequenceId in sequenceIds)
        {
            // Single throws if the lock or its definition row is absent, so a dangling
            // SequenceLockId on a spawn point stops the whole listing.
            Models.SequenceLock sequence = world.SequenceLocks.AsNoTracking().Single(candidate => candidate.Id == sequenceId);
            Models.SequenceLockDefinition definition = world.SequenceLockDefinitions.AsNoTracking().Single(candidate => candidate.Id == sequence.SequenceLockDefinitionId);
            // The display number is the lowest lock Id that shares this definition, so all
            // instances of one definition show the same number; for example, locks 4 and 9 on the
            // same definition both display 4.
            int displayNumber = world.SequenceLocks.AsNoTracking()
                .Where(candidate => candidate.SequenceLockDefinitionId == sequence.SequenceLockDefinitionId)
                .Min(candidate => candidate.Id);

            // Only spawn points in this location are included, even when the lock also has
            // controls elsewhere.
            List<AuthoringPuzzleControl> controls = world.SpawnPoints.AsNoTracking()
                .Where(spawn => spawn.LocationId == locationId && spawn.SequenceLockId == sequenceId)
                .OrderBy(spawn => spawn.Id)
                .AsEnumerable()
                .Select(spawn => new AuthoringPuzzleControl(
                    spawn.Id,
                    spawn.ItemDefinitionId,
                    itemNames.GetValueOrDefault(spawn.ItemDefinitionId, "Missing object"),
                    spawn.IsSequenceReset))
                .ToList();

            // Each outcome is a door name plus the item names in step order, the sequence that
            // opens that door.
            List<AuthoringPuzzleOutcome> outcomes = world.SequenceLockCombinations.AsNoTracking()
                .Where(combination => combination.SequenceLockId == sequenceId)
                .OrderBy(combination => combination.Id)
                .AsEnumerable()
                .Select(combination => new AuthoringPuzzleOutcome(
                    doorNames.GetValueOrDefault(combination.DoorId, "Missing door"),
                    world.SequenceLockCombinationSteps.AsNoTracking()
                        .Where(step => step.SequenceLockCombinationId == combination.Id)
                        .OrderBy(step => step.StepOrder)
                        .AsEnumerable()
                        .Select(step => itemNames.GetValueOrDefault(step.ItemDefinitionId, "Missing object"))
                        .ToList()))
                .ToList();

            puzzles.Add(new AuthoringLocationPuzzle(displayNumber, sequence.Name, definition.Description, controls, outcomes));
        }

        return puzzles;
    }

    /// <summary>
    /// Gathers controls and outcomes across every lock instance that shares the given lock's
    /// definition, not just the given lock.
    /// </summary>
    public AuthoringSequenceUsage GetSequenceUsage(int sequenceLockId)
    {
        using WorldDbContext world = CreateContext();
        // Single throws when the lock Id does not exist.
        int definitionId = world.SequenceLocks.AsNoTracking()
            .Where(sequence => sequence.Id == sequenceLockId)
            .Select(sequence => sequence.SequenceLockDefinitionId)
            .Single();
        // The list includes the given lock itself, since it has the same definition.
        List<int> instanceIds = world.SequenceLocks.AsNoTracking()
            .Where(sequence => sequence.SequenceLockDefinitionId == definitionId)
            .Select(sequence => sequence.Id)
            .ToList();

        Dictionary<int, string> itemNames = world.ItemDefinitions.AsNoTracking().ToDictionary(item => item.Id, item => item.Name);
        Dictionary<int, string> locationNames = world.Locations.AsNoTracking().ToDictionary(location => location.Id, location => location.Name);
        Dictionary<int, string> doorNames = world.Doors.AsNoTracking().ToDictionary(door => door.Id, door => door.Name);

        // Controls are sorted by location and then spawn Id, and each label joins the item name
        // and location name with a middle dot so instances in different places can be told apart.
        List<AuthoringPuzzleControl> controls = world.SpawnPoints.AsNoTracking()
            .Where(spawn => spawn.SequenceLockId != null && instanceIds.Contains(spawn.SequenceLockId.Value))
            .OrderBy(spawn => spawn.LocationId)
            .ThenBy(spawn => spawn.Id)
            .AsEnumerable()
            .Select(spawn => new AuthoringPuzzleControl(
                spawn.Id,
                spawn.ItemDefinitionId,
                itemNames.GetValueOrDefault(spawn.ItemDefinitionId, "Missing object") + " · " + locationNames.GetValueOrDefault(spawn.LocationId, "Missing location"),
                spawn.IsSequenceReset))
            .ToList();

        // Combinations from every instance are merged into one list ordered by combination Id, so
        // outcomes from different instances interleave.
        List<AuthoringPuzzleOutcome> outcomes = world.SequenceLockCombinations.AsNoTracking()
            .Where(combination => instanceIds.Contains(combination.SequenceLockId))
            .OrderBy(combination => combination.Id)
            .AsEnumerable()
            .Select(combination => new AuthoringPuzzleOutcome(
                doorNames.GetValueOrDefault(combination.DoorId, "Missing door"),
                world.SequenceLockCombinationSteps.AsNoTracking()
                    .Where(step => step.SequenceLockCombinationId == combination.Id)
                    .OrderBy(step => step.StepOrder)
                    .AsEnumerable()
                    .Select(step => itemNames.GetValueOrDefault(step.ItemDefinitionId, "Missing object"))
                    .ToList()))
            .ToList();

        return new AuthoringSequenceUsage(controls, outcomes);
    }

    /// <summary>
    /// Creates a combination with no success message and returns its Id, which the database assigns
    /// during SaveChanges.
    /// </summary>
    public int AddSequenceCombination(int sequenceLockId, int doorId)
    {
        using WorldDbContext world = CreateContext();
        var combination = new Models.SequenceLockCombination
        {
            SequenceLockId = sequenceLockId,
            DoorId = doorId
        };
        world.SequenceLockCombinations.Add(combination);
        world.SaveChanges();
        return combination.Id;
    }

    public void SaveSequenceCombination(int combinationId, string successMessage)
    {
        using WorldDbContext world = CreateContext();
        // Single throws for an unknown combination Id; the message is stored trimmed.
        world.SequenceLockCombinations.Single(candidate => candidate.Id == combinationId).SuccessMessage = successMessage.Trim();
        world.SaveChanges();
    }

    public void AddSequenceStep(int combinationId, int itemDefinitionId)
    {
        using WorldDbContext world = CreateContext();
        // Casting to int? makes Max return null rather than throw when the combination has no
        // steps, and the fallback of -1 gives the first step order 0; with existing orders 0, 1
        // and 2 the new step gets 3.
        int nextOrder = world.SequenceLockCombinationSteps
            .Where(step => step.SequenceLockCombinationId == combinationId)
            .Select(step => (int?)step.StepOrder)
            .Max() ?? -1;
        world.SequenceLockCombinationSteps.Add(new Models.SequenceLockCombinationStep
        {
            SequenceLockCombinationId = combinationId,
            ItemDefinitionId = itemDefinitionId,
            StepOrder = nextOrder + 1
        });
        world.SaveChanges();
    }

    public void DeleteSequenceCombination(int combinationId)
    {
        using WorldDbContext world = CreateContext();
        // Steps are removed alongside the combination so none are left pointing at it, and both
        // removals go out in the single SaveChanges below.
        world.SequenceLockCombinationSteps.RemoveRange(
            world.SequenceLockCombinationSteps.Where(step => step.SequenceLockCombinationId == combinationId));
        // When the combination does not exist, only any matching steps are removed and no error is
        // raised.
        Models.SequenceLockCombination? combination = world.SequenceLockCombinations.SingleOrDefault(candidate => candidate.Id == combinationId);
        if (combination is not null)
        {
            world.SequenceLockCombinations.Remove(combination);
        }
        world.SaveChanges();
    }

    public void DeleteSequenceStep(int stepId)
    {
        using WorldDbContext world = CreateContext();
        // An unknown step Id is ignored rather than treated as an error.
        Models.SequenceLockCombinationStep? step = world.SequenceLockCombinationSteps.SingleOrDefault(candidate => candidate.Id == stepId);
        if (step is null)
        {
            return;
        }

        int combinationId = step.SequenceLockCombinationId;
        world.SequenceLockCombinationSteps.Remove(step);
        // The removal is saved first, and the later query then returns only the steps still
        // present.
        world.SaveChanges();

        List<Models.SequenceLockCombinationStep> remainingSteps = world.SequenceLockCombinationSteps
            .Where(candidate => candidate.SequenceLockCombinationId == combinationId)
            .OrderBy(candidate => candidate.StepOrder)
            .ToList();
        // Remaining steps are renumbered to run from zero without gaps; deleting order 1 from 0,
        // 1, 2, 3 turns 0, 2, 3 into 0, 1, 2, which keeps AddSequenceStep appending right after
        // the last step.
        for (int index = 0; index < remainingSteps.Count; index++)
        {
            remainingSteps[index].StepOrder = index;
        }
        world.SaveChanges();
    }
}
