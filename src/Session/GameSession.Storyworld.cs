/*
 * Handles three kinds of player action against the world database and the save database:
 * triggering an encounter generator by naming its trigger item, casting a spell from a carried
 * scroll, and awarding one-time Intelligence progress. World data is read with AsNoTracking, while
 * save entities (monster instances, story flags, item instances) are changed in the tracked save
 * context. Each one-time award is guarded by a story flag whose key embeds the door or NPC
 * definition id, so repeating the action awards nothing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession
{
    /// <summary>
    /// Returns false only when no generator here has a trigger item matching the noun. Every other
    /// outcome writes a message and returns true, including a generator with no candidates.
    /// </summary>
    private bool TryActivateEncounterGenerator(string noun)
    {
        var generators = this._world.EncounterGenerators
            .AsNoTracking()
            .Where(generator => generator.LocationId == this._player.CurrentLocationId)
            .ToList();
        if (generators.Count == 0) return false;

        var triggerIds = generators.Select(generator => generator.TriggerItemDefinitionId).Distinct().ToList();
        var triggers = this._world.ItemDefinitions
            .AsNoTracking()
            .Where(item => triggerIds.Contains(item.Id))
            .ToDictionary(item => item.Id);
        // A generator matches only when the typed noun names its trigger item by name or alias,
        // ignoring case. The first match in query order wins.
        var generator = generators.FirstOrDefault(candidate =>
            triggers.TryGetValue(candidate.TriggerItemDefinitionId, out var trigger)
            && CombatNameMatches(trigger, noun));
        if (generator is null) return false;

        var candidates = this._world.EncounterGeneratorCandidates
            .AsNoTracking()
            .Where(candidate => candidate.EncounterGeneratorId == generator.Id)
            .ToList();
        if (candidates.Count == 0)
        {
            this._writeLine("This encounter generator has no candidates. Add a candidate in World Builder.");
            return true;
        }

        var spawnIds = candidates.Select(candidate => candidate.MonsterSpawnPointId).ToList();
        // A creature still active, not defeated and not retreated from any of this generator's
        // spawn points blocks a new spawn, and the generator's ActiveEncounterText is shown
        // instead.
        var hasActiveEncounter = this._save.MonsterInstances.Any(instance =>
            spawnIds.Contains(instance.SourceSpawnPointId)
            && instance.IsActive && !instance.IsDefeated && !instance.HasRetreated);
        if (hasActiveEncounter)
        {
            this._writeLine(generator.ActiveEncounterText);
            this._writeLine("");
            return true;
        }

        // Every earlier instance from these spawn points is deleted, including defeated or
        // retreated ones, so a fresh group replaces any leftovers.
        var instances = this._save.MonsterInstances.Where(instance => spawnIds.Contains(instance.SourceSpawnPointId)).ToList();
        this._save.MonsterInstances.RemoveRange(instances);
        var totalWeight = candidates.Sum(candidate => candidate.SelectionWeight);
        // Weighted pick: with weights 3 and 1 the total is 4. A roll of 2 gives 2-3=-1, so the
        // first is chosen. A roll of 3 gives 0 then -1, so the second is chosen. Each candidate
        // subtracts at least 1, and candidates[0] is the fallback.
        var roll = Random.Shared.Next(totalWeight);
        var selected = candidates[0];
        foreach (var candidate in candidates)
        {
            roll -= Math.Max(1, candidate.SelectionWeight);
            if (roll >= 0) continue;
            selected = candidate;
            break;
        }
        var spawn = this._world.MonsterSpawnPoints.AsNoTracking().Single(item => item.Id == selected.MonsterSpawnPointId);
        var monster = this._world.MonsterDefinitions.AsNoTracking().Single(item => item.Id == spawn.MonsterDefinitionId);
        // The upper bound of Next is exclusive, hence the +1. For minimum 2 and maximum 4 this is
        // Next(2,5), giving 2 to 4. A maximum below the minimum collapses to exactly the minimum,
        // and the lower bound is at least 1.
        var groupSize = Random.Shared.Next(
            Math.Max(1, selected.MinimumGroupSize),
            Math.Max(selected.MinimumGroupSize, selected.MaximumGroupSize) + 1);
        for (var ordinal = 1; ordinal <= groupSize; ordinal++)
        {
            // Creatures are placed at the generator's TargetLocationId, which need not be the
            // player's location. SpawnOrdinal counts from 1 to tell group members apart.
            this._save.MonsterInstances.Add(new MonsterInstance
            {
                MonsterDefinitionId = monster.Id,
                SourceSpawnPointId = spawn.Id,
                SpawnOrdinal = ordinal,
                LocationId = generator.TargetLocationId,
                CurrentHealth = spawn.MaxHealthOverride ?? monster.MaxHealth
            });
        }
        this._save.SaveChanges();
        this._hasUnsavedChanges = true;
        // The {count} and {creature} placeholders in the activation text become the group size and
        // the monster definition's name.
        this._writeLine(generator.ActivationText
            .Replace("{count}", groupSize.ToString())
            .Replace("{creature}", monster.Name));
        this._writeLine("");
        return true;
    }

    /// <summary>
    /// lockedBefore holds door ids that were locked earlier. Any that GameEngine now reports as
    /// unlocked counts as solved, fires the UnlockDoor story event, and grants DecipherProgress
    /// once per door.
    /// </summary>
    private void AwardNewlySolvedPuzzleProgress(IReadOnlySet<int> lockedBefore)
    {
        foreach (var doorId in lockedBefore)
        {
            var door = this._world.Doors.AsNoTracking().Single(item => item.Id == doorId);
            if (GameEngine.IsDoorLocked(this._world, this._save, doorId, door.StartsLocked)) continue;

            var flag = $"progress:intelligence:puzzle-door:{doorId}";
            if (this._save.StoryFlags.Any(item => item.Key == flag)) continue;

            this._save.StoryFlags.Add(new StoryFlag { Key = flag });
            RunStoryEvent("UnlockDoor", doorId);
            AwardAttributeProgress("Intelligence", this._worldRules.DecipherProgress);
            this._hasUnsavedChanges = true;
        }
    }

    private void AwardNpcLoreProgress(int? npcInstanceId)
    {
        if (npcInstanceId is not { } instanceId) return;
        var npcInstance = this._save.NpcInstances.AsNoTracking().SingleOrDefault(item => item.Id == instanceId);
        if (npcInstance is null) return;

        // The flag is keyed by NPC definition, not instance, so a second instance of the same NPC
        // grants no further lore progress.
        var flag = $"progress:intelligence:npc-lore:{npcInstance.NpcDefinitionId}";
        if (this._save.StoryFlags.Any(item => item.Key == flag)) return;

        this._save.StoryFlags.Add(new StoryFlag { Key = flag });
        AwardAttributeProgress("Intelligence", this._worldRules.NpcLoreProgress);
        this._hasUnsavedChanges = true;
        // Unlike the door award, this saves the save context straight away.
        this._save.SaveChanges();
    }

    private void ResolveCast(ParsedCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.Noun))
        {
            this._writeLine("Cast which spell?");
            this._writeLine("");
            return;
        }
        var carried = this._save.ItemInstances.Where(item => item.IsInInventory).ToList();
        var carriedIds = carried.Select(item => item.ItemDefinitionId).Distinct().ToList();
        // Scroll definitions share ids with item definitions, so a carried item counts as a scroll
        // when its ItemDefinitionId equals a scroll's Id.
        var scrolls = this._world.SpellScrollDefinitions.AsNoTracking().Where(scroll => carriedIds.Contains(scroll.Id)).ToList();
        var spells = this._world.SpellDefinitions.AsNoTracking().Where(spell => scrolls.Select(scroll => scroll.SpellDefinitionId).Contains(spell.Id)).ToList();
        // The noun may name either the scroll or its spell. With several carried copies of one
        // scroll, the first carried copy is the one checked and spent.
        var matches = scrolls.Join(
                spells,
                scroll => scroll.SpellDefinitionId,
                spell => spell.Id,
                (scroll, spell) => new { scroll, spell })
            .Where(item => CombatNameMatches(item.scroll, command.Noun) || MagicNameMatches(item.spell, command.Noun))
            .Select(item => new { item.scroll, item.spell, instance = carried.First(instance => instance.ItemDefinitionId == item.scroll.Id) })
            .ToList();
        if (matches.Count == 0)
        {
            this._writeLine("You are not carrying a scroll for that spell.");
            this._writeLine("");
            return;
        }
        if (matches.Count > 1)
        {
            this._writeLine("Which spell do you mean: " + string.Join(" or ", matches.Select(item => item.spell.Name)) + "?");
            this._writeLine("");
            return;
        }
        var selected = matches[0];
        // A null UsesRemaining counts as zero, so such a scroll reads as depleted.
        if ((selected.instance.UsesRemaining ?? 0) <= 0)
        {
            this._writeLine($"The {selected.scroll.Name} is depleted and must be recharged.");
            this._writeLine("");
            return;
        }
        var spell = selected.spell;
        var isShield = spell.EffectType.Equals("Shield", StringComparison.OrdinalIgnoreCase);
        var isHeal = spell.EffectType.Equals("Heal", StringComparison.OrdinalIgnoreCase);
        // A heal at full health is refused before any charge or combat turn is used.
        if (isHeal && this._player.CurrentHealth >= this._player.MaximumHealth)
        {
            this._writeLine("You are already at full health.");
            this._writeLine("");
            return;
        }
        var encounter = GetActiveEncounter();
        var target = (ActiveMonsterCombatant?)null;
        var targets = new List<ActiveMonsterCombatant>();
        if (!isShield && !isHeal)
        {
            if (encounter is null)
            {
                this._writeLine("There is no suitable target here.");
                this._writeLine("");
                return;
            }
            target = ResolveMonsterTarget(encounter, command.Target);
            if (target is null)
            {
                this._writeLine("You don't see that target here.");
                this._writeLine("");
                return;
            }
            var active = encounter.Combatants.Where(IsCombatantActive).ToList();
            // For AreaLimited, ordering by the bool puts the named target first, and the stable
            // sort keeps encounter order for the rest. With MaximumTargets 3 and five active
            // creatures, the target and the next two are hit. The count is clamped to 1 to 10.
            targets = spell.TargetMode switch
            {
                "AreaAll" => active,
                "AreaLimited" => active.OrderByDescending(c => c.Instance.Id == target.Instance.Id).Take(Math.Clamp(spell.MaximumTargets, 1, 10)).ToList(),
                _ => [target]
            };
        }
        // Outside an encounter (only shield or heal get here) the scroll takes effect at once and
        // is saved. Otherwise it is passed as a delegate, so its timing is left to
        // ResolveCombatRound.
        if (encounter is null)
        {
            ApplyScrollUse(selected.scroll, selected.instance);
            this._save.SaveChanges();
        }
        else ResolveCombatRound(encounter, () => ApplyScrollUse(selected.scroll, selected.instance));
        this._hasUnsavedChanges = true;
        this._writeLine("");

        // Casting spends one charge, then works like a creature's spell with the player as caster:
        // a shield or heal on the player, otherwise a resistance roll per target and damage less
        // any shield the creature holds.
        void ApplyScrollUse(SpellScrollDefinition scroll, ItemInstance instance)
        {
            // The charge is spent before any effect, so a cast that every target resists still
            // uses it.
            instance.UsesRemaining = (instance.UsesRemaining ?? 0) - 1;
            string CastText(string text, string targetName) => text.Replace("{spell}", spell.Name).Replace("{target}", targetName);
            if (isShield)
            {
                // Integer division halves Intelligence: BasePower 3 with Intelligence 5 gives
                // 3+2=5 protection, never below 1, lasting at least one round.
                this._player.ShieldProtection = Math.Max(1, spell.BasePower + this._player.Intelligence / 2);
                this._player.ShieldRoundsRemaining = Math.Max(1, spell.DurationRounds);
                this._writeLine(CastText(spell.PlayerCastText, "yourself"));
                return;
            }
            if (isHeal)
            {
                var healing = CalculateSpellHealing(this._player.CurrentHealth, this._player.MaximumHealth, spell.BasePower, this._player.Intelligence / 2);
                this._player.CurrentHealth += healing;
                this._writeLine(CastText(spell.PlayerCastText, "yourself") + $" You recover {healing} health.");
                return;
            }
            // Targets are filtered for activity again when the cast runs, so a creature no longer
            // active by then is skipped.
            foreach (var combatant in targets.Where(IsCombatantActive))
            {
                var targetName = DescribeCombatant(combatant, encounter!);
                this._writeLine(CastText(spell.PlayerCastText, targetName));
                // Both sides add 1d6, and ties go to the creature.
                var defence = GetMonsterResistance(combatant.Definition, spell.ResistanceAttribute) + Random.Shared.Next(1, 7);
                // Example: resistance 4 plus a roll of 3 makes 7, and power 2 plus Intelligence 3
                // plus a roll of 2 makes 7, so the spell is resisted.
                var attack = spell.BasePower + this._player.Intelligence + Random.Shared.Next(1, 7);
                if (defence >= attack)
                {
                    this._writeLine(Capitalize(CastText(spell.PlayerResistedText, targetName)));
                    continue;
                }
                var shield = combatant.Instance.ShieldRoundsRemaining > 0 ? combatant.Instance.ShieldProtection : 0;
                // Damage is BasePower plus Intelligence, at least 1, minus the creature's shield
                // only while its shield rounds last, and never below 0. Power 2 and Intelligence 3
                // against shield 4 deal 1. Against shield 6 they deal 0, which is still reported.
                var damage = Math.Max(0, Math.Max(1, spell.BasePower + this._player.Intelligence) - shield);
                combatant.Instance.CurrentHealth = Math.Max(0, combatant.Instance.CurrentHealth - damage);
                this._writeLine($"{Capitalize(targetName)} takes {damage} damage.");
                // A surviving creature may have its spell interrupted by the damage, while one
                // brought to 0 health is resolved as a victory.
                if (combatant.Instance.CurrentHealth > 0) TryInterruptCreatureSpell(combatant, damage);
                else ResolveVictory(encounter!, combatant);
            }
        }
    }
}
