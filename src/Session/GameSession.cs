/*
 * Moves patrolling monsters and detects and announces combat encounters at the player's location.
 * AdvancePatrols steps each active patrol group one place along its ordered route.
 * GetActiveEncounter gathers the hostile, non-passive monsters in the player's room, each with a
 * definition rebuilt from spawn overrides and the player's attributes. TryBlockLocationInteraction
 * and AnnounceEncounterIfNeeded both start from that encounter: the first spends a combat round
 * refusing an interaction, the second prints arrival messages and a combat tutorial that is shown
 * once. World data is read untracked from _world, while runtime monsters, items and story flags
 * are read and changed through _save.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Diagnostics;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

/// <summary>
/// One player's persistent game session backed by a SQLite save database.
/// </summary>
public partial class GameSession : IDisposable
{
    /// <summary>
    /// Story flag key stored in the save once the combat tutorial has been printed; while it exists
    /// in StoryFlags the tutorial is not printed again.
    /// </summary>
    private const string CombatBasicsShownFlag = "tutorial:combat-basics-shown";
    // Set when a move command discovered the destination ownership was invalid
    // after this turn's patrol step. The turn still costs a round; the command
    // is re-dispatched after patrols so the player gets the current "blocked"
    // description from live combat state (or the move, if the block has moved).
    private CommandType? _pendingCommandType;
    /// <summary>
    /// World database holding definitions, spawn points and patrol routes; this code only reads it,
    /// always with AsNoTracking.
    /// </summary>
    private readonly WorldDbContext _world;
    private readonly SqliteConnection _sessionConnection;
    /// <summary>
    /// Save database holding runtime monster instances, item instances and story flags; each change
    /// here is followed by SaveChanges.
    /// </summary>
    private readonly SaveDbContext _save;
    private readonly Action<string> _writeLine;
    private readonly SystemDiagnosticLog _diagnosticLog;
    private readonly Action<string> _playCombatSound;
    private readonly string _worldPath;
    private readonly string _fixedSavePath;
    private readonly WorldMetadata _worldRules;
    private string _activeSavePath;
    private readonly bool _printLocationAfterMove;
    private PlayerState _player;
    /// <summary>
    /// Set alongside every SaveChanges in this code.
    /// </summary>
    private bool _hasUnsavedChanges;
    private string? _lastReferencedNoun;
    private int? _previousLocationId;
    private bool _foldCombatSetupIntoNextTurn;
    private bool _combatRoundSoundClaimed;
    private int _attackerRotationOffset;
    private string? _lastRepeatableCommand;

    // -------------------------------------------------------------------------
    // Combat — simultaneous action, persistent between commands
    // -------------------------------------------------------------------------

    private static CombatActionCost GetCombatActionCost(ParsedCommand command) => command.Type switch
    {
        CommandType.Look
            or CommandType.Examine
            or CommandType.Read
            or CommandType.Inventory
            or CommandType.Stats
            or CommandType.Bye
            or CommandType.Profanity
            or CommandType.EasterEgg
            or CommandType.Unknown => CombatActionCost.Free,
        // Handling a carried weapon only fiddles with gear: in combat it
        // happens during the setup phase and folds into the player's next
        // turn rather than forcing an extra round first.
        CommandType.Equip or CommandType.Unequip => CombatActionCost.Setup,
        _ => CombatActionCost.Turn
    };

    // -------------------------------------------------------------------------
    // Patrol movement
    // -------------------------------------------------------------------------

    private bool AdvancePatrols()
    {
        // Patrol and retreat state lives on MonsterInstance; advancing patrols
        // mutates the runtime world only, never the shared world database.
        var instances = _save.MonsterInstances
            .Where(instance => instance.IsActive
                && !instance.IsDefeated
                && !instance.HasRetreated)
            .ToList();
        // No live, unretreated monster means nothing can move, so the method returns false without
        // touching the save.
        if (instances.Count == 0)
        {
            return false;
        }

        // One query per table covers all groups: spawn points by id, then their definitions, then
        // their patrol steps.
        var spawnIds = instances
            .Select(instance => instance.SourceSpawnPointId)
            .Distinct()
            .ToList();
        var spawns = _world.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => spawnIds.Contains(spawn.Id))
            .ToDictionary(spawn => spawn.Id);
        // Definitions are needed because a spawn point without BehaviourOverride falls back to the
        // definition's Behaviour.
        var definitionIds = spawns.Values.Select(spawn => spawn.MonsterDefinitionId).Distinct().ToList();
        var definitions = _world.MonsterDefinitions.AsNoTracking()
            .Where(definition => definitionIds.Contains(definition.Id))
            .ToDictionary(definition => definition.Id);
        // Steps are grouped and sorted in memory after the query, so a step's list index follows
        // StepOrder.
        var patrolSteps = _world.MonsterPatrolSteps.AsNoTracking()
            .Where(step => spawnIds.Contains(step.MonsterSpawnPointId))
            .AsEnumerable()
            .GroupBy(step => step.MonsterSpawnPointId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderBy(step => step.StepOrder)
                    .ToList());

        var moved = false;
        // Every instance from one spawn point moves as a single group to the same location.
        foreach (var group in instances.GroupBy(instance => instance.SourceSpawnPointId))
        {
            // A group whose spawn point or definition cannot be found stays where it is.
            if (!spawns.TryGetValue(group.Key, out var spawn)
                || !definitions.TryGetValue(spawn.MonsterDefinitionId, out var definition))
            {
                continue;
            }

            var behaviour = spawn.BehaviourOverride ?? definition.Behaviour;
            // Only Patrol behaviour, compared case-insensitively, with a route of at least two
            // steps moves; anything else is skipped.
            if (!behaviour.Equals("Patrol", StringComparison.OrdinalIgnoreCase)
                || !patrolSteps.TryGetValue(group.Key, out var steps)
                || steps.Count < 2)
            {
                continue;
            }

            // The first member's location picks the route step for the whole group.
            var currentLocation = group.First().LocationId;
            var currentStep = steps.FindIndex(step => step.LocationId == currentLocation);
            // Example: route locations 5, 8, 9 with the group at 9 gives index 2, so the next
            // index is (2 + 1) % 3 = 0, location 5. A group at a location not on the route gets
            // index -1 and goes to step 0.
            var nextStep = currentStep < 0 ? 0 : (currentStep + 1) % steps.Count;
            var nextLocation = steps[nextStep].LocationId;
            foreach (var instance in group)
            {
                instance.LocationId = nextLocation;
            }

            moved = true;
        }

        // A single save after all groups have moved, and only when at least one did.
        if (moved)
        {
            _hasUnsavedChanges = true;
            _save.SaveChanges();
        }

        return moved;
    }

    /// <summary>
    /// Returns the hostile monsters at the player's location, or null when there are none.
    /// </summary>
    private ActiveMonsterEncounter? GetActiveEncounter()
    {
        // Sorting by spawn point and then ordinal keeps combatant order stable, so Combatants[0]
        // is the same creature from call to call.
        var instances = _save.MonsterInstances
            .Where(monster => monster.IsActive
                && monster.LocationId == _player.CurrentLocationId
                && !monster.IsDefeated
                && !monster.HasRetreated)
            .OrderBy(monster => monster.SourceSpawnPointId)
            .ThenBy(monster => monster.SpawnOrdinal)
            .ToList();
        if (instances.Count == 0)
        {
            return null;
        }

        var definitionIds = instances.Select(instance => instance.MonsterDefinitionId).Distinct().ToList();
        var definitions = _world.MonsterDefinitions.AsNoTracking()
            .Where(monster => definitionIds.Contains(monster.Id))
            .ToDictionary(monster => monster.Id);
        var spawnPointIds = instances.Select(instance => instance.SourceSpawnPointId).Distinct().ToList();
        var spawnPoints = _world.MonsterSpawnPoints.AsNoTracking()
            .Where(spawn => spawnPointIds.Contains(spawn.Id))
            .ToDictionary(spawn => spawn.Id);
        // An instance counts as a combatant only if its definition and spawn point exist, it
        // starts hostile (spawn override first), its behaviour is not Passive, and its ordinal
        // lies within the spawn group.
        var combatants = instances
            .Where(instance => definitions.ContainsKey(instance.MonsterDefinitionId)
                && spawnPoints.TryGetValue(instance.SourceSpawnPointId, out var spawn)
                && (spawn.StartsHostileOverride ?? definitions[instance.MonsterDefinitionId].StartsHostile)
                && !(spawn.BehaviourOverride ?? definitions[instance.MonsterDefinitionId].Behaviour)
                    .Equals("Passive", StringComparison.OrdinalIgnoreCase) && IsMonsterInstanceWithinSpawnGroup(instance, spawn))
            .Select(instance => new ActiveMonsterCombatant(
                instance,
                ResolveMonsterDefinition(definitions[instance.MonsterDefinitionId], spawnPoints[instance.SourceSpawnPointId]),
                spawnPoints[instance.SourceSpawnPointId]))
            .ToList();

        // Callers check for null, so an empty encounter is never returned.
        return combatants.Count == 0 ? null : new ActiveMonsterEncounter(combatants);
    }

    internal static bool IsMonsterInstanceWithinSpawnGroup(MonsterInstance instance, MonsterSpawnPoint spawn)
    {
        // Generated/wandering encounters are independent individuals, not a
        // world-authored spawn group: never reject their instances here.
        if (spawn.IsGeneratedEncounter)
        {
            return true;
        }

        // Example: GroupSize 3 keeps ordinals 1 to 3 and rejects ordinal 4; a GroupSize of 0 or
        // less still admits ordinal 1.
        return instance.SpawnOrdinal <= Math.Max(1, spawn.GroupSize);
    }

    private bool TryBlockLocationInteraction()
    {
        // Without an encounter it returns false and the caller goes on with the interaction.
        var encounter = GetActiveEncounter();
        if (encounter is null)
        {
            return false;
        }

        // The refusal message goes to ResolveCombatRound with the encounter, so the blocked
        // attempt costs a combat round; returning true tells the caller the interaction was used
        // up.
        ResolveCombatRound(encounter,
            () => _writeLine(encounter.Combatants.Count == 1
                ? $"The {encounter.Combatants[0].Definition.Name} keeps you from reaching anything else in the room."
                : "The creatures keep you from reaching anything else in the room."));
        _writeLine("");
        return true;
    }

    private MonsterDefinition ResolveMonsterDefinition(MonsterDefinition definition, MonsterSpawnPoint spawn)
    {
        // The spawn point's overrides replace the definition's values, and the
        // combat attributes gain a share of the player's attributes above 1,
        // optionally capped per spawn. The result is a new definition; the
        // cached world definitions are left untouched.
        var scalingPercent = Math.Clamp(spawn.PlayerScalingPercent, 0, 100);
        var scalingCap = spawn.PlayerScalingCap;
        int ScaledGain(int playerAttribute)
        {
            // Example: player Strength 7 at 50% gives floor(6 * 50 / 100) = 3, or 2 with a cap of
            // 2; an attribute of 1 or less adds nothing. The division is decimal, so the floor is
            // exact.
            var gain = (int)Math.Floor(Math.Max(0, playerAttribute - 1) * scalingPercent / 100m);
            return scalingCap is { } cap ? Math.Min(gain, cap) : gain;
        }

        var strengthGain = ScaledGain(_player.Strength);
        var agilityGain = ScaledGain(_player.Agility);
        var intelligenceGain = ScaledGain(_player.Intelligence);
        // Strength, Agility and Intelligence feed Strength, Quickness and Intelligence; the
        // Resolve gain is added to both Defence and Resolve.
        var resolveGain = ScaledGain(_player.Resolve);

        // A new definition rather than a mutation of the shared, cached one.
        return new MonsterDefinition
        {
            Id = definition.Id,
            DefinitionKey = definition.DefinitionKey,
            Name = spawn.NameOverride ?? definition.Name,
            Aliases = definition.Aliases,
            Description = spawn.DescriptionOverride ?? definition.Description,
            EncounterPortraitPath = definition.EncounterPortraitPath,
            AlternateEncounterPortraitPaths = definition.AlternateEncounterPortraitPaths,
            CombatRole = spawn.CombatRoleOverride ?? definition.CombatRole,
            Behaviour = spawn.BehaviourOverride ?? definition.Behaviour,
            MaxHealth = spawn.MaxHealthOverride ?? definition.MaxHealth,
            Strength = (spawn.StrengthOverride ?? definition.Strength) + strengthGain,
            Attack = spawn.AttackOverride ?? definition.Attack,
            Defence = (spawn.DefenceOverride ?? definition.Defence) + resolveGain,
            Quickness = (spawn.QuicknessOverride ?? definition.Quickness) + agilityGain,
            Intelligence = (spawn.IntelligenceOverride ?? definition.Intelligence) + intelligenceGain,
            Resolve = (spawn.ResolveOverride ?? definition.Resolve) + resolveGain,
            ChaseDistance = spawn.ChaseDistanceOverride ?? definition.ChaseDistance,
            StartsHostile = spawn.StartsHostileOverride ?? definition.StartsHostile,
            OpeningMessage = spawn.OpeningMessageOverride ?? definition.OpeningMessage,
            DefeatMessage = spawn.DefeatMessageOverride ?? definition.DefeatMessage,
            TalkResponse = definition.TalkResponse,
            TalkOutcome = definition.TalkOutcome,
            RewardAttribute = spawn.RewardAttributeOverride ?? definition.RewardAttribute,
            RewardAmount = spawn.RewardAmountOverride ?? definition.RewardAmount,
            GoldReward = spawn.GoldRewardOverride ?? definition.GoldReward,
            RewardResourceDefinitionId = spawn.RewardResourceDefinitionIdOverride ?? definition.RewardResourceDefinitionId
        };
    }

    /// <summary>
    /// Prints arrival messages for spawn groups not yet announced here, and on the first encounter
    /// of a save, the combat tutorial.
    /// </summary>
    private void AnnounceEncounterIfNeeded()
    {
        var encounter = GetActiveEncounter();
        if (encounter is null)
        {
            return;
        }

        // Announce each group once, the moment its first member first appears
        // at this location, even while other groups, story creatures or NPCs are
        // already here — this is where the game says new monsters enter.
        var newGroups = encounter.Combatants
            .GroupBy(combatant => combatant.SpawnPoint.Id)
            .Where(group => _announcedSpawnPointIds.Add(group.Key))
            .ToList();
        // When every group here was already announced, nothing is printed, not even the closing
        // blank line.
        if (newGroups.Count == 0)
        {
            return;
        }

        // A creature joining an encounter is newly present to address. Clearing
        // the NPC anchor lets the numbered "talk to 1" of a creature at this
        // location take effect right away instead of after a move rebuilds the
        // numbering. Only on a first announcement, so it cannot clobber an
        // established selection during normal play.
        _lastAddressedNpcInstanceId = null;

        // Each new group gets one line: its OpeningMessage when set, otherwise a singular text or
        // the count with the name passed through Pluralize.
        foreach (var group in newGroups)
        {
            var definition = group.First().Definition;
            _writeLine(definition.OpeningMessage
                       ?? (group.Count() == 1
                           ? $"A {definition.Name} moves to block your way."
                           : $"{group.Count()} {Pluralize(definition.Name, group.Count())} move to block your way."));
        }

        // The flag is added and saved straight away, so the tutorial appears only on the first
        // encounter in this save.
        if (!_save.StoryFlags.Any(flag => flag.Key == CombatBasicsShownFlag))
        {
            _writeLine("");
            _writeLine("Combat: type attack to strike the nearest creature, or name your target — for example, attack creature, attack goblin, or punch creature.");
            _writeLine("Looking, examining, reading and checking inventory are free. Attacking, fleeing, moving or changing equipment gives the creatures their turn.");
            _writeLine("");

            // The weapon's name is lowercased in the example commands so they match what the
            // player would type.
            var weaponName = GetFirstCarriedWeaponName();
            if (weaponName is not null)
            {
                _writeLine($"You can ready your {weaponName} with equip {weaponName.ToLowerInvariant()}, or combine it with your attack: equip {weaponName.ToLowerInvariant()} and attack creature.");
            }
            else
            {
                _writeLine("You are currently unarmed; finding and equipping a weapon will make your attacks stronger.");
            }

            _save.StoryFlags.Add(new StoryFlag { Key = CombatBasicsShownFlag });
            _hasUnsavedChanges = true;
            _save.SaveChanges();
        }

        // A blank line separates the announcements from the output that follows.
        _writeLine("");
    }

    /// <summary>
    /// Returns the name of the first carried item that is a weapon, taking carried items in
    /// ascending Id order, or null.
    /// </summary>
    private string? GetFirstCarriedWeaponName()
    {
        var carriedDefinitionIds = _save.ItemInstances
            .Where(item => item.IsInInventory)
            .OrderBy(item => item.Id)
            .Select(item => item.ItemDefinitionId)
            .ToList();
        if (carriedDefinitionIds.Count == 0)
        {
            return null;
        }

        // Weapon definitions are matched by the same id as the carried item's ItemDefinitionId.
        var weaponIds = _world.WeaponDefinitions.AsNoTracking()
            .Where(weapon => carriedDefinitionIds.Contains(weapon.Id))
            .Select(weapon => weapon.Id)
            .ToHashSet();
        // FirstOrDefault yields 0 when no carried item is a weapon, and 0 is then read as no
        // weapon.
        var firstWeaponId = carriedDefinitionIds.FirstOrDefault(weaponIds.Contains);
        return firstWeaponId == 0
            ? null
            : _world.ItemDefinitions.AsNoTracking()
                .Where(item => item.Id == firstWeaponId)
                .Select(item => item.Name)
                .SingleOrDefault();
    }
}
