using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;

namespace Bratano.Core.Authoring;

public sealed partial class WorldAuthoringService
{
    /// <summary>
    /// Returns the entities an event of the given trigger type can target, each as an id and a
    /// display label, ordered by name. A trigger type that matches no branch gets the location
    /// list.
    /// </summary>
    public IReadOnlyList<AuthoringEventTarget> GetStoryEventTargets(string triggerType)
    {
        using var context = CreateContext();
        // This is an inner join, so a feature whose LocationId matches no location is left out.
        // The label joins the location name and the feature noun, e.g. "Crypt · altar".
        if (triggerType == "ExamineFeature")
            return context.LocationFeatures.AsNoTracking().Join(context.Locations.AsNoTracking(), feature => feature.LocationId, location => location.Id, (feature, location) => new { feature, location }).OrderBy(x => x.location.Name).ThenBy(x => x.feature.Noun).Select(x => new AuthoringEventTarget(x.feature.Id, $"{x.location.Name} · {x.feature.Noun}")).ToList();
        // This is also an inner join: a topic whose NPC is missing is dropped. The label is the
        // NPC name, then the topic keyword.
        if (triggerType == "CompleteDialogue")
            return context.NpcDialogueTopics.AsNoTracking().Join(context.NpcDefinitions.AsNoTracking(), topic => topic.NpcDefinitionId, npc => npc.Id, (topic, npc) => new { topic, npc }).OrderBy(x => x.npc.Name).ThenBy(x => x.topic.Keyword).Select(x => new AuthoringEventTarget(x.topic.Id, $"{x.npc.Name} · {x.topic.Keyword}")).ToList();
        // These four object-related triggers all target item definitions, so they share one list.
        if (triggerType == "TakeObject" || triggerType == "UseObject" || triggerType == "PressObject" || triggerType == "OpenContainer")
            return context.ItemDefinitions.AsNoTracking().OrderBy(item => item.Name).Select(item => new AuthoringEventTarget(item.Id, item.Name)).ToList();
        if (triggerType == "DefeatCreature")
            return context.MonsterDefinitions.AsNoTracking().OrderBy(item => item.Name).Select(item => new AuthoringEventTarget(item.Id, item.Name)).ToList();
        if (triggerType == "OpenDoor" || triggerType == "UnlockDoor")
            return context.Doors.AsNoTracking().OrderBy(item => item.Name).Select(item => new AuthoringEventTarget(item.Id, item.Name)).ToList();
        // Any other value falls through to here, including null or an unknown trigger type.
        return context.Locations.AsNoTracking().OrderBy(item => item.Name).Select(item => new AuthoringEventTarget(item.Id, item.Name)).ToList();
    }
    public IReadOnlyList<GeneratorEncounterChoice> GetGeneratorEncounterChoices()
    {
        using var context = CreateContext();
        // Spawn points whose monster definition is missing drop out of the join. Ordering by spawn
        // id after the monster name keeps several spawns of one monster in a stable order.
        return context.MonsterSpawnPoints.AsNoTracking()
            .Join(context.MonsterDefinitions, spawn => spawn.MonsterDefinitionId, monster => monster.Id, (spawn, monster) => new { spawn, monster })
            .OrderBy(x => x.monster.Name).ThenBy(x => x.spawn.Id)
            .Select(x => new GeneratorEncounterChoice(x.spawn.Id, x.spawn.LocationId, x.monster.Name))
            .ToList();
    }

    public IReadOnlyList<AuthoringGenerator> GetEncounterGenerators()
    {
        using var context = CreateContext();
        // Names are loaded into lookups up front so the labels can be built in memory. A dangling
        // id gets placeholder text instead of failing.
        var rooms = context.Locations.AsNoTracking().ToDictionary(x => x.Id, x => x.Name);
        var objects = context.ItemDefinitions.AsNoTracking().ToDictionary(x => x.Id, x => x.Name);
        // Opens its own context through the call. A candidate whose spawn point was dropped by
        // that join shows "Missing encounter".
        var encounters = GetGeneratorEncounterChoices().ToDictionary(x => x.Id, x => x.Name);
        // All candidates are read once and then filtered per generator in memory. Within a
        // generator they keep ascending id order.
        var candidates = context.EncounterGeneratorCandidates.AsNoTracking().OrderBy(x => x.Id).ToList();
        // AsEnumerable moves the rest into memory so the dictionary lookups can run. An item
        // "Bell" in location "Crypt" labels as "Bell · Crypt". A generator without candidates gets
        // an empty list.
        return context.EncounterGenerators.AsNoTracking().OrderBy(x => x.Id).AsEnumerable().Select(g => new AuthoringGenerator(g.Id, g.LocationId, g.TriggerItemDefinitionId, g.TargetLocationId,
            $"{objects.GetValueOrDefault(g.TriggerItemDefinitionId, "Missing object")} · {rooms.GetValueOrDefault(g.LocationId, "Missing location")}",
            g.ActivationText, g.ActiveEncounterText,
            candidates.Where(c => c.EncounterGeneratorId == g.Id).Select(c => new AuthoringGeneratorCandidate(c.MonsterSpawnPointId, encounters.GetValueOrDefault(c.MonsterSpawnPointId, "Missing encounter"), c.MinimumGroupSize, c.MaximumGroupSize, c.SelectionWeight)).ToList())).ToList();
    }
}
