/*
 * Handles the player's equipment (taking off a weapon or armour piece, listing carried items and
 * worn gear, choosing the active backpack, and working out effective agility) along with talking
 * to creatures, rewards on a creature's defeat and creature respawns. Game state is read from and
 * written to `_save`, and `_world` supplies read-only definitions loaded with AsNoTracking. All
 * text goes out through `_writeLine`. When an encounter is active, an action can be passed as a
 * callback to ResolveCombatRound so it counts as the player's move in a combat round. Otherwise
 * the change is applied and saved at once, or `_hasUnsavedChanges` is set.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    /// <summary>
    /// Picks one equipped item from the command's noun and clears its slot, either inside a combat
    /// round or straight away.
    /// </summary>
    private void ResolveUnequip(ParsedCommand command)
    {
        var equipped = GetEquippedItems();
        if (equipped.Count == 0)
        {
            _writeLine("You do not have a weapon equipped.");
            _writeLine("");
            return;
        }
        var requested = command.Noun?.Trim();
        // The noun "weapon" picks the weapon, or null when only armour is worn. Any other noun is
        // matched against each item's name and aliases. With no noun the weapon is preferred, and
        // otherwise the first armour piece is taken; First cannot throw here because the empty
        // case already returned.
        var selected = !string.IsNullOrWhiteSpace(requested)
            ? requested.Equals("weapon", StringComparison.OrdinalIgnoreCase)
                ? equipped.FirstOrDefault(item => item.IsWeapon)
                : equipped.FirstOrDefault(item => CombatNameMatches(item.Definition, requested))
            : equipped.FirstOrDefault(item => item.IsWeapon) ?? equipped.First();
        if (selected is null)
        {
            _writeLine("You do not have that equipped.");
            _writeLine("");
            return;
        }
        var encounter = GetActiveEncounter();
        // While `_foldCombatSetupIntoNextTurn` is set, the removal takes the immediate branch even
        // during an encounter, so it does not spend a combat round.
        if (encounter is not null && !_foldCombatSetupIntoNextTurn)
        {
            // This branch hands the removal to ResolveCombatRound as the player's action and does
            // not call SaveChanges itself, unlike the branch below.
            ResolveCombatRound(encounter, () =>
            {
                if (selected.IsWeapon)
                {
                    // Only the reference is cleared; the weapon instance keeps its location and
                    // stays in the inventory.
                    _player.EquippedWeaponItemInstanceId = null;
                }
                else
                {
                    var slot = selected.Slot!;
                    var current = GetEquippedArmorInstanceId(slot);
                    // The removed armour piece is put on the floor of the current location and
                    // taken out of the inventory and any container.
                    if (current is int currentId)
                    {
                        // Single throws if the slot holds an id that has no instance in the save.
                        var item = _save.ItemInstances.Single(entry => entry.Id == currentId);
                        item.LocationId = _player.CurrentLocationId;
                        item.ContainerInstanceId = null;
                        item.IsInInventory = false;
                    }
                    SetEquippedArmorInstanceId(slot, null);
                }
                _writeLine($"You take off the {selected.Definition.Name}.");
            });
        }
        else
        {
            // Repeats the steps of the combat callback above, so a change to one branch must be
            // made to both.
            if (selected.IsWeapon)
            {
                _player.EquippedWeaponItemInstanceId = null;
            }
            else
            {
                var slot = selected.Slot!;
                var current = GetEquippedArmorInstanceId(slot);
                if (current is int currentId)
                {
                    var item = _save.ItemInstances.Single(entry => entry.Id == currentId);
                    item.LocationId = _player.CurrentLocationId;
                    item.ContainerInstanceId = null;
                    item.IsInInventory = false;
                }
                SetEquippedArmorInstanceId(slot, null);
            }
            _writeLine($"You take off the {selected.Definition.Name}.");
            _save.SaveChanges();
        }
        _writeLine("");
    }
    /// <summary>
    /// The whole name, or its trailing words: "sword" matches "Short Sword".
    /// </summary>
    private static bool NameMatches(string name, string noun) =>
        name.Equals(noun, StringComparison.OrdinalIgnoreCase) || name.EndsWith(" " + noun, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null alias list counts as empty. For example, with Aliases "blade; edge" the noun "edge"
    /// matches, and so does a name ending in " edge".
    /// </summary>
    private static bool CombatNameMatches(ItemDefinition definition, string noun) =>
        NameMatches(definition.Name, noun) ||
        (definition.Aliases ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(alias => NameMatches(alias, noun));

    /// <summary>
    /// Builds one display line per carried item, including everything nested at any depth inside
    /// carried containers. Inventory items come first in id order, then the nested items in id
    /// order. Each line gets suffixes for spell, charges, lock, contents count and equipped state.
    /// </summary>
    private List<string> GetInventoryDisplayNames()
    {
        var allItems = _save.ItemInstances.OrderBy(item => item.Id).ToList();
        var inventoryItems = allItems.Where(item => item.IsInInventory).ToList();
        var descendantIds = new HashSet<int>();
        void AddDescendantIds(int parentId)
        {
            foreach (var child in allItems.Where(entry => entry.ContainerInstanceId == parentId))
            {
                // HashSet.Add returns false for an id already seen, so a container linked into a
                // loop, or reached from two parents, is not walked twice and does not recurse
                // forever.
                if (descendantIds.Add(child.Id)) AddDescendantIds(child.Id);
            }
        }
        foreach (var item in inventoryItems) AddDescendantIds(item.Id);
        // The same walk for one container, counting everything nested inside it.
        HashSet<int> GetAllDescendants(int parentId)
        {
            // The count covers every depth. A pouch holding a bag that holds two coins shows
            // "(contains 3)".
            var found = new HashSet<int>();
            void Walk(int id)
            {
                foreach (var child in allItems.Where(entry => entry.ContainerInstanceId == id))
                {
                    if (found.Add(child.Id)) Walk(child.Id);
                }
            }
            Walk(parentId);
            return found;
        }
        var visibleItems = inventoryItems.Concat(allItems.Where(item => descendantIds.Contains(item.Id))).ToList();
        var ids = visibleItems.Select(item => item.ItemDefinitionId).Distinct().ToList();
        // Definitions are fetched in one query keyed by id. An instance whose definition is
        // missing is shown as "Unknown item" followed by its definition id.
        var definitions = _world.ItemDefinitions.AsNoTracking().Where(item => ids.Contains(item.Id)).ToDictionary(item => item.Id);
        // Scroll definitions are looked up by the item's definition id, so a scroll shares its id
        // with its item definition.
        var scrolls = _world.SpellScrollDefinitions.AsNoTracking().Where(scroll => ids.Contains(scroll.Id)).ToDictionary(scroll => scroll.Id);
        // Worn armour, the wielded weapon and the active backpack are all marked as equipped.
        var equippedIds = GetEquippedArmorInstanceIds().Where(id => id.HasValue).Select(id => id!.Value).ToHashSet();
        if (_player.EquippedWeaponItemInstanceId is int weaponId) equippedIds.Add(weaponId);
        var activeBackpack = GetActiveBackpack();
        if (activeBackpack is not null) equippedIds.Add(activeBackpack.Value.Instance.Id);
        return CollapseRepeatedDisplayNames(visibleItems.Select(item =>
        {
            if (!definitions.TryGetValue(item.ItemDefinitionId, out var definition))
            {
                return $"Unknown item {item.ItemDefinitionId}";
            }
            var name = definition.Name;
            if (scrolls.TryGetValue(item.ItemDefinitionId, out var scroll))
            {
                // Single throws if a scroll's spell definition is missing.
                var spell = _world.SpellDefinitions.AsNoTracking().Single(entry => entry.Id == scroll.SpellDefinitionId);
                name = $"{name} ({spell.Name})";
            }
            // Suffixes stack in this order. For example, a locked container holding two items
            // reads "Chest (Locked) (contains 2)".
            var charges = GetVisibleCharges(item);
            if (charges is not null) name = $"{name} ({charges})";
            if (!HasContainerCapacity(item)) name = $"{name} (Locked)";
            var descendants = GetAllDescendants(item.Id);
            if (descendants.Count > 0) name = $"{name} (contains {descendants.Count})";
            return equippedIds.Contains(item.Id) ? $"{name} — equipped" : name;
        }).ToList());
    }

    /// <summary>
    /// A scroll shows its charges left out of its maximum; other items show none.
    /// </summary>
    private string? GetVisibleCharges(ItemInstance instance)
    {
        // Runs one query per item. A null UsesRemaining shows as 0; for example, 2 uses left with
        // a maximum of 5 reads "2/5 charges".
        var scroll = _world.SpellScrollDefinitions.AsNoTracking().SingleOrDefault(entry => entry.Id == instance.ItemDefinitionId);
        return scroll is null ? null : $"{instance.UsesRemaining ?? 0}/{scroll.MaximumCharges} charges";
    }

    /// <summary>
    /// A locked container takes nothing in; anything else is not held shut.
    /// </summary>
    private bool HasContainerCapacity(ItemInstance instance) =>
        !instance.IsLocked || !_world.ContainerDefinitions.AsNoTracking().Any(container => container.Id == instance.ItemDefinitionId);
    /// <summary>
    /// An armour id whose instance has left the inventory is skipped. The result lists definitions
    /// rather than instances, with one row per distinct definition id.
    /// </summary>
    private List<ArmorDefinition> GetEquippedArmor()
    {
        var ids = GetEquippedArmorInstanceIds().Where(id => id.HasValue).Select(id => id!.Value).ToList();
        var items = _save.ItemInstances.Where(item => ids.Contains(item.Id) && item.IsInInventory).ToList();
        var definitionIds = items.Select(item => item.ItemDefinitionId).ToList();
        return _world.ArmorDefinitions.AsNoTracking().Where(item => definitionIds.Contains(item.Id)).ToList();
    }

    /// <summary>
    /// For example, Damage 6 with one attack reads "Weapon: Short Sword · 6 dmg · 1 strike". The
    /// agility part is added only when AgilityPenalty is above zero, e.g. " · -2 agi".
    /// </summary>
    private List<string> GetEquipmentDisplayNames()
    {
        var names = new List<string>();
        var weapon = GetEquippedWeapon();
        if (weapon is not null) names.Add($"Weapon: {weapon.Name} · {weapon.Damage} dmg · {weapon.AttacksPerRound} strike{(weapon.AttacksPerRound == 1 ? "" : "s")}");
        names.AddRange(GetEquippedArmor()
            .OrderBy(item => EquipmentSlotOrder(item.EquipmentSlot))
            .Select(item => $"{item.EquipmentSlot}: {item.Name} · {item.Protection} def{(item.AgilityPenalty > 0 ? $" · -{item.AgilityPenalty} agi" : "")}"));
        var backpack = GetActiveBackpack();
        if (backpack is not null)
        {
            names.Add($"Pack +{backpack.Value.Backpack.CarryingCapacityBonus}: {backpack.Value.Backpack.Name}");
        }
        return names;
    }

    /// <summary>
    /// Returns the carried item with the lowest id whose definition is a container of kind
    /// "Backpack", paired with that definition; any further backpacks carried are not active.
    /// Returns null when none is carried.
    /// </summary>
    private (ItemInstance Instance, ContainerDefinition Backpack)? GetActiveBackpack()
    {
        var items = _save.ItemInstances.Where(item => item.IsInInventory).OrderBy(item => item.Id).ToList();
        var definitionIds = items.Select(item => item.ItemDefinitionId).Distinct().ToList();
        var backpacks = _world.ContainerDefinitions.AsNoTracking()
            .Where(item => definitionIds.Contains(item.Id) && item.ContainerKind == "Backpack")
            .ToDictionary(item => item.Id);
        var instance = items.FirstOrDefault(item => backpacks.ContainsKey(item.ItemDefinitionId));
        return instance is null ? null : (instance, backpacks[instance.ItemDefinitionId]);
    }

    /// <summary>
    /// Null or unrecognised slots sort after the five named ones.
    /// </summary>
    private static int EquipmentSlotOrder(string? slot) => slot switch
    {
        "Head" => 0,
        "Body" => 1,
        "Hands" => 2,
        "Legs" => 3,
        "Feet" => 4,
        _ => 5
    };
    /// <summary>
    /// Negative penalties count as zero, so armour never raises agility, and the result never drops
    /// below zero. Agility 5 with penalties 2 and 4 gives max(0, 5 - 6) = 0.
    /// </summary>
    private int GetEffectivePlayerAgility()
    {
        var penalty = GetEquippedArmor().Sum(item => Math.Max(0, item.AgilityPenalty));
        return Math.Max(0, _player.Agility - penalty);
    }

    /// <summary>
    /// Yields all five slots in a fixed order, including nulls for empty slots; callers filter
    /// those out.
    /// </summary>
    private IEnumerable<int?> GetEquippedArmorInstanceIds()
    {
        yield return _player.EquippedHeadArmorItemInstanceId;
        yield return _player.EquippedBodyArmorItemInstanceId;
        yield return _player.EquippedHandsArmorItemInstanceId;
        yield return _player.EquippedLegsArmorItemInstanceId;
        yield return _player.EquippedFeetArmorItemInstanceId;
    }

    /// <summary>
    /// Any slot string other than the four named cases, including "Body", reads the body slot.
    /// SetEquippedArmorInstanceId maps slots the same way.
    /// </summary>
    private int? GetEquippedArmorInstanceId(string slot) =>
        slot switch
        {
            "Head" => _player.EquippedHeadArmorItemInstanceId,
            "Hands" => _player.EquippedHandsArmorItemInstanceId,
            "Legs" => _player.EquippedLegsArmorItemInstanceId,
            "Feet" => _player.EquippedFeetArmorItemInstanceId,
            _ => _player.EquippedBodyArmorItemInstanceId
        };

    private void SetEquippedArmorInstanceId(string slot, int? id)
    {
        switch (slot)
        {
            case "Head": _player.EquippedHeadArmorItemInstanceId = id; break;
            case "Hands": _player.EquippedHandsArmorItemInstanceId = id; break;
            case "Legs": _player.EquippedLegsArmorItemInstanceId = id; break;
            case "Feet": _player.EquippedFeetArmorItemInstanceId = id; break;
            default: _player.EquippedBodyArmorItemInstanceId = id; break;
        }
    }
    /// <summary>
    /// The weapon, when wielded, comes first. Its Slot is null, so callers check IsWeapon before
    /// using Slot.
    /// </summary>
    private List<EquippedItem> GetEquippedItems()
    {
        var items = new List<EquippedItem>();
        var weapon = GetEquippedWeapon();
        if (weapon is not null)
        {
            items.Add(new EquippedItem(weapon, IsWeapon: true, Slot: null!));
        }
        items.AddRange(GetEquippedArmor().Select(item => new EquippedItem(item, IsWeapon: false, item.EquipmentSlot)));
        return items;
    }

    /// <summary>
    /// Leading whitespace and letter case are ignored, so " Keyword:peace" counts.
    /// </summary>
    private static bool IsKeywordTalkOutcome(string outcome) =>
        outcome.Trim().StartsWith("keyword:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false without doing anything when there is no encounter, no target, or no monster
    /// matching the target, so the caller can handle the command another way. Otherwise the speech
    /// is the player's action in a combat round, with the addressed monster and the noun passed
    /// along as the spoken topic.
    /// </summary>
    private bool TryResolveCreatureSpeech(ParsedCommand command)
    {
        var encounter = GetActiveEncounter();
        if (encounter is null || string.IsNullOrWhiteSpace(command.Target)) return false;
        var addressed = ResolveMonsterTarget(encounter, command.Target);
        if (addressed is null) return false;
        ResolveCombatRound(encounter, () => _writeLine(DescribePlayerSpeech(command, addressed.Definition.Name)), addressed, command.Noun);
        _writeLine("");
        return true;
    }

    /// <summary>
    /// "keyword:X" works only if X appears as a whole space-separated word in the topic, ignoring
    /// case. For example, "keyword: peace" with the topic "i come in peace" makes the creature
    /// retreat and drop its loot. "retreat" withdraws the creature without loot, "none" returns
    /// true and changes nothing, and any other outcome returns false.
    /// </summary>
    private bool ResolveCreatureTalkOutcome(ActiveMonsterCombatant combatant, string? spokenTopic = null)
    {
        var outcome = combatant.Definition.TalkOutcome.Trim();
        if (IsKeywordTalkOutcome(outcome))
        {
            var keyword = outcome["keyword:".Length..].Trim();
            // A null topic becomes empty and never matches.
            if (!(spokenTopic ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(keyword, StringComparer.OrdinalIgnoreCase)) return false;
            combatant.Instance.HasRetreated = true;
            _writeLine(
                combatant.Definition.TalkResponse ??
                $"At the word '{keyword}', the {combatant.Definition.Name} lowers its weapon and withdraws.");
            DropEncounterLoot(combatant);
            _hasUnsavedChanges = true;
            return true;
        }
        switch (outcome.ToLowerInvariant())
        {
            case "retreat":
                combatant.Instance.HasRetreated = true;
                _writeLine("The " + combatant.Definition.Name + " backs away and disappears into the shadows.");
                _hasUnsavedChanges = true;
                return true;
            case "none":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Marks the combatant defeated and records the turn, which AfterTurns respawning later reads.
    /// If another active combatant from the same spawn point remains, it returns after the message,
    /// so the story event, rewards, loot, gold and the save run only for the last of that group.
    /// </summary>
    private void ResolveVictory(ActiveMonsterEncounter encounter, ActiveMonsterCombatant defeated)
    {
        defeated.Instance.IsDefeated = true;
        defeated.Instance.DefeatedAtTurn = _player.ElapsedTurns;
        _writeLine(defeated.Definition.DefeatMessage ?? "The " + defeated.Definition.Name + " collapses and does not rise again.");
        if (encounter.Combatants.Any(combatant => combatant.SpawnPoint.Id == defeated.SpawnPoint.Id && IsCombatantActive(combatant))) return;
        RunStoryEvent("DefeatCreature", defeated.Definition.Id);
        if (defeated.Definition.RewardAmount > 0 && !string.IsNullOrWhiteSpace(defeated.Definition.RewardAttribute))
        {
            var maximumHealthBeforeReward = _player.MaximumHealth;
            // "Insight" is treated as "Intelligence".
            var rewardAttribute = defeated.Definition.RewardAttribute.Equals("Insight", StringComparison.OrdinalIgnoreCase)
                ? "Intelligence"
                : defeated.Definition.RewardAttribute;
            // Progress is ten per reward point, so a RewardAmount of 3 awards 30.
            AwardAttributeProgress(rewardAttribute, defeated.Definition.RewardAmount * 10);
            // Any rise in maximum health from this progress is also added to current health,
            // capped at the new maximum. If the maximum goes from 20 to 22 with current health 15,
            // current health becomes 17.
            var healthGain = _player.MaximumHealth - maximumHealthBeforeReward;
            _player.CurrentHealth = Math.Min(_player.MaximumHealth, _player.CurrentHealth + healthGain);
        }
        DropEncounterLoot(defeated);
        if (defeated.Definition.GoldReward > 0)
        {
            var resource = GameEngine.GetResource(_world, defeated.Definition.RewardResourceDefinitionId);
            GameEngine.ChangeResource(_world, _save, _player, resource, defeated.Definition.GoldReward);
            _writeLine("You recover " + GameEngine.FormatResource(resource, defeated.Definition.GoldReward) + ".");
        }
        _hasUnsavedChanges = true;
        _save.SaveChanges();
    }

    /// <summary>
    /// Groups defeated monsters by spawn point and revives a whole group only when its spawn point
    /// exists and is not "Never" or "Event", and no undefeated monster from that spawn remains. Its
    /// respawn limit must also not be reached, and its mode's condition must hold.
    /// </summary>
    private void ProcessEncounterRespawns(bool enteredNewLocation)
    {
        var defeated = _save.MonsterInstances.Where(item => item.IsDefeated).ToList();
        if (defeated.Count == 0)
        {
            return;
        }
        var spawnIds = defeated.Select(item => item.SourceSpawnPointId).Distinct().ToList();
        var spawns = _world.MonsterSpawnPoints.AsNoTracking().Where(item => spawnIds.Contains(item.Id)).ToDictionary(item => item.Id);
        var monsters = _world.MonsterDefinitions.AsNoTracking().ToDictionary(item => item.Id);
        var changed = false;
        foreach (var group in defeated.GroupBy(item => item.SourceSpawnPointId))
        {
            if (!spawns.TryGetValue(group.Key, out var spawn) || spawn.RespawnMode == "Never" || spawn.RespawnMode == "Event")
            {
                continue;
            }
            // A retreated monster is not defeated, so it blocks its group from respawning.
            var activeSiblings = _save.MonsterInstances.Any(
                item => item.SourceSpawnPointId == group.Key && !item.IsDefeated);
            if (activeSiblings)
            {
                continue;
            }
            // The highest RespawnCount in the group is compared. With MaximumRespawns 2 and a
            // count of 2, the group stays defeated.
            if (spawn.MaximumRespawns is { } maximum && group.Max(item => item.RespawnCount) >= maximum)
            {
                continue;
            }
            // For "AfterTurns", every member needs a recorded defeat turn and a wait of at least
            // max(1, RespawnDelayTurns). A monster defeated at turn 10 with delay 0 can return
            // from turn 11. "OnRevisit" needs this call to follow entering a new location and the
            // player to stand at the spawn's location. Any other mode never qualifies.
            var eligible = spawn.RespawnMode == "AfterTurns"
                ? group.All(item => item.DefeatedAtTurn is { } turn && _player.ElapsedTurns - turn >= Math.Max(1, spawn.RespawnDelayTurns))
                : spawn.RespawnMode == "OnRevisit" && enteredNewLocation && spawn.LocationId == _player.CurrentLocationId;
            if (!eligible)
            {
                continue;
            }
            foreach (var monster in group)
            {
                monster.IsDefeated = false;
                monster.HasRetreated = false;
                monster.IsActive = !spawn.StartsHidden;
                monster.LocationId = spawn.LocationId;
                monster.DefeatedAtTurn = null;
                monster.RespawnCount++;
                // The dictionary indexer throws if the spawn's monster definition is missing.
                monster.CurrentHealth = spawn.MaxHealthOverride ?? monsters[spawn.MonsterDefinitionId].MaxHealth;
            }
            // Forgetting the spawn point lets AnnounceEncounterIfNeeded announce it again.
            _announcedSpawnPointIds.Remove(spawn.Id);
            changed = true;
        }
        // Nothing is saved or announced when no group came back.
        if (!changed)
        {
            return;
        }
        _hasUnsavedChanges = true;
        _save.SaveChanges();
        AnnounceEncounterIfNeeded();
    }
}
