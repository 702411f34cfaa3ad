/*
 * Builds the text shown for the player's current location by adding paragraphs in a fixed order:
 * the room description, exits, hints, NPCs, loose items, closed and open containers, descriptions
 * of revealed items and completed features. Static content comes from _world and per-player state
 * from _save. Visibility and wording decisions go to GameEngine, DisplayEngine and helper methods
 * on GameSession. Within each section, entries are sorted by Id, so the same state always yields
 * the same text.
 */
using Bratano.Core.Engine;
using Bratano.Core.Models;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    private string BuildCurrentLocationDescription(Location location)
    {
        // A dynamic variant's description is used only when it is non-blank. A missing variant or
        // a whitespace-only description falls back to the static location text.
        List<string> lines =
        [
            GameEngine.GetDynamicLocationVariant(_world, _save, location.Id)?.Description is { } dynamicDescription &&
            !string.IsNullOrWhiteSpace(dynamicDescription)
                ? dynamicDescription
                : location.Description
        ];
        List<Exit> exits = _world.Exits.Where(exit => exit.FromLocationId == location.Id).OrderBy(exit => exit.Id).ToList();
        // Exits are first filtered by DisplayEngine.ShouldListExit. Exits that describe to blank
        // text are then dropped, so they leave no empty paragraph.
        lines.AddRange(exits.Where(DisplayEngine.ShouldListExit).Select(DisplayEngine.DescribeExit).Where(text => !string.IsNullOrWhiteSpace(text)));
        // A discovery counts as found if any saved state refers to its Id. Only unfound
        // discoveries at this location contribute their hint text.
        HashSet<int> foundDiscoveryIds = _save.LocationDiscoveryStates.Select(state => state.LocationDiscoveryId).ToHashSet();
        lines.AddRange(_world.LocationDiscoveries.Where(discovery =>
                discovery.LocationId == location.Id &&
                !foundDiscoveryIds.Contains(discovery.Id))
            .OrderBy(discovery => discovery.Id)
            .Select(discovery => discovery.HintText)
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        foreach (NpcDefinition npc in GameEngine.GetNpcsInLocation(_world, _save, location.Id))
        {
            // Each NPC present gets its own paragraph: its description, then an invitation to talk
            // to it.
            string npcReference = FormatNpcReference(npc.Name); lines.Add($"{npc.Description}\n\nYou can talk to {npcReference}.");
        }
        // Only discovered items lying loose in the room are gathered here. Items inside containers
        // are left to the open-container lines further down.
        List<ItemInstance> allItems = _save.ItemInstances
            .Where(instance => instance.LocationId == location.Id
                && instance.ContainerInstanceId == null
                && instance.IsDiscovered)
            .OrderBy(instance => instance.Id)
            .ToList();
        List<int> sourceSpawnIds = allItems
            .Where(instance => instance.SourceSpawnPointId != null)
            .Select(instance => instance.SourceSpawnPointId!.Value).Distinct().ToList();
        // Maps each spawn point that produced one of these items. It is reused for presence
        // descriptions, group formatting and container nouns.
        Dictionary<int, SpawnPoint> sourceSpawns = _world.SpawnPoints
            .Where(spawn => sourceSpawnIds.Contains(spawn.Id))
            .ToDictionary(spawn => spawn.Id);
        HashSet<int> customDescribedInstanceIds = new();
        // Items from the same spawn point form one group. If that spawn lies in this room and has
        // a presence description, the text is added once and every item in the group is kept out
        // of the generic listing. For example, three coins from one such spawn give one line and
        // no "You see" entry.
        foreach (IGrouping<int, ItemInstance> group in allItems
                     .Where(instance => instance.SourceSpawnPointId != null)
                     .GroupBy(instance => instance.SourceSpawnPointId!.Value))
        {
            if (sourceSpawns.TryGetValue(group.Key, out SpawnPoint? spawn) &&
                spawn.LocationId == location.Id &&
                !string.IsNullOrWhiteSpace(spawn.PresenceDescription))
            {
                lines.Add(spawn.PresenceDescription!);
                foreach (ItemInstance instance in group)
                {
                    customDescribedInstanceIds.Add(instance.Id);
                }
            }
        }

        List<ItemInstance> listable = allItems
            .Where(instance => !customDescribedInstanceIds.Contains(instance.Id))
            .ToList();
        List<int> listedDefinitionIds = listable
            .Select(instance => instance.ItemDefinitionId).Distinct().ToList();
        // Every listable item's definition must exist in _world.ItemDefinitions, because the
        // lookups below index this dictionary directly.
        Dictionary<int, ItemDefinition> listedDefinitions = _world.ItemDefinitions
            .Where(definition => listedDefinitionIds.Contains(definition.Id))
            .ToDictionary(definition => definition.Id);
        // Items that GameEngine.IsListed rejects are kept out of the "You see" sentence. Among
        // them, only closed containers get a line below.
        List<ItemInstance> unlisted = listable
            .Where(instance => !GameEngine.IsListed(instance, listedDefinitions[instance.ItemDefinitionId]))
            .ToList();
        HashSet<int> separatelyListedIds = unlisted
            .Select(instance => instance.Id).ToHashSet();
        // Remaining items are grouped by definition, so duplicates become a single entry formatted
        // by FormatPlacedObjectGroup.
        List<string> visibleNames = listable
            .Where(instance => !separatelyListedIds.Contains(instance.Id))
            .Where(instance => instance.ContainerInstanceId == null)
            .GroupBy(instance => instance.ItemDefinitionId)
            .Select(group => FormatPlacedObjectGroup(group,
                listedDefinitions[group.Key], sourceSpawns)).ToList();
        if (visibleNames.Count > 0)
        {
            lines.Add($"You see {FormatContentsList(visibleNames)} here.");
        }

        // Closed container instances are grouped, and each group yields one line with a count only
        // when it holds more than one. For example, two closed chests give "Closed 2 chest." and
        // one gives "Closed chest.".
        lines.AddRange(unlisted
            .Where(instance => !instance.IsOpen && _world.ContainerDefinitions.Any(container => container.Id == instance.ItemDefinitionId))
            .GroupBy(instance => new { instance.ContainerInstanceId, instance.ItemDefinitionId })
            .Select(group =>
            {
                ItemDefinition item = _world.ItemDefinitions.Single(item =>
                    item.Id == group.First().ItemDefinitionId);
                // Only the first instance's spawn is consulted. A non-blank OpenNoun, trimmed,
                // replaces the definition's name.
                SpawnPoint? spawn = group.First().SourceSpawnPointId is int spawnId &&
                    sourceSpawns.TryGetValue(spawnId, out SpawnPoint? customSpawn) &&
                    !string.IsNullOrWhiteSpace(customSpawn.OpenNoun)
                        ? customSpawn
                        : null;
                string containerName = spawn?.OpenNoun?.Trim() ?? item.Name;
                string countPrefix = group.Count() == 1 ? "" : $"{group.Count()} ";
                return $"Closed {countPrefix}{containerName}.";
            }));
        HashSet<int> containerDefinitionIds = _world.ContainerDefinitions
            .Select(container => container.Id).ToHashSet();
        // Open containers are taken from allItems rather than listable, so a container covered by
        // a presence description still gets its open-state line here.
        foreach (ItemInstance container in allItems
                     .Where(instance => instance.IsOpen && containerDefinitionIds.Contains(instance.ItemDefinitionId)))
        {
            ItemDefinition item = _world.ItemDefinitions.Single(item =>
                item.Id == container.ItemDefinitionId);
            string containerName = container.SourceSpawnPointId is int spawnId &&
                    sourceSpawns.TryGetValue(spawnId, out SpawnPoint? customSpawn) &&
                    !string.IsNullOrWhiteSpace(customSpawn.OpenNoun)
                        ? customSpawn.OpenNoun.Trim()
                        : item.Name;
            // When the formatted contents list is empty, the container is described as standing
            // open and empty instead.
            List<string> contents = FormatContainedItemNames(GameEngine
                .GetContainerContents(_world, _save, container.Id));
            lines.Add(contents.Count > 0
                ? $"The open {containerName} contains {FormatContentsList(contents)}."
                : $"The {containerName} stands open and empty.");
        }

        // Revealed items at this location are counted even when they sit inside containers, since
        // there is no container filter here. Each definition's description appears at most once.
        List<int> revealedDefinitionIds = _save.ItemInstances.Where(instance =>
                instance.LocationId == location.Id &&
                instance.IsDiscovered &&
                instance.WasRevealed)
            .Select(instance => instance.ItemDefinitionId)
            .Distinct()
            .ToList();
        lines.AddRange(_world.ItemDefinitions
            .Where(definition => revealedDefinitionIds.Contains(definition.Id))
            .OrderBy(definition => definition.Id)
            .Select(definition => definition.Description)
            .Where(description => !string.IsNullOrWhiteSpace(description)));
        // Features with non-empty CompletedText appear only when
        // ShouldSuppressCompletedFeatureDescription finds their action flag set.
        lines.AddRange(_world.LocationFeatures.Where(feature =>
                feature.LocationId == location.Id &&
                feature.CompletedText != "")
            .OrderBy(feature => feature.Id).AsEnumerable().Where(feature => !ShouldSuppressCompletedFeatureDescription(feature))
            .Select(feature => feature.CompletedText));

        // Paragraphs are separated by a blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// A feature's completed text stands in the room only once its action has been carried out.
    /// </summary>
    private bool ShouldSuppressCompletedFeatureDescription(LocationFeature feature) =>
        !_save.StoryFlags.Any(flag => flag.Key == $"feature-action-{feature.Id}");
}
