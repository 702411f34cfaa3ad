/*
 * Deletes rows left pointing at missing locations or spawn points, then removes definitions that
 * nothing references whenever an identical definition that is referenced already exists. The work
 * is one SQLite script run in order: dangling child rows first, then sequence locks, doors, items,
 * NPCs and monsters. Each duplicate pass collects candidate ids in a temp table and deletes
 * dependents before parents. A definition with no referenced twin is kept even if nothing uses it,
 * so unique unused content survives. Each type has its own idea of a reference: spawn points for
 * NPCs and monsters, and exits, trigger placements or combinations for doors.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;

namespace Bratano.Core.Authoring;

/// <summary>Removes orphaned rows and unused duplicate definitions of content that is still in use.</summary>
public static class OrphanedContentReconciler
{
    /// <summary>
    /// Must match a line of Sql character for character, including its eight leading spaces, or the
    /// Replace below leaves the script unchanged.
    /// </summary>
    private const string AlternatePortraitComparison =
        "        AND COALESCE(live.AlternateEncounterPortraitPaths, '') = COALESCE(c.AlternateEncounterPortraitPaths, '')";

    /// <summary>
    /// Statement order matters: rows tied to missing locations or spawn points go first, so a spawn
    /// point in a deleted location no longer counts as a use in the later passes. Each temp table
    /// is created only if absent and then emptied, because temp tables last for the connection and
    /// may still hold ids from an earlier run. Nullable columns are wrapped in COALESCE because
    /// NULL = NULL is not true in SQL. Door keys are compared by item name and NPC topics by parent
    /// keyword, because a duplicate's rows carry different ids. A door with a key never matches a
    /// door without one.
    /// </summary>
    public const string Sql = """
DELETE FROM LocationFeatures WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = LocationFeatures.LocationId);
DELETE FROM LocationExamineResponses WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = LocationExamineResponses.LocationId);
DELETE FROM MonsterPatrolSteps WHERE NOT EXISTS (SELECT 1 FROM MonsterSpawnPoints s WHERE s.Id = MonsterPatrolSteps.MonsterSpawnPointId)
    OR NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = MonsterPatrolSteps.LocationId);
DELETE FROM SpawnPoints WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = SpawnPoints.LocationId);
DELETE FROM NpcSpawnPoints WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = NpcSpawnPoints.LocationId);
DELETE FROM MonsterSpawnPoints WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = MonsterSpawnPoints.LocationId);
DELETE FROM Exits WHERE NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = Exits.FromLocationId)
    OR NOT EXISTS (SELECT 1 FROM Locations l WHERE l.Id = Exits.ToLocationId);

CREATE TEMP TABLE IF NOT EXISTS _BratanoOrphanSequences (Id INTEGER PRIMARY KEY, DefinitionId INTEGER NOT NULL);
DELETE FROM _BratanoOrphanSequences;
INSERT INTO _BratanoOrphanSequences
SELECT s.Id, s.SequenceLockDefinitionId FROM SequenceLocks s JOIN SequenceLockDefinitions d ON d.Id = s.SequenceLockDefinitionId
WHERE NOT EXISTS (SELECT 1 FROM SpawnPoints p WHERE p.SequenceLockId = s.Id)
  AND EXISTS (SELECT 1 FROM SequenceLocks live JOIN SequenceLockDefinitions ld ON ld.Id = live.SequenceLockDefinitionId
      JOIN SpawnPoints control ON control.SequenceLockId = live.Id
      WHERE ld.Id <> d.Id AND ld.Name = d.Name AND ld.Description = d.Description);
DELETE FROM SequenceLockCombinationSteps WHERE SequenceLockCombinationId IN
    (SELECT Id FROM SequenceLockCombinations WHERE SequenceLockId IN (SELECT Id FROM _BratanoOrphanSequences));
DELETE FROM SequenceLockCombinations WHERE SequenceLockId IN (SELECT Id FROM _BratanoOrphanSequences);
DELETE FROM SequenceLocks WHERE Id IN (SELECT Id FROM _BratanoOrphanSequences);
DELETE FROM SequenceLockDefinitions WHERE Id IN (SELECT DefinitionId FROM _BratanoOrphanSequences)
    AND NOT EXISTS (SELECT 1 FROM SequenceLocks s WHERE s.SequenceLockDefinitionId = SequenceLockDefinitions.Id);

CREATE TEMP TABLE IF NOT EXISTS _BratanoOrphanDoors (Id INTEGER PRIMARY KEY, DefinitionId INTEGER NOT NULL);
DELETE FROM _BratanoOrphanDoors;
INSERT INTO _BratanoOrphanDoors
SELECT door.Id, door.DoorDefinitionId FROM Doors door JOIN DoorDefinitions d ON d.Id = door.DoorDefinitionId
WHERE NOT EXISTS (SELECT 1 FROM Exits e WHERE e.DoorId = door.Id)
  AND NOT EXISTS (SELECT 1 FROM SpawnPoints p WHERE p.TriggersDoorId = door.Id)
  AND NOT EXISTS (SELECT 1 FROM SequenceLockCombinations c WHERE c.DoorId = door.Id)
  AND EXISTS (SELECT 1 FROM Doors live JOIN DoorDefinitions ld ON ld.Id = live.DoorDefinitionId
      WHERE ld.Id <> d.Id AND ld.Name = d.Name AND COALESCE(ld.DisplayNoun, '') = COALESCE(d.DisplayNoun, '')
        AND ld.StartsLocked = d.StartsLocked AND ld.StartsOpen = d.StartsOpen
        AND ((ld.RequiredKeyItemDefinitionId IS NULL AND d.RequiredKeyItemDefinitionId IS NULL)
          OR (SELECT Name FROM ItemDefinitions WHERE Id = ld.RequiredKeyItemDefinitionId) =
             (SELECT Name FROM ItemDefinitions WHERE Id = d.RequiredKeyItemDefinitionId))
        AND (EXISTS (SELECT 1 FROM Exits e WHERE e.DoorId = live.Id)
          OR EXISTS (SELECT 1 FROM SpawnPoints p WHERE p.TriggersDoorId = live.Id)
          OR EXISTS (SELECT 1 FROM SequenceLockCombinations c WHERE c.DoorId = live.Id)));
DELETE FROM Doors WHERE Id IN (SELECT Id FROM _BratanoOrphanDoors);
DELETE FROM DoorDefinitions WHERE Id IN (SELECT DefinitionId FROM _BratanoOrphanDoors)
    AND NOT EXISTS (SELECT 1 FROM Doors d WHERE d.DoorDefinitionId = DoorDefinitions.Id);

CREATE TEMP TABLE IF NOT EXISTS _BratanoOrphanItems (Id INTEGER PRIMARY KEY);
DELETE FROM _BratanoOrphanItems;
INSERT INTO _BratanoOrphanItems
SELECT c.Id FROM ItemDefinitions c
WHERE NOT EXISTS (SELECT 1 FROM SpawnPoints p WHERE p.ItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM LocationFeatures f WHERE f.RevealsItemDefinitionId = c.Id OR f.RequiredToolItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM SequenceLockCombinationSteps s WHERE s.ItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM DoorDefinitions d WHERE d.RequiredKeyItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM ContainerDefinitions x WHERE x.RequiredKeyItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM ContainerAllowedItems a WHERE a.ContainerDefinitionId = c.Id OR a.ItemDefinitionId = c.Id)
  AND NOT EXISTS (SELECT 1 FROM ItemStateDescriptions state WHERE state.ItemDefinitionId = c.Id)
  AND EXISTS (SELECT 1 FROM ItemDefinitions live WHERE live.Id <> c.Id AND live.Name = c.Name
      AND live.Description = c.Description AND live.Aliases = c.Aliases AND live.CanBePickedUp = c.CanBePickedUp
      AND live.ShowInRoomListing = c.ShowInRoomListing AND live.IsLightSource = c.IsLightSource
      AND (EXISTS (SELECT 1 FROM WeaponDefinitions w WHERE w.Id = live.Id)) = (EXISTS (SELECT 1 FROM WeaponDefinitions w WHERE w.Id = c.Id))
      AND COALESCE((SELECT Damage FROM WeaponDefinitions w WHERE w.Id = live.Id), -1) = COALESCE((SELECT Damage FROM WeaponDefinitions w WHERE w.Id = c.Id), -1)
      AND (EXISTS (SELECT 1 FROM UsableItemDefinitions u WHERE u.Id = live.Id)) = (EXISTS (SELECT 1 FROM UsableItemDefinitions u WHERE u.Id = c.Id))
      AND COALESCE((SELECT Uses FROM UsableItemDefinitions u WHERE u.Id = live.Id), -1) = COALESCE((SELECT Uses FROM UsableItemDefinitions u WHERE u.Id = c.Id), -1)
      AND COALESCE((SELECT EffectDescription FROM UsableItemDefinitions u WHERE u.Id = live.Id), '') = COALESCE((SELECT EffectDescription FROM UsableItemDefinitions u WHERE u.Id = c.Id), '')
      AND (EXISTS (SELECT 1 FROM ContainerDefinitions x WHERE x.Id = live.Id)) = (EXISTS (SELECT 1 FROM ContainerDefinitions x WHERE x.Id = c.Id))
      AND COALESCE((SELECT Capacity FROM ContainerDefinitions x WHERE x.Id = live.Id), -1) = COALESCE((SELECT Capacity FROM ContainerDefinitions x WHERE x.Id = c.Id), -1)
      AND (EXISTS (SELECT 1 FROM SpawnPoints p WHERE p.ItemDefinitionId = live.Id)
        OR EXISTS (SELECT 1 FROM LocationFeatures f WHERE f.RevealsItemDefinitionId = live.Id OR f.RequiredToolItemDefinitionId = live.Id)
        OR EXISTS (SELECT 1 FROM SequenceLockCombinationSteps s WHERE s.ItemDefinitionId = live.Id)));
DELETE FROM ItemDefinitions WHERE Id IN (SELECT Id FROM _BratanoOrphanItems);

CREATE TEMP TABLE IF NOT EXISTS _BratanoOrphanNpcs (Id INTEGER PRIMARY KEY);
DELETE FROM _BratanoOrphanNpcs;
INSERT INTO _BratanoOrphanNpcs
SELECT c.Id FROM NpcDefinitions c WHERE NOT EXISTS (SELECT 1 FROM NpcSpawnPoints p WHERE p.NpcDefinitionId = c.Id)
  AND EXISTS (SELECT 1 FROM NpcDefinitions live JOIN NpcSpawnPoints p ON p.NpcDefinitionId = live.Id
      WHERE live.Id <> c.Id AND live.Name = c.Name AND live.Description = c.Description AND live.Aliases = c.Aliases
        AND live.GreetingText = c.GreetingText AND live.DefaultResponseText = c.DefaultResponseText
        AND live.FarewellText = c.FarewellText AND COALESCE(live.DialoguePortraitPath, '') = COALESCE(c.DialoguePortraitPath, '')
        AND (SELECT COUNT(*) FROM NpcDialogueTopics t WHERE t.NpcDefinitionId = live.Id) =
            (SELECT COUNT(*) FROM NpcDialogueTopics t WHERE t.NpcDefinitionId = c.Id)
        AND NOT EXISTS (
            SELECT COALESCE(parent.Keyword, ''), topic.Keyword, topic.ResponseText, COALESCE(topic.RequiresFlag, ''), COALESCE(topic.SetsFlag, '')
            FROM NpcDialogueTopics topic LEFT JOIN NpcDialogueTopics parent ON parent.Id = topic.ParentTopicId
            WHERE topic.NpcDefinitionId = c.Id
            EXCEPT
            SELECT COALESCE(parent.Keyword, ''), topic.Keyword, topic.ResponseText, COALESCE(topic.RequiresFlag, ''), COALESCE(topic.SetsFlag, '')
            FROM NpcDialogueTopics topic LEFT JOIN NpcDialogueTopics parent ON parent.Id = topic.ParentTopicId
            WHERE topic.NpcDefinitionId = live.Id));
DELETE FROM NpcDialogueTopics WHERE NpcDefinitionId IN (SELECT Id FROM _BratanoOrphanNpcs);
DELETE FROM NpcDefinitions WHERE Id IN (SELECT Id FROM _BratanoOrphanNpcs);

CREATE TEMP TABLE IF NOT EXISTS _BratanoOrphanMonsters (Id INTEGER PRIMARY KEY);
DELETE FROM _BratanoOrphanMonsters;
INSERT INTO _BratanoOrphanMonsters
SELECT c.Id FROM MonsterDefinitions c WHERE NOT EXISTS (SELECT 1 FROM MonsterSpawnPoints p WHERE p.MonsterDefinitionId = c.Id)
  AND EXISTS (SELECT 1 FROM MonsterDefinitions live JOIN MonsterSpawnPoints p ON p.MonsterDefinitionId = live.Id
      WHERE live.Id <> c.Id AND live.Name = c.Name AND live.Aliases = c.Aliases AND live.Description = c.Description
        AND COALESCE(live.EncounterPortraitPath, '') = COALESCE(c.EncounterPortraitPath, '')
        AND COALESCE(live.AlternateEncounterPortraitPaths, '') = COALESCE(c.AlternateEncounterPortraitPaths, '')
        AND live.CombatRole = c.CombatRole AND live.Behaviour = c.Behaviour AND live.MaxHealth = c.MaxHealth
        AND live.Attack = c.Attack AND live.Defence = c.Defence AND live.Quickness = c.Quickness
        AND live.ChaseDistance = c.ChaseDistance AND live.StartsHostile = c.StartsHostile
        AND COALESCE(live.OpeningMessage, '') = COALESCE(c.OpeningMessage, '')
        AND COALESCE(live.DefeatMessage, '') = COALESCE(c.DefeatMessage, '')
        AND COALESCE(live.TalkResponse, '') = COALESCE(c.TalkResponse, '') AND live.TalkOutcome = c.TalkOutcome
        AND COALESCE(live.RewardAttribute, '') = COALESCE(c.RewardAttribute, '') AND live.RewardAmount = c.RewardAmount);
DELETE FROM MonsterDefinitions WHERE Id IN (SELECT Id FROM _BratanoOrphanMonsters);
""";

    /// <summary>
    /// Returns the same script without the alternate-portrait comparison. Monster duplicates are
    /// then matched on every other column, and the script never mentions
    /// AlternateEncounterPortraitPaths, so it can run where that column is absent.
    /// </summary>
    public static string SqlBeforeCreaturePortraitVariants =>
        Sql.Replace(AlternatePortraitComparison, string.Empty);

    /// <summary>
    /// Runs the whole script as one raw command. For example, suppose ItemDefinitions 5 and 9 are
    /// identical, 9 is placed by a spawn point and 5 is referenced nowhere. One call deletes 5 and
    /// keeps 9. A second call finds nothing more to remove. If neither were referenced, both would
    /// stay, because the twin must itself be in use.
    /// </summary>
    public static void Reconcile(WorldDbContext world) => world.Database.ExecuteSqlRaw(Sql);
}
