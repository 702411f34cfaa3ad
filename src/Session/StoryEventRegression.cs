/*
 * Builds a throwaway copy of a world database, seeds it with regression story events, and plays
 * them through the game engine to check each trigger, condition and action kind. Setup runs in a
 * scoped block against the copied world, which is disposed before an in-memory save database and a
 * second world context open for play. The checks run in sequence and share one player, one save
 * context and the resulting game state, so each check depends on what earlier steps left behind,
 * such as gold, location, carried items and flags. Every failed check, or any thrown exception,
 * adds one message. The temporary directory is removed at the end whether or not the run succeeds.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public static class StoryEventRegression
{
    /// <summary>
    /// Reported as the total number of checks whatever happens, even when an exception stops the
    /// run early and fewer checks actually ran.
    /// </summary>
    private const int AssertionCount = 37;

    /// <summary>
    /// Returns the fixed check count with the collected failure messages. The world at
    /// sourceWorldPath is only read; all edits go to a private copy.
    /// </summary>
    public static SaveSlotRegressionResult Run(string sourceWorldPath)
    {
        var failures = new List<string>();
        // The GUID in "N" format makes the folder name unique for each run, so parallel or
        // leftover runs never share files.
        string root = Path.Combine(Path.GetTempPath(), $"Bratano-StoryEventCheck-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        string worldPath = Path.Combine(root, "events.sudosworld");
        string savePath = Path.Combine(root, "events.save.db");

        try
        {
            // The source is opened read-only and backed up into the copy. The using block closes
            // both connections before any EF context opens the copied file.
            using (var source = new SqliteConnection($"Data Source={sourceWorldPath};Mode=ReadOnly"))
            using (var destination = new SqliteConnection($"Data Source={worldPath}"))
            {
                source.Open();
                destination.Open();
                source.BackupDatabase(destination);
            }

            // These ids are captured inside the setup block and used after its context is disposed
            // to drive triggers and verify results.
            int locationId;
            int hiddenSpawnId;
            int eventId;
            int itemId;
            int doorId;
            int containerSpawnId;
            int npcDefinitionId;
            int moveDestinationId;
            int customResourceId;
            {
                // This context lives only inside the braces, so its connection to the copied file
                // is released before the runtime world context opens the same file.
                using var authoringWorld = new WorldDbContext(worldPath);
                WorldDatabaseSchema.Migrate(authoringWorld);
                // Runs after migration so that it checks migrated placements: any quantity below 1
                // counts as a failure.
                if (authoringWorld.SpawnPoints.Any(spawn => spawn.Quantity < 1))
                    failures.Add("An existing object placement migrated with an invalid quantity.");
                // Clears all existing story events so that only the events added below can match
                // the triggers fired later.
                authoringWorld.StoryEventDefinitions.RemoveRange(authoringWorld.StoryEventDefinitions);
                authoringWorld.SaveChanges();
                // Single throws unless exactly one starting location exists; the catch block then
                // records it as a failure.
                locationId = authoringWorld.Locations.Single(location => location.IsStartingLocation).Id;
                itemId = authoringWorld.ItemDefinitions.OrderBy(item => item.Id).Select(item => item.Id).First();
                // A container placement is a spawn point whose ItemDefinitionId matches the id of
                // a container definition; the lowest such spawn id is used.
                containerSpawnId = authoringWorld.SpawnPoints.Where(spawn => authoringWorld.ContainerDefinitions.Any(container => container.Id == spawn.ItemDefinitionId))
                    .OrderBy(spawn => spawn.Id).Select(spawn => spawn.Id).First();
                npcDefinitionId = authoringWorld.NpcDefinitions.OrderBy(item => item.Id).Select(item => item.Id).First();
                // The target of the first exit from the start becomes the MovePlayer destination.
                moveDestinationId = authoringWorld.Exits.Where(exit => exit.FromLocationId == locationId).OrderBy(exit => exit.Id).Select(exit => exit.ToLocationId).First();
                doorId = authoringWorld.Doors.OrderBy(item => item.Id).Select(item => item.Id).First();
                // A fresh GUID key keeps the resource distinct from any authored one. Its Id is
                // only known after the SaveChanges below.
                var ironResource = new ResourceDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Iron",
                    SingularName = "iron ingot",
                    PluralName = "iron ingots",
                    DisplayOrder = 1
                };
                authoringWorld.ResourceDefinitions.Add(ironResource);
                authoringWorld.SaveChanges();
                customResourceId = ironResource.Id;
                int hiddenMonsterDefinitionId = authoringWorld.MonsterDefinitions.OrderBy(item => item.Id).Select(item => item.Id).First();
                // StartsHidden is set so the check at the start of play can confirm the encounter
                // stays inactive until a StartEncounter action runs.
                var hiddenSpawn = new MonsterSpawnPoint
                {
                    MonsterDefinitionId = hiddenMonsterDefinitionId,
                    LocationId = locationId,
                    StartsHidden = true,
                    GroupSize = 1
                };
                authoringWorld.MonsterSpawnPoints.Add(hiddenSpawn);
                authoringWorld.SaveChanges();
                hiddenSpawnId = hiddenSpawn.Id;
                // Kept in a variable because its generated Id becomes eventId after the final
                // SaveChanges. OncePerSave and the FlagNotSet condition each stop a second firing,
                // so both completion records and flags are checked later.
                var definition = new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression arrival",
                    TriggerType = StoryEventTriggerTypes.EnterLocation,
                    TriggerEntityId = locationId,
                    OncePerSave = true,
                    Priority = 10,
                    Conditions =
                    [
                        new StoryEventCondition { Kind = StoryEventConditionKinds.FlagNotSet, TextValue = "event_seen" },
                        new StoryEventCondition { Kind = StoryEventConditionKinds.HealthAtLeast, NumberValue = 1 }
                    ],
                    Actions =
                    [
                        new StoryEventAction { ActionOrder = 0, Kind = StoryEventActionKinds.ShowText, TextValue = "The event fires." },
                        new StoryEventAction { ActionOrder = 1, Kind = StoryEventActionKinds.SetFlag, TextValue = " event_seen " },
                        new StoryEventAction { ActionOrder = 2, Kind = StoryEventActionKinds.DamagePlayer, NumberValue = 3 }
                    ]
                };
                authoringWorld.StoryEventDefinitions.Add(definition);
                // Actions run in ActionOrder: gold, item, move, then text. The text is the only
                // string the later check expects back, and the GoldAtLeast 0 condition holds for a
                // fresh player.
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression object event",
                    TriggerType = StoryEventTriggerTypes.TakeObject,
                    TriggerEntityId = itemId,
                    OncePerSave = false,
                    Conditions = [new StoryEventCondition { Kind = StoryEventConditionKinds.GoldAtLeast, NumberValue = 0 }],
                    Actions =
                    [
                        new StoryEventAction { ActionOrder = 0, Kind = StoryEventActionKinds.AddGold, NumberValue = 7 },
                        new StoryEventAction { ActionOrder = 1, Kind = StoryEventActionKinds.GiveItem, EntityId = itemId },
                        new StoryEventAction { ActionOrder = 2, Kind = StoryEventActionKinds.MovePlayer, EntityId = moveDestinationId },
                        new StoryEventAction { ActionOrder = 3, Kind = StoryEventActionKinds.ShowText, TextValue = "Object event fired." }
                    ]
                });
                // Its NotCarryingItem condition is why carried copies of itemId are removed before
                // this trigger is fired later.
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression stateful content actions",
                    TriggerType = StoryEventTriggerTypes.OpenContainer,
                    TriggerEntityId = itemId,
                    OncePerSave = false,
                    Conditions = [new StoryEventCondition { Kind = StoryEventConditionKinds.NotCarryingItem, EntityId = itemId }],
                    Actions =
                    [
                        new StoryEventAction { ActionOrder = 0, Kind = StoryEventActionKinds.OpenContainer, EntityId = containerSpawnId },
                        new StoryEventAction { ActionOrder = 1, Kind = StoryEventActionKinds.SummonNpc, EntityId = npcDefinitionId }
                    ]
                });
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression encounter event",
                    TriggerType = StoryEventTriggerTypes.UseObject,
                    TriggerEntityId = itemId,
                    OncePerSave = true,
                    Actions = [new StoryEventAction { Kind = StoryEventActionKinds.StartEncounter, EntityId = hiddenSpawnId }]
                });
                // Two PressObject events share itemId. Only this one shows text, so a press yields
                // exactly one string, as the SingleOrDefault check requires.
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression press event",
                    TriggerType = StoryEventTriggerTypes.PressObject,
                    TriggerEntityId = itemId,
                    OncePerSave = false,
                    Actions = [new StoryEventAction { Kind = StoryEventActionKinds.ShowText, TextValue = "Press event fired." }]
                });
                // Each press adds 4 and then removes 1, so one press leaves a balance of 3.
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression custom resource",
                    TriggerType = StoryEventTriggerTypes.PressObject,
                    TriggerEntityId = itemId,
                    OncePerSave = false,
                    Actions =
                    [
                        new StoryEventAction { ActionOrder = 0, Kind = StoryEventActionKinds.AddResource, EntityId = customResourceId, NumberValue = 4 },
                        new StoryEventAction { ActionOrder = 1, Kind = StoryEventActionKinds.RemoveResource, EntityId = customResourceId, NumberValue = 1 }
                    ]
                });
                // Custom trigger strings like this one are fired only by direct RunStoryEvents
                // calls in this run. Two firings of 50 are expected to make one whole Resolve
                // point.
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression fractional progress",
                    TriggerType = "RegressionProgress",
                    TriggerEntityId = locationId,
                    OncePerSave = false,
                    Actions = [new StoryEventAction { Kind = StoryEventActionKinds.AwardAttributeProgress, TextValue = "Resolve", NumberValue = 50 }]
                });
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression open door",
                    TriggerType = "RegressionOpenDoor",
                    TriggerEntityId = doorId,
                    OncePerSave = false,
                    Actions = [new StoryEventAction { Kind = StoryEventActionKinds.OpenDoor, EntityId = doorId }]
                });
                authoringWorld.StoryEventDefinitions.Add(new StoryEventDefinition
                {
                    DefinitionKey = Guid.NewGuid().ToString("D"),
                    Name = "Regression close door",
                    TriggerType = "RegressionCloseDoor",
                    TriggerEntityId = doorId,
                    OncePerSave = false,
                    Actions = [new StoryEventAction { Kind = StoryEventActionKinds.CloseDoor, EntityId = doorId }]
                });
                // A single save assigns Ids to all the queued events, including the one held in
                // definition.
                authoringWorld.SaveChanges();
                eventId = definition.Id;
            }

            // An in-memory SQLite database exists only while its connection stays open, so the
            // connection is held for the whole run and shared with the save context.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using var save = new SaveDbContext(connection);
            save.Database.Migrate();
            using var world = new WorldDbContext(worldPath);

            // startingHealth is the baseline for the 3-point damage checks that follow.
            PlayerState player = SaveSeedData.StartNewGame(world, save);
            int startingHealth = player.CurrentHealth;
            if (GameEngine.GetContextualReferences(world, save, player).Count == 0)
                failures.Add("The contextual command vocabulary did not load for the current scene.");
            // Single also throws if the spawn produced zero or several monster instances, and the
            // catch records that.
            if (save.MonsterInstances.Single(item => item.SourceSpawnPointId == hiddenSpawnId).IsActive)
                failures.Add("A hidden authored encounter was active before an event started it.");
            // The returned list holds the text that the events emit; exactly one string means the
            // arrival event fired once.
            IReadOnlyList<string> fired = GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.EnterLocation, locationId);
            if (fired.Count != 1 || fired[0] != "The event fires.")
                failures.Add("The matching arrival event did not emit its authored text once.");
            // Example: starting at 20 health, DamagePlayer 3 should leave 17.
            if (player.CurrentHealth != startingHealth - 3)
                failures.Add("The event damage action did not change player health.");
            if (!save.StoryFlags.Any(flag => flag.Key == "event_seen"))
                failures.Add("The event did not trim and set its story flag.");
            if (!save.StoryEventExecutions.Any(item => item.StoryEventDefinitionId == eventId))
                failures.Add("The one-time event did not record its completion in the save.");
            // A second arrival must fire nothing and deal no further damage. Either OncePerSave or
            // the now-set flag would block it.
            if (GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.EnterLocation, locationId).Count != 0 ||
                player.CurrentHealth != startingHealth - 3)
                failures.Add("The one-time event executed more than once in the same playthrough.");

            // Snapshot taken with the completion record, the flag and the lowered health in place.
            GameEngine.SaveGame(world, save, player, worldPath, "Event snapshot", savePath);
            // Wipes the live state and restores health, so the checks after loading can only pass
            // if the load itself restores all three.
            save.StoryEventExecutions.RemoveRange(save.StoryEventExecutions);
            save.StoryFlags.RemoveRange(save.StoryFlags);
            player.CurrentHealth = startingHealth;
            save.SaveChanges();
            var loaded = GameEngine.LoadGame(world, save, savePath);
            if (loaded.Result != GameEngine.LoadResult.Success || loaded.Player is null)
                failures.Add("The event test save could not be restored.");
            else
            {
                player = loaded.Player;
                if (!save.StoryEventExecutions.Any(item => item.StoryEventDefinitionId == eventId) ||
                    !save.StoryFlags.Any(flag => flag.Key == "event_seen") ||
                    player.CurrentHealth != startingHealth - 3)
                    failures.Add("Save/Load did not restore event completion, flags and player effects together.");
                if (GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.EnterLocation, locationId).Count != 0)
                    failures.Add("A one-time event fired again after loading its completed save.");
            }

            // A new game must reset completions and flags. Firing the arrival again also damages
            // the player and sets the flag once more.
            player = SaveSeedData.StartNewGame(world, save);
            if (save.StoryEventExecutions.Any() || save.StoryFlags.Any(flag => flag.Key == "event_seen"))
                failures.Add("New Game did not clear event completion and event-created flags.");
            if (GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.EnterLocation, locationId).Count != 1)
                failures.Add("The event was not available again after beginning a new game.");
            // The emitted text comes from the last action, so it shows that the three earlier
            // actions ran before it.
            string? objectEventText = GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.TakeObject, itemId).SingleOrDefault();
            if (objectEventText != "Object event fired.")
                failures.Add("The object trigger did not execute its ordered event actions.");
            // Expects the new game to start with 0 gold, so AddGold 7 gives exactly 7.
            if (player.Gold != 7)
                failures.Add("The AddGold event action did not update the player.");
            if (!save.ItemInstances.Any(item => item.ItemDefinitionId == itemId && item.IsInInventory))
                failures.Add("The GiveItem event action did not create a carried object instance.");
            // The player now stands at the first exit target. The later SummonNpc and DismissNpc
            // checks compare against this location.
            if (player.CurrentLocationId != moveDestinationId)
                failures.Add("The MovePlayer event action did not relocate the player.");
            GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.UseObject, itemId);
            if (!save.MonsterInstances.Single(item => item.SourceSpawnPointId == hiddenSpawnId).IsActive)
                failures.Add("The StartEncounter event action did not activate its authored encounter.");
            if (GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.PressObject, itemId).SingleOrDefault() != "Press event fired.")
                failures.Add("The press-object trigger did not execute its authored event action.");
            // The balance reflects the single press just above: 4 added minus 1 removed equals 3.
            ResourceDefinition customResource = GameEngine.GetResource(world, customResourceId)!;
            if (GameEngine.GetResourceAmount(save, player, customResource) != 3)
                failures.Add("Custom resource event actions did not add and remove the authored balance.");
            // Silver is linked under this default resource. The checks read that parent balance
            // through player.Gold.
            ResourceDefinition defaultResource = GameEngine.GetDefaultResource(world)!;
            int resolveBeforeFraction = player.Resolve;
            GameEngine.RunStoryEvents(world, save, player, "RegressionProgress", locationId);
            GameEngine.RunStoryEvents(world, save, player, "RegressionProgress", locationId);
            if (player.Resolve != resolveBeforeFraction + 1 || player.ResolveProgress != 0)
                failures.Add("The Story Event fractional attribute action did not accumulate into one visible point.");
            // Ten silver make one parent unit. Platinum has no parent, so it forms a separate
            // family.
            var silver = new ResourceDefinition
            {
                Name = "Regression Silver",
                SingularName = "silver",
                PluralName = "silver",
                Category = "Currency",
                ParentResourceDefinitionId = defaultResource.Id,
                UnitsPerParent = 10
            };
            var platinum = new ResourceDefinition
            {
                Name = "Regression Platinum",
                SingularName = "platinum",
                PluralName = "platinum",
                Category = "Currency"
            };
            world.ResourceDefinitions.AddRange(silver, platinum);
            world.SaveChanges();
            // Expected: 25 silver rolls up into 2 gold with 5 silver left, so gold goes from 7 to
            // 9.
            GameEngine.ChangeResource(world, save, player, silver, 25);
            if (GameEngine.GetResourceAmount(save, player, silver) != 5 || player.Gold != 9)
                failures.Add("Currency earnings did not roll into the linked parent denomination.");
            // Expected: spending 15 with only 5 silver on hand breaks 1 gold into 10 silver, which
            // leaves 0 silver and 8 gold.
            GameEngine.ChangeResource(world, save, player, silver, -15);
            if (GameEngine.GetResourceAmount(save, player, silver) != 0 || player.Gold != 8)
                failures.Add("Spending did not make change from a linked parent denomination.");
            if (GameEngine.GetSpendableResourceAmount(world, save, player, platinum) != 0)
                failures.Add("An unlinked currency incorrectly borrowed value from another currency family.");
            // The door is forced to locked and closed first, so OpenDoor has to both unlock and
            // open it.
            DoorState doorState = save.DoorStates.Single(item => item.DoorId == doorId);
            doorState.IsLocked = true;
            doorState.IsOpen = false;
            save.SaveChanges();
            GameEngine.RunStoryEvents(world, save, player, "RegressionOpenDoor", doorId);
            if (doorState.IsLocked || !doorState.IsOpen)
                failures.Add("The OpenDoor event action did not unlock and open its target Barrier.");
            // CloseDoor should only close the door; IsLocked is expected to stay false from the
            // open step.
            GameEngine.RunStoryEvents(world, save, player, "RegressionCloseDoor", doorId);
            if (doorState.IsLocked || doorState.IsOpen)
                failures.Add("The CloseDoor event action did not close its target while preserving the unlocked state.");
            // Ten copper make one silver, which forms a three-level chain: copper, silver, gold.
            var copper = new ResourceDefinition
            {
                Name = "Regression Copper",
                SingularName = "copper",
                PluralName = "copper",
                Category = "Currency",
                ParentResourceDefinitionId = silver.Id,
                UnitsPerParent = 10
            };
            world.ResourceDefinitions.Add(copper);
            world.SaveChanges();
            // Expected: with 0 copper and 0 silver, one gold (100 copper) covers 50. The remaining
            // 50 copper settle as 5 silver, leaving 0 copper and 7 gold.
            GameEngine.ChangeResource(world, save, player, copper, -50);
            if (GameEngine.GetResourceAmount(save, player, copper) != 0 ||
                GameEngine.GetResourceAmount(save, player, silver) != 5 || player.Gold != 7)
                failures.Add("A multi-level currency chain did not make change through its intermediate denomination.");
            // GiveItem earlier placed itemId in the inventory. Removing those copies lets the
            // NotCarryingItem condition pass.
            List<ItemInstance> carriedObjects = save.ItemInstances.Where(item =>
                item.ItemDefinitionId == itemId && item.IsInInventory).ToList();
            save.ItemInstances.RemoveRange(carriedObjects);
            save.SaveChanges();
            GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.OpenContainer, itemId);
            // Single expects exactly one save instance created from the container placement.
            ItemInstance revealedPlacement = save.ItemInstances.Single(item => item.SourceSpawnPointId == containerSpawnId);
            if (revealedPlacement.IsLocked || !revealedPlacement.IsOpen || !revealedPlacement.IsDiscovered)
                failures.Add("The OpenContainer action did not unlock, open and reveal its target placement.");
            if (!save.NpcInstances.Any(item => item.NpcDefinitionId == npcDefinitionId && item.LocationId == player.CurrentLocationId))
                failures.Add("The SummonNpc action did not move its character into the current location.");

            // This event is added to the live world during play. It shares the PressObject
            // trigger, so the press below also reruns the text and iron events, which raises the
            // iron balance again.
            var dismissEvent = new StoryEventDefinition
            {
                DefinitionKey = Guid.NewGuid().ToString("D"),
                Name = "Regression dismiss character",
                TriggerType = StoryEventTriggerTypes.PressObject,
                TriggerEntityId = itemId,
                OncePerSave = false,
                Actions = [new StoryEventAction { Kind = StoryEventActionKinds.DismissNpc, EntityId = npcDefinitionId }]
            };
            world.StoryEventDefinitions.Add(dismissEvent);
            world.SaveChanges();
            GameEngine.RunStoryEvents(world, save, player, StoryEventTriggerTypes.PressObject, itemId);
            if (save.NpcInstances.Any(item => item.NpcDefinitionId == npcDefinitionId && item.LocationId == player.CurrentLocationId))
                failures.Add("The DismissNpc action did not remove its character from the current location.");

            // This also clears the extra iron the last press added, which is what the custom
            // resource check right after it expects.
            player = SaveSeedData.StartNewGame(world, save);
            if (GameEngine.GetResourceAmount(save, player, customResource) != 0)
                failures.Add("New Game did not clear custom resource balances.");
            // ShowText comes before EndAdventure in ActionOrder, so the narration should be
            // emitted before the adventure is marked complete.
            var endingEvent = new StoryEventDefinition
            {
                DefinitionKey = Guid.NewGuid().ToString("D"),
                Name = "Regression ending",
                TriggerType = "RegressionEnding",
                TriggerEntityId = locationId,
                OncePerSave = true,
                Actions =
                [
                    new StoryEventAction { ActionOrder = 0, Kind = StoryEventActionKinds.ShowText, TextValue = "The final bell rings." },
                    new StoryEventAction { ActionOrder = 1, Kind = StoryEventActionKinds.EndAdventure, TextValue = "The Thirteenth Chime" }
                ]
            };
            world.StoryEventDefinitions.Add(endingEvent);
            world.SaveChanges();
            if (GameEngine.RunStoryEvents(world, save, player, "RegressionEnding", locationId).SingleOrDefault() != "The final bell rings.")
                failures.Add("The finale narration was not emitted before completing the adventure.");
            if (!player.IsAdventureComplete || player.EndingTitle != "The Thirteenth Chime")
                failures.Add("The EndAdventure action did not record its authored ending.");
            // The completed state is saved, then a new game is started, so the load below has to
            // bring the ending back from the file.
            GameEngine.SaveGame(world, save, player, worldPath, "Completed journey", savePath);
            player = SaveSeedData.StartNewGame(world, save);
            if (player.IsAdventureComplete || player.EndingTitle is not null)
                failures.Add("New Game retained the previous adventure ending.");
            var completedLoad = GameEngine.LoadGame(world, save, savePath);
            // The property pattern fails both on a null Player and on an incomplete one before the
            // title is compared.
            if (completedLoad.Player is not { IsAdventureComplete: true } completedPlayer ||
                completedPlayer.EndingTitle != "The Thirteenth Chime")
                failures.Add("Save/Load did not preserve the completed adventure ending.");
        }
        catch (Exception exception)
        {
            // The full exception text becomes a failure message, so the method returns a result
            // instead of throwing.
            failures.Add(exception.ToString());
        }
        finally
        {
            // Clearing pooled SQLite connections releases their open file handles so the folder
            // can be deleted. Any error during deletion is ignored.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch { }
        }

        return new SaveSlotRegressionResult(AssertionCount, failures);
    }
}
