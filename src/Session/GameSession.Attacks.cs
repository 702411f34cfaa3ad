/*
 * Resolves the player's melee attacks, the creatures' counterattacks, and the equipping of weapons
 * and armour within a game session. An attack command first checks the encounter, the target and
 * the weapon, then passes a callback to ResolveCombatRound. That method rolls initiative for the
 * player and for a rotating subset of live creatures, then runs each turn in order. Each creature
 * turn picks a weighted attack that avoids repeating the previous one, rolls evasion against the
 * player's agility, and subtracts armour and shield mitigation. After the turns, shields on both
 * sides tick down and the save context is written. Equipping during an active encounter also costs
 * a combat round unless _foldCombatSetupIntoNextTurn is set.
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
    /// Checks the encounter, then the target, then the weapon. Any failure prints a message and a
    /// blank line and returns before a combat round is spent.
    /// </summary>
    private void ResolveAttack(ParsedCommand command)
    {
        var encounter = GetActiveEncounter();
        if (encounter is null) { _writeLine("There is nothing here you need to attack."); _writeLine(""); return; }
        var target = ResolveMonsterTarget(encounter, command.Noun);
        if (target is null) { _writeLine("You don't see that here."); _writeLine(""); return; }
        var selectedWeapon = ResolveAttackWeapon(command.Target, out var weaponError);
        if (weaponError is not null) { _writeLine(weaponError); _writeLine(""); return; }
        // The callback runs at the player's place in the initiative order, so creatures acting
        // earlier may already have made the chosen target inactive. In that case the first active
        // combatant is taken instead, and the swing is skipped if none remain.
        ResolveCombatRound(encounter, () => {
            if (!IsCombatantActive(target))
            {
                target = encounter.Combatants.FirstOrDefault(IsCombatantActive);
                if (target is null) return;
            }
            // Bare hands give one attack, and a weapon's AttacksPerRound is clamped to the range
            // 1–10.
            var attackCount = Math.Clamp(selectedWeapon?.AttacksPerRound ?? 1, 1, 10);
            for (var attackIndex = 0; attackIndex < attackCount; attackIndex++)
            {
                // An earlier swing in this loop may have finished off the target, so the target is
                // re-checked before every attack.
                if (!IsCombatantActive(target))
                {
                    target = encounter.Combatants.FirstOrDefault(IsCombatantActive);
                    if (target is null) break;
                }
                var targetName = DescribeCombatant(target, encounter);
                // Miss chance is 3% plus 3% per point the target's Quickness exceeds the player's
                // agility, clamped to 3–20. For example, Quickness 6 against agility 2 gives 3 +
                // 12 = 15%, and a more agile player always gets the 3% floor.
                var missPercent = Math.Clamp(3 + (target.Definition.Quickness - GetEffectivePlayerAgility()) * 3, 3, 20);
                if (Random.Shared.Next(100) < missPercent) { _writeLine(PickVariant(selectedWeapon?.MissTexts, "{target} evades your attack.").Replace("{target}", Capitalize(targetName)).Replace("{weapon}", selectedWeapon?.Name ?? "attack")); continue; }
                var blockedByMonster = MonsterBlocks(target.Definition, _player.Strength);
                // Damage is weapon damage × Strength + 1, minus half the target's Defence rounded
                // down, minus any active shield, with a minimum of 1. Bare hands count as weapon
                // damage 1. For example, damage 3, Strength 2 and Defence 5 with no shield give 6
                // + 1 − 2 = 5.
                var damage = Math.Max(1, (selectedWeapon?.Damage ?? 1) * _player.Strength + 1 - (int)Math.Floor(target.Definition.Defence * 0.5) - (target.Instance.ShieldRoundsRemaining > 0 ? target.Instance.ShieldProtection : 0));
                // A block halves the damage, rounding up, so 5 becomes 3 and 1 stays 1.
                if (blockedByMonster) damage = Math.Max(1, (int)Math.Ceiling(damage * 0.5));
                target.Instance.CurrentHealth = Math.Max(0, target.Instance.CurrentHealth - damage);
                var verb = command.Verb switch { "kick" => "kick", "punch" => "punch", "stab" => "stab", "slash" => "slash", _ => "strike" };
                var weaponPart = selectedWeapon is null ? "" : $" with your {selectedWeapon.Name}";
                // A plain "attack" command, or no verb at all, draws a random verb from the
                // weapon's AttackVerbs. Named verbs such as kick or stab are used as typed, and
                // any other verb becomes "strike".
                _writeLine(PickVariant(selectedWeapon?.HitTexts, "You {verb} {target}{weaponPart}, dealing {damage} damage.")
                    .Replace("{verb}", command.Verb is "attack" or null ? PickAttackVerb(selectedWeapon?.AttackVerbs, "strike") : verb)
                    .Replace("{target}", targetName)
                    .Replace("{weapon}", selectedWeapon?.Name ?? "bare hands")
                    .Replace("{weaponPart}", weaponPart)
                    .Replace("{damage}", damage.ToString()));
                if (blockedByMonster) _writeLine($"{Capitalize(targetName)} blocks part of the blow.");
                // Only a target that survived the hit gets the chance to have its spell
                // interrupted.
                if (target.Instance.CurrentHealth > 0) TryInterruptCreatureSpell(target, damage);
                AwardAttributeProgress("Strength", _worldRules.PhysicalAttackProgress);
                // Health is clamped at zero above, so an exact comparison catches every kill.
                if (target.Instance.CurrentHealth == 0) ResolveVictory(encounter, target);
            }
        });
        _writeLine("");
    }

    /// <summary>
    /// Resets the per-round flags, chooses which creatures attack this round, and interleaves them
    /// with the player's action by initiative. It then ticks shields and saves. talkedTo and
    /// spokenTopic are set only when the player's action was speech.
    /// </summary>
    private void ResolveCombatRound(ActiveMonsterEncounter encounter, Action playerAction, ActiveMonsterCombatant? talkedTo = null, string? spokenTopic = null)
    {
        _combatRoundSoundClaimed = false;
        _spellInterruptedBeforeCreatureTurn.Clear();
        var startingLocationId = _player.CurrentLocationId;
        var liveCreatures = encounter.Combatants.Where(IsCombatantActive).ToList();
        // Uses the world's configured attacker cap, falling back to the default when there is no
        // metadata row or the value is null.
        var maximumAttackers = _world.WorldMetadata.AsNoTracking().Select(item => (int?)item.MaximumAttackersPerRound).FirstOrDefault() ?? WorldMetadata.DefaultMaximumAttackersPerRound;
        var (minimumAttackers, maximumLocalAttackers) = CalculateAttackerRange(liveCreatures.Select(item => item.SpawnPoint), maximumAttackers);
        // Random.Next excludes its upper bound, so the +1 makes maximumLocalAttackers reachable.
        var attackerCount = Random.Shared.Next(minimumAttackers, maximumLocalAttackers + 1);
        var participatingCreatures = new List<ActiveMonsterCombatant>();
        if (liveCreatures.Count > 0)
        {
            // Attackers are taken in consecutive order from a rotating offset, wrapping around the
            // list. For example, with 4 live creatures, an offset of 3 and 2 attackers, indices 3
            // and 0 act, and the next round starts at (3 + 2) % 4 = 1.
            var start = _attackerRotationOffset % liveCreatures.Count;
            for (var offset = 0; offset < Math.Min(attackerCount, liveCreatures.Count); offset++) participatingCreatures.Add(liveCreatures[(start + offset) % liveCreatures.Count]);
            _attackerRotationOffset = (start + participatingCreatures.Count) % liveCreatures.Count;
        }
        // Initiative is Quickness + 1d6 for creatures and agility + 1d6 for the player, whose turn
        // is the entry with a null combatant. Highest initiative goes first, and ties are broken
        // by a random key.
        var turns = participatingCreatures.Select(combatant => new CombatTurn(combatant, combatant.Definition.Quickness + Random.Shared.Next(1, 7), Random.Shared.Next()))
            .Append(new CombatTurn(null, GetEffectivePlayerAgility() + Random.Shared.Next(1, 7), Random.Shared.Next()))
            .OrderByDescending(turn => turn.Initiative).ThenBy(turn => turn.TieBreaker).ToList();
        var playerActed = false;
        var talkedToActed = false;
        foreach (var turn in turns)
        {
            if (turn.Combatant is null) { if (_player.CurrentHealth <= 0) continue; playerAction(); playerActed = true; continue; }
            // Creature turns are skipped if the creature is no longer active, if the player is
            // dead, or if the player's location changed during the round.
            if (!IsCombatantActive(turn.Combatant) || _player.CurrentHealth <= 0 || _player.CurrentLocationId != startingLocationId) continue;
            // A creature that was spoken to, acting after the player has spoken, resolves the talk
            // outcome first. If that returns false, it attacks as usual. Acting before the player,
            // it simply attacks.
            if (playerActed && talkedTo is not null && talkedTo.Instance.Id == turn.Combatant.Instance.Id)
            {
                if (!ResolveCreatureTalkOutcome(turn.Combatant, spokenTopic)) ResolveCreatureAttack(turn.Combatant, encounter);
                talkedToActed = true;
                continue;
            }
            ResolveCreatureAttack(turn.Combatant, encounter);
        }
        // If the spoken-to creature got no turn after the speech, a Retreat or keyword outcome is
        // still applied once the turns are over.
        if (talkedTo is not null && !talkedToActed && IsCombatantActive(talkedTo) && (talkedTo.Definition.TalkOutcome.Equals("Retreat", StringComparison.OrdinalIgnoreCase) || IsKeywordTalkOutcome(talkedTo.Definition.TalkOutcome))) ResolveCreatureTalkOutcome(talkedTo, spokenTopic);
        // Shields last a set number of rounds. Their protection is zeroed on the round the counter
        // reaches zero.
        if (_player.ShieldRoundsRemaining > 0)
        {
            _player.ShieldRoundsRemaining--;
            if (_player.ShieldRoundsRemaining == 0) { _player.ShieldProtection = 0; _writeLine("The magical shield fades."); }
        }
        foreach (var combatant in encounter.Combatants.Where(IsCombatantActive).Where(item => item.Instance.ShieldRoundsRemaining > 0))
        {
            combatant.Instance.ShieldRoundsRemaining--;
            if (combatant.Instance.ShieldRoundsRemaining == 0) { combatant.Instance.ShieldProtection = 0; _writeLine($"The shield around the {combatant.Definition.Name} fades."); }
        }
        // Both creature turns and player actions change tracked entities, so the round always ends
        // with a save.
        _hasUnsavedChanges = true;
        _save.SaveChanges();
    }

    private void ResolveCreatureAttack(ActiveMonsterCombatant combatant, ActiveMonsterEncounter encounter)
    {
        // Remove consumes the interrupt flag, so an interrupted creature loses exactly one turn.
        if (_spellInterruptedBeforeCreatureTurn.Remove(combatant.Instance.Id)) return;
        // A spell action, when one resolves, replaces the physical attack for this turn.
        if (TryResolveCreatureSpellAction(combatant, encounter)) { _hasUnsavedChanges = true; return; }
        var attack = PickWeightedAttack(_world.MonsterAttacks.AsNoTracking().Where(candidate => candidate.MonsterDefinitionId == combatant.Definition.Id).ToList(), combatant.Instance.LastMonsterAttackId);
        TryPlayFirstCombatSound(attack?.SoundEffectPath);
        var attackerName = Capitalize(DescribeCombatant(combatant, encounter));
        // Evade chance is 15% plus 4% per point the player's agility exceeds the creature's
        // Quickness plus the attack's AccuracyModifier, clamped to 10–50. For example, agility 5,
        // Quickness 3 and modifier 1 give 15 + 4 = 19%.
        var evadePercent = Math.Clamp(15 + (GetEffectivePlayerAgility() - combatant.Definition.Quickness - (attack?.AccuracyModifier ?? 0)) * 4, 10, 50);
        // The attack id is recorded even on a miss, so the next weighted pick still avoids
        // repeating it.
        if (Random.Shared.Next(100) < evadePercent) { _writeLine((attack?.MissText ?? "You evade {attacker}'s attack.").Replace("{attacker}", attackerName)); combatant.Instance.LastMonsterAttackId = attack?.Id; AwardAttributeProgress("Agility", _worldRules.EvadeProgress); _hasUnsavedChanges = true; return; }
        var armour = GetEquippedArmor();
        var mitigation = armour.Sum(item => item.Protection) + (_player.ShieldRoundsRemaining > 0 ? _player.ShieldProtection : 0);
        // Damage is Attack × Strength × multiplier × 0.5 rounded up, minus the protection of all
        // worn armour and any active shield, with a minimum of 1. For example, Attack 4, Strength
        // 3 and multiplier 1.5 give 9, and 4 points of armour bring that down to 5.
        var damage = Math.Max(1, (int)Math.Ceiling(combatant.Definition.Attack * combatant.Definition.Strength * (attack?.DamageMultiplier ?? 1.0) * 0.5) - mitigation);
        _player.CurrentHealth = Math.Max(0, _player.CurrentHealth - damage);
        // Lists every worn piece, using "blunts" for one piece and "blunt" for several.
        var armourText = armour.Count == 0 ? "" : $" Your {string.Join(" and ", armour.Select(item => item.Name))} {(armour.Count == 1 ? "blunts" : "blunt")} the blow.";
        _writeLine((attack?.HitText ?? "{attacker} attacks you, dealing {damage} damage.").Replace("{attacker}", attackerName).Replace("{damage}", damage.ToString()) + armourText);
        combatant.Instance.LastMonsterAttackId = attack?.Id;
        _hasUnsavedChanges = true;
    }

    /// <summary>
    /// Only the first attack with a sound in each round claims the flag. Any exception from
    /// resolving or playing the sound is swallowed, so the round carries on.
    /// </summary>
    private void TryPlayFirstCombatSound(string? relativePath)
    {
        if (_combatRoundSoundClaimed || string.IsNullOrWhiteSpace(relativePath)) return;
        _combatRoundSoundClaimed = true;
        try { _playCombatSound?.Invoke(AdventureAssetPaths.Resolve(_worldPath, AdventureAssetKind.SoundEffectAudio, relativePath)); } catch { }
    }

    /// <summary>
    /// With no weapon named, returns the equipped weapon, or null for bare hands. Otherwise the
    /// name must match exactly one carried weapon definition, and error explains whether nothing, a
    /// non-weapon or several weapons matched.
    /// </summary>
    private WeaponDefinition? ResolveAttackWeapon(string? requested, out string? error)
    {
        error = null; if (string.IsNullOrWhiteSpace(requested)) return GetEquippedWeapon();
        var carriedIds = _save.ItemInstances.Where(item => item.IsInInventory).Select(item => item.ItemDefinitionId).Distinct().ToList();
        // AsEnumerable moves the name matching into memory, so CombatNameMatches runs as ordinary
        // C# rather than inside the database query.
        var candidates = _world.ItemDefinitions.AsNoTracking().Where(item => carriedIds.Contains(item.Id)).AsEnumerable().Where(item => CombatNameMatches(item, requested!)).ToList();
        if (candidates.Count == 0) { error = $"You are not carrying {IndefiniteArticle(requested!)} {requested}."; return null; }
        var weaponIds = candidates.Select(item => item.Id).ToList();
        var weapons = _world.WeaponDefinitions.AsNoTracking().Where(item => weaponIds.Contains(item.Id)).ToList();
        if (weapons.Count == 0) { error = $"The {candidates[0].Name} is not a weapon."; return null; }
        if (weapons.Count > 1) { error = $"Which weapon do you mean: {string.Join(" or ", weapons.Select(item => item.Name))}?"; return null; }
        return weapons[0];
    }

    /// <summary>
    /// Excludes the previously used attack whenever there is more than one, and counts weights
    /// below 1 as 1. For example, weights 3 and 1 give a total of 4: rolls 0–2 pick the first
    /// attack and a roll of 3 picks the second.
    /// </summary>
    private static MonsterAttack? PickWeightedAttack(IReadOnlyList<MonsterAttack> attacks, int? previousId)
    {
        if (attacks.Count == 0) return null;
        var candidates = attacks.Count > 1 ? attacks.Where(item => item.Id != previousId).ToList() : attacks.ToList();
        var totalWeight = candidates.Sum(item => Math.Max(1, item.SelectionWeight));
        var selected = Random.Shared.Next(totalWeight);
        foreach (var candidate in candidates)
        {
            selected -= Math.Max(1, candidate.SelectionWeight);
            if (selected < 0) return candidate;
        }
        return candidates[^1];
    }

    /// <summary>
    /// Variants are separated by a line holding only "---", after CRLF line endings are normalised.
    /// Text that is null or blank yields the fallback.
    /// </summary>
    private static string PickVariant(string? text, string fallback) => (text ?? "").Replace("\r\n", "\n").Split("\n---\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } variants ? variants[Random.Shared.Next(variants.Length)] : fallback;
    /// <summary>
    /// Also splits on semicolons and line breaks and drops stray "---" entries, so
    /// "slash;stab\n---\nhack" yields slash, stab and hack.
    /// </summary>
    internal static string PickAttackVerb(string? text, string fallback) => (text ?? "").Replace("\r\n", "\n").Replace("\n---\n", ";", StringComparison.Ordinal)
        .Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(variant => variant != "---").ToArray() is { Length: > 0 } variants ? variants[Random.Shared.Next(variants.Length)] : fallback;
    private void AwardAttributeProgress(string attribute, int amount) => GameEngine.AwardAttributeProgress(_player, attribute, amount);

    private WeaponDefinition? GetEquippedWeapon()
    {
        // An equipped instance that is no longer in the inventory is unequipped here as a side
        // effect.
        if (_player.EquippedWeaponItemInstanceId is not int equippedId) return null;
        var instance = _save.ItemInstances.SingleOrDefault(item => item.Id == equippedId && item.IsInInventory);
        if (instance is null) { _player.EquippedWeaponItemInstanceId = null; return null; }
        return _world.WeaponDefinitions.AsNoTracking().SingleOrDefault(weapon => weapon.Id == instance.ItemDefinitionId);
    }

    /// <summary>
    /// Matches carried items by name and equips a weapon or armour piece. Several copies of the
    /// same name count as one choice, and different names are reported back as ambiguous.
    /// </summary>
    private void ResolveEquip(ParsedCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.Noun)) { _writeLine("Equip what?"); _writeLine(""); return; }
        var inventory = _save.ItemInstances.Where(item => item.IsInInventory).ToList();
        var definitionIds = inventory.Select(item => item.ItemDefinitionId).Distinct().ToList();
        var definitions = _world.ItemDefinitions.AsNoTracking().Where(item => definitionIds.Contains(item.Id)).ToDictionary(item => item.Id);
        var matches = inventory.Where(item => definitions.TryGetValue(item.ItemDefinitionId, out var definition) && CombatNameMatches(definition, command.Noun!)).ToList();
        if (matches.Count == 0) { _writeLine("You aren't carrying that."); _writeLine(""); return; }
        var weaponIds = _world.WeaponDefinitions.AsNoTracking().Select(weapon => weapon.Id).ToHashSet();
        var armourById = _world.ArmorDefinitions.AsNoTracking().ToDictionary(armour => armour.Id);
        var weaponMatches = matches.Where(item => weaponIds.Contains(item.ItemDefinitionId)).ToList();
        var armourMatches = matches.Where(item => armourById.ContainsKey(item.ItemDefinitionId)).ToList();
        // Weapons come before armour, so the first entry is a weapon whenever the name matches
        // both.
        var equippable = weaponMatches.Concat(armourMatches).ToList();
        if (equippable.Count == 0) { _writeLine($"The {definitions[matches[0].ItemDefinitionId].Name} cannot be equipped."); _writeLine(""); return; }
        var choices = equippable.Select(item => definitions[item.ItemDefinitionId].Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (choices.Count > 1) { _writeLine($"Which do you mean: {string.Join(" or ", choices)}?"); _writeLine(""); return; }
        var selected = equippable[0];
        var name = definitions[selected.ItemDefinitionId].Name;
        var armour = armourById.GetValueOrDefault(selected.ItemDefinitionId);
        // Armour is checked against its own slot, and weapons against the single weapon slot.
        if (_player.EquippedWeaponItemInstanceId == selected.Id || (armour is not null && GetEquippedArmorInstanceId(armour.EquipmentSlot) == selected.Id)) { _writeLine($"Your {name} is already equipped."); _writeLine(""); return; }
        var encounter = GetActiveEncounter();
        void Equip()
        {
            if (armour is null) _player.EquippedWeaponItemInstanceId = selected.Id;
            else
            {
                // The slot holds one piece, so the selected piece replaces whatever was worn there.
                SetEquippedArmorInstanceId(armour.EquipmentSlot, selected.Id);
            }
            _writeLine($"You put on the {name}.");
        }
        // During an encounter, equipping takes the player's turn in a full round, which saves on
        // its own. Outside combat, or when setup is folded into the next turn, the change is
        // applied and saved straight away.
        if (encounter is not null && !_foldCombatSetupIntoNextTurn) ResolveCombatRound(encounter, Equip);
        else { Equip(); _save.SaveChanges(); }
        _writeLine("");
    }
}
