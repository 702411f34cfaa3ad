using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    private static readonly string[] ConfusedResponseTemplates =
    [
        "{0} looks at you, puzzled.",
        "{0} frowns. \"I don't follow you.\"",
        "{0} shrugs. \"I can't help you with that.\"",
        "{0} tilts their head, clearly confused."
    ];

    private static readonly Random ConfusedResponseRandom = new();

    /// <summary>
    /// True when the spoken name matches the spawn point's name override, the definition's name
    /// or one of its aliases.
    /// </summary>
    private static bool MatchesNpcName(NpcDefinition definition, NpcSpawnPoint? spawn, string npcName) =>
        (!string.IsNullOrWhiteSpace(spawn?.NameOverride) && MatchesName(spawn.NameOverride, npcName))
        || MatchesName(definition.Name, npcName, definition.Aliases);

    /// <summary>
    /// Room listings leave out items whose definition asks not to be listed.
    /// </summary>
    public static bool IsListed(ItemInstance instance, ItemDefinition definition) =>
        definition.ShowInRoomListing;

    /// <summary>
    /// As DisambiguateByExactName does for items: exactly one feature whose noun or alias equals
    /// the typed name wins; otherwise the matches come back unchanged.
    /// </summary>
    private static List<LocationFeature> DisambiguateFeaturesByExactName(List<LocationFeature> matches, string typedName)
    {
        if (matches.Count <= 1)
            return matches;

        var exact = matches
            .Where(feature => feature.Noun.Equals(typedName, StringComparison.OrdinalIgnoreCase) ||
                SplitAliases(feature.Aliases).Any(alias => alias.Equals(typedName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return exact.Count == 1 ? exact : matches;
    }

    // A blank verb list means the feature is only examined.
    private static bool FeatureUsesVerb(LocationFeature feature, string verb) =>
        SplitAliases(string.IsNullOrWhiteSpace(feature.RevealVerbs) ? "examine" : feature.RevealVerbs)
            .Contains(verb.Trim(), StringComparer.OrdinalIgnoreCase);

    private static string ResolveGenericNoEffectText(LocationFeature feature, string verb) =>
        $"You {verb.Trim().ToLowerInvariant()} the {feature.Noun}, but nothing happens.";

    /// <summary>
    /// Reveals the item placement, hidden items of the named kind at the feature's location, and
    /// the exit the feature names. One line per new find; what was already found adds nothing.
    /// </summary>
    private static List<string> ApplyFeatureDiscoveries(WorldDbContext world, SaveDbContext save, PlayerState player, LocationFeature feature)
    {
        var messages = new List<string>();
        var hidden = save.ItemInstances
            .Where(instance => !instance.IsDiscovered &&
                ((feature.RevealsSpawnPointId != null && instance.SourceSpawnPointId == feature.RevealsSpawnPointId) ||
                 (feature.RevealsItemDefinitionId != null && instance.ItemDefinitionId == feature.RevealsItemDefinitionId &&
                  instance.LocationId == feature.LocationId)))
            .ToList();
        foreach (var instance in hidden)
        {
            instance.IsDiscovered = true;
            instance.WasRevealed = true;
            var name = world.ItemDefinitions.Where(item => item.Id == instance.ItemDefinitionId).Select(item => item.Name).Single();
            messages.Add($"You find the {name}.");
        }

        if (feature.RevealsExitId is int exitId &&
            world.Exits.SingleOrDefault(exit => exit.Id == exitId) is { } revealedExit &&
            !IsExitDiscovered(save, revealedExit))
        {
            save.StoryFlags.Add(new StoryFlag { Key = revealedExit.DiscoveryFlag! });
            messages.Add(string.IsNullOrWhiteSpace(revealedExit.RouteName)
                ? $"You discover a way {revealedExit.Direction}."
                : $"You discover the {revealedExit.RouteName}.");
        }

        if (messages.Count > 0)
            save.SaveChanges();
        return messages;
    }

    /// <summary>
    /// Pulling a feature that is the door of the exit it reveals opens that door; pushing closes
    /// it. Declines (returns false) for any other feature or an exit not yet discovered.
    /// </summary>
    private static bool TryOperateFeatureDoor(WorldDbContext world, SaveDbContext save, PlayerState player, LocationFeature feature, bool open, out string? message)
    {
        message = null;
        if (feature.RevealsExitId is not int exitId)
            return false;
        var exit = world.Exits.SingleOrDefault(candidate => candidate.Id == exitId && candidate.DoorId != null);
        if (exit == null || !IsExitDiscovered(save, exit))
            return false;

        var door = world.Doors.Single(candidate => candidate.Id == exit.DoorId);
        var noun = string.IsNullOrWhiteSpace(door.DisplayNoun) ? "door" : door.DisplayNoun.Trim();
        if (!MatchesName(feature.Noun, noun, feature.Aliases))
            return false;

        var state = save.DoorStates.SingleOrDefault(candidate => candidate.DoorId == door.Id);
        if (state == null)
        {
            state = new DoorState { DoorId = door.Id, IsLocked = door.StartsLocked, IsOpen = door.StartsOpen };
            save.DoorStates.Add(state);
        }

        if (open && IsDoorLocked(world, save, door.Id, door.StartsLocked))
            message = $"The {noun} is locked.";
        else if (state.IsOpen == open)
            message = $"The {noun} is already {(open ? "open" : "closed")}.";
        else
        {
            state.IsOpen = open;
            message = open ? $"You pull the {noun} open." : $"You push the {noun} shut.";
        }

        save.SaveChanges();
        return true;
    }
}
