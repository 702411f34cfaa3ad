/*
 * Covers four jobs: recharging carried spell scrolls at an NPC service, creature spellcasting in
 * combat, interrupting a creature's cast, and turning a bare typed name into a named-route move.
 * World data is read with AsNoTracking, while save entities such as item instances, monster spell
 * states and the player are changed in place through _save. On a creature's turn,
 * TryResolveCreatureSpellAction either advances a multi-round cast, starts one, or casts at once
 * through ResolveCreatureSpell. TryInterruptCreatureSpell can cancel a cast in progress and
 * records the monster in _spellInterruptedBeforeCreatureTurn, and FormatCreatureSpellText fills
 * every message template.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession
{
    private void ResolveRecharge(ParsedCommand command)
    {
        // When the location blocks interaction, the command ends here, before any lookup, payment
        // or message below.
        if (TryBlockLocationInteraction())
            return;

        if (string.IsNullOrWhiteSpace(command.Noun))
        {
            _writeLine("Recharge which scroll?");
            _writeLine("");
            return;
        }

        // An NPC counts as present when it has a spawn point at the player's location, and the set
        // of definition ids lets the service lookup match any of them.
        var presentNpcIds = _world.NpcSpawnPoints
            .AsNoTracking()
            .Where(spawn => spawn.LocationId == _player.CurrentLocationId)
            .Select(spawn => spawn.NpcDefinitionId)
            .ToHashSet();

        // If several present NPCs offer recharging, FirstOrDefault takes whichever the query
        // returns first, and only that service's text is shown.
        var service = _world.SpellRechargeServices
            .AsNoTracking()
            .FirstOrDefault(candidate => presentNpcIds.Contains(candidate.NpcDefinitionId));

        if (service is null)
        {
            _writeLine("Nobody here can recharge magical scrolls.");
            _writeLine("");
            return;
        }

        // The ids are made distinct before the database filter, so carrying three copies of one
        // scroll still sends that id once.
        var carried = _save.ItemInstances.Where(item => item.IsInInventory).ToList();
        var carriedIds = carried.Select(item => item.ItemDefinitionId).Distinct().ToList();
        var scrolls = _world.SpellScrollDefinitions
            .AsNoTracking()
            .Where(scroll => carriedIds.Contains(scroll.Id))
            .ToList();
        var spells = _world.SpellDefinitions
            .AsNoTracking()
            .Where(spell => scrolls.Select(scroll => scroll.SpellDefinitionId).Contains(spell.Id))
            .ToList();

        // Each scroll is paired with its spell, and either the spell name or alias or the scroll
        // name can match. The instance is the first carried copy of that scroll, so with two
        // copies only that one is recharged.
        var target = scrolls.Join(
                spells,
                scroll => scroll.SpellDefinitionId,
                spell => spell.Id,
                (scroll, spell) => new { scroll, spell })
            .Where(a => MagicNameMatches(a.spell, command.Noun) || CombatNameMatches(a.scroll, command.Noun))
            .Select(a => (a.scroll, a.spell, instance: carried.First(item => item.ItemDefinitionId == a.scroll.Id)))
            .FirstOrDefault();

        // When nothing matched, FirstOrDefault yields the default tuple, whose scroll is null.
        if (target.scroll is null)
        {
            _writeLine("You are not carrying that spell scroll.");
            _writeLine("");
            return;
        }

        // A null UsesRemaining counts as zero charges. With MaximumCharges 5 and 2 uses left, 3
        // charges are missing; if uses exceed the maximum, the clamp gives 0 and the scroll is
        // reported full.
        var missingCharges = Math.Max(0, target.scroll.MaximumCharges - (target.instance.UsesRemaining ?? 0));

        if (missingCharges == 0)
        {
            _writeLine($"The {target.scroll.Name} is already fully charged.");
            _writeLine("");
            return;
        }

        // A negative per-charge cost is clamped to 0, which makes the recharge free. For example,
        // 3 missing charges at 4 each cost 12.
        var cost = missingCharges * Math.Max(0, target.scroll.RechargeCostPerCharge);
        var defaultResource = GameEngine.GetDefaultResource(_world);
        var currentResource = GameEngine.GetResourceAmount(_save, _player, defaultResource);

        // Payment is all or nothing, so a partial recharge is never offered.
        if (currentResource < cost)
        {
            _writeLine($"A full recharge costs {GameEngine.FormatResource(defaultResource, cost)}; you have {GameEngine.FormatResource(defaultResource, currentResource)}.");
            _writeLine("");
            return;
        }

        // The resource is deducted first, then the scroll is filled to its maximum, and both
        // changes are persisted by the SaveChanges below.
        GameEngine.ChangeResource(_world, _save, _player, defaultResource, -cost);
        target.instance.UsesRemaining = target.scroll.MaximumCharges;

        _writeLine(service.ServiceText);
        _writeLine($"The {target.scroll.Name} now holds {target.scroll.MaximumCharges} charges. You pay {GameEngine.FormatResource(defaultResource, cost)}.");
        _writeLine("");
        _hasUnsavedChanges = true;
        _save.SaveChanges();
    }

    /// <summary>
    /// Returns true when the creature's turn is spent on magic, whether continuing, starting or
    /// finishing a cast, and false when it should act some other way.
    /// </summary>
    private bool TryResolveCreatureSpellAction(ActiveMonsterCombatant combatant, ActiveMonsterEncounter encounter)
    {
        var loadout = _world.MonsterSpells
            .AsNoTracking()
            .Where(item => item.MonsterDefinitionId == combatant.Definition.Id)
            .ToList();
        if (loadout.Count == 0)
            return false;

        var states = _save.MonsterSpellStates
            .Where(state => state.MonsterInstanceId == combatant.Instance.Id)
            .ToList();

        // A state row is created for each loadout spell that lacks one. It goes into both the
        // context and the local list, so the Single lookups below always find it.
        foreach (var spell in loadout.Where(spell => states.All(state => state.MonsterSpellId != spell.Id)))
        {
            var fresh = new MonsterSpellState
            {
                MonsterInstanceId = combatant.Instance.Id,
                MonsterSpellId = spell.Id
            };
            _save.MonsterSpellStates.Add(fresh);
            states.Add(fresh);
        }

        // Cooldowns tick once per call, before availability is checked. A spell set to
        // CooldownRounds 2 drops to 1 on the next call and to 0 on the one after, when it is
        // offered again.
        foreach (var state in states.Where(state => state.CooldownRemaining > 0))
        {
            state.CooldownRemaining--;
        }

        var casting = states.FirstOrDefault(state => state.IsCasting);
        if (casting is not null)
        {
            // With CastingRounds 2, starting the cast sets 2; the next call drops it to 1 and
            // spends the turn, and the call after drops it to 0 and resolves the spell.
            casting.CastingRoundsRemaining--;
            if (casting.CastingRoundsRemaining > 0)
                return true;

            var use = loadout.Single(item => item.Id == casting.MonsterSpellId);
            casting.IsCasting = false;
            // The cooldown begins only when a cast completes, not when it starts.
            casting.CooldownRemaining = use.CooldownRounds;
            ResolveCreatureSpell(combatant, use);
            return true;
        }

        // Keyed by id so the availability filter can skip loadout entries whose definition is
        // absent.
        var spellDefinitions = _world.SpellDefinitions
            .AsNoTracking()
            .Where(definition => loadout.Select(use => use.SpellDefinitionId).Contains(definition.Id))
            .ToDictionary(definition => definition.Id);

        // A spell is never offered when its definition is missing; otherwise Heal is offered only
        // below max health and Shield only while no shield is active.
        var available = loadout
            .Where(use =>
                states.Single(state => state.MonsterSpellId == use.Id).CooldownRemaining == 0
                && (spellDefinitions.TryGetValue(use.SpellDefinitionId, out var definition) &&
                    (!definition.EffectType.Equals("Heal", StringComparison.OrdinalIgnoreCase) ||
                     combatant.Instance.CurrentHealth < combatant.Definition.MaxHealth) &&
                    (!definition.EffectType.Equals("Shield", StringComparison.OrdinalIgnoreCase) ||
                     combatant.Instance.ShieldRoundsRemaining <= 0)))
            .ToList();

        // A role of "Magic" or "Magic User", ignoring case, gives a 75% cast chance; any other
        // role, including a null one, gives 35%.
        var role = combatant.Definition.CombatRole;
        var castChance = role is not null &&
            (role.Equals("Magic", StringComparison.OrdinalIgnoreCase) ||
             role.Equals("Magic User", StringComparison.OrdinalIgnoreCase))
            ? 75
            : 35;
        // Next(100) returns 0 to 99, so a roll below castChance casts. With no spell available the
        // creature never casts, whatever the roll.
        if (available.Count == 0 || Random.Shared.Next(100) >= castChance)
            return false;

        // Weighted pick in which weights below 1 count as 1. With weights 3 and 1 the total is 4:
        // rolls 0 to 2 pick the first spell and roll 3 picks the second.
        var totalWeight = available.Sum(item => Math.Max(1, item.SelectionWeight));
        var roll = Random.Shared.Next(totalWeight);
        var selected = available[^1];

        foreach (var use in available)
        {
            roll -= Math.Max(1, use.SelectionWeight);
            if (roll < 0)
            {
                selected = use;
                break;
            }
        }

        var selectedState = states.Single(state => state.MonsterSpellId == selected.Id);
        // A spell with casting rounds only starts here, showing its casting text; its effect comes
        // on a later call.
        if (selected.CastingRounds > 0)
        {
            selectedState.IsCasting = true;
            selectedState.CastingRoundsRemaining = selected.CastingRounds;
            var spell = _world.SpellDefinitions.AsNoTracking().Single(item => item.Id == selected.SpellDefinitionId);
            _writeLine(FormatCreatureSpellText(selected.CastingText, combatant, spell, damage: 0));
        }
        else
        {
            // An instant spell starts its cooldown and takes effect in the same turn.
            selectedState.CooldownRemaining = selected.CooldownRounds;
            ResolveCreatureSpell(combatant, selected);
        }

        return true;
    }

    private void ResolveCreatureSpell(
        ActiveMonsterCombatant caster,
        MonsterSpell use)
    {
        // Shield and Heal act on the caster; any other effect type is treated as an attack on the
        // player.
        var spell = _world.SpellDefinitions.AsNoTracking().Single(item => item.Id == use.SpellDefinitionId);

        if (spell.EffectType.Equals("Shield", StringComparison.OrdinalIgnoreCase))
        {
            // Protection is base power plus modifier plus half Intelligence, at least 1. Base 3,
            // modifier 1 and Intelligence 7 give 3 + 1 + 3 = 7.
            caster.Instance.ShieldProtection = Math.Max(
                1,
                spell.BasePower + use.PowerModifier + caster.Definition.Intelligence / 2);
            caster.Instance.ShieldRoundsRemaining = Math.Max(1, spell.DurationRounds);
            _writeLine(FormatCreatureSpellText(
                use.CompletionText,
                caster,
                spell,
                damage: 0,
                protection: caster.Instance.ShieldProtection,
                rounds: caster.Instance.ShieldRoundsRemaining));
            return;
        }

        if (spell.EffectType.Equals("Heal", StringComparison.OrdinalIgnoreCase))
        {
            // Healing is capped at the caster's missing health, so CurrentHealth never exceeds
            // MaxHealth here.
            var healing = CalculateSpellHealing(
                caster.Instance.CurrentHealth,
                caster.Definition.MaxHealth,
                spell.BasePower + use.PowerModifier,
                caster.Definition.Intelligence / 2);
            caster.Instance.CurrentHealth += healing;
            _writeLine(FormatCreatureSpellText(
                use.CompletionText,
                caster,
                spell,
                damage: 0,
                healing: healing));
            return;
        }
        // The player's resistance plus a d6 is set against spell power plus Intelligence plus a
        // d6, and a tie goes to the player.
        var defence = GetPlayerResistance(spell.ResistanceAttribute) + Random.Shared.Next(1, 7);
        var attack = spell.BasePower + use.PowerModifier + caster.Definition.Intelligence + Random.Shared.Next(1, 7);

        if (defence >= attack)
        {
            _writeLine(FormatCreatureSpellText(use.ResistedText, caster, spell, damage: 0));
            // Resisting a spell trains the attribute that was used to resist it.
            AwardAttributeProgress(spell.ResistanceAttribute, _worldRules.SpellResistanceProgress);
            return;
        }

        // Damage leaves out the dice rolls, and only an active player shield absorbs. For example,
        // raw 8 against protection 5 deals 3, and health never drops below 0.
        var rawDamage = Math.Max(1, spell.BasePower + use.PowerModifier + caster.Definition.Intelligence);
        var absorbed = _player.ShieldRoundsRemaining > 0 ? _player.ShieldProtection : 0;
        var damage = Math.Max(0, rawDamage - absorbed);
        _player.CurrentHealth = Math.Max(0, _player.CurrentHealth - damage);
        _writeLine(FormatCreatureSpellText(use.CompletionText, caster, spell, damage));
    }

    private void TryInterruptCreatureSpell(ActiveMonsterCombatant target, int damage)
    {
        // The monster filter runs in the query, and the IsCasting check runs in memory on the
        // loaded rows.
        var casting = _save.MonsterSpellStates
            .Where(state => state.MonsterInstanceId == target.Instance.Id)
            .ToList()
            .FirstOrDefault(state => state.IsCasting);
        if (casting is null)
            return;

        var use = _world.MonsterSpells.AsNoTracking().SingleOrDefault(item => item.Id == casting.MonsterSpellId);
        if (use is null || !use.CanBeInterrupted)
            return;

        // The chance is 20% plus 10 points per damage, held between 20 and 80: damage 0 gives 20,
        // 3 gives 50, and 6 or more gives 80.
        var chance = Math.Clamp(20 + damage * 10, 20, 80);
        if (Random.Shared.Next(100) >= chance)
            return;

        casting.IsCasting = false;
        casting.CastingRoundsRemaining = 0;
        // An interrupted spell always gets a cooldown of at least 1, even when its own cooldown is
        // zero.
        casting.CooldownRemaining = Math.Max(1, use.CooldownRounds);
        _spellInterruptedBeforeCreatureTurn.Add(target.Instance.Id);
        var spell = _world.SpellDefinitions.AsNoTracking().Single(item => item.Id == use.SpellDefinitionId);
        _writeLine(FormatCreatureSpellText(use.InterruptedText, target, spell, damage: 0));
    }

    private string FormatCreatureSpellText(
        string text,
        ActiveMonsterCombatant caster,
        SpellDefinition spell,
        int damage,
        int healing = 0,
        int protection = 0,
        int rounds = 0)
    {
        // Placeholders are replaced literally. {caster} becomes the capitalized "the " plus the
        // monster name, and any number not passed shows as 0.
        return text
            .Replace("{caster}", Capitalize("the " + caster.Definition.Name))
            .Replace("{spell}", spell.Name)
            .Replace("{damage}", damage.ToString())
            .Replace("{healing}", healing.ToString())
            .Replace("{protection}", protection.ToString())
            .Replace("{rounds}", rounds.ToString());
    }

    /// <summary>
    /// Healing is the smaller of the missing health and the requested amount, with the request at
    /// least 1. At 12 of 20 with power 5 and bonus 2 it returns min(8, 7) = 7; at full health it
    /// returns 0.
    /// </summary>
    internal static int CalculateSpellHealing(
        int currentHealth,
        int maximumHealth,
        int basePower,
        int aptitudeBonus)
    {
        var deficit = Math.Max(0, maximumHealth - currentHealth);
        var requested = Math.Max(1, basePower + aptitudeBonus);
        return Math.Min(deficit, requested);
    }

    /// <summary>
    /// The attribute is trimmed and compared in lower case, and any unrecognized name falls back to
    /// Intelligence.
    /// </summary>
    private int GetPlayerResistance(string attribute) => attribute.Trim().ToLowerInvariant() switch
    {
        "strength" => _player.Strength,
        "agility" => _player.Agility,
        "resolve" => _player.Resolve,
        _ => _player.Intelligence
    };

    private static int GetMonsterResistance(MonsterDefinition monster, string attribute) => attribute.Trim().ToLowerInvariant() switch
    {
        "strength" => monster.Strength,
        "agility" => monster.Quickness,
        "resolve" => monster.Resolve,
        _ => monster.Intelligence
    };

    private static bool MagicNameMatches(SpellDefinition spell, string noun)
    {
        // Matches the full name, a trailing word after a space, or any semicolon-separated alias,
        // all ignoring case; "bolt" matches "Fire Bolt".
        return spell.Name.Equals(noun, StringComparison.OrdinalIgnoreCase)
            || spell.Name.EndsWith(" " + noun, StringComparison.OrdinalIgnoreCase)
            || spell.Aliases.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Any(alias => alias.Equals(noun, StringComparison.OrdinalIgnoreCase));
    }

    private bool TryResolveBareNamedRouteCommand(string text, out ParsedCommand command)
    {
        command = new ParsedCommand { Type = CommandType.Unknown };
        // A name that normalizes to empty never matches, and the command stays Unknown.
        var target = NormalizeRouteName(text);
        if (target.Length == 0)
            return false;

        // Named routes leaving the current location are filtered in the query. AsEnumerable then
        // switches to memory for the discovery check and the name and alias comparison.
        var matches = _world.Exits
            .AsNoTracking()
            .Where(exit => exit.FromLocationId == _player.CurrentLocationId && exit.IsNamedRoute)
            .AsEnumerable()
            .Where(exit => GameEngine.IsExitDiscovered(_save, exit))
            .Where(exit =>
                NamedRouteIdentityMatches(exit.RouteName, target) ||
                SplitRouteAliases(exit.RouteAliases).Any(alias => NamedRouteIdentityMatches(alias, target)))
            .ToList();
        // Exactly one discovered route must match; no match or an ambiguous name returns false.
        if (matches.Count != 1)
            return false;

        // The noun keeps the trimmed text as typed, not the normalized form.
        command = new ParsedCommand
        {
            Type = CommandType.Move,
            Noun = text.Trim(),
            Verb = "route"
        };
        return true;
    }
}
