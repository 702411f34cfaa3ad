/*
 * Handles pressing and examining items and keeps track of the player's resource balances.
 * TryPressItem resolves a visible item by name and then either shows its press text, clears a
 * lock's progress, or records a press and checks it against that lock's combinations; a full match
 * unlocks and opens a door. Resource amounts live either in player.Gold (the default resource) or
 * in per-resource balance rows, and ChangeResource breaks parent units to cover a shortfall and
 * rolls surplus up into the parent. TryExamineItem tries location features first, then items, then
 * NPCs, and falls back to a generic line when the name appears in the location's prose.
 */
using Bratano.Core.Data;
using Bratano.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    public static (PressResult Result, string? PressedName, string? Message, IReadOnlyList<string>? Candidates)
        TryPressItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        var visible = GetVisibleInstances(save, player);
        var defIds = visible.Select(i => i.ItemDefinitionId).Distinct().ToList();
        // Definitions are loaded once into a dictionary keyed by id, so every later defs[...]
        // lookup for a visible instance finds its entry.
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        var matches = visible.Where(i => MatchesName(defs[i.ItemDefinitionId].Name, itemName, defs[i.ItemDefinitionId].Aliases, true)).ToList();
        matches = DisambiguateByExactName(matches, defs, itemName);

        if (matches.Count == 0)
            return (PressResult.ItemNotFound, null, null, null);

        // Ambiguity is tested only after the exact-name narrowing, so an exact name can settle a
        // match that aliases alone would leave ambiguous.
        if (HasNameAmbiguity(matches, defs, out var ambiguityCandidates))
            return (PressResult.Ambiguous, null, null, ambiguityCandidates);

        var pressed = matches[0];
        // Items without a sequence lock just report their press text, trimmed, or NothingHappens
        // when that text is blank.
        if (pressed.SequenceLockId is not int lockId)
        {
            if (!string.IsNullOrWhiteSpace(defs[pressed.ItemDefinitionId].PressText))
                return (PressResult.Success, defs[pressed.ItemDefinitionId].Name, defs[pressed.ItemDefinitionId].PressText!.Trim(), null);
            return (PressResult.NothingHappens, defs[pressed.ItemDefinitionId].Name, null, null);
        }

        if (pressed.IsSequenceReset)
        {
            // Reset items delete this lock's whole progress record; SaveChanges runs only when
            // there was something to delete, but the reset message is returned either way.
            var steps = save.SequenceProgressSteps.Where(s => s.SequenceLockId == lockId).ToList();
            if (steps.Count > 0)
            {
                save.SequenceProgressSteps.RemoveRange(steps);
                save.SaveChanges();
            }
            return (PressResult.Success, defs[pressed.ItemDefinitionId].Name, "The pattern resets.", null);
        }

        // Combination lock: append this press as the next progress step, then check whether the
        // accumulated sequence now exactly matches one of this lock's authored combinations.
        int nextOrder = save.SequenceProgressSteps.Count(s => s.SequenceLockId == lockId);
        // StepOrder is zero-based, so the first press is step 0 and the third is step 2. The step
        // is saved before the re-query below so that the query returns it.
        save.SequenceProgressSteps.Add(new SequenceProgressStep { SequenceLockId = lockId, StepOrder = nextOrder, ItemDefinitionId = pressed.ItemDefinitionId });
        save.SaveChanges();

        var accumulated = save.SequenceProgressSteps.Where(s => s.SequenceLockId == lockId)
            .OrderBy(s => s.StepOrder).Select(s => s.ItemDefinitionId).ToList();

        var combinations = world.SequenceLockCombinations.Where(c => c.SequenceLockId == lockId).ToList();
        SequenceLockCombination? matchedCombination = null;
        foreach (var combination in combinations)
        {
            var steps = world.SequenceLockCombinationSteps.Where(s => s.SequenceLockCombinationId == combination.Id)
                .OrderBy(s => s.StepOrder).Select(s => s.ItemDefinitionId).ToList();
            // SequenceEqual needs the whole sequence to match, not just a prefix, so pressing
            // A,B,C matches only a combination whose steps are exactly A,B,C. Progress is cleared
            // only by a reset item or by a match.
            if (steps.SequenceEqual(accumulated)) { matchedCombination = combination; break; }
        }

        if (matchedCombination != null)
        {
            var door = world.Doors.Single(d => d.Id == matchedCombination.DoorId);
            var doorState = save.DoorStates.SingleOrDefault(d => d.DoorId == door.Id);
            // The door state is upserted: a missing row is created already unlocked and open, and
            // an existing row is updated in place.
            if (doorState == null) save.DoorStates.Add(new DoorState { DoorId = door.Id, IsLocked = false, IsOpen = true });
            else { doorState.IsLocked = false; doorState.IsOpen = true; }

            // The lock is defeated; the progress record is no longer needed.
            var progress = save.SequenceProgressSteps.Where(s => s.SequenceLockId == lockId).ToList();
            save.SequenceProgressSteps.RemoveRange(progress);
            // One SaveChanges call commits both the door change and the removal of progress.
            save.SaveChanges();

            var noun = door.DisplayNoun ?? "door";
            // An authored success message wins. Otherwise the wording depends on the door's noun,
            // and a null noun counts as "door".
            var successMessage = !string.IsNullOrWhiteSpace(matchedCombination.SuccessMessage)
                ? matchedCombination.SuccessMessage
                : (noun.Equals("portal", StringComparison.OrdinalIgnoreCase)
                    ? "You hear a deep rumble as a swirling portal tears open somewhere nearby!"
                    : $"You hear a distant rumble as a {noun} grinds open somewhere nearby!");
            return (PressResult.Success, defs[pressed.ItemDefinitionId].Name, successMessage, null);
        }

        // Part of a possible combination, but not complete.
        return (PressResult.Success, defs[pressed.ItemDefinitionId].Name,
            string.IsNullOrWhiteSpace(defs[pressed.ItemDefinitionId].PressText) ? "It responds with a muted click." : defs[pressed.ItemDefinitionId].PressText,
            null);
    }

    public static ResourceDefinition GetDefaultResource(WorldDbContext world)
    {
        // IsDefault sorts descending so a default resource comes first; DisplayOrder and then Id
        // break ties, which keeps the choice stable when several resources are flagged default.
        var resource = world.ResourceDefinitions
            .AsNoTracking()
            .OrderByDescending(resource => resource.IsDefault)
            .ThenBy(resource => resource.DisplayOrder)
            .ThenBy(resource => resource.Id)
            .FirstOrDefault();
        // With an empty table, a built-in Gold with Id 0 is returned; the Id 0 checks elsewhere
        // send it to player.Gold.
        return resource ?? new ResourceDefinition
        {
            Id = 0,
            Name = "Gold",
            SingularName = "gold",
            PluralName = "gold",
            IsDefault = true
        };
    }

    public static ResourceDefinition GetResource(WorldDbContext world, int? resourceDefinitionId)
    {
        if (resourceDefinitionId is not int id)
            return GetDefaultResource(world);

        // An id that matches no resource falls back to the default rather than returning null.
        return world.ResourceDefinitions.AsNoTracking().SingleOrDefault(resource => resource.Id == id)
               ?? GetDefaultResource(world);
    }

    public static int GetResourceAmount(SaveDbContext save, PlayerState player, ResourceDefinition resource)
    {
        if (resource.IsDefault || resource.Id == 0)
            return player.Gold;
        // The change tracker's Local view is checked first so that balances set by
        // SetResourceAmount but not yet saved are seen; the no-tracking query only supplies
        // persisted rows, and no row at all means 0.
        return save.PlayerResourceBalances.Local.FirstOrDefault(balance => balance.ResourceDefinitionId == resource.Id)?.Amount
               ?? save.PlayerResourceBalances.AsNoTracking().Where(balance => balance.ResourceDefinitionId == resource.Id).Select(balance => (int?)balance.Amount).FirstOrDefault()
               ?? 0;
    }

    // Counts what the parent resource is worth in this resource's units too,
    // so a smaller denomination can be spent by breaking a larger one.
    public static int GetSpendableResourceAmount(WorldDbContext world, SaveDbContext save, PlayerState player, ResourceDefinition resource)
    {
        int directAmount = GetResourceAmount(save, player, resource);
        // Without a parent, or with fewer than 2 units per parent, nothing can be broken down and
        // only the direct amount counts.
        if (resource.ParentResourceDefinitionId is not int parentId || resource.UnitsPerParent < 2)
            return directAmount;

        var parent = world.ResourceDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == parentId);
        if (parent == null)
            return directAmount;

        // The sum recurses up the chain. With 10 units per parent at each level, 3 of this, 2 of
        // the parent and 1 of the grandparent give 3 + (2 + 1*10)*10 = 123. The product is
        // computed in long and capped at int.MaxValue.
        return (int)Math.Min(int.MaxValue, directAmount + (long)GetSpendableResourceAmount(world, save, player, parent) * resource.UnitsPerParent);
    }

    public static int ChangeResource(WorldDbContext world, SaveDbContext save, PlayerState player, ResourceDefinition resource, int delta)
    {
        int amount = GetResourceAmount(save, player, resource);
        // Breaking is tried only when spending more than is held directly.
        if (delta < 0 && amount < -delta && resource.ParentResourceDefinitionId is int parentId && resource.UnitsPerParent >= 2)
        {
            var parent = world.ResourceDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == parentId);
            if (parent != null)
            {
                // This is how many parent units must be broken. Holding 3 with delta -25 and 10
                // per parent needs 22 more, so ceil(2.2) = 3 parent units.
                int additionalChildrenNeeded = (int)Math.Ceiling((double)(-delta - amount) / resource.UnitsPerParent);
                // The credit is limited to what the parent chain can actually cover. The parent is
                // still debited the full count, and its own clamp at zero applies, so when the
                // chain is short this resource ends at 0 after the clamp below.
                int childrenTaken = Math.Min(additionalChildrenNeeded, GetSpendableResourceAmount(world, save, player, parent));
                ChangeResource(world, save, player, parent, -additionalChildrenNeeded);
                // Continuing the example, 3 + 3*10 = 33 is stored, and the line after this block
                // leaves 33 - 25 = 8.
                amount += childrenTaken * resource.UnitsPerParent;
                SetResourceAmount(save, player, resource, amount);
            }
        }

        // The amount is re-read after any breaking and clamped so it never goes below zero.
        amount = Math.Max(0, GetResourceAmount(save, player, resource) + delta);
        SetResourceAmount(save, player, resource, amount);

        // When a smaller currency reaches its denomination, roll it up rather
        // than permanently displaying ten silver or ten copper.
        if (delta > 0 && resource.ParentResourceDefinitionId is int conversionParentId && resource.UnitsPerParent >= 2)
        {
            var parent = world.ResourceDefinitions.AsNoTracking().SingleOrDefault(item => item.Id == conversionParentId);
            // Roll-up applies only to gains. For example, 8 + 15 = 23 with 10 per parent moves 2
            // units into the parent and leaves 3 here; the parent call can cascade further up.
            int parentUnits = amount / resource.UnitsPerParent;
            if (parent != null && parentUnits > 0)
            {
                amount %= resource.UnitsPerParent;
                SetResourceAmount(save, player, resource, amount);
                ChangeResource(world, save, player, parent, parentUnits);
            }
        }

        // This returns the resource's own amount after any roll-up. Nothing here calls
        // SaveChanges, so the changes stay pending in the save context.
        return amount;
    }

    private static void SetResourceAmount(SaveDbContext save, PlayerState player, ResourceDefinition resource, int amount)
    {
        if (resource.IsDefault || resource.Id == 0)
        {
            player.Gold = amount;
            return;
        }

        // Checking Local before querying stops a second balance row being added for a resource
        // whose row was added but not yet saved.
        var balance = save.PlayerResourceBalances.Local.FirstOrDefault(item => item.ResourceDefinitionId == resource.Id)
                      ?? save.PlayerResourceBalances.SingleOrDefault(item => item.ResourceDefinitionId == resource.Id);
        if (balance == null)
        {
            balance = new PlayerResourceBalance { ResourceDefinitionId = resource.Id };
            save.PlayerResourceBalances.Add(balance);
        }

        balance.Amount = amount;
    }

    public static string FormatResource(ResourceDefinition resource, int amount)
    {
        // A symbol is placed directly before the number with no space. Currency resources use
        // their Name, and other resources use the singular form only for exactly 1, so 0 uses the
        // plural.
        if (!string.IsNullOrWhiteSpace(resource.Symbol))
            return $"{resource.Symbol}{amount}";
        if (string.Equals(resource.Category, "Currency", StringComparison.OrdinalIgnoreCase))
            return $"{amount} {resource.Name}";
        return $"{amount} {(amount == 1 ? resource.SingularName : resource.PluralName)}";
    }

    // All non-zero purses, in display order.
    public static IReadOnlyList<ResourceBalanceView> GetResourceBalances(WorldDbContext world, SaveDbContext save, PlayerState player)
    {
        // AsEnumerable moves the rest onto the client, because GetResourceAmount and
        // FormatResource run in memory and query the save context for each resource.
        return world.ResourceDefinitions.AsNoTracking()
            .OrderBy(resource => resource.DisplayOrder).ThenBy(resource => resource.Name)
            .AsEnumerable()
            .Select(resource => new ResourceBalanceView(
                resource.Id,
                resource.Name,
                FormatResource(resource, GetResourceAmount(save, player, resource)),
                GetResourceAmount(save, player, resource),
                resource.IsDefault,
                resource.Category,
                resource.DisplayOrder))
            .Where(resource => resource.Amount != 0)
            .ToList();
    }

    public static string DescribeItem(WorldDbContext world, SaveDbContext save, ItemInstance instance)
    {
        var definition = world.ItemDefinitions.Single(d => d.Id == instance.ItemDefinitionId);
        // A state key picks a state-specific description when one is authored for this definition.
        // If there is no key or no matching text, the base description is used.
        var stateKey = ComputeStateKey(world, save, instance);
        if (stateKey != null)
        {
            var desc = world.ItemStateDescriptions.SingleOrDefault(s => s.ItemDefinitionId == instance.ItemDefinitionId && s.StateKey == stateKey);
            if (desc != null) return desc.Text;
        }
        return definition.Description;
    }
    public static (ExamineResult Result, string? ExaminedName, string? Description, IReadOnlyList<string>? Candidates, IReadOnlyList<string>? DiscoveryMessages)
        TryExamineItem(WorldDbContext world, SaveDbContext save, PlayerState player, string itemName)
    {
        bool targetIsVisibleProse = LocationDescriptionContainsTarget(world, player.CurrentLocationId, itemName);
        // Location features take priority over items and NPCs; any result other than ItemNotFound,
        // including Ambiguous, is returned at once.
        var feature = TryExamineLocationFeature(world, save, player, itemName, !targetIsVisibleProse);
        if (feature.Result != ExamineResult.ItemNotFound)
            return feature;

        var visible = GetVisibleInstances(save, player);
        var defIds = visible.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var defs = world.ItemDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);

        // Try items first
        var matches = visible.Where(i => MatchesName(defs[i.ItemDefinitionId].Name, itemName, defs[i.ItemDefinitionId].Aliases, !targetIsVisibleProse)).ToList();
        matches = DisambiguateByExactName(matches, defs, itemName);

        if (matches.Count == 0)
        {
            // Fall back to NPCs
            var npcResult = TryExamineNpc(world, save, player, itemName);
            if (npcResult.Result != ExamineResult.ItemNotFound)
            {
                // If the name comes from the location prose and the NPC found does not match it by
                // name form, the generic prose response is used instead of describing that NPC.
                if (targetIsVisibleProse && npcResult.Result == ExamineResult.Success
                    && !NameFormMatches(npcResult.Item2 ?? "", itemName, false))
                    return (ExamineResult.Success, itemName, "You look more closely, but find nothing else of note.", null, null);
                return npcResult;
            }
            // Names mentioned in the location description always get a response, so the player
            // does not see "not found" for something the room text mentions.
            if (targetIsVisibleProse)
                return (ExamineResult.Success, itemName, "You look more closely, but find nothing else of note.", null, null);
            return (ExamineResult.ItemNotFound, null, null, null, null);
        }

        if (HasNameAmbiguity(matches, defs, out var candidates))
            return (ExamineResult.Ambiguous, null, null, candidates, null);

        // At this point, the ambiguity check guarantees that every remaining match is acceptable
        // as the first one.
        var instance = matches[0];
        var definition = defs[instance.ItemDefinitionId];
        var description = DescribeItem(world, save, instance);
        return (ExamineResult.Success, definition.Name, description, null, null);
    }
}
