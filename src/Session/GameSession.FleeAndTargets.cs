/*
 * Rolls and delivers loot when a spawn point's monsters are beaten, runs a flee attempt as a
 * combat round, and works out which active combatant a typed noun means. Loot and flee read world
 * data through no-tracking queries and add item instances to the save. Target selection and
 * DescribeCombatant both rank combatants by their place in the encounter's active list, so a
 * positional selector and the placement word printed for a combatant point at the same creature.
 * The block-chance and attacker-range helpers are pure calculations with clamped results.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    private void DropEncounterLoot(ActiveMonsterCombatant combatant)
    {
        // Loot rows for the spawn point are joined by the spawn point's single legacy loot item,
        // which is added with quantity 1 only when no row already names that item, so it cannot
        // drop twice.
        var loot = _world.MonsterEncounterLoot
            .AsNoTracking()
            .Where(loot => loot.MonsterSpawnPointId == combatant.SpawnPoint.Id)
            .ToList();
        if (combatant.SpawnPoint.LootItemDefinitionId is { } legacyLootId &&
            loot.All(loot => loot.ItemDefinitionId != legacyLootId))
        {
            loot.Add(new MonsterEncounterLoot { ItemDefinitionId = legacyLootId, Quantity = 1 });
        }

        var deterministic = loot.Where(loot => !loot.IsRandom).ToList();
        var random = loot.Where(loot => loot.IsRandom && loot.DropWeight > 0).ToList();
        var drops = new List<(MonsterEncounterLoot Definition, int Quantity)>();
        // Deterministic rows always drop, at least one copy each, even when Quantity is zero or
        // negative.
        drops.AddRange(deterministic.Select(loot => (loot, Math.Max(1, loot.Quantity))));

        // Each roll removes its pick from the pool, so rolls beyond the number of random rows are
        // lost; a negative roll count acts as zero.
        for (var roll = 0; roll < Math.Max(0, combatant.SpawnPoint.RandomLootRolls) && random.Count > 0; roll++)
        {
            var totalWeight = random.Sum(loot => Math.Max(1, loot.DropWeight));
            // Weighted pick: with weights 3 and 1 the total is 4, so selection is 0–3; values 0–2
            // go negative on the first row and pick it, while 3 reaches 0 there and goes negative
            // on the second.
            var selection = Random.Shared.Next(totalWeight);
            var selected = random[0];
            foreach (var candidate in random)
            {
                selection -= Math.Max(1, candidate.DropWeight);
                if (selection < 0)
                {
                    selected = candidate;
                    break;
                }
            }
            random.Remove(selected);

            // Quantity is drawn from the inclusive range [minimum, maximum]; Next's upper bound is
            // exclusive, hence the +1. Minimum 0 and maximum 0 become 1..1, so one copy.
            var minimum = Math.Max(1, selected.MinimumQuantity);
            var maximum = Math.Max(minimum, selected.MaximumQuantity);
            drops.Add((selected, Random.Shared.Next(minimum, maximum + 1)));
        }

        foreach (var (definition, quantity) in drops)
        {
        var lootItemDefinitionId = definition.ItemDefinitionId;
        // Items go to the spawn point's delivery location if set, otherwise to where the player
        // stands.
        var deliveryLocationId = combatant.SpawnPoint.LootDeliveryLocationId ?? _player.CurrentLocationId;
        var item = _world.ItemDefinitions
            .AsNoTracking()
            .SingleOrDefault(candidate => candidate.Id == lootItemDefinitionId);
        // An unknown item definition is skipped with no message.
        if (item is null)
        {
            continue;
        }

        // A second query picks up Uses for usable items; for other items UsesRemaining stays null.
        var usableItem = _world.ItemDefinitions
            .AsNoTracking()
            .OfType<UsableItemDefinition>()
            .SingleOrDefault(candidate => candidate.Id == lootItemDefinitionId);

        // Each copy is its own instance rather than a stack.
        for (var copy = 0; copy < quantity; copy++)
        {
            _save.ItemInstances.Add(new ItemInstance
                {
                    ItemDefinitionId = lootItemDefinitionId,
                    LocationId = deliveryLocationId,
                    IsDiscovered = true,
                    UsesRemaining = usableItem?.Uses,
                });
        }

        if (deliveryLocationId == _player.CurrentLocationId)
        {
            _writeLine(quantity == 1
                ? $"You find {IndefiniteArticle(item.Name)} {item.Name} left behind."
                : $"You find {quantity} {item.Name} left behind.");
        }
        else
        {
            // If the delivery location has no row, a generic phrase replaces its name.
            var destination = _world.Locations
                .AsNoTracking()
                .Where(location => location.Id == deliveryLocationId)
                .Select(location => location.Name)
                .SingleOrDefault() ?? "the designated reward location";
            _writeLine(quantity == 1
                ? $"A reward mechanism delivers {IndefiniteArticle(item.Name)} {item.Name} to {destination}."
                : $"A reward mechanism delivers {quantity} {item.Name} to {destination}.");
        }
        }
    }

    private void ResolveFlee()
    {
        // The exit is chosen before the round: only discovered exits from the current room,
        // preferring "up", then "outside", then any other, with ties broken by Id.
        var encounter = GetActiveEncounter();
        if (encounter is null)
        {
            _writeLine("There is nothing here to flee from.");
            _writeLine("");
            return;
        }

        var exit = _world.Exits
            .AsNoTracking()
            .Where(candidate => candidate.FromLocationId == _player.CurrentLocationId)
            .AsEnumerable()
            .Where(candidate => GameEngine.IsExitDiscovered(_save, candidate))
            .OrderBy(candidate => candidate.Direction == "up" ? 0 : candidate.Direction == "outside" ? 1 : 2)
            .ThenBy(candidate => candidate.Id)
            .FirstOrDefault();
        var fled = false;
        // Captured first because a successful move changes CurrentLocationId.
        var departingLocationId = _player.CurrentLocationId;
        // The flee attempt is passed to ResolveCombatRound as a callback; fled records whether the
        // move really happened, so the arrival steps below run only then.
        ResolveCombatRound(encounter, () =>
        {
            if (exit is null)
            {
                _writeLine("There is nowhere to run.");
                return;
            }

            var moveResult = GameEngine.TryMove(_world, _save, _player, exit.Direction);
            if (moveResult.Result != GameEngine.MoveResult.Success)
            {
                _writeLine("You cannot break away in that direction.");
                return;
            }

            fled = true;
            _previousLocationId = departingLocationId;
            _lastAddressedNpcInstanceId = null;
            _writeLine("You break away and flee.");
        });

        if (fled)
        {
            AdvancePatrols();
            if (_printLocationAfterMove)
            {
                PrintLocation();
            }
            else
            {
                var location = GameEngine.GetCurrentLocation(_world, _player);
                _writeLine($"You reach {location.Name}.");
            }
            ApplyAndAnnounceArrivalTrigger();
            AnnounceEncounterIfNeeded();
        }

        _writeLine("");
    }

    private static ActiveMonsterCombatant? ResolveMonsterTarget(ActiveMonsterEncounter encounter, string? noun)
    {
        // Returns null when nothing is active, when no combatant matches the noun, or when a
        // selector points at a combatant that does not match.
        var active = encounter.Combatants.Where(IsCombatantActive).ToList();
        if (active.Count == 0)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(noun))
        {
            return active[0];
        }

        var words = noun.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        var selectedOrdinal = -1;
        // An ordinal word is removed from the noun before matching; positional words are tried
        // only when no ordinal word was found.
        foreach (var (word, value) in OrdinalSelectors)
        {
            if (!words.Remove(word))
            {
                continue;
            }

            selectedOrdinal = value;
            break;
        }

        var selectedPosition = -1;
        if (selectedOrdinal < 0)
        {
            foreach (var (word, value) in PositionSelectors)
            {
                if (!words.Remove(word))
                {
                    continue;
                }

                selectedPosition = value;
                break;
            }
        }

        // What is left must equal a name or alias, or that name plus "s", ignoring case; "rats"
        // matches a creature named "rat".
        var creatureNoun = string.Join(' ', words);
        var matching = active.Where(combatant => CreatureNames(combatant.Definition)
            .Any(candidate => string.Equals(candidate, creatureNoun, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate + "s", creatureNoun, StringComparison.OrdinalIgnoreCase))).ToList();
        if (matching.Count == 0)
        {
            return null;
        }

        if (selectedOrdinal > 0)
        {
            // Ordinals match the instance's SpawnOrdinal, not its place in the list.
            return matching.FirstOrDefault(combatant => combatant.Instance.SpawnOrdinal == selectedOrdinal);
        }

        if (selectedPosition < 0)
        {
            return matching[0];
        }

        // A position indexes the full active list, not the filtered matches, and the creature
        // there must also match the noun.
        return selectedPosition < active.Count && matching.Contains(active[selectedPosition])
            ? active[selectedPosition]
            : null;
    }

    /// <summary>
    /// Aliases are semicolon-separated; null aliases give just the name.
    /// </summary>
    private static IEnumerable<string> CreatureNames(MonsterDefinition definition) =>
        new[] { definition.Name }.Concat((definition.Aliases ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// All three are required: positive health, not defeated, not retreated.
    /// </summary>
    private static bool IsCombatantActive(ActiveMonsterCombatant combatant) =>
        combatant.Instance.CurrentHealth > 0 &&
        !combatant.Instance.IsDefeated &&
        !combatant.Instance.HasRetreated;

    internal static int CalculateMonsterBlockChance(MonsterDefinition monster, int attackingAttribute)
    {
        // Example: Defence 2, Resolve 3, attribute 4 gives 3 + (5 − 4) × 3 = 6 percent; attributes
        // below 1 count as 1, and the result stays within 0–35.
        return Math.Clamp(3 + ((monster.Defence + monster.Resolve - Math.Max(1, attackingAttribute)) * 3), 0, 35);
    }

    internal static (int Minimum, int Maximum) CalculateAttackerRange(
        IEnumerable<MonsterSpawnPoint> spawns,
        int authoredDefault)
    {
        // Duplicate spawns are counted once. The maximum is the lowest override, else the default,
        // clamped to 1–10; max overrides 4 and 6 with default 3 give 4. A minimum override of 5 is
        // clamped down to 4, and with no minimum override the minimum equals the maximum.
        var spawnList = spawns.DistinctBy(spawn => spawn.Id).ToList();
        var overrides = spawnList
            .Where(spawn => spawn.MaximumAttackersPerRoundOverride.HasValue)
            .Select(spawn => spawn.MaximumAttackersPerRoundOverride!.Value)
            .ToList();
        var maximum = Math.Clamp(overrides.Count > 0 ? overrides.Min() : authoredDefault, 1, 10);
        var minimumOverrides = spawnList
            .Where(spawn => spawn.MinimumAttackersPerRoundOverride.HasValue)
            .Select(spawn => spawn.MinimumAttackersPerRoundOverride!.Value)
            .ToList();
        var minimum = minimumOverrides.Count > 0
            ? Math.Clamp(minimumOverrides.Min(), 1, maximum)
            : maximum;
        return (minimum, maximum);
    }

    private static bool MonsterBlocks(MonsterDefinition monster, int attackingAttribute)
    {
        var blockChance = CalculateMonsterBlockChance(monster, attackingAttribute);
        // Next(100) yields 0–99, so blockChance reads as a percentage.
        return blockChance > 0 && Random.Shared.Next(100) < blockChance;
    }

    private static string DescribeCombatant(ActiveMonsterCombatant combatant, ActiveMonsterEncounter encounter)
    {
        var active = encounter.Combatants.Where(IsCombatantActive).ToList();
        // With one active combatant, or none, no placement word is added.
        if (active.Count <= 1)
        {
            return "the " + combatant.Definition.Name;
        }

        var placementIndex = active.FindIndex(candidate => candidate.Instance.Id == combatant.Instance.Id);
        // Indexes 5 and above all read "sixth".
        var placement = placementIndex switch
        {
            0 => "foremost",
            1 => "left-hand",
            2 => "right-hand",
            3 => "fourth",
            4 => "fifth",
            _ => "sixth"
        };
        return "the " + placement + " " + combatant.Definition.Name;
    }

    private static string Pluralize(string name, int count) =>
        count == 1 ? name : name.EndsWith('s') ? name : name + "s";
}
